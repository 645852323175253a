using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment
{
    /// <summary>
    /// A body of water laid along this object's spline: a river running down an open line, width
    /// wide, or a pond or marsh filling a closed one. Deepest in the middle, shoaling to its shore;
    /// fords and stepping stones laid over it make it shallower. An island is land within water:
    /// nothing under it is wet.
    /// </summary>
    [RequireComponent(typeof(SplineContainer))]
    [ExecuteAlways]
    public class WaterArea : MonoBehaviour
    {
        public enum Kind
        {
            [Tooltip("Running water along the line.")] River,
            [Tooltip("Still water filling the shape.")] Pond,
            [Tooltip("Wet ground grown over, with pools.")] Marsh
        }

        public Kind kind;

        [Tooltip("How wide a river is."), Min(0.3f)]
        public float width = 3f;

        [Tooltip("How deep it is at its deepest."), Min(0.01f)]
        public float depth = 1f;

        [Tooltip("How far in from the shore it reaches its full depth."), Min(0.05f)]
        public float shelf = 1.5f;

        [Tooltip("Land within the water: nothing inside its shape is wet.")]
        public bool island;

        [Tooltip("How fast a river runs, in units a second.")]
        public float flow = 0.6f;

        [Tooltip("How deep it is before a body wading it is slowed to the least.")]
        public float wadeLimit = 0.55f;

        /// <summary>How far past the shore the ground stays damp.</summary>
        private const float DampReach = 3f;

        /// <summary>How wide the bank is outside the water.</summary>
        private const float BankReach = 0.6f;

        /// <summary>Every enabled area, at most once each.</summary>
        public static readonly List<WaterArea> All = new List<WaterArea>();

        /// <summary>Raised when an area is laid anew.</summary>
        public static event Action<WaterArea> Laid;

        /// <summary>Whether an area is waiting to be laid again.</summary>
        public static bool Busy
        {
            get
            {
                foreach (var area in All)
                    if (area != null && area._dirty) return true;
                return false;
            }
        }

        // While Within holds, only these are asked; Everywhere lets all be asked again.
        private static List<WaterArea> _asked = All;
        private static readonly List<WaterArea> Narrowed = new List<WaterArea>();

        // Blood let into the water: where, how much, and when, thinning over BloodFades seconds.
        private const float BloodFades = 20f;
        private static readonly List<(Vector2 at, float amount, float time)> Blood = new List<(Vector2, float, float)>();

        private SplineContainer _spline;
        private readonly List<Vector2> _line = new List<Vector2>();
        private bool _closed;
        private Rect _reach;
        private Rect _changed;
        private bool _dirty;

        /// <summary>Its outline (pond, marsh, island) or its middle line (river), in the world.</summary>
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
            Narrowed.Remove(this);
            Spline.Changed -= OnSplineChanged;
            _changed = _reach;
            _line.Clear();
            _reach = default;
            Laid?.Invoke(this);
        }

        private void OnValidate()
        {
            if (isActiveAndEnabled) _dirty = true;
        }

        private void OnSplineChanged(Spline spline, int knot, SplineModification modification)
        {
            if (_spline == null || _spline.Splines == null) return;
            foreach (var mine in _spline.Splines)
                if (mine == spline) _dirty = true;
        }

        private void LateUpdate()
        {
            if (transform.hasChanged)
            {
                transform.hasChanged = false;
                _dirty = true;
            }
            if (_dirty) Lay();
        }

        /// <summary>Lays it again on its next frame: a crossing over it has changed.</summary>
        public void Reshape() => _dirty = true;

        /// <summary>Whether the water and its damp ground reach into a rectangle.</summary>
        public bool Touches(Rect area) => _line.Count >= 2 && area.width > 0f && _reach.Overlaps(area);

        /// <summary>Whether its last laying changed anything within a rectangle.</summary>
        public bool Reshaped(Rect area) => _changed.width > 0f && _changed.Overlaps(area);

        private void Lay()
        {
            _dirty = false;
            var was = _reach;
            _line.Clear();
            _reach = default;
            if (_spline != null && _spline.Splines != null && _spline.Splines.Count > 0 && _spline.Spline.Count >= 2)
            {
                _closed = _spline.Spline.Closed && kind != Kind.River;
                var length = _spline.CalculateLength(0);
                var steps = Mathf.Clamp(Mathf.CeilToInt(length / 0.25f), 2, 2000);
                // A closed outline does not repeat its first point at the end.
                int last = _closed ? steps - 1 : steps;
                for (var i = 0; i <= last; i++) _line.Add((Vector3)_spline.EvaluatePosition(0, (float)i / steps));
                Vector2 low = _line[0], high = _line[0];
                foreach (var p in _line)
                {
                    low = Vector2.Min(low, p);
                    high = Vector2.Max(high, p);
                }
                float pad = (kind == Kind.River ? width * 0.5f : 0f) + DampReach;
                _reach = Rect.MinMaxRect(low.x - pad, low.y - pad, high.x + pad, high.y + pad);
            }
            _changed = Union(was, _reach);
            Laid?.Invoke(this);
        }

        private static Rect Union(Rect a, Rect b)
        {
            if (a.width <= 0f) return b;
            if (b.width <= 0f) return a;
            return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }

        /// <summary>How far a point lies within the water: above 0 inside (the distance to the
        /// shore), below 0 outside. The way a river runs there goes to along.</summary>
        private float Inside(Vector2 at, out Vector2 along)
        {
            along = Vector2.zero;
            float best = float.MaxValue;
            int n = _line.Count;
            int segments = _closed ? n : n - 1;
            for (int i = 0; i < segments; i++)
            {
                Vector2 a = _line[i], d = _line[(i + 1) % n] - a;
                float len = d.sqrMagnitude;
                float t = len > 1e-8f ? Mathf.Clamp01(Vector2.Dot(at - a, d) / len) : 0f;
                float gap = (a + d * t - at).sqrMagnitude;
                if (gap < best)
                {
                    best = gap;
                    if (len > 1e-8f) along = d.normalized;
                }
            }
            float distance = Mathf.Sqrt(best);
            if (!_closed) return width * 0.5f - distance;
            return Enclosed(at) ? distance : -distance;
        }

        private bool Enclosed(Vector2 at)
        {
            bool inside = false;
            for (int i = 0, j = _line.Count - 1; i < _line.Count; j = i++)
            {
                Vector2 a = _line[i], b = _line[j];
                if ((a.y > at.y) != (b.y > at.y) && at.x < (b.x - a.x) * (at.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>How deep this area alone is at a point, before crossings.</summary>
        private float Own(Vector2 at, out float inside)
        {
            inside = float.MinValue;
            if (_line.Count < 2 || !_reach.Contains(at)) return 0f;
            inside = Inside(at, out _);
            if (inside <= 0f) return 0f;
            float t = Mathf.Clamp01(inside / shelf);
            // Eased, so the bed shelves gently from the shore.
            return depth * t * t * (3f - 2f * t);
        }

        private static bool OnIsland(Vector2 at, List<WaterArea> areas)
        {
            foreach (var area in areas)
            {
                if (area == null || !area.island || area._line.Count < 2 || !area._reach.Contains(at)) continue;
                if (area.Inside(at, out _) > 0f) return true;
            }
            return false;
        }

        /// <summary>The deepest water at a point among the areas given, and the area it is in.</summary>
        private static float Deepest(Vector2 at, List<WaterArea> areas, bool crossings, out WaterArea found)
        {
            found = null;
            float most = 0f;
            foreach (var area in areas)
            {
                if (area == null || area.island || !area.isActiveAndEnabled) continue;
                float d = area.Own(at, out _);
                if (d > most) { most = d; found = area; }
            }
            if (most <= 0f || OnIsland(at, areas)) { found = null; return 0f; }
            if (crossings)
                foreach (var crossing in WaterCrossing.All)
                {
                    if (crossing == null) continue;
                    most = Mathf.Min(most, crossing.Shallowest(at, out _));
                }
            return most;
        }

        /// <summary>How deep the water is at a point; 0 on dry ground.</summary>
        public static float DepthAt(Vector2 at) => Deepest(at, _asked, true, out _);

        /// <summary>The same, with the depth at which a body wading it is slowed to the least.</summary>
        public static float DepthAt(Vector2 at, out float limit)
        {
            float d = Deepest(at, _asked, true, out var area);
            limit = area != null ? area.wadeLimit : 0.55f;
            return d;
        }

        /// <summary>How deep the water is at a point, and what kind of water it is.</summary>
        public static float Beneath(Vector2 at, out Kind kind)
        {
            float d = Deepest(at, _asked, true, out var area);
            kind = area != null ? area.kind : default;
            return d;
        }

        /// <summary>How much a point is marsh: 1 well within one, 0 outside.</summary>
        public static float MarshAt(Vector2 at)
        {
            float most = 0f;
            foreach (var area in _asked)
            {
                if (area == null || area.kind != Kind.Marsh || area._line.Count < 2 || !area._reach.Contains(at)) continue;
                float inside = area.Inside(at, out _);
                most = Mathf.Max(most, Mathf.Clamp01(inside / area.shelf + 0.25f));
            }
            return most > 0f && OnIsland(at, _asked) ? 0f : most;
        }

        /// <summary>Whether the water at a point stands still: anything but a river.</summary>
        public static bool StillAt(Vector2 at)
        {
            Deepest(at, _asked, false, out var area);
            return area == null || area.kind != Kind.River;
        }

        /// <summary>How a river carries what is in it at a point: fastest mid-stream, nothing at the bank.</summary>
        public static Vector2 FlowAt(Vector2 at)
        {
            Deepest(at, _asked, false, out var area);
            if (area == null || area.kind != Kind.River) return Vector2.zero;
            float inside = area.Inside(at, out Vector2 along);
            // The way it runs follows the spline from its first knot to its last.
            return along * area.flow * Mathf.Clamp01(inside / (area.width * 0.5f));
        }

        /// <summary>Whether a body stands in water, and the height of the surface over it.</summary>
        public static bool Waterline(Component owner, out float surface)
        {
            surface = float.MinValue;
            if (owner == null || All.Count == 0) return false;
            Vector2 at = owner.transform.position;
            float d = DepthAt(at);
            if (d <= 0.01f) return false;
            surface = at.y + d;
            return true;
        }

        /// <summary>How far a point is from the nearest shore: above 0 in the water, below 0 out of it.
        /// float.MinValue with no water.</summary>
        public static float ShoreAt(Vector2 at)
        {
            float best = float.MinValue;
            foreach (var area in _asked)
            {
                if (area == null || area.island || area._line.Count < 2) continue;
                best = Mathf.Max(best, area.Inside(at, out _));
            }
            return best;
        }

        /// <summary>How damp the ground is from water near it: 1 at the shore and in it, falling to 0
        /// DampReach out.</summary>
        public static float DampAt(Vector2 at)
        {
            float most = 0f;
            foreach (var area in _asked)
            {
                if (area == null || area.island || area._line.Count < 2 || !area._reach.Contains(at)) continue;
                float inside = area.Inside(at, out _);
                most = Mathf.Max(most, Mathf.Clamp01(1f + inside / DampReach));
            }
            return most;
        }

        /// <summary>How much a point is bank: 1 at the water's edge, falling to 0 BankReach out; 0 in
        /// the water.</summary>
        public static float BankAt(Vector2 at)
        {
            float most = 0f;
            foreach (var area in _asked)
            {
                if (area == null || area.island || area.kind == Kind.Marsh || area._line.Count < 2 || !area._reach.Contains(at)) continue;
                float inside = area.Inside(at, out _);
                if (inside > 0f) return 0f;
                most = Mathf.Max(most, 1f + inside / BankReach);
            }
            return Mathf.Clamp01(most);
        }

        /// <summary>How thick reeds grow at a point: in the shallows and the marsh, patchy.</summary>
        public static float ReedsAt(Vector2 at)
        {
            float marsh = MarshAt(at);
            float d = Deepest(at, _asked, false, out var area);
            if (area == null && marsh <= 0f) return 0f;
            // Shallow water under half a unit grows them; the marsh grows them throughout.
            float shallows = area != null && area.kind != Kind.Marsh ? 1f - Mathf.Clamp01(d / 0.5f) : 0f;
            float patch = Mathf.PerlinNoise(at.x * 0.45f + 17f, at.y * 0.45f + 5f);
            return Mathf.Clamp01(Mathf.Max(shallows, marsh) * (patch * 1.6f - 0.3f));
        }

        /// <summary>Whether a ford or stepping stones lie at a point.</summary>
        public static bool CrossingAt(Vector2 at)
        {
            foreach (var crossing in WaterCrossing.All)
                if (crossing != null && !float.IsPositiveInfinity(crossing.Shallowest(at, out _))) return true;
            return false;
        }

        /// <summary>Lets blood into the water at a point; it thins and is carried off.</summary>
        public static void Bleed(Vector2 at, float amount)
        {
            float now = Time.time;
            Blood.RemoveAll(b => now - b.time > BloodFades);
            Blood.Add((at, amount, now));
        }

        /// <summary>Narrows the questions that follow to the areas that reach into a rectangle, until
        /// Everywhere. Whether any does.</summary>
        public static bool Within(Rect area)
        {
            Narrowed.Clear();
            foreach (var water in All)
                if (water != null && water.Touches(area)) Narrowed.Add(water);
            _asked = Narrowed;
            return Narrowed.Count > 0;
        }

        /// <summary>Asks every area again, after Within.</summary>
        public static void Everywhere() => _asked = All;

        /// <summary>Lays at once the areas waiting to be laid that reach into a rectangle.</summary>
        public static void Near(Rect area)
        {
            foreach (var water in All)
                if (water != null && water._dirty && (water._line.Count < 2 || water._reach.Overlaps(area))) water.Lay();
        }

        /// <summary>Fills a list with the areas that reach into a rectangle.</summary>
        public static void Among(Rect area, List<WaterArea> into)
        {
            into.Clear();
            foreach (var water in All)
                if (water != null && water.Touches(area)) into.Add(water);
        }

        /// <summary>How deep the water is at a point, as a map shows it: crossings left out.</summary>
        public static float MapDepth(Vector2 at) => Deepest(at, All, false, out _);

        /// <summary>The same, among the areas given.</summary>
        public static float MapDepth(Vector2 at, List<WaterArea> areas) => Deepest(at, areas, false, out _);

        /// <summary>
        /// Answers DampAt for one thing in one place asked many times, as a building's wall is: the
        /// areas near it are kept from the first question until the water is laid again.
        /// </summary>
        public class Shore
        {
            private readonly List<WaterArea> _near = new List<WaterArea>();
            private Rect _around;
            private int _laid = -1;
            private static int _layings;

            static Shore()
            {
                Laid += _ => _layings++;
            }

            public float DampAt(Vector2 at)
            {
                if (_laid != _layings || !_around.Contains(at))
                {
                    _laid = _layings;
                    _around = new Rect(at - Vector2.one * 8f, Vector2.one * 16f);
                    _near.Clear();
                    foreach (var water in All)
                        if (water != null && !water.island && water.Touches(_around)) _near.Add(water);
                }
                float most = 0f;
                foreach (var area in _near)
                {
                    if (area == null || area._line.Count < 2 || !area._reach.Contains(at)) continue;
                    most = Mathf.Max(most, Mathf.Clamp01(1f + area.Inside(at, out _) / DampReach));
                }
                return most;
            }
        }
    }
}
