/*
 * Sorts positions into simulation tiers by their distance to the nearest focus point, with the
 * foci kept in one shared list. SetFoci marks the list as fed, so later FallBackFoci calls are
 * ignored until Unfeed; both copy the given points into the list. TierOf keeps the current tier
 * for an extra Hysteresis past each edge, so something sitting on a boundary does not flip every
 * frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Core
{
    /// <summary>How closely something is simulated, by its distance to the nearest focus.</summary>
    public static class Relevance
    {
        /// <summary>
        /// Active up to 20, Near up to 48, Dormant beyond; each edge stretches by 4 for a thing
        /// already inside it.
        /// </summary>
        public const float ActiveWithin = 20f;
        public const float DormantBeyond = 48f;
        public const float Hysteresis = 4f;

        static readonly List<Vector2> FociList = new List<Vector2>();

        /// <summary>Only the server or the host decides relevance.</summary>
        public static bool Enabled
        {
            // True only for the Server and Host roles of Net.Authority.
            get { return Net.Authority.Role == Net.Role.Server || Net.Authority.Role == Net.Role.Host; }
        }

        public static IReadOnlyList<Vector2> Foci { get { return FociList; } }

        /// <summary>Whether the foci were set outright rather than by a fallback.</summary>
        public static bool Fed { get; private set; }

        public static void SetFoci(IReadOnlyList<Vector2> foci)
        {
            Fed = true;
            Copy(foci);
        }

        public static void FallBackFoci(IReadOnlyList<Vector2> foci)
        {
            if (!Fed) Copy(foci);
        }

        public static void Unfeed()
        {
            Fed = false;
        }

        static void Copy(IReadOnlyList<Vector2> foci)
        {
            FociList.Clear();
            // A null list leaves no foci.
            if (foci == null) return;
            for (int i = 0; i < foci.Count; i++) FociList.Add(foci[i]);
        }

        public static bool AnyWithin(Vector2 at, float radius)
        {
            // Squared distances are compared, and a focus exactly at the radius counts.
            float limit = radius * radius;
            for (int i = 0; i < FociList.Count; i++)
            {
                float dx = FociList[i].x - at.x;
                float dy = FociList[i].y - at.y;
                if (dx * dx + dy * dy <= limit) return true;
            }
            return false;
        }

        /// <summary>Distance to the nearest focus, or infinity with none.</summary>
        public static float NearestFocus(Vector2 at)
        {
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < FociList.Count; i++)
            {
                float dx = FociList[i].x - at.x;
                float dy = FociList[i].y - at.y;
                float squared = dx * dx + dy * dy;
                if (squared < nearest) nearest = squared;
            }
            // The square root is taken once at the end; with no foci, infinity is returned.
            return float.IsPositiveInfinity(nearest) ? nearest : Mathf.Sqrt(nearest);
        }

        public static SimTier TierOf(Vector2 at, SimTier current, bool engaged)
        {
            return TierOf(NearestFocus(at), current, engaged);
        }

        /// <summary>The tier for a distance, kept a little past each edge by the hysteresis.</summary>
        public static SimTier TierOf(float distance, SimTier current, bool engaged)
        {
            // Engagement keeps a thing Active at any distance; a NaN distance is treated as
            // Dormant.
            if (engaged) return SimTier.Active;
            if (float.IsNaN(distance)) return SimTier.Dormant;
            // Example: at 23, an Active thing stays Active (within 24), while a Near one stays
            // Near.
            if (distance <= ActiveWithin || current == SimTier.Active && distance <= ActiveWithin + Hysteresis)
                return SimTier.Active;
            // At 50, a Near thing stays Near (within 52), while a Dormant one stays Dormant.
            if (distance <= DormantBeyond || current != SimTier.Dormant && distance <= DormantBeyond + Hysteresis)
                return SimTier.Near;
            // Infinity, from having no foci, always ends here.
            return SimTier.Dormant;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Reset()
        {
            FociList.Clear();
            Fed = false;
        }
    }
}
