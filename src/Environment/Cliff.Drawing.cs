/*
 * Renders a cliff piece into its own pixel sheet. The sheet is a set of parallel arrays (_pixels,
 * _drawn, _depth, _owner, _kind and, once needed, _heapAt), all indexed as y * _pw + x. Draw sizes
 * those arrays and walks every column from row 0 upward, writing faces and tops through Put, where
 * the first write to a pixel wins. It then runs the later passes; on a ledge, Seated and Caved
 * overwrite pixels directly. Standing hashes the buildings and cave mouths inside Reach, and with
 * keep set it fills _standing and _caves, which those two passes read.
 */
using UnityEngine;

namespace Environment {
// A ledge's rock, drawn pixel by pixel into its own sheet: the rock's columns, their caps,
// what stands on the ledge cut out of it, and the caves in its face.
public partial class Cliff : MonoBehaviour {
    // One of the stone's five palette shades, dithered between the two nearest.
    private Color32 Toned(float tone, int sx, int sy) {
        // The tone is clamped to 0–4 and split into a whole step and a fraction. The fraction
        // picks the next shade only where it beats the noise dither. For example, tone 2.3 gives
        // palette[3] against a dither of 0.2 and palette[2] against 0.5. Min(4) keeps step + 1
        // inside the five shades.
        Color32[] palette = Palettes[(int)stone];
        tone = Mathf.Clamp(tone, 0f, 4f);
        int step = Mathf.FloorToInt(tone);
        float dither = Noise(sx / 2.3f, sy / 2.3f, seed + 113);
        return palette[Mathf.Min(4, tone - step > dither ? step + 1 : step)];
    }

    // How lit a top is, from the slope of the heights around it.
    private float Surface(int x, int gy) {
        int at = gy * _w + x;
        int here = _high[at];
        // A neighbour that lies off the sheet or is unlabelled (label 0) takes this cell's own
        // height, so at edges and holes the slope on that side reads as flat.
        int left = x > 0 && _label[at - 1] != 0 ? _high[at - 1] : here;
        int right = x + 1 < _w && _label[at + 1] != 0 ? _high[at + 1] : here;
        int below = gy > 0 && _label[at - _w] != 0 ? _high[at - _w] : here;
        int above = gy + 1 < _h && _label[at + _w] != 0 ? _high[at + _w] : here;
        // These are central differences over two cells, halved. For example, left 10 and right 14
        // give dx 2, which adds 0.6 to the base 2.7 for a result of 3.3. The x slope is weighted
        // more and allowed a wider clamp (±1.1) than the y slope (±0.4).
        float dx = (right - left) * 0.5f;
        float dy = (above - below) * 0.5f;
        return 2.7f + Mathf.Clamp(dx * 0.3f, -1.1f, 1.1f) + Mathf.Clamp(dy * 0.1f, -0.4f, 0.4f);
    }

    // The grain of a rounded face: how much lighter or darker a pixel of it is.
    private float FaceGrain(int wx, int up) {
        switch (stone) {
        case Stone.Limestone:
            // The noise is stretched ten times more along up than along x, which draws vertical
            // streaks. Higher noise darkens.
            return -(Noise(wx / 5f, up / 50f, seed + 89) - 0.5f) * 0.6f;
        case Stone.Sandstone: {
            // Bed lines run every 6 pixels of up, bent by noise across x by up to ±2 pixels.
            float course = up + (Noise(wx / 31f, 0.5f, seed + 71) - 0.5f) * 4f;
            int band = Mathf.FloorToInt(course / 6f);
            // Even bands are lighter and odd bands darker, and a per-band Roll jitters each one.
            float grain = ((band & 1) == 0 ? 0.35f : -0.25f) + (Roll(band, 5, seed + 73) - 0.5f) * 0.5f;
            // The lowest pixel of a band is darkened where the noise passes 0.55. About 2.5% of
            // pixels are also darkened as pits.
            if (course - band * 6f < 1f && Noise(wx / 9f, band * 1.3f, seed + 79) > 0.55f) {
                grain -= 1f;
            }
            if (Roll(wx, up, seed + 97) < 0.025f) {
                grain -= 1.6f;
            }
            return grain;
        }
        case Stone.Andesite: {
            float speck = Roll(wx, up, seed + 97);
            // About 8% of pixels are dark specks and 5% light ones, over two noise layers: a fine
            // one and a broad one stretched vertically.
            return (speck < 0.08f ? -0.9f : speck > 0.95f ? 0.6f : 0f)
                - (Noise(wx / 6f, up / 6f, seed + 89) - 0.5f) * 0.9f
                - (Noise(wx / 25f, up / 30f, seed + 91) - 0.5f) * 0.8f;
        }
        default: {
            float speck = Roll(wx, up, seed + 97);
            float grain = speck < 0.07f ? -1.1f : speck > 0.94f ? 0.8f : 0f;
            // Extra darkening is applied where Rise reports less than 1 and the noise passes 0.3.
            if (Rise(wx, up, out _) < 1f && Noise(wx / 8f, up / 14f, seed + 79) > 0.3f) {
                grain -= 1.6f;
            }
            return grain - (Noise(wx / 9f, up / 9f, seed + 89) - 0.5f) * 0.4f;
        }
        }
    }

