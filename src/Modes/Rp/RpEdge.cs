using UnityEngine;

namespace Modes.Rp
{
    /// <summary>
    /// The decision for a body at the edge of a valley's play area.
    /// </summary>
    public static class RpEdge
    {
        /// <summary>
        /// Whether a body outside the area, last seen inside, has moved further than the slack from where it
        /// stood and should be put back.
        /// </summary>
        public static bool PutBack(bool inside, bool seenInside, Vector2 at, Vector2 lastInside, float slack)
        {
            // Squared distances avoid a square root. With slack 8, a body 8.5 away is put back
            // (72.25 > 64), and one exactly 8 away is not.
            return !inside && seenInside && (at - lastInside).sqrMagnitude > slack * slack;
        }
    }
}
