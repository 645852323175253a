/*
 * Runs UnityEngine.Random from a chosen seed and then restores its earlier state, and draws fresh
 * nonzero seeds.
 */
namespace Net.Combat
{
    /// <summary>
    /// Seeds UnityEngine.Random and restores its state on Dispose.
    /// </summary>
    public readonly struct NetRandomScope : System.IDisposable
    {
        private readonly UnityEngine.Random.State _saved;
        private readonly bool _set;
        /// <summary>
        /// A default-constructed scope has _set false, so its Dispose leaves the generator's state
        /// alone.
        /// </summary>
        public NetRandomScope(int seed) { _saved = UnityEngine.Random.state; _set = true; UnityEngine.Random.InitState(seed); }
        public void Dispose() { if (_set) UnityEngine.Random.state = _saved; }
    }

    public static class NetRandom
    {
        public static NetRandomScope Scope(int seed) => new NetRandomScope(seed);

        public static int Fresh()
        {
            lock (Seeds)
            {
                int value;
                // Zero is drawn again, and the exclusive upper bound means int.MaxValue never
                // comes up. The lock is there because System.Random is not thread-safe.
                do value = Seeds.Next(int.MinValue, int.MaxValue); while (value == 0);
                return value;
            }
        }

        private static readonly System.Random Seeds = new System.Random();
    }
}
