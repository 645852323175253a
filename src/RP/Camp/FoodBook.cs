// Procedural food life: how long each food keeps, what it spoils into,
// and how it roasts, smokes or goes in the pot. Preservation - salting,
// smoking, drying - and cooking lengthen a food's keep.

using System;
using System.Collections.Generic;

namespace RP.Camp
{
    // One entry per food. Keyed on the bare prefab id; Of strips the path
    // the game reports on an item.
    public static class FoodBook
    {
        /// <summary>
        /// Keyed with ordinal comparison, so ids must match exactly, case included. The dictionary
        /// is filled only by the static constructor through Add.
        /// </summary>
        static readonly Dictionary<string, FoodEntry> Foods =
            new Dictionary<string, FoodEntry>(StringComparer.Ordinal);

        // Cooked and preserved lives, in hours. Smoking holds meat longer
        // than fish; drying keeps best of all.
        public const float CookedMeatHours = 60f;
        /// <summary>
        /// The cooked and preserved lives are also used as plain lengths of keep for other foods
        /// below. For example, Gingerbread keeps SmokedFishHours, which is 720 hours or 30 days.
        /// </summary>
        public const float CookedFishHours = 36f;
        /// <summary>
        /// In days: salted meat 45, salted fish 120, smoked meat 60, smoked fish 30, dried meat 90
        /// and dried fish 365.
        /// </summary>
        public const float SaltedMeatHours = 1080f;
        public const float SaltedFishHours = 2880f;
        public const float SmokedMeatHours = 1440f;
        public const float SmokedFishHours = 720f;
        public const float DriedMeatHours = 2160f;
        public const float DriedFishHours = 8760f;

