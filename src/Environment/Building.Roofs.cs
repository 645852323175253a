using System;
using System.Collections.Generic;
using UnityEngine;
using WorldLight;
using static WorldLight.HeightVolume;

namespace Environment
{
    public partial class Building : MonoBehaviour
    {
        /// <summary>A coat of soot on top of whatever colour it is, clusters thickest where the fire topped.</summary>
        Color32 Charred(Color32 colour, float u, int v, int high, Wall kind)
        {
            if (charred <= 0.001f)
            {
                return colour;
            }
            // up runs from 0 at the foot to 1 at the top. The Max keeps a zero or negative height
            // from dividing by zero.
            float up = Mathf.Clamp01(v / Mathf.Max(1f, high));
            if (Stone(kind))
            {
                float shade = Smooth(u / 9f, v / 30f, 151);
                // With charred 1, up 1 and shade 0.5 the coat is 0.75, scaled by 0.85 below.
                float coat = charred * Mathf.Clamp01(0.15f + up * 0.6f + (shade - 0.5f) * 0.7f);
                return Mix(colour, Soot, coat * 0.85f);
            }
            float lick = Smooth(u / 11f, v / 8f, 153) + (1f - up) * 0.35f;
            float cover = charred * 1.25f - lick * 0.6f;
            // Where the flames licked hardest there is only a light wash of soot.
            if (cover <= 0f)
            {
                return Mix(colour, Soot, charred * 0.35f);
            }
            int strip = Mathf.FloorToInt(v / 3f);
            float register = Roll(strip, 0, 155) * 4f;
            int at = Mathf.FloorToInt(u + register);
            int mote = Mathf.FloorToInt((u + register) / 5f);
            // Each strip is 3 rows tall and slid by its own register of up to 4 px, so the motes
            // do not line up in columns. `(v % 3 + 3) % 3` keeps the remainder non-negative for
            // negative v. The first row of a strip and every fifth column can go deep char.
            Color32 burn = (v % 3 + 3) % 3 == 0 && Roll(mote, strip, 157) < 0.25f || (at % 5 + 5) % 5 == 0 && Roll(mote, strip, 159) < 0.5f
                ? CharDeep
                : Roll(mote, strip, 161) < 0.18f ? Shade(Char, 1.5f) : Roll(mote, strip, 163) < 0.1f ? Mix(Char, Ash, 0.5f) : Char;
            // The char takes its brightness from the colour under it, from 0.6 on black to 2.0 on
            // white, so dark walls get darker soot.
            burn = Shade(burn, 0.6f + Light(colour) / 255f * 1.4f);
            // Any cover of 0.5 or more shows the burn in full.
            return Mix(colour, burn, Mathf.Clamp01(cover * 2f));
        }

        /// <summary>The same timber with its bark written on: grey weathered grain, a darker seam, a lichen patch, live bark that still has colour in it.</summary>
        Cut Barked(RectInt where)
        {
            // Results are cached per rect, so each rect is built once and the same Cut is returned
            // after.
            if (_barked.TryGetValue(where, out Cut hit))
            {
                return hit;
            }
            Cut wood = Take(where);
            hit = new Cut { w = wood.w, h = wood.h, pixels = new Color32[wood.pixels.Length] };
            for (int y = 0; y < wood.h; y++)
            {
                for (int x = 0; x < wood.w; x++)
                {
                    Color32 p = wood.At(x, y);
                    float w = Mathf.Clamp01(Light(p) / 150f);
                    // The squared curve keeps dark wood near the bark colour. At w 0.5 it is 0.3
                    // of the way and at 1 all the way.
                    Color32 c = Color32.Lerp(new Color32(40, (byte)Hoarded, 28, 255), new Color32(132, 120, 100, 255), w * w * 0.8f + w * 0.2f);
                    float roll = Roll(x, y, 173);
                    if ((x * 7 + y / 3) % 5 == 0 && w > 0.25f)
                    {
                        c = Shade(c, 0.8f);
                    }
                    // One roll drives both, so a lichen patch and a pale fleck never fall on the
                    // same pixel.
                    if (roll < 0.05f && w > 0.4f)
                    {
                        c = new Color32(138, 146, 112, 255);
                    }
                    else if (roll > 0.96f && w > 0.3f)
                    {
                        c = Shade(c, 1.18f);
                    }
                    // The source alpha is kept, so the cut-out shape is unchanged.
                    c.a = p.a;
                    hit.pixels[y * hit.w + x] = c;
                }
            }
            _barked[where] = hit;
            return hit;
        }

