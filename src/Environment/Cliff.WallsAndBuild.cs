/*
 * Turns a cliff's drawn pixel grid into scene pieces and runs its build lifecycle. Heap pixels are
 * cut into bands of their own. Each plateau label is traced, simplified and given a polygon height
 * volume. Steep steps between 8-pixel ground cells are chained into wall lines, laid as edge
 * colliders with boxes or navigation blockers, and boulders are blocked off too. Build starts with
 * Begun, which sizes the pixel grid and hashes the shape, then either works at once or hands the
 * work to BuildQueue and finishes in its callback, with a generation count and an again flag to
 * restart when calls overlap. In the editor, camera moves park cliffs that leave the view and
 * redraw them when they come back.
 */
using System;
using System.Collections.Generic;
using Core;
using static Core.Enums;
using UnityEngine;
using UnityEngine.Splines;
using WorldObj = WorldLight.HeightVolume;

namespace Environment
{
    public partial class Cliff : MonoBehaviour
    {
        /// <summary>Cut the pixels of each heap layer into a band of its own.</summary>
        private void Heaping(List<Band> into)
        {
            // Without a heap-layer map there are no heap bands to cut.
            if (_heapAt == null) return;

            // Bounding rectangle, in pixel-grid coordinates, of the drawn kind-4 pixels of each
            // heap layer, keyed by that layer.
            var box = new Dictionary<int, RectInt>();
            for (var i = 0; i < _pixels.Length; i++)
            {
                // Only drawn pixels of kind 4 are taken as heap pixels, here and again when
                // cutting.
                if (!_drawn[i] || _kind[i] != 4) continue;
                var x = i % _pw;
                var y = i / _pw;
                var layer = _heapAt[i];
                // Grows the layer's box to take in the pixel; RectInt xMax is x + width, so x + 1
                // is the pixel's right edge. Example: box (2, 3, 1, 1) and pixel (5, 3) give xMin
                // 2, xMax max(3, 6) = 6, width 4.
                box[layer] = box.TryGetValue(layer, out var seen)
                    ? new RectInt(Mathf.Min(seen.xMin, x), Mathf.Min(seen.yMin, y),
                        Mathf.Max(seen.xMax, x + 1) - Mathf.Min(seen.xMin, x),
                        Mathf.Max(seen.yMax, y + 1) - Mathf.Min(seen.yMin, y))
                    : new RectInt(x, y, 1, 1);
            }

            foreach (var layer in box)
            {
                var area = layer.Value;
                // Pixels in the box that are undrawn, of another kind or of another layer keep the
                // default all-zero colour.
                var cut = new Color32[area.width * area.height];
                for (var y = 0; y < area.height; y++)
                    for (var x = 0; x < area.width; x++)
                    {
                        // Maps the cut's local (x, y) back to its index in the full pixel grid of
                        // width _pw.
                        var i = (area.y + y) * _pw + area.x + x;
                        if (_drawn[i] && _kind[i] == 4 && _heapAt[i] == layer.Key)
                            cut[y * area.width + x] = _pixels[i];
                    }

                // The band stands at its horizontal centre on row layer.Key, offset by the grid
                // origin, and its pivot is that same point inside the cut, so the layer key is the
                // row the band is placed by.
                into.Add(new Band
                {
                    cut = cut, cw = area.width, ch = area.height,
                    stands = new Vector2(_x0 + area.x + area.width * 0.5f, _y0 + layer.Key),
                    pivot = new Vector2(area.width * 0.5f, layer.Key - area.y),
                    heap = true
                });
            }
        }
        /// <summary>Whether pixel <paramref name="i"/> belongs to <paramref name="owner"/> or is a top edge.</summary>
        private bool Grassy(int i, int owner) { return _owner[i] == owner || _kind[i] == 3; }

        /// <summary>Make a hidden child object that is cleared with the cliff's other pieces.</summary>
        private GameObject Child(string name)
        {
            // Hide flags keep the piece out of saved scenes and builds, and it shares the cliff's
            // layer.
            var go = new GameObject(name)
            {
                hideFlags = HideFlags.DontSave | HideFlags.DontSaveInBuild | HideFlags.DontSaveInEditor,
                layer = gameObject.layer
            };
            // Parented without keeping world position, so it starts at the cliff's origin; its
            // world rotation is then reset so pieces placed in world space are not turned with the
            // cliff.
            go.transform.SetParent(transform, false);
            go.transform.rotation = Quaternion.identity;
            // Recorded in _pieces, which Park also reads to decide whether anything was live.
            _pieces.Add(go);
            return go;
        }

        /// <summary>Tell whether the cell at (x, y) lies on the grid and holds <paramref name="value"/>.</summary>
        private bool Holds(int[] grid, int value, int x, int y) { return x >= 0 && y >= 0 && x < _w && y < _h && grid[y * _w + x] == value; }