        /// <summary>
        /// Runs once, before the first use of FoodBook. Order matters only where an entry is
        /// changed through the indexer, since that entry must already exist.
        /// </summary>
        static FoodBook()
        {
            // Meat.
            Meat("Beef", CookedFishHours, null, 0.55f, CookedMeatHours, 3);
            // The Meat arguments are raw hours, spoiled id, roast, cook seconds, portions and the
            // id it smokes into; pork keeps 30 hours and smokes into BaconSlab.
            Meat("Pork", 30f, null, 0.6f, 65f, 3, "BaconSlab");
            // Mutton smokes into DriedMutton, which is entered below as a preserved food.
            Meat("Mutton", CookedFishHours, null, 0.5f, CookedMeatHours, 3, "DriedMutton");
            Meat("GoatMeat", CookedFishHours, null, 0.45f, CookedMeatHours, 3);
            // Raw keep is 48 hours, it rots into RottingVenison and it gives six portions.
            Meat("VenisonHaunch", 48f, "RottingVenison", 1f, 90f, 6);       // a bigger cut
            Meat("RawBoarHam", 48f, null, 1f, 90f, 6, "PorkHam");
            Meat("HareCarcass", 48f, "RottingHare", 0.7f, 70f, 4);

            // Fowl
            Fowl("DeadHen", 24f, "RottingFowl", 0.7f, 70f, "RoastChicken");
            // Null means the roasted duck becomes nothing else.
            Fowl("DeadDuck", 24f, "RottingFowl", 0.7f, 70f, null);
            Fowl("DeadGoose", 30f, "RottingFowl", 1f, 90f, "MartinmasGoose");
            Fowl("HazelGrouse", CookedFishHours, "RottingHazelGrouse", 0.25f, 45f, null);
            Fowl("PartridgeBrace", CookedFishHours, "RottingPartridges", 0.4f, 50f, null);

            // Fish
            Fish("FreshFish", 18f, "StinkingTrout", 0.25f, 30, 1);
            Fish("Grayling", 18f, "RottenGrayling", 0.25f, 30, 1);
            Fish("Barbel", 18f, "RottenBarbel", 0.3f, 35, 1);
            Fish("Burbot", 18f, "RottenBurbot", 0.3f, 35, 1);
            // Larger fish give three smoked pieces.
            Fish("Pike", 20f, "RottenPike", 0.6f, 45, 3);
            Fish("PondCarp", 20f, "RottenPondCarp", 0.6f, 45, 3);
            Fish("CatfishCut", 18f, "RottenCatfishCut", 0.45f, 40, 2);
            Fish("RoachOnWithy", 18f, "RottenRoach", 0.25f, 20, 1);     // already strung

            // Bread - no Roast.
            Add("RyeLoaf", FoodKind.Bread, 120f, "MouldyRyeLoaf");
            Add("WheatLoaf", FoodKind.Bread, 72f, "MouldyWheatLoaf");
            Add("BreadSlice", FoodKind.Bread, 48f, "MouldyBreadSlice");
            Add("FriedBread", FoodKind.Bread, 48f, "MouldyFriedBread");
            Add("GriddleCake", FoodKind.Bread, 72f, "MouldyGriddleCake");
            Add("PoppySeedRoll", FoodKind.Bread, 72f, "MouldyPoppySeedRoll");
            Add("LentenPretzel", FoodKind.Bread, 168f, "MouldyLentenPretzel");
            Add("Gingerbread", FoodKind.Bread, SmokedFishHours, "MustyGingerbread");
            // A null spoiled id means the food turns into nothing when it is spent.
            Add("HardRusk", FoodKind.Bread, SaltedFishHours, null);
            Add("FieldRation", FoodKind.Bread, SmokedFishHours, null);

            // Cooked dishes - sour rather than mould.
            Add("StewBowl", FoodKind.Pottage, 24f, "SourPottage");
            Add("PeaSoup", FoodKind.Pottage, 30f, "SourPeaSoup");
            Add("CabbageSoup", FoodKind.Pottage, 30f, "TurnedCabbageSoup");
            Add("BarleyGruel", FoodKind.Pottage, 30f, "SourBarleyGruel");
            Add("MilletPorridge", FoodKind.Pottage, CookedFishHours, "MouldyMilletPorridge");
            Add("BuckwheatPorridge", FoodKind.Pottage, CookedFishHours, "MouldyBuckwheatPorridge");
            Add("TripeBowl", FoodKind.Pottage, 24f, "SpoiledTripeBowl");
            Add("BryndzaDumplings", FoodKind.Pottage, CookedFishHours, "MouldyDumplings");
            Add("RoastChicken", FoodKind.Cooked, 48f, "SpoiledRoastChicken");
            Add("MartinmasGoose", FoodKind.Cooked, CookedMeatHours, "SpoiledMartinmasGoose");
            Add("PorkKnuckle", FoodKind.Cooked, 48f, "RottenPorkKnuckle");
            Add("BloodSausage", FoodKind.Cooked, 48f, "RottenBloodSausage");
            Add("LiverSausage", FoodKind.Cooked, 48f, "RottenLiverSausage");
            Add("SausageOnStick", FoodKind.Cooked, 72f, "MouldySausage");

            // Preserved - these keep.
            Add("BaconSlab", FoodKind.Preserved, SmokedMeatHours, "RancidBacon", null);
            // The indexer needs the entry to exist, so this must come after the Add above.
            Foods["BaconSlab"].Portions = 1f;
            Add("PorkHam", FoodKind.Preserved, SaltedFishHours, "MouldyHam");
            Add("DriedMutton", FoodKind.Preserved, DriedMeatHours, null);
            Add("GooseCracklings", FoodKind.Preserved, SmokedFishHours, "RancidGooseCracklings");
            Add("SmokedFish", FoodKind.Preserved, SmokedFishHours, "SpoiledSmokedFish");
            Add("Stockfish", FoodKind.Preserved, DriedFishHours, null);
            Add("HerringKeg", FoodKind.Preserved, 4320f, null);

            // Dairy. Sheep curd smokes into smoked sheep cheese.
            Add("MilkJug", FoodKind.Dairy, 24f, "SourMilk");
            Add("SourMilk", FoodKind.Dairy, 48f, "SpoiledSourMilk");
            Add("Buttermilk", FoodKind.Dairy, 48f, "SpoiledButtermilk");
            Add("Zincica", FoodKind.Dairy, 48f, "SpoiledZincica");
            Add("CurdCheese", FoodKind.Dairy, 96f, "MouldyCurdCheese");
            // The fifth argument makes sheep curd smokable, into SmokedSheepCheese.
            Add("SheepCurd", FoodKind.Dairy, 168f, "MouldySheepCurd", "SmokedSheepCheese");
            Add("SourCreamPot", FoodKind.Dairy, 96f, "MouldySourCream");
            Add("ButterCrock", FoodKind.Dairy, 336f, "RancidButter");
            Add("Lard", FoodKind.Dairy, 240f, "RancidLard");
            // Lard and LardPot both spoil into RancidLard but keep for different spans.
            Add("LardPot", FoodKind.Dairy, SmokedMeatHours, "RancidLard");
            Add("Cheese", FoodKind.Dairy, SmokedFishHours, "MouldyCheese");
            Add("SmokedSheepCheese", FoodKind.Dairy, SmokedMeatHours, "MouldyCheese");
            Add("BryndzaKeg", FoodKind.Dairy, SmokedFishHours, "MouldyBryndzaKeg");

            // Eggs keep for weeks.
            Add("HenEgg", FoodKind.Egg, 504f, "RottenHenEgg");
            Add("DuckEgg", FoodKind.Egg, 336f, "RottenDuckEgg");
            Add("GooseEgg", FoodKind.Egg, 504f, "RottenGooseEgg");

            // The garden. Long lives - roots last months.
            Garden("Cabbage", SmokedFishHours, "RottenCabbage", 3, "cabbage", FoodKind.Garden);
            // No pot base is passed, so carrots add portions to a pot without setting its base.
            Garden("Carrot", 480f, "RottenCarrot", 1f);
            Garden("Turnip", SmokedFishHours, "RottenTurnip", 1f);
            Garden("Parsnip", 480f, "RottenParsnip", 1f);
            Garden("Leek", 240f, "RottenLeek", 1f);
            Garden("Onion", SmokedMeatHours, "SproutedOnion", 1f);
            Garden("Garlic", DriedMeatHours, "SproutedGarlic", 0.5f);
            // Entered through Add, so these garden foods have no portions.
            Add("SauerkrautCrock", FoodKind.Garden, SaltedFishHours, null);
            Add("PickledTurnips", FoodKind.Garden, DriedMeatHours, null);
            Add("RoastedBroadBeans", FoodKind.Garden, 4320f, "MouldyBroadBeans");

            // Wild mushrooms.
            Garden("Mushrooms", 48f, "MaggotyCeps", 1f, null, FoodKind.Fungus);
            Garden("Chanterelles", 72f, "SlimyChanterelles", 1f, null, FoodKind.Fungus);
            Garden("HoneyFungus", 48f, "RottenHoneyFungus", 1f, null, FoodKind.Fungus);

            // Wild fruit and nuts.
            Add("Pears", FoodKind.Fruit, 240f, "RottenPears");
            Add("CrabApples", FoodKind.Fruit, 480f, "RottenCrabApples");
            Add("Plums", FoodKind.Fruit, 120f, "RottenPlums");
            Add("Quince", FoodKind.Fruit, SmokedFishHours, "RottenQuince");
            Add("Grapes", FoodKind.Fruit, 120f, "RottenGrapes");
            Add("Medlars", FoodKind.Fruit, 336f, "BlettedMedlars");
            Add("CornelianCherries", FoodKind.Fruit, 120f, "RottenCornelianCherries");
            Add("Sloes", FoodKind.Fruit, 336f, "RottenSloes");
            Add("HawthornBerries", FoodKind.Fruit, 240f, "RottenHawthornBerries");
            Add("RoseHips", FoodKind.Fruit, 336f, "RottenRoseHips");
            Add("Lingonberries", FoodKind.Fruit, SmokedFishHours, "MouldyLingonberries");
            Add("Hazelnuts", FoodKind.Nut, 4320f, null);
            Add("Walnuts", FoodKind.Nut, 5760f, null);
            Add("SweetChestnuts", FoodKind.Nut, DriedMeatHours, null);

            // Dry field crops. Pulses and meal grains each have their own
            // pot base; rye, wheat and flour take no pot.
            Grain("DriedPeas", DriedFishHours, 3, "peas");
            Grain("BroadBeans", DriedFishHours, 3, "beans");
            Grain("MilletBag", DriedFishHours, 4, "millet");
            Grain("BuckwheatSack", DriedFishHours, 4, "buckwheat");
            // Six times DriedMeatHours is 12960 hours, or 540 days.
            Grain("BarleySack", DriedMeatHours * 6, 6, "barley");
            // Oats share the barley pot base.
            Grain("OatGrainSack", DriedMeatHours * 6, 6, "barley");
            // Zero portions and no base, so rye, wheat and flour are never offered for the pot.
            Grain("RyeSack", DriedMeatHours * 6, 0f, null);
            Grain("WheatSack", DriedMeatHours * 6, 0f, null);
            Grain("FlourSack", SaltedFishHours, 0f, null);

            // Hides.
            Add("Rawhide", FoodKind.Hide, 96f, "HideScraps");
            Add("RawGoatHide", FoodKind.Hide, 72f, "HideScraps");
            Add("SheepPelt", FoodKind.Hide, 96f, "HideScraps");
            Add("Calfskin", FoodKind.Hide, 72f, "HideScraps");
            Add("Lambskin", FoodKind.Hide, 72f, "HideScraps");
            Add("KidSkin", FoodKind.Hide, 72f, "HideScraps");

            // Must stay after the Lard Add above, since the indexer needs the entry.
            Foods["Lard"].Portions = 1f;
        }

