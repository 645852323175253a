/*
 * Paints a two-page character sheet into a PixelPaint: page tabs, a left column of rows laid out
 * from Pages for the current page, a portrait column on the right, a message line and a row of key
 * hints. The caller passes every value to show through View, and Paint clears and refills the
 * caller's Drawn with the rectangles it laid out, so clicks can be tested against the last frame.
 * Row moves a shared y cursor down the left column, while the Done row is pinned to the bottom of
 * the content area. Box, Choices, Grid, Step and Figure each draw one kind of row and record its
 * zones in Drawn.
 */
using System;
using System.Collections.Generic;
using Core;
using UnityEngine;

namespace UI.Pixel
{
    /// The character sheet: one page for the name, one for the look, with the
    /// figure drawn on the right.
    public static class CharacterPaint
    {
        //--- The browse grids ---

        public const int GivenColumns = 5;
        /// <summary>
        /// Grid splits the row width less Gap by this count: (296 - 10) / 4 gives 71-pixel byname
        /// cells, against (296 - 10) / 5 = 57 for given names.
        /// </summary>
        public const int BynameColumns = 4;
        /// The rows a grid is always sized for.
        public const int GridRows = 6;

        /// The four hints along the bottom row, in order.
        public const int HintChoose = 1, HintPage = 2, HintRandom = 3, HintLater = 4;

        /// <summary>
        /// With these values Width comes to 296 + 10 + 104 + 24 = 434 pixels.
        /// </summary>
        const int LeftW = 296, RightW = 104, Gap = 10, Margin = 12;

        /// <summary>
        /// Each height includes two pixels of spacing, which Row takes off the rectangle it
        /// returns.
        /// </summary>
        const int BoxH = 22, HeadH = 13, TabsH = 17, CellH = 13, StepH = 30, DoneH = 26;

        public static int Width => LeftW + Gap + RightW + 2 * Margin;
        /// <summary>
        /// 22 + 2 * (13 + 17 + 78 + 4) + 26 = 272, the height of the name page. The look page's six
        /// 30-pixel steps (180) fit inside it, so both pages share one sheet size.
        /// </summary>
        static int ContentH => BoxH + 2 * (HeadH + TabsH + GridRows * CellH + 4) + DoneH;

        /// <summary>
        /// View.Row indexes the inner array of the current page, and drawn.Rows is filled in the
        /// same order. Each page ends with Done.
        /// </summary>
        public static readonly Part[][] Pages =
        {
            new[] { Part.Box, Part.Forms, Part.Given, Part.Kinds, Part.Bynames, Part.Done },
            new[] { Part.Hair, Part.Beard, Part.Colour, Part.Eyes, Part.Skin, Part.Clothes, Part.Done }
        };
        /// <summary>
        /// The page hint assumes exactly two pages, because it names the other page as 1 minus the
        /// current one.
        /// </summary>
        public static readonly string[] PageNames = { "Your name", "Appearance" };

        /// The label of each look row.
        public static readonly string[] LookLabels =
        {
            "Hair", "Beard", "Hair colour", "Eyes", "Skin", "Clothes"
        };

        /// <summary>
        /// Order matters: Step takes part minus Hair as its look index, so Hair through Clothes
        /// must stay contiguous and in LookLabels order.
        /// </summary>
        public enum Part : byte
        {
            Box, Forms, Given, Kinds, Bynames,
            Hair, Beard, Colour, Eyes, Skin, Clothes, Done
        }

        /// Everything the paint asks of the caller.
        public struct View
        {
            /// <summary>
            /// Row indexes Pages[Page]. A Row outside the page lights no row. Cell is the lit index
            /// inside a grid.
            /// </summary>
            public int Page;
            public int Row;
            public int Cell;
            public TextLine Name;
            public bool Caret;

            /// The form you are choosing a name by.
            public int Form;

            /// The kind of byname.
            public int Kind;

            /// What each look row says and, for a colour, its swatch.
            public string[] Values;
            /// <summary>
            /// A null entry means that look row has no colour swatch.
            /// </summary>
            public Color32?[] Swatches;

            /// The character, for the column on the right.
            public PixelPaint Figure;

