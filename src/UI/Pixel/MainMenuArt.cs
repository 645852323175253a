using Core;
using UnityEngine;

namespace UI.Pixel
{
    /// The title screen, and the pause that reuses it. On the menu a seal falls onto a
    /// stone and cracks it, the game's name stamps in beside it, and the menu comes in over
    /// a dark band on the left. The pause shows the same page with everything already
    /// settled, sliding in over the running game.
    public static class MainMenuArt
    {
        // ---- Timing, in seconds from the first frame --------------------------------------

        public const float Fling = 0.25f;  // The seal starts to fall.
        public const float Hit = 0.55f; // It strikes the stone: the flash, the shake, the dust.
        public const float Break = 0.85f;  // The seal splits a pixel apart; wax chips fly.
        public const float Write = 1.15f;  // The name starts to stamp in.
        public const float Written = 2.75f;  // The name is written.
        public const float Settle = 2.85f; // Seal and name move to their resting places.
        public const float Ready = 3.65f; // The footnote shows.


        public struct Reading
        {
            public int W, H;
            public float T;              // From the first frame this screen was drawn.
            public string[] Items;
            public bool[] Enabled;       // Null: all of them.
            public int Item;             // The highlighted line.
            public float Leave;          // The dissolve out: 0 none, 1 all gone.
            public bool Pad;
            public bool PlayStation;
            public string Version;

            // The pause that reuses this design, over the running game.
            public bool Paused;
            public float Shown;          // 0 off to the left, 1 resting.
            public float Dim;            // The game behind it, 0 none to 1 all.
            public string Back;          // The second key's word; none hides it.
        }

        public static PixelPaint Seal;
        public static PixelPaint Title;

        // Which stroke each title pixel belongs to, in its red channel: 1 the first stroke,
        // 2-49 the bars that follow in order, 50 the crossbar; anything else stamps in
        // from the middle out.
        public static PixelPaint Parts;

        // The width of the dark band the menu sits on.
        public const int Band = 300;

        // Room kept below the last menu line.
        private const int FootClear = 28;
        private const int ItemH = 18;

        // The painted page, reused between frames.
        private static PixelPaint _kept;

        // The darkened background, kept while its key stays the same.
        private static Color32[] _dark;
        private static int _darkW, _darkH;
        private const float GameDim = 0.5f; // The strength of the wash over the game behind the pause.

        private static float Ease(float t) { return PopupArt.Ease(t); }

        // ---- Where each line goes ---------------------------------------------------------

        public static int ItemY(int h, int i, int count)
        {
            // Count must be the full number of menu lines, because both the gap and the seal's
            // height depend on it.
            return SettledTitleY(h, count) + (Title != null ? Title.H : 60) + 22 + i * ItemGap(h, count);
        }

        /// How far the settled seal, name and menu would run past the bottom clearance.
        private static int Overflow(int h, int count, int gap)
        {
            // This sum has to match the stacking in SettledSealY, SettledTitleY and ItemY. If one
            // term changes here and not there, the last line stops clearing FootClear.
            return Mathf.Max(0, Mathf.Max(8, h / 2 - 170) + (Seal != null ? Seal.H : 90) + 2
                + (Title != null ? Title.H : 60) + 22 + (count - 1) * gap + ItemH - (h - FootClear));
        }

        /// The gap between menu lines: 22, tightened toward ItemH when the screen is short.
        private static int ItemGap(int h, int count)
        {
            // The 22 px gap shrinks by the overflow spread across the count - 1 gaps, but never
            // below ItemH. Example with a 90 px seal, a 60 px name, five lines and h = 300: the
            // overflow at 22 is 16, so the gap drops by 4 to 18 and the column then fits.
            return count > 1
                ? Mathf.Max(ItemH, 22 - Mathf.CeilToInt((float)Overflow(h, count, 22) / (count - 1)))
                : 22;
        }
        private static int SettledSealY(int h, int count)
        {
            // Whatever overflow the tightened gap still leaves lifts the seal, which can push it
            // above the top edge. Same sizes at h = 260: the overflow at 22 is 56, the gap bottoms
            // out at 18, 40 px remain, and the seal's top goes to -32.
            return Mathf.Max(8, h / 2 - 170) - Overflow(h, count, ItemGap(h, count));
        }
        private static int SettledTitleY(int h, int count)
        {
            return SettledSealY(h, count) + (Seal != null ? Seal.H : 90) + 2;
        }

        // The menu's own ink: gold the highlighted line, bone the others, muted the
        // disabled ones.
        internal static readonly Color32 Night = new Color32(0x0C, 0x08, 0x07, 0xFF);
        private static readonly Color32 Edge = new Color32(0x1B, 0x12, 0x11, 0xFF);
        private static readonly Color32 Gold = new Color32(0xF2, 0xCC, 0x6C, 0xFF);
        private static readonly Color32 GoldDeep = new Color32(0xA8, 0x74, 0x2C, 0xFF);
        private static readonly Color32 Idle = new Color32(0xC8, 0xB8, 0x9A, 0xFF);
        private static readonly Color32 Off = new Color32(0x6A, 0x5E, 0x50, 0xFF);

