using System;
using System.Collections.Generic;
using UnityEngine;

namespace Modding.Bench.Flow;

/// <summary>
/// Lays wires so they read.
///
/// Every wire is laid as right-angle runs and kept out of every box and clear of the stickies.
/// It also keeps clear of the pieces of wire other nets have already laid. A wire that finds no
/// corridor between its pins goes round over the top of the boxes in its way.
/// </summary>
public static class Router
{
    /// <summary>The spacing between two parallel wires.</summary>
    public static float Lane = 10;

    /// <summary>The clearance kept round every box.</summary>
    public const float Margin = 10;

    /// <summary>How far a wire runs straight out of a pin before it may turn.</summary>
    public const float Stub = 16;

    /// <summary>The clearance kept round a sticky's edges and header lines.</summary>
    public const float NoteRoom = 15;

    /// <summary>The height of a sticky's header.</summary>
    public const float NoteHead = 24;

    /// <summary>
    /// Sticky outlines are laid under this net, and pieces of one net may touch, so a wire keeps
    /// off stickies only while its own net differs from this name.
    /// </summary>
    private const string NoteNet = "#note";

    /// <summary>One wire the board is asking for.</summary>
    public struct Ask
    {
        public object Key;
        public string Net;
        public string FromNode;
        public string ToNode;
        public Vector2 From;
        public Vector2 To;
    }

    /// <summary>
    /// A ThreadStatic field's initializer would run on the first thread only, so the property below
    /// creates the list lazily on each thread.
    /// </summary>
    [ThreadStatic] private static List<Rect> _notesOf;

    /// <summary>The stickies of the current call.</summary>
    private static List<Rect> Notes => _notesOf ?? (_notesOf = new List<Rect>(8));

    /// <summary>One piece of wire already laid, with the "net" that owns it. Pieces of the same net may touch.</summary>
    private struct Seg
    {
        public string Net;
        /// <summary>True for a vertical piece: <c>At</c> is its x and the span is along y. Otherwise <c>At</c> is its y and the span is along x.</summary>
        public bool Upright;
        public float At;
        public float Lo;
        public float Hi;
        /// <summary>How far another wire has to keep off this one.</summary>
        public float Room;
    }

    [ThreadStatic] private static List<Seg> _laid;

    private static List<Seg> Laid => _laid ?? (_laid = new List<Seg>(64));

