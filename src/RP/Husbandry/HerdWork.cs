/*
 * Turns a care view of an animal or pen into chore offers, labels and look text for the work
 * system, and picks the next pen chore for a hired herdsman. HerdChores filters a view's options
 * by work spot and rejection reason into ChoreOffer entries. Pick scans the pens a worker keeps,
 * scores candidate chores and keeps the highest one the sim's Check accepts; OfferFor then matches
 * that pick to a ready offer. PenStore exposes a pen's store dictionary as a capped item store.
 * HerdChoreLink caches offers per view and pen and forwards work to an ICareLink, and HerdHands
 * tracks hired bodies by actor id.
 */
using System;
using System.Collections.Generic;
using Core;
using RP.Items;
using Work;

namespace RP.Husbandry
{
    public static class HerdChores
    {
        /// <summary>
        /// KindOf and ActionOf are inverse maps, so a round trip returns the same value for each
        /// listed case; Feed and Water become FillFeed and FillWater, and any unlisted value maps
        /// to None.
        /// </summary>
        public static ChoreKind KindOf(CareAction a) => a switch
        {
            CareAction.Milk => ChoreKind.Milk,
            CareAction.Shear => ChoreKind.Shear,
            CareAction.Pluck => ChoreKind.Pluck,
            CareAction.Lead => ChoreKind.Lead,
            CareAction.LetGo => ChoreKind.LetGo,
            CareAction.Slaughter => ChoreKind.Slaughter,
            CareAction.Skin => ChoreKind.Skin,
            CareAction.Butcher => ChoreKind.Butcher,
            CareAction.Feed => ChoreKind.FillFeed,
            CareAction.Water => ChoreKind.FillWater,
            CareAction.Bedding => ChoreKind.Bedding,
            CareAction.MuckOut => ChoreKind.MuckOut,
            CareAction.Stock => ChoreKind.Stock,
            CareAction.TakeEgg => ChoreKind.TakeEgg,
            CareAction.CollectEggs => ChoreKind.CollectEggs,
            CareAction.Unstock => ChoreKind.Unstock,
            _ => ChoreKind.None,
        };

        public static CareAction ActionOf(ChoreKind k) => k switch
        {
            ChoreKind.Milk => CareAction.Milk,
            ChoreKind.Shear => CareAction.Shear,
            ChoreKind.Pluck => CareAction.Pluck,
            ChoreKind.Lead => CareAction.Lead,
            ChoreKind.LetGo => CareAction.LetGo,
            ChoreKind.Slaughter => CareAction.Slaughter,
            ChoreKind.Skin => CareAction.Skin,
            ChoreKind.Butcher => CareAction.Butcher,
            ChoreKind.FillFeed => CareAction.Feed,
            ChoreKind.FillWater => CareAction.Water,
            ChoreKind.Bedding => CareAction.Bedding,
            ChoreKind.MuckOut => CareAction.MuckOut,
            ChoreKind.Stock => CareAction.Stock,
            ChoreKind.TakeEgg => CareAction.TakeEgg,
            ChoreKind.CollectEggs => CareAction.CollectEggs,
            ChoreKind.Unstock => CareAction.Unstock,
            _ => CareAction.None,
        };

        // Where each task is done. Everything not listed is done on the body.
        public static WorkSpot SpotOf(CareAction a) => a switch
        {
            CareAction.Feed or CareAction.Stock or CareAction.Unstock => WorkSpot.FeedTrough,
            CareAction.Water => WorkSpot.WaterTrough,
            CareAction.Bedding or CareAction.MuckOut => WorkSpot.Bed,
            CareAction.CollectEggs or CareAction.TakeEgg => WorkSpot.Nest,
            _ => WorkSpot.Body,
        };

        // Rejections worth showing. The rest are not for the player.
        public static bool Listed(string reason) =>
            reason == null || reason == "needs_item" || reason == "needs_tool";

