/*
 * Checks a loaded data set and collects every problem into one DataReport instead of stopping at
 * the first. Validate first copies load errors and duplicate ids, then runs the structural checks,
 * the value test and the source test in a fixed order; each of them appends to the shared report.
 * Most checks resolve item references through Ref. ValueTest compares the priced inputs of core
 * recipes with their outputs. SourceTest builds the set of items that have a MUST source, requires
 * every core recipe's needs to reach that set, and then warns about core outputs that nothing uses
 * or buys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using static Core.Enums;
using RP.Crafting;
using RP.Economy;
using RP.Items;
using RP.Skills;

namespace RP.Data
{
    /// <summary>
    /// One row of the value-test table. ToString renders Recipe "x", In 12.5, Out 20, Ratio 1.6,
    /// Fee 2 as "x: in 12.5 (fee 2) out 20 x1.6"; the fee part is left out when Fee is 0.
    /// </summary>
    public struct ValueRow
    {
        public string Recipe;
        /// <summary>
        /// In already includes Fee, and Ratio is Out divided by In, or positive infinity when In is
        /// 0 or less.
        /// </summary>
        public double In, Out, Ratio;
        public int Fee;
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "{0}: in {1:0.##}{4} out {2:0.##} x{3:0.###}",
                Recipe, In, Out, Ratio, Fee > 0 ? " (fee " + Fee + ")" : "");
    }

    /// <summary>
    /// Ok depends only on Errors, so a report with warnings still passes. ToString lists only the
    /// errors, each on its own indented line.
    /// </summary>
    public sealed class DataReport
    {
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Warnings = new List<string>();
        public readonly List<ValueRow> Values = new List<ValueRow>();
        public bool Ok => Errors.Count == 0;

        public override string ToString() =>
            Errors.Count + " error(s), " + Warnings.Count + " warning(s)" +
            (Errors.Count > 0 ? ":\n  " + string.Join("\n  ", Errors) : "");
    }

    /// <summary>
    /// Checks a loaded data set and reports its errors, warnings and the
    /// value-test table.
    /// </summary>
    public static class DataValidator
    {
        public static DataReport Validate(RpDataSet d)
        {
            var rep = new DataReport();
            // The "load " prefix separates parse-time problems from the rule violations found
            // below.
            foreach (var e in d.LoadErrors) rep.Errors.Add("load " + e);
            foreach (var id in d.Items.Duplicates) rep.Errors.Add("duplicate item/gear id " + id);
            foreach (var id in d.Recipes.Duplicates) rep.Errors.Add("duplicate recipe id " + id);

            CheckItems(d, rep);
            CheckRecipes(d, rep);
            CheckTraders(d, rep);
            CheckKits(d, rep);
            CheckMineAndSources(d, rep);
            ValueTest(d, rep);
            SourceTest(d, rep);
            return rep;
        }

        /// <summary>
        /// Reports an empty or null id as "empty id" and returns, so one bad reference yields one
        /// error, never both messages.
        /// </summary>
        private static void Ref(RpDataSet d, DataReport rep, string id, string where)
        {
            if (string.IsNullOrEmpty(id)) { rep.Errors.Add(where + ": empty id"); return; }
            if (!d.Items.Exists(id)) rep.Errors.Add(where + ": unknown item " + id);
        }

        private static void CheckItems(RpDataSet d, DataReport rep)
        {
            foreach (var it in d.Items.Items.Values)
            {
                if (string.IsNullOrEmpty(it.Name) || string.IsNullOrEmpty(it.NameEn))
                    rep.Errors.Add("item " + it.Id + ": missing name (sk/en)");
                if (string.IsNullOrEmpty(it.Description) || string.IsNullOrEmpty(it.DescriptionEn))
                    rep.Errors.Add("item " + it.Id + ": missing description (sk/en)");
                // The icon rule covers only registered items whose origin is not "asset"; the
                // expected field and the resource path in the message are both derived from the
                // id.
                if (it.Register && it.Origin != "asset" && it.Icon != ItemIcons.IconField(it.Id))
                    rep.Errors.Add("item " + it.Id + ": icon must be " + ItemIcons.IconField(it.Id) +
                        " (the registry loads " + ItemIcons.Resource(it.Id, ground: false) + ")");
                if (!it.Stackable && it.StackSize != 1)
                    rep.Errors.Add("item " + it.Id + ": not stackable but stackSize " + it.StackSize);
                // Only a warning, and only when all four conditions hold.
                if (it.Readable && it.KeptOnDeath && it.Price != 0 && it.IsNew)
                    rep.Warnings.Add("item " + it.Id + ": a kept document with a price (NPCs never buy kept items)");
                // Any other origin value, null included, is an error.
                if (it.Origin != "new" && it.Origin != "asset" && it.Origin != "studio")
                    rep.Errors.Add("item " + it.Id + ": origin must be new, asset or studio");
            }
            foreach (var g in d.Items.Gear.Values)
            {
                if (g.IsNew)
                {
                    if (string.IsNullOrEmpty(g.Name) || string.IsNullOrEmpty(g.NameEn))
                        rep.Errors.Add("gear " + g.Id + ": missing name (sk/en)");
                }
                // FitsOn targets are checked for all gear, not only new pieces; the name and
                // base-prefab rules apply only to new gear.
                foreach (var f in g.FitsOn)
                    if (!d.Items.IsGear(f)) rep.Errors.Add("gear " + g.Id + ": fitsOn unknown " + f);
                if (g.IsNew && g.Kind == GearKind.Body && string.IsNullOrEmpty(g.Base))
                    rep.Errors.Add("gear " + g.Id + ": a new armour piece needs its base prefab");
            }
        }

        private static void CheckRecipes(RpDataSet d, DataReport rep)
        {
            var book = d.Recipes;
            foreach (var kvp in book.ToolTags) foreach (var t in kvp.Value) Ref(d, rep, t, "toolTag " + kvp.Key);
            foreach (var kvp in book.ToolUseChance)
            {
                Ref(d, rep, kvp.Key, "toolUseChance");
                // Both ends are allowed, so 0 and 1 pass.
                if (kvp.Value < 0 || kvp.Value > 1) rep.Errors.Add("toolUseChance " + kvp.Key + " outside 0..1");
            }
            foreach (var s in book.Substitutes)
            {
                Ref(d, rep, s.Item, "substitute"); Ref(d, rep, s.With, "substitute");
                foreach (var st in s.Stations)
                    if (!d.Stations.Has(st)) rep.Errors.Add("substitute: unknown station " + st);
            }
            foreach (var r in book.All)
            {
                var where = "recipe " + r.Id;
                if (r.Stations.Count == 0) rep.Errors.Add(where + ": no station");
                foreach (var st in r.Stations)
                    if (!d.Stations.Has(st)) rep.Errors.Add(where + ": unknown station " + st);
                // A null Skill is accepted only when SkillName is literally "none".
                if (!r.Skill.HasValue && r.SkillName != "none") rep.Errors.Add(where + ": unknown skill " + r.SkillName);
                if (r.MinSkill < 0 || r.MinSkill > 100) rep.Errors.Add(where + ": min skill out of range");
                foreach (var i in r.In)
                {
                    if (i.Count <= 0) rep.Errors.Add(where + ": input count " + i.Count);
                    foreach (var o in i.Options) Ref(d, rep, o, where + " in");
                }
                foreach (var o in r.Out)
                {
                    Ref(d, rep, o.Id, where + " out");
                    // This line and the next require the recipe's gear flag to agree with every
                    // output in both directions.
                    if (r.Gear && !d.Items.IsGear(o.Id)) rep.Errors.Add(where + ": gear output " + o.Id + " is not in items.json gear");
                    if (!r.Gear && d.Items.IsGear(o.Id)) rep.Errors.Add(where + ": output " + o.Id + " is gear but the recipe is not marked gear");
                }
                // Byproduct chance must lie in (0, 1], so a chance of exactly 0 is an error.
                foreach (var b in r.By) { var by = b; Ref(d, rep, by.Id, where + " by"); if (by.Chance <= 0 || by.Chance > 1) rep.Errors.Add(where + ": byproduct chance " + by.Chance); }
                foreach (var f in r.Fail) Ref(d, rep, f.Id, where + " fail");
                foreach (var t in r.Tools) foreach (var o in book.ToolOptions(t)) Ref(d, rep, o, where + " tool");
                foreach (var s in r.Slots) foreach (var o in s.Options) Ref(d, rep, o, where + " slot " + s.Name);
                if (r.Kind == RecipeKind.Assemble && r.Slots.Count == 0) rep.Errors.Add(where + ": assembly without slots");
                if (r.Kind == RecipeKind.Cook && r.Out.Count == 0) rep.Errors.Add(where + ": craft without output");
                if (r.Harden && r.Fail.Count == 0) rep.Errors.Add(where + ": hardened piece without a fail list");
                if (r.Quality == QualityMode.Minigame && r.Minigame == null) rep.Errors.Add(where + ": q minigame but no mg");
                if (r.Minigame != null && r.Quality != QualityMode.Minigame) rep.Errors.Add(where + ": mg " + r.Minigame + " but q is not minigame");
                if (r.NearbyStation != null && !d.Stations.Has(r.NearbyStation)) rep.Errors.Add(where + ": needsNearby unknown station " + r.NearbyStation);
                if (r.Work < 0 || r.Passive < 0) rep.Errors.Add(where + ": negative time");
                // MaxPerOwner is checked only against HasPassive, so a positive cap on a recipe
                // without passive time is an error.
                if (r.MaxPerOwner > 0 && !r.HasPassive) rep.Errors.Add(where + ": maxPerOwner limits passive jobs, but the recipe has no passive time");
                if (r.Tend != null)
                {
                    // One error covers all three conditions, so the message does not say which
                    // value is missing.
                    if (r.Tend.Every <= 0 || r.Tend.Window <= 0 || r.Passive <= 0)
                        rep.Errors.Add(where + ": tend needs every, window and a passive time");
                    foreach (var o in r.Tend.MissLoss) Ref(d, rep, o.Id, where + " tend");
                    foreach (var o in r.Tend.MissGain) Ref(d, rep, o.Id, where + " tend");
                }
                if (r.HasPassive)
                {
                    foreach (var st in r.Stations)
                        if (d.Stations.Type(st) == null) rep.Errors.Add(where + ": passive at unknown station");
                }
            }
        }

        private static void CheckTraders(RpDataSet d, DataReport rep)
        {
            // Ordinal comparison, so ids that differ only in case count as different traders.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var t in d.Traders.All)
            {
                if (!seen.Add(t.Id)) rep.Errors.Add("duplicate trader " + t.Id);
                foreach (var b in t.Buys)
                {
                    // Category keys such as "weapons" are not item ids, so only other keys are
                    // resolved as items.
                    if (!Categories.Contains(b.Key)) Ref(d, rep, b.Key, "trader " + t.Id + " buys");
                    // A positive demand D is required unless the trader is fixed or the key is
                    // "animals".
                    if (!t.Fixed && b.Value.D <= 0 && b.Key != "animals")
                        rep.Errors.Add("trader " + t.Id + " buys " + b.Key + " without demand D");
                    if (!Categories.Contains(b.Key) && d.Items.KeptOnDeath(b.Key))
                        rep.Errors.Add("trader " + t.Id + " buys kept item " + b.Key);
                }
                foreach (var s in t.Sells)
                {
                    if (!Categories.Contains(s.Key)) Ref(d, rep, s.Key, "trader " + t.Id + " sells");
                    // A sold item without its own price falls back to its reference price; an
                    // error is raised only when both are missing, and category keys are exempt.
                    if (!s.Value.Price.HasValue && !Categories.Contains(s.Key) && d.Items.RefPrice(s.Key) <= 0)
                        rep.Errors.Add("trader " + t.Id + " sells " + s.Key + " with no price and no reference price");
                }
                foreach (var i in t.Issues) Ref(d, rep, i, "trader " + t.Id + " issues");
                // A fixed trader, called a chest here, must have a positive PurseMax.
                if (t.Fixed && t.PurseMax <= 0) rep.Errors.Add("trader " + t.Id + ": a chest needs purseMax");
            }
        }

        private static void CheckKits(RpDataSet d, DataReport rep)
        {
            // An empty role table is a single error; each role is then checked for gear things,
            // known items and at least one start skill.
            if (d.Kits.Roles.Count == 0) rep.Errors.Add("kits.json: no roles");
            foreach (var k in d.Kits.Roles.Values)
            {
                foreach (var thing in k.Things)
                    if (!d.Items.IsGear(thing)) rep.Errors.Add("kit " + k.Id + ": thing " + thing + " is not gear");
                foreach (var it in k.Items)
                    if (!d.Items.IsItem(it.Id)) rep.Errors.Add("kit " + k.Id + ": unknown item " + it.Id);
                if (k.Skills.Count == 0) rep.Errors.Add("kit " + k.Id + ": no start skills");
            }
        }

        private static void CheckMineAndSources(RpDataSet d, DataReport rep)
        {
            foreach (var kvp in d.Mine.Yield)
                foreach (var r in kvp.Value) Ref(d, rep, r.item, "mine yield " + kvp.Key);
            foreach (var e in d.Mine.Extra) Ref(d, rep, e.item, "mine extra");
            foreach (var id in d.Sources.All()) Ref(d, rep, id, "sources");
        }

        /// <summary>Fee recovery for a recipe: the station's fee if EVERY
        /// station it can run on charges one, else 0.</summary>
        public static int StationFee(RpDataSet d, Recipe r) =>
            d.Economy.StationFee > 0 && r.Stations.Count > 0 && r.Stations.TrueForAll(s => d.Stations.Type(s)?.Fee == true)
            ? d.Economy.StationFee : 0;

        /// <summary>Sum of the cheapest reference price over each ingredient's
        /// options plus the expected tool wear; -1 when an ingredient has no price.</summary>
        private static double InputValue(RpDataSet d, Recipe r)
        {
            double sum = 0;
            foreach (var ing in r.In)
            {
                double best = double.MaxValue;
                // Negative reference prices are treated as "no price"; the cheapest priced option
                // wins. Options priced 3 and 5 with Count 2 add 6.
                foreach (var o in ing.Options) { var p = d.Items.RefPrice(o); if (p >= 0) best = Math.Min(best, p); }
                // One ingredient without any priced option makes the whole input value -1, which
                // ValueTest reports as an error.
                if (best == double.MaxValue) return -1;
                sum += best * ing.Count;
            }
            foreach (var t in r.Tools)
            {
                double use = d.Recipes.ToolUse(t);
                // Tool wear adds the use fraction times the tool's price, with a negative price
                // clamped to 0, so unpriced tools add nothing and never make the input -1.
                if (use > 0) sum += use * Math.Max(0, d.Items.RefPrice(t));
            }
            return sum;
        }

        /// <summary>
        /// Unpriced outputs count as 0. Byproducts are weighted by their chance: an output of 1 at
        /// 10 plus a byproduct of 2 at 4 with chance 0.5 gives 10 + 4 = 14.
        /// </summary>
        private static double OutputValue(RpDataSet d, Recipe r)
        {
            double sum = 0;
            foreach (var o in r.Out) sum += Math.Max(0, d.Items.RefPrice(o.Id)) * o.Count;
            foreach (var b in r.By) sum += Math.Max(0, d.Items.RefPrice(b.Id)) * b.Count * b.Chance;
            return sum;
        }

        public static void ValueTest(RpDataSet d, DataReport rep)
        {
            foreach (var r in d.Recipes.All)
            {
                // Only MUST-tier recipes that are not exempt get a row; other recipes are skipped
                // silently.
                if (r.Tier != Tier.Must || r.IsExemptFromValueTest) continue;
                double input = InputValue(d, r), output = OutputValue(d, r);
                if (input < 0) { rep.Errors.Add("value test " + r.Id + ": an input has no price"); continue; }
                int fee = StationFee(d, r);
                input += fee;                               // the fee is part of the input's price
                // An input of 0 or less gives an infinite ratio, which always passes the
                // threshold.
                double ratio = input <= 0 ? double.PositiveInfinity : output / input;
                rep.Values.Add(new ValueRow { Recipe = r.Id, In = input, Out = output, Ratio = ratio, Fee = fee });
                // The 1e-9 slack keeps a ratio that equals the minimum but is off by rounding from
                // failing; with a minimum of 1.2, input 10 and output 12 pass.
                if (ratio < d.Recipes.ValueMinRatio - 1e-9)
                    rep.Errors.Add(string.Format(CultureInfo.InvariantCulture,
                        "value test {0}: pays x{1:0.###} < x{2}", r.Id, ratio, d.Recipes.ValueMinRatio));
            }
        }

        /// <summary>Items with a MUST source: core-recipe outputs, byproducts,
        /// fail spoilage and tend gains, trader sell list (MUST), starting kits,
        /// mine yield, extras and the sources list.</summary>
        public static HashSet<string> MustSources(RpDataSet d)
        {
            // Ordinal set, so item ids must match exactly in case.
            var must = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in d.Recipes.All)
            {
                // Only MUST-tier recipes contribute their outputs, byproducts, fail items and tend
                // gains.
                if (r.Tier != Tier.Must) continue;
                foreach (var o in r.Out) must.Add(o.Id);
                foreach (var b in r.By) must.Add(b.Id);
                foreach (var f in r.Fail) must.Add(f.Id);
                if (r.Tend != null) foreach (var o in r.Tend.MissGain) must.Add(o.Id);
            }
            // Trader tiers are compared with the exact string "MUST".
            foreach (var t in d.Traders.All)
                foreach (var s in t.Sells)
                    if (s.Value.Tier == "MUST") must.Add(s.Key);
            // Starting kits count as sources
            foreach (var k in d.Kits.Roles.Values)
            {
                foreach (var t in k.Things) must.Add(t);
                foreach (var it in k.Items) must.Add(it.Id);
            }
            foreach (var list in d.Mine.Yield.Values) foreach (var r in list) must.Add(r.item);
            foreach (var e in d.Mine.Extra) must.Add(e.item);
            foreach (var id in d.Sources.All()) must.Add(id);
            return must;
        }

        public static void SourceTest(RpDataSet d, DataReport rep)
        {
            // The set is built once, before any recipe is checked.
            var must = MustSources(d);
            foreach (var r in d.Recipes.All)
            {
                if (r.Tier != Tier.Must) continue;
                foreach (var i in r.In)
                    if (!i.Options.Exists(must.Contains)) rep.Errors.Add("source test " + r.Id + ": no MUST source for " + i);
                foreach (var t in r.Tools)
                    if (!d.Recipes.ToolOptions(t).Exists(must.Contains)) rep.Errors.Add("source test " + r.Id + ": no MUST source for tool " + t);
                foreach (var s in r.Slots)
                    if (!s.Optional && !s.Options.Exists(must.Contains)) rep.Errors.Add("source test " + r.Id + ": no MUST source for slot " + s.Name);
            }

            // Dead ends: used by no recipe, tool tag or trader
            var used = new HashSet<string>(StringComparer.Ordinal);
            // The used set covers recipes of every tier, not only MUST ones.
            foreach (var r in d.Recipes.All)
            {
                foreach (var i in r.In) used.UnionWith(i.Options);
                foreach (var t in r.Tools) used.UnionWith(d.Recipes.ToolOptions(t));
                foreach (var s in r.Slots) used.UnionWith(s.Options);
            }
            // Trader buy keys are added as they stand, so category names end up in the set too.
            foreach (var t in d.Traders.All) used.UnionWith(t.Buys.Keys);
            foreach (var l in d.Recipes.ToolTags.Values) used.UnionWith(l);
            foreach (var r in d.Recipes.All)
            {
                if (r.Tier != Tier.Must) continue;
                foreach (var o in r.Out)
                {
                    var it = d.Items.Item(o.Id);
                    // Unknown ids, used or bought items, readable items and consumables are
                    // skipped; only the rest are warned about.
                    if (it == null || used.Contains(o.Id) || it.Readable || it.ItemType == ItemType.Consumable) continue;
                    rep.Warnings.Add("dead end: " + o.Id + " (made by " + r.Id + ") has no use and no NPC buyer");
                }
            }
        }

        /// <summary>
        /// Trader keys that name groups of goods rather than single items, so they are exempt from
        /// item lookups.
        /// </summary>
        private static readonly HashSet<string> Categories = new HashSet<string>(StringComparer.Ordinal) { "weapons", "armour", "animals" };
    }
}
