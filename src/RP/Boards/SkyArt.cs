using UI.Pixel;
using UnityEngine;

namespace RP.Boards
{
    /// The sky seen from an inn. It slides from clear day through sunset and blue hour to a clear
    /// night, and is crossed by a second axis from clear to overcast. The two axes have their own
    /// palettes, and a picture blends between them.
    public static class SkyArt
    {
        // A palette from packed RGB values.
        private static Color32[] K(params int[] rgb)
        {
            // Packed RGB values, one per stop; every palette below passes seven.
            return BoardArt.Ramp(rgb);
        }

        // Maps night (0 to 1) onto a phase from 0 to 3: clear day, sunset, afterglow, clear night.
        private static float Phase(float night)
        {
            // Three equal steps of phase over unequal spans of night: night 0.5 gives 1 + 0.15 /
            // 0.35, about 1.43; night 0.85 gives 2 + 0.15 / 0.3 = 2.5.
            if (night < 0.35f) return night / 0.35f;
            if (night < 0.7f) return 1f + (night - 0.35f) / 0.35f;
            return 2f + (night - 0.7f) / 0.3f;
        }

        // The palette for a phase.
        private static Color32[] Look(int k, bool morning, bool grey)
        {
            // k runs from 0 to 4 when called from Key, and 4 or anything else falls to the night
            // palettes.
            switch (k)
            {
                case 0:  return grey ? GreyDay : ClearDay;
                case 1:  return grey ? GreyLow : (morning ? Sunrise : Sunset);
                case 2:  return grey ? GreyGlow : (morning ? Foreglow : Afterglow);
                case 3:  return grey ? GreyBlue : BlueHour;
                default: return grey ? GreyNight : ClearNight;
            }
        }

        // One stop of the sky at a phase, blended between the two palettes around it. The middle
        // phase is stretched across sunset, afterglow and blue hour.
        private static Color32 Key(float phase, int i, bool morning, bool grey)
        {
            // Phase 1 to 2 crosses two palettes, so it runs twice as fast: phase 1.5 gives p = 2,
            // afterglow exactly; phase 2 gives p = 3, blue hour; phase 3 gives p = 4, clear night.
            // p has no jump at phase 1 or 2.
            float p = phase < 1f ? phase : phase < 2f ? 1f + (phase - 1f) * 2f : 2f + (phase - 1f);
            // Clamped to 3 so k + 1 never passes 4; at p = 4 the fraction is 1 and only the night
            // palette shows.
            int k = Mathf.Clamp((int)p, 0, 3);
            return Color32.Lerp(Look(k, morning, grey)[i], Look(k + 1, morning, grey)[i], Mathf.Clamp01(p - k));
        }