        // The key of the kept dark background; int.MinValue until the first one is made.
        private static int _darkKey = int.MinValue;
        private static readonly Color32[] WaxShades = { new Color32(0x0A, 0x09, 0x09, 0xFF), new Color32(0x19, 0x17, 0x16, 0xFF), new Color32(0x29, 0x26, 0x24, 0xFF), new Color32(0x3A, 0x36, 0x33, 0xFF), new Color32(0x4D, 0x48, 0x44, 0xFF), new Color32(0x6A, 0x64, 0x5D, 0xFF) };

        // ---- Edged words ------------------------------------------------------------------

        private static readonly System.Collections.Generic.Dictionary<(string, PixelFace, int, int, int), PixelPaint>
            EdgedKept = new System.Collections.Generic.Dictionary<(string, PixelFace, int, int, int), PixelPaint>();
        /// <summary>
        /// Colours are packed to ints so the key can hold them. A red of 128 or more gives a
        /// negative value, which still works as a key.
        /// </summary>
        private static int Packed(Color32 c) { return c.r << 24 | c.g << 16 | c.b << 8 | c.a; }
        private static PixelPaint EdgedWords(string text, PixelFace face, Color32 colour, Color32 edge)
        {
            // Kept by text, face, both colours and the language version.
            var key = (text, face, Packed(colour), Packed(edge), Loc.Version);
            // The cache is emptied whole once it passes 64 entries, rather than trimmed.
            if (EdgedKept.TryGetValue(key, out var have)) return have;
            var size = PixelText.Measure(text, face);
            // Two pixels of room on the left and top leave space for the edge, and Edged offsets
            // by the same 2.
            var body = new PixelPaint(size.x + 4, size.y + 6);
            PixelText.Draw(body, text, face, 2, 2, colour);
            var edged = new PixelPaint(body.W, body.H);
            for (int y = 0; y < body.H; y++)
            for (int x = 0; x < body.W; x++)
            {
                bool inside = body.Px[y * body.W + x].a > 0;
                bool nearby = false;
                for (int j = -1; j <= 1 && !inside && !nearby; j++)
                for (int i = -1; i <= 1; i++)
                    if (body.Get(x + i, y + j).a > 0) { nearby = true; break; }
                // Outside pixels that touch the text in any of the eight directions take the edge
                // colour.
                if (inside || nearby) edged.Px[y * body.W + x] = inside ? body.Px[y * body.W + x] : edge;
            }
            if (EdgedKept.Count > 64) EdgedKept.Clear();
            EdgedKept[key] = edged;
            return edged;
        }

        private static void Edged(PixelPaint p, string text, PixelFace face, int x, int y, Color32 colour, Color32 edge, float shown)
        {
            var words = EdgedWords(text, face, colour, edge);
            for (int j = 0; j < words.H; j++)
            for (int i = 0; i < words.W; i++)
            {
                var c = words.Px[j * words.W + i];
                if (c.a == 0) continue;
                int px = x - 2 + i, py = y - 2 + j;
                // Pixels appear as shown rises, in the order given by HudArt.Bayer.
                if (shown < 1f && shown * 16f <= HudArt.Bayer(px, py) + 0.5f) continue;
                p.Set(px, py, c);
            }
        }

        // ---- The dark band ----------------------------------------------------------------

        /// The background: full night before the settle; after it a dark band on the left
        /// fading out to the right, and the given dim elsewhere.
        private static void Darken(PixelPaint p, int w, int h, int ox, float settle, float dim)
        {
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int d = x - ox;
                // Band darkness is 0.82 up to 220 px from the band's left edge, then falls
                // linearly to 0 at Band. For example, 40 px into the fade it is 0.41.
                float a = d < 220 ? 0.82f
                    : d < Band ? 0.82f * (1 - (d - 220) / 80f) : 0f;
                // A dithered edge where the band fades.
                if (d >= 220 && d < Band && (x + y) % 3 == 0 && a > 0.08f) a = Mathf.Min(0.92f, a + 0.2f);
                // At settle 0 everything is night. At settle 1 each pixel shows the stronger of
                // the band and the dim.
                float wash = Mathf.Lerp(1f, Mathf.Max(a, dim), settle);
                p.Px[y * w + x] = new Color32(Night.r, Night.g, Night.b, (byte)(255 * Mathf.Clamp01(wash)));
            }
        }

        // ---- The seal ---------------------------------------------------------------------

