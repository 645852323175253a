using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Modding
{
    /// <summary>
    /// The mods' resource files, sorted by the path the game asks Resources for and by kind. A
    /// mod loaded later wins a path over one loaded before it.
    /// </summary>
    public sealed class ResourceOverlay
    {
        /// <summary>One file of a mod standing at a resources path.</summary>
        public sealed class Entry
        {
            /// <summary>The path the game asks for: no extension, forward slashes.</summary>
            public string Path;

            /// <summary>The file on disk.</summary>
            public string Full;

            /// <summary>The extension, lower case with its dot.</summary>
            public string Ext;

            /// <summary>The file under its mod, for telling of a problem: "resources/ui/a.png".</summary>
            public string Relative;

            public ResourceKind Kind;

            /// <summary>The mod it came from.</summary>
            public object Owner;
        }

        /// <summary>Where one cut of the base's picture falls on the mod's: its rect and border in the mod picture's pixels, its pivot a fraction of the rect.</summary>
        public struct Cut
        {
            public Rect Rect;
            public Vector2 Pivot;
            public Vector4 Border;
        }

        static readonly string[] Pictures = { ".png" };
        static readonly string[] Texts = { ".txt", ".json", ".bytes", ".csv", ".xml", ".yaml", ".html", ".htm", ".md", ".fnt" };

        readonly Dictionary<string, Entry> _byPath = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public int Count => _byPath.Count;

        public void Clear() => _byPath.Clear();

        /// <summary>
        /// A path as the lookups key it: forward slashes, no leading, trailing or doubled slash.
        /// Null gives "".
        /// </summary>
        public static string Clean(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string p = path.Trim().Replace('\\', '/');
            while (p.Contains("//")) p = p.Replace("//", "/");
            return p.Trim('/');
        }

        /// <summary>What a file is made as when something of this type is asked for.</summary>
        public static Type MadeAs(Type asked)
        {
            if (asked == typeof(UnityEngine.Object) || asked == typeof(Texture)) return typeof(Texture2D);
            if (asked == typeof(UnityEngine.Audio.AudioResource)) return typeof(AudioClip);
            return asked;
        }

        /// <summary>The kind of file that serves an asked type, or None when no file can.</summary>
        public static ResourceKind KindFor(Type type)
        {
            if (type == null) return ResourceKind.None;
            if (typeof(Texture).IsAssignableFrom(type) || typeof(Sprite).IsAssignableFrom(type)) return ResourceKind.Picture;
            if (typeof(AudioClip).IsAssignableFrom(type)) return ResourceKind.Sound;
            if (typeof(TextAsset).IsAssignableFrom(type)) return ResourceKind.Text;
            return ResourceKind.None;
        }

        static ResourceKind KindOf(string ext)
        {
            if (Array.IndexOf(Pictures, ext) >= 0) return ResourceKind.Picture;
            if (Array.IndexOf(ModSounds.Kinds, ext) >= 0) return ResourceKind.Sound;
            if (Array.IndexOf(Texts, ext) >= 0) return ResourceKind.Text;
            return ResourceKind.None;
        }

        static string Key(string path, ResourceKind kind) => (int)kind + ":" + path;

        /// <summary>
        /// A mod's resources folder: each file stands at its path under the folder, over whatever
        /// stood there. Files merged elsewhere (barks) are left to their reader. Gives the problems
        /// found.
        /// </summary>
        public List<string> Add(object mod, string root, string[] files, Func<string, bool> merged)
        {
            var problems = new List<string>();
            var mine = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string top = System.IO.Path.GetFileName(root.TrimEnd('/', '\\'));
            foreach (string full in files)
            {
                string under = Clean(full.Substring(root.Length));
                string ext = System.IO.Path.GetExtension(under).ToLowerInvariant();
                if (ext == ".meta") continue;
                if (merged != null && merged(under)) continue;
                string relative = top + "/" + under;
                ResourceKind kind = KindOf(ext);
                if (kind == ResourceKind.None)
                {
                    problems.Add(relative + ": not a picture (.png), a sound (.wav, .ogg, .mp3) or a text");
                    continue;
                }
                string path = Clean(under.Substring(0, under.Length - ext.Length));
                string key = Key(path, kind);
                if (!mine.Add(key))
                {
                    problems.Add(relative + ": another file of the mod already stands at \"" + path + "\"");
                    continue;
                }
                _byPath[key] = new Entry { Path = path, Full = full, Ext = ext, Relative = relative, Kind = kind, Owner = mod };
            }
            return problems;
        }

        /// <summary>The file at a path, of the kind; with None, of any kind. Null when there is none.</summary>
        public Entry Find(string path, ResourceKind kind)
        {
            path = Clean(path);
            if (kind != ResourceKind.None) return _byPath.TryGetValue(Key(path, kind), out Entry e) ? e : null;
            foreach (ResourceKind k in new[] { ResourceKind.Picture, ResourceKind.Sound, ResourceKind.Text })
                if (_byPath.TryGetValue(Key(path, k), out Entry any)) return any;
            return null;
        }

        /// <summary>Every file of the kind in a folder and the folders in it, by path; null when there are none.</summary>
        public List<Entry> Under(string folder, ResourceKind kind)
        {
            folder = Clean(folder);
            List<Entry> found = null;
            foreach (Entry e in _byPath.Values)
            {
                if (kind != ResourceKind.None && e.Kind != kind) continue;
                if (folder.Length > 0 && !(e.Path.Length > folder.Length
                                           && e.Path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                                           && e.Path[folder.Length] == '/')) continue;
                (found ??= new List<Entry>()).Add(e);
            }
            found?.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
            return found;
        }

        /// <summary>A text file's words: UTF-8, its byte order mark dropped.</summary>
        public static string Words(byte[] bytes)
        {
            if (bytes == null) return "";
            int start = bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF ? 3 : 0;
            return Encoding.UTF8.GetString(bytes, start, bytes.Length - start);
        }

        /// <summary>How far a picture's cuts reach, in whole pixels.</summary>
        public static Vector2Int Extent(Rect[] cuts)
        {
            float w = 0f, h = 0f;
            foreach (Rect r in cuts)
            {
                w = Mathf.Max(w, r.xMax);
                h = Mathf.Max(h, r.yMax);
            }
            return new Vector2Int(Mathf.CeilToInt(w), Mathf.CeilToInt(h));
        }

        /// <summary>Whether a cut is the whole of a picture of that size.</summary>
        public static bool IsWhole(Rect cut, Vector2Int picture) =>
            cut.x == 0f && cut.y == 0f && Mathf.Approximately(cut.width, picture.x) && Mathf.Approximately(cut.height, picture.y);

        /// <summary>
        /// Where a cut of the base's picture (sized their) falls on the mod's (sized picture): the
        /// same place, scaled by how much bigger or smaller the mod's is. A whole-picture cut takes
        /// the whole of the mod's. False, with the problem, when a scaled cut would not land on
        /// whole pixels or falls outside.
        /// </summary>
        public static bool CutLike(Rect ours, Vector2 pivot, Vector4 border, Vector2Int their, Vector2Int picture, bool whole,
                                   out Cut cut, out string problem)
        {
            cut = default;
            problem = null;
            // Sprite.pivot is in the cut's pixels; Sprite.Create takes a fraction of the rect.
            Vector2 fraction = new Vector2(ours.width > 0f ? pivot.x / ours.width : 0.5f, ours.height > 0f ? pivot.y / ours.height : 0.5f);
            if (their.x <= 0 || their.y <= 0 || picture.x <= 0 || picture.y <= 0)
            {
                problem = "is empty";
                return false;
            }
            float sx = (float)picture.x / their.x, sy = (float)picture.y / their.y;
            if (whole)
            {
                cut = new Cut
                {
                    Rect = new Rect(0f, 0f, picture.x, picture.y),
                    Pivot = fraction,
                    Border = new Vector4(border.x * sx, border.y * sy, border.z * sx, border.w * sy),
                };
                return true;
            }
            Rect scaled = new Rect(ours.x * sx, ours.y * sy, ours.width * sx, ours.height * sy);
            if (!Whole(scaled.x) || !Whole(scaled.y) || !Whole(scaled.width) || !Whole(scaled.height))
            {
                problem = $"is {picture.x}×{picture.y}, and the cuts of ours ({their.x}×{their.y}) don't land on its whole pixels; make it the same size, or a whole number of times bigger";
                return false;
            }
            scaled = new Rect(Mathf.Round(scaled.x), Mathf.Round(scaled.y), Mathf.Round(scaled.width), Mathf.Round(scaled.height));
            if (scaled.xMax > picture.x || scaled.yMax > picture.y)
            {
                problem = $"is {picture.x}×{picture.y}, too small for the cuts of ours";
                return false;
            }
            cut = new Cut
            {
                Rect = scaled,
                Pivot = fraction,
                Border = new Vector4(border.x * sx, border.y * sy, border.z * sx, border.w * sy),
            };
            return true;
        }

        static bool Whole(float f) => Mathf.Abs(f - Mathf.Round(f)) < 0.01f;
    }
}