        /// <summary>
        /// What shows through an opening: on a ruined one the fill heaped up from the foot and a
        /// fallen beam, then receding rows of framing, and far in a boarded walk, a rill or gravel
        /// fading into the dark.
        /// </summary>
        Color32 Tunnel(in Hole hole, float a, float b)
        {
            float wide = hole.wide, tall = hole.tall, mid = wide * 0.5f;

            Cut plank = Take(BuildingArt.Beam), log = Take(BuildingArt.Post);
            int hx = Mathf.FloorToInt(a), hy = Mathf.FloorToInt(b);

            // Where it has fallen in, fill heaps up from the foot and a beam lies across.
            if (ruined > 0.001f)
            {
                // The heap peaks at 0.3 of the width and falls to nothing 0.75 of the width away,
                // with ±2 px of noise. With ruined at 1 and tall at 40 it stands 22 px at its
                // peak.
                float swell = ruined * tall * 0.55f * Mathf.Clamp01(1f - Mathf.Abs(a - wide * 0.3f) / (wide * 0.75f))
                              + (Smooth(a / 3f, 0.5f, 181) - 0.5f) * 4f;
                if (b < swell)
                {
                    // Within 2 px of the heap's top the band goes one step lighter, and it is
                    // clamped to the four gravel shades.
                    int band = Mathf.Clamp(Mathf.FloorToInt(Smooth(a / 2.5f, b / 2f, 183) * 3.2f + (swell - b < 2f ? 1f : 0f)), 0, 3);
                    return Shade(Gravel[band], 0.75f);
                }
                float run = b - tall * 0.62f + (a - wide * 0.2f) * 0.45f;
                if (Mathf.Abs(run) < 1.5f && a > wide * 0.12f && a < wide * 0.9f)
                {
                    return Shade(Tile(plank, a, run + 3f, false), 0.6f);
                }
            }

            // Frames receding in rows, each darker and narrower, leaning where it is ruined.
            for (int row = 0; row < 4; row++)
            {
                int at = 3 + row * 12;
                // Rows lie in b order, so the first row reached wins and rows above b never draw.
                if (b < at) break;
                float shade = 0.62f - row * 0.16f;
                // The lean alternates direction row by row and grows with height above the row.
                float taper = ruined * (b - at) * 0.18f * (row % 2 == 0 ? 1f : -1f);
                float ra = 1f + row * 1.5f;
                if (b < at + 2 && a >= ra && a < wide - ra) return Shade(Tile(plank, a, b - at + 2, false), shade);
                // Posts are 3 wide and set in 1.5 px further each row.
                float n = ra + taper, f = wide - ra - 3f - taper;
                if ((a >= n && a < n + 3f) || (a >= f && a < f + 3f))
                    return Shade(Tile(log, a - (a < mid ? n : f) + 1.5f, b - at, false), shade);
            }

            // deep is 1 at the foot and 0 from b = 40.8, just past the last frame row at 39. At b
            // = 20.4 only a quarter of the ground shows through the pit colour.
            float deep = Mathf.Clamp01(1f - b / 40.8f);
            // A 7-wide boarded walk runs down the middle with a gap every third row. The +300
            // keeps the modulo non-negative.
            Color32 ground = Mathf.Abs(a - mid) < 3.5f
                ? ((hy + 300) % 3 == 0 ? Gap : Shade(Tile(Take(BuildingArt.FloorPlanks), a, hy / 3 * 7, true), 0.8f))
                : (rill && a >= mid + 4f && a < mid + 6.5f
                    ? Water[Roll(hx, hy / 2, 185) < 0.15f ? 3 : 1]
                    : Gravel[Mathf.Clamp(Mathf.FloorToInt(Smooth(a / 2f, b / 1.5f, 187) * 2.5f), 0, 2)]);
            return Mix(Pit, ground, deep * deep);
        }