        /// <summary>
        /// Builds the entry and stores it under its id. A second Add with the same id replaces the
        /// first.
        /// </summary>
        static FoodEntry Add(string id, FoodKind kind, float hours,
                             string spoils, string smokes = null)
        {
            var e = new FoodEntry { Id = id, Kind = kind, Hours = hours, SpoilsTo = spoils, SmokesInto = smokes };
            Foods[id] = e;
            return e;
        }

        /// <summary>
        /// Every meat gets the "meat" pot base.
        /// </summary>
        static void Meat(string id, float hours, string spoils,
                         float roast, float seconds, float portions,
                         string smokes = null)
        {
            var e = Add(id, FoodKind.Meat, hours, spoils, smokes);
            e.Roast = roast;
            e.CookSeconds = seconds;
            e.Portions = portions;
            e.PotBase = "meat";
        }

        /// <summary>
        /// Fowl always gives three portions and the "meat" pot base, whatever the bird.
        /// </summary>
        static void Fowl(string id, float hours, string spoils,
                         float roast, float seconds, string into = null)
        {
            var e = Add(id, FoodKind.Fowl, hours, spoils);
            e.Roast = roast;
            e.CookSeconds = seconds;
            e.RoastsInto = into;
            e.Portions = 3;             // a whole bird
            e.PotBase = "meat";
        }

