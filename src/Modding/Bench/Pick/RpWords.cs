using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Modding.Bench.Pick
{
    /// <summary>
    /// Reading what a string is for: every JSON key with the values it takes
    /// in the whole document, so a key whose values are all ids of one table
    /// is found as rows of that table, one whose values are all pictures or
    /// sounds as those, and a key with a few short values as a choice.
    /// No list of keys is kept; the data is asked.
    /// </summary>
    public static class RpWords
    {
        /// <summary>
        /// One key name across the whole document, however deep and in however many objects it
        /// occurs.
        /// </summary>
        public sealed class Key
        {
            public string Name;
            /// <summary>
            /// Every string occurrence is counted, even after Values stops growing.
            /// </summary>
            public int Seen;
            /// <summary>The distinct values seen, sorted; collection stops once there are more than 96.</summary>
            public readonly SortedSet<string> Values = new SortedSet<string>(StringComparer.Ordinal);
        }

        /// <summary>Keys that hold text for a player to read; never asked for a choice.</summary>
        static readonly HashSet<string> Free = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "name", "title", "label", "en", "sk", "cs", "de", "note", "notes", "text", "description",
            "desc", "line", "lines", "say", "says", "comment", "why", "hint", "tip", "id",
        };
        /// <summary>The longest list of choices a key may have before it is kept as text.</summary>
        public const int MostChoices = 24;

        /// <summary>
        /// "items[2].icon" gives "icon"; "a.b[0][1]" drops both indexes and gives "b". A bracket at
        /// position 0 is left in place.
        /// </summary>
        public static string NameOf(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            while (key.EndsWith("]", StringComparison.Ordinal) && key.LastIndexOf('[') > 0) key = key.Substring(0, key.LastIndexOf('['));
            int d = key.LastIndexOf('.');
            return d < 0 ? key : key.Substring(d + 1);
        }

        /// <summary>
        /// Every string value of every key in the document, in one walk.
        /// </summary>
        public static Dictionary<string, Key> Keys(JObject doc)
        {
            Dictionary<string, Key> keys = new Dictionary<string, Key>(StringComparer.Ordinal);
            // Keys are plain property names, not paths, so "icon" at different depths shares one
            // entry. Array items count under the array's own key.
            void Walk(JToken t, string name)
            {
                switch (t)
                {
                    case JObject o: foreach (JProperty p in o.Properties()) Walk(p.Value, p.Name); break;
                    case JArray a: foreach (JToken x in a) Walk(x, name); break;
                    // Only strings count. Numbers, booleans and nulls are skipped, and so is a
                    // value with no property name.
                    case JValue v when v.Type == JTokenType.String && name != null:
                        if (!keys.TryGetValue(name, out Key k)) keys[name] = k = new Key { Name = name };
                        k.Seen++;
                        // The check comes before the add, so up to 97 values are kept.
                        if (k.Values.Count <= 96) k.Values.Add((string)v);
                        break;
                }
            }
            if (doc != null) Walk(doc, null);
            return keys;
        }

        /// <summary>
        /// What a key's values are: rows of a table whose ids hold them all,
        /// pictures, sounds, or a short list of choices; null when text.
        /// <paramref name="ids"/> maps a table's name to its id column's values;
        /// <paramref name="isPicture"/> and <paramref name="isSound"/> answer for
        /// a value that names a file.
        /// </summary>
        public static PickWant For(Key k, IReadOnlyDictionary<string, HashSet<string>> ids, Func<string, bool> isPicture, Func<string, bool> isSound)
        {
            // Text keys and keys with no string values are never offered a pick.
            if (k == null || Free.Contains(k.Name) || k.Values.Count == 0) return null;
            // Tables are tried in the dictionary's order; the first whose ids hold every collected
            // value wins.
            if (ids != null)
                foreach (KeyValuePair<string, HashSet<string>> t in ids)
                {
                    bool all = true;
                    foreach (string v in k.Values) if (!t.Value.Contains(v)) { all = false; break; }
                    if (all) return new PickWant("a row of " + t.Key, PickKind.Rp) { Of = t.Key };
                }
            if (isPicture != null && AllOf(k, isPicture)) return new PickWant("a picture", PickKind.Picture);
            if (isSound != null && AllOf(k, isSound)) return new PickWant("a sound", PickKind.Sound);
            // Each value must appear twice on average: 3 distinct values need at least 6
            // occurrences.
            if (k.Values.Count <= MostChoices && k.Seen >= k.Values.Count * 2 && AllShort(k))
            {
                string[] v = new string[k.Values.Count];
                k.Values.CopyTo(v);
                return new PickWant("one of " + k.Values.Count, PickKind.Choice) { Choices = v, Free = true };
            }
            return null;
        }
        // A choice is a short word: no value longer than 40, and none with a
        // space in it longer than MostChoices.
        static bool AllShort(Key k)
        {
            foreach (string v in k.Values) if (v.Length > 40 || (v.IndexOf(' ') >= 0 && v.Length > MostChoices)) return false;
            return true;
        }
        public static bool AllOf(Key k, Func<string, bool> test)
        {
            foreach (string v in k.Values) if (!test(v)) return false;
            return true;
        }
    }
}
