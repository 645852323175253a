using System;

namespace Modding.Patches
{
    /// <summary>
    /// What an address names: its kind, and the fields that kind uses.
    ///
    /// thing/Bread ~ item/Bread ~ quest/Look_after_her  -  a Definition, located by its id
    /// dialogue/Rex_greets                              -  a dialogue, located by its id
    /// asset/NpcKit/Bandit                              -  any asset, located by its TYPE and its NAME
    /// rp/items ~ rp/items/Bread ~ rp/items/rows/Bread  -  a whole RP file, one row in it, or one row under a list in it
    /// map/MainGame/Mill  ~ map/MainGame/stalls/5       -  a scene object, or a part below it
    /// res/audio/birds.ogg                              -  a path in Resources
    /// </summary>
    public readonly struct PatchAddress
    {
        public readonly PatchKind Kind;
        public readonly string Text;       // what was asked for
        public readonly string Name;       // thing|item|quest: the id. asset: the NAME.
        public readonly string Of;         // asset: the TYPE. rp: the FILE. map: the SCENE.
        public readonly string List;       // rp: the middle part of rp/<file>/<list>/<id>, null otherwise
        public readonly string Path;       // map: the part below the object. res: the path in Resources.

        private PatchAddress(PatchKind kind, string text, string name, string of = null, string list = null, string path = null)
        {
            Kind = kind;
            Text = text;
            Name = name;
            Of = of;
            List = list;
            Path = path;
        }

        /// <summary>thing/, item/ or quest/ followed by the name; null for any other kind.</summary>
        public string ContentId
        {
            get
            {
                // Built from Name, not Text, so a copy made by Named gives the new id while
                // ToString still shows what was asked for.
                return Kind == PatchKind.Thing ? "thing/" + Name
                    :  Kind == PatchKind.Item  ? "item/"  + Name
                    :  Kind == PatchKind.Quest ? "quest/" + Name
                    :  null;
            }
        }

        public override string ToString() => Text;

        /// <summary>This address, with another name.</summary>
        public PatchAddress Named(string name) => new PatchAddress(Kind, Text, name, Of, List, Path);

        /// <summary>Every prefix an address can start with.</summary>
        public static readonly string[] Prefixes = { "thing/", "item/", "quest/", "dialogue/", "asset/", "rp/", "map/", "res/" };

        /// <summary>Whether a text starts like an address.</summary>
        public static bool Looks(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // Checks the prefix only. "thing/" with no name Looks like an address but still fails
            // TryParse.
            foreach (string prefix in Prefixes)
                if (text.StartsWith(prefix, StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>What a patch pack writes under "key": thing/Bread, item/Bread, asset/NpcKit/Bandit.</summary>
        public static PatchAddress Parse(string text)
        {
            if (!TryParse(text, out PatchAddress address, out string problem))
                throw new ModProblem(problem);
            return address;
        }

        public static bool TryParse(string text, out PatchAddress address, out string problem)
        {
            // On failure the address is the default struct, with every string null, and it must
            // not be used.
            address = default;
            problem = null;

            if (string.IsNullOrWhiteSpace(text)) { problem = "an address is empty"; return false; }

            int slash = text.IndexOf('/');
            // Only a slash after at least one letter splits the text. "thing" or "/thing" keeps
            // the whole text as head and an empty rest, so it fails below.
            string head = slash > 0 ? text.Substring(0, slash) : text;
            string rest = slash > 0 ? text.Substring(slash + 1) : "";

            switch (head)
            {
                case "thing":
                case "quest":
                case "item":
                case "dialogue":
                    // Rejects an empty name, a name with another slash, and one with spaces at
                    // either end, so "thing/ Bread" is not an address.
                    if (rest.Length == 0 || rest.IndexOf('/') >= 0 || rest.Trim() != rest)
                    { problem = "\"" + text + "\" is " + head + "/<name>"; return false; }
                    PatchKind kind = head == "thing" ? PatchKind.Thing
                                   : head == "item"  ? PatchKind.Item
                                   : head == "quest" ? PatchKind.Quest
                                   :                   PatchKind.Dialogue;
                    address = new PatchAddress(kind, text, rest);
                    return true;

                case "asset":
                    string[] parts = rest.Split('/');
                    // Exactly two non-empty parts are needed: "asset/NpcKit/Bandit" gives Of
                    // "NpcKit" and Name "Bandit", while "asset/NpcKit" and "asset/a/b/c" fail.
                    if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
                    { problem = "\"" + text + "\" is asset/<type>/<name>: asset/NpcKit/Bandit"; return false; }
                    address = new PatchAddress(PatchKind.Asset, text, parts[1], of: parts[0]);
                    return true;

                case "rp":
                    // rp/items: the whole file. rp/items/Bread: one row in it.
                    // rp/items/<list>/Bread: one row under a list in it.
                    string[] atoms = rest.Split('/');
                    // Split always gives at least one part, so "rp" alone (rest "") fails here on
                    // an empty part, as do "rp/items/" and "rp//Bread".
                    if (atoms.Length < 1 || atoms.Length > 3 || Array.Exists(atoms, p => p.Length == 0))
                    { problem = "\"" + text + "\" is rp/<file>/<id>: rp/items/Bread"; return false; }

                    // A ".json" ending in any case is dropped before the name is checked:
                    // "rp/items.JSON/Bread" gives Of "items". Any other dot fails the check below.
                    string file = atoms[0].EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                        ? atoms[0].Substring(0, atoms[0].Length - 5)
                        : atoms[0];
                    foreach (char c in file)
                        if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-'))
                        { problem = "\"" + text + "\": \"" + atoms[0] + "\" is not an RP file's name (items, recipes, stations...)"; return false; }

                    // A whole-file address has a null Name. List is set only when there are three
                    // parts.
                    address = atoms.Length switch
                    {
                        1 => new PatchAddress(PatchKind.Rp, text, null, of: file),
                        2 => new PatchAddress(PatchKind.Rp, text, atoms[1], of: file),
                        _ => new PatchAddress(PatchKind.Rp, text, atoms[2], of: file, list: atoms[1]),
                    };
                    return true;

                case "map":
                    // map/<scene>/<id>          - an object in that scene
                    // map/<scene>/<id>/<path>   - a part below that object
                    int sceneSlash = rest.IndexOf('/');
                    // The scene needs at least one letter and something after it: "map/MainGame"
                    // and "map/MainGame/" both fail.
                    if (sceneSlash <= 0 || sceneSlash == rest.Length - 1)
                    { problem = "\"" + text + "\" is map/<scene>/<id>: map/MainGame/Mill"; return false; }

                    string scene = rest.Substring(0, sceneSlash);
                    string point = rest.Substring(sceneSlash + 1);
                    int inner = point.IndexOf('/');
                    // Everything after the object's id stays one string:
                    // "map/MainGame/stalls/5/roof" gives Name "stalls" and Path "5/roof".
                    address = inner < 0
                        ? new PatchAddress(PatchKind.Map, text, point, of: scene)
                        : new PatchAddress(PatchKind.Map, text, point.Substring(0, inner), of: scene, path: point.Substring(inner + 1));
                    return true;

                case "res":
                    // res/<path in Resources>
                    if (rest.Length == 0)
                    { problem = "\"" + text + "\" is res/<path in Resources>"; return false; }
                    // The Resources path is kept in both Name and Path.
                    address = new PatchAddress(PatchKind.Res, text, rest, path: rest);
                    return true;

                default:
                    problem = "\"" + text + "\" is not an address: thing/, item/, quest/, dialogue/, asset/, rp/ or map/";
                    return false;
            }
        }
    }

    /// <summary>
    /// "did you mean" for every name a mod asks for that does not exist.
    /// </summary>
    public static class PatchHints
    {
        /// <summary>
        /// A " - did you mean" hint with the nearest of names to wanted - by how many letters would have
        /// to change - or "" when nothing is near enough to have been meant.
        /// </summary>
        /// <param name="names">The names that exist.</param>
        /// <param name="shown">When given, only names it lets through are offered.</param>
        public static string Near(System.Collections.Generic.IEnumerable<string> names, string wanted, System.Func<string, bool> shown = null)
        {
            if (names == null || string.IsNullOrEmpty(wanted)) return "";

            string best = null;
            string wantedLow = wanted.ToLowerInvariant();
            int closest = int.MaxValue;

            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name) || name == wanted) continue;
                if (shown != null && !shown(name)) continue;

                int distance = Distance(name.ToLowerInvariant(), wantedLow);
                // A strict "less than", so among equally near names the first one enumerated wins.
                // A name that differs from the wanted one only in case scores 0 after lowering, so
                // "bread" is offered "Bread". The cut-off below is max(2, length/3): 2 changes for
                // "Bread", 4 for a 12-letter name.
                if (distance < closest) { closest = distance; best = name; }
            }

            // more than a third of the name changed is another name, not a misspelling
            return best == null || closest > Math.Max(2, wanted.Length / 3)
                ? ""
                : " - did you mean \"" + best + "\"?";
        }

        /// <summary>
        /// Edit distance: the fewest inserts, deletes and swaps of single characters, compared
        /// case-sensitively. "Bred" to "Bread" is 1. Null input throws.
        /// </summary>
        public static int Distance(string a, string b)
        {
            // d[i, j] is the distance between the first i characters of a and the first j of b.
            // The first row and column hold the cost of building from nothing.
            int[,] d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                                       d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));

            return d[a.Length, b.Length];
        }
    }
}