            /// <summary>
            /// A non-null Problem disables the Begin button, and it is shown only while the Done
            /// row is selected. Said is shown whenever set, ahead of Problem. Waiting also disables
            /// Begin and labels it "...".
            /// </summary>
            public string Problem;
            public string Said;
            public bool Waiting;
            /// A controller drew the hints, so no mouse on them.
            public bool Pad;
        }

        /// What the last Paint made, for what is clicked.
        public sealed class Drawn
        {
            /// <summary>
            /// Paint resets Box, Done and the turn arrows to default each frame before they are
            /// drawn again. Sheet is overwritten every frame.
            /// </summary>
            public RectInt Box, Done, TurnLeft, TurnRight, Sheet;

            /// One box per part of the current page.
            public readonly List<RectInt> Rows = new List<RectInt>();
            public readonly List<RectInt> Tabs = new List<RectInt>();
            public readonly List<RectInt> Forms = new List<RectInt>(), Kinds = new List<RectInt>();
            public readonly List<RectInt> Given = new List<RectInt>(), Bynames = new List<RectInt>();
            /// <summary>
            /// Six slots, one per look row, filled through out parameters by Step.
            /// </summary>
            public readonly RectInt[] Left = new RectInt[6], Right = new RectInt[6];
            /// <summary>
            /// Cleared each frame and handed to NetArt.Hints along with hints that carry the Hint*
            /// slot numbers.
            /// </summary>
            public readonly List<(RectInt Zone, int Slot)> Hits = new List<(RectInt, int)>();
            public readonly List<Hint> Hints = new List<Hint>();
        }