    // The grain of a rounded top.
    private float TopGrain(int wx, int wy) {
        // One Roll per pixel feeds the speck choice for all stones. Sandstone has the fewest dark
        // specks (2%); only the default stone also has light ones.
        float speck = Roll(wx, wy, seed + 101);
        switch (stone) {
        case Stone.Limestone:
            return (speck < 0.05f ? -1.3f : 0f) + (Noise(wx / 10f, wy / 7f, seed + 103) - 0.5f) * 0.8f;
        case Stone.Sandstone:
            return (speck < 0.02f ? -1.3f : 0f) + (Noise(wx / 12f, wy / 8f, seed + 103) - 0.5f) * 0.9f;
        default:
            return (speck < 0.07f ? -1.1f : speck > 0.94f ? 0.7f : 0f) + (Noise(wx / 9f, wy / 7f, seed + 103) - 0.5f) * 0.5f;
        }
    }

    // Sets a pixel unless one is there already; the first drawn wins.
    private void Put(int x, int y, Color32 colour, int depth, int owner, byte kind) {
        // Rows outside the sheet and fully transparent colours are dropped. x is not checked, so
        // callers must keep it within 0.._pw-1.
        if (y < 0 || y >= _ph || colour.a == 0) {
            return;
        }
        int at = y * _pw + x;
        // First write wins. Because Draw handles lower rows first, a lower row's face hides
        // anything a higher row would draw on the same pixel.
        if (_drawn[at]) {
            return;
        }
        _pixels[at] = colour;
        _drawn[at] = true;
        _depth[at] = depth;
        _owner[at] = owner;
        _kind[at] = kind;
    }

