/*
 * Paints one frame of the haggling scene into a 300×200 pixel buffer. Paint first copies a
 * background of ground and counter, built once into _still, over the reused _kept buffer. Hands
 * then supplies the three hand poses and the shift and visibility of the ware and the heap, and
 * the layers go on back to front: cloth and ware, tablet, purse, heap, jug, hand shadows, hands,
 * then effects, the top bar, the speech bubble and the key hints. Paint returns the same _kept
 * buffer every call, so each call overwrites the previous frame. HintAt hit-tests the pointer
 * against rectangles built with the same right-to-left layout that Foot paints.
 */
using System.Collections.Generic;
using Games;
using UnityEngine;
using static UI.Pixel.PixelUI;

namespace UI.Pixel
{
    /// <summary>
    /// Paints the haggling screen: the counter, the cloth with the ware on
    /// it, the purse, the heap of the current offer, the hands, coins in
    /// flight, the strike burst, the patience bar and the key hints.
    /// </summary>
    public static partial class HaggleArt
    {
        public const int W = 300, H = 200;

        /// <summary>
        /// The counter fills rows 28 to 169. Counter draws its lip lines at CounterFront-1 and -2
        /// and its shadow on the two rows below, and a ware sliding downward is cut off at
        /// CounterFront.
        /// </summary>
        public const int CounterTop = 28, CounterFront = 170;
        /// <summary>
        /// The cloth covers x 12 to 145 and y 42 to 119. The ware is centred on it and scaled to
        /// fit inside a 7-pixel margin.
        /// </summary>
        public static readonly RectInt Cloth = new RectInt(12, 42, 134, 78);
        public static readonly RectInt Tablet = new RectInt(232, 38, 62, 108);
        /// <summary>
        /// Centre of the offer heap. Heap offsets it by the lift shift and centres the worth label
        /// on HeapX.
        /// </summary>
        public const int HeapX = 192, HeapY = 94;
        public static readonly Vector2 NearRest = new Vector2(214, 60);
        public static readonly Vector2 FarRest = new Vector2(98, 64);
        private static readonly Vector2 Away = new Vector2(150, 250);
        private static readonly Vector2 PurseAt = new Vector2(26, 150);
        private static readonly Vector2 PalmAt = new Vector2(148, 124);
        private static readonly Vector2 SlapAt = new Vector2(150, 108);
        private static readonly RectInt PurseGoldAt = new RectInt(42, 138, 16, 20);
        private static readonly RectInt PurseSilverAt = new RectInt(59, 138, 18, 20);
        private static readonly RectInt HeapGoldAt = new RectInt(166, 80, 26, 26);
        private static readonly RectInt HeapSilverAt = new RectInt(192, 82, 26, 26);
        public const float Reach = 20f;

        /// <summary>
        /// _still is the background built once, _kept is the frame buffer Paint returns, and _layer
        /// is a scratch canvas used only while the ware slides down.
        /// </summary>
        private static PixelPaint _kept, _still, _layer;
        /// <summary>
        /// Upscaled copies of ware looks, keyed by the look. An entry is rebuilt when its width no
        /// longer equals look.W times the current scale.
        /// </summary>
        private static readonly Dictionary<PixelPaint, PixelPaint> Scaled = new Dictionary<PixelPaint, PixelPaint>();

        /// <summary>
        /// Unpacks 0xRRGGBB into an opaque Color32; for example 0xD8CCA2 gives (216, 204, 162,
        /// 255).
        /// </summary>
        static Color32 C(int rgb) { return new Color32((byte)(rgb >> 16), (byte)((rgb >> 8) & 255), (byte)(rgb & 255), 255); }
        /// <summary>
        /// The ramps below are listed dark to light, so a higher index is a brighter shade of the
        /// same material.
        /// </summary>
        static Color32[] Ramp(params int[] rgb) { var c = new Color32[rgb.Length]; for (int i = 0; i < rgb.Length; i++) c[i] = C(rgb[i]); return c; }

