using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// The shapes a region's map is drawn from, in world units: the land's boundary, the high
    /// ground, the woods, fields, lakes and marshes, and the rivers and roads as lines with a
    /// half-width; read by the inking as a map source, with the map's noise.
    /// </summary>
    public sealed class MapShapes : IMapWorld
    {
        /// <summary>An outline, and the first zoom tier it is drawn from.</summary>
        public sealed class Area
        {
            public readonly Vector2[] Shape;
            public readonly int Detail;

            public Area(Vector2[] shape, int detail) { Shape = shape; Detail = detail; }
        }

        /// <summary>A river or road: its points, half its width, its kind (a road's grade; 0 for rivers) and its tier.</summary>
        public sealed class Line
        {
            public readonly Vector2[] Points;
            public readonly float Half;
            public readonly int Kind;
            public readonly int Detail;

            public Line(Vector2[] points, float half, int kind, int detail) { Points = points; Half = half; Kind = kind; Detail = detail; }
        }

        /// <summary>The land's outline; null until the region names one.</summary>
        public Vector2[] Boundary;
        public readonly List<Vector2[]> Highlands = new List<Vector2[]>();
        public readonly List<Area> Forests = new List<Area>();
        public readonly List<Area> Fields = new List<Area>();
        public readonly List<Area> Lakes = new List<Area>();
        public readonly List<Area> Marshes = new List<Area>();
        public readonly List<Line> Rivers = new List<Line>();
        public readonly List<Line> Roads = new List<Line>();

        /// <summary>How deep in water at is: how far inside a lake's shore or a river's bank; 0 or less on dry land.</summary>
        public float Water(Vector2 at)
        {
            float best = float.MinValue;
            foreach (Line river in Rivers) best = Mathf.Max(best, river.Half - ToLine(at, river.Points));
            foreach (Area lake in Lakes)
            {
                float edge = ToLine(at, lake.Shape, true);
                best = Mathf.Max(best, Inside(at, lake.Shape) ? edge : -edge);
            }
            return best == float.MinValue ? -1f : best;
        }

        /// <summary>The kind of the road at, or -1 where there is none.</summary>
        public int Road(Vector2 at)
        {
            int kind = -1;
            float nearest = float.MaxValue;
            foreach (Line road in Roads)
            {
                float d = ToLine(at, road.Points);
                if (d <= road.Half && d < nearest) { nearest = d; kind = road.Kind; }
            }
            return kind;
        }

        /// <summary>A region's shapes hold nothing built and no rock; the scene adds those.</summary>
        public float Built(Vector2 at) => 0f;
        public float Rock(Vector2 at) => 0f;

        /// <summary>1 in the fields, 0 elsewhere.</summary>
        public float Growth(Vector2 at)
        {
            foreach (Area field in Fields) if (Inside(at, field.Shape)) return 1f;
            return 0f;
        }

        /// <summary>1 on the hills and mountains, 0 elsewhere.</summary>
        public float High(Vector2 at)
        {
            foreach (Vector2[] high in Highlands) if (Inside(at, high)) return 1f;
            return 0f;
        }

        /// <summary>1 in the woods, 0 elsewhere.</summary>
        public float Wooded(Vector2 at)
        {
            foreach (Area wood in Forests) if (Inside(at, wood.Shape)) return 1f;
            return 0f;
        }

        /// <summary>True beyond the land's boundary (never, while there is none).</summary>
        public bool Outside(Vector2 at) => Boundary != null && Boundary.Length >= 3 && !Inside(at, Boundary);

        /// <summary>Whether at lies inside the outline, by the even-odd rule.</summary>
        public static bool Inside(Vector2 at, Vector2[] shape)
        {
            if (shape == null || shape.Length < 3) return false;
            bool inside = false;
            for (int i = 0, j = shape.Length - 1; i < shape.Length; j = i++)
            {
                Vector2 a = shape[i], b = shape[j];
                if ((a.y > at.y) != (b.y > at.y) && at.x < (b.x - a.x) * (at.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        /// <summary>Smooth value noise in 0..1 at p, one field per seed.</summary>
        public static float Noise(Vector2 p, int seed)
        {
            int x0 = Mathf.FloorToInt(p.x), y0 = Mathf.FloorToInt(p.y);
            float fx = p.x - x0, fy = p.y - y0;
            float u = fx * fx * (3f - 2f * fx), v = fy * fy * (3f - 2f * fy);
            float a = PixelPaint.Hash(x0, y0, seed), b = PixelPaint.Hash(x0 + 1, y0, seed);
            float c = PixelPaint.Hash(x0, y0 + 1, seed), d = PixelPaint.Hash(x0 + 1, y0 + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
        }

        /// <summary>The distance from at to a polyline (closed back to its start when closed).</summary>
        static float ToLine(Vector2 at, Vector2[] points, bool closed = false)
        {
            if (points == null || points.Length == 0) return float.MaxValue;
            if (points.Length == 1) return Vector2.Distance(at, points[0]);
            float best = float.MaxValue;
            int n = closed ? points.Length : points.Length - 1;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = points[i], b = points[(i + 1) % points.Length];
                Vector2 ab = b - a;
                float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(at - a, ab) / ab.sqrMagnitude) : 0f;
                best = Mathf.Min(best, Vector2.Distance(at, a + ab * t));
            }
            return best;
        }
    }
}