    private void Draw(int tallest) {
        _pw = _w;
        // The sheet is taller than the grid by the tallest rise plus 8 rows, so a piece's face can
        // extend above its top row.
        _ph = _h + tallest + 8;
        int size = _pw * _ph;
        _pixels = new Color32[size];
        _drawn = new bool[size];
        _depth = new int[size];
        _owner = new int[size];
        _kind = new byte[size];
        // Clearing _heapAt makes Seated and Caved reallocate it for this sheet size.
        _heapAt = null;
        Cut[] faces = { Take(RockArt.Face), Take(RockArt.FaceTall) };
        Cut[] caps = { Take(RockArt.Cap), Take(RockArt.CapBig) };
        Cut moss = Take(RockArt.Moss);
        // Earth tops draw with the earth art. Every other top uses moss as its flat ground.
        Cut ground = top == Top.Earth ? Take(RockArt.Earth) : moss;
        _tiles = top == Top.Grass ? Take(RockArt.Grass) : top == Top.Dirt ? Take(RockArt.Dirt) : null;
        for (int x = 0; x < _w; x++) {
            // last holds the peak of the run below in this column. It is reset on empty cells, so
            // the next run counts as the start of a new stack.
            int last = int.MinValue;
            int wx = _x0 + x;
            bool done = false;
            for (int row = 0; row < _h; row++) {
                int at = row * _w + x;
                int label = _label[at];
                if (label == 0) {
                    last = int.MinValue;
                    continue;
                }
                // A ledge draws only its front run in each column, boulders aside.
                if (IsLedge && done && !_boulders.Contains(label)) {
                    continue;
                }
                if (IsLedge && !_boulders.Contains(label)) {
                    done = true;
                }
                int rise = _high[at];
                int peak = row + rise;
                int wy = _y0 + row;
                Vector2Int key = _keys[label];
                // A per-piece offset of 0–255 from its key shifts where tiles are sampled, so
                // neighbouring pieces sample at different offsets.
                int shift = (key.x * 37 + key.y * 91) & 255;
                // A piece counts as flat if it is flagged flat, or if its ramp value passes 0.12
                // and it is not a boulder.
                bool flat = _flat[label] || _ramp != null && _ramp[at] > 0.12f && !_boulders.Contains(label);
                // A face is drawn only where the top rises more than one pixel above the previous
                // peak, and it starts just above that peak. For example, with last 20, row 18 and
                // rise 6, peak is 24 and the face fills y 21 to 23.
                if (last == int.MinValue || peak > last + 1) {
                    int from = last == int.MinValue ? row : last + 1;
                    Cut face = faces[(key.x + key.y) & 1];
                    int leftRise = x > 0 ? _high[at - 1] : 0;
                    int rightRise = x + 1 < _w ? _high[at + 1] : 0;
                    // A neighbour more than 4 lower on the left lightens the face to 1.08.
                    // Otherwise, one on the right darkens it to 0.86.
                    float light = leftRise < rise - 4 ? 1.08f : rightRise < rise - 4 ? 0.86f : 1f;
                    // A short step of 4 pixels or less over a run below is drawn as top, not face.
                    // This holds for non-default stones and for flat pieces.
                    bool capped = (stone != default(Stone) || flat) && peak - from <= 4 && last != int.MinValue;
                    for (int y = from; y < peak; y++) {
                        int down = peak - 1 - y;
                        float along = (float)(y - row) / Mathf.Max(1, rise);
                        // Only the first run of a stack, with nothing below it, gets a lean from
                        // its position along the rise.
                        float lean = last == int.MinValue ? Lean(along) : 0f;
                        if (capped && flat) {
                            // Kind 3 marks ground, written with the ground art sampled at the row
                            // it tops.
                            Put(x, y, GroundAt(ground, wx, wy + down), row, label, 3);
                        } else if (OnSlope(wx, _y0 + y, lean)) {
                            Put(x, y, Slope(wx, _y0 + y, lean, _damp[label], caps[(key.x * 3 + key.y) & 1], shift), row, label, Face);
                        } else if (stone == default(Stone)) {
                            // The tile is sampled counting down from the peak. Each full tile
                            // height skips 37 columns, so stacked repeats of the tile do not line
                            // up.
                            Color32 tile = TileDown(face, wx + shift + down / face.h * 37, down);
                            float shade = Mathf.Lerp(0.74f + 0.26f * Mathf.Min(1f, along * 3f), 1.12f, lean);
                            Put(x, y, Shade(tile, light * shade), row, label, Face);
                        } else if (capped) {
                            Put(x, y, RoundTop(at, wx, wy, _y0 + y, _damp[label]), row, label, Cap);
                        } else {
                            Put(x, y, RoundFace(at, wx, y - row, _y0 + y, _damp[label], lean), row, label, Face);
                        }
                    }
                }
                // The peak pixel is always drawn after the face. Flat pieces get ground;
                // non-default stone gets a rounded top; the default stone gets a tiled cap,
                // swapped for moss by noise that grows with overgrown and the piece's damp.
                if (flat) {
                    Put(x, peak, GroundAt(ground, wx, wy), row, label, 3);
                } else if (stone != default(Stone)) {
                    Put(x, peak, RoundTop(at, wx, wy, _y0 + peak, _damp[label]), row, label, Cap);
                } else {
                    Color32 cap = Tile(caps[(key.x * 3 + key.y) & 1], wx + shift, wy + shift);
                    if (overgrown > 0f && Noise(wx / 18f, wy / 12f, seed + 13) > 1f - overgrown * 0.55f - _damp[label] * 0.25f) {
                        cap = Tile(moss, wx, wy);
                    }
                    Put(x, peak, cap, row, label, Cap);
                }
                // Recording the peak lets the next run in the column draw only the face it exposes
                // above this one.
                last = peak;
            }
        }
        if (IsLedge) {
            Lipped();
        }
        Faded();
        Lines();
        Overgrown();
        Bushes();
        // Seated and Caved run last. They write without Put, so the clearings, heaps and mouths
        // override what earlier passes drew.
        if (IsLedge) {
            Spilled();
            Seated();
            Caved();
        }
    }

    // The world area the rock can cover, its face and foot included.
    private Rect Reach => new Rect(_bounds.x, _bounds.y, _bounds.width, _bounds.height + height * (1f + flare) + 2f);

