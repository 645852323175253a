/*
 * Finds where an edited point should land on a map, trying targets in a fixed order. Within the
 * given reach it first takes the nearest knot of a visible piece's lines, the place of a piece
 * with no lines, or the place of a thing. Only if none of these is in reach does it try the
 * nearest point on any line, and only after that the grid. The self arguments keep a dragged
 * piece, thing or knot from snapping to itself, and skip leaves out whole pieces and things by id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Modding.Maps
{
    public sealed class MapSnap
    {
        /// <summary>
        /// Each switch turns off one stage; Knots also covers things.
        /// </summary>
        public bool Grid = true;
        public bool Knots = true;
        public bool Lines = true;
        public float Step = 0.5f;

        readonly List<Vector2> _points = new List<Vector2>(256);
        public Snapped Snap(MapFile map, Vector2 at, float reach, string self = null, int selfLine = -1,
            int selfKnot = -1, ICollection<string> skip = null)
        {
            // With nothing in reach and the grid off, the point comes back unchanged with Kind
            // None.
            Snapped snapped = new Snapped { At = at, Kind = SnapKind.None, Line = -1, Knot = -1 };
            // A hit must be strictly closer than reach, and each closer hit lowers best, so every
            // later candidate has to beat it.
            float best = reach;

            if (Knots)
                foreach (MapPiece p in map.pieces)
                {
                    if (p.off) continue;
                    if (skip != null && skip.Contains(p.id)) continue;
                    for (int line = 0; line < p.lines.Count; line++)
                    {
                        MapLine ln = p.lines[line];
                        for (int k = 0; k < ln.Count; k++)
                        {
                            // Only the knot being dragged is skipped, not the rest of its line.
                            if (p.id == self && line == selfLine && k == selfKnot) continue;
                            Vector2 world = MapCurve.World(p, new Vector2(ln.knots[k].x, ln.knots[k].y));
                            float d = (world - at).magnitude;
                            if (d < best) { best = d; snapped = new Snapped { At = world, Kind = SnapKind.Knot, Id = p.id, Line = line, Knot = k }; }
                        }
                    }
                    // A piece without lines snaps by its own place, unless it is the piece being
                    // moved.
                    if (p.lines.Count == 0 && p.id != self)
                    {
                        float d = (new Vector2(p.x, p.y) - at).magnitude;
                        if (d < best) { best = d; snapped = new Snapped { At = new Vector2(p.x, p.y), Kind = SnapKind.Knot, Id = p.id, Line = -1, Knot = -1 }; }
                    }
                }

            if (Knots)
                foreach (MapThing t in map.things)
                {
                    if (t.off || t.id == self) continue;
                    if (skip != null && skip.Contains(t.id)) continue;
                    float d = (new Vector2(t.x, t.y) - at).magnitude;
                    if (d < best) { best = d; snapped = new Snapped { At = new Vector2(t.x, t.y), Kind = SnapKind.Thing, Id = t.id, Line = -1, Knot = -1 }; }
                }

            // Any knot or thing in reach wins over a line point, even a closer one.
            if (snapped.Kind != SnapKind.None) return snapped;
            if (Lines)
                foreach (MapPiece p in map.pieces)
                {
                    if (p.off) continue;
                    if (skip != null && skip.Contains(p.id)) continue;
                    for (int i = 0; i < p.lines.Count; i++)
                    {
                        MapLine ln = p.lines[i];
                        Vector2 local = MapCurve.Local(p, at);
                        // The query point is moved into the piece's local frame, and the foot
                        // point is moved back to world space before measuring.
                        if (!MapCurve.Nearest(ln, local, out int seg, out float _, out Vector2 foot, out float _)) continue;
                        // Segments that touch the dragged knot are skipped; otherwise the knot
                        // would snap onto its own line.
                        if (p.id == self && i == selfLine && Beside(ln, seg, selfKnot)) continue;
                        Vector2 point = MapCurve.World(p, foot);
                        float d = (point - at).magnitude;
                        // For a line hit, Knot holds the segment index, not a knot.
                        if (d < best) { best = d; snapped = new Snapped { At = point, Kind = SnapKind.Line, Id = p.id, Line = i, Knot = seg }; }
                    }
                }

            if (snapped.Kind != SnapKind.None) return snapped;
            if (Grid && Step > 0)
            {
                return new Snapped { At = OnGrid(at, Step), Kind = SnapKind.Grid, Line = -1, Knot = -1 };
            }
            return snapped;
        }

        public static Vector2 OnGrid(Vector2 at, float step)
        {
            // Each axis rounds to the nearest multiple of step, so (1.3, -0.8) with step 0.5
            // becomes (1.5, -1.0). Math.Round sends exact halves to even, so 0.25 gives 0 and 0.75
            // gives 1.0.
            return new Vector2((float)(Math.Round(at.x / step) * step), (float)(Math.Round(at.y / step) * step));
        }

        static bool Beside(MapLine line, int seg, int knot)
        {
            // Without a dragged knot no segment is excluded; otherwise a segment counts if the
            // knot is its start or the end that MapCurve.Next gives.
            if (knot < 0) return false;
            int next = MapCurve.Next(seg, line.Count, line.closed);
            return seg == knot || next == knot;
        }
    }
}
