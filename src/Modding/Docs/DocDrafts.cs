using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Modding.Docs
{
    using Environment = System.Environment;
    /// <summary>
    /// Which ids in a Help page's words the studio has not approved yet (the "drafts"
    /// list of its English pack), and what stands in for them in the pictures and the
    /// words ("item/Knife" &amp;c.).
    /// </summary>
    public sealed class DocDrafts
    {
        /// <summary>The ids that stand in for an unwritten one of their kind, in order of
        /// preference.</summary>
        public static readonly string[] ItemStandIns =
            { "item/BreadSlice", "item/Cheese", "item/Onion" };
        public static readonly string[] ThingStandIns =
            { "thing/Longsword", "thing/Knife", "thing/Club", "thing/Mace", "thing/Torch", "thing/Lantern" };

        /// <summary>Whether the list could be read at all; Said says why not, or what
        /// is hidden.</summary>
        public bool Known;
        public string Said = "";

        /// <summary>The ids the studio has left unwritten.</summary>
        public readonly HashSet<string> Ids = new HashSet<string>(StringComparer.Ordinal);

        public static DocDrafts None(string why) => new DocDrafts { Said = why };

        public static DocDrafts FromPack(string json, string where)
        {
            JObject doc;
            try { doc = JObject.Parse(json); }
            catch (Exception e) { return None($"the studio's English pack ({where}) can't be read: {e.Message}; no drafts hidden"); }
            // No drafts list, or a pack the game cannot read: nothing is hidden, and
            // the reason says which.
            bool here = doc["english"]?["drafts"] as JObject != null;
            // The pack is only parsed as a game pack once a drafts object is found.
            var pack = here ? Core.StudioText.Pack.Read(json) : null;
            if (!here || pack == null)
                return None($"the studio's English pack ({where}) {(!here ? "has no drafts list yet" : $"is not one the game reads (format {doc["format"]})")}; no drafts hidden");
            var d = new DocDrafts { Known = true };
            d.Ids.UnionWith(pack.Drafts);
            // Ids are counted by prefix; an id of any other kind is counted in neither number.
            d.Said = $"drafts hidden: {d.Ids.Count(i => i.StartsWith("item/", StringComparison.Ordinal))} items and {d.Ids.Count(i => i.StartsWith("thing/", StringComparison.Ordinal))} gear the studio has not approved ({where})";
            return d;
        }

        /// <summary>The drafts list of the gzipped English pack at <paramref name="file"/>,
        /// or none, with the reason, where there is no such file or it cannot be read.</summary>
        public static DocDrafts FromFile(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return None($"no English pack of the studio kept at {file ?? "?"} (the game keeps one once it has run); no drafts hidden");
            try
            {
                // ReadWrite sharing lets the pack be read while the game holds it open for
                // writing.
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var gz = new GZipStream(stream, CompressionMode.Decompress);
                using var reader = new StreamReader(gz, new UTF8Encoding(false));
                return FromPack(reader.ReadToEnd(), file);
            }
            catch (Exception e) { return None($"the studio's English pack at {file} can't be read: {e.Message}; no drafts hidden"); }
        }

        /// <summary>Where the saved English pack of the project at <paramref name="root"/>
        /// is kept: the persistent data folder under the project's company and product
        /// names, then StudioText\en.json.gz - or null without a product name or a user
        /// folder.</summary>
        public static string KeptPack(string root)
        {
            // playerSettings's "companyName" / "productName".
            string settings = Path.Combine(root, "ProjectSettings", "ProjectSettings.asset");
            // The default company stands when the settings have no companyName; without a
            // productName the result is null.
            string company = "DefaultCompany";
            string product = null;
            if (File.Exists(settings))
                foreach (string line in File.ReadLines(settings))
                {
                    string s = line.Trim();
                    // "companyName:" and "productName:" are both 12 characters long, hence
                    // Substring(12).
                    if (s.StartsWith("companyName:", StringComparison.Ordinal))
                        company = s.Substring(12).Trim();
                    else if (s.StartsWith("productName:", StringComparison.Ordinal))
                        product = s.Substring(12).Trim();
                }

            // PersistentDataPath on Windows.
            string user = Environment.GetEnvironmentVariable("USERPROFILE");
            return product != null && user != null
                ? Path.Combine(user, "AppData", "LocalLow", company, product, "StudioText", "en.json.gz")
                : null;
        }

        /// <summary>What stands in for an id the studio has left unwritten - the first
        /// spare one of its kind that is written - or null where every spare one is just
        /// as unwritten.</summary>
        public string StandIn(string id)
        {
            // An id that is not a draft gets null. Every kind other than "item/" draws from the
            // thing pool.
            if (id == null || !Ids.Contains(id)) return null;
            string[] pool = id.StartsWith("item/", StringComparison.Ordinal) ? ItemStandIns : ThingStandIns;
            foreach (string c in pool)
                if (!Ids.Contains(c)) return c;
            return null;
        }

        /// <summary>
        /// An id with no slash has IndexOf -1, so the whole id is returned.
        /// </summary>
        private static string Bare(string id) => id.Substring(id.IndexOf('/') + 1);

        private Regex _code, _words, _named;
        private Dictionary<string, string> _bare;

        private void Ready()
        {
            // Built once, so ids added to Ids after the first Mentions, InCode or InWords are not
            // matched.
            if (_code != null) return;
            _bare = new Dictionary<string, string>(StringComparer.Ordinal);
            // Ordinal order decides which id a shared bare name resolves to. For example, "Knife"
            // goes to item/Knife rather than thing/Knife when both are drafts.
            foreach (string id in Ids.OrderBy(i => i, StringComparer.Ordinal))
                if (!_bare.ContainsKey(Bare(id))) _bare[Bare(id)] = id;
            // Longest first, so when one name is the start of another, the longer one is tried
            // first.
            string alt = string.Join("|", _bare.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape));
            // In code: the id with its kind or without it.
            _code = new Regex(@"(?<![\w/.])(?:(item|thing)/)?(" + (alt.Length > 0 ? alt : "(?!)") + @")(?![\w])");
            // In prose: the id written with its kind, or a bare name with a capital or a
            // digit past its first letter.
            _named = new Regex(@"(?<![\w/.])(" + (alt.Length > 0 ? alt : "(?!)") + @")(?![\w])");
            // Only names with a capital or digit after the first letter can match bare in prose.
            // "BreadSlice" can; "Knife" cannot, so the plain word is left alone there.
            string caps = string.Join("|", _bare.Keys.Where(k => k.Skip(1).Any(c => char.IsUpper(c) || char.IsDigit(c)))
                .OrderByDescending(k => k.Length).Select(Regex.Escape));
            // Group 1 is the kind, group 2 a name with its kind, and group 3 a bare name; Swap
            // reads these groups by number.
            _words = new Regex(@"(?<![\w/.])(?:(?:(item|thing)/)(" + (alt.Length > 0 ? alt : "(?!)") + @")|(" + (caps.Length > 0 ? caps : "(?!)") + @"))(?![\w])");
        }

        /// <summary>Whether the text names one of the ids by its bare name.</summary>
        public bool Mentions(string text)
        {
            if (string.IsNullOrEmpty(text) || Ids.Count == 0) return false;
            Ready();
            return _named.IsMatch(text);
        }

        /// <summary>The text with every id the studio has left unwritten replaced by its
        /// stand-in, or by an ellipsis where there is none.</summary>
        public string InCode(string text, out bool changed) => Swap(text, true, out changed);
        public string InWords(string text, out bool changed) => Swap(text, false, out changed);

        private string Swap(string text, bool code, out bool changed)
        {
            changed = false;
            if (string.IsNullOrEmpty(text) || Ids.Count == 0) return text;
            Ready();
            bool any = false;
            string result = (code ? _code : _words).Replace(text, m =>
            {
                string kind = m.Groups[1].Success ? m.Groups[1].Value : null;
                string full = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                // A bare name resolves through _bare to the one id chosen in Ready.
                string id = kind != null ? kind + "/" + full : (_bare.TryGetValue(full, out string b) ? b : null);
                // A name with its kind that is not drafted as that kind is left alone. For
                // example, "thing/Knife" stays when only item/Knife is a draft.
                if (id == null || !Ids.Contains(id)) return m.Value;
                any = true;
                string stand = StandIn(id);
                if (stand == null) return kind != null ? kind + "/…" : "…";
                return kind != null ? stand : Bare(stand);
            });
            changed = any;
            return result;
        }
    }
}
