using UnityEngine;

namespace UI.Pixel
{
    //A name above a player's head: the name in caps, outlined, in the colour of the disposition
    //chosen, a rule under it that grows out from the middle, the whole dissolving in and out.
    public sealed class NameTag
    {
        public enum Mood { Hostile, Wary, Peaceable, Ally }
        /// <summary>
        /// Indexed by Mood's order into the QuestTab palettes, which list red, blue, green and
        /// amber as 0 to 3.
        /// </summary>
        static readonly int[] Colours = { 0, 3, 2, 1 };     //red, amber, green, blue

        private static readonly Color32 Edge = new Color32(27, 18, 17, 255);

        private HudArt.Spring _shown;
        private string _text;
        private Mood _mood;

        public bool Showing => _shown.Value > 0.01f;

        public void Step(float dt, string text, Mood mood, bool on)
        {
            if (on) {
                //A new name doesn't replace the old until the old has faded: the old dissolves
                //out first and the new one grows in after it.
                if (text != _text || mood != _mood) {
                    // The swap happens once the old tag is below 0.3 shown. A mood change on the
                    // same text swaps at once.
                    if (_shown.Value < 0.3f || text == _text) { _text = text; _mood = mood; }
                    else on = false;
                }
            }
            _shown.Step(on ? 1f : 0f, dt, on ? 4.5f : 3.5f, on ? 0.75f : 1f);
            // Up to 1.1 is allowed so the spring can overshoot, while painting clamps to 1.
            _shown.Value = Mathf.Clamp(_shown.Value, 0f, 1.1f);
        }

        public PixelPaint Paint()
        {
            string s = _text ?? "";
            int c = Colours[(int)_mood];
            var text = new PixelPaint(PixelText.Width(s, PixelArt.Caps) + 2, PixelArt.Caps.Line + 2);
            PixelText.Draw(text, s, PixelArt.Caps, 1, 0, QuestTab.Light[c], 0, PixelText.Align.Left);
            int pad = 6;
            int w = text.W + pad * 2, h = PixelArt.Caps.Line + 8;
            var p = new PixelPaint(w, h);
            float sh = Mathf.Clamp01(_shown.Value);
            HudArt.Outlined(p, text, pad, 1, Edge);
            // The rule grows out from the middle as the tag eases in, up to the text's width.
            int tailHalf = Mathf.RoundToInt((text.W - 2) * 0.5f * PopupArt.Ease(sh));
            int cxT = w / 2, topT = PixelArt.Caps.Line + 3;
            for (int sx = -tailHalf; sx <= tailHalf; sx++)
            {
                p.Set(cxT + sx, topT, Mathf.Abs(sx) > tailHalf - 2 ? QuestTab.Dark[c] : QuestTab.Mid[c]);
                p.Set(cxT + sx, topT + 1, Edge);
            }
            // The centre stud appears once the rule is more than 3 px each side.
            if (tailHalf > 3) { p.Set(cxT, topT - 1, QuestTab.Light[c]); p.Set(cxT - 1, topT, QuestTab.Light[c]); p.Set(cxT + 1, topT, QuestTab.Light[c]); p.Set(cxT, topT + 1, QuestTab.Mid[c]); }
            for (int yy = 0; yy < h; yy++)
                for (int xx = 0; xx < w; xx++)
                    if (sh * 16f <= HudArt.Bayer(xx, yy) + 0.5f) { p.Set(xx, yy, PixelUI.Clear); }
            return p;
        }
    }
}
