/*
 * Shapes one cliff piece's height grid (_high, keyed by _label cells) and its painted pixel grids
 * (_pixels, _drawn, _kind, _owner, _depth), then derives the ledge outline that the rest of the
 * world queries. Height passes (Joined, Grounded, Tapered, Rounded) rewrite _high; Faced turns it
 * into a per-column foot row and face height (_foot, _face), which Upturned may smooth, Shown
 * pairs with the painted height (_shown), and MapFaces, Hidden, LedgeDrop, FaceVolumes and Rewall
 * read. The per-pixel shading helpers build a surface direction from the slopes that Rounded
 * stores, add noise-driven blocks and pits per stone kind, and turn the result into a tone or a
 * green. The static queries walk every entry of All and answer for the first cliff that matches.
 */
using System.Collections.Generic;
using UnityEngine;
using WorldLight;
using static Core.Enums;

namespace Environment
{
    public partial class Cliff : MonoBehaviour
    {
        // Pouring an overlapping piece into what it meets by height makes them one rock.
        void Joined()
        {
            _othersSeen = Others();
            bool any = false;
            foreach (var c in All)
                if (c != null && c != this && c._raw != null && c._bounds.Overlaps(_bounds))
                {
                    any = true;
                    break;
                }
            if (!any)
                return;

            for (int i = 0; i < _label.Length; i++)
            {
                if (_label[i] == 0)
                    continue;
                // Samples the other rocks at the centre of this cell: the column is i % _w and the
                // row is i / _w, both offset by the cut origin plus half a cell.
                float other = OthersAt(World(_x0 + i % _w + 0.5f, _y0 + i / _w + 0.5f));
                // A value below 1 means no other rock stands here, so the cell keeps its own
                // height.
                if (other < 1f)
                    continue;
                float mine = _high[i];
                // The nearer two rocks meet, the deeper they are poured into one another.
                float close = Mathf.Max(10f - Mathf.Abs(mine - other), 0f) / 10f;
                // Worked example: mine 20 and other 16 differ by 4, so close = 0.6 and the lift is
                // 0.36 * 2.5 = 0.9, giving RoundToInt(20.9) = 21. Equal heights lift the top by
                // the full 2.5, and a gap of 10 or more adds nothing beyond the higher of the two.
                _high[i] = Mathf.RoundToInt(Mathf.Max(mine, other) + close * close * 10f * 0.25f);
            }
        }

        //Rock too low to read as anything is dropped; boulders keep what lies against them.
        void Grounded()
        {
            // Both label and height are zeroed, so every later pass treats the cell as empty. The
            // same limit of 3 is used further on, where a face must be at least 3 pixels tall to
            // count.
            for (int i = 0; i < _label.Length; i++)
                if (_label[i] != 0 && _high[i] < 3 && !_boulders.Contains(_label[i]))
                {
                    _label[i] = 0;
                    _high[i] = 0;
                }
        }

        //--- hiding what sits on a ledge ------------------------------------------------

        int TopOver(int i)
        {
            // _depth[i] holds a height-grid row for pixel i, and the pixel column i % _pw is used
            // directly as the height column. This relies on the pixel and height grids sharing
            // their columns.
            return _high[_depth[i] * _w + i % _pw];
        }

        //Where little rock stands over a painted pixel it dissolves piece by piece, and part
        //of what stays is greened.
        void Faded()
        {
            for (int i = 0; i < _pixels.Length; i++)
            {
                // Undrawn pixels, pixels of kind 0 and pixels owned by a boulder are never
                // dissolved or greened here.
                if (!_drawn[i] || _kind[i] == 0 || _boulders.Contains(_owner[i]))
                    continue;
                int up = TopOver(i);
                // Rock at least Wearing tall over the pixel is left as painted.
                if (up >= Wearing)
                    continue;
                int wx = _x0 + i % _pw;
                int sy = _y0 + i / _pw;
                // Maps height 3 to 0 and height 16 to 1: height 9.5 gives 0.5. Lower rock means a
                // smaller threshold, so more of the noise field beats it and more pixels vanish.
                float at = Mathf.Clamp01((up - 3) / 13f);
                // The noise is keyed by the offset pixel coordinates wx and sy rather than by the
                // index, so the holes form patches instead of a per-pixel scatter.
                if (Noise(wx / 2.5f, sy / 2.5f, seed + 223) * 0.85f + 0.08f > at)
                {
                    _drawn[i] = false;
                    _pixels[i] = default;
                    continue;
                }
                // Kind 3 is never greened, and nothing is greened unless overgrown is above zero.
                // The 1.2 factor makes taller rock green less than it dissolves.
                if (_kind[i] != 3 && overgrown > 0f && Noise(wx / 4f, sy / 4f, seed + 227) > at * 1.2f)
                    _pixels[i] = Greened(1.8f + Noise(wx / 2f, sy / 2f, seed + 229) * 1.4f, wx, sy);
            }
        }

        //--- walking on the lips --------------------------------------------------------

        void Rewall()
        {
            // Existing walls and nav boxes are always removed first, so calling this again
            // rebuilds them instead of stacking copies.
            KillWalls();
            // Walls are only built when the cliff blocks the way and there is either walk data or,
            // on a ledge, a computed foot line.
            if (blocksWay && (_walk != null || (IsLedge && _foot != null)))
                Walled();
        }

        void KillWalls()
        {
            // Both lists are emptied after their contents are removed, so KillWalls can be called
            // any number of times.
            foreach (var w in _walls)
                Kill(w);
            _walls.Clear();
            foreach (var box in _boxes)
                Core.NavGrid.RemoveBox(box);
            _boxes.Clear();
        }

