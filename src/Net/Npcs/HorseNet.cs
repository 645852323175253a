/*
 * Keeps this computer's register of replicated horses and drives their network side. On the host,
 * Spawn makes horses, and ServerFrame regularly takes on any active horse not yet filed and drops
 * destroyed ones. Track binds each horse and registers it with NetEntities. On other computers,
 * HorseAdapter.Spawn files copies through Copied, and Named later attaches their id. ByObject,
 * ById and Tracks describe the same tracks and must change together: Forget removes a track from
 * all three. SeatFrame and Lie turn the replicated pose into visible riders and down or dead
 * states.
 */
using System.Collections.Generic;
using Animals;
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Npcs
{
    /// <summary>
    /// Animals live with the host.
    ///
    /// A horse is found the way a crate is found: one the host spawned is
    /// bound by its prefab, one already in the scene by its world key, every
    /// computer files it, and the scene one it arrives on is adopted instead
    /// of a second one made.
    ///
    /// The host drives its horses. Every other copy follows.
    /// </summary>
    public static class HorseNet
    {
        public const string PrefabId = "horse/Horse";

        /// <summary>
        /// ByObject and Tracks hold every filed horse, while ById holds only those that have a
        /// non-None id.
        /// </summary>
        static readonly Dictionary<GameObject, HorseTrack> ByObject = new Dictionary<GameObject, HorseTrack>();
        static readonly Dictionary<uint, HorseTrack> ById = new Dictionary<uint, HorseTrack>();
        static readonly List<HorseTrack> Tracks = new List<HorseTrack>();

        /// <summary>Horses the host made itself.</summary>
        static readonly HashSet<Horse> Spawned = new HashSet<Horse>();

        /// <summary>The record each one was made with, keyed by the instance.</summary>
        static readonly Dictionary<Horse, uint> Records = new Dictionary<Horse, uint>();
        /// <summary>
        /// Scratch list, so Tracks is not changed while ServerFrame iterates it.
        /// </summary>
        static readonly List<HorseTrack> Gone = new List<HorseTrack>();
        /// <summary>
        /// Serials start at 1, and each horse the host spawns takes the next one for its Body
        /// binding.
        /// </summary>
        static uint _nextSerial = 1;

        public const float LookEvery = 0.5f;
        /// <summary>
        /// Zero makes the first ServerFrame scan at once.
        /// </summary>
        static float _nextLook;

        public static int Count => Tracks.Count;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Clear leaves Spawned, Records and the serial alone, so a replication stop keeps them
            // and only this reset empties them.
            Clear();
            Spawned.Clear();
            Records.Clear();
            _nextSerial = 1;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            NetEntities.RegisterAdapter(HorseAdapter.Instance);
            SceneEntities.AlsoHold(typeof(Horse));
            // Unsubscribing first keeps a repeated Boot from adding the handler twice.
            ReplicationRuntime.Stopped -= OnStopped;
            ReplicationRuntime.Stopped += OnStopped;
        }

        /// <summary>
        /// Unseats every copy, hands each live horse back from network control, and releases its
        /// held state before emptying the register.
        /// </summary>
        static void OnStopped()
        {
            foreach (HorseTrack t in Tracks)
            {
                Unseat(t);
                if (t.Horse != null)
                {
                    t.Horse.NetDrive(false);
                    t.Horse.NetHeld = false;
                }
            }
            Clear();
        }

        static void Clear()
        {
            ByObject.Clear();
            ById.Clear();
            Tracks.Clear();
            Gone.Clear();
            _nextLook = 0f;
        }

        internal static HorseTrack TrackOf(GameObject go)
        {
            return go != null && ByObject.TryGetValue(go, out HorseTrack t) ? t : null;
        }

        internal static HorseTrack TrackOf(NetId id)
        {
            // A copy filed by Copied is not found here until Named gives it an id.
            return ById.TryGetValue(id.Value, out HorseTrack t) ? t : null;
        }

        /// <summary>The id of a horse this computer tracks, or none.</summary>
        public static NetId IdOf(Horse horse)
        {
            HorseTrack t = horse != null ? TrackOf(horse.gameObject) : null;
            return t == null ? NetId.None : t.Id;
        }

        public static Horse HorseOf(NetId id)
        {
            return TrackOf(id)?.Horse;
        }

        // ---- The host -----------------------------------------------------

        /// <summary>A horse made by the host's game, dealt out to everyone who
        /// is there.</summary>
        public static Horse Spawn(Vector2 at, HorseLook look = null, float facing = 270f, float wander = 0f, uint record = 0)
        {
            // Only the deciding side with a running server makes horses; elsewhere this returns
            // null.
            if (!Authority.Decides || ReplicationRuntime.Server == null)
            {
                return null;
            }
            GameObject prefab = PrefabTable.Get(PrefabId);
            if (prefab == null)
            {
                Debug.LogWarning($"[net] no \"{PrefabId}\" in the prefab table - no horse made");
                return null;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, new Vector3(at.x, at.y, 0f), Quaternion.identity);
            Horse horse = go.GetComponent<Horse>();
            if (horse == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            if (look != null)
            {
                horse.look = look.Copy();
                horse.NetRestyle();
            }
            horse.facing = facing;
            horse.wander = wander;
            // Adding to Spawned before Track makes Track bind by prefab and serial instead of by
            // world key.
            Spawned.Add(horse);
            // A record of 0 is not stored, and Track reads a missing record as 0.
            if (record != 0)
            {
                Records[horse] = record;
            }
            Track(horse);
            return horse;
        }

        internal static void ServerFrame(float now)
        {
            // Runs at most every LookEvery seconds: at now 3.2 the next scan is at 3.7.
            if (now < _nextLook)
            {
                return;
            }
            _nextLook = now + LookEvery;
            // Any active horse not yet tracked is taken on
            foreach (Horse horse in Horse.All)
            {
                if (horse != null && horse.isActiveAndEnabled && !ByObject.ContainsKey(horse.gameObject))
                {
                    Track(horse);
                }
            }
            Gone.Clear();
            foreach (HorseTrack t in Tracks)
            {
                if (t.Horse == null)
                {
                    Gone.Add(t);
                }
            }
            // Each destroyed horse is unfiled, and MountNet is told its id so any hold on it ends.
            foreach (HorseTrack t in Gone)
            {
                Forget(t);
                // Whoever held it is told it is gone
                MountNet.HorseGone(t.Id);
            }
        }

        /// <summary>Files a horse and registers it for replication: one the
        /// host spawned binds by prefab and serial, a scene one by its world
        /// key; one with neither is skipped.</summary>
        static void Track(Horse horse)
        {
            Binding b;
            bool scene = false;
            if (Spawned.Contains(horse))
            {
                b = Binding.Body(PrefabTable.IndexOf(PrefabId), _nextSerial++);
            }
            else
            {
                WorldKey key = SceneEntities.KeyOf(horse.gameObject);
                // A scene horse with no world key is not filed at all, so ServerFrame tries it
                // again at each scan.
                if (key.IsNone)
                {
                    return;
                }
                b = Binding.Scene(key);
                scene = true;
            }

            HorseTrack t = new HorseTrack
            {
                Horse = horse,
                Scene = scene,
                Record = Records.TryGetValue(horse, out uint rec) ? rec : 0,
            };
            // The horse is filed even when NetEntities.Add returns None; it is then only left out
            // of ById.
            ByObject[horse.gameObject] = t;
            Tracks.Add(t);
            t.Id = NetEntities.Add(horse.gameObject, EntityKind.Horse, in b);
            if (!t.Id.IsNone)
            {
                ById[t.Id.Value] = t;
            }
        }

        static void Forget(HorseTrack t)
        {
            Tracks.Remove(t);
            if (!t.Id.IsNone)
            {
                ById.Remove(t.Id.Value);
            }
            GameObject key = null;
            // Finds the entry by the track's reference rather than through t.Horse, which
            // ServerFrame forgets only once it is destroyed.
            foreach (KeyValuePair<GameObject, HorseTrack> kv in ByObject)
            {
                if (ReferenceEquals(kv.Value, t))
                {
                    key = kv.Key;
                    break;
                }
            }
            if (key != null)
            {
                ByObject.Remove(key);
            }
        }

        // ---- The wire -----------------------------------------------------

        internal static HorsePose Pose(Horse horse, NetId id)
        {
            // Flag bits: 1 down, 2 dead, 4 ridden, 8 led. A horse that is down and ridden gives
            // 1|4 = 5, and HorseStates keeps only these four bits.
            ushort flags = 0;
            if (horse.IsDown) flags |= 1;
            if (horse.IsDead) flags |= 2;
            MountNet.HolderOf(id, horse, out uint rider, out uint leader);
            if (rider != 0) flags |= 4;
            if (leader != 0) flags |= 8;
            return new HorsePose
            {
                Position = horse.transform.position,
                Velocity = horse.Velocity,
                Heading = horse.Heading,
                Gait = horse.NetGait,
                Flags = flags,
                Rider = rider,
                Leader = leader,
            };
        }

        internal static void Copied(Horse horse, bool scene, in HorsePose pose)
        {
            // No id yet; Named supplies it.
            HorseTrack t = new HorseTrack { Horse = horse, Scene = scene, Pose = pose };
            ByObject[horse.gameObject] = t;
            Tracks.Add(t);
        }

        internal static void Uncopied(GameObject go)
        {
            HorseTrack t = TrackOf(go);
            if (t == null)
            {
                return;
            }
            // Unseat first, so the rider's hidden renderers come back before the track is lost.
            Unseat(t);
            if (t.Horse != null)
            {
                t.Horse.NetHeld = false;
            }
            Forget(t);
        }

        internal static void Named(NetId id, GameObject go)
        {
            HorseTrack t = TrackOf(go);
            if (t == null || id.IsNone)
            {
                return;
            }
            t.Id = id;
            ById[id.Value] = t;
        }

        internal static void Lie(HorseTrack t, in HorsePose pose)
        {
            Horse horse = t.Horse;
            // A point one unit behind the horse along its velocity, or one unit along -x when
            // speed is 0.1 or less (0.01 squared), is passed to Kill and KnockDown.
            Vector2 from = (Vector2)horse.transform.position - (pose.Velocity.sqrMagnitude > 0.01f ? pose.Velocity.normalized : Vector2.right);
            // Dead wins over down, and getting up happens only when the pose is not down and the
            // horse is not dead.
            if (pose.Has(2) && !horse.IsDead)
            {
                horse.Kill(from, 1f);
            }
            else if (pose.Has(1) && !horse.IsDown)
            {
                horse.KnockDown(from, 1f);
            }
            else if (!pose.Has(1) && horse.IsDown && !horse.IsDead)
            {
                horse.GetUp();
            }
        }

        // ---- Seats --------------------------------------------------------

        /// <summary>Seats the character of whoever rides a replicated horse on
        /// it and hides that body; the local player is left alone.</summary>
        internal static void SeatFrame()
        {
            if (Core.Headless.Active)
            {
                return;
            }
            // With no local player, mine is 0, which matches an empty rider or leader anyway.
            uint mine = Roster.Local != null ? Roster.Local.BodyId.Value : 0;
            foreach (HorseTrack t in Tracks)
            {
                if (t.Horse == null)
                {
                    continue;
                }
                uint rider = t.Pose.Has(4) ? t.Pose.Rider : 0;
                uint leader = t.Pose.Has(8) ? t.Pose.Leader : 0;
                // The local player's own hold is dropped, so its body is never seated or hidden
                // here.
                if (rider == mine) rider = 0;
                if (leader == mine) leader = 0;
                t.Horse.NetHeld = rider != 0 || leader != 0;

                // Re-seats when the rider changed, or a seat is wanted but missing. If
                // CharacterOf(42) finds no body, SeatedFor stays 0 while rider is 42, so the next
                // SeatFrame tries again.
                if (rider != t.SeatedFor || (rider != 0 && t.Seat == null))
                {
                    Unseat(t);
                    if (rider != 0)
                    {
                        Character body = NpcNet.CharacterOf(rider);
                        if (body != null && t.Horse.Rider == null)
                        {
                            t.Seat = HorseRider.Seat(t.Horse, body.gameObject);
                            t.SeatedFor = rider;
                            t.HiddenBody = body;
                            foreach (Renderer r in body.GetComponentsInChildren<Renderer>())
                            {
                                // Only renderers now enabled are hidden and listed, so Unseat
                                // re-enables exactly those.
                                if (r.enabled)
                                {
                                    r.enabled = false;
                                    t.Hidden.Add(r);
                                }
                            }
                        }
                    }
                }
            }
        }

        static void Unseat(HorseTrack t)
        {
            if (t.Seat != null)
            {
                // The horse is dismounted only if its current rider is this seat, never someone
                // seated otherwise.
                if (t.Horse != null && t.Horse.Rider == t.Seat)
                {
                    t.Horse.Unride();
                }
                UnityEngine.Object.Destroy(t.Seat.gameObject);
            }
            foreach (Renderer r in t.Hidden)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }
            t.Hidden.Clear();
            t.Seat = null;
            t.SeatedFor = 0;
            t.HiddenBody = null;
        }
    }
}
