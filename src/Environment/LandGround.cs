/*
 * Lays a patch of leaves or trodden ground through a GroundArea. Variants 0 and 3 with a line of
 * two or more points follow that line; every other case covers an oval sized from the width and
 * depth. For a line, Lay sets the area's box around the line padded by the half width, and hands
 * Along over as its shape. Along builds a grid of nearby segments the first time it is asked.
 * Then, for each query, it finds the closest segment and fades the strength by distance and by
 * noise along the line.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// Ground cover brush: fallen leaves or trodden ground, over an oval or along a line.
    /// </summary>
    public class LandGround : LandLaid
    {
        /// <summary>
        /// 0 LeavesAlong - leaves, along a line
        /// 1 LeavesOval - leaves, over the oval
        /// 2 TroddenOval - trodden, over the oval
        /// 3 TroddenAlong - trodden, along a line
        /// </summary>
        const int LeavesAlong = 0, LeavesOval = 1, TroddenOval = 2, TroddenAlong = 3;

        /// <summary>
        /// The line an along-a-line brush follows, its half width, strength and noise seed.
        /// </summary>
        Vector2[] _line;
        /// <summary>
        /// Half width of a line patch, its peak strength, and an offset into the Perlin noise.
        /// </summary>
        float _half, _amount, _seed;

        /// <summary>
        /// Side of the grid squares used to index segments, in world units.
        /// </summary>
        const float Square = 2f;

        /// Which segments come near each square of the world, and how far along the line each starts.
        Dictionary<Vector2Int, List<int>> _near;
        float[] _runAt;

        public override void Lay(in Data data)
        {
            List<Vector2> line = new();
            data.Points(line);

            // A line variant with fewer than two points falls back to the oval.
            var ovalTrail = (data.v == TroddenAlong || data.v == LeavesAlong) && line.Count > 1;
            var gz = gameObject.AddComponent<GroundArea>();
            gz.kind = (data.v >= TroddenOval ? GroundArea.Kind.Trodden : GroundArea.Kind.Leaves);
            gz.amount = Mathf.Clamp(data.h > 0f ? data.h : 1f, 0.2f, 2f);
            gz.ragged = 0.7f;
            // Keeps the noise offset small. For example, s = 1000 gives 23 × 0.37 = 8.51.
            _seed = data.s % 977 * 0.37f;

            if (!ovalTrail)
            {
                // Depth defaults to 0.7 of the width: w = 4 with no e gives a 4 × 2.8 oval, and
                // neither side goes under 0.5.
                gz.size = new Vector2(Mathf.Max(0.5f, data.w), Mathf.Max(0.5f, data.e > 0f ? data.e : data.w * 0.7f));
                return;
            }

            _line = line.ToArray();
            _half = Mathf.Max(0.2f, data.w * 0.5f);
            _amount = data.v == TroddenAlong ? 1f : 0.85f;
            var low = _line[0];
            var high = _line[0];
            foreach (var point in _line)
            {
                low = Vector2.Min(low, point);
                high = Vector2.Max(high, point);
            }
            // The box is padded by the half width on every side, so the ends and bends of the line
            // fit inside.
            low -= Vector2.one * _half;
            high += Vector2.one * _half;
            transform.position = (low + high) * 0.5f;
            gz.size = high - low;
            gz.shaped = Along;
        }

        /// <summary>
        /// Each segment's box, padded by the half width, is added to every grid square it touches.
        /// A query then only tests segments that can reach its square. _runAt holds how far along
        /// the line each segment starts.
        /// </summary>
        void Index()
        {
            _near = new();
            _runAt = new float[_line.Length];
            var so_far = 0f;
            for (var at = 0; at + 1 < _line.Length; at++)
            {
                _runAt[at] = so_far;
                so_far += Vector2.Distance(_line[at], _line[at + 1]);
                var low = Vector2.Min(_line[at], _line[at + 1]) - Vector2.one * _half;
                var high = Vector2.Max(_line[at], _line[at + 1]) + Vector2.one * _half;

                for (var row = Mathf.FloorToInt(low.y / Square); row <= Mathf.FloorToInt(high.y / Square); row++)
                for (var column = Mathf.FloorToInt(low.x / Square); column <= Mathf.FloorToInt(high.x / Square); column++)
                {
                    var key = new Vector2Int(column, row);
                    if (!_near.TryGetValue(key, out var these))
                        _near[key] = these = new List<int>();
                    these.Add(at);
                }
            }
        }

        float Along(Vector2 at)
        {
            if (_near == null)
                Index();
            // A point whose square no segment reaches is bare.
            if (!_near.TryGetValue(new Vector2Int(Mathf.FloorToInt(at.x / Square), Mathf.FloorToInt(at.y / Square)), out var these))
                return 0f;

            var closest = float.MaxValue;
            var along = 0f;
            foreach (var part in these)
            {
                var from = _line[part];
                var span = _line[part + 1] - from;
                var squared = span.sqrMagnitude;
                var across = squared > 0.000001f ? Mathf.Clamp01(Vector2.Dot(at - from, span) / squared) : 0f;
                var gap = (from + span * across - at).sqrMagnitude;
                if (gap < closest)
                {
                    closest = gap;
                    // Distance along the whole line at the nearest spot, which drives the noise so
                    // patches run along the path.
                    along = _runAt[part] + across * Mathf.Sqrt(squared);
                }
            }

            // 1 on the line, falling to 0 at the half width. With half 1 and a distance of 0.5,
            // reach is 0.5, which becomes 0.7 after the 1.4 boost below.
            var reach = 1f - Mathf.Sqrt(closest) / _half;
            if (reach <= 0f)
                return 0f;

            // Patchy along the line, and soft: one smoothstep of noise over the reach.
            var patchy = Mathf.PerlinNoise(along * 0.45f + _seed, _seed * 0.3f);
            patchy = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.28f, 0.72f, patchy));
            // Noise scales the result between 0.15 and 1 of full strength, so a covered spot never
            // drops fully to bare.
            return Mathf.Clamp01(reach * 1.4f) * Mathf.Lerp(0.15f, 1f, patchy) * _amount;
        }
    }
}
