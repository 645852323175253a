using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Net.Wire
{
    /// <summary>Defensive reading of a whitelist JSON document once it has parsed:
    /// the failures worth naming are the right JSON under the wrong
    /// shape, not the bad bytes Newtonsoft already refuses.</summary>
    internal static class WireJson
    {
        /// <summary>Parses a whole document that must be one JSON object,
        /// comments aside. Returns <c>false</c> with a reason, and no
        /// <c>root</c>.</summary>
        public static bool TryLoadObject(string? json, out JObject root, out string? error)
        {
            root = null!;
            error = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                error = "the file is empty";
                return false;
            }
            try
            {
                using var r = new JsonTextReader(new StringReader(json));
                // Without this setting, Newtonsoft turns date-like strings into DateTime values,
                // and Text would return a reformatted string instead of what the file says.
                r.DateParseHandling = DateParseHandling.None;
                // Comments before the value are skipped, so the value itself is what gets read.
                while (r.Read() && r.TokenType == JsonToken.Comment) { }
                var token = JToken.ReadFrom(r);
                // JToken.ReadFrom stops after one value. Anything but comments after it gets the
                // document refused rather than half-read.
                while (r.Read())
                {
                    if (r.TokenType == JsonToken.Comment) continue;
                    error = $"more text after the end (line {r.LineNumber})";
                    return false;
                }
                if (token is not JObject o)
                {
                    error = "the file is not a JSON object";
                    return false;
                }
                root = o;
                return true;
            }
            catch (JsonException e)
            {
                error = $"not valid JSON: {e.Message}";
                return false;
            }
        }

        /// <summary>The text of a member (strings, numbers and booleans
        /// all read as text), or <paramref name="fallback"/> when the
        /// member is absent or null.</summary>
        public static string? Text(JObject o, string name, string? fallback)
        {
            var t = o[name];
            if (t == null || t.Type == JTokenType.Null) return fallback;
            switch (t.Type)
            {
                case JTokenType.String:
                case JTokenType.Integer:
                case JTokenType.Float:
                case JTokenType.Boolean:
                    // Invariant culture keeps values culture-independent: an unquoted number reads
                    // as its digits, and true reads as "True".
                    return Convert.ToString(((JValue)t).Value, CultureInfo.InvariantCulture);
                default:
                    // Objects and arrays are refused with a FormatException, which TryParse turns
                    // into a message.
                    throw new FormatException($"\"{name}\" should be text");
            }
        }

        public static int Int(JObject o, string name, int fallback)
        {
            var t = o[name];
            if (t == null || t.Type == JTokenType.Null) return fallback;
            // Only JSON integers pass, so 1.0 or "1" is refused.
            if (t.Type != JTokenType.Integer)
            {
                throw new FormatException($"\"{name}\" should be a whole number");
            }
            return (int)t;
        }

        public static bool Bool(JObject o, string name, bool fallback)
        {
            var t = o[name];
            if (t == null || t.Type == JTokenType.Null) return fallback;
            if (t.Type != JTokenType.Boolean)
            {
                throw new FormatException($"\"{name}\" should be true or false");
            }
            return (bool)t;
        }

        /// <summary>The array of a member (or <c>null</c> when absent or
        /// null).</summary>
        public static JArray? Array(JObject o, string name)
        {
            var t = o[name];
            if (t == null || t.Type == JTokenType.Null) return null;
            // A member that is present but of another type is an error, not treated as absent.
            return t as JArray ?? throw new FormatException($"\"{name}\" should be a list");
        }

        /// <summary>The array of a member as a list of texts (or null
        /// when absent), for a line's <c>roles</c>.</summary>
        public static List<string>? Texts(JObject o, string name)
        {
            var array = Array(o, name);
            if (array == null) return null;
            var list = new List<string>(array.Count);
            foreach (var e in array)
            {
                // Unlike Text, this refuses numbers and booleans: role words must be strings.
                if (e.Type != JTokenType.String)
                {
                    throw new FormatException($"\"{name}\" should be a list of words");
                }
                list.Add((string)e);
            }
            return list;
        }
    }
}
