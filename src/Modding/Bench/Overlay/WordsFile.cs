using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Modding.Bench.Overlay
{
    /// <summary>
    /// One texts/{code}.json, read for writing: {"name"?, "words": {english: to}}
    /// in the order it is written down, and everything else in it carried through
    /// untouched.
    /// </summary>
    public sealed class WordsFile
    {
        public string Code;
        public string Name;
        public readonly List<KeyValuePair<string, string>> Words = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Properties other than name and words, written back after them.
        /// </summary>
        public JObject Rest = new JObject();
        /// <summary>Changed since the last save.</summary>
        public bool Unsaved;

        public static string FileFor(string code) => "texts/" + code + ".json";

        public static WordsFile Read(string code, string json, List<string> problems)
        {
            WordsFile f = new WordsFile { Code = code };
            if (string.IsNullOrWhiteSpace(json)) return f;
            JObject o;
            try { o = JObject.Parse(json); }
            catch (JsonReaderException e) { problems?.Add($"texts/{code}: a mistake on line {e.LineNumber}, near column {e.LinePosition}"); return f; }
            foreach (JProperty p in o.Properties())
            {
                // A translation that is not a string is kept as its compact JSON text, so it is
                // written back as a string.
                if (p.Name == "name" && p.Value.Type == JTokenType.String) f.Name = (string)p.Value;
                else if (p.Name == "words" && p.Value is JObject w)
                    foreach (JProperty k in w.Properties()) f.Words.Add(new KeyValuePair<string, string>(k.Name, k.Value.Type == JTokenType.String ? (string)k.Value : k.Value.ToString(Formatting.None)));
                else f.Rest[p.Name] = p.Value.DeepClone();
            }
            return f;
        }

        /// <summary>The file's text: name, words, then the rest, indented.</summary>
        public string Text()
        {
            JObject o = new JObject();
            if (!string.IsNullOrEmpty(Name)) o["name"] = Name;
            JObject words = new JObject();
            // Empty words are dropped; if a word appears twice, the later value is written.
            foreach (KeyValuePair<string, string> kv in Words) if (!string.IsNullOrEmpty(kv.Key)) words[kv.Key] = kv.Value ?? "";
            o["words"] = words;
            foreach (JProperty p in Rest.Properties()) o[p.Name] = p.Value.DeepClone();
            return o.ToString(Formatting.Indented);
        }

        /// <summary>
        /// An exact, ordinal match; the first one found.
        /// </summary>
        public int IndexOf(string english) { for (int i = 0; i < Words.Count; i++) if (Words[i].Key == english) return i; return -1; }

        /// <summary>
        /// Sets a word, renaming it from <paramref name="was"/> when given; an empty word with an empty value deletes it.
        /// </summary>
        public void Set(string english, string to, string was = null)
        {
            // When renaming, the entry is found by its old word and keeps its place.
            int at = IndexOf(was ?? english);
            // The delete removes the entry found under was, or under the empty word when was is
            // null.
            if (string.IsNullOrEmpty(english) && string.IsNullOrEmpty(to)) { if (at >= 0) Words.RemoveAt(at); }
            else if (at >= 0) Words[at] = new KeyValuePair<string, string>(english, to);
            else Words.Add(new KeyValuePair<string, string>(english, to));
            // Marked unsaved even when nothing was found to delete.
            Unsaved = true;
        }

        public int Done { get { int n = 0; foreach (KeyValuePair<string, string> w in Words) if (!string.IsNullOrEmpty(w.Value)) n++; return n; } }

        /// <summary>Adds code's file to manifest.texts: a string, or a list whose first is the main file. Order kept, no duplicates; true when the manifest changed.</summary>
        public static bool List(JObject manifest, string code, string file)
        {
            // A texts value that is not an object is replaced by an empty one.
            if (!(manifest["texts"] is JObject t)) manifest["texts"] = t = new JObject();
            JToken have = t[code];
            if (have == null) { t[code] = file; return true; }
            // The assignment's result is never null, so a different file turns the string into
            // [old, new] and reports a change.
            if (have.Type == JTokenType.String) return (string)have != file && (t[code] = new JArray(have, file)) != null;
            if (have is JArray a)
            {
                foreach (JToken x in a) if (x.Type == JTokenType.String && (string)x == file) return false;
                a.Add(file);
                return true;
            }
            // Any other value is kept as the first of a new list.
            t[code] = new JArray(have, file);
            return true;
        }

        /// <summary>manifest.texts as (code, main file), in the order written down; a list's first is the main one.</summary>
        public static List<(string code, string file)> Listed(JObject manifest)
        {
            List<(string, string)> r = new List<(string, string)>();
            // Entries whose value is neither a string nor a list starting with one are skipped.
            if (manifest?["texts"] is JObject t) foreach (JProperty p in t.Properties())
                if (p.Value.Type == JTokenType.String) r.Add((p.Name, (string)p.Value));
                else if (p.Value is JArray a && a.Count > 0 && a[0].Type == JTokenType.String) r.Add((p.Name, (string)a[0]));
            return r;
        }
    }
}
