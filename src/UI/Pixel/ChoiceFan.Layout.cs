using UnityEngine;

namespace UI.Pixel
{
    public sealed partial class ChoiceFan
    {
        /// <summary>
        /// Frame rect of slip i: the slips stack down from the middle, each a few pixels further
        /// out than the one above so they fan, sliding out from the centre toward the side they
        /// open to as they ease in, and drawn out up to 5 px more by the hover push.
        /// </summary>
        private RectInt SlipRect(int i)
        {
            Slip s = _slips[i];
            int total = _slips.Count * SlipH + (_slips.Count - 1) * Gap;
            int y = Centre.y - total / 2 + i * (SlipH + Gap);
            int slide = Mathf.RoundToInt((Mathf.Clamp01(s.Go.Value) - 1f) * 16f);
            int push = Mathf.RoundToInt(s.Push.Value * 5f);
            int out_ = 10 + i * 3 + slide + push;
            int x = _side > 0f ? Centre.x + out_ : Centre.x - out_ - s.Width;
            x = Mathf.Clamp(x, 0, Mathf.Max(0, W - s.Width - 8));
            y = Mathf.Clamp(y, 0, Mathf.Max(0, H - SlipH - 4));
            return new RectInt(x, y, s.Width, SlipH);
        }
    }
}