        /// <summary>Walk the outline of the region holding <paramref name="value"/>, starting at <paramref name="start"/>.</summary>
        private void Trace(int[] grid, int value, int start, List<Vector2> into)
        {
            // Volumes passes the first cell holding value in row-major order, which lies on the
            // region's outline, so the walk starts on the boundary.
            into.Clear();
            var startX = start % _w;
            var startY = start / _w;
            // dir indexes the step tables LeftX/LeftY, RightX/RightY and StepX/StepY and stays in
            // 0 to 3.
            int x = startX, y = startY, dir = 0;
            // Caps the walk at a million steps so a start cell that is never reached again cannot
            // loop forever.
            var guard = 0;
            do
            {
                var cellLeft = Holds(grid, value, x + LeftX[dir], y + LeftY[dir]);
                var cellRight = Holds(grid, value, x + RightX[dir], y + RightY[dir]);
                // With no region cell on the left the heading becomes dir + 1; with one on the
                // left and one on the right it becomes dir + 3, which is dir - 1 wrapped; else it
                // goes straight. The & 3 wraps, e.g. (3 + 1) & 3 = 0.
                var next = !cellLeft ? (dir + 1) & 3 : cellRight ? (dir + 3) & 3 : dir;
                // Only corners where the heading changes are stored, plus the start point, offset
                // by _x0 and _y0 into world-pixel coordinates.
                if (next != dir || into.Count == 0) into.Add(new Vector2(_x0 + x, _y0 + y));
                dir = next;
                x += StepX[dir];
                y += StepY[dir];
                // Returning to the start cell closes the outline; the start point is not stored
                // twice.
                if (x == startX && y == startY) break;
            } while (++guard < 1000000);
        }

        /// <summary>Build the objects that carry this cliff's light and shadow and its footing.</summary>
        private void Volumes()
        {
            // Ledges take their volumes from FaceVolumes instead of from plateau labels.
            if (IsLedge)
            {
                FaceVolumes();
                return;
            }

            // Plateau labels run from 0 to count - 1, with label 0 meaning no plateau.
            var count = _keys.Count;
            _sloped = new bool[count];
            // A plateau is sloped when any of its pixels has a ramp value above 0.12; with no ramp
            // map none is.
            if (_ramp != null)
                for (var i = 0; i < _label.Length; i++)
                    if (_label[i] != 0 && _ramp[i] > 0.12f) _sloped[_label[i]] = true;

            // first[k] is the lowest row-major pixel index carrying label k, or -1 when the label
            // has no pixel.
            var first = new int[count];
            for (var i = 0; i < count; i++) first[i] = -1;
            for (var i = 0; i < _label.Length; i++)
            {
                var layer = _label[i];
                if (layer != 0 && first[layer] < 0) first[layer] = i;
            }

            // Heights are divided by the cliff's vertical world scale; the floor of 0.0001 keeps a
            // zero scale from dividing by zero.
            var scaleY = Mathf.Max(0.0001f, Mathf.Abs(transform.lossyScale.y));
            var ring = new List<Vector2>();
            for (var k = 1; k < count; k++)
            {
                // Labels with no pixels or no positive height get no column.
                if (first[k] < 0 || _tall[k] <= 0) continue;
                Trace(_label, k, first[k], Traced);
                // Trace fills the shared Traced list, which is simplified with a 0.9-pixel
                // tolerance into ring; under three corners cannot form a polygon.
                Simplify(Traced, 0.9f, ring);
                if (ring.Count < 3) continue;
                // The column sits at the mean of the kept corners, and its polygon points are
                // stored relative to that position.
                var center = Vector2.zero;
                foreach (var corner in ring) center += corner;
                center /= ring.Count;

                var volume = Child("Cliff Column");
                volume.transform.position = World(center); 
                var shadow = volume.AddComponent<WorldObj>();
                shadow.shape = WorldObj.Shape.Polygon;
                shadow.points.Clear();
                foreach (var corner in ring) shadow.points.Add(volume.transform.InverseTransformPoint(World(corner)));
                shadow.pointRises.Clear();
                float height = _tall[k];
                // For a sloped plateau the base height is the lowest corner rise and each corner
                // gets its excess over it. Example: corner rises 5, 7 and 9 give height 5 and
                // point rises 0, 2 and 4, each times Pixel / scaleY.
                if (Sloped(k))
                {
                    height = float.MaxValue;
                    Rises.Clear();
                    foreach (var corner in ring)
                    {
                        var rise = HeightNear(corner, k);
                        Rises.Add(rise);
                        height = Mathf.Min(height, rise);
                    }

                    foreach (var rise in Rises) shadow.pointRises.Add((rise - height) * Pixel / scaleY);
                }

                shadow.openings.Clear();
                shadow.roof = WorldObj.RoofShape.Flat;
                // At least one pixel tall, converted to world units and divided by the vertical
                // scale.
                shadow.height = Mathf.Max(1f, height) * Pixel / scaleY;
                shadow.seenAs = WorldObj.SeenAs.Shape;
                shadow.material = HitMaterial.Stone;
                shadow.MarkChanged();
            }
        }

