namespace Animals {
    /// What each kind of pig is: its sheet, how much health it has, how easily it takes fright, how far it keeps, how fast it
    /// runs, whether it charges and how hard its tusks hit.
    public sealed class SwineBreed {
        public SwineKind kind;
        public string sheet;
        public bool wild;
        public bool young;
        public bool male;
        public float health;
        /// <summary>
        /// Multiplies a threat's scare in SwineHerd.Worst and, doubled, is how near an alarm must
        /// be to startle a village pig: a Sow at 1.3 startles within 2.6 units.
        /// </summary>
        public float fear;
        public float space;
        public float near;
        public float flee;
        public bool charges;
        public float tusk;
        public float tall;
        public float length;

        /// <summary>
        /// Of indexes All by the kind's number, so All must list one breed per kind in the enum's
        /// own order; a reordered enum or table hands out the wrong breed.
        /// </summary>
        public static SwineBreed Of(SwineKind kind) => All[(int)kind];

        private static readonly SwineBreed[] All = {
            new() { kind = SwineKind.Sow, sheet = "Sow", health = 55f, fear = 1.3f, space = 0.75f, near = 5f, flee = 3.4f, tall = 0.6f, length = 0.95f },
            new() { kind = SwineKind.Boar, sheet = "Boar", male = true, health = 70f, fear = 1f, space = 0.85f, near = 6f, flee = 3.4f, charges = true, tusk = 12f, tall = 0.62f, length = 1f },
            new() { kind = SwineKind.Piglet, sheet = "Piglet", young = true, health = 12f, fear = 1.5f, space = 0.32f, near = 1.3f, flee = 3f, tall = 0.3f, length = 0.45f },
            new() { kind = SwineKind.WildSow, sheet = "WildSow", wild = true, health = 75f, fear = 7f, space = 0.8f, near = 4f, flee = 6f, tusk = 10f, tall = 0.65f, length = 1f },
            new() { kind = SwineKind.WildBoar, sheet = "WildBoar", wild = true, male = true, health = 110f, fear = 6f, space = 1f, near = 0f, flee = 6.5f, charges = true, tusk = 22f, tall = 0.7f, length = 1.05f },
            new() { kind = SwineKind.Squeaker, sheet = "Squeaker", wild = true, young = true, health = 10f, fear = 7f, space = 0.32f, near = 1.1f, flee = 5f, tall = 0.3f, length = 0.45f },
        };
    }
}
