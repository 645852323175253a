using System;
using System.Collections.Generic;
using UnityEngine;
using WorldLight;


namespace Environment
{
    public partial class Building : MonoBehaviour
    {
        /// <summary>
        /// Writes one column of one storey's face into <paramref name="picture"/>: the wall courses
        /// with their openings and gable, the sunk courses under the ground floor, the parapet band,
        /// the roof run above the previous roof, and the beams under a storey pushed out over the one
        /// below it.
        /// </summary>
        private void Face(Picture picture, int k, int x, int gy, float top, Kind kind, int which, byte flags, int prev, Kind prevKind, bool front = false)
        {
            Shell shell = _shells[k];
            float u = x + 0.5f, v = gy + 0.5f;
            // && binds before ||. A battered shell draws nothing here at all, and a plinth leaves
            // only the columns at a door undrawn.
            if (shell.kind == Storey.Plinth && AtDoor(u, v) || shell.battered)
                return;
            shell.poly.Nearest(u, v, out _, out float along, out Vector2 outward, out int wallAt);
            // The wall counts as parapeted unless the parapet table says false for it. No table,
            // no wall index, or an index outside the table all count as parapeted.
            bool parapeted = _parapet == null || wallAt < 0 || wallAt >= _parapet.Length || _parapet[wallAt];
            if (walkedOn) along = Along(u, v, outward);
            int eaves = Mathf.RoundToInt(EavesAt(u, v));
            // When an upper roof's run ends at absolute row prev, the cap prev - gy + 1 keeps
            // courses up to that row: prev 140 with gy 100 gives wallTop at most 41.
            int wallTop = !shell.Last ? shell.v1
                : _roofed ? Mathf.RoundToInt(top)
                : roofless ? Mathf.RoundToInt(EavesAt(u, v) - Broken(along))
                : eaves;
            // Under an upper roof the wall stops where that roof's run ends.
            if (prev != int.MinValue && prevKind == Kind.Roof)
                wallTop = Mathf.Min(wallTop, prev - gy + 1);
            _at = new Vector2(u, v);
            bool grows = shell.kind == Storey.Lower || shell.kind == Storey.Upper || shell.kind == Storey.Plinth;
            // Moss and damp only grow on lower, upper and plinth shells. wash is looked up only when
            // there is moss about, and stays 0 otherwise.
            _lush = grows ? Overgrowth.MossAt(new Vector2(u, v) * Pixel, _growing) : 0f;
            float wash = (moss > 0f || _lush > 0f) && grows ? _shore.DampAt(new Vector2(u, v) * Pixel) : 0f;
            // The holes of the footprint that lie near enough to this column to cut into it.
            _near.Clear();
            if (shell.kind == Storey.Lower || shell.kind == Storey.Upper || shell.kind == Storey.Parapet)
            {
                Vector2 mine = new Vector2(u, v);
                for (int k0 = 0; k0 < _holes.Count; k0++)
                {
                    Hole hole = _holes[k0];
                    // Openings with a wall index of their own are skipped; only those with wall
                    // below zero are cut here.
                    if (hole.wall >= 0) continue;
                    Vector2 off = mine - hole.at;
                    // at runs across the opening from its left edge. A column at the centre of a
                    // 20-wide opening gives 10, and columns up to 8 pixels past either side are
                    // kept.
                    float at = Vector2.Dot(off, hole.along) + hole.wide * 0.5f;
                    if (at <= -8f || at >= hole.wide + 8f) continue;
                    // A column is also kept only within 14 pixels, plus the shell's push, of the
                    // opening's plane.
                    if (Mathf.Abs(Vector2.Dot(off, hole.faces)) >= 14f + shell.push) continue;
                    _near.Add((k0, at));
                }
            }
            // The courses of the ground floor sunk below the ground line.
            _sunk = 0;
            if (k == 0 && sink.Count > 0 && !AtDoor(u, v))
            {
                int sunk = Mathf.RoundToInt(SinkAt(u, v) / Pixel);
                // The sunk courses are drawn even on a plinth, but _sunk then records none.
                _sunk = plinth ? 0 : sunk;
                // Each sunk course sits below the ground row with a negative v: a depth of 3.4
                // pixels draws rows gy - 1 to gy - 3.
                for (int y = 1; y <= sunk; y++)
                    picture.Put(x, gy - y, WallAt(shell, along, -y, outward, wallTop, wash, parapeted), gy, Is.Wall, k, along, -y);
            }
            // A posts wall is drawn whole by PostsFace, and the course loop below is then skipped
            // through its !wet test.
            bool wet = shell.wall == Wall.Posts && (shell.kind == Storey.Lower || shell.kind == Storey.Upper || shell.kind == Storey.Parapet);
            if (wet)
                PostsFace(picture, k, x, gy, along, outward, wallTop, eaves, prevKind);
            for (int v0 = shell.v0; !wet && v0 < wallTop; v0++)
            {
                bool ringed = false;
                Color32 paint = default;
                foreach ((int skin, float at) in _near)
                {
                    Hole hole = _holes[skin];
                    // Courses are measured from the opening's bottom after the raise. The first
                    // opening that claims the pixel wins.
                    if (HoleAt(hole, Mathf.Floor(at), v0 - _raise - hole.bottom, shell.wall, out paint, out bool bite, out Vector2 deep))
                    {
                        if (bite) picture.Glaze(x, gy + v0, deep);
                        ringed = true;
                        break;
                    }
                }
                // An opening with nothing drawn in it is left open.
                if (ringed && paint.a == 0)
                {
                    // When roofless, the pixel is left untouched, not even marked as a hole.
                    if (!roofless) picture.Hole(x, gy + v0, gy, Is.Hole);
                    continue;
                }
                float shade = Shadowed(k, x, v0, wallTop, prevKind);
                if (ringed)
                    picture.Put(x, gy + v0, Charred(Shade(paint, shade), along, v0, wallTop, shell.wall), gy, Is.Frame);
                else if (shell.Last && _roofed && v0 >= eaves && gables == Gable.Timber)
                    // Over the eaves of the top storey: a timber gable.
                    picture.Put(x, gy + v0, Charred(Shade(GableAt(x, gy, along, v0 - eaves, outward), shade), along, v0, wallTop, Wall.Planks), gy, Is.Wall);
                else
                    picture.Put(x, gy + v0, Charred(Shade(WallAt(shell, along, v0, outward, wallTop, wash, parapeted), shade), along, v0, wallTop, shell.wall), gy, Is.Wall, k, along, v0);
            }
            // The parapet band over the top storey's wall.
            if (shell.Last && kind == Kind.Parapet)
            {
                Cut band = Take(BuildingArt.Band);
                // Band rows run from the wall's top up to the rounded top. Faces turned toward +x
                // are darker: outward.x = 1 shades by 0.85, and -1 by 1.15.
                for (int v0 = wallTop; v0 < Mathf.RoundToInt(top); v0++)
                    picture.Put(x, gy + v0, Shade(Tile(band, along, v0 - wallTop, true), 1f - outward.x * 0.15f), gy, front ? Is.Parapet : Is.Wall);
            }
            // A roof over a previous roof runs on from where that one ended.
            if (shell.Last && kind == Kind.Roof && prev != int.MinValue && prevKind == Kind.Roof)
                for (int v0 = prev + 1; v0 < gy + Mathf.RoundToInt(top); v0++)
                    picture.Put(x, v0, RoofAt(x, gy, v0, which, flags), gy, Is.Roof);
            // The posts and beam under a storey pushed out over the one below.
            if (shell.push > 0 && shell.kind != Storey.Parapet)
            {
                Cut beam = Take(BuildingArt.Beam);
                // Rows 1 to push + 5 lie under the storey's floor. Posts are 1.5 wide in the top
                // two rows and 1 below them, capped by lit wood in row 1, dark at their sides and
                // shaded at their middle. The beam fills rows 1 and 2 where floor(along) % 8 is
                // under 3.
                for (int r = 1; r < shell.push + 6; r++)
                {
                    int v0 = shell.v0 - r;
                    float gap = float.MaxValue;
                    // With no posts, gap stays at float.MaxValue and only the beam is drawn.
                    foreach (float post in shell.posts)
                        gap = Mathf.Min(gap, Mathf.Abs(along - post));
                    if (gap < (r < 3 ? 1.5f : 1f))
                        picture.Put(x, gy + v0, r == 1 ? LitWood : gap >= 0.5f ? DarkWood : Shade(LitWood, 0.8f), gy, Is.Wall);
                    else if (r <= 2 && Mathf.FloorToInt(along) % 8 < 3)
                        picture.Put(x, gy + v0, Shade(Tile(beam, along, r + 2, false), 0.85f), gy, Is.Wall);
                }
            }
        }

