/*
 * Builds a searchable index of a pack's files, either from a manifest's "pictures", "sounds" and
 * "texts" lists or from entries made one at a time. Read parses the JSON and turns each entry into
 * an OursFile whose kind comes from its extension. Each entry is then passed to Add, which keeps a
 * case-insensitive path dictionary in step with the Files list so that Of can look a file up. Find
 * filters Files by kind and ranks them by how the query's words match each file's name and path.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Modding.Bench.Overlay
{
    /// <summary>
    /// One file in a pack's folders: a picture, a sound or a text asset.
    /// </summary>
    public sealed class OursFile
    {
        /// <summary>Resource path, no extension, forward slashes -- GUI/Fonts/X.</summary>
        public string Path;
        public string Ext;
        public OverKind Kind;
        /// <summary>Pictures only: how many sprites are cut out of the sheet.</summary>
        public int Sprites;
        public int Width, Height;

        /// <summary>
        /// "GUI/Fonts/X" gives "GUI/Fonts"; a path with no slash, or whose only slash is its first
        /// character, gives "".
        /// </summary>
        public string Folder => Path.LastIndexOf('/') is int i && i > 0 ? Path.Substring(0, i) : "";
        public string Name => Path.LastIndexOf('/') is int i && i >= 0 ? Path.Substring(i + 1) : Path;
    }

    public sealed class OursIndex
    {
        public readonly List<OursFile> Files = new List<OursFile>();
        /// <summary>
        /// Paths compare ignoring case, so "gui/x" and "GUI/X" are one entry.
        /// </summary>
        readonly Dictionary<string, OursFile> _byPath = new Dictionary<string, OursFile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Case and leading dots are ignored, so ".PNG" and "png" both give Picture; null or an
        /// unknown extension gives Other.
        /// </summary>
        public static OverKind KindOf(string ext) =>
            (ext ?? "").ToLowerInvariant().TrimStart('.') switch
            {
                "png" => OverKind.Picture,
                "wav" or "ogg" or "mp3" => OverKind.Sound,
                "txt" or "csv" or "json" or "bytes" => OverKind.Text,
                _ => OverKind.Other,
            };

        /// <summary>Reads a manifest's pictures, sounds and texts lists; an unreadable one gives an empty index.</summary>
        public static OursIndex Read(string json)
        {
            OursIndex ix = new OursIndex();
            if (string.IsNullOrEmpty(json)) return ix;
            JObject o;
            // Malformed JSON yields the empty index instead of an exception.
            try { o = JObject.Parse(json); } catch (Newtonsoft.Json.JsonReaderException) { return ix; }
            foreach (string kind in new[] { "pictures", "sounds", "texts" })
                if (o[kind] is JArray a)
                    foreach (JToken t in a)
                    {
                        OursFile f = new OursFile();
                        if (t is JObject j)
                        {
                            f.Path = (string)j["path"];
                            f.Ext = ((string)j["ext"])?.TrimStart('.');
                            // "sprites" may be a list, whose length is used, or a plain integer;
                            // anything else gives 0. The same integer-or-0 rule holds for w and h.
                            f.Sprites = j["sprites"] is JArray s ? s.Count : j["sprites"]?.Type == JTokenType.Integer ? (int)j["sprites"] : 0;
                            f.Width = j["w"]?.Type == JTokenType.Integer ? (int)j["w"] : 0;
                            f.Height = j["h"]?.Type == JTokenType.Integer ? (int)j["h"] : 0;
                        }
                        else if (t.Type == JTokenType.String) f.Path = (string)t;
                        if (string.IsNullOrEmpty(f.Path)) continue;
                        // An entry without an extension gets one from the list it came from:
                        // pictures png, sounds wav, texts json.
                        f.Ext ??= kind == "pictures" ? "png" : kind == "sounds" ? "wav" : "json";
                        f.Kind = KindOf(f.Ext);
                        ix.Add(f);
                    }
            // Files is sorted once, after every entry is added, so it ends in path order.
            ix.Files.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
            return ix;
        }

        /// <summary>One pack entry, made without a manifest; with no extension given, one is chosen by kind.</summary>
        public static OursFile Make(string path, string ext, OverKind kind, int sprites, int width, int height) =>
            new OursFile { Path = path, Ext = (ext ?? (kind == OverKind.Picture ? "png" : kind == OverKind.Sound ? "ogg" : "json")).TrimStart('.'), Kind = kind, Sprites = sprites, Width = width, Height = height };

        /// <summary>
        /// Entries added one at a time through Add are appended, so Files stays in insertion order
        /// until this is called.
        /// </summary>
        public void Sort() => Files.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));

        public void Add(OursFile f)
        {
            // A null path, or a path already present in any letter case, is ignored, so the first
            // entry added wins.
            if (f == null || f.Path == null || _byPath.ContainsKey(f.Path)) return;
            _byPath[f.Path] = f;
            Files.Add(f);
        }
        public OursFile Of(string path) => path != null && _byPath.TryGetValue(path, out OursFile f) ? f : null;

        public List<OursFile> Find(string query, OverKind? kind, int most = 400)
        {
            // The query is lowercased and split on spaces and slashes, so "fonts/ti" becomes two
            // words.
            string[] words = (query ?? "").Trim().ToLowerInvariant().Split(new[] { ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
            List<(OursFile f, int s)> ok = new List<(OursFile, int)>();
            foreach (OursFile f in Files)
            {
                if (kind.HasValue && f.Kind != kind.Value) continue;
                string name = f.Name.ToLowerInvariant(), full = f.Path.ToLowerInvariant();
                // Starting at 1 keeps every file of the right kind when no words are typed.
                int s = 1;
                foreach (string w in words)
                {
                    // Every word must match or the file is dropped. For GUI/Fonts/Title and the
                    // words "ti" and "fonts": "ti" starts the name and scores 60, "fonts" is only
                    // in the path and scores 20, giving 1+60+20=81.
                    int part = name.StartsWith(w, StringComparison.Ordinal) ? 60 : name.Contains(w) ? 40 : full.Contains(w) ? 20 : 0;
                    if (part == 0) { s = 0; break; }
                    s += part;
                }
                if (s > 0) ok.Add((f, s));
            }
            // With no words there is no ranking and no cap: results follow the order of Files.
            if (words.Length != 0) ok.Sort((a, b) => b.s != a.s ? b.s.CompareTo(a.s) : string.Compare(a.f.Path, b.f.Path, StringComparison.OrdinalIgnoreCase));
            List<OursFile> results = new List<OursFile>(Math.Min(ok.Count, most));
            foreach ((OursFile f, int s) in ok) { if (words.Length != 0 && results.Count >= most) break; results.Add(f); }
            return results;
        }
    }
}