        // The tool a task wears out: the bucket for milking and water, the item itself for
        // feed, bedding and the store, shears for shearing, and the configured tools otherwise.
        public static string ToolsFor(CareAction a, AnimalsConfig c, string item) => a switch
        {
            CareAction.Milk or CareAction.Water => c?.Bucket,
            CareAction.Shear => "SheepShears",
            CareAction.Slaughter => Joined(c?.SlaughterTools),
            CareAction.Skin => Joined(c?.SkinTools),
            CareAction.Butcher => Joined(c?.ButcherTools),
            CareAction.MuckOut => Joined(c?.MuckTools),
            CareAction.Lead or CareAction.LetGo => Joined(c?.LeadTools),
            CareAction.Feed or CareAction.Bedding or CareAction.Stock or CareAction.Unstock => item,
            _ => null,
        };

        /// <summary>
        /// The tool ids are joined with "|", and a null or empty list gives null, so an empty
        /// config list names no tool, just as a missing one does.
        /// </summary>
        static string Joined(List<string> ids) => ids == null || ids.Count == 0 ? null : string.Join("|", ids);

        /// <summary>
        /// Uses the itemName callback when one is given, otherwise the id spaced out by
        /// CareWords.Spaced; either result is localized, then lowercased for use inside a sentence.
        /// </summary>
        static string Name(string id, Func<string, string> itemName) =>
            Loc.T(itemName != null ? itemName(id) : CareWords.Spaced(id)).ToLowerInvariant();

        /// <summary>
        /// Item actions show the item name and the held count in brackets; with the untranslated
        /// format, feeding hay with Have 3 reads "Fill the trough: hay (3)". TakeEgg reads as
        /// stealing when theft is set.
        /// </summary>
        public static string Label(CareOption o, bool theft, Func<string, string> itemName, bool intoAnotherPen = false)
        {
            string label = o.Action switch
            {
                CareAction.Feed => Loc.F("Fill the trough: {0} ({1})", Name(o.Item, itemName), o.Have),
                CareAction.Bedding => Loc.F("Spread straw: {0} ({1})", Name(o.Item, itemName), o.Have),
                CareAction.Stock => Loc.F("Put by for the farmhand: {0} ({1})", Name(o.Item, itemName), o.Have),
                CareAction.Unstock => Loc.F("Take from the store: {0} ({1})", Name(o.Item, itemName), o.Have),
                CareAction.TakeEgg => theft
                    ? Loc.F("Steal the {0}", Name(o.Item, itemName))
                    : Loc.F("Take the {0}", Name(o.Item, itemName)),
                // The pen's name is said when it is the point - carrying it through a gate.
                // Turning them out where they stand needs no saying.
                CareAction.LetGo => Loc.T(intoAnotherPen ? "Let go - into this pen" : "Let go"),
                _ => Loc.T(CareView.ActionWord(o.Action)),
            };
            // Only a rejected option (Reason set) that also names what it needs gets the suffix,
            // so an accepted option never carries a needs note.
            if (o.Reason != null && !string.IsNullOrEmpty(o.Needs))
                label += " - " + CareView.NeedsWords(o.Needs, itemName).ToLowerInvariant();
            return label;
        }

        /// <summary>
        /// Appends to `into` without clearing it, so the caller owns the list and must empty it
        /// first. An option is kept only if it is done at `spot` and its reason is null, needs_item
        /// or needs_tool. A penHere of 0 means no current pen is known.
        /// </summary>
        public static void Offers(CareView v, WorkSpot spot, AnimalsConfig config,
                                  Func<string, string> itemName, List<ChoreOffer> into, string egg = null,
                                  uint penHere = 0)
        {
            // A missing or gone view adds nothing to the list.
            if (v == null || !v.Exists) return;
            foreach (CareOption o in v.Options)
            {
                if (SpotOf(o.Action) != spot) continue;
                if (!Listed(o.Reason)) continue;
                // With a given egg only that one is offered, and collecting stays quiet
                // while the nest holds no more than one.
                if (o.Action == CareAction.TakeEgg && egg != null && o.Item != egg) continue;
                // For example, a NestIn of one entry with count 1 totals 1, so only the single
                // TakeEgg offer appears and CollectEggs is left out.
                if (o.Action == CareAction.CollectEggs && egg != null && Count(v.NestIn) <= 1) continue;

                // Taking an egg counts as theft only from an owned nest that is not the viewer's;
                // unowned nests and the viewer's own are plain taking.
                bool theft = o.Action == CareAction.TakeEgg && !v.Mine && v.Owned;
                // Letting go from another pen carries the animal into this one.
                bool across = o.Action == CareAction.LetGo && penHere != 0 && penHere != v.Pen;

                // Missing is null for an accepted option; otherwise Needs, else the tool string
                // for needs_tool, else the item, and "?" when all of those are null, so a rejected
                // offer always has a non-null Missing. Tool is filled even for accepted options,
                // Final marks slaughter, and Into is set only when letting go across pens.
                into.Add(new ChoreOffer
                {
                    Kind = KindOf(o.Action),
                    Item = o.Item,
                    Have = o.Have,
                    Seconds = o.Seconds,
                    Missing = o.Reason == null ? null
                            : o.Needs ?? (o.Reason == "needs_tool" ? ToolsFor(o.Action, config, o.Item) : o.Item) ?? "?",
                    Tool = ToolsFor(o.Action, config, o.Item),
                    Theft = theft,
                    Final = o.Action == CareAction.Slaughter,
                    Label = Label(o, theft, itemName, across),
                    Into = across ? penHere : 0,
                });
            }
        }

