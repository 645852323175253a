using System;
using RP.Camp;
using RP.Items;

namespace RP.Build
{
    /// <summary>
    /// One seed in a bed: the sack you sow it from, the crop it is, how
    /// many stand it produces when bare, and how many days from sown to
    /// ripe at full wetness and weeding.
    /// </summary>
    public sealed class GardenCrop
    {
        public string Seed;
        public int Sown;
        public string Crop;
        public int Yield;
        public float Days;
    }

    /// <summary>
    /// What is growing in a bed: seed, who put it in, how grown, how wet,
    /// how weedy, and since when it has been ripe.
    /// </summary>
    public sealed class GardenPlot
    {
        public string Seed;
        public ulong Owner;
        public float Grown;
        public float Wet;
        public float Weeds;
        public double Ripe;
    }

    /// <summary>
    /// Garden beds: sowing, watering, weeding, growing and harvesting.
    /// A ripe crop keeps three days before it bolts; bolted stands yield
    /// half.
    /// </summary>
    public static class Garden
    {
        /// <summary>
        /// Wet drains from 1 to 0 over this many minutes without rain, so the 0.5 a new sowing
        /// starts with lasts 720.
        /// </summary>
        public const double WetMinutes = 1440;    // a day from soaked to dust
        /// <summary>
        /// Weeds climb from 0 to 1 over this span and pass the 0.5 mark that Step reports after
        /// 1440 minutes.
        /// </summary>
        public const double WeedMinutes = 2880;   // two days of neglect
        /// <summary>
        /// 1080 × 4 = 4320 minutes, which is three days of WetMinutes. A crop ripe for exactly that
        /// long is still Ripe; any longer and it bolts.
        /// </summary>
        public const double RipeKeeps = 1080 * 4; // three days before it bolts

        // Crops by seed.
        public static readonly GardenCrop[] Crops =
        {
            new GardenCrop { Seed = "CabbageSeed", Sown = 1,
                Crop = "Cabbage", Yield = 3, Days = 5 },
            new GardenCrop { Seed = "TurnipSeed", Sown = 1,
                Crop = "Turnip", Yield = 8, Days = 3 },
            new GardenCrop { Seed = "DriedPeas", Sown = 2,
                Crop = "DriedPeas", Yield = 6, Days = 4 },
            new GardenCrop { Seed = "Onion", Sown = 2,
                Crop = "Onion", Yield = 6, Days = 4 },
            new GardenCrop { Seed = "Garlic", Sown = 1,
                Crop = "Garlic", Yield = 4, Days = 5 },
            new GardenCrop { Seed = "BroadBeans", Sown = 2,
                Crop = "BroadBeans", Yield = 6, Days = 4 }
        };

        public static GardenCrop Of(string seed)
        {
            foreach (GardenCrop c in Crops) if (c.Seed == seed) return c;
            return null;
        }

        public static GardenStage Stage(GardenPlot p, double now)
        {
            if (p == null || p.Grown < 0.3f) return GardenStage.Sown;
            if (p.Grown < 0.7f) return GardenStage.Young;
            if (p.Grown < 1f) return GardenStage.Grown;
            // Ready relies on Bolted coming after Ripe in GardenStage.
            return now - p.Ripe > RipeKeeps ? GardenStage.Bolted : GardenStage.Ripe;
        }

        /// <summary>
        /// Ripe or bolted.
        /// </summary>
        public static bool Ready(GardenPlot p, double now) =>
            p != null && Stage(p, now) >= GardenStage.Ripe;

        /// <summary>
        /// Has anything in the bag, anywhere, that will carry water —
        /// a containered drink.
        /// </summary>
        public static bool HasWater(Items.IItemStore bag)
        {
            if (bag == null) return false;
            foreach (string c in CampBook.Water)
                if (bag.Count(c) > 0) return true;
            return false;
        }

        /// <summary>
        /// Each action returns one of these when it refuses, and null when it succeeded.
        /// </summary>
        public const string Busy =
            "Something is growing in it already.";
        public const string NoSeed = "You have nothing to sow.";
        public const string NoWater =
            "You need water in a bucket or a waterskin.";
        public const string NotRipe = "It is not ready yet.";
        public const string Empty = "Nothing grows in it.";
        public const string NotDug = "The bed is not dug yet.";
        public const string Clean = "There are no weeds to pull.";