        /// The seven stops of the sky for the current weather, written into <paramref name="into"/>.
        public static void Stops(in Outside o, Color32[] into)
        {
            // into must hold at least seven colours; all seven are overwritten.
            float phase = Phase(o.Night);
            // Rain darkens by up to a fifth: at Rain 1 a channel of 200 becomes 160.
            float dim   = 1f - 0.2f * o.Rain;
            for (int i = 0; i < 7; i++)
            {
                Color32 clearSky = Key(phase, i, o.Morning, false);
                Color32 overcast = Key(phase, i, o.Morning, true);
                // Cloud 0 keeps the clear palette and Cloud 1 gives the grey one at the same
                // phase.
                Color32 c = Color32.Lerp(clearSky, overcast, o.Cloud);
                // Alpha is forced opaque whatever the lerp produced.
                c = new Color32((byte)(c.r * dim), (byte)(c.g * dim), (byte)(c.b * dim), 255);
                into[i] = c;
            }

            // Fog thickens toward grey; a flash goes last, over the top.
            if (o.Fog > 0f)
            {
                // The fog colour starts from stop 4 and is pulled toward light grey by up to a
                // quarter in full day, not at all at full night.
                Color32 fog = Color32.Lerp(into[4], BoardArt.C(0xC8C8C4), 0.25f * (1f - o.Night));
                // Lower stops are fogged more: at Fog 1, stop 0 moves 35% toward the fog colour
                // and stop 6 moves 95%.
                for (int i = 0; i < 7; i++) into[i] = Color32.Lerp(into[i], fog, o.Fog * (0.35f + 0.1f * i));
            }
            // Last, so the flash lights the fog too; at Flash 1 each stop is 80% flash colour.
            if (o.Flash > 0f)
                for (int i = 0; i < 7; i++) into[i] = Color32.Lerp(into[i], FlashC, o.Flash * 0.8f);
        }
        /// <summary>How brightly an interior is lit by the sky, and in what tint.</summary>
        public static Daylight Light(in Outside o, float indoors = 1f)
        {
            float night = o.Night;
            // Brightness falls in straight pieces: 1 at night 0, 0.45 at 0.35, 0.12 at 0.7, and 0
            // from 0.9 on.
            float dayBase = night <= 0f ? 1f
                : night < 0.35f ? Mathf.Lerp(1f, 0.45f, night / 0.35f)
                : night < 0.7f ? Mathf.Lerp(0.45f, 0.12f, (night - 0.35f) / 0.35f)
                : night < 0.9f ? Mathf.Lerp(0.12f, 0f, (night - 0.7f) / 0.2f)
                : 0f;
            // Full cloud and full rain leave 1 - 0.32 - 0.15 = 0.53 of it; the clamp on return
            // keeps the level within 0 to 1.
            dayBase *= 1f - 0.32f * o.Cloud - 0.15f * o.Rain;

            // The same phases the sky itself is drawn with, so the colour cast follows the sky.
            float p = Phase(night);
            Color32 gold   = Color32.Lerp(NoonTint, o.Morning ? SunriseTint : SunsetTint, Mathf.Clamp01(p));
            // Both branches give the sunset or sunrise tint at p = 1, so the tint does not jump;
            // from phase 2 on it is fully blue.
            Color32 warm   = p < 1f ? gold : Color32.Lerp(o.Morning ? SunriseTint : SunsetTint, BlueTint, Mathf.Clamp01(p - 1f));
            // The grey tint reaches its low form by phase 1 and keeps it.
            Color32 overcast = Color32.Lerp(GreyTint, GreyLowTint, Mathf.Clamp01(p));
            Color32 tint   = Color32.Lerp(warm, overcast, o.Cloud);
            if (o.Flash > 0f)
            {
                // Lightning lifts the level to at least 90% of the flash, even at night.
                dayBase = Mathf.Max(dayBase, o.Flash * 0.9f);
                tint    = Color32.Lerp(tint, FlashC, o.Flash);
            }
            // indoors scales the level before the clamp and never touches the tint.
            return new Daylight { Level = Mathf.Clamp01(dayBase * indoors), Tint = tint };
        }

        /// How strong the sun's shadows are, and in <paramref name="low"/> how low the sun stands.
        public static float Sun(in Outside o, out float low)
        {
            // Fully low once the sun is down.
            low = Mathf.Clamp01(o.Night / 0.32f);
            // From night 0.32 on there are no shadows, and low stays at 1.
            if (o.Night >= 0.32f) return 0f;
            // How far up the sky: 0 at the horizon, 1 at noon.
            float arc = o.Hour < 12f
                ? Mathf.InverseLerp(6.6f, 12.5f, o.Hour)
                : Mathf.InverseLerp(17.6f, 12.5f, o.Hour);
            // arc climbs from 0 at hour 6.6 to 1 at 12.5 and falls back to 0 at 17.6: at hour 9.55
            // arc is 0.5, so low is at least 0.5. The strength is zero from Cloud 0.8, fades out
            // between night 0.2 and 0.32, and Fog 1 leaves 30% of it.
            low = Mathf.Max(low, 1f - arc);
            // What it actually reaches you through: cloud hides it, fog eats the line.
            return Mathf.Clamp01(1f - o.Cloud * 1.25f) * Mathf.Clamp01((0.32f - o.Night) / 0.12f) * (1f - o.Fog * 0.7f);
        }