    // A hash of the buildings and cave mouths over the ledge; with `keep`, also gathers them for drawing.
    private int Standing(bool keep) {
        // With keep set, the lists are cleared even when the method returns early. A non-ledge or
        // zero-width piece then keeps nothing and hashes to 0.
        if (keep) {
            _standing.Clear();
            _standingOn.Clear();
            _caves.Clear();
        }
        if (!IsLedge || _bounds.width <= 0f) {
            return 0;
        }
        Rect reach = Reach;
        int hash = 17;
        // Each building's part is added to the hash rather than chained. The result therefore does
        // not depend on the order in which Building.All lists them.
        foreach (Building building in Building.All) {
            if (building == null || !building.isActiveAndEnabled) {
                continue;
            }
            Rect stands = building.StandsIn;
            // An empty StandsIn does not exclude a building; only a non-empty one that misses the
            // reach does.
            if (stands.width > 0f && !stands.Overlaps(reach)) {
                continue;
            }
            if (keep) {
                // A building is kept in _standingOn once its StandsIn passes, even if Footing then
                // fails or its footprint misses the reach.
                _standingOn.Add(building);
            }
            if (!building.Footing(Foot, FootSunk, null)) {
                continue;
            }
            Vector2 min = Foot[0];
            Vector2 max = Foot[0];
            foreach (Vector2 point in Foot) {
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
            if (!Rect.MinMaxRect(min.x, min.y, max.x, max.y).Overlaps(reach)) {
                continue;
            }
            var volume = building.GetComponent<WorldLight.HeightVolume>();
            // The shape hash takes in height plus roof rise, roof peak, roof kind, every footprint
            // point and its sinking (in 1/32 units), and the adit's ruin in hundredths.
            int shape = 17 * 31 + (volume.height + volume.roofRise).GetHashCode();
            shape = shape * 31 + volume.roofPeak.GetHashCode() + (int)volume.roof;
            for (int i = 0; i < Foot.Count; i++) {
                shape = shape * 31 + Mathf.RoundToInt(Foot[i].x * 32f);
                shape = shape * 31 + Mathf.RoundToInt(Foot[i].y * 32f);
                shape = shape * 31 + Mathf.RoundToInt(FootSunk[i] * 32f);
            }
            shape = shape * 31 + (building.adit ? 1 + Mathf.RoundToInt(building.ruined * 100f) : 0);
            hash += (int)Fence.Hash((uint)shape);
            if (!keep) {
                continue;
            }
            // Footing is called again, now filling Skyline, only for buildings being kept.
            building.Footing(Foot, FootSunk, Skyline);
            // Columns that no skyline segment covers keep MinValue. Seated skips those columns.
            float[] skyline = new float[_w];
            for (int x = 0; x < _w; x++) {
                skyline[x] = float.MinValue;
            }
            for (int i = 0; i < Skyline.Count; i++) {
                Vector2 from = Skyline[i] / Pixel - _anchor;
                // Each point joins the next one in turn, and the last point pairs with itself. The
                // height is interpolated at column centres and the highest over overlapping
                // segments is kept, all in sheet pixels relative to _y0.
                Vector2 to = Skyline[Mathf.Min(i + 1, Skyline.Count - 1)] / Pixel - _anchor;
                for (int x = Mathf.Max(0, Mathf.FloorToInt(from.x) - _x0); x <= Mathf.Min(_w - 1, Mathf.CeilToInt(to.x) - _x0); x++) {
                    // Near-vertical segments (x span under 0.001) take their start height, which
                    // avoids dividing by almost zero.
                    float along = to.x - from.x < 0.001f ? 0f : Mathf.Clamp01((x + _x0 + 0.5f - from.x) / (to.x - from.x));
                    skyline[x] = Mathf.Max(skyline[x], Mathf.Lerp(from.y, to.y, along) - _y0);
                }
            }
            Vector2[] outline = new Vector2[Foot.Count];
            float[] sunk = new float[Foot.Count];
            for (int i = 0; i < Foot.Count; i++) {
                outline[i] = Foot[i] / Pixel - _anchor;
                sunk[i] = FootSunk[i] / Pixel;
            }
            // mouth is -1 for an ordinary building. For an adit it is its opening height in pixels
            // when roof is the enum's zero value, and otherwise 0. Seated and Mouthed branch on
            // these three cases.
            float mouth = -1f;
            if (building.adit) {
                mouth = volume.roof == 0 ? volume.height * Mathf.Abs(building.transform.lossyScale.y) / Pixel : 0f;
            }
            _standing.Add((outline, sunk, skyline, mouth, building.adit ? building.ruined : 0f));
        }
        foreach (CaveMouth cave in CaveMouth.All) {
            if (cave == null || !cave.isActiveAndEnabled) {
                continue;
            }
            Vector2 at = cave.transform.position;
            // A cave is kept if its width meets the reach horizontally and its position lies
            // within the reach vertically, allowing one unit below.
            if (at.x + cave.width * 0.5f < reach.xMin || at.x - cave.width * 0.5f > reach.xMax || at.y < reach.yMin - 1f || at.y > reach.yMax) {
                continue;
            }
            int shape = 17 * 31 + Mathf.RoundToInt(at.x * 32f);
            shape = shape * 31 + Mathf.RoundToInt(at.y * 32f);
            shape = shape * 31 + Mathf.RoundToInt(cave.width * 32f);
            shape = shape * 31 + Mathf.RoundToInt(cave.height * 32f);
            shape = (shape * 31 + (int)cave.sort) * 31 + cave.Look;
            hash += (int)Fence.Hash((uint)shape);
            if (keep) {
                // Caves are stored in anchor-relative pixels, with their width and height also
                // converted to pixels.
                _caves.Add((at / Pixel - _anchor, cave.width / Pixel, cave.height / Pixel, (int)cave.sort, cave.Look));
            }
        }
        return hash;
    }

    // Whether a sheet pixel lies inside the footprint of a building standing on the ledge.
    private bool InBuilding(float px, float py) {
        Vector2 point = new Vector2(px + _x0, py + _y0);
        foreach (var standing in _standing) {
            Vector2[] outline = standing.Item1;
            bool inside = false;
            // This is the even–odd crossing test: a ray to the right flips inside at each edge it
            // crosses. The condition needs a.y and b.y on opposite sides of the point, so b.y -
            // a.y is never zero in the division.
            for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++) {
                Vector2 a = outline[i];
                Vector2 b = outline[j];
                if ((a.y > point.y) != (b.y > point.y) && point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x) {
                    inside = !inside;
                }
            }
            if (inside) {
                return true;
            }
        }
        return false;
    }