        // How many eggs a nest list adds up to.
        static int Count(List<(string, int)> list)
        {
            int n = 0;
            // Adds up the count half of each entry; the item names are ignored.
            foreach ((string _, int c) in list) n += c;
            return n;
        }

        /// <summary>
        /// Returns null with no view and a fixed "gone" sentence for a vanished target. Pen spots
        /// go to PenLook. On the body, the heading depends on ownership, checked in this order: the
        /// viewer's, a named owner's, an unnamed owner's, or nobody's.
        /// </summary>
        public static string Look(CareView v, WorkSpot spot, Func<string, string> itemName)
        {
            if (v == null) return null;
            if (!v.Exists) return Loc.T("It is gone.");

            if (spot != WorkSpot.Body) return PenLook(v, spot, itemName);

            string kind = Loc.T(CareWords.Spaced(v.Kind)).ToLowerInvariant();
            string head = v.Mine ? Loc.F("Your {0}", kind)
                        : !string.IsNullOrEmpty(v.OwnerName) ? Loc.F("{0}'s {1}", v.OwnerName, kind)
                        : v.Owned ? Loc.F("Somebody's {0}", kind) : Loc.F("A {0}", kind);

            // A carcass that still offers Skin asks for skinning; any other stage that is not Live
            // is reported as waiting for butchering.
            if (v.Stage != AnimalStage.Live)
                return Loc.F(v.Stage == AnimalStage.Carcass && v.Options.Exists(o => o.Action == CareAction.Skin)
                    ? "{0}, dead - skin it first." : "{0}, dead - to be butchered.", head);

            var sentences = new List<string> { head + " - " + Loc.T(CareView.ConditionWord(v.Condition)) + "." };
            // Anyone else's animal shows only the heading and condition; the needs, breeding and
            // product details below are for the owner.
            if (!v.Mine) return sentences[0];

            // Hunger and thirst are reported below 30, so lower values mean a greater need.
            if (v.Hunger < 30) sentences.Add(Loc.T("Hungry."));
            if (v.Thirst < 30) sentences.Add(Loc.T("Thirsty."));
            if (v.Carrying) sentences.Add(Loc.F("With young - due in {0}", CareArt.Span(v.DueInMinutes)) + ".");
            // A negative GrownInMinutes gives a plain "Young"; a value of exactly zero adds no
            // sentence at all.
            if (v.Young && v.GrownInMinutes < 0) sentences.Add(Loc.T("Young") + ".");
            else if (v.Young && v.GrownInMinutes > 0) sentences.Add(Loc.F("Young - grown in {0}", CareArt.Span(v.GrownInMinutes)) + ".");
            if (v.ExtraMeat > 0) sentences.Add(Loc.F("Fattened: {0} more meat", v.ExtraMeat) + ".");

            // Only milk, shear and pluck report readiness. not_ready shows the wait when positive,
            // not_season uses the view's ShearInDays for any of the three, and a listed reason
            // (including a missing tool or item) reads as ready. Any other reason adds nothing.
            foreach (CareOption o in v.Options)
            {
                if (o.Action is not (CareAction.Milk or CareAction.Shear or CareAction.Pluck)) continue;
                string what = Loc.T(CareView.ActionWord(o.Action));
                if (o.Reason == "not_ready" && o.ReadyInMinutes > 0)
                    sentences.Add(Loc.F("{0}: in {1}.", what, CareArt.Span(o.ReadyInMinutes)));
                else if (o.Reason == "not_season" && v.ShearInDays > 0)
                    sentences.Add(Loc.F("{0}: not the season - in {1} d.", what, v.ShearInDays));
                else if (Listed(o.Reason))
                    sentences.Add(Loc.F("{0}: ready.", what));
            }
            if (v.LedByMe) sentences.Add(Loc.T("On your rope."));
            // Sentences are joined with single spaces into one line.
            return string.Join(" ", sentences);
        }

