using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment
{
    /// <summary>
    /// A road or track laid along this object's spline, width wide, with a verge of rough grass
    /// either side. The ground, grass, cliffs and walkers ask the roads what lies under a point.
    /// </summary>
    [RequireComponent(typeof(SplineContainer))]
    [ExecuteAlways]
    public class Road : MonoBehaviour
    {
        public enum Kind
        {
            [Tooltip("A beaten earth track.")] Dirt,
            [Tooltip("Gravel laid and rolled.")] Gravel,
            [Tooltip("A track churned to mud.")] Mud,
            [Tooltip("Set stones.")] Stone
        }

        /// <summary>The sorting order of the lowest road surface; each kind draws one above the last.</summary>
        private const int BaseOrder = -8;

        public Kind kind;

        [Tooltip("How wide the road is."), Min(0.3f)]
        public float width = 2f;

        [Tooltip("How far out past its edge the verge reaches."), Min(0f)]
        public float verge = 1f;

        [Tooltip("How much grass grows on the road itself: none on a kept road, more on a track."), Range(0f, 1f)]
        public float grass;

        /// <summary>Every enabled road, at most once each.</summary>
        public static readonly List<Road> All = new List<Road>();

        /// <summary>Raised when a road is laid anew: moved, reshaped, turned on or off.</summary>
        public static event Action<Road> Laid;

        private SplineContainer _spline;
        private Rect _reach;
        private readonly List<Vector2> _line = new List<Vector2>();

        /// <summary>Where it runs, in the world.</summary>
        public IReadOnlyList<Vector2> Line => _line;

        private void OnEnable()
        {
            transform.hasChanged = false;
            _spline = GetComponent<SplineContainer>();
            if (!All.Contains(this)) All.Add(this);
            Spline.Changed += OnSplineChanged;
            Lay();
        }

        private void OnDisable()
        {
            All.Remove(this);
            Spline.Changed -= OnSplineChanged;
            Laid?.Invoke(this);
        }

        private void OnValidate()
        {
            if (isActiveAndEnabled) Lay();
        }

        private void OnSplineChanged(Spline spline, int knot, SplineModification modification)
        {
            if (_spline == null || _spline.Splines == null) return;
            foreach (var mine in _spline.Splines)
                if (mine == spline) Lay();
        }

        private void LateUpdate()
        {
            if (!transform.hasChanged) return;
            transform.hasChanged = false;
            Lay();
        }

        private void Lay()
        {
            _line.Clear();
            _reach = default;
            if (_spline != null && _spline.Splines != null && _spline.Splines.Count > 0 && _spline.Spline.Count >= 2)
            {
                var length = _spline.CalculateLength(0);
                // About one point per quarter unit, 2 to 2000 steps.
                var steps = Mathf.Clamp(Mathf.CeilToInt(length / 0.25f), 2, 2000);
                for (var i = 0; i <= steps; i++) _line.Add((Vector3)_spline.EvaluatePosition(0, (float)i / steps));
                Vector2 low = _line[0], high = _line[0];
                foreach (var p in _line)
                {
                    low = Vector2.Min(low, p);
                    high = Vector2.Max(high, p);
                }
                float pad = width * 0.5f + verge;
                _reach = Rect.MinMaxRect(low.x - pad, low.y - pad, high.x + pad, high.y + pad);
            }
            Laid?.Invoke(this);
        }

        /// <summary>Whether the road and its verge reach into a rectangle.</summary>
        public bool Touches(Rect area) => _line.Count >= 2 && _reach.Overlaps(area);

        /// <summary>How far a point is from its centre line, with the nearest point and the way the
        /// line runs there.</summary>
        private float Nearest(Vector2 at, out Vector2 middle, out Vector2 along)
        {
            float best = float.MaxValue;
            middle = at;
            along = Vector2.right;
            for (int i = 1; i < _line.Count; i++)
            {
                Vector2 a = _line[i - 1], d = _line[i] - a;
                float len = d.sqrMagnitude;
                float t = len > 1e-8f ? Mathf.Clamp01(Vector2.Dot(at - a, d) / len) : 0f;
                Vector2 p = a + d * t;
                float gap = (p - at).sqrMagnitude;
                if (gap < best)
                {
                    best = gap;
                    middle = p;
                    if (len > 1e-8f) along = d.normalized;
                }
            }
            return Mathf.Sqrt(best);
        }

        /// <summary>How far a point is outside this road's edge; below 0, how far within it.</summary>
        public float Edge(Vector2 at)
        {
            if (_line.Count < 2) return float.MaxValue;
            float pad = width * 0.5f;
            if (!_reach.Contains(at))
            {
                // Outside the reach the rectangle's own distance is near enough, and never more.
                float dx = Mathf.Max(_reach.xMin - at.x, 0f, at.x - _reach.xMax);
                float dy = Mathf.Max(_reach.yMin - at.y, 0f, at.y - _reach.yMax);
                return Mathf.Sqrt(dx * dx + dy * dy) + verge;
            }
            return Nearest(at, out _, out _) - pad;
        }

        /// <summary>The kind of road under a point as a number, -1 for none: the paved one where
        /// roads cross.</summary>
        public static int KindAt(Vector2 at) => KindAt(at, All);

        /// <summary>The same, among the roads given.</summary>
        public static int KindAt(Vector2 at, List<Road> roads)
        {
            int found = -1;
            foreach (var road in roads)
            {
                if (road == null || !road.isActiveAndEnabled || road.Edge(at) > 0f) continue;
                found = Mathf.Max(found, (int)road.kind);
            }
            return found;
        }

        /// <summary>How far a point is from the nearest road's edge; below 0 it is on a road.
        /// float.MaxValue with no road.</summary>
        public static float EdgeDistance(Vector2 at)
        {
            float best = float.MaxValue;
            foreach (var road in All)
            {
                if (road == null || !road.isActiveAndEnabled) continue;
                best = Mathf.Min(best, road.Edge(at));
            }
            return best;
        }

        /// <summary>Whether a point is on a road, and how much grass grows there: the road's own grass,
        /// more toward its edge.</summary>
        public static bool OnRoad(Vector2 at, out float grass)
        {
            grass = 0f;
            bool on = false;
            foreach (var road in All)
            {
                if (road == null || !road.isActiveAndEnabled) continue;
                float edge = road.Edge(at);
                if (edge > 0f) continue;
                // The last quarter unit in from the edge grows up to twice the road's own grass.
                float rim = Mathf.Clamp01(1f + edge / 0.25f);
                float here = Mathf.Clamp01(road.grass * (1f + rim));
                grass = on ? Mathf.Min(grass, here) : here;
                on = true;
            }
            return on;
        }

        /// <summary>How much a point is verge: 1 at a road's edge, falling to 0 at the verge's far
        /// side; 0 on the road itself.</summary>
        public static float VergeAt(Vector2 at)
        {
            float most = 0f;
            foreach (var road in All)
            {
                if (road == null || !road.isActiveAndEnabled || road.verge <= 0f) continue;
                float edge = road.Edge(at);
                if (edge < 0f) return 0f;
                most = Mathf.Max(most, 1f - Mathf.Clamp01(edge / road.verge));
            }
            return most;
        }

        /// <summary>Whether a point is on a stone road.</summary>
        public static bool PavedAt(Vector2 at) => KindAt(at) == (int)Kind.Stone;

        /// <summary>The sorting order a surface of this kind draws at.</summary>
        public static int OrderOf(Kind kind) => BaseOrder + (int)kind;

        /// <summary>
        /// Where to go to keep to a side of the road that runs along a heading: the point lane out to
        /// the right of the centre line, held within the road. False off a road, or across one.
        /// </summary>
        public static bool Lane(Vector2 at, Vector2 heading, float lane, out Vector2 laned)
        {
            laned = at;
            if (heading.sqrMagnitude < 1e-8f) return false;
            Vector2 way = heading.normalized;
            float best = float.MaxValue;
            bool found = false;
            foreach (var road in All)
            {
                if (road == null || !road.isActiveAndEnabled || road.Edge(at) > 0.5f) continue;
                float gap = road.Nearest(at, out Vector2 middle, out Vector2 along);
                float dot = Vector2.Dot(along, way);
                // Only a road that runs the way one is heading has lanes for it.
                if (Mathf.Abs(dot) < 0.7f || gap >= best) continue;
                if (dot < 0f) along = -along;
                Vector2 right = new Vector2(along.y, -along.x);
                laned = middle + right * Mathf.Min(lane, road.width * 0.5f);
                best = gap;
                found = true;
            }
            return found;
        }

        /// <summary>Puts the roads' points within an area into a list: x and y where, z the half width.</summary>
        public static void Trace(Rect area, List<Vector3> into)
        {
            foreach (var road in All)
            {
                if (road == null || !road.isActiveAndEnabled || !road.Touches(area)) continue;
                float half = road.width * 0.5f;
                foreach (var p in road._line)
                    if (area.Contains(p)) into.Add(new Vector3(p.x, p.y, half));
            }
        }

        /// <summary>Puts points along both sides of the roads within an area into a list, a unit apart
        /// and away out past the road's edge.</summary>
        public static void Wayside(Rect area, List<Vector2> into, float away)
        {
            foreach (var road in All)
            {
                if (road == null || !road.isActiveAndEnabled || !road.Touches(area)) continue;
                float out_ = road.width * 0.5f + away;
                float run = 0f;
                for (int i = 1; i < road._line.Count; i++)
                {
                    Vector2 a = road._line[i - 1], d = road._line[i] - a;
                    float len = d.magnitude;
                    if (len < 1e-6f) continue;
                    Vector2 side = new Vector2(-d.y, d.x) / len;
                    for (; run <= len; run += 1f)
                    {
                        Vector2 p = a + d * (run / len);
                        foreach (var s in new[] { p + side * out_, p - side * out_ })
                            if (area.Contains(s) && EdgeDistance(s) >= away * 0.5f) into.Add(s);
                    }
                    run -= len;
                }
            }
        }

        /// <summary>Fills a list with the roads that reach into an area.</summary>
        public static void Among(Rect area, List<Road> into)
        {
            into.Clear();
            foreach (var road in All)
                if (road != null && road.isActiveAndEnabled && road.Touches(area)) into.Add(road);
        }

        /// <summary>Whether every road within an area is laid.</summary>
        public static bool Ready(Rect area)
        {
            foreach (var road in All)
            {
                if (road == null || !road.isActiveAndEnabled) continue;
                if (road._line.Count < 2 && road._spline != null && road._spline.Splines.Count > 0 && road._spline.Spline.Count >= 2)
                    return false;
            }
            return true;
        }
    }
}
