/*
 * Draws the diary as two facing pages. The left page has the write button with its ink or refusal
 * line, then the entries in pages sized to the space left, with arrows to turn them. The right
 * page shows the chosen entry's scaled picture, its text and two confirm buttons. The chapter only
 * reads Entries, Chosen, AskingLoad, AskingTear, WriteWhy, Said and Ink, and changes nothing but
 * Page. Every click goes out through Write, Choose, Load or Tear, and whoever sets those actions
 * decides what a click changes.
 */
using System.Collections.Generic;
using Core;
using Games;
using Saving;
using UnityEngine;

namespace UI.Pixel
{
    // The diary's pages: every place the time got written to disk, and a picture of it.
    public class DiaryChapter : Chapter
    {
        public override string Name { get { return "Diary"; } }
        public override RectInt Tab { get { return PixelArt.TabLetter; } }
        /// <summary>
        /// Row height is one body line plus 5 px. Each row's cell is one pixel shorter, which
        /// leaves a one-pixel gap between rows.
        /// </summary>
        static int EntryH { get { return PixelArt.Body.Line + 5; } }

        public readonly List<DiaryEntryView> Entries = new List<DiaryEntryView>();
        public string WriteWhy;
        public string Said;
        public int Chosen = -1;
        public bool AskingLoad;
        public bool AskingTear;
        public int Ink = -1;
        public bool Reading;            // nobody is in the world: an entry can only be read on from
        public int Page;

        public System.Action Write;
        public System.Action<int> Choose;
        public System.Action<int> Load;
        public System.Action<int> Tear;

        public override void Left(Pen pen)
        {
            pen.Title("Diary");
            if (Reading)
            {
                pen.Text("Choose an entry to read on from where it was written.",
                         PixelUI.InkFaint, PixelText.Align.Left);
            } else
            {
                // The button is enabled only while WriteWhy is null, and the paper sound plays
                // before Write is called.
                pen.Button("Write today's entry", () => { Audio.GameSounds.UI("UI/Paper/Write"); Write?.Invoke(); },
                           WriteWhy == null);
                // A refusal reason takes the place of the ink line and is drawn in rubric. A
                // negative Ink means ink isn't counted; with Ink 3 the line reads "A dab of ink -
                // 3 left."
                pen.Text(WriteWhy ?? (Ink < 0 ? "Kept beside the other entries."
                                     : Ink == 1 ? "A dab of ink - the last."
                                     : string.Format("A dab of ink - {0} left.", Ink)),
                         WriteWhy != null ? PopupArt.Rubric : PixelUI.InkFaint, PixelText.Align.Left);
            }
            if (!string.IsNullOrEmpty(Said)) pen.Text(Said, PixelUI.Ink, PixelText.Align.Left);
            pen.Gap(4);

            if (Entries.Count == 0) { Empty(pen, "Nothing written yet."); return; }

            pen.Heading("Written", Entries.Count.ToString());
            // The space left on the page, less 26 px kept for the pager, gives the number of rows,
            // which is never below 1. For example, with 200 px left and EntryH at 15, (200-26)/15
            // gives 11 rows.
            int rows = Mathf.Max(1, (pen.Bottom - pen.Y - 26) / EntryH);
            // Rounds up, so 23 entries at 11 rows make 3 pages.
            int pages = (Entries.Count + rows - 1) / rows;
            // Pulls Page back into range after entries are torn out or the rows shrink; pages is
            // at least 1 here because the list is not empty.
            Page = Mathf.Clamp(Page, 0, pages - 1);
            for (int i = Page * rows; i < Entries.Count && i < (Page + 1) * rows; i++) Row(pen, i);

            if (pages > 1)
            {
                // The pager sits 20 px above the bottom, inside the 26 px that the row count held
                // back.
                pen.Y = pen.Bottom - 20;
                pen.Row(4);
                // The arrows only change Page; the next draw clamps it again.
                pen.Arrow(false, () => Page--, Page > 0);
                pen.Text(Loc.F("{0} of {1}", Page + 1, pages), PixelUI.InkFaint, PixelText.Align.Left);
                pen.Arrow(true, () => Page++, Page < pages - 1);
                pen.EndRow();
            }
        }

