/*
 * Each reader looks up one key and returns either null for an absent value, the parsed value, or a
 * thrown problem whose message shows the expected form. Text is the lenient one: a value of any
 * other type reads as null and never throws. Line reuses Pixel on its two inner arrays, so both
 * follow one rule for what a pixel is.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding
{
    /// <summary>
    /// Reads typed values from a mod's json; a value of the wrong form throws a
    /// <see cref="ModProblem"/>, a missing or null one reads as null.
    /// </summary>
    public static class ModRead
    {
        public static string Text(JObject e, string key)
        {
            // Only a json string counts, so a number such as 5 under the key reads as null rather
            // than "5".
            return e[key] is JValue v && v.Type == JTokenType.String ? (string)v : null;
        }

        /// <summary>An asset's name: letters, digits and underscore.</summary>
        public static string Name(JObject e)
        {
            string name = Text(e, "name");
            // An empty string is refused the same way as a missing name.
            if (string.IsNullOrEmpty(name)) throw new ModProblem("needs a \"name\"");
            // The check is ASCII only, so accented letters, spaces and "-" all throw.
            foreach (char c in name)
                if (!((c is >= 'a' and <= 'z') || (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9') || c == '_'))
                    throw new ModProblem("a \"name\" is letters, digits and _ only");
            return name;
        }

        public static Vector2Int? Pixel(JObject e, string key)
        {
            JToken t = e[key];
            if (t == null || t.Type == JTokenType.Null) return null;
            if (t is JArray a && a.Count == 2 &&
                a[0].Type is JTokenType.Integer or JTokenType.Float &&
                a[1].Type is JTokenType.Integer or JTokenType.Float)
                return new Vector2Int(Mathf.RoundToInt((float)a[0]), Mathf.RoundToInt((float)a[1]));
            throw new ModProblem("\"" + key + "\" is a pixel: [x, y] from the picture's top left");
        }

        public static (Vector2Int, Vector2Int)? Line(JObject e, string key)
        {
            JToken t = e[key];
            if (t == null || t.Type == JTokenType.Null) return null;
            // [[x, y], [x, y]] - two pixels.
            if (t is JArray a && a.Count == 2 && a[0] is JArray && a[1] is JArray)
            {
                // Wrapping the inner arrays under "a" and "b" lets Pixel check each one, and a bad
                // inner pixel throws with "a" or "b" as the key it names.
                JObject pair = new() { ["a"] = a[0], ["b"] = a[1] };
                // .Value never meets null here, because both entries are arrays, which Pixel
                // either reads or throws on.
                return (Pixel(pair, "a").Value, Pixel(pair, "b").Value);
            }
            throw new ModProblem("\"" + key + "\" is two pixels: [[x, y], [x, y]] from the picture's top left");
        }

        /// <summary>A colour as html writes it - "#ff4030", with or without the "#".</summary>
        public static Color? Colour(JObject e, string key)
        {
            JToken t = e[key];
            if (t == null || t.Type == JTokenType.Null) return null;
            // A bare "ff4030" gets its "#" added before parsing, and "#ff4030" is passed as it is.
            if (t.Type == JTokenType.String && ColorUtility.TryParseHtmlString(
                    ((string)t).StartsWith("#") ? (string)t : "#" + (string)t, out Color c))
                return c;
            throw new ModProblem("\"" + key + "\" is a colour: \"#ff4030\"");
        }

        public static float? Number(JObject e, string key, float least, float most)
        {
            JToken t = e[key];
            if (t == null || t.Type == JTokenType.Null) return null;
            // Both ends are inclusive: with 0 to 1, a value of 1 is read and 1.01 throws, as does
            // the string "0.5".
            if (t.Type is JTokenType.Integer or JTokenType.Float && (float)t >= least && (float)t <= most)
                return (float)t;
            throw new ModProblem("\"" + key + "\" is a number from " + least + " to " + most);
        }

        public static bool? Flag(JObject e, string key)
        {
            JToken t = e[key];
            if (t == null || t.Type == JTokenType.Null) return null;
            // Only a json boolean is read; "true" as a string or 1 throws.
            if (t.Type == JTokenType.Boolean) return (bool)t;
            throw new ModProblem("\"" + key + "\" is true or false");
        }

        /// <summary>A name as words: "right_pauldron" becomes "right pauldron", and a
        /// capital after a small letter starts a new word.</summary>
        public static string Spaced(this string name)
        {
            StringBuilder s = new();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '_') s.Append(' ');
                else if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1])) s.Append(' ').Append(char.ToLowerInvariant(c));
                else s.Append(c);
            }
            return s.ToString();
        }
    }
}