        /// Paints the sky: bands, stars, moon, sun and the clouds over the top.
        public static void Paint(PixelPaint p, SkyLayout s, in Outside o, float t)
        {
            // Fills the shared _stops, which Clouds reads at the end of this method, so this call
            // must come first.
            Stops(in o, _stops);

            // Posterised, not smooth: eight bands with a Bayer-dithered edge into each neighbour.
            RectInt a = s.Area;
            // At least one row, so a horizon at or above the top edge cannot divide by zero.
            float top = Mathf.Max(1, s.Horizon - a.yMin);
            for (int i = 0; i < 8; i++)
            {
                // The bands sample stops 0 to 4 at their centres: band 0 at 0.25, band 7 at 3.75.
                // Stops 5 and 6 are left for the clouds.
                float f = (i + 0.5f) / 8f * 4f;
                int j = Mathf.Min(3, (int)f);
                _bands[i] = Color32.Lerp(_stops[j], _stops[j + 1], f - j);
            }
            for (int y = a.yMin; y < a.yMax; y++)
                for (int x = a.xMin; x < a.xMax; x++)
                {
                    if (!s.IsSky(x, y)) continue;
                    // Eight bands run from the top edge to the horizon; the Bayer term moves each
                    // pixel's boundary by a fraction of a band so neighbouring bands interleave.
                    float height = (y - a.yMin) / top * 8f + (BoardArt.Bayer(x, y) / 16f - 0.47f) * 0.45f;
                    // Rows below the horizon read past 8 and take band 7.
                    p.Set(x, y, _bands[Mathf.Clamp((int)height, 0, 7)]);
                }

            // Back to front: the clouds go last so they cover stars, moon and sun.
            Stars(p, s, in o, t);
            Moon(p, s, in o);
            SunDisc(p, s, in o);
            Clouds(p, s, in o, t);
        }

        private static void Stars(PixelPaint p, SkyLayout s, in Outside o, float t)
        {
            // Stars fade in between night 0.72 and 0.92; Cloud 0.625 or Fog 1 hides them.
            float visible = Mathf.Clamp01((o.Night - 0.72f) / 0.2f) * Mathf.Clamp01(1f - o.Cloud * 1.6f) * (1f - o.Fog);
            if (visible <= 0.05f) return;

            RectInt a = s.Area;
            // A new flicker step three times a second, and each step rehashes which stars are
            // dimmed.
            float flick = Mathf.FloorToInt(t * 3f);
            for (int i = 0; i < s.Stars; i++)
            {
                // Positions hash from the index and the layout's seed alone, so each star keeps
                // its place from frame to frame.
                int x = a.xMin + (int)(PixelPaint.Hash(i, 1, s.Seed) * a.width);
                // Only the upper 80% of the sky above the horizon gets stars.
                int y = a.yMin + (int)(PixelPaint.Hash(i, 2, s.Seed) * (s.Horizon - a.yMin) * 0.8f);
                if (!s.IsSky(x, y)) continue;

                bool twinkle = PixelPaint.Hash(i, 3, s.Seed) > 0.7f;
                bool dim = PixelPaint.Hash(i, (int)flick, s.Seed + 5) > 0.82f;
                Color32 star = twinkle ? BoardArt.C(0xD8D8E0) : BoardArt.C(0x8A8A98);
                if (dim) star = BoardArt.C(0x5A5A68);
                p.Blend(x, y, BoardArt.A(star, Mathf.RoundToInt(255f * visible)));
                // The halo needs a bright, undimmed star and a sky well into night.
                if (twinkle && !dim && visible > 0.6f)
                {
                    // A cross, never a diagonal.
                    Color32 halo = BoardArt.A(BoardArt.C(0x6A6A78), Mathf.RoundToInt(200f * visible));
                    foreach (Vector2Int d in Cross)
                        if (s.IsSky(x + d.x, y + d.y)) p.Blend(x + d.x, y + d.y, halo);
                }
            }
        }

        private static void Moon(PixelPaint p, SkyLayout s, in Outside o)
        {
            // The moon fades in between night 0.7 and 0.9; Cloud of about 0.77 hides it.
            float vis = Mathf.Clamp01((o.Night - 0.7f) / 0.2f) * Mathf.Clamp01(1f - o.Cloud * 1.3f) * (1f - o.Fog * 0.8f);
            // A negative Moon.x means this layout has no moon.
            if (s.Moon.x < 0 || vis <= 0.05f) return;

            int cx = s.Moon.x, cy = s.Moon.y;
            int a = Mathf.RoundToInt(255f * vis);
            for (int y = cy - 6; y <= cy + 6; y++)
                for (int x = cx - 6; x <= cx + 6; x++)
                {
                    if (!s.IsSky(x, y)) continue;
                    float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // A disc of radius 3.6; from there to 4.8 a glow at 22% of the moon's alpha,
                    // and out to 6.1 a glow at 10%.
                    if (d <= 3.6f)
                    {
                        // A crescent: the disc with a second, offset one cut out of it.
                        float ox = dx - 2.2f, oy = dy + 0.6f;
                        // Cut pixels lie within about 3.32 of a centre 2.2 right and 0.6 up; they
                        // are painted a dark tone, not left as sky.
                        bool cut = ox * ox + oy * oy < 11.016f;
                        bool crater = !cut && (dx + 0.8f) * (dx + 0.8f) + (dy + 0.6f) * (dy + 0.6f) < 1.4f;
                        Color32 c = cut ? BoardArt.C(0x2A2C3A)
                            : crater ? BoardArt.C(0xB8B4A4)
                            : d > 2.6f && dx < 0 ? BoardArt.C(0xF4F0DC) : BoardArt.C(0xDCD8C4);
                        p.Blend(x, y, BoardArt.A(c, a));
                    }
                    else if (d <= 6.1f)
                        p.Blend(x, y, BoardArt.A(BoardArt.C(0x8890A8), Mathf.RoundToInt(a * (d <= 4.8f ? 0.22f : 0.1f))));
                }
        }