        /// <summary>
        /// A winding head over a pit mouth: two posts carrying iron bearings and a wooden drum
        /// with its rope, a rope and block hanging over the middle, and sill logs and a dressed lip
        /// over the dark pit, all above the floor running in.
        /// </summary>
        Color32 Windlass(in Hole hole, float a, float b)
        {
            float wide = hole.wide, tall = hole.tall, mid = wide * 0.5f, mouth = wide * 0.3f;
            int hx = Mathf.FloorToInt(a), hy = Mathf.FloorToInt(b);
            // Everything is laid out for a 52-tall hole and scaled within 0.7 to 1.3. At 52 it
            // gives ridge 5, sill 14, bearing 23, drum 34 and rope bottom 40.
            float scale = Mathf.Clamp(tall / 52f, 0.7f, 1.3f);
            int ridge = Mathf.RoundToInt(5f * scale), sill = Mathf.RoundToInt(14f * scale),
                bearing = Mathf.RoundToInt(23f * scale), drum = Mathf.RoundToInt(34f * scale), ropeBottom = drum + 6;

            Cut log = Take(BuildingArt.Logs), post = Take(BuildingArt.Post);
            // The posts are 3 wide and stand just outside the mouth on each side.
            float spacing = mid - mouth - 4f, strut = mid + mouth + 1f;
            // The posts are tested first, so they cover the bearings and the drum where they
            // overlap.
            if (b >= ridge && b < ropeBottom + 2 && ((a >= spacing && a < spacing + 3f) || (a >= strut && a < strut + 3f)))
                return Shade(Tile(post, a - (a < mid ? spacing : strut) + 1.5f, b, false), 0.7f);

            // Iron bearing blocks either side, with a timber cheek behind each.
            if ((a >= spacing - 5f && a < spacing) || (a >= strut + 3f && a < strut + 8f))
            {
                float d = a < mid ? spacing - a : a - strut - 3f;
                if (hy >= drum + 2 && hy < drum + 4 && d < 5f)
                    return Shade(Iron, hy == drum + 3 ? 2f : 1.4f);
                // Only the outer 1.5 px of each side strip is the timber cheek.
                if (d >= 3.5f && hy >= drum - 4 && hy < drum + 4)
                    return Shade(LitWood, d < 4.2f ? 1.35f : 1.05f);
            }
            if (b >= drum && b < ropeBottom && a >= spacing + 3f && a < strut)
            {
                int band = hy - drum;
                Color32 rim = band >= 4 ? LitWood : band <= 1 ? DarkWood : Shade(LitWood, 0.85f);
                if (Mathf.Abs(a - mid) < mouth * 0.5f)
                {
                    // The rope wound over the middle of the drum.
                    rim = (hx + 300) % 3 == 2 ? Shade(Rope, 0.6f) : (band >= 4 ? Shade(Rope, 1.15f) : Rope);
                }
                return Shade(rim, 0.85f);
            }

            // The rope hanging from the drum, and the iron-bound block it ends in.
            if (b >= bearing - 4 && b < drum && Mathf.Abs(a - mid) < 1f)
                return Rope;
            if (b >= bearing - 3 && b < bearing + 3 && Mathf.Abs(a - mid) < 3.5f)
            {
                return (hy == bearing || Mathf.Abs(a - mid) >= 3f) ? Iron : Shade(LitWood, 0.8f);
            }
            if (Mathf.Abs(a - mid) < mouth)
            {
                // Sill logs over the mouth, then the dressed lip, then the dark pit between its sides.
                if (b >= ridge && b < sill) return Shade(Tile(log, a, b - ridge + 2, true), 0.8f);
                if (b >= sill && b < sill + 2) return Shade(LitWood, 0.95f);
                if (b >= sill + 2 && b < bearing + 4)
                {
                    // Within 2.5 px of the mouth's sides, and in the top 2 rows, the logs show
                    // instead of the pit.
                    if (Mathf.Abs(a - mid) > mouth - 2.5f || b >= bearing + 2) return Shade(Tile(log, a, b, true), 0.45f);
                    return Pit;
                }
            }
            float deep = Mathf.Clamp01(1f - b / tall * 0.8f);
            Color32 ground = (hy + 400) % 4 == 0 ? Gap : Shade(Tile(Take(BuildingArt.FloorPlanks), a, hy / 4 * 9, true), 0.75f);
            return Mix(Shade(Within, 1.2f), ground, b < ridge + 2 ? 0.9f : deep * 0.6f);
        }

        /// <summary>The first opening a way goes through: one in the outer wall at ground level that can be passed.</summary>
        int FirstWay()
        {
            for (int i = 0; i < _holes.Count; i++)
            {
                // The first match in list order wins; when there is none the result is -1, and
                // WorkedAt paints nothing.
                if (_holes[i].wall < 0 && _holes[i].bottom <= 2f
                    && (_holes[i].filling == Opening.Filling.Open || _holes[i].filling == Opening.Filling.Gate || _holes[i].filling == Opening.Filling.Grilled))
                    return i;
            }
            return -1;
        }

        int WorkReach()
        {
            if (track <= 0.001f && spoil <= 0.001f && !rill) return 0;
            // This must cover the farthest reach WorkedAt can paint: the track, the spoil height
            // and the rill's 1.6-times length, plus a 4 px margin.
            return Mathf.CeilToInt(Mathf.Max(track * _scale,
                spoil > 0.001f ? 22f + spoil * 50f : 0f,
                rill ? Mathf.Max(track * _scale, 30f) * 1.6f : 0f)) + 4;
        }