        /// <summary>
        /// Translucent black that every drop shadow in this class blends in.
        /// </summary>
        static readonly Color32 Shade = new Color32(0, 0, 0, 100);
        static readonly Color32[] Oak = Ramp(0x1E130C, 0x3E2818, 0x5C3C24, 0x7A5232, 0x966A42, 0xB08458);
        static readonly Color32[] Linen = Ramp(0x6E6450, 0x9A8F74, 0xBCB294, 0xD6CEB2, 0xEAE4CC);
        static readonly Color32[] Earth = Ramp(0x120E0A, 0x1A140E, 0x221A12, 0x3A2E1C);
        static readonly Color32[] Wax = Ramp(0x1E1A12, 0x2C261A, 0x363022);
        static readonly Color32[] Leather = Ramp(0x1E120A, 0x3E2414, 0x5E3820, 0x7C4E2C, 0x9A663A);
        static readonly Color32[] Clay = Ramp(0x2E160C, 0x6A3A1E, 0x9A5A2E, 0xC07C42, 0xE0A468);
        static readonly Color32 Scratch = C(0xD8CCA2), ScratchMine = C(0xEAB866), ScratchOld = C(0x8C8268);

        /// <summary>
        /// A 7×7 coin glyph. A dot is transparent, and each other letter is replaced by its
        /// position in "kLSMDE", so both ink ramps need six entries.
        /// </summary>
        static readonly string[] CoinRows =
        {
            "..kkk..", ".kLLMk.", "kLSMMDk", "kLMEMDk", "kMEEEDk", ".kMDDk.", "..kkk.."
        };
        static readonly Color32[] SilverInk = Ramp(0x26242C, 0xE2E4E6, 0xFFFFFF, 0xB8BBC2, 0x8E919A, 0x969AA2);
        static readonly Color32[] GoldInk = Ramp(0x3A2410, 0xF6D870, 0xFFFBE0, 0xE0B040, 0xB07A20, 0xC08A28);

        /// <summary>
        /// Fifteen offsets around a pile's centre. Coins past the fifteenth reuse them, two pixels
        /// higher for each full round.
        /// </summary>
        static readonly Vector2Int[] Pile =
        {
            new Vector2Int(0, 0), new Vector2Int(6, 1), new Vector2Int(-5, 2),
            new Vector2Int(1, 5), new Vector2Int(-3, -4), new Vector2Int(5, -5),
            new Vector2Int(-8, -2), new Vector2Int(8, 5), new Vector2Int(-6, 6),
            new Vector2Int(2, -8), new Vector2Int(-1, 1), new Vector2Int(4, -1),
            new Vector2Int(-3, 4), new Vector2Int(9, -1), new Vector2Int(-9, 3)
        };

        /// <summary>
        /// Draws a 7×7 coin centred on x,y. The whole silhouette is first blended as shadow one
        /// pixel right and down, so no coin face is darkened by its own shadow.
        /// </summary>
        static void Coin(PixelPaint p, int x, int y, bool gold)
        {
            Color32[] rim = gold ? GoldInk : SilverInk;
            for (int r = 0; r < 7; r++)
                for (int c = 0; c < 7; c++)
                    if (CoinRows[r][c] != '.')
                        p.Blend(x - 3 + c + 1, y - 3 + r + 1, Shade);
            for (int r = 0; r < 7; r++)
                for (int c = 0; c < 7; c++)
                {
                    char ch = CoinRows[r][c];
                    if (ch != '.') p.Set(x - 3 + c, y - 3 + r, rim["kLSMDE".IndexOf(ch)]);
                }
        }

        static void PileOf(PixelPaint p, int x, int y, int coins, bool gold, float shown = 1f)
        {
            // At most 30 coins are drawn, which is two rounds of the Pile offsets.
            for (int i = 0; i < Mathf.Min(coins, 30); i++)
            {
                // For example, coin 17 takes Pile[2] (-5, 2) plus (0, -2) and sits at (-5, 0), on
                // top of coin 2.
                Vector2Int o = Pile[i % Pile.Length] + new Vector2Int(0, -(i / Pile.Length) * 2);
                // While shown is below 1, coins whose fixed hash exceeds shown are skipped. The
                // same coins therefore appear or vanish in the same order as shown rises or falls.
                if (shown < 1f && PixelPaint.Hash(i, 3, 9) > shown) continue;
                Coin(p, x + o.x, y + o.y, gold);
            }
        }

        /// <summary>
        /// For the heap these are the gold and silver pile centres used when both metals are
        /// present (HeapX ∓ 12, with silver two rows lower).
        /// </summary>
        public static Vector2 HeapCoins(bool gold) { return gold ? new Vector2(180, 94) : new Vector2(204, 96); }
        public static Vector2 PurseCoins(bool gold) { return gold ? new Vector2(50, 147) : new Vector2(68, 148); }

