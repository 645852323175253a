using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Items;
using RP.Util;

namespace RP.Economy
{
    /// <summary>
    /// The pure rules of the economy: no <c>UnityEngine</c>, no files, no network, so the
    /// identical code runs on the server, on a client and in the tests.
    /// </summary>
    public static class PriceRules
    {
        /// <summary>The price the camp pays per copy of an item worth <paramref name="refPrice"/>
        /// denars: <c>refPrice x f</c>, dragged down by <c>d / (d + s)</c> once
        /// <paramref name="d"/> is positive.</summary>
        public static double BuyValue(int refPrice, double f, double d, double s)
        {
            // No worth or no factor buys for nothing.
            if (refPrice <= 0 || f <= 0) return 0;
            if (d <= 0) return refPrice * f;
            // For example, refPrice 100, f 0.5, d 10 and s 30 give 50 × 10 / 40 = 12.5, so
            // BuyPrice is 12. A negative s counts as 0, which gives the full refPrice × f.
            return refPrice * f * d / (d + Math.Max(0, s));
        }

        /// <summary><see cref="BuyValue"/> rounded down to whole denars.</summary>
        public static int BuyPrice(int refPrice, double f, double d, double s)
            => (int)Math.Floor(BuyValue(refPrice, f, d, s) + 1e-9);

        /// <summary>True when the item has no worth or its <see cref="BuyValue"/> falls below
        /// <paramref name="refuseBelowShare"/> of <c>refPrice x f</c>.</summary>
        public static bool Refuses(int refPrice, double f, double d, double s, double refuseBelowShare)
            => refPrice <= 0 || BuyValue(refPrice, f, d, s) < refuseBelowShare * refPrice * f - 1e-9;

        /// <summary>
        /// How many copies at a per-copy <paramref name="value"/> make up a lot worth at least
        /// one whole denar: 1 at a denar or more, <c>int.MaxValue</c> at no worth.
        /// </summary>
        public static int LotSize(double value)
            => value >= 1 ? 1 : (value <= 0 ? int.MaxValue : (int)Math.Ceiling(1 / value - 1e-9));

        /// <summary>
        /// What a single copy of <paramref name="refPrice"/> denars of worth costs a player:
        /// <c>refPrice x g</c>, marked up by up to half while <paramref name="s"/> is below
        /// <paramref name="d"/>, rounded up to whole denars.
        /// </summary>
        public static int SellPrice(int refPrice, double g, double d, double s)
            => (int)Math.Ceiling(refPrice * g * (1 + 0.5 * Math.Max(0,
                d > 0 ? 1 - Math.Max(0, s) / d : 0)) - 1e-9);

        /// <summary>
        /// The camp's per-copy price without any factor, rounded down to whole denars.
        /// </summary>
        public static int HaggleWorth(int refPrice, double d, double s)
            => (int)Math.Floor((d > 0 ? refPrice * d / (d + Math.Max(0, s)) : refPrice) + 1e-9);

        /// <summary>
        /// The ceiling a haggle can hit, from a quarter of the worth, shifted by
        /// <paramref name="mood"/>, <paramref name="skill"/> and <paramref name="shrewd"/>, kept
        /// under a quarter of <paramref name="purseDenars"/>, never below one and returned as a
        /// multiple of four.
        /// </summary>
        public static int HaggleMaxPrice(int worthDenars, double mood, double skill, double shrewd,
            int purseDenars = int.MaxValue)
        {
            // Mood is clamped to -1..1 and skill to 0..1, but shrewd is not clamped. With worth
            // 100 and all three at 0: 25 × 0.62 = 15.5.
            double to = Math.Max(1, worthDenars / 4.0)
                * (0.62 + 0.06 * Math.Max(-1, Math.Min(1, mood))
                    + 0.05 * Math.Max(0, Math.Min(1, skill)) - 0.10 * shrewd);
            // The purse is divided as integers: a purse of 30 caps the price at 7.
            to = Math.Min(to, Math.Max(0, purseDenars) / 4);
            // Even an empty purse yields at least 1, so the result is never below 4.
            to = Math.Max(1, to);
            // The 0.002 keeps a value like 14.9999 from flooring to 14. From the example above,
            // 15.5 floors to 15 and returns 60.
            return (int)Math.Floor(to + 0.002) * 4;
        }

        /// <summary>
        /// A single copy worth at least <paramref name="haggleMinWorth"/> is haggled over;
        /// everything else is sold in bulk.
        /// </summary>
        public static Counter CounterFor(int worth, int count, int haggleMinWorth = 4)
            => count <= 1 && worth >= haggleMinWorth ? Counter.Haggle : Counter.Bulk;

