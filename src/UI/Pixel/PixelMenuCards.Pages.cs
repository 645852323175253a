using System;
using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    public static partial class ItemCard
    {
        /// <summary>
        /// The card's sections laid down the page above bottom, as many as fit on one sheet; when
        /// they need more than one, the sheet being read and a turn to the ones before and after
        /// sit on the last line. The sheet is kept while the same card stays open.
        /// </summary>
        static void Sheets(Pen pen, string name, List<Action<Pen>> sections, int bottom)
        {
            if (_sheetOf != name) { _sheetOf = name; _sheet = 0; }
            // Each section is measured by writing it on a scratch page of the same width.
            PixelPaint.Fresh(ref _scratch, pen.Paint.W, pen.Paint.H);
            var heights = new List<int>(sections.Count);
            foreach (Action<Pen> section in sections)
            {
                var measure = new Pen(_scratch, new RectInt(pen.X, 0, pen.Width, pen.Paint.H), null);
                section(measure);
                measure.EndRow();
                heights.Add(measure.Y);
            }
            int line = PixelArt.Body.Line + 4;
            int room = bottom - pen.Y;
            int total = 0;
            foreach (int h in heights) total += h + 4;
            // A line is kept for the turn only when the sections need more than one sheet.
            if (total > room) room -= line;

            var starts = new List<int> { 0 };
            int used = 0;
            for (int i = 0; i < sections.Count; i++)
            {
                int h = heights[i] + 4;
                if (used > 0 && used + h > room) { starts.Add(i); used = 0; }
                used += h;
            }
            _sheet = Mathf.Clamp(_sheet, 0, starts.Count - 1);
            int from = starts[_sheet], to = _sheet + 1 < starts.Count ? starts[_sheet + 1] : sections.Count;
            for (int i = from; i < to; i++)
            {
                sections[i](pen);
                pen.EndRow();
                pen.Gap(4);
            }
            if (starts.Count < 2) return;

            int y = bottom - line + 2;
            string page = (_sheet + 1) + " / " + starts.Count;
            PixelText.Draw(pen.Paint, page, PixelArt.Body, pen.X, y, PixelUI.InkFaint, pen.Width, PixelText.Align.Middle);
            var back = new RectInt(pen.X + pen.Width / 2 - 34, y - 2, 14, line - 2);
            var on = new RectInt(pen.X + pen.Width / 2 + 20, y - 2, 14, line - 2);
            if (_sheet > 0)
            {
                PixelText.Draw(pen.Paint, "<", PixelArt.Body, back.x + 4, y, pen.Over(back) ? PopupArt.Rubric : PixelUI.Ink);
                pen.Hits.Add(new Hit(back, () => _sheet--));
            }
            if (_sheet < starts.Count - 1)
            {
                PixelText.Draw(pen.Paint, ">", PixelArt.Body, on.x + 4, y, pen.Over(on) ? PopupArt.Rubric : PixelUI.Ink);
                pen.Hits.Add(new Hit(on, () => _sheet++));
            }
        }
    }

    public abstract partial class Chapter
    {
        /// <summary>A page with nothing on it: a faint line saying so, in the middle of the page.</summary>
        protected static void Empty(Pen pen, string text)
        {
            int y = pen.Area.y + (pen.Area.height - PixelArt.Body.Line) / 2;
            PixelText.Draw(pen.Paint, text, PixelArt.Body, pen.X, y, PixelUI.InkFaint, pen.Width, PixelText.Align.Middle);
            pen.Y = Mathf.Max(pen.Y, y + PixelArt.Body.Line);
        }
    }
}
