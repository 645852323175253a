using UnityEngine;

namespace Environment
{
    /// Small helpers over plain number maps.
    public static class Thinning
    {
        /// A map whose every cell is zero.
        public static bool Nothing(float[] map)
        {
            for (var i = 0; i < map.Length; i++) if (map[i] != 0f) return false;
            return true;
        }
        public static bool Nothing(Vector2[] map)
        {
            for (var i = 0; i < map.Length; i++) if (map[i].x != 0f || map[i].y != 0f) return false;
            return true;
        }

        /// Where depth is positive, one bit per cell.
        public static ulong[] Inside(float[] depth)
        {
            // The length is rounded up to whole 64-bit words, so 65 cells take 2.
            var bits = new ulong[(depth.Length + 63) >> 6];
            for (var i = 0; i < depth.Length; i++) if (depth[i] > 0f) bits[i >> 6] |= 1UL << (i & 63);
            return bits;
        }
        /// <summary>
        /// `i` must lie within the map the bits were made from.
        /// </summary>
        public static bool IsInside(ulong[] bits, int i) => (bits[i >> 6] >> (i & 63) & 1UL) != 0;
    }
}
