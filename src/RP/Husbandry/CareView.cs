using System; using System.Collections.Generic; using System.Linq; using RP.Items; using Work;

namespace RP.Husbandry
{
    /// One action and whether the bag meets it.
    public struct CareOption
    {
        public CareAction Action;
        public string Item;
        /// How many of Item the bag holds.
        public int Have;
        /// How long the action takes.
        public float Seconds;
        /// Null when this may be done now; the refusal word otherwise, so a
        /// disabled row says why.
        public string Reason;
        /// Whole minutes until an animal's product is ready - only "not_ready"
        /// rows carry it, so the sheet can say "in 2 h".
        public int ReadyInMinutes;
        /// What the action needed, for rows that failed on a tool or an item:
        /// the first and last parts of the name the sim returned.
        public string Needs;
        public bool Ok => Reason == null;
        /// True for the row that takes an animal's life.
        public bool Final => Action == CareAction.Slaughter;
    }

    /// What the care sheet is drawn from: the target and its pen as they
    /// stand, and the options the bag allows. Built by a query; building it
    /// changes nothing.
    public sealed class CareView
    {
        const double MinutesPerDay = 1440;

        public CareTarget Target;
        public bool Exists;
        /// The breed id.
        public string Kind;
        /// The species of the animal. Null for a pen.
        public string Species;
        /// Colour and markings - what tells two of a breed apart.
        public string Look;
        public bool Female;
        /// A creature that has not yet reached its full size.
        public bool Young;
        public bool Mine;
        /// Someone holds this creature or its pen.
        public bool Owned;
        /// The owner's name, where one is known.
        public string OwnerName;
        public byte Hunger, Thirst, Comfort, Health, Condition;
        public AnimalStage Stage;
        /// The feed in the pen's trough, as (item, count).
        public readonly List<(string, int)> FeedIn = new();
        /// The feeds some living animal in the pen eats.
        public readonly List<string> Eats = new();
        public bool Carrying;
        public int DueInMinutes;
        /// Whole days since birth.
        public int AgeDays;
        /// Minutes until this creature is full grown.
        public int GrownInMinutes;
        /// GrownInMinutes for a young creature that will not grow.
        public const int NeverGrown = -1;
        /// Extra meat the animal carries.
        public int ExtraMeat;
        /// Someone is leading it on a rope.
        public bool Led;
        public bool LedByMe;
        /// Days until shearing season.
        public int ShearInDays;
        public uint PenHere;
        public uint Pen;
        public bool Shelter;
        public bool Pasture;
        public bool Bedded;
        public byte Water, WaterMost;
        public byte FeedUnits, FeedMost;
        public byte Bedding, BeddingMost;
        public byte Eggs;
        public byte Beasts, BeastsMost;
        public readonly List<(string, int)> NestIn = new();
        /// What the keeper has put by in this pen.
        public readonly List<(string, int)> Stored = new();
        public readonly List<CareOption> Options = new();
        public bool Leftovers;
        public byte Muck;
        /// The board's words for a condition: below 30 hungry, below 60 thin.
        public static string ConditionWord(int condition) =>
            condition < 30 ? "hungry" : condition < 60 ? "thin" : "well fed";

