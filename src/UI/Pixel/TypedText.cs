using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    // Lettering is composed onto a paint. Each glyph gives Left, Top, atlas rect, then Advance.
    public static class TypedText
    {
        /// <summary>
        /// Wrap returns this one list on every call, so each call clears and overwrites the lines a
        /// caller got before.
        /// </summary>
        static readonly List<string> Lines = new List<string>();

        // Outer advance, trailing stroke removed.
        public static int Width(string text, PixelFace face)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int w = 0;
            foreach (char c in text) w += face.Glyph(c).Advance;
            // Every advance carries the stroke after its glyph. Only the last one is taken off:
            // advances 5, 5, 5 with stroke 1 give 14.
            return Mathf.Max(0, w - face.Stroke);
        }

        // Writes the run's top at y (leaving room above for accents and marks) and returns
        // the advance width. A null shadow means no shadow.
        public static int Draw(PixelPaint p, string text, PixelFace face, int x, int y,
            Color32 colour, Color32? shadow = null)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            // The baseline sits Reach below y, so a run with no accents or tall letters still
            // lines up with capitals.
            return Write(p, text, face, x, y + Reach(text, face), colour, shadow);
        }

        // The line box's ascender rests on y.
        public static int DrawLine(PixelPaint p, string text, PixelFace face, int x, int y,
            Color32 colour, Color32? shadow = null)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            return Write(p, text, face, x, y + face.Ascender, colour, shadow);
        }

        static int Write(PixelPaint p, string text, PixelFace face, int x, int baseline,
            Color32 colour, Color32? shadow)
        {
            var atlas = PixelUI.GlyphPixels(out int aw);
            int pen = x;
            foreach (char c in text)
            {
                var g = face.Glyph(c);
                // Zero-width glyphs paint nothing and only move the pen.
                if (g.W > 0)
                {
                    // The shadow sits one stroke below.
                    if (shadow.HasValue)
                        p.Mask(atlas, aw, g.X, g.Y, g.W, g.H, pen + g.Left, baseline - g.Top + face.Stroke, shadow.Value);
                    p.Mask(atlas, aw, g.X, g.Y, g.W, g.H, pen + g.Left, baseline - g.Top, colour);
                }
                pen += g.Advance;
            }
            // Unlike Width, this keeps the trailing stroke, so the next run can start at x plus
            // the result.
            return pen - x;
        }

        // The edge colour on the four neighbours, then the text on top.
        public static void Outlined(PixelPaint p, string text, PixelFace face, int x, int y,
            Color32 colour, Color32 edge, bool stacked = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            int baseline = y + (stacked ? face.Ascender : Reach(text, face));
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (dx != 0 ^ dy != 0) Write(p, text, face, x + dx, baseline + dy, edge, null);
            Write(p, text, face, x, baseline, colour, null);
        }

        // How far a run rises above its own top: caps always, ascenders and accents when
        // present.
        public static int Reach(string text, PixelFace face)
        {
            int r = face.Caps;
            if (text != null)
                foreach (char c in text) r = Mathf.Max(r, face.TopFor(c));
            return r;
        }

        // How far the face's top runs past its ascender.
        public static int Overhang(PixelFace face) => Mathf.Max(0, face.Over - face.Ascender);

        // Greedy, breaking at spaces; a word wider than a line is split across lines.
        // firstIndent narrows the first line only. Lines share one scratch list: the
        // entry is valid until the next call, read it as you go.
        public static List<string> Wrap(string text, PixelFace face, int width, int firstIndent = 0)
        {
            Lines.Clear();
            if (string.IsNullOrEmpty(text)) { Lines.Add(""); return Lines; }
            int budget = width - firstIndent;
            int space = face.Glyph(' ').Advance;
            int lineStart = -1, lineEnd = 0, lineW = 0;
            // i runs up to n so the last word, which has no space after it, is still handled. It
            // ends at n + 1.
            for (int i = 0, n = text.Length; i <= n;)
            {
                int sp = text.IndexOf(' ', i);
                if (sp < 0) sp = n;
                int wordW = Advance(text, i, sp, face);
                if (lineStart >= 0)
                {
                    // The fit test drops the candidate line's trailing stroke, the same way Width
                    // does.
                    if (lineW + space + wordW - face.Stroke <= budget)
                    {
                        lineEnd = sp;
                        lineW += space + wordW;
                        i = sp + 1;
                        continue;
                    }
                    // The line ends before the space that came ahead of the word that did not fit.
                    Lines.Add(text.Substring(lineStart, lineEnd - lineStart));
                    lineStart = -1;
                    budget = width;
                }
                // An empty word between two spaces is dropped when no line is open. Inside an open
                // line it keeps its space.
                if (sp > i)
                {
                    // Split an over-long word; every pass takes at least one character.
                    while (wordW - face.Stroke > budget && sp - i > 1)
                    {
                        int brk = Fitting(text, i, sp, face, budget);
                        Lines.Add(text.Substring(i, brk - i));
                        wordW -= Advance(text, i, brk, face);
                        i = brk;
                        budget = width;
                    }
                    // Whatever is left of a split word opens the next line.
                    if (sp > i) { lineStart = i; lineEnd = sp; lineW = wordW; }
                }
                i = sp + 1;
            }
            // Nothing pending at the end gives a closing empty line.
            Lines.Add(lineStart >= 0 ? text.Substring(lineStart, lineEnd - lineStart) : "");
            return Lines;
        }

        // Summed advance of the characters from `from` up to `to`.
        static int Advance(string text, int from, int to, PixelFace face)
        {
            int w = 0;
            for (int i = from; i < to; i++) w += face.Glyph(text[i]).Advance;
            return w;
        }

        // Where to break so the part from `from` fits room; one character is always taken.
        static int Fitting(string text, int from, int to, PixelFace face, int room)
        {
            int w = 0, j = from;
            // Stopping at to - 1 leaves at least one character for the next piece.
            for (; j < to - 1; j++)
            {
                int next = w + face.Glyph(text[j]).Advance;
                if (next - face.Stroke > room) break;
                w = next;
            }
            // Taking at least one character keeps the split loop moving even when room is below
            // one glyph.
            if (j == from) j = from + 1;
            // Never split a surrogate pair.
            if (j < to && j > from + 1 && char.IsLowSurrogate(text[j]) && char.IsHighSurrogate(text[j - 1])) j--;
            else if (j < to && j == from + 1 && char.IsLowSurrogate(text[j])) j++;
            return j;
        }

        // The slice of text that fits width, shifted toward the caret: what a field shows
        // and where its caret belongs.
        public static string InSight(string text, PixelFace face, int width, int caret, out int from, out int caretX)
        {
            if (text == null) text = "";
            caret = Mathf.Clamp(caret, 0, text.Length);
            from = 0;
            while (from < caret && Width(text.Substring(from, caret - from), face) > width - 3) from++;
            int to = text.Length;
            while (to > caret && Width(text.Substring(from, to - from), face) > width) to--;
            caretX = Width(text.Substring(from, caret - from), face)
                     + (caret > from ? 1 : 0);
            return text.Substring(from, to - from);
        }

        // Clipped to width with .. put on; never splits a surrogate pair.
        public static string Fit(string text, PixelFace face, int width)
        {
            if (string.IsNullOrEmpty(text) || Width(text, face) <= width) return text ?? "";
            int dots = 2 * face.Glyph('.').Advance;
            int w = 0, i = 0;
            // The last character is never tried, because the whole text is already known not to
            // fit.
            for (; i < text.Length - 1; i++)
            {
                int next = w + face.Glyph(text[i]).Advance;
                if (next + dots - face.Stroke > width) break;
                w = next;
            }
            // The dots must not follow half of a pair.
            if (i > 0 && char.IsHighSurrogate(text[i - 1])) i--;
            // When not even one character fits, only the dots remain, and they may still be wider
            // than width.
            return i <= 0 ? ".." : text.Substring(0, i) + "..";
        }
    }
}
