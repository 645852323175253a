using System.Collections.Generic;

namespace RP.Husbandry
{
    /// <summary>
    /// The test yard the host lays: two keepered pens side by side -- a byre for the herd and a
    /// sty for the pigs and hens -- stocked with beasts and feed, so a player keeps and feeds for
    /// real. Returns both pens laid.
    /// </summary>
    public static class TestYard
    {
        public static readonly string[] Byre = { "Cow", "Bull", "Ewe", "Ram" };
        /// <summary>
        /// "Hen" is listed twice to stock two hens.
        /// </summary>
        public static readonly string[] Sty = { "Sow", "Boar", "Hen", "Hen" };
        public static readonly (string, int)[] ByreStore = { ("HayBundle", 24), ("StrawTruss", 8), ("Bucket", 1), ("EmptyClayJug", 6) };
        public static readonly (string, int)[] StyStore = { ("BarleySack", 10), ("StrawTruss", 8), ("Bucket", 1) };

        /// <summary>Lays both pens around (x, y), fills them, and hires the farmhand when one is
        /// given.</summary>
        public static List<PenRecord> Lay(HusbandrySim sim, ulong owner, float x, float y, float w,
                                          float h, IList<string> byre = null, IList<string> sty = null,
                                          List<string> refused = null, ulong farmhand = 0)
        {
            // Pen ids come from the rounded centre, so yards laid within half a unit of each other
            // get the same ids.
            string cell = UnityEngine.Mathf.RoundToInt(x) + "," + UnityEngine.Mathf.RoundToInt(y);
            // The pens sit either side of (x, y) with a one-unit gap, centred at x ∓ (w/2 + 0.5).
            var byrePen = sim.AddPen("pen:test-byre:" + cell, owner, true, true, x - w * 0.5f - 0.5f, y, w, h);
            var styPen = sim.AddPen("pen:test-sty:" + cell, owner, true, false, x + w * 0.5f + 0.5f, y, w, h);
            Fill(sim, byrePen, owner, byre ?? Byre, "HayBundle", 6, refused);
            Fill(sim, styPen, owner, sty ?? Sty, "BarleySack", 4, refused);
            // A farmhand id of 0 means none is hired.
            if (farmhand != 0) { Hire(byrePen, farmhand, ByreStore); Hire(styPen, farmhand, StyStore); }
            return new List<PenRecord> { byrePen, styPen };
        }

        /// <summary>Makes the farmhand a keeper of the pen and stocks its store with whatever of
        /// `stock` it does not hold yet.</summary>
        public static void Hire(PenRecord pen, ulong farmhand, IEnumerable<(string, int)> stock)
        {
            if (!pen.Keepers.Contains(farmhand)) pen.Keepers.Add(farmhand);
            // Items the store already holds keep their count and are not topped up.
            foreach (var kv in stock) if (!pen.Store.ContainsKey(kv.Item1)) pen.Store[kv.Item1] = kv.Item2;
        }

        /// <summary>One pen's beasts, feed and water. Empty pens only; a refused add is noted in
        /// `refused` with its reason, never an exception.</summary>
        static void Fill(HusbandrySim sim, PenRecord pen, ulong owner, IList<string> beasts,
                         string feed, int units, List<string> refused)
        {
            // A pen that already holds beasts is left alone, feed and water included, so laying
            // again does not double its stock.
            if (sim.CountInPen(pen.Id) > 0) return;
            pen.Feed[feed] = units;
            pen.Water = 20;
            foreach (string k in beasts)
                if (sim.Add(k, owner, pen.Id) == null)
                    refused?.Add(k + ": " + sim.CanAdd(k, owner, pen.Id));
        }
    }
}