        //A thin oriented box along the edge a wall stands under.
        void Boxed(Vector2 middle, Vector2 along, Vector2 across, byte kind)
        {
            // Corners4 is a shared buffer overwritten on each call. The four corners run around a
            // rectangle centred on middle, with along and across as its half extents.
            Corners4[0] = middle - along - across;
            Corners4[1] = middle + along - across;
            Corners4[2] = middle + along + across;
            Corners4[3] = middle - along + across;
            int box = Core.NavGrid.AddBox(Corners4, kind);
            // A box id of 0 is not recorded, so KillWalls only hands back boxes that were actually
            // added.
            if (box != 0)
                _boxes.Add(box);
        }

        GameObject WallChild(string name)
        {
            var child = new GameObject(name)
            {
                hideFlags = HideFlags.DontSave,
                layer = gameObject.layer,
            };
            // Parenting without keeping world position keeps the child's local values; the world
            // rotation is then reset so walls stay unrotated even under a rotated cliff.
            child.transform.SetParent(transform, false);
            child.transform.rotation = Quaternion.identity;
            // Recording the child in _walls is what lets KillWalls destroy it on the next rebuild.
            _walls.Add(child);
            return child;
        }

        //Per column of a ledge: the lowest painted rock that isn't a boulder, and its height.
        void Faced()
        {
            // Both arrays are cleared first, so a piece that is not a ledge leaves them null.
            // MapFaces, Hidden, Tapered and FaceVolumes then return early, and the static queries
            // skip this cliff.
            _foot = null;
            _face = null;
            if (!IsLedge)
                return;

            _foot = new int[_w];
            _face = new int[_w];
            for (int x = 0; x < _w; x++)
            {
                // A value of -1 marks a column with no non-boulder rock. Readers test foot < 0
                // before they touch _face.
                _foot[x] = -1;
                for (int y = 0; y < _h; y++)
                {
                    // Rows are scanned from 0 upward, so the first labelled cell found is the
                    // lowest. Example: rows 0 and 1 empty and row 2 labelled with height 14 gives
                    // foot 2 and face 14.
                    int i = y * _w + x;
                    if (_label[i] == 0 || _boulders.Contains(_label[i]))
                        continue;
                    _foot[x] = y;
                    _face[x] = _high[i];
                    break;
                }
            }
        }

        /// <summary>
        /// The lips and the drops of this cliff, as the world sees them: one polyline along the
        /// top of the drawn rock, and one along its foot. Both are in world units, in the order
        /// the columns run.
        /// </summary>
        public void MapFaces(List<Vector2[]> lips, List<Vector2[]> feet)
        {
            // The fields are copied into locals once and then used throughout, so every check and
            // read in the loop works on the same three arrays.
            var foot = _foot;
            var face = _face;
            var shown = _shown;
            if (foot == null || face == null)
                return;

            // Points are only taken every second column.
            int w = Mathf.Min(foot.Length, face.Length);
            var lip = new List<Vector2>();
            var drop = new List<Vector2>();
            //One column past the end so the last run closes.
            for (int x = 0; x < w + 2; x += 2)
            {
                // A column counts only if it has a foot and a face of at least 3. The lip then
                // sits at the smaller of the face and the painted height, where _shown reaches
                // this column.
                if (x < w && foot[x] >= 0 && face[x] >= 3)
                {
                    float top = shown != null && x < shown.Length ? Mathf.Min(face[x], shown[x]) : face[x];
                    // Both points sit at the column centre: the drop on the foot row and the lip
                    // top pixels above it.
                    drop.Add(World(x + _x0 + 0.5f, _y0 + foot[x]));
                    lip.Add(World(x + _x0 + 0.5f, _y0 + foot[x] + top));
                    continue;
                }
                // A column that does not qualify ends the current run. Runs with fewer than two
                // points add nothing, and lips and feet are always added together, so matching
                // indices describe the same run.
                if (lip.Count >= 2)
                {
                    lips.Add(lip.ToArray());
                    feet.Add(drop.ToArray());
                }
                // ToArray has already copied the points, so the two working lists can be cleared
                // and reused for the next run.
                lip.Clear();
                drop.Clear();
            }
        }

        //Whether a point, in pixels relative to the cut, is behind the lip of its column.
        bool Hidden(float px, float py, float spared = 0f, bool seen = false)
        {
            int x = Mathf.FloorToInt(px);
            var foot = _foot;
            var face = _face;
            var shown = _shown;
            // Points outside the columns, columns without a foot and faces under 3 are never
            // hidden.
            if (foot == null || face == null || x < 0 || x >= foot.Length || x >= face.Length || foot[x] < 0 || face[x] < 3)
                return false;

            // With seen set, the covered height is capped at what was actually painted. Otherwise
            // the full face height is used.
            float top = seen && shown != null && x < shown.Length ? Mathf.Min(face[x], shown[x]) : face[x];
            float up = py - foot[x];
            if (Away)
            {
                float tall = seen && shown != null && x < shown.Length ? face[x] - shown[x] : 0f;
                // On a ledge facing away, the band from the unpainted part up to the full face
                // hides the point. Example: face 20, shown 12, seen, spared 0 gives tall 8, so 7
                // <= up < 20 is hidden.
                return up >= tall + spared - 1f && up < face[x];
            }
            // Otherwise the band starts one pixel below the foot and ends spared pixels below the
            // top. Face 20 and shown 12, seen, gives -1 <= up < 12.
            return up >= -1f && up < top - spared;
        }