        // The trough, the nest, the water - things in the pen rather than on a body.
        static string PenLook(CareView v, WorkSpot spot, Func<string, string> itemName)
        {
            // Only the four pen spots are handled; Body or any other spot falls through to null.
            switch (spot)
            {
                case WorkSpot.FeedTrough:
                    string feed = Loc.F("The feed trough: {0} of {1}.", v.FeedUnits, v.FeedMost);
                    // The leftovers note is added only when the trough itself is empty.
                    if (v.FeedUnits == 0 && v.Leftovers) feed += " " + Loc.T("Only leftovers in the feeder.");
                    if (v.Eats.Count > 0)
                    {
                        var names = new List<string>();
                        foreach (string id in v.Eats) names.Add(Loc.T(CareView.FeedWord(id, itemName)).ToLowerInvariant());
                        feed += " " + Loc.F("Eats: {0}", string.Join(", ", names)) + ".";
                    }
                    if (v.Stored.Count > 0)
                    {
                        var kept = new List<string>();
                        // Each stored entry reads as name, then "x" and its count, e.g. "hay x4".
                        foreach ((string id, int n) in v.Stored) kept.Add(Name(id, itemName) + " x" + n);
                        feed += " " + Loc.F("Put by: {0}.", string.Join(", ", kept));
                    }
                    return feed;
                case WorkSpot.WaterTrough: return Loc.F("The water trough: {0} of {1}.", v.Water, v.WaterMost);
                case WorkSpot.Bed:
                    string bed = Loc.T(v.Bedded ? "Straw in the bed." : "No straw in the bed.");
                    // Muck at 60 or more is urgent, 20 to 59 is due soon, and below 20 adds
                    // nothing.
                    if (v.Muck >= 60) bed += " " + Loc.T("It is mucky - fork it out.");
                    else if (v.Muck >= 20) bed += " " + Loc.T("It wants mucking out soon.");
                    return bed;
                case WorkSpot.Nest:
                    // Zero or a negative egg count both read as an empty nest.
                    return v.Eggs <= 0 ? Loc.T("The nest is empty.") : Loc.F("Eggs in the nest: {0}", v.Eggs);
            }
            return null;
        }

        /// <summary>
        /// One scored candidate chore: Target is the pen or a single animal, Pen is the pen it
        /// belongs to, and Score is what Consider compares.
        /// </summary>
        public sealed class TendPick
        {
            public CareTarget Target;
            public CareAction Action;
            public string Item;
            public WorkSpot Spot;
            public uint Pen;
            public double Score;

            public override string ToString() =>
                string.Format("{0} {1} at {2} ({3}) {4:0.#}", Action, Item, Target, Spot, Score);
        }