        private static void SunDisc(PixelPaint p, SkyLayout s, in Outside o)
        {
            // Only while it is climbing or dropping; at noon and below the horizon it is just sky.
            if (o.Night <= 0f || o.Night >= 0.34f) return;
            // 0 at noon and 1 at night 0.32; up to 0.34 it goes slightly past 1, where the colour
            // lerps clamp.
            float highness = o.Night / 0.32f;
            float vis = Mathf.Clamp01(1f - o.Cloud * 1.2f) * (1f - o.Fog * 0.6f);
            // Cloud still lets a glow through once the disc is hidden, and that glow thins as the
            // sun sinks.
            float cover = Mathf.Clamp01(o.Cloud * 1.5f) * (1f - highness * 0.6f);
            int cx = o.Morning ? s.DawnX : s.DuskX;
            // y grows downward: at highness 1 the centre sits 3 rows below the horizon, and at 0
            // it stands SunClimb of the sky's height above that.
            float cy = s.Horizon + 3 - (1f - highness) * (s.Horizon - s.Area.yMin) * s.SunClimb;
            // It fades in from nothing rather than switching on the moment it leaves noon.
            float brightness = Mathf.Clamp01(o.Night / 0.04f);
            // Full brightness from night 0.04 on, half at 0.02. The colour goes from pale yellow
            // to orange as the sun sinks.
            Color32 lit = Color32.Lerp(BoardArt.C(0xFFF2C8), BoardArt.C(0xFFA850), highness);
            Color32 rim = Color32.Lerp(BoardArt.C(0xFFE0A0), BoardArt.C(0xF08848), highness);
            int r = s.SunRadius;
            for (int y = Mathf.FloorToInt(cy) - r - 8; y <= Mathf.CeilToInt(cy) + r + 8; y++)
                for (int x = cx - r - 8; x <= cx + r + 8; x++)
                {
                    if (!s.IsSky(x, y)) continue;
                    float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // The disc is drawn only above 5% visibility, but both glow rings are drawn
                    // regardless, from cover alone if need be. The disc's outermost pixels on the
                    // right take the rim colour.
                    if (d <= r && vis > 0.05f) p.Blend(x, y, BoardArt.A(d > r - 1f && dx > 0 ? rim : lit, Mathf.RoundToInt(255f * vis * brightness)));
                    else if (d <= r + 3f) p.Blend(x, y, BoardArt.A(rim, Mathf.RoundToInt((70f * vis + 40f * cover) * brightness)));
                    else if (d <= r + 8f) p.Blend(x, y, BoardArt.A(rim, Mathf.RoundToInt((28f * vis + 22f * cover) * brightness)));
                }
        }