        /// <summary>
        /// How much a course is darkened by what lies over it: under the roof for the top storey,
        /// or under the storey above where that one is pushed out; 1 when nothing shades it.
        /// </summary>
        private float Shadowed(int k, int x, int v, int wallTop, Kind prevKind)
        {
            Shell shell = _shells[k];
            int sheds, range;
            if (shell.Last)
            {
                if (!_roofed || prevKind != Kind.Roof) return 1f;
                // Rows are counted down from the wall's top, so the course just under it has sheds
                // 1.
                sheds = wallTop - v;
                range = 5;
            }
            else if (k + 1 < _shells.Count && _shells[k + 1].push > 0)
            {
                int push = _shells[k + 1].push;
                // Rows are counted down from where the storey above sticks out. Courses in this
                // storey's top push rows give sheds of zero or less and take the darkest shade.
                sheds = shell.v1 - v - push + 1;
                range = push * 2 + 6;
            }
            else return 1f;
            // Rows past the shadow's reach keep full light, and the last row is dithered: with
            // range 5, sheds 5 gives 1 where x + v is odd and 0.95 where it is even.
            if (sheds > range || sheds == range && ((x + v) & 1) == 1) return 1f;
            // The shade is darkest just under the edge and lightens toward the reach: with range
            // 5, sheds of 1 or less gives 0.45 and sheds 4 gives 0.45 + 0.5 * 3 / 4 = 0.825.
            return 0.45f + 0.5f * Mathf.Max(0, sheds - 1) / Mathf.Max(1, range - 1);
        }