        // What one herdsman needs doing in the pens he keeps, best score first.
        // `storeOf` gives the store he works from for each pen.
        public static TendPick Pick(HusbandrySim sim, ulong worker, IReadOnlyList<uint> pens,
                                    Func<uint, IItemStore> storeOf, double hourOfDay)
        {
            TendPick best = null;
            AnimalsConfig config = sim.Config;

            for (int i = 0; i < sim.PenList.Count; i++)
            {
                PenRecord pen = sim.PenList[i];
                if (!pen.Keeps(worker)) continue;
                if (pens != null && pens.Count > 0 && !Contains(pens, pen.Id)) continue;

                IItemStore bag = storeOf != null ? storeOf(pen.Id) : null;
                CareTarget t = CareTarget.PenOf(pen.Id);

                // Counts living animals in this pen and notes whether any is below the drink or
                // eat thresholds; these flags add the urgency bonuses below.
                int herd = 0;
                bool thirsty = false, hungry = false;
                for (int i2 = 0; i2 < sim.AnimalList.Count; i2++)
                {
                    AnimalRecord a = sim.AnimalList[i2];
                    if (!a.Alive || a.Pen != pen.Id) continue;
                    herd++;
                    thirsty |= a.Thirst < config.DrinkBelow;
                    hungry |= a.Hunger < config.EatBelow;
                }

                // Water is offered only when a full bucket fits: Water ≤ WaterUnits − BucketAdds.
                // Score is 60 + 40 × the empty fraction, +30 if any animal is thirsty; with
                // WaterUnits 10 and Water 2 that is 60 + 32 = 92, or 122 when thirsty. Math.Max(1,
                // …) avoids dividing by zero.
                if (herd > 0 && pen.Water <= config.WaterUnits - config.BucketAdds)
                    Consider(ref best, sim, worker, t, CareAction.Water, null, bag, pen,
                        60 + 40 * (1 - (double)pen.Water / Math.Max(1, config.WaterUnits)) + (thirsty ? 30 : 0));

                // Feed is considered when the trough is at most half full (FeedUnits × 2 ≤
                // FeedBundles). The hunger bonus applies only to an empty trough; with FeedBundles
                // 8, FeedUnits 0 and a hungry animal the score is 55 + 40 + 30 = 125.
                if (herd > 0 && pen.FeedUnits * 2 <= config.FeedBundles)
                {
                    string item = FeedIn(sim, pen, bag);
                    if (item != null)
                        Consider(ref best, sim, worker, t, CareAction.Feed, item, bag, pen,
                            55 + 40 * (1 - (double)pen.FeedUnits / Math.Max(1, config.FeedBundles)) + (hungry && pen.FeedUnits == 0 ? 30 : 0));
                }

                // Each living animal in the pen with a milk product is a candidate at a flat 45,
                // provided the store has room for one unit of what milking gives.
                for (int i2 = 0; i2 < sim.AnimalList.Count; i2++)
                {
                    AnimalRecord a = sim.AnimalList[i2];
                    ProductDef milk = a.Alive && a.Pen == pen.Id ? sim.Product(a, "milk") : null;
                    if (milk != null && Fits(bag, milk.Gives, 1))
                        Consider(ref best, sim, worker, CareTarget.Animal(a.Id), CareAction.Milk, null, bag, pen, 45);
                }

                // Egg collection scores 30 + 6 per egg (3 eggs give 48) and needs room in the
                // store for every nest entry's full count.
                if (pen.Eggs > 0 && NestFits(bag, pen))
                    Consider(ref best, sim, worker, t, CareAction.CollectEggs, null, bag, pen, 30 + 6 * pen.Eggs);

                // Mucking out starts at 50 and scores 20 + 0.4 × Muck, so Muck 80 gives 52.
                if (pen.Muck >= 50)
                    Consider(ref best, sim, worker, t, CareAction.MuckOut, null, bag, pen, 20 + pen.Muck * 0.4);

                // Night runs from hour 15 through midnight to before hour 5. Bedding is considered
                // only for a sheltered pen with animals and with no bedding laid or left.
                bool atNight = hourOfDay >= 15 || hourOfDay < 5;
                if (pen.Shelter && herd > 0 && atNight && pen.Bedding <= 0 && pen.BeddingLeft <= 0)
                {
                    string straw = BeddingIn(sim, bag, pen);
                    if (straw != null)
                        Consider(ref best, sim, worker, t, CareAction.Bedding, straw, bag, pen, 35);
                }
            }
            return best;
        }