        private static void Clouds(PixelPaint p, SkyLayout s, in Outside o, float t)
        {
            RectInt a = s.Area;
            // Stops 5 and 6 were left in _stops by Paint.
            Color32 lit = _stops[5], rim = _stops[6];
            Color32 mid = Color32.Lerp(lit, rim, 0.45f);

            // Cloud adds up to one and a half times the base count: a base of 4 at Cloud 0.5 gives
            // 4 + 3 = 7.
            int count = s.Clouds + Mathf.RoundToInt(o.Cloud * s.Clouds * 1.5f);
            // At least 8 rows to spread puffs over, even when the horizon sits near the top.
            float top = Mathf.Max(8, s.Horizon - a.yMin);
            float speed = (1.2f + o.Wind * 5f) * s.CloudScale;

            // An overcast or stormy sky gets a lid of cloud along its top that thickens as the weather turns.
            if (o.Cloud > 0.45f)
            {
                // The lid grows from 0 at Cloud 0.45 to 35% of the sky at Cloud 1: 14 rows for a
                // 40-row sky.
                float lidBase = (o.Cloud - 0.45f) / 0.55f * top * 0.35f;
                for (int x = a.xMin; x < a.xMax; x++)
                {
                    // Two sines at different speeds wave the lid's lower edge by up to 2.5 rows
                    // either way; a column whose edge rises above the top is left clear.
                    float swell = 1.5f * Mathf.Sin((x + t * speed) * 0.21f) + 1.0f * Mathf.Sin((x + t * speed * 0.7f) * 0.53f + 1f);
                    int lidTop = a.yMin + Mathf.RoundToInt(lidBase + swell * s.CloudScale);
                    for (int y = a.yMin; y <= lidTop; y++)
                        if (s.IsSky(x, y)) p.Set(x, y, y >= lidTop ? rim : (y >= lidTop - 1 ? mid : Color32.Lerp(mid, rim, 0.35f)));
                }
            }

            // Puffs: a lit top over a body, the base straight and the top beaded, drifting with the wind.
            for (int i = 0; i < count; i++)
            {
                // Width and height grow with cloud, so an overcast sky has bigger puffs as well as
                // more of them.
                float width = (16 + PixelPaint.Hash(i, 4, s.Seed) * 26 + o.Cloud * 24) * s.CloudScale;
                float height = (3.5f + PixelPaint.Hash(i, 5, s.Seed) * 3.5f + o.Cloud * 2.5f) * s.CloudScale;
                // y is the puff's flat base, in the upper 62% of the sky below a 3-row margin.
                int y = a.yMin + 3 + (int)(PixelPaint.Hash(i, 6, s.Seed) * top * 0.62f);
                float drift = speed * (0.6f + PixelPaint.Hash(i, 7, s.Seed) * 0.6f);
                // A puff starts fully off the left edge and wraps only once it is 4 pixels past
                // the right, so it never pops in or out in view.
                float wrap = a.width + width + 4f;
                float x = a.xMin - width + Mathf.Repeat(PixelPaint.Hash(i, 8, s.Seed) * wrap + t * drift, wrap);
                float phase = PixelPaint.Hash(i, 9, s.Seed) * 6f;

                for (int dx = 0; dx < Mathf.CeilToInt(width); dx++)
                {
                    float u = dx / width;
                    float bead = Mathf.Abs(Mathf.Sin(dx * 0.26f / s.CloudScale + phase));
                    // Tallest in the middle at u = 0.5 and 30% of that at the ends; a bead trough
                    // takes off up to 45%.
                    float swell = height * (0.3f + 0.7f * Mathf.Sin(Mathf.PI * u)) * (0.55f + 0.45f * bead);
                    int top1 = y - Mathf.RoundToInt(swell);
                    int px = Mathf.RoundToInt(x) + dx;
                    for (int py = top1; py <= y; py++)
                    {
                        if (!s.IsSky(px, py)) continue;
                        // The base row takes the rim; a darker row above it only on thick columns;
                        // the top row is lit, two rows on the left 45% of the puff.
                        Color32 c = py == y ? rim
                            : py == y - 1 && swell > 2.5f ? Color32.Lerp(mid, rim, 0.5f)
                            : py <= top1 + (u < 0.45f ? 1 : 0) ? lit : mid;
                        // Set, not Blend: puffs are opaque, and a later puff covers an earlier
                        // one.
                        p.Set(px, py, c);
                    }
                }
            }
        }