        /// <summary>
        /// The target coin per active player over the coin each one holds, clamped to
        /// <paramref name="min"/>..<paramref name="max"/>.
        /// </summary>
        public static double Stabilizer(double coinHeld, int activePlayers, double target, double min, double max)
        {
            // With no players the factor is neutral.
            if (activePlayers <= 0) return 1;   // nobody is here to buy against
            double perPlayer = coinHeld / activePlayers;
            // No coin held gives the largest factor. For example, 1000 coin, 4 players and target
            // 500 give 500 / 250 = 2, then the clamp applies.
            double factor = perPlayer <= 0 ? max : target / perPlayer;
            return Math.Max(min, Math.Min(max, factor));
        }
    }

    /// <summary>
    /// The world's <e>mining budget</e>: how many cells it turns up for active miners per
    /// day, what each kind of cell yields, and what that supply is worth.
    /// </summary>
    public sealed class MineBudget
    {
        /// <summary>New cells per active miner a day, by kind.</summary>
        public readonly Dictionary<string, double> PerMinerCells = new Dictionary<string, double>(StringComparer.Ordinal);
        public double RichShare = 0.15;
        public int MinMiners = 1, MaxMiners = 4;
        /// <summary>
        /// Divisor is never read from JSON; only code can change it.
        /// </summary>
        public double Divisor = 1.5;
        /// <summary>What one cell yields: <c>(item, probability)</c> per kind.</summary>
        public readonly Dictionary<string, List<(string item, double chance)>> Yield
            = new Dictionary<string, List<(string, double)>>(StringComparer.Ordinal);
        /// <summary>Extra per-cell chances of an item.</summary>
        public readonly List<(string cell, string item, double chance)> Extra = new List<(string, string, double)>();

        public static MineBudget Parse(string json) => Parse(JObject.Parse(json));
        public static MineBudget Parse(JObject o)
        {
            var b = new MineBudget { };
            var budget = o["dailyBudget"];
            foreach (var kv in Js.Obj(budget, "perMinerCells")) b.PerMinerCells[kv.Key] = (double)kv.Value;
            b.RichShare = Js.Dbl(budget, "richShare", 0.15);
            b.MinMiners = Js.Int(budget?["activeMiners"], "min", 1);
            b.MaxMiners = Js.Int(budget?["activeMiners"], "max", 4);
            foreach (var kv in Js.Obj(o, "yield"))
            {
                // A kind whose value is not a non-empty array is skipped.
                if (!(kv.Value is JArray arr) || arr.Count == 0) continue;
                var l = new List<(string, double)>();
                // Two shapes are accepted: an array of [item, chance] pairs, or a single [item,
                // chance] pair.
                if (arr[0] is JArray)
                    foreach (var e in arr) { if (e is JArray p && p.Count >= 2 && p[0].Type == Newtonsoft.Json.Linq.JTokenType.String) l.Add(((string)p[0], (double)p[1])); }
                else if (arr.Count >= 2 && arr[0].Type == Newtonsoft.Json.Linq.JTokenType.String) l.Add(((string)arr[0], (double)arr[1]));
                // A kind with no usable pair is left out rather than stored empty. An "extra"
                // array of objects under "yield" lands here and is skipped.
                if (l.Count > 0) b.Yield[kv.Key] = l;
            }
            // Extras are read from the "extra" key inside the "yield" object.
            foreach (var e in Js.Arr(o["yield"], "extra"))
                b.Extra.Add((Js.Str(e, "cell", null), Js.Str(e, "item", null), Js.Dbl(e, "chance", 0)));
            return b;
        }

        /// <summary>How much of the budget applies with this many miners working (at least the minimum).</summary>
        public double Scale(int activeMiners) => Math.Max(1, Math.Min(Math.Max(activeMiners, MinMiners), MaxMiners) / Divisor);
        /// <summary>Cells one kind is worth per day with <paramref name="activeMiners"/> men in it.</summary>
        public double CellsPerDay(string kind, int activeMiners)
            => (PerMinerCells.TryGetValue(kind, out var v) ? v : 0) * Scale(activeMiners);

        /// <summary>
        /// Denars a day's turn-up of <paramref name="precious"/> items is worth at
        /// <paramref name="rate"/>, counting <see cref="RichShare"/> on the yields and the
        /// <see cref="Extra"/> chances. An item <paramref name="refPrice"/> gives no worth adds 0.
        /// </summary>
        public double PreciousValue(int activeMiners, Func<string, int> refPrice, Func<string, bool> precious,
            double rate)
        {
            double d = 0;
            foreach (var kv in Yield)
            {
                // Scale example with defaults 1, 4 and 1.5: 3 miners give 3 / 1.5 = 2, 1 miner
                // gives 0.67 raised to 1, and 6 miners are capped at 4, which gives 2.67.
                double c = CellsPerDay(kv.Key, activeMiners);
                if (c <= 0) continue;
                foreach (var (item, p) in kv.Value)
                    if (precious(item)) d += c * (1 + RichShare) * p * Math.Max(0, refPrice(item)) * rate;
            }
            foreach (var (cell, item, p) in Extra)
                if (precious(item)) d += CellsPerDay(cell, activeMiners) * p * Math.Max(0, refPrice(item)) * rate;
            return d;
        }
    }
}