        /// <summary>
        /// Darkens, in place, every pixel of the picture's own that lies at its border or next to
        /// an open one, so the outline reads.
        /// </summary>
        private static void Edged(Picture picture)
        {
            int w = picture.w, h = picture.h;
            // Borders are found in a first pass and shaded in a second, so each border pixel is
            // darkened exactly once.
            bool[] border = new bool[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int k = y * w + x;
                    // Transparent pixels, other buildings' pixels and seams are never outlined.
                    if (picture.pixels[k].a == 0 || picture.what[k] == Is.Theirs || picture.seam[k]) continue;
                    // The edge tests come first, so Open is never given an index off the row or
                    // below the first row. Only the left, right and lower neighbours are looked
                    // at.
                    border[k] = x == 0 || x == w - 1 || y == 0 || Open(k - 1) || Open(k + 1) || Open(k - w);
                }
            for (int k = 0; k < border.Length; k++)
                if (border[k]) picture.pixels[k] = Shade(picture.pixels[k], 0.55f);

            // A neighbour counts as open where nothing is drawn or another building's pixel is.
            bool Open(int k) => picture.pixels[k].a == 0 || picture.what[k] == Is.Theirs;
        }

        /// <summary>
        /// True when no span cut by an opening of the lower storey overlaps the given rectangle;
        /// always true for any other shell.
        /// </summary>
        private bool Clear(int shell, float u0, float u1, float v0, float v1)
        {
            if (shell != _lowerShell) return true;
            // Spans hold (u0, u1, v0, v1) in x, y, z, w. Rectangles that only touch do not count
            // as overlapping.
            foreach (Vector4 span in _spans)
                if (u0 < span.y && u1 > span.x && v0 < span.w && v1 > span.z) return false;
            return true;
        }