    // Clears the rock where buildings stand on the ledge and heaps rubble at their feet.
    private void Seated() {
        if (_standing.Count == 0) {
            return;
        }
        // bottom holds each column's lower edge with the sinking applied, and foot the same edge
        // unsunk. Columns Bottoms leaves at MaxValue are skipped.
        float[] bottom = new float[_pw];
        float[] foot = new float[_pw];
        if (_heapAt == null || _heapAt.Length != _pixels.Length) {
            _heapAt = new int[_pixels.Length];
        }
        foreach (var (outline, sunk, skyline, mouth, ruin) in _standing) {
            Bottoms(outline, sunk, bottom);
            Bottoms(outline, new float[sunk.Length], foot);
            // front is the lowest unsunk foot edge over the whole sheet. Every heap pixel for this
            // building stores front - 2 in _heapAt.
            float front = float.MaxValue;
            for (int x = 0; x < _pw; x++) {
                front = Mathf.Min(front, foot[x]);
            }
            for (int x = 0; x < _pw; x++) {
                if (bottom[x] == float.MaxValue || x >= skyline.Length || skyline[x] == float.MinValue) {
                    continue;
                }
                int from = Mathf.Max(0, Mathf.RoundToInt(bottom[x]));
                int to = Mathf.Min(_ph - 1, Mathf.RoundToInt(skyline[x]));
                if (mouth > 0f) {
                    // For an adit with a set opening, clearing stops at the opening's top instead
                    // of the skyline.
                    to = Mathf.Min(to, Mathf.RoundToInt(foot[x] + mouth));
                }
                int owner = 0;
                int depth = 0;
                bool found = false;
                // Up to three rows just below the cleared span are searched for rock with an
                // owner. The first hit lends its owner and depth to the rubble.
                for (int y = Mathf.Min(from - 1, _ph - 1); y >= Mathf.Max(0, from - 3) && !found; y--) {
                    int at = y * _pw + x;
                    if (_drawn[at] && _owner[at] != 0) {
                        found = true;
                        owner = _owner[at];
                        depth = _depth[at];
                    }
                }
                for (int y = from; y <= to; y++) {
                    int at = y * _pw + x;
                    _drawn[at] = false;
                    _pixels[at] = default(Color32);
                }
                // Only ordinary buildings (mouth < 0) with rock found below get a rubble heap.
                // Adits get their spoil from Mouthed.
                if (found && mouth < 0f) {
                    int wx = _x0 + x;
                    // The heap is 6 pixels plus two noise layers at different scales, so its
                    // height varies from column to column.
                    int heap = 6 + Mathf.RoundToInt(Noise(wx / 11f, 0.5f, seed + 331) * 14f + Noise(wx / 3f, 1.5f, seed + 333) * 5f);
                    for (int y = Mathf.Max(0, from - 2); y < Mathf.Min(_ph, from + heap); y++) {
                        int at = y * _pw + x;
                        // share runs from 0 at two rows below the cleared bottom toward 1 at the
                        // heap top. It feeds Rubble along with the owner's damp, or 0 when the
                        // owner has no damp entry.
                        float share = (float)(y - from + 2) / (heap + 2);
                        Color32 colour = Rubble(wx, _y0 + y, share, owner < _damp.Count ? _damp[owner] : 0f);
                        if (colour.a != 0) {
                            _pixels[at] = colour;
                            _drawn[at] = true;
                            _depth[at] = depth;
                            _owner[at] = owner;
                            _kind[at] = 4;
                            _heapAt[at] = Mathf.FloorToInt(front) - 2;
                        }
                    }
                }
            }
            if (mouth >= 0f) {
                Mouthed(bottom, foot, skyline, mouth, ruin, front);
            }
        }
    }