        // Slanted lines in screen space, drawn over whatever is behind. Each box is a window of the
        // one sky, so a drop that began above the top edge is already in flight when it enters.
        public static void Rain(PixelPaint p, RectInt box, int groundTop, int groundBottom, in Outside o, float t, int most, Vector2 glowAt, float glowReach, Color32 glow, SkyLayout only = null)
        {
            int count = Mathf.RoundToInt(o.Rain * most);
            if (count <= 0) return;
            float drift = 0.15f + o.Wind * 0.55f;
            Color32 bright = BoardArt.C(0xAAB6C8), dark = BoardArt.C(0x4E586C);
            Color32 day = Color32.Lerp(bright, dark, Mathf.Clamp01(o.Night * 1.2f));
            // 120 to 160 as the rain strengthens; the trail fades from this.
            int opacity = 120 + Mathf.RoundToInt(40f * o.Rain);
            for (int i = 0; i < count; i++)
            {
                // Drops hash with a fixed seed, not a layout's, so every box sees the same drops
                // and the boxes read as one sky.
                float speed = 150f + PixelPaint.Hash(i, 11, 77) * 50f;
                float span = box.height + 8f;
                // A drop moves speed pixels a second, offset per drop so the drops do not fall in
                // step.
                float drop = Mathf.Repeat(t * speed / span + PixelPaint.Hash(i, 12, 77), 1f);
                // y runs from 6 rows above the box to 2 below it, so a drop enters and leaves
                // already moving.
                float y = box.yMin - 6 + drop * span;
                // Each drop lands on its own row between groundTop and groundBottom.
                int floor = groundTop + (int)(PixelPaint.Hash(i, 13, 77) * Mathf.Max(1, groundBottom - groundTop));
                float x = box.xMin + Mathf.Repeat(PixelPaint.Hash(i, 14, 77) * box.width + drift * (y - box.yMin), box.width);

                Color32 tint = day;
                float falloff = Vector2.Distance(new Vector2(x, y), glowAt);
                // Near glowAt the drop takes on the light, up to 80% at the centre; a glowReach of
                // 0 turns this off.
                if (glowReach > 0f && falloff < glowReach)
                    tint = Color32.Lerp(tint, glow, (1f - falloff / glowReach) * 0.8f);

                // A drop past its floor has landed: for a moment it is drawn as a small splash there.
                if (y >= floor)
                {
                    // The splash lasts while the drop is less than speed × 0.05 pixels past its
                    // floor, about a twentieth of a second. It is drawn only when no view limits
                    // the drawing.
                    if (y - floor < speed * 0.05f && only == null)
                    {
                        // Stepped back along the slant to where the drop crossed its floor.
                        int px = Mathf.RoundToInt(x - drift * (y - floor));
                        p.Set(px - 1, floor - 1, tint);
                        p.Set(px + 1, floor - 1, tint);
                        BoardArt.Dot(p, px, floor, tint, opacity / 2);
                    }
                    // A landed drop draws no trail.
                    continue;
                }

                // The leader and the three pixels above it, each fainter, so a drop reads as a falling line.
                for (int k = 0; k < 4; k++)
                {
                    int px = Mathf.RoundToInt(x - drift * k);
                    int py = Mathf.RoundToInt(y) - k;
                    if (!box.Contains(new Vector2Int(px, py))) continue;
                    if (only != null && !only.InView(px, py)) continue;
                    // The leader is solid and the three above it fade: at Rain 1, alpha 170, 120
                    // and 70.
                    if (k == 0) p.Set(px, py, tint);
                    else BoardArt.Dot(p, px, py, tint, opacity + 60 - k * 50);
                }
            }
        }
        /// Snow, drawn the same way as the rain: slow flakes swaying sideways, some of them larger.
        public static void Snow(PixelPaint p, RectInt box, in Outside o, float t, int most, SkyLayout only = null)
        {
            int count = Mathf.RoundToInt(o.Snow * most);
            Color32 flake = Color32.Lerp(BoardArt.C(0xEEF0F4), BoardArt.C(0x6A7080), Mathf.Clamp01(o.Night * 1.1f));
            for (int i = 0; i < count; i++)
            {
                // 10 to 24 pixels a second, against 150 to 200 for rain.
                float speed = 10f + PixelPaint.Hash(i, 21, 77) * 14f;
                float span = box.height + 4f;
                float drop = Mathf.Repeat(t * speed / span + PixelPaint.Hash(i, 22, 77), 1f);
                float y = box.yMin - 2 + drop * span;
                // Sways three pixels either way with a phase per flake; wind pushes a flake up to
                // 20 × Wind pixels sideways over its fall, and the result wraps into the box.
                int x = Mathf.RoundToInt(box.xMin + Mathf.Repeat(PixelPaint.Hash(i, 23, 77) * box.width + Mathf.Sin(t * 1.3f + i) * 3f + o.Wind * 20f * drop, box.width));
                int iy = Mathf.RoundToInt(y);
                if (!box.Contains(new Vector2Int(x, iy))) continue;
                if (only != null && !only.InView(x, iy)) continue;
                bool big = PixelPaint.Hash(i, 24, 77) > 0.8f;
                p.Blend(x, iy, BoardArt.A(flake, big ? 230 : 170));
                if (big) { p.Blend(x + 1, iy, BoardArt.A(flake, 120)); p.Blend(x, iy + 1, BoardArt.A(flake, 120)); }
            }
        }

