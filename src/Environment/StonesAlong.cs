using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// Part of <see cref="CastleStones"/>: where the castle's loose stones are put along a
    /// line, and whether a spot is already taken.
    public static class StonesAlong
    {
        /// A spot in the middle of every stride of the given length along the line.
        public static void Spots(float length, float every, List<Vector2> into,
            System.Func<float, Vector2> at)
        {
            if (length <= 0f || every <= 0f)
                return;
            // The first spot is at half a stride. A 30-unit line with every 12 gives spots at 6
            // and 18, and a line no longer than 6 gives none.
            for (float d = every * 0.5f; d < length; d += every)
                into.Add(at(d));
        }

        /// Whether a heap's already waiting there.
        public static bool Near(List<Vector2> taken, Vector2 at, float clear)
        {
            foreach (Vector2 other in taken)
            {
                // Distance is compared squared and strictly, so a heap exactly clear away doesn't
                // block.
                if ((other - at).sqrMagnitude < clear * clear)
                    return true;
            }
            return false;
        }
    }
}