        public static void Paint(PixelPaint p, Vector2Int size, Vector2Int mouse, ref View v, Drawn drawn)
        {
            p.Fill(0, 0, p.W, p.H, NetArt.Dark);
            drawn.Hits.Clear();
            drawn.Rows.Clear(); drawn.Tabs.Clear(); drawn.Forms.Clear(); drawn.Kinds.Clear(); drawn.Given.Clear(); drawn.Bynames.Clear();
            drawn.Box = drawn.Done = drawn.TurnLeft = drawn.TurnRight = default;

            // Sheet height: title band 51, content 272, 14 of spacing and a final DoneH for the
            // message and hint rows, 363 in all.
            int w = Width, h = 51 + ContentH + 14 + DoneH;
            // Centred in the canvas and kept at least 4 pixels from the top. The x position is not
            // clamped.
            var sheet = new RectInt((size.x - w) / 2, Mathf.Max(4, (size.y - h) / 2), w, h);
            drawn.Sheet = sheet;
            NetArt.Sheet(p, sheet);

            int top = NetArt.Title(p, Loc.T("Your character"), sheet);
            int left = sheet.x + Margin;
            var current = default(RectInt);
            for (int i = 0; i < PageNames.Length; i++)
            {
                string title = PageNames[i];
                // Tab width is the caps text width plus 20. Hover lights only non-current tabs,
                // and only when input is not from a controller.
                var tab = new RectInt(left, top, PixelText.Width(title, PixelArt.Caps) + 20, 19);
                NetArt.Tab(p, tab, title, i == v.Page, !v.Pad && tab.Contains(mouse) && i != v.Page);
                drawn.Tabs.Add(tab);
                if (i == v.Page) current = tab;
                left += tab.width + 2;
            }
            // current stays default when v.Page matches no tab.
            NetArt.TabRule(p, sheet.x + 8, top + 19, sheet.width - 16, current);
            top += 25;

            int cx = sheet.x + Margin;
            int start = top;
            // The page is clamped for layout, but the tabs above compare the raw v.Page.
            var page = Pages[Mathf.Clamp(v.Page, 0, Pages.Length - 1)];
            for (int k = 0; k < page.Length; k++)
            {
                bool lit = k == v.Row;
                // Done is placed at start + 272 - 26 = 246 whatever rows came before it. Every
                // other row moves top forward through Row.
                var r = page[k] == Part.Done ? new RectInt(cx, start + ContentH - DoneH, LeftW, DoneH - 2) : Row(page[k], cx, ref top);
                switch (page[k])
                {
                    case Part.Box: Box(p, r, lit, ref v, drawn); break;
                    case Part.Forms:
                        // The heading goes in the HeadH gap Row left above the choice strip.
                        Heading(p, cx, r.y - HeadH, "Given name");
                        Choices(p, r, lit, Modes.Rp.CharacterNames.FormNames, "name form", v.Form, mouse, v.Pad, drawn.Forms);
                        break;
                    case Part.Kinds:
                        Heading(p, cx, r.y - HeadH, "Byname");
                        Choices(p, r, lit, Modes.Rp.CharacterNames.KindNames, null, v.Kind, mouse, v.Pad, drawn.Kinds);
                        break;
                    // The form index is clamped to 0..2 to pick the name list. The entry matching
                    // the given name parsed from the current text is framed.
                    case Part.Given: Grid(p, r, lit, v.Cell, Modes.Rp.CharacterNames.Given[Mathf.Clamp(v.Form, 0, 2)], GivenColumns, Modes.Rp.CharacterNames.GivenOf(v.Name?.Text), mouse, v.Pad, drawn.Given); break;
                    case Part.Bynames: Grid(p, r, lit, v.Cell, Modes.Rp.CharacterNames.Bynames[Mathf.Clamp(v.Kind, 0, 2)], BynameColumns, Modes.Rp.CharacterNames.BynameOf(v.Name?.Text), mouse, v.Pad, drawn.Bynames); break;
                    case Part.Done:
                        string chip = v.Waiting ? "..." : "Begin";
                        int bw = Mathf.Max(120, PixelText.Width(chip, PixelArt.Caps) + 24);
                        var done = new RectInt(r.x + (r.width - bw) / 2, r.y + 3, bw, 18);
                        // Begin is at least 120 pixels wide and enabled only with no Problem and
                        // not Waiting.
                        NetArt.Button(p, done, chip, lit, v.Problem == null && !v.Waiting);
                        drawn.Done = done;
                        break;
                    // Every look part lands here. For example, Colour minus Hair gives index 2,
                    // "Hair colour".
                    default: Step(p, r, lit, (byte)(page[k] - Part.Hair), ref v, drawn); break;
                }
                // Added in page order, so drawn.Rows[k] is the row of Pages[page][k].
                drawn.Rows.Add(r);
            }

            // The portrait column starts level with the first row and stops above the Done row:
            // 272 - 26 - 4 = 242 tall.
            var figure = new RectInt(sheet.x + Margin + LeftW + Gap, start, RightW, ContentH - DoneH - 4);
            Figure(p, figure, mouse, ref v, drawn);

            // True only while the Done row is the selected row.
            bool failed = v.Row >= 0 && v.Row < page.Length && page[v.Row] == Part.Done;
            string line = v.Said ?? (failed ? v.Problem : null);
            if (!string.IsNullOrEmpty(line))
                TypedText.DrawLine(p, TypedText.Fit(Loc.T(line), PixelArt.Body, sheet.width - 28), PixelArt.Body, sheet.x + 14, sheet.yMax - 38, PopupArt.Rubric);

            // One row of hints at the foot of the sheet.
            var hints = drawn.Hints; hints.Clear();
            // Each hint shows a controller button cap when Pad is set, or a keyboard key
            // otherwise.
            hints.Add(new Hint(v.Pad ? Pad.Cap(PadButton.South) : "Enter", "Choose", HintChoose));
            // Names the page the key switches to: on page 0 it says "Appearance".
            hints.Add(new Hint(v.Pad ? Pad.Cap(PadButton.RightBumper) : "Tab", PageNames[1 - Mathf.Clamp(v.Page, 0, 1)], HintPage));
            hints.Add(new Hint(v.Pad ? Pad.Cap(PadButton.North) : "R", "Random", HintRandom));
            hints.Add(new Hint(v.Pad ? Pad.Cap(PadButton.East) : "Esc", "Later", HintLater));
            // Drawn on the sheet's last BoxH pixels, just below the message line at yMax - 38.
            NetArt.Hints(p, sheet.x + 14, sheet.yMax - BoxH, sheet.width - 28, hints, drawn.Hits, mouse, false);
        }

