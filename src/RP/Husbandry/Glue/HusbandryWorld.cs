/*
 * Mirrors the husbandry sim in the Unity scene and keeps the two in step. A single persistent
 * component ticks the sim every half second of real time. On each tick it advances the sim, moves
 * led animals, acts out the sim's events on bodies, items and notices, then syncs the scene's
 * pens, troughs, beds, nest eggs and animal bodies to the sim's lists. Bodies and sim ids are kept
 * in two-way maps, and a body is recorded by `Forget` when it is dropped, so a remade body or a
 * late event can use its last position. Killing a body in the world feeds back into the sim
 * through `Broke`, which flushes at once. The static helpers answer reach, pen and place questions
 * for chores.
 */
using System;
using System.Collections.Generic;
using Environment;
using Net.Items;
using Net.Wire;
using Player;
using RP.Glue;
using RP.Skills;
using Animals;
using Work;
using Work.Glue;
using World;
using UnityEngine;

namespace RP.Husbandry.Glue
{
    /// <summary>
    /// Puts the husbandry sim's animals and pens into the world: bodies, herds,
    /// troughs, beds and nest eggs, kept in step with the sim each tick, and the
    /// sim's events acted out on them.
    /// </summary>
    public class HusbandryWorld : MonoBehaviour
    {
        /// <summary>
        /// Creates the single instance on its own object that survives scene loads; a second call
        /// while one exists does nothing.
        /// </summary>
        public static void Make()
        {
            if (_instance != null)
                return;
            var go = new GameObject("RP Husbandry");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<HusbandryWorld>();
        }

        /// <summary>
        /// Runs at the start of play, so a stale static from an earlier session never makes `Make`
        /// return early.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _instance = null;
        }

        /// <summary>
        /// `Clear` destroys the bodies and pen objects before the object itself goes, and the
        /// static is dropped so `Make` can build again.
        /// </summary>
        public static void Unmake()
        {
            if (_instance == null)
                return;
            _instance.Clear();
            Destroy(_instance.gameObject);
            _instance = null;
        }

        /// <summary>
        /// Only the current instance clears the static, so destroying an older object leaves a
        /// newer one registered.
        /// </summary>
        void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Drop every body and pen object and make them anew from the sim,
        /// as after a load.
        /// </summary>
        public static void Rebuild()
        {
            // Clear forgets every map entry, so the following `Sync` makes every pen and body anew
            // from the sim.
            if (_instance == null)
                return;
            _instance.Clear();
            _instance.Sync();
        }

        /// <summary>Act on the sim's pending events and sync now, without waiting for the tick.</summary>
        public static void Flush()
        {
            // Applies the events first, so bodies that are forgotten or remade by events are
            // handled by this same sync.
            if (_instance == null || Husbandry.Sim == null)
                return;
            _instance.Apply(Husbandry.Sim.TakeEvents());
            _instance.Sync();
        }

        /// <summary>
        /// Runs the sim on a timer of `TickSeconds` in unscaled time, so the tick keeps its pace
        /// whatever `Time.timeScale` is.
        /// </summary>
        void Update()
        {
            var sim = Husbandry.Sim;
            if (sim == null)
                return;
            // The countdown is decremented in place; the tick goes ahead only once it reaches zero
            // or below, and is then reset.
            if ((_tickIn -= Time.unscaledDeltaTime) > 0f)
                return;
            _tickIn = TickSeconds;

            double minute = Husbandry.GameMinute();
            // Game minutes since the last tick, for the market. On the first tick `_lastMinute` is
            // NaN, so this gives 0. If the clock goes backwards it is clamped to 0. Example: last
            // 600, now 602.5 gives 2.5.
            double by = double.IsNaN(_lastMinute) ? 0 : Math.Max(0, minute - _lastMinute);
            sim.Advance(minute, Husbandry.Env());
            // The cached `PresentCheck` delegate is passed rather than the method group, so no new
            // delegate is allocated each tick.
            sim.ExpireJobs(Husbandry.Clock(), PresentCheck);
            // The market is kept here only when this side owns it.
            if (Husbandry.Trade != null && Husbandry.Trade.OwnsMarket)
                Husbandry.Trade.KeepOwnMarket(TickSeconds, by, Husbandry.OnlineCount);
            _lastMinute = minute;

            // Ropes run before the events are taken, so any events that `Unlead` records are acted
            // on in this same tick.
            Ropes(sim);
            sim.TakeEvents(_events);
            Apply(_events);
            Sync();
            // Wander comes after `Sync`, so animals that have just been given a body are included.
            Wander(sim);
        }

        /// <summary>Whether a player is known in the pen a herd belongs to.</summary>
        public static bool Knows(Component herd, Player.Character body)
        {
            var sim = Husbandry.Sim;
            // False when the herd is not one that `HerdFor` made, or when there is no instance or
            // sim.
            if (_instance == null || sim == null || !_instance._herdPens.TryGetValue(herd, out uint pen))
                return false;
            return sim.KnownIn(pen, Husbandry.ActorOf(body));
        }

        /// <summary>Whether a flock belongs to one of the sim's pens.</summary>
        public static bool KeepsEggs(Component flock)
        {
            // True for any herd component that `HerdFor` registered, whatever its kind.
            return _instance != null && _instance._herdPens.ContainsKey(flock);
        }

        /// <summary>The sim's id of an animal body, or 0.</summary>
        public static uint IdOf(Component animal)
        {
            // Returns 0 for null, unknown or untracked bodies, so 0 serves as "no animal".
            if (_instance == null || animal == null || !_instance._ids.TryGetValue(animal, out uint id))
                return 0;
            return id;
        }

        /// <summary>The body of a sim animal, or null.</summary>
        public static Component BodyOf(uint animal)
        {
            // Also returns null for an entry whose Unity object has been destroyed.
            if (_instance == null || !_instance._bodies.TryGetValue(animal, out var body) || body == null)
                return null;
            return body;
        }