        /// <summary>The rise at the plateau a <paramref name="corner"/> meets.</summary>
        private float HeightNear(Vector2 corner, int layer)
        {
            // Converts the corner to cell coordinates within the label grid.
            var tx = Mathf.FloorToInt(corner.x) - _x0;
            var ty = Mathf.FloorToInt(corner.y) - _y0;
            // Searches square rings of radius 0 to 4 around the corner, nearest ring first and
            // each ring row by row, and returns the _high value of the first cell carrying the
            // label.
            for (var ring = 0; ring <= 4; ring++)
                for (var dy = -ring; dy <= ring; dy++)
                    for (var dx = -ring; dx <= ring; dx++)
                    {
                        // Skips inner cells, which a smaller ring already checked.
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != ring) continue;
                        var x = tx + dx;
                        var y = ty + dy;
                        if (x < 0 || y < 0 || x >= _w || y >= _h) continue;
                        if (_label[y * _w + x] == layer) return _high[y * _w + x];
                    }

            // With no matching cell within four cells, falls back to the plateau's overall height.
            return _tall[layer];
        }

        /// <summary>Reduce a cliff outline or path ring to the points needed to keep its shape.</summary>
        private static void Simplify(List<Vector2> ring, float tolerance, List<Vector2> into, bool open = false)
        {
            // Douglas-Peucker style reduction: each span keeps its ends, and the point farthest
            // from its chord is kept when beyond tolerance, splitting the span in two.
            into.Clear();
            var count = ring.Count;
            // Open paths under three points and closed rings under four are copied unchanged.
            if (count < (open ? 3 : 4))
            {
                into.AddRange(ring);
                return;
            }

            var keep = new bool[count];
            // Spans is a shared static stack of index ranges, emptied before each use.
            Spans.Clear();
            if (open)
            {
                keep[0] = keep[count - 1] = true;
                Spans.Push((0, count - 1));
            }
            else
            {
                // A closed ring has no ends, so it is split at ring[0] and the point farthest from
                // it; the second span ends at index count, which Kept wraps back to ring[0].
                var best = 0;
                var bestDist = -1f;
                for (var i = 1; i < count; i++)
                {
                    var d = (ring[i] - ring[0]).sqrMagnitude;
                    if (d > bestDist)
                    {
                        bestDist = d;
                        best = i;
                    }
                }

                keep[0] = keep[best] = true;
                Spans.Push((0, best));
                Spans.Push((best, count));
            }

            Kept(ring, tolerance, keep, into);
        }

        /// <summary>Collect the points a simplification kept.</summary>
        private static void Kept(List<Vector2> ring, float tolerance, bool[] keep, List<Vector2> into)
        {
            var count = ring.Count;
            // Each popped span (from, to) is tested against the chord from ring[from] to ring[to %
            // count].
            while (Spans.Count > 0)
            {
                var (from, to) = Spans.Pop();
                Vector2 a = ring[from], b = ring[to % count];
                var edge = b - a;
                var length = edge.magnitude;
                var worst = -1;
                // Only points farther than the tolerance can be kept; worst stays -1 when none is.
                var away = tolerance;
                for (var i = from + 1; i < to; i++)
                {
                    var offset = ring[i] - a;
                    // Distance from the chord is the 2D cross product over the chord length; a
                    // chord shorter than 1e-5 falls back to plain distance from its start.
                    var distance = length > 1e-5f
                        ? Mathf.Abs(edge.x * offset.y - edge.y * offset.x) / length
                        : offset.magnitude;
                    if (distance <= away) continue;
                    away = distance;
                    worst = i;
                }

                if (worst < 0) continue;
                keep[worst] = true;
                // Both halves are pushed so splitting goes on until every span lies within
                // tolerance.
                Spans.Push((from, worst));
                Spans.Push((worst, to));
            }

            // Kept points come out in their original order; for a closed ring the first point is
            // not repeated at the end.
            for (var i = 0; i < count; i++) if (keep[i]) into.Add(ring[i]);
        }

        /// <summary>Tell whether the plateau <paramref name="l"/> is sloped.</summary>
        private bool Sloped(int l) { return _sloped != null && l < _sloped.Length && _sloped[l]; }

        /// <summary>Stand walls wherever the ground steps too steeply between cells.</summary>
        private void Walled()
        {
            // The cell grid gets a one-cell border on every side; padded column c maps to cell c -
            // 1, and each cell covers 8 pixels.
            var w = _cw + 2;
            var h = _ch + 2;
            var ground = new float[w * h];
            var mine = new bool[w * h];
            for (var y = 0; y < h; y++) WallRow(y, w, ground, mine);
            WallsFrom(w, h, ground, mine);
        }

