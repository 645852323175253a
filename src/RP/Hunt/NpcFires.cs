using System.Collections.Generic;
using RP.Camp;
using UnityEngine;

namespace RP.Hunt
{
    /// <summary>
    ///     NPCs keep campfires. A lawman on guard duty at his village post keeps
    ///     one beside the post, and bandits at their stronghold keep one there.
    ///     At night the fires are laid, lit and topped up with fuel. By day a
    ///     guard's fire is put out. Fires laid here belong to no player.
    /// </summary>
    public sealed class NpcFires : MonoBehaviour
    {
        /// <summary>
        /// Time.unscaledTime is used, so the sweep keeps this pace while the game is paused or
        /// time-scaled.
        /// </summary>
        const float Every = 5f;         // seconds between sweeps
        const float Side = 1.7f;        // how far beside a guard's post his fire goes
        // The night hours the fires are kept: from 19:30 until 5:30.
        const float Lights = 19.5f, Out = 5.5f;

        // One kept fire per spot (rounded to a 2-unit grid), by fire id.
        static readonly Dictionary<Vector2Int, uint> Kept = new Dictionary<Vector2Int, uint>();
        // The fires WE laid, and the spots seen during this sweep.
        static readonly HashSet<uint> Ours = new HashSet<uint>();
        static readonly HashSet<Vector2Int> Seen = new HashSet<Vector2Int>();
        /// <summary>
        /// Scratch list: the dead keys are gathered first because Kept cannot lose entries while it
        /// is being enumerated.
        /// </summary>
        static readonly List<Vector2Int> Gone = new List<Vector2Int>();

        static NpcFires _runner;
        float _next;

        /// <summary>
        /// Statics outlive play sessions when domain reload is off, so they are emptied before any
        /// scene loads. Seen is emptied at the start of every sweep instead.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _runner = null;
            Kept.Clear();
            Ours.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Only one runner. DontDestroyOnLoad keeps it alive through later scene loads.
            if (_runner != null) return;
            var go = new GameObject("NPC Fires");
            Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<NpcFires>();
        }

        /// <summary>Is there a fire laid by NPCs close to this point?</summary>
        public static bool IsNpcFire(Vector2 at)
        {
            // Only fires in Ours count, so player fires are never matched. The 2.5-unit radius is
            // compared squared to skip a square root.
            foreach (var id in Ours)
            {
                var f = Campfires.Book.Get(id);
                if (f != null && (new Vector2(f.X, f.Y) - at).sqrMagnitude < 2.5f * 2.5f)
                    return true;
            }
            return false;
        }

        /// <summary>NIGHT - 19:30 to 5:30: the hours the fires are kept.</summary>
        public static bool Night(float hour)
        {
            // The window wraps past midnight, so either bound is enough: 23.0 and 3.0 are night,
            // 12.0 is day, and 5.5 is already day.
            return hour >= Lights || hour < Out;
        }

        void Update()
        {
            if (Time.unscaledTime < _next) return;
            // The next sweep is booked before the role check, so clients also test only every five
            // seconds.
            _next = Time.unscaledTime + Every;
            if (Net.Authority.IsClient || !Campfires.Active) return;

            var wc = World.WorldClock.Instance;
            // With no world clock it counts as day, and guards' fires go out.
            bool night = wc != null && Night(wc.Hours);
            double now = Campfires.Now;

            // Each spot is kept once per sweep, by the first keeper found there.
            Seen.Clear();
            foreach (Player.Character ch in Player.Character.All)
            {
                if (ch is not Player.NpcBrain b || !b.IsAlive || b.Engaged) continue;
                // A guard must be posted to a village and stand within 3 units of his post.
                if (b.IsLawman && b.OnGuardDuty && b.Village >= 0 && b.Away(b.Home) < 3f)
                    // a guard at his post keeps a fire beside it
                    Keep(b, b.Home, aside: true, night, now);
                else if (b.faction == Core.Enums.Faction.Bandit &&
                         b.TryGetComponent(out Player.HomePost hh) && hh.Range >= 30f &&
                         ((Vector2)b.transform.position - hh.At).sqrMagnitude < 14f * 14f)
                    // a bandit at his stronghold keeps the fire there
                    Keep(b, hh.At, aside: false, night, now);
            }

            // Let go of kept fires that are no longer in the book.
            Gone.Clear();
            // Fires taken out of the book by other code are forgotten here, so a new one can be
            // laid at that spot.
            foreach (var kv in Kept)
                if (Campfires.Book.Get(kv.Value) == null)
                {
                    Gone.Add(kv.Key);
                    Ours.Remove(kv.Value);
                }
            foreach (var k in Gone) Kept.Remove(k);
        }