        /// <summary>
        /// Whether a spot is within reach of a care target: an animal's body, or
        /// a pen's places and its bounds.
        /// </summary>
        public static bool Reaches(Vector2 at, CareTarget t, float reach)
        {
            // An animal target is reached by squared distance to its body. A pen target is reached
            // first by any of its places, then by its rectangle grown by `reach` on every side.
            if (_instance == null)
                return false;
            if (!t.IsPen)
            {
                var body = BodyOf(t.Id);
                // Compares squared lengths, which avoids a square root.
                return body != null && ((Vector2)body.transform.position - at).sqrMagnitude <= reach * reach;
            }
            // The sim's record gives the bounds, so a pen without world objects can still be
            // reached by its rectangle.
            var pen = Husbandry.Sim?.Pen(t.Id);
            if (pen == null)
                return false;
            if (_instance._pens.TryGetValue(t.Id, out var po))
            {
                foreach (var place in Places(po))
                {
                    if (place != null && ((Vector2)place.transform.position - at).sqrMagnitude <= reach * reach)
                        return true;
                }
            }
            // Example: pen X=10, W=8 and reach 1 accept x from 5 to 15; y is checked the same way
            // with H.
            return Mathf.Abs(at.x - pen.X) <= pen.W * 0.5f + reach && Mathf.Abs(at.y - pen.Y) <= pen.H * 0.5f + reach;
        }

        /// <summary>
        /// Yields the three fixed places and then every egg place. Entries may be null, and callers
        /// check for that.
        /// </summary>
        static IEnumerable<PenPlace> Places(PenObjects po)
        {
            yield return po.Feed;
            yield return po.Water;
            yield return po.Bed;
            foreach (var egg in po.Eggs)
                yield return egg;
        }

        /// <summary>The pen at a spot that the actor keeps, or 0.</summary>
        public static uint PenAt(Vector2 at, ulong actor)
        {
            // Actor 0 never matches a pen. The first pen in the sim's list order that the actor
            // keeps and whose rectangle holds the point wins, with no reach margin.
            var sim = Husbandry.Sim;
            if (sim == null || actor == 0)
                return 0;
            var pens = sim.PenList;
            for (int i = 0; i < pens.Count; i++)
            {
                var pen = pens[i];
                if (pen.Keeps(actor) && Mathf.Abs(at.x - pen.X) <= pen.W * 0.5f && Mathf.Abs(at.y - pen.Y) <= pen.H * 0.5f)
                    return pen.Id;
            }
            return 0;
        }

        /// <summary>Put an animal into the actor's pen at a spot.</summary>
        public static uint IntoPen(uint animal, Vector2 at, ulong actor)
        {
            var sim = Husbandry.Sim;
            // When no pen is at the spot, 0 is passed as the pen and the sim decides what that
            // means.
            return sim != null ? sim.IntoPen(animal, PenAt(at, actor), actor) : 0;
        }

