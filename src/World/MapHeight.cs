/*
 * Enabled instances list themselves in the static All, and the outline is sampled from the sibling
 * spline through MapLine.Sample; height, fade and stacked are only held here for other code to
 * read.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace World
{
    //Where the land rises: inside the spline's outline it is the full height, tapering over the fade distance from the edge.
    [RequireComponent(typeof(SplineContainer))]
    public class MapHeight : MonoBehaviour
    {
        [Tooltip("How high it rises inside, world units.")]
        [Min(0f)] public float height = 3;
        [Tooltip("How far in from its edge it takes to reach its height, world units - small for a steep bank, large for a long gentle slope.")]
        [Min(0.1f)] public float fade = 8;
        [Tooltip("Rises on top of the high ground under it instead of merging with it - a knoll on a ridge.")]
        public bool stacked = false;

        public static readonly List<MapHeight> All = new List<MapHeight>();
        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);
        public Vector2[] Outline(float step = 1f) => MapLine.Sample(GetComponent<SplineContainer>(), step);
        void OnDrawGizmosSelected()
        {
            // A 2-unit step gives a coarser outline than the default of 1, so the gizmo samples
            // fewer points.
            Vector2[] o = Outline(2f);
            if (o.Length < 2) return;
            Gizmos.color = new Color(0.75f, 0.6f, 0.4f);
            // Wraps to the first point so the outline is drawn closed.
            for (int i = 0; i < o.Length; i++) Gizmos.DrawLine(o[i], o[(i + 1) % o.Length]);
        }
    }
}