    /// <summary>Lays every asked wire and returns its route by key. <paramref name="notes"/> are the stickies, and a wire runs clear of those as it does of the boxes.</summary>
    public static Dictionary<object, List<Vector2>> Route(IReadOnlyList<Ask> asks, IReadOnlyDictionary<string, Rect> nodes, IReadOnlyList<Rect> notes = null)
    {
        var result = new Dictionary<object, List<Vector2>>(asks.Count);
        // These lists outlive a call on the same thread, so clearing them keeps one call's pieces
        // and stickies out of the next.
        Laid.Clear();
        Notes.Clear();
        if (notes != null)
            foreach (var n in notes)
            {
                Notes.Add(n);
                // The sticky's top edge, two lines through its header, its bottom edge and both sides.
                Lay(NoteNet, new Vector2(n.xMin, n.yMin), new Vector2(n.xMax, n.yMin), NoteRoom);
                // These level pieces bar level runs within 15 of the top, of yMin + 12, of yMin +
                // 24 and of the bottom, wherever they overlap the sticky's width. The sides bar
                // upright runs within 15.
                Lay(NoteNet, new Vector2(n.xMin, n.yMin + 12), new Vector2(n.xMax, n.yMin + 12), NoteRoom);
                Lay(NoteNet, new Vector2(n.xMin, n.yMin + NoteHead), new Vector2(n.xMax, n.yMin + NoteHead), NoteRoom);
                Lay(NoteNet, new Vector2(n.xMin, n.yMax), new Vector2(n.xMax, n.yMax), NoteRoom);
                Lay(NoteNet, new Vector2(n.xMin, n.yMin), new Vector2(n.xMin, n.yMax), NoteRoom);
                Lay(NoteNet, new Vector2(n.xMax, n.yMin), new Vector2(n.xMax, n.yMax), NoteRoom);
            }

        // Every pin's lead-out and lead-in is reserved before any wire is laid.
        foreach (var ask in asks)
        {
            var k = ask;
            // Each reservation runs Stub + Lane (26) past the pin and takes the default room of
            // one Lane. Other nets' level runs therefore stay a lane off every pin's lead, even
            // the wires laid first. A source at x 100 reserves 100 to 126.
            Lay(k.Net, k.From, new Vector2(k.From.x + Stub + Lane, k.From.y), -1);
            Lay(k.Net, new Vector2(k.To.x - Stub - Lane, k.To.y), k.To, -1);
        }

        // Forward wires go first, then by target x; on a tie, rising wires first, then by target and source height.
        var order = new List<Ask>(asks);
        order.Sort((a, b) =>
        {
            var ab = Backward(a);
            var bb = Backward(b);
            if (ab != bb)
                return ab ? 1 : -1;
            var xx = a.To.x.CompareTo(b.To.x);
            if (xx != 0)
                return xx;
            var aUp = a.To.y >= a.From.y;
            var bUp = b.To.y >= b.From.y;
            if (aUp != bUp)
                return aUp ? -1 : 1;
            var ay = a.To.y.CompareTo(b.To.y);
            return ay != 0 ? ay : a.From.y.CompareTo(b.From.y);
        });

        foreach (var ask in order)
        {
            // Tight only answers wires that Backward also counts, since both test against 2 *
            // Stub. Forward and Around never return null, so every ask gets a route.
            var route = Tight(ask, nodes)
                     ?? (Backward(ask) ? Around(ask, nodes) : Forward(ask, nodes));
            // A duplicate Key keeps only the last route, though all its pieces stay laid. A null
            // Key throws.
            result[ask.Key] = route;
            // Each finished route is laid before the next is chosen, so the sort order matters:
            // earlier wires claim the better lanes.
            for (var i = 0; i + 1 < route.Count; i++)
                Lay(ask.Net, route[i], route[i + 1]);
        }
        return result;
    }

    /// <summary>
    /// True when the target is less than 2 * Stub (32) right of the source, too close for both
    /// stubs. A source at 100 and a target at 120 is backward; a target at 140 is not.
    /// </summary>
    private static bool Backward(Ask a) => a.To.x - a.From.x < 2 * Stub;

    /// <summary>A short hop between pins that are close together sideways: a straight run, or one turn midway.</summary>
    private static List<Vector2> Tight(Ask a, IReadOnlyDictionary<string, Rect> nodes)
    {
        var f = a.From;
        var t = a.To;
        var dx = t.x - f.x;
        // Only targets under 32 to the right, or at most NodeLayout.MarkSize + 1 to the left,
        // count as close.
        if (dx >= 2 * Stub || dx < -NodeLayout.MarkSize - 1)
            return null;

        // The straight ends at the target x on the source level, so a height gap under 2 is
        // dropped.
        if (Math.Abs(f.y - t.y) < 2
            && Clear(a, f, new Vector2(t.x, f.y), nodes, true, true)
            && LevelFree(a.Net, f.y, Math.Min(f.x, t.x), Math.Max(f.x, t.x)))
            return new List<Vector2> { f, new Vector2(t.x, f.y) };

        // Under 4 apart there is no room for a turn midway. The column is not snapped: pins at x
        // 100 and 110 turn at 105.
        if (dx < 4)
            return null;
        var mx = (f.x + t.x) * 0.5f;
        if (UprightFree(a.Net, mx, Math.Min(f.y, t.y), Math.Max(f.y, t.y), nodes, a)
            && Clear(a, f, new Vector2(mx, f.y), nodes, true, false)
            && Clear(a, new Vector2(mx, t.y), t, nodes, false, true))
            return new List<Vector2> { f, new Vector2(mx, f.y), new Vector2(mx, t.y), t };
        return null;
    }

