using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment
{
    /// <summary>
    /// A ford or a row of stepping stones laid along this object's spline.
    ///
    /// It follows its own spline and transform: move it, reshape the spline, or take it away,
    /// and every water area it touches, before or after, is reshaped.
    /// </summary>
    [RequireComponent(typeof(SplineContainer))]
    [ExecuteAlways]
    public class WaterCrossing : MonoBehaviour
    {
        /// <summary>
        /// Ford only moves the depth Shallowest reports; SteppingStones also lays Stones and a
        /// wader-deep band between them.
        /// </summary>
        public enum Kind
        {
            /// <summary>A shallow bar of gravel across it.</summary>
            [Tooltip("A shallow bar of gravel across it.")] Ford,

            /// <summary>Flat stones to step from one to the next.</summary>
            [Tooltip("Flat stones to step from one to the next.")] SteppingStones
        }

        public Kind kind;

        /// <summary>How wide the way over is.</summary>
        [Tooltip("How wide the way over is."), Min(0.3f)]
        public float width = 1.4f;

        /// <summary>How deep the water is over a ford.</summary>
        [Tooltip("How deep the water is over a ford."), Range(0.02f, 0.3f)]
        public float fordDepth = 0.1f;

        /// <summary>How far apart the stepping stones are, middle to middle.</summary>
        [Tooltip("How far apart the stepping stones are, middle to middle."), Range(0.3f, 1f)]
        public float stride = 0.5f;

        /// <summary>How big the stepping stones are across.</summary>
        [Tooltip("How big the stepping stones are across."), Range(0.15f, 0.5f)]
        public float stoneSize = 0.3f;

        /// <summary>
        /// Every enabled crossing, at most once each: added in OnEnable, removed in OnDisable.
        /// </summary>
        public static readonly List<WaterCrossing> All = new();

        SplineContainer _spline;
        Rect _reach;
        readonly List<Vector2> _line = new();

        /// <summary>Where this is, in the world.</summary>
        public IReadOnlyList<Vector2> Line => _line;

        /// <summary>The stepping stones: x and y where each one stands, z its radius.</summary>
        public readonly List<Vector3> Stones = new();

        private void OnEnable()
        {
            using var time = BuildTimes.Time("WaterCrossing.OnEnable");

            // Cleared here so LateUpdate doesn't lay it a second time straight after OnEnable's
            // own Lay.
            transform.hasChanged = false;
            _spline = GetComponent<SplineContainer>();
            if (!All.Contains(this)) All.Add(this);
            // Spline.Changed is a static event raised for every spline, so OnSplineChanged filters
            // for this object's own.
            Spline.Changed += OnSplineChanged;

            Shaped();
            Lay();
        }

        private void OnDisable()
        {
            All.Remove(this);
            Spline.Changed -= OnSplineChanged;
            // The old reach is passed on so water areas it used to cover get reshaped without it.
            var was = _reach;
            _reach = default;
            Changed(was);
        }

        private void OnValidate()
        {
            // Only when it's already on. OnEnable does its own Lay.
            if (isActiveAndEnabled) Lay();
        }

        private void Reset()
        {
            _spline = GetComponent<SplineContainer>();
            Shaped();
        }

        private void OnSplineChanged(Spline spline, int knot, SplineModification modification)
        {
            if (_spline == null || _spline.Splines == null) return;
            foreach (var mine in _spline.Splines)
            {
                if (mine == spline)
                {
                    Lay();
                }
            }
        }

        private void LateUpdate()
        {
            // Unity sets hasChanged but never clears it; clearing it here gives one Lay per move.
            if (!transform.hasChanged) return;
            transform.hasChanged = false;
            Lay();
        }

        private void Shaped()
        {
            // Only seeds a shape when there is no spline or it has fewer than two knots; an
            // existing shape is left alone.
            if (_spline == null || (_spline.Splines.Count > 0 && _spline.Spline.Count >= 2)) return;
            // By default, a straight line running north.
            var spline = _spline.Splines.Count > 0 ? _spline.Spline : SplineUtility.AddSpline(_spline);
            spline.Clear();
            spline.Add(new Unity.Mathematics.float3(0, -2f, 0));
            spline.Add(new Unity.Mathematics.float3(0, 2f, 0));
            spline.Closed = false;
        }

        private void Lay()
        {
            _line.Clear();
            Stones.Clear();
            // Kept so areas the crossing has just moved away from are reshaped as well as the ones
            // it now reaches.
            var was = _reach;
            _reach = default;

            // With no usable spline the reach stays empty, but areas it used to touch still
            // reshape.
            if (_spline == null || _spline.Splines == null || _spline.Splines.Count == 0 || _spline.Spline.Count < 2)
            {
                Changed(was);
                return;
            }

            var length = _spline.CalculateLength(0);
            // About one point per 0.1 units, 2 to 500 steps: a length of 3.2 gives 32 steps and 33
            // points.
            var steps = Mathf.Clamp(Mathf.CeilToInt(length / 0.1f), 2, 500);
            for (var i = 0; i <= steps; i++) _line.Add((Vector3)_spline.EvaluatePosition(0, (float)i / steps));

            if (kind == Kind.SteppingStones)
            {
                // Flat stones set along it at a measured stride, each nudged off the centre and
                // not quite the same size twice.
                //
                // Seeded off where it is, so they stand still rather than redrawing.
                var count = Mathf.Max(1, Mathf.RoundToInt(length / stride));
                // Rounded from the position, so reshaping the spline in place keeps the same
                // sequence; moving it deals a new one. At (1, 2) the seed is 97 + 62 = 159.
                var rng = new System.Random(Mathf.RoundToInt(transform.position.x * 97f + transform.position.y * 31f));
                for (var i = 0; i <= count; i++)
                {
                    var at = count > 0 ? (float)i / count : 0.5f;
                    Vector2 world = (Vector3)_spline.EvaluatePosition(0, at);
                    var tangent = ((Vector3)_spline.EvaluateTangent(0, at)).normalized;
                    var across = new Vector2(-tangent.y, tangent.x);
                    // Nudged sideways, across the line.
                    world += across * (((float)rng.NextDouble() - 0.5f) * stoneSize * 0.6f);
                    // Between 0.8 and 1.2 times stoneSize across; z keeps half of it as the
                    // radius, so 0.3 gives radii of 0.12 to 0.18.
                    var size = stoneSize * Mathf.Lerp(0.8f, 1.2f, (float)rng.NextDouble());
                    Stones.Add(new Vector3(world.x, world.y, size * 0.5f));
                }
            }

            var lowest = _line[0];
            var highest = _line[0];
            foreach (var point in _line)
            {
                lowest = Vector2.Min(lowest, point);
                highest = Vector2.Max(highest, point);
            }

            // Must cover the furthest point Shallowest can answer for. A ford reaches across <
            // span + 0.3·width + 0.25 (the largest wobble), so this leaves 0.1 spare; width 1.4
            // pads 2.17. Stones reach 0.9·stoneSize: a 0.3 nudge plus a 0.6 radius.
            var pad = kind == Kind.Ford ? Mathf.Max(0.9f, width) + width * 0.3f + 0.35f : stoneSize * 1.2f + 0.1f;
            _reach = Rect.MinMaxRect(lowest.x - pad, lowest.y - pad, highest.x + pad, highest.y + pad);

            Changed(was);
        }

        private void Changed(Rect was)
        {
            foreach (var area in WaterArea.All)
            {
                if (area == null) continue;
                // Either rect counts, so an area the crossing has left is rebuilt without it.
                if (area.Touches(_reach) || area.Touches(was)) area.Reshape();
            }
        }

        /// <summary>How far a point is from the nearest part of the line.</summary>
        public float DistanceTo(Vector2 at)
        {
            // With fewer than two points no segment is checked, and the result is
            // sqrt(float.MaxValue), not infinity.
            var best = float.MaxValue;
            for (var i = 0; i + 1 < _line.Count; i++)
            {
                var from = _line[i];
                var diff = _line[i + 1] - from;
                var len = diff.sqrMagnitude;
                // A repeated point makes a zero-length segment; it is measured from its start
                // rather than dividing by zero.
                var along = len > 1e-6f ? Mathf.Clamp01(Vector2.Dot(at - from, diff) / len) : 0f;
                best = Mathf.Min(best, (at - (from + diff * along)).sqrMagnitude);
            }
            return Mathf.Sqrt(best);
        }

        /// <summary>
        /// How shallow this crossing is at a point: the depth of the water over a ford, or 0 on a
        /// stepping stone, with <paramref name="stone"/> set. Infinity means the crossing doesn't
        /// reach it.
        /// </summary>
        public float Shallowest(Vector2 at, out bool stone)
        {
            stone = false;
            // The reach rect is a cheap reject before walking every segment.
            if (_line.Count < 2 || !_reach.Contains(at)) return float.PositiveInfinity;

            var across = DistanceTo(at);

            if (kind == Kind.Ford)
            {
                var half = width * 0.5f;
                // Noise across the bar, so the edges don't cut straight across.
                var wobble = (Mathf.PerlinNoise(at.x * 0.9f + 31f, at.y * 0.9f + 7f) - 0.5f) * 0.5f;
                var span = Mathf.Max(0.9f, width);
                // Width 1.4 with no wobble: full ford depth out to 0.42 from the line, 0.825 deep
                // at 1.12, and nothing from 1.82 on.
                var t = Mathf.Clamp01((across - half * 0.6f + wobble) / span);
                if (t >= 1f) return float.PositiveInfinity;
                // Eased, so the depth ramps smoothly from the ford down to deep water.
                t = t * t * (3f - 2f * t);
                return Mathf.Lerp(fordDepth, 3f, t * t);
            }

            foreach (var rock in Stones)
            {
                var d = at - new Vector2(rock.x, rock.y);
                // An ellipse in world axes, not along the line: a stone reaches its radius in x
                // but only about 0.56 of it in y.
                if (d.x * d.x + d.y * d.y * 3.2f < rock.z * rock.z)
                {
                    stone = true;
                    return 0f;
                }
            }

            // Wader-deep between the stones.
            return across < stoneSize * 0.9f ? 0.28f : float.PositiveInfinity;
        }
    }
}
