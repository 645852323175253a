using System;
using System.Collections.Generic;
using UnityEngine;

namespace Modding.Bench.Flow
{
    /// <summary>
    /// Edges drawn on integer device pixels.
    ///
    /// A link is an ordered run of lines touching head to tail. Snapping is decided along the
    /// stroke's centre line, and the snapped route is tidied before it is boxed.
    /// </summary>
    public static class Crisp
    {
        /// <summary>
        /// One scratch list per thread, so concurrent callers never share the points Polyline
        /// builds between snapping and boxing.
        /// </summary>
        [ThreadStatic]
        static List<Vector2> _points;

        /// <summary>
        /// ThreadStatic fields are not initialised on other threads, so the list is created on
        /// first use.
        /// </summary>
        static List<Vector2> Points => _points ?? (_points = new List<Vector2>(16));

        /// <summary>
        /// The width to put the line at, in whole device pixels and never less than one.
        /// </summary>
        public static int Core(float stroke, float zoom, float pixels) => Math.Max(1, (int)Math.Round(stroke * zoom * pixels, MidpointRounding.AwayFromZero));

        /// <summary>
        /// A polyline on device pixels: the route's centre line is snapped and tidied, then boxed.
        /// </summary>
        public static void Polyline(IReadOnlyList<Vector2> route, Viewport view, int core, float pixels, Vector2 origin, List<Bar> into, float alpha = 1)
        {
            // Snapped clears the shared list first, so no points are left over from an earlier
            // call.
            Snapped(route, view, core, pixels, origin, Points);
            Boxes(Points, core, pixels, into, alpha);
        }

        /// <summary>
        /// The centre points the polyline is boxed from: each point is mapped to the screen and
        /// centred on both axes, then the whole list is tidied once.
        /// </summary>
        public static void Snapped(IReadOnlyList<Vector2> route, Viewport view, int core, float pixels, Vector2 origin, List<Vector2> into)
        {
            into.Clear();
            foreach (Vector2 point in route) into.Add(new Vector2(Centre(point.x * view.Zoom + view.X, origin.x, pixels, core), Centre(point.y * view.Zoom + view.Y, origin.y, pixels, core)));
            // The merge distance is two pixels over the width, in logical units. For example, core
            // 3 at 2 pixels per unit gives 2.5.
            Tidy(into, (core + 2) / pixels);
        }

        /// <summary>
        /// Boxes from centre points, half the width either side of the centre line. Every segment
        /// reaches half a width past its far end, and the first one also half a width before its start.
        /// </summary>
        public static void Boxes(List<Vector2> pts, int core, float pixels, List<Bar> into, float alpha = 1)
        {
            // Fewer than two points give no segment and add nothing.
            if (pts.Count < 2) return;
            float half = core * 0.5f / pixels;
            int last = pts.Count - 2;
            for (int i = 0; i <= last; i++)
            {
                Vector2 a = pts[i];
                Vector2 b = pts[i + 1];
                bool horizontal = a.y == b.y;
                // The segment is treated as vertical whenever its ends differ in y.
                float across = horizontal ? Math.Sign(b.x - a.x) : Math.Sign(b.y - a.y);
                // Pulling the first segment back by half a width covers the start cap. Every far
                // end pushed out by half covers the joint with the next segment.
                float head = i == 0 ? -half : half;
                float tail = half;
                if (horizontal)
                {
                    float ax = a.x + across * head;
                    float bx = b.x + across * tail;
                    into.Add(new Bar { X0 = Math.Min(ax, bx), X1 = Math.Max(ax, bx), Y0 = a.y - half, Y1 = a.y + half, Alpha = alpha });
                }
                else
                {
                    float ay = a.y + across * head;
                    float by = b.y + across * tail;
                    into.Add(new Bar { X0 = a.x - half, X1 = a.x + half, Y0 = Math.Min(ay, by), Y1 = Math.Max(ay, by), Alpha = alpha });
                }
            }
        }

        /// <summary>
        /// Merge what the snapping split: repeated points and the middle of three points in a row
        /// are removed, and an inner joint closer than width to the next one pulls the rest of the
        /// route onto itself. Runs up to four passes, stopping once nothing moved.
        /// </summary>
        public static void Tidy(List<Vector2> pts, float width)
        {
            for (int pass = 0; pass < 4; pass++)
            {
                bool moved = false;
                // Walking backwards keeps the unvisited indices valid after RemoveAt.
                for (int i = pts.Count - 1; i > 0; i--)
                    if (pts[i] == pts[i - 1])
                    {
                        pts.RemoveAt(i);
                        moved = true;
                    }

                // Only inner points go, so both ends of the route stay. Going downwards lets the
                // new neighbours of a removed point be tested next.
                for (int i = pts.Count - 2; i > 0; i--)
                {
                    Vector2 a = pts[i - 1];
                    Vector2 b = pts[i];
                    Vector2 c = pts[i + 1];
                    if (a.x == b.x && b.x == c.x || a.y == b.y && b.y == c.y)
                    {
                        pts.RemoveAt(i);
                        moved = true;
                    }
                }

                for (int i = 1; i + 2 < pts.Count; i++)
                {
                    Vector2 inner = pts[i];
                    Vector2 outer = pts[i + 1];
                    // Distance is measured as |dx|+|dy|.
                    if (Math.Abs(outer.x - inner.x) + Math.Abs(outer.y - inner.y) >= width) continue;

                    Vector2 shift = inner - outer;
                    // Everything from the outer point to the end, the last point included, moves
                    // by the gap. The outer point then repeats the inner one, and the next pass
                    // removes it.
                    for (int k = i + 1; k < pts.Count; k++) pts[k] += shift;
                    moved = true;
                }

                if (!moved) return;
            }
        }

        /// <summary>Centre the line on the nearest integer device pixel.</summary>
        public static float Centre(float v, float origin, float pixels, int core) => ((float)Math.Round((v + origin) * pixels - core * 0.5f, MidpointRounding.AwayFromZero) + core * 0.5f) / pixels - origin;

        /// <summary>A value rounded to the nearest device pixel.</summary>
        public static float Pixel(float v, float origin, float pixels) => (float)Math.Round((v + origin) * pixels, MidpointRounding.AwayFromZero) / pixels - origin;
    }
}
