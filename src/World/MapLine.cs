/*
 * Besides holding a road's or waterway's kind, width and detail, MapLine owns Sample, the
 * spline-to-points helper that the other map outlines use. Enabled lines register in the static
 * All list and leave it on disable.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace World
{
    //A line on the world map - a river, a stream or a road - running along the spline on its own object and drawn to its width.
    [RequireComponent(typeof(SplineContainer))]
    public class MapLine : MonoBehaviour
    {
        public enum Kind
        {
            River,
            Stream,
            MainRoad,
            LesserRoad,
            Path,
            [Tooltip("A road of note, drawn in gilt.")]
            GiltRoad
        }
        public Kind kind = Kind.MainRoad;
        [Tooltip("How wide it is drawn, world units.")]
        [Range(0.5f, 30f)] public float width = 3f;
        [Tooltip("How close the map has to be before it is drawn: 0 always, 1 nearer, 2 close up.")]
        [Range(0, 2)] public int detail = 0;

        public bool IsWater => kind == Kind.River || kind == Kind.Stream;

        public static readonly List<MapLine> All = new List<MapLine>();
        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        //Which road it is, -1 for water; and the points along it, in world units.
        public int RoadKind => kind switch { Kind.MainRoad => 0, Kind.LesserRoad => 1, Kind.Path => 2, Kind.GiltRoad => 3, _ => -1 };
        public Vector2[] Points(float step = 1f) => Sample(GetComponent<SplineContainer>(), step);
        public static Vector2[] Sample(SplineContainer container, float step)
        {
            List<Vector2> pts = new List<Vector2>();
            // A missing container or spline list yields an empty array rather than null.
            if (container == null || container.Splines == null) return pts.ToArray();
            for (int si = 0; si < container.Splines.Count; si++)
            {
                // A spline with fewer than two knots adds no points; the rest are appended end to
                // end into one array.
                if (container.Splines[si].Count < 2) continue;
                // Segments are length over step, with the step at least 0.1, clamped to 2..4000: a
                // 10-unit spline at step 2 gives n = 5.
                int n = Mathf.Clamp(Mathf.CeilToInt(container.CalculateLength(si) / Mathf.Max(0.1f, step)), 2, 4000);
                // The <= takes n + 1 samples, so in that example t runs 0, 0.2 ... 1 and both ends
                // are included.
                for (int i = 0; i <= n; i++)
                    pts.Add((Vector2)(Vector3)container.EvaluatePosition(si, (float)i / n));
            }
            return pts.ToArray();
        }

        void OnDrawGizmosSelected()
        {
            Vector2[] pts = Points(2f);
            Gizmos.color = IsWater ? new Color(0.3f, 0.5f, 0.8f) : kind == Kind.GiltRoad ? new Color(0.85f, 0.7f, 0.3f) : new Color(0.55f, 0.4f, 0.25f);
            for (int i = 0; i + 1 < pts.Length; i++) Gizmos.DrawLine(pts[i], pts[i + 1]);
        }
    }
}
