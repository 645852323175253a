/*
 * Builds and reads a compact JSON index of the files under every `Resources` folder of an assets
 * directory. `Scan` sorts files into pictures, sounds and texts by extension. For pictures it also
 * reads the PNG header and the Unity meta beside the file, recording size, pixels per unit, pivot,
 * border and sheet cuts. Each kind goes out as its own array, sorted by path. `Read` turns that
 * JSON back into `Entry` objects that can be looked up by kind or by path. An optional `Seen`
 * cache, keyed by a picture's path and a size-and-time stamp, lets `Scan` skip pictures that have
 * not changed, and `Scan` drops any cached picture it no longer finds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Modding
{
    /// The index baked into the mods bundle at `ModResourceIndex`: what the `Resources` folders hold, so that none of that has to be scanned again at load.
    public sealed class ResourceIndex
    {
        /// <summary>
        /// Also listed in NotOverlaid, so the index's own text file is never indexed as a text.
        /// </summary>
        public const string ResourcePath = "ModResourceIndex";

        /// <summary>
        /// The three values of Entry.Look. Picture writes a look only for sprite imports, and
        /// ReadKind fills in Texture when it is absent.
        /// </summary>
        public const string Sprite = "sprite";
        public const string Sheet = "sheet";
        public const string Texture = "texture";

        /// <summary>
        /// One indexed file, built by ReadKind from the JSON keys path, ext, look, w, h, ppu,
        /// merged and sprites.
        /// </summary>
        public sealed class Entry
        {
            public string Path;         // relative to its Resources folder, with `/`, without the extension (as Resources.Load takes it)
            public string Ext;          // lower case, with the dot
            public ResourceKind Kind;
            public string Look;         // pictures only: Sprite, Sheet or Texture
            public int Width;         // the picture's size in pixels, 0 if unknown
            public int Height;
            public float PixelsPerUnit; // from the meta, 0 if unknown
            public bool Merged;         // a barks text (TextBook.IsBarks)
            public Cut[] Sprites;       // the cuts of a sprite or sheet picture, null otherwise
        }


        /// <summary>
        /// One sprite rectangle of a picture. ReadKind gives a missing pivot 0.5 on each axis and
        /// keeps Border only when the JSON holds exactly four values.
        /// </summary>
        public sealed class Cut
        {
            public string Name;
            public int X, Y, Width, Height; // rect in pixels, as in the meta
            public float PivotX, PivotY;
            public int[] Border;            // of a 9-sliced image: left, bottom, right, top
        }

        /// What earlier scans found for each picture, so that a picture whose file and meta are unchanged need not be read again. The key is the picture's path under the assets folder, the stamp the size and last write time of the picture and its meta.
        public sealed class Seen
        {
            public int Count => _by.Count;

            /// <summary>
            /// Expects an object mapping each key to {"s": stamp, "e": entry}. A property with no
            /// stamp, or whose entry is not an object, is dropped. Null or empty text gives an
            /// empty cache, and malformed JSON throws from JObject.Parse.
            /// </summary>
            public static Seen Read(string json)
            {
                Seen seen = new Seen();
                if (string.IsNullOrEmpty(json))
                {
                    return seen;
                }
                JObject root = JObject.Parse(json);
                foreach (JProperty p in root.Properties())
                {
                    var pair = p.Value as JObject;
                    if (pair == null || pair["s"] == null)
                    {
                        continue;
                    }
                    var entry = pair["e"] as JObject;
                    if (entry != null)
                    {
                        seen._by[p.Name] = ((string)pair["s"], entry);
                    }
                }
                return seen;
            }

            /// <summary>
            /// Writes the same shape that Read takes, so the cache can be saved between scans.
            /// </summary>
            public string Write()
            {
                JObject root = new JObject();
                foreach (KeyValuePair<string, (string Stamp, JObject Entry)> pair in _by)
                {
                    root[pair.Key] = new JObject() { ["s"] = pair.Value.Stamp, ["e"] = pair.Value.Entry };
                }
                return root.ToString(Formatting.None);
            }

            /// <summary>
            /// A hit needs the key and an ordinally equal stamp. Any change in the size or write
            /// time of the picture or of its meta turns the stamp into a miss.
            /// </summary>
            internal bool TryGet(string key, string stamp, out JObject entry)
            {
                entry = _by.TryGetValue(key, out var p) && p.Item1 == stamp ? p.Item2 : null;
                return entry != null;
            }

            internal void Put(string key, string stamp, JObject entry) => _by[key] = (stamp, entry);

            /// <summary>
            /// Collects the keys first and removes them afterwards, because removing from a
            /// Dictionary while enumerating its Keys throws.
            /// </summary>
            internal void KeepOnly(HashSet<string> keys)
            {
                var gone = new List<string>();
                foreach (string key in _by.Keys)
                {
                    if (!keys.Contains(key))
                    {
                        gone.Add(key);
                    }
                }
                foreach (string key in gone)
                {
                    _by.Remove(key);
                }
            }

            /// <summary>
            /// Keys compare ordinally and so are case sensitive, unlike _byPath.
            /// </summary>
            readonly Dictionary<string, (string Stamp, JObject Entry)> _by = new Dictionary<string, (string, JObject)>(StringComparer.Ordinal);
        }

        /// <summary>
        /// A shared index with no entries, for when there is nothing to read.
        /// </summary>
        public static readonly ResourceIndex Empty = new ResourceIndex();

        /// <summary>
        /// Both this array and Usual have four slots indexed by (int)ResourceKind. Scan omits ext
        /// when it equals Usual[(int)kind], and ReadKind restores that same default.
        /// </summary>
        readonly List<Entry>[] _byKind = { new List<Entry>(), new List<Entry>(), new List<Entry>(), new List<Entry>() };
        /// <summary>
        /// Case insensitive, so "UI/Icon" and "ui/icon" reach the same entry. Each path holds one
        /// entry across all kinds, chosen by Add.
        /// </summary>
        readonly Dictionary<string, Entry> _byPath = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyList<Entry> Of(ResourceKind kind) => _byKind[(int)kind];

        /// <summary>
        /// The query is passed through ResourceOverlay.Clean before lookup. A null path or an
        /// unknown one gives null.
        /// </summary>
        public Entry Find(string path) =>
            path != null && _byPath.TryGetValue(ResourceOverlay.Clean(path), out var e) ? e : null;

        public int Count => _byPath.Count;

        /// <summary>
        /// Pictures are read before sounds and texts. Because of that order, Add keeps the picture
        /// whenever paths collide.
        /// </summary>
        public static ResourceIndex Read(string json)
        {
            var index = new ResourceIndex();
            if (string.IsNullOrEmpty(json))
            {
                return index;
            }
            JObject root = JObject.Parse(json);
            index.ReadKind(root["pictures"] as JArray, ResourceKind.Picture);
            index.ReadKind(root["sounds"] as JArray, ResourceKind.Sound);
            index.ReadKind(root["texts"] as JArray, ResourceKind.Text);
            return index;
        }

        /// <summary>
        /// A missing array adds nothing. Missing fields take defaults: ext from Usual, look Texture
        /// for pictures, size and ppu 0, merged false.
        /// </summary>
        void ReadKind(JArray list, ResourceKind kind)
        {
            if (list == null)
            {
                return;
            }
            foreach (JToken token in list)
            {
                var entry = new Entry
                {
                    Path = (string)token["path"],
                    Ext = (string)token["ext"] ?? Usual[(int)kind],
                    Kind = kind,
                    Look = kind == ResourceKind.Picture ? (string)token["look"] ?? Texture : null,
                    Width = (int?)token["w"] ?? 0,
                    Height = (int?)token["h"] ?? 0,
                    PixelsPerUnit = (float?)token["ppu"] ?? 0f,
                    Merged = (bool?)token["merged"] ?? false,
                };
                // An entry with no sprites array keeps Sprites null.
                if (token["sprites"] is JArray cut)
                {
                    entry.Sprites = new Cut[cut.Count];
                    for (int i = 0; i < cut.Count; i++)
                    {
                        JToken c = cut[i];
                        JArray border = c["border"] as JArray;
                        entry.Sprites[i] = new Cut
                        {
                            Name = (string)c["name"],
                            X = (int?)c["x"] ?? 0,
                            Y = (int?)c["y"] ?? 0,
                            Width = (int?)c["w"] ?? 0,
                            Height = (int?)c["h"] ?? 0,
                            PivotX = (float?)c["pivot"]?[0] ?? 0.5f,
                            PivotY = (float?)c["pivot"]?[1] ?? 0.5f,
                            Border = border != null && border.Count == 4 ? new[] { (int)border[0], (int)border[1], (int)border[2], (int)border[3] } : null,
                        };
                    }
                }
                Add(entry);
            }
        }

        /// <summary>
        /// Entries go into the kind list unconditionally, but _byPath keeps only one entry per
        /// path.
        /// </summary>
        void Add(Entry e)
        {
            if (string.IsNullOrEmpty(e.Path))
            {
                return; // nothing to find it by
            }
            _byKind[(int)e.Kind].Add(e);
            // Example: after the picture "UI/Icon", a sound "UI/Icon" joins the sound list but
            // Find still returns the picture. A sound followed by a text of the same path is
            // replaced by the text.
            if (!_byPath.TryGetValue(e.Path, out Entry prior) || prior.Kind != ResourceKind.Picture)
            {
                _byPath[e.Path] = e; // a picture keeps its path against a sound or a text of the same name
            }
        }

        // Texts the scan leaves out of the index.
        static readonly string[] NotOverlaid = { "RP/", "Build/", "Text/built", ResourcePath, "ModAssetIndex" };

        static readonly string[] Usual = { "", ".png", ".ogg", ".json" };
        /// <summary>
        /// Pulls numbers out of meta values. Example: "{x: 0.5, y: 0.25}" yields "0.5" and "0.25".
        /// </summary>
        static readonly Regex Number = new Regex(@"-?[0-9.]+(?:e-?[0-9]+)?", RegexOptions.IgnoreCase);

        /// <summary>
        /// Each kind's output is sorted ordinally by path after all folders are read. The same path
        /// found in two Resources folders gives two entries in the output.
        /// </summary>
        public static string Scan(string assets, Seen seen = null)
        {
            int Order(JObject a, JObject b) => string.CompareOrdinal((string)a["path"], (string)b["path"]);
            var pictures = new List<JObject>();
            var sounds = new List<JObject>();
            var texts = new List<JObject>();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (string folder in ResourcesFolders(assets))
            {
                // A meta is keyed by its full name, so a picture finds its meta as its own full
                // name plus ".meta", in any case.
                var metas = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
                var files = new List<FileInfo>();
                foreach (FileInfo file in new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    if (file.Extension.Equals(".meta", StringComparison.OrdinalIgnoreCase))
                    {
                        metas[file.FullName] = file;
                    }
                    else
                    {
                        files.Add(file);
                    }
                }
                // Files are handled in ordinal order of full name.
                files.Sort((a, b) => string.CompareOrdinal(a.FullName, b.FullName));
                foreach (FileInfo file in files)
                {
                    string full = file.FullName;
                    string ext = file.Extension.ToLowerInvariant();
                    // Example: folder "/p/Assets/Mods/Resources" and file
                    // ".../Resources/UI/Icon.PNG" give rel "UI/Icon.PNG", ext ".png" and path
                    // "UI/Icon". A file with no extension keeps its whole rel as path.
                    string rel = full.Substring(folder.Length).Replace('\\', '/').TrimStart('/');
                    string path = rel.Substring(0, rel.Length - ext.Length);
                    ResourceKind kind = KindOfOurs(ext);
                    if (kind == ResourceKind.None)
                    {
                        continue; // not a picture, sound or text
                    }
                    // A NotOverlaid item ending in "/" skips every path under that folder, for
                    // example "Build/x". Any other item must match the whole path, ignoring case.
                    if (kind == ResourceKind.Text && Array.Exists(NotOverlaid, n => n.EndsWith("/") ? path.StartsWith(n, StringComparison.OrdinalIgnoreCase) : path.Equals(n, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    JObject o;
                    if (kind == ResourceKind.Picture)
                    {
                        // the meta sits beside the picture, under its name plus `.meta`
                        FileInfo meta;
                        metas.TryGetValue(full + ".meta", out meta);
                        // The cache key is the file's path below assets with forward slashes, so
                        // it does not depend on the platform's separator.
                        string key = full.Substring(assets.Length).Replace('\\', '/');
                        // Example: a 2048-byte picture with no meta gives "2048:<ticks>:-".
                        // Editing either the picture or its meta changes the stamp.
                        string stamp = file.Length + ":" + file.LastWriteTimeUtc.Ticks + ":" + (meta != null ? meta.Length + ":" + meta.LastWriteTimeUtc.Ticks : "-");
                        keys.Add(key);
                        // A hit reuses the stored JObject and reads neither the PNG nor the meta.
                        // A miss builds the object and stores it under the new stamp.
                        if (seen == null || !seen.TryGet(key, stamp, out o))
                        {
                            o = new JObject { ["path"] = path };
                            if (ext != Usual[(int)kind])
                            {
                                o["ext"] = ext;
                            }
                            // With no meta, Top finds nothing, so the picture is recorded as a
                            // plain texture with only its size.
                            Picture(full, o, meta != null ? File.ReadAllText(meta.FullName) : "");
                            seen?.Put(key, stamp, o);
                        }
                    }
                    else
                    {
                        o = new JObject { ["path"] = path };
                        if (ext != Usual[(int)kind])
                        {
                            o["ext"] = ext;
                        }
                        // The merged flag comes from TextBook.IsBarks on the path without its
                        // extension.
                        if (kind == ResourceKind.Text && TextBook.IsBarks(path))
                        {
                            o["merged"] = true;
                        }
                    }
                    (kind == ResourceKind.Picture ? pictures : kind == ResourceKind.Sound ? sounds : texts).Add(o);
                }
            }
            // Keys gather across all folders, so the cache keeps exactly the pictures seen
            // somewhere in this scan.
            seen?.KeepOnly(keys);
            pictures.Sort(Order);
            sounds.Sort(Order);
            texts.Sort(Order);
            // This string is what Read parses: three arrays named pictures, sounds and texts.
            return new JObject { ["pictures"] = new JArray(pictures), ["sounds"] = new JArray(sounds), ["texts"] = new JArray(texts) }.ToString(Formatting.None);
        }

        /// Every `Resources` folder under the assets, bar the editor's, in ordinal order.
        public static List<string> ResourcesFolders(string assets)
        {
            // Example: with assets "/p/Assets", the folder "/p/Assets/Editor/Resources" gives rel
            // "/Editor/Resources", which contains "/Editor/" and is left out.
            var folders = new List<string>();
            foreach (string folder in Directory.GetDirectories(assets, "Resources", SearchOption.AllDirectories))
            {
                string rel = folder.Substring(assets.Length).Replace('\\', '/');
                if (!rel.Contains("/Editor/") && !rel.Contains("/Editor Default Resources"))
                {
                    folders.Add(folder);
                }
            }
            folders.Sort(StringComparer.Ordinal);
            return folders;
        }

        /// <summary>
        /// Scan lowercases the extension before calling this. Anything unlisted returns None, and
        /// Scan skips the file.
        /// </summary>
        static ResourceKind KindOfOurs(string ext)
        {
            switch (ext)
            {
                case ".png":
                case ".psd":
                case ".jpg":
                case ".tga":
                case ".tif":
                case ".tiff":
                case ".bmp":
                case ".gif":
                case ".jpeg":
                    return ResourceKind.Picture;
                case ".wav":
                case ".ogg":
                case ".mp3":
                case ".aif":
                case ".aiff":
                case ".flac":
                    return ResourceKind.Sound;
                case ".txt":
                case ".json":
                case ".xml":
                case ".csv":
                case ".yaml":
                case ".html":
                case ".htm":
                case ".bytes":
                    return ResourceKind.Text;
                default:
                    return ResourceKind.None;
            }
        }

        // Reads the picture's size from its PNG header and, from the meta the Unity editor keeps beside it, how it is cut into sprites: pivot and border of a single sprite, every cut with its rectangle for a sheet.
        static void Picture(string full, JObject o, string meta)
        {
            (int w, int h) = PngSize(full);
            // PngSize gives 0 for non-PNG pictures such as .psd or .jpg, so w and h are left out
            // and Read makes them 0.
            if (w > 0)
            {
                o["w"] = w;
                o["h"] = h;
            }
            // A picture counts as sprites only with a textureType of 8 and a spriteMode other than
            // "0". A missing spriteMode still counts as a single sprite.
            bool image = Top(meta, "textureType") == "8";
            string mode = Top(meta, "spriteMode");
            if (!image || mode == "0")
            {
                return; // not imported as sprites: a plain texture
            }
            // Falls back to 100 when the field is missing or does not parse.
            o["ppu"] = Float(Top(meta, "spritePixelsToUnits"), 100f);
            if (mode == "2")
            {
                o["look"] = Sheet;
                o["sprites"] = SheetSprites(meta);
                return;
            }
            // A single sprite is one cut covering the whole picture from 0,0, named after the
            // file.
            o["look"] = Sprite;
            (float px, float py) = PivotOf(Top(meta, "alignment"), Top(meta, "spritePivot"));
            JObject one = new JObject
            {
                ["name"] = Path.GetFileNameWithoutExtension(full),
                ["x"] = 0,
                ["y"] = 0,
                ["w"] = w,
                ["h"] = h,
                ["pivot"] = new JArray(px, py),
            };
            Border(one, Top(meta, "spriteBorder"));
            o["sprites"] = new JArray(one);
        }

        /// <summary>
        /// Parses the spriteSheet block line by line by indentation rather than with a YAML parser.
        /// Indent 4 "- " starts a sprite. Indent 6 holds its fields, and indent 8 under "rect:"
        /// holds the rectangle. Fields are kept as temporary keys until the final pass.
        /// </summary>
        static JArray SheetSprites(string meta)
        {
            var result = new JArray();
            // Only a spriteSheet key indented two spaces matches. With no match, the result is
            // empty.
            int found = meta.IndexOf("\n  spriteSheet:", StringComparison.Ordinal);
            if (found < 0)
            {
                return result;
            }
            JObject current = null;
            bool inRect = false;
            string[] lines = meta.Substring(found + 1).Split('\n');
            // Starts at 1 because lines[0] is the spriteSheet line itself.
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                string t = line.TrimStart();
                int ind = line.Length - t.Length;
                if (t.Length == 0)
                {
                    continue;
                }
                // Indent 2 or less means a sibling key of spriteSheet, so the block is over.
                if (ind <= 2)
                {
                    break; // past the spriteSheet block
                }
                if (ind == 4)
                {
                    if (t.StartsWith("- "))
                    {
                        current = new JObject();
                        result.Add(current);
                        inRect = false;
                        continue;
                    }
                    // Another indent-4 key after the sprites list ends the list. Indent-4 keys
                    // before the first "- ", such as the list's own name, are skipped.
                    if (current != null)
                    {
                        break; // end of the last entry's block
                    }
                    continue;
                }
                if (current == null)
                {
                    continue;
                }
                t = t.Trim();
                if (ind == 6)
                {
                    // Reset on every indent-6 line, so only indent-8 lines directly under "rect:"
                    // are read as the rectangle.
                    inRect = t == "rect:";
                    if (t.StartsWith("name: "))
                    {
                        current["name"] = t.Substring(6).Trim();
                    }
                    else if (t.StartsWith("alignment: "))
                    {
                        current["alignment"] = t.Substring(11).Trim();
                    }
                    else if (t.StartsWith("pivot: "))
                    {
                        current["pivotText"] = t.Substring(7).Trim();
                    }
                    else if (t.StartsWith("border: "))
                    {
                        current["borderText"] = t.Substring(8).Trim();
                    }
                }
                else if (inRect && ind == 8)
                {
                    if (t.StartsWith("x: "))
                    {
                        // Rect values parse as floats and are truncated: "x: 32.5" becomes 32.
                        current["x"] = (int)Float(t.Substring(3), 0f);
                    }
                    else if (t.StartsWith("y: "))
                    {
                        current["y"] = (int)Float(t.Substring(3), 0f);
                    }
                    else if (t.StartsWith("width: "))
                    {
                        current["w"] = (int)Float(t.Substring(7), 0f);
                    }
                    else if (t.StartsWith("height: "))
                    {
                        current["h"] = (int)Float(t.Substring(8), 0f);
                    }
                }
            }
            // Turns the stashed alignment, pivot and border text into pivot and border values,
            // then removes the temporary keys.
            foreach (JObject s in result)
            {
                (float px, float py) = PivotOf((string)s["alignment"], (string)s["pivotText"]);
                Border(s, (string)s["borderText"]);
                s.Remove("alignment");
                s.Remove("pivotText");
                s.Remove("borderText");
                s["pivot"] = new JArray(px, py);
            }
            return result;
        }

        /// <summary>
        /// Alignments 1 to 8 give fixed corners and edge midpoints, with y of 1 on the top row. "9"
        /// reads the custom pivot: "{x: 0.25, y: 0.75}" gives (0.25, 0.75). Fewer than two numbers
        /// gives the center.
        /// </summary>
        public static (float PivotX, float PivotY) PivotOf(string alignment, string custom)
        {
            switch (alignment)
            {
                case "1": return (0f, 1f);
                case "2": return (0.5f, 1f);
                case "3": return (1f, 1f);
                case "4": return (0f, 0.5f);
                case "5": return (1f, 0.5f);
                case "6": return (0f, 0f);
                case "7": return (0.5f, 0f);
                case "8": return (1f, 0f);
                case "9":
                {
                    var nums = Numbers(custom);
                    return nums.Length >= 2 ? (nums[0], nums[1]) : (0.5f, 0.5f);
                }
                default:
                    return (0.5f, 0.5f); // 0 is the center, and so is a missing alignment
            }
        }

        /// <summary>
        /// A border is written only with exactly four numbers that are not all zero. The values are
        /// truncated to int and kept in the meta's order.
        /// </summary>
        static void Border(JObject sprite, string text)
        {
            float[] v = Numbers(text);
            if (v.Length == 4 && (v[0] != 0f || v[1] != 0f || v[2] != 0f || v[3] != 0f))
            {
                sprite["border"] = new JArray((int)v[0], (int)v[1], (int)v[2], (int)v[3]);
            }
        }

        /// <summary>
        /// Matches the field only at exactly two spaces of indent at a line's start, and the first
        /// match wins. Trim also strips the "\r" of CRLF files. Example: "  spriteMode: 2" gives
        /// "2", and an absent field gives null.
        /// </summary>
        static string Top(string meta, string field)
        {
            Match m = Regex.Match(meta, @"^  " + field + @": ?(.*)$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Null or empty text gives an empty array, and any match that fails to parse becomes 0.
        /// </summary>
        static float[] Numbers(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return Array.Empty<float>();
            }
            MatchCollection all = Number.Matches(text);
            var result = new float[all.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Float(all[i].Value, 0f);
            }
            return result;
        }

        /// <summary>
        /// Invariant culture, so "0.5" parses the same under any system locale.
        /// </summary>
        static float Float(string text, float otherwise) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : otherwise;

        /// <summary>
        /// Checks the first four bytes of the PNG signature, then reads width and height as
        /// big-endian integers at bytes 16 and 20 of the header. Example: 00 00 01 00 gives 256. A
        /// short file, a non-PNG file or an IOException gives (0, 0).
        /// </summary>
        public static (int Width, int Height) PngSize(string file)
        {
            try
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    var head = new byte[24];
                    if (stream.Read(head, 0, 24) < 24 || head[0] != 137 || head[1] != (byte)'P' || head[2] != (byte)'N' || head[3] != (byte)'G')
                    {
                        return (0, 0);
                    }
                    return ((head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19],
                            (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23]);
                }
            }
            catch (IOException)
            {
                return (0, 0); // unreadable: size unknown
            }
        }
    }
}