        /// <summary>
        /// Rounds and clamps into byte range: -3 gives 0, 300.4 gives 255, and 12.5 gives 12,
        /// because Math.Round rounds halves to even.
        /// </summary>
        static byte B(double v) => (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v)));

        /// The target as it stands: its state, its pen's state, and every
        /// option it offers with whether the sim permits it. `grows` is whether
        /// this stock grows: it changes only GrownInMinutes, never an
        /// option.
        public static CareView Build(HusbandrySim sim, ulong actor, CareTarget target, IItemStore bag, IEnumerable<string> carried,
            bool atFrame = false, Func<ulong, string> nameOf = null, bool grows = true)
        {
            var v = new CareView { Target = target };
            var cfg = sim.Config;
            // A NaN clock is read as 0, so the minute counts below are worked from a number.
            double now = double.IsNaN(sim.Now) ? 0 : sim.Now;

            PenRecord pen;
            if (target.IsPen)
            {
                pen = sim.Pen(target.Id);
                // A missing target returns with Exists false and no options.
                if (pen == null) return v;
                v.Exists = true;
                v.Mine = pen.Keeps(actor);
                v.Owned = pen.Owner != 0;
                // Without a namer the owner's name stays null even when there is an owner.
                v.OwnerName = pen.Owner != 0 ? nameOf?.Invoke(pen.Owner) : null;
            }
            else
            {
                AnimalRecord a = sim.Animal(target.Id);
                if (a == null) return v;
                v.Exists = true;
                KindDef kd = sim.KindOf(a);
                v.Kind = a.Kind;
                v.Species = kd?.Species;
                v.Look = a.Look; v.Female = a.Female; v.Young = kd != null && kd.Young;
                v.Mine = sim.Keeps(a, actor);
                // Owned when the animal or its pen has an owner.
                v.Owned = a.Owner != 0 || (sim.Pen(a.Pen)?.Owner ?? 0) != 0;
                v.OwnerName = a.Owner != 0 ? nameOf?.Invoke(a.Owner) : null;
                v.Hunger = B(a.Hunger); v.Thirst = B(a.Thirst); v.Comfort = B(a.Comfort);
                v.Health = B(a.Health); v.Condition = B(a.Condition);
                v.Stage = a.Stage; v.Carrying = a.Carrying;
                // Times are in minutes. Part of a minute counts as a whole one, so 0.2 left gives
                // 1, and an overdue birth shows 0.
                v.DueInMinutes = a.Carrying ? Math.Max(0, (int)Math.Ceiling(a.DueAt - now)) : 0;
                // Example: born 3000 minutes ago is 3000 / 1440 = 2.08, so 2 days.
                v.AgeDays = Math.Max(0, (int)Math.Floor((now - a.BornAt) / MinutesPerDay));
                // Adult gives 0, young that will not grow gives NeverGrown, otherwise the minutes
                // left, clamped to 0 once overdue.
                v.GrownInMinutes = !v.Young ? 0
                    : !grows ? NeverGrown
                    : Math.Max(0, (int)Math.Ceiling(a.BornAt + cfg.AdultAfterDays * MinutesPerDay - now));
                v.ExtraMeat = a.ExtraMeat;
                v.Led = a.LedBy != 0;
                v.LedByMe = a.LedBy != 0 && a.LedBy == actor;
                pen = sim.Pen(a.Pen);
                if (a.Alive)
                {
                    foreach (ProductDef d in cfg.ProductsOf(kd))
                    {
                        // Only the milk, fleece and feathers products become rows; every other
                        // product is skipped.
                        CareAction ac = d.Id == "milk" ? CareAction.Milk : d.Id == "fleece" ? CareAction.Shear
                            : d.Id == "feathers" ? CareAction.Pluck : CareAction.None;
                        if (ac == CareAction.None) continue;
                        // ShearInDays is set only for a kind with fleece; it is 0 otherwise.
                        if (ac == CareAction.Shear) v.ShearInDays = cfg.DaysToShearSeason(now);
                        double wait = sim.ReadyIn(a, d, now);
                        Add(v, sim, actor, target, ac, null, bag, atFrame,
                            wait > 0 && !double.IsInfinity(wait) ? (int)Math.Ceiling(wait) : 0);
                    }
                    // Fowl and horses are not offered the rope.
                    if (kd != null && kd.Body != "fowl" && kd.Body != "horse")
                        Add(v, sim, actor, target, v.LedByMe ? CareAction.LetGo : CareAction.Lead, null, bag, atFrame);
                    // Slaughter is listed for every living animal; whether it is allowed is left
                    // to Check.
                    Add(v, sim, actor, target, CareAction.Slaughter, null, bag, atFrame);
                }
                else
                {
                    // Skinning is offered only while the body is a whole carcass; butchering is
                    // offered at any dead stage that has drops.
                    if (a.Stage == AnimalStage.Carcass && sim.HasStage(a, DropStage.Skinned))
                        Add(v, sim, actor, target, CareAction.Skin, null, bag, atFrame);
                    if (sim.HasStage(a, DropStage.Butchered))
                        Add(v, sim, actor, target, CareAction.Butcher, null, bag, atFrame);
                }
            }

            // For an animal this is its own pen, so the pen's state fills in for both kinds of
            // target. Pen actions are added only for pen targets.
            if (pen != null)
            {
                v.Pen = pen.Id;
                v.Shelter = pen.Shelter; v.Pasture = pen.Pasture;
                v.Bedded = pen.Bedding > 0 || pen.BeddingLeft > 0;
                v.Water = B(pen.Water); v.WaterMost = B(cfg.WaterUnits);
                v.FeedUnits = B(pen.FeedUnits); v.FeedMost = B(cfg.FeedBundles);
                // Bedding left over from an earlier bundle counts as one unit: 2 bundles plus
                // leftovers shows 3.
                v.Bedding = B(pen.Bedding + (pen.BeddingLeft > 0 ? 1 : 0));
                v.BeddingMost = B(cfg.BeddingMost);
                v.Eggs = B(pen.Eggs);
                // Byte fields clamp, so a pen holding more than 255 beasts shows 255.
                v.Beasts = B(sim.CountInPen(pen.Id)); v.BeastsMost = B(cfg.PerPen);
                foreach (var kv in pen.Feed)
                    if (kv.Value > 0) v.FeedIn.Add((kv.Key, kv.Value));
                foreach (var kv in pen.Open) if (kv.Value > 0) v.Leftovers = true;
                v.Muck = B(pen.Muck);
                foreach (var kv in pen.Nest)
                    if (kv.Value > 0) v.NestIn.Add((kv.Key, kv.Value));
                // The store's contents are shown only to the pen's keeper.
                if (pen.Keeps(actor))
                    foreach (var kv in pen.Store) if (kv.Value > 0) v.Stored.Add((kv.Key, kv.Value));

                if (target.IsPen)
                {
                    EatsIn(v, sim, pen);
                    // Each carried key gets at most one row however many stacks carry it; keys
                    // compare ordinally.
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    if (carried != null)
                        foreach (string key in carried)
                        {
                            if (string.IsNullOrEmpty(key) || !seen.Add(key)) continue;
                            // Only carried feed that this pen's stock eats.
                            if (cfg.IsFeed(key, sim.Settings.IsFoodOrDrink) && sim.FeedsThisPen(pen, key))
                                Add(v, sim, actor, target, CareAction.Feed, key, bag, atFrame,
                                    count: bag != null ? bag.Count(key) : 0);
                        }
                    Add(v, sim, actor, target, CareAction.Water, null, bag, atFrame);
                    // Carried bedding is offered only while the pen has shelter.
                    if (pen.Shelter && carried != null)
                    {
                        // Cleared so that a key already seen as feed can still get a bedding row.
                        seen.Clear();
                        foreach (string key in carried)
                            if (cfg.IsBedding(key) && seen.Add(key))
                                Add(v, sim, actor, target, CareAction.Bedding, key, bag, atFrame,
                                    count: bag != null ? bag.Count(key) : 0);
                    }
                    // Gathering is offered when eggs are laid, or always to the keeper.
                    if (pen.Eggs > 0 || v.Mine)
                        Add(v, sim, actor, target, CareAction.CollectEggs, null, bag, atFrame);
                    foreach (var nk in v.NestIn)
                    {
                        string key = nk.Item1;
                        // One row per nest item with a count above zero.
                        Add(v, sim, actor, target, CareAction.TakeEgg, key, bag, atFrame);
                    }
                    Add(v, sim, actor, target, CareAction.MuckOut, null, bag, atFrame);
                    // The keeper may put by what is carried and stockable.
                    if (v.Mine && carried != null)
                    {
                        seen.Clear();
                        foreach (string key in carried)
                            if (!string.IsNullOrEmpty(key) && seen.Add(key) && sim.Stockable(key))
                                Add(v, sim, actor, target, CareAction.Stock, key, bag, atFrame,
                                    count: bag != null ? bag.Count(key) : 0);
                    }
                    if (v.Mine)
                        foreach (var kv in v.Stored)
                            Add(v, sim, actor, target, CareAction.Unstock, kv.Item1, bag, atFrame, count: kv.Item2);
                }
            }
            return v;
        }

        /// The feed keys that any living animal in this pen eats, by the
        /// config's feed table.
        static void EatsIn(CareView v, HusbandrySim sim, PenRecord pen)
        {
            var species = new HashSet<string>(StringComparer.Ordinal);
            foreach (AnimalRecord a in sim.AnimalList)
                if (a.Alive && a.Pen == pen.Id && sim.SpeciesOf(a) != null) species.Add(sim.SpeciesOf(a).Id);
            foreach (var kv in sim.Config.Feed)                   // feed key -> species -> units
                foreach (string sp in species)
                    if (kv.Value.ContainsKey(sp)) { v.Eats.Add(kv.Key); break; }
        }

        static void Add(CareView v, HusbandrySim sim, ulong actor, CareTarget target, CareAction action, string item, IItemStore bag, bool atFrame,
            int readyIn = 0, int count = 0)
        {
            // A null reason means the action is permitted. Seconds comes from the sim for refused
            // rows too.
            string reason = sim.Check(actor, target, action, item, bag, atFrame, out double seconds);
            // Needs comes straight from the sim (NeededFor) rather than being
            // derived here, so the UI and the sim agree on the wording.
            v.Options.Add(new CareOption { Action = action, Item = item, Have = count, Seconds = (float)seconds, Reason = reason,
                ReadyInMinutes = reason == "not_ready" ? readyIn : 0,
                Needs = reason == "needs_item" || reason == "needs_tool"
                    ? FirstAndLast(sim.NeededFor(target, action, item, reason)) : null });
        }

        /// The first and last '|'-separated parts of a need, joined by the
        /// last separator; anything between them is dropped.
        static string FirstAndLast(string needs)
        {
            // Example: "a|b|c" becomes "a|c"; "a|b" and "a" come back unchanged; null or empty
            // gives null.
            if (string.IsNullOrEmpty(needs)) return null;
            int first = needs.IndexOf('|');
            int last = needs.LastIndexOf('|');
            return first >= 0 && first != last ? needs.Substring(0, first) + needs.Substring(last) : needs;
        }

        /// The words for a feed key: the abstract keys get a phrase, anything
        /// else its item name (or the key itself when no namer is given).
        /// Shared with PenPanel so the two screens use the same words.
        public static string FeedWord(string key, Func<string, string> itemName)
        {
            // The abstract keys match exactly and case-sensitively; any other key goes to the
            // namer.
            return key == "grainSack" ? "any sack of grain"
                : key == "spoiledFood" ? "spoiled food"
                : itemName != null ? itemName(key) : key;
        }

        /// The words for what a refused row needs. Shared with
        /// PenPanel.
        public static string NeedsWords(string needs, Func<string, string> itemName) =>
            WorkDeny.Needs(needs, itemName);

        /// The label of a row's action - kept together so a word changed here
        /// changes every screen that shows it.
        public static string ActionWord(CareAction a) => a switch
        {
            CareAction.Milk => "Milk",
            CareAction.Shear => "Shear",
            CareAction.Pluck => "Pluck feathers",
            CareAction.Slaughter => "Slaughter",
            CareAction.Skin => "Skin",
            CareAction.Butcher => "Butcher",
            CareAction.Feed => "Fill the feeder",
            CareAction.Water => "Pour water",
            CareAction.Bedding => "Spread bedding",
            CareAction.CollectEggs => "Gather the eggs",
            CareAction.TakeEgg => "Take the egg",
            CareAction.Lead => "Lead on a rope",
            CareAction.LetGo => "Let go",
            CareAction.MuckOut => "Muck out",
            CareAction.Stock => "Put by",
            CareAction.Unstock => "Take from the store",
            _ => "",
        };
    }
}
