namespace Net.Npcs
{
    /// <summary>
    /// Ids for the spots <see cref="Player.Spot"/> marks, the same on every machine.
    /// </summary>
    public static class SpotKeys
    {
        /// <summary>No claim.</summary>
        public const uint None = 0;

        /// <summary>
        /// The id of the spot: its own <c>id</c> when it has one, or the square of the ground it
        /// covers otherwise. Never 0.
        /// </summary>
        public static uint Of(string id, float x, float y)
        {
            // The two prefixes keep named spots and unnamed spots from hashing the same text. An
            // unnamed spot at (1.1, -0.2) hashes "spot@4,-1".
            uint key = string.IsNullOrEmpty(id)
                ? Wire.Fnv.Hash32("spot@" + Quarter(x).ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + Quarter(y).ToString(System.Globalization.CultureInfo.InvariantCulture))
                : Wire.Fnv.Hash32("spot:" + id);
            // 0 means None, so a hash that comes out as 0 is stored as 1.
            return key == 0u ? 1u : key;
        }

        /// <summary>
        /// A coordinate rounded to a quarter of a unit, counted in quarters.
        /// </summary>
        private static long Quarter(float v) => (long)System.Math.Floor(v * 4d + 0.5);
    }
}