        /// <summary>
        /// Which of the laid-out hints the pointer is resting on, if any,
        /// using the same layout the foot row is painted with.
        /// </summary>
        public static string HintAt(Vector2Int m, (string Key, string Label)[] hints)
        {
            // With no hints nothing can be hit.
            if (hints == null) return null;
            // Entries with a null Key keep an empty rectangle, and the Key test below skips them.
            RectInt[] rs = HintRects(hints);
            for (int i = 0; i < hints.Length; i++)
                if (hints[i].Key != null && rs[i].Contains(m)) return hints[i].Label;
            return null;
        }

        static RectInt[] HintRects((string Key, string Label)[] hints)
        {
            var rs = new RectInt[hints.Length];
            // Same starting right edge as Foot. The two must change together or clicks will miss
            // the painted buttons.
            int right = 294;
            for (int i = hints.Length - 1; i >= 0; i--)
            {
                if (hints[i].Key == null) continue;
                // Each rectangle spans the button cap, a 4-pixel gap and the label, then leaves 8
                // pixels before the next hint to the left. For example, tw 30 and bw 20 give the
                // rect (240, 183, 54, 15), and the next hint ends at 232.
                int tw = PixelText.Width(hints[i].Label, PixelArt.Body), bw = ButtonCap.Width(hints[i].Key, 19, 10);
                int x = right - tw - 4 - bw;
                // Row 183 is H - 17, the row Foot passes to GameArt.Hint.
                rs[i] = new RectInt(x, 183, right - x, 15);
                right = x - 8;
            }
            return rs;
        }

        public static PixelPaint Paint(in View v)
        {
            // The background is built on the first call only, so anything that changes between
            // frames must be painted after the copy below.
            if (_still == null) { _still = new PixelPaint(W, H); Ground(_still); Counter(_still); }
            if (_kept == null) _kept = new PixelPaint(W, H);
            PixelPaint p = _kept;
            // Resets the whole frame to the background, erasing everything drawn on the previous
            // call.
            System.Array.Copy(_still.Px, p.Px, p.Px.Length);

            // Hands supplies three hands plus the ware's shift and visibility and the heap's shift
            // and coin visibility, which the layers below consume.
            Hands(in v, out Hand t, out Hand yr, out Hand sc,
                out Vector2 wShift, out float wShow, out Vector2 hShift, out float coins);

            // Order matters: each call paints over the ones before it, and all of them lie beneath
            // the hands.
            ClothAndWare(p, in v, wShift, wShow);
            TabletOf(p, in v);
            PurseOf(p, in v);
            Heap(p, in v, hShift, coins);
            Jug(p, in v);

            // Shadows of every shown hand first, then each hand with its
            // cup over the top of them.
            foreach (Hand h in new[] { t, yr, sc }) if (h.Shown)
                HandArt.Draw(p, h.Pose, h.At + new Vector2(3, 4), 12, Shade);
            // Each cup fades with the same DrinkT window as the jug's spill, from 1.6 to 2.0; at
            // DrinkT 1.8 half its pixels are dithered out.
            foreach (Hand h in new[] { t, yr, sc })
            {
                if (!h.Shown) continue;
                float cup = HandArt.Cup(h.Pose);
                if (cup > 0f) Cup(p, h.At, cup, Mathf.Clamp01((v.DrinkT - 1.6f) / 0.4f));
                HandArt.Draw(p, h.Pose, h.At, 12);
            }
            // A yr hand in the left pinch carries two gold coins, drawn two pixels below its
            // point.
            if (yr.Pose == HandArt.Pose.PinchLeft && yr.Shown)
                PileOf(p, Mathf.RoundToInt(yr.At.x), Mathf.RoundToInt(yr.At.y) + 2, 2, true);

            // Effects, the top bar, the bubble and the hints come last so nothing covers them. The
            // bubble fades in over the first 0.15 of SaidT.
            Clink(p, in v);
            Flights(p, in v);
            Struck(p, in v);
            Top(p, in v);
            if (!string.IsNullOrEmpty(v.Said))
                GameArt.Bubble(p, v.Said, 156, 2, false, Mathf.Clamp01(v.SaidT / 0.15f));
            Foot(p, in v);
            return p;
        }