        /// <summary>Fill one row of ground heights and ownership for a <see cref="Walled"/> pass.</summary>
        private void WallRow(int y, int w, float[] ground, bool[] mine)
        {
            for (var column = 0; column < w; column++)
            {
                var cx = column - 1;
                var cy = y - 1;
                // For ledges ground is 1 where the cell centre is hidden by the ledge and not
                // inside a building, else 0, and exactly those cells count as the cliff's own.
                if (IsLedge)
                {
                    var on = Hidden((cx + 0.5f) * 8f, (cy + 0.5f) * 8f, 0f, false)
                             && !InBuilding((cx + 0.5f) * 8f, (cy + 0.5f) * 8f);
                    ground[y * w + column] = on ? 1f : 0f;
                    mine[y * w + column] = on;
                    continue;
                }
                // Otherwise the ground height is sampled at the cell centre in world space, and a
                // cell is the cliff's own when the walk grid there exceeds 0.02.
                var at = World(_x0 + (cx + 0.5f) * 8f, _y0 + (cy + 0.5f) * 8f);
                ground[y * w + column] = HeightAt(at);
                mine[y * w + column] = GridAt(_walk, cx, cy) > 0.02f;
            }
        }

        /// <summary>Turn a filled grid into wall lines and lay them along with the boulders.</summary>
        private void WallsFrom(int w, int h, float[] ground, bool[] mine)
        {
            // A deadline of double.MaxValue lays every line in one call; boulders follow and the
            // line list is emptied after.
            WallLines(w, h, ground, mine);
            var at = 0;
            LayLines(ref at, double.MaxValue);
            Boulders();
            _lines.Clear();
        }

        /// <summary>Gather the steep edges between neighbouring cells and chain them into wall lines.</summary>
        private void WallLines(int w, int h, float[] ground, bool[] mine)
        {
            _lines.Clear();
            // Compares each cell with its right-hand neighbour; a steep pair adds a vertical unit
            // piece on their shared edge, from corner (x, row - 1) to (x, row) in unpadded
            // cell-corner coordinates.
            for (var x = 0; x + 1 < w; x++)
            {
                var start = -1;
                // y runs to h inclusive so a run reaching the last row is still flushed.
                for (var y = 0; y <= h; y++)
                {
                    var upright = y < h && Steep(ground, mine, w, y * w + x, y * w + x + 1);
                    if (upright && start < 0) start = y;
                    if (upright || start < 0) continue;
                    for (var row = start; row < y; row++)
                        Pieces.Add((new Vector2Int(x, row - 1), new Vector2Int(x, row)));
                    start = -1;
                }
            }

            // Same scan for each cell and the one above it, giving horizontal unit pieces from
            // (column - 1, y) to (column, y).
            for (var y = 0; y + 1 < h; y++)
            {
                var start = -1;
                for (var x = 0; x <= w; x++)
                {
                    var upright = x < w && Steep(ground, mine, w, y * w + x, (y + 1) * w + x);
                    if (upright && start < 0) start = x;
                    if (upright || start < 0) continue;
                    for (var column = start; column < x; column++)
                        Pieces.Add((new Vector2Int(column - 1, y), new Vector2Int(column, y)));
                    start = -1;
                }
            }

            Chained();
        }

        /// <summary>Lay wall lines from <paramref name="at"/> on until the time budget runs out.</summary>
        private bool LayLines(ref int at, double until)
        {
            // Returns true at once when every line is laid; otherwise at least one line is laid
            // per call.
            if (at >= _lines.Count) return true;
            var began = BuildTimes.Now;
            // One holder takes every edge collider of this call and stays inactive until they are
            // all added.
            var holder = WallChild("Cliff Walls");
            holder.transform.position = Vector3.zero;
            holder.SetActive(false);
            var points = 0;
            // The loop stops before a line whose estimated finish, the points laid so far plus its
            // own times _msPerPoint, would pass the deadline.
            do
            {
                points += _lines[at].points.Length;
                LayLine(holder, _lines[at++]);
            } while (at < _lines.Count && began + (points + _lines[at].points.Length) * _msPerPoint < until);

            holder.SetActive(true);
            var spent = BuildTimes.Now - began;
            // The per-point cost mixes 60% old and 40% this call's measure, clamped to 0.002 to
            // 2.0. Example: old 0.1 with 10 spent on 200 points gives 0.06 + 0.02 = 0.08.
            _msPerPoint = Math.Clamp(_msPerPoint * 0.6 + spent / Math.Max(points, 1) * 0.4, 0.002, 2.0);
            // True once all lines are laid, so a caller can resume from at later.
            return at >= _lines.Count;
        }

        /// <summary>Block off each boulder rolled onto the cliff.</summary>
        private void Boulders()
        {
            // Each rolled boulder's x and y are pixel coordinates and its z is a size in pixels.
            foreach (var rolled in _rolled.Values)
                Rolled(World(rolled.x, rolled.y), rolled.z * Pixel);
        }