        private void Marked(Picture picture)
        {
            _marks.Clear();
            _spans.Clear();
            // With a raise the openings stand on shell 1, otherwise on shell 0.
            _lowerShell = _raise > 0 ? 1 : 0;
            Shell lower = _shells[_lowerShell];
            float perimeter = lower.poly.Perimeter;
            // Where each of this footprint's own openings stands along the lower wall, and the
            // span each one takes out of it.
            List<float> places = new List<float>();
            // places keeps one entry per hole so its indices line up with _holes. Holes on a wall
            // of their own get float.MinValue.
            foreach (Hole hole in _holes)
            {
                if (hole.wall >= 0)
                    places.Add(float.MinValue);
                else
                {
                    lower.poly.Nearest(hole.at.x, hole.at.y, out _, out float along, out _);
                    places.Add(along);
                    // Each span takes 6 pixels past the opening's sides and top and 5 below its
                    // bottom. An opening centred at 100, 20 wide, with bottom 10, tall 30 and no
                    // raise gives u 84..116 and v 5..46.
                    _spans.Add(new Vector4(along - hole.wide * 0.5f - 6f, along + hole.wide * 0.5f + 6f, _raise + hole.bottom - 5f, _raise + hole.bottom + hole.tall + 6f));
                }
            }
            // The wall's marks: an awning over a wide opening, a streak under a raised one, and
            // on stone a few cracks or patches (deterministic, so the same building always has
            // the same handful).
            if (decoration > 0f)
            {
                bool stone = Stone(wall);
                for (int k0 = 0; k0 < _holes.Count; k0++)
                {
                    Hole hole = _holes[k0];
                    if (hole.wall >= 0) continue;
                    float u = places[k0];
                    // Seeding from the opening's place keeps its rolls the same on every draw.
                    int seed = Mathf.FloorToInt(u);
                    bool big = hole.wide >= 24f;
                    float awning = Roll(seed, 61);
                    // Only openings at least 24 wide can get an awning. The roll's threshold falls
                    // from 1 to 0.5 as decoration goes from 0 to 1.
                    if (big && awning > 1f - decoration * 0.5f)
                    {
                        Cut piece = Take(Roll(seed, 67) < 0.5f ? BuildingArt.AwningRed : BuildingArt.AwningGrey);
                        // The awning is centred on the opening, two pixels over its top.
                        _marks.Add(new Marking { shell = _lowerShell, u = u - piece.w * 0.5f, v = _raise + hole.bottom + hole.tall + 2f, piece = piece });
                    }
                    // A raised opening gets a streak as wide as itself, starting four pixels under
                    // its bottom.
                    if (hole.bottom > 2f)
                        _marks.Add(new Marking { shell = _lowerShell, u = u - hole.wide * 0.5f, v = _raise + hole.bottom - 4f, kind = Mark.Streak, wide = hole.wide });
                }
                if (stone)
                {
                    int lastEaves = lower.Last ? _wallTop : lower.v1;
                    // There is one mark per 30 pixels of perimeter at full decoration: perimeter
                    // 300 with decoration 0.5 gives 5.
                    for (int i = 0; i < Mathf.RoundToInt(perimeter / 30f * decoration); i++)
                    {
                        // Marks are seeded by index, so the same perimeter and decoration always
                        // place the same marks.
                        float u = Roll(i, 75) * perimeter;
                        // Heights run from 22 above the raise up to 8 below the eaves: raise 0
                        // with eaves 100 gives 22..92.
                        float v = _raise + 22f + Roll(i, 77) * Mathf.Max(1f, lastEaves - _raise - 30f);
                        _marks.Add(new Marking { shell = _lowerShell, u = u, v = v, kind = Roll(i, 79) < 0.5f ? Mark.Crack : Mark.Patch });
                    }
                }
            }
            if (_marks.Count > 0)
            {
                // Which pixels a piece was laid on, so its shadow falls only beside it.
                bool[] hung = new bool[picture.pixels.Length];
                for (int k = 0; k < picture.pixels.Length; k++)
                {
                    if (picture.what[k] != Is.Wall) continue;
                    int shell = picture.shell[k];
                    float pu = picture.u[k], pv = picture.v[k];
                    // Marks are laid in list order, and each reads what the previous ones left, so
                    // overlapping marks stack.
                    foreach (Marking mark in _marks)
                    {
                        if (mark.shell != shell) continue;
                        float du = pu - mark.u, dv = pv - mark.v;
                        // Marks are only looked for in a window from 1 left to 60 right and from
                        // 30 below to 60 above their anchor. A streak reaches down 24, which stays
                        // inside it.
                        if (du < -1f || dv < -30f || du > 60f || dv > 60f) continue;
                        Color32 put = mark.kind == Mark.Piece
                            ? Once(mark.piece, mark.mirrored ? mark.piece.w - 1 - Mathf.FloorToInt(du) : du, dv, mark.flipped)
                            : Marked(mark, du, dv, picture.pixels[k]);
                        if (put.a == 0) continue;
                        if (mark.kind == Mark.Piece)
                        {
                            // Only pieces cast shadows; patches, cracks and streaks do not.
                            hung[k] = true;
                            if (mark.lit > 0f) put = Shade(put, mark.lit);
                        }
                        picture.pixels[k] = put;
                    }
                }
                int w = picture.w;
                // Shadows go on after all pieces are laid, so no shadow lands on a piece. A wall
                // pixel beside several laid pixels is darkened once for each.
                for (int k = 0; k < hung.Length; k++)
                    if (hung[k])
                    {
                        int x = k % w, y = k / w;
                        // Shadow falls down and to the right, 0.6 one step out and 0.82 two steps
                        // out, with 0.75 straight below.
                        Shadow(picture, hung, x + 1, y - 1, 0.6f);
                        Shadow(picture, hung, x + 2, y - 2, 0.82f);
                        Shadow(picture, hung, x, y - 1, 0.75f);
                    }
            }
            // A roof hatch's ring, laid over the roof pixels around it.
            Cut ring = Take(BuildingArt.Hatch);
            foreach (Solid solid in _solids)
            {
                if (solid.kind != Make.Hatch) continue;
                float high = TopHigh(solid.x0, solid.y0);
                // TopHigh gives float.MinValue where there is no top, and then no ring is drawn.
                if (high == float.MinValue) continue;
                int left = solid.x0 - ring.w / 2;
                // The ring is centred on the hatch at its top height, then moved into picture
                // coordinates through x0 and y0.
                int bottom = solid.y0 + Mathf.RoundToInt(high) - ring.h / 2;
                for (int v = 0; v < ring.h; v++)
                    for (int u = 0; u < ring.w; u++)
                    {
                        Color32 mine = ring.At(u, v);
                        int x = left + u - picture.x0, y = bottom + v - picture.y0;
                        if (mine.a <= 0 || x < 0 || y < 0 || x >= picture.w || y >= picture.h) continue;
                        // Only roof pixels take the ring, so it never spills onto walls or empty
                        // space.
                        if (picture.what[y * picture.w + x] != Is.Roof) continue;
                        picture.pixels[y * picture.w + x] = mine;
                    }
            }
        }

        /// <summary>
        /// Darkens one pixel of the wall beside a laid piece, unless the piece itself is there.
        /// </summary>
        private static void Shadow(Picture picture, bool[] laid, int x, int y, float by)
        {
            if (x < 0 || y < 0 || x >= picture.w || y >= picture.h) return;
            int k = y * picture.w + x;
            Is what = picture.what[k];
            if (!laid[k] && (what == Is.Wall || what == Is.Frame))
                picture.pixels[k] = Shade(picture.pixels[k], by);
        }

