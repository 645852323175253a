// Stand-in for the 2D physics engine's shape geometry: a collider's shape in world space and the tests the queries run on it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A collider's shape in world space, as a core of line segments grown by a radius: a circle
    /// is one point, a capsule one segment, an edge collider an open chain, and a box or polygon
    /// closed rings whose inside (even-odd) is solid. Every query reduces to distances between
    /// cores and rays against segments grown by a radius.
    /// </summary>
    internal sealed class Shape2D
    {
        private const float Epsilon = 1e-6f;

        internal readonly PhysicsShapeType2D Kind;
        internal readonly float Radius;
        internal readonly bool Solid;

        /// <summary>Each segment runs from SegA[i] to SegB[i]; a circle's one segment has both ends on its centre.</summary>
        internal readonly Vector2[] SegA;
        internal readonly Vector2[] SegB;

        /// <summary>The core's corners: what containment and projection tests go by.</summary>
        internal readonly Vector2[] Vertices;

        /// <summary>The outlines as given (a ring per polygon path, the chain, the capsule's ends), for GetShapes.</summary>
        internal readonly List<Vector2[]> Outlines;
        internal readonly Vector2 Centroid;
        internal readonly Vector2 Min;
        internal readonly Vector2 Max;

        private Shape2D(PhysicsShapeType2D kind, float radius, bool solid, List<Vector2[]> outlines, bool closed)
        {
            Kind = kind;
            Radius = Math.Max(0f, radius);
            Solid = solid;
            Outlines = outlines;
            var a = new List<Vector2>();
            var b = new List<Vector2>();
            var vertices = new List<Vector2>();
            foreach (Vector2[] outline in outlines)
            {
                if (outline.Length == 0)
                {
                    continue;
                }
                vertices.AddRange(outline);
                if (outline.Length == 1)
                {
                    a.Add(outline[0]);
                    b.Add(outline[0]);
                    continue;
                }
                int count = closed ? outline.Length : outline.Length - 1;
                for (int i = 0; i < count; i++)
                {
                    a.Add(outline[i]);
                    b.Add(outline[(i + 1) % outline.Length]);
                }
            }
            SegA = a.ToArray();
            SegB = b.ToArray();
            Vertices = vertices.ToArray();
            Vector2 sum = Vector2.zero;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector2 v in Vertices)
            {
                sum += v;
                min = Vector2.Min(min, v);
                max = Vector2.Max(max, v);
            }
            if (Vertices.Length == 0)
            {
                min = max = Vector2.zero;
            }
            Centroid = Vertices.Length > 0 ? sum / Vertices.Length : Vector2.zero;
            Min = min - new Vector2(Radius, Radius);
            Max = max + new Vector2(Radius, Radius);
        }

        internal bool IsEmpty
        {
            get { return SegA.Length == 0; }
        }

        internal static Shape2D Circle(Vector2 centre, float radius)
        {
            return new Shape2D(PhysicsShapeType2D.Circle, radius, false, new List<Vector2[]> { new[] { centre } }, false);
        }

        internal static Shape2D Capsule(Vector2 a, Vector2 b, float radius)
        {
            return new Shape2D(PhysicsShapeType2D.Capsule, radius, false, new List<Vector2[]> { new[] { a, b } }, false);
        }

        internal static Shape2D Polygon(List<Vector2[]> rings, float radius)
        {
            return new Shape2D(PhysicsShapeType2D.Polygon, radius, true, rings, true);
        }

        internal static Shape2D Chain(Vector2[] points, float radius)
        {
            return new Shape2D(PhysicsShapeType2D.Edges, radius, false, new List<Vector2[]> { points }, false);
        }

        /// <summary>A convex box given by its four corners, for OverlapBox and OverlapArea.</summary>
        internal static Shape2D Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            return Polygon(new List<Vector2[]> { new[] { a, b, c, d } }, 0f);
        }

        internal bool MayTouch(Vector2 min, Vector2 max)
        {
            return Min.x <= max.x && Max.x >= min.x && Min.y <= max.y && Max.y >= min.y;
        }

        // ---------------------------------------------------------------- points

        /// <summary>Even-odd over the rings: whether a point lies inside the solid core.</summary>
        internal bool CoreContains(Vector2 p, Vector2 shift)
        {
            if (!Solid)
            {
                return false;
            }
            bool inside = false;
            for (int i = 0; i < SegA.Length; i++)
            {
                Vector2 a = SegA[i] + shift;
                Vector2 b = SegB[i] + shift;
                if ((a.y > p.y) != (b.y > p.y))
                {
                    float x = a.x + (p.y - a.y) / (b.y - a.y) * (b.x - a.x);
                    if (p.x < x)
                    {
                        inside = !inside;
                    }
                }
            }
            return inside;
        }

        /// <summary>Distance from a point to the core (0 inside a solid one) and the core's nearest point.</summary>
        internal float CoreDistance(Vector2 p, out Vector2 closest)
        {
            if (CoreContains(p, Vector2.zero))
            {
                closest = p;
                return 0f;
            }
            float best = float.MaxValue;
            closest = p;
            for (int i = 0; i < SegA.Length; i++)
            {
                Vector2 q = ClosestOnSegment(p, SegA[i], SegB[i]);
                float d = (q - p).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    closest = q;
                }
            }
            return best == float.MaxValue ? float.MaxValue : MathF.Sqrt(best);
        }

        internal bool Contains(Vector2 p)
        {
            return !IsEmpty && CoreDistance(p, out _) <= Radius + Epsilon;
        }

        /// <summary>The point of the shape nearest <paramref name="p"/>: the point itself when inside.</summary>
        internal Vector2 ClosestPoint(Vector2 p)
        {
            float d = CoreDistance(p, out Vector2 core);
            if (d <= Radius)
            {
                return p;
            }
            return core + (p - core) / d * Radius;
        }

        // ---------------------------------------------------------------- shape against shape

        /// <summary>
        /// Distance between the cores of <paramref name="a"/> (moved by <paramref name="shiftA"/>) and
        /// <paramref name="b"/>, 0 where they cross or one holds the other, with the nearest points.
        /// </summary>
        internal static float CoreDistance(Shape2D a, Vector2 shiftA, Shape2D b, out Vector2 pointA, out Vector2 pointB)
        {
            if (a.Solid)
            {
                foreach (Vector2 v in b.Vertices)
                {
                    if (a.CoreContains(v, shiftA))
                    {
                        pointA = pointB = v;
                        return 0f;
                    }
                }
            }
            if (b.Solid)
            {
                foreach (Vector2 v in a.Vertices)
                {
                    Vector2 moved = v + shiftA;
                    if (b.CoreContains(moved, Vector2.zero))
                    {
                        pointA = pointB = moved;
                        return 0f;
                    }
                }
            }
            float best = float.MaxValue;
            pointA = a.Centroid + shiftA;
            pointB = b.Centroid;
            for (int i = 0; i < a.SegA.Length; i++)
            {
                Vector2 a0 = a.SegA[i] + shiftA;
                Vector2 a1 = a.SegB[i] + shiftA;
                for (int j = 0; j < b.SegA.Length; j++)
                {
                    float d = SegmentDistance(a0, a1, b.SegA[j], b.SegB[j], out Vector2 pa, out Vector2 pb);
                    if (d < best)
                    {
                        best = d;
                        pointA = pa;
                        pointB = pb;
                        if (d <= 0f)
                        {
                            return 0f;
                        }
                    }
                }
            }
            return best;
        }

        internal static bool Overlaps(Shape2D a, Shape2D b)
        {
            if (a.IsEmpty || b.IsEmpty || !a.MayTouch(b.Min, b.Max))
            {
                return false;
            }
            return CoreDistance(a, Vector2.zero, b, out _, out _) <= a.Radius + b.Radius + Epsilon;
        }

        /// <summary>
        /// The gap between two shapes, negative when they overlap. <paramref name="normal"/> is the way
        /// A has to go to get away from B; <paramref name="pointA"/> and <paramref name="pointB"/> are
        /// the facing points (when overlapping: A's deepest point and where B's surface would let it out).
        /// </summary>
        internal static float Separation(Shape2D a, Shape2D b, out Vector2 pointA, out Vector2 pointB, out Vector2 normal)
        {
            float core = CoreDistance(a, Vector2.zero, b, out Vector2 ca, out Vector2 cb);
            if (core > Epsilon)
            {
                normal = (ca - cb) / core;
                pointA = ca - normal * a.Radius;
                pointB = cb + normal * b.Radius;
                return core - a.Radius - b.Radius;
            }
            // The cores cross: the least push along the sides' normals (exact for convex shapes).
            float depth = float.MaxValue;
            normal = Vector2.up;
            Vector2 away = a.Centroid - b.Centroid;
            TryAxes(a, a, b, ref depth, ref normal);
            TryAxes(b, a, b, ref depth, ref normal);
            if (away.sqrMagnitude > Epsilon)
            {
                TryAxis(away.normalized, a, b, ref depth, ref normal);
            }
            if (depth == float.MaxValue)
            {
                depth = a.Radius + b.Radius;
            }
            Vector2 deepest = a.Centroid;
            float lowest = float.MaxValue;
            foreach (Vector2 v in a.Vertices)
            {
                float along = Vector2.Dot(v, normal);
                if (along < lowest)
                {
                    lowest = along;
                    deepest = v;
                }
            }
            pointA = deepest - normal * a.Radius;
            pointB = pointA + normal * depth;
            return -depth;
        }

        private static void TryAxes(Shape2D sides, Shape2D a, Shape2D b, ref float depth, ref Vector2 normal)
        {
            for (int i = 0; i < sides.SegA.Length; i++)
            {
                Vector2 edge = sides.SegB[i] - sides.SegA[i];
                if (edge.sqrMagnitude > Epsilon)
                {
                    TryAxis(Vector2.Perpendicular(edge.normalized), a, b, ref depth, ref normal);
                }
            }
        }

        private static void TryAxis(Vector2 axis, Shape2D a, Shape2D b, ref float depth, ref Vector2 normal)
        {
            Project(a, axis, out float minA, out float maxA);
            Project(b, axis, out float minB, out float maxB);
            float forward = maxB - minA;
            float backward = maxA - minB;
            if (forward <= backward && forward < depth)
            {
                depth = Math.Max(0f, forward);
                normal = axis;
            }
            else if (backward < forward && backward < depth)
            {
                depth = Math.Max(0f, backward);
                normal = -axis;
            }
        }

        private static void Project(Shape2D s, Vector2 axis, out float min, out float max)
        {
            min = float.MaxValue;
            max = float.MinValue;
            foreach (Vector2 v in s.Vertices)
            {
                float along = Vector2.Dot(v, axis);
                min = Math.Min(min, along);
                max = Math.Max(max, along);
            }
            min -= s.Radius;
            max += s.Radius;
        }

        // ---------------------------------------------------------------- casts

        /// <summary>
        /// Sweeps <paramref name="moving"/> along the unit direction <paramref name="dir"/> up to
        /// <paramref name="distance"/> and finds where it first meets <paramref name="target"/>: the
        /// distance travelled, the contact point on the target and the target's surface normal there.
        /// A shape that starts overlapping meets it at 0.
        /// </summary>
        internal static bool Cast(Shape2D moving, Vector2 dir, float distance, Shape2D target, out float at, out Vector2 point, out Vector2 normal)
        {
            at = 0f;
            point = Vector2.zero;
            normal = -dir;
            if (moving.IsEmpty || target.IsEmpty)
            {
                return false;
            }
            float reach = float.IsInfinity(distance) ? 1e7f : distance;
            Vector2 end = dir * reach;
            Vector2 sweptMin = Vector2.Min(moving.Min, moving.Min + end);
            Vector2 sweptMax = Vector2.Max(moving.Max, moving.Max + end);
            if (!target.MayTouch(sweptMin, sweptMax))
            {
                return false;
            }
            float radius = moving.Radius + target.Radius;
            float start = CoreDistance(moving, Vector2.zero, target, out Vector2 pa, out Vector2 pb);
            if (start <= radius + Epsilon)
            {
                Vector2 apart = pa - pb;
                normal = apart.sqrMagnitude > Epsilon * Epsilon ? apart.normalized : -dir;
                point = apart.sqrMagnitude > Epsilon * Epsilon ? pb + normal * target.Radius : pb;
                return true;
            }
            if (dir.sqrMagnitude < Epsilon)
            {
                return false;
            }
            float best = float.MaxValue;
            Vector2 bestNormal = -dir;
            for (int i = 0; i < moving.SegA.Length; i++)
            {
                Vector2 m0 = moving.SegA[i];
                Vector2 m1 = moving.SegB[i];
                bool movingPoint = (m1 - m0).sqrMagnitude < Epsilon * Epsilon;
                for (int j = 0; j < target.SegA.Length; j++)
                {
                    Vector2 t0 = target.SegA[j];
                    Vector2 t1 = target.SegB[j];
                    Ray(m0, dir, t0, t1, radius, ref best, ref bestNormal, false);
                    if (!movingPoint)
                    {
                        Ray(m1, dir, t0, t1, radius, ref best, ref bestNormal, false);
                        // The target's ends run backwards against the moving segment.
                        Ray(t0, -dir, m0, m1, radius, ref best, ref bestNormal, true);
                        if ((t1 - t0).sqrMagnitude >= Epsilon * Epsilon)
                        {
                            Ray(t1, -dir, m0, m1, radius, ref best, ref bestNormal, true);
                        }
                    }
                }
            }
            if (best > reach)
            {
                return false;
            }
            at = best;
            normal = bestNormal;
            CoreDistance(moving, dir * best, target, out pa, out pb);
            Vector2 gap = pa - pb;
            point = gap.sqrMagnitude > Epsilon * Epsilon ? pb + gap.normalized * target.Radius : pb;
            return true;
        }

        /// <summary>A ray against a segment grown by <paramref name="radius"/>; keeps the nearest hit and the normal there.</summary>
        private static void Ray(Vector2 origin, Vector2 dir, Vector2 a, Vector2 b, float radius, ref float best, ref Vector2 normal, bool flip)
        {
            float t;
            Vector2 n;
            if (radius <= Epsilon)
            {
                if (!RaySegment(origin, dir, a, b, out t, out n))
                {
                    return;
                }
            }
            else
            {
                t = float.MaxValue;
                n = -dir;
                RayCircle(origin, dir, a, radius, ref t, ref n);
                RayCircle(origin, dir, b, radius, ref t, ref n);
                Vector2 edge = b - a;
                if (edge.sqrMagnitude > Epsilon * Epsilon)
                {
                    Vector2 side = Vector2.Perpendicular(edge.normalized) * radius;
                    if (RaySegment(origin, dir, a + side, b + side, out float ts, out Vector2 ns) && ts < t)
                    {
                        t = ts;
                        n = ns;
                    }
                    if (RaySegment(origin, dir, a - side, b - side, out ts, out ns) && ts < t)
                    {
                        t = ts;
                        n = ns;
                    }
                }
            }
            if (t < best)
            {
                best = t;
                normal = flip ? -n : n;
            }
        }

        private static void RayCircle(Vector2 origin, Vector2 dir, Vector2 centre, float radius, ref float best, ref Vector2 normal)
        {
            Vector2 m = origin - centre;
            float b = Vector2.Dot(m, dir);
            float c = m.sqrMagnitude - radius * radius;
            if (c > 0f && b > 0f)
            {
                return;
            }
            float disc = b * b - c;
            if (disc < 0f)
            {
                return;
            }
            float t = Math.Max(0f, -b - MathF.Sqrt(disc));
            if (t < best)
            {
                best = t;
                Vector2 n = origin + dir * t - centre;
                normal = n.sqrMagnitude > Epsilon * Epsilon ? n.normalized : -dir;
            }
        }

        /// <summary>Where a ray first meets a segment, with the segment's normal turned against the ray.</summary>
        private static bool RaySegment(Vector2 origin, Vector2 dir, Vector2 a, Vector2 b, out float t, out Vector2 normal)
        {
            t = 0f;
            Vector2 edge = b - a;
            normal = edge.sqrMagnitude > Epsilon * Epsilon ? Vector2.Perpendicular(edge.normalized) : -dir;
            if (Vector2.Dot(normal, dir) > 0f)
            {
                normal = -normal;
            }
            float denom = Cross(dir, edge);
            Vector2 toA = a - origin;
            if (Math.Abs(denom) < Epsilon)
            {
                // Parallel: it is met only when the ray runs along it.
                if (Math.Abs(Cross(toA, dir)) > Epsilon)
                {
                    return false;
                }
                float ta = Vector2.Dot(toA, dir);
                float tb = Vector2.Dot(b - origin, dir);
                if (ta < 0f && tb < 0f)
                {
                    return false;
                }
                t = (ta < 0f) != (tb < 0f) ? 0f : Math.Min(ta, tb);
                normal = -dir;
                return true;
            }
            float tHit = Cross(toA, edge) / denom;
            float s = Cross(toA, dir) / denom;
            if (tHit < -Epsilon || s < -Epsilon || s > 1f + Epsilon)
            {
                return false;
            }
            t = Math.Max(0f, tHit);
            return true;
        }

        // ---------------------------------------------------------------- segments

        internal static Vector2 ClosestOnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float length = ab.sqrMagnitude;
            if (length < Epsilon * Epsilon)
            {
                return a;
            }
            float t = Math.Clamp(Vector2.Dot(p - a, ab) / length, 0f, 1f);
            return a + ab * t;
        }

        private static float SegmentDistance(Vector2 a0, Vector2 a1, Vector2 b0, Vector2 b1, out Vector2 pa, out Vector2 pb)
        {
            Vector2 da = a1 - a0;
            Vector2 db = b1 - b0;
            float denom = Cross(da, db);
            if (Math.Abs(denom) > Epsilon * Epsilon)
            {
                Vector2 w = b0 - a0;
                float s = Cross(w, db) / denom;
                float u = Cross(w, da) / denom;
                if (s >= 0f && s <= 1f && u >= 0f && u <= 1f)
                {
                    pa = pb = a0 + da * s;
                    return 0f;
                }
            }
            float best = float.MaxValue;
            pa = a0;
            pb = b0;
            Consider(a0, b0, b1, false, ref best, ref pa, ref pb);
            Consider(a1, b0, b1, false, ref best, ref pa, ref pb);
            Consider(b0, a0, a1, true, ref best, ref pa, ref pb);
            Consider(b1, a0, a1, true, ref best, ref pa, ref pb);
            return MathF.Sqrt(best);
        }

        private static void Consider(Vector2 p, Vector2 a, Vector2 b, bool pointOnB, ref float best, ref Vector2 pa, ref Vector2 pb)
        {
            Vector2 q = ClosestOnSegment(p, a, b);
            float d = (q - p).sqrMagnitude;
            if (d < best)
            {
                best = d;
                pa = pointOnB ? q : p;
                pb = pointOnB ? p : q;
            }
        }

        private static float Cross(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x;
        }
    }
}