        /// <summary>Block off one boulder, as a box while playing or as a navigation blocker.</summary>
        private void Rolled(Vector2 at, float round)
        {
            // While playing, unless built immediately, the boulder becomes a box with axis vectors
            // of 0.8 and 0.6 times its size, half the 1.6 by 1.2 navigation box used otherwise.
            if (Application.isPlaying && !_now)
            {
                Boxed(at, Vector2.right * (round * 0.8f), Vector2.up * (round * 0.6f), 4);
                return;
            }

            var go = WallChild("Cliff Boulder");
            go.transform.position = at;
            go.transform.rotation = Quaternion.Euler(-90, 0, 0);
            var nav = go.AddComponent<NavBlock>();
            nav.shape = NavBlock.Shape.Box;
            nav.center = Vector3.zero;
            nav.size = new Vector3(round * 1.6f, 2f, round * 1.2f);
            // The blocker carves navigation only while it stays still.
            nav.carving = true;
            nav.carveOnlyStationary = true;
        }

        /// <summary>A reusable scratch buffer.</summary>
        private static List<(Vector2Int, Vector2Int)> Pieces => _chainPieces ??= new List<(Vector2Int, Vector2Int)>();

        /// <summary>A reusable lookup table.</summary>
        private static Dictionary<Vector2Int, List<int>> Meeting => _meeting ??= new Dictionary<Vector2Int, List<int>>();

        /// <summary>A reusable scratch buffer.</summary>
        private static List<Vector2> Run => _run ??= new List<Vector2>();

        /// <summary>A reusable scratch buffer.</summary>
        private static List<Vector2> Straight => _straight ??= new List<Vector2>();

        /// <summary>Join the wall pieces into runs and turn each run into wall lines.</summary>
        private void Chained()
        {
            // Meeting maps each corner to the pieces touching it; a corner with exactly two pieces
            // is an inner point of a chain.
            Meeting.Clear();
            for (var i = 0; i < Pieces.Count; i++)
            {
                Meets(Pieces[i].Item1, i);
                Meets(Pieces[i].Item2, i);
            }

            var used = new bool[Pieces.Count];
            // Pass 0 starts chains only at corners with other than two pieces, so open chains run
            // end to end; pass 1 picks up the closed loops left, whose corners all have two.
            for (var pass = 0; pass < 2; pass++)
                foreach (var corner in Meeting)
                {
                    if (pass == 0 && corner.Value.Count == 2) continue;
                    foreach (var first in corner.Value)
                    {
                        if (used[first]) continue;
                        Run.Clear();
                        var head = corner.Key;
                        Run.Add(head);
                        var at = first;
                        // Follows piece at to its other end and continues only through a corner
                        // with exactly two pieces that still has an unused one.
                        while (at >= 0)
                        {
                            used[at] = true;
                            head = Pieces[at].Item1 == head ? Pieces[at].Item2 : Pieces[at].Item1;
                            Run.Add(head);
                            at = -1;
                            var into = Meeting[head];
                            if (into.Count != 2) break;
                            foreach (var next in into)
                                if (!used[next])
                                    at = next;
                        }

                        // A run that comes back to its start with more than two points is a closed
                        // ring.
                        Line(Run.Count > 2 && Run[0] == Run[Run.Count - 1]);
                    }
                }

            // Both shared tables are emptied so the next pass starts fresh.
            Pieces.Clear();
            Meeting.Clear();
        }

        /// <summary>Record that <paramref name="piece"/> meets at <paramref name="corner"/>.</summary>
        private static void Meets(Vector2Int corner, int piece)
        {
            // Creates the corner's list on first use.
            if (!Meeting.TryGetValue(corner, out var list)) Meeting[corner] = list = new List<int>();
            list.Add(piece);
        }

        /// <summary>Split the current run into wall lines of at most <see cref="MostAlong"/> steps.</summary>
        private void Line(bool ring)
        {
            // A closed run repeats its start at the end; that copy is dropped before simplifying
            // and the first kept point is appended again after.
            if (ring) Run.RemoveAt(Run.Count - 1);
            // Tolerance is 0.7 cells; open runs keep both ends.
            Simplify(Run, 0.7f, Straight, !ring);
            if (ring && Straight.Count > 0) Straight.Add(Straight[0]);
            if (Straight.Count < 2) return;

            var count = Straight.Count;
            var corners = new Vector2[count];
            // Cell corners become world positions: 8 pixels per cell, offset by the grid origin.
            for (var i = 0; i < count; i++) corners[i] = World(_x0 + Straight[i].x * 8f, _y0 + Straight[i].y * 8f);

            // Splits into stretches of up to MostAlong segments; each stretch ends on the point
            // where the next begins, so the lines join.
            for (var from = 0; from < count - 1; from += MostAlong)
            {
                var to = Math.Min(from + MostAlong, count - 1);
                var stretch = new WallLine {points = new Vector2[to - from + 1]};
                Array.Copy(corners, from, stretch.points, 0, to - from + 1);
                // A stretch records the point before it, within the run or, on a ring,
                // corners[count - 2] since the last corner repeats the first; the point after is
                // likewise corners[1] on a ring.
                if (from > 0 || ring && count > 2)
                {
                    stretch.hasBefore = true;
                    stretch.before = from > 0 ? corners[from - 1] : corners[count - 2];
                }

                if (to < count - 1 || ring && count > 2)
                {
                    stretch.hasAfter = true;
                    stretch.after = to < count - 1 ? corners[to + 1] : corners[1];
                }

                _lines.Add(stretch);
            }
        }

