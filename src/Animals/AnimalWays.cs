using System.Collections.Generic;
using Core;
using UnityEngine;

namespace Animals
{
    /// <summary>
    /// Whether a straight walk between two ground points is free of what stands,
    /// shuts or blocks the way.
    /// </summary>
    public static class AnimalWays
    {
        /// <summary>
        /// Asks the geometry store rather than the scene.
        /// </summary>
        public static bool Blocked(Vector2 from, Vector2 to, float radius, bool gates = true)
        {
            // The query box is the segment's bounds grown by the radius on every side.
            Vector2 a = Vector2.Min(from, to) - Vector2.one * radius;
            Vector2 b = Vector2.Max(from, to) + Vector2.one * radius;
            // Found is one static list, reused by every call.
            NavBlock.Within(a, b, Found);
            foreach (NavBlock.Box c in Found)
            {
                if (c.kind <= 2)
                    continue;
                Rect r = c.bounds;
                // This is a cheap bounds reject before the exact quad test.
                if (b.x < r.xMin || a.x > r.xMax || b.y < r.yMin || a.y > r.yMax)
                    continue;
                if (Hits(c.corners, from, to, radius))
                    return true;
            }
            // Gates are only checked when no box blocks. Pass false to ignore them.
            return gates && FowlGates.Crosses(from, to);
        }

        /// <summary>
        /// Whether the walk between two points runs into a quad - never when it
        /// starts inside, always when it ends inside.
        /// </summary>
        static bool Hits(Vector2[] quad, Vector2 from, Vector2 to, float radius)
        {
            // A walk that starts inside is let out, so an animal caught in a quad is not stuck.
            if (Inside(quad, from))
                return false;
            if (Inside(quad, to))
                return true;
            for (int i = 0; i < 4; i++)
            {
                Vector2 p = quad[i];
                // The & 3 wraps corner 3 back to corner 0, which assumes exactly four corners.
                Vector2 q = quad[(i + 1) & 3];
                if (Cross(from, to, p, q))
                    return true;
                // Or ends so close to an edge that you walk into it - unless you
                // are already nearer it at the start.
                if (Distance(to, p, q) < radius && Distance(to, p, q) < Distance(from, p, q))
                    return true;
            }
            return false;
        }

        /// <summary>Whether a point stands inside - the same convention either way round.</summary>
        static bool Inside(Vector2[] q, Vector2 p)
        {
            float side = 0f;
            for (int i = 0; i < 4; i++)
            {
                Vector2 a = q[i];
                Vector2 b = q[(i + 1) & 3];
                float cross = (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
                // A point lying on an edge's line skips that edge, so a point on the border counts
                // as inside.
                if (Mathf.Abs(cross) < 1e-7f)
                    continue;
                // The sign is taken from the first edge, so either winding order works.
                if (side == 0f) side = Mathf.Sign(cross);
                else if (Mathf.Sign(cross) != side)
                    return false;
            }
            return true;
        }

        /// <summary>Whether two segments properly cross.</summary>
        static bool Cross(Vector2 p, Vector2 p2, Vector2 q, Vector2 q2)
        {
            Vector2 r = p2 - p;
            Vector2 s = q2 - q;
            float det = r.x * s.y - r.y * s.x;
            // Parallel or collinear segments never count as crossing.
            if (Mathf.Abs(det) < 1e-9f)
                return false;
            Vector2 d = q - p;
            float t = (d.x * s.y - d.y * s.x) / det;
            float u = (d.x * r.y - d.y * r.x) / det;
            // The ends are inclusive, so merely touching an edge counts as a cross.
            return t >= 0f && t <= 1f && u >= 0f && u <= 1f;
        }

        /// <summary>The distance from a point to a segment.</summary>
        static float Distance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float l2 = ab.sqrMagnitude;
            // A zero-length edge measures to its first corner.
            float t = l2 > 1e-9f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / l2) : 0f;
            return Vector2.Distance(p, a + ab * t);
        }

        static readonly List<NavBlock.Box> Found = new();
    }
}