        //Lifts the painted run at each lip's foot up to the top of its smoothed face.
        void Upturned()
        {
            if (_foot == null || _face == null || _pixels == null || _drawn == null)
                return;

            // The saved buffers are sized to the full pixel height and reused for every column,
            // since no run can be taller than that.
            int rows = _ph;
            int n = Mathf.Min(_w, _pw);
            var saved = new Color32[rows];
            var savedDepth = new int[rows];
            var savedOwner = new int[rows];
            var savedKind = new byte[rows];

            //What actually shows, read off the grids.
            var show = new int[n];
            // show[x] is the length of the unbroken drawn run that starts on the foot row.
            // Example: foot 5 with rows 5 to 9 drawn gives 5, and an undrawn foot pixel gives 0.
            for (int x = 0; x < n; x++)
            {
                int at = _foot[x];
                if (at < 0 || at >= _ph || !_drawn[at * _pw + x])
                    continue;
                int up = at;
                while (up + 1 < _ph && _drawn[(up + 1) * _pw + x])
                    up++;
                show[x] = up - at + 1;
            }

            // around[x] is the tallest run within 10 columns on either side, a 21-column window
            // cut short at the edges.
            var around = new int[n];
            for (int x = 0; x < n; x++)
                for (int j = Mathf.Max(0, x - 10); j <= Mathf.Min(n - 1, x + 10); j++)
                    around[x] = Mathf.Max(around[x], show[j]);

            for (int x = 0; x < n; x++)
            {
                if (show[x] == 0)
                    continue;

                float sum = 0f;
                int count = 0;
                for (int j = Mathf.Max(0, x - 10); j <= Mathf.Min(n - 1, x + 10); j++)
                {
                    sum += around[j];
                    count++;
                }
                // The face becomes the average of those window maxima but never less than what is
                // drawn in the column. _face is overwritten here, and Hidden, MapFaces and
                // FaceVolumes read the new value.
                _face[x] = Mathf.Max(show[x], Mathf.RoundToInt(sum / count));
            }

            for (int x = 0; x < n; x++)
            {
                int c = show[x];
                if (c == 0)
                    continue;
                int foot = _foot[x];
                // The run is moved so that its top lands on row foot + face - 1, clamped to the
                // last row. Example: foot 5, face 12 and run 5 gives raised 12, so the run fills
                // rows 12 to 16.
                int raised = Mathf.Min(_ph - 1, foot + _face[x] - 1) - c + 1;
                // The whole run is copied out and cleared before anything is written back. The
                // source and target rows can overlap, and copying in place would overwrite pixels
                // not yet moved.
                for (int y = 0; y < c; y++)
                {
                    int i = (foot + y) * _pw + x;
                    saved[y] = _pixels[i];
                    savedDepth[y] = _depth[i];
                    savedOwner[y] = _owner[i];
                    savedKind[y] = _kind[i];
                    _pixels[i] = default;
                    _drawn[i] = false;
                }
                for (int y = 0; y < c; y++)
                {
                    int to = (raised + y) * _pw + x;
                    // The copy is written in order, so the run keeps its orientation.
                    int from = y;
                    _pixels[to] = saved[from];
                    _drawn[to] = true;
                    _depth[to] = savedDepth[from];
                    _owner[to] = savedOwner[from];
                    _kind[to] = savedKind[from];
                }
            }
        }

        //How much painting stands over each lip's foot, read off the grids once the painting has run.
        void Shown()
        {
            // _shown is reset first, so a piece that is not a ledge leaves it null and the readers
            // fall back to the face height.
            _shown = null;
            if (!IsLedge || _foot == null || _drawn == null)
                return;
            _shown = new int[_w];
            // The loop is bound by both the height and the pixel widths, so a column missing from
            // either grid stays 0.
            for (int x = 0; x < _w && x < _pw; x++)
            {
                if (_foot[x] < 0)
                    continue;
                // Scanning from the top down, the first drawn pixel at or above the foot fixes the
                // height, and gaps below it don't matter. Example: foot 5 with the highest drawn
                // row 14 gives 10.
                for (int y = _ph - 1; y >= _foot[x]; y--)
                {
                    if (!_drawn[y * _pw + x])
                        continue;
                    _shown[x] = y - _foot[x] + 1;
                    break;
                }
            }
        }

        //Each run of lip columns tapers its heights toward both ends.
        void Tapered()
        {
            if (_foot == null)
                return;
            // The taper length in pixels is height / Pixel * 1.2, held to 16 to 120, plus a flare
            // term when faceOnLine is set. Example: height / Pixel = 50 gives 60 before the flare.
            float reach = Mathf.Clamp(height / Pixel * 1.2f, 16f, 120f) + (faceOnLine ? flare * height / Pixel * 0.45f : 0f);
            int run = -1;
            // The loop runs one step past the last column so a run reaching the right edge is
            // closed too.
            for (int x = 0; x <= _w; x++)
            {
                bool there = x < _w && _foot[x] >= 0;
                if (there && run < 0)
                    run = x;
                if (!there && run >= 0)
                {
                    for (int u = run; u < x; u++)
                    {
                        // The factor is a smoothstep of the distance to the nearer end of the run
                        // over reach. The end columns drop to 0, and columns at least reach in
                        // keep their height. Example: reach 60, 15 columns in gives 0.25, smoothed
                        // to about 0.156, so a height of 20 becomes 3.
                        float eat = Smooth(Mathf.Min(u - run, x - 1 - u) / reach);
                        for (int y = 0; y < _h; y++)
                        {
                            int i = y * _w + u;
                            // Only the heights of non-boulder rock are scaled, at every row of a
                            // column in the run. Labels are left as they are.
                            if (_label[i] != 0 && !_boulders.Contains(_label[i]))
                                _high[i] = Mathf.RoundToInt(_high[i] * eat);
                        }
                    }
                    run = -1;
                }
            }
        }

