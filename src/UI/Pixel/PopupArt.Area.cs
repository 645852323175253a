using UnityEngine;

namespace UI.Pixel
{
    public static partial class PopupArt
    {
        /// <summary>
        /// The banner for entering an area, before its shadow: a scroll that unrolls from the
        /// middle between two rollers, then the name written across it by a quill, letter by
        /// letter, and the region after it.
        /// </summary>
        private static PixelPaint AreaRaw(string name, string region, float t)
        {
            name = string.IsNullOrEmpty(name) ? "?" : name;
            var headline = PixelArt.Caps;
            var body = PixelArt.Body;
            bool place = !string.IsNullOrEmpty(region);
            int nameW = PixelText.Width(name, headline), tagW = place ? PixelText.Width(region, body) : 0;
            // Ten pixels of roller each side, then 14 of margin inside each.
            int w = Mathf.Max(nameW, tagW) + 48, h = place ? 34 : 23;
            var p = new PixelPaint(w, h);

            // Unrolls over the first half second.
            float unroll = Ease(t / 0.5f);
            int open = 20 + Mathf.RoundToInt((w - 20) * unroll);
            int left = (w - open) / 2, right = left + open - 10;
            if (right - left > 10)
            {
                p.Slab(left + 5, 1, right - left, h - 2, PackDark, 1);
                p.Fill(left + 6, 2, right - left - 2, h - 4, PixelUI.Paper);
                p.HLine(left + 6, 2, right - left - 2, PixelUI.PaperLight);
                p.HLine(left + 6, h - 3, right - left - 2, PixelUI.PaperShade);
            }
            Roller(p, left, 0, h, unroll * 1.5f);
            Roller(p, right, 0, h, -unroll * 1.5f);

            // The name is written over 1.2 s once the scroll is open, the region over 0.6 s after.
            int nameX = (w - nameW) / 2, nameBase = 4 + Reach(name, headline);
            float writing = Mathf.Clamp01((t - 0.45f) / 1.2f);
            int nameTo = nameX + Mathf.RoundToInt(nameW * writing);
            if (writing > 0f) Written(p, name, headline, nameX, nameBase, PixelUI.InkDark, nameTo);
            if (place)
            {
                int tagX = (w - tagW) / 2, tagBase = nameBase + 4 + Reach(region, body);
                float tagging = Mathf.Clamp01((t - 1.65f) / 0.6f);
                int tagTo = tagX + Mathf.RoundToInt(tagW * tagging);
                if (tagging > 0f) Written(p, region, body, tagX, tagBase, PixelUI.Ink, tagTo);
                if (tagging > 0f && tagging < 1f) Quill(p, tagTo, tagBase);
            }
            if (writing > 0f && writing < 1f) Quill(p, nameTo, nameBase);
            return p;
        }
    }
}
