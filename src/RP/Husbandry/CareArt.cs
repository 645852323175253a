using UI.Pixel;
using UnityEngine;

namespace RP.Husbandry
{
    /// The board the care sheet is written on: benchwood, a
    /// paper leaf, and PopupArt.Rubric for every heading.
    public static class CareArt
    {
        public const int W = 300;
        public const int H = 186;
        public static readonly Color32 Bench = new Color32(0x1e, 0x15, 0x11, 0xff);
        public static readonly Color32 BenchLight = new Color32(0x2c, 0x20, 0x19, 0xff);
        public static readonly Color32 Ink = new Color32(0x5e, 0x3b, 0x32, 0xff);
        public static readonly Color32 InkSoft = new Color32(0x8b, 0x6a, 0x58, 0xff);
        public static readonly Color32 InkFaint = new Color32(0xc0, 0x9c, 0x78, 0xff);
        public static readonly Color32 Rubric = PopupArt.Rubric;
        public static readonly Color32 Good = new Color32(0x4f, 0x6e, 0x2a, 0xff);
        public static readonly Color32 Bad = new Color32(0xa8, 0x32, 0x2e, 0xff);
        public static readonly Color32 Warn = new Color32(0xb0, 0x7a, 0x22, 0xff);
        public static readonly Color32 Shade = new Color32(0xe0, 0xc4, 0x94, 0xff);
        public static readonly Color32 WaterBlue = new Color32(0x4a, 0x6e, 0x8c, 0xff);
        public const int RowH = 11;

        /// The whole sheet: benchwood behind it, a grain line every six rows,
        /// and the paper leaf on top. Returns the leaf rect so callers lay out
        /// against it.
        public static RectInt Sheet(PixelPaint p)
        {
            p.Fill(0, 0, W, H, Bench);
            // One grain line every six rows from the top edge, at y = 0, 6 … 180: 31 lines on the
            // 186-row board.
            for (int y = 0; y < H; y += 6) p.HLine(0, y, W, BenchLight);
            // The leaf sits 4 px in from each side and 3 from the top, so it spans x 4..296 and y
            // 3..163, leaving 23 rows of bench showing below it.
            var leaf = new RectInt(4, 3, W - 8, 160);
            PauseArt.PaperAt(p, leaf);
            return leaf;
        }

        /// A heading: rubric copperplate, and a faint line out to the right of
        /// it when there is room.
        public static void Heading(PixelPaint p, string text, int x, int y, int right)
        {
            PixelText.Draw(p, text, PixelArt.Body, x, y, Rubric);
            int w = PixelText.Width(text, PixelArt.Body);
            // The rule starts 5 px past the text and is drawn only if at least 2 px of it fit
            // before `right`.
            if (x + w + 6 < right) p.HLine(x + w + 5, y + 4, right - (x + w + 5), InkFaint);
        }

        /// The chosen row: a light wash and a narrowing bracket down its left
        /// edge.
        public static void Picked(PixelPaint p, int x, int y, int w)
        {
            // The wash starts one row above y, so the row's text sits inside its RowH of 11 rows.
            p.Fill(x, y - 1, w, RowH, Shade);
            for (int i = 0; i < 3; i++)
            {
                // Bars of 5, 3 and 1 px, each starting a row lower, give a wedge centred on the
                // row that narrows inward.
                p.VLine(x + 1 + i, y + 1 + i, RowH - 6 - i * 2, Rubric);
            }
        }

        /// A small wedge saying a list runs on, pointing up or down.
        public static void More(PixelPaint p, int x, int y, bool up)
        {
            for (int i = 0; i < 3; i++)
            {
                // Widths 1, 3 and 5 px centred on x + 2; pointing up puts the 1 px tip on row y,
                // pointing down puts it on row y + 2.
                p.HLine(x + 2 - i, up ? y + i : y + 2 - i, 1 + 2 * i, InkSoft);
            }
        }

        /// A span of whole minutes, said the way a keeper says it: "5 min",
        /// "3 h", "2 d 6 h". Nothing left is "now"; hours round up.
        public static string Span(int minutes)
        {
            if (minutes <= 0) return "now";
            if (minutes < 60) return minutes + " min";
            // Rounded up, so 61 min shows as "2 h", never as an understated "1 h".
            int hours = (minutes + 59) / 60;
            if (hours < 24) return hours + " h";
            // Hours are always shown: 1500 min is 25 h, "1 d 1 h"; 2880 min is "2 d 0 h".
            return (hours / 24) + " d " + (hours % 24) + " h";
        }
    }
}