        static void Counter(PixelPaint p)
        {
            // Boards fourteen rows deep with a joint every 210 columns, a
            // twisting grain along each board and a knot in each.
            for (int y = CounterTop; y < CounterFront; y++)
            {
                // Boards are 14 rows deep. start staggers the joints per board: board 0 has start
                // 70 and a joint at x 140, board 1 has start 153 and joints at x 57 and 267.
                int board = (y - CounterTop) / 14, row = (y - CounterTop) % 14;
                int start = 70 + (board * 83) % 150;
                float vary = PixelPaint.Hash(board, 0, 17) * 0.6f;
                for (int x = 0; x < W; x++)
                {
                    int period = (x + start) % 210;
                    // Row 0 of each board and each joint column are drawn in the darkest oak as
                    // seams.
                    if (row == 0 || period == 0) { p.Set(x, y, Oak[0]); continue; }
                    // Two sine waves bend the grain lines along x, with a different phase for each
                    // board.
                    float twist = Mathf.Sin(x * 0.045f + board * 1.7f) * 2.2f + Mathf.Sin(x * 0.013f + board * 4.1f) * 3f;
                    float lane = Mathf.Sin((row + twist) * 1.35f + board);
                    int s = 3;
                    // The shade defaults to 3; strong crests of the grain wave darken to 2, and
                    // about half of the deepest troughs lighten to 4.
                    if (lane > 0.82f) s = 2;
                    else if (lane < -0.9f && PixelPaint.Hash(x, y, 3) > 0.4f) s = 4;
                    // Row 1 catches light just under the seam, and row 13 stays dark just above
                    // the next one.
                    if (row == 1) s = Mathf.Min(5, s + 1);
                    else if (row == 13) s = 2;
                    // Boards with a high hash darken one step on dithered pixels, so neighbouring
                    // boards differ in tone.
                    if (vary > 0.4f && GameArt.Dither(x, y, 0.3f) && s > 1) s--;
                    // Knot centre: x comes from start and the board index, and the row is 7, the
                    // middle of the board. For board 0 it is at x 210.
                    float ddx = x - ((start * 3 + board * 41) % W), ddy = row - 7f;
                    // The 0.25 factor stretches the knot to twice its height in width: an outer
                    // ring of shade 2 and a core of shade 1.
                    if (ddx * ddx * 0.25f + ddy * ddy < 5f) s = ddx * ddx * 0.25f + ddy * ddy < 1.5f ? 1 : 2;
                    p.Set(x, y, Oak[s]);
                }
            }
            // Highlight along the top edge, a dark and a light line at the front lip, then a
            // fading two-row shadow on the ground below.
            for (int x = 0; x < W; x++)
            {
                p.Set(x, CounterTop, Oak[5]);
                p.Set(x, CounterFront - 1, Oak[1]);
                p.Set(x, CounterFront - 2, Oak[5]);
                p.Blend(x, CounterFront, Shade);
                p.Blend(x, CounterFront + 1, new Color32(0, 0, 0, 50));
            }
        }