        // The offer to take from `pick` - to put on the queue, or to do by hand on foot.
        // Null when the pick is no longer what is standing there.
        public static ChoreOffer OfferFor(TendPick pick, IReadOnlyList<ChoreOffer> offers)
        {
            if (pick == null || offers == null) return null;
            ChoreKind kind = KindOf(pick.Action);
            for (int i = 0; i < offers.Count; i++)
            {
                ChoreOffer o = offers[i];
                if (o.Kind != kind || !o.Ready) continue;
                if (pick.Item != null && o.Item != pick.Item) continue;
                return o;
            }
            return null;
        }

        /// <summary>
        /// Only a PenStore has a capacity; any other store, a null store, or an empty item id
        /// always fits.
        /// </summary>
        static bool Fits(IItemStore bag, string item, int n) =>
            bag is not PenStore s || string.IsNullOrEmpty(item) || s.Room(item) >= n;

        /// <summary>
        /// Every nest entry must fit at its full count; one that does not blocks the whole
        /// collection.
        /// </summary>
        static bool NestFits(IItemStore bag, PenRecord pen)
        {
            foreach (KeyValuePair<string, int> e in pen.Nest)
                if (!Fits(bag, e.Key, e.Value)) return false;
            return true;
        }

        static bool Contains(IReadOnlyList<uint> list, uint id)
        {
            for (int i = 0; i < list.Count; i++) if (list[i] == id) return true;
            return false;
        }

        /// <summary>
        /// The cheap score comparison runs before sim.Check, so Check is only called for candidates
        /// that would beat the current best. A non-null result from Check is a rejection reason and
        /// drops the candidate.
        /// </summary>
        static void Consider(ref TendPick best, HusbandrySim sim, ulong worker, CareTarget target,
                              CareAction action, string item, IItemStore bag, PenRecord pen, double score)
        {
            if (best != null && score <= best.Score) return;
            if (sim.Check(worker, target, action, item, bag, false, out _) != null) return;
            best = new TendPick
            {
                Target = target,
                Action = action,
                Item = item,
                Spot = SpotOf(action),
                Pen = pen.Id,
                Score = score,
            };
        }

        // The feed a herdsman has for this pen: from a pen store whatever feed it holds,
        // otherwise loose feed first, then grain sacks; spoiled food never.
        static string FeedIn(HusbandrySim sim, PenRecord pen, IItemStore bag)
        {
            // With a pen store, the first entry with a positive count that the config treats as
            // feed and this pen eats is taken, in the dictionary's enumeration order.
            if (bag is PenStore own)
            {
                foreach (KeyValuePair<string, int> e in own.Pen.Store)
                    if (e.Value > 0 && sim.Config.IsFeed(e.Key, sim.Settings.IsFoodOrDrink)
                        && sim.FeedsThisPen(pen, e.Key)) return e.Key;
                return null;
            }

            // Other stores try the configured feed ids except grain sacks and spoiled food, then
            // the grain sack list; a null store yields null.
            foreach (string id in sim.Config.Feed.Keys)
                if (id != "grainSack" && id != "spoiledFood"
                    && bag != null && bag.Count(id) > 0 && sim.FeedsThisPen(pen, id)) return id;

            foreach (string id in sim.Config.GrainSack)
                if (bag != null && bag.Count(id) > 0 && sim.FeedsThisPen(pen, id)) return id;

            return null;
        }

        // Bedding, in the order the config lists it.
        static string BeddingIn(HusbandrySim sim, IItemStore bag, PenRecord pen)
        {
            // Returns the first configured bedding id the store holds; a null store yields null.
            foreach (string id in sim.Config.Bedding)
                if (bag != null && bag.Count(id) > 0) return id;
            return null;
        }
    }

    // A pen's own store as an item store. Taking drops the record at zero; the key is
    // whatever was put in.
    public sealed class PenStore : IItemStore
    {
        public readonly PenRecord Pen;
        /// <summary>
        /// Per-item capacity: every id may hold up to this many, never less than 1 (default 40).
        /// </summary>
        readonly int _most;

        public PenStore(PenRecord pen, int most = 40)
        {
            // The record is shared, not copied, so Take and Give change the pen's own Store
            // dictionary.
            Pen = pen ?? throw new ArgumentNullException(nameof(pen));
            _most = Math.Max(1, most);
        }