        /// The seal's fall, its strike on the stone and what follows, centred on `mid`.
        private static void Fly(PixelPaint p, float t, Vector2 mid, out Vector2Int shake)
        {
            shake = Vector2Int.zero;
            if (Seal == null || t < Fling) return;
            int sw = Seal.W, sh = Seal.H;
            int cx = Mathf.RoundToInt(mid.x), cy = Mathf.RoundToInt(mid.y);

            // The fall: from above the screen, speeding up, with a smear behind it.
            if (t < Hit)
            {
                // The fall lasts Hit - Fling = 0.3 s, and its cubic ease makes the seal speed up
                // into the strike.
                float u = (t - Fling) / 0.3f;
                float eased = u * u * u;
                int from = -sh - 20;
                int top = Mathf.RoundToInt(Mathf.Lerp(from, cy - sh / 2, eased));
                // Three trail copies follow at lags of 0.07, 0.14 and 0.21, with strengths 0.33,
                // 0.21 and 0.09. A copy is drawn only when it is more than 4 px behind the seal.
                for (int k = 3; k >= 1; k--)
                {
                    float lag = Mathf.Max(0f, u - k * 0.07f);
                    int trail = Mathf.RoundToInt(Mathf.Lerp(from, cy - sh / 2, lag * lag * lag));
                    if (trail < top - 4) Smear(p, Seal, cx - sw / 2, trail, top - trail, 0.45f - k * 0.12f);
                }
                Squashed(p, Seal, cx, top + sh, 0.92f, 1.1f, 1f);
                return;
            }

            float since = t - Hit;

            // The screen shakes, dying away.
            if (since < 0.45f)
            {
                float q = 1f - since / 0.45f;
                // The shake starts at 5 px and dies away quadratically over 0.45 s. Horizontally
                // it is scaled to 0.7 of that.
                q = q * q * 5f;
                shake = new Vector2Int(Mathf.RoundToInt(Mathf.Sin(since * 85f) * q * 0.7f), Mathf.RoundToInt(Mathf.Cos(since * 67f) * q));
            }

            // The flash.
            if (since < 0.07f)
            {
                byte flash = (byte)(50f * (1f - since / 0.07f));
                for (int i = 0; i < p.Px.Length; i++)
                    p.Blend(i % p.W, i / p.W, new Color32(255, 250, 235, flash));
            }

            // The stone and cracks come after the flash, so the flash does not wash them.
            Stone(p, cx, cy, sw, since);
            Cracks(p, cx, cy, sw, since);

            // A gold ring running out.
            if (since < 0.35f)
            {
                // The ring grows from 30 px to 142 px over 0.35 s and is 4 px wide on each side of
                // the radius.
                float radius = 30f + since * 320f;
                float fade = 1f - since / 0.35f;
                for (int dy = -(int)radius - 2; dy <= radius + 2f; dy++)
                for (int dx = -(int)radius - 2; dx <= radius + 2f; dx++)
                    if (Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - radius) < 4f && fade * 15f > HudArt.Bayer(cx + dx, cy + dy))
                        p.Blend(cx + dx, cy + dy, new Color32(Gold.r, Gold.g, Gold.b, (byte)(150f * fade)));
            }

            // Dust thrown out from the seal.
            if (since < 1.4f)
            {
                for (int i = 0; i < 18; i++)
                {
                    float angle = PixelPaint.Hash(i, 1, 7) * Mathf.PI * 2f;
                    // Dust eases out to 0.48 × (50 to 120) px, so each mote settles 24 to 58 px
                    // beyond the seal's edge. The motes also grow with time.
                    float reach = (50f + PixelPaint.Hash(i, 2, 7) * 70f) * (1f - Mathf.Exp(-since * 5f)) / 5f * 2.4f;
                    float x = cx + Mathf.Cos(angle) * (sw * 0.45f + reach);
                    float y = cy + Mathf.Sin(angle) * (sh * 0.45f + reach);
                    float fade = 1f - since / 1.4f;
                    int size = 1 + (int)(PixelPaint.Hash(i, 3, 7) * 2f + since * 3f);
                    for (int oy = 0; oy < size; oy++)
                    for (int ox = 0; ox < size; ox++)
                        if (fade * 12f > HudArt.Bayer((int)x + ox, (int)y + oy) + 2)
                            p.Blend((int)x + ox, (int)y + oy, new Color32(138, 126, 108, (byte)(170f * fade)));
                }
            }

            // Sparks.
            if (since < 0.9f)
            {
                for (int i = 0; i < 10; i++)
                {
                    float angle = PixelPaint.Hash(i, 6, 11) * Mathf.PI * 2f;
                    float speed = 90f + PixelPaint.Hash(i, 7, 11) * 100f;
                    float x = cx + Mathf.Cos(angle) * (sw * 0.45f + speed * since);
                    float y = cy + Mathf.Sin(angle) * (sh * 0.45f + speed * since);
                    float fade = 1f - since / 0.9f;
                    p.Blend((int)x, (int)y, new Color32(255, 236, 170, (byte)(255f * fade)));
                    if (fade > 0.5f)
                        p.Blend((int)(x - Mathf.Cos(angle) * 2f), (int)(y - Mathf.Sin(angle) * 2f), new Color32(232, 150, 60, (byte)(200f * fade)));
                }
            }

