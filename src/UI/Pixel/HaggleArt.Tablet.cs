using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    public static partial class HaggleArt
    {
        /// <summary>
        /// The wax tablet on the right of the counter, in its oak frame: every price named so
        /// far scratched into it, theirs down the left and yours down the right, a rule between.
        /// The latest of each is cut fresh, yours in its own colour; older ones have dulled. When
        /// the list outgrows the tablet the oldest rows are smoothed away.
        /// </summary>
        static void TabletOf(PixelPaint p, in View v)
        {
            RectInt t = Tablet;
            // Its shadow, then the frame and the wax.
            for (int y = 0; y < t.height; y++)
                for (int x = 0; x < t.width; x++)
                    p.Blend(t.x + x + 2, t.y + y + 3, Shade);
            p.Fill(t.x, t.y, t.width, t.height, Oak[2]);
            p.HLine(t.x, t.y, t.width, Oak[4]);
            p.VLine(t.x, t.y, t.height, Oak[4]);
            p.HLine(t.x, t.y + t.height - 1, t.width, Oak[0]);
            p.VLine(t.x + t.width - 1, t.y, t.height, Oak[0]);
            int wx = t.x + 4, wy = t.y + 4, ww = t.width - 8, wh = t.height - 8;
            for (int y = 0; y < wh; y++)
                for (int x = 0; x < ww; x++)
                    p.Set(wx + x, wy + y, Wax[y == 0 || x == 0 ? 0 : PixelPaint.Hash(x, y, 23) < 0.15f ? 2 : 1]);

            // The rule down the middle, scratched unevenly.
            int mid = wx + ww / 2;
            for (int y = 2; y < wh - 2; y++)
                if (PixelPaint.Hash(y, 1, 29) < 0.85f) p.Set(mid, wy + y, ScratchOld);

            List<int> theirs = v.Theirs, yours = v.Yours;
            int nt = theirs != null ? theirs.Count : 0, ny = yours != null ? yours.Count : 0;
            int rows = Mathf.Max(nt, ny);
            int line = PixelArt.Body.Line;
            int fits = Mathf.Max(1, (wh - 4) / line);
            int first = Mathf.Max(0, rows - fits);
            for (int r = first; r < rows; r++)
            {
                int y = wy + 2 + (r - first) * line;
                if (r < nt)
                {
                    Color32 c = r == nt - 1 ? Scratch : ScratchOld;
                    PixelText.Draw(p, Tally(theirs[r]), PixelArt.Body, wx + 2, y, c, ww / 2 - 4, PixelText.Align.Middle);
                }
                if (r < ny)
                {
                    Color32 c = r == ny - 1 ? ScratchMine : ScratchOld;
                    PixelText.Draw(p, Tally(yours[r]), PixelArt.Body, mid + 2, y, c, ww / 2 - 4, PixelText.Align.Middle);
                }
            }
        }
    }
}
