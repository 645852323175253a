/*
 * A fixed table maps each BuildKind to a BuildSpec, and a few lookups read it. Of fetches one spec
 * and All walks every spec. Needs reads how many of one item a spec's cost asks for, and RefundOf
 * scales that count by the spec's Refund fraction and rounds down. Specs name their tools through
 * the shared tool groups declared at the top. Needs and RefundOf take a spec rather than a kind,
 * so callers usually pass the result of Of.
 */
using RP.Items;

namespace RP.Build
{
    /// <summary>
    /// What one kind of build is made of: what it costs to raise, what
    /// each needed stuff may be, how long and what to do with your hands
    /// while doing it, and what it is then — a wall, a bed, a place to
    /// put things, a work surface.
    /// </summary>
    public static class BuildSpecs
    {
        // Axe-ish: the Hatchet and its bearded and long cousins.
        public static readonly string[] Axe =
            { "Hatchet", "Handaxe", "Longaxe", "BeardedAxe" };
        /// <summary>
        /// Each spec's Tools is an array of these shared groups, such as { Axe, Hammer } for the
        /// shed. Every spec that lists a group holds the same array instance, because a readonly
        /// field fixes only the reference and not the elements. Changing an entry here therefore
        /// changes every spec that uses the group.
        /// </summary>
        public static readonly string[] Hammer = { "SmithHammer", "Hammer" };
        /// <summary>
        /// The only name in this group is "Saw", and only the Carpenter's bench lists it, alongside
        /// Hammer.
        /// </summary>
        public static readonly string[] Saw = { "Saw" };
        /// <summary>
        /// "Hatchet" and "Handaxe" are in both this group and Axe, so either one can stand for a
        /// tool in either group.
        /// </summary>
        public static readonly string[] Knife =
        {
            "Knife", "Skinningknife", "Nobleskinningknife", "Cleaver",
            "TableKnife", "Hatchet", "Handaxe"
        };