        /// <summary>
        /// The cloth and the goods laid on it, with the cloth's shadow under
        /// it. Shifted downward, the goods are blended in below the cloth;
        /// their name shows only while they are at rest.
        /// <paramref name="shown"/> is how much of them there is.
        /// </summary>
        static void ClothAndWare(PixelPaint p, in View v, Vector2 shift, float shown)
        {
            RectInt r = Cloth;
            // The cloth's shadow, offset 2 right and 3 down.
            for (int y = r.yMin + 3; y < r.yMax + 3; y++)
                for (int x = r.xMin + 2; x < r.xMax + 2; x++)
                    p.Blend(x, y, Shade);
            for (int y = r.yMin; y < r.yMax; y++)
                for (int x = r.xMin; x < r.xMax; x++)
                {
                    // Distance to the nearest cloth edge. Edge 0 is the dark hem, and edge 2 is a
                    // stitch line that is dark on two pixels of every three.
                    int edge = Mathf.Min(Mathf.Min(x - r.xMin, r.xMax - 1 - x), Mathf.Min(y - r.yMin, r.yMax - 1 - y));
                    // Smooth noise sets the weave: light patches above 0.66, a thin dark contour
                    // near 0.36, and scattered dark dots on the mid shade.
                    float weave = GameArt.Smooth(x * 0.035f, y * 0.07f, 9);
                    int s = weave > 0.66f ? 4 : 3;
                    if (Mathf.Abs(weave - 0.36f) < 0.012f) s = 2;
                    if (edge == 0) s = 1;
                    else if (edge == 2 && (x + y) % 3 != 0) s = 2;
                    if (s == 3 && (x * 3 + y * 5) % 11 == 0) s = 2;
                    p.Set(x, y, Linen[s]);
                }

            Games.HaggleWare goods = v.Ware;
            // Without a ware image, or when it is fully hidden, only the cloth is drawn.
            if (goods?.Look == null || shown <= 0f) return;
            PixelPaint look = goods.Look;
            // Long goods are drawn turned 90°, so width and height swap when fitting them.
            int w = goods.Long ? look.H : look.W, h = goods.Long ? look.W : look.H;
            // Integer scale that fits within 7 pixels of each cloth edge, clamped to 1–4. A 20×12
            // look gives min(120/20, 64/12) = 5, clamped to 4.
            int scale = Mathf.Clamp(Mathf.Min((r.width - 14) / Mathf.Max(1, w), (r.height - 14) / Mathf.Max(1, h)), 1, 4);

            // Nearest-neighbour upscale, rebuilt when the look is new or the scale has changed.
            if (!Scaled.TryGetValue(look, out PixelPaint g) || g.W != look.W * scale)
            {
                g = new PixelPaint(look.W * scale, look.H * scale);
                for (int y = 0; y < g.H; y++) for (int x = 0; x < g.W; x++)
                    g.Px[y * g.W + x] = look.Px[(y / scale) * look.W + x / scale];
                Scaled[look] = g;
            }
            // Centred on the cloth, moved by the shift, and raised 3 pixels.
            Vector2 at = (Vector2)r.center + shift + new Vector2(0f, -3f);
            // While the ware moves downward it goes through the scratch layer, and only rows above
            // CounterFront are blended. It is therefore cut off at the counter's front edge and
            // appears to drop behind it.
            if (shift.y > 0f)
            {
                PixelPaint under = PixelPaint.Fresh(ref _layer, W, H);
                GameArt.Blit(under, g, at.x, at.y, goods.Long ? 90f : 0f, 1f, 1f, shown);
                for (int y = 0; y < CounterFront; y++) for (int x = 0; x < W; x++)
                    if (under.Px[y * W + x].a > 0) p.Blend(x, y, under.Px[y * W + x]);
            }
            else GameArt.Blit(p, g, at.x, at.y, goods.Long ? 90f : 0f, 1f, 1f, shown);

            // The name shows only while the ware is less than a pixel from rest.
            if (shift.sqrMagnitude < 1f)
                GameArt.Said(p, goods.Name, PixelArt.Body, r.xMin + 5, r.yMax - 13, PaperLight);
        }

        /// <summary>The middle coins, which lift to where the price is paid and settle again.</summary>
        static void Heap(PixelPaint p, in View v, Vector2 shift, float shown)
        {
            // Nothing is drawn while the heap is hidden or the offer is zero or negative.
            if (shown <= 0f || v.Offer <= 0) return;
            int x = HeapX + Mathf.RoundToInt(shift.x), y = HeapY + Mathf.RoundToInt(shift.y);
            // Offer is counted in silver, 25 to a gold. An offer of 60 makes 2 gold and 10 silver,
            // with the gold pile 12 left and the silver 12 right and 2 lower; a single metal sits
            // centred.
            int gold = v.Offer / 25, silver = v.Offer % 25;
            if (gold > 0) PileOf(p, silver > 0 ? x - 12 : x, y, gold, true, shown);
            if (silver > 0) PileOf(p, gold > 0 ? x + 12 : x, y + 2, silver, false, shown);
            // The worth label shows only with the heap at rest and no strike under way, and it is
            // tinted gold while selling.
            if (shift.sqrMagnitude < 1f && v.StrikeT < 0f)
            {
                var worth = Games.Money.Short(v.Offer * 4);
                int wa = PixelText.Width(worth, PixelArt.Body);
                GameArt.Said(p, worth, PixelArt.Body, HeapX - wa / 2, 110, v.Selling ? GameArt.GoldLight : PaperLight);
            }
        }

        static void Flights(PixelPaint p, in View v)
        {
            if (v.Flights == null) return;
            foreach (Flight f in v.Flights)
            {
                // A negative T means the coin has not set off yet.
                if (f.T < 0f) continue;
                Vector2 at = Vector2.Lerp(f.From, f.To, f.T);
                // The hop peaks 6 pixels above the straight path at T 0.5 and is zero at both
                // ends.
                float arc = Mathf.Sin(f.T * Mathf.PI) * 6f;
                Coin(p, Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.y - arc), f.Gold);
            }
        }

        /// <summary>The purse's contents in its own money.</summary>
        static string Tally(int g)
        {
            // g counts silver, 25 to a gold: 60 gives "2zl 10", 50 gives "2zl", and 20 gives just
            // "20". The unit reads "fl" in English.
            var zl = Core.Loc.IsEnglish ? "fl" : "zl";
            return g >= 25 ? g % 25 == 0
                ? $"{g / 25}{zl}" : $"{g / 25}{zl} {g % 25}" : g.ToString();
        }