    private static List<Vector2> Forward(Ask a, IReadOnlyDictionary<string, Rect> nodes)
    {
        var f = a.From;
        var t = a.To;

        // A wire that is already level stays straight where it can.
        if (Math.Abs(f.y - t.y) < 2
            && Clear(a, new Vector2(f.x, f.y), new Vector2(t.x, f.y), nodes, true, true)
            && LevelFree(a.Net, f.y, f.x, t.x))
            return new List<Vector2> { f, new Vector2(t.x, f.y) };

        // The span the turning column may sit in, narrowed by boxes and wires lying on either pin's level.
        var spanL = f.x + Stub;
        var spanR = t.x - Stub;
        var fromY = Math.Min(f.y, t.y);
        var toY = Math.Max(f.y, t.y);
        foreach (var node in nodes)
        {
            if (node.Key == a.FromNode || node.Key == a.ToNode)
                continue;
            var r = Grow(node.Value);
            // Only a box wholly right of the source on its level cuts the right edge, and only a
            // box wholly left of the target on its level cuts the left edge. The wire's own boxes
            // never do.
            if (r.yMin < f.y && f.y < r.yMax && r.xMax > f.x && r.xMin > f.x)
                spanR = Math.Min(spanR, r.xMin);
            if (r.yMin < t.y && t.y < r.yMax && r.xMin < t.x && r.xMax < t.x)
                spanL = Math.Max(spanL, r.xMax);
        }
        foreach (var w in Laid)
        {
            if (w.Net == a.Net) continue;
            if (w.Upright) continue;
            // Other nets' level pieces within half a lane of a pin's level, lying wholly beyond
            // that pin, narrow the span by a further half lane.
            if (Math.Abs(w.At - f.y) < Lane * 0.5f && w.Hi > f.x + 1 && w.Lo > f.x + 1)
                spanR = Math.Min(spanR, w.Lo - Lane * 0.5f);
            if (Math.Abs(w.At - t.y) < Lane * 0.5f && w.Lo < t.x - 1 && w.Hi < t.x - 1)
                spanL = Math.Max(spanL, w.Hi + Lane * 0.5f);
        }

        // An empty span falls through to a corridor.
        if (spanL <= spanR)
        {
            // Columns out from the middle of the span, a lane at a time on alternate sides.
            var sinking = t.y >= f.y;
            var want = Snap((spanL + spanR) * 0.5f);
            for (int k = 0; k < 64; k++)
            {
                // Offsets run 0, +1, -1, +2, -2 lanes and so on, negated for a sinking wire. With
                // want at 150 a sinking wire tries 150, 140, 160, 130. Tries outside the span
                // still use up one of the 64.
                var x = want + (sinking ? -1 : 1) * Lane * (k % 2 == 1 ? (k + 1) / 2 : -(k / 2));
                if (x < spanL - 0.01f || x > spanR + 0.01f) continue;
                if (UprightFree(a.Net, x, fromY, toY, nodes, a)
                    && Clear(a, new Vector2(f.x, f.y), new Vector2(x, f.y), nodes, true, false)
                    && Clear(a, new Vector2(x, t.y), new Vector2(t.x, t.y), nodes, false, true))
                    return new List<Vector2> { f, new Vector2(x, f.y), new Vector2(x, t.y), t };
            }
            // The unsnapped middle catches spans too narrow for any snapped column. A span of 16
            // to 18 snaps its middle 17 to 15, which is outside, but 17 itself fits.
            var mid = (spanL + spanR) * 0.5f;
            if (UprightFree(a.Net, mid, fromY, toY, nodes, a)
                && Clear(a, new Vector2(f.x, f.y), new Vector2(mid, f.y), nodes, true, false)
                && Clear(a, new Vector2(mid, t.y), new Vector2(t.x, t.y), nodes, false, true))
                return new List<Vector2> { f, new Vector2(mid, f.y), new Vector2(mid, t.y), t };
        }

        var corridor = Corridor(a, nodes);
        if (corridor != null)
            return corridor;

        // This column is not checked against boxes or other wires.
        var midX = Snap((f.x + t.x) * 0.5f);
        return new List<Vector2> { f, new Vector2(midX, f.y), new Vector2(midX, t.y), t };
    }

