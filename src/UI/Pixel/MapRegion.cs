/*
 * Collects hand-laid polygons, rivers and roads, files each into the shared MapShapes store by
 * kind, and widens one bounding rectangle over every point added. Scatter then rebuilds Pins with
 * a label pin for each named area and jittered pins inside mountain, hill and forest areas,
 * skipping spots near named places, on water, on roads or outside. Scatter uses the shapes' water,
 * road and outside tests, so everything it should avoid must be added first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// A country hand-laid as areas, rivers and roads, with hills and forests
    /// scattered over the areas they are meant to fill.
    /// </summary>
    public sealed class MapRegion
    {
        /// <summary>
        /// Tag for pins made by Scatter, so a later Scatter given the old Pins does not keep clear
        /// of them.
        /// </summary>
        public static readonly object Scattered = new object();

        public enum AreaKind { Land, Mountains, Hills, Forest, Fields, Lake, Marsh }

        public readonly MapShapes Shapes = new MapShapes();
        public readonly List<MapPin> Pins = new List<MapPin>();
        private readonly List<Laid> _areas = new List<Laid>();
        private Rect _bounds;
        private bool _any;

        public Rect Bounds => _bounds;
        public bool Empty => !_any;

        private void Grow(Vector2[] points)
        {
            foreach (var p in points)
            {
                // The first point gives a zero-size rectangle at that point; later points only
                // widen it.
                _bounds = _any ? Rect.MinMaxRect(Mathf.Min(_bounds.xMin, p.x), Mathf.Min(_bounds.yMin, p.y),
                                                 Mathf.Max(_bounds.xMax, p.x), Mathf.Max(_bounds.yMax, p.y))
                               : new Rect(p, default);
                _any = true;
            }
        }

        private struct Laid
        {
            public Vector2[] Shape;
            public AreaKind Kind;
            public int Detail;
            public float Density, Firs;
            public string Name;
        }

        /// <summary>
        /// Lays down one area of the given kind; the largest land area becomes
        /// the boundary of the country.
        /// </summary>
        public void AddArea(Vector2[] shape, AreaKind kind, int detail, float density, float firs, string name)
        {
            // Outlines with fewer than three points are dropped without touching the bounds.
            if (shape == null || shape.Length < 3) return;
            Grow(shape);
            _areas.Add(new Laid { Shape = shape, Kind = kind, Detail = detail, Density = density, Firs = firs, Name = name });
            switch (kind)
            {
                case AreaKind.Land:
                    // The comparison is strict, so of two equally large land areas the first one
                    // added stays the boundary.
                    if (Shapes.Boundary == null || MapRegion.Area(shape) > MapRegion.Area(Shapes.Boundary))
                        Shapes.Boundary = shape;
                    break;
                case AreaKind.Mountains: case AreaKind.Hills: Shapes.Highlands.Add(shape); break;
                case AreaKind.Forest:    Shapes.Forests.Add(new MapShapes.Area(shape, detail)); break;
                case AreaKind.Fields:    Shapes.Fields.Add(new MapShapes.Area(shape, detail)); break;
                case AreaKind.Lake:      Shapes.Lakes.Add(new MapShapes.Area(shape, detail)); break;
                case AreaKind.Marsh:     Shapes.Marshes.Add(new MapShapes.Area(shape, detail)); break;
            }
        }

        public void AddWater(Vector2[] points, float width, int detail)
        {
            if (points == null || points.Length < 2) return;
            Grow(points);
            // The width is halved before it is stored, and 0 is passed where AddRoad passes its
            // kind.
            Shapes.Rivers.Add(new MapShapes.Line(points, width * 0.5f, 0, detail));
        }

        public void AddRoad(Vector2[] points, float width, int kind, int detail)
        {
            if (points == null || points.Length < 2) return;
            Grow(points);
            Shapes.Roads.Add(new MapShapes.Line(points, width * 0.5f, kind, detail));
        }

        /// <summary>
        /// Scatters the hills and woods the areas were laid with, away from
        /// named places, water and roads.
        /// </summary>
        public void Scatter(IReadOnlyList<MapPin> places)
        {
            Pins.Clear();
            var kept = new List<Vector2>();
            // Only named places that are not labels, carry a negative Seal and were not scattered
            // earlier are kept clear.
            if (places != null)
                foreach (var p in places)
                    if (!p.Words && p.Seal < 0 && p.Tag != Scattered && !string.IsNullOrEmpty(p.Name)) kept.Add(p.At);
            // Rejects a spot within room of any kept place, on water, on a road (a value of 0 or
            // more) or outside.
            bool Field(Vector2 at, float room)
            {
                foreach (var k in kept) if ((k - at).sqrMagnitude < room * room) return false;
                return Shapes.Water(at) <= 0 && Shapes.Road(at) < 0 && !Shapes.Outside(at);
            }
            for (int a = 0; a < _areas.Count; a++)
            {
                var area = _areas[a];
                var box = BoundsOf(area.Shape);
                // Named, with no picture of its own.
                if (!string.IsNullOrEmpty(area.Name))
                    Pins.Add(new MapPin { At = Middle(area.Shape), Name = area.Name, Words = true,
                                          Seal = -1, Glyph = -1, Detail = area.Detail });
                bool rocky = area.Kind == AreaKind.Mountains, hilly = area.Kind == AreaKind.Hills;
                bool wooded = area.Kind == AreaKind.Forest;
                if (!(rocky || hilly || wooded)) continue;
                // Density 0 gives spacing 9 for woods and 46 for hills or mountains; density 1
                // gives 3.5 and 18, and 0.5 gives 6.25 for woods.
                float spacing = wooded ? Mathf.Lerp(9f, 3.5f, area.Density)
                                       : Mathf.Lerp(46f, 18f, area.Density);
                // The seed depends only on the area's index, so the same areas added in the same
                // order scatter the same pins.
                int seed = a * 131 + 7;
                for (float y = box.yMin; y <= box.yMax; y += spacing * 0.85f)
                for (float x = box.xMin; x <= box.xMax; x += spacing)
                {
                    int cx = Mathf.FloorToInt(x * 10), cy = Mathf.FloorToInt(y * 10);
                    // Jitter is at most 0.4 spacing across and 0.35 spacing up or down, so with
                    // rows 0.85 spacing apart, points from neighbouring rows never swap order.
                    var at = new Vector2(x + (PixelPaint.Hash(cx, cy, seed) - 0.5f) * spacing * 0.8f,
                                         y + (PixelPaint.Hash(cx, cy, seed + 1) - 0.5f) * spacing * 0.7f);
                    if (!MapShapes.Inside(at, area.Shape)) continue;
                    if (!Field(at, wooded ? 6f : 20f)) continue;
                    float grade = PixelPaint.Hash(cx, cy, seed + 2);
                    if (wooded)
                    {
                        bool pine = PixelPaint.Hash(cx, cy, seed + 3) < area.Firs;
                        // Trees graded under 0.1 take the area's detail with a floor of 1; all
                        // others take 2.
                        Pins.Add(new MapPin { At = at, Seal = -1, Glyph = pine ? 9 : 10,
                                              Detail = grade < 0.1f ? Mathf.Max(1, area.Detail) : 2, Footprint = true, Tag = Scattered });
                    }
                    else
                    {
                        // Mountains graded under 0.55 and hills under 0.4 get detail 0 unless the
                        // area's own detail is higher; every hill and each mountain graded 0.8 or
                        // more gets glyph 8.
                        bool hole = rocky && grade < 0.55f;
                        Pins.Add(new MapPin { At = at, Seal = -1, Glyph = rocky ? (grade < 0.8f ? 7 : 8) : 8,
                                              Detail = Mathf.Max(area.Detail, hole || grade < 0.4f ? 0 : 1), Tag = Scattered });
                    }
                }
            }
            // Sorted by falling y, so pins with higher y come first.
            Pins.Sort((p, q) => q.At.y.CompareTo(p.At.y));
        }

        private static Rect BoundsOf(Vector2[] shape)
        {
            var lo = shape[0]; var hi = shape[0];
            foreach (var p in shape) { lo = Vector2.Min(lo, p); hi = Vector2.Max(hi, p); }
            return Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
        }

        /// <summary>A point well inside the outline, for a name to stand on.</summary>
        public static Vector2 Middle(Vector2[] shape)
        {
            var sum = Vector2.zero;
            foreach (var p in shape) sum += p;
            var centre = sum / shape.Length;
            // The mean of the vertices can fall outside a concave outline; then each vertex is
            // moved a quarter of the way to the mean and the inside point nearest the mean wins,
            // with shape[0] as fallback.
            if (MapShapes.Inside(centre, shape)) return centre;
            var best = shape[0];
            for (int i = 0; i < shape.Length; i++)
            {
                var toward = Vector2.Lerp(shape[i], centre, 0.25f);
                if (MapShapes.Inside(toward, shape) && (toward - centre).sqrMagnitude < (best - centre).sqrMagnitude) best = toward;
            }
            return best;
        }

        private static float Area(Vector2[] shape)
        {
            float twice = 0;
            // Shoelace sum over each edge, with j trailing i, made positive so the winding order
            // does not matter.
            for (int i = 0, j = shape.Length - 1; i < shape.Length; j = i++)
                twice += (shape[j].x + shape[i].x) * (shape[j].y - shape[i].y);
            return Mathf.Abs(twice) * 0.5f;
        }
    }
}