        void Lipped()
        {
            // Every drawn pixel that IsTop reports is cleared first.
            for (int i = 0; i < _pixels.Length; i++)
                if (_drawn[i] && IsTop(i))
                {
                    _drawn[i] = false;
                    _pixels[i] = default;
                }

            for (int x = 0; x < _pw; x++)
            {
                // Without a foot line, foot is -1 and grow starts true, so the column is treated
                // as off the ledge.
                int foot = _foot != null && x < _foot.Length ? _foot[x] : -1;
                bool grow = foot < 0;
                bool uncovered = false;
                for (int y = Mathf.Max(0, foot); y < _ph; y++)
                {
                    int i = y * _pw + x;
                    if (!_drawn[i])
                    {
                        // grow switches on at the first gap after drawn pixels, or at any gap more
                        // than 4 rows above the foot. After that, every drawn pixel higher up the
                        // column is cleared. This leaves only the first unbroken run, and only if
                        // it starts within 4 rows of the foot.
                        grow |= uncovered || y - foot > 4;
                        continue;
                    }
                    uncovered = true;
                    if (grow)
                    {
                        _drawn[i] = false;
                        _pixels[i] = default;
                    }
                }
                //A column off the ledge is cleared whole.
                for (int y = 0; foot < 0 && y < _ph; y++)
                {
                    _drawn[y * _pw + x] = false;
                    _pixels[y * _pw + x] = default;
                }
            }

            //The top few pixels of each run of kind 1 thin out and turn green.
            for (int x = 0; x < _pw; x++)
            {
                int seen = _x0 + x;
                // 99 marks being outside a run of kind 1. run counts rows down from the top pixel
                // of each run, starting at 0.
                int run = 99;
                for (int y = _ph - 1; y >= 0; y--)
                {
                    int i = y * _pw + x;
                    if (!_drawn[i] || _kind[i] != 1)
                    {
                        run = 99;
                        continue;
                    }
                    run = run == 99 ? 0 : run + 1;
                    // Only the top six rows of each run are thinned or greened.
                    if (run >= 6)
                        continue;
                    int sy = _y0 + y;
                    // The bar rises by a third per row, so the top pixel is the most likely to be
                    // cleared, and from the fourth row down the noise must exceed 1. Clearing a
                    // pixel does not reset run, so the rows below keep their count.
                    if (Noise(seen / 2.3f, sy / 2.3f, seed + 233) > run / 3f)
                    {
                        _drawn[i] = false;
                        _pixels[i] = default;
                        continue;
                    }

                    // The greened depth is rolled once per column and scaled by overgrown, which
                    // is held to at least 0.3. It is a little over 2 rows and can grow with
                    // overgrown.
                    int stretch = 2 + (int)(Roll(seen, 7, seed + 239) * 4f * Mathf.Max(0.3f, overgrown));
                    if (run < stretch)
                        _pixels[i] = Greened(2.7f - run * 0.35f + Roll(seen, run, seed + 241) * 0.8f, seen, sy);
                }
            }
        }

        //One height volume per run of lip columns that stand at least three pixels.
        void FaceVolumes()
        {
            if (_foot == null)
                return;
            // The world vertical scale has a small floor, so the divisions below never divide by
            // zero on a flattened cliff.
            float up = Mathf.Max(0.0001f, Mathf.Abs(transform.lossyScale.y));

            int run = -1;
            for (int x = 0; x <= _w; x++)
            {
                // A lip column needs a foot and a face of at least 3. Faced sets _face together
                // with _foot, so a non-null _foot implies _face is there.
                bool lip = x < _w && _foot[x] >= 0 && !(_face[x] < 3);
                if (lip && run < 0)
                    run = x;
                if (!lip && run >= 0)
                {
                    // The run is closed at the last qualifying column, x - 1.
                    FaceVolume(run, x - 1, up);
                    run = -1;
                }
            }
        }

        void FaceVolume(int from, int to, float up)
        {
            // Runs spanning fewer than three columns get no volume.
            if (to - from < 2)
                return;

            //Posts every eight columns, plus the last one.
            var posts = new List<int>();
            // Example: from 10 to 30 gives posts 10, 18, 26 and then 30. Since x stays below to,
            // the last post is never added twice.
            for (int x = from; x < to; x += 8)
                posts.Add(x);
            posts.Add(to);

            var cap = new List<Vector2>();
            var rises = new List<float>();

            //One flat top at the lowest face; each post rises the rest of the way.
            var top = float.MaxValue;
            foreach (int x in posts)
                top = Mathf.Min(top, _face[x]);

            // The outline runs forward along the foot rows, then back along rows 3 pixels higher.
            // This closes a thin polygon, and each post gives both of its points the same rise.
            foreach (int x in posts)
            {
                cap.Add(new Vector2(_x0 + x + 0.5f, _y0 + _foot[x]));
                rises.Add(_face[x] - top);
            }

            for (int i = posts.Count - 1; i >= 0; i--)
            {
                int x = posts[i];
                cap.Add(new Vector2(_x0 + x + 0.5f, _y0 + _foot[x] + 3f));
                rises.Add(_face[x] - top);
            }

            var child = Child("Cliff Face");
            // The child sits at the first outline point, and every point is stored relative to it
            // through InverseTransformPoint.
            child.transform.position = World(cap[0]);
            var volume = child.AddComponent<HeightVolume>();
            volume.shape = HeightVolume.Shape.Polygon;
            volume.points.Clear();
            volume.pointRises.Clear();
            for (int i = 0; i < cap.Count; i++)
            {
                volume.points.Add(child.transform.InverseTransformPoint(World(cap[i])));
                // Pixel rises become world units and are divided by the vertical scale, cancelling
                // the scale that the transform applies again.
                volume.pointRises.Add(rises[i] * Pixel / up);
            }
            volume.openings.Clear();
            volume.roof = HeightVolume.RoofShape.Flat;
            // The top is kept at least one pixel tall.
            volume.height = Mathf.Max(1f, top) * Pixel / up;
            volume.seenAs = HeightVolume.SeenAs.Shape;
            volume.selfShadow = false;
            volume.shadesFrontOnly = !Away;
            volume.material = HitMaterial.Stone;
            // MarkChanged comes after every setting is filled in.
            volume.MarkChanged();
        }