    private static List<Vector2> Around(Ask a, IReadOnlyDictionary<string, Rect> nodes) =>
        Corridor(a, nodes) ?? Loop(a, nodes);

    /// <summary>A corridor along a level: a pin height, the middle of the two, or the edge of a box or sticky beside the span.</summary>
    private static List<Vector2> Corridor(Ask a, IReadOnlyDictionary<string, Rect> nodes)
    {
        var f = a.From;
        var t = a.To;
        var sx = f.x + Stub;
        var tx = t.x - Stub;
        var ys = new List<float>();
        // A box beside the span gets no edge: it cannot be in the way of a span it doesn't reach.
        var left = Math.Min(sx, tx) - Margin;
        var right = Math.Max(sx, tx) + Margin;
        ys.Add(Snap(f.y));
        ys.Add(Snap(t.y));
        ys.Add(Snap((f.y + t.y) * 0.5f));
        foreach (var node in nodes.Values)
        {
            // A box more than Margin outside the widened span is skipped.
            if (node.xMax + Margin < left || node.xMin - Margin > right)
                continue;
            var r = Grow(node);
            // Half a lane beyond the grown box: a box with yMin 100 gives a level at 85.
            ys.Add(Snap(r.yMin - Lane * 0.5f));
            ys.Add(Snap(r.yMax + Lane * 0.5f));
        }

        foreach (var n in Notes)
        {
            if (n.xMax <= left || n.xMin >= right) continue;
            // A sticky with yMin 100 gives 100 - 15 - 5 = 80.
            ys.Add(Snap(n.yMin - NoteRoom - Lane * 0.5f));
            ys.Add(Snap(n.yMax + NoteRoom + Lane * 0.5f));
        }

        // List.Sort is not stable, so levels of equal cost may be tried in either order.
        ys.Sort((p, q) => Cost(p, f, t, left, right).CompareTo(Cost(q, f, t, left, right)));

        foreach (var y in ys)
        {
            // The level itself first, then a lane below and above, then two, then three below.
            for (int m = 0; m < 6; m++)
            {
                // Through may try six columns from each end of the span.
                var route = Through(a, y + (m % 2 == 0 ? 1 : -1) * Lane * ((m + 1) / 2), sx, tx, nodes, 6);
                if (route != null)
                    return route;
            }
        }

        return null;
    }

    private static List<Vector2> Loop(Ask a, IReadOnlyDictionary<string, Rect> nodes)
    {
        // Above both pins and above the boxes they belong to.
        var f = a.From;
        var t = a.To;
        // Pins at y 100 and 140 give 172, but a source box with yMax 180 lifts the peak to 195.
        var peak = Math.Max(f.y, t.y) + 32;
        if (a.FromNode != null && nodes.TryGetValue(a.FromNode, out var f1))
            peak = Math.Max(peak, f1.yMax + Margin + Lane * 0.5f);
        if (a.ToNode != null && nodes.TryGetValue(a.ToNode, out var f2))
            peak = Math.Max(peak, f2.yMax + Margin + Lane * 0.5f);
        peak = Snap(peak);

        var sx = f.x + Stub;
        var tx = t.x - Stub;
        // Up to seven more lanes out, with ten columns tried at each end.
        for (int rise = 0; rise < 8; rise++)
        {
            var route = Through(a, peak + Lane * rise, sx, tx, nodes, 10);
            if (route != null)
                return route;
        }

        // Nothing clear found: run over the top regardless.
        return new List<Vector2>
        {
            f,
            new Vector2(sx, f.y),
            new Vector2(sx, peak),
            new Vector2(tx, peak),
            new Vector2(tx, t.y),
            t,
        };
    }

