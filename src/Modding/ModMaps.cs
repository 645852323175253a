/*
 * Keeps a static list of arena maps declared by mods and turns a mod's "maps" JSON into Map
 * records. Read checks each entry in turn: the name must be unique within the mod, the scene must
 * be one of ours, only known keys may appear, and places and patches must have the right shape. A
 * rejected map adds one labelled problem and the remaining entries are still read. Accepted maps
 * enter the shared list only through Add, and Forget or ResetStatics empty it.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using UnityEngine;
using UnityEngine.SceneManagement;

namespace Modding
{
    /// <summary>
    /// The arena maps our mods declare ("maps" of a mod). Each one is played on one of our scenes
    /// ("scene"), optionally from a map file of the mod ("file"). It adds things to the scene
    /// ("places") and changes or removes the scene's own objects ("patches").
    /// </summary>
    public static class ModMaps
    {
        /// <summary>
        /// Assigned from outside; IMapFiles reads a mod's map file into a MapFile and builds it
        /// into a Unity scene.
        /// </summary>
        public static IMapFiles Files;

        /// <summary>
        /// Shared by every caller; Add appends without checking duplicates, so adding one map twice
        /// lists it twice.
        /// </summary>
        static readonly List<Map> All = new List<Map>();

        public static IReadOnlyList<Map> Maps => All;

        public static IReadOnlyList<Map> Listed()
        {
            // Evaluates Mods.Loaded and discards the value before returning the list, which Maps
            // does not do.
            _ = Mods.Loaded;
            return All;
        }

        /// <summary>
        /// SubsystemRegistration runs as play mode starts, so the list is emptied even when Unity
        /// skips reloading the domain.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            All.Clear();
        }

        public static void Forget()
        {
            All.Clear();
        }

        internal static void Add(Map map)
        {
            All.Add(map);
        }

        /// <summary>
        /// Reads a mod's "maps" list. Every map that is not sound is left out, and its problem is
        /// added to problems.
        /// </summary>
        public static List<Map> Read(Mods.Mod mod, JToken given, IReadOnlyCollection<string> ours, List<string> problems)
        {
            List<Map> maps = new List<Map>();
            // A missing or null "maps" gives an empty list and no problem.
            if (given == null || given.Type == JTokenType.Null)
                return maps;

            JArray list = given as JArray;
            if (list == null)
            {
                problems.Add("\"maps\" must be a list [ { \"name\", \"title\", \"scene\", \"places\", \"patches\" } ]");
                return maps;
            }

            // Names are compared ordinally, so "Cart" and "cart" are different names, while scene
            // matching below ignores case.
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < list.Count; i++)
            {
                JObject entry = list[i] as JObject;
                if (entry == null)
                {
                    problems.Add(string.Format("maps #{0}: a map is {{ \"name\", \"title\", \"scene\", ... }}", i + 1));
                    continue;
                }

                // Built before the try so a problem thrown by ModRead.Name still has a label; a
                // third entry without a name reads "map #3: ...".
                string label = "map " + (ModRead.Text(entry, "name") ?? "#" + (i + 1).ToString());
                try
                {
                    string name = ModRead.Name(entry);
                    if (!names.Add(name))
                        throw new ModProblem("another map of this mod has the same name");

                    // The hint names the first of our scenes, or "ford" when ours is empty.
                    string scene = ModRead.Text(entry, "scene") ?? throw new ModProblem("says which of ours it is played on: \"scene\": \"" + First(ours) + "\"");
                    if (!Contains(ours, scene))
                        throw new ModProblem("\"scene\" is one of our arena maps: " + string.Join(", ", ours));

                    // Any key outside this set rejects the whole map; "//" is accepted so a map
                    // can carry a comment.
                    foreach (JProperty property in entry.Properties())
                    {
                        switch (property.Name)
                        {
                            case "name":
                            case "title":
                            case "note":
                            case "scene":
                            case "file":
                            case "places":
                            case "patches":
                            case "//":
                                break;
                            default:
                                throw new ModProblem("\"" + property.Name + "\" is not something a map says (name, title, note, scene, file, places, patches)");
                        }
                    }

                    // For mod id "arena" and name "big", Id is "arena.big"; Of is lowercased, so
                    // the scene is stored lowercase whatever case the mod used.
                    Map map = new Map
                    {
                        Id = mod.Id + "." + name,
                        Title = ModRead.Text(entry, "title") ?? ModRead.Spaced(name),
                        Note = ModRead.Text(entry, "note") ?? "",
                        Of = scene.ToLowerInvariant(),
                        Mod = mod,
                        File = ModRead.Text(entry, "file"),
                    };
                    // If "file" is present but ModRead.Text gives null for it, the map is rejected
                    // rather than treated as having no file.
                    if (entry["file"] != null && map.File == null)
                        throw new ModProblem("\"file\" is a map file of the mod: \"maps/x.map.json\"");

                    // If patches are malformed, places may already be filled, but the map is
                    // discarded with the thrown problem.
                    Entries(entry, "places", map.Places);
                    Entries(entry, "patches", map.Patches);

                    foreach (JObject place in map.Places)
                        if (ModRead.Text(place, "place") == null)
                            throw new ModProblem("every one of \"places\" is a place entry: { \"place\": \"thing/Cart\", \"at\": [x, y], \"id\": \"cart\" }");

                    foreach (JObject patch in map.Patches)
                    {
                        // "patch" wins when an entry has both "patch" and "remove".
                        string address = ModRead.Text(patch, "patch") ?? ModRead.Text(patch, "remove") ?? throw new ModProblem("every one of \"patches\" changes or removes an object of the scene: \"patch\" or \"remove\" with map/...");
                        // Only addresses that parse to PatchKind.Map are accepted.
                        if (Modding.Patches.PatchAddress.Parse(address).Kind != Modding.Patches.PatchKind.Map)
                            throw new ModProblem("\"" + address + "\": a map's patches are on objects of its scene, map/<scene>/...");
                    }

                    maps.Add(map);
                }
                catch (ModProblem problem)
                {
                    // Only ModProblem is caught here; any other exception leaves Read.
                    problems.Add(label + ": " + problem.Message);
                }
            }
            return maps;
        }

        /// <summary>
        /// Leaves into untouched when the key is missing or null; items before a non-object item
        /// are already added when it throws.
        /// </summary>
        static void Entries(JObject entry, string key, List<JObject> into)
        {
            JToken given = entry[key];
            if (given == null || given.Type == JTokenType.Null)
                return;

            JArray list = given as JArray;
            if (list == null)
                throw new ModProblem("\"" + key + "\" is a list [ { ... } ]");

            foreach (JToken item in list)
                into.Add(item as JObject ?? throw new ModProblem("every one of \"" + key + "\" is { ... }"));
        }

        /// <summary>
        /// Linear scan with a case-insensitive ordinal match, so "Ford" matches "ford".
        /// </summary>
        static bool Contains(IReadOnlyCollection<string> ids, string id)
        {
            foreach (string other in ids)
                if (string.Equals(other, id, StringComparison.OrdinalIgnoreCase))
                    return true;

            return false;
        }

        static string First(IReadOnlyCollection<string> ids)
        {
            foreach (string id in ids)
                return id;

            return "ford";
        }

        /// <summary>
        /// Read fills every field except HalfW, HalfH and Centre, which stay null.
        /// </summary>
        public sealed class Map
        {
            public string Id;
            public string Title;
            public string Note;
            public string Of;                // the scene of ours it is played on
            public Mods.Mod Mod;
            public string File;
            public float? HalfW;
            public float? HalfH;
            public Vector2? Centre;
            public readonly List<JObject> Places = new List<JObject>();
            public readonly List<JObject> Patches = new List<JObject>();
        }

        /// <summary>
        /// Returned by IMapFiles.Read; it holds size, centre and places but no patches.
        /// </summary>
        public sealed class MapFile
        {
            public float? HalfW;
            public float? HalfH;
            public Vector2? Centre;
            public readonly List<JObject> Places = new List<JObject>();
        }

        public interface IMapFiles
        {
            MapFile Read(Mods.Mod mod, string file, List<string> problems);
            void Build(Mods.Mod mod, string file, Scene scene);
        }
    }
}