        /// <summary>A pen's place of a kind; for the nest, an egg (of a kind, if given).</summary>
        public static PenPlace PlaceOf(uint pen, WorkSpot spot, string egg = null)
        {
            // Only pens that already have world objects give places; other pens give null.
            if (_instance == null || !_instance._pens.TryGetValue(pen, out var po))
                return null;
            switch (spot)
            {
                case WorkSpot.FeedTrough:
                    return po.Feed;
                case WorkSpot.WaterTrough:
                    return po.Water;
                case WorkSpot.Bed:
                    return po.Bed;
                case WorkSpot.Nest:
                    // With no egg kind given, the first live egg place is returned; with a kind
                    // given, the first egg place of that kind.
                    foreach (var place in po.Eggs)
                    {
                        if (place != null && (egg == null || place.Egg == egg))
                            return place;
                    }
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>Where a pen's nest is, if the pen is in the world.</summary>
        public static Vector2? NestOf(uint pen)
        {
            // Null when the pen has no world objects yet; otherwise the nest spot set in `PenFor`.
            if (_instance == null || !_instance._pens.TryGetValue(pen, out var po))
                return null;
            return po.Nest;
        }

        // =================================================== bodies

        static HusbandryWorld _instance;
        /// <summary>
        /// `_bodies` and `_ids` map the same pairs both ways and are changed together in `MakeBody`
        /// and `Forget`.
        /// </summary>
        readonly Dictionary<uint, Component> _bodies = new();
        readonly Dictionary<Component, uint> _ids = new();
        /// <summary>
        /// The world objects of each pen, keyed by the sim's pen id and created only by `PenFor`.
        /// </summary>
        readonly Dictionary<uint, PenObjects> _pens = new();
        /// <summary>
        /// Each herd or flock component mapped to the pen it was made for.
        /// </summary>
        readonly Dictionary<Component, uint> _herdPens = new();
        /// <summary>
        /// The last position of a body that has been forgotten. It is used for the next body of
        /// that id and for events after the body is gone.
        /// </summary>
        readonly Dictionary<uint, Vector3> _lastPos = new();
        /// <summary>
        /// The time at which each animal next thinks of walking to a trough, in `Time.time`.
        /// </summary>
        readonly Dictionary<uint, float> _visitAt = new();
        /// <summary>
        /// Ids gathered while a dictionary is enumerated, then removed afterwards, because a
        /// dictionary can't be changed while it is being walked.
        /// </summary>
        readonly List<uint> _scratch = new();
        readonly List<HusbandryEvent> _events = new();
        /// <summary>
        /// The number of eggs laid per owner during the outermost `Apply`, sent as one notice when
        /// that pass ends.
        /// </summary>
        readonly Dictionary<ulong, int> _laid = new();
        static readonly Func<ulong, bool> PresentCheck = Husbandry.Present;

        /// <summary>
        /// NaN marks "no tick yet" for the elapsed-minute sum in `Update`.
        /// </summary>
        double _lastMinute = double.NaN;
        float _tickIn;
        /// <summary>
        /// Set while `QuietKill` strikes a body, so `Broke` doesn't report that kill to the sim.
        /// </summary>
        bool _quiet;
        /// <summary>
        /// Makes sure the warning about unkept XP is logged only once.
        /// </summary>
        bool _xpWarned;
        /// <summary>
        /// True while events are being applied, so a nested `Apply` leaves the laying notices to
        /// the outer pass.
        /// </summary>
        bool _applying;

        /// <summary>How often the sim is ticked, in seconds.</summary>
        public const float TickSeconds = 0.5f;

        /// <summary>
        /// How far a leader may get from the animal they lead before the rope
        /// is let go.
        /// </summary>
        public const float RopeBreaks = 14f;

        // =================================================== feeding

        /// <summary>Whether a chore holds the animal still while it is done.</summary>
        public static bool Holds(ChoreKind kind)
        {
            // Chores in this set keep the animal in place while the player works on it.
            return kind is ChoreKind.Milk or ChoreKind.Shear or ChoreKind.Pluck or ChoreKind.Butcher or ChoreKind.Lead or ChoreKind.Halter;
        }

        /// <summary>The seconds an errand lasts for the time a chore's words say.</summary>
        public static float HoldFor(float seconds)
        {
            // Example: 3 seconds gives 11. A negative time counts as 0 and gives 5.
            return Mathf.Max(0f, seconds) * 2f + 5f;
        }

        /// <summary>
        /// The event-side match for chores that hold an animal, tested against the `Item` string of
        /// a `WorkGo` event.
        /// </summary>
        static bool HoldsFor(string action)
        {
            return action == "Milk" || action == "Shear" || action == "Pluck" || action == "Slaughter" || action == "Lead" || action == "LetGo";
        }

        /// <summary>Hold a beast still, whatever body it is in the world.</summary>
        public static void HoldStill(uint animal, float seconds)
        {
            // A positive time holds the body. Zero or less frees it only when its current errand
            // is a hold, so a visit or a lead is left alone. Bodies of other types are ignored.
            switch (BodyOf(animal))
            {
                case Grazer g:
                    if (seconds > 0) g.Hold(seconds); else if (g.Errand.What == AnimalErrand.Kind.Hold) g.LetGo();
                    break;
                case Swine s:
                    if (seconds > 0) s.Hold(seconds); else if (s.Errand.What == AnimalErrand.Kind.Hold) s.LetGo();
                    break;
                case Fowl f:
                    if (seconds > 0) f.Hold(seconds); else if (f.Errand.What == AnimalErrand.Kind.Hold) f.LetGo();
                    break;
            }
        }

        /// <summary>
        /// Returns false when the body is dead, busy on another errand or of another type. Only
        /// fowl take the `sit` flag.
        /// </summary>
        static bool Send(Component body, Vector2 at, float seconds, bool sit = false)
        {
            switch (body)
            {
                case Grazer g when !g.Dead && !g.Errand.Busy:
                    g.Visit(at, seconds);
                    return true;
                case Swine s when !s.Dead && !s.Errand.Busy:
                    s.Visit(at, seconds);
                    return true;
                case Fowl f when f != null && !f.Errand.Busy:
                    f.Visit(at, seconds, sit);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// In daylight, each animal now and then walks to its pen's feed or
        /// water: to what the pen has when it is not near full, else to the
        /// empty one when it is half or less.
        /// </summary>
        void Wander(HusbandrySim sim)
        {
            // Uses `Time.time`, so the visit timers follow scaled time, unlike the tick.
            float now = Time.time;
            // Nobody goes to the troughs at night.
            float hours = WorldClock.Instance != null ? WorldClock.Instance.Hours : 12f;
            // The clock falls back to noon when it is missing, so animals still wander.
            if (hours is < 6f or >= 19.5f)
                return;

            var animals = sim.AnimalList;
            for (int i = 0; i < animals.Count; i++)
            {
                var a = animals[i];
                // Dead animals, animals on a rope and animals without a live body never wander.
                if (!a.Alive || a.LedBy != 0 || !_bodies.TryGetValue(a.Id, out var body) || body == null)
                    continue;
                if (!_visitAt.TryGetValue(a.Id, out float at))
                {
                    // Stagger first thoughts - a spawned herd doesn't walk as one.
                    _visitAt[a.Id] = now + 5f + a.Seed % 40;
                    continue;
                }
                if (now < at)
                    continue;
                // Later visits come every 40 to 89 seconds, taken from other seed bits. Example: a
                // seed whose bits 8 and up come to 130 waits 40 + 30 = 70 seconds.
                _visitAt[a.Id] = now + 40f + (a.Seed >> 8) % 50;
                var pen = sim.Pen(a.Pen);
                if (pen == null || !_pens.TryGetValue(pen.Id, out var po))
                    continue;

                // A pen counts as fed when it holds feed units or has an open bundle in use.
                bool fed = pen.FeedUnits > 0 || pen.Open.Count > 0;
                // Feed comes before water while both are on offer and the animal is below 92.
                // Failing that, below 50, it walks to an empty feed trough and then to an empty
                // water trough. The seed shifts the spot and the length of the stay.
                if (fed && a.Hunger < 92 && po.Feed != null)
                    Send(body, Near(po.Feed.WorkPoint, a.Seed), 6f + a.Seed % 5);
                else if (pen.Water > 0 && a.Thirst < 92 && po.Water != null)
                    Send(body, Near(po.Water.WorkPoint, a.Seed), 4f + a.Seed % 3);
                else if (!fed && a.Hunger < 50 && po.Feed != null)
                    Send(body, Near(po.Feed.WorkPoint, a.Seed), 8f);
                else if (pen.Water <= 0 && a.Thirst < 50 && po.Water != null)
                    Send(body, Near(po.Water.WorkPoint, a.Seed), 8f);
            }
        }

        static Vector2 Near(Vector2 at, ulong seed)
        {
            // The ulong `seed % 9 - 4` wraps below zero, but the cast to long brings it back into
            // -4..4, which gives x offsets of -0.44 to 0.44. The y offset lies between -0.22 and
            // -0.32. Example: seed 20 gives (-0.22, -0.27).
            return at + new Vector2((long)(seed % 9 - 4) * 0.11f, -0.22f - (seed >> 4) % 3 * 0.05f);
        }

        /// <summary>
        /// A led animal follows whoever leads it; a leader gone, dead or too
        /// far away lets it go.
        /// </summary>
        void Ropes(HusbandrySim sim)
        {
            // Runs each tick, so a led animal is checked against its leader twice a second.
            var animals = sim.AnimalList;
            for (int i = 0; i < animals.Count; i++)
            {
                var a = animals[i];
                if (a.LedBy == 0)
                    continue;
                // The leader is looked up as a player body, by the actor id stored in `LedBy`.
                var leader = RP.Husbandry.Glue.Husbandry.BodyOf(a.LedBy);
                var body = BodyOf(a.Id);
                // The distance limit is 14 units, the same value as `RopeBreaks`, compared in
                // squared form.
                if (leader == null || !leader.IsAlive || body == null ||
                    ((Vector2)leader.transform.position - (Vector2)body.transform.position).sqrMagnitude > 14f * 14f)
                {
                    // The rope's end went - the leader died or walked off.
                    sim.Unlead(a.LedBy);
                    continue;
                }
                // Follow is a no-op when the body is already led, so repeating it each tick
                // doesn't restart the errand.
                Follow(body, leader.transform);
            }
        }

        /// <summary>Set a grazer or swine following its leader, unless it already is.</summary>
        static void Follow(Component body, Transform leader)
        {
            // Fowl and other bodies can't be led and are left alone.
            switch (body)
            {
                case Grazer g:
                    if (!g.Errand.Led)
                        g.Follow(leader);
                    break;
                case Swine s:
                    if (!s.Errand.Led)
                        s.Follow(leader);
                    break;
            }
        }

        /// <summary>
        /// Lets go only of a body whose errand is a lead, so a hold or a visit isn't cut short.
        /// </summary>
        static void Unrope(Component body)
        {
            switch (body)
            {
                case Grazer g:
                    if (g.Errand.Led)
                        g.LetGo();
                    break;
                case Swine s:
                    if (s.Errand.Led)
                        s.LetGo();
                    break;
            }
        }

        /// <summary>
        /// Destroys every body and pen root and empties the maps. `_lastPos` is kept, so bodies
        /// remade after a rebuild start where the old ones were.
        /// </summary>
        void Clear()
        {
            foreach (var body in _bodies.Values)
            {
                if (body != null)
                    Destroy(body.gameObject);
            }
            foreach (var p in _pens.Values)
            {
                if (p.Root != null)
                    Destroy(p.Root);
            }
            _bodies.Clear();
            _ids.Clear();
            _pens.Clear();
            _herdPens.Clear();
            _visitAt.Clear();
        }

        /// <summary>
        /// Make the world match the sim: each pen's feed, water, bedding and
        /// eggs shown, a body for every animal, and nothing left of animals or
        /// pens the sim no longer has.
        /// </summary>
        void Sync()
        {
            // Pens go first, because `MakeBody` needs `PenFor` and `HerdFor` to have set up the
            // pen objects and herds.
            var sim = Husbandry.Sim;
            if (sim == null)
                return;
            var cfg = sim.Config;
            var pens = sim.PenList;
            for (int i = 0; i < pens.Count; i++)
            {
                var pen = pens[i];
                var po = PenFor(sim, pen);
                // The feed trough shows one more unit while a bundle is open, scaled against
                // `FeedBundles`. The second argument, muck, is 0 for the troughs.
                if (po.Feed != null) po.Feed.Show(PenArt.Level(pen.FeedUnits + (pen.Open.Count > 0 ? 1 : 0), cfg.FeedBundles), 0);
                if (po.Water != null) po.Water.Show(PenArt.Level(pen.Water, cfg.WaterUnits), 0);
                if (po.Bed != null) po.Bed.Show(PenArt.StrawLevel(pen.Bedding, pen.BeddingLeft, cfg.BeddingMinutesPerUnit), PenArt.MuckLevel(pen.Muck, cfg.MuckOutAbove, cfg.MuckComfortAbove));
                Eggs(pen, po);
            }

            var animals = sim.AnimalList;
            for (int i = 0; i < animals.Count; i++)
            {
                // An animal gets a body when it has none or its old body was destroyed. `MakeBody`
                // may still decline, and it is retried on each sync.
                if (!_bodies.TryGetValue(animals[i].Id, out var body) || body == null)
                    MakeBody(sim, animals[i]);
            }
            _scratch.Clear();
            // Bodies whose animal is gone from the sim are collected first and then removed,
            // destroying their objects.
            foreach (var kv in _bodies)
            {
                if (sim.Animal(kv.Key) == null)
                    _scratch.Add(kv.Key);
            }
            foreach (uint id in _scratch)
                Forget(id, true);

            _scratch.Clear();
            // Pen objects the sim no longer has are destroyed with all their children, herds and
            // any bodies under them.
            foreach (uint id in _pens.Keys)
            {
                if (sim.Pen(id) == null)
                    _scratch.Add(id);
            }
            foreach (uint id in _scratch)
            {
                if (_pens[id].Root != null)
                    Destroy(_pens[id].Root);
                _pens.Remove(id);
            }
        }

        /// <summary>
        /// Ordinal comparer: egg kinds are matched as exact strings.
        /// </summary>
        readonly Dictionary<string, int> _eggCount = new(StringComparer.Ordinal);

        /// <summary>
        /// Show a pen's nest eggs: one place per egg the sim holds, less those
        /// still hidden under a laying hen, set in a small spiral round the nest.
        /// </summary>
        void Eggs(PenRecord pen, PenObjects po)
        {
            // Hidden entries are times in `Time.time` until which a just-laid egg stays unseen.
            // Expired ones are dropped first.
            float now = Time.time;
            for (int i = po.Hidden.Count - 1; i >= 0; i--)
            {
                if (po.Hidden[i] <= now)
                    po.Hidden.RemoveAt(i);
            }

            // Starts from the sim's egg count per kind; existing places then use up these counts.
            _eggCount.Clear();
            foreach (var kv in pen.Nest)
                _eggCount[kv.Key] = kv.Value;

            int hidden = po.Hidden.Count;
            // Walks backwards so that `RemoveAt` doesn't skip entries. A place beyond its kind's
            // count is destroyed, and the rest lower the count still to show.
            for (int i = po.Eggs.Count - 1; i >= 0; i--)
            {
                var egg = po.Eggs[i];
                if (egg == null)
                {
                    po.Eggs.RemoveAt(i);
                    continue;
                }
                int left = _eggCount.TryGetValue(egg.Egg, out int have) ? have : 0;
                if (left <= 0)
                {
                    Destroy(egg.gameObject);
                    po.Eggs.RemoveAt(i);
                }
                else
                    _eggCount[egg.Egg] = left - 1;
            }

            // New places carry the spiral index on from the existing count, so they sit further
            // out than eggs already shown.
            int made = po.Eggs.Count;
            foreach (var kv in pen.Nest)
            {
                int left = _eggCount.TryGetValue(kv.Key, out int have) ? have : 0;
                for (int n = 0; n < left; n++)
                {
                    // Each hidden egg holds back one new place, across kinds in the order the nest
                    // lists them. Example: 3 eggs of one kind, 1 place shown and 1 hidden makes 1
                    // new place, so 2 are shown.
                    if (hidden > 0)
                    {
                        hidden--;
                        continue;
                    }
                    Vector2 place = po.Nest + EggOffset(made++);
                    po.Eggs.Add(PenPlace.Make(po.Root.transform, pen.Id, WorkSpot.Nest, place, false, kv.Key));
                }
            }
        }

        static Vector2 EggOffset(int i)
        {
            // A small spiral, so they don't pile on one spot.
            float a = i * 2.4f;
            // The angle steps by 2.4 radians and the radius grows with the square root, while y is
            // halved. Example: i=0 gives about (0.038, 0), and i=1 about (-0.059, 0.027).
            float r = 0.07f * Mathf.Sqrt(i + 0.3f);
            return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r * 0.5f);
        }

        /// <summary>
        /// `destroy` false forgets a body but leaves its object in the scene. The position is saved
        /// either way, so a later body or event can use it.
        /// </summary>
        void Forget(uint id, bool destroy)
        {
            if (_bodies.TryGetValue(id, out var body))
            {
                if (body != null)
                {
                    _lastPos[id] = body.transform.position;
                    _ids.Remove(body);
                    if (destroy)
                        Destroy(body.gameObject);
                }
                _bodies.Remove(id);
            }
            _visitAt.Remove(id);
        }

        static bool WantsRack(HusbandrySim sim, PenRecord pen)
        {
            var animals = sim.AnimalList;
            for (int i = 0; i < animals.Count; i++)
            {
                // Any living animal with a grazer body in the pen makes the pen feed from a rack.
                if (animals[i].Pen == pen.Id && animals[i].Alive && sim.KindOf(animals[i])?.Body == "grazer")
                    return true;
            }
            return false;
        }

        PenObjects PenFor(HusbandrySim sim, PenRecord pen)
        {
            bool rack = WantsRack(sim, pen);
            // An existing pen is reused only while its root object is alive; otherwise its objects
            // are made anew and replace the map entry.
            if (_pens.TryGetValue(pen.Id, out var po) && po.Root != null)
            {
                // A pen with grazers feeds from a rack, any other from a
                // trough: swap it when the pen's stock changes.
                if (po.Feed != null && po.Feed.Rack != rack)
                {
                    Destroy(po.Feed.gameObject);
                    po.Feed = PenPlace.Make(po.Root.transform, pen.Id, WorkSpot.FeedTrough, FeedAt(pen), rack, null);
                }
                return po;
            }

            // The root sits at the pen's centre under this object. Every place, herd and egg is
            // made under it, so destroying the root removes them all.
            po = new PenObjects { Root = new GameObject("Pen " + pen.Key) };
            po.Root.transform.SetParent(transform, false);
            po.Root.transform.position = new Vector3(pen.X, pen.Y, 0);
            var shelter = new GameObject("Shelter");
            shelter.transform.SetParent(po.Root.transform, false);
            // Shelter and bed share the spot 0.3 of the height above the centre, and the herds use
            // the shelter as their home point.
            shelter.transform.localPosition = new Vector3(0, pen.H * 0.3f, 0);
            po.Shelter = shelter.transform;
            po.Feed = PenPlace.Make(po.Root.transform, pen.Id, WorkSpot.FeedTrough, FeedAt(pen), rack, null);
            // The water trough sits 2.6 in from the pen's lower-left corner, and the feed 1.1 in;
            // both are 0.55 up.
            po.Water = PenPlace.Make(po.Root.transform, pen.Id, WorkSpot.WaterTrough, new Vector3(pen.X - pen.W * 0.5f + 2.6f, pen.Y - pen.H * 0.5f + 0.55f, 0), false, null);
            po.Bed = PenPlace.Make(po.Root.transform, pen.Id, WorkSpot.Bed, new Vector3(pen.X, pen.Y + pen.H * 0.3f, 0), false, null);
            // The nest is toward the upper right, at 0.3 of the width and height from the centre.
            po.Nest = new Vector2(pen.X + pen.W * 0.3f, pen.Y + pen.H * 0.3f);
            _pens[pen.Id] = po;
            return po;
        }

        static Vector3 FeedAt(PenRecord pen)
        {
            return new Vector3(pen.X - pen.W * 0.5f + 1.1f, pen.Y - pen.H * 0.5f + 0.55f, 0);
        }

        /// <summary>
        /// Each pen has one herd per species, reused while it lives. A destroyed herd is made
        /// again.
        /// </summary>
        Component HerdFor(HusbandrySim sim, PenRecord pen, KindDef k)
        {
            var po = PenFor(sim, pen);
            if (po.Herds.TryGetValue(k.Species, out var flock) && flock != null)
                return flock;

            var go = new GameObject("Herd " + k.Species);
            go.transform.SetParent(po.Root.transform, false);
            // Half the longer side, and at least 2. Example: a 10 by 6 pen roams 5. Fowl are then
            // clamped to 1..25 and grazers raised to at least 3.
            float roam = Mathf.Max(2f, Mathf.Max(pen.W, pen.H) * 0.5f);
            switch (k.Body)
            {
                case "swine":
                {
                    var herd = go.AddComponent<SwineHerd>();
                    // The herd's own counts are set to zero; its members are added one by one by
                    // `MakeBody`.
                    herd.sows = herd.boars = herd.young = 0;
                    herd.roam = roam;
                    herd.sty = po.Shelter;
                    // The seed is the pen id plus one.
                    herd.seed = (int)pen.Id + 1;
                    flock = herd;
                    break;
                }
                case "fowl":
                {
                    var coop = go.AddComponent<FowlFlock>();
                    coop.birds = k.Species == "duck" ? FowlFlock.Birds.Ducks : k.Species == "goose" ? FowlFlock.Birds.Geese : FowlFlock.Birds.Chickens;
                    coop.females = coop.males = 0;
                    coop.roam = Mathf.Clamp(roam, 1f, 25f);
                    coop.roost = po.Shelter;
                    coop.seed = (int)pen.Id + 1;
                    flock = coop;
                    break;
                }
                // Every other body kind gets a grazer flock; goats and cattle are told apart by
                // species.
                default:
                {
                    var herd = go.AddComponent<GrazerFlock>();
                    herd.females = herd.males = herd.young = 0;
                    herd.goats = k.Species == "goat";
                    herd.cattle = k.Species == "cattle" ? GrazerFlock.Herd.Village : GrazerFlock.Herd.None;
                    herd.roam = Mathf.Max(3f, roam);
                    herd.fold = po.Shelter;
                    herd.seed = (int)pen.Id + 1;
                    flock = herd;
                    break;
                }
            }
            // Registered both under the pen's species key and in `_herdPens`, so `Knows` and
            // `Released` can find the pen.
            po.Herds[k.Species] = flock;
            _herdPens[flock] = pen.Id;
            return flock;
        }

        static string LookFor(AnimalRecord a, string sheet, string folder)
        {
            // A look already on the record is kept, so an animal looks the same each time its body
            // is remade.
            if (!string.IsNullOrEmpty(a.Look))
                return a.Look;
            var art = FowlArt.Of(sheet, folder);
            var looks = art?.looks;
            // With looks found, one is picked by the seed, for example seed 7 out of 3 looks picks
            // index 1. With none, the record's look stays null.
            a.Look = looks is { Length: > 0 } ? looks[(int)(a.Seed % (ulong)looks.Length)] : null;
            return a.Look;
        }

        Vector3 SpotFor(AnimalRecord a, PenRecord pen)
        {
            // The saved spot from `Forget` wins, so a grown or regrouped animal reappears where
            // the old body was.
            if (_lastPos.TryGetValue(a.Id, out var spot))
                return spot;
            var mother = BodyOf(a.Mother);
            if (mother != null)
                return mother.transform.position + new Vector3((long)((a.Seed >> 8) % 7 - 3) * 0.1f, (long)((a.Seed >> 16) % 5 - 2) * 0.05f, 0);
            // Failing both, a seed point within the central 60% of the pen: dx and dy lie in
            // -0.5..0.499, scaled by 0.6 of the size.
            float dx = (a.Seed >> 4) % 1000 / 1000f - 0.5f;
            float dy = (a.Seed >> 20) % 1000 / 1000f - 0.5f;
            return new Vector3(pen.X + dx * pen.W * 0.6f, pen.Y + dy * pen.H * 0.6f, 0);
        }

        void MakeBody(HusbandrySim sim, AnimalRecord a)
        {
            var k = sim.KindOf(a);
            var pen = sim.Pen(a.Pen);
            // Horse bodies and animals lacking a kind or a pen get no body here.
            if (k == null || pen == null || k.Body == "horse")
                return;

            var herd = HerdFor(sim, pen, k);
            Vector3 spot = SpotFor(a, pen);
            // Masks to 31 bits, so the seed is a non-negative int.
            int seed = (int)(a.Seed & 0x7fffffff);
            Component body = null;
            switch (k.Body)
            {
                // A kind string that isn't a name of the body's breed enum leaves `body` null, and
                // the animal is retried on the next sync.
                case "swine" when System.Enum.TryParse(a.Kind, out SwineKind breed):
                {
                    var herd2 = (SwineHerd)herd;
                    var s = Swine.Make(herd2, breed, LookFor(a, SwineBreed.Of(breed).sheet, "Beasts"), spot, seed, BodyOf(a.Mother) as Swine);
                    herd2.members.Add(s);
                    body = s;
                    break;
                }
                case "fowl" when System.Enum.TryParse(a.Kind, out FowlKind bird):
                {
                    var herd2 = (FowlFlock)herd;
                    var f = Fowl.Make(herd2, bird, LookFor(a, FowlBreed.Of(bird).sheet, "Fowl"), spot, seed);
                    herd2.members.Add(f);
                    body = f;
                    break;
                }
                case "grazer" when System.Enum.TryParse(a.Kind, out GrazerKind beast):
                {
                    var herd2 = (GrazerFlock)herd;
                    var g = Grazer.Make(herd2, beast, LookFor(a, GrazerBreed.Of(beast).sheet, "Beasts"), spot, seed, BodyOf(a.Mother) as Grazer);
                    herd2.members.Add(g);
                    body = g;
                    break;
                }
            }
            if (body == null)
                return; // not set up yet - the next sync tries again

            _bodies[a.Id] = body;
            _ids[body] = a.Id;
            // The saved spot is used up, so a later remake starts from this body's own last place.
            _lastPos.Remove(a.Id);
            AnimalTag.Add(body.gameObject, a.Id, a.Kind);
            // The id is copied to a local for the closure, so the handler reports this animal and
            // not whatever `a` refers to later.
            uint id = a.Id;
            // Only bodies that can be broken are tied back to the sim; a kill in the world then
            // goes through `Broke`.
            if (body.TryGetComponent<Breakable>(out var breaks))
            {
                breaks.Broke += (b, way) =>
                {
                    _ = way;
                    Broke(id, b);
                };
                if (!a.Alive)
                {
                    // A dead animal's body is made dead, without the noise of a kill.
                    QuietKill(breaks);
                    if (a.Stage == AnimalStage.Skinned)
                        Raw(body);
                }
            }
        }

        static void Raw(Component body)
        {
            var flesh = body != null ? body.transform.Find("Body") : null;
            if (flesh != null && flesh.TryGetComponent<SpriteRenderer>(out var sr))
                sr.color = CarcassTag.Raw;
        }

        /// <summary>
        /// Strikes with more than the body's health, so it breaks. The flag keeps `Broke` from
        /// telling the sim again.
        /// </summary>
        void QuietKill(Breakable breaks)
        {
            if (breaks == null || breaks.Broken)
                return;
            _quiet = true;
            try
            {
                var at = (Vector2)breaks.transform.position;
                breaks.Hit(breaks.health + 1000f, at, at + Vector2.left * 0.5f, breaks.ground.y, 99f, int.MinValue + 7, WoundKind.Cut, null, null);
            }
            finally
            {
                _quiet = false;
            }
        }

        void Broke(uint id, Breakable b)
        {
            var sim = Husbandry.Sim;
            // Kills by `QuietKill` are ignored here, because the sim already has the animal dead.
            if (_quiet || sim == null)
                return;
            // With no known striker, the living player nearest the blow within 3 units is blamed;
            // there may be none.
            var who = b.LastBy != null ? b.LastBy : Nearest(b.LastFrom, 3f);
            sim.Killed(id, Husbandry.ActorOf(who));
            // Act on the kill now, not at the next tick.
            Flush();
        }

        static Player.Character Nearest(Vector2 at, float most)
        {
            Player.Character best = null;
            float far = most * most;
            foreach (var p in Player.Character.All)
            {
                if (p == null || !p.IsAlive)
                    continue;
                float d = ((Vector2)p.transform.position - at).sqrMagnitude;
                // Strict less-than: a player exactly at the limit isn't chosen, and on a tie the
                // first one found stays.
                if (d < far)
                {
                    far = d;
                    best = p;
                }
            }
            return best;
        }

        // =================================================== apply

        static Drops.Body DropBodyOf(Component c) => c switch
        {
            Swine s => s.DropBody,
            Grazer g => g.DropBody,
            Fowl f => f.DropBody,
            _ => default,
        };

        /// <summary>
        /// Act on the sim's events; the eggs laid are told to each owner once,
        /// at the end of the outermost pass.
        /// </summary>
        void Apply(List<HusbandryEvent> events)
        {
            // A nested pass keeps the outer one's batch.
            bool outer = !_applying;
            _applying = true;
            try
            {
                ApplyAll(events);
            }
            finally
            {
                if (outer)
                    _applying = false;
            }

            // Each owner's eggs, in one notice.
            if (outer && _laid.Count > 0)
            {
                foreach (var kv in _laid)
                    Husbandry.Tell(kv.Key, new HusbandryNotice { Kind = HusbandryEventKind.Laid, Count = kv.Value });
                _laid.Clear();
            }
        }

        /// <summary>
        /// Where an event happened: the animal's body, where it was last seen,
        /// or its pen.
        /// </summary>
        Vector3 WhereOf(HusbandryEvent e, Component body)
        {
            // Falls back to the saved spot, then the pen root, then the origin.
            if (body != null)
                return body.transform.position;
            if (e.Animal != 0 && _lastPos.TryGetValue(e.Animal, out var at))
                return at;
            return e.Pen != 0 && _pens.TryGetValue(e.Pen, out var p) && p.Root != null ? p.Root.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Where a dropped item lands: at its actor if they have a slot, beside
        /// the pen's feed trough, at the actor, or where the event was; false
        /// when there is no such place.
        /// </summary>
        bool DroppedAt(HusbandryEvent e, Vector3 at, out Vector3 spot)
        {
            // An actor with a body and a slot gets the item at their feet. Next comes beside the
            // pen's feed trough, then any actor body, then the event's spot.
            var who = Husbandry.BodyOf(e.Actor);
            if (who != null && Husbandry.SlotOf(e.Actor) != null)
            {
                spot = who.transform.position;
                return true;
            }
            var trough = e.Pen != 0 ? PlaceOf(e.Pen, WorkSpot.FeedTrough) : null;
            if (trough != null)
            {
                spot = trough.transform.position + new Vector3(0.35f, -0.25f, 0f);
                return true;
            }
            if (who != null)
            {
                spot = who.transform.position;
                return true;
            }
            spot = at;
            // False only when there is no actor body and no trough, and the event names neither a
            // pen nor an animal, so nothing is spawned.
            return e.Pen != 0 || e.Animal != 0;
        }

        void ApplyAll(List<HusbandryEvent> events)
        {
            for (int i = 0; i < events.Count; i++)
            {
                var e = events[i];
                // Every event is raised to listeners before any world effect.
                Husbandry.Raise(e);
                // Laying is told once per pass, all of an owner's eggs
                // together; every other notice at once.
                if (HusbandryNotice.Of(e, out var note))
                {
                    if (e.Kind == HusbandryEventKind.Laid)
                        _laid[e.Owner] = (_laid.TryGetValue(e.Owner, out int n) ? n : 0) + note.Count;
                    else
                        Husbandry.Tell(e.Owner, note);
                }

                // Looked up once per event; events like Gone and Grew drop the body from the maps,
                // so later events find none.
                Component body = BodyOf(e.Animal);
                var at = WhereOf(e, body);

                switch (e.Kind)
                {
                    case HusbandryEventKind.Given:
                    case HusbandryEventKind.Taken:
                    case HusbandryEventKind.Milked:
                    case HusbandryEventKind.Sheared:
                    case HusbandryEventKind.Plucked:
                    case HusbandryEventKind.Collected:
                    case HusbandryEventKind.Conceived:
                    case HusbandryEventKind.Born:
                    case HusbandryEventKind.Changed:
                    case HusbandryEventKind.Starving:
                        break;
                    case HusbandryEventKind.WorkGo:
                        // The event's count is taken in tenths of a second. Example: 30 gives 3
                        // seconds and a hold of 11.
                        if (body != null && HoldsFor(e.Item))
                            HoldStill(e.Animal, HoldFor(e.Count / 10f));
                        break;
                    case HusbandryEventKind.Died:
                        // The sim has it dead already; the body falls where it was.
                        if (body != null && body.TryGetComponent<Breakable>(out var dying))
                            QuietKill(dying);
                        break;
                    case HusbandryEventKind.Gone:
                        // A fowl's broken body stays where it fell; any other goes.
                        bool down = body is Fowl && body.TryGetComponent<Breakable>(out var fallen) && fallen.Broken;
                        // The body is no longer tracked either way, so a fowl carcass stays behind
                        // as a plain object.
                        Forget(e.Animal, !down);
                        break;
                    case HusbandryEventKind.Grew:
                        // Destroyed so that the next sync makes a body for the new stage at the
                        // saved spot.
                        Forget(e.Animal, true);
                        break;
                    case HusbandryEventKind.Ate:
                        if (body != null && _pens.TryGetValue(e.Pen, out var po) && po.Feed != null)
                            Send(body, Near(po.Feed.WorkPoint, e.Animal * 2654435761UL), 7f);
                        break;
                    case HusbandryEventKind.Drank:
                        if (body != null && _pens.TryGetValue(e.Pen, out var po2) && po2.Water != null)
                            Send(body, Near(po2.Water.WorkPoint, e.Animal * 2654435761UL), 4f);
                        break;
                    case HusbandryEventKind.Laid:
                        if (!_pens.TryGetValue(e.Pen, out var po3))
                            break;
                        // With a body, the egg stays hidden for 16 seconds. Without one, the entry
                        // expires at the next `Eggs` call.
                        po3.Hidden.Add(Time.time + (body != null ? 16f : 0f));
                        // The egg stays hidden under the hen a while; she goes
                        // to sit on the nest.
                        if (body != null)
                            Send(body, po3.Nest, RopeBreaks, true);
                        break;
                    case HusbandryEventKind.Leading:
                    {
                        var leader = Husbandry.BodyOf(e.Actor);
                        if (body != null && leader != null)
                            Follow(body, leader.transform);
                        break;
                    }
                    case HusbandryEventKind.Released:
                        if (body != null)
                        {
                            Unrope(body);
                            // An animal let go in another pen than its herd's
                            // is remade by the next sync under that pen's herd.
                            Component led = body switch
                            {
                                Grazer g => g.flock,
                                Swine s => s.herd,
                                _ => null,
                            };
                            // A herd of grazers or swine registered for another pen means the body
                            // is destroyed here and rebuilt by the next sync under the new pen's
                            // herd.
                            if (led != null && _herdPens.TryGetValue(led, out uint was) && was != e.Pen)
                                Forget(e.Animal, true);
                        }
                        break;
                    case HusbandryEventKind.Skinned:
                        if (body != null)
                        {
                            // The skinning drops fall at the body and the body is tinted raw.
                            Drops.Fall(DropBodyOf(body), at, Vector2.down, DropTable.When.Skinned, 0.3f);
                            Raw(body);
                        }
                        break;
                    case HusbandryEventKind.Butchered:
                        if (body != null)
                            Drops.Fall(DropBodyOf(body), at, Vector2.down, DropTable.When.Butchered, 0.3f);
                        // Besides the drop table, the sim can name an item and a count to spawn at
                        // the event's spot.
                        if (!string.IsNullOrEmpty(e.Item) && e.Count > 0)
                            WorldItems.Spawn(RpItemRegistry.Item(e.Item), e.Count, at, default, default);
                        break;
                    case HusbandryEventKind.Dropped:
                        if (DroppedAt(e, at, out var spot))
                            WorldItems.Spawn(RpItemRegistry.Item(e.Item), e.Count, spot, default, default);
                        break;
                    case HusbandryEventKind.Theft:
                    {
                        var taker = Husbandry.BodyOf(e.Actor);
                        // Reported only when the taker has a body; the owner's body may be null.
                        // The value is cast to int.
                        if (taker != null)
                            Law.Justice.Report(Law.Offence.Theft, taker, Husbandry.BodyOf(e.Owner), (Vector2)at, (int)e.Value, null);
                        UnityEngine.Debug.Log($"[RP] husbandry: {e.Item} of {e.Owner} (animal #{e.Animal}, pen #{e.Pen}) taken by {e.Actor} - theft, {e.Value} d");
                        break;
                    }
                    case HusbandryEventKind.Harmed:
                        UnityEngine.Debug.Log($"[RP] husbandry: {e.Item} #{e.Animal} of {e.Owner} hurt {e.Actor} ({e.Value})");
                        break;
                }

                // Logged once, when an XP event arrives and no skill keeper is set.
                if (e.Kind == HusbandryEventKind.Xp && Husbandry.World == null && SkillBook.Process == null && !_xpWarned)
                {
                    _xpWarned = true;
                    UnityEngine.Debug.Log("[RP] husbandry: XP is not kept - the RP world's skills were not handed to Husbandry.Begin");
                }
            }
        }

        /// <summary>
        /// The world objects of one pen. Root owns all the others. Hidden holds the times until
        /// which new eggs stay unseen, and Herds is keyed by species.
        /// </summary>
        sealed class PenObjects
        {
            public GameObject Root;
            public Transform Shelter;
            public PenPlace Feed;
            public PenPlace Water;
            public PenPlace Bed;
            public Vector2 Nest;
            public readonly List<PenPlace> Eggs = new();
            public readonly List<float> Hidden = new();
            public readonly Dictionary<string, Component> Herds = new(StringComparer.Ordinal);
        }
    }
}