        //--- Walking off a lip clears its landing --------------------------------------------

        /// <summary>
        /// Whether walking from a point in a direction drops off a ledge; if so, where the walker
        /// lands and how far it falls.
        /// </summary>
        public static bool LedgeDrop(Vector2 at, Vector2 wants, out Vector2 land, out float from)
        {
            // These defaults are what the caller gets whenever the result is false.
            land = at;
            from = 0f;
            // Movement with a length under 0.2 never triggers a drop.
            if (wants.sqrMagnitude < 0.04f)
                return false;

            // The first cliff that qualifies decides the result, so overlapping ledges are
            // resolved by their order in All.
            foreach (var cliff in All)
            {
                if (cliff == null || !cliff.IsLedge || !cliff.dropsDown || cliff._foot == null || !cliff._bounds.Contains(at))
                    continue;
                //Only walking toward the drop counts.
                if (cliff.Away ? wants.y < 0.55f * wants.magnitude : wants.y > -0.55f * wants.magnitude)
                    continue;
                // World position is turned into pixels relative to the cliff's anchor. x is then
                // the column within the cut.
                var p = at / Pixel - cliff._anchor;
                int x = Mathf.FloorToInt(p.x) - cliff._x0;
                // Faces under 10 pixels are too short to drop from.
                if (x < 0 || x >= cliff._w || cliff._foot[x] < 0 || cliff._face[x] < 10)
                    continue;

                if (cliff.Away)
                {
                    float bottom = cliff._y0 + cliff._foot[x];
                    // On a ledge facing away, the walker must be between 10 pixels below and 3
                    // above the foot row. It lands 6 pixels above the face's top.
                    if (p.y < bottom - 10f || p.y > bottom + 3f)
                        continue;
                    float above = bottom + cliff._face[x] + 6f;
                    land = cliff.World(p.x, above);
                    from = (p.y - above) * Pixel;
                    return true;
                }

                // Example: _y0 0, foot 10 and face 20 put the lip at 30, so p.y from 27 to 40
                // qualifies. The landing is row 4, and from is (p.y - 4) * Pixel, so p.y = 30
                // gives 26 * Pixel.
                float lip = cliff._y0 + cliff._foot[x] + cliff._face[x];
                if (p.y < lip - 3f || p.y > lip + 10f)
                    continue;
                float below = cliff._y0 + cliff._foot[x] - 6f;
                land = cliff.World(p.x, below);
                from = (p.y - below) * Pixel;
                return true;
            }
            return false;
        }

        /// <summary>Whether a world point is inside the faced span of any ledge.</summary>
        public static bool InLedge(Vector2 at, float spared = 0f) => InLedge(at, spared, false);

        /// <summary>Whether a world point is behind what any ledge shows.</summary>
        public static bool BehindLedge(Vector2 at, float spared = 0f) => InLedge(at, spared, true);

        static bool InLedge(Vector2 at, float spared, bool seen)
        {
            foreach (var cliff in All)
            {
                if (cliff == null || !cliff.IsLedge || cliff._foot == null || !cliff._bounds.Contains(at))
                    continue;
                // The point and spared are both turned into pixels, and the point is made relative
                // to the cut before Hidden tests its column. Any one cliff hiding it is enough.
                var p = at / Pixel - cliff._anchor;
                if (cliff.Hidden(p.x - cliff._x0, p.y - cliff._y0, spared / Pixel, seen))
                    return true;
            }
            return false;
        }

        static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            // A clamped smoothstep: 0 maps to 0, 0.5 to 0.5 and 1 to 1, with flat ends.
            return x * x * (3f - 2f * x);
        }

        //Rounds the heights of each piece off at its rim and records the slopes and creases
        //the shading reads.
        void Rounded()
        {
            // Both outputs are reset first. With no stone they stay null, and the facing helpers
            // index _slopeX and _slopeY, which only this method fills.
            _crease = null;
            _slopeX = _slopeY = null;
            if (stone == Stone.None)
                return;

            int n = _label.Length;
            var solid = new int[n];
            var piece = new int[n];
            var inside = new bool[n];
            int pieces = 0;
            for (int i = 0; i < n; i++)
            {
                solid[i] = _label[i] != 0 ? 1 : 0;
                inside[i] = _label[i] != 0;
            }
            // Flood is started from each solid cell that has no piece yet, with the next piece
            // number starting from 1. piece then holds the connected piece of each cell, with 0
            // for empty.
            for (int i = 0; i < n; i++)
                if (solid[i] == 1 && piece[i] == 0)
                    Flood(i, 1, solid, piece, ++pieces, null);

            var rim = new float[n];
            // rim is filled by Chamfer from the solid mask. Below it is read as a distance-like
            // value against ease, lowering the rock near its edge.
            Chamfer(inside, true, rim);
            var shaped = new float[n];
            for (int i = 0; i < n; i++)
                shaped[i] = _high[i];

            if (stone == Stone.Limestone)
                shaped = Blurred(shaped, piece, 4);
            else
            {
                var core = new bool[n];
                for (int i = 0; i < n; i++)
                {
                    int label = _label[i];
                    int x = i % _w;
                    int y = i / _w;
                    // A core cell has all four neighbours carrying the same label and is not on
                    // the grid border. crease is therefore measured from the seams between labels
                    // and from the outer rim.
                    core[i] = label != 0 && x > 0 && x < _w - 1 && y > 0 && y < _h - 1
                        && _label[i - 1] == label && _label[i + 1] == label
                        && _label[i - _w] == label && _label[i + _w] == label;
                }
                var crease = new float[n];
                Chamfer(core, true, crease);
                _crease = crease;
                for (int i = 0; i < n; i++)
                {
                    int label = _label[i];
                    if (label == 0)
                        continue;
                    float soften = Mathf.Clamp(_tall[label] * 0.35f, 4f, 12f);
                    // Near a seam the height dips by a share of the piece's tall value, and the
                    // dip fades over soften cells. Example: Andesite with tall 20 gives soften 7,
                    // so a cell on the seam loses 3.6, and one 7 or more cells in loses nothing.
                    shaped[i] -= _tall[label] * (stone == Stone.Granite ? Climbs : stone == Stone.Andesite ? 0.18f : 0.14f) * (1f - Smooth(crease[i] / soften));
                }
            }

            for (int i = 0; i < n; i++)
            {
                if (_label[i] == 0)
                    continue;
                float ease = Mathf.Clamp(shaped[i] * 0.3f, 3f, 9f);
                // The height is scaled from 0.78 at the rim up to 1 once rim reaches ease, and
                // never falls below 2. Example: shaped 20 gives ease 6, so a rim cell becomes 16
                // and a cell 6 in stays 20.
                _high[i] = Mathf.Max(2, Mathf.RoundToInt(shaped[i] * Mathf.Lerp(0.78f, 1f, Smooth(rim[i] / ease))));
            }

            var slopeX = new float[n];
            var slopeY = new float[n];
            for (int i = 0; i < n; i++)
            {
                int p = piece[i];
                if (p == 0)
                    continue;
                int x = i % _w;
                int y = i / _w;
                int here = _high[i];
                // Central differences are taken only inside the piece. A neighbour from another
                // piece or off the grid is replaced by the cell's own height, so a slope never
                // reaches across a seam.
                int left = x > 0 && piece[i - 1] == p ? _high[i - 1] : here;
                int right = x + 1 < _w && piece[i + 1] == p ? _high[i + 1] : here;
                int down = y > 0 && piece[i - _w] == p ? _high[i - _w] : here;
                int up = y + 1 < _h && piece[i + _w] == p ? _high[i + _w] : here;
                slopeX[i] = (right - left) * 0.5f;
                slopeY[i] = (up - down) * 0.5f;
            }
            // The slopes are blurred over 3 cells within their piece, which removes the steps from
            // the integer heights.
            _slopeX = Blurred(slopeX, piece, 3);
            _slopeY = Blurred(slopeY, piece, 3);
        }

