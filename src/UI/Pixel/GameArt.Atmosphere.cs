using System.Collections.Generic;
using Core;
using UnityEngine;

namespace UI.Pixel
{
    // The room: stacked coins, name slates, bubbles, shouts.
    public static partial class GameArt
    {
        // CoinRows' commented contract lives on the constant.
        // The colours a coin's cells name.
        private static Color32 CoinInk(char c)
        {
            switch (c)
            {
                case 'k': return new Color32(38, 36, 44, 255);
                case 'L': return new Color32(226, 228, 230, 255);
                case 'S': return new Color32(255, 255, 255, 255);
                case 'M': return new Color32(184, 187, 194, 255);
                case 'D': return new Color32(142, 145, 154, 255);
                case 'E': return new Color32(150, 153, 162, 255);
                default: return new Color32(98, 100, 110, 255);
            }
        }

        // A silver trade coin cast from the palette: the coins the Banker takes and the coins
        // the player is handed.
        public static void Coin(PixelPaint p, int x, int y, int seed = 0)
        {
            // The column count is fixed at 9, so every row of CoinRows needs at least 9 letters.
            for (int row = 0; row < CoinRows.Length; row++)
                for (int col = 0; col < 9; col++)
                {
                    char c = CoinRows[row][col];
                    if (c != '.') p.Set(x + col, y + row, CoinInk(c));
                }
        }

        // The coins on a shelf: one table shadow, then each coin cast onto the one below with
        // its own hashed one-pixel shift — the stack looks piled rather than laid out, and the
        // art does the hashing rather than asking every caller.
        public static void Stack(PixelPaint p, int x, int y, int coins)
        {
            if (coins <= 0) return;
            // Past six coins, each four more add one to the stack. Example: 10 → 7, 30 → 12. The
            // cap of 15 is reached at 42 coins and fills the 5+4+3+2+1 pyramid.
            int shown = Mathf.Clamp(coins <= 6 ? coins : 6 + (coins - 6) / 4, 1, 15);
            int[] rows = { 5, 4, 3, 2, 1 };
            int drawn = 0;
            // The shade is six pixels per coin across the widest row, capped at five coins, plus
            // 4. Example: 3 coins → 22.
            int fan = Mathf.Min(shown, 5) * 6 + 4;
            for (int i = 0; i < fan; i++) p.Blend(x - fan / 2 + i, y + 1, Shade);
            for (int row = 0; row < rows.Length && drawn < shown; row++)
            {
                int count = Mathf.Min(rows[row], shown - drawn);
                int width = count * 6;
                for (int i = 0; i < count; i++)
                {
                    // The hash uses the coin's index and row with a fixed seed, so the same stack
                    // draws the same way every frame.
                    int jitter = PixelPaint.Hash(drawn, row, 3) > 0.5f ? 1 : 0;
                    // Coins are 9 wide but spaced 6, and each row sits 3 pixels higher. Each later
                    // coin overlaps the earlier ones, and the upper rows cover the lower.
                    Coin(p, x - width / 2 + i * 6 + jitter - 1, y - 6 - row * 3, drawn);
                    drawn++;
                }
            }
        }

        // A brass name slate: a leather mat under a small riveted plate — the Banker's name
        // over the bank, "GOLD" above the player's.
        public static void Slate(PixelPaint p, int x, int y, string label, string value,
            float glow = 0f, Color32? ink = null)
        {
            // The plate is as wide as the wider of the two texts, plus 6 pixels of border on each
            // side.
            int w = Mathf.Max(PixelText.Width(label, PixelArt.Body),
                              PixelText.Width(value, PixelArt.Caps)) + 12;
            int h = 30;
            p.Fill(x + 2, y + 3, w, h, PixelUI.Clear);
            for (int j = 0; j < h + 1; j++)
                for (int i = 0; i < w + 1; i++) p.Blend(x + i + 2, y + j + 3, Shade);
            Color32 mat = Oak[3], frame = Oak[1];
            // The frame, the mat and the inner panel are filled in this order. Each fill covers
            // the middle of the one before, leaving a 1-pixel frame and a 2-pixel mat border.
            p.Fill(x, y, w, h, frame);
            p.Fill(x + 1, y + 1, w - 2, h - 2, mat);
            p.Fill(x + 3, y + 3, w - 6, h - 6, new Color32(43, 47, 46, 255));
            for (int j = y + 3; j < y + h - 3; j++)
                for (int i = x + 3; i < x + w - 3; i++)
                    if (PixelPaint.Hash(i, j, 41) > 0.93f) p.Set(i, j, new Color32(69, 74, 72, 255));   // leather grain
            // A glow of 1 is full GoldLight. A null ink falls back to Chalk.
            Color32 v = glow > 0 ? Color32.Lerp(ink ?? Chalk, GoldLight, glow) : ink ?? Chalk;
            PixelText.Draw(p, label, PixelArt.Body, x + 3, y + 4, new Color32(168, 170, 162, 255),
                w - 6);
            PixelText.Draw(p, value, PixelArt.Caps, x + 3, y + 14, v, w - 6);
        }

