using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RP.Events
{
    /// <summary>
    /// Four numbered market stalls, rented first come first served on a market
    /// day and one to a name, with what was sold off each that day. Everything
    /// held is cleared when the day changes.
    /// </summary>
    public sealed class StallBook
    {
        /// <summary>The day the holders belong to.</summary>
        public int Day => _day;

        /// <summary>
        /// Any day other than the one held, earlier or later, empties every stall and all sales.
        /// The day is the only key, so calls for two different days in turn keep clearing each
        /// other.
        /// </summary>
        void On(int day)
        {
            if (day == _day) return;
            _day = day;
            System.Array.Clear(_holders, 0, _holders.Length);
            System.Array.Clear(_sales, 0, _sales.Length);
            _sold.Clear();
        }

        /// <summary>Whose stall this is on a day, or null for one nobody holds.</summary>
        public string Holder(int stall, int day)
        {
            On(day);
            // A stall number outside 0 to 3 reads as free rather than throwing.
            return stall >= 0 && stall < _holders.Length ? _holders[stall] : null;
        }

        /// <summary>The stall a name holds on a day, or -1.</summary>
        public int StallOf(string account, int day)
        {
            On(day);
            // A null name never matches, so it is not reported as holding the free stalls, which
            // hold null.
            for (int s = 0; s < _holders.Length; s++)
                if (account != null && _holders[s] == account) return s;
            return -1;
        }

        /// <summary>Take a stall. Refused off a market day, when it is taken, or when the name already holds one.</summary>
        public bool Rent(int stall, string account, int day)
        {
            On(day);
            // StallOf runs after On, so it sees the same day's holders. A name holds at most one
            // of the four stalls.
            if (!MarketDayRules.IsMarketDay(day) || account == null
                || stall < 0 || stall >= _holders.Length || _holders[stall] != null
                || StallOf(account, day) >= 0) return false;
            _holders[stall] = account;
            return true;
        }

        /// <summary>How many of an item were sold off the stall today.</summary>
        public int SoldOf(int stall, string id)
        {
            // The sales calls take no day and never call On, so they count against whichever day
            // Holder, StallOf or Rent last moved to.
            return _sold.TryGetValue(stall, out Dictionary<string, int> m) && m.TryGetValue(id, out int n) ? n : 0;
        }

        /// <summary>How many were sold over the whole of a stall's day.</summary>
        public int Sales(int stall) => stall >= 0 && stall < _sales.Length ? _sales[stall] : 0;

        /// <summary>One unit of an item sold off a stall.</summary>
        public void Sold(int stall, string id)
        {
            // Out-of-range stalls are ignored. The id must not be null, since a Dictionary refuses
            // a null key.
            if (stall < 0 || stall >= _sales.Length) return;
            if (!_sold.TryGetValue(stall, out Dictionary<string, int> m)) _sold[stall] = m = new Dictionary<string, int>();
            m[id] = SoldOf(stall, id) + 1;
            // Per-item and whole-stall counts rise together, so Sales equals the sum of every
            // SoldOf for that stall.
            _sales[stall]++;
        }

        /// <summary>
        /// Only the day and holders are written. Sales are not, so after Restore every stall's
        /// sales start from zero.
        /// </summary>
        public JToken Capture()
        {
            JArray a = new JArray();
            foreach (string h in _holders) a.Add(h);
            return new JObject { ["day"] = _day, ["holders"] = a };
        }

        public void Restore(JToken data)
        {
            // Cleared first, so data that is not an object with a holders array leaves a book with
            // no day and every stall free.
            _day = int.MinValue;
            System.Array.Clear(_holders, 0, _holders.Length);
            System.Array.Clear(_sales, 0, _sales.Length);
            _sold.Clear();
            if (!(data is JObject o) || !(o["holders"] is JArray a)) return;
            // With no day in the data the book takes int.MinValue, so the first real day clears
            // the restored holders.
            _day = (int?)o["day"] ?? int.MinValue;
            // Entries past the fourth are ignored. Anything that is not a string, JSON null
            // included, leaves that stall free.
            for (int i = 0; i < a.Count && i < _holders.Length; i++) _holders[i] = a[i].Type == JTokenType.String ? (string)a[i] : null;
        }

        /// <summary>
        /// int.MinValue stands for no day yet, so the first call with any real day runs the clear.
        /// </summary>
        int _day = int.MinValue;
        readonly string[] _holders = new string[4];
        readonly Dictionary<int, Dictionary<string, int>> _sold = new Dictionary<int, Dictionary<string, int>>();
        readonly int[] _sales = new int[4];
    }

    /// <summary>
    /// The tavern: when it serves, how many sit down to dice, how a game
    /// between two drinkers goes, and whether a losing run turns sour.
    /// </summary>
    public static class TavernRules
    {
        /// <summary>On an ordinary day the counter opens at half past six.</summary>
        public const float Opens = 18.5f;
        /// <summary>On a Sunday it opens at three.</summary>
        public const float SundayOpens = 15.0f;
        /// <summary>And closes at half past ten on either day.</summary>
        public const float Closes = 22.5f;
        public const int LeastDrinkers = 2;
        public const int MostDrinkers = 4;
        public const int LeastStake = 1;
        public const int MostStake = 4;

        /// <summary>Whether the counter is serving at a time of day on a day.</summary>
        public static bool Open(int day, float hour)
        {
            // Hours run from the opening time up to but not including Closes, so 22.5 is already
            // shut. A Sunday at 15.0 is open.
            float from = Life.PeddlerPlan.IsSunday(day) ? SundayOpens : Opens;
            return hour >= from && hour < Closes;
        }

        /// <summary>How many drinkers sit down to dice, from the number of households: two to four.</summary>
        public static int Drinkers(int households) => System.Math.Max(2, System.Math.Min(4, 2 + households / 4));

        /// <summary>A drinker drawn from a seed: his skill, his temper and the purse he sits down with.</summary>
        public static Drinker Make(string name, int seed)
        {
            // A fixed seed gives the same drinker each time on a given runtime. Skill falls in
            // [0.2, 0.8), Temper in [0.1, 0.9), and Purse runs from 6 to 20.
            System.Random r = new System.Random(seed);
            return new Drinker { Name = name, Skill = 0.2f + (float)r.NextDouble() * 0.6f, Temper = 0.1f + (float)r.NextDouble() * 0.8f, Purse = 6 + r.Next(15) };
        }

        /// <summary>One man at the dice.</summary>
        public struct Drinker
        {
            public string Name;
            /// <summary>How well he throws, from 0 to 1.</summary>
            public float Skill;
            /// <summary>How far he goes with a bad run.</summary>
            public float Temper;
            /// <summary>What he has left to stake. A man who empties his purse sits out the rest.</summary>
            public int Purse;
            /// <summary>How many games he has lost in a row.</summary>
            public int Streak;
        }

        /// <summary>
        /// One game at a stake: 0 when the first wins, 1 when the second wins,
        /// -1 when either has nothing to stake. The better thrower has the better chance.
        /// </summary>
        public static int Round(ref Drinker a, ref Drinker b, int stake, System.Random roll, out int moved)
        {
            // The stake is cut to what the poorer man can pay: stake 4 with purses 10 and 2 moves
            // 2. A stake of zero or less, or an empty purse, gives -1 with nothing changed.
            moved = System.Math.Min(stake, System.Math.Min(a.Purse, b.Purse));
            if (moved <= 0) return -1;
            // With skills held to 0.2..0.8 the edge is at most 0.6 × 0.15, so the first wins
            // between 0.41 and 0.59 of the time. For example, 0.7 against 0.3 gives 0.56.
            double towardA = 0.5 + (a.Skill - b.Skill) * 0.15;
            if (roll.NextDouble() < towardA)
            {
                // A win clears the winner's streak and lengthens the loser's, which Accuses reads.
                a.Purse += moved; b.Purse -= moved; a.Streak = 0; b.Streak++;
                return 0;
            }
            b.Purse += moved; a.Purse -= moved; b.Streak = 0; a.Streak++;
            return 1;
        }

        /// <summary>
        /// Whether a man has taken enough bad runs, and minded losing them
        /// enough, to make a thing of it: at two in a row or more, and never
        /// without a temper in him.
        /// </summary>
        public static bool Accuses(in Drinker loser, int lost, double roll)
            => loser.Streak >= 2 && roll < loser.Temper * System.Math.Min(1.0, (loser.Streak - 1) * 0.25 + lost * 0.03);

        /// <summary>Whether an accusation comes to blows: half as likely as the accuser's temper.</summary>
        public static bool Fights(in Drinker accuser, double roll)
            => roll < accuser.Temper * 0.5;

        /// <summary>
        /// Whether a man who lost at least three at a game minds it enough to
        /// make trouble: the more he lost, up to ten, the likelier, and never
        /// without a temper in him.
        /// </summary>
        public static bool SoreLoser(float temper, int groschenLost, double roll)
            => groschenLost >= 3 && roll < temper * System.Math.Min(1.0, groschenLost / 10.0);
    }
}