        static float Lit(Vector3 facing)
        {
            float raw = Vector3.Dot(facing.normalized, Light);
            // The dot product d maps to 0.6 + 1.5 * (d + 1), so d = 1 gives 3.6 and d = -1 gives
            // 0.6.
            return 0.6f + 3f * (raw * 0.5f + 0.5f);
        } // positive is lighter

        Vector3 TopFacing(int i, int wx, int wy)
        {
            // The top faces up (z = 1) and tilts against the stored slope, with each tilt held to
            // 1.5 either way. The noise then adds a small wobble keyed to the world pixel.
            var f = new Vector3(
                -Mathf.Clamp(_slopeX[i] * 0.25f, -1.5f, 1.5f),
                -Mathf.Clamp(_slopeY[i] * 0.25f, -1.5f, 1.5f),
                1f);
            f.x += (Noise(wx / 6f, wy / 5f, seed + 131) - 0.5f) * 0.5f;
            f.y += (Noise(wx / 7f, wy / 6f, seed + 137) - 0.5f) * Fringe;
            return f;
        }

        Vector3 FaceFacing(int i, int wx, int up)
        {
            // A face points along -y and leans sideways against its slope. Its z comes from Bulge,
            // so the banding tilts the face up or down.
            var f = new Vector3(-Mathf.Clamp(_slopeX[i] * 0.12f, -1.5f, 1.5f), -1f, 0f);
            f.x += (Noise(wx / 7f, up / 6f, seed + 131) - 0.5f) * 0.9f;
            f.y += (Noise(wx / 11f, up / 9f, seed + 137) - 0.5f) * Fringe;
            f.z += Bulge(wx, up);
            return f;
        }

        //Where a face has ridges of its own, so the curve rides over different
        //ground on the way up rather than repeating the same profile every layer.
        float Bulge(int wx, int up)
        {
            // Rise / tall lies in [0, 1), so the bulge runs from -0.5 to 0.5 times a per-stone
            // factor. Limestone gets 0 and no bulge.
            return (Rise(wx, up, out float tall) / tall - 0.5f) * (stone == Stone.Granite ? 1.4f : stone == Stone.Andesite ? 0.9f : stone == Stone.Sandstone ? 0.6f : 0f);
        }

        float Rise(int wx, int up, out float tall)
        {
            if (stone == Stone.Andesite)
            {
                tall = 8f + 9f * Noise(wx / 23f, up / 31f, seed + 139);
                float r = up + (Noise(wx / 13f, up / 20f, seed + 71) - 0.5f) * 12f;
                // r - floor(r / tall) * tall stays in [0, tall) even for negative r: r = -3 with
                // tall 9 gives 6. The noise shifts the band edges so the layers don't run level.
                return r - Mathf.Floor(r / tall) * tall;
            }

            // Except for Andesite, the band height depends only on the column: Granite varies with
            // the column, Sandstone is fixed at 6 and the rest at 9.
            tall = stone == Stone.Granite ? 14f + 6f * Noise(wx / ViewReach, 0.5f, seed + 139)
                 : stone == Stone.Sandstone ? 6f
                 : 9f;
            float v = up + (Noise(wx / (stone == Stone.Granite ? 19f : stone == Stone.Sandstone ? 31f : 23f), 0.5f, seed + 71) - 0.5f) * (stone == Stone.Granite ? 10f : stone == Stone.Sandstone ? 4f : 6f);
            return v - Mathf.Floor(v / tall) * tall;
        }