        /// The next row down the left, tall enough for what it holds.
        static RectInt Row(Part part, int left, ref int y)
        {
            // Box 22, choice strips 17, grids 6 * 13 + 4 = 82, and 30 for every other part.
            int h = part == Part.Box ? BoxH : part == Part.Forms || part == Part.Kinds ? TabsH :
                    part == Part.Given || part == Part.Bynames ? GridRows * CellH + 4 : StepH;
            // Choice strips get HeadH of space above them, which Heading fills.
            if ((part == Part.Forms || part == Part.Kinds)) y += HeadH;
            var r = new RectInt(left, y, LeftW, h - 2);
            y += h;
            return r;
        }

        /// A heading over the rows it introduces, ruled to the end of the column.
        static void Heading(PixelPaint p, int x, int y, string label)
        {
            string says = Loc.T(label);
            int n = TypedText.DrawLine(p, says, PixelArt.Body, x + 4, y + 2, PopupArt.Rubric);
            // The rule starts Gap past the text. Mathf.Max keeps its length from going negative
            // when the label is wide.
            p.HLine(x + Gap + n, y + 7, Mathf.Max(0, LeftW - (Gap + n) - 4), MapInk.InkFaint);
        }

        static void Box(PixelPaint p, RectInt r, bool lit, ref View v, Drawn drawn)
        {
            NetArt.RowGround(p, r, lit);
            var box = new RectInt(r.x + Gap, r.y + 2, r.width - Gap - 4, 16);
            NetArt.Box(p, box, lit);
            // The caret shows only when this row is lit and the caller asks for it.
            NetArt.BoxText(p, box, v.Name, lit && v.Caret, true, false, "Given name and byname");
            drawn.Box = box;
        }

        /// The forms of a given name, or the kinds of byname.
        static void Choices(PixelPaint p, RectInt r, bool lit, string[] names, string context, int chosen, Vector2Int mouse, bool pad, List<RectInt> into)
        {
            NetArt.RowGround(p, r, lit);
            int x = r.x + Gap;
            for (int n = 0; n < names.Length; n++)
            {
                // A context is passed only for the name forms. Byname kinds are localised by their
                // bare names.
                string says = Loc.T(context != null ? Loc.In(context, names[n]) : names[n]);
                int bw = TypedText.Width(says, PixelArt.Body) + Gap;
                var zone = new RectInt(x, r.y + 1, bw, r.height - 2);
                // The chosen entry gets a gilt frame, bright when the row is lit and dark
                // otherwise. Other entries shade on mouse hover only.
                if (n == chosen)
                {
                    p.Slab(zone.x, zone.y, zone.width, zone.height, lit ? PopupArt.Gilt : PopupArt.GiltDark);
                    p.Slab(zone.x + 1, zone.y + 1, zone.width - 2, zone.height - 2, PixelUI.PaperLight);
                }
                else if (!pad && zone.Contains(mouse)) p.Slab(zone.x, zone.y, zone.width, zone.height, MapInk.ParchmentShade);
                TypedText.DrawLine(p, says, PixelArt.Body, zone.x + 5, NetArt.RowTextY(r), n == chosen ? NetArt.Edge : MapInk.InkLight);
                into.Add(zone);
                // Entries run left to right with a 4-pixel gap and do not wrap.
                x += bw + 4;
            }
        }

        /// A grid of names; the one in the name box is framed.
        static void Grid(PixelPaint p, RectInt r, bool lit, int cell, string[] names, int columns, string inName, Vector2Int mouse, bool pad, List<RectInt> into)
        {
            int w = (r.width - Gap) / columns;
            for (int n = 0; n < names.Length; n++)
            {
                // Fills row by row: with 5 columns, n = 7 lands in column 2 of row 1. The layout
                // reserves GridRows rows.
                var zone = new RectInt(r.x + Gap + (n % columns) * w, r.y + 1 + (n / columns) * CellH, w - 2, CellH - 1);
                bool here = lit && n == cell;
                // The name currently in the box is framed, whichever cell the cursor is on.
                bool picked = names[n] == inName;
                if (picked)
                {
                    p.Slab(zone.x, zone.y, zone.width, zone.height, here ? PopupArt.Gilt : PopupArt.GiltDark);
                    p.Slab(zone.x + 1, zone.y + 1, zone.width - 2, zone.height - 2, PixelUI.PaperLight);
                }
                else if (here || !pad && zone.Contains(mouse)) p.Fill(zone.x, zone.y, zone.width, zone.height, MapInk.ParchmentShade);
                if (here) NetArt.Pointer(p, zone.x - 5, zone.y + zone.height / 2, PopupArt.Rubric);
                string says = TypedText.Fit(names[n], PixelArt.Body, zone.width - 6);
                TypedText.DrawLine(p, says, PixelArt.Body, zone.x + 3, zone.y + 2, picked || here ? NetArt.Edge : MapInk.Ink);
                into.Add(zone);
            }
        }

