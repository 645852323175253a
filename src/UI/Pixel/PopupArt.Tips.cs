using UnityEngine;

namespace UI.Pixel
{
    public static partial class PopupArt
    {
        /// <summary>Width of a tip card, and the text's wrap inside it.</summary>
        private const int TipW = 200, TipWrap = TipW - 20;

        /// <summary>
        /// A tip card: the page's title, its rows (a key cap before a row that has one) and its
        /// picture, and at the foot which page of how many with the keys for the next page and
        /// for putting the tips away.
        /// </summary>
        public static PixelPaint Tip(TipPage page, int index, int count, string nextCap, string hideCap, float t)
        {
            var body = PixelArt.Body;
            var caps = PixelArt.Caps;
            string title = page?.Title ?? "";
            // Measured first, so the card is made at its height.
            int h = 10 + (title.Length > 0 ? caps.Caps + 8 : 0);
            if (page?.Rows != null)
            {
                foreach ((string key, string text) in page.Rows)
                {
                    int wrap = TipWrap - (key != null ? ButtonCap.Width(key) + 4 : 0);
                    h += Mathf.Max(key != null ? 15 : 0, PixelText.Measure(text ?? "", body, wrap).y) + 5;
                }
            }
            PixelPaint picture = page?.Picture?.Invoke();
            if (picture != null) h += picture.H + 6;
            h += 18;

            var p = new PixelPaint(TipW, h);
            p.Slab(0, 0, TipW, h, PackDark, 1);
            p.Slab(1, 1, TipW - 2, h - 2, PixelUI.Paper, 1);
            p.HLine(2, 1, TipW - 4, PixelUI.PaperLight);
            p.HLine(2, h - 2, TipW - 4, PixelUI.PaperShade);

            int y = 6;
            if (title.Length > 0)
            {
                PixelText.Draw(p, title, caps, 10, y, PixelUI.InkDark);
                y += caps.Caps + 4;
                p.HLine(10, y, Mathf.Min(TipWrap, PixelText.Width(title, caps) + 12), Rubric);
                y += 4;
            }
            if (page?.Rows != null)
            {
                foreach ((string key, string text) in page.Rows)
                {
                    int x = 10, used = 0;
                    if (key != null)
                    {
                        int kw = ButtonCap.Width(key);
                        ButtonCap.Draw(p, x, y, kw, key);
                        x += kw + 4;
                        used = 15;
                    }
                    int th = PixelText.Draw(p, text ?? "", body, x, y + (key != null ? 3 : 0), PixelUI.Ink, TipW - 10 - x);
                    y += Mathf.Max(used, th) + 5;
                }
            }
            if (picture != null)
            {
                p.Paste(picture, (TipW - picture.W) / 2, y + 2);
                y += picture.H + 6;
            }

            // The foot: the page count on the left, the keys on the right.
            int foot = h - 17;
            if (count > 1) PixelText.Draw(p, (index + 1) + "/" + count, body, 10, foot + 3, PixelUI.InkFaint);
            int right = TipW - 8;
            foreach ((string cap, string word) in new[] { (hideCap, "Hide"), (index + 1 < count ? nextCap : null, "Next") })
            {
                if (string.IsNullOrEmpty(cap)) continue;
                int ww = PixelText.Width(word, body), cw = ButtonCap.Width(cap);
                right -= ww;
                PixelText.Draw(p, word, body, right, foot + 3, PixelUI.Ink);
                right -= cw + 3;
                ButtonCap.Draw(p, right, foot, cw, cap);
                right -= 8;
            }
            return PixelDraw.Shadowed(p, 2, 3, 110);
        }

        /// <summary>A hint slip at the foot: the words before, the keys (any of them does it), the words after.</summary>
        public static PixelPaint Hint(string before, string[] keys, string after)
        {
            var body = PixelArt.Body;
            before ??= "";
            after ??= "";
            keys ??= new string[0];
            int w = 12 + (before.Length > 0 ? PixelText.Width(before, body) + 4 : 0) + (after.Length > 0 ? PixelText.Width(after, body) + 4 : 0);
            foreach (string key in keys) if (!string.IsNullOrEmpty(key)) w += ButtonCap.Width(key) + 3;
            const int h = 20;
            var p = new PixelPaint(w, h);
            p.Slab(0, 0, w, h, PackDark, 1);
            p.Slab(1, 1, w - 2, h - 2, PixelUI.Paper, 1);
            p.HLine(2, 1, w - 4, PixelUI.PaperLight);
            int x = 6;
            if (before.Length > 0) { PixelText.Draw(p, before, body, x, 6, PixelUI.Ink); x += PixelText.Width(before, body) + 4; }
            foreach (string key in keys)
            {
                if (string.IsNullOrEmpty(key)) continue;
                int kw = ButtonCap.Width(key);
                ButtonCap.Draw(p, x, 3, kw, key);
                x += kw + 3;
            }
            if (after.Length > 0) PixelText.Draw(p, after, body, x + 1, 6, PixelUI.Ink);
            return PixelDraw.Shadowed(p, 2, 3, 110);
        }
    }
}