        /// <summary>
        /// Goes through the main constructor, so an unknown pen id (sim.Pen returning null) throws
        /// ArgumentNullException; Farmhand returns null instead.
        /// </summary>
        public PenStore(HusbandrySim sim, uint pen) : this(sim.Pen(pen), sim.Config.StockMost) { }

        // The store a pen's farmhand works from, with the configured hand tools.
        // Null for an unknown pen.
        public static PenStore Farmhand(HusbandrySim sim, uint pen)
        {
            PenRecord p = sim.Pen(pen);
            if (p == null) return null;
            // Same store and cap as the sim constructor, with the configured hand tools attached
            // so HasTool accepts them.
            return new PenStore(p, sim.Config.StockMost) { OwnTools = sim.Config.HandTools };
        }

        // Tools the farmhand may use without holding them. Null outside that.
        public IReadOnlyList<string> OwnTools;

        /// <summary>
        /// Counts ignore tags; a null id or an absent key counts 0.
        /// </summary>
        public int Count(string id) => id != null && Pen.Store.TryGetValue(id, out int n) ? n : 0;
        /// <summary>
        /// Store contents carry no tag, so only an untagged query sees them.
        /// </summary>
        public int Count(string id, ItemTag tag) => tag.IsNone ? Count(id) : 0;  // loose fodder, kept as it went in

        /// <summary>
        /// Room is the cap minus what is held, never below zero.
        /// </summary>
        public int Room(string id) => Math.Max(0, _most - Count(id));

        // A tool counts if it is in the store or among his own tools.
        public bool HasTool(string id) =>
            Count(id) > 0 || (OwnTools != null && id != null && Contains(OwnTools, id));

        static bool Contains(IReadOnlyList<string> ids, string id)
        {
            for (int i = 0; i < ids.Count; i++) if (ids[i] == id) return true;
            return false;
        }

        /// <summary>
        /// A filter with a real tag gets nothing. Otherwise takes min(held, count) and drops the
        /// key at zero; with 5 held and 8 asked, one untagged stack of 5 is returned and the key
        /// removed.
        /// </summary>
        public List<ItemStack> Take(string id, int count, ItemTag? only = null)
        {
            var taken = new List<ItemStack>();
            if (only is { IsNone: false }) return taken;

            int held = Count(id);
            int n = Math.Min(held, count);
            if (n <= 0) return taken;

            if (held - n > 0) Pen.Store[id] = held - n;
            else Pen.Store.Remove(id);

            taken.Add(new ItemStack(id, n, default(ItemTag)));
            return taken;
        }

        /// <summary>
        /// Returns the count that did not fit and ignores the tag. With cap 40 and 38 held, giving
        /// 5 stores 2 and returns 3; a null or empty id or a count of 0 or less returns 0 and
        /// stores nothing.
        /// </summary>
        public int Give(string id, int count, ItemTag tag = default)
        {
            if (string.IsNullOrEmpty(id) || count <= 0) return 0;
            int have = Count(id);
            int put = Math.Max(0, Math.Min(count, _most - have));
            if (put > 0) Pen.Store[id] = have + put;
            return count - put;
        }
    }

    // The pen here, seen from the body - a link that rebuilds its offers whenever the view
    // or the pen changes, so what the trough holds and what each animal needs stay true.
    public sealed class HerdChoreLink : IChoreLink
    {
        public readonly ICareLink Care;
        readonly WorkSpot _spot;
        readonly AnimalsConfig _config;
        readonly Func<string, string> _itemName;
        readonly string _egg;
        readonly Func<uint> _penHere;
        /// <summary>
        /// The view and pen the cached offers were built from; the cache is keyed on the view
        /// object's identity, not its contents.
        /// </summary>
        CareView _offered;
        uint _offeredPen;
        /// <summary>
        /// Set by Begin and read by Finish, so Finish reports the action of the most recent Begin.
        /// </summary>
        CareAction _working;
        readonly List<ChoreOffer> _offers = new List<ChoreOffer>();