        /// <summary>
        /// Draws one mark onto what its wall put there, according to <see cref="Mark"/>:
        /// a patch's small square with its corners cut, darker along its bottom and right edge;
        /// a jagged crack; or a downward-fading streak under an opening.
        /// </summary>
        private Color32 Marked(in Marking mark, float du, float dv, Color32 under)
        {
            switch (mark.kind)
            {
                case Mark.Patch:
                    if (du < 0f || du >= 7f || dv < 0f || dv >= 5f) return default;
                    // The patch is 7 by 5 with its four corner pixels cut. Its bottom row and
                    // right column are darkened by 0.8, and the rest is brightened by 1.06.
                    bool side = du < 1f || du >= 6f, edge = dv < 1f || dv >= 4f;
                    if (side && edge) return default;
                    return Shade(under, dv >= 1f && du < 6f ? 1.06f : 0.8f);
                case Mark.Crack:
                    if (dv < 0f || dv >= 10f) return default;
                    // The crack wanders within about three columns either side of column 3 as it
                    // rises. mark.u wrapped at 97 gives each crack its own noise row.
                    int where = 3 + Mathf.FloorToInt((Mathf.PerlinNoise(dv * 0.7f, Mathf.Repeat(mark.u, 97f)) - 0.5f) * 6f);
                    if (Mathf.FloorToInt(du) != where) return default;
                    return Shade(under, 0.6f);
                case Mark.Streak:
                    // The streak covers 24 rows down from its anchor, only on the columns whose
                    // roll is under 0.5.
                    if (du < 0f || du >= mark.wide || dv > 0f || dv <= -24f || Roll(Mathf.FloorToInt(du + mark.u), 81) >= 0.5f) return default;
                    // Damp fades out downward: 0.25 at the anchor, 0.125 at dv = -12 and 0 at -24.
                    return Mix(under, Damp, 0.25f * (1f + dv / 24f));
                default:
                    return default;
            }
        }

        /// <summary>True while this building's floors are being computed off-thread, so that plan is read.</summary>
        private bool OnThread => _floorsOut && (object)_outFor == this;

        /// <summary>The plan every geometry reader here uses: the off-thread one while computing, else this building's own.</summary>
        private Plan _plan
        {
            // OnThread compares _outFor through object, so it tests the reference and not Unity's
            // overloaded equality.
            get => OnThread ? _planOut : _planHere;
            // Writes go to the same side reads come from, so On can swap the plan either on or off
            // the thread.
            set { if (OnThread) _planOut = value; else _planHere = value; }
        }

        /// <summary>The pixel height above storey <paramref name="level"/> (0 for the ground), or
        /// <paramref name="tall"/> past the last storey.</summary>
        private int Up(int level, int tall)
        {
            if (level <= 0) return 0;
            // The height is clamped to 16..tall - 12 and never goes below 16: height 3 at scale 10
            // with tall 40 gives 30, clamped to 28.
            return level <= levels.Count
                ? Mathf.Clamp(Mathf.RoundToInt(levels[level - 1].height * _scale), 16, Mathf.Max(16, tall - 12))
                : tall;
        }

        private List<Vector2> _wallA => _plan.wallA;
        private List<Vector2> _wallB => _plan.wallB;
        private int[] _roomOf
        {
            get => _plan.roomOf;
            set => _plan.roomOf = value;
        }
        private int _rx0
        {
            get => _plan.rx0;
            set => _plan.rx0 = value;
        }
        private int _ry0
        {
            get => _plan.ry0;
            set => _plan.ry0 = value;
        }
        private int _rw
        {
            get => _plan.rw;
            set => _plan.rw = value;
        }
        private int _rh
        {
            get => _plan.rh;
            set => _plan.rh = value;
        }
        private int _roomCount
        {
            get => _plan.roomCount;
            set => _plan.roomCount = value;
        }

        /// <summary>
        /// Collects the plan's partitions as pixel segments, leaving out those shorter than four pixels.
        /// </summary>
        private void Partitioned()
        {
            _wallA.Clear();
            _wallB.Clear();
            foreach (Partition plate in _plan.partitions)
            {
                Vector2 a = (Vector2)World(plate.a) / Pixel, b = (Vector2)World(plate.b) / Pixel;
                // Dropping segments under 4 pixels also keeps ToPartition from dividing by a zero
                // length.
                if ((b - a).sqrMagnitude < 16f) continue;
                _wallA.Add(a);
                _wallB.Add(b);
            }
        }

        /// <summary>
        /// How far <paramref name="at"/> is from the nearest partition (in pixels);
        /// <paramref name="which"/> is that partition's index and <paramref name="along"/> the
        /// distance from its start to the nearest point.
        /// </summary>
        private float ToPartition(Vector2 at, out int which, out float along)
        {
            float best = float.MaxValue;
            which = -1;
            along = 0f;
            for (int k = 0; k < _wallA.Count; k++)
            {
                Vector2 a = _wallA[k], way = _wallB[k] - a;
                float f = Mathf.Clamp01(Vector2.Dot(at - a, way) / way.sqrMagnitude);
                float d = (at - (a + way * f)).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                which = k;
                along = f * way.magnitude;
            }
            // Distances are compared squared and rooted once. With no partitions this returns the
            // root of float.MaxValue and which stays -1.
            return Mathf.Sqrt(best);
        }