    /// <summary>What a corridor level costs: its distance from both pins, and a heavy penalty for running through a sticky.</summary>
    private static float Cost(float y, Vector2 f, Vector2 t, float left, float right)
    {
        // With pins at 100 and 140, a level of 120 costs 40 and a level of 90 costs 50.
        var cost = Math.Abs(y - f.y) + Math.Abs(y - t.y);
        foreach (var n in Notes)
        {
            // Only a sticky that overlaps the span sideways and holds the level strictly inside
            // adds the penalty.
            if (n.xMax <= left || n.xMin >= right || y <= n.yMin || y >= n.yMax)
                continue;
            cost += 150;
        }
        return cost;
    }

    /// <summary>Out from the source pin, along level <paramref name="y"/> and back in to the target pin; null where no clear column or level is found.</summary>
    private static List<Vector2> Through(Ask a, float y, float x1, float x2, IReadOnlyDictionary<string, Rect> nodes, int lanes)
    {
        var f = a.From;
        var t = a.To;
        float a1 = float.NaN, a2 = float.NaN;
        // The first clear column, stepping a lane at a time inward from each end. For a backward
        // wire a1 may lie right of a2.
        for (int i = 0; i < lanes && float.IsNaN(a1); i++)
        {
            var x = x1 + Lane * i;
            if (UprightFree(a.Net, x, Math.Min(f.y, y), Math.Max(f.y, y), nodes, a)
                && Clear(a, new Vector2(f.x, f.y), new Vector2(x, f.y), nodes, true, false)
                && LevelFree(a.Net, f.y, Math.Min(f.x, x), Math.Max(f.x, x)))
                a1 = x;
        }
        for (int i = 0; i < lanes && float.IsNaN(a2); i++)
        {
            var x = x2 - Lane * i;
            if (UprightFree(a.Net, x, Math.Min(t.y, y), Math.Max(t.y, y), nodes, a)
                && Clear(a, new Vector2(x, t.y), new Vector2(t.x, t.y), nodes, false, true)
                && LevelFree(a.Net, t.y, Math.Min(x, t.x), Math.Max(x, t.x)))
                a2 = x;
        }
        if (float.IsNaN(a1) || float.IsNaN(a2)
            || !Clear(a, new Vector2(a1, y), new Vector2(a2, y), nodes, false, false)
            || !LevelFree(a.Net, y, Math.Min(a1, a2), Math.Max(a1, a2)))
            return null;
        // When y equals a pin's height this route holds zero-length pieces, which Lay skips.
        return new List<Vector2> { f, new Vector2(a1, f.y), new Vector2(a1, y), new Vector2(a2, y), new Vector2(a2, t.y), t };
    }

    private static Rect Grow(Rect r) => new Rect(r.xMin - Margin, r.yMin - Margin, r.width + 2 * Margin, r.height + 2 * Margin);

    /// <summary>
    /// Rounds to the nearest half lane: with Lane 10, 17 gives 15 and 18 gives 20. Math.Round sends
    /// halves to the even multiple, so 2.5 gives 0 and 7.5 gives 10.
    /// </summary>
    private static float Snap(float v) => (float)Math.Round(v / Lane * 2) * Lane / 2;

    /// <summary>Whether the box spanned by two points keeps clear of every grown box, optionally ignoring the boxes the wire attaches to.</summary>
    private static bool Clear(Ask a, Vector2 p, Vector2 q, IReadOnlyDictionary<string, Rect> nodes, bool fromEnd, bool toEnd)
    {
        var ax = Math.Min(p.x, q.x);
        var bx = Math.Max(p.x, q.x);
        var ay = Math.Min(p.y, q.y);
        var by = Math.Max(p.y, q.y);
        foreach (var node in nodes)
        {
            if (fromEnd && node.Key == a.FromNode) continue;
            if (toEnd && node.Key == a.ToNode) continue;
            var r = Grow(node.Value);
            // The comparisons are strict, so a run lying exactly on a grown box's edge counts as
            // clear.
            if (bx > r.xMin && ax < r.xMax && by > r.yMin && ay < r.yMax) return false;
        }
        return true;
    }