        // Lays a wash of the sky's colour over every pixel of one material in a room.
        public static void Haze(PixelPaint p, LitRoom room, int mat, int offX, int offY, in Outside o, int alpha)
        {
            // Refills the shared _stops, replacing whatever Paint left there.
            if (alpha <= 0) return;
            Stops(in o, _stops);
            // 70% stop 4 and 30% stop 3, at the caller's alpha.
            Color32 air = BoardArt.A(Color32.Lerp(_stops[4], _stops[3], 0.3f), alpha);
            // room.Mat is row-major with W entries a row; offX and offY place the room in the
            // picture.
            for (int y = 0; y < room.H; y++)
                for (int x = 0; x < room.W; x++)
                    if (room.Mat[y * room.W + x] == mat) p.Blend(x + offX, y + offY, air);
        }

        // Seven stops per palette; the grey ones are the same phases under cloud.
        private static readonly Color32[] ClearDay = K(0x5B7896, 0x6F8CA8, 0x86A0B6, 0x9CB1C0, 0xB3C1C6, 0xE0E2E2, 0xA2ACB8);
        private static readonly Color32[] Sunset   = K(0x323C5C, 0x4C4C6A, 0x7A5A6C, 0xB06C5E, 0xDC9658, 0xF0B070, 0x6A4C5E);
        private static readonly Color32[] Sunrise  = K(0x3A4868, 0x5A6080, 0x8C7488, 0xC48E8A, 0xECBC96, 0xF8C8A0, 0x7A6274);
        private static readonly Color32[] Afterglow = K(0x1E2440, 0x2C3050, 0x4A3E5C, 0x7A4E5E, 0xA8645A, 0x9A5A5A, 0x2A2436);
        private static readonly Color32[] Foreglow  = K(0x222A46, 0x343A58, 0x5A4E66, 0x8E6470, 0xB88070, 0xA87070, 0x30283C);
        private static readonly Color32[] BlueHour  = K(0x181E32, 0x20283E, 0x2A304A, 0x363852, 0x44405A, 0x4C4458, 0x1A1C2A);
        private static readonly Color32[] ClearNight = K(0x0E1018, 0x12151F, 0x171B27, 0x1C202E, 0x222536, 0x262A3A, 0x12141C);
        private static readonly Color32[] GreyDay   = K(0x6A7078, 0x767C84, 0x82888F, 0x8F949A, 0x9CA0A4, 0xAEB2B6, 0x5E646C);
        private static readonly Color32[] GreyLow   = K(0x40424A, 0x4A4A52, 0x56545A, 0x645E60, 0x726864, 0x7A706E, 0x34343C);
        private static readonly Color32[] GreyGlow  = K(0x2C2D34, 0x32323A, 0x3A383F, 0x423E44, 0x4C4548, 0x504A4C, 0x24242A);
        private static readonly Color32[] GreyBlue  = K(0x1C1D23, 0x202128, 0x25262C, 0x2A2A30, 0x302F35, 0x34343A, 0x18181D);
        private static readonly Color32[] GreyNight = K(0x101013, 0x121215, 0x141417, 0x16161A, 0x19191D, 0x1E1E23, 0x0E0E11);

        // The tint an interior takes on at each phase.
        private static readonly Color32 NoonTint = BoardArt.C(0xFFF4E4);
        private static readonly Color32 SunsetTint = BoardArt.C(0xFFB48A);
        private static readonly Color32 SunriseTint = BoardArt.C(0xF4B8A8);
        private static readonly Color32 BlueTint = BoardArt.C(0x9098C8);
        private static readonly Color32 GreyTint = BoardArt.C(0xD8DDE4);
        private static readonly Color32 GreyLowTint = BoardArt.C(0xB8AAB0);
        private static readonly Color32 FlashC = BoardArt.C(0xD8D8F0);
        /// <summary>
        /// One buffer for every caller: Stops writes it from Paint and Haze, and Clouds reads it.
        /// </summary>
        private static readonly Color32[] _stops = new Color32[7];
        private static readonly Color32[] _bands = new Color32[8];
        private static readonly Vector2Int[] Cross =
        {
            new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1),
        };
    }
}