        /// <summary>
        /// The room a world position stands in, or -1 outside every room.
        /// </summary>
        public int RoomAt(Vector2 world) => RoomAtPixel(world / Pixel);

        /// <summary>The plan of storey <paramref name="level"/>, or null.</summary>
        private Plan PlanOf(int level)
        {
            foreach (Plan plan in _plans) if (plan.level == level) return plan;
            return null;
        }

        /// <summary>Evaluates <paramref name="read"/> against storey <paramref name="level"/>'s own plan,
        /// returning <paramref name="none"/> when that storey has none.</summary>
        private T On<T>(int level, Func<T> read, T none)
        {
            Plan plan = PlanOf(level);
            if (plan == null) return none;
            Plan saved = _plan;
            // The finally puts the previous plan back even when read throws, so calls can nest.
            _plan = plan;
            try { return read(); }
            finally { _plan = saved; }
        }

        /// <summary>
        /// The room of storey <paramref name="level"/> a world position stands in, or -1 outside it.
        /// </summary>
        public int RoomAt(int level, Vector2 world) =>
            On(level, () => RoomAtPixel(world / Pixel), -1);

        /// <summary>
        /// The look of room <paramref name="room"/> on storey <paramref name="level"/>.
        /// </summary>
        public RoomLook LookOf(int level, int room) => On(level, () => LookOf(room), null);

        /// <summary>
        /// The room a pixel position stands in, or -1 outside every room.
        /// </summary>
        private int RoomAtPixel(Vector2 at)
        {
            if (_roomOf == null) return -1;
            int x = Mathf.FloorToInt(at.x) - _rx0;
            int y = Mathf.FloorToInt(at.y) - _ry0;
            return x < 0 || y < 0 || x >= _rw || y >= _rh ? -1 : _roomOf[y * _rw + x];
        }

        /// <summary>
        /// The middle of each room: the cell of the room nearest its centroid, in pixels.
        /// </summary>
        private Vector2[] _middles
        {
            get => _plan.middles;
            set => _plan.middles = value;
        }

        /// <summary>
        /// The look of the plan whose position lies in room <paramref name="room"/>, or <c>null</c>.
        /// </summary>
        public RoomLook LookOf(int room)
        {
            foreach (RoomLook look in _plan.looks)
                if (RoomAt(World(look.at)) == room) return look;
            return null;
        }

        /// <summary>True when a building without interior rooms has passages.</summary>
        public bool Passaged => !interior && passages.Count > 0;

        /// <summary>
        /// A passage's start, direction and half width in pixels; false when it is too short to have a direction.
        /// </summary>
        private bool Course(Passage passage, out Vector2 p, out Vector2 dir, out float half)
        {
            p = (Vector2)World(passage.a) / Pixel;
            Vector2 end = (Vector2)World(passage.b) / Pixel;
            dir = end - p;
            half = passage.width * _scale * 0.5f;
            // Passages under 2 pixels long have no direction and are never matched.
            if (dir.sqrMagnitude < 4f) return false;
            dir.Normalize();
            return true;
        }

        /// <summary>The index of the passage a pixel position lies in, or -1.</summary>
        private int PassageAt(Vector2 at)
        {
            for (int k = 0; k < passages.Count; k++)
                if (Course(passages[k], out Vector2 p, out Vector2 dir, out float half)
                    && Mathf.Abs(dir.x * (at.y - p.y) - dir.y * (at.x - p.x)) <= half)
                    return k;
            return -1;
        }

        /// <summary>True when a pixel position lies in any passage.</summary>
        private bool InPassage(float px, float py)
        {
            foreach (Passage passage in passages)
                if (Course(passage, out Vector2 p, out Vector2 dir, out float half)
                    && Mathf.Abs(dir.x * (py - p.y) - dir.y * (px - p.x)) <= half
                    && Vector2.Dot(new Vector2(px, py) - p, dir) >= 0f
                    && Vector2.Dot(new Vector2(px, py) - p, dir) <= ((Vector2)World(passage.b) / Pixel - p).magnitude)
                    return true;
            return false;
        }

        private void Rooms() => Rooms(RoomsInto());

        /// <summary>The footprints of the linked buildings that have a floor at this plan's level.</summary>
        private List<Poly> RoomsInto()
        {
            List<Poly> into = new List<Poly>();
            float floor = FloorWorld(_plan.level);
            foreach (Building other in _linked)
            {
                // Null and floorless linked buildings are skipped.
                Poly own = other != null && other.FloorAt(floor) ? other.Own() : null;
                if (own != null) into.Add(own);
            }
            return into;
        }