        /// <summary>The purse, the coins beside it and what it holds.</summary>
        static void PurseOf(PixelPaint p, in View v)
        {
            int cx = Mathf.RoundToInt(PurseAt.x), cy = Mathf.RoundToInt(PurseAt.y);
            // Pass 0 blends the whole silhouette as shadow, offset 2 right and 3 down, before pass
            // 1 paints the leather over it.
            for (int pass = 0; pass < 2; pass++)
            {
                int dx = pass == 0 ? 2 : 0, dy = pass == 0 ? 3 : 0;
                for (int y = -15; y <= 10; y++)
                    for (int x = -11; x <= 11; x++)
                    {
                        // The body is an ellipse about 10 wide by 9.5 tall in half-size, centred
                        // one row below PurseAt. Above row -6 a neck strip of half-width 3 flares
                        // to 5 above row -11.
                        float body = x * x / 110f + (y - 1) * (y - 1) / 90f;
                        int draw = y < -11 ? 5 : 3;
                        bool neck = y < -6 && Mathf.Abs(x) <= draw;
                        if (body > 1f && !neck) continue;
                        int px = cx + x + dx, py = cy + y + dy;
                        if (pass == 0) { p.Blend(px, py, Shade); continue; }
                        // The rim is the outer band of the body plus the neck's sides and top row;
                        // it always takes the darkest leather.
                        bool rim = (body > 0.86f && !neck) || (neck && body > 1f && (Mathf.Abs(x) == draw || y == -15));
                        // Light from the upper left: the dark is down and to the right.
                        float lit = -x / 11f - (y - 1) / 12f;
                        int s = rim ? 0 : lit > 0.55f ? 4 : lit > 0.1f ? 3 : lit > -0.45f ? 2 : 1;
                        // Rows -8 and -9 form the drawstring band, alternating dark and light
                        // across x.
                        if (y == -9 || y == -8) s = rim ? 0 : (x & 1) == 0 ? 1 : 3;
                        // Inside the neck mouth a single gold pixel and a single silver pixel peek
                        // out of the dark.
                        if (y <= -13 && Mathf.Abs(x) <= 3 && !rim)
                            p.Set(px, py, y == -13 && x == -1 ? GameArt.Gold : y == -14 && x == 1 ? C(0xD8DAE0) : Leather[0]);
                        else p.Set(px, py, Leather[s]);
                    }
            }
            p.Set(cx + 4, cy - 8, C(0x8A6A3A)); p.Set(cx + 5, cy - 7, C(0x8A6A3A));
            p.Set(cx + 6, cy - 6, C(0x6A4A2A)); p.Set(cx + 6, cy - 5, C(0xA88A52));

            // Up to 6 gold coins are shown, and one silver coin for every four silver or part of
            // four, also up to 6: a purse of 60 shows 2 gold and 3 silver coins.
            int gold = Mathf.Min(6, v.Purse / 25), silver = v.Purse % 25;
            PileOf(p, 50, 148, gold, true);
            PileOf(p, 68, 149, Mathf.Min(6, (silver + 3) / 4), false);
            GameArt.Said(p, "Purse", PixelArt.Body, 82, 141, C(0xB8AA8A));
            GameArt.Said(p, Games.Money.Short(v.Purse * 4), PixelArt.Body, 82, 151, PaperLight);
        }

        static void Struck(PixelPaint p, in View v)
        {
            float t = v.StrikeT;
            // Active from 0.42 to 3 of StrikeT; a negative StrikeT means no strike.
            if (t < 0.42f || t > 3f) return;
            // The burst lasts 0.28 after it starts: twelve spokes 30° apart spanning 60–100% of a
            // radius that grows from 7 to 19. It is white in the first half, then light gold.
            float burst = (t - 0.42f) / 0.28f;
            if (burst < 1f)
            {
                Vector2 o = SlapAt + new Vector2(0, 8);
                float r = 7f + burst * 12f;
                for (int spoke = 0; spoke < 12; spoke++)
                {
                    float a = spoke * Mathf.PI / 6f + 0.2f;
                    Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    for (float k = r * 0.6f; k < r; k++)
                    {
                        Vector2 q = o + d * k;
                        p.Set(Mathf.RoundToInt(q.x), Mathf.RoundToInt(q.y), burst < 0.5f ? new Color32(255, 250, 230, 255) : GameArt.GoldLight);
                    }
                }
            }
            GameArt.Headline(p, "Struck!", 150, 64, t - 0.42f, GameArt.Gold);
        }

