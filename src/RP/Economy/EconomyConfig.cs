using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Util;

namespace RP.Economy
{
    /// <summary>The writable parts of data/economy.json: the sheet's knobs, the preview's refOverrides, rent, lucrum,
    /// licences, sinks, … (comments allowed — JSONC).</summary>
    public sealed class EconomyConfig
    {
        public bool RentOn;
        public bool LucrumOn;
        public double BudgetPerOnlinePlayerRealHour = 150;     // the knob the preview tunes; visits(P,t)=round(hours(P,t)·this)
        public double MarketToll      = 0.05;                  // sheet row 21 (5%), baked here
        public double Urbura          = 0.10;                  // ×2 per floor above the first
        public double ChamberRate     = 0.60;                  // chamber selling price = price·this
        public int    StationFee      = 2;                     // ⚑Brak<station>: flat 2 <draht>, metering deferred
        public double TreasuryBackToPurses = 0.40;             // the spawn rule, one and only (sheet 43)
        public double KingsShare      = 0.60;                  // the King's 60/40 of the sign's take
        public double RefuseBelowShare = 0.15;                 // UI hint only: below this per-diem → suggest the sign, don't forbid Latifundia
        public int    StartMoney      = 100;                   // a fresh miner's <draht> (the sheet's ⚑<start> tuple is empty nearly everywhere)
        // The Stabiliser: target TOTAL coin in active miners' hands; the alma supply morphs ×[min,max].
        public double StabilizerTarget    = 1500;
        public double StabilizerMin       = 0.30;
        public double StabilizerMax       = 1.20;
        public int    ActiveWindowRealDays = 7;
        // The sheet's must-floor threshold; the per-item reference overrides come from refOverrides
        public int HaggleMinWorth = 4;
        public readonly Dictionary<string, int> RefOverrides = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, int> RentPerGameWeek = new Dictionary<string, int>(StringComparer.Ordinal); // by floor string "1".."5"
        public int EvictAfterWeeksUnpaid = 2;
        public int LucrumPerGameWeek = 12;
        public readonly Dictionary<string, int> LicencePrices = new Dictionary<string, int>(StringComparer.Ordinal); // by licence key: brak-<craft>, brak-market, brak-chamber, brak-station
        public int    NpcRepair = 12;
        public double RepeatHalfAt = 120, RepeatHalfLifeHours = 48, RepeatFloor = 0.25;

        public static EconomyConfig Parse(string json) => Parse(JObject.Parse(json));

        /// <summary>
        /// Every default passed below equals the field's initializer, so change a default in both
        /// places or a missing key and a fresh object disagree.
        /// </summary>
        public static EconomyConfig Parse(JObject o)
        {
            EconomyConfig c = new EconomyConfig();
            JToken k = o["knobs"];
            c.BudgetPerOnlinePlayerRealHour = Js.Dbl(k, "budgetPerOnlinePlayerRealHour", 150);
            c.MarketToll                    = Js.Dbl(k, "marketToll", 0.05);
            c.Urbura                        = Js.Dbl(k, "urbura", 0.10);
            c.ChamberRate                   = Js.Dbl(k, "chamberRate", 0.6);
            c.StationFee                    = Js.Int(k, "stationFee", 2);
            c.TreasuryBackToPurses          = Js.Dbl(k, "treasuryBackToPurses", 0.4);
            c.KingsShare                    = Js.Dbl(k, "kingsShare", 0.6);
            c.RefuseBelowShare              = Js.Dbl(k, "refuseBelowShare", 0.15);
            c.StartMoney                  = Js.Int(k, "startMoney", 100);
            JToken s = o["stabilizer"];
            c.StabilizerTarget             = Js.Dbl(s, "targetMoneyPerActivePlayer", 1500);
            c.ActiveWindowRealDays         = Js.Int(s, "activeWindowRealDays", 7);
            JArray cl = s?["clamp"] as JArray;
            // A clamp shorter than two elements, or none at all, keeps the 0.30/1.20 defaults.
            // Elements past the second are ignored.
            if (cl != null && cl.Count >= 2) { c.StabilizerMin = (double)cl[0]; c.StabilizerMax = (double)cl[1]; }
            // Overrides are only added to an empty map, so an item missing here has no override.
            foreach (var kv in Js.Obj(o, "refOverrides")) c.RefOverrides[kv.Key] = (int)kv.Value;
            var rent = o["rent"];
            // Rent stays off unless "onTonight" is set. The same key switches lucrum below.
            c.RentOn                  = Js.Bool(rent, "onTonight", false);
            foreach (var kv in Js.Obj(rent, "perGameWeek")) c.RentPerGameWeek[kv.Key] = (int)kv.Value;
            c.EvictAfterWeeksUnpaid   = Js.Int(rent, "evictAfterWeeksUnpaid", 2);
            var lc = o["lucrumCamerae"];
            c.LucrumOn                = Js.Bool(lc, "onTonight", false);
            c.LucrumPerGameWeek       = Js.Int(lc, "perGameWeek", 12);
            // A one-off "price" wins. A licence with only "pricePerGameWeek" stores that weekly
            // figure in the same map, and a licence with neither is stored at 0.
            foreach (var kv in Js.Obj(o, "licences")) c.LicencePrices[kv.Key] = Js.Int(kv.Value, "price", Js.Int(kv.Value, "pricePerGameWeek", 0));
            c.NpcRepair               = Js.Int(o["sinks"], "npcRepair", 12);
            var rp = o["repeatSales"];
            c.RepeatHalfAt = Js.Dbl(rp, "halfAt", 120); c.RepeatHalfLifeHours = Js.Dbl(rp, "halfLifeHours", 48); c.RepeatFloor = Js.Dbl(rp, "floor", 0.25);
            return c;
        }
    }
}