        /// <summary>Lay one wall line as an edge collider with blockers along it.</summary>
        private void LayLine(GameObject holder, WallLine stretch)
        {
            var worldPoints = stretch.points;
            // EdgeCollider2D points are local to the holder's transform.
            var points = new Vector2[worldPoints.Length];
            for (var i = 0; i < worldPoints.Length; i++)
                points[i] = holder.transform.InverseTransformPoint(worldPoints[i]);

            var edge = holder.AddComponent<EdgeCollider2D>();
            edge.points = points;
            edge.edgeRadius = 0.0625f;
            // Adjacent start and end points let Unity treat the line's ends as joined to the
            // neighbouring stretches when working out collision normals at the seams.
            if (stretch.hasBefore)
            {
                edge.useAdjacentStartPoint = true;
                edge.adjacentStartPoint = holder.transform.InverseTransformPoint(stretch.before);
            }

            if (stretch.hasAfter)
            {
                edge.useAdjacentEndPoint = true;
                edge.adjacentEndPoint = holder.transform.InverseTransformPoint(stretch.after);
            }

            // Each segment of the line also gets a blocker.
            for (var i = 0; i + 1 < worldPoints.Length; i++) Block(worldPoints[i], worldPoints[i + 1]);
        }

        /// <summary>Tell whether the step between two neighbouring cells is too steep to climb.</summary>
        private static bool Steep(float[] ground, bool[] mine, int w, int a, int b)
        {
            // A step is a wall only when at least one of the two cells is the cliff's own and
            // their heights differ by more than Climbs.
            return (mine[a] || mine[b]) && Mathf.Abs(ground[a] - ground[b]) > Climbs;
        }

        /// <summary>Block the wall segment from <paramref name="a"/> to <paramref name="b"/>.</summary>
        private void Block(Vector2 a, Vector2 b)
        {
            // Editor builds that are not immediate get no blockers.
            if (!Application.isPlaying && !_now) return;
            var run = b - a;
            var rise = run.magnitude;
            // Segments shorter than 0.05 get nothing.
            if (rise < 0.05f) return;

            // While playing, unless built immediately, the segment becomes a box with axis vectors
            // of half its length along u and 0.15 along the normal (-u.y, u.x).
            if (Application.isPlaying && !_now)
            {
                var u = run / rise;
                Boxed((a + b) * 0.5f, u * (rise * 0.5f), new Vector2(-u.y, u.x) * 0.15f, 3);
                return;
            }

            var go = WallChild("Cliff Block");
            go.transform.position = (a + b) * 0.5f;
            var angle = Mathf.Atan2(run.y, run.x) * Mathf.Rad2Deg;
            // The segment's angle is applied after the -90° X turn, so the box's length lies along
            // the segment.
            go.transform.rotation = Quaternion.Euler(-90, 0, 0) * Quaternion.Euler(0, -angle, 0);
            var nav = go.AddComponent<NavBlock>();
            nav.shape = NavBlock.Shape.Box;
            nav.center = Vector3.zero;
            nav.size = new Vector3(rise, 2f, 0.3f);
            nav.carving = true;
            nav.carveOnlyStationary = true;
            nav.seeOver = true;
        }