        /// A look row: its label, the value between two arrows, and the swatch
        /// if the row is a colour.
        static void Step(PixelPaint p, RectInt r, bool lit, int k, ref View v, Drawn drawn)
        {
            NetArt.RowGround(p, r, lit);
            Color32 ink = NetArt.RowInk(lit);
            var band = new RectInt(r.x, r.y + (r.height - 16) / 2, r.width, 16);
            NetArt.RowWords(p, Loc.In("look", LookLabels[k]), band.x + Gap, band, ink, false);
            // The 150-pixel arrow control ends 20 pixels short of the row's right edge, leaving
            // room for the 11-pixel swatch at xMax - 15.
            int x = band.xMax - 150 - 20;
            // A missing or short Values array shows an empty value rather than failing.
            string value = v.Values != null && k < v.Values.Length ? v.Values[k] : "";
            NetArt.Arrows(p, x, band.y + 1, 150, value, ink, lit, out drawn.Left[k], out drawn.Right[k]);
            if (v.Swatches != null && k < v.Swatches.Length && v.Swatches[k] is Color32 swatch)
            {
                int sx = band.xMax - 15;
                int sy = band.y + 3;
                p.Slab(sx, sy, 11, 11, NetArt.Edge);
                p.Fill(sx + 1, sy + 1, 9, 9, swatch);
            }
        }

        /// The portrait, the arrows that turn it, and the name under it.
        static void Figure(PixelPaint p, RectInt plate, Vector2Int mouse, ref View v, Drawn drawn)
        {
            // 44 pixels under the stand hold the turn arrows and the name. With a 242-pixel plate
            // the stand is 198 tall.
            var stand = new RectInt(plate.x, plate.y, plate.width, plate.height - 44);
            p.Slab(stand.x - 1, stand.y - 1, stand.width + 2, stand.height + 2, NetArt.Edge);
            p.Fill(stand.x, stand.y, stand.width, stand.height, MapInk.ParchmentShade);
            p.HLine(stand.x + 1, stand.y, stand.width - 2, MapInk.InkFaint);
            p.VLine(stand.x, stand.y + 1, stand.height - 2, MapInk.InkFaint);
            p.Fill(stand.x + stand.width / 2 - 16, stand.yMax - 14, 32, 2, MapInk.InkFaint);
            // The figure is drawn only when one is supplied, inset 6 pixels from the frame.
            if (v.Figure != null) PixelDraw.Icon(p, v.Figure, stand.x + 6, stand.y + 6, stand.width - 12, stand.height - 18, false, 0f, 3);
            int y = stand.yMax + 4;
            NetArt.Arrows(p, plate.x + 6, y, plate.width - 12, "Turn", MapInk.InkLight, true, out RectInt turnLeft, out RectInt turnRight);
            drawn.TurnLeft = turnLeft;
            drawn.TurnRight = turnRight;
            y += TabsH;
            string named = v.Name?.Text ?? "";
            // An empty name stops here, after the turn arrows are recorded.
            if (named.Length == 0) return;
            // The name wraps to the plate width, and each line is centred on its own width.
            foreach (string line in TypedText.Wrap(named, PixelArt.Body, plate.width - 4, 0))
            {
                int wide = TypedText.Width(line, PixelArt.Body);
                TypedText.DrawLine(p, line, PixelArt.Body, plate.x + (plate.width - wide) / 2, y, NetArt.Edge);
                y += PixelArt.Body.Line;
            }
        }
    }
}
