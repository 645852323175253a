/*
 * Converts map settings between the plain strings stored in a map file and JSON tokens, and back.
 * Token reads a string as JSON when it looks like an array, object, quoted string, literal or
 * number, and otherwise keeps it as text. Text writes a token so that Token gives back the same
 * token. Object gathers a list of settings into one JObject keyed by path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Zenrilin;

namespace Modding.Maps
{
    public static class MapSets
    {
        /// <summary>
        /// Outer white space is ignored while deciding the type, so " 7 " becomes the integer 7,
        /// but a string kept as text keeps its untrimmed form.
        /// </summary>
        public static JToken Token(string value)
        {
            if (value == null) return JValue.CreateNull();
            string v = value.Trim();
            if (v.Length == 0) return new JValue("");
            switch (v[0])
            {
                case '[':
                case '{':
                case '"':
                    // A bad parse such as "[1," falls back to the raw string instead of throwing.
                    try { return JToken.Parse(v); } catch (JsonException) { return new JValue(value); }
            }
            if (v == "true" || v == "false" || v == "null")
            {
                try { return JToken.Parse(v); } catch (JsonException) { return new JValue(value); }
            }
            if (Number(v, out JToken number)) return number;
            return new JValue(value);
        }

        public static string Text(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return "null";
            // A string that Token would read as something else is JSON-quoted: "12" is written as
            // "\"12\"", so it reads back as text and not as the number 12.
            if (t.Type == JTokenType.String) { string s = (string)t; return Quoted(s) ? JsonConvert.ToString(s) : s; }
            // The R format keeps enough digits for the double to parse back to the same value, and
            // the invariant culture keeps the decimal point a dot.
            if (t.Type == JTokenType.Float) return ((double)t).ToString("R", CultureInfo.InvariantCulture);
            return t.ToString(Formatting.None);
        }

        static bool Quoted(string s)
        {
            // An empty string stays unquoted, since Token maps empty back to an empty string; any
            // string with outer white space is quoted, because Token would otherwise trim it.
            if (s.Length == 0 || s.Trim() != s) return s.Length > 0;
            switch (s[0])
            {
                case '[': case '{': case '"': return true;
            }
            if (s == "true" || s == "false" || s == "null") return true;
            return Number(s, out _);
        }

        /// <summary>
        /// Integers are tried first, so "42" becomes a long while "3.0" or "1e3" becomes a double.
        /// A first character other than -, . or a digit is rejected, so "+5" and "NaN" are not
        /// numbers, and values that parse to infinity are refused.
        /// </summary>
        static bool Number(string v, out JToken n)
        {
            n = null;
            char c = v[0];
            if (c != '-' && c != '.' && (c < '0' || c > '9')) return false;
            if (long.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long whole))
            { n = new JValue(whole); return true; }
            if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double real) && !double.IsNaN(real) && !double.IsInfinity(real))
            { n = new JValue(real); return true; }
            return false;
        }

        public static JObject Object(List<MapSet> set)
        {
            JObject o = new JObject();
            // Settings without a path are dropped, and a repeated path keeps its last value.
            foreach (MapSet pair in set) if (!string.IsNullOrEmpty(pair.path)) o[pair.path] = Token(pair.value);
            return o;
        }
    }
}
