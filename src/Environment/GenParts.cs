/*
 * Groups prop names into fixed families and picks usable members from them, where usable means
 * GenSizes.Has reports the name. Any draws one usable member at random through the caller's
 * GenRoll, and First takes the earliest usable one in list order. W, D and H read the x, y and z
 * of GenSizes.Of for a prop. The families are plain shared arrays, so one name can sit in several
 * of them.
 */
using UnityEngine;

// The ready lists of prop names the hand-made maps pick from.
namespace Environment
{
    public static class GenParts
    {
        // Any one with a measured size, or null where none of them are around.
        public static string Any(GenRoll roll, params string[] family)
        {
            // Counts the usable members first so the roll covers only those. With none, null comes
            // back before any draw, leaving the roll's stream untouched.
            int live = 0;
            foreach (string f in family) if (GenSizes.Has(f)) live++;
            if (live == 0) return null;
            // Int is inclusive at both ends, so the range 0 to live - 1 gives exactly one slot per
            // usable member.
            int want = roll.Int(0, live - 1);
            // Walks the family again and counts down only on usable names, because Has is tested
            // before the decrement. Example: family {a, b, c} with b unmeasured gives live 2. A
            // draw of 1 passes a (want goes from 1 to 0), skips b without counting, and returns c.
            foreach (string f in family)
                if (GenSizes.Has(f) && want-- == 0) return f;
            return null;
        }

        /// <summary>
        /// Order decides the result: the earliest measured name wins. The fallback is returned
        /// without any check, so it may itself have no measured size.
        /// </summary>
        public static string First(string fallback, params string[] names)
        {
            foreach (string n in names) if (GenSizes.Has(n)) return n;
            return fallback;
        }

        public static float W(string prop) => GenSizes.Of(prop).x;
        public static float D(string prop) => GenSizes.Of(prop).y;
        public static float H(string prop) => GenSizes.Of(prop).z;

        // Prop names grouped by what they are, so every map shares the word for a barrel.
        public static readonly string[] Barrel = { "IGC318", "IGC319", "IGC107", "IGC108" };
        public static readonly string[] BarrelWater = { "IGC320", "IGC321" };
        public static readonly string[] BarrelFull = { "IGC322", "IGC323", "IGC324", "IGC330" };
        public static readonly string[] Bucket = { "IGC331", "IGC332" };
        public static readonly string[] Tub = { "vyrivka", "IGC336" };
        public static readonly string[] Crate = { "IGC303", "IGC310", "IGC33", "IGC112" };
        public static readonly string[] CrateOpen = { "IGC304", "IGC34", "IGC24" };
        public static readonly string[] CrateFull = { "IGC306", "IGC312", "IGC23", "IGC28", "IGC31" };
        public static readonly string[] CrateTall = { "IGC25", "IGC26", "IGC27", "IGC29" };
        public static readonly string[] Chest = { "IGC307", "IGC150", "IGC152", "IGC154", "IGC156" };
        public static readonly string[] Sack = { "vrecko 1", "vrecko 2" };
        public static readonly string[] SackHeap = { "IGC313", "IGC343", "pitle", "Sacks_Stack" };
        public static readonly string[] Basket = { "kos", "kos 2", "IGC1021", "IGC1034" };
        public static readonly string[] BasketFull = { "IGC1020", "IGC1024", "IGC1025",
            "zelenina v kosi 1", "zelenina v kosi 2", "zelenina v kosi 3", "zelenina v kosi 5" };
        /// <summary>
        /// Pot and Jug share vaza 8, vaza 9 and vaza 10, so removing one of those names changes
        /// both families.
        /// </summary>
        public static readonly string[] Pot = { "pot 1", "kos 3", "IGC340", "vaza 7", "vaza 8", "vaza 9",
            "vaza 10" };
        public static readonly string[] Jug = { "vaza 1", "vaza 8", "vaza 9", "vaza 10", "flasa 1" };
        public static readonly string[] Cauldron = { "pot 2", "IGC334", "polievka v kotli", "polievka v kotli 2" };
        public static readonly string[] Split = { "IGC6", "IGC7", "drevo 4" };
        /// <summary>
        /// drevene fragmenty 1 is also listed in Scraps.
        /// </summary>
        public static readonly string[] SplitLoose = { "drevo 5", "drevene fragmenty 1", "drevene fragmenty 2",
            "dreveny fragment 11" };
        public static readonly string[] Rounds = { "IGC51", "IGC52", "IGC55", "IGC56" };
        public static readonly string[] Twigs = { "kusy stromu 1", "kusy stromu 2", "palicky 1" };
        public static readonly string[] Fagot = { "Fagot_Lying", "Fagot_Standing" };
        public static readonly string[] Log = { "IGC3", "IGC4" };
        public static readonly string[] Post = { "IGC147", "IGC148", "IGC149" };
        public static readonly string[] Stake = { "IGC369", "IGC370", "IGC372" };
        public static readonly string[] Plank = { "doska 1", "doska 2", "doska 3", "doska 4" };
        public static readonly string[] Stone = { "kamen 2", "kamen 3", "kamen 5", "kamen 6", "kamen 8", "kamen 10",
            "IGC366" };
        public static readonly string[] Pebbles = { "kamienky 3", "kamienky 4", "kamienky 5", "kamienky 7", "kamienky 8",
            "kamienky 9" };
        public static readonly string[] Coal = { "IGC102", "kamienky 1", "kamienky 2" };
        public static readonly string[] Hay = { "IGC373", "IGC390" };
        public static readonly string[] Scraps = { "dreveny fragment 10", "dreveny fragment 12",
            "dreveny fragment 19", "dreveny fragment 20", "drevene fragmenty 1", "kus lode 1", "kus lode 4" };
        public static readonly string[] Ladder = { "rebrik 1", "rebrik 2", "IGC345" };
        public static readonly string[] Weeds = { "sucha husta travicka 2", "sucha husta travicka 5",
            "sucha husta travicka 8", "husta travicka 2", "travicka 5", "rastlina 2" };
        public static readonly string[] Leaves = { "listie 1", "listie 2", "listie 3" };
        public static readonly string[] Bones = { "IGC60" };
        public static readonly string[] Hide = { "medvedia koza 1", "medvedia koza 3", "medvedia koza 5" };
        public static readonly string[] Bench = { "IGC137", "IGC146" };
        public static readonly string[] Stool = { "stolicka 1", "IGC136" };
        public static readonly string[] Table = { "IGC131", "IGC125", "IGC1031" };
        public static readonly string[] Cart = { "IGC327", "IGC62", "IGC47" };

        /// <summary>
        /// These families are readonly only as references. Their elements can still be written, and
        /// any such write is seen by every caller that reads the array.
        /// </summary>
        public static readonly string[] FirePit = { "ohnisko 3", "ohnisko 4", "ohnisko 5" };
        public static readonly string[] Fire = { "Campfire" };
        public static readonly string[] Bedroll = { "Bedroll_Blanket", "Bedroll_Cloak" };
        public static readonly string[] Tent = { "Tent1", "Tent2" };
        public static readonly string[] Pavilion = { "Tent3", "Tent4", "Tent7", "Tent8" };
        public static readonly string[] Ridge = { "IGC392", "IGC393" };
        public static readonly string[] LeanTo = { "LeanTo_Boughs", "LeanTo_Hides" };
        public static readonly string[] Rubble = { "Rubble_Heap", "Rubble_Low" };
        public static readonly string[] Charred = { "Beam_Charred", "Timbers_Fallen" };
    }
}
