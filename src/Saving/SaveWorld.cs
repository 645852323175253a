using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Saving
{
    // Finding things, capturing the world and writing it back.
    //
    // A restore runs in phases, from Early to Final. Early reads the save right after
    // the scene is loaded; later phases apply what was found then, and whatever has
    // turned up since. Work that must wait for a phase is queued with Then.
    public static class SaveWorld
    {
        private const string ThingKey = "~thing";
        private const string ActiveKey = "~active";
        private const string SpawnPrefix = "spawn:";
        private const string SpawnKind = "spawn/";

        public static readonly TakenLedger Taken = new();

        // Where a reference to a catalogued thing is WRITTEN.
        public enum RefMode : byte { Born, Content }
        public static RefMode Refs { get; private set; }

        // While open, references write their catalogue id; the previous mode is restored however the scope ends.
        public readonly struct ContentScope : IDisposable
        {
            private readonly RefMode _before;
            internal ContentScope(RefMode before) { _before = before; }
            public void Dispose() => Refs = _before;
        }
        public static ContentScope ContentRefs()
        {
            var before = Refs;
            Refs = RefMode.Content;
            return new ContentScope(before);
        }

        // An adapter saves and loads a component that does not carry its own save code.
        private sealed class Adapter
        {
            public Type Type;
            public string Key;
            public SavePhase Phase;
            public Func<Component, JToken> Save;
            public Action<Component, JToken> Load;
        }
        private static readonly List<Adapter> Adapters = new();

        // Objects alive at scene load, including ones that start turned off.
        private static readonly Dictionary<string, GameObject> Born = new();
        private static readonly Dictionary<GameObject, string> BornId = new();
        private static readonly HashSet<string> BornThings = new();

        // Identities removed for good, read from the save or marked during play.
        private static readonly HashSet<string> Gone = new();

        // From a previous visit: apply the moment the object is found.
        private static readonly Dictionary<string, JObject> Pending = new();

        // Objects whose active flag the game changed during this visit.
        private static readonly Dictionary<GameObject, string> Switched = new();

        // Every spawned object with the prefab it came from and its spawn number,
        // so a restore can bring it back under the same identity.
        private static readonly Dictionary<GameObject, GameObject> SpawnedFrom = new();
        private static readonly Dictionary<GameObject, int> SpawnIndex = new();
        private static readonly Dictionary<int, GameObject> SpawnRoots = new();
        private static int _nextSpawn;

        // Objects found at Early, with their saved parts still to apply in later phases.
        private static readonly List<(GameObject, JObject)> Restoring = new();

        // What the current restore is still waiting for, per phase.
        private static readonly Dictionary<SavePhase, List<Action>> Queued = new();

        // ---------------------------------------------------- timing

        // Run `action` at the given phase of the restore under way, or now if no restore is running.
        public static void Then(SavePhase phase, Action action)
        {
            // While a queue is held, the action goes there instead.
            if (_held != null)
            {
                if (!_held.TryGetValue(phase, out var list)) _held[phase] = list = new List<Action>();
                list.Add(action);
                return;
            }
            // Outside a restore the action runs at once, before Then returns.
            if (!Saves.Restoring) { action(); return; }
            if (!Queued.TryGetValue(phase, out var list2)) Queued[phase] = list2 = new List<Action>();
            list2.Add(action);
        }

        // A queue that Then fills instead of the restore's own, while it is held.
        private static Dictionary<SavePhase, List<Action>> _held;
        public readonly struct HoldScope : IDisposable
        {
            private readonly Dictionary<SavePhase, List<Action>> _before;
            internal HoldScope(Dictionary<SavePhase, List<Action>> before) { _before = before; }
            public void Dispose() => _held = _before;
        }
        /// <summary>
        /// Meant for a using block: Dispose puts back whatever queue was held before, so holds
        /// nest.
        /// </summary>
        public static HoldScope Hold(Dictionary<SavePhase, List<Action>> queue)
        {
            var before = _held;
            _held = queue;
            return new HoldScope(before);
        }
        public static void RunHeld(Dictionary<SavePhase, List<Action>> queue, SavePhase upTo)
        {
            if (queue == null) return;
            // Phases run in order from Early up to and including upTo. A failing action is logged
            // and the rest still run.
            for (SavePhase p = SavePhase.Early; p <= upTo; p++)
            {
                if (!queue.TryGetValue(p, out var list)) continue;
                // An action that parks again under a phase this call has already passed waits for
                // a later call. One parked under a later phase up to upTo runs in this same call.
                queue.Remove(p); // it may park again under the same phase
                foreach (var a in list)
                {
                    try { a(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        // ---------------------------------------------------- scene load

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Init()
        {
            Clear();
            // Removed before added, so the handler is attached only once even if Init runs again.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        // Reset everything a world carries.
        private static void Clear()
        {
            Born.Clear();
            BornId.Clear();
            BornThings.Clear();
            Taken.Clear();
            Refs = RefMode.Born;
            _held = null;
            Gone.Clear();
            Pending.Clear();
            Switched.Clear();
            SpawnedFrom.Clear();
            SpawnIndex.Clear();
            SpawnRoots.Clear();
            Restoring.Clear();
            Queued.Clear();
            _nextSpawn = 0;
        }

        // Registers how to save and load a component type; a later registration under the same key replaces it.
        public static void Adapt<T>(string key, SavePhase phase, Func<T, JToken> save, Action<T, JToken> load) where T : Component
        {
            // Keys are stored with an '@' prefix, and the same prefix is matched here so that
            // re-registering replaces the old entry.
            Adapters.RemoveAll(a => a.Key == "@" + key);
            Adapters.Add(new Adapter
            {
                Type = typeof(T),
                Key = "@" + key,
                Phase = phase,
                Save = c => save((T)c),
                Load = (c, d) => load((T)c, d),
            });
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only a single load starts a new world; additive loads keep the current one.
            if (mode != LoadSceneMode.Single) return;
            Clear();
            foreach (var mb in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include))
            {
                // FindObjectsByType spans all loaded scenes; only objects of the scene just loaded
                // are registered.
                if (mb == null || mb.gameObject.scene != scene) continue;
                // Stories teach their spawn prefabs whether or not they are tracked themselves.
                if (mb is Story.StoryEvent story) LearnSpawns(story);
                var go = Tracked(mb, out var isThing);
                // An object with several tracked components is registered once.
                if (go == null || BornId.ContainsKey(go)) continue;
                var id = SaveId.Of(go);
                // On a duplicate identity the first object found keeps it, and the other is left
                // out of Born.
                if (Born.ContainsKey(id))
                {
                    Debug.LogWarning("[Saves] two objects are both '" + id + "' - only one is kept. Give one a Save Key.", go);
                    continue;
                }
                Born[id] = go;
                BornId[go] = id;
                if (isThing) BornThings.Add(id);
            }
        }

        // What is worth tracking on this object. Things get a whole-object snapshot
        // rather than per-component adapters. Everything else must implement ISaved or
        // match a registered adapter - the rest is deliberately ignored.
        private static GameObject Tracked(MonoBehaviour mb, out bool isThing)
        {
            var thing = Things.Root(mb);
            isThing = thing != null;
            if (thing != null) return thing;
            if (mb is ISaved) return mb.gameObject;
            foreach (var a in Adapters)
                if (a.Type.IsInstanceOfType(mb)) return mb.gameObject;
            return null;
        }

        // ---------------------------------------------------- identity

        /// <summary>The identity of an object that existed when the scene loaded, or null for one the game made.</summary>
        public static string BornIdOf(GameObject go)
        {
            return go != null && BornId.TryGetValue(go, out var id) ? id : null;
        }

        /// <summary>
        /// An object that was not there at scene load but is to be kept as if it had
        /// been - a decoration whose script is attached later, for one. An identity
        /// that is already taken keeps its first owner.
        /// </summary>
        public static void BornNow(GameObject go)
        {
            if (go == null || BornId.ContainsKey(go)) return;
            var id = SaveId.Of(go);
            if (Born.ContainsKey(id)) return;
            Born[id] = go;
            BornId[go] = id;
            foreach (var mb in go.GetComponents<MonoBehaviour>())
                if (Things.Root(mb) == go) { BornThings.Add(id); break; }
        }

        /// <summary>
        /// Identity for any object asking, story actions included. Born objects have
        /// their authored key; game-made objects get the path from the nearest spawn
        /// root - assigned deterministically in spawn order, so the same story spawns
        /// the same things and targeted work survives a restore.
        /// Null for a clone that is not under a spawn.
        /// </summary>
        public static string IdOf(GameObject go)
        {
            if (go == null) return null;
            if (BornId.TryGetValue(go, out var born)) return born;
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                if (SpawnIndex.TryGetValue(t.gameObject, out var i))
                    return SpawnPrefix + i + (t == go.transform ? "" : "/" + Relative(t, go.transform));
            }
            // A clone that is NOT under a spawn is a visual echo of something else
            // (a splatter hanging under its impact) - it gets no identity, since
            // answering with someone else's path would aim targeted work at the echo.
            for (var t = go.transform; t != null; t = t.parent)
                if (t.name.Contains("(Clone)")) return null;
            return SaveId.Of(go);
        }

        public static string IdOf(Component c) => c == null ? null : IdOf(c.gameObject);

        /// <summary>Where a saved identity points now, or null if nothing matches.</summary>
        public static GameObject Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (Born.TryGetValue(id, out var born)) return born;
            if (id.StartsWith(SpawnPrefix, StringComparison.Ordinal))
            {
                var path = id.Substring(SpawnPrefix.Length);
                int slash = path.IndexOf('/');
                // A non-numeric index after the prefix matches nothing.
                if (!int.TryParse(slash < 0 ? path : path.Substring(0, slash), out var index))
                    return null;
                // A destroyed root compares equal to null.
                if (!SpawnRoots.TryGetValue(index, out var root) || root == null) return null;
                return slash < 0 ? root : Walk(root.transform, path.Substring(slash + 1));
            }
            return SaveId.Find(id);
        }

        public static T Find<T>(string id) where T : Component
        {
            var go = Find(id);
            return go != null ? go.GetComponent<T>() : null;
        }

        // Child names joined with '/', with '~n' marking the n-th sibling that shares
        // a name.
        private static string Relative(Transform root, Transform to)
        {
            var parts = new List<string>();
            for (Transform t = to; t != null && t != root; t = t.parent)
            {
                // dup counts earlier siblings with the same name. Among three children named
                // 'Leg', the first is 'Leg' and the third is 'Leg~2'.
                int dup = 0;
                for (int i = 0; i < t.GetSiblingIndex(); i++)
                    if (t.parent.GetChild(i).name == t.name) dup++;
                parts.Add(dup > 0 ? t.name + "~" + dup : t.name);
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        private static GameObject Walk(Transform root, string path)
        {
            Transform at = root;
            foreach (var raw in path.Split('/'))
            {
                var part = raw;
                int dup = 0;
                int tilde = part.LastIndexOf('~');
                // tilde > 0 keeps a name that starts with '~' whole, and a suffix that is not a
                // number stays part of the name.
                if (tilde > 0 && int.TryParse(part.Substring(tilde + 1), out var n))
                {
                    part = part.Substring(0, tilde);
                    dup = n;
                }
                Transform next = null;
                for (int i = 0; i < at.childCount; i++)
                {
                    var child = at.GetChild(i);
                    if (child.name != part) continue;
                    // Skips the first dup children with this name and takes the next one.
                    if (dup-- == 0) { next = child; break; }
                }
                if (next == null) return null;
                at = next;
            }
            return at.gameObject;
        }

        // ---------------------------------------------------- switching

        /// <summary>
        /// The game changed this object's active flag. Recorded so it is restored
        /// in place. Identity is resolved now, because a spawn's path is relative
        /// to a root that may be gone by the time the flag is saved.
        /// </summary>
        public static void Switch(GameObject go)
        {
            // The first call wins: the identity resolved then is kept for this object.
            if (go == null || Switched.ContainsKey(go)) return;
            var id = IdOf(go);
            if (id != null) Switched[go] = id;
        }

        /// <summary>
        /// An object the game made from a prefab. It is numbered in spawn order, so
        /// its path, and the paths of its children, can be found again after a restore.
        /// </summary>
        public static void Spawned(GameObject instance, GameObject prefab)
        {
            if (instance == null || prefab == null) return;
            // Remembered under its spawn kind, so a restore can bring it back by that key.
            Content.Add(SpawnKind + prefab.name, prefab);
            SpawnedFrom[instance] = prefab;
            // Numbers start at 0 and only grow within a visit.
            var index = _nextSpawn++;
            SpawnIndex[instance] = index;
            SpawnRoots[index] = instance;
        }

        // Prefabs a story will spawn become known the moment that story exists, even if
        // it has not run.
        private static void LearnSpawns(Story.StoryEvent story)
        {
            Visit(story.actions, 0);
            Visit(story.elseActions, 0);
        }
        // Story data nests actions in lists and in fields; both are followed, a bounded
        // depth down.
        private static void Visit(object node, int depth)
        {
            // The depth cap bounds the walk even if the data refers back to itself.
            if (node == null || depth > 8) return;
            if (node is System.Collections.IList list)
            {
                foreach (var child in list) Visit(child, depth + 1);
                return;
            }
            if (node is Story.SpawnAction spawn)
            {
                // Learned under its spawn kind, so a restore that needs it before the scene spawns it finds it.
                if (spawn.prefab != null) Content.Add(SpawnKind + spawn.prefab.name, spawn.prefab);
                return;
            }
            if (!(node is Story.StoryAction)) return;
            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // Only fields typed as an action or a list are followed.
            foreach (var f in node.GetType().GetFields(flags))
            {
                var t = f.FieldType;
                if (typeof(Story.StoryAction).IsAssignableFrom(t) || typeof(System.Collections.IList).IsAssignableFrom(t))
                    Visit(f.GetValue(node), depth + 1);
            }
        }

        // ---------------------------------------------------- capture

        public static JObject Capture()
        {
            var objects = new JObject();
            var loose = new JArray();
            var spawned = new JArray();

            // Several MonoBehaviours can share one thing root; the set makes each root captured
            // once.
            var seen = new HashSet<GameObject>();
            var counted = new Dictionary<(GameObject, string), int>();
            var scene = SceneManager.GetActiveScene();
            var all = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include);
            for (int i = 0; i < all.Length; i++)
            {
                var mb = all[i];
                // FindObjectsByType covers every loaded scene, but only the active one is saved.
                if (mb == null || mb.gameObject.scene != scene) continue;
                var go = mb.gameObject;

                var thing = Things.Root(mb);
                if (thing != null && seen.Add(thing)) CaptureThing(thing, objects, loose);

                if (mb is ISaved saved)
                    Put(objects, go, Key(mb, mb.GetType().Name, counted), Safe(() => saved.Save(), mb));

                foreach (var adapter in Adapters)
                {
                    if (!adapter.Type.IsInstanceOfType(mb)) continue;
                    Put(objects, go, Key(mb, adapter.Key, counted), Safe(() => adapter.Save((Component)mb), mb));
                }
            }

            // Everything gone: marked so, or born and since destroyed.
            var gone = new HashSet<string>(Gone);
            // A destroyed Unity object compares equal to null, so a born entry that is null now
            // was destroyed in play.
            foreach (var kv in Born)
                if (kv.Value == null) gone.Add(kv.Key);

            foreach (var kv in Switched)
            {
                // A switched object that has since been destroyed is saved as gone instead of with
                // its flag.
                if (kv.Key == null) { gone.Add(kv.Value); continue; }
                Put(objects, kv.Key, ActiveKey, kv.Key.activeSelf);
            }

            foreach (var kv in SpawnedFrom)
            {
                // Destroyed spawns are dropped. Their numbers are not reused in this visit, since
                // _nextSpawn only grows.
                if (kv.Key == null) continue;
                spawned.Add(new JObject
                {
                    ["i"] = SpawnIndex[kv.Key],
                    // The spawn kind key, as the content catalog knows it.
                    ["prefab"] = SpawnKind + kv.Value.name,
                    ["p"] = Saves.Vec(kv.Key.transform.position),
                    ["r"] = Saves.Round(kv.Key.transform.eulerAngles.z),
                });
            }

            // What a previous visit saved for objects not found yet is carried on.
            foreach (var kv in Pending)
                if (objects[kv.Key] == null && !gone.Contains(kv.Key)) objects[kv.Key] = kv.Value.DeepClone();

            return new JObject
            {
                ["objects"] = objects,
                ["loose"] = loose,
                ["spawned"] = spawned,
                ["gone"] = new JArray(gone),
            };
        }

        private static JToken Safe(Func<JToken> save, UnityEngine.Object context)
        {
            try { return save(); }
            catch (Exception e) { Debug.LogException(e, context); return null; }
        }

        private static void CaptureThing(GameObject thing, JObject objects, JArray loose)
        {
            if (Things.Held(thing)) return;
            var data = Things.State(thing) ?? new JObject();
            data["p"] = Saves.Vec(thing.transform.position);
            data["r"] = Saves.Round(thing.transform.eulerAngles.z);
            // A born thing is saved under its identity in objects. A game-made one goes to loose
            // by its catalogue id, and without one it is not saved.
            if (BornId.TryGetValue(thing, out var place)) { Put(objects, thing, ThingKey, data); return; }
            var which = Content.ThingId(thing);
            if (which == null) return;
            data["t"] = which;
            loose.Add(data);
        }

        // A type may appear on one object more than once; the count keeps them apart.
        private static string Key(Component c, string name, Dictionary<(GameObject, string), int> counted)
        {
            // Counts per object and name within one capture: the first Door is 'Door', the second
            // 'Door~1'. ApplyPart reads the suffix back as an index into GetComponents, so both
            // rely on meeting same-named components in that order.
            var at = (c.gameObject, name);
            counted.TryGetValue(at, out var seen);
            counted[at] = seen + 1;
            return seen == 0 ? name : name + "~" + seen;
        }

        private static void Put(JObject objects, GameObject go, string key, JToken data)
        {
            // A part that saved nothing, or whose save threw and Safe returned null, is left out.
            if (data == null || data.Type == JTokenType.Null) return;
            var id = IdOf(go);
            // Objects without an identity, such as clones outside a spawn, are not saved.
            if (id == null) return;
            if (!(objects[id] is JObject parts)) objects[id] = parts = new JObject();
            parts[key] = data;
        }

        /// <summary>A saved reference to a thing: which one, and where it lay.</summary>
        public static JObject Ref(GameObject thing)
        {
            if (thing == null) return null;
            var how = Things.State(thing) ?? new JObject();
            var content = Content.ThingId(thing);
            // A born thing is kept by where it lay when the ledger says so; otherwise by what it is.
            if (BornId.TryGetValue(thing, out var at))
            {
                bool keepByContent = Refs == RefMode.Content;
                // When the ledger answers default(RefKind), the thing is kept by its born identity.
                // Any other answer falls through to the catalogue id.
                if (Taken.Name(at, content, keepByContent) == default(TakenLedger.RefKind))
                {
                    // The warning fires only when the catalogue lacks the thing and either content
                    // mode is on or the ledger holds it.
                    if (content == null && (keepByContent || Taken.Contains(at)))
                        Debug.LogWarning("[Saves] '" + thing.name + "' is not listed in the content catalog - kept by where it lay (" + at + ").", thing);
                    how["id"] = at;
                    return how;
                }
            }
            if (content == null)
            {
                Debug.LogWarning("[Saves] '" + thing.name + "' is not listed in the content catalog - it is not kept.", thing);
                return null;
            }
            how["t"] = content;
            return how;
        }

        /// <summary>A saved reference to a thing: which one, and where it lay.</summary>
        public static JObject Ref(Component thing) => thing == null ? null : Ref(thing.gameObject);

        /// <summary>
        /// Brings a referenced thing back in its place. Returns null when an object
        /// from the save is no longer there - the caller should place nothing rather
        /// than put down a stand-in the story has never heard of.
        /// </summary>
        public static GameObject Take(JToken reference, Vector3 near)
        {
            if (!(reference is JObject how)) return null;
            GameObject thing = null;
            var id = (string)how["id"];
            if (id != null)
            {
                thing = Find(id);
                // A saved identity that no longer resolves yields null, not a catalogue copy.
                if (thing == null) return null;
                if (!thing.activeSelf) thing.SetActive(true);
            }
            else
            {
                // Without an id the thing is made fresh from its catalogue id, placed at near.
                thing = Content.Spawn((string)how["t"], near, Quaternion.identity);
            }
            Things.Apply(thing, how);
            return thing;
        }

        /// <summary>Takes a thing out of its holder and out of play; one the game made is destroyed.</summary>
        public static void Discard(GameObject thing)
        {
            if (thing == null) return;
            // Detached while keeping its world position, so it no longer moves with its holder.
            thing.transform.SetParent(null, true);
            thing.SetActive(false);
            // Born objects stay, inactive, so their identity still resolves for Take. Game-made
            // ones are destroyed.
            if (!BornId.ContainsKey(thing)) UnityEngine.Object.Destroy(thing);
        }

        // Everything not where the scene put it, as stable identities - including the things the scene provided that have since gone.
        public static void CollectGone(ICollection<string> into)
        {
            foreach (var id in Gone) into.Add(id);
            foreach (var id in Taken.Snapshot(out _)) into.Add(id);
            foreach (var id in BornThings)
                if (Born.TryGetValue(id, out var go) && go == null) into.Add(id);
        }
        public static void TakeDestroyed() => Taken.TakeGone(BornThings, id => Born.TryGetValue(id, out var go) && go == null);
        /// <summary>Records these identities as gone for good and removes whatever of them is still in the scene.</summary>
        public static void MarkGone(IEnumerable<string> ids)
        {
            if (ids == null) return;
            foreach (var id in ids)
            {
                if (string.IsNullOrEmpty(id)) continue;
                Gone.Add(id);
                Taken.Add(id);
                var go = Find(id);
                if (go != null) { go.SetActive(false); UnityEngine.Object.Destroy(go); }
            }
        }

        // ---------------------------------------------------- restore

        // One phase of a restore. Early reads the save; later phases apply what was
        // found then, and what has turned up since, before the queued work runs.
        internal static void Restore(JObject world, SavePhase phase)
        {
            if (phase == SavePhase.Early)
            {
                Begin(world);
            }
            else
            {
                foreach (var (go, parts) in Restoring)
                    if (go != null) Apply(go, parts, phase);
                // Runs after the loop: objects it adds to Restoring have already caught up on this
                // phase, and the list is not changed while it is walked.
                Resolve(phase);
            }
            if (Queued.TryGetValue(phase, out var list))
            {
                // The list is detached before running, so a Then from inside an action lands in a
                // fresh list rather than the one being walked.
                Queued.Remove(phase);
                foreach (var a in list)
                {
                    try { a(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            // Cleared after the last phase so a later restore does not apply these parts again.
            if (phase == SavePhase.Final) Restoring.Clear();
        }

        private static void Begin(JObject world)
        {
            Restoring.Clear();
            Queued.Clear();
            // Gone identities stay in Gone, so Appeared removes such an object again if it comes
            // back later.
            if (world["gone"] is JArray gone)
            {
                foreach (var token in gone)
                {
                    var id = (string)token;
                    Gone.Add(id);
                    var go = Find(id);
                    if (go != null) { go.SetActive(false); UnityEngine.Object.Destroy(go); }
                }
            }
            // Spawns are recreated before objects are looked up, because a 'spawn:' identity
            // resolves only once its root is back in SpawnRoots.
            if (world["spawned"] is JArray spawned)
            {
                foreach (var entry in spawned)
                {
                    var prefab = (string)entry["prefab"];
                    var go = Content.Spawn(prefab, Saves.Vec(entry["p"]), Quaternion.Euler(0f, 0f, (float)entry["r"]));
                    // A prefab the catalogue cannot spawn is skipped, and its number stays unused.
                    if (go == null) continue;
                    int index = (int)entry["i"];
                    // Recorded as spawned again so the next Capture writes it back out.
                    SpawnedFrom[go] = Content.Prefab(prefab);
                    SpawnIndex[go] = index;
                    SpawnRoots[index] = go;
                    // New spawns continue past the highest restored number, so none reuses a saved
                    // identity: restored 0 and 4 give a next number of 5.
                    _nextSpawn = Mathf.Max(_nextSpawn, index + 1);
                }
            }
            if (world["loose"] is JArray loose)
            {
                foreach (var entry in loose)
                {
                    Vector2 at = Saves.Vec(entry["p"]);
                    var thing = Content.Spawn((string)entry["t"], at, Quaternion.identity);
                    if (thing == null) continue;
                    Things.Apply(thing, entry);
                    // A missing 'dropped' is treated as true.
                    Things.Lay(thing, at, (float)entry["r"], ((bool?)entry["dropped"]).GetValueOrDefault(true));
                }
            }
            if (!(world["objects"] is JObject objects)) return;
            foreach (var kv in objects)
            {
                if (!(kv.Value is JObject parts)) continue;
                var go = Find(kv.Key);
                if (go == null)
                {
                    // The object is not in the scene yet. It is applied by Resolve, Appeared or
                    // ResolvePending once it turns up, and Capture writes it back meanwhile.
                    Pending[kv.Key] = parts;
                }
                else
                {
                    Restoring.Add((go, parts));
                    Apply(go, parts, SavePhase.Early);
                }
            }
        }

        // Saved objects that have turned up since Early catch up on every phase so far.
        private static void Resolve(SavePhase phase)
        {
            if (Pending.Count == 0) return;
            List<string> found = null;
            foreach (var kv in Pending)
            {
                var go = Find(kv.Key);
                if (go == null) continue;
                (found ??= new List<string>()).Add(kv.Key);
                for (SavePhase p = SavePhase.Early; p <= phase; p++)
                    Apply(go, kv.Value, p);
                // At Final every phase has just been applied, so the object needs no further
                // phases.
                if (phase < SavePhase.Final) Restoring.Add((go, kv.Value));
            }
            // Removed after the walk, since a Dictionary cannot change while it is enumerated.
            if (found != null)
                foreach (var id in found) Pending.Remove(id);
        }

        public static void ResolvePending()
        {
            // During a restore, the phases resolve pending objects themselves.
            if (Pending.Count > 0 && !Saves.Restoring) Resolve(SavePhase.Final);
        }

        /// <summary>
        /// An object has come into being after the restore: one the save marked gone is
        /// removed again, one with saved state gets all of it at once.
        /// </summary>
        public static void Appeared(GameObject go)
        {
            // With nothing pending or gone, no identity lookup is needed.
            if (go == null || (Pending.Count == 0 && Gone.Count == 0)) return;
            var id = IdOf(go);
            if (id == null) return;
            if (Gone.Contains(id))
            {
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
                return;
            }
            if (!Pending.TryGetValue(id, out var parts)) return;
            Pending.Remove(id);
            // The restore is over, so every phase is applied at once.
            for (SavePhase p = SavePhase.Early; p <= SavePhase.Final; p++)
                Apply(go, parts, p);
        }

        private static void Apply(GameObject go, JObject parts, SavePhase phase)
        {
            foreach (var kv in parts)
            {
                try { ApplyPart(go, kv.Key, kv.Value, phase); }
                catch (Exception e) { Debug.LogException(e, go); }
            }
        }

        private static void ApplyPart(GameObject go, string key, JToken data, SavePhase phase)
        {
            if (key == ActiveKey)
            {
                if (phase == SavePhase.Early)
                {
                    go.SetActive((bool)data);
                    // Recorded as switched again, so the restored flag is written by the next
                    // Capture even if play never touches it.
                    Switch(go);
                }
                return;
            }
            if (key == ThingKey)
            {
                if (phase == SavePhase.Early)
                {
                    Things.Apply(go, data);
                    // A missing 'dropped' defaults to false here, but to true for loose things.
                    Things.Lay(go, Saves.Vec(data["p"]), (float)data["r"], ((bool?)data["dropped"]).GetValueOrDefault());
                }
                return;
            }
            int tilde = key.LastIndexOf('~');
            int index = 0;
            var name = key;
            // Splits 'Door~1' into the name Door and index 1. A key with no numeric suffix is
            // index 0.
            if (tilde > 0 && int.TryParse(key.Substring(tilde + 1), out var n))
            {
                name = key.Substring(0, tilde);
                index = n;
            }
            // Adapter keys always start with '@', because Adapt prefixes them, which keeps them
            // apart from ISaved type names. An empty key throws here, and Apply logs it.
            if (name[0] == '@')
            {
                var adapter = Adapters.Find(a => a.Key == name);
                // Apply runs every part in every phase; this filter makes each adapter load only
                // in its own phase.
                if (adapter == null || adapter.Phase != phase) return;
                var components = go.GetComponents(adapter.Type);
                // A saved index past the components now on the object is ignored.
                if (index < components.Length) adapter.Load(components[index], data);
                return;
            }
            foreach (var mb in go.GetComponents<MonoBehaviour>())
            {
                if (mb == null || mb.GetType().Name != name) continue;
                // Skips earlier components of the same type name until the saved index is reached.
                if (index-- > 0) continue;
                // Only the indexed component is considered; a phase mismatch also ends the search.
                if (mb is ISaved saved && saved.Phase == phase) saved.Load(data);
                return;
            }
        }
    }
}