        /// <summary>
        /// The table is built once, when the class is first used, through a collection initializer
        /// that calls Add for each entry. A repeated BuildKind key throws at that point and makes
        /// the whole class unusable, so each kind may appear only once. Each entry sets its Kind to
        /// the same value as its key. Some entries leave out Tools, Refund or DecayDays, and those
        /// then take whatever default BuildSpec gives them.
        /// </summary>
        private static readonly
            System.Collections.Generic.Dictionary<BuildKind, BuildSpec> Specs =
            new System.Collections.Generic.Dictionary<BuildKind, BuildSpec>
        {
            {
                BuildKind.LeanTo, new BuildSpec
                {
                    Kind = BuildKind.LeanTo, Name = "Lean-to",
                    Width = 2.2f, Depth = 1.4f,
                    Cost = new[]
                    {
                        ("AshStaves", 3), ("Brushwood", 4)
                    },
                    Tools = new[] { Axe }, Work = 40,
                    Shelter = true, Rest = true,
                    Health = 80, DecayDays = 10
                }
            },
            {
                BuildKind.Tent, new BuildSpec
                {
                    Kind = BuildKind.Tent, Name = "Tent",
                    Width = 2f, Depth = 1.6f,
                    Cost = new[]
                    {
                        ("CoarseLinen", 2), ("Rope", 1),
                        ("AshStaves", 2)
                    },
                    Tools = new[] { Knife }, Work = 30,
                    Shelter = true, Rest = true, Refund = 0.75f,
                    Health = 50, DecayDays = 10
                }
            },
            {
                BuildKind.Fence, new BuildSpec
                {
                    Kind = BuildKind.Fence, Name = "Wattle fence",
                    Width = 2f, Depth = 0.3f,
                    Cost = new[]
                    {
                        ("WillowWithies", 2), ("AshStaves", 1)
                    },
                    Tools = new[] { Axe }, Work = 20,
                    Blocks = true, Health = 60, Small = true, Joins = true,
                    DecayDays = 21
                }
            },
            {
                BuildKind.Gate, new BuildSpec
                {
                    Kind = BuildKind.Gate, Name = "Wattle gate",
                    Width = 1.4f, Depth = 0.3f,
                    Cost = new[]
                    {
                        ("WillowWithies", 2), ("AshStaves", 2),
                        ("LeatherStrap", 1)
                    },
                    Tools = new[] { Axe }, Work = 25, Joins = true,
                    Health = 60, Small = true, DecayDays = 21
                }
            },
            {
                BuildKind.Shed, new BuildSpec
                {
                    Kind = BuildKind.Shed, Name = "Log shed",
                    Width = 2.4f, Depth = 1.8f,
                    Cost = new[]
                    {
                        ("Log", 4), ("ShingleBundle", 2),
                        ("Board", 2), ("NailBundle", 1)
                    },
                    Tools = new[] { Axe, Hammer }, Work = 150,
                    Blocks = true, Store = 16,
                    Health = 400, DecayDays = 21
                }
            },
            {
                BuildKind.Workbench, new BuildSpec
                {
                    Kind = BuildKind.Workbench, Name = "Carpenter's bench",
                    Width = 1.6f, Depth = 0.8f,
                    Cost = new[]
                    {
                        ("Board", 3), ("Log", 1),
                        ("NailBundle", 1)
                    },
                    Tools = new[] { Hammer, Saw }, Work = 60,
                    Blocks = true, Station = "CarpenterBench",
                    Health = 150
                }
            },
            {
                BuildKind.ChoppingBlock, new BuildSpec
                {
                    Kind = BuildKind.ChoppingBlock, Name = "Chopping block",
                    Width = 0.8f, Depth = 0.8f,
                    Cost = new[] { ("Log", 1) },
                    Tools = new[] { Axe }, Work = 15,
                    Blocks = true, Station = "ChoppingBlock",
                    Health = 120, Refund = 1
                }
            },
            {
                BuildKind.DryingRack, new BuildSpec
                {
                    Kind = BuildKind.DryingRack, Name = "Drying rack",
                    Width = 1.6f, Depth = 0.6f,
                    Cost = new[]
                    {
                        ("AshStaves", 2), ("WillowWithies", 2)
                    },
                    Tools = new[] { Knife }, Work = 20,
                    Dries = true, Health = 40
                }
            },
            {
                BuildKind.LimePit, new BuildSpec
                {
                    Kind = BuildKind.LimePit, Name = "Lime pit",
                    Width = 1.6f, Depth = 1.6f,
                    Cost = new[] { ("Board", 3) },
                    Tools = new[] { Axe }, Work = 60,
                    Blocks = true, Station = "LimePit",
                    Health = 200, Smells = true, DecayDays = 21
                }
            },
            {
                BuildKind.FleshingBeam, new BuildSpec
                {
                    Kind = BuildKind.FleshingBeam, Name = "Fleshing beam",
                    Width = 1.6f, Depth = 0.6f,
                    Cost = new[] { ("Log", 1), ("AshStaves", 1) },
                    Tools = new[] { Axe }, Work = 40,
                    Blocks = true, Station = "FleshingBeam",
                    Health = 150, Smells = true, DecayDays = 21
                }
            },
            {
                BuildKind.TanningVat, new BuildSpec
                {
                    Kind = BuildKind.TanningVat, Name = "Tanning vat",
                    Width = 1.6f, Depth = 1.6f,
                    Cost = new[]
                    {
                        ("Board", 4), ("NailBundle", 1)
                    },
                    Tools = new[] { Axe, Hammer }, Work = 90,
                    Blocks = true, Station = "BarkVat",
                    Health = 250, Smells = true, DecayDays = 21
                }
            },
            {
                BuildKind.TawingTub, new BuildSpec
                {
                    Kind = BuildKind.TawingTub, Name = "Tawing tub",
                    Width = 1.2f, Depth = 1.2f,
                    Cost = new[]
                    {
                        ("Board", 3), ("NailBundle", 1)
                    },
                    Tools = new[] { Hammer }, Work = 60,
                    Blocks = true, Station = "TawingTub",
                    Health = 200, Smells = true, DecayDays = 21
                }
            },
            {
                BuildKind.RenderingKettle, new BuildSpec
                {
                    Kind = BuildKind.RenderingKettle, Name = "Rendering kettle",
                    Width = 1.2f, Depth = 1f,
                    Cost = new[]
                    {
                        ("IronCauldron", 1), ("Stone", 4)
                    },
                    Work = 30,
                    Blocks = true, Station = "RenderingKettle",
                    Health = 300, Refund = 1, DecayDays = 21
                }
            },
            {
                BuildKind.SmokingRack, new BuildSpec
                {
                    Kind = BuildKind.SmokingRack, Name = "Smoking rack",
                    Width = 1.4f, Depth = 1f,
                    Cost = new[]
                    {
                        ("AshStaves", 3), ("WillowWithies", 2),
                        ("Stone", 4)
                    },
                    Tools = new[] { Axe }, Work = 40,
                    Smokes = true, Health = 80, DecayDays = 14
                }
            },
            {
                BuildKind.GardenBed, new BuildSpec
                {
                    Kind = BuildKind.GardenBed, Name = "Garden bed",
                    Width = 1.6f, Depth = 0.9f,
                    Cost = new[] { ("WillowWithies", 2) },
                    Work = 45, Health = 30, DecayDays = 14
                }
            },
            {
                BuildKind.ClayOven, new BuildSpec
                {
                    Kind = BuildKind.ClayOven, Name = "Clay oven",
                    Width = 1.4f, Depth = 1.2f,
                    Cost = new[]
                    {
                        ("Stone", 6), ("WillowWithies", 3)
                    },
                    Tools = new[] { Axe }, Work = 90,
                    Blocks = true, Station = "BreadOven",
                    Health = 300, DecayDays = 21
                }
            },
            {
                BuildKind.BrewingVat, new BuildSpec
                {
                    Kind = BuildKind.BrewingVat, Name = "Brewing vat",
                    Width = 1.2f, Depth = 1.2f,
                    Cost = new[]
                    {
                        ("Board", 4), ("NailBundle", 1)
                    },
                    Tools = new[] { Axe, Hammer }, Work = 80,
                    Blocks = true, Station = "BrewingVat",
                    Health = 200, DecayDays = 21
                }
            },
            {
                BuildKind.Quern, new BuildSpec
                {
                    Kind = BuildKind.Quern, Name = "Quern",
                    Width = 0.9f, Depth = 0.9f,
                    Cost = new[]
                    {
                        ("QuernStone", 1), ("Board", 1)
                    },
                    Tools = new[] { Hammer }, Work = 20,
                    Blocks = true, Station = "Quern",
                    Health = 300, Refund = 1, DecayDays = 21
                }
            },
            {
                BuildKind.Bedroll, new BuildSpec
                {
                    Kind = BuildKind.Bedroll, Name = "Bedroll",
                    Width = 1.1f, Depth = 0.6f,
                    Cost = new[] { ("Bedroll", 1) },
                    Work = 3, Rest = true, Refund = 1,
                    Health = 10, DecayDays = 5
                }
            }
        };

