using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Player
{
    /// <summary>
    /// Reads the texts a document item opens to. The loader (<see cref="ItemTextStore"/>) hands it the file.
    /// </summary>
    public static class ItemTexts
    {
        public const string ResourcePath = "Items/texts";

        /// <summary>Keyed by item id.</summary>
        /// <param name="problems">Kept rather than thrown: a bad entry says nothing, it is not what keeps the game up.</param>
        public static Dictionary<string, ItemText> Parse(string json, List<string> problems = null)
        {
            var texts = new Dictionary<string, ItemText>(StringComparer.Ordinal);
            // Empty input yields no texts and reports no problem.
            if (string.IsNullOrWhiteSpace(json)) return texts;
            JObject root;
            try { root = JObject.Parse(json); }
            catch (JsonReaderException ex) { problems?.Add("texts.json does not read: " + ex.Message); return texts; }
            // A file without a "texts" object yields nothing, silently.
            if (root["texts"] is not JObject entries) return texts;
            foreach (var pair in entries)
            {
                if (pair.Value is not JObject node) { problems?.Add(pair.Key + ": not an object"); continue; }
                // Absent fields become empty strings, never null.
                var good = new ItemText { Title = (string)node["title"] ?? "", Body = (string)node["body"] ?? "",
                    TitleSk = (string)node["titleSk"] ?? "", BodySk = (string)node["bodySk"] ?? "" };
                // An entry without a body is still stored; it is only reported.
                if (string.IsNullOrEmpty(good.Body) && string.IsNullOrEmpty(good.BodySk)) problems?.Add(pair.Key + ": no body");
                // The cap is the same one either wording has to live under.
                if (Encoding.UTF8.GetByteCount(good.Body) > 4096
                    || Encoding.UTF8.GetByteCount(good.BodySk) > 4096)
                    problems?.Add(pair.Key + ": body over 4 KB");
                texts[pair.Key] = good;
            }
            return texts;
        }
    }
}
