using System;
using System.Collections.Generic;
using Environment;
using Net.Items;
using Net.Wire;
using Player;
using RP.Items;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RP.Hunt
{
    /// <summary>
    /// Fishing: casting into a stretch of water, waiting, and what comes up.
    ///
    /// All of it is decided here, on the server: the catch is rolled when the line is thrown, and the
    /// bait, the hooks and the catch are settled when the cast is finished.
    /// </summary>
    public static class Fishing
    {
        /// <summary>The tackle it takes to fish: hooks and a horsehair line.</summary>
        public const string Hooks = "FishHooks";
        public const string Line = "HorsehairLine";

        /// <summary>The reach of a cast.</summary>
        public const float Reach = 6.5f;

        /// <summary>How deep the water under a cast has to be.</summary>
        public const float Deep = 0.3f;

        /// <summary>Sessions still open on the server, by player.</summary>
        static readonly Dictionary<Character, Session> Sessions = new Dictionary<Character, Session>();
        static readonly List<Character> Gone = new List<Character>();

        /// <summary>How many casts each player's current bait has served, by player and bait.  Counted
        /// here, on the server, because a client's count could be anything it pleased to send.</summary>
        readonly static Dictionary<(Character, string), int> Used = new Dictionary<(Character, string), int>();

        static readonly System.Random Dice = new System.Random();

        /// <summary>
        /// This runs before a scene loads, so statics do not carry over between play sessions.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Sessions.Clear();
            Used.Clear();
        }

        /// <summary>An open cast on the server.</summary>
        public sealed class Session
        {
            public Character Who;
            public Vector2 At;
            public string Bait;
            /// <summary>The lord whose water this is, for the poached mark.</summary>
            public string Lord;
            /// <summary>Fishing here without leave.</summary>
            public bool Poaching;
            public Catch Catch;
            public int Seed;
            public float Started;
            public bool Seen;
        }

        public static bool IsFishing(Character who)
        {
            return who != null && Sessions.ContainsKey(who);
        }

        public static Session Of(Character who)
        {
            return who != null && Sessions.TryGetValue(who, out var s) ? s : null;
        }

        /// <summary>Deep enough to cast into, and not the marsh — a marsh is a growth, not a bank.</summary>
        public static bool Fishable(Vector2 at)
        {
            WaterArea.Kind kind;

            return WaterArea.Beneath(at, out kind) >= Deep && kind != WaterArea.Kind.Marsh;
        }

        public static Water WaterAt(Vector2 at)
        {
            WaterArea.Kind kind;
            var depth = WaterArea.Beneath(at, out kind);

            // Any non-default kind fishes as a pond; plain water goes by depth, and under 0.6 is a
            // brook.
            if (kind != default(WaterArea.Kind)) return Water.Pond;
            return depth < 0.6f ? Water.Brook : Water.River;
        }

        /// <summary>Whether they carry hook and line at all, with the first kind of bait found in their
        /// bag, or null if they have none.</summary>
        public static bool Tackled(CharacterInventory bag, out string bait)
        {
            bait = null;
            // True with a null bait means tackle but no bait, and Begin tells the two apart.
            if (bag == null || bag.AmountOf(Item(Hooks)) == 0u || bag.AmountOf(Item(Line)) == 0u) return false;
            foreach (var id in FishBook.Baits)
            {
                var it = Item(id);
                if (it != null && bag.AmountOf(it) > 0u) { bait = id; break; }
            }
            return true;
        }

        public static ItemData Item(string id)
        {
            return RP.Glue.RpItemRegistry.Item(id);
        }

        public static byte Begin(Character who, Vector2 at, out Session session)
        {
            session = null;
            // The order of these checks decides which message is sent when several apply.
            if (!Preserve.On || who == null || !who.IsAlive) return FishWords.NotHere;
            if (Sessions.ContainsKey(who)) return FishWords.Busy;
            if (Vector2.Distance(who.transform.position, at) > 7f) return FishWords.TooFar;
            if (!Fishable(at)) return FishWords.NoWater;

            if (!Tackled(CharacterInventory.Of(who), out var bait)) return FishWords.NoTackle;
            if (bait == null) return FishWords.NoBait;

            World.WorldClock clock = World.WorldClock.Instance;
            var hour = clock != null ? clock.Hours : 12f;
            var rain = World.WeatherSystem.Instance != null ? World.WeatherSystem.Instance.Rain : 0f;
            int seed;
            // Dice is shared, hence the lock. The session keeps the seed, which alone drives the
            // catch roll.
            lock (Dice) seed = Dice.Next(1, int.MaxValue);
            var roll = new System.Random(seed);

            // Who owns this water, and whether this player may fish it.
            var marked = Preserve.MayTake(who, at, Quarry.Fish, out var lord);

            session = new Session
            {
                Who = who,
                At = at,
                Bait = bait,
                Lord = lord,
                Poaching = !marked,
                Seed = seed,
                Started = Time.unscaledTime,
                Catch = FishBook.Roll(WaterAt(at), FishBook.BaitOf(bait), hour, rain, roll),
            };
            Sessions[who] = session;
            Prune();
            return FishWords.None;
        }

        /// <summary>Returns the <see cref="FishWords"/> code the client turns into words.  Bait is eaten
        /// here and nowhere else, so a client cannot fish for free.</summary>
        public static byte Finish(Character who, Cast outcome)
        {
            // The session is removed first, so a second Finish for the same cast returns None and
            // spends nothing.
            if (!Sessions.TryGetValue(who, out var session)) return FishWords.None;
            Sessions.Remove(who);

            // A dead or null player gets nothing, but the session is still closed.
            if (who == null || !who.IsAlive) return FishWords.None;
            var bag = CharacterInventory.Of(who);

            // A landing with nothing on the hook, or sooner than the fight could have taken, is a miss.
            var now = Time.unscaledTime - session.Started;
            // With a bite after 10 s, a landing must come at least (10 + 1.2) × 0.8 = 8.96 s after
            // the cast.
            if (outcome == Cast.Landed && (session.Catch.None || now < (session.Catch.BiteAfter + 1.2f) * 0.8f))
                outcome = Cast.Missed;

            // Every end after a bite takes the bait. A miss takes it only once the bite's time has
            // passed, and an Empty cast never does.
            var took = outcome == Cast.Landed || outcome == Cast.Snapped || outcome == Cast.Slipped
                || (outcome == Cast.Missed && !session.Catch.None && now >= session.Catch.BiteAfter);
            if (took) SpendBait(who, bag, session.Bait);

            switch (outcome)
            {
                case Cast.Landed: Land(who, bag, session); return FishWords.Landed;
                // A snapped line also costs a hook.
                case Cast.Snapped: Spend(bag, Hooks); return FishWords.Snapped;
                case Cast.Slipped: return FishWords.Slipped;
                case Cast.Empty: return FishWords.Empty;
                default: return took ? FishWords.BaitTaken : FishWords.Missed;
            }
        }

        /// <summary>Drops a player's line if they have one — walking off, or a disconnect: no catch and no spoils.</summary>
        public static void Cancel(Character who)
        {
            if (who != null) Sessions.Remove(who);
        }

        static void Land(Character who, CharacterInventory bag, Session s)
        {
            var item = Item(s.Catch.Id);
            if (item == null) return;
            var mark = s.Poaching ? Preserve.Marked(default(ItemTag), s.Lord, s.At) : default(ItemTag);

            // Into the bag, or onto the ground at their feet if it will not take it.
            if (bag == null || !bag.AddItem(item, mark, 1).Item1)
                WorldItems.Spawn(item, 1, (Vector2)who.transform.position + new Vector2(Deep, -0.25f));

            if (s.Poaching)
                Preserve.Poached(who, who.transform.position, Mathf.Max(1, item.Price), null);
        }

        /// <summary>Eaten only when the cast took the bait; one bait item lasts
        /// <see cref="FishBook.CastsIn"/> such casts.</summary>
        static void SpendBait(Character who, CharacterInventory bag, string id)
        {
            var item = id != null ? Item(id) : null;
            if (bag == null || item == null || bag.AmountOf(item) == 0u) return;

            // The count is kept per player and bait id across casts. A WormPot item goes on the
            // 10th cast that takes it, and the count starts over.
            var key = (who, id);
            var used = (Used.TryGetValue(key, out var n) ? n : 0) + 1;
            if (used < FishBook.CastsIn(id)) { Used[key] = used; return; }

            Used.Remove(key);
            bag.RemoveItem(item, 1);
        }

        static void Spend(CharacterInventory bag, string id)
        {
            var item = id != null ? Item(id) : null;
            if (bag != null && item != null && bag.AmountOf(item) > 0) bag.RemoveItem(item, 1);
        }

        /// <summary>Sessions are cleared when they end, but a player who walks off mid-fight should not
        /// be able to build one up forever.</summary>
        static void Prune()
        {
            // A destroyed character equals null under Unity's ==, so this drops the counts of
            // players who are gone.
            if (Used.Count > 64)
            {
                // A count for a player who has gone is no use and must not grow forever.
                foreach (var key in new List<(Character, string)>(Used.Keys))
                    if (key.Item1 == null) Used.Remove(key);
            }

            // Below 8 sessions nothing is swept. Above that, sessions older than 600 s or with a
            // destroyed player go, and Gone keeps the dictionary from changing while it is walked.
            if (Sessions.Count < 8) return;

            Gone.Clear();
            foreach (var kv in Sessions)
                if (kv.Key == null || Time.unscaledTime - kv.Value.Started > 600f) Gone.Add(kv.Key);
            foreach (var who in Gone) Sessions.Remove(who);
            Gone.Clear();
        }
    }
}