        //Where the nearest knob of the scattering is and how far the two nearest ones
        //are apart, so every pass can edge toward one knob and away from its twin.
        void Knob(float u, float v, out Vector2 off, out float edge, out int id)
        {
            int bx = Mathf.FloorToInt(u), by = Mathf.FloorToInt(v);
            float best = 9f, second = 9f;
            off = Vector2.zero;
            id = 0;
            // Each cell of the 3x3 neighbourhood holds one jittered point, and the nearest and
            // second-nearest distances are tracked.
            for (int oy = -1; oy <= 1; oy++)
                for (int ox = -1; ox <= 1; ox++)
                {
                    int cx = bx + ox, cy = by + oy;
                    var at = new Vector2(
                        cx + 0.1f + 0.8f * Roll(cx, cy, seed + 151),
                        cy + 0.1f + 0.8f * Roll(cx, cy, seed + 157));
                    var d = new Vector2(u, v) - at;
                    float m = d.magnitude;
                    if (m < best)
                    {
                        second = best;
                        best = m;
                        off = d;
                        // id is built from the cell of the nearest point, so every pixel around
                        // one knob gets the same rolls.
                        id = cx * 7919 + cy * 104729;
                    }
                    else if (m < second)
                        second = m;
                }
            // edge is small along the border between two knobs, which is what the callers darken
            // as joints.
            edge = second - best;
        }

        //One of the five greens, shifting toward the next with how far off the noise
        //has drifted by each pixel, so a patch fades instead of snapping between them.
        Color32 Greened(float tone, int sx, int sy)
        {
            tone = Mathf.Clamp(tone, 0f, 4f);
            int lower = Mathf.FloorToInt(tone);
            float n = Noise(sx / 1.7f, sy / 1.7f, seed + 181);
            // The fraction of the tone is dithered against noise. Example: tone 2.3 picks green 3
            // where the noise is below 0.3, and green 2 elsewhere.
            int pick = tone - lower > n ? lower + 1 : lower;
            // The cap at 4 covers a tone of exactly 4, so Greens needs five entries.
            return Greens[Mathf.Min(4, pick)];
        }

        Color32 RoundFace(int i, int wx, int up, int sy, float damp, float lean = 0f)
        {
            var f = FaceFacing(i, wx, up);
            // lean tilts the normal upward and cuts the hollow shading by the same share.
            float pat = FaceGrain(wx, up) - Hollow(i, up) * (1f - lean) - 0.5f;
            float edge = 1f;
            f.z += lean * 1.6f;

            if (stone == Stone.Andesite)
            {
                float bx = wx / 8f + (Noise(wx / 13f, up / 11f, seed + 271) - 0.5f) * 1.6f;
                float by = up / 7f + (Noise(wx / 11f, up / 13f, seed + 273) - 0.5f) * 1.6f;
                // Andesite breaks the face into blocks on a warped grid of about 8 by 7 pixels,
                // each tilted by its own rolls. Joints darken by 1.6 within 0.07 of an edge and by
                // 0.5 within 0.16.
                Knob(bx, by, out var off, out edge, out int id);
                f.x += off.x * 1.6f + (Roll(id, 1, seed + 275) - 0.5f) * 1.1f;
                f.z += off.y * 1.8f + (Roll(id, 2, seed + 277) - 0.5f) * 0.9f;
                pat -= edge < 0.07f ? 1.6f : edge < 0.16f ? 0.5f : 0f;

                //Scattered vesicles, darkest on their upper half with a lit rim below.
                Knob(wx / 4.5f + 0.37f, up / 3.6f, out var pit, out _, out int pid);
                float size = 0.2f + Roll(pid, 3, seed + 279) * Climbs;
                // Only some knobs become vesicles. The pit is squashed vertically, its upper part
                // is darkened by 2.6 and its lower part by 1.3, and a thin rim below it is
                // lightened.
                if (Roll(pid, 4, seed + 281) < 0.3f + Noise(wx / 21f, up / 17f, seed + 283) * 0.25f)
                {
                    float reach = new Vector2(pit.x, pit.y * 0.85f).magnitude;
                    if (reach < size)
                        pat -= pit.y > -size * 0.35f ? 2.6f : 1.3f;
                    else if (reach < size + 0.12f && pit.y < 0f)
                        pat += 0.6f;
                }

                // Where the warped noise lies within 0.025 of 0.5, a dark vein is drawn. edge is
                // set to 0 so the greening rule for edges applies along it.
                if (Mathf.Abs(Noise(wx / 16f + (Noise(wx / 7f, up / 30f, seed + 285) - 0.5f) * Fringe, up / 45f, seed + 287) - 0.5f) < 0.025f)
                {
                    pat -= 2.2f;
                    edge = 0f;
                }
            }

            if (stone == Stone.Limestone)
            {
                float bx = wx / 9f + (Noise(wx / 17f, up / 17f, seed + 163) - 0.5f) * 1.4f;
                float by = up / 12f + (Noise(wx / 13f, up / 19f, seed + 167) - 0.5f) * 1.4f;
                // Limestone uses small blocks of about 9 by 12 pixels inside larger ones at 2.6
                // and 2.2 times that size. The larger blocks add their own tilt and a dark seam
                // where their edge is under 0.05.
                Knob(bx, by, out var off, out edge, out int id);
                f.x += off.x * 1.3f + (Roll(id, 1, seed + 171) - 0.5f) * 0.8f;
                f.z += off.y * 1.5f + (Roll(id, 2, seed + 173) - 0.5f) * 0.6f;
                pat -= edge < 0.08f ? 1.8f : edge < 0.2f ? 0.7f : 0f;

                Knob(bx / 2.6f, by / 2.2f, out _, out float bigEdge, out int bid);
                f.x += (Roll(bid, 3, seed + 175) - 0.5f) * 1.2f;
                f.z += (Roll(bid, 4, seed + 177) - 0.5f) * 0.8f;
                if (bigEdge < 0.05f)
                {
                    pat -= 2.2f;
                    edge = 0f;
                }
            }

            pat += Lit(f);
            float green = Noise(wx / 13f, up / 9f, seed + 161) + overgrown * 0.35f + damp * 0.25f;
            if (overgrown > 0f)
            {
                // A face greens where it turns upward and the green value is high, or along a
                // joint with a lower bar. Other stones keep edge at 1, so for them only the first
                // case can apply.
                if ((f.normalized.z > 0.3f && green > 0.78f) || (edge < 0.1f && green > 0.66f))
                    return Greened(pat - 0.3f, wx, sy);
            }
            return Toned(pat, wx, sy);
        }