        // A speech bubble: a flat rectangle with clipped corners and an ink border, with a
        // four-row triangle tail. tailDown hangs the tail off the bubble's bottom (for over a
        // head); otherwise it hangs off the top (for over the bank, pointing up and over).
        public static void Bubble(PixelPaint p, string text, int cx, int y, bool tailDown,
            float shown = 1f, int wrap = 120)
        {
            if (string.IsNullOrEmpty(text) || shown <= 0f) return;
            var size = PixelText.Measure(text, PixelArt.Body, wrap);
            const int tail = 4;
            int w = size.x + 10, th = size.y + 7;
            int x = cx - w / 2;
            // Example: shown 0.5 sits 2 pixels short of its place. It sits lower when the tail
            // hangs down and higher when it points up.
            int pop = Mathf.RoundToInt((1f - Mathf.Clamp01(shown)) * 4f);
            y += tailDown ? pop : -pop;
            // The bubble is built on its own canvas, so Blit can dither it in as one piece.
            var bubble = new PixelPaint(w, th + tail);
            // With the tail on top, the body starts below the tail's four rows.
            int by = tailDown ? 0 : tail;
            // Two overlapping ink fills leave the four corner pixels clear, which clips the
            // corners.
            bubble.Fill(1, by, w - 2, th, PixelUI.InkDark);                // ink border
            bubble.Fill(0, by + 1, w, th - 2, PixelUI.InkDark);
            bubble.Fill(1, by + 1, w - 2, th - 2, PixelUI.PaperLight);     // paper fill
            bubble.HLine(2, by + th - 2, w - 4, PixelUI.Paper);            // gentle shade line
            int cxb = w / 2 - tail + 1;
            for (int i = 0; i < tail; i++)                                 // tail: top row then the point
            {
                int ty = tailDown ? by + th - 1 + i : by - i;
                // Each tail row is ink of width 7, 5, 3, 1, with paper of width 5, 3, 1 inside.
                // The first row over-paints the bubble's border, so the tail opens into the body.
                bubble.HLine(cxb + i, ty, 7 - 2 * i, PixelUI.InkDark);
                if (5 - 2 * i > 0) bubble.HLine(cxb + i + 1, ty, 5 - 2 * i,
                    i == 0 && tailDown ? PixelUI.Paper : PixelUI.PaperLight);
            }
            PixelText.Draw(bubble, text, PixelArt.Body, 5, by + 3, PixelUI.InkDark, wrap);
            // The bubble slides its last few pixels into place and dithers in, stamped on its centre.
            float a = Mathf.Clamp01(shown * 1.6f);
            // A lift of 0 still gives the bubble Blit's drop shade.
            Blit(p, bubble, x + w * 0.5f, y + (th + tail) * 0.5f, 0f, 1f, 0f, a);
        }

        // A shouted headline: letters drop in one behind another, each on a black shadow, and
        // settle with a damped wobble. Past `out_` the word lifts away and is gone 0.3 later.
        public static void Headline(PixelPaint p, string text, int cx, int y, float t,
            Color32 colour, float out_ = 99f)
        {
            if (string.IsNullOrEmpty(text) || t < 0f) return;
            // The text is translated before it is measured, so the centring fits the shown word.
            text = Loc.T(text);
            var face = PixelArt.Display;
            int x = cx - PixelText.Width(text, face) / 2;
            // f runs 0 to 1 over the 0.3 after out_. The default of 99 keeps it at 0.
            float f = Mathf.Clamp01((t - out_) / 0.3f);
            for (int i = 0; i < text.Length; i++)
            {
                string letter = text[i].ToString();
                // Each letter is drawn alone so it can move alone. Its place comes from the width
                // of the text before it.
                int lx = x + PixelText.Width(text.Substring(0, i), face);
                // Each letter starts 0.035 after the one before. Example: the fifth letter starts
                // at t = 0.14.
                float lt = t - i * 0.035f;
                if (lt < 0f || letter == " ") continue;
                // For the first 0.18 the letter falls in a straight line from 14 pixels up. It
                // then wobbles by up to 3 pixels, damped by e^-9 per unit. The leaving word rises
                // up to 10 pixels.
                int bob = Mathf.RoundToInt((lt < 0.18f ? -(1f - lt / 0.18f) * 14f
                    : Mathf.Sin((lt - 0.18f) * 22f) * Mathf.Exp(-(lt - 0.18f) * 9f) * 3f)
                        - f * 10f);
                if (f < 1f)
                {
                    // The eight-neighbour black copies sit one pixel lower, giving a drop shadow.
                    for (int oj = -1; oj <= 1; oj++)
                        for (int oi = -1; oi <= 1; oi++)
                            if (oi != 0 || oj != 0)
                                PixelText.Draw(p, letter, face, lx + oi, y + bob + oj + 1, PixelUI.Black);
                    PixelText.Draw(p, letter, face, lx, y + bob, colour, shadow: PixelUI.Black);
                }
            }
        }

        // Chalk on a wall: an inked halo in four directions under the word.
        public static void Said(PixelPaint p, string text, PixelFace face, int x, int y,
            Color32 colour, int wrap = 0, PixelText.Align align = PixelText.Align.Left)
        {
            // The XOR keeps only the four side neighbours, not the diagonals.
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                    if ((i == 0) ^ (j == 0))
                        PixelText.Draw(p, text, face, x + i, y + j, PixelUI.Black, wrap, align);
            PixelText.Draw(p, text, face, x, y, colour, wrap, align);
        }

        // A cap on a key and its does beside it: the play surface's keymap — H HOLD,
        // R ROLL — drawn right to left from `right` at height `y`, returning the left edge
        // so a caller can stack a second row above.
        public static int Hint(PixelPaint p, string key, string does, int right, int y)
        {
            // With no key nothing is drawn, and the next hint starts from the same edge.
            if (string.IsNullOrEmpty(key)) return right;
            int dw = PixelText.Width(does, PixelArt.Body);
            int cap = ButtonCap.Width(key, 19, 10);
            // From the right: the text, a 4-pixel gap, then the cap. The value returned leaves an
            // 8-pixel gap.
            int x = right - dw - 4 - cap;
            ButtonCap.Draw(p, x, y, cap, key);
            Said(p, does, PixelArt.Body, right - dw, y + 3, PixelUI.PaperLight);
            return x - 8;
        }
    }
}