        /// <summary>Start a worker for the Cliff build step.</summary>
        private void Build()
        {
            // A build in flight is not restarted; _again makes its callback build once more.
            if (_drawing)
            {
                _again = true;
                return;
            }

            // In the editor, outside an immediate build, a cliff away from the camera is parked
            // rather than drawn.
            if (!Application.isPlaying && !_now && !InView(false))
            {
                Park();
                return;
            }

            _parked = false;

            // _plain marks an editor build that is not immediate.
            _plain = !Application.isPlaying && !_now;

            using (BuildTimes.Timer _ = BuildTimes.Time("Cliff.Build"))
            {
                // The old bounds are kept so the ground they covered is refreshed when the build
                // ends, whether it succeeds or not.
                var was = _bounds;
                _bands = null;
                Clear();

                _cuts.Clear();
                _away = null;
                // Version is bumped on every build attempt.
                var version = Version;
                Version = version + 1;
                if (_spline == null) _spline = GetComponent<SplineContainer>();
                if (!Begun())
                {
                    Ended(false, was);
                    return;
                }

                // With _now the whole work runs on this call.
                if (_now)
                {
                    Ended(Worked() && Finished(), was);
                    return;
                }

                // Each queued build gets a generation number; a callback whose number no longer
                // matches _drawGen belongs to a superseded build and restarts instead.
                var gen = _drawGen = _drawGen + 1;
                _drawing = true;
                BuildQueue.Apart(() => Worked() && Banded() ? Yes : No, (made, failed) =>
                {
                    _drawing = false;
                    // Unity's equality makes this == null true for a destroyed component.
                    if (this == null) return;
                    if (!isActiveAndEnabled)
                    {
                        Forgot();
                        return;
                    }

                    if (_again || gen != _drawGen)
                    {
                        _again = false;
                        Build();
                        return;
                    }

                    bool good;
                    // made carries the queued work's Yes or No; when it is null the work is redone
                    // here with Begun and Worked.
                    using (BuildTimes.Timer timer = BuildTimes.Time("Cliff.Worked here")) good = made != null ? made == Yes : Begun() && Worked();
                    if (!good)
                    {
                        Ended(false, was);
                        return;
                    }

                    // When BuildQueue.Covered holds the build finishes at once; otherwise
                    // Finishing takes over with the generation and old bounds.
                    if (BuildQueue.Covered) Ended(Finished(), was);
                    else Finishing(gen, was);
                });
            }
        }

        /// <summary>Tell whether the cliff's footprint lies near the camera's view.</summary>
        private bool InView(bool keep)
        {
            // With no view rectangle yet the view is looked up once; if still empty the cliff
            // counts as in view.
            var seen = ViewLod.Seen;
            if (seen.width <= 0f)
            {
                ViewLod.Look();
                seen = ViewLod.Seen;
                if (seen.width <= 0f) return true;
            }

            // When ViewLod.Far is set the cliff counts as out of view.
            if (ViewLod.Far) return false;
            // keep picks the ViewKeep margin, used when deciding to park, over ViewReach, used
            // when deciding to draw.
            var reach = keep ? ViewKeep : ViewReach;
            // The view grows by the margin on every side. Example: a 20 by 10 view with reach 5
            // becomes 30 by 20, starting 5 lower on each axis.
            var grown = new Rect(seen.position - Vector2.one * reach,
                seen.size + Vector2.one * reach * 2f);
            return grown.Overlaps(Footprint());
        }

        /// <summary>The area the cliff covers, from its bounds or else from its spline knots.</summary>
        private Rect Footprint()
        {
            // Once a build has set the bounds, Reach is used.
            if (_bounds.width > 0) return Reach;
            if (_spline == null) _spline = GetComponent<SplineContainer>();
            // Otherwise the box spans the cliff's position and every spline knot in world space,
            // padded by the world-unit formula Begun uses, with extra room above for height and
            // flare.
            var lo = (Vector2)transform.position;
            var hi = lo;
            if (_spline != null && _spline.Splines != null)
                foreach (var spline in _spline.Splines)
                foreach (var knot in spline.Knots)
                {
                    var point = (Vector2)_spline.transform.TransformPoint(knot.Position);
                    lo = Vector2.Min(lo, point);
                    hi = Vector2.Max(hi, point);
                }

            var pad = width + 3f + flare * height * 0.5f;
            return Rect.MinMaxRect(lo.x - pad, lo.y - pad, hi.x + pad, hi.y + pad + height * (1f + flare) + 2f);
        }

        /// <summary>Stop this cliff from affecting the world.</summary>
        private void Park()
        {
            // had records whether anything was live, so notifications go out only when parking
            // removed something.
            var had = _pieces.Count > 0 || _walls.Count > 0
                      || _walk != null || _foot != null || _away != null;
            var was = _bounds;
            Clear();

            _cuts.Clear();
            _tiles = null;
            _bands = null;
            _away = _walk = _raw = null;
            _shown = _foot = _face = null;
            _heapAt = null;
            _crease = _slopeX = _slopeY = null;
            _sloped = null;
            _awayHashed = null;
            RawHash = 0;
            // _parked lets ViewMoved draw the cliff again once it comes back into view.
            _parked = true;
            _ended = true;
            if (!had) return;
            // The version bump and ground refresh over the old bounds let dependents see the
            // removal.
            Version++;
            Grass.Regrow(was);
            GroundClutter.Repaint(was);
            Laid?.Invoke(this);
        }

        /// <summary>React when the camera view moves.</summary>
        private void ViewMoved()
        {
            // Runs only in the editor, for a live and active component.
            if (Application.isPlaying || this == null || !isActiveAndEnabled) return;
            // Baked cliffs are neither parked nor redrawn by view moves.
            if (baked != null) return;
            // A parked cliff is drawn again through Touched once within reach; a drawn one parks
            // when outside the keep margin, unless drawing or stale.
            if (_parked)
            {
                if (InView(false))
                {
                    _parked = false;
                    Touched();
                }
            }
            else if (!_drawing && !_stale && !InView(true))
                Park();
        }

