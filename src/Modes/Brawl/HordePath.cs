/*
 * Keeps a static list of enabled horde routes and turns each spline of a route's container into
 * polylines of world points in the XY plane. The static Ways does the sampling; the instance
 * overload and the gizmo drawing both call it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace Modes.Brawl
{
    /// <summary>
    /// A road a horde comes down. The spline is the route.
    /// </summary>
    [RequireComponent(typeof(SplineContainer))]
    public sealed class HordePath : MonoBehaviour
    {
        public static readonly List<HordePath> All = new List<HordePath>();

        /// <summary>
        /// Clears the list when play starts, so routes from an earlier session do not linger when
        /// domain reload is skipped.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => All.Clear();
        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void OnDisable() => All.Remove(this);

        /// <summary>
        /// The route, sampled out to world points, about one every so many metres.
        /// </summary>
        public void Ways(List<Vector2[]> into, float every)
        {
            Ways(GetComponent<SplineContainer>(), into, every);
        }

        /// <summary>The same, for a container already in hand.</summary>
        public static void Ways(SplineContainer container, List<Vector2[]> into, float every)
        {
            if (container == null) return;
            for (int i = 0; i < container.Splines.Count; i++)
            {
                var spline = container.Splines[i];
                // A spline needs at least two knots to form a segment, so shorter ones add
                // nothing.
                if (spline == null || spline.Count < 2) continue;
                // Spacing is floored at 0.5 and samples clamped to 1..4096; a 10 m spline at every
                // = 2 gives 5 samples, so 6 points at t = 0, 0.2 … 1, both ends included.
                int samples = Mathf.Clamp(Mathf.CeilToInt(container.CalculateLength(i) / Mathf.Max(0.5f, every)), 1, 4096);
                var pts = new Vector2[samples + 1];
                for (int s = 0; s <= samples; s++)
                {
                    Unity.Mathematics.float3 p = container.EvaluatePosition(i, s / (float)samples);
                    pts[s] = new Vector2(p.x, p.y);
                }
                // One array is appended per spline, and the list is never cleared first.
                into.Add(pts);
            }
        }

        void OnDrawGizmos()
        {
            var ways = new List<Vector2[]>();
            Ways(ways, 2f);
            Gizmos.color = new Color(0.85f, 0.35f, 0.1f);
            foreach (var way in ways)
            {
                for (int i = 1; i < way.Length; i++)
                    Gizmos.DrawLine(way[i - 1], way[i]);
                // The sphere marks the far end of each route.
                Gizmos.DrawWireSphere(way[way.Length - 1], 0.6f);
            }
        }
    }
}