    private static Color32 Mix(Color32 colour, Color32 to, float share) {
        return Color32.Lerp(colour, to, Mathf.Clamp01(share));
    }

    // A mine's mouth in the rock: the face hewn and seeping around it, its frame, the spoil
    // heaped below it, and, when ruined, fallen stone and greenery over its lintel.
    private void Mouthed(float[] bottom, float[] foot, float[] top, float mouth, float ruin, float front) {
        int first = -1;
        int last = -1;
        // first and last bound the columns the sunk footprint covers. Without any, there is no
        // mouth to draw.
        for (int x = 0; x < _pw; x++) {
            if (bottom[x] != float.MaxValue) {
                if (first < 0) {
                    first = x;
                }
                last = x;
            }
        }
        if (first < 0) {
            return;
        }
        float low = float.MaxValue;
        float high = float.MinValue;
        for (int x = first; x <= last; x++) {
            low = Mathf.Min(low, foot[x]);
            // The mouth's top is foot plus the opening height when one is set. Otherwise it is the
            // highest skyline point over the footprint.
            if (mouth > 0f) {
                high = Mathf.Max(high, foot[x] + mouth);
            } else if (x < top.Length && top[x] != float.MinValue) {
                high = Mathf.Max(high, top[x]);
            }
        }
        if (high == float.MinValue) {
            return;
        }
        int floor = Mathf.RoundToInt(low);
        int roof = Mathf.RoundToInt(high);
        int heapAt = Mathf.FloorToInt(front) - 2;
        int owner = 0;
        int depth = 0;
        // The local function writes a heap pixel over whatever is there, with no first-write rule.
        // It uses the owner and depth taken from the first rock pixel in the scan below.
        void Heaped(int hx, int hy, Color32 colour) {
            if (hx < 0 || hx >= _pw || hy < 0 || hy >= _ph || colour.a == 0) {
                return;
            }
            int at = hy * _pw + hx;
            _pixels[at] = colour;
            _drawn[at] = true;
            _depth[at] = depth;
            _owner[at] = owner;
            _kind[at] = 4;
            _heapAt[at] = heapAt;
        }
        float middle = (first + last) * 0.5f;
        float halfWidth = (last - first) * 0.5f + 1f;
        // The scan covers 17 columns beyond each side and rows from 4 below the floor to 12 above
        // the roof. It skips empty pixels and heaps.
        for (int x = Mathf.Max(0, first - 9 - 8); x <= Mathf.Min(_pw - 1, last + 9 + 8); x++) {
            for (int y = Mathf.Max(0, floor - 4); y <= Mathf.Min(_ph - 1, roof + 9 + 3); y++) {
                int at = y * _pw + x;
                if (!_drawn[at] || _kind[at] == 4) {
                    continue;
                }
                if (owner == 0) {
                    owner = _owner[at];
                    depth = _depth[at];
                }
                int wx = _x0 + x;
                int wy = _y0 + y;
                float aside = x < first ? first - x : x > last ? x - last : 0f;
                float above = y > roof ? y - roof : 0f;
                // Vertical distance is weighted by √1.4 against horizontal distance, and noise of
                // ±1.5 roughens the ring's edge.
                float distance = Mathf.Sqrt(aside * aside + above * above * 1.4f) + (Noise(wx / 3f, wy / 3f, seed + 401) - 0.5f) * 3f;
                if (distance <= 9f) {
                    Color32 hewn = Mix(_pixels[at], Hewn, 0.42f + (Noise(wx / 4f, wy / 3f, seed + 423) - 0.5f) * 0.2f);
                    if (((wx * 2 + wy) % 7 + 7) % 7 == 0 && Roll(wx / 3, wy / 2, seed + 405) < 0.55f) {
                        hewn = Shade(hewn, 0.8f);
                    }
                    // Within 9 pixels the rock is blended toward Hewn, with sparse diagonal tool
                    // marks shaded to 0.8. The outer band past 7.8 is only darkened to 0.62, which
                    // makes a rim.
                    _pixels[at] = distance > 7.8f ? Shade(_pixels[at], 0.62f) : hewn;
                }
                if (distance <= 15f) {
                    // Seepage follows noise across x and fades over 12 rows toward 11 rows above
                    // the roof. The strongest spots in the lower 12 rows turn green.
                    float wet = Mathf.Pow(Noise(wx / 2.2f, 0.5f, seed + 403), 2f) * Mathf.Clamp01((roof + 9 + 2 - y) / 12f) * 2f;
                    if (wet > 0.12f) {
                        _pixels[at] = Mix(_pixels[at], Seep, Mathf.Min(0.6f, wet));
                        if (y < floor + 12 && wet > 0.3f && Noise(wx / 2f, wy / 2f, seed + 407) > 0.45f) {
                            _pixels[at] = Greened(1.2f + wet * 2f, wx, wy);
                        }
                    }
                }
            }
        }
        Color32[] palette = Palettes[(int)stone];
        if (mouth > 0f) {
            for (int x = first; x <= last; x++) {
                for (int y = floor; y <= roof + 1; y++) {
                    // Only an opening with a set height gets a frame: posts on the first and last
                    // columns and a lintel from the roof row up. The left post is shaded 0.9 and
                    // the right 0.72.
                    if (x == first || x == last || y >= roof) {
                        Color32 frame = Mix(palette[Mathf.Clamp(1 + Mathf.FloorToInt(Noise((_x0 + x) / 2f, (_y0 + y) / 2f, seed + 425) * 2.6f), 1, 3)], Hewn, 0.12f);
                        Heaped(x, y, y >= roof ? frame : x == first ? Shade(frame, 0.9f) : Shade(frame, 0.72f));
                    }
                }
            }
        }
        for (int x = Mathf.Max(0, first - 9 - Apron); x <= Mathf.Min(_pw - 1, last + 9 + Apron); x++) {
            float aside = x < first ? first - x : x > last ? x - last : 0f;
            int wx = _x0 + x;
            int from = floor;
            int face = floor;
            if (aside > 0f) {
                // Beside the mouth, the heap starts at the first rock pixel found near the floor,
                // or at the floor if that is lower.
                for (int y = Mathf.Max(0, floor - MostAlong); y < Mathf.Min(_ph, floor + 40); y++) {
                    int at = y * _pw + x;
                    if (_drawn[at] && _kind[at] != 4) {
                        face = y;
                        break;
                    }
                }
                from = Mathf.Min(face, floor);
            }
            // Ruin raises the spoil by up to 45% of the opening's height, most at the middle and
            // tapering toward the sides.
            float rise = ruin * (roof - floor) * 0.45f * Mathf.Clamp01(1f - Mathf.Abs(x - middle) / (halfWidth + 2f) * 0.6f);
            float fade = Mathf.Clamp01(aside / 27f);
            int heap = aside <= 0f
                ? 2 + Mathf.RoundToInt(rise + Noise(wx / 3f, 0.5f, seed + 409) * 2f)
                : Mathf.RoundToInt((5f + Noise(wx / 7f, 1.5f, seed + 411) * 9f + rise * 0.6f) * Mathf.Pow(1f - fade, 0.7f));
            int to = Mathf.Max(face, from) + heap;
            for (int y = from - 2; y < to; y++) {
                float share = (float)(y - from + 2) / (to - from + 2);
                Heaped(x, y, Rubble(wx, _y0 + y, share, owner < _damp.Count ? _damp[owner] : 0f));
            }
        }
        if (ruin <= 0.001f) {
            return;
        }
        // A ruined mouth gets a rough ellipse of fallen stone at each top corner. Its radius is 3
        // + 7 × ruin across, and 80% of that up and down.
        float fall = 3f + ruin * 7f;
        foreach (int side in new[] { first, last }) {
            for (int x = Mathf.FloorToInt(side - fall); x <= Mathf.CeilToInt(side + fall); x++) {
                for (int y = Mathf.FloorToInt(roof - fall * 0.8f); y <= Mathf.CeilToInt(roof + fall * 0.8f); y++) {
                    float across = (x - side) / fall;
                    float up = (y - roof) / (fall * 0.8f);
                    if (across * across + up * up + (Noise(x / 2f, y / 2f, seed + 413) - 0.5f) * 0.6f <= 1f) {
                        Heaped(x, y, Rubble(_x0 + x, _y0 + y, 0.4f + up * 0.3f, 0.5f));
                    }
                }
            }
        }
        for (int x = first - 3; x <= last + 3; x++) {
            int wx = _x0 + x;
            // Greenery hangs along the lintel, 3 columns past each side. It grows taller above and
            // droops longer below as ruin rises.
            int grow = 1 + Mathf.RoundToInt(Noise(wx / 2.5f, 0.5f, seed + 415) * 3f * ruin * 2f);
            int hang = Noise(wx / 4f, 2.5f, seed + 417) > 0.55f ? 2 + Mathf.RoundToInt(Noise(wx / 1.5f, 3.5f, seed + 419) * 5f * ruin) : 1;
            for (int y = roof - grow; y <= roof + 1 + hang; y++) {
                Heaped(x, y, Greened(1.6f + (y - roof) * 0.25f + (Noise(wx / 2f, y / 2f, seed + 421) - 0.5f), wx, _y0 + y));
            }
        }
    }

