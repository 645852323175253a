namespace RP.Hunt
{
    /// <summary>One fish's row: its weight range, its fight, how it is found in each water
    /// and on each bait, and whether it bites at night.</summary>
    public sealed class Fish
    {
        public string Id;
        public float Least, Most;
        public float Strength, Stamina;
        public bool Leaps, Dashes;
        public float River, Brook, Pond, Worm, Bread, FishBait;
        public bool Night;

        /// <summary>
        /// Any water other than Brook or River reads the Pond value.
        /// </summary>
        public float In(Water w) => w == Hunt.Water.Brook ? Brook : w == Hunt.Water.River ? River : Pond;
        /// <summary>
        /// An unlisted bait gives 0.
        /// </summary>
        public float On(Bait b) => b == Bait.Fish ? FishBait : b == Bait.Bread ? Bread : b == Bait.Worm ? Worm : 0;
    }

    /// <summary>The fish that is found, with its weight and the time before it bites.</summary>
    public struct Catch
    {
        public string Id;
        public float Weight, BiteAfter;
        /// <summary>
        /// A default Catch has a null Id, so it counts as none.
        /// </summary>
        public bool None => Id == null;
    }
}