        public HerdChoreLink(ICareLink care, WorkSpot spot, AnimalsConfig config,
                             Func<string, string> itemName = null, string egg = null,
                             Func<uint> penHere = null)
        {
            Care = care ?? throw new ArgumentNullException(nameof(care));
            _spot = spot;
            _config = config;
            _itemName = itemName;
            _egg = egg;
            _penHere = penHere;
        }

        public CareView View => Care.View;

        public IReadOnlyList<ChoreOffer> Offers
        {
            get
            {
                CareView v = Care.View;
                // The penHere callback takes precedence; when it is absent or returns 0, the
                // view's own PenHere is used.
                uint pen = _penHere?.Invoke() ?? 0;
                if (pen == 0 && v != null) pen = v.PenHere;
                // Offers are rebuilt only when a different view object arrives or the pen changes;
                // otherwise the same list instance is returned.
                if (!ReferenceEquals(v, _offered) || pen != _offeredPen)
                {
                    _offered = v;
                    _offeredPen = pen;
                    _offers.Clear();
                    HerdChores.Offers(v, _spot, _config, _itemName, _offers, _egg, pen);
                }
                return _offers;
            }
        }

        public string Looked => HerdChores.Look(Care.View, _spot, _itemName);

        // Without a view yet it is taken to be there.
        public bool Exists => Care.View == null || Care.View.Exists;

        public void Refresh() => Care.Refresh();

        public void Begin(ChoreOffer offer, Action<uint, float, string> done)
        {
            _working = HerdChores.ActionOf(offer.Kind);
            // Letting go names the pen they are carried into; everything else names its item.
            string item = offer.Kind == ChoreKind.LetGo ? HusbandrySim.PenItem(offer.Into) : offer.Item;
            Care.Begin(_working, item, done);
        }

        public void Finish(uint ticket, float elapsed, Action<string, string> done)
        {
            CareAction action = _working;
            // On success (why null) the done callback gets null and the localized done word for
            // the action; on failure it gets the reason and null.
            Care.Finish(ticket, elapsed, why => done?.Invoke(why, why == null ? Loc.T(CareWords.DoneWord(action)) : null));
        }

        public void Cancel() => Care.Cancel();
    }

    // Who is tending the herd: players at the keys, and hired bodies registered here
    // while they still stand.
    public sealed class HerdHands
    {
        /// <summary>
        /// Either callback may be left null: no Players means no player counts as present, no Alive
        /// means any registered body counts as standing.
        /// </summary>
        public Func<ulong, bool> Players;     // Is this account at the keys?
        public Func<object, bool> Alive;      // Is his body still standing?

        readonly Dictionary<ulong, object> _bodies = new Dictionary<ulong, object>();

        public int Count => _bodies.Count;

        /// <summary>
        /// Actor 0 and a null body are ignored; hiring again replaces the body registered for that
        /// actor.
        /// </summary>
        public void Hire(ulong actor, object body) { if (actor != 0 && body != null) _bodies[actor] = body; }
        /// <summary>
        /// Removes the entry only when the registered body is this same object, so a stale Leave
        /// for a replaced body keeps the newer one.
        /// </summary>
        public void Leave(ulong actor, object body) { if (_bodies.TryGetValue(actor, out object b) && b == body) _bodies.Remove(actor); }
        public void Clear() => _bodies.Clear();

        public object BodyOf(ulong actor) => actor != 0 && _bodies.TryGetValue(actor, out object b) ? b : null;

        /// <summary>
        /// Linear search by reference; returns 0 for a null or unregistered body.
        /// </summary>
        public ulong ActorOf(object body)
        {
            if (body == null) return 0;
            foreach (KeyValuePair<ulong, object> kv in _bodies) if (kv.Value == body) return kv.Key;
            return 0;
        }

        public bool IsHand(ulong actor) => actor != 0 && _bodies.ContainsKey(actor);

        /// <summary>
        /// A player at the keys is present whether or not a body is registered; a hired hand needs
        /// a registered body that Alive, if set, confirms.
        /// </summary>
        public bool Present(ulong actor)
        {
            if (actor == 0) return false;
            if (Players != null && Players(actor)) return true;
            return _bodies.TryGetValue(actor, out object b) && (Alive == null || Alive(b));
        }
    }
}