        /// <summary>
        /// Works out which cell of the footprint is each room's: -1 outside, -2 wall or partition,
        /// -4 a stair well, else the room's index. Cells are flooded into rooms, and a room smaller
        /// than <see cref="Period"/> cells is taken as wall.
        /// </summary>
        private void Rooms(List<Poly> into)
        {
            bool Into(float px, float py)
            {
                foreach (Poly poly in into)
                    if (poly.Inside(px, py)) return true;
                return false;
            }

            _rx0 = Mathf.FloorToInt(_low.x);
            _ry0 = Mathf.FloorToInt(_low.y);
            _rw = Mathf.CeilToInt(_high.x) - _rx0;
            _rh = Mathf.CeilToInt(_high.y) - _ry0;
            _roomOf = new int[_rw * _rh];
            _nearest = null;
            _plan.bordering = null;
            for (int y = 0; y < _rh; y++)
                for (int x = 0; x < _rw; x++)
                {
                    float px = _rx0 + x + 0.5f, py = _ry0 + y + 0.5f;
                    int k = y * _rw + x;
                    if (!Inside(px, py))
                        _roomOf[k] = -1;
                    else if (!interior)
                        _roomOf[k] = InPassage(px, py) ? -3 : -2;
                    else
                    {
                        Nearest(px, py, out float edge, out _, out _);
                        // Within 12 pixels of the outer edge is wall unless a linked footprint
                        // covers the cell, so floors open into linked buildings. Anything within 5
                        // of a partition is wall too. -3 marks floor not yet given a room.
                        _roomOf[k] = edge < 12f && !Into(px, py) || ToPartition(new Vector2(px, py), out _, out _) < 5f ? -2 : -3;
                        // Wells exist only above the ground storey and are never flooded into a
                        // room.
                        if (_roomOf[k] == -3 && _plan.level > 0 && InWell(new Vector2(px, py), out _))
                            _roomOf[k] = -4;
                    }
                }
            _roomCount = 0;
            Queue<int> queue = new Queue<int>();
            List<Vector2> middles = new List<Vector2>();
            List<int> cells = new List<int>();
            for (int n = 0; n < _roomOf.Length; n++)
            {
                if (_roomOf[n] != -3) continue;
                cells.Clear();
                // Cells are numbered when queued, not when taken, so none is queued twice.
                _roomOf[n] = _roomCount;
                queue.Enqueue(n);
                while (queue.Count > 0)
                {
                    int cell = queue.Dequeue();
                    cells.Add(cell);
                    int cx = cell % _rw, cy = cell / _rw;
                    if (cx > 0 && _roomOf[cell - 1] == -3)
                    {
                        _roomOf[cell - 1] = _roomCount;
                        queue.Enqueue(cell - 1);
                    }
                    if (cx < _rw - 1 && _roomOf[cell + 1] == -3)
                    {
                        _roomOf[cell + 1] = _roomCount;
                        queue.Enqueue(cell + 1);
                    }
                    if (cy > 0 && _roomOf[cell - _rw] == -3)
                    {
                        _roomOf[cell - _rw] = _roomCount;
                        queue.Enqueue(cell - _rw);
                    }
                    if (cy < _rh - 1 && _roomOf[cell + _rw] == -3)
                    {
                        _roomOf[cell + _rw] = _roomCount;
                        queue.Enqueue(cell + _rw);
                    }
                }
                // Rooms that are too small become wall without using up an index, so room indices
                // stay dense from 0.
                if (cells.Count < Period)
                {
                    foreach (int cell in cells) _roomOf[cell] = -2;
                    continue;
                }
                Vector2 mean = Vector2.zero;
                foreach (int cell in cells) mean += new Vector2(cell % _rw, cell / _rw);
                mean /= cells.Count;
                // The middle is the room's own cell nearest the mean, so it lies in the room even
                // when the centroid does not.
                int middle = cells[0];
                float best = float.MaxValue;
                foreach (int cell in cells)
                {
                    float d = (new Vector2(cell % _rw, cell / _rw) - mean).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        middle = cell;
                    }
                }
                middles.Add(new Vector2(_rx0 + middle % _rw + 0.5f, _ry0 + middle / _rw + 0.5f));
                _roomCount++;
            }
            _middles = middles.ToArray();
            // Welled reads the finished room indices, so it must follow the flood.
            Welled();
            Sided();
        }

        /// <summary>
        /// A stair's foot, direction, length and half width in pixels; a ladder reaches
        /// <see cref="LadderReach"/> in the direction it steps off to. False when the stair does not
        /// start on a storey of this building or is too short.
        /// </summary>
        private bool Flight(Stair stair, out Vector2 foot, out Vector2 way, out float length, out float half)
        {
            StairEnds(stair, out Vector3 bottom, out Vector3 top);
            foot = (Vector2)bottom / Pixel;
            way = (Vector2)top / Pixel - foot;
            length = way.magnitude;
            half = stair.ladder ? 6f : Mathf.Max(5f, stair.width * _scale * 0.5f);
            // Ladders need only half a pixel of run; stairs need 12.
            if (stair.from < 0 || stair.from >= levels.Count || length < (stair.ladder ? 0.5f : 12f)) return false;
            way /= length;
            if (stair.ladder)
            {
                length = LadderReach;
                // A ladder's length becomes its reach, pointing in its stored step-off direction
                // or else along the axis nearest its run.
                way = _offTo.TryGetValue(stair, out Vector2 off) ? off : Square(way);
            }
            return true;
        }