        void Row(Pen pen, int i)
        {
            var save = Entries[i];
            int pick = i;
            // The cell starts 3 px above the text line so that the highlight surrounds the title.
            var cell = new RectInt(pen.X, pen.Y - 3, pen.Width, EntryH - 1);
            bool chosen = i == Chosen, hover = pen.Over(cell);
            if (chosen)
            {
                pen.Paint.Fill(cell.x, cell.y, cell.width, cell.height, PixelUI.PaperShade);
                pen.Paint.HLine(cell.x, cell.y, cell.width, PixelUI.PaperDeep);
                pen.Paint.VLine(cell.x, cell.y, cell.height, PixelUI.PaperDeep);
                int ry = cell.y + cell.height / 2;
                // Four columns 7, 5, 3 and 1 px tall, each one pixel lower, make a small triangle
                // centred on the row; the first column is darker.
                for (int f = 0; f < 4; f++)
                    pen.Paint.VLine(pen.X + 10 + f, ry - 3 + f, 7 - f * 2,
                                    f == 0 ? PopupArt.RubricDark : PopupArt.Rubric);
            } else if (hover) pen.Paint.Fill(cell.x, cell.y, cell.width, cell.height, PixelUI.PaperLight);

            PixelText.Draw(pen.Paint, save.Title, PixelArt.Body, pen.X + 22, pen.Y, PixelUI.InkDark);
            // The tag goes on the same line as the title, right-aligned 4 px in from the edge.
            if (!string.IsNullOrEmpty(save.Tag))
                PixelText.Draw(pen.Paint, save.Tag, PixelArt.Body, pen.X, pen.Y, PixelUI.InkFaint,
                               wrap: pen.Width - 4, align: PixelText.Align.Right);
            pen.Click(cell, () => Choose?.Invoke(pick));
            pen.Y += EntryH;
        }

        public override void Right(Pen pen)
        {
            // A Chosen of -1 or past the list gives no entry and shows the prompt instead.
            var save = Chosen >= 0 && Chosen < Entries.Count ? Entries[Chosen] : null;
            if (save == null) { Empty(pen, "Choose an entry to read it."); return; }
            pen.Title(save.Title);
            if (save.Px != null && save.PxW > 0 && save.PxH > 0)
            {
                // Height keeps the picture's aspect, rounded down: w 120 with a 320x180 picture
                // gives h 67. The frame adds 4 px on every side.
                int w = pen.Width - 8, h = w * save.PxH / save.PxW;
                var frame = pen.Next(w + 8, h + 8);
                Picture(pen.Paint, save, frame.x + 4, frame.y + 4, w, h);
            }
            if (!string.IsNullOrEmpty(save.Entry)) pen.Text(save.Entry, PixelUI.InkDark, PixelText.Align.Left);
            if (!string.IsNullOrEmpty(save.Written)) pen.Text(save.Written, PixelUI.InkFaint, PixelText.Align.Left);
            pen.Gap(4);
            pen.Row(4);
            // The label switches to the confirm wording while AskingLoad is set; Load decides
            // whether a click asks or acts.
            pen.Button(AskingLoad ? "Yes - read on" : "Read on from here",
                       () => Load?.Invoke(Chosen), true, AskingLoad);
            pen.Small(AskingTear ? "Yes - tear it out" : "Tear out",
                      () => Tear?.Invoke(Chosen), true, AskingTear);
            pen.EndRow();
            // Only one warning shows, and loading takes precedence over tearing.
            if (AskingLoad) pen.Text("Whatever was done since the last entry is lost.", PopupArt.Rubric, PixelText.Align.Left);
            else if (AskingTear) pen.Text("A page torn out cannot be had back.", PopupArt.Rubric, PixelText.Align.Left);
        }

        // The picture a save kept of itself, as a small framed piece of the paper.
        static void Picture(PixelPaint p, DiaryEntryView e, int x, int y, int w, int h)
        {
            PixelDraw.Shadow(p, x + 1, y + 1, w, h);
            p.Frame(x - 1, y - 1, w + 2, h + 2, PixelUI.InkDark);
            for (int row = 0; row < h; row++)
            {
                // Maps a drawn row to a source row, flipped: with h 67 and PxH 180, row 0 reads
                // source row 66*180/67 = 177.
                int sy = (h - 1 - row) * e.PxH / h;                 // image rows run bottom-up
                for (int col = 0; col < w; col++)
                {
                    // Nearest-neighbour column: col*PxW/w picks the source column with no
                    // blending.
                    var c = e.Px[sy * e.PxW + col * e.PxW / w];
                    c = Color32.Lerp(c, PixelUI.PaperLight, 0.12f); // a little of the paper shows through
                    // Alpha is forced to opaque so that nothing behind shows through the picture.
                    c.a = 255;
                    p.Set(x + col, y + row, c);
                }
            }
        }
    }
}
