using UnityEngine;

namespace UI.Pixel
{
    public static partial class ButtonCap
    {
        /// <summary>How tall a keyboard cap's face is.</summary>
        private const int CapH = 13;

        /// <summary>
        /// One cap w wide at x, y: a keyboard key with its name on it and a lip dy deep under it
        /// (pressed down onto the lip when down), a pad button or a mouse, with its mark beside it;
        /// fill from 0 to 1 gilds the rim for a hold, below 0 leaves it off.
        /// </summary>
        private static void Draw(PixelPaint p, int x, int y, int w, string key, int dy, bool down, float fill)
        {
            if (string.IsNullOrEmpty(key)) return;
            Mark mark = MarkOf(key);
            int capW = w - (IsPad(key) ? MarkExtra(mark) : mark == Mark.Tap ? Beside : 0);
            int top = y + (down ? dy : 0);
            if (IsMouse(key))
            {
                capW = MouseIcon(p, x, top, MouseOf(key));
            }
            else if (IsPad(key))
            {
                Read(key, out PauseArt.Glyph glyph, out bool shift, out bool alt, out MenuInput.PadKind kind);
                Button(p, x, top, glyph, shift, alt, kind);
            }
            else
            {
                // The lip first, so the face sits on it; pressed, the face covers it.
                if (!down && dy > 0) p.Slab(x, y + dy, capW, CapH, Edge, 2);
                p.Slab(x, top, capW, CapH, Edge, 2);
                p.Slab(x + 1, top + 1, capW - 2, CapH - 2, Body, 2);
                p.HLine(x + 2, top + 1, capW - 4, Track);
                string name = Name(key);
                PixelText.Draw(p, name, PixelArt.Body, x, top + 3, PixelUI.PaperLight, capW, PixelText.Align.Middle);
            }
            int beside = x + capW + 2;
            switch (mark)
            {
                case Mark.Tap: Shape(p, beside, top + 3, TapShape); break;
                case Mark.Press: Shape(p, beside, top + 3, PressShape); break;
            }
            if (fill >= 0f) Ring(p, x - 1, top - 1, capW + 2, CapH + 2, fill);
        }
    }
}