        /// <summary>
        /// Fish sets SmokesInto through Add, and gives two portions and the "fish" pot base.
        /// </summary>
        static void Fish(string id, float hours, string spoils,
                         float roast, float seconds, int smoked)
        {
            var e = Add(id, FoodKind.Fish, hours, spoils, "SmokedFish");
            e.Roast = roast;
            e.CookSeconds = seconds;
            e.SmokedCount = smoked;
            e.Portions = 2;
            e.PotBase = "fish";
        }

        /// <summary>
        /// Kind defaults to Garden, and the pot base stays null unless one is given.
        /// </summary>
        static void Garden(string id, float hours, string spoils,
                           float portions, string potBase = null,
                           FoodKind kind = FoodKind.Garden)
        {
            var e = Add(id, kind, hours, spoils);
            e.Portions = portions;
            e.PotBase = potBase;
        }

        /// <summary>
        /// Grain passes null as the spoiled id.
        /// </summary>
        static void Grain(string id, float hours, float portions,
                          string potBase)
        {
            var e = Add(id, FoodKind.Grain, hours, null);
            e.Portions = portions;
            e.PotBase = potBase;
        }

        // Looks a food up by its bare id, with or without the "item/" prefix.
        public static FoodEntry Of(string id)
        {
            // Null or empty ids find nothing.
            if (string.IsNullOrEmpty(id)) return null;
            // Strips the prefix once and case-sensitively, so "item/Beef" finds Beef but
            // "Item/Beef" does not.
            if (id.StartsWith("item/", StringComparison.Ordinal))
                id = id.Substring("item/".Length);
            return Foods.TryGetValue(id, out FoodEntry e) ? e : null;
        }

        /// <summary>
        /// The dictionary's live value collection, in no defined order; CampOffers builds its food
        /// offers by walking it.
        /// </summary>
        public static IEnumerable<FoodEntry> All => Foods.Values;

        // The life a food actually leads, in hours. Salted, smoked or dried
        // food keeps at least that method's life; raw food that has been
        // cooked keeps at least the cooked life. One function so every
        // reader of a food's life reads the same thing.
        public static float HoursOf(FoodEntry e, byte fare)
        {
            // An unknown food has no keep, and Freshness treats zero life as never ageing.
            if (e == null) return 0f;
            bool fish = e.Kind == FoodKind.Fish;
            // A keeping method decides the life before cooking is considered. For example,
            // FreshFish smoked is max(18, 720) = 720 hours.
            switch (Fare.KeptOf(fare))
            {
                case Kept.Salted:
                    return Math.Max(e.Hours, fish ? SaltedFishHours : SaltedMeatHours);
                case Kept.Smoked:
                    return Math.Max(e.Hours, fish ? SmokedFishHours : SmokedMeatHours);
                case Kept.Dried:
                    return Math.Max(e.Hours, fish ? DriedFishHours : DriedMeatHours);
            }
            // Only raw foods cooked at least to Done get the cooked floor. For example, Pork rises
            // from 30 to 60 hours, FreshFish from 18 to 36 and HareCarcass from 48 to 60.
            bool cookedLife = e.Raw && Fare.CookOf(fare) >= Cook.Done;
            // Max never shortens a food's own keep, and a food not cooked to Done keeps its raw
            // hours.
            return cookedLife ? Math.Max(e.Hours, fish ? CookedFishHours : CookedMeatHours) : e.Hours;
        }
    }
}
