using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// The plane geometry the place generators draw with. Angles are degrees, counter-clockwise from
    /// the right: 90 faces up the screen.
    /// </summary>
    public static class Geo
    {
        /// <summary>The unit vector facing an angle.</summary>
        public static Vector2 Dir(float deg)
        {
            float r = deg * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(r), Mathf.Sin(r));
        }

        /// <summary>The angle a vector faces, 0 to 360.</summary>
        public static float Facing(Vector2 v) => Mathf.Repeat(Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg, 360f);

        /// <summary>A point turned about the origin by an angle.</summary>
        public static Vector2 Rot(Vector2 v, float deg)
        {
            float r = deg * Mathf.Deg2Rad;
            float c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        /// <summary>An offset on the ground turned by an angle, as the thing it belongs to is turned.</summary>
        public static Vector2 GroundTurn(Vector2 offset, float deg) => Rot(offset, deg);

        /// <summary>A box w wide and h deep about a middle, turned by an angle: its four corners.</summary>
        public static List<Vector2> Box(Vector2 middle, float w, float h, float turn = 0f)
        {
            float x = w * 0.5f, y = h * 0.5f;
            return new List<Vector2>
            {
                middle + Rot(new Vector2(-x, -y), turn),
                middle + Rot(new Vector2(x, -y), turn),
                middle + Rot(new Vector2(x, y), turn),
                middle + Rot(new Vector2(-x, y), turn),
            };
        }

        /// <summary>
        /// A rounded patch about a middle, rx by ry, of n points; with a roll each point's reach is
        /// pushed in or out by up to wobble of it, so no two patches are alike.
        /// </summary>
        public static List<Vector2> Round(Vector2 middle, float rx, float ry, int n, GenRoll roll, float wobble = 0.15f)
        {
            n = Mathf.Max(3, n);
            var points = new List<Vector2>(n);
            for (int i = 0; i < n; i++)
            {
                float a = i * 360f / n;
                float reach = roll != null ? 1f + roll.Range(-wobble, wobble) : 1f;
                Vector2 d = Dir(a);
                points.Add(middle + new Vector2(d.x * rx, d.y * ry) * reach);
            }
            return points;
        }

        /// <summary>The rectangle that holds the points.</summary>
        public static Rect Bounds(List<Vector2> points)
        {
            if (points == null || points.Count == 0) return default;
            Vector2 low = points[0], high = points[0];
            foreach (var p in points)
            {
                low = Vector2.Min(low, p);
                high = Vector2.Max(high, p);
            }
            return Rect.MinMaxRect(low.x, low.y, high.x, high.y);
        }

        /// <summary>Whether a point is within the outline.</summary>
        public static bool Inside(List<Vector2> outline, Vector2 at)
        {
            bool inside = false;
            for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
            {
                Vector2 a = outline[i], b = outline[j];
                if ((a.y > at.y) != (b.y > at.y) && at.x < (b.x - a.x) * (at.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }
    }
}
