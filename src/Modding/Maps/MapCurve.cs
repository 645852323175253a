/*
 * Turns the stored knots of a map line into cubic Bezier segments and answers geometry questions
 * about them in a piece's local or world space. Resolve is the hub: it derives each knot's drawn
 * handles from its mode, and Sample, Nearest, Insert, Handle and Freeze all start from that
 * resolved array. Sample's polyline in turn feeds Length, Area, WorldLine and Bounds. Insert,
 * Handle and Repivot write back into the stored knots, so later Resolve calls see the new shape.
 * The World and Local helpers convert between a piece's local frame (scale, then rotate by turn
 * degrees, then offset) and world space.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Modding.Maps
{
    public static class MapCurve
    {
        /// <summary>
        /// A resolved knot: In and Out are handle offsets relative to At, not absolute points, and
        /// both stay zero for line knots.
        /// </summary>
        public struct Knot
        {
            public Vector2 At;
            public Vector2 In;
            public Vector2 Out;
        }
        
        /// <summary>
        /// Weighting passed to Smooth when Resolve fills in handles for auto knots.
        /// </summary>
        public const float Tension = 0.5f;
        
        /// <summary>
        /// An open line of n knots has n-1 segments, and a closed one has n because the last knot
        /// joins back to the first.
        /// </summary>
        public static int Segments(MapLine line)
        {
            if (line.Count < 2)
                return 0;
            return line.closed ? line.Count : line.Count - 1;
        }
        
        /// <summary>
        /// Closed lines wrap around and open lines clamp at the ends, so with count 5, Previous(0)
        /// is 4 when closed but 0 when open.
        /// </summary>
        public static int Previous(int i, int count, bool closed)
            => closed ? (i + count - 1) % count : Math.Max(i - 1, 0);
        
        public static int Next(int i, int count, bool closed)
            => closed ? (i + 1) % count : Math.Min(i + 1, count - 1);

        /// <summary>
        /// Returns one entry per stored knot: line knots keep zero handles, auto knots get handles
        /// derived from their two neighbours, and other knots use their stored handles.
        /// </summary>
        public static Knot[] Resolve(MapLine line)
        {
            int count = line.Count;
            var knots = new Knot[count];
            for (int i = 0; i < count; i++)
            {
                MapKnot m = line.knots[i];
                Vector2 at = new Vector2(m.x, m.y);
                knots[i].At = at;
                if (m.IsLine)
                    continue;

                if (m.IsAuto)
                {
                    MapKnot a = line.knots[Previous(i, count, line.closed)];
                    MapKnot b = line.knots[Next(i, count, line.closed)];
                    Vector2 pa = new Vector2(a.x, a.y);
                    Vector2 pb = new Vector2(b.x, b.y);
                    // The neighbours are passed in swapped order for In, so In comes out as the
                    // mirror-image direction of Out.
                    knots[i].Out = Smooth(pa, at, pb, Tension);
                    knots[i].In = Smooth(pb, at, pa, Tension);
                }
                else
                {
                    knots[i].Out = new Vector2(m.outX, m.outY);
                    // In mirror mode the stored In is ignored and the knot is kept smooth by
                    // making In exactly opposite to Out.
                    knots[i].In = m.mode == "mirror"
                        ? -knots[i].Out
                        : new Vector2(m.inX, m.inY);
                }
            }
            return knots;
        }

        /// <summary>
        /// Derives an auto handle from the distances a (previous to current) and b (current to
        /// next). With tension 0.5, a=4, b=1, previous (-4,0), current (0,0) and next (1,0), the
        /// result is (4*next - previous - 3*current)/18 = (0.444, 0). A zero-length side falls back
        /// to a tenth of the other side's vector, which keeps the later division from reaching
        /// zero.
        /// </summary>
        public static Vector2 Smooth(Vector2 previous, Vector2 current, Vector2 next, float tension)
        {
            float a = (current - previous).magnitude;
            float b = (next - current).magnitude;
            if (a == 0f)
                return (next - current) * 0.1f;
            if (b == 0f)
                return (current - previous) * 0.1f;
            
            float ca = tension, cb = 2 * tension;
            float da = Mathf.Pow(a, ca);
            float db = Mathf.Pow(a, cb);
            float ea = Mathf.Pow(b, ca);
            float eb = Mathf.Pow(b, cb);
            
            return (db * next - eb * previous + (eb - db) * current) / (3 * da * (da + ea));
        }
        
        /// <summary>
        /// Control points come from knot seg and the knot after it, with handle offsets added to
        /// their positions. For the last segment of a closed line, Next wraps to knot 0.
        /// </summary>
        public static void Controls(Knot[] k, bool closed, int seg, out Vector2 p0, out Vector2 p1, out Vector2 p2, out Vector2 p3)
        {
            int n = Next(seg, k.Length, closed);
            p0 = k[seg].At;
            p1 = k[seg].At + k[seg].Out;
            p2 = k[n].At + k[n].In;
            p3 = k[n].At;
        }

        public static Vector2 Bezier(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
        {
            float u = 1 - t;
            return u*u*u * p0 + 3*u*u*t * p1 + 3*u*t*t * p2 + t*t*t * p3;
        }

        public static Vector2 Tangent(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
        {
            float u = 1 - t;
            return 3*u*u * (p1 - p0) + 6*u*t * (p2 - p1) + 3*t*t * (p3 - p2);
        }
        
        public static Vector2 At(Knot[] k, bool closed, int seg, float t)
        {
            Controls(k, closed, seg, out Vector2 a, out Vector2 b, out Vector2 c, out Vector2 d);
            return Bezier(a, b, c, d, t);
        }

        /// <summary>
        /// Output is cleared first. Each curved segment adds steps points at t = s/steps, a segment
        /// whose two end knots are both line knots adds only its start point, and one closing point
        /// is added at the end. For example, three knots in an open curved line with steps 4 give
        /// 2*4+1 = 9 points. A single-knot line yields just that knot, and an empty line yields
        /// nothing.
        /// </summary>
        public static void Sample(MapLine line, int steps, List<Vector2> into)
        {
            into.Clear();
            int segs = Segments(line);
            if (line.Count == 1)
                into.Add(new Vector2(line.knots[0].x, line.knots[0].y));
            if (segs == 0)
                return;

            Knot[] k = Resolve(line);
            for (int seg = 0; seg < segs; seg++)
            {
                Controls(k, line.closed, seg, out Vector2 a, out Vector2 b, out Vector2 c, out Vector2 d);

                bool straight = line.knots[seg].IsLine && line.knots[Next(seg, k.Length, line.closed)].IsLine;
                int count = straight ? 1 : Math.Max(1, steps);
                for (int s = 0; s < count; s++)
                    into.Add(Bezier(a, b, c, d, s / (float)count));
            }
            // For a closed line the end point is the first knot again, so the polyline closes on
            // itself.
            into.Add(line.closed ? k[0].At : k[k.Length - 1].At);
        }

        /// <summary>
        /// Returns false and leaves seg at -1 only when the line has no segments.
        /// </summary>
        public static bool Nearest(MapLine line, Vector2 point, out int seg, out float t, out Vector2 on, out float distance)
        {
            seg = -1;
            t = 0;
            on = point;
            distance = float.MaxValue;
            int segs = Segments(line);
            if (segs == 0)
                return false;

            Knot[] k = Resolve(line);
            for (int s = 0; s < segs; s++)
            {
                Controls(k, line.closed, s, out Vector2 a, out Vector2 b, out Vector2 c, out Vector2 d);

                float bestT = 0;
                float bestQ = float.MaxValue;
                // A coarse pass over 25 evenly spaced t values per segment finds a starting
                // bracket, so the refinement below does not settle on a far local minimum.
                for (int i = 0; i <= 24; i++)
                {
                    float cand = i / 24f;
                    float q = (Bezier(a, b, c, d, cand) - point).sqrMagnitude;
                    if (q < bestQ)
                    {
                        bestQ = q;
                        bestT = cand;
                    }
                }

                // Ternary search inside one coarse step on each side of the best sample. Each pass
                // keeps two thirds of the interval, so after 24 passes the 2/24 width has shrunk
                // by a factor of about 6e-5.
                float lo = Mathf.Max(0, bestT - 1 / 24f);
                float hi = Mathf.Min(1, bestT + 1 / 24f);
                for (int iter = 0; iter < 24; iter++)
                {
                    float m1 = lo + (hi - lo) / 3;
                    float m2 = hi - (hi - lo) / 3;
                    if ((Bezier(a, b, c, d, m1) - point).sqrMagnitude < (Bezier(a, b, c, d, m2) - point).sqrMagnitude)
                        hi = m2;
                    else
                        lo = m1;
                }

                float refined = (lo + hi) / 2;
                Vector2 spot = Bezier(a, b, c, d, refined);
                float dist = (spot - point).magnitude;
                if (dist < distance)
                {
                    distance = dist;
                    seg = s;
                    t = refined;
                    on = spot;
                }
            }
            return true;
        }

        /// <summary>
        /// Adds a knot at parameter t on segment seg and returns its index. The index is always
        /// seg+1, so on a closed line's wrap-around segment the new knot is appended after the last
        /// knot.
        /// </summary>
        public static int Insert(MapLine line, int seg, float t)
        {
            int count = line.Count;
            int after = Next(seg, count, line.closed);
            MapKnot from = line.knots[seg], to = line.knots[after];
            Knot[] k = Resolve(line);
            Controls(k, line.closed, seg, out Vector2 p0, out Vector2 p1, out Vector2 p2, out Vector2 p3);

            // The clamp keeps the new knot from landing exactly on an existing one.
            t = Mathf.Clamp(t, 0.001f, 0.999f);
            int at = seg + 1;
            
            // When both ends are auto or both are line knots, Resolve reproduces suitable handles
            // by itself, so only the position on the curve is stored.
            if ((from.IsAuto && to.IsAuto) || (from.IsLine && to.IsLine))
            {
                Vector2 spot = Bezier(p0, p1, p2, p3, t);
                line.knots.Insert(at, new MapKnot { x = spot.x, y = spot.y, mode = from.IsLine ? "line" : "" });
                line.Inserted(at);
                return at;
            }

            // A de Casteljau split at t: f is the point on the curve, d and e become the new
            // knot's handles, and a and c become the shortened outer handles. Together these keep
            // the two halves tracing the original curve.
            Vector2 a = Vector2.Lerp(p0, p1, t);
            Vector2 b = Vector2.Lerp(p1, p2, t);
            Vector2 c = Vector2.Lerp(p2, p3, t);
            Vector2 d = Vector2.Lerp(a, b, t);
            Vector2 e = Vector2.Lerp(b, c, t);
            Vector2 f = Vector2.Lerp(d, e, t);

            // The ends are frozen first so that a mirror or auto rule cannot overwrite the handle
            // being replaced, and the handle on each end's far side keeps its drawn value.
            Freeze(from, k[seg]);
            Freeze(to, k[after]);
            from.outX = a.x - p0.x; 
            from.outY = a.y - p0.y;
            to.inX = c.x - p3.x;    
            to.inY = c.y - p3.y;
            
            MapKnot made = new MapKnot
            {
                x = f.x, y = f.y,
                inX = d.x - f.x, inY = d.y - f.y,
                outX = e.x - f.x, outY = e.y - f.y,
                mode = "free",
            };

            line.knots.Insert(at, made);
            line.Inserted(at);
            return at;
        }

        /// <summary>
        /// Bakes the handles currently drawn into the stored fields and switches the knot to free,
        /// so its shape no longer depends on neighbours or mirroring. A free knot is left
        /// unchanged, and a line knot becomes free with zero handles.
        /// </summary>
        private static void Freeze(MapKnot m, Knot drawn)
        {
            if (m.mode == "free")
                return;
            m.inX = drawn.In.x;
            m.inY = drawn.In.y;
            m.outX = drawn.Out.x;
            m.outY = drawn.Out.y;
            m.mode = "free";
        }
        
        /// <summary>
        /// When Handled is false, the knot is first turned into a mirror knot using its drawn
        /// handles, so a drag starts from the visible shape. A mirror knot then sets both sides,
        /// the opposite side negated. For example, dragging the in side to (2,1) gives In (2,1) and
        /// Out (-2,-1). Other knots change only the dragged side.
        /// </summary>
        public static void Handle(MapLine line, int knot, bool outSide, Vector2 handle)
        {
            MapKnot m = line.knots[knot];
            if (!m.Handled)
            {
                Knot drawn = Resolve(line)[knot];
                m.mode = "mirror";
                m.inX = drawn.In.x;         m.inY = drawn.In.y;
                m.outX = drawn.Out.x;       m.outY = drawn.Out.y;
            }
            
            bool mirror = m.mode == "mirror";
            if (outSide || mirror)
            {
                Vector2 set = outSide ? handle : -handle;
                m.outX = set.x; 
                m.outY = set.y;
            }
            if (!outSide || mirror)
            {
                Vector2 set = outSide ? -handle : handle;
                m.inX = set.x;  
                m.inY = set.y;
            }
        }
        
        /// <summary>
        /// Sums the chord lengths of the sampled polyline, so the result approaches the curve
        /// length as steps grows.
        /// </summary>
        public static float Length(MapLine line, int steps = 16)
        {
            var points = new List<Vector2>();
            Sample(line, steps, points);
            float total = 0;
            for (int i = 1; i < points.Count; i++)
                total += (points[i] - points[i - 1]).magnitude;
            return total;
        }

        /// <summary>
        /// Shoelace sum over the sampled points. With the usual y-up axes, the sign is positive for
        /// counterclockwise lines.
        /// </summary>
        public static float Area(MapLine line)
        {
            var points = new List<Vector2>();
            Sample(line, 8, points);
            float twice = 0;
            for (int i = 0; i + 1 < points.Count; i++)
                twice += points[i].x * points[i + 1].y - points[i + 1].x * points[i].y;
            return twice / 2;
        }

        /// <summary>
        /// Even-odd ray casting toward +x. The sign-change test skips edges that do not cross p's
        /// height, which also rules out horizontal edges and their zero divisor.
        /// </summary>
        public static bool Inside(List<Vector2> outline, Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
            {
                Vector2 a = outline[i], b = outline[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Scales, rotates counterclockwise by turn degrees, then offsets by the piece position.
        /// With turn 90 and scale 2, local (1,0) becomes (0,2) plus (x,y).
        /// </summary>
        public static Vector2 World(MapPiece p, Vector2 local)
        {
            float rad = p.turn * Mathf.Deg2Rad;
            float c = Mathf.Cos(rad);
            float s = Mathf.Sin(rad);
            local *= p.scale;
            return new Vector2(p.x + c * local.x - s * local.y, p.y + s * local.x + c * local.y);
        }

        /// <summary>
        /// Same as World but without the offset, for handle vectors that are relative to their
        /// knot.
        /// </summary>
        public static Vector2 WorldDir(MapPiece p, Vector2 local)
        {
            float rad = p.turn * Mathf.Deg2Rad;
            float c = Mathf.Cos(rad);
            float s = Mathf.Sin(rad);
            local *= p.scale;
            return new Vector2(c * local.x - s * local.y, s * local.x + c * local.y);
        }

        public static Vector2 Local(MapPiece p, Vector2 world)
        {
            float rad = -p.turn * Mathf.Deg2Rad;
            float c = Mathf.Cos(rad);
            float s = Mathf.Sin(rad);
            Vector2 d = world - new Vector2(p.x, p.y);
            // A scale near zero is treated as 1 instead of being divided by.
            float back = Mathf.Abs(p.scale) < 1e-5f ? 1f : 1f / p.scale;
            return new Vector2(c * d.x - s * d.y, s * d.x + c * d.y) * back;
        }

        public static Vector2 LocalDir(MapPiece p, Vector2 world)
        {
            float rad = -p.turn * Mathf.Deg2Rad;
            float c = Mathf.Cos(rad);
            float s = Mathf.Sin(rad);
            float back = Mathf.Abs(p.scale) < 1e-5f ? 1f : 1f / p.scale;
            return new Vector2(c * world.x - s * world.y, s * world.x + c * world.y) * back;
        }
        
        public static void WorldLine(MapPiece p, MapLine line, int steps, List<Vector2> into)
        {
            Sample(line, steps, into);
            for (int i = 0; i < into.Count; i++)
                into[i] = World(p, into[i]);
        }
        
        /// <summary>
        /// Starts from the piece position, so a piece with no sampled points gives a pad-sized rect
        /// around it. The first sampled point replaces that start, so the position is not otherwise
        /// counted. The points list is reused because Sample clears it.
        /// </summary>
        public static Rect Bounds(MapPiece p, float pad = 0)
        {
            var points = new List<Vector2>();
            float minX = p.x, maxX = p.x, minY = p.y, maxY = p.y;
            bool any = false;
            foreach (MapLine line in p.lines)
            {
                WorldLine(p, line, 8, points);
                foreach (Vector2 world in points)
                {
                    if (!any)
                    {
                        minX = maxX = world.x;
                        minY = maxY = world.y;
                        any = true;
                    }
                    minX = Mathf.Min(minX, world.x);
                    maxX = Mathf.Max(maxX, world.x);
                    minY = Mathf.Min(minY, world.y);
                    maxY = Mathf.Max(maxY, world.y);
                }
            }
            return Rect.MinMaxRect(minX - pad, minY - pad, maxX + pad, maxY + pad);
        }
        
        /// <summary>
        /// Averages the stored knot positions in world space, not points along the curve, and falls
        /// back to the piece position when there are no knots.
        /// </summary>
        public static Vector2 Middle(MapPiece p)
        {
            Vector2 sum = Vector2.zero;
            int count = 0;
            foreach (MapLine line in p.lines)
            foreach (MapKnot k in line.knots)
            {
                sum += World(p, new Vector2(k.x, k.y));
                count++;
            }
            return count > 0 ? sum / count : new Vector2(p.x, p.y);
        }
        
        /// <summary>
        /// Moves the piece's pivot without moving its drawing: every knot's world position and
        /// world handle directions are recorded before x and y change, then converted back into the
        /// new local frame.
        /// </summary>
        public static void Repivot(MapPiece p, Vector2 to)
        {
            var spots = new List<(MapKnot, Vector2, Vector2, Vector2)>();
            foreach (MapLine line in p.lines)
            foreach (MapKnot k in line.knots)
                spots.Add((k, World(p, new Vector2(k.x, k.y)), WorldDir(p, new Vector2(k.inX, k.inY)), WorldDir(p, new Vector2(k.outX, k.outY))));

            // This must come after the capture loop, because World depends on the old position.
            p.x = to.x;
            p.y = to.y;
            foreach (var (k, world, wIn, wOut) in spots)
            {
                Vector2 back = Local(p, world);
                Vector2 bIn = LocalDir(p, wIn);
                Vector2 bOut = LocalDir(p, wOut);
                k.x = back.x;    
                k.y = back.y;
                k.inX = bIn.x;   
                k.inY = bIn.y;
                k.outX = bOut.x; 
                k.outY = bOut.y;
            }
        }
    }
}
