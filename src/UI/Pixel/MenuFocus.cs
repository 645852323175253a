using System;

namespace UI.Pixel
{
    /// <summary>
    /// Moves focus through a list of options, wrapping and skipping options that are disabled.
    /// </summary>
    public static class MenuFocus
    {
        /// <summary>
        /// Focus index one step from <paramref name="from"/> in direction <paramref name="way"/>,
        /// wrapping and skipping options that fail <paramref name="enabled"/>. Zero settles in place.
        /// If no option is enabled, the clamped <paramref name="from"/> is returned.
        /// </summary>
        public static int Next(int from, int way, int count, Func<int, bool> enabled = null)
        {
            // A zero or negative count has no valid index, so 0 stands in for any focus.
            if (count <= 0) return 0;
            if (way == 0) return Settle(from, count, enabled);
            way = way > 0 ? 1 : -1;
            // i runs up to count, so the last probe lands back on from itself; from is kept only
            // if it is enabled.
            for (int i = 1; i <= count; i++)
            {
                // The double modulo keeps negative steps in range: from 0, way -1, count 5 gives
                // (-1 % 5 + 5) % 5 = 4.
                int probe = ((from + way * i) % count + count) % count;
                if (enabled == null || enabled(probe)) return probe;
            }
            // Reached only when no option is enabled.
            return Math.Max(0, Math.Min(count - 1, from));
        }

        /// <summary>Clamp, then step forward to an enabled option if the clamped one is disabled.</summary>
        public static int Settle(int focus, int count, Func<int, bool> enabled)
        {
            if (count <= 0) return 0;
            focus = Math.Max(0, Math.Min(count - 1, focus));
            return enabled == null || enabled(focus) ? focus : Next(focus, 1, count, enabled);
        }
    }
}