    /// <summary>Whether a vertical run keeps clear of every box and of other nets' vertical pieces.</summary>
    private static bool UprightFree(string net, float x, float y0, float y1, IReadOnlyDictionary<string, Rect> nodes, Ask a)
    {
        if (!Clear(a, new Vector2(x, y0), new Vector2(x, y1), nodes, false, false))
            return false;
        foreach (var w in Laid)
        {
            // The laid piece's own Room decides, so sticky edges are kept 15 off. The span test
            // reaches half a lane past each end, so runs that nearly meet end to end still clash.
            if (w.Upright && w.Net != net && Math.Abs(w.At - x) < w.Room - 0.01f && w.Hi > y0 - Lane * 0.5f && w.Lo < y1 + Lane * 0.5f)
                return false;
        }
        return true;
    }

    /// <summary>Whether a level run keeps clear of other nets' level pieces.</summary>
    private static bool LevelFree(string net, float y, float x0, float x1)
    {
        foreach (var w in Laid)
        {
            // A piece exactly its Room away, or touching only end to end, does not block.
            if (w.Upright || w.Net == net || Math.Abs(w.At - y) >= w.Room - 0.01f) continue;
            if (w.Hi > x0 && w.Lo < x1)
                return false;
        }
        return true;
    }

    /// <summary>Remember a finished piece so nothing after it may touch it.</summary>
    private static void Lay(string net, Vector2 p, Vector2 q, float room = -1)
    {
        // Lane is read at lay time, so changing Lane changes the default room.
        if (room < 0) room = Lane;
        if (p == q) return;
        // Anything not vertical is stored as level at the first point's y, so pieces must be
        // axis-aligned.
        var upright = Math.Abs(p.x - q.x) < 0.01f;
        Laid.Add(upright
            ? new Seg { Net = net, Upright = true, At = p.x, Lo = Math.Min(p.y, q.y), Hi = Math.Max(p.y, q.y), Room = room }
            : new Seg { Net = net, Upright = false, At = p.y, Lo = Math.Min(p.x, q.x), Hi = Math.Max(p.x, q.x), Room = room });
    }

    /// <summary>Rounds every corner with a short curve but keeps both straights.</summary>
    public static void Rounded(IReadOnlyList<Vector2> route, List<Vector2> into, float radius, int steps = 6)
    {
        // The route needs at least one point; a one-point route yields that point twice.
        into.Clear();
        into.Add(route[0]);
        for (int i = 1; i + 1 < route.Count; i++)
        {
            var a = route[i - 1];
            var c = route[i];
            var b = route[i + 1];
            // Capping at half of each straight keeps neighbouring curves from overlapping. A
            // radius of 8 with straights of 10 and 40 gives 5.
            var r = Mathf.Min(radius, Vector2.Distance(a, c) * 0.5f, Vector2.Distance(c, b) * 0.5f);
            var p = c + (a - c).normalized * r;
            var q = c + (b - c).normalized * r;
            // A quadratic curve runs from p through control c to q. Each corner adds steps + 1
            // points, both ends included.
            for (int k = 0; k <= steps; k++)
            {
                var t = (float)k / steps;
                var u = 1 - t;
                into.Add(u * u * p + 2 * u * t * c + t * t * q);
            }
        }
        into.Add(route[route.Count - 1]);
    }

    /// <summary>How far a wire's line is from a point: the shortest distance from the point to any of its pieces.</summary>
    public static float DistanceTo(IReadOnlyList<Vector2> route, Vector2 p)
    {
        // An empty or one-point route gives float.MaxValue.
        float best = float.MaxValue;
        for (int i = 0; i + 1 < route.Count; i++)
        {
            var a = route[i];
            var ab = route[i + 1] - a;
            // The projection is clamped to the piece; a zero-length piece measures from its start.
            float t = ab.sqrMagnitude < 1e-6f ? 0 : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            best = Math.Min(best, Vector2.Distance(p, a + ab * t));
        }
        return best;
    }
}