        /// <summary>The direction each ladder steps off to, for the plan being read.</summary>
        private Dictionary<Stair, Vector2> _offTo => OnThread ? _offOut : _offHere;

        private void StairEnds(Stair stair, out Vector3 foot, out Vector3 head)
        {
            // Off the thread, the snapshot ends are used when there are any.
            if (OnThread && _stairsAt.TryGetValue(stair, out var ends))
            {
                foot = ends.Item1;
                head = ends.Item2;
                return;
            }
            foot = World(stair.foot);
            head = World(stair.head);
        }

        /// <summary>The axis direction nearest <paramref name="way"/>.</summary>
        private static Vector2 Square(Vector2 way) =>
            Mathf.Abs(way.x) >= Mathf.Abs(way.y) ? new Vector2(Mathf.Sign(way.x), 0f) : new Vector2(0f, Mathf.Sign(way.y));

        /// <summary>
        /// Picks the first of the ladder's four directions that leads into a room, both at its reach
        /// and twenty pixels out.
        /// </summary>
        private void SteppedOff(Stair stair)
        {
            // The entry is cleared first so that Flight below gives the ladder's own run squared,
            // not a stored direction.
            _offTo.Remove(stair);
            if (!Flight(stair, out Vector2 foot, out Vector2 way, out _, out _)) return;
            // Directions are tried in the order forward, back, left, right. When none leads into a
            // room, no entry is kept.
            foreach (Vector2 off in new[] { way, -way, new Vector2(-way.y, way.x), new Vector2(way.y, -way.x) })
                if (RoomAtPixel(foot + off * LadderReach) >= 0 && RoomAtPixel(foot + off * 20f) >= 0)
                {
                    _offTo[stair] = off;
                    return;
                }
        }

        private static void OnFlight(Vector2 at, Vector2 foot, Vector2 way, out float along, out float aside)
        {
            Vector2 off = at - foot;
            along = Vector2.Dot(off, way);
            // aside is positive to the left of way.
            aside = way.x * off.y - way.y * off.x;
        }

        /// <summary>
        /// True when a pixel position lies in the well of a stair or ladder coming up from the storey
        /// below; <paramref name="which"/> is that stair's index.
        /// </summary>
        private bool InWell(Vector2 at, out int which)
        {
            which = -1;
            for (int k = 0; k < stairs.Count; k++)
            {
                Stair stair = stairs[k];
                // Only stairs coming up from the storey directly below cut wells here.
                if (stair.from != _plan.level - 1 || !Flight(stair, out Vector2 foot, out Vector2 way, out float length, out float half)) continue;
                OnFlight(at, foot, way, out float along, out float aside);
                // A ladder's well is a 19 by 19 square round its foot, whatever its direction. A
                // stair's well runs from 1 before its foot to 1 short of its end, 1 wider than its
                // half width.
                bool inside = stair.ladder
                    ? Mathf.Abs(at.x - foot.x) <= 9f && Mathf.Abs(at.y - foot.y) <= 9f
                    : along >= -1f && along <= length - 1f && Mathf.Abs(aside) <= half + 1f;
                if (inside)
                {
                    which = k;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Where a stair comes out, three pixels past its end.</summary>
        private bool Head(Stair stair, out Vector2 head)
        {
            head = default;
            if (!Flight(stair, out Vector2 foot, out Vector2 way, out float length, out _)) return false;
            // For a ladder this lands LadderReach + 3 along its step-off direction.
            head = foot + way * (length + 3f);
            return true;
        }

        /// <summary>
        /// Gives each well cell of an upper storey the room its stair leads into, or the nearest room
        /// when the stair's head is in none.
        /// </summary>
        private void Welled()
        {
            _plan.wells = null;
            // The ground storey has no wells.
            if (_plan.level == 0) return;
            int[] heads = new int[stairs.Count];
            for (int k = 0; k < stairs.Count; k++)
            {
                // Ladders are stepped off before Head reads their direction through Flight.
                if (stairs[k].ladder && stairs[k].from == _plan.level - 1)
                    SteppedOff(stairs[k]);
                heads[k] = Head(stairs[k], out Vector2 head) ? RoomAtPixel(head) : -1;
            }
            for (int y = 0; y < _rh; y++)
                for (int x = 0; x < _rw; x++)
                {
                    int cell = y * _rw + x;
                    if (_roomOf[cell] != -4) continue;
                    if (_plan.wells == null)
                        _plan.wells = Filled(_roomOf.Length, -1);
                    InWell(new Vector2(_rx0 + x + 0.5f, _ry0 + y + 0.5f), out int which);
                    if (which >= 0 && heads[which] < 0)
                        heads[which] = NearestRoom(x, y);
                    _plan.wells[cell] = which >= 0 ? heads[which] : NearestRoom(x, y);
                }
        }
    }
}