            // The seal squashes on impact and wobbles back.
            float sx = 1f, sy = 1f;
            if (since < 0.07f)
            {
                sx = 1.1f;
                sy = 0.87f;
            }
            else if (since < 0.32f)
            {
                // After the 0.07 s squash comes a single damped sine cycle lasting 0.25 s.
                float u = (since - 0.07f) / 0.25f;
                float wobble = Mathf.Sin(u * Mathf.PI * 2f) * (1f - u);
                sx = 1f - wobble * 0.045f;
                sy = 1f + wobble * 0.055f;
            }

            // From Break the two halves of the seal move apart.
            int apart = 0;
            if (t >= Break)
            {
                float u = Mathf.Clamp01((t - Break) / 0.12f);
                apart = Mathf.RoundToInt(Ease(u) * 1.5f + 0.3f * Mathf.Sin((t - Break) * 40f) * (1f - u));
            }

            // Lay only runs once the wobble has ended, because Squashed ignores apart. The split
            // from Break therefore shows only once the seal stands still.
            if (sx != 1f || sy != 1f) Squashed(p, Seal, cx, cy + sh / 2, sx, sy, 1f);
            else Lay(p, Seal, cx - sw / 2, cy - sh / 2, 1f, apart);
            // The seal is drawn after the stone, cracks, ring, dust and sparks, so it sits on top
            // of them.
            Glint(p, Seal, cx - sw / 2, cy - sh / 2, t, Hit);