        /// <summary>
        /// Returns null for any kind that has no entry in the table, so callers must check the
        /// result before reading fields. Needs and RefundOf accept that null and return 0.
        /// </summary>
        public static BuildSpec Of(BuildKind kind) =>
            Specs.TryGetValue(kind, out BuildSpec s) ? s : null;

        /// <summary>
        /// Hands back the dictionary's live value collection without copying it. The order it
        /// yields is not one that Dictionary promises, so callers should not rely on it for display
        /// order.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<BuildSpec> All =>
            Specs.Values;

        /// <summary>
        /// Reads the cost of one item for a spec by scanning the spec's (item, count) pairs and
        /// comparing ids with exact, case-sensitive string equality.
        /// </summary>
        public static int Needs(BuildSpec s, string id)
        {
            // A null spec, such as an unknown kind passed through Of, counts as needing nothing.
            if (s == null) return 0;
            // Returns the first matching pair. If an item were listed twice in one cost, only its
            // first count would be seen. For the shed, "Log" gives 4.
            foreach ((string c, int n) in s.Cost)
                if (c == id) return n;
            // Any item that is not in the cost gives 0. For example, Needs on the lean-to with
            // "Rope" returns 0.
            return 0;
        }

        /// <summary>
        /// Gives back the whole units of one item returned when the build comes down: the needed
        /// count times Refund, rounded down. For the tent, where Refund is 0.75, "CoarseLinen"
        /// gives 2 × 0.75 = 1.5, which floors to 1, and "Rope" gives 0.75, which floors to 0. With
        /// Refund 1, as on the quern, every unit comes back. Many float fractions are not stored
        /// exactly, so a product meant to be whole can land just under it. The tiny 1e-6 added
        /// before Floor keeps such a value from losing a unit.
        /// </summary>
        public static int RefundOf(BuildSpec s, string id) =>
            s == null ? 0
                : (int)System.Math.Floor(Needs(s, id) * s.Refund + 1e-6);
    }
}
