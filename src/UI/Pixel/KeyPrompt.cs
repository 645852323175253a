using UnityEngine;

namespace UI.Pixel
{
    // A last-used action binding teaching beginners what to press, wearing cut paper as the rest of the
    // HUD does.
    public sealed class KeyPrompt
    {
        public const int W = 200, H = 46;
        public static readonly Vector2Int Anchor = new Vector2Int(14, 26);

        public struct Reading
        {
            public bool Visible;
            public string Key;
            public string Text;
            public int Index;
            public int Count;
            public string CycleKey;
        }

        HudArt.Spring _shown, _drop, _roll;
        HudArt.Spring _nudge, _strip;
        string _key = "", _cycleKey = "", _text = null;
        string _wantText = null;
        int _index, _count;
        float _pressed;
        public float Shown => Mathf.Clamp01(_shown.Value);

        /// <summary>The key reached the game, and the card says so by moving.</summary>
        public void Press() { _pressed = 0.14f; _nudge.Speed += 60f; }

        public void Step(float dt, in Reading r)
        {
            if (r.Visible)
            {
                // arriving: start the drop from above and let it settle
                if (_shown.Value < 0.05f) { _drop = new HudArt.Spring(-7f); _roll = new HudArt.Spring(0f); _text = r.Text; }
                // These are read only while visible, so a fading card keeps showing its last key
                // and text.
                _key = r.Key ?? ""; _wantText = r.Text; _count = r.Count; _index = r.Index;
                _cycleKey = r.CycleKey ?? "";
            }
            // Between sequence steps the text the card is wearing rolls onward rather than snapping mid-way
            // through a roll: the old label is read off while it is still settled, then the new one runs.
            bool changing = _wantText != _text;
            // The new label is swapped in only once the roll has nearly run down.
            if (changing && _roll.Value < 0.08f) { _text = _wantText; changing = false; }
            bool shown = !string.IsNullOrEmpty(_text);
            _shown.Step(r.Visible ? 1f : 0f, dt, r.Visible ? 5f : 3f);
            // The spring can overshoot, so the value is clamped to keep Shown within 0..1.
            _shown.Value = Mathf.Clamp01(_shown.Value);
            _drop.Step(0, dt, 3.6f, 0.38f);
            _roll.Step(r.Visible && !changing && shown ? 1f : 0f, dt, changing ? 6f : 3f, changing ? 1f : 0.6f);
            _nudge.Step(0, dt, 6f, 0.3f);
            // The step strip shows only when the sequence has more than one step.
            _strip.Step(r.Visible && _count > 1 ? 1f : 0f, dt, 4f, 0.7f);
            _pressed -= dt;
        }

        /// <summary>The card as it stands now: the key cap, the ribbon with the action beside it,
        /// and the step strip under them while the sequence has more than one step.</summary>
        public PixelPaint Paint()
        {
            var p = new PixelPaint(W, H);
            bool down = _pressed > 0f;
            int x = 2 + Mathf.RoundToInt(_nudge.Value);
            int y = 4 + Mathf.RoundToInt(_drop.Value) + (down ? 1 : 0);
            int keyW = PixelText.Width(_key, PixelArt.Body);
            int capW = Mathf.Max(PixelArt.KeyCap.width, keyW + 12);
            HudArt.Cast(p, x + 1, y + 2, capW, PixelArt.KeyCap.height);
            RectInt well = PixelDraw.Key(p, x, y, capW, down);
            PixelText.Draw(p, _key, PixelArt.Body, well.x + (well.width - keyW) / 2, well.y + 1, PixelUI.InkDark);
            if (!string.IsNullOrEmpty(_text))
            {
                int rx = x + capW + 2;
                int full = Mathf.Min(PixelText.Width(_text, PixelArt.Body) + 12, W - rx - 2);
                int shown = Mathf.RoundToInt(full * Mathf.Clamp01(_roll.Value));
                if (shown > 0) Ribbon(p, rx, y + 3, shown, full, _text);
            }
            // One mark a step, the current one inked, with the key that cycles them after.
            float strip = Mathf.Clamp01(_strip.Value);
            if (_count > 1 && strip > 0.05f)
            {
                int sy = y + PixelArt.KeyCap.height + 3;
                int marks = Mathf.RoundToInt(_count * strip);
                for (int i = 0; i < marks; i++)
                    p.Fill(x + 2 + i * 5, sy, 3, 3, i == _index ? PixelUI.InkDark : PixelUI.PaperShade);
                if (_cycleKey.Length > 0)
                    PixelText.Draw(p, _cycleKey, PixelArt.Body, x + 2 + _count * 5 + 3, sy - 3, PixelUI.InkDark);
            }
            return p;
        }

        // The context line, written along a ribbon that is revealed up to its shown width.
        static void Ribbon(PixelPaint p, int x, int y, int shown, int full, string text)
        {
            HudArt.Cast(p, x + 1, y + 2, shown, 13);
            for (int col = 0; col < shown; col++)
            {
                int t = shown - 1 - col;          // distance back from the reveal front
                // At the reveal front (t 0) half is 4, so only rows with |f-6| >= 3 (0-3 and 9-12)
                // are drawn, leaving a notch. By t 3, half is 1 and every row is drawn.
                int half = t < 4 ? 4 - t : 0;
                for (int f = 0; f < 13; f++)
                    if (Mathf.Abs(f - 6) >= half - 1)
                        p.Set(x + col, y + f, (f == 0 || f == 12 || t == 0 || Mathf.Abs(f - 6) == half - 1)
                            ? PixelUI.Black : f == 11 ? PixelUI.PaperShade : f == 1 ? PixelUI.PaperLight : PixelUI.Paper);
            }
            // The verb, typeset flat ink on the ribbon and copied under the mask so it moves with it.
            var words = new PixelPaint(full, 13);
            PixelText.Draw(words, text, PixelArt.Body, 6, 3, PixelUI.InkDark);
            // The ink stays 5 columns behind the reveal front, so no letters show until the ribbon
            // is over 5 columns wide.
            for (int f = 0; f < 13; f++) for (int col = 0; col < Mathf.Min(full, shown - 5); col++)
                if (words.Px[f * full + col].a > 0) p.Set(x + col, y + f, words.Px[f * full + col]);
        }
    }
}