        /// <summary>Drinking: the jug in the middle, thinning away as it empties.</summary>
        static void Jug(PixelPaint p, in View v)
        {
            float d = v.DrinkT;
            if (d < 0f) return;
            // The jug thins away as DrinkT goes from 1.6 to 2.0, the same window that empties the
            // cups.
            float spill = Mathf.Clamp01((d - 1.6f) / 0.4f);
            int cx = 150, cy = 96;
            for (int pass = 0; pass < 2; pass++)
                for (int dy = -11; dy <= 11; dy++)
                    for (int dx = -12; dx <= 15; dx++)
                    {
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        // The handle is a ring around (12, 0), squashed vertically by the doubled
                        // dy term. Its pixels lie between 1.5 and 3.4 from that centre and outside
                        // the bowl.
                        float inner = Mathf.Sqrt((dx - 12f) * (dx - 12f) + dy * dy * 2f);
                        bool bowl = r <= 9.5f;
                        bool handle = !bowl && inner <= 3.4f && inner >= 1.5f;
                        // The lip is a short strip left of the bowl; being outside the 9.5 radius,
                        // it is only a pixel or two long.
                        bool lip = !bowl && dx < 0 && Mathf.Abs(dy) <= 1 && dx >= -11;
                        if (!bowl && !handle && !lip) continue;
                        int x = cx + dx + (pass == 0 ? 3 : 0), y = cy + dy + (pass == 0 ? 4 : 0);
                        // The dither test uses the shifted coordinates, so shadow and body thin
                        // out with different patterns.
                        if (spill > 0f && GameArt.Dither(x, y, spill)) continue;
                        if (pass == 0) { p.Blend(x, y, Shade); continue; }
                        Color32 c;
                        if (bowl)
                        {
                            float lit = (-dx - dy) / 13f;
                            int s = r > 8.6f ? 0 : lit > 0.4f ? 4 : lit > -0.05f ? 3 : lit > -0.5f ? 2 : 1;
                            // The mouth is a light ring from 3.6 to 4.5 around a dark centre, with
                            // one warm highlight pixel up and to the left.
                            if (r <= 4.5f) s = r > 3.6f ? 4 : -1;   // dark mouth
                            c = s < 0 ? (dx == -1 && dy == -1 ? C(0xE8C070) : C(0x2A1406)) : Clay[s];
                        }
                        else c = Clay[handle ? (inner > 2.8f ? 0 : 2) : Mathf.Abs(dy) == 1 ? 0 : 3];
                        p.Set(x, y, c);
                    }
        }

        /// <summary>A tankard where the hand holds it, down to nothing as it empties.</summary>
        static void Cup(PixelPaint p, Vector2 at, float radius, float gone)
        {
            float pad = radius + 0.5f;
            for (int y = Mathf.FloorToInt(at.y - pad - 1); y <= Mathf.CeilToInt(at.y + pad + 1); y++)
                for (int x = Mathf.FloorToInt(at.x - pad - 1); x <= Mathf.CeilToInt(at.x + pad + 1); x++)
                {
                    // Distances are measured from pixel centres. From the outside in: a 1-pixel
                    // dark edge, a 1.5-pixel wall lit on the upper-left side, a 0.7-pixel dark
                    // inner rim, then the drink with a small highlight square up and to the left.
                    float dx = x + 0.5f - at.x, dy = y + 0.5f - at.y, r = Mathf.Sqrt(dx * dx + dy * dy);
                    if (r > pad) continue;
                    if (gone > 0f && GameArt.Dither(x, y, gone)) continue;
                    float lit = (-dx - dy) / pad;
                    Color32 c = r > pad - 1f ? Oak[0] : r > pad - 2.5f ? Oak[lit > 0 ? 5 : 3]
                              : r > pad - 3.2f ? Oak[1] : dx > -2.5f && dx < -0.5f && dy > -2.5f && dy < -0.5f ? C(0xE0B060) : C(0x5A3A10);
                    p.Set(x, y, c);
                }
        }

