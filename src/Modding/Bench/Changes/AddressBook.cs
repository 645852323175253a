using System;
using System.Collections.Generic;
using Modding.Patches;
using Newtonsoft.Json.Linq;
using Player;
using Saving;
using Story;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Modding.Bench.Changes
{
    /// <summary>
    ///     Everything a mod can change, listed in one place, and the game's value at each address.
    /// </summary> 
    public static class AddressBook
    {
        /// <summary>What each kind means, to a player.</summary>
        public static string KindName(string kind) => kind switch
        {
            "thing" => "Things", "item" => "Items", "quest" => "Quests", "dialogue" => "Dialogues",
            "asset" => "Settings and tables", "rp" => "RP rows", _ => kind
        };

        /// <summary>
        ///     The game's value at an address - the same lookup <i>Apply</i> patches.
        /// </summary> 
        public static object Target(string address, out JToken rpRow, out string why)
        {
            // Both outs are set first so every return leaves them defined; TryParse then
            // overwrites why with its own reason.
            rpRow = null;
            why = null;
            if (!PatchAddress.TryParse(address, out var parsed, out why))
            {
                return null;
            }
            try
            {
                switch (parsed.Kind)
                {
                    case PatchKind.Thing:
                        var thing = Mods.OriginalOf(parsed.Name);
                        if (thing == null)
                        {
                            why = $"the game has no thing \"{parsed.Name}\"";
                        }
                        return thing;
                    // Success here still returns null: the row comes back through rpRow with why
                    // left null, so a null result is only a failure when why is set.
                    case PatchKind.Rp:
                        var rpFile = Rp(parsed.Of);
                        if (rpFile == null)
                        {
                            why = $"the game has no RP file \"{parsed.Of}\"";
                            return null;
                        }
                        // RP rows are JSON, not a Unity Object.
                        rpRow = RpMerge.Find(rpFile, parsed).Row;
                        return null;
                    default:
                        var found = ModPatches.Find(address);
                        if (found == null)
                        {
                            // Components and asmdefs may not be loaded yet, so the message hints
                            // that the scene may need to be open.
                            why = $"nothing found at {address}" +
                                  (parsed.Kind is PatchKind.Component or PatchKind.Asmdef
                                      ? " - it may load with a scene"
                                      : "");
                        }
                        return found;
                }
            }
            catch (ModProblem problem)
            {
                why = problem.Message;
                return null;
            }
        }

        /// <summary>The address that reaches <paramref name="o" />, its name when it has none, or null for no object.</summary>
        public static string AddressOf(UnityEngine.Object o) => o switch
        {
            ItemData i => Content.Id(i),
            Quest q => Content.Id(q),
            GameObject g => Content.ThingId(g) ?? g.name,
            Component c => Content.ThingId(c.gameObject) ?? c.name,
            _ => o == null ? null : o.name
        };

        public readonly struct Part
        {
            public readonly Component Component;

            /// <summary>
            ///     What an address adds to reach this component: the child path and a ':' when it is
            ///     below the root, then the component type with its ordinal, ending in '.' for a property.
            /// </summary> 
            public readonly string Prefix;

            public readonly string Title;
            public Part(Component c, string prefix, string title)
            {
                Component = c;
                Prefix = prefix;
                Title = title;
            }
        }

        /// <summary>
        ///     Every address to offer: the game's listed addresses by kind, catalog entries not yet shown,
        ///     then each RP file's rows by section.
        /// </summary> 
        public static IReadOnlyList<Named> All
        {
            get
            {
                // Built once and kept until Forget or Use replaces it.
                if (_all != null)
                {
                    return _all;
                }
                _all = new List<Named>();
                JObject lists;
                // Stays null when loading throws, which skips the catalog pass below.
                ContentCatalog catalog = null;
                try
                {
                    catalog = ModResources.Load<ContentCatalog>("ContentCatalog");
                    lists = ModKit.Addresses(catalog);
                }
                catch (Exception error)
                {
                    Debug.LogWarning($"[Bench] the game's addresses can't be listed: {error.Message}");
                    // An empty object makes the loop below run zero times, so the catalog and RP
                    // rows are still listed.
                    lists = new JObject();
                }
                foreach (var list in lists.Properties())
                {
                    if (list.Value is not JArray arr)
                    {
                        continue;
                    }
                    foreach (var token in arr)
                    {
                        if (token.Type != JTokenType.String)
                        {
                            continue;
                        }
                        var address = (string)token;
                        // Drops the kind before the first slash; with no slash, -1 + 1 keeps the
                        // whole string. For example, "asset/ui/menu/Colors" gives
                        // "ui/menu/Colors", grouped under "ui/menu" and titled "Colors".
                        var rest = address[(address.IndexOf('/') + 1)..];
                        // An asset groups under the path before its last slash; other kinds have no group.
                        var slash = rest.LastIndexOf('/');
                        // A slash at index 0 is not a group.
                        var file = list.Name == "asset" && slash > 0 ? rest[..slash] : null;
                        _all.Add(new Named(address, list.Name, slash > 0 ? rest[(slash + 1)..] : rest, file));
                    }
                }
                //  Catalog entries not shown yet, their kind the part before the first slash.
                if (catalog != null)
                {
                    foreach (var entry in catalog.entries)
                    {
                        // A null id gives -1, and at > 0 also rejects an empty kind, so neither is
                        // listed.
                        int at = entry.id?.IndexOf('/') ?? -1;
                        if (at > 0 && entry.asset != null && !ModShown.Content(entry.id))
                        {
                            _all.Add(new Named(entry.id, entry.id[..at], entry.id[(at + 1)..], null));
                        }
                    }
                }
                //  Each RP file's rows, grouped by file and section.
                foreach (var file in RpFiles)
                {
                    var doc = Rp(file);
                    if (doc == null)
                    {
                        continue;
                    }
                    foreach (var row in RpRows.List(file, doc))
                    {
                        // The group is the file plus any section, e.g. "items › Tools".
                        _all.Add(new Named(row.Address, "rp", row.Title, file + (row.Section != null ? " › " + row.Section : "")));
                    }
                }
                return _all;
            }
        }

        /// <summary>Wipe the cache so the next <see cref="All" /> reflects a new mod list.</summary> 
        public static void Forget()
        {
            _all = null;
            // RP files are read again too, not only the list.
            RpDocs.Clear();
        }

        /// <summary>Use the given list as <see cref="All" />.</summary>
        public static void Use(IEnumerable<Named> all)
        {
            // Copied, so later changes to the caller's sequence don't reach All.
            _all = new List<Named>(all);
        }

        /// <summary>Every component that can be patched, the root's own first, then each child's.</summary> 
        public static List<Part> Parts(GameObject root)
        {
            var parts = new List<Part>();
            if (root != null)
            {
                // A null root gives an empty list.
                Walk(root.transform, "");
            }
            return parts;

            void Walk(Transform t, string path)
            {
                var ordinal = new Dictionary<string, int>(StringComparer.Ordinal); //  per type
                // Counts are by short type name and include every non-null component, so a title
                // gets a number only when its type repeats on this transform. Two BoxColliders
                // give prefixes "BoxCollider." and "BoxCollider#1." and titles ending " 1" and "
                // 2".
                var count = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var c in t.GetComponents<Component>())
                {
                    if (c != null)
                    {
                        var type = c.GetType().Name;
                        count[type] = count.TryGetValue(type, out var had) ? had + 1 : 1;
                    }
                }
                foreach (var c in t.GetComponents<Component>())
                {
                    var type = c == null ? null : c.GetType();
                    //  Missing scripts and refused types aren't offered.
                    if (type == null || ModPatches.Refused(type))
                    {
                        continue;
                    }
                    // The first of a type has no "#0", so addresses to single components stay
                    // unnumbered.
                    int n = ordinal.TryGetValue(type.Name, out var had0) ? had0 : 0; //  repeats of a type are told apart by #n
                    ordinal[type.Name] = n + 1;
                    var name = type.Name + (n > 0 ? $"#{n}" : "");
                    var prefix = (path.Length > 0 ? path + ":" : "") + name + "."; //  a property follows
                    var title = (path.Length > 0 ? path + " › " : "") + Inspect.Label(type.Name) + (count[type.Name] > 1 ? $" {n + 1}" : "");
                    parts.Add(new Part(c, prefix, title));
                }
                foreach (Transform child in t)
                {
                    // The root's own path is empty, so its parts have no ':'; deeper paths join
                    // names with '/'.
                    Walk(child, path.Length > 0 ? path + "/" + child.name : child.name);
                }
            }
        }

        public static readonly string[] RpFiles =
        {
            "items", "recipes", "stations", "merchants", "errands", "animals", "trees", "skills", "kits",
            "traders", "economy", "forge", "mine", "parts", "sources", "plan_stations", "plan_storage"
        };

        public static readonly string[] Kinds = { "thing", "item", "quest", "dialogue", "asset", "rp" };

        private static readonly Dictionary<string, JObject> RpDocs = new(StringComparer.Ordinal);

        /// <summary>An RP file's JSON, read once and kept; null when missing or unreadable.</summary> 
        public static JObject Rp(string file)
        {
            // Misses are cached as null too, so a missing file isn't loaded again until Forget.
            if (RpDocs.TryGetValue(file, out var doc))
            {
                return doc;
            }
            JObject parsed = null;
            var region = ModResources.Load<TextAsset>("RP/" + file);
            if (region != null)
            {
                try
                {
                    parsed = JObject.Parse(region.text);
                }
                catch (Exception) { } //  bad JSON has no rows
                // Only the parsed JSON is kept; the text asset is released whether or not parsing
                // succeeded.
                ModResources.Unload(region);
            }
            RpDocs[file] = parsed;
            return parsed;
        }

        private static List<Named> _all;
    }
}