        static void Keep(Player.NpcBrain keeper, Vector2 place, bool aside, bool night, double now)
        {
            // The spot key is the place halved and rounded. For example, (5.1, 3.9) becomes (3,
            // 2), so keepers within about a unit of each other share one fire.
            var key = new Vector2Int(Mathf.RoundToInt(place.x / 2f), Mathf.RoundToInt(place.y / 2f));
            if (!Seen.Add(key)) return;                    // this spot, this pass already
            var fire = Kept.TryGetValue(key, out uint id) ? Campfires.Book.Get(id) : null;

            if (!night)
            {
                // day: only a guard's fire is put out; a bandits' fire is
                // left to burn down on its own
                if (fire != null && fire.Lit && aside)
                {
                    // Fuel goes to zero and the out time is stamped now, so later fuel readings
                    // start from the moment it was doused.
                    fire.Lit = false;
                    fire.Fuel = 0;
                    fire.AsOf = now;
                    fire.OutAt = now;
                    Campfires.Tell(fire);
                }
                return;
            }
            // A fire that is unlit or burnt out falls through and a fresh one is laid.
            if (fire != null && fire.Lit && fire.FuelAt(now) > 0)
            {
                // topped up when low, so the fire does not go out in the night
                if (fire.FuelAt(now) < 60)
                {
                    // Topped up by 120 and capped at 600. A fire down to 45 becomes 165.
                    fire.Fuel = Mathf.Min(600f, (float)fire.FuelAt(now) + 120f);
                    fire.AsOf = now;
                    Campfires.Tell(fire);
                }
                return;
            }
            if (!Where(keeper, place, aside, out Vector2 at))
                return;                                    // nowhere in reach is clear

            // Starts at NextId and steps past any id already in the book.
            uint nid = Campfires.Book.NextId;
            while (Campfires.Book.Get(nid) != null) nid++;
            fire = new CampfireState
            {
                Id = nid, X = at.x, Y = at.y, Ring = true, Lit = true,
                Fuel = 240, AsOf = now, LaidAt = now, Owner = 0,   // no owner
            };
            Campfires.Book.Put(fire);
            Campfires.Tell(fire);
            // This replaces any older id at this spot, so each spot tracks one fire.
            Kept[key] = fire.Id;
            Ours.Add(fire.Id);
        }

        /// <summary>
        ///     Find a clear spot for the fire. A guard's fire goes at one of eight
        ///     spots around his post; a bandits' fire goes at the camp itself
        ///     first, then at spots around it. False when none is clear.
        /// </summary>
        static bool Where(Player.NpcBrain keeper, Vector2 place, bool aside, out Vector2 at)
        {
            var ground = new RP.Camp.WorldGround(keeper);
            // A guard tries 8 spots at 45° steps, 1.7 from his post. A bandit tries the camp
            // itself (k = 0), then the same 8 directions at 1.5.
            for (int k = 0; k < (aside ? 8 : 9); k++)
            {
                Vector2 off = aside || k > 0
                    ? new Vector2(Mathf.Cos(k * Mathf.PI / 4), Mathf.Sin(k * Mathf.PI / 4))
                        * (aside ? Side : 1.5f)
                    : Vector2.zero;
                at = place + off;
                if (Campfires.Book.CannotLay(ground, at.x, at.y) == null)
                    return true;
            }
            // On failure the out value still has to be set, so it falls back to the place.
            at = place;
            return false;
        }
    }
}
