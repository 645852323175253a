using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// Accents and extra letters for the pixel faces, built from the glyphs already
    /// in the sheet: the base letter is taken back out of the sheet and a small mark
    /// is drawn over, under or through it at the same weight.
    /// </summary>
    internal static class PixelAccents
    {
        static readonly Color32 White = new Color32(255, 255, 255, 255);

        /// <summary>Everything this can do a letter for.</summary>
        const string Letters = "áäčďéěíĺľňóôöŕřšťúůüýžÁÄČĎÉĚÍĹĽŇÓÔÖŔŘŠŤÚŮÜÝŽàèìòùÀÈÌÒÙąćęłńśźżĄĆĘŁŃŚŹŻőűŐŰñÑãõÃÕâêîûÂÊÎÛëïÿËÏŸçÇşŞţŢșȘțȚăĂğĞıİåÅæÆøØœŒßāēīūĀĒĪŪėĖįĮųŲģķļņĢĶĻŅđĐ¿¡«»";

        /// <summary>
        /// Cut the sheet open, to make room, and draw the missing letters into it.
        /// Returns the sheet itself when there is nothing to add.
        /// </summary>
        internal static Color32[] Compose(Color32[] sheet, int width)
        {
            // Nothing can be shelved into a sheet one pixel wide or less, and a null sheet is
            // handed straight back.
            if (sheet == null || width <= 1) return sheet;

            // Touched so the faces exist before they are listed.
            var body = PixelArt.Body;

            var made = new List<Made>();

            // The glyphs each face drew itself, shelved first.
            foreach (var face in PixelFace.All)
            {
                if (face.Drawn == null) continue;
                foreach (var kv in face.Drawn)
                {
                    var g = face.Glyph(kv.Key);
                    // Ink must hold exactly one flag per pixel of the face's glyph box; anything
                    // else is skipped rather than drawn out of step.
                    if (g.W <= 0 || g.H <= 0 || kv.Value.Length != g.W * g.H) continue;
                    made.Add(new Made
                    {
                        Face = face, C = kv.Key,
                        W = g.W, H = g.H, Left = g.Left, Top = g.Top, Advance = g.Advance,
                        Ink = kv.Value, Colour = White,
                        Accented = face.Accented(kv.Key)
                    });
                }
            }
            // The face-drawn glyphs must be in the sheet before anything is composed, because Take
            // reads base letters back out of the sheet pixels.
            sheet = Shelve(sheet, width, made);
            made.Clear();

            // Letters composed in this pass are only added to faces at the next Shelve, so a
            // composed letter never serves as the base of another.
            foreach (var face in PixelFace.All)
            {
                foreach (char c in Letters)
                {
                    if (face.Has(c)) continue;
                    // Drawn specially, or composed from a base letter and a mark.
                    Made m = Special(face, c, sheet, width) ?? Make(face, c, sheet, width);
                    if (m != null) made.Add(m);
                }
            }

            // Set after the second shelve, so that composed letters count as drawable too.
            sheet = Shelve(sheet, width, made);

            // Text input accepts a character when the body face can draw it.
            Core.StudioText.CanDraw = c => PixelArt.Body.Has(c);
            return sheet;
        }

        /// <summary>
        /// Lay the built glyphs out in rows above the sheet, grow the sheet to fit,
        /// draw them in and add them to their faces.
        /// </summary>
        static Color32[] Shelve(Color32[] sheet, int width, List<Made> made)
        {
            if (made.Count == 0) return sheet;

            // Rows are appended above the old ones at the same width, so Array.Copy keeps every
            // old glyph at its old X and Y. For a 128-wide sheet of 8192 pixels, h is 64 and the
            // first shelf starts at y 65, leaving one blank row as a gutter.
            int h = sheet.Length / width;
            int x = 0, y = h + 1, shelf = 0;
            foreach (var m in made)
            {
                // A glyph that would cross the right edge, counting its one-pixel gutter, starts a
                // new shelf one row above the tallest glyph on this one.
                if (x + m.W + 1 > width)
                {
                    x = 0;
                    y += shelf + 1;
                    shelf = 0;
                }
                m.X = x; m.Y = y;
                x += m.W + 1;
                shelf = Mathf.Max(shelf, m.H);
            }

            // The height runs up to the top of the last shelf, plus one row of margin.
            int grown = y + shelf + 1;
            var big   = new Color32[width * grown];
            Array.Copy(sheet, big, sheet.Length);

            foreach (var m in made)
            {
                for (int j = 0; j < m.H; j++)
                {
                    // Ink row 0 is the top of the glyph, while sheet rows count upward, so rows
                    // are written in reverse. Take reads them back the same way.
                    int dy = m.Y + m.H - 1 - j;
                    for (int i = 0; i < m.W; i++)
                        if (m.Ink[j * m.W + i]) big[dy * width + m.X + i] = m.Colour;
                }
                m.Face.Add(new PixelGlyph(m.C, m.X, m.Y, m.W, m.H, m.Left, m.Top, m.Advance), m.Accented);
            }
            return big;
        }

        /// <summary>The base letter, taken back out of the sheet, in its own colour.</summary>
        static Plain Take(PixelFace face, char plain, Color32[] sheet, int width)
        {
            if (!face.Has(plain)) return null;
            PixelGlyph g = face.Glyph(plain);
            if (g.W <= 0 || g.H <= 0) return null;

            var p = new Plain { G = g, Ink = new bool[g.W * g.H] };
            bool found = false;
            for (int j = 0; j < g.H; j++)
            {
                int y = g.Y + g.H - 1 - j;
                for (int i = 0; i < g.W; i++)
                {
                    int at = y * width + g.X + i;
                    // Pixels with alpha under 128 count as empty. Pixels outside the sheet are
                    // skipped.
                    if (at < 0 || at >= sheet.Length || sheet[at].a < 128) continue;
                    p.Ink[j * g.W + i] = true;
                    // The letter takes the colour of its first inked pixel in the top row, read
                    // left to right. A glyph with no ink keeps White.
                    if (!found) { p.Colour = sheet[at]; found = true; }
                }
            }
            return p;
        }

        /// <summary>The size of one mark cell for this face – the stroke, roughly.</summary>
        static int Unit(PixelFace face) => Mathf.Max(face.Stroke, Mathf.RoundToInt(face.Caps / 7f));

        /// <summary>The marks drawn above the body, one character per cell.</summary>
        static string[] Pattern(char mark)
        {
            switch (mark)
            {
                case '\u0301': return new[] { "01", "10" }; // acute
                case '\u0300': return new[] { "10", "01" }; // grave
                case '\u030C': return new[] { "101", "010" }; // caron
                case '\u0302': return new[] { "010", "101" }; // circumflex
                case '\u0308': return new[] { "101" };       // diaeresis
                case '\u030A': return new[] { "010", "101", "010" }; // ring
                case '\u0303': return new[] { "011", "110" }; // tilde
                case '\u030B': return new[] { "0101", "1010" }; // double acute
                case '\u0306': return new[] { "1001", "0110" }; // breve
                case '\u0304': return new[] { "111" };       // macron
                case '\u0307': return new[] { "1" };         // dot
            }
            return null;
        }

        /// <summary>Hangs under the body: hook, cedilla, comma below.</summary>
        static string[] Below(char mark)
        {
            switch (mark)
            {
                case '\u0328': return new[] { "10", "01" }; // ogonek – hooked down and in
                case '\u0327': return new[] { "10", "01" }; // cedilla
                case '\u0326': return new[] { "01", "10" }; // comma below – the Romanian s and t
            }
            return null;
        }

        /// <summary>A letter whose caron is written as a tick beside the stem.</summary>
        static bool Ticked(char c) => c == 'ď' || c == 'ľ' || c == 'ť' || c == 'Ľ';

        /// <summary>The base letter plus its mark, as one written character.</summary>
        static Made Make(PixelFace face, char c, Color32[] sheet, int width)
        {
            // Only a letter that decomposes to exactly a base letter and one combining mark is
            // built here. For example, 'é' becomes 'e' plus U+0301. Letters that do not decompose
            // return null unless Special has drawn them.
            string parts = c.ToString().Normalize(NormalizationForm.FormD);
            if (parts.Length != 2 || !face.Has(parts[0])) return null;
            char plain = parts[0], mark = parts[1];

            var pattern = Pattern(mark);
            var below   = Below(mark);
            // A cedilla on a g is drawn above it, as a turned comma.
            if (plain == 'g' && mark == '\u0327') { pattern = new[] { "01", "10" }; below = null; }
            if (pattern == null && below == null) return null;

            Plain p = Take(face, plain, sheet, width);
            if (p == null) return null;

            PixelGlyph g0 = p.G;
            bool[] ink    = p.Ink;
            int top       = g0.Top, h = g0.H;

            // An i or a j loses its own dot before a mark goes over it.
            if (pattern != null && (plain == 'i' || plain == 'j')) Undot(ink, g0.W, ref h, ref top);

            int unit = Unit(face);
            var m = new Made { Face = face, C = c, Left = g0.Left, Colour = p.Colour };

            if (below != null) return Hang(m, p, below, mark, unit);

            if (Ticked(c))
            {
                // Drawn at the top, just right of the stem.
                int zone = Mathf.Min(h, unit * 2);
                // This finds the rightmost inked column in the top zone. With no ink there it
                // stays -1, and the tick then starts at column 1.
                int stem = -1;
                for (int j = 0; j < zone; j++)
                for (int i = 0; i < g0.W; i++)
                    if (ink[(j + g0.H - h) * g0.W + i]) stem = Mathf.Max(stem, i);
                // Leaves a one-pixel gap between the stem and the tick.
                int right = stem + 2;

                m.W = Mathf.Max(g0.W, right + unit);
                // The advance grows by whatever width the tick adds, so the next letter does not
                // run into it.
                m.H = h; m.Top = top; m.Advance = g0.Advance + Mathf.Max(0, m.W - g0.W);
                m.Ink = new bool[m.W * m.H];
                for (int j = 0; j < h; j++)
                for (int i = 0; i < g0.W; i++) m.Ink[j * m.W + i] = ink[(j + g0.H - h) * g0.W + i];
                for (int j = 0; j < zone; j++)
                for (int i = 0; i < unit; i++) m.Ink[j * m.W + right + i] = true;
                return m;
            }

            int mw = pattern[0].Length * unit, mh = pattern.Length * unit;
            // Capitals get one row less clearance, with a minimum of 1. At unit 2, capitals get a
            // gap of 1 and small letters a gap of 2.
            int gap = char.IsUpper(c) ? Mathf.Max(1, unit - 1) : unit;
            // Centred on the letter, but never left of it.
            int mx  = Mathf.Max(0, Mathf.RoundToInt((g0.W - mw) * 0.5f));

            m.W = Mathf.Max(g0.W, mx + mw);
            m.H = mh + gap + h;
            // Top rises by the mark and its gap, so the base letter stays on the same baseline.
            m.Top = top + gap + mh;
            m.Advance = g0.Advance;
            m.Ink = new bool[m.W * m.H];

            for (int j = 0; j < mh; j++)
            for (int i = 0; i < mw; i++) m.Ink[j * m.W + mx + i] = pattern[j / unit][i / unit] == '1';
            for (int j = 0; j < h; j++)
            for (int i = 0; i < g0.W; i++) m.Ink[(mh + gap + j) * m.W + i] = ink[(j + g0.H - h) * g0.W + i];
            return m;
        }

        /// <summary>
        /// A mark hung under the letter.
        ///
        /// The ogonek leaves the body at the foot of the right stem; the others are
        /// centred under the letter.
        /// </summary>
        static Made Hang(Made m, Plain p, string[] below, char mark, int unit)
        {
            PixelGlyph g = p.G;
            bool[] ink   = p.Ink;
            // Undot never runs before this, so the full height of the base glyph is used.
            int bw = below[0].Length * unit, bh = below.Length * unit;
            // The comma below stands a unit off the letter.
            int gap = mark == '\u0326' ? unit : 0;

            int bx;
            if (mark == '\u0328')
            {
                // From the foot of the right stem, so it reads as a tail and not a
                // second comma hung in the middle.
                int stem = g.W - 1;
                // This is the rightmost inked column of the bottom row. On an empty bottom row it
                // falls back to the last column.
                for (int i = g.W - 1; i >= 0; i--)
                    if (ink[(g.H - 1) * g.W + i]) { stem = i; break; }
                // The mark's first cell ends on the stem column.
                bx = Mathf.Max(0, stem - (unit - 1));
            }
            else bx = Mathf.Max(0, Mathf.RoundToInt((g.W - bw) * 0.5f));

            m.W = Mathf.Max(g.W, bx + bw);
            m.H = g.H + gap + bh;
            // Top is unchanged, so the added rows fall below the baseline.
            m.Top = g.Top;
            m.Advance = g.Advance;
            m.Accented = false;   // the mark hangs below the line
            m.Ink = new bool[m.W * m.H];

            for (int j = 0; j < g.H; j++)
            for (int i = 0; i < g.W; i++) m.Ink[j * m.W + i] = ink[j * g.W + i];
            for (int j = 0; j < bh; j++)
            for (int i = 0; i < bw; i++)
                if (below[j / unit][i / unit] == '1') m.Ink[(g.H + gap + j) * m.W + bx + i] = true;
            return m;
        }

        /// <summary>
        /// The letters that are not a base letter plus a mark.
        /// </summary>
        static Made Special(PixelFace face, char c, Color32[] sheet, int width)
        {
            switch (c)
            {
                // A stroke through the stem.
                case 'ł': return Struck(face, c, 'l', sheet, width);
                case 'Ł': return Struck(face, c, 'L', sheet, width);

                // A bar across the stem: high on the small letter, midway on the capital.
                case 'đ': return Barred(face, c, 'd', sheet, width);
                case 'Đ': return Barred(face, c, 'D', sheet, width);

                case 'ø': return Crossed(face, c, 'o', sheet, width);
                case 'Ø': return Crossed(face, c, 'O', sheet, width);

                // The Turkish dotless i.
                case 'ı': return Dotless(face, c, sheet, width);

                case 'ß': return Eszett(face, c, sheet, width);

                // Joined, which is how they are written and how they are set.
                case 'æ': return Joined(face, c, 'a', 'e', sheet, width);
                case 'Æ': return Joined(face, c, 'A', 'E', sheet, width);
                case 'œ': return Joined(face, c, 'o', 'e', sheet, width);
                case 'Œ': return Joined(face, c, 'O', 'E', sheet, width);

                // Two angle brackets run together.
                case '«': return Joined(face, c, '<', '<', sheet, width);
                case '»': return Joined(face, c, '>', '>', sheet, width);

                // Turned upside down.
                case '¿': return Turned(face, c, '?', sheet, width);
                case '¡': return Turned(face, c, '!', sheet, width);
            }
            return null;
        }

        static Made Canvas(PixelFace face, char c, Plain p, int pad, int under = 0)
        {
            PixelGlyph g = p.G;
            var m = new Made
            {
                Face = face, C = c, Colour = p.Colour,
                W = g.W + pad * 2, H = g.H + under, Left = g.Left - pad, Top = g.Top,
                Advance = g.Advance, Accented = false
            };
            m.Ink = new bool[m.W * m.H];
            for (int j = 0; j < g.H; j++)
            for (int i = 0; i < g.W; i++) m.Ink[j * m.W + i + pad] = p.Ink[j * g.W + i];
            return m;
        }

        /// <summary>Rasterise a small mask onto a built glyph at an ink position.</summary>
        static void Stamp(Made m, string[] pattern, int x, int y, int unit)
        {
            for (int j = 0; j < pattern.Length * unit; j++)
            for (int i = 0; i < pattern[0].Length * unit; i++)
            {
                int px = x + i, py = y + j;
                // Cells outside the glyph are dropped rather than written.
                if (pattern[j / unit][i / unit] == '1' && px >= 0 && py >= 0 && px < m.W && py < m.H)
                    m.Ink[py * m.W + px] = true;
            }
        }

        /// <summary>Which column a letter's stem is in – the column with the most ink.</summary>
        static int Stem(Plain p, bool rightmost)
        {
            int at = 0, best = -1;
            for (int x = 0; x < p.G.W; x++)
            {
                int n = 0;
                for (int y = 0; y < p.G.H; y++) if (p.Ink[y * p.G.W + x]) n++;
                // Ties go to the leftmost column unless rightmost is set. Because best starts at
                // -1, column 0 is chosen when nothing has ink.
                if (n > best || (rightmost && n == best)) { best = n; at = x; }
            }
            return at;
        }

        static Made Struck(PixelFace face, char c, char plain, Color32[] sheet, int width)
        {
            Plain p = Take(face, plain, sheet, width);
            if (p == null) return null;
            int unit = Unit(face);
            Made m = Canvas(face, c, p, unit, 0);
            // Across the stem, about half way up.
            int x = Stem(p, false) + unit, y = (p.G.H - (char.IsUpper(c) ? unit : 0)) / 2;
            // Starting one unit left of the stem, the three cells straddle it.
            Stamp(m, new[] { "001", "100" }, x - unit, y - unit, unit);
            return m;
        }

        static Made Barred(PixelFace face, char c, char plain, Color32[] sheet, int width)
        {
            Plain p = Take(face, plain, sheet, width);
            if (p == null) return null;
            int unit = Unit(face);
            Made m = Canvas(face, c, p, unit, 0);
            // The small d's stem is on the right, so ties go right.
            int x = Stem(p, char.IsLower(c)) + unit;
            int y = char.IsLower(c) ? unit : (p.G.H - unit) / 2;
            // The three cells cover one unit on each side of the stem cell.
            Stamp(m, new[] { "111" }, x - unit, y, unit);
            return m;
        }

        static Made Crossed(PixelFace face, char c, char plain, Color32[] sheet, int width)
        {
            Plain p = Take(face, plain, sheet, width);
            if (p == null) return null;
            int unit = Unit(face);
            PixelGlyph g = p.G;

            var m = new Made
            {
                Face = face, C = c, Colour = p.Colour,
                W = g.W + unit * 2, H = g.H + unit * 2,
                Left = g.Left - unit, Top = g.Top + unit, Advance = g.Advance,
                Accented = false
            };
            m.Ink = new bool[m.W * m.H];
            for (int j = 0; j < g.H; j++)
            for (int i = 0; i < g.W; i++) m.Ink[(j + unit) * m.W + i + unit] = p.Ink[j * g.W + i];

            // An 'o' 6 wide at unit 1 becomes an 8×8 canvas and gets 7 steps, one block per step.
            // The slash runs from the bottom-left corner to the top-right.
            int steps = Mathf.Max(1, Mathf.Min(m.W, m.H) / unit - 1);
            for (int s = 0; s <= steps; s++)
            {
                int x = Mathf.RoundToInt(s / (float)steps * (m.W - unit));
                int y = Mathf.RoundToInt((1 - s / (float)steps) * (m.H - unit));
                for (int j = 0; j < unit; j++)
                for (int i = 0; i < unit; i++) m.Ink[(y + j) * m.W + x + i] = true;
            }
            return m;
        }

        /// <summary>The i with its dot taken off.</summary>
        static Made Dotless(PixelFace face, char c, Color32[] sheet, int width)
        {
            Plain p = Take(face, 'i', sheet, width);
            if (p == null) return null;
            int top = p.G.Top, h = p.G.H;
            Undot(p.Ink, p.G.W, ref h, ref top);
            var m = new Made
            {
                Face = face, C = c, Colour = p.Colour,
                W = p.G.W, H = h, Left = p.G.Left, Top = top, Advance = p.G.Advance,
                Accented = false
            };
            m.Ink = new bool[m.W * m.H];
            for (int j = 0; j < h; j++)
            for (int i = 0; i < m.W; i++) m.Ink[j * m.W + i] = p.Ink[(j + p.G.H - h) * p.G.W + i];
            return m;
        }

        /// <summary>
        /// A B with its stem carried down below the line.
        /// </summary>
        static Made Eszett(PixelFace face, char c, Color32[] sheet, int width)
        {
            Plain p = Take(face, 'B', sheet, width);
            if (p == null) return null;
            int unit = Unit(face);
            // Two units of rows are added below for the stem.
            Made m = Canvas(face, c, p, 0, unit * 2);
            int stem = Stem(p, false);
            // The stem carried on down into the added rows.
            for (int y = p.G.H; y < m.H; y++)
                for (int i = 0; i < unit; i++)
                    if (stem + i < m.W) m.Ink[y * m.W + stem + i] = true;
            return m;
        }

        /// <summary>Two letters run together as one shape.</summary>
        static Made Joined(PixelFace face, char c, char first, char second, Color32[] sheet, int width)
        {
            Plain a = Take(face, first, sheet, width);
            Plain b = Take(face, second, sheet, width);
            if (a == null || b == null) return null;

            int unit = Unit(face);
            // The second letter overlaps the first by one unit's columns. With a 5-wide 'a' at
            // unit 1, the 'e' starts at column 4.
            int gap  = Mathf.Max(1, a.G.W - unit);   // the strokes run together
            // Tops are aligned by ascent above the baseline. The height covers the larger ascent
            // plus the larger depth below it.
            int top  = Mathf.Max(a.G.Top, b.G.Top);
            int bot  = Mathf.Max(a.G.H - a.G.Top, b.G.H - b.G.Top);

            Made m = new Made
            {
                Face = face, C = c, Colour = a.Colour,
                W = Mathf.Max(a.G.W, gap + b.G.W), H = top + bot,
                Left = a.G.Left, Top = top, Accented = false
            };
            // Spaces the letter as if the second glyph were set gap pixels after the first, with
            // its own advance.
            m.Advance = a.G.Left + gap - b.G.Left + b.G.Advance;
            m.Ink = new bool[m.W * m.H];

            for (int j = 0; j < a.G.H; j++)
            for (int i = 0; i < a.G.W; i++)
                if (a.Ink[j * a.G.W + i]) m.Ink[(j + top - a.G.Top) * m.W + i] = true;
            for (int j = 0; j < b.G.H; j++)
            for (int i = 0; i < b.G.W; i++)
                if (b.Ink[j * b.G.W + i]) m.Ink[(j + top - b.G.Top) * m.W + gap + i] = true;
            return m;
        }

        static Made Turned(PixelFace face, char c, char plain, Color32[] sheet, int width)
        {
            Plain p = Take(face, plain, sheet, width);
            if (p == null) return null;
            Made m = Canvas(face, c, p, 0, 0);
            for (int y = 0; y < m.H; y++)
                for (int x = 0; x < m.W; x++) m.Ink[y * m.W + x] = p.Ink[(m.H - 1 - y) * m.W + (m.W - 1 - x)];
            return m;
        }

        /// <summary>Clear the dot above the first blank row and shorten the glyph to the stem.</summary>
        static void Undot(bool[] ink, int w, ref int h, ref int top)
        {
            // This scans from the top for the first blank row below ink. With no such row, as with
            // an i whose dot touches its stem, nothing changes.
            int rows = ink.Length / w, gap = 0;
            bool reached = false;
            for (int j = 0; j < rows; j++)
            {
                bool any = false;
                for (int i = 0; i < w; i++) any |= ink[j * w + i];
                if (any) { reached = true; continue; }
                if (!reached) continue;

                // Clears rows 0 to j-1, which hold the dot.
                for (int y = 0; y < j * w; y++) ink[y] = false;
                // For an i 8 high with its dot on row 0 and a blank row 1, the gap is 2, h becomes
                // 6 and top drops by 2.
                gap = j + 1;
                h = rows - gap;
                top -= gap;
                return;
            }
        }

        sealed class Made
        {
            public PixelFace Face;
            public char C;
            public int W, H, Left, Top, Advance;
            public bool[] Ink;
            public Color32 Colour;
            public int X, Y;
            /// <summary>
            /// Marks drawn above are the default. Hung marks and special letters set this to false
            /// before face.Add receives it.
            /// </summary>
            public bool Accented = true;
        }

        sealed class Plain
        {
            public PixelGlyph G;
            public bool[] Ink;
            public Color32 Colour = White;
        }
    }
}