    // Cuts the caves gathered by `Standing` into the rock.
    private void Caved() {
        if (_caves.Count == 0) {
            return;
        }
        if (_heapAt == null || _heapAt.Length != _pixels.Length) {
            _heapAt = new int[_pixels.Length];
        }
        foreach (var (at, caveWidth, caveHeight, sort, look) in _caves) {
            // Cave positions are turned into sheet coordinates, and the sort is clamped to 0–2 to
            // match CaveShape.
            Cave(at.x - _x0, at.y - _y0, caveWidth, caveHeight, Mathf.Clamp(sort, 0, 2), look);
        }
    }

    // A cave opening's height across its width (u from -1 to 1), by its sort.
    private static float CaveShape(int sort, float u, float lean) {
        // Each sort gives 1 at the centre and falls to 0 at the edges. For example, at u = 0.5
        // sort 0 gives about 0.94 and sort 2 about 0.77. Sort 1 stays nearly flat until close to
        // the edge, tilted by up to 10% by lean.
        float side = Mathf.Min(1f, Mathf.Abs(u));
        if (sort == 2) {
            return Mathf.Pow(1f - Mathf.Pow(side, 1.6f), 0.65f);
        }
        if (sort == 1) {
            return Mathf.Pow(1f - Mathf.Pow(side, 6f), 0.3f) * (0.9f + 0.1f * u * lean);
        }
        return Mathf.Pow(1f - Mathf.Pow(side, 3f), 0.45f);
    }

    // The run of rock (heaps aside) in a column near a row: its lowest and highest pixel.
    private bool FaceColumn(int x, int near, out int foot, out int top) {
        foot = top = 0;
        if (x < 0 || x >= _pw) {
            return false;
        }
        // The scan runs upward from 12 rows below near. The first non-heap rock pixel sets the
        // foot, and top climbs while the run above stays unbroken non-heap rock.
        for (int y = Mathf.Max(0, near - 12); y < Mathf.Min(_ph, near + MostAlong); y++) {
            int at = y * _pw + x;
            if (_drawn[at] && _kind[at] != 4) {
                foot = top = y;
                while (top + 1 < _ph && _drawn[(top + 1) * _pw + x] && _kind[(top + 1) * _pw + x] != 4) {
                    top++;
                }
                return true;
            }
        }
        return false;
    }
}
}
