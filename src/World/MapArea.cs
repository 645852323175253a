/*
 * Each enabled area adds itself to the static All list and drops out when disabled, so All holds
 * the areas currently active. Its outline is the sibling SplineContainer sampled by
 * MapLine.Sample, one point per world unit by default, and the editor gizmo draws that outline as
 * a closed loop in a colour chosen by kind.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace World
{
    //A region on the world map - land, mountains, hills, forest, fields, lake or marsh - its edge drawn by the spline on its own object.
    [RequireComponent(typeof(SplineContainer))]
    public class MapArea : MonoBehaviour
    {
        public enum Kind
        {
            [Tooltip("The edge of the land the map covers - past it the paper is browned off.")]
            Land,
            [Tooltip("Hill strokes with peaks over them.")]
            Mountains,
            [Tooltip("Hill strokes with rounded hills over them.")]
            Hills,
            [Tooltip("Washed green and planted with the map's trees - close up they give way to the trees really standing there.")]
            Forest,
            [Tooltip("Strips of crops.")]
            Fields,
            Lake,
            [Tooltip("Tufts of reeds over wet ground.")]
            Marsh
        }

        public Kind kind = Kind.Forest;
        [Tooltip("Written across it on the map, in italics. Empty: no name.")]
        public string displayName;
        [Tooltip("How close the map has to be before it is drawn: 0 always, 1 nearer, 2 close up.")]
        [Range(0, 2)] public int detail = 0;
        [Tooltip("How thickly its peaks, hills or trees are set over it.")]
        [Range(0f, 1f)] public float density = 0.5f;
        [Tooltip("For a forest: share of its trees that are firs.")]
        [Range(0f, 1f)] public float firs = 0.4f;

        /// <summary>
        /// Shared by every MapArea and changed only by OnEnable and OnDisable, so its order is the
        /// order areas were enabled.
        /// </summary>
        public static readonly List<MapArea> All = new List<MapArea>();
        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        //The edge, in world units - its own spline's shape.
        public Vector2[] Outline(float step = 1f) => MapLine.Sample(GetComponent<SplineContainer>(), step);

        void OnDrawGizmosSelected()
        {
            // Resamples the spline on each draw; nothing is cached.
            Vector2[] o = Outline();
            if (o.Length < 2) return;
            // Marsh has no arm of its own and takes the default grey-green.
            Gizmos.color = kind switch { Kind.Land => new Color(0.6f, 0.45f, 0.3f), Kind.Mountains => new Color(0.6f, 0.6f, 0.6f), Kind.Hills => new Color(0.7f, 0.75f, 0.45f), Kind.Forest => new Color(0.25f, 0.55f, 0.25f), Kind.Fields => new Color(0.85f, 0.75f, 0.4f), Kind.Lake => new Color(0.3f, 0.5f, 0.8f), _ => new Color(0.45f, 0.55f, 0.45f) };
            // The modulo closes the loop by joining the last point to the first; with exactly two
            // points the same segment is drawn both ways.
            for (int i = 0; i < o.Length; i++) Gizmos.DrawLine(o[i], o[(i + 1) % o.Length]);
        }
    }
}