        /// <summary>
        /// Sows a seed in a dug, empty bed, taking the seeds from the bag.
        /// </summary>
        public static string Sow(BuildState b, Items.IItemStore bag,
            ulong actor, string seed)
        {
            if (b == null || b.Kind != BuildKind.GardenBed || !b.Done)
                return NotDug;
            if (b.Plot != null) return Busy;
            GardenCrop c = Of(seed);
            if (c == null || bag == null || bag.Count(seed) < c.Sown)
                return NoSeed;
            // Seeds leave the bag only after every check has passed, so a refused sowing costs
            // nothing.
            bag.Take(seed, c.Sown);
            b.Plot = new GardenPlot { Seed = seed, Owner = actor, Wet = 0.5f };
            return null;
        }

        /// <summary>
        /// Soaks the bed if the bag holds water: a bucket, a waterskin.
        /// </summary>
        public static string Water(BuildState b, Items.IItemStore bag)
        {
            if (b?.Plot == null) return Empty;
            if (!HasWater(bag)) return NoWater;
            // Only the presence of water is checked; nothing is taken from the bag.
            b.Plot.Wet = 1f;
            return null;
        }

        public static string Weed(BuildState b)
        {
            if (b?.Plot == null) return Empty;
            // Below 0.05, which is about 144 minutes of growth, the bed counts as clean and is
            // left as is.
            if (b.Plot.Weeds < 0.05f) return Clean;
            b.Plot.Weeds = 0f;
            return null;
        }

        /// <summary>
        /// Stands of a ripe crop: weeds shrink the picking, and a bolted
        /// crop yields half.
        /// </summary>
        public static int YieldOf(GardenPlot p, double now)
        {
            GardenCrop c = Of(p?.Seed);
            if (c == null || !Ready(p, now)) return 0;
            // Math.Round sends halves to the even number. A cabbage (3) under full weeds gives
            // 1.5, rounded to 2, then 1 if bolted. The result is never below 1.
            int n = Math.Max(1,
                (int)Math.Round(c.Yield * (1 - 0.5 * p.Weeds)));
            return Stage(p, now) == GardenStage.Bolted ? Math.Max(1, n / 2) : n;
        }

        public static string Harvest(BuildState b, Items.IItemStore bag,
            double now, out int got)
        {
            // got is set first so it is defined on every return. The bed is emptied only after the
            // crop has been given.
            got = 0;
            GardenPlot p = b?.Plot;
            if (p == null) return Empty;
            if (!Ready(p, now)) return NotRipe;
            GardenCrop c = Of(p.Seed);
            got = YieldOf(p, now);
            FoodEntry f = FoodBook.Of(c.Crop);
            bag.Give(c.Crop, got, f != null
                ? CampBook.Tagged(f, 0, 0, now) : ItemTag.None);
            b.Plot = null;
            return null;
        }

        /// <summary>
        /// Time passing, drier, greener. A bed dries to nothing but its
        /// rain; weeds creep while it sits; a sown crop grows by grows.
        /// Growth counts only for the minutes the soil stood soaked —
        /// a bed that dries out waits.
        /// </summary>
        public static bool Step(BuildState b, double minutes, float rain,
            bool grows, double now)
        {
            GardenPlot p = b?.Plot;
            if (p == null || minutes <= 0) return false;
            // Stage at the step's start, taken before the plot changes, so ripening or bolting
            // during the step shows in the result.
            GardenStage was = Stage(p, now - minutes);
            bool wasDry = p.Wet <= 0f, wasWeedy = p.Weeds >= 0.5f;
            bool rains = rain > 0.1f;
            // Without rain, only the minutes before the bed dried out count. For example, Wet 0.25
            // over a 600-minute step gives 360.
            double wetMinutes = rains ? minutes
                : Math.Min(minutes, p.Wet * WetMinutes);
            p.Wet = rains ? 1f
                : (float)Math.Max(0, p.Wet - minutes / WetMinutes);
            p.Weeds = (float)Math.Min(1, p.Weeds + minutes / WeedMinutes);
            GardenCrop c = Of(p.Seed);
            if (grows && c != null && p.Grown < 1f && wetMinutes > 0)
            {
                // One fully wet day adds 1/Days, slowed by half at full weeds, using the weeds as
                // already raised this step. A clean turnip (Days 3) ripens after 4320 soaked
                // minutes, and a fully weedy one after 8640.
                p.Grown = (float)Math.Min(1,
                    p.Grown + wetMinutes / (c.Days * WetMinutes)
                        * (1 - 0.5 * p.Weeds));
                // Snapping to 1 stops float drift from leaving the crop stuck just short. Once
                // Grown is 1 the guard above shuts, so Ripe is stamped once, with the step's end
                // time.
                if (p.Grown > 0.999f) { p.Grown = 1f; p.Ripe = now; }
            }
            // True only when the stage, dryness or the 0.5 weed mark changed.
            return Stage(p, now) != was
                || ((p.Wet <= 0f) != wasDry)
                || ((p.Weeds >= 0.5f) != wasWeedy);
        }
    }
}