        /// <summary>Whether this cliff is still being drawn.</summary>
        public bool Drawing => _drawing;

        /// <summary>A hash of the cliff's shape and settings.</summary>
        public int ShapeHash { get; private set; }

        /// <summary>Draw the cliff again, or restore its baked result.</summary>
        public void RenderAgain()
        {
            // A baked cliff is restored and shown instead of rebuilt, and _restore is set.
            if (baked != null)
            {
                Restore();
                Seen(true);
                _restore = true;
                return;
            }

            _stale = false;
            Build();
        }

        /// <summary>Finish a build and let the ground around it know it changed.</summary>
        private void Ended(bool built, Rect was)
        {
            using var _ = BuildTimes.Time("Cliff.Ended");
            // _ended is set whether or not the build succeeded.
            _ended = true;
            if (built)
            {
                // Success counts in LaidCount and refreshes grass and clutter over the new bounds;
                // failure drops the away, walk and raw grids.
                LaidCount++;
                Grass.Regrow(_bounds);
                GroundClutter.Repaint(_bounds);
            }
            else
            {
                _away = null;
                _walk = null;
                _raw = null;
            }

            // The old bounds are refreshed in both cases, covering ground the cliff may have left.
            Grass.Regrow(was);
            GroundClutter.Repaint(was);
            Laid?.Invoke(this);
        }

        /// <summary>Start this cliff.</summary>
        private bool Begun()
        {
            // Needs a readable kit texture and at least one spline.
            if (kit == null || !kit.isReadable || _spline == null || _spline.Splines == null || _spline.Splines.Count == 0)
                return false;
            var p = transform.position;
            // With changesWhenMoved the anchor is zero; otherwise it is the position rounded to
            // whole pixels.
            _anchor = changesWhenMoved ? Vector2.zero : new Vector2(Mathf.Round(p.x / Pixel), Mathf.Round(p.y / Pixel));
            // ShapeHash stays 0 when Begun fails before hashing.
            ShapeHash = 0;
            using (var _ = BuildTimes.Time("Cliff.Outlines"))
                Outlines();
            if (_shapes.Count == 0) return false;

            var fingerprint = GenCache.Key.Of("Cliff Shape");
            fingerprint.AddFields(this);
            foreach (var shape in _shapes) fingerprint.Add(shape);
            // The 64-bit fingerprint is folded to 32 bits by XOR of its halves, and | 1 makes it
            // odd, so it never equals the 0 left when hashing is not reached.
            ShapeHash = unchecked((int)fingerprint.Value ^ (int)(fingerprint.Value >> 32)) | 1;

            var lo = new Vector2(float.MaxValue, float.MaxValue);
            var hi = new Vector2(float.MinValue, float.MinValue);
            foreach (var shape in _shapes)
                foreach (var point in shape)
                {
                    lo = Vector2.Min(lo, point);
                    hi = Vector2.Max(hi, point);
                }

            // The grid is the outline bounds padded by width plus 3 plus half of flare times
            // height, in pixels, plus 6. Example: outline x from 10.4 to 50.2 with pad 5 gives _x0
            // = 5 and _w = 51 + 5 - 5 = 51.
            var pad = Mathf.RoundToInt((width + 3f + flare * height * 0.5f) / Pixel) + 6;
            _x0 = Mathf.FloorToInt(lo.x) - pad;
            _y0 = Mathf.FloorToInt(lo.y) - pad;
            _w = Mathf.CeilToInt(hi.x) + pad - _x0;
            _h = Mathf.CeilToInt(hi.y) + pad - _y0;
            _bounds = new Rect(World(_x0, _y0), new Vector2(_w, _h) * Pixel);
            if (!Application.isPlaying && WaterArea.All.Count > 0) WaterArea.Near(_bounds);
            // long keeps the area product from overflowing; grids over 6,000,000 pixels or 6000 on
            // a side are refused.
            if ((long)_w * _h > 6000000L || _w > 6000 || _h > 6000)
            {
                Debug.LogWarning($"{name}: too big a cliff to draw - split it into smaller ones.", this);
                return false;
            }

            // Kit pixels are read once per texture and cached in Read.
            if (!Read.TryGetValue(kit, out _kitPixels) || _kitPixels == null)
                using (var _ = BuildTimes.Time("Cliff.Kit read"))
                    Read[kit] = _kitPixels = kit.GetPixels32();
            _kitWidth = kit.width;
            using (var _ = BuildTimes.Time("Cliff.Heights"))
                Heights(_bounds);
            using (var _ = BuildTimes.Time("Cliff.Roads"))
                _roadsSeen = RoadsHere();
            using (var _ = BuildTimes.Time("Cliff.Buildings"))
                _standingSeen = Standing(true);

            return true;
        }
    }
}