        bool WorkedAt(int x, int gy, out Color32 colour)
        {
            colour = default;
            int form = FirstWay();
            if (form < 0) return false;
            Hole ways = _holes[form];
            Vector2 outward = ways.faces.normalized;
            Vector2 offset = new Vector2(x + 0.5f, gy + 0.5f) - ways.at;
            // depth is measured outward from the way's face past its inset, so negative values lie
            // inside.
            float depth = Vector2.Dot(offset, outward) - ways.inset;
            float sideways = Vector2.Dot(offset, ways.along);
            // The building's own footprint is never worked.
            if (depth < -1f || _base.Inside(x + 0.5f, gy + 0.5f)) return false;

            float haul = track * _scale;
            // The track is tested first and is 14 wide, so it lies over the rill and the spoil.
            if (haul > 0f && depth < haul && Mathf.Abs(sideways) < 7f)
            {
                // Boards laid out from the way in short lengths, with a muddy joint between them
                // and the odd one missing.
                int shaft = Mathf.FloorToInt(depth / 4f);
                float along = Roll(shaft, 191);
                // Boards are 4 deep. The last unit of each is a mud joint, and 6% of boards are
                // missing altogether.
                if (along < 0.06f || depth - shaft * 4f >= 3f)
                {
                    colour = Mix(Gravel[0], Mud, 0.5f);
                    return true;
                }
                Color32 plank = Shade(Tile(Take(BuildingArt.FloorPlanks), sideways + shaft * 13, depth, true), 0.85f + Roll(shaft, 193) * 0.15f);
                colour = Mathf.Abs(sideways) >= 6f ? Shade(plank, 0.7f) : plank;
                return true;
            }

            if (rill)
            {
                float length = Mathf.Max(haul, 30f) * 1.6f;
                // The rill runs about 10 to one side, wandering ±3, and drifts out a further 0.15
                // per unit past the end of the track.
                float where = 10f + (Smooth(depth / 14f, 0.5f, 195) - 0.5f) * 6f + Mathf.Max(0f, depth - haul) * 0.15f;
                float off = Mathf.Abs(sideways - where);
                if (depth < length && off < 3.5f)
                {
                    // The outer band from 2.2 to 3.5 is mud. The core under 0.8 uses water shade
                    // 2, and 12% of cells glint with shade 3.
                    colour = off >= 2.2f ? Mud : Water[Roll(x, gy, 197) < 0.12f ? 3 : off < 0.8f ? 2 : 1];
                    return true;
                }
            }

            if (spoil > 0.001f)
            {
                float height = 22f + spoil * 50f;
                float spread = 9f + depth * 0.9f;
                float ground = Mathf.Max(depth / height, Mathf.Abs(sideways) / spread) + (Smooth(x / 6f, gy / 5f, 199) - 0.5f) * 0.5f;
                // A cell is spoil when its scaled distance from the heap falls below 0.45 + 0.45 ×
                // spoil, give or take 0.1.
                if (ground < 0.45f + spoil * 0.45f + (Roll(x, gy, 201) - 0.5f) * 0.2f)
                {
                    int band = Mathf.Clamp(Mathf.FloorToInt(Smooth(x / 2f, gy / 2f, 203) * 3.4f + Roll(x, gy, 207) * 0.8f), 0, 3);
                    colour = Roll(x / 2, gy / 2, 205) < 0.07f ? Shade(Gravel[3], 1.15f) : Shade(Gravel[band], 1.2f);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The gable: a beam course low down and boarding above, with a post where the roof peaks
        /// over it, shaded by which way the face turns.
        /// </summary>
        Color32 GableAt(int x, int gy, float along, int vl, Vector2 faces)
        {
            Color32 p = vl < 4 ? Tile(Take(BuildingArt.Beam), along, vl + 1, false) : Tile(Take(BuildingArt.Planks), along, vl, true);
            if (vl >= 4)
            {
                float roof = TopHigh(x, gy);
                // A post stands where the roof is at least as high as two columns to either side,
                // that is under the peak. x & 1 alternates between columns 2 and 3 of the post
                // art.
                if (roof >= TopHigh(x - 2, gy) - 0.01f && roof >= TopHigh(x + 2, gy) - 0.01f)
                    p = Tile(Take(BuildingArt.Post), 2 + (x & 1), vl, false);
            }
            // Faces turned toward -x lose up to 10% of their light, and faces turned toward +x up
            // to 22%.
            return Shade(p, 1f - faces.x * (faces.x < 0f ? 0.1f : 0.22f));
        }

        /// <summary>
        /// What the slope is laid with, and the piece that is laid over the ridge line: tile and
        /// its cap, slate with slate, mossy tiles, shingles, straw with a straw ridge, and bark
        /// strips written over shingles.
        /// </summary>
        Cut Roofed(out Cut cap)
        {
            switch (roofing)
            {
                case Roofing.Slate: cap = Take(BuildingArt.SlateCap); return Take(BuildingArt.Slate);
                case Roofing.MossyTiles: cap = Take(BuildingArt.OliveCap); return Take(BuildingArt.Olive);
                case Roofing.Shingles: cap = Take(BuildingArt.ShingleCap); return Take(BuildingArt.Shingle);
                case Roofing.Thatch: cap = Take(BuildingArt.ThatchCap); return Take(BuildingArt.Thatch);
                case Roofing.Bark: cap = Barked(BuildingArt.ShingleCap); return Barked(BuildingArt.Shingle);
                default: cap = Take(BuildingArt.TilesCap); return Take(BuildingArt.Tiles);
            }
        }

        /// <summary>
        /// One slope of a spread roof: the laps run along its run, shaded by which way it faces,
        /// darker where it is rebated or jettied, with moss where asked.
        /// </summary>
        Color32 SpreadAt(int x, int gy, int sy, int which, byte flags)
        {
            Cut roof = Roofed(out Cut cap);
            // A negative index falls back to the first run.
            Run r = _field.runs[Mathf.Max(0, which)];
            Vector2 up = r.n;
            Vector2 dir = r.d.sqrMagnitude > 0f ? r.d.normalized : new Vector2(-up.y, up.x);
            // Flip the run direction so that `along` always grows to the right, or upward on a
            // vertical run. Both slopes of a ridge then count their laps the same way, whichever
            // end the run was traced from.
            if (dir.x < -0.0001f || (Mathf.Abs(dir.x) <= 0.0001f && dir.y < 0f)) dir = -dir;
            float along = x * dir.x + gy * dir.y;
            if ((flags & 2) != 0)
            {
                // The ridge course: cap pieces along the run, or across where the run is diagonal.
                if (Mathf.Abs(up.y) > 0.7f || Mathf.Abs(up.x) > 0.7f) return Shade(Tile(cap, along, 3f, false), up.x > 0.7f ? 0.9f : 1f);
                return Shade(Tile(cap, x + gy, 3f, false), up.x > 0f ? 0.9f : 1f);
            }
            FieldAt(x, gy, out float depth, out _, out _);
            float xa = 1f - _slope * up.y;
            // The sign flips with which way the slope faces in y, so the laps count from the same
            // edge on both slopes.
            float xb = depth * (up.y > 0.0001f ? -xa : xa);
            Color32 colour = Tile(roof, along, xb, false);
            // Slopes facing -x gain 6%, facing +x lose up to 26%, and facing +y lose up to 12%.
            colour = Shade(colour, 1f + Mathf.Max(0f, -up.x) * 0.06f
                                        - Mathf.Max(0f, up.x) * 0.26f - Mathf.Max(0f, up.y) * 0.12f);
            colour = (flags & 4) != 0 ? Shade(colour, 0.6f) : (flags & 16) != 0 ? Shade(colour, 0.8f) : colour;
            // MossyTiles always grows at least 0.4 of moss.
            float intent = Mathf.Max(moss, roofing == Roofing.MossyTiles ? 0.4f : 0f);
            if (intent <= 0f) return colour;
            // low is 1 at the eaves and reaches 0 at 0.9 of the run's inward depth.
            float low = Mathf.Max(0f, 1f - depth / Mathf.Max(1f, Inward(r) * 0.9f));
            float wet = RoofMoss.Wet(intent, low, up.y, along, xb, seed);
            if ((flags & Wide) != 0) wet += intent * 0.3f;
            return RoofMoss.Grow(colour, roof.Laps, roof.h, roofing == Roofing.Thatch, along, xb,
                Mathf.Min(wet * 1.3f, 1.5f), low, seed);
        }

        /// <summary>The same growth for the slopes built to a profile, in the same slope axis the laps run by.</summary>
        Color32 Mossed(Color32 colour, Cut tiles, float u, float v, float low, float north)
        {
            float intent = Mathf.Max(moss, roofing == Roofing.MossyTiles ? 0.4f : 0f);
            if (intent <= 0f) return colour;
            float wet = RoofMoss.Wet(intent, Mathf.Clamp01(low), north, u, v, seed);
            return RoofMoss.Grow(colour, tiles.Laps, tiles.h, roofing == Roofing.Thatch, u, v,
                Mathf.Min(wet * 1.3f, 1.5f), Mathf.Clamp01(low), seed);
        }

        Color32 RoofAt(int x, int gy, int sy, int which, byte flags)
        {
            if (_field != null) return SpreadAt(x, gy, sy, which, flags);
            Cut roof = Roofed(out Cut cap);
            // u and v run from -1 to 1 across the footprint.
            float u = (x - _middle.x) / _half.x;
            float v = (gy - _middle.y) / _half.y;
            RoofShape shape = _volume.roof;
            bool gabled = shape is RoofShape.Gabled or RoofShape.Crossed;
            bool soleSloping = shape == RoofShape.RidgeY || (gabled && Mathf.Abs(u) > Mathf.Abs(v));
            // The cap band covers the last 4 px below the ridge. With a half of 20 that is a
            // profile above 0.8.
            if ((shape == RoofShape.RidgeX || shape == RoofShape.RidgeY) && _volume.RoofProfile(Local(x + 0.5f, gy + 0.5f), _footBounds)
                    > 1f - 4f / (shape == RoofShape.RidgeX ? _half.y : _half.x))
                // Along the ridge: the cap pieces.
                return Tile(cap, shape == RoofShape.RidgeX ? x : gy, 3f, false);
            if (_round && gabled)
            {
                // Saddle round roof, cylindrical over y, laps around it.
                float fromCentre = Mathf.Sqrt(u * u + v * v);
                float saddle = sy + _half.y * Mathf.Sqrt(Mathf.Max(0f, 1f - u * u));
                // The cap strip near the centre takes no moss.
                Color32 clay = fromCentre < 0.1f ? Tile(cap, x, 3f, false) : Tile(roof, x, saddle, false);
                clay = Shade(clay, 1f - Mathf.Max(0f, u) * 0.35f + Mathf.Max(0f, -u) * 0.05f);
                return fromCentre < 0.1f ? clay : Mossed(clay, roof, x, saddle, fromCentre, v / Mathf.Max(0.1f, fromCentre));
            }
            // Hip cap pieces lie where |u| and |v| meet, within 2.5 px.
            if (shape == RoofShape.Peak && Mathf.Abs(Mathf.Abs(u) - Mathf.Abs(v)) < 2.5f / Mathf.Min(_half.x, _half.y))
                return Shade(Tile(cap, x + gy, 3f, false), u > 0f ? 0.9f : 1f);

            // The laps run with the slope this cell lies on; how far across the roof it lies sets
            // how low it is for the moss.
            Color32 c = Tile(roof, x, soleSloping ? gy : sy, false);
            c = soleSloping && u > 0f ? Shade(c, 0.76f) : c;
            float lap = shape switch
            {
                RoofShape.RidgeY => Mathf.Abs(u),
                RoofShape.RidgeX => Mathf.Abs(v),
                _ => Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)),
            };
            return Mossed(c, roof, x, soleSloping ? gy : sy, lap, soleSloping ? 0f : Mathf.Sign(v));
        }

        /// <summary>Sets out what stands on the roof: dormers and hatches along each run, chimneys, the poles, and stairs down from the doorways.</summary>
        void Placed()
        {
            // Everything is rebuilt from scratch on each call.
            _solids.Clear();
            if (_field != null)
            {
                foreach (Run r in _field.runs)
                {
                    // Only non-end runs facing -y by 0.85 or more and at least 36 px long take
                    // dormers or hatches.
                    if (r.end || r.n.y > -0.85f || r.length < 36f) continue;
                    float margin = Inward(r);
                    float reach = r.extA > 0f ? 10f : margin + 6f, far = r.extB > 0f ? 10f : margin + 6f;
                    float length = r.length - reach - far;
                    int mark = Mathf.RoundToInt(r.a.x * 7f + r.a.y * 13f);
                    // Dormers spaced along the run by how many are asked for.
                    if (dormers > 0f && length > 16f)
                    {
                        // The spacing is 140 px with dormers at 0 and 34 px at 1. With length 100
                        // and dormers 0.5 the gap is 87, so one dormer.
                        float gap = 140f - 106f * dormers;
                        int count = length >= gap * 0.6f ? Mathf.FloorToInt(length / gap + 0.5f) : 0;
                        for (int k = 0; k < count; k++)
                        {
                            // Each dormer is centred in its own equal slot, jittered ±3 px.
                            float s = reach + length * (k + 0.5f) / count + (Roll(k, 3, mark) - 0.5f) * 6f;
                            Vector2 at = r.a + r.d * s;
                            int wide = 18 + 2 * Mathf.FloorToInt(Roll(k, 5, mark) * 2f);
                            int above = 13 + Mathf.FloorToInt(Roll(k, 7, mark) * 3f);
                            // Where the slope is not deep enough for the full dormer its face is
                            // lowered, or it is left out.
                            if (_slope * 3f + above + wide * 0.5f + 2f > _slope * margin - 3f)
                            {
                                above = Mathf.FloorToInt(_slope * margin - 5f - wide * 0.5f - _slope * 3f);
                                if (above < 8) continue;
                            }
                            float across = at.y - r.n.y * 3f;
                            if (!_top.Inside(at.x, across + 1f)) continue;
                            _solids.Add(new Solid
                            {
                                kind = Make.Dormer, cx = at.x, yf = Mathf.RoundToInt(across),
                                wide = wide, face = above,
                                yb = Mathf.RoundToInt(across + (above + wide * 0.5f) / Mathf.Max(0.2f, _slope) + 3f),
                                foot = EavesAt(at.x, at.y) + _slope * 3f, glass = Roll(k, 9, mark) < 0.5f,
                            });
                        }
                    }
                    if (hatches <= 0f || length <= 30f) continue;
                    // Hatches spaced along the run, set in from the eaves.
                    int wanted = Mathf.FloorToInt(length / (150f - 100f * hatches) + 0.3f);
                    for (int k = 0; k < wanted; k++)
                    {
                        float s = reach + length * (k + 0.5f) / wanted + (Roll(k, 13, mark) - 0.5f) * 20f;
                        Vector2 at = r.a + r.d * s;
                        // Not beside a dormer.
                        bool taken = false;
                        // Only dormers already in _solids count here, which are those of this run
                        // and of earlier runs, and only their x distance is checked.
                        foreach (Solid d in _solids) taken |= d.kind == Make.Dormer && Mathf.Abs(d.cx - at.x) < 30f;
                        if (taken) continue;
                        // The hatch is moved 0.45 of the margin in from the eaves.
                        at -= r.n * (margin * 0.45f);
                        _solids.Add(new Solid
                        {
                            kind = Make.Hatch, x0 = Mathf.FloorToInt(at.x), y0 = Mathf.FloorToInt(at.y),
                        });
                    }
                }
                // Chimneys: seated on ridge cells well clear of the roof's edge, apart from each other.
                if (chimneys > 0)
                {
                    List<Vector2Int> seats = new List<Vector2Int>();
                    for (int gy = Mathf.FloorToInt(_top.low.y); gy < _top.high.y; gy++)
                    for (int x = Mathf.FloorToInt(_top.low.x) + 8; x < _top.high.x - 8f; x++)
                    {
                        if (!FieldAt(x, gy, out _, out _, out byte flags) || (flags & 2) == 0) continue;
                        if (!_top.Inside(x + 0.5f, gy + 0.5f)) continue;
                        _top.Nearest(x + 0.5f, gy + 0.5f, out float reach, out _, out _);
                        if (reach > 12f) seats.Add(new Vector2Int(x, gy));
                    }
                    for (int i = 0; i < chimneys && seats.Count > 0; i++)
                    {
                        // The seat comes from Roll(i, 21), so the same index picks the same seat
                        // every pass. The modulo guards a roll of exactly 1.
                        Vector2Int at = seats[Mathf.FloorToInt(Roll(i, 21) * seats.Count) % seats.Count];
                        bool taken = false;
                        foreach (Solid s in _solids)
                            taken |= s.kind == Make.Chimney && Mathf.Abs(s.x0 - at.x) < PoleTall;
                        if (taken) continue;
                        // The chimney is 9 by 7 around the seat. Its top stands 9 to 14 px above
                        // the highest roof under it.
                        int cx = at.x - 4, cy = at.y - 5;
                        float high = 0f;
                        for (int gy = cy; gy < cy + 7; gy++)
                        for (int x = cx; x < cx + 9; x++) high = Mathf.Max(high, TopHigh(x, gy));
                        _solids.Add(new Solid
                        {
                            kind = Make.Chimney, x0 = cx, x1 = cx + 9, y0 = cy, y1 = cy + 7,
                            top = high + 9f + Mathf.Floor(Roll(i, 23) * 6f)
                        });
                    }
                }
            }
            Poles();

            // Stairs are only cut where the volume has been raised, from each doorway in the outer wall.
            int steps = Mathf.Max(0, Mathf.CeilToInt(_raise / 5f) - 1);
            if (steps <= 0) return;
            foreach (Hole h in _holes)
                if (h.way && h.wall < 0)
                    _solids.Add(new Solid
                    {
                        kind = Make.Stairs, origin = h.at + h.faces * 2f, outward = h.faces, along = h.along,
                        half = h.wide * 0.5f + 2f, steps = steps, tread = 4,
                        riser = _raise / (steps + 1f),
                    });
        }

        /// <summary>Flagpoles, and a spire where one is asked for, on the highest roof points clear of ridges and of each other.</summary>
        void Poles()
        {
            poleTops.Clear();
            bool spired = finial && (_volume.roof is RoofShape.Gabled or RoofShape.Crossed);
            if (flagPoles <= 0 && !spired) return;
            List<(int x, int gy, float high)> tops = new List<(int, int, float)>();
            for (int gy = Mathf.FloorToInt(_top.low.y); gy < _top.high.y; gy += 2)
            for (int x = Mathf.FloorToInt(_top.low.x); x < _top.high.x; x += 2)
            {
                if (!_top.Inside(x + 0.5f, gy + 0.5f) || !Top(x, gy, out float high, out Kind kind, out _, out _)) continue;
                if (kind is Kind.Ridge or Kind.Valley) continue;
                _top.Nearest(x + 0.5f, gy + 0.5f, out float reach, out _, out _);
                // On an open top, keep clear of its edge.
                if (!_roofed && reach < 11f) continue;
                // The score leans toward the centre in x and toward higher gy, so ties between
                // equal heights resolve the same way each time.
                tops.Add((x, gy, high - Mathf.Abs(x - _middle.x) * 0.01f + (gy - _middle.y) * 0.004f));
            }
            tops.Sort((a, b) => b.high.CompareTo(a.high));
            if (tops.Count == 0) return;
            int wanted = Mathf.Max(flagPoles, spired ? 1 : 0);
            foreach (var (x, gy, _) in tops)
            {
                if (wanted <= 0) return;
                bool taken = false;
                foreach (Solid s in _solids)
                    taken |= s.kind == Make.Pole && (new Vector2(s.x0 - x, s.y0 - gy)).sqrMagnitude < 1600f;
                if (taken) continue;
                // The first pole placed in this pass becomes the spire. It gets a shorter top and
                // no entry in poleTops.
                bool spire = spired && !_solids.Exists(o => o.kind == Make.Pole);
                float high = TopHigh(x, gy);
                _solids.Add(new Solid
                {
                    kind = Make.Pole, x0 = x, y0 = gy, top = high + (spire ? 9 : PoleTall), spike = spire,
                });
                // The flag point is in world units, 30 px above the roof, plus the lift.
                if (!spire) poleTops.Add(new Vector3((x + 0.5f) * Pixel, (gy + 0.5f) * Pixel, (high + 30f) * Pixel + _lift));
                wanted--;
            }
        }

        /// <summary>The highest roof part standing on a cell, and its height there; stairs only when asked for.</summary>
        Solid SolidAt(int x, int y, out float high, bool steps = false)
        {
            high = float.MinValue;
            Solid found = null;
            float cx = x + 0.5f, cy = y + 0.5f;
            foreach (Solid s in _solids)
            {
                // Stairs and the other solids are looked up separately.
                if ((s.kind == Make.Stairs) != steps) continue;
                float level;
                switch (s.kind)
                {
                    case Make.Dormer:
                        float across = Mathf.Abs(cx - s.cx);
                        if (y < s.yf || y >= s.yb || across > s.wide * 0.5f + 2f) continue;
                        // A dormer's level is highest on its centre line and falls 1 per pixel
                        // across.
                        level = s.foot + s.face + (s.wide * 0.5f - across);
                        break;
                    case Make.Chimney:
                        if (x < s.x0 || x >= s.x1 || y < s.y0 || y >= s.y1) continue;
                        level = s.top;
                        break;
                    case Make.Pole:
                        // A pole covers 2 cells in x and a spike only 1.
                        if (y != s.y0 || x < s.x0 || x > s.x0 + (s.spike ? 0 : 1)) continue;
                        level = s.top;
                        break;
                    case Make.Stairs:
                        Vector2 at = new Vector2(cx, cy) - s.origin;
                        float depth = Vector2.Dot(at, s.outward);
                        float across2 = Vector2.Dot(at, s.along);
                        if (depth < 0f || depth >= s.steps * s.tread || Mathf.Abs(across2) > s.half) continue;
                        // The first tread sits one riser below the raised floor, and each further
                        // tread one more.
                        level = _raise - s.riser * (Mathf.FloorToInt(depth / s.tread) + 1);
                        break;
                    default:
                        continue;
                }
                // The highest solid wins, and on a tie the earlier one stays.
                if (found == null || level > high)
                {
                    found = s;
                    high = level;
                }
            }
            return found;
        }
    }
}
