using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Modding
{
//  Knows what a mod declares, so the browser can tell you at a glance: *"this one adds 1 body and 4 translations"*.

    public sealed class ModHolds
    {
        public int Weapons, Pieces, Changes, Bodies, Sets, Sieges, Arenas, Patches, Maps, Alters, Graphs, Files;
        public readonly List<string> Languages = new List<string>();
        /// <summary>
        /// Alters is left out because each one is already counted in Patches.
        /// </summary>
        public bool Any => Weapons + Pieces + Changes + Bodies + Sets + Sieges + Arenas + Patches + Maps + Graphs + Files + Languages.Count > 0;
        const string ResourcesFolder = "resources", TextFolder = "Text", BarksFolder = "Barks";
        /// <summary>
        /// Matches lowercase codes only, such as "de" or "pt-br".
        /// </summary>
        static readonly Regex LanguageCode = new Regex(@"^[a-z]{2,3}(-[a-z0-9]{2,8})?$");

        public static readonly string[] AllTags =
        {
            "Weapons", "Armour", "Bodies", "Sieges", "Changes", "Graphs", "Resources", "Translation", "Maps"
        };

        public string[] Tags
        {
            get
            {
                var tags = new List<string>();
                void Tag(bool has, string tag) { if (has) tags.Add(tag); }
                Tag(Weapons > 0, "Weapons");
                Tag(Pieces > 0 || Sets > 0, "Armour");
                Tag(Bodies > 0, "Bodies");
                Tag(Sieges > 0, "Sieges");
                Tag(Changes > 0 || Alters > 0, "Changes");
                Tag(Graphs > 0, "Graphs");
                Tag(Files > 0, "Resources");
                Tag(Languages.Count > 0, "Translation");
                Tag(Maps > 0 || Arenas > 0, "Maps");
                return tags.ToArray();
            }
        }

        //  Every thing it adds, as the words it would speak one at a time: number, the singular part, the plural part.

        public List<(int n, string one, string many)> Parts()
        {
            var parts = new List<(int, string, string)>();
            void Part(int n, string one, string many) { if (n > 0) parts.Add((n, one, many)); }
            Part(Weapons, "1 weapon", "{0} weapons");
            Part(Pieces, "1 piece to wear", "{0} pieces to wear");
            Part(Changes, "changes 1 of ours", "changes {0} of ours");
            Part(Bodies, "1 body", "{0} bodies");
            Part(Sets, "1 outfit", "{0} outfits");
            Part(Sieges, "1 siege", "{0} sieges");
            Part(Arenas, "1 arena map", "{0} arena maps");
            Part(Patches, "1 patch", "{0} patches");
            Part(Maps, "1 map change", "{0} map changes");
            Part(Graphs, "1 graph", "{0} graphs");
            Part(Files, "1 resource file", "{0} resource files");
            Part(Languages.Count, "1 language", "{0} languages");
            return parts;
        }


        public string Line
        {
            get
            {
                var s = new StringBuilder();
                foreach (var (n, one, many) in Parts())
                {
                    if (s.Length > 0) s.Append(", ");
                    // With 1 weapon, 3 bodies and languages de and fr, this gives "1 weapon, 3
                    // bodies, 2 languages (de, fr)".
                    s.Append(n == 1 ? one : string.Format(many, n));
                }
                if (Languages.Count > 0) s.Append(" (").Append(string.Join(", ", Languages)).Append(')');
                return s.ToString();
            }
        }

        public static ModHolds Of(string folder, JObject manifest)   //  Which folder, and its manifest.json
        {
            var holds = new ModHolds();
            // Without a manifest, the resources folder is not scanned either.
            if (manifest == null) return holds;

            foreach (var weapon in Objects(manifest["weapons"]))   // A weapon with `changes` alters one of ours; one without adds a new one.
                if (weapon["changes"] != null) holds.Changes++; else holds.Weapons++;
            // Entries under both keys are added together.
            foreach (var key in new[] { "armour", "armor" })   //  Both spellings, as it accepts both.
                foreach (var piece in Objects(manifest[key]))
                    if (piece["changes"] != null) holds.Changes++; else holds.Pieces++;

            holds.Bodies = Count(manifest["bodies"]);
            holds.Sets = Count(manifest["sets"]);
            holds.Sieges = Count(manifest["sieges"]);
            holds.Arenas = Count(manifest["maps"]);

            foreach (var patch in PatchEntries(folder, manifest["patches"]))
            {
                // A map patch counts only as a map change, never as a patch or an alter.
                if (OnMap(patch)) holds.Maps++;
                else
                {
                    holds.Patches++;
                    // Alters is a subset of Patches. It only feeds the "Changes" tag and has no
                    // part of its own in the line.
                    if (patch["patch"] != null || patch["remove"] != null) holds.Alters++;
                }
            }

            if (manifest["graphs"] is JArray graphs)
                foreach (var graph in graphs)
                    if (graph.Type == JTokenType.String) holds.Graphs++;

            // Ordinal and lowercase, so a language given both in texts and under resources is
            // listed once, and the list comes out sorted: "de, fr".
            var tongues = new SortedSet<string>(StringComparer.Ordinal);
            if (manifest["texts"] is JObject texts)
                foreach (var tongue in texts.Properties())
                    if (LanguageCode.IsMatch(tongue.Name.ToLowerInvariant())) tongues.Add(tongue.Name.ToLowerInvariant());

            var resources = Resources(folder);
            if (resources != null)
            {
                foreach (var path in Directory.GetFiles(resources, "*", SearchOption.AllDirectories))   //  Anything under resources/.
                {
                    var relative = path.Substring(resources.Length).Replace('\\', '/').TrimStart('/');
                    var parts = relative.Split(new[] { '/' }, 2);
                    if (parts.Length == 2 && (parts[0].Equals(TextFolder, StringComparison.OrdinalIgnoreCase) || parts[0].Equals(BarksFolder, StringComparison.OrdinalIgnoreCase)))
                    {   //  resources/Text and resources/Barks are lines, and a translation is a folder of them.
                        var inside = relative.Split('/');
                        if (inside.Length < 3 || !LanguageCode.IsMatch(inside[1].ToLowerInvariant())) continue;
                        tongues.Add(inside[1].ToLowerInvariant());
                        continue;
                    }
                    // Unity's .meta sidecar files are not counted as resources.
                    if (!Path.GetFileName(path).EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) holds.Files++;
                }
            }
            holds.Languages.AddRange(tongues);
            return holds;
        }

        static IEnumerable<JObject> Objects(JToken list)   //  The objects inside a list, and none of the strings a mod may have left there.
        {
            if (list is JArray array)
                foreach (var item in array)
                    if (item is JObject o) yield return o;
        }

        static int Count(JToken list)
        {
            var n = 0;
            foreach (var _ in Objects(list)) n++;
            return n;
        }

        static IEnumerable<JObject> PatchEntries(string folder, JToken given)   //  The patches a mod holds, whether written here or pointed at.
        {
            if (!(given is JArray list)) yield break;
            foreach (var item in list)
                if (item is JObject entry) yield return entry;
                else if (item.Type == JTokenType.String)
                {
                    var path = Inside(folder, (string)item);
                    if (path == null) continue;
                    JToken content;
                    // A file that cannot be read or parsed adds nothing, and the remaining entries
                    // still count.
                    try { content = JToken.Parse(File.ReadAllText(path)); }
                    catch (Exception) { continue; }
                    // A patch file may hold either a bare array or an object whose "patches" is an
                    // array.
                    if (content is JObject body && body["patches"] is JArray nested) content = nested;
                    foreach (var patch in Objects(content)) yield return patch;
                }
        }

        static bool OnMap(JObject entry)   //  The main's own map, which is how the map patches say themselves: under `place`, or with "map" as its namespace.
        {
            if (entry["place"] != null) return true;
            foreach (var word in new[] { "patch", "add", "remove" })
                if (entry[word] is JValue value && value.Type == JTokenType.String && ((string)value).StartsWith("map/", StringComparison.Ordinal)) return true;
            return false;
        }

        static string Inside(string folder, string relative)   //  Which file a mod's path names, held inside the mod and nowhere else.
        {
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(relative)) return null;
            try
            {
                var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var path = Path.GetFullPath(Path.Combine(root, relative));
                // The root ends with a separator, so a folder "mods/a" does not also accept
                // "mods/ab/x", and a "../" path that resolves outside the folder gives null.
                return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(path) ? path : null;
            }
            catch (Exception) { return null; }
        }

        static string Resources(string folder)   //  The resources folder, whatever it is called, or none.
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
            foreach (var child in Directory.GetDirectories(folder))
                if (Path.GetFileName(child).Equals(ResourcesFolder, StringComparison.OrdinalIgnoreCase)) return child;
            return null;
        }

//  The front end's own word for it, so what a mod does can go on the message it shows.

        public const string HoldsPrefix = "Holds: ";   //  The line holds ends on, and its first half when the title holds nothing else.

        public static string Describe(string description, ModHolds holds)
        {
            // Windows line endings are turned into "\n" first, or the "\nHolds: " search would
            // miss a summary written after "\r\n".
            var text = (description ?? "").Replace("\r\n", "\n").TrimEnd();
            var from = text.LastIndexOf("\n" + HoldsPrefix, StringComparison.Ordinal);
            // Removing the previous summary line first means calling this again replaces it rather
            // than stacking a second one: "Fun mod\n\nHolds: 1 body" becomes "Fun mod" before the
            // new line goes on.
            if (from >= 0) text = text.Substring(0, from).TrimEnd();
            else if (text.StartsWith(HoldsPrefix, StringComparison.Ordinal) && text.IndexOf('\n') < 0) text = "";   //  Last time's, and never anything a mod wrote, which has a line of its own.
            var line = holds?.Line ?? "";
            // When nothing is held, an old summary is still stripped and no new one is added.
            if (line.Length == 0) return text;
            return text.Length > 0 ? text + "\n\n" + HoldsPrefix + line : HoldsPrefix + line;
        }
    }
}