            // Wax chips flying off the split.
            if (t >= Break && t < 1.6500001f)
            {
                float flown = t - Break;
                for (int i = 0; i < 6; i++)
                {
                    float angle = PixelPaint.Hash(i, 4, 9) * Mathf.PI * 2f;
                    float speed = 60f + PixelPaint.Hash(i, 5, 9) * 60f;
                    float side = i % 2 == 0 ? 1f : -1f;
                    float x = cx + side * (sw * 0.3f + Mathf.Abs(Mathf.Cos(angle)) * speed * flown);
                    float y = cy + Mathf.Sin(angle) * (sh * 0.3f + speed * flown);
                    p.Set((int)x, (int)y, WaxShades[3]);
                    p.Set((int)x + 1, (int)y, WaxShades[1]);
                    p.Set((int)x, (int)y + 1, WaxShades[0]);
                }
            }
        }

        /// `what` scaled by sx, sy about the middle of its foot.
        private static void Squashed(PixelPaint p, PixelPaint what, int footX, int footY, float sx, float sy, float shown)
        {
            int w = Mathf.RoundToInt(what.W * sx);
            int h = Mathf.RoundToInt(what.H * sy);
            int x0 = footX - w / 2, y0 = footY - h;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Sampling is nearest-neighbour. The index is clamped because rounding the scaled
                // size can reach one past the last row or column.
                var c = what.Px[Mathf.Min(what.H - 1, (int)(y / sy)) * what.W + Mathf.Min(what.W - 1, (int)(x / sx))];
                if (c.a > 0) p.Blend(x0 + x, y0 + y, c);
            }
        }

        /// A dithered trail behind the falling seal, thicker toward its middle and its end.
        private static void Smear(PixelPaint p, PixelPaint what, int x0, int y0, int length, float strength)
        {
            for (int x = 0; x < what.W; x++)
            {
                // The outer 20% on each side gets no smear.
                float off = Mathf.Abs(x - what.W / 2f) / (what.W / 2f);
                if (off > 0.8f) continue;
                for (int y = 0; y < length + what.H / 2; y++)
                    if (strength * (1f - off) * ((float)y / (length + what.H / 2)) * 16f > HudArt.Bayer(x0 + x, y0 + y) + 0.5f)
                        p.Set(x0 + x, y0 + y, WaxShades[1]);
            }
        }

        /// The stone under the seal, lit by the strike and dimming after.
        private static void Stone(PixelPaint p, int cx, int cy, int sw, float since)
        {
            // Stone and Cracks use the same light curve, and the two must stay alike or cracks
            // will glow where the stone has gone dark. Light holds at 1 for 0.06 s, then falls off
            // exponentially to its floor of 0.3 at about 0.73 s after the strike.
            float light = since < 0.06f ? 1f : Mathf.Max(0.3f, Mathf.Exp(-(since - 0.06f) * 1.8f));
            float rx = sw * 1.3f;
            float ry = rx;
            for (int dy = -(int)ry; dy <= ry; dy++)
            for (int dx = -(int)rx; dx <= rx; dx++)
            {
                // rx equals ry, so the stone is a disc 1.3 seal widths in radius.
                float d = Mathf.Sqrt(dx / rx * (dx / rx) + dy / ry * (dy / ry));
                if (d >= 1f) continue;
                float cover = Mathf.Pow(1f - d, 1.4f) * light;
                if (cover * 18f < HudArt.Bayer(cx + dx, cy + dy) + 0.5f) continue;
                float grain = MapShapes.Noise(new Vector2((cx + dx) / 7f, (cy + dy) / 4f), 41) * 0.6f
                    + MapShapes.Noise(new Vector2((cx + dx) / 2.5f, (cy + dy) / 2f), 43) * 0.4f;
                float v = Mathf.Lerp(0.35f, 1f, grain) * Mathf.Min(1f, cover * 1.6f);
                p.Set(cx + dx, cy + dy, new Color32((byte)(16f + 66f * v), (byte)(12f + 54f * v), (byte)(10f + 44f * v), 255));
            }
        }

        /// Five cracks running out from under the seal, glowing hot and cooling.
        private static void Cracks(PixelPaint p, int cx, int cy, int sw, float since)
        {
            float grow = Mathf.Clamp01(since / 0.2f);
            // Heat stays at 1 for the first 0.1 s, then cools linearly to 0 at 1.3 s.
            float heat = Mathf.Clamp01(1f - (since - 0.1f) / 1.2f);
            float light = since < 0.06f ? 1f : Mathf.Max(0.3f, Mathf.Exp(-(since - 0.06f) * 1.8f));
            var core = new Color32(12, 8, 6, 255);
            var hot = Color32.Lerp(new Color32(90, 58, 30, 255), new Color32(255, 200, 96, 255), heat);
            for (int i = 0; i < 5; i++)
            {
                // The five headings are 72° apart, each jittered by up to ±0.07 of a turn. Each
                // crack starts 0.44 seal widths out and runs 0.55 to 1.1 seal widths.
                float heading = (i / 5f + (PixelPaint.Hash(i, 1, 51) - 0.5f) * 0.14f) * Mathf.PI * 2f + 0.4f;
                float len = sw * (0.55f + PixelPaint.Hash(i, 2, 51) * 0.55f);
                Walk(p, cx + Mathf.Cos(heading) * sw * 0.44f, cy + Mathf.Sin(heading) * sw * 0.44f, heading, len, len * grow, 2, i * 13 + 1, core, hot, heat, light, true);
            }
        }

        /// One crack, in jagged steps up to `reach`, forking once if asked.
        private static void Walk(PixelPaint p, float x, float y, float heading, float len, float reach, int wide, int seed, Color32 core, Color32 hot, float heat, float light, bool forks)
        {
            float walked = 0f;
            int step = 0;
            while (walked < reach)
            {
                // Stride and turn are hashed by seed and step, so a crack keeps the same shape
                // every frame and growing only reveals more steps. Strides run 3 to 8 px, and
                // turns stay within ±0.55 rad of the heading.
                float stride = 3f + PixelPaint.Hash(seed, step, 53) * 5f;
                float angle = heading + (PixelPaint.Hash(seed, step, 57) - 0.5f) * 1.1f;
                float nx = x + Mathf.Cos(angle) * stride;
                float ny = y + Mathf.Sin(angle) * stride;
                // Cracks are `wide` pixels thick for the first 35% of their length, then one
                // pixel.
                Line(p, x, y, nx, ny, walked < len * 0.35f ? wide : 1, core, hot, heat, light);
                // A crack forks once, at step 2 or 3. The branch passes false, so it never forks
                // again. Its reach is capped by what the parent has left, so the branch grows
                // along with the parent.
                if (forks && step == 2 + (int)(PixelPaint.Hash(seed, 9, 59) * 2f))
                {
                    float side = PixelPaint.Hash(seed, 10, 61) < 0.5f ? -1f : 1f;
                    float left = (len - walked) * 0.45f;
                    Walk(p, nx, ny, heading + side * 0.75f, left, Mathf.Min(left, reach - walked), 1, seed + 101, core, hot, heat, light, false);
                }
                x = nx;
                y = ny;
                walked += stride;
                step++;
            }
        }

        private static void Line(PixelPaint p, float x0, float y0, float x1, float y1, int width, Color32 core, Color32 hot, float heat, float light)
        {
            // The line takes one step per pixel along its longer axis, so it has no gaps.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0))));
            // Alpha stays full until light drops below about 0.77.
            byte alpha = (byte)(255f * Mathf.Clamp01(light * 1.3f));
            var ink = Color32.Lerp(core, hot, heat);
            for (int i = 0; i <= steps; i++)
            {
                int x = Mathf.RoundToInt(Mathf.Lerp(x0, x1, (float)i / steps));
                int y = Mathf.RoundToInt(Mathf.Lerp(y0, y1, (float)i / steps));
                if (heat > 0.05f) p.Blend(x, y - 1, new Color32(hot.r, hot.g, hot.b, (byte)(70f * heat)));
                for (int j = 0; j < width; j++)
                    p.Blend(x, y + j, new Color32(ink.r, ink.g, ink.b, alpha));
            }
        }

        /// Glints on the seal's wax: a burst for a second after `from`, then now and then.
        static void Glint(PixelPaint p, PixelPaint seal, int x0, int y0, float t, float from)
        {
            // For a second after `from` the glints fade from full to nothing. After that they
            // flash only while sin(1.6t) exceeds 0.92, peaking at 0.96.
            float nebula = t < from + 1f ? Mathf.Max(0, 1 - (t - from))
                : Mathf.Max(0, Mathf.Sin(t * 1.6f) - 0.92f) * 12f;
            if (nebula <= 0.01f) return;
            for (int i = 0; i < 6; i++)
            {
                // Glint positions are rehashed three times a second.
                int bx = (int)(PixelPaint.Hash(i, (int)(t * 3), 13) * seal.W);
                int by = (int)(PixelPaint.Hash(i, (int)(t * 3), 17) * seal.H);
                var px = seal.Get(bx, by);
                if (px.a == 0 || px.r < 150 || px.r - px.b < 50) continue; // wax pixels only
                int x = x0 + bx, y = y0 + by;
                p.Blend(x, y, new Color32(255, 0xF6, 0xD2, (byte)(255 * nebula)));
                p.Blend(x - 1, y, new Color32(255, 0xE6, 0xA0, (byte)(140 * nebula)));
                p.Blend(x + 1, y, new Color32(255, 0xE6, 0xA0, (byte)(140 * nebula)));
                p.Blend(x, y - 1, new Color32(255, 0xE6, 0xA0, (byte)(140 * nebula)));
                p.Blend(x, y + 1, new Color32(255, 0xE6, 0xA0, (byte)(140 * nebula)));
            }
        }

        /// `what` laid down whole, its two halves (split along a diagonal) moved `apart`.
        private static void Lay(PixelPaint p, PixelPaint what, int x0, int y0, float shown, int apart)
        {
            for (int y = 0; y < what.H; y++)
            {
                // The split line runs from 12% of the width at the top to 88% at the bottom. The
                // left half moves left and down, the right half right and up.
                float split = Mathf.Lerp(what.W * 0.12f, what.W * 0.88f, (float)y / what.H);
                for (int x = 0; x < what.W; x++)
                {
                    var c = what.Px[y * what.W + x];
                    if (c.a == 0) continue;
                    if (shown < 1f && shown * 16f <= HudArt.Bayer(x0 + x, y0 + y) + 0.5f) continue;
                    int side = x < split ? -1 : 1;
                    p.Blend(x0 + x + side * apart, y0 + y - side * apart, c);
                }
            }
        }

        // ---- The name ---------------------------------------------------------------------

        private static float Out3(float u)
        {
            u = Mathf.Clamp01(u);
            return 1f - (1f - u) * (1f - u) * (1f - u);
        }

        /// The name stamping in stroke by stroke, with a light sweeping across it.
        private static void Name(PixelPaint p, float t, Vector2 mid)
        {
            if (Title == null || t < Write) return;
            int x0 = Mathf.RoundToInt(mid.x) - Title.W / 2;
            int y0 = Mathf.RoundToInt(mid.y) - Title.H / 2;
            // The sweep moves along x + 0.6y, starting at 2.6 s and crossing the whole name in
            // 0.55 s.
            float sweep = (t - 2.6f) / 0.55f * (Title.W + Title.H * 0.6f);

            // Once everything is in and the sweep has passed, the name is drawn plain.
            if (t > 4.65f && sweep > Title.W + Title.H * 0.6f + 4f)
            {
                for (int y = 0; y < Title.H; y++)
                for (int x = 0; x < Title.W; x++)
                {
                    var c = Title.Px[y * Title.W + x];
                    if (c.a > 0) p.Blend(x0 + x, y0 + y, c);
                }
                return;
            }

            for (int y = 0; y < Title.H; y++)
            for (int x = 0; x < Title.W; x++)
            {
                var c = Title.Px[y * Title.W + x];
                if (c.a == 0) continue;
                // Parts is read at the name's coordinates, so it must be at least as large as
                // Title. Without Parts, every pixel stamps like the first bar.
                int part = Parts == null ? 2 : Parts.Px[y * Parts.W + x].r;
                float shown;
                int lift = 0;
                if (part == 1)
                {
                    float u = (t - Write) / 0.3f;
                    // The first stroke is solid within a tenth of a second. It drops 16 px into
                    // place and bounces a pixel just after landing.
                    shown = u * 3f;
                    lift = -Mathf.RoundToInt((1f - Out3(u)) * 16f) + (u > 1f && u < 1.25f ? 1 : 0);
                }
                else if (part >= 2 && part < 50)
                {
                    // Each bar starts 0.06 s after the previous one and takes 0.24 s.
                    float u = (t - (1.45f + (part - 2) * 0.06f)) / 0.24f;
                    shown = u * 2.5f;
                    lift = -Mathf.RoundToInt((1f - Out3(u)) * 8f);
                    // A bar catches the light as it lands, at u = 1, fading out 0.3 either side.
                    float catchLight = 1f - Mathf.Abs(u - 1f) / 0.3f;
                    if (catchLight > 0f) c = Color32.Lerp(c, new Color32(255, 252, 236, c.a), catchLight * 0.6f);
                }
                else if (part == 50)
                {
                    float u = (t - 2.1999998f) / 0.3f;
                    shown = u * 2f;
                    lift = -Mathf.RoundToInt((1f - Out3(u)) * 4f);
                }
                else
                {
                    float off = Mathf.Abs(x - Title.W / 2f) / (Title.W / 2f);
                    // The remaining pixels spread from the middle out, starting at 2.05 s; the
                    // outer edges begin at 2.45 s.
                    shown = ((t - 2.05f) / 0.4f - off) * 6f;
                }
                if (shown <= 0f) continue;
                if (shown < 1f && shown * 16f <= HudArt.Bayer(x0 + x, y0 + y) + 0.5f) continue;
                if (part >= 1 && part < 50 && Mathf.Abs(x + y * 0.6f - sweep) < 3f && c.r > 120)
                    c = Color32.Lerp(c, new Color32(255, 250, 230, c.a), 0.45f);
                p.Blend(x0 + x, y0 + y + lift, c);
            }
        }

        // ---- The menu ---------------------------------------------------------------------

        /// The menu lines, their hit areas, and the footnote: the keys and the version.
        private static void Menu(PixelPaint p, in Reading r, System.Collections.Generic.List<RectInt> hits, float settle, int ox)
        {
            if (settle <= 0f || r.Items == null) return;
            int x = 40 + ox;
            for (int i = 0; i < r.Items.Length; i++)
            {
                // Lines fade in one after another. On the menu they are 0.08 s apart, each taking
                // 0.35 s, starting 0.35 s after Settle. In the pause they are 0.05 s apart, each
                // taking 0.22 s.
                float shown = r.Paused ? Mathf.Clamp01((r.T - 0.05f - i * 0.05f) / 0.22f)
                    : Mathf.Clamp01((r.T - Settle - 0.35f - i * 0.08f) / 0.35f);
                // A line not yet shown adds no hit area, so hits can hold fewer entries than Items
                // while the lines fade in.
                if (shown <= 0f) continue;
                bool on = i == r.Item;
                // Enabled, when given, needs an entry for every item.
                bool enabled = r.Enabled == null || r.Enabled[i];
                int y = ItemY(r.H, i, r.Items.Length);
                int slide = Mathf.RoundToInt((1f - Ease(shown)) * -12f);
                Color32 ink = !enabled ? Off : on ? Gold : Idle;
                if (on && enabled) Pointer(p, x - 12 + slide, y + 6, r.T);
                // Each line is shifted by the difference between a fixed reference string's top
                // and its own, so every line is placed against the same reference.
                int top = PixelText.Top("Hdlb", PixelArt.Title) - PixelText.Top(r.Items[i], PixelArt.Title);
                Edged(p, r.Items[i], PixelArt.Title, x + 8 + slide, y + top, ink, on && enabled ? new Color32(42, 29, 12, 255) : Night, shown);
                // Shimmer only recolours pixels that are exactly Gold, so it must follow Edged.
                if (on && enabled && r.Paused)
                    Shimmer(p, x + 6 + slide, y - 2, PixelText.Width(r.Items[i], PixelArt.Title) + 4, 22, r.T);
                // Disabled lines get hit areas too.
                hits.Add(new RectInt(x - 16, y - 2, 240, 20));
            }

            // The foot value only gates the footnote; once it is positive, the footnote is drawn
            // at full strength.
            float foot = r.Paused ? r.T - 0.15f : Mathf.Clamp01((r.T - Ready) / 0.4f);
            if (foot > 0f)
            {
                int footY = r.H - 20;
                int keyX = 24 + ox;
                if (r.Pad) keyX += PauseArt.PadGlyph(p, keyX, footY, PauseArt.Glyph.South, false, r.PlayStation, false, false) + 4;
                else keyX += PauseArt.KeyCap(p, keyX, footY, "Enter", false) + 4;
                PixelText.Draw(p, "Choose", PixelArt.Body, keyX, footY + 2, Off);
                if (!string.IsNullOrEmpty(r.Back))
                {
                    keyX += PixelText.Width("Choose", PixelArt.Body) + 12;
                    if (r.Pad) keyX += PauseArt.PadGlyph(p, keyX, footY, PauseArt.Glyph.East, false, r.PlayStation, false, false) + 4;
                    else keyX += PauseArt.KeyCap(p, keyX, footY, "Esc", false) + 4;
                    PixelText.Draw(p, r.Back, PixelArt.Body, keyX, footY + 2, Off);
                }
                if (!string.IsNullOrEmpty(r.Version))
                    PixelText.Draw(p, r.Version, PixelArt.Body, r.W - PixelText.Width(r.Version, PixelArt.Body) - 16, footY + 2, Off);
            }
        }

        /// A light running across the gold of the highlighted line every few seconds.
        private static void Shimmer(PixelPaint p, int x, int y, int w, int h, float t)
        {
            // Every 3.2 s the light crosses the line in 0.7 s.
            float u = t % 3.2f / 0.7f;
            if (u >= 1f) return;
            float at = Mathf.Lerp(-h, w + h, u);
            var bright = new Color32(255, 242, 196, 255);
            var soft = new Color32(249, 223, 152, 255);
            for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
            {
                float d = Mathf.Abs(i + j * 0.6f - at);
                if (d > 3f || !p.In(x + i, y + j)) continue;
                int k = (y + j) * p.W + x + i;
                var c = p.Px[k];
                if (c.r == Gold.r && c.g == Gold.g && c.b == Gold.b) p.Px[k] = d < 1.5f ? bright : soft;
            }
        }

        /// The bobbing arrow before the highlighted line.
        private static void Pointer(PixelPaint p, int x, int y, float t)
        {
            int bob = Mathf.RoundToInt(Mathf.Sin(t * 5f));
            // Four columns of 7, 5, 3 and 1 pixels form the arrow, which bobs a pixel each way.
            for (int i = 0; i < 4; i++)
                p.VLine(x + bob + i, y - 3 + i, 7 - i * 2, i == 0 ? PopupArt.RubricDark : PopupArt.Rubric);
        }

        // ---- The whole page ---------------------------------------------------------------

        /// The page for this reading; `hits` gets each menu line's area, `shake` the screen
        /// shake the strike asks for.
        public static PixelPaint Paint(in Reading r, System.Collections.Generic.List<RectInt> hits, out Vector2Int shake)
        {
            hits.Clear();
            int w = r.W, h = r.H;
            // The pause shows the page well after everything has settled.
            float t = r.Paused ? 13.65f + r.T : r.T;
            // The page comes from _kept, so the next call draws over it.
            var p = PixelPaint.Fresh(ref _kept, w, h);
            shake = Vector2Int.zero;

            float settle = r.Paused ? 1f
                : Ease((t - Settle) / (Ready - Settle));
            // In the pause, everything slides in from a full Band to the left as Shown goes to 1.
            int ox = r.Paused ? -Mathf.RoundToInt((1f - Ease(r.Shown)) * Band) : 0;

            // The pause dims the game behind it.
            float dim = r.Paused ? Ease(r.Dim) * GameDim : 0f;
            // Settle is quantised to 1/128 and dim to 1/64, so small changes reuse the kept
            // background. The largest settle term, 128 × 100003 × 67 = 857,625,728, still fits an
            // int.
            int key = (Mathf.RoundToInt(settle * 128) * 100003 + ox) * 67 + Mathf.RoundToInt(dim * 64);
            // The size check matters as well as the key: the same key at a new resolution must
            // repaint.
            if (_dark != null && _darkW == w && _darkH == h && _darkKey == key)
                System.Array.Copy(_dark, p.Px, p.Px.Length); else
            {
                Darken(p, w, h, ox, settle, dim);
                if (_dark == null || _dark.Length != p.Px.Length) _dark = new Color32[p.Px.Length];
                System.Array.Copy(p.Px, _dark, p.Px.Length);
                _darkW = w; _darkH = h; _darkKey = key;
            }

            // Seal and name start in the middle of the screen and settle into a column
            // 150px from the band's left edge, above the menu.
            int ox2 = 150 + ox;
            int items = r.Items != null ? r.Items.Length : 0;
            // The seal starts 34 px above the centre and the name 52 px below it. Both move to the
            // settled column as settle goes from 0 to 1.
            var mid = Vector2.Lerp(new Vector2(w / 2f, h / 2f - 34),
                new Vector2(ox2, SettledSealY(h, items) + (Seal != null ? Seal.H / 2f : 45)), settle);
            var mid2 = Vector2.Lerp(new Vector2(w / 2f, h / 2f + 52),
                new Vector2(ox2, SettledTitleY(h, items) + (Title != null ? Title.H / 2f : 30)), settle);
            // Order counts: background, then seal, then name, then menu, with the dissolve over
            // all of it.
            Fly(p, t, mid, out shake);
            Name(p, t, mid2);
            Menu(p, r, hits, settle, ox);

            // Leaving: a dithered dissolve to night.
            if (r.Leave > 0f)
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        if (r.Leave * 16f > HudArt.Bayer(x, y) + 0.5f) p.Px[y * w + x] = Night;
            }

            return p;
        }
    }
}