        Color32 RoundTop(int i, int wx, int wy, int sy, float damp)
        {
            var f = TopFacing(i, wx, wy);
            // Hollow gets an up of -1, so a top is darkened only in its creases and not by the
            // foot term.
            float pat = TopGrain(wx, wy) - Hollow(i, -1);

            if (stone == Stone.Limestone)
            {
                float bx = wx / 7f + (Noise(wx / 15f, wy / 11f, seed + 163) - 0.5f) * 1.2f;
                float by = wy / 5f + (Noise(wx / 11f, wy / 13f, seed + 167) - 0.5f) * 1.2f;
                Knob(bx, by, out var off, out float edge, out _);
                f.x += off.x * 0.9f;
                f.y += off.y * 0.9f;
                pat -= edge < 0.08f ? 1.5f : edge < 0.18f ? 0.5f : 0f;
            }
            else if (stone == Stone.Andesite)
            {
                Knob(wx / 6f + (Noise(wx / 13f, wy / 9f, seed + 271) - 0.5f) * 1.2f, wy / 4.5f, out var off, out float edge, out _);
                f.x += off.x * 1.1f;
                f.y += off.y * 1.1f;
                pat -= edge < 0.07f ? 1.4f : 0f;

                Knob(wx / 4f, wy / 3f, out var pit, out _, out int pid);
                // On Andesite tops, some knobs become small pits, darker on their upper side.
                if (Roll(pid, 4, seed + 281) < 0.2f && pit.magnitude < 0.25f)
                    pat -= pit.y > -0.08f ? 2.2f : 1f;
            }

            pat += Lit(f);
            float green = Noise(wx / 12f, wy / 8f, seed + 179) + overgrown * 0.5f + damp * 0.3f;
            if (overgrown > 0f && green > 0.8f)
                return Greened(pat - 0.2f, wx, sy);
            // Sparse lichen speckles appear where noise passes 0.9, a little more often with
            // overgrown. Lichen is indexed by the stone's enum value.
            if (Noise(wx / 9f, wy / 6f, seed + 107) > 0.9f - overgrown * 0.05f)
                return Lichen[(int)stone];
            return Toned(pat, wx, sy);
        }

        //Darkening in creases and, on a face, near its foot.
        float Hollow(int i, int up)
        {
            // The crease term reaches 0.6 at a seam and fades over 4 cells. The foot term reaches
            // 0.9 at the foot and fades over 14 rows. With neither crease nor height, the total is
            // 1.5.
            return (_crease != null ? (1f - Smooth(_crease[i] / 4f)) * 0.6f : 0f)
                + (up >= 0 ? (1f - Smooth(up / 14f)) * 0.9f : 0f);
        }

        //A box blur that only mixes cells of the same piece, rows first, then columns.
        float[] Blurred(float[] high, int[] piece, int reach)
        {
            int n = high.Length;
            var rows = new float[n];
            var result = new float[n];
            for (int y = 0; y < _h; y++)
                for (int x = 0; x < _w; x++)
                {
                    int i = y * _w + x;
                    int p = piece[i];
                    // Cells outside any piece are skipped and stay 0 in the result. For the rest,
                    // the cell itself always counts, so count is never 0.
                    if (p == 0)
                        continue;
                    float sum = 0f;
                    int count = 0;
                    for (int j = Mathf.Max(0, x - reach); j <= Mathf.Min(_w - 1, x + reach); j++)
                        if (piece[y * _w + j] == p)
                        {
                            sum += high[y * _w + j];
                            count++;
                        }
                    rows[i] = sum / count;
                }

            // The column pass reads the row averages, which makes the whole blur a separable box
            // of side 2 * reach + 1.
            for (int y = 0; y < _h; y++)
                for (int x = 0; x < _w; x++)
                {
                    int i = y * _w + x;
                    int p = piece[i];
                    if (p == 0)
                        continue;
                    float sum = 0f;
                    int count = 0;
                    for (int j = Mathf.Max(0, y - reach); j <= Mathf.Min(_h - 1, y + reach); j++)
                        if (piece[j * _w + x] == p)
                        {
                            sum += rows[j * _w + x];
                            count++;
                        }
                    result[i] = sum / count;
                }
            return result;
        }

        //The ground's pixel at a world pixel: one of the sheet's 32-pixel tiles, picked per tile cell.
        Color32 GroundAt(Cut ground, int wx, int wy)
        {
            // Without a tile sheet, the pixel comes from Tile.
            if (_tiles == null)
                return Tile(ground, wx, wy);
            int variants = Mathf.Max(1, _tiles.w / 32);
            int tx = Mathf.FloorToInt(wx / 32f);
            int ty = Mathf.FloorToInt(wy / 32f);
            // Flooring before hashing keeps negative coordinates in their own tile cell. The hash
            // of the cell picks one of the variants laid side by side in the sheet.
            int pick = (int)(Fence.Hash((uint)(tx * 73856093 ^ ty * 19349663)) % (uint)variants);
            // The double modulo wraps negative values into 0 to 31: wx = -5 gives 27. Only the
            // sheet's first 32 rows are read.
            int u = (wx % 32 + 32) % 32;
            int v = (wy % 32 + 32) % 32;
            return _tiles.At(pick * 32 + u, v);
        }
    }
}
