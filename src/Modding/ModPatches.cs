/*
 * Applies mods' "patches" and "maps" to the running game: changes to thing prefabs, to item,
 * quest, dialogue and other ScriptableObject assets, to RP JSON data files and to objects in
 * loaded scenes, plus new things, items, quests, dialogues, placed objects and building files.
 * Load expands a manifest's entries, inline or from files, and runs each through One, which sends
 * it to Patch, Add, Remove, Place or BuildEntry; an entry naming something not yet loaded throws
 * Wait and is queued in Waits until a scene loads or the RP items register. Reversible writes are
 * recorded in PatchJournal entries that are moved into the shared Journal, so Quit and Forget can
 * undo them, and created objects go into MadeHere or MadeById. Scene-bound work (MapChanges,
 * Placings, Buildings) is stored and replayed from the sceneLoaded hook and when an arena map is
 * played, with Done, Built and Placed stopping repeats. Check runs the same validation against a
 * throwaway journal and keeps nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Dialogue;
using Modding.Patches;
using Modes;
using Modes.Brawl;
using MyBox;
using Net;
using Net.Items;
using Net.Wire;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Player;
using Saving;
using RP;
using RP.Data;
using RP.Glue;
using Story;
using UnityEngine;
using UnityEngine.SceneManagement;
using World;

namespace Modding
{
    using Mod = Mods.Mod;

    // What mods do to the game: their "patches" and their "maps".
    public static class ModPatches
    {
        /// <summary>
        /// Filled lazily by Catalog() from the ContentCatalog resource, mapping content id to
        /// asset; ResetStatics nulls it, so the next lookup loads the catalog again.
        /// </summary>
        private static Dictionary<string, UnityEngine.Object> _catalog;
        /// <summary>
        /// Set by Hook so the scene, quit and map-played handlers are subscribed only once; Forget
        /// unsubscribes them only when this is set.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// True once RpBooted has been added to RpItemRegistry.RegisteringThings, which happens the
        /// first time an entry waits for RP items.
        /// </summary>
        private static bool _rpHooked;
        /// <summary>
        /// True only while RestyleScene walks a loaded scene; Spawned then judges objects by a
        /// "(Clone)" name suffix instead of by whether their scene is loaded.
        /// </summary>
        private static bool _walking;
        /// <summary>
        /// Index of "mainScene/id" to objects carrying MapId, built by MapIds and set to null
        /// wherever the loaded objects may differ, so the next lookup rebuilds it.
        /// </summary>
        private static Dictionary<string, GameObject> _mapIds;
        /// <summary>
        /// Context of the entry One is running (its label, and for a map's entries the map id and
        /// its scene); MapPatch, MapRemove, Place, BuildEntry and OnItsScene read it, and a null
        /// _arena means the entry belongs to no map.
        /// </summary>
        private static string _label;
        private static string _arena;
        private static string _arenaScene;
        /// <summary>
        /// Built once by AssetType through reflection when there is no AssetIndex: full and bare
        /// type names of every concrete, non-generic ScriptableObject type in this assembly.
        /// </summary>
        private static Dictionary<string, Type> _assetTypes;
        /// <summary>
        /// Name-to-dialogue cache for DialogueNamed; set to null on each scene load, on Load and
        /// after a dialogue is added, so the loaded dialogues are scanned again.
        /// </summary>
        private static Dictionary<string, DialogueScript> Dialogues;

        /// <summary>
        /// Holds the undo records of every change that is kept; Quit and Forget undo it, Holds
        /// reports whether it has any, and Changed lists the objects it touches.
        /// </summary>
        private static readonly PatchJournal Journal = new PatchJournal();

        // What the mod made - things, items, quests, dialogues - so that "off" takes those away too.
        private static readonly List<UnityEngine.Object> MadeHere = new List<UnityEngine.Object>();

        /// <summary>
        /// Keyed by thing name; each patch or removal on a thing appends a ThingChange so Restyle
        /// and RestyleScene can apply it again to copies that appear later.
        /// </summary>
        private static readonly Dictionary<string, List<ThingChange>> ThingChanges = new Dictionary<string, List<ThingChange>>(StringComparer.Ordinal);

        /// <summary>
        /// Content id of each object a mod created this session ("item/…", "quest/…", "thing/…",
        /// "dialogue/&lt;name&gt;"); lookups check it before the catalog so later entries can use
        /// what earlier ones made.
        /// </summary>
        private static readonly Dictionary<string, UnityEngine.Object> MadeById = new Dictionary<string, UnityEngine.Object>(StringComparer.Ordinal);

        /// <summary>
        /// Dialogues whose text or fields were changed; after the journal is undone their compiled
        /// program is cleared so they compile again from the restored text.
        /// </summary>
        private static readonly List<DialogueScript> Retold = new List<DialogueScript>();

        /// <summary>
        /// Entries that threw Wait, with everything One needs to run them again; Retry takes them
        /// out by kind.
        /// </summary>
        private static readonly List<Waiting> Waits = new List<Waiting>();

        // What a patch may say at its top level: the address it changes and the ways it says to change it.
        private static readonly HashSet<string> Said = new HashSet<string>(StringComparer.Ordinal) {"patch", "add", "remove", "place", "build", "from", "set", "file",
            "translations", "path", "paths", "scene", "at", "id", "count", "facing", "note", "//"};

        /// <summary>
        /// Reused buffer for RestyleScene's walk of a scene root; the preset capacity avoids
        /// growing it for large hierarchies.
        /// </summary>
        private static readonly List<Transform> Walked = new List<Transform>(4096);

        /// <summary>
        /// Reused buffer for a scene's root objects, filled and cleared by RestyleScene.
        /// </summary>
        private static readonly List<GameObject> Roots = new List<GameObject>(256);

        /// <summary>
        /// Stored map changes, replayed into matching scenes by Now, MapScene and Played until
        /// ResetMap clears them.
        /// </summary>
        private static readonly List<MapChange> MapChanges = new List<MapChange>();

        /// <summary>
        /// Stored places and building files; both are replayed into their scene whenever it loads
        /// or their map is played.
        /// </summary>
        private static readonly List<Placing> Placings = new List<Placing>();
        private static readonly List<Building> Buildings = new List<Building>();

        /// <summary>
        /// Scene and building pairs already built; a single-mode scene load clears it so the new
        /// scene gets its buildings again.
        /// </summary>
        private static readonly HashSet<(Scene, Building)> Built = new HashSet<(Scene, Building)>();

        /// <summary>
        /// Key "scene/&lt;mod id&gt;.&lt;id&gt;" to the object Put spawned; Put skips a key whose
        /// object is still alive in the same scene, and MapObject finds placed objects here first.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Placed = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        /// <summary>
        /// Object and change pairs already applied, so one change is not applied twice to one
        /// object across Now, MapScene and Played; a single-mode load clears it.
        /// </summary>
        private static readonly HashSet<(GameObject, MapChange)> Done = new HashSet<(GameObject, MapChange)>();

        /// <summary>
        /// Scratch lists used only inside Part and cleared after each use; a nested call to Part
        /// during its work would overwrite them.
        /// </summary>
        private static readonly List<Component> Parts = new List<Component>(16);
        private static readonly List<PatchParts.Part> Found = new List<PatchParts.Part>(32);
        private static readonly List<Transform> Walk = new List<Transform>(32);
        private static readonly List<Component> Each = new List<Component>(8);

        /// <summary>
        /// RP file name to its parsed JSON, loaded once by Doc and changed in memory by Rp.
        /// </summary>
        private static readonly Dictionary<string, RpDoc> RpDocs = new Dictionary<string, RpDoc>(StringComparer.Ordinal);
        /// <summary>
        /// RP files the game has already asked for through RpText; Rp refuses to change any file
        /// listed here.
        /// </summary>
        private static readonly HashSet<string> RpRead = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Type names Refused rejects outright, whatever their namespace.
        /// </summary>
        private static readonly HashSet<string> Untouchable = new HashSet<string>(StringComparer.Ordinal) {"ContentCatalog", "PrefabTable", "RecordCatalog",
            "Achievements"};
        /// <summary>
        /// Namespaces whose types, and those of their sub-namespaces, Refused rejects.
        /// </summary>
        private static readonly string[] KeptSpaces = {"Modding", "Net", "Saving", "Reports"};

        /// <summary>
        /// A queued entry; Told records whether its wait has already been logged, and Retry copies
        /// it onto a re-queued record so the message is not repeated.
        /// </summary>
        private sealed class Waiting
        {
            public Mod Mod;
            public JObject Entry;
            public string Label;
            public WaitFor For;
            public bool Told;
            public string Arena;
            public string ArenaScene;
        }

        /// <summary>
        /// What a waiting entry needs before it can be tried again: the RP items registered, or a
        /// scene load that may bring the named asset in.
        /// </summary>
        private enum WaitFor
        {
            Rp,
            Scene
        }

        /// <summary>
        /// Thrown when an entry names something that exists but is not loaded yet; One queues the
        /// entry, Check reports it as a message, and Restyle, Find and Do treat it like a problem.
        /// </summary>
        private sealed class Wait : Exception
        {
            public readonly WaitFor For;

            public Wait(WaitFor what) : base(
                what == WaitFor.Rp ? "waits for the RP items" : "waits for a scene to load it") => For = what;
        }

        /// <summary>
        /// A change to an object in a scene: Set for a change; Remove with Removes null destroys
        /// the whole object; Remove with Removes cuts those paths; Told keeps its problem to one
        /// report.
        /// </summary>
        private sealed class MapChange
        {
            public Mod Mod;
            public string Label;
            public PatchAddress At;
            public JObject Set;
            public List<string> Removes;
            public bool Remove;
            public bool Told;
            public string Arena;
        }

        /// <summary>
        /// One placement: exactly one of Prefab or Item is filled by Place; Id already carries the
        /// "&lt;mod id&gt;." prefix; Count only matters for items.
        /// </summary>
        private sealed class Placing
        {
            public Mod Mod;
            public string Label;
            public string Scene;
            public string Id;
            public GameObject Prefab;
            public ItemData Item;
            public int Count;
            public Vector2 At;
            public float Facing;
            public string Arena;
        }

        /// <summary>
        /// A thing change kept for later copies: Set for a patch or Removes for a removal, the
        /// other left null; Label is the entry's JSON on one line.
        /// </summary>
        private sealed class ThingChange
        {
            public Mod Mod;
            public JObject Set;
            public List<string> Removes;
            public string Label;
        }

        /// <summary>
        /// A building file for a scene, with Arena set when it belongs to a map; Told keeps a
        /// failed build to one report.
        /// </summary>
        private sealed class Building
        {
            public Mod Mod;
            public string File;
            public string Scene;
            public string Arena;
            public string Label;
            public bool Told;
        }

        // A data file read once and changed in memory.
        private sealed class RpDoc
        {
            /// <summary>
            /// Changed is set only by Rp; until then RpText returns the game's own text. Text
            /// caches the serialized Doc and is reset to null on each change.
            /// </summary>
            public JObject Doc;
            public string Text;
            public bool Changed;
        }

        /// <summary>
        /// Removing each handler before adding it keeps a single subscription even if one was left
        /// attached; _hooked makes the later calls from Load for further mods return at once.
        /// </summary>
        private static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            SceneManager.sceneLoaded -= Scene;
            SceneManager.sceneLoaded += Scene;
            Application.quitting -= Quit;
            Application.quitting += Quit;
            ArenaMap.Played -= Played;
            ArenaMap.Played += Played;
        }

        /// <summary>
        /// Undo errors are logged rather than thrown, so the changed dialogues still get their
        /// compiled program cleared afterwards.
        /// </summary>
        private static void Quit()
        {
            try
            {
                Journal.Undo();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Mods] patches: " + e.Message);
            }

            foreach (DialogueScript d in Retold)
                if (d != null) Recompile(d);
        }

        /// <summary>
        /// Order matters: the Dialogues and Loaded caches are dropped first because the loaded
        /// objects have changed, then scene waits retry, then thing changes and map work are
        /// applied to the new scene.
        /// </summary>
        private static void Scene(Scene scene, LoadSceneMode mode)
        {
            Dialogues = null;
            Loaded.Clear();

            // A scene that loads is a chance to put in what waited for a scene.
            Retry(WaitFor.Scene);

            if (ThingChanges.Count > 0)
                RestyleScene(scene);

            MapScene(scene, mode);

            // Without an AssetIndex there is no way to tell whether a waited-for name exists at
            // all, so each scene wait is logged, once per entry through Told.
            if (!AssetIndex.Has)
                foreach (Waiting w in Waits)
                    if (w.For == WaitFor.Scene && !w.Told)
                    {
                        w.Told = true;
                        UnityEngine.Debug.Log("[Mods] " + w.Mod.Id + ": " + w.Label +
                            " waits for what it names to load");
                    }
        }

        // The RP data coming in: what waited for it is read again now.
        private static void RpBooted(RpDataSet _) => Retry(WaitFor.Rp);

        /// <summary>
        /// Takes every wait of the kind out before running any, so an entry that still waits is
        /// appended as a new record instead of being run twice in the same pass.
        /// </summary>
        private static void Retry(WaitFor what)
        {
            if (Waits.Count == 0) return;
            List<Waiting> due = Waits.FindAll(w => w.For == what);
            Waits.RemoveAll(w => w.For == what);
            foreach (Waiting w in due)
            {
                // A growth in Waits after One means this entry waited again; its new record is the
                // last one, and it inherits Told. Example: three scene waits with one still
                // unloaded leave exactly one record, already marked told.
                int before = Waits.Count;
                One(w.Mod, w.Entry, w.Label, w.Arena, w.ArenaScene);
                // One that asked again keeps what it was said.
                if (Waits.Count > before) Waits[^1].Told = w.Told;
            }
        }

        /// <summary>
        /// Walks every transform under each root, inactive ones included, and restyles those whose
        /// bare name has thing changes; _walking is reset in finally even when a restyle throws,
        /// and both buffers are emptied afterwards.
        /// </summary>
        private static void RestyleScene(Scene scene)
        {
            Roots.Clear();
            scene.GetRootGameObjects(Roots);
            _walking = true;
            try
            {
                foreach (GameObject root in Roots)
                {
                    Walked.Clear();
                    root.GetComponentsInChildren(true, Walked);
                    foreach (Transform xf in Walked)
                        if (xf != null && ThingChanges.ContainsKey(Saving.Content.Bare(xf.name)))
                            Mods.Restyle(xf.gameObject);
                }
            }
            finally
            {
                _walking = false;
            }
            Walked.Clear();
            Roots.Clear();
        }

        /// <summary>
        /// Restyle skips objects for which this is true: during a scene walk those named
        /// "…(Clone)", otherwise any object in a loaded scene.
        /// </summary>
        private static bool Spawned(GameObject go) => _walking ? go.name.EndsWith("(Clone)", StringComparison.Ordinal) : go.scene.isLoaded;

        /// <summary>
        /// Undo failures are logged, not thrown, so callers rethrowing the original exception after
        /// an undo keep that exception.
        /// </summary>
        private static void Undo(PatchJournal entry)
        {
            try { entry.Undo(); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Mods] patches: " + e.Message); }
        }

        // "patches" and "maps" of a mod's manifest.
        public static void Load(Mod mod, JObject manifest)
        {
            // The manifest may be null; a missing key or a JSON null both count as absent.
            JToken given = manifest?["patches"];
            JToken maps = manifest?["maps"];
            bool hasPatches = given != null && given.Type != JTokenType.Null;
            // Returning before Hook means a mod with neither key subscribes nothing.
            if (!hasPatches && (maps == null || maps.Type == JTokenType.Null)) return;

            // Caches are dropped because an earlier mod may have added dialogues or assets may
            // have loaded since.
            Hook();
            Dialogues = null;
            Loaded.Clear();

            // Each entry's time and the maps' time are recorded so a slow load can name its
            // slowest parts.
            Stopwatch timed = Stopwatch.StartNew();
            List<(double Done, string Name)> spent = new List<(double, string)>();

            if (hasPatches)
                foreach ((JObject entry, string label) in Entries(mod, given))
                {
                    double from = timed.Elapsed.TotalMilliseconds;
                    One(mod, entry, label);
                    spent.Add((timed.Elapsed.TotalMilliseconds - from, label));
                }

            if (maps != null && maps.Type != JTokenType.Null)
            {
                double from = timed.Elapsed.TotalMilliseconds;
                LoadMaps(mod, maps);
                spent.Add((timed.Elapsed.TotalMilliseconds - from, "maps"));
            }

            // Slow loads are said once, for the mod, with the slowest few.
            if (timed.ElapsedMilliseconds > 50)
            {
                // Sorted slowest first and cut to four. Example: a 70 ms load with entries of 30,
                // 20, 10, 6 and 4 ms names the first four only.
                spent.Sort((x, y) => y.Done.CompareTo(x.Done));
                List<string> slowest = new();
                for (int i = 0; i < spent.Count && i < 4; i++)
                    slowest.Add(spent[i].Name + " " + spent[i].Done.ToString("0") + " ms");
                UnityEngine.Debug.Log("[Mods] " + mod.Id + ": patches took " + timed.ElapsedMilliseconds + " ms - most " +
                    string.Join(", ", slowest));
            }
        }

        /// <summary>
        /// Undoes the journal, clears changed dialogues' programs, rereads RP data when possible,
        /// destroys what mods made, unhooks and then resets every static, so a later Load starts
        /// from nothing.
        /// </summary>
        public static void Forget()
        {
            try { Journal.Undo(); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Mods] patches: " + e.Message); }
            foreach (DialogueScript d in Retold)
                if (d != null) Recompile(d);
            RpReread();

            // Destroys everything in MadeHere, including items, quests, dialogues and the sprites,
            // textures and texts made from mod files.
            foreach (UnityEngine.Object made in MadeHere)
                if (made != null) UnityEngine.Object.Destroy(made);

            if (_hooked)
            {
                SceneManager.sceneLoaded -= Scene;
                Application.quitting -= Quit;
                ArenaMap.Played -= Played;
            }

            ModMaps.Forget();
            ArenaMap.Forget();
            // RpBooted is removed only when it was added.
            if (_rpHooked)
                RpItemRegistry.RegisteringThings -= RpBooted;

            ResetStatics();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Gives PatchMembers a name lookup that answers null for a missing object and Unity's
            // LayerMask lookup for layer names.
            PatchMembers.NameOf = o => o == null ? null : o.name;
            PatchMembers.LayerOf = LayerMask.NameToLayer;

            // A Unity object counts as dead once destroyed, through Unity's overloaded null check;
            // any other owner is always treated as alive.
            PatchJournal.Alive = o => o is not UnityEngine.Object u || u != null;
            // Two parts are within each other only when both are live components under the same
            // root transform.
            PatchMembers.Within = (root, part) => root is Component c && c != null && part is Component p && p != null &&
                p.transform.root == c.transform.root;

            Journal.Clear();
            MadeHere.Clear();
            ThingChanges.Clear();
            MadeById.Clear();
            Retold.Clear();
            Waits.Clear();
            RpDocs.Clear();
            Files.Clear();
            Dialogues = null;
            _catalog = null;
            _hooked = false;
            _rpHooked = false;
            ResetMap();
        }

        /// <summary>
        /// A null name has no changes; otherwise true when any thing change is stored under that
        /// bare name.
        /// </summary>
        public static bool Changes(string bare) => bare != null && ThingChanges.ContainsKey(bare);

        public static bool Holds => Journal.Count > 0;

        /// <summary>
        /// Collects the owners of journal records that are still live Unity objects; destroyed
        /// owners and non-Unity owners are skipped.
        /// </summary>
        public static void Changed(List<UnityEngine.Object> into)
        {
            List<object> owners = new();
            Journal.Owners(owners);
            foreach (object o in owners)
                if (o is UnityEngine.Object u && u != null) into.Add(u);
        }

        public static bool ChangesThings => ThingChanges.Count > 0;

        /// <summary>
        /// Gives callers outside this class the same file access an entry of this mod gets.
        /// </summary>
        internal static IPatchAssets FilesOf(Mod mod) => new PatchFiles(mod);

        // A thing made again gets what the mods said about it.
        internal static void Restyle(GameObject go, string bare)
        {
            // Nothing is stored for this name, so the object stays as it is.
            if (!ThingChanges.TryGetValue(bare, out List<ThingChange> all)) return;
            // Objects Spawned treats as spawned are left alone.
            if (Spawned(go)) return;
            foreach (ThingChange c in all)
            {
                try
                {
                    // A null journal makes these changes permanent on this object; each change
                    // uses the PatchFiles of the mod that made it.
                    Change(go, c.Set, new PatchFiles(c.Mod), null);
                    if (c.Removes != null)
                        foreach (string path in c.Removes) Cut(go, path, new PatchFiles(c.Mod), null);
                }
                catch (Exception e) when (e is ModProblem or Wait)
                {
                }
                catch (Exception e)
                {
                    // Problems and waits were reported when the entry was read, so they pass
                    // silently here; anything else is logged with the mod, entry and object name.
                    UnityEngine.Debug.LogWarning("[Mods] " + c.Mod.Id + " " + c.Label + " on " + go.name + ": " + e.Message);
                }
            }
        }

        // An address looked up quietly: null when it names nothing (yet).
        public static UnityEngine.Object Find(string address, Type want = null)
        {
            try
            {
                // Passes quiet as true and defaults the wanted type to any Unity object; problems
                // and waits become null instead of exceptions.
                return Link(PatchAddress.Parse(address), want ?? typeof(UnityEngine.Object), true);
            }
            catch (Exception e) when (e is ModProblem or Wait)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a value the journal recorded for this owner and key.
        /// </summary>
        public static bool Ours(object owner, object key, out object value) => Journal.TryGet(owner, key, out value);

        // One entry tried without keeping anything of it: what is wrong with it, or nothing.
        public static List<string> Check(Mod mod, JObject e)
        {
            List<string> problems = new List<string>();
            // A null mod or entry yields the single problem "nothing to check".
            if (mod == null || e == null)
            {
                problems.Add("nothing to check");
                return problems;
            }
            // A separate journal and list keep this check apart from Journal; the finally undoes
            // every change and destroys every temporary asset whatever the outcome.
            PatchJournal dry = new PatchJournal();
            List<UnityEngine.Object> made = new List<UnityEngine.Object>();
            try
            {
                Dry(mod, e, dry, made);
            }
            catch (Wait w)
            {
                // A wait is turned into a message here instead of queuing the entry.
                problems.Add(w.For == WaitFor.Rp
                    ? "waits for the RP items to be made - checked when they are"
                    : "waits for a scene to load what it names");
            }
            catch (ModProblem p)
            {
                problems.Add(p.Message);
            }
            catch (Exception x)
            {
                // Unexpected exceptions are reported with their type name so they differ from the
                // game's own problem messages.
                problems.Add(x.GetType().Name + " " + x.Message);
            }
            finally
            {
                Undo(dry);
                foreach (UnityEngine.Object o in made)
                    if (o != null) UnityEngine.Object.Destroy(o);
            }
            return problems;
        }

        private static void Dry(Mod mod, JObject e, PatchJournal dry, List<UnityEngine.Object> made)
        {
            // Uses the same key check as One, so Check and Load reject the same unknown keys.
            foreach (JProperty p in e.Properties())
                if (!Said.Contains(p.Name))
                    throw new ModProblem("\"" + p.Name + "\" is not something an entry says (patch, add, remove, place, from, set...)");

            PatchFiles files = new PatchFiles(mod);
            JObject set = Set(e);

            string patch = ModRead.Text(e, "patch");
            if (patch != null)
            {
                PatchAddress address = Seen(mod, PatchAddress.Parse(patch));
                switch (address.Kind)
                {
                    case PatchKind.Thing:
                        // Checks the change on the prefab alone, recorded in the dry journal.
                        Change(Prefab(address), set ?? throw new ModProblem("says what changes: \"set\": { ... }"), files, dry);
                        return;
                    case PatchKind.Item:
                    case PatchKind.Quest:
                    case PatchKind.Asset:
                        ChangeAsset(Target(address), set ?? throw new ModProblem("says what changes: \"set\": { ... }"), files, dry);
                        return;
                    case PatchKind.Dialogue:
                    {
                        // Target throws Wait when the dialogue exists but is not loaded, which
                        // Check reports as a message.
                        DialogueScript dialogue = (DialogueScript)Target(address);
                        Told(dialogue, e, files, dry);
                        if (set != null) ChangeAsset(dialogue, set, files, dry);
                        Check(dialogue, mod);
                        return;
                    }
                    case PatchKind.Rp:
                        // The change runs on a deep copy, so the kept RP document is left
                        // unchanged.
                        RpMerge.Patch(RpCopy(address), address, set ?? throw new ModProblem("says what changes: \"set\": { ... }"));
                        return;
                    case PatchKind.Map:
                        // Only the keys are parsed; the scene need not be loaded for the check.
                        Keys(set ?? throw new ModProblem("says what changes: \"set\": { ... }"));
                        return;
                    default:
                        throw new ModProblem("\"" + address.Text + "\" can't be patched: " + address.Kind.ToString().ToLowerInvariant() +
                            "/ names things for links");
                }
            }

            string add = ModRead.Text(e, "add");
            if (add != null)
            {
                PatchAddress address = PatchAddress.Parse(add);
                string text = ModRead.Text(e, "from");
                // The source is resolved through Seen, so mod-relative names work as they do under
                // Load.
                PatchAddress? from = text == null ? null : Seen(mod, PatchAddress.Parse(text));
                if (from.HasValue && from.Value.Kind != address.Kind)
                    throw new ModProblem("\"from\" is of the same kind: " + address.Kind.ToString().ToLowerInvariant() + "/...");
                switch (address.Kind)
                {
                    case PatchKind.Thing:
                        Own(mod, address);
                        if (!from.HasValue) throw new ModProblem("a new thing is made from one there is: \"from\": \"thing/Cart\"");
                        // An id already made by a mod this session (in MadeById) is let through,
                        // so an entry can be checked again after Load has run it.
                        if (Saving.Content.Prefab(address.ContentId) != null && !MadeById.ContainsKey(address.ContentId))
                            throw new ModProblem("\"" + address.Text + "\" is there already");
                        if (set != null) Change(Prefab(from.Value), set, files, dry);
                        return;
                    case PatchKind.Item:
                        Own(mod, address);
                        if (!from.HasValue)
                            throw new ModProblem("a new item is made from one there is: \"from\": \"item/Bread\" " +
                                "(or add an RP row: rp/items/...)");
                        if (Catalog().ContainsKey(address.ContentId))
                            throw new ModProblem("\"" + address.Text + "\" is there already");
                        // The source item is changed under the dry journal to test the set, then
                        // undone by Check's finally.
                        UnityEngine.Object item = Target(from.Value);
                        if (set != null) ChangeAsset(item, set, files, dry);
                        return;
                    case PatchKind.Quest:
                        if (Catalog().ContainsKey(address.ContentId))
                            throw new ModProblem("\"" + address.Text + "\" is there already - patch it instead");
                        // Without a source, a hidden temporary Quest takes the set and is
                        // destroyed afterwards.
                        UnityEngine.Object quest = from.HasValue ? Target(from.Value) : Temporary<Quest>(made);
                        if (set != null) ChangeAsset(quest, set, files, dry);
                        return;
                    case PatchKind.Dialogue:
                    {
                        if (!MadeById.ContainsKey("dialogue/" + address.Name) && DialogueTaken(address.Name))
                            throw new ModProblem("\"" + address.Text + "\" is there already - patch it instead");
                        if (!from.HasValue && e["file"] == null)
                            throw new ModProblem("a new dialogue is written in a file of the mod: \"file\": \"dialogue/x.txt\"");
                        // A temporary dialogue gets the source's text, from its file when it has
                        // one, and a copy of its translation list, so the source is not touched.
                        DialogueScript fresh = Temporary<DialogueScript>(made);
                        if (from.HasValue)
                        {
                            DialogueScript source = (DialogueScript)Target(from.Value);
                            fresh.source = source.file != null ? source.file.text : source.source;
                            fresh.translations = new List<DialogueScript.Translation>(
                                source.translations ?? new List<DialogueScript.Translation>());
                        }
                        // A null journal is enough because the temporary dialogue is destroyed
                        // after the check.
                        Told(fresh, e, files, null);
                        if (set != null) ChangeAsset(fresh, set, files, null);
                        Check(fresh, mod);
                        return;
                    }
                    case PatchKind.Rp:
                        RpMerge.Add(RpCopy(address), address, from, set);
                        return;
                    default:
                        throw new ModProblem("\"" + address.Text + "\": nothing of " + address.Kind.ToString().ToLowerInvariant() +
                            "/ is made by \"add\"");
                }
            }

            string remove = ModRead.Text(e, "remove");
            if (remove != null)
            {
                PatchAddress address = Seen(mod, PatchAddress.Parse(remove));
                List<string> paths = Paths(e);
                switch (address.Kind)
                {
                    case PatchKind.Rp:
                        // A removal is also checked on a copy; without paths the whole row goes,
                        // otherwise each path is removed from it.
                        JObject copy = RpCopy(address);
                        if (paths.Count == 0)
                        {
                            RpMerge.Remove(copy, address);
                            return;
                        }
                        foreach (string path in paths) RpMerge.RemovePath(copy, address, path);
                        return;
                    case PatchKind.Map:
                        // Only paths naming a component (with ':') or a field (with '.') are
                        // parsed; plain child paths need the scene to be checked.
                        foreach (string path in paths)
                            if (path.IndexOf(':') >= 0 || path.IndexOf('.') >= 0)
                                PatchKey.Object(path);
                        return;
                    case PatchKind.Thing:
                    {
                        // A thing's removal must name parts; the whole thing is never removed by
                        // this entry.
                        if (paths.Count == 0) throw new ModProblem("a thing of ours stays; say what of it goes: \"path\": \"Wheel\" or \"Component.list[2]\"");
                        GameObject prefab = Prefab(address);
                        foreach (string path in paths) Cut(prefab, path, files, dry);
                        return;
                    }
                    case PatchKind.Item:
                    case PatchKind.Quest:
                    case PatchKind.Dialogue:
                    case PatchKind.Asset:
                    {
                        if (paths.Count == 0)
                            throw new ModProblem("\"" + address.Text + "\" stays; say what of it goes: \"path\": \"list[2]\"");
                        UnityEngine.Object target = Target(address);
                        foreach (string path in paths) PatchWriter.Cut(target, PatchKey.Field(path), files, dry);
                        return;
                    }
                    default:
                        throw new ModProblem("\"" + address.Text + "\": nothing of " + address.Kind.ToString().ToLowerInvariant() +
                            "/ is removed");
                }
            }

            string place = ModRead.Text(e, "place");
            if (place != null)
            {
                PatchAddress address = Seen(mod, PatchAddress.Parse(place));
                if (ModRead.Text(e, "scene") == null)
                    throw new ModProblem("says the scene it is placed in: \"scene\": \"MainGame\"");
                // The id rule matches Place: ASCII letters, digits and '_' only.
                string id = ModRead.Text(e, "id") ?? throw new ModProblem("needs its own \"id\" - letters, digits and _ - for map/ addresses and saves");
                foreach (char c in id)
                    if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '_'))
                        throw new ModProblem("an \"id\" is letters, digits and _ only");
                JArray at = e["at"] as JArray;
                if (at == null || at.Count != 2 ||
                    (at[0].Type != JTokenType.Integer && at[0].Type != JTokenType.Float) ||
                    (at[1].Type != JTokenType.Integer && at[1].Type != JTokenType.Float))
                    throw new ModProblem("\"at\" is where it stands in the scene, in units: [x, y]");
                // Called only for their range checks; the values are not used here.
                ModRead.Number(e, "facing", -360, 360);
                ModRead.Number(e, "count", 1, 10000);
                switch (address.Kind)
                {
                    case PatchKind.Thing:
                        if (set != null)
                        {
                            Change(Prefab(address), set, files, dry);
                            return;
                        }
                        Prefab(address);
                        return;
                    case PatchKind.Item:
                        if (set != null)
                            throw new ModProblem("an item is placed as it is: add a new item to change it");
                        Target(address);
                        return;
                    default:
                        throw new ModProblem("\"" + address.Text + "\": a place puts a thing (thing/) or an item (item/) in a scene");
                }
            }

            string build = ModRead.Text(e, "build");
            if (build != null)
            {
                if (ModRead.Text(e, "scene") == null)
                    throw new ModProblem("says the scene it is built into: \"scene\": \"MainGame\"");
                // A null ModMaps.Files means the game has no reader for map files.
                if (ModMaps.Files is null)
                    throw new ModProblem("this game reads no map files (\"" + build + "\")");
                // Called for the check it makes on the path; its result is not used here.
                mod.File(build);
                List<string> problems = new List<string>();
                ModMaps.MapFile file = ModMaps.Files.Read(mod, build, problems);
                if (problems.Count > 0) throw new ModProblem(string.Join("; ", problems));
                // Every place in the file that names a thing must name a prefab the game has.
                if (file != null)
                    foreach (JObject one in file.Places)
                    {
                        string thing = ModRead.Text(one, "place");
                        if (thing != null && PatchAddress.Parse(thing).Kind == PatchKind.Thing)
                            Prefab(PatchAddress.Parse(thing));
                    }
                return;
            }

            // An entry with none of the five action keys is a problem.
            throw new ModProblem("says what it does: \"patch\", \"add\", \"remove\", \"place\" or \"build\"");
        }

        /// <summary>
        /// Throws a problem naming the nearest known names when the prefab is missing.
        /// </summary>
        private static GameObject Prefab(PatchAddress a) => Saving.Content.Prefab(a.ContentId) ?? throw Unknown(a, "a thing");

        /// <summary>
        /// A deep copy so dry runs can change it freely.
        /// </summary>
        private static JObject RpCopy(PatchAddress a) => (JObject)Doc(a.Of).Doc.DeepClone();

        // ------------------------------------------------------------------------------------------- reading

        // One entry of "patches": an entry, or a file of them.
        private static List<(JObject Entry, string Path)> Entries(Mod mod, JToken given)
        {
            List<(JObject, string)> entries = new List<(JObject, string)>();
            // A non-list gives one problem and no entries.
            if (given is not JArray list)
            {
                mod.Problems.Add("\"patches\" must be a list [ ... ]");
                return entries;
            }

            for (int i = 0; i < list.Count; i++)
            {
                JToken item = list[i];
                if (item is JObject obj)
                {
                    // Labels count from 1, as "patches #1", so messages match what a modder sees.
                    entries.Add((obj, "patches #" + (i + 1)));
                    continue;
                }
                // Anything else that is not a string is reported and skipped, and the rest of the
                // list still runs.
                if (item.Type != JTokenType.String)
                {
                    mod.Problems.Add("patches #" + (i + 1) + ": an entry is { ... }, or a file of them (\"patches/more.json\")");
                    continue;
                }

                JToken root;
                try
                {
                    // A string names a file of the mod, read and parsed as JSON; read and parse
                    // failures are each reported and skipped.
                    root = JToken.Parse(File.ReadAllText(mod.File((string)item)));
                }
                catch (ModProblem e)
                {
                    mod.Problems.Add("patches #" + (i + 1) + ": " + e.Message);
                    continue;
                }
                catch (JsonReaderException e)
                {
                    // JSON errors name the file with its line and column.
                    mod.Problems.Add(item + " has a mistake on line " + e.LineNumber + ", near column " + e.LinePosition);
                    continue;
                }
                catch (Exception e)
                {
                    mod.Problems.Add(item + " can't be read - " + e.Message);
                    continue;
                }

                // A file may hold a bare list or an object with a "patches" list. Example:
                // "patches/more.json" holding {"patches":[{…},{…}]} gives entries labelled
                // "patches/more.json #1" and "#2"; strings inside a file are reported, not
                // followed.
                if (root is JObject holder && holder["patches"] is JArray inner) root = inner;
                if (root is not JArray arr)
                {
                    mod.Problems.Add(item + " holds a list of entries: [ { ... }, ... ]");
                    continue;
                }
                for (int j = 0; j < arr.Count; j++)
                    if (arr[j] is JObject nested)
                        entries.Add((nested, item + " #" + (j + 1)));
                    else
                        mod.Problems.Add(item + " #" + (j + 1) + ": an entry is { ... }");
            }

            return entries;
        }

        // One patch: says what its problems are, where, and carries on with the next.
        private static void One(Mod mod, JObject e, string label, string arena = null, string arenaScene = null)
        {
            // The context is stored in statics for the helpers to read and is overwritten by every
            // call, including the nested calls BuildEntry makes.
            _label = label;
            _arena = arena;
            _arenaScene = arenaScene;
            try
            {
                // Any unknown key rejects the whole entry before anything changes.
                foreach (JProperty p in e.Properties())
                    if (!Said.Contains(p.Name))
                        throw new ModProblem("\"" + p.Name + "\" is not something an entry says (patch, add, remove, place, from, set...)");

                // The action keys are tried in the order patch, add, remove, place, build; the
                // first present decides and any others in the same entry are ignored.
                string patch = ModRead.Text(e, "patch");
                if (patch != null)
                {
                    Patch(mod, e, Seen(mod, PatchAddress.Parse(patch)));
                    return;
                }
                string add = ModRead.Text(e, "add");
                if (add != null)
                {
                    // The new address does not pass through Seen, since it names something that
                    // does not exist yet; only its "from" does, inside Add.
                    Add(mod, e, PatchAddress.Parse(add));
                    return;
                }
                string remove = ModRead.Text(e, "remove");
                if (remove != null)
                {
                    Remove(mod, e, Seen(mod, PatchAddress.Parse(remove)));
                    return;
                }
                string place = ModRead.Text(e, "place");
                if (place != null)
                {
                    Place(mod, e, Seen(mod, PatchAddress.Parse(place)), label);
                    return;
                }
                string build = ModRead.Text(e, "build");
                if (build != null)
                {
                    BuildEntry(mod, e, build, label);
                    return;
                }
                throw new ModProblem("says what it does: \"patch\", \"add\", \"remove\", \"place\" or \"build\"");
            }
            catch (Wait w)
            {
                // The entry is queued with its map context, so a map's place that waited still
                // goes only on its map.
                Waits.Add(new Waiting
                {
                    Mod = mod, Entry = e, Label = label, For = w.For,
                    // A map's places: on its map only.
                    Arena = arena, ArenaScene = arenaScene,
                });
                // The RP registration event is subscribed only the first time an entry waits for
                // it.
                if (w.For == WaitFor.Rp && !_rpHooked)
                {
                    RpItemRegistry.RegisteringThings += RpBooted;
                    _rpHooked = true;
                }
            }
            catch (ModProblem e2)
            {
                // Expected problems are recorded against the entry's label; unexpected ones are
                // also logged with their stack trace.
                mod.Problems.Add(label + ": " + e2.Message);
            }
            catch (Exception e2)
            {
                mod.Problems.Add(label + ": " + e2.GetType().Name + " " + e2.Message);
                UnityEngine.Debug.LogException(e2);
            }
        }

        // ------------------------------------------------------------------------------------------- what is done

        // "set": { field: value, ... } - absent unless something is said to change.
        private static JObject Set(JObject e)
        {
            JToken token = e["set"];
            // A missing or JSON-null "set" gives null, which callers read as "nothing changes".
            if (token == null || token.Type == JTokenType.Null) return null;
            // Any other non-object value is a problem.
            return token as JObject ?? throw new ModProblem("\"set\" is { \"field\": value, ... }");
        }

        private static void Patch(Mod mod, JObject e, PatchAddress address)
        {
            JObject set = Set(e);
            PatchFiles files = new PatchFiles(mod);
            switch (address.Kind)
            {
                case PatchKind.Thing:
                    // A thing patch needs a set; Things applies it to the original and prefab, and
                    // Remember keeps it for copies made later.
                    if (set == null) throw new ModProblem("says what changes: \"set\": { ... }");
                    Things(address, (go, keep) => Change(go, set, files, keep));
                    Remember(mod, address, set, null, e);
                    break;
                case PatchKind.Item:
                case PatchKind.Quest:
                case PatchKind.Asset:
                {
                    // The change goes straight into Journal; a changed quest then gets ids for any
                    // stages or objectives that lack one.
                    UnityEngine.Object target = Target(address);
                    ChangeAsset(target, set ?? throw new ModProblem("says what changes: \"set\": { ... }"), files, Journal);
                    if (target is Quest q) QuestIds(q);
                    break;
                }
                case PatchKind.Dialogue:
                {
                    DialogueScript dialogue = (DialogueScript)Target(address);
                    // Its own journal means a dialogue that fails to compile has its file,
                    // translations and fields undone; only on success are the records moved into
                    // Journal, the program cleared so it recompiles, and the dialogue added to
                    // Retold once.
                    PatchJournal entry = new PatchJournal();
                    try
                    {
                        Told(dialogue, e, files, entry);
                        if (set != null) ChangeAsset(dialogue, set, files, entry);
                        Check(dialogue, mod);
                    }
                    catch
                    {
                        Undo(entry);
                        throw;
                    }
                    entry.MoveInto(Journal);
                    Recompile(dialogue);
                    if (!Retold.Contains(dialogue)) Retold.Add(dialogue);
                    break;
                }
                case PatchKind.Rp:
                    // The RP file is changed in memory; Rp refuses once the game has read that
                    // file.
                    Rp(address, doc => RpMerge.Patch(doc, address, set ?? throw new ModProblem("says what changes: \"set\": { ... }")));
                    break;
                case PatchKind.Map:
                    // A map patch is stored and applied to the loaded scenes by MapPatch.
                    MapPatch(mod, e, address, set);
                    break;
                default:
                    throw new ModProblem("\"" + address.Text + "\" can't be patched: " + address.Kind.ToString().ToLowerInvariant() +
                        "/ names things for links");
            }
        }

        private static void Add(Mod mod, JObject e, PatchAddress address)
        {
            JObject set = Set(e);
            string text = ModRead.Text(e, "from");
            // "from" must be the same kind as the new address and is resolved through Seen.
            PatchAddress? from = text == null ? null : Seen(mod, PatchAddress.Parse(text));
            if (from.HasValue && from.Value.Kind != address.Kind)
                throw new ModProblem("\"from\" is of the same kind: " + address.Kind.ToString().ToLowerInvariant() + "/...");
            PatchFiles files = new PatchFiles(mod);
            switch (address.Kind)
            {
                case PatchKind.Thing:
                    // A new thing needs a name under the mod's id and a source; the copy is made
                    // under Mods.Holder, named after the address, and destroyed again if its set
                    // fails.
                    Own(mod, address);
                    if (!from.HasValue) throw new ModProblem("a new thing is made from one there is: \"from\": \"thing/Cart\"");
                    if (Saving.Content.Prefab(address.ContentId) != null)
                        throw new ModProblem("\"" + address.Text + "\" is there already");

                    GameObject made = UnityEngine.Object.Instantiate(Saving.Content.Prefab(from.Value.ContentId) ??
                        throw Unknown(from.Value, "a thing"), Mods.Holder());
                    made.name = address.Name;
                    // Restyled is added only when the source has none.
                    if (!made.TryGetComponent(out Restyled _)) made.AddComponent<Restyled>();
                    try
                    {
                        if (set != null) Change(made, set, files, null);
                    }
                    catch
                    {
                        UnityEngine.Object.Destroy(made);
                        throw;
                    }
                    // Registered with Mods and in MadeById, but not in MadeHere.
                    Mods.Listed(address.ContentId, made);
                    MadeById[address.ContentId] = made;
                    break;
                case PatchKind.Item:
                    Own(mod, address);
                    if (!from.HasValue)
                        throw new ModProblem("a new item is made from one there is: \"from\": \"item/Bread\" " +
                            "(or add an RP row: rp/items/...)");
                    // An id that the catalog or an earlier entry already has is refused.
                    if (Catalog().ContainsKey(address.ContentId) || MadeById.ContainsKey(address.ContentId))
                        throw new ModProblem("\"" + address.Text + "\" is there already");
                    ItemData item = UnityEngine.Object.Instantiate(Item(from.Value));
                    item.name = address.Name;
                    // DontUnloadUnusedAsset keeps Unity from unloading the copy while nothing
                    // references it.
                    item.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    Made(item, set, files);
                    Mods.Listed(address.ContentId, item);
                    MadeById[address.ContentId] = item;
                    break;
                // Quests need no name under the mod's id, and "from" is optional: without it a
                // blank Quest is created.
                case PatchKind.Quest:
                    if (Catalog().ContainsKey(address.ContentId) || MadeById.ContainsKey(address.ContentId))
                        throw new ModProblem("\"" + address.Text + "\" is there already - patch it instead");
                    Quest made2 = from.HasValue ? UnityEngine.Object.Instantiate((Quest)Target(from.Value)) : ScriptableObject.CreateInstance<Quest>();
                    made2.name = address.Name;
                    made2.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    Made(made2, set, files);
                    // Ids are filled in after the set, so ids the set gives are kept.
                    QuestIds(made2);
                    Mods.Listed(address.ContentId, made2);
                    MadeById[address.ContentId] = made2;
                    break;
                case PatchKind.Dialogue:
                    // A dialogue name the game or a mod already has must be patched instead.
                    if (DialogueTaken(address.Name))
                        throw new ModProblem("\"" + address.Text + "\" is there already - patch it instead");
                    DialogueScript fresh = from.HasValue
                        ? UnityEngine.Object.Instantiate((DialogueScript)Target(from.Value))
                        : ScriptableObject.CreateInstance<DialogueScript>();
                    fresh.name = address.Name;
                    fresh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    // Any failure, including a missing file or a failed compile, destroys the new
                    // dialogue before the exception continues.
                    try
                    {
                        if (!from.HasValue && e["file"] == null)
                            throw new ModProblem("a new dialogue is written in a file of the mod: \"file\": \"dialogue/x.txt\"");
                        Told(fresh, e, files, null);
                        if (set != null) ChangeAsset(fresh, set, files, null);
                        Check(fresh, mod);
                    }
                    catch
                    {
                        UnityEngine.Object.Destroy(fresh);
                        throw;
                    }
                    MadeHere.Add(fresh);
                    MadeById["dialogue/" + address.Name] = fresh;
                    // The scene's dialogues are read again (the new one is among them).
                    Dialogues = null;
                    break;
                case PatchKind.Rp:
                    // A new RP row is added to the in-memory document, copied from "from" when one
                    // is given.
                    Rp(address, doc => RpMerge.Add(doc, address, from, set));
                    break;
                default:
                    throw new ModProblem("\"" + address.Text + "\": nothing of " + address.Kind.ToString().ToLowerInvariant() +
                        "/ is made by \"add\"");
            }
        }

        private static void Remove(Mod mod, JObject e, PatchAddress address)
        {
            // Both "path" and "paths" are read; an empty list means the whole target.
            List<string> paths = Paths(e);
            PatchFiles files = new PatchFiles(mod);
            switch (address.Kind)
            {
                // With no paths the row itself is removed; with paths only those parts of the row
                // are.
                case PatchKind.Rp:
                    if (paths.Count == 0)
                        Rp(address, doc => RpMerge.Remove(doc, address));
                    else
                        Rp(address, doc =>
                        {
                            foreach (string path in paths) RpMerge.RemovePath(doc, address, path);
                        });
                    break;
                case PatchKind.Map:
                    MapRemove(mod, e, address, paths);
                    break;
                case PatchKind.Thing:
                {
                    // Removal from a thing needs paths; Things cuts them from the original and
                    // prefab and Remember keeps them for later copies.
                    if (paths.Count == 0) throw new ModProblem("a thing of ours stays; say what of it goes: \"path\": \"Wheel\" or \"Component.list[2]\"");
                    Things(address, (go, keep) => { foreach (string path in paths) Cut(go, path, files, keep); });
                    Remember(mod, address, null, paths, e);
                    break;
                }
                case PatchKind.Item:
                case PatchKind.Quest:
                case PatchKind.Dialogue:
                case PatchKind.Asset:
                {
                    if (paths.Count == 0)
                        throw new ModProblem("\"" + address.Text + "\" stays; say what of it goes: \"path\": \"list[2]\"");
                    UnityEngine.Object target = Target(address);
                    // One entry for all of its cuts: a mistake leaves no cut already made behind.
                    PatchJournal entry = new PatchJournal();
                    try
                    {
                        foreach (string path in paths) PatchWriter.Cut(target, PatchKey.Field(path), files, entry);
                    }
                    catch
                    {
                        Undo(entry);
                        throw;
                    }
                    entry.MoveInto(Journal);
                    // A dialogue that lost fields is recompiled and remembered for undo like a
                    // patched one.
                    if (target is DialogueScript d)
                    {
                        Recompile(d);
                        if (!Retold.Contains(d)) Retold.Add(d);
                    }
                    break;
                }
                default:
                    throw new ModProblem("\"" + address.Text + "\": nothing of " + address.Kind.ToString().ToLowerInvariant() +
                        "/ is removed");
            }
        }

        // The removal talked about: "path" (one) or "paths" (several).
        private static List<string> Paths(JObject e)
        {
            // "path" comes first, then each of "paths". Example: {"path":"a","paths":["b","c"]}
            // gives a, b, c.
            List<string> list = new List<string>();
            string one = ModRead.Text(e, "path");
            if (one != null) list.Add(one);
            if (e["paths"] is JArray arr)
            {
                foreach (JToken t in arr)
                {
                    if (t.Type != JTokenType.String) throw new ModProblem("\"paths\" is a list of words");
                    list.Add((string)t);
                }
            }
            else if (e["paths"] != null)
                throw new ModProblem("\"paths\" is a list: [ \"list[2]\", ... ]");
            return list;
        }

        // A new thing or item is named "<mod id>.<Name>".
        private static void Own(Mod mod, PatchAddress address)
        {
            // Example with mod id "farm": "farm.Cart_2" passes, "farm." fails for an empty rest,
            // "farm.Big Cart" fails for the space, "other.Cart" fails for the prefix.
            string prefix = mod.Id + ".";
            if (!address.Name.StartsWith(prefix, StringComparison.Ordinal) || address.Name.Length == prefix.Length)
                throw new ModProblem("a new one is named " + address.Kind.ToString().ToLowerInvariant() + "/" + mod.Id + ".<Name>");
            string rest = address.Name.Substring(prefix.Length);
            foreach (char c in rest)
                if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '_'))
                    throw new ModProblem("a name is letters, digits and _ only");
        }

        // What is made answers whole, and out again if what is said about it does not check out.
        private static void Made(ScriptableObject made, JObject set, PatchFiles files)
        {
            // No journal is needed: on failure the whole object is destroyed, and on success it is
            // owned by MadeHere and destroyed by Forget.
            try
            {
                if (set != null) ChangeAsset(made, set, files, null);
            }
            catch
            {
                UnityEngine.Object.Destroy(made);
                throw;
            }
            MadeHere.Add(made);
        }

        private static void Remember(Mod mod, PatchAddress address, JObject set, List<string> removes, JObject e)
        {
            // Keyed by the address name; entries for one name are kept in the order they were
            // read.
            if (!ThingChanges.TryGetValue(address.Name, out List<ThingChange> all))
                ThingChanges[address.Name] = all = new List<ThingChange>();
            all.Add(new ThingChange
            {
                Mod = mod,
                Set = set,
                Removes = removes,
                Label = e.ToString(Formatting.None),
            });
        }

        // ------------------------------------------------------------------------------------------- applying

        // "place": one thing or item of the game, in a scene. "id" names it among the mod's own, "scene" is the scene, "at" the spot in
        // the scene's units, "facing" a turn.
        private static void Place(Mod mod, JObject e, PatchAddress address, string label)
        {
            // The entry's own scene wins; a map's entry falls back to its map's scene.
            string scene = ModRead.Text(e, "scene") ?? _arenaScene ?? throw new ModProblem("says the scene it is placed in: \"scene\": \"MainGame\"");
            // A map's places must be in the scene the map is played on.
            if (_arena != null && scene != _arenaScene)
                throw new ModProblem("this map is played on " + _arenaScene + ": its places are in that scene");
            string id = ModRead.Text(e, "id") ?? throw new ModProblem("needs its own \"id\" - letters, digits and _ - for map/ addresses and saves");
            foreach (char c in id)
                if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '_'))
                    throw new ModProblem("an \"id\" is letters, digits and _ only");
            JArray at = e["at"] as JArray;
            if (at == null || at.Count != 2 ||
                (at[0].Type != JTokenType.Integer && at[0].Type != JTokenType.Float) ||
                (at[1].Type != JTokenType.Integer && at[1].Type != JTokenType.Float))
                throw new ModProblem("\"at\" is where it stands in the scene, in units: [x, y]");
            // The same id may be used again in another scene or another map, not twice in one
            // scene of one map.
            if (Placings.Exists(o => o.Scene == scene && o.Id == mod.Id + "." + id && o.Arena == _arena)) throw new ModProblem("another place of this mod in " + scene + " has the id \"" + id + "\"");
            id = mod.Id + "." + id;

            // Facing defaults to 0 degrees and count to 1; count is rounded to a whole number
            // within 1 to 10000.
            Placing p = new Placing
            {
                Mod = mod,
                Label = label,
                Scene = scene,
                Id = id,
                At = new Vector2((float)at[0], (float)at[1]),
                Facing = ModRead.Number(e, "facing", -360, 360) ?? 0f,
                Arena = _arena,
                Count = Mathf.RoundToInt(ModRead.Number(e, "count", 1, 10000) ?? 1f),
            };

            JObject set = Set(e);
            switch (address.Kind)
            {
                case PatchKind.Thing:
                    GameObject prefab = Saving.Content.Prefab(address.ContentId) ?? throw Unknown(address, "a thing");
                    // With a set, the place gets its own thing "thing/<mod id>.<id>", copied from
                    // the prefab, changed, listed and then used as the prefab to place.
                    if (set != null)
                    {
                        // Its own thing, filed among the mod's things under the place's id.
                        string id2 = id;
                        if (Saving.Content.Prefab("thing/" + id2) != null)
                            throw new ModProblem("thing/" + id2 + " is there already: give the place another id");
                        GameObject own = UnityEngine.Object.Instantiate(prefab, Mods.Holder());
                        own.name = id2;
                        if (!own.TryGetComponent(out Restyled _)) own.AddComponent<Restyled>();
                        try { Change(own, set, new PatchFiles(mod), null); }
                        catch
                        {
                            UnityEngine.Object.Destroy(own);
                            throw;
                        }
                        Mods.Listed("thing/" + id2, own);
                        MadeById["thing/" + id2] = own;
                        prefab = own;
                    }
                    p.Prefab = prefab;
                    break;
                case PatchKind.Item:
                    // Items cannot be changed by a place; a changed item has to be added first.
                    if (set != null)
                        throw new ModProblem("an item is placed as it is: add a new item to change it");
                    p.Item = (ItemData)Target(address);
                    break;
                default:
                    throw new ModProblem("\"" + address.Text + "\": a place puts a thing (thing/) or an item (item/) in a scene");
            }

            // Kept for later loads, then put at once into every loaded scene of that name whose
            // map is being played, or any such scene when it belongs to no map.
            Placings.Add(p);
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene one = SceneManager.GetSceneAt(i);
                if (one.isLoaded && one.name == scene && Plays(p.Arena)) Put(p, one);
            }
        }

        // Is the map these changes belong to the one being played: no map at all, or the current one.
        private static bool Plays(string arena) => arena == null || ArenaMap.Current?.Id == arena;

        // ------------------------------------------------------------------------------------------- map patching

        private static void LoadMaps(Mod mod, JToken given)
        {
            // The ids of the game's maps are handed to ModMaps.Read.
            List<string> ours = new();
            foreach (ArenaMap a in ArenaMap.Ours) ours.Add(a.Id);

            foreach (ModMaps.Map map in ModMaps.Read(mod, given, ours, mod.Problems))
            {
                ArenaMap arena = Array.Find(ArenaMap.Ours, o => o.Id == map.Of);
                // The map's id without "<mod id>.", used in labels. Example: "farm.north" becomes
                // "north".
                string suffix = map.Id.Substring(mod.Id.Length + 1);

                // A map file supplies the size, centre and places, and becomes a Building tied to
                // this map and its scene; a bad file skips the whole map.
                if (map.File is not null)
                {
                    ModMaps.MapFile file = ReadFile(mod, map.File, "map " + suffix);
                    if (file is null) continue;
                    map.HalfW = file.HalfW;
                    map.HalfH = file.HalfH;
                    map.Centre = file.Centre;
                    map.Places.AddRange(file.Places);
                    Buildings.Add(new Building { Mod = mod, File = map.File, Scene = arena.Scene, Arena = map.Id, Label = "map " + suffix });
                }
                ModMaps.Add(map);

                // Places run before patches, each with the map's id and scene as context, so they
                // land only on that map's scene.
                for (int i = 0; i < map.Places.Count; i++)
                    One(mod, map.Places[i], "map " + suffix + " places #" + (i + 1), map.Id, arena.Scene);
                for (int i = 0; i < map.Patches.Count; i++)
                    One(mod, map.Patches[i], "map " + suffix + " patches #" + (i + 1), map.Id, arena.Scene);
            }
            ArenaMap.Forget();
        }

        // A file of buildings applied to the scene named in the entry.
        private static void BuildEntry(Mod mod, JObject e, string file, string label)
        {
            // Map entries carry their file as the map's "file"; a build entry inside a map is a
            // problem.
            if (_arena != null) throw new ModProblem("a map's own file is its \"file\", not a build entry");
            string scene = ModRead.Text(e, "scene") ?? throw new ModProblem("says the scene it is built into: \"scene\": \"MainGame\"");

            ModMaps.MapFile made = ReadFile(mod, file, null);
            if (made is null) return;
            for (int i = 0; i < made.Places.Count; i++)
            {
                JObject place = made.Places[i];
                // Each place of the file gets the entry's scene written into it and runs as its
                // own entry. Example label: "patches #3 (town.json) place #2".
                place["scene"] = scene;
                One(mod, place, label + " (" + file + ") place #" + (i + 1));
            }
            // The nested One calls replaced _label, so it is set back for what follows.
            _label = label;
            Buildings.Add(new Building { Mod = mod, File = file, Scene = scene, Label = label });
            // The new building goes straight into any matching loaded scene.
            NowBuilt(Buildings[^1]);
        }

        // One map file read and checked; null when the file is no good.
        private static ModMaps.MapFile ReadFile(Mod mod, string file, string label)
        {
            // Problems are recorded on the mod with the label as prefix, and null is returned.
            string prefix = label != null ? label + ": " : "";
            if (ModMaps.Files is null)
            {
                mod.Problems.Add(prefix + "this game reads no map files (\"" + file + "\")");
                return null;
            }
            try
            {
                mod.File(file); // existing, under the mod's own folder
                // A null result from Read becomes an empty MapFile, so callers carry on with no
                // places.
                return ModMaps.Files.Read(mod, file, mod.Problems) ?? new ModMaps.MapFile();
            }
            catch (ModProblem e)
            {
                mod.Problems.Add(prefix + e.Message);
            }
            catch (Exception e)
            {
                mod.Problems.Add(prefix + file + ": " + e.GetType().Name + " " + e.Message);
                UnityEngine.Debug.LogException(e);
            }
            return null;
        }

        // A building file in place in a scene: never twice in the same scene.
        private static void Build(Building b, Scene scene)
        {
            // When the pair is already in Built nothing happens; a failed build stays in Built, so
            // it is not retried in that scene, and is reported only once through Told.
            if (ModMaps.Files is null || !Built.Add((scene, b))) return;
            try { ModMaps.Files.Build(b.Mod, b.File, scene); }
            catch (Exception e)
            {
                if (!b.Told)
                {
                    b.Told = true;
                    b.Mod.Problems.Add(b.Label + ": " + b.File + " could not be built in " + scene.name + " - " + e.Message);
                    UnityEngine.Debug.LogWarning("[Mods] " + b.Mod.Id + ": " + b.Label + ": " + b.File + " could not be built in " +
                        scene.name + " - " + e.Message);
                }
            }
        }

        // A building made while its scene is already loaded.
        private static void NowBuilt(Building b)
        {
            // Only loaded scenes with the building's name, and only while its map is played or it
            // has none.
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (scene.isLoaded && scene.name == b.Scene && Plays(b.Arena)) Build(b, scene);
            }
        }

        // A map's changes live on its own scene.
        private static void OnItsScene(PatchAddress address)
        {
            // Example: a map played on "MainGame" accepts "map/MainGame_Map/…" because MainOf
            // gives "MainGame", and refuses "map/Town/…".
            if (_arena != null && MainOf(address.Of) != _arenaScene)
                throw new ModProblem("\"" + address.Text + "\": this map is played on " + _arenaScene + " - map/" + _arenaScene + "/...");
        }

        // A map is played: its buildings, places and changes go into the loaded scenes.
        private static void Played()
        {
            // Nothing happens when no map is current or none of the stored work belongs to it.
            string arena = ArenaMap.Current?.Id;
            if (arena is null || !Placings.Exists(p => p.Arena == arena) &&
                !MapChanges.Exists(c => c.Arena == arena) && !Buildings.Exists(b => b.Arena == arena)) return;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded) continue;
                // The id index is cleared for each scene so MapObject indexes again after that
                // scene's builds and places.
                _mapIds = null;
                foreach (Building b in Buildings) if (b.Arena == arena && b.Scene == scene.name) Build(b, scene);
                foreach (Placing p in Placings) if (p.Arena == arena && p.Scene == scene.name) Put(p, scene);
                // Changes are matched on the main scene name, so a "_Map" scene takes changes
                // addressed to its game scene.
                foreach (MapChange c in MapChanges) if (c.Arena == arena && c.At.Of == MainOf(scene.name)) Do(c, scene);
            }
        }

        private static void ResetMap()
        {
            // Empties all map state, including the once-only sets, so a later Load starts with
            // none.
            MapChanges.Clear();
            Placings.Clear();
            Buildings.Clear();
            Built.Clear();
            Placed.Clear();
            Done.Clear();
            _mapIds = null;
        }

        // The game's scene behind a map's made one ("MainGame_Map" is MainGame), or the name when it has none of its own.
        public static string MainOf(string scene) =>
            scene != null && scene.EndsWith("_Map", StringComparison.Ordinal) ? scene.Substring(0, scene.Length - 4) : scene;

        // Something to change about a map of the game: kept, and applied to its objects as they are found.
        private static void MapPatch(Mod mod, JObject e, PatchAddress address, JObject set)
        {
            if (set == null) throw new ModProblem("says what changes: \"set\": { ... }");
            OnItsScene(address);
            // The label comes from the entry One is running.
            MapChange change = new MapChange { Mod = mod, Label = _label, At = address, Set = set, Arena = _arena };
            // Every key is parsed before the change is kept, so a bad key fails the entry instead
            // of each later application.
            Keys(set);
            MapChanges.Add(change);
            Now(change);
        }

        private static void MapRemove(Mod mod, JObject e, PatchAddress address, List<string> paths)
        {
            OnItsScene(address);
            // Without paths the whole object is destroyed when the change is applied.
            MapChange change = new MapChange { Mod = mod, Label = _label, At = address, Remove = true,
                Removes = paths.Count > 0 ? paths : null, Arena = _arena };
            MapChanges.Add(change);
            Now(change);
        }

        // Every key of a "set" is read once up front, so a bad one is said where the entry is read.
        private static void Keys(JObject set)
        {
            // Each key is parsed only for its check; the results are not kept.
            foreach (JProperty p in set.Properties())
                PatchKey.Object(p.Name);
        }

        // A change applied at once to the loaded scenes it belongs to.
        private static void Now(MapChange c)
        {
            // Loaded scenes whose main name matches the change, while its map is played or it has
            // none; the id index is cleared before each.
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (scene.isLoaded && MainOf(scene.name) == c.At.Of && Plays(c.Arena))
                {
                    _mapIds = null;
                    Do(c, scene);
                }
            }
        }

        // A scene loaded: what the mods built, placed and changed in it goes in.
        private static void MapScene(Scene scene, LoadSceneMode mode)
        {
            // A single-mode load replaces every scene, so the records of what was done and built
            // are cleared; additive loads keep them.
            if (mode == LoadSceneMode.Single)
            {
                Done.Clear();
                Built.Clear();
            }
            if (Placings.Count == 0 && MapChanges.Count == 0 && Buildings.Count == 0) return;
            _mapIds = null;
            string main = MainOf(scene.name);
            // Buildings and places go only into the game's own scene, never a "_Map" scene, while
            // changes go into both. Example: loading "MainGame_Map" applies changes for "MainGame"
            // but places nothing.
            if (main == scene.name)
            {
                foreach (Building b in Buildings) if (b.Scene == main && Plays(b.Arena)) Build(b, scene);
                foreach (Placing p in Placings) if (p.Scene == main && Plays(p.Arena)) Put(p, scene);
            }
            foreach (MapChange c in MapChanges) if (c.At.Of == main && Plays(c.Arena)) Do(c, scene);
        }

        private static void Put(Placing p, Scene scene)
        {
            // Clients get the placed things from the host.
            if (Authority.IsClient) return;
            // Keyed by scene and prefixed id, the same key MapObject looks up.
            string key = p.Scene + "/" + p.Id;
            // An earlier object still alive in this scene stops a second one; a destroyed one, or
            // one in another scene, is placed again.
            if (Placed.TryGetValue(key, out GameObject old) && old != null && old.scene == scene) return;
            // Items spawn at least one; things spawn from the prefab Place picked.
            GameObject made = p.Item != null
                ? WorldItems.Spawn(p.Item, Mathf.Max(1, p.Count), p.At, default, default)
                : WorldItems.SpawnThing(p.Prefab, p.At, default, null);
            if (made == null)
            {
                p.Mod.Problems.Add(p.Label + ": could not be placed in " + scene.name);
                return;
            }
            // A root object that spawned in another scene is moved into this one.
            if (made.transform.parent == null && made.scene != scene) SceneManager.MoveGameObjectToScene(made, scene);
            // Facing turns the object about the z axis, in degrees.
            if (p.Facing != 0) made.transform.rotation = Quaternion.Euler(0, 0, p.Facing);
            Placed[key] = made;
            // When WorldItems.Impl is null the object is given the save key "mod/<id>" and
            // registered with SaveWorld.
            if (WorldItems.Impl == null)
            {
                if (!made.TryGetComponent(out SaveKey k)) k = made.AddComponent<SaveKey>();
                k.key = "mod/" + p.Id;
                SaveWorld.BornNow(made);
                SaveWorld.Appeared(made);
            }
        }

        private static void Do(MapChange c, Scene scene)
        {
            GameObject go;
            // An address that can't be read, or that finds nothing in this scene, is reported once
            // through Tell.
            try { go = MapObject(c.At, scene); }
            catch (ModProblem p) { Tell(c, p.Message); return; }
            if (go == null) { Tell(c, "\"" + c.At.Text + "\" is not in " + scene.name); return; }
            // Done.Add is false when this change was already applied to this object, which ends
            // the call.
            if (!Done.Add((go, c))) return;

            try
            {
                PatchFiles files = new PatchFiles(c.Mod);
                // A whole removal deactivates first, since Unity's Destroy only takes effect at
                // the end of the frame.
                if (c.Remove && c.Removes == null)
                {
                    go.SetActive(false);
                    UnityEngine.Object.Destroy(go);
                }
                else if (c.Remove)
                    foreach (string path in c.Removes) Cut(go, path, files, null);
                else
                    Change(go, c.Set, files, null);
            }
            catch (Exception e) when (e is ModProblem or Wait)
            {
                // Problems and waits are reported without a stack; anything else is also logged as
                // an exception.
                Tell(c, e.Message);
            }
            catch (Exception e)
            {
                Tell(c, e.GetType().Name + " " + e.Message);
                UnityEngine.Debug.LogException(e);
            }
        }

        private static void Tell(MapChange c, string problem)
        {
            // Each change reports its first problem only, to the mod's problems and the log.
            if (c.Told) return;
            c.Told = true;
            c.Mod.Problems.Add(c.Label + ": " + problem);
            UnityEngine.Debug.LogWarning("[Mods] " + c.Mod.Id + ": " + c.Label + ": " + problem);
        }

        // A map's object: a placed one by name, one by its map id, one by its save id, or any loaded one of the scene by path.
        private static GameObject MapObject(PatchAddress address, Scene? only)
        {
            // Looked up in order: an object Put placed, an object with that map id, a save id when
            // the name starts with '#', and finally a path in the loaded scenes.
            GameObject go = null;
            if (Placed.TryGetValue(address.Of + "/" + address.Name, out GameObject placed) && placed != null) go = placed;
            else
            {
                MapIds();
                if (_mapIds.TryGetValue(address.Of + "/" + address.Name, out GameObject byId) && byId != null) go = byId;
            }
            if (go == null && address.Name.StartsWith("#", StringComparison.Ordinal)) go = SaveId.Find(address.Name);
            if (go != null)
            {
                // An object found in another scene than the one asked for counts as not found.
                if (only.HasValue && go.scene != only.Value) return null;
                return address.Path != null ? Child(go, address.Path) : go;
            }

            // Example: "map/MainGame/Well" with path "Rope" looks for "MainGame:Well/Rope" in each
            // loaded scene whose main name is "MainGame", "MainGame_Map" included.
            string inside = address.Path == null ? address.Name : address.Name + "/" + address.Path;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded || MainOf(scene.name) != address.Of) continue;
                if (only.HasValue && scene != only.Value) continue;
                GameObject found = SaveId.Find(scene.name + ":" + inside);
                if (found != null) return found;
            }

            return null;
        }

        // The loaded scenes' map ids, indexed once until the scenes change.
        private static void MapIds()
        {
            // Built only when null; inactive objects are included, and TryAdd keeps the first
            // object found for a repeated id.
            if (_mapIds != null) return;
            _mapIds = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            foreach (MapId mapId in UnityEngine.Object.FindObjectsByType<MapId>(FindObjectsInactive.Include))
                if (mapId != null && !string.IsNullOrEmpty(mapId.id))
                    _mapIds.TryAdd(MainOf(mapId.gameObject.scene.name) + "/" + mapId.id, mapId.gameObject);
        }

        private static GameObject MapObject(PatchAddress address) => MapObject(address, null);

        // What changes of a game object: keys run in order, each on the child and component it names.
        private static void Change(GameObject go, JObject set, IPatchAssets files, PatchJournal keep)
        {
            // A null set changes nothing.
            if (set == null) return;
            // A journal per call undoes the keys already written when a later key fails, so the
            // object is changed fully or not at all.
            PatchJournal entry = new PatchJournal();
            try
            {
                foreach (JProperty p in set.Properties())
                {
                    PatchKey key = PatchKey.Object(p.Name);
                    // A missing child is a problem that lists up to twelve of the object's
                    // children.
                    GameObject at = key.Child != null
                        ? Child(go, key.Child) ?? throw new ModProblem("\"" + key + "\": " + Bare(go) + " has nothing called \"" +
                            key.Child + "\"" + Children(go))
                        : go;
                    if (key.Active)
                    {
                        // "active" takes only true or false; the old state is recorded so it can
                        // be put back.
                        if (p.Value.Type != JTokenType.Boolean) throw new ModProblem("\"" + key + "\" is true or false");
                        entry.Keep(at, ActiveKey, at.activeSelf, (o, v) => ((GameObject)o).SetActive((bool)v));
                        at.SetActive((bool)p.Value);
                    }
                    else
                        PatchWriter.Write(Part(at, key), key, p.Value, files, entry);
                }
            }
            catch
            {
                Undo(entry);
                throw;
            }
            // With no journal given the changes are permanent and the records are dropped.
            if (keep != null) entry.MoveInto(keep);
            else entry.Clear();
        }

        /// <summary>
        /// Applies a set to an object permanently, with the given mod's files.
        /// </summary>
        internal static void SetOn(GameObject go, JObject set, Mod mod) => Change(go, set, new PatchFiles(mod), null);

        // A child by path is switched off (and destroyed when nothing keeps it); anything else is cut from its component.
        private static void Cut(GameObject go, string path, IPatchAssets files, PatchJournal keep)
        {
            // A path without ':' is first tried as a child path; when it names no child, or the
            // object itself, it is read as a component key instead.
            if (path.IndexOf(':') < 0)
            {
                GameObject child = Child(go, path);
                if (child != null && child != go)
                {
                    // With a journal the child is only switched off, which the journal can undo;
                    // without one it is switched off and destroyed.
                    if (keep != null)
                    {
                        keep.Keep(child, ActiveKey, child.activeSelf, (o, v) => ((GameObject)o).SetActive((bool)v));
                        child.SetActive(false);
                        return;
                    }
                    child.SetActive(false);
                    UnityEngine.Object.Destroy(child);
                    return;
                }
            }
            PatchKey key = PatchKey.Object(path);
            // Switching an object off is done through "active" in a set, not by a removal.
            if (key.Active) throw new ModProblem("\"" + path + "\": set \"active\" to false instead");
            GameObject at = key.Child != null
                ? Child(go, key.Child) ?? throw new ModProblem("\"" + path + "\": " + Bare(go) + " has nothing called \"" + key.Child + "\"")
                : go;
            PatchJournal entry = new PatchJournal();
            try
            {
                PatchWriter.Cut(Part(at, key), key, files, entry);
            }
            catch
            {
                Undo(entry);
                throw;
            }
            if (keep != null) entry.MoveInto(keep);
            else entry.Clear();
        }

        private static void ChangeAsset(UnityEngine.Object target, JObject set, IPatchAssets files, PatchJournal keep)
        {
            // The same all-or-nothing journal as Change, with field keys on the asset itself.
            PatchJournal entry = new PatchJournal();
            try
            {
                foreach (JProperty p in set.Properties())
                    PatchWriter.Write(target, PatchKey.Field(p.Name), p.Value, files, entry);
            }
            catch
            {
                Undo(entry);
                throw;
            }
            if (keep != null) entry.MoveInto(keep);
            else entry.Clear();
        }

        // A child by a "/"-joined path of names; "~n" picks the n-th child of that name.
        public static GameObject Child(GameObject go, string path)
        {
            // Empty steps are skipped, so a leading '/' or "a//b" still work and an empty path
            // returns the object itself.
            Transform at = go.transform;
            foreach (string step in path.Split('/'))
            {
                if (step.Length == 0) continue;
                Named(step, out string name, out int nth);
                Transform next = null;
                for (int i = 0; i < at.childCount; i++)
                {
                    Transform child = at.GetChild(i);
                    // The count goes down only on a name match, so "Wheel~1" takes the second
                    // child named Wheel; a missing step returns null.
                    if (child.name == name && nth-- == 0)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                at = next;
            }
            return at.gameObject;
        }

        public static void Named(string step, out string name, out int nth)
        {
            // The suffix needs a '~' after the first character and a whole number from 0. Example:
            // "Wheel~1" gives Wheel and 1; "~1" and "A~x" stay whole names with 0.
            int tilde = step.LastIndexOf('~');
            if (tilde > 0 && int.TryParse(step.Substring(tilde + 1), out nth) && nth >= 0)
            {
                name = step.Substring(0, tilde);
                return;
            }
            nth = 0;
            name = step;
        }

        // The component a key names, on the object or below it.
        private static Component Part(GameObject at, PatchKey key)
        {
            // Gathers every component on the object and below it, inactive ones included, leaving
            // out Restyled and MapId; Found pairs each one's transform index with its type.
            Parts.Clear();
            Found.Clear();
            Walk.Clear();
            at.GetComponentsInChildren(true, Walk);
            for (int i = 0; i < Walk.Count; i++)
            {
                Walk[i].GetComponents(Each);
                foreach (Component c in Each)
                    if (c != null && c is not Restyled && c is not MapId)
                    {
                        Parts.Add(c);
                        Found.Add(new PatchParts.Part(i, c.GetType()));
                    }
            }
            Each.Clear();
            Walk.Clear();
            try
            {
                // When no gathered type fits the key's component name, the problem lists up to 24
                // distinct type names found.
                if (!key.SplitComponent(n => Found.Exists(p => PatchParts.Names(p.Type, n))))
                {
                    List<string> have = new List<string>();
                    foreach (PatchParts.Part one in Found)
                        if (!have.Contains(one.Type.Name) && have.Count < 24) have.Add(one.Type.Name);
                    throw new ModProblem("\"" + key + "\": " + Bare(at) + " has no such component - it and those below it have " +
                        string.Join(", ", have));
                }
                // Pick chooses among the matches by name and the key's Nth; a negative index is a
                // problem, with Pick's reason when it gives one.
                int index = PatchParts.Pick(Found, key.Component, key.Nth, out string why);
                if (index < 0) throw new ModProblem("\"" + key + "\": " + (why ?? Bare(at) + " has no " + key.Component));
                Component part = Parts[index];
                // A type Refused rejects cannot be changed even when found.
                if (Refused(part.GetType())) throw new ModProblem("\"" + key + "\": " + key.Component + " is not a mod's to change");
                return part;
            }
            finally
            {
                // The buffers are emptied even when a problem is thrown.
                Parts.Clear();
                Found.Clear();
            }
        }

        private static string Bare(GameObject go) => Saving.Content.Bare(go.name);

        private static string Children(GameObject go)
        {
            // Adds "..." when more than twelve children exist.
            if (go.transform.childCount == 0) return " - it has no children";
            List<string> names = new List<string>();
            for (int i = 0; i < go.transform.childCount && names.Count < 12; i++)
                names.Add(go.transform.GetChild(i).name);
            return " - it has " + string.Join(", ", names) + (go.transform.childCount > names.Count ? "..." : "");
        }

        private const string ActiveKey = "active";

        /// <summary>
        /// Runs at subsystem registration, so no file counts as read when play starts again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRead() => RpRead.Clear();

        // The text the game reads for an RP file: the changed one when a mod changed it.
        public static string RpText(string file, string text)
        {
            // A null name returns the text unchanged; every named file is recorded as read, which
            // stops later Rp changes to it.
            if (file == null) return text;
            RpRead.Add(file);
            // The changed document is serialized once per change and cached in Text; unchanged
            // files get the game's text.
            return RpDocs.TryGetValue(file, out RpDoc doc) && doc.Changed ? doc.Text ??= doc.Doc.ToString(Formatting.None) : text;
        }

        public static bool RpChanged(string file) => file != null && RpDocs.TryGetValue(file, out RpDoc doc) && doc.Changed;

        // An RP file by name, changed in memory - not once the game has read it.
        private static void Rp(PatchAddress address, Action<JObject> change)
        {
            // Once the game has read a file a change would not reach it, so the entry is refused.
            if (RpRead.Contains(address.Of))
                throw new ModProblem(address.Of + ".json is in use in this game - its rows come in once the mods are made again from the menu");
            RpDoc doc = Doc(address.Of);
            change(doc.Doc);
            // Marks the document changed and drops the cached text so RpText serializes it again.
            doc.Changed = true;
            doc.Text = null;
        }

        // The RP data is read again when no game is running; in a game it keeps what it read.
        private static void RpReread()
        {
            // When no RP file was read there is nothing to reread.
            if (RpRead.Count == 0) return;
            // During a game the data already read stays; RpRead is kept, so changes to those files
            // are still refused.
            if (InGame)
            {
                UnityEngine.Debug.LogWarning("[Mods] the RP data in use keeps what it read (" + string.Join(", ", RpRead) +
                    "): the mods' rows come in once they are made again from the menu");
                return;
            }
            // Otherwise the registries forget their data so the next read asks RpText again;
            // Forget then clears RpDocs, so that read gets the game's own text.
            RpItemRegistry.Reread();
            RpData.Forget();
            Interaction.MerchantBook.Forget();
            Modes.Rp.JobsNet.ForgetTales();
            Interaction.StorageCatalog.Game.Forget();
            RpRead.Clear();
        }

        /// <summary>
        /// In a game while a mode runs or while any scene other than MainMenu is active.
        /// </summary>
        private static bool InGame => ModeFlow.Running || SceneManager.GetActiveScene().name != "MainMenu";

        private static RpDoc Doc(string file)
        {
            if (RpDocs.TryGetValue(file, out RpDoc doc)) return doc;
            TextAsset text = Resources.Load<TextAsset>("RP/" + file);
            if (text == null)
                throw new ModProblem("there is no RP file \"" + file + "\" (items, recipes, stations, merchants, errands, animals, trees, " +
                    "skills, kits, traders...)");
            string raw = text.text;
            Resources.UnloadAsset(text);
            JObject o;
            try { o = JObject.Parse(raw); }
            catch (JsonReaderException e)
            {
                throw new ModProblem("RP file \"" + file + "\" can't be read - " + e.Message);
            }
            return RpDocs[file] = new RpDoc { Doc = o };
        }

        // Whether the game has an RP row with this Id.
        private static bool RpRow(string file, string list, string id)
        {
            // A missing or unreadable file means no row, not a problem.
            JArray rows;
            try
            {
                rows = Doc(file).Doc[list] as JArray;
            }
            catch (ModProblem)
            {
                return false;
            }
            if (rows != null)
                foreach (JToken t in rows)
                    if (t is JObject o && RpMerge.Id(o) == id) return true;
            return false;
        }

        // ------------------------------------------------------------------------------------------- what is asked for

        // A type mods may not change: the listed ones, and any in the kept namespaces.
        public static bool Refused(Type t)
        {
            // Example: "Net.Wire.Thing" is refused for "Net", while "Network.Thing" is not, since
            // the match needs the exact namespace or a following dot.
            if (t == null || Untouchable.Contains(t.Name)) return true;
            string space = t.Namespace ?? "";
            foreach (string kept in KeptSpaces)
                if (space == kept || space.StartsWith(kept + ".", StringComparison.Ordinal))
                    return true;
            return false;
        }

        // The game's content by id.
        private static Dictionary<string, UnityEngine.Object> Catalog()
        {
            // Built once; entries with an empty id or no asset are skipped, and a later entry with
            // a repeated id replaces the earlier one.
            if (_catalog != null) return _catalog;
            _catalog = new Dictionary<string, UnityEngine.Object>(StringComparer.Ordinal);
            ContentCatalog catalog = Resources.Load<ContentCatalog>("ContentCatalog");
            if (catalog != null)
                foreach (ContentCatalog.Entry e in catalog.entries)
                    if (!string.IsNullOrEmpty(e.id) && e.asset != null) _catalog[e.id] = e.asset;
            return _catalog;
        }

        private static UnityEngine.Object Target(PatchAddress address)
        {
            switch (address.Kind)
            {
                case PatchKind.Item:
                    return Item(address);
                case PatchKind.Quest:
                    // Quests made by a mod come first, then the catalog, then Saving.Content; no
                    // match is a problem with the nearest names.
                    if (MadeById.TryGetValue(address.ContentId, out UnityEngine.Object made)) return made;
                    if (Catalog().TryGetValue(address.ContentId, out UnityEngine.Object found) && found is Quest quest) return quest;
                    return Saving.Content.Quest(address.ContentId) ?? throw Unknown(address, "a quest");
                case PatchKind.Dialogue:
                {
                    // A loaded dialogue is returned; one the AssetIndex lists, or any name when
                    // there is no index, throws Wait for a scene; one the index lacks is a
                    // problem.
                    DialogueScript d = DialogueNamed(address.Name);
                    if (d != null) return d;
                    if (!Exists(typeof(DialogueScript).FullName, address.Name))
                        throw new ModProblem("\"" + address.Text + "\" is not a dialogue the game has");
                    throw new Wait(WaitFor.Scene);
                }
                case PatchKind.Asset:
                    return Asset(address);
                default:
                    throw new ModProblem("\"" + address.Text + "\" is not an item, quest, dialogue or asset");
            }
        }

        // An item: one a mod made this session, one of the catalog, or one of the RP items once they are registered.
        private static ItemData Item(PatchAddress address)
        {
            // Order: made this session, then the catalog; after RP registration Saving.Content is
            // asked.
            if (MadeById.TryGetValue(address.ContentId, out UnityEngine.Object made)) return (ItemData)made;
            if (Catalog().TryGetValue(address.ContentId, out UnityEngine.Object found) && found is ItemData item) return item;

            if (RpItemRegistry.Booted)
                return Saving.Content.Item(address.ContentId) ?? throw Unknown(address, "an item");

            // An RP item that is not registered yet is waited for.
            if (RpRow("items", "items", address.Name))
                throw new Wait(WaitFor.Rp);
            // Neither in the catalog nor among the RP rows: a problem with the nearest names.
            throw Unknown(address, "an item");
        }

        // A thing's change: on the prefab for a mod's own thing, else on the original and the prefab, kept in the journal.
        private static void Things(PatchAddress a, Action<GameObject, PatchJournal> change)
        {
            // The prefab must exist; notMade turns true when a mod made this thing, it has a base
            // in Mods, or it is among Mods.Things.
            string bare = a.ContentId;
            GameObject prefab = Saving.Content.Prefab(bare);
            if (prefab == null) throw Unknown(a, "a thing");
            bool notMade = MadeById.ContainsKey(bare) || Mods.BaseOf(a.Name) != null;
            foreach ((string b, UnityEngine.Object _) in Mods.Things)
                notMade |= b == bare;
            // In that case only the prefab is changed, without a journal.
            if (notMade)
            {
                change(prefab, null);
                return;
            }
            // Otherwise the original is changed under a journal that goes into Journal, and the
            // prefab too, without one, when it is a separate object; a failure undoes the
            // original's changes.
            GameObject original = Mods.OriginalOf(a.Name);
            PatchJournal entry = new PatchJournal();
            try
            {
                change(original, entry);
                if (prefab != original) change(prefab, null);
            }
            catch
            {
                Undo(entry);
                throw;
            }
            entry.MoveInto(Journal);
        }

        private static PatchAddress Seen(Mod mod, PatchAddress a)
        {
            // Without a mod id, or for kinds other than thing, item and quest, the address is
            // returned as it is.
            if (mod == null || string.IsNullOrEmpty(mod.Id)) return a;
            Func<string, bool> exists = a.Kind switch
            {
                PatchKind.Thing => n => Saving.Content.Prefab("thing/" + n) != null,
                PatchKind.Item => n => Catalog().ContainsKey("item/" + n) || MadeById.ContainsKey("item/" + n) || RpRow("items", "items", n),
                PatchKind.Quest => n => Catalog().ContainsKey("quest/" + n) || MadeById.ContainsKey("quest/" + n),
                _ => null,
            };
            if (exists == null) return a;
            // Mods.NameFor picks the name using the existence test for the kind; a different name
            // gives a renamed address.
            string name = Mods.NameFor(mod.Id, a.Name, exists);
            return name != null && name != a.Name ? a.Named(name) : a;
        }

        // A link into the game: the object an address names, or its component when a component is wanted.
        private static UnityEngine.Object Link(PatchAddress a, Type want, bool quiet)
        {
            // Things resolve to their prefab, assets through Target, resources through
            // ModResources, and map addresses to scene objects.
            UnityEngine.Object o;
            switch (a.Kind)
            {
                case PatchKind.Thing:
                    o = Saving.Content.Prefab(a.ContentId) ?? throw Unknown(a, "a thing");
                    break;
                case PatchKind.Item:
                case PatchKind.Quest:
                case PatchKind.Dialogue:
                case PatchKind.Asset:
                    o = Target(a);
                    break;
                case PatchKind.Res:
                {
                    // A component is looked for on a prefab loaded as a game object.
                    Type asGameObject = typeof(Component).IsAssignableFrom(want) ? typeof(GameObject) : want;
                    o = Res(a.Path, asGameObject) ??
                        throw new ModProblem("there is nothing of " + asGameObject.Name + " at \"" + a.Text + "\" in Resources");
                    break;
                }
                case PatchKind.Map:
                    o = MapObject(a) ?? throw new ModProblem("\"" + a.Text + "\" is not in its scene");
                    break;
                default:
                    throw new ModProblem("\"" + a.Text + "\" is not something a field can hold");
            }

            // When a component is wanted and a game object was found, the component is looked for
            // on the object first, then below it, inactive ones included.
            if (o is GameObject go && typeof(Component).IsAssignableFrom(want))
            {
                Component part = go.GetComponent(want);
                if (part == null) part = go.GetComponentInChildren(want, true);
                return part != null ? part : throw new ModProblem("\"" + a.Text + "\" has no " + want.Name);
            }
            return o;
        }

        private static UnityEngine.Object Res(string path, Type type) => ModResources.Load(path, type);

        private static ScriptableObject Asset(PatchAddress a)
        {
            // The kind comes from the address's "Of" part through AssetType.
            Type type = AssetType(a.Of);

            // With an index, a name it lacks is a problem with near names; a listed path is loaded
            // directly.
            if (AssetIndex.Has)
            {
                if (!AssetIndex.Holds(type.FullName, a.Name, out string found))
                    throw new ModProblem("there is no " + type.Name + " called \"" + a.Name + "\"" + Among(AssetIndex.Names(type.FullName), a.Name));
                if (found != null)
                    if (ModResources.Load(found, type) is ScriptableObject loaded) return loaded;
            }

            // Otherwise loaded objects of the type are searched by name, skipping those a mod
            // made; none found throws Wait for a scene.
            foreach (UnityEngine.Object found in LoadedOf(type))
                if (found is ScriptableObject loaded && loaded != null && loaded.name == a.Name && !MadeHere.Contains(loaded))
                    return loaded;
            throw new Wait(WaitFor.Scene);
        }

        /// <summary>
        /// With no index every name counts as existing.
        /// </summary>
        private static bool Exists(string type, string name) => !AssetIndex.Has || AssetIndex.Holds(type, name, out _);

        // What is loaded of a type, scanned once until the next scene.
        private static UnityEngine.Object[] LoadedOf(Type type)
        {
            // Scanned once per type; Loaded is cleared on each scene load and on Load.
            if (!Loaded.TryGetValue(type, out UnityEngine.Object[] found))
                Loaded[type] = found = Resources.FindObjectsOfTypeAll(type);
            return found;
        }

        // The game's kind of asset a name is asked for as, by full name or by a bare name only one kind has.
        private static Type AssetType(string name)
        {
            // An exact full name wins and ends the search; otherwise a type whose name ends in "."
            // plus the name is taken, and a second such type is a clash. Example: "DropTable" with
            // A.DropTable and B.DropTable must be written with its namespace.
            if (AssetIndex.Has)
            {
                string chosen = null;
                bool clash = false;
                foreach (string type in AssetIndex.TypeNames())
                    if (type == name) { chosen = type; clash = false; break; }
                    else if (type.EndsWith("." + name, StringComparison.Ordinal)) { clash |= chosen != null; chosen ??= type; }
                if (clash) throw new ModProblem("two kinds of the game's assets are called " + name + ": say which, with its namespace");
                if (chosen != null && typeof(ModPatches).Assembly.GetType(chosen) is Type picked)
                    return Refused(picked) ? throw new ModProblem(picked.Name + " is not changed by mods") : picked;
            }
            // The reflection fallback registers each type under both its full and bare names; a
            // bare name found twice is removed and noted in clash so a third type can't add it
            // back.
            if (_assetTypes == null)
            {
                _assetTypes = new Dictionary<string, Type>(StringComparer.Ordinal);
                HashSet<string> clash = new(StringComparer.Ordinal);
                Type[] types;
                // When some types fail to load, the ones that did load are used.
                try { types = typeof(ModPatches).Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in types)
                {
                    if (!typeof(ScriptableObject).IsAssignableFrom(t) || t.IsAbstract || t.IsGenericType) continue;
                    _assetTypes[t.FullName] = t;
                    // A bare name two kinds share stands for neither.
                    if (!clash.Contains(t.Name) && !_assetTypes.TryAdd(t.Name, t))
                    {
                        clash.Add(t.Name);
                        _assetTypes.Remove(t.Name);
                    }
                }
            }
            if (!_assetTypes.TryGetValue(name, out Type type2))
                throw new ModProblem("\"" + name + "\" is not a kind of the game's assets (NpcKit, NpcTuning, DropTable, MusicSet, VillageLayout...)");
            return Refused(type2) ? throw new ModProblem(type2.Name + " is not changed by mods") : type2;
        }

        private static string Among(IEnumerable<string> names, string wanted) => PatchHints.Near(names, wanted, null);

        // A thing, item or quest the game does not have, with the names nearest to it.
        private static ModProblem Unknown(PatchAddress a, string what)
        {
            // Any kind other than thing or item is named as a quest.
            string kind = a.Kind switch
            {
                PatchKind.Thing => "thing/",
                PatchKind.Item => "item/",
                _ => "quest/",
            };
            // Candidates come from the catalog, from what mods made and from Mods.Things, with the
            // kind prefix taken off.
            List<string> names = new List<string>();
            foreach (string id in Catalog().Keys)
                if (id.StartsWith(kind, StringComparison.Ordinal)) names.Add(id.Substring(kind.Length));
            foreach (string id in MadeById.Keys)
                if (id.StartsWith(kind, StringComparison.Ordinal)) names.Add(id.Substring(kind.Length));
            foreach ((string id, UnityEngine.Object _) in Mods.Things)
                if (id.StartsWith(kind, StringComparison.Ordinal)) names.Add(id.Substring(kind.Length));
            return new ModProblem("\"" + a.Text + "\" is not " + what + " the game has" +
                PatchHints.Near(names, a.Name, n => ModShown.Content(kind + n)));
        }

        // A dialogue by name: one a mod made, or one loaded in the game.
        private static DialogueScript DialogueNamed(string name)
        {
            // A dialogue a mod made wins; otherwise all loaded dialogues are scanned once into
            // Dialogues, keeping the first of a repeated name and leaving out those a mod made.
            if (MadeById.TryGetValue("dialogue/" + name, out UnityEngine.Object made)) return (DialogueScript)made;
            if (Dialogues == null)
            {
                Dialogues = new Dictionary<string, DialogueScript>(StringComparer.Ordinal);
                foreach (DialogueScript d in Resources.FindObjectsOfTypeAll<DialogueScript>())
                    if (d != null && !MadeHere.Contains(d)) Dialogues.TryAdd(d.name, d);
            }
            return Dialogues.TryGetValue(name, out DialogueScript found) ? found : null;
        }

        private static bool DialogueTaken(string name)
        {
            // Made by a mod, listed in the AssetIndex when there is one, or loaded when there is
            // none.
            if (MadeById.ContainsKey("dialogue/" + name)) return true;
            return AssetIndex.Has
                ? AssetIndex.Holds(typeof(DialogueScript).FullName, name, out _)
                : DialogueNamed(name) != null;
        }

        // A dialogue's "file" and "translations": its text and its translations from files of the mod.
        private static void Told(DialogueScript d, JObject e, PatchFiles files, PatchJournal entry)
        {
            // A file replaces the dialogue's source text and clears its file reference; the old
            // values are recorded when a journal is given.
            string file = ModRead.Text(e, "file");
            if (file != null)
            {
                Keep(d, "source", entry);
                Keep(d, "file", entry);
                d.source = ((TextAsset)files.Text(file)).text;
                d.file = null;
            }
            if (e["translations"] is JObject translations)
            {
                Keep(d, "translations", entry);
                List<DialogueScript.Translation> list = new List<DialogueScript.Translation>(
                    d.translations ?? new List<DialogueScript.Translation>());
                // Each language replaces any translation of the same language, compared ignoring
                // case, on a copy of the list.
                foreach (JProperty p in translations.Properties())
                {
                    if (p.Value.Type != JTokenType.String)
                        throw new ModProblem("\"translations\": \"" + p.Name + "\" is a file of the mod: \"dialogue/x." + p.Name + ".txt\"");
                    list.RemoveAll(t => t != null && string.Equals(t.language, p.Name, StringComparison.OrdinalIgnoreCase));
                    list.Add(new DialogueScript.Translation { language = p.Name, file = (TextAsset)files.Text((string)p.Value) });
                }
                d.translations = list;
                return;
            }
            // Any non-object value of "translations" is a problem.
            if (e["translations"] != null)
                throw new ModProblem("\"translations\" is { \"sk\": \"dialogue/x.sk.txt\" }");
        }

        private static void Keep(UnityEngine.Object o, string field, PatchJournal entry)
        {
            // With no journal nothing is recorded.
            if (entry != null) entry.Keep(o, PatchMembers.Find(o.GetType(), field));
        }

        // A dialogue and its translations must compile.
        private static void Check(DialogueScript d, Mod mod)
        {
            // The main text comes from the file when there is one, else the source; each
            // translation with a file is compiled too.
            List<(string Language, string Text)> texts = new List<(string, string)> { ("", d.file != null ? d.file.text : d.source) };
            if (d.translations != null)
                foreach (DialogueScript.Translation t in d.translations)
                    if (t?.file != null) texts.Add((t.language, t.file.text));
            StringBuilder errors = new StringBuilder();
            // Errors are joined with "; ", translations prefixed with their language. Example:
            // "sk: …; …".
            foreach ((string language, string text) in texts)
                foreach (string error in DialogueCompiler.Compile(text ?? "", d.name).Errors)
                    errors.Append(errors.Length > 0 ? "; " : "").Append(language.Length > 0 ? language + ": " : "").Append(error);
            if (errors.Length > 0)
                throw new ModProblem("dialogue \"" + d.name + "\" doesn't compile - " + errors);
        }

        /// <summary>
        /// Clears the private "_program" field by reflection; when the field is not found, nothing
        /// happens.
        /// </summary>
        private static void Recompile(DialogueScript d) => Program?.SetValue(d, null);

        // Stages and objectives without an id get one made from their text.
        private static void QuestIds(Quest q)
        {
            // Ids already present are collected first so made ones don't take them; the objective
            // ids are shared across all stages of the quest.
            if (q.stages == null) return;
            HashSet<string> stageIds = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> objectiveIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (Quest.Stage s in q.stages)
                if (s != null && !string.IsNullOrEmpty(s.id)) stageIds.Add(s.id);
            for (int i = 0; i < q.stages.Count; i++)
            {
                Quest.Stage stage = q.stages[i];
                if (stage == null) continue;
                stage.objectives ??= new List<Quest.Objective>();
                if (string.IsNullOrEmpty(stage.id))
                    stageIds.Add(stage.id = Unique(Slug(stage.title, "stage_" + i), stageIds));
                foreach (Quest.Objective o in stage.objectives)
                    if (o != null && !string.IsNullOrEmpty(o.id)) objectiveIds.Add(o.id);
                for (int j = 0; j < stage.objectives.Count; j++)
                {
                    Quest.Objective objective = stage.objectives[j];
                    if (objective != null && string.IsNullOrEmpty(objective.id))
                        objectiveIds.Add(objective.id = Unique(Slug(objective.text, stage.id + "_" + j), objectiveIds));
                }
            }
        }

        // Lower-case letters and digits joined by "_", at most 32 long; the fallback when nothing is left.
        public static string Slug(string text, string fallback)
        {
            // Example: "  Hello, World!  " is lowered to "hello, world!", the comma adds one '_',
            // the space adds none after it, and the trailing '_' from '!' is trimmed, giving
            // "hello_world".
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            StringBuilder slug = new StringBuilder();
            string lower = text.Trim().ToLowerInvariant();
            foreach (char c in lower)
            {
                if (char.IsLetterOrDigit(c)) slug.Append(c);
                else if (slug.Length > 0 && slug[slug.Length - 1] != '_') slug.Append('_');
                // Stops at 32 characters; char.IsLetterOrDigit also keeps letters outside ASCII.
                if (slug.Length >= 32) break;
            }
            string done = slug.ToString().Trim('_');
            return done.Length > 0 ? done : fallback;
        }

        private static string Unique(string id, HashSet<string> taken)
        {
            string name = id;
            // Example: with "a" and "a_2" taken, "a" becomes "a_3".
            for (int n = 2; taken.Contains(name); n++)
                name = id + "_" + n;
            return name;
        }

        private static T Temporary<T>(List<UnityEngine.Object> made) where T : ScriptableObject
        {
            // Hidden and never saved, and added to the caller's list, which destroys it after the
            // check.
            T s = ScriptableObject.CreateInstance<T>();
            s.hideFlags = HideFlags.HideAndDontSave;
            made.Add(s);
            return s;
        }

        // The mod's files as a patch asks for them: pictures, sounds, texts and links.
        internal sealed class PatchFiles : IPatchAssets
        {
            /// <summary>
            /// A mod's files as patch values; the made sprites, textures and texts are cached in
            /// the shared Files map across all instances.
            /// </summary>
            private readonly Mod _mod;

            public PatchFiles(Mod mod) => _mod = mod;

            public UnityEngine.Object Picture(JToken given, Type want, UnityEngine.Object old)
            {
                string file;
                float? ppu = null;
                Vector2Int? pivot = null;
                // An object form gives the file with optional ppu (1 to 2048) and pivot and
                // rejects any other key; any other form is read as the file name.
                if (given is JObject h)
                {
                    file = ModRead.Text(h, "picture") ?? throw new ModProblem("\"picture\" is a PNG of the mod");
                    ppu = ModRead.Number(h, "ppu", 1, 2048);
                    pivot = ModRead.Pixel(h, "pivot");
                    foreach (JProperty p in h.Properties())
                        if (p.Name != "picture" && p.Name != "ppu" && p.Name != "pivot")
                            throw new ModProblem("a picture says \"picture\", \"ppu\" and \"pivot\", not \"" + p.Name + "\"");
                }
                else
                {
                    file = (string)given;
                }

                string full = _mod.File(file);
                Texture2D texture = Texture(full, file);
                // When the field can't hold a Sprite, the texture itself is returned.
                if (!want.IsAssignableFrom(typeof(Sprite))) return texture;

                // Pixels per unit and pivot fall back to the replaced sprite's, borders too when the size is the same.
                Sprite old2 = old as Sprite;
                // Pixels per unit come from the entry, else the replaced sprite, else 32.
                float ppu2 = ppu ?? (old2 != null ? old2.pixelsPerUnit : 32f);
                // A given pivot is converted by ModPictures.Centre; else the old pivot is scaled
                // to the new size; else the centre. Example: an old 16x16 sprite with pivot (8, 0)
                // and a 32x32 texture gives (16, 0).
                Vector2 pivot2 = pivot.HasValue
                    ? ModPictures.Centre(pivot.Value, texture.height)
                    : old2 != null && old2.rect.width > 0 && old2.rect.height > 0
                        ? new Vector2(old2.pivot.x / old2.rect.width * texture.width, old2.pivot.y / old2.rect.height * texture.height)
                        : new Vector2(texture.width, texture.height) * 0.5f;
                // Borders carry over only when the new texture has the old sprite's size.
                Vector4 border = old2 != null && Mathf.Approximately(old2.rect.width, texture.width) &&
                    Mathf.Approximately(old2.rect.height, texture.height) ? old2.border : Vector4.zero;
                // The key joins the path, ppu, pivot and border, so identical requests share one
                // sprite.
                string key = string.Join("|", full, ppu2.ToString("R", CultureInfo.InvariantCulture),
                    pivot2.x.ToString("R", CultureInfo.InvariantCulture), pivot2.y.ToString("R", CultureInfo.InvariantCulture), border);
                if (Files.TryGetValue(key, out UnityEngine.Object shared) && shared != null) return shared;
                // Sprite.Create takes the pivot as a fraction of the size, with no extrusion and a
                // full-rect mesh.
                Sprite made = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(pivot2.x / texture.width, pivot2.y / texture.height), ppu2, 0, SpriteMeshType.FullRect, border);
                made.name = Path.GetFileNameWithoutExtension(file);
                Files[key] = made;
                MadeHere.Add(made);
                return made;
            }

            public UnityEngine.Object Sound(string file) => _mod.Sound(file);

            public UnityEngine.Object Text(string file)
            {
                // Cached by full path, so one text asset is shared by every entry that names the
                // file.
                string full = _mod.File(file);
                if (Files.TryGetValue(full, out UnityEngine.Object shared) && shared != null) return shared;
                TextAsset made = new TextAsset(File.ReadAllText(full)) { name = Path.GetFileNameWithoutExtension(file) };
                Files[full] = made;
                MadeHere.Add(made);
                return made;
            }

            /// <summary>
            /// Links from a patch's fields are not quiet: a name that finds nothing is a problem.
            /// </summary>
            public UnityEngine.Object Link(string address, Type want) => ModPatches.Link(ModPatches.Seen(_mod, PatchAddress.Parse(address)), want, false);

            // One texture per file; one the mod still has live is not destroyed with the rest.
            private Texture2D Texture(string full, string file)
            {
                // One texture per full path; it joins MadeHere, for Forget to destroy, unless the
                // mod's Live map holds the file under its '/'-separated name.
                if (Files.TryGetValue(full, out UnityEngine.Object found) && found is Texture2D shared) return shared;
                Texture2D made = _mod.Picture(file);
                Files[full] = made;
                if (_mod.Live == null || !_mod.Live.ContainsKey(file.Replace('\\', '/'))) MadeHere.Add(made);
                return made;
            }
        }

        /// <summary>
        /// Per-type results of Resources.FindObjectsOfTypeAll for LoadedOf.
        /// </summary>
        private static readonly Dictionary<Type, UnityEngine.Object[]> Loaded = new();
        /// <summary>
        /// The private compiled-program field of DialogueScript that Recompile clears.
        /// </summary>
        private static readonly FieldInfo Program = typeof(DialogueScript).GetField("_program",
            BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Shared cache of sprites, textures and texts made from mod files, keyed by path or sprite
        /// key; ResetStatics empties it.
        /// </summary>
        private static readonly Dictionary<string, UnityEngine.Object> Files = new(StringComparer.Ordinal);
    }
}