        static void Clink(PixelPaint p, in View v)
        {
            // The clink plays while DrinkT is in [0.6, 0.9). f runs 0 to 1 across that window.
            float f = (v.DrinkT - 0.6f) / 0.3f;
            if (f < 0f || f >= 1f) return;
            Vector2 o = new Vector2(150, 118);
            // Eight sparks 45° apart move out from 4 to 13 pixels, fading from light gold to a
            // duller gold halfway through.
            for (int spoke = 0; spoke < 8; spoke++)
            {
                float a = spoke * Mathf.PI / 4f;
                Vector2 q = o + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (4f + f * 9f);
                p.Set(Mathf.RoundToInt(q.x), Mathf.RoundToInt(q.y), f < 0.5f ? GameArt.GoldLight : C(0xC8A060));
            }
            // Five drops sit 3 pixels apart and fall at three speeds, set by k mod 3.
            for (int k = 0; k < 5; k++)
            {
                Vector2 q = o + new Vector2((k - 2f) * 3f, -2f + f * (5 + (k % 3) * 3f));
                p.Set(Mathf.RoundToInt(q.x), Mathf.RoundToInt(q.y), C(0xC89A40));
            }
        }

        static void Top(PixelPaint p, in View v)
        {
            GameArt.Said(p, v.Merchant.Name, PixelArt.Caps, 7, 2, GameArt.GoldLight);
            if (!string.IsNullOrEmpty(v.Merchant.Trade))
                GameArt.Said(p, v.Merchant.Trade, PixelArt.Body, 7, 15, C(0xB8AA8A));

            int x = 238, y = 15, w = 54;
            // While Hit is above 0.6 the patience block shakes sideways by a pixel or two.
            int jit = v.Hit > 0.6f ? Mathf.RoundToInt(Mathf.Sin(v.T * 70f) * 1.5f) : 0;
            GameArt.Said(p, "Patience", PixelArt.Body, x + jit, 3, C(0xB8AA8A));
            p.Fill(x - 1 + jit, y - 1, w + 2, 7, Black);
            p.Fill(x + jit, y, w, 5, C(0x2A1E18));
            // The fill is Patience clamped to 0–1 across 54 pixels: 0.5 fills 27. It is gold above
            // 0.6, orange above 0.3 and red below that.
            int fill = Mathf.RoundToInt(Mathf.Clamp01(v.Patience) * w);
            Color32 fc = v.Patience > 0.6f ? GameArt.Gold : v.Patience > 0.3f ? C(0xD88A3A) : BloodLight;
            // Above Hit 0.7 the bar flashes toward white, and a lighter top line gives it some
            // depth.
            if (v.Hit > 0.7f) fc = Color32.Lerp(fc, (Color32)Color.white, 0.6f);
            p.Fill(x + jit, y, fill, 5, fc);
            p.HLine(x + jit, y, fill, Color32.Lerp(fc, (Color32)Color.white, 0.35f));
        }

        static void Foot(PixelPaint p, in View v)
        {
            if (v.Hints == null) return;
            int right = 294;
            // Hints are laid out right to left, each GameArt.Hint call returning the next right
            // edge. Null-key entries take no space, matching HintRects.
            for (int i = v.Hints.Length - 1; i >= 0; i--)
                if (v.Hints[i].Key != null) right = GameArt.Hint(p, v.Hints[i].Key, v.Hints[i].Label, right, H - 17);
        }

        struct Hand
        {
            public HandArt.Pose Pose;
            public Vector2 At;
            /// <summary>
            /// A hand with Shown false gets neither a shadow nor a drawing.
            /// </summary>
            public bool Shown;
            public Hand(HandArt.Pose pose, Vector2 at, bool shown = true) { Pose = pose; At = at; Shown = shown; }
        }

        /// <summary>Which coins are meant: the purse's or the heap's, gold or silver.</summary>
        public enum Coins { None, PurseGold, PurseSilver, HeapGold, HeapSilver }

        /// <summary>
        /// T below 0 means the coin is waiting to leave; from 0 to 1 it travels from From to To.
        /// </summary>
        public struct Flight { public Vector2 From, To; public float T; public bool Gold; }

        /// <summary>
        /// Per-frame input to Paint. Offer and Purse are counted in silver, 25 to a gold. A
        /// negative StrikeT or DrinkT means that event is not happening.
        /// </summary>
        public struct View
        {
            public Games.Haggler Merchant;
            public Games.HaggleWare Ware;
            public bool Selling;
            public int Offer, Purse;
            public List<int> Theirs, Yours;
            public float Patience, Hit;
            public string Said;
            public float SaidT;
            public float T, Reach, Wag, Slam, StrikeT, DrinkT, Parting, Point;
            public bool Drum;
            public List<Flight> Flights;
            public (string Key, string Label)[] Hints;
        }
    }
}
