/*
 * Reads fields from Json.NET tokens leniently. A null token, a missing key or an explicit JSON
 * null gives the caller's default, and values of another JSON type are converted where possible
 * rather than rejected. Arr, Strings and Obj yield nothing unless the field is the expected
 * container, so callers can iterate the result without checking it first.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RP.Util
{
    /// <summary>NewtonsoftJson helpers with TS-style lenient parsing (defaults, never throw on absence).</summary>
    public static class Js
    {
        public static string Str(JToken t, string key, string def = null)
        {
            JToken v = t?[key];
            // Non-string values come back as their JSON text, so the number 5 becomes "5".
            return v == null || v.Type == JTokenType.Null ? def : v.Type == JTokenType.String ? (string)v : v.ToString();
        }

        public static int Int(JToken t, string key, int def = 0)
        {
            JToken v = t?[key];
            if (v == null || v.Type == JTokenType.Null) { return def; }
            // Floats round to the nearest value with Math.Round's to-even rule, so 2.5 gives 2 and
            // 3.5 gives 4. Strings parse as invariant integers, so "2.5" gives def, and booleans
            // also fall back to def.
            return v.Type == JTokenType.Integer ? (int)(long)v : v.Type == JTokenType.Float ? (int)Math.Round((double)v) : int.TryParse(v.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int i) ? i : def;
        }

        public static double Dbl(JToken t, string key, double def = 0)
        {
            JToken v = t?[key];
            if (v == null || v.Type == JTokenType.Null) { return def; }
            // Strings parse with the invariant culture, so "1.5" reads as 1.5 under any locale.
            // Unparseable text and booleans give def.
            return v.Type == JTokenType.Float || v.Type == JTokenType.Integer ? (double)v : double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : def;
        }

        public static double? DblOrNull(JToken t, string key)
        {
            JToken v = t?[key];
            // Differs from Dbl only in reporting absence as null. A present but unparseable value
            // still yields 0.
            return v == null || v.Type == JTokenType.Null ? (double?)null : Dbl(t, key);
        }

        public static int? IntOrNull(JToken t, string key)
        {
            JToken v = t?[key];
            return v == null || v.Type == JTokenType.Null ? (int?)null : Int(t, key);
        }

        public static bool Bool(JToken t, string key, bool def = false)
        {
            JToken v = t?[key];
            // Only real booleans and integers count, with nonzero meaning true. The string "true"
            // or a float returns def.
            return v == null || v.Type == JTokenType.Null ? def : v.Type == JTokenType.Boolean ? (bool)v : v.Type == JTokenType.Integer ? (long)v != 0 : def;
        }

        public static IEnumerable<JToken> Arr(JToken t, string key)
        {
            if (t?[key] is JArray a)
            {
                foreach (JToken x in a) { yield return x; }
            }
        }

        public static List<string> Strings(JToken t, string key)
        {
            var result = new List<string>();
            JToken v = t?[key];
            if (v is JArray a)
            {
                foreach (JToken x in a)
                {
                    // Non-string elements are skipped, so ["a", 1, "b"] gives ["a", "b"].
                    if (x.Type == JTokenType.String) { result.Add((string)x); }
                }
            }
            else if (v != null && v.Type == JTokenType.String)
            {
                // A bare string counts as a single item.
                result.Add((string)v);
            }
            return result;
        }

        public static IEnumerable<KeyValuePair<string, JToken>> Obj(JToken t, string key)
        {
            if (t?[key] is JObject o)
            {
                foreach (JProperty p in o.Properties()) { yield return new KeyValuePair<string, JToken>(p.Name, p.Value); }
            }
        }

        /// <summary>Pipe-alternative splitting, trimmed non-empty alternatives.</summary>
        public static List<string> Alternatives(string s)
        {
            var result = new List<string>();
            // Null or empty input gives an empty list, and "a| |b " gives ["a", "b"].
            if (string.IsNullOrEmpty(s)) { return result; }
            foreach (string part in s.Split('|'))
            {
                string p = part.Trim();
                if (p.Length > 0) { result.Add(p); }
            }
            return result;
        }
    }
}
