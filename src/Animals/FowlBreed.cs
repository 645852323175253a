namespace Animals
{
    // What kind of bird this is, for the few places that want to know without being given the
    // species twice over. The sheets themselves are loaded by FowlArt.
    public sealed class FowlBreed
    {
        public FowlKind kind;
        public string sheet;
        public bool male;
        public bool swims;

        public float space;         // From another bird, so they don't end up in a heap
        public float near;          // How close something gets before they're up
        public float fear;
        public float flee = 3f;     // How hard they run once up
        public float used = 0.55f;
        public string[] food;       // Which pecking they do, at random
        public float lays;          // 0, none
        /// <summary>
        /// Null where lays is zero, as for every male.
        /// </summary>
        public string egg;
        /// <summary>
        /// Only the gander sets this; every other breed draws at 1.
        /// </summary>
        public float size = 1f;
        public float chatter = 14f; // Seconds between idle scratchings

        /// <summary>
        /// Indexed by the kind's number, so entries stay in FowlKind order, one for each kind, with
        /// no gaps. A kind past the end makes Of throw.
        /// </summary>
        private static readonly FowlBreed[] All =
        {
            new FowlBreed
            {   // The laying hen.
                // Highest lays value of the six: 0.3, against the duck's 0.05 and the goose's
                // 0.02.
                kind = FowlKind.Hen, sheet = "Hen", space = 0.6f, near = 4.5f, fear = 1.6f, flee = 3f,
                food = new[] {"peck", "peck", "scratch"}, lays = 0.3f, egg = "HenEgg", chatter = 10f
            },
            new FowlBreed
            {
                kind = FowlKind.Cock, sheet = "Cock", male = true, space = 0.8f, near = 5.5f,
                fear = 1.3f, flee = 3.2f, food = new[] {"peck", "scratch"}, chatter = 18f
            },
            new FowlBreed
            {   // Less jumpy than a hen, and lays less.
                kind = FowlKind.Duck, sheet = "Duck", swims = true, space = 0.42f, near = 2.6f, fear = 1.8f,
                flee = 2.1f, food = new[] {"dabble"}, lays = 0.05f, egg = "DuckEgg", chatter = 12f
            },
            new FowlBreed
            {
                kind = FowlKind.Drake, sheet = "Drake", male = true, swims = true, space = 0.46f,
                near = 2.8f, fear = 1.8f, flee = 2.1f, food = new[] {"dabble"}, chatter = 16f
            },
            new FowlBreed
            {
                kind = FowlKind.Goose, sheet = "Goose", swims = true, space = 0.75f, near = 3.6f,
                fear = 2f, flee = 2.5f, food = new[] {"graze"}, lays = 0.02f, egg = "GooseEgg",
                chatter = 16f
            },
            new FowlBreed
            {   // Drawn from the goose sheet, a little bigger.
                kind = FowlKind.Gander, sheet = "Goose", male = true, swims = true, space = 0.85f,
                near = 4f, fear = 1.4f, flee = 2.5f, food = new[] {"graze"}, size = 1.08f, chatter = 14f
            }
        };

        /// <summary>
        /// No copy is made: every caller shares, and can change, the same entry.
        /// </summary>
        public static FowlBreed Of (FowlKind kind)
            => All[(int) kind];
    }
}
