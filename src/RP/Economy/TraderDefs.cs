/*
 * Reads the "traders" array of a JSON document into trader definitions, each with buy price terms,
 * sell stock entries and string lists, and indexes them by id. Parse builds each TraderDef with
 * defaults for any missing field, then fills Buys from "items" and Sells from "sells". Only
 * traders with a non-empty id are kept, and Get looks them up afterwards.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Util;

namespace RP.Economy
{
    public sealed class BuyEntry
    {
        public double D;                  // unit price = D + C·Worth(item)
        public double C;
        public double? F;                 // null = the trader's floor fraction
        public bool PerType;              // the same item name as a per-item group
    }

    public sealed class SellEntry
    {
        public int? Price;                // flat denars (null ⇒ a tool: the resale price is its Worth)
        public int PerDay;                // the per-day stock cap
        public bool LastResort;
        public bool Thing;                // a roll, not an item
        public string Tier = "MUST";      // LIVE | MUST | LUXE
    }

    public sealed class TraderDef
    {
        public string Id;
        public string NameSk, NameEn;
        public double Weight;             // the draw weight
        public double F = 0.5, G = 1.25;  // the per-trader trade floor
        public double Shrewd = 0.5;       // the haggle skill's trader half, clamped to [0,1]
        public int PurseMax;
        public bool Fixed;                // the standing + the port: one customer, whole day
        public readonly Dictionary<string, BuyEntry> Buys = new Dictionary<string, BuyEntry>(System.StringComparer.Ordinal);
        public readonly Dictionary<string, SellEntry> Sells = new Dictionary<string, SellEntry>(System.StringComparer.Ordinal);
        public readonly List<string> Excludes = new List<string>();
        public readonly List<string> Issues = new List<string>();
        public bool ScaleWithActiveMiners;
    }

    public sealed class TraderDefs
    {
        public readonly List<TraderDef> All = new List<TraderDef>();
        /// <summary>
        /// Mirrors All for lookup by id. With duplicate ids, All holds every entry while this map
        /// keeps the last one parsed.
        /// </summary>
        readonly Dictionary<string, TraderDef> _byId = new Dictionary<string, TraderDef>(System.StringComparer.Ordinal);
        /// <summary>
        /// Returns null for a null id or an unknown one instead of throwing.
        /// </summary>
        public TraderDef Get(string id) => id != null && _byId.TryGetValue(id, out var t) ? t : null;

        public static TraderDefs Parse(string json) => Parse(JObject.Parse(json));

        public static TraderDefs Parse(JObject o)
        {
            TraderDefs r = new TraderDefs();
            foreach (JToken tj in Js.Arr(o, "traders"))
            {
                // Missing fields fall back to defaults: F 0.5, G 1.25, Shrewd 0.5, weight and
                // purse 0, empty names and a null id. Shrewd is clamped to [0,1], so 1.7 becomes 1
                // and -0.2 becomes 0.
                TraderDef t = new TraderDef
                {
                    Id = Js.Str(tj, "id", null), NameSk = Js.Str(tj, "sk", ""), NameEn = Js.Str(tj, "en", ""),
                    Weight = Js.Dbl(tj, "weight", 0), PurseMax = Js.Int(tj, "purseMax", 0),
                    F = Js.Dbl(tj, "f", 0.5), G = Js.Dbl(tj, "g", 1.25),
                    Shrewd = System.Math.Max(0, System.Math.Min(1, Js.Dbl(tj, "shrewd", 0.5))),
                    Fixed = Js.Bool(tj, "fixed", false),
                    ScaleWithActiveMiners = Js.Bool(tj, "scaleDandCWithActiveMiners", false),
                };
                // Each key under "items" becomes a BuyEntry. A missing "f" stays null rather than
                // 0.
                foreach (var kv in Js.Obj(tj, "items"))
                    t.Buys[kv.Key] = new BuyEntry { D = Js.Dbl(kv.Value, "D", 0), C = Js.Dbl(kv.Value, "C", 0), F = Js.DblOrNull(kv.Value, "f"), PerType = Js.Bool(kv.Value, "perType", false) };
                // A sells value that is not a JSON object yields a default SellEntry with no
                // price, a per-day cap of 0 and tier MUST.
                foreach (var kv in Js.Obj(tj, "sells"))
                    t.Sells[kv.Key] = kv.Value is JObject sj ? new SellEntry { Price = Js.IntOrNull(sj, "price"), PerDay = Js.Int(sj, "perDay", 0), LastResort = Js.Bool(sj, "lastResort", false), Thing = Js.Bool(sj, "thing", false), Tier = Js.Str(sj, "tier", "MUST") } : new SellEntry();
                t.Excludes.AddRange(Js.Strings(tj, "excludes"));
                t.Issues.AddRange(Js.Strings(tj, "issues"));
                // Traders without an id go into neither All nor the index.
                if (!string.IsNullOrEmpty(t.Id)) { r.All.Add(t); r._byId[t.Id] = t; }
            }
            return r;
        }
    }
}
