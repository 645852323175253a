/*
 * Renders a building's outside view into a Picture. Framed sizes the canvas and the field
 * rectangle, and Prepared then runs the setup steps in a fixed order. Outside fills the canvas in
 * passes: first the solids on their own, then worked ground, then the area beneath buildings in
 * the under list. After that one main scan draws talus, shell faces, hay, yards, roof and floor
 * tops, and finally Marked, Edged and Tinted run on the finished picture. Each pixel is placed at
 * its ground row plus a rounded height, and the per-column variable lowest stops rows that were
 * already filled from being drawn again. The quoin helpers turn a corner distance and a
 * deterministic Roll seed into stone courses and stone lengths.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WorldLight;

namespace Environment
{
    public partial class Building : MonoBehaviour
    {
        /// <summary>
        /// Colour of one side-face pixel of a solid at picture row y, for a solid standing on
        /// ground row gy. For a dormer, outward is the pixel's offset from the centre line, inX
        /// runs 0..wide across the front and inY is the gable's height at that column. Example with
        /// wide 16 and face 12: the window covers inX 4..11 and vertical 3..9, with a one-pixel
        /// DarkWood frame.
        /// </summary>
        Color32 SolidFace(Solid solid, int x, int gy, int y, bool roofed, float roofHigh, int which, byte flags)
        {
            switch (solid.kind) {
                case Make.Dormer: {
                    float outward = x + 0.5f - solid.cx;
                    // Columns beyond the dormer's half-width show the roof they sit on, or
                    // DarkWood when there is no roof.
                    if (Mathf.Abs(outward) > solid.wide * 0.5f) return roofed ? RoofAt(x, gy, y, which, flags) : DarkWood;
                    // When the dormer stands on a roof, height is counted from the roof surface,
                    // so every vertical test below is relative to the dormer's own base.
                    int vertical = y - (gy + Mathf.RoundToInt(roofed ? roofHigh : 0f));
                    float inX = outward + solid.wide * 0.5f;
                    float inY = solid.face + (solid.wide * 0.5f - Mathf.Abs(outward));
                    // The top two pixels under the sloping gable edge give the DarkWood outline.
                    if (vertical >= inY - 2f) return DarkWood;
                    // A two-pixel beam band sits on top of the front wall, at rows face and
                    // face+1.
                    if (vertical >= solid.face && vertical < solid.face + 2)
                        return Tile(Take(BuildingArt.Beam), inX, vertical - solid.face + 2, false);
                    int width = solid.wide - 8, height = solid.face - 5;
                    float localX = inX - 4f; int localY = vertical - 3;
                    if (localX >= 0f && localX < width && localY >= 0 && localY < height) {
                        bool edge = localX < 1f || localX >= width - 1 || localY < 1 || localY >= height - 1;
                        if (edge) return DarkWood;
                        if (solid.glass) {
                            // Muntins cross at the centre column and the centre row, and a
                            // diagonal stripe where localX is close to localY gives the glass a
                            // glint.
                            bool muntin = Mathf.FloorToInt(localX) == width / 2 || localY == height / 2;
                            bool highlight = Mathf.Abs(localX - localY) < 1.2f;
                            return muntin ? Muntin : highlight ? GlassLit : Glass;
                        }
                        // Without glass the opening shows darker planks split by a centre gap, so
                        // it reads as a pair of shutters.
                        return Mathf.FloorToInt(localX) == width / 2 ? Gap
                            : Shade(Tile(Take(BuildingArt.Planks), inX, vertical, true), 0.8f);
                    }
                    // The left half (outward < 0) is shaded lighter than the right, as with the
                    // dormer top in SolidTop.
                    return Shade(Tile(Take(BuildingArt.Planks), inX, vertical, true), outward < 0 ? 0.96f : 0.86f);
                }
                case Make.Chimney:
                    // The first 6 columns from the chimney's left edge are lighter than the rest,
                    // giving a lit side.
                    return Shade(Tile(Take(BuildingArt.Brick), x, y - gy, true), x - solid.x0 < 6 ? 0.9f : 0.75f);
                case Make.Pole: {
                    // up counts rows down from the pole's top, so the first two rows are gilt and,
                    // for a spike, rows 2 and 3 are brightened iron.
                    float up = gy + solid.top - y;
                    if (up < 2f) return Gilt;
                    if (solid.spike) return up < 4f ? Shade(Iron, 1.4f) : Iron;
                    // Only the pole's leftmost column is lit wood.
                    return x == solid.x0 ? LitWood : DarkWood;
                }
                case Make.Stairs:
                    return Shade(Tile(Take(BuildingArt.Plinth), x, y - gy + 3, false), 0.8f);
            }
            return Line;
        }

        /// <summary>
        /// Colour of a solid's top pixel at column x, ground row gy. Solids that fall to the
        /// default case draw as Line, both here and in SolidFace.
        /// </summary>
        Color32 SolidTop(Solid solid, int x, int gy)
        {
            switch (solid.kind) {
                case Make.Dormer: {
                    Cut roof = Roofed(out Cut pole);
                    float outward = x + 0.5f - solid.cx;
                    // Within one pixel of the dormer's centre line the ridge uses the pole cut,
                    // and the half with positive outward is darkened.
                    if (Mathf.Abs(outward) < 1f) return Tile(pole, gy, 3f, false);
                    Color32 lit = Tile(roof, x, gy, false);
                    return outward > 0f ? Shade(lit, 0.76f) : lit;
                }
                case Make.Chimney: {
                    int along = x - solid.x0, across = gy - solid.y0;
                    // A one-pixel rim around the chimney footprint is capped with brighter plinth,
                    // and the inside is soot, so the top reads as an open flue.
                    bool inside = along >= 1 && along < solid.x1 - solid.x0 - 1
                        && across >= 1 && across < solid.y1 - solid.y0 - 1;
                    return inside ? Soot : Shade(Tile(Take(BuildingArt.Plinth), x, 4f, false), 1.1f);
                }
                case Make.Pole:
                    return Shade(Gilt, 1.2f);
                case Make.Stairs:
                    return Shade(Tile(Take(BuildingArt.FloorFlags), x, gy, true), 1.05f);
            }
            return Line;
        }

        /// <summary>
        /// Works out the ground-row frame and the extra headroom, up, above the picture. It also
        /// stores the field rectangle, which is the frame widened by 3 px on every side, so width
        /// and height each grow by 6.
        /// </summary>
        void Framed(out int x0, out int y0, out int x1, out int y1, out int up)
        {
            int pad = _eave + 2;
            int work = WorkReach();
            // Stairs can reach farther than the worked ground. A run of steps*tread+2 wins when it
            // is longer.
            foreach (Solid solid in _solids) if (solid.kind == Make.Stairs) work = Mathf.Max(work, solid.steps * solid.tread + 2);
            Vector2 low = _top.low, high = _top.high;
            foreach (Shell shell in _shells) {
                low = Vector2.Min(low, shell.poly.low);
                high = Vector2.Max(high, shell.poly.high);
            }
            // The frame is the union of the top polygon and every shell polygon, padded by the
            // eave plus 2 and by the working reach.
            x0 = Mathf.FloorToInt(low.x) - pad - work;
            x1 = Mathf.CeilToInt(high.x) + pad + work;
            // The bottom edge also moves down by the deepest depth converted to pixels plus one
            // row. The top edge gets padding only.
            y0 = Mathf.FloorToInt(low.y) - pad - work - Mathf.CeilToInt(Deepest() / Pixel) - 1;
            y1 = Mathf.CeilToInt(high.y) + pad;
            // Headroom is the wall top plus 24, plus either the field slope over its deepest point
            // with a pole, the scaled roof rise, or a merlon height. Hoarded is added when there
            // are flag poles or a finial.
            up = _wallTop + 24
                + (_field != null ? Mathf.CeilToInt(_slope * TopDeepest()) + PoleTall
                    : _roofed ? Mathf.CeilToInt(_volume.roofRise * _scale) : Merlon)
                + (flagPoles > 0 || finial ? Hoarded : 0);
            _fx0 = x0 - 3; _fy0 = y0 - 3; _fw = x1 - x0 + 6; _fh = y1 - y0 + 6;
            _fieldH = null; _fieldRun = null; _fieldFlags = null;
        }

        /// <summary>
        /// Runs setup in order: the field (only when drawing is true), placement, mapping into the
        /// given frame, and then quoins.
        /// </summary>
        void Prepared(int x0, int y0, int x1, int y1, bool drawing = true)
        {
            if (drawing) Fielded();
            Placed();
            Mapped(x0, y0, x1, y1);
            Quoined();
        }

        /// <summary>
        /// Rebuilds each shell's quoined list from scratch. When quoins are off or walkedOn is
        /// false, every list is left empty.
        /// </summary>
        void Quoined()
        {
            foreach (Shell shell in _shells) {
                shell.quoined.Clear();
                if (!quoins || !walkedOn) continue;
                foreach ((Vector2 at, Vector2 faces) corner in shell.outer)
                    if (!Against(corner.at)) shell.quoined.Add(corner);
            }
        }

        /// <summary>
        /// Returns the distance to the nearest quoin corner and sets which side it lies on and a
        /// seed for its stones. Returns float.MaxValue when quoins are off, with before false and
        /// which 0. When walkedOn is true, the distance is measured in the plane from the shared
        /// _at point.
        /// </summary>
        float Quoin(Shell shell, float u, out bool before, out int which)
        {
            float best = float.MaxValue; before = false; which = 0;
            if (!quoins) return best;
            if (walkedOn) {
                foreach ((Vector2 at, Vector2 faces) corner in shell.quoined) {
                    Vector2 at = corner.at, faces = corner.faces;
                    float d = Vector2.Distance(_at, at);
                    // The seed, round(x)*7 + round(y)*13, depends only on where the corner is, so
                    // a given corner always draws the same stones.
                    if (d < best) { best = d; before = Vector2.Dot(_at - at, faces) < 0f; which = Mathf.RoundToInt(at.x) * 7 + Mathf.RoundToInt(at.y) * 13; }
                }
                return best;
            }
            float perim = shell.poly.Perimeter;
            for (int c = 0; c < shell.corners.Count; c++) {
                // Signed wrap-around distance along the perimeter. With perim 100, a corner at 95
                // and u 3: Repeat(3-95+50, 100) = 58, and 58-50 = 8, so u lies 8 past the corner
                // and before is false.
                float d = Mathf.Repeat(u - shell.corners[c] + perim * 0.5f, perim) - perim * 0.5f;
                // which is set to c+1, so corner indices used as seeds start at 1 rather than 0.
                if (Mathf.Abs(d) < best) { best = Mathf.Abs(d); before = d < 0f; which = c + 1; }
            }
            return best;
        }

        /// <summary>
        /// Finds which stone course row v falls in, stacking courses upward from row from. Each
        /// course is 8 + floor(Roll*4) rows tall and its seed depends only on which and the course
        /// index. Returns -1 below from, or after 400 courses. Example: with courses 9 and 10 tall,
        /// v = from+19 falls at the start of course 2 with dv 0.
        /// </summary>
        int QuoinCourse(int v, int @from, int which, out int dv, out int tall)
        {
            dv = 0; tall = 0;
            if (v < @from) return -1;
            int top = @from;
            for (int c = 0; c < 400; c++) {
                tall = 8 + Mathf.FloorToInt(Roll(which, c, 131) * 4f);
                if (v < top + tall) { dv = v - top; return c; }
                top += tall;
            }
            return -1;
        }

        /// <summary>
        /// Length of the quoin stone at row v, counted out from the corner. Returns 0 when v has no
        /// course. Courses alternate long (11 + floor(Roll*5)) and short (6 + floor(Roll*3)). The
        /// before flag flips the parity, so the two faces of a corner interlock.
        /// </summary>
        float QuoinEnd(int v, int @from, int which, bool before, out int c, out int dv, out int tall)
        {
            c = QuoinCourse(v, @from, which, out dv, out tall);
            if (c < 0) return 0f;
            float length = ((c + (before ? 1 : 0)) & 1) == 0
                ? 11f + Mathf.Floor(Roll(which, c, 133) * 5f)
                : 6f + Mathf.Floor(Roll(which, c, 135) * 3f);
            // When the roll falls below 0.22, a row is one pixel shorter, which roughens the
            // stone's edge.
            if (Roll(which * 31 + c, dv + (before ? 50 : 0), 137) < 0.22f) length -= 1f;
            // The bottom two rows and the top two rows of a course may be trimmed: by 2 on the
            // outermost row and by 1 on the next. This rounds the stone's ends.
            if (dv <= 1 || dv >= tall - 1)
                if (Roll(which * 17 + c, (dv > 1 ? 1 : 0) + (before ? 2 : 0), 139) < 0.55f)
                    length -= dv == 0 || dv == tall - 1 ? 2f : 1f;
            return length;
        }

        /// <summary>
        /// Draws the full outside picture for the frame from Framed. The canvas is taller by up so
        /// that heights can rise above the frame.
        /// </summary>
        Picture Outside(int x0, int y0, int x1, int y1, int up)
        {
            Picture picture = new Picture(x0, y0, x1 - x0, y1 - y0 + up);
            Cut band = Take(BuildingArt.Band);
            Cut floor = Take(BuildingArt.Floor);
            // Floors use planks unless the wall in use is stone. That wall is the upper wall when
            // upperFrom is above 0.01.
            Cut plank = !Stone(upperFrom > 0.01f ? upperWall : wall) ? Take(BuildingArt.FloorPlanks) : floor;
            bool[] inside = new bool[_shells.Count];
            _fronts.Clear();
            // Solid-only pass: in each column, every solid pixel raises a face from its ground
            // row, or from just above the previous top, to land, then caps it. lowest is reset on
            // any gap.
            for (int x = x0; x < x1; x++) {
                int lowest = int.MinValue;
                for (int y = y0; y < y1; y++) {
                    Solid solid = SolidAt(x, y, out float high, true);
                    if (solid == null) { lowest = int.MinValue; continue; }
                    int land = y + Mathf.RoundToInt(high);
                    for (int f = lowest == int.MinValue ? y : lowest + 1; f < land; f++)
                        picture.Put(x, f, SolidFace(solid, x, y, f, false, 0f, -1, 0), y, Is.Steps, -1, 0f, 0);
                    picture.Put(x, land, SolidTop(solid, x, y), y, Is.Steps, -1, 0f, 0);
                    lowest = land;
                }
            }
            // Worked ground is drawn after the solids, so at any pixel where WorkedAt reports
            // worked ground, its colour replaces what the solid pass put there.
            if (WorkReach() > 0)
                for (int x = x0; x < x1; x++)
                    for (int y = y0; y < y1; y++)
                        if (WorkedAt(x, y, out Color32 swept))
                            picture.Put(x, y, swept, y, Is.Steps, -1, 0f, 0);
            int strips = _field != null ? _field.polys.Count - 1 : 0;
            bool[] yard = new bool[strips];
            int[] upto = null;
            // upto and _underBack hold one slot per under-building per column and start at
            // int.MinValue. Rows from the lowest under-base up to y0 are processed first, so holes
            // below the frame are recorded before the main scan.
            if (_under.Count > 0) {
                upto = new int[_under.Count * picture.w];
                _underBack = new int[upto.Length];
                _underOf = new sbyte[picture.pixels.Length];
                _underAt = new RectInt(picture.x0, picture.y0, picture.w, picture.h);
                for (int i = 0; i < upto.Length; i++) upto[i] = _underBack[i] = int.MinValue;
                int low = y0;
                foreach (Building under in _under) low = Mathf.Min(low, Mathf.FloorToInt(under._low.y));
                for (int x = x0; x < x1; x++)
                    for (int y = low; y < y0; y++) Under(picture, x, y, upto);
            }
            // Main scan, column by column from y0 upward. inside and yard track entry into shells
            // and field strips, lowest is the highest pixel drawn so far, and body is the solid
            // last drawn in this column.
            for (int x = x0; x < x1; x++) {
                for (int i = 0; i < inside.Length; i++) inside[i] = false;
                for (int s = 0; s < strips; s++) yard[s] = false;
                bool walking = true;
                int lowest = int.MinValue, land = int.MinValue;
                Kind below = Kind.None;
                Solid body = null;
                for (int y = y0; y < y1; y++) {
                    float px = x + 0.5f, py = y + 0.5f;
                    bool grounded = Top(x, y, out float high, out Kind kind, out int which, out byte flags);
                    bool parapet = _front && walkedOn;
                    picture.seaming = Seam(px, py);
                    bool theirs = _neighbours.Count > 0 && OnTheirs(new Vector2(px, py - 1.5f));
                    bool excluded = _over.Count > 0 && Excluded(px, py);
                    Solid solid = SolidAt(x, y, out float solidHigh, false);
                    // Talus is drawn as a column from the row above the previous talus top up to
                    // this row's top. land then keeps it from being drawn again.
                    if (_talus > 0 && !excluded && !theirs && Talus(px, py, out float tall, out Vector2 faces)) {
                        int top = y + Mathf.RoundToInt(tall);
                        for (int f = land == int.MinValue ? y : land + 1; f <= top; f++)
                            picture.Put(x, f, TalusAt(x, f, tall, faces), y, Is.Top, -1, 0f, 0);
                        land = Mathf.Max(land, top);
                    } else land = int.MinValue;
                    for (int s = 0; s < _shells.Count; s++) {
                        bool owns = !excluded && _shells[s].poly.Inside(px, py);
                        // A shell face is drawn only on the row where the scan enters the shell on
                        // grounded, non-neighbour ground. The first such row in each column is
                        // recorded in _fronts.
                        if (owns && !inside[s] && grounded && kind != Kind.Theirs) {
                            if (walking) _fronts.Add(y);
                            walking = false;
                            if (!theirs) Face(picture, s, x, y, high, kind, which, flags, lowest, below, parapet);
                        }
                        // On the row where the scan leaves a post-walled lower or upper shell,
                        // PostsBack draws at y-1, the last row inside it.
                        bool posts = !owns && inside[s] && !excluded
                            && (_shells[s].wall == Wall.Posts)
                            && (_shells[s].kind == Storey.Lower || _shells[s].kind == Storey.Upper);
                        if (posts) PostsBack(picture, s, x, y - 1);
                        inside[s] = owns;
                    }
                    if (hay > 0.001f && !excluded && _base.Inside(px, py))
                        foreach (Shell s in _shells)
                            if (s.wall == Wall.Posts && s.kind == Storey.Lower) {
                                // The hay height is capped at the eaves for the last shell and at
                                // v1 for the others. Only the first post-walled lower shell is
                                // used.
                                int fill = Stacked(s, x, Mathf.Min(s.Last ? Mathf.RoundToInt(EavesAt(px, py)) : s.v1, Mathf.RoundToInt(EavesAt(px, py))));
                                picture.Put(x, y + s.v0 + fill, HayTop(x, y), y, Is.Top, -1, 0f, 0);
                                break;
                            }
                    if (upto != null) Under(picture, x, y, upto);
                    Shell shell0 = _shells[0];
                    // The ring between shell 0 and the base, for a plain or plinth first storey
                    // that is not battered, gets a brightened floor tile at height v1. Plinth
                    // doorways are left open.
                    if (!excluded && !shell0.battered && (shell0.kind == default(Storey) || shell0.kind == Storey.Plinth)
                        && shell0.poly.Inside(px, py) && !_base.Inside(px, py))
                        if (shell0.kind != Storey.Plinth || !AtDoor(px, py))
                            picture.Put(x, y + shell0.v1, Shade(Tile(floor, x, y, true), 1.08f), y, Is.Top, -1, 0f, 0);
                    for (int s = 0; s < strips; s++) {
                        bool now = _field.polys[s + 1].Inside(px, py);
                        // On the row where the scan enters a field strip over neighbour ground,
                        // holes are punched up through the full height.
                        if (now && !yard[s] && grounded && kind == Kind.Theirs)
                            for (int d = 0; d <= Mathf.RoundToInt(high); d++) picture.Hole(x, y + d, y, Is.Theirs);
                        yard[s] = now;
                    }
                    if (!grounded && solid == null) { lowest = int.MinValue; below = Kind.None; body = null; continue; }
                    // A solid wins when there is no ground here or when it stands higher than the
                    // ground.
                    bool solidWins = solid != null && (!grounded || solidHigh > high);
                    int land2 = y + Mathf.RoundToInt(solidWins ? solidHigh : high);
                    if (solidWins) {
                        // A solid that starts a column run (nothing drawn below it) is skipped.
                        if (lowest == int.MinValue) { below = Kind.None; body = null; continue; }
                        bool withRoof = grounded && kind == Kind.Roof;
                        // The solid's faces are drawn only where body differs from the solid,
                        // which is the first row of that solid in the column. Later rows of the
                        // same solid only fill in the roof beneath.
                        bool composite = body != solid;
                        for (int f = lowest + 1; f < land2; f++)
                            if (composite) picture.Put(x, f, SolidFace(solid, x, y, f, withRoof, high, which, flags), y, Is.Face, -1, 0f, 0);
                            else if (withRoof) picture.Put(x, f, RoofAt(x, y, f, which, flags), y, Is.Roof, -1, 0f, 0);
                        picture.Put(x, land2, SolidTop(solid, x, y), y, Is.Roof, -1, 0f, 0);
                        lowest = land2; below = Kind.Roof; body = solid;
                        continue;
                    }
                    body = null;
                    if (kind == Kind.Theirs) {
                        for (int f = lowest == int.MinValue ? land2 : lowest + 1; f <= land2; f++) picture.Hole(x, f, y, Is.Theirs);
                        lowest = land2; below = kind;
                        continue;
                    }
                    if (kind == Kind.Open) {
                        if (shaft) {
                            _top.Nearest(px, py, out float away, out _, out _);
                            picture.Put(x, land2, ShaftAt(x, y, away), y, Is.Top, -1, 0f, 0);
                        } else picture.Hole(x, land2, y, Is.Hole);
                        lowest = land2; below = kind;
                        continue;
                    }
                    // Height steps between the last top and this one are filled with roof pixels,
                    // with roofless inner faces (offset by _raise when the row below is open), or
                    // with a band that starts with a one-pixel Line.
                    if (lowest != int.MinValue && land2 > lowest + 1) {
                        float local = 0f;
                        if (roofless) _top.Nearest(px, py, out _, out local, out _);
                        for (int f = lowest + 1; f < land2; f++)
                            if (kind == Kind.Roof) picture.Put(x, f, RoofAt(x, y, f, which, flags), y, Is.Roof, -1, 0f, 0);
                            else if (roofless) picture.Put(x, f, below == Kind.Open
                                ? InnerFace(local, f - y - _raise, land2 - y - _raise)
                                : Shade(InnerFace(local, f - y, land2 - y), 1.3f), y, Is.Top, -1, 0f, 0);
                            else picture.Put(x, f, f == lowest + 1 ? Line : Shade(Tile(band, y, f - lowest, true), 0.86f), y, Is.Top, -1, 0f, 0);
                    }
                    if (kind == Kind.Roof) {
                        // A roof edge with nothing drawn below it in the column gets two DarkWood
                        // pixels under it, forming the eave.
                        if (lowest == int.MinValue) {
                            picture.Put(x, land2 - 1, DarkWood, y, Is.Roof, -1, 0f, 0);
                            picture.Put(x, land2 - 2, DarkWood, y, Is.Roof, -1, 0f, 0);
                        }
                        picture.Put(x, land2, RoofAt(x, y, land2, which, flags), y, Is.Roof, -1, 0f, 0);
                    } else if (!adit || kind != Kind.Floor || roofless) {
                        Color32 seen = roofless ? RimTop(x, y, x + y, land2 - y)
                            : kind == Kind.Floor ? Tile(plank, x, y, true) : Shade(Tile(floor, x, y, true), 1.12f);
                        if (topLife > 0.001f && Stone(wall)) seen = Lichened(seen, x, y);
                        picture.Put(x, land2, seen, y, parapet ? Is.Parapet : Is.Top, -1, 0f, 0);
                        // Grass tufts grow only on stone tops that are floors or within 24 of the
                        // eaves. The tuft colour index is rise-1 plus 0 or 1, capped at the last
                        // entry.
                        if (topLife > 0.001f && Stone(wall)
                            && (kind == Kind.Floor || high - EavesAt(x + 0.5f, y + 0.5f) < 24f)) {
                            int grass = Tuft(x, y, kind == Kind.Parapet);
                            for (int rise = 1; rise <= grass; rise++)
                                picture.Put(x, land2 + rise, Tufts[Mathf.Min(Tufts.Length - 1, rise - 1 + (int)(Roll(x, y, 101) * 2))], y, parapet ? Is.Parapet : Is.Top, -1, 0f, 0);
                        }
                    }
                    lowest = land2; below = kind;
                }
            }
            // Under-building marks are cleared wherever the picture is not flagged as behind.
            if (_underOf != null && _underOf.Length == picture.behind.Length)
                for (int i = 0; i < _underOf.Length; i++)
                    if (!picture.behind[i]) _underOf[i] = 0;
            // Marking, edging and tinting run only after every pixel has been placed.
            Marked(picture);
            Edged(picture);
            Tinted(picture);
            return picture;
        }

        /// <summary>
        /// Punches neighbour holes for under-buildings whose base covers this pixel when ours does
        /// not. The top row comes from the difference in lift in pixels plus their wall top.
        /// upto[s] makes sure each column is punched only once per building, and _underOf records
        /// i+1 so that 0 means none.
        /// </summary>
        void Under(Picture picture, int x, int gy, int[] upto)
        {
            float px = x + 0.5f, py = gy + 0.5f;
            for (int i = 0; i < _under.Count; i++) {
                Building under = _under[i];
                if (under == null || under._base == null) continue;
                if (px < under._low.x || px > under._high.x || py < under._low.y || py > under._high.y) continue;
                if (!under._base.Inside(px, py) || _base.Inside(px, py)) continue;
                int top = gy + Mathf.RoundToInt((under._lift - _lift) / Pixel + under._wallTop);
                int s = i * picture.w + x - picture.x0;
                _underBack[s] = Mathf.Max(_underBack[s], gy);
                for (int y = Mathf.Max(gy, upto[s] + 1); y <= top; y++) {
                    int at = (y - picture.y0) * picture.w + (x - picture.x0);
                    if (y >= picture.y0 && y < picture.y0 + picture.h && !picture.drawn[at]) _underOf[at] = (sbyte)(i + 1);
                    picture.Hole(x, y, gy, Is.Theirs);
                }
                upto[s] = Mathf.Max(upto[s], top);
            }
        }

        /// <summary>
        /// Pixels that are transparent, roof, thatch or neighbour keep their colour, and every
        /// other pixel is tinted.
        /// </summary>
        void Tinted(Picture picture)
        {
            if (tint.a <= 0.01f) return;
            for (int i = 0; i < picture.pixels.Length; i++) {
                bool trim = picture.pixels[i].a == 0 || picture.what[i] == Is.Roof || picture.what[i] == Is.Thatch ||
                    picture.what[i] == Is.Theirs;
                if (!trim) picture.pixels[i] = Tinted(picture.pixels[i]);
            }
        }

        Color32 Tinted(Color32 colour)
        {
            if (tint.a <= 0.01f) return colour;
            // Each channel is scaled by the tint, then the brightness lost is restored by the
            // ratio of old to new light, capped at 2.5. The result is blended in by tint.a.
            // Example: light 100 tinted down to 50 gives a factor of 2. The divisor is at least 1,
            // so black never divides by zero.
            Color32 coloured = new Color32((byte)(colour.r * tint.r), (byte)(colour.g * tint.g),
                (byte)(colour.b * tint.b), colour.a);
            float sheltered = Light(colour), showing = Mathf.Max(1f, Light(coloured));
            coloured = Shade(coloured, Mathf.Min(2.5f, sheltered / showing));
            return Color32.Lerp(colour, coloured, tint.a);
        }

        /// <summary>
        /// Talus applies only to a battered shell 0, in the band outside the base but inside the
        /// shell. It slopes linearly from _batterTop at the base edge to 0 at distance _talus.
        /// Example: batterTop 12, talus 8 and away 2 give a height of 9.
        /// </summary>
        bool Talus(float px, float py, out float high, out Vector2 faces)
        {
            high = 0f; faces = default;
            if (!_shells[0].battered || !_shells[0].poly.Inside(px, py) || _base.Inside(px, py)) return false;
            _base.Nearest(px, py, out float away, out _, out faces);
            away = Mathf.Abs(away);
            if (away >= _talus) return false;
            // No talus where the pixel lies inside a neighbour's or under-building's base, or lies
            // nearer to it than to our own base.
            if (!Clear(_neighbours, px, py, away) || !Clear(_under, px, py, away)) return false;
            Vector2 at = new Vector2(px, py);
            foreach ((Vector2 at, Vector2 along, float across, float behind) mouth in _mouths) {
                Vector2 relative = at - mouth.at;
                float upstream = Vector2.Dot(relative, mouth.along);
                // Mouths block a strip along their direction, reaching talus+4 before the mouth
                // and behind+talus+4 past it, and across+1 to each side as measured by the cross
                // product.
                if (upstream <= -_talus - 4f || upstream >= mouth.behind + _talus + 4f) continue;
                if (Mathf.Abs(mouth.along.x * relative.y - mouth.along.y * relative.x) > mouth.across + 1f) continue;
                return false;
            }
            foreach (Hole raw in _holes) {
                Hole hole = raw;
                // Only ground-level holes (wall < 0 and bottom at most 2) clear talus, out to one
                // pixel past each jamb and to a depth of talus+6+inset.
                if (hole.wall >= 0 || hole.bottom > 2f) continue;
                Vector2 relative = at - hole.at;
                float along = Vector2.Dot(relative, hole.along) + hole.wide * 0.5f;
                if (along < -1f || along >= hole.wide + 1f) continue;
                if (Mathf.Abs(Vector2.Dot(relative, hole.faces.normalized)) >= _talus + 6f + hole.inset) continue;
                return false;
            }
            high = _batterTop * (1f - away / _talus);
            return true;
        }

        /// <summary>
        /// Returns false when the point is inside another building's base or is closer to it than
        /// away. Null entries and entries without a base are ignored.
        /// </summary>
        static bool Clear(List<Building> others, float px, float py, float away)
        {
            foreach (Building other in others) {
                if (other == null || other._base == null) continue;
                if (other._base.Inside(px, py)) return false;
                other._base.Nearest(px, py, out float theirs, out _, out _);
                if (theirs < away) return false;
            }
            return true;
        }

        Color32 TalusAt(int x, int y, float high, Vector2 faces)
        {
            Color32 lit = Tile(Of(wall), x, y, true);
            // Pixels within 1.5 of the batter top are brightest. Lower ones are shaded 0.92 to 1.1
            // by height. Faces toward positive x darken by up to 26%, faces toward negative x by
            // up to 12%, and faces with y above 0.3 by a further 20%.
            float weather = high >= _batterTop - 1.5f ? 1.22f : Mathf.Lerp(0.92f, 1.1f, high / _batterTop);
            weather *= 1f - faces.x * (faces.x < 0f ? 0.12f : 0.26f);
            if (faces.y > 0.3f) weather *= 0.8f;
            return Shade(lit, weather);
        }

        /// <summary>
        /// True when the point lies in front of a ground-level hole, within its width and within
        /// 6+inset of its face. This is the same test Talus uses but tighter, with no one-pixel
        /// margin on each side.
        /// </summary>
        bool AtDoor(float px, float py)
        {
            Vector2 outside = new Vector2(px, py);
            foreach (Hole raw in _holes) {
                Hole hole = raw;
                if (hole.wall >= 0 || hole.bottom > 2f) continue;
                Vector2 relative = outside - hole.at;
                float along = Vector2.Dot(relative, hole.along) + hole.wide * 0.5f;
                if (along < 0f || along >= hole.wide) continue;
                if (Mathf.Abs(Vector2.Dot(relative, hole.faces.normalized)) >= 6f + hole.inset) continue;
                return true;
            }
            return false;
        }
    }
}
