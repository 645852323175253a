namespace RP.Hunt
{
    /// <summary>
    /// Fishing's server words, as named codes instead of sentences.  A code is sent to the client,
    /// which turns it into the player's own words.
    /// </summary>
    public static class FishWords
    {
        /// <summary>
        /// These values go to the client as they are, so each code must keep its number.
        /// </summary>
        public const byte None = 0;
        public const byte NoTackle = 1;
        public const byte NoBait = 2;
        public const byte NoWater = 3;
        public const byte TooFar = 4;
        public const byte Busy = 5;
        public const byte Landed = 6;
        public const byte Snapped = 7;
        public const byte Slipped = 8;
        public const byte Missed = 9;
        public const byte Empty = 10;
        public const byte BaitTaken = 11;
        public const byte NotHere = 12;

        /// <summary>
        /// None and Landed have no sentence here and return null.
        /// </summary>
        public static string Words(byte code)
        {
            switch (code)
            {
                case NoTackle: return "You need hooks and a horsehair line to fish.";
                case NoBait: return "You have nothing to bait the hook with.";
                case NoWater: return "The water is too shallow to fish here.";
                case TooFar: return "Too far from the water.";
                case Busy: return "You are fishing already.";
                case Snapped: return "The line parted - the hook is gone with the fish.";
                case Slipped: return "The hook came out - it got away.";
                case Missed: return "Missed it.";
                case Empty: return "Nothing is biting.";
                case BaitTaken: return "It took the bait and was gone.";
                case NotHere: return "No fishing here.";
                default: return null;
            }
        }

        /// <summary>The size of a catch in its taker's words - named from the species' own range, so
        /// the words cannot go stale when the numbers under them are tuned.</summary>
        public static string SizeOf(string fish, float weight)
        {
            var f = FishBook.Of(fish);
            var t = f != null && f.Most > f.Least ? (weight - f.Least) / (f.Most - f.Least) : 0.5f;
            // Pike runs 0.8 to 5, so a 2 kg one has t ≈ 0.29 and is a small one. An unknown
            // species reads as a good one.
            return t < 0.3f ? "A small one" : t < 0.7f ? "A good one" : "A fine big one";
        }
    }
}
