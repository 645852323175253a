using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// A hill of raised land: the ground under its footprint rises to a broad smooth top.
    [ExecuteAlways]
    public class Hill : MonoBehaviour
    {
        /// The footprint: an oval of `size`, or a closed outline of `points` in the hill's own space.
        public enum Shape { Oval, Outline }

        /// Every enabled hill, for whoever computes the ground height from where it stands.
        public static readonly List<Hill> All = new List<Hill>();

        public Shape shape;

        [Tooltip("How wide and how deep the oval is, world units.")]
        public Vector2 size = new Vector2(8f, 6f);

        [Tooltip("The outline, point by point, in its own space.")]
        public List<Vector2> points = new List<Vector2>
        {
            new Vector2(-4f, -3f), new Vector2(4f, -3f), new Vector2(4f, 3f), new Vector2(-4f, 3f)
        };

        [Tooltip("How high its top is, world units.")]
        [Range(0f, 8f)]
        public float height = 1.5f;

        [Tooltip("How far in from its edge it rises all the way to its height, world units - the more, the gentler.")]
        [Min(0.1f)]
        public float slope = 2.5f;

        [Tooltip("How round its rise is: 0 straight up its side, 1 easing in at its foot and out at its top.")]
        [Range(0f, 1f)]
        public float soft = 1f;

        [Tooltip("How far its shape is smoothed, world units: corners rounded off, its foot spread a little past its edge so there is no step onto it. 0 as drawn.")]
        [Range(0f, 4f)]
        public float smoothing = 1f;

        public Rect Bounds => _bounds;

        // The footprint in world space, refreshed whenever the hill moves or is edited.
        readonly List<Vector2> _world = new List<Vector2>();
        Rect _bounds;

        /// The rising laid onto a grid over the bounds once, so a height ask reads four cells.
        const float Cell = 0.125f;
        float[] _grid;
        Vector2 _origin;
        int _gw, _gh;

        void OnEnable()
        {
            // Guarded so a hill enabled a second time is still listed only once in All.
            using var _ = BuildTimes.Time("Hill.OnEnable");
            if (!All.Contains(this))
                All.Add(this);
            Laid();
        }

        void OnDisable() => All.Remove(this);

        void OnValidate()
        {
            if (isActiveAndEnabled)
                Laid();
        }

        /// Watches its own transform: a moved hill lays its footprint again.
        void LateUpdate()
        {
            if (!transform.hasChanged)
                return;
            // Cleared so the footprint and grid are rebuilt once per move, not on every frame
            // after it.
            transform.hasChanged = false;
            Laid();
        }

        void Laid()
        {
            _world.Clear();
            if (shape == Shape.Outline)
                foreach (var point in points)
                    _world.Add(transform.TransformPoint(point));
            else
                for (var step = 0; step < 24; step++)
                {
                    // The oval's outline is 24 points, 15 degrees apart. It only sets the bounds
                    // and the gizmo; Inside measures depth against the exact oval.
                    var at = step * Mathf.PI * 2f / 24;
                    // `size` is the full width and depth, so each radius is half of it.
                    _world.Add(transform.TransformPoint(new Vector2(Mathf.Cos(at) * size.x, Mathf.Sin(at) * size.y) * 0.5f));
                }

            // An outline with no points gets a zero-sized bounds, which contains no point, so
            // LiftAt returns 0 everywhere.
            if (_world.Count == 0)
            {
                _bounds = default;
                return;
            }

            var low = _world[0];
            var high = _world[0];
            foreach (var point in _world)
            {
                low = Vector2.Min(low, point);
                high = Vector2.Max(high, point);
            }

            // Past the edge by the whole smoothing there is nothing left to smooth.
            var grow = smoothing;
            // Grown on every side, so the blurred foot past the edge still falls inside the grid.
            _bounds = Rect.MinMaxRect(low.x - grow, low.y - grow, high.x + grow, high.y + grow);

            Gridded();
        }

        /// The raw rising read at every cell over the bounds, then blurred twice by half the
        /// smoothing along the rows and the columns.
        void Gridded()
        {
            // One sample per Cell plus the far edge. A 10-unit-wide bounds gives 81 columns. At
            // least 2, so LiftAt always has a neighbouring column and row to read.
            _gw = Mathf.Clamp(Mathf.CeilToInt(_bounds.width / Cell) + 1, 2, 2048);
            _gh = Mathf.Clamp(Mathf.CeilToInt(_bounds.height / Cell) + 1, 2, 2048);
            _origin = _bounds.min;
            _grid = new float[_gw * _gh];

            for (var y = 0; y < _gh; y++)
                for (var x = 0; x < _gw; x++)
                    _grid[y * _gw + x] = Raw(_origin + new Vector2(x, y) * Cell);

            // Blur reach in cells. Smoothing 1 gives 0.5 / 0.125 = 4, a window of 9 cells. Below a
            // quarter of a Cell of smoothing, the raw grid is kept as is.
            var reach = Mathf.RoundToInt(smoothing * 0.5f / Cell);
            if (reach <= 0)
                return;
            // Each pass blurs the rows from _grid into spare, then the columns from spare back
            // into _grid, so the result always ends in _grid.
            var spare = new float[_grid.Length];
            for (var pass = 0; pass < 2; pass++)
            {
                Blur(_grid, spare, reach, true);
                Blur(spare, _grid, reach, false);
            }
        }

        /// A running box average along every row or every column, its window cut short at the ends.
        void Blur(float[] from, float[] to, int reach, bool rows)
        {
            var length = rows ? _gw : _gh;
            var lines = rows ? _gh : _gw;
            for (var line = 0; line < lines; line++)
            {
                // Reads cell `along` of the current row or column, whichever this call blurs.
                float At(int along) => rows ? from[line * _gw + along] : from[along * _gw + line];

                // Primes the window with cells 0 to reach. The window is cut short at the ends, so
                // those averages cover fewer cells rather than counting zeros.
                var sum = 0f;
                var count = 0;
                for (var along = 0; along <= Mathf.Min(reach, length - 1); along++)
                {
                    sum += At(along);
                    count++;
                }

                for (var along = 0; along < length; along++)
                {
                    // Written before the window slides. At this point the sum covers along - reach
                    // to along + reach, clipped to the line.
                    to[rows ? line * _gw + along : along * _gw + line] = sum / count;
                    var enter = along + reach + 1;
                    var leave = along - reach;
                    if (enter < length)
                    {
                        sum += At(enter);
                        count++;
                    }
                    if (leave >= 0)
                    {
                        sum -= At(leave);
                        count--;
                    }
                }
            }
        }

        /// The rising's height at a point of the world, interpolated between four cells of the grid.
        public float LiftAt(Vector2 at)
        {
            // Zero if the hill is flat, not laid yet, or the point is outside its grown bounds.
            if (height <= 0f || _grid == null || !_bounds.Contains(at))
                return 0f;
            // Position in cells: 1.3 units right of the origin is 10.4, so column 10 with 0.4
            // across.
            var here = (at - _origin) / Cell;
            // Clamped to the second-to-last column and row, so the +1 reads stay inside the grid.
            // Across and down then clamp to 1 at the far edge.
            var column = Mathf.Clamp(Mathf.FloorToInt(here.x), 0, _gw - 2);
            var cell0 = Mathf.Clamp(Mathf.FloorToInt(here.y), 0, _gh - 2);
            var across = Mathf.Clamp01(here.x - column);
            var down = Mathf.Clamp01(here.y - cell0);
            var low = Mathf.Lerp(_grid[cell0 * _gw + column], _grid[cell0 * _gw + column + 1], across);
            var high = Mathf.Lerp(_grid[(cell0 + 1) * _gw + column], _grid[(cell0 + 1) * _gw + column + 1], across);
            return Mathf.Lerp(low, high, down);
        }

        /// The highest rising among all hills at the point.
        public static float HeightAt(Vector2 at)
        {
            // Overlapping hills do not stack; the taller one wins. Starting at 0 means the result
            // is never negative.
            var lifted = 0f;
            for (var index = 0; index < All.Count; index++)
            {
                var hill = All[index];
                // Skips entries Unity reports as destroyed.
                if (hill != null)
                    lifted = Mathf.Max(lifted, hill.LiftAt(at));
            }

            return lifted;
        }

        /// The unsmoothed height at the point: rising over `slope` from the edge, eased by `soft`.
        float Raw(Vector2 at)
        {
            var inside = Inside(at);
            // Floored at 0.1 so the division below never hits zero, whatever value was serialized.
            var tuck = Mathf.Max(0.1f, slope);
            if (inside <= 0f)
                return 0f;
            var ramp = Mathf.Clamp01(inside / tuck);
            // Blends a straight ramp with the smootherstep 6t^5 - 15t^4 + 10t^3. A quarter of the
            // way up with soft 1 gives 0.104 of the height instead of 0.25.
            return height * Mathf.Lerp(ramp, ramp * ramp * ramp
                * (ramp * (ramp * 6f - 15f) + 10f), soft);
        }

        /// How far inside the footprint the point is, world units - 0 outside it. For an oval the
        /// distance to the edge along the ray from its middle, for an outline the distance to its
        /// nearest side.
        float Inside(Vector2 at)
        {
            if (shape == Shape.Oval)
            {
                // A floor on the half size keeps a zero size from dividing by zero.
                var half = Vector2.Max(size * 0.5f, new Vector2(0.01f, 0.01f));
                var above = (Vector2)transform.InverseTransformPoint(at);
                var ellipse = new Vector2(above.x / half.x, above.y / half.y);
                var radial = ellipse.magnitude;
                if (radial >= 1f)
                    return 0f;
                // At the exact centre the ray has no direction, so the smaller half axis is used
                // instead, scaled by the x scale.
                if (radial < 0.0001f)
                    return Mathf.Min(half.x, half.y) * Mathf.Abs(transform.lossyScale.x);
                // Depth is measured along the ray from the centre to the oval's edge, not to the
                // nearest edge.
                var edge = transform.TransformPoint(above / radial);
                return Vector2.Distance(at, edge);
            }

            // Fewer than three points enclose no area.
            if (_world.Count < 3 || !Within(at))
                return 0f;
            var deepest = float.MaxValue;
            for (var step = 0; step < _world.Count; step++)
            {
                var from = _world[step];
                // Wraps the last point back to the first, so the outline is closed.
                var side = _world[(step + 1) % _world.Count] - from;
                // A zero-length side measures to its start point.
                var across = side.sqrMagnitude > 0.00000001f
                    ? Mathf.Clamp01(Vector2.Dot(at - from, side) / side.sqrMagnitude) : 0f;
                deepest = Mathf.Min(deepest, Vector2.Distance(at, from + side * across));
            }

            return deepest;
        }

        bool Within(Vector2 at)
        {
            var inside = false;
            for (int current = 0, previous = _world.Count - 1; current < _world.Count; previous = current++)
            {
                var to = _world[current];
                var from = _world[previous];
                // Even-odd crossing test. The straddle check guarantees the two y values differ,
                // so the division is never by zero.
                if (to.y > at.y != from.y > at.y
                    && at.x < (from.x - to.x) * (at.y - to.y) / (from.y - to.y) + to.x)
                    inside = !inside;
            }

            return inside;
        }

        void OnDrawGizmos()
        {
            if (_world.Count < 2)
                return;
            Gizmos.color = new Color(0.55f, 0.8f, 0.35f, 0.7f);
            for (var at = 0; at < _world.Count; at++)
                Gizmos.DrawLine(_world[at], _world[(at + 1) % _world.Count]);
            if (shape != Shape.Oval)
                return;

            // The top inside the oval, so the flat is visible while placing one.
            var half = size * 0.5f;
            // The fraction of the half size where the rise ends. An 8 by 6 oval with slope 2.5
            // gives 1 - 2.5/3 = 0.17.
            var ramp = Mathf.Max(0f, 1f - slope / Mathf.Max(0.01f, Mathf.Min(half.x, half.y)));
            if (ramp <= 0f)
                return;
            Gizmos.color = new Color(0.55f, 0.8f, 0.35f, 0.35f);
            const int steps = 24;
            var previous = transform.TransformPoint(new Vector2(half.x * ramp, 0));
            for (var at = 1; at <= steps; at++)
            {
                var angle = at * Mathf.PI * 2f / steps;
                var circle = transform.TransformPoint(new Vector2(
                    Mathf.Cos(angle) * half.x * ramp, Mathf.Sin(angle) * half.y * ramp));
                Gizmos.DrawLine(previous, circle);
                previous = circle;
            }
        }
    }
}
