using System.Collections.Generic;
using Net.Wire;
using Saving;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Net.Bodies
{
    /// <summary>The client half of scene ownership. It holds a loaded scene's bodies, and any other registered
    /// component kinds, out of the scene until the world process names one. It then takes hold of that one
    /// and drives it as a puppet.
    ///
    /// Things are keyed by a stable string rather than by position, which is what <see cref="SceneKeys"/> is
    /// for.</summary>
    public static class SceneEntities
    {
        /// <summary>
        /// Held is keyed by each thing's WorldKey. Spare is a scratch list the two release methods
        /// fill and empty again, so a release allocates no list of its own.
        /// </summary>
        private static readonly SceneHold<GameObject> Held = new();
        private static readonly List<System.Type> Kinds = new();
        private static readonly List<GameObject> Spare = new();

        public static int Count => Held.Count;

        /// <summary>A component kind this client also holds out of a scene, besides bodies, until the world
        /// process names it. Registered by whatever installs the other half; nothing here names the kind.</summary>
        public static void AlsoHold(System.Type component)
        {
            // Null, non-Component types and kinds already listed are ignored, so registering the
            // same kind twice holds nothing twice.
            if (component != null &&
                typeof(Component).IsAssignableFrom(component) &&
                !Kinds.Contains(component))
            {
                Kinds.Add(component);
            }
        }

        /// <summary>The key the world process files a thing under, derived the same way on both ends: the
        /// save key when the thing is marked with one, else its save id.</summary>
        public static WorldKey KeyOf(GameObject go)
        {
            if (go == null) return WorldKey.None;
            // A non-empty save key wins. The save id is only read when there is no mark, matching
            // the order SceneKeys.Of checks them in.
            string saveKey = go.TryGetComponent(out SaveKey marked) ? marked.key : null;
            string saveId = string.IsNullOrEmpty(saveKey) ? SaveId.Of(go) : null;
            return WorldKey.Of(SceneKeys.Of(saveKey, saveId));
        }
        /// <summary>Hold a scene's owned things out of it, on the client only. Returns how many were held.</summary>
        public static int Hold(Scene scene)
        {
            // A server, or a scene that is not valid, holds nothing and returns 0.
            if (!Authority.IsClient || !scene.IsValid()) return 0;
            int held = 0;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                foreach (var body in root.GetComponentsInChildren<Player.Character>(true))
                {
                    if (body is Player.PlayerMovement) continue;   // the player has its own body and its own loop
                    if (HoldOne(body.gameObject)) held++;
                }

                foreach (System.Type kind in Kinds)
                    foreach (Component thing in root.GetComponentsInChildren(kind, true))
                    {
                        // Anything inside a body is skipped: it leaves the scene with that body
                        // and is not held under a key of its own.
                        if (thing == null || thing.GetComponentInParent<Player.Character>() != null) continue;
                        if (HoldOne(thing.gameObject)) held++;
                    }
            }
            // The count covers every refusal since the hold was last cleared, not just this
            // scene's.
            if (Held.Duplicates > 0)
                Debug.LogWarning($"[Bodies] {Held.Duplicates} scene things share a key with another - they stay as the scene made them");
            return held;
        }

        private static bool HoldOne(GameObject go)
        {
            // Things that are already inactive are never held, so the release methods never
            // destroy them.
            if (go == null || !go.activeSelf) return false;
            // A refused key, such as a second thing marked with the same key, returns before
            // SetActive, so that thing stays active.
            if (!Held.Hold(KeyOf(go), go)) return false;
            go.SetActive(false);
            return true;
        }
        /// <summary>Take hold of the scene thing the world process files under <paramref name="key"/> and drive
        /// it as a puppet, or return null when no thing of that key is here - in which case the caller spawns
        /// one fresh by id.</summary>
        public static GameObject Adopt(WorldKey key, NetId id, Player.ICharacterDriver driver = null)
        {
            // Adopt takes the thing out of the hold, so a second Adopt of the same key returns
            // null and the caller spawns fresh.
            if (!Held.Adopt(key, out GameObject go) || go == null) return null;
            var body = go.GetComponent<Player.Character>();
            if (body != null)
            {
                var net = NetBody.Of(body);
                if (net == null) net = go.AddComponent<NetBody>();
                net.Id = id;
                net.StartingKit = false;   // the world process did not give this thing one either, so the copies agree
                // A driver passed in wins; otherwise the body gets a puppet driver for this id.
                net.SetMode(BodyMode.Puppet, driver ?? new PuppetDriver(id));
            }
            // Activation comes last, so enable callbacks already see the id and the remote mode.
            go.SetActive(true);
            return go;
        }

        /// <summary>Hold a thing again under its key: a body the world process let go of, back to what it was when
        /// it left the scene.</summary>
        public static bool HoldAgain(WorldKey key, GameObject go)
        {
            // Refused for a none key or a key already held; the object is then left active.
            if (go == null || key.IsNone || !Held.Hold(key, go)) return false;
            go.SetActive(false);
            return true;
        }

        /// <summary>Free the scene things the world process never adopted. Returns the count.</summary>
        public static int ReleaseUnclaimed()
        {
            int count = Held.TakeUnclaimed(Spare);
            // Unity objects destroyed elsewhere compare equal to null and are skipped.
            foreach (GameObject go in Spare) if (go != null) Object.Destroy(go);
            Spare.Clear();
            return count;
        }

        /// <summary>Free every held scene thing whose key is not in <paramref name="alive"/>, so the ones the
        /// server was not going to adopt go rather than sit out of the scene. Returns the count.</summary>
        public static int ReleaseUnlisted(ICollection<ulong> alive)
        {
            int count = Held.TakeUnlisted(alive, Spare);
            foreach (GameObject go in Spare) if (go != null) Object.Destroy(go);
            Spare.Clear();
            return count;
        }

        /// <summary>
        /// Drops the references without destroying anything: held things stay inactive in the
        /// scene. This also zeroes the duplicate count.
        /// </summary>
        public static void Clear() => Held.Clear();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Listen()
        {
            // Removed first, so each handler is added exactly once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Authority.Changed -= OnRole;
            Authority.Changed += OnRole;
        }
        private static void OnSceneLoaded(Scene scene, LoadSceneMode how)
        {
            // Additive loads are ignored; only a single-mode load replaces what is held.
            if (how != LoadSceneMode.Single || !Authority.IsClient) return;
            Clear();   // the scene changed, and so do the scene's ids: held things the world process is about to
                       // name must not collide with a stale hold of the same key
            int held = Hold(scene);
            if (held > 0) Debug.Log($"[Bodies] {scene.name}: {held} scene things held until the world process names them");
        }
        private static void OnRole(Role role)
        {
            // Taking the server role drops every hold without destroying the held things.
            if (role == Role.Server) Clear();
        }
        /// <summary>
        /// Runs before the BeforeSceneLoad hook, so statics left over from an earlier play session
        /// start empty.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { Held.Clear(); Spare.Clear(); Kinds.Clear(); }
    }
}
