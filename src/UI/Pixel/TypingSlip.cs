using UnityEngine;

namespace UI.Pixel
{
    /// <summary>A typing cloud with its tail at the tip and three dots that appear in order,
    /// a beat apart, then hop one after another; they fade with the cloud.</summary>
    public sealed class TypingSlip
    {
        public const int W = 18;   // the cloud's own pixels
        public const int H = 11;

        const int Dot = 2, Gap = 2;
        const int DotsX = 4, DotsY = 5;
        const int Tail = 9;   // the tail's x on the cloud

        /// <summary>
        /// Settle is both an open size below which nothing is drawn and how many seconds a new dot
        /// stays fresh.
        /// </summary>
        const float First = 0.10f, Between = 0.17f, Settle = 0.08f, Rest = 0.30f;  // time
        const float Round = 1.1f;                           // one sweep of the hops
        const float Turn = 0.16f;                           // how long each dot stays lifted

        HudArt.Spring _open;     // the whole cloud's size, 0..1
        float _written;          // seconds the cloud has been written
        bool _on = true;

        public bool Gone => !_on && _open.Value < 0.06f;

        /// <summary>Held. Switching on restarts the writing unless the cloud is still mostly
        /// open. Closing is faster and stiffer than opening.</summary>
        public void Want(bool on) { if (on && !_on && _open.Value < 0.7f) _written = 0; _on = on; }

        public void Step(float dt)
        {
            _open.Step(_on ? 1 : 0, dt, _on ? 3.2f : 4.0f, _on ? 0.62f : 0.9f);
            // The dot clock only runs while the cloud is more than 0.7 open.
            if (_open.Value > 0.7f) _written += dt;
        }

        /// <summary>Everywhere the art can paint, whatever the animation has it doing.</summary>
        public static RectInt Bounds(int tipX, int tipY)
            => new RectInt(tipX - Tail, tipY - (H - 1) - 5, W + 2, H + 5);

        public int Key
        {
            get
            {
                if (!Shape(out var x, out var y, out var w, out var h, out var dots, out var fresh, out var lifted))
                    return 0;
                // The low 7 bits hold the dots: dots*32 up to 96, fresh*4 up to 28, lifted+1 from
                // 0 to 3. Returns 0 while nothing is drawn.
                return (((x * 37 + y) * 37 + w) * 37 + h) * 128 + dots * 32 + fresh * 4 + (lifted + 1);
            }
        }

        /// <summary>Tip of the tail at the given pixel, the rest of it rising left and up.</summary>
        public void Paint(PixelPaint p, int tipX, int tipY)
        {
            if (!Shape(out var x, out var y, out var w, out var h, out var dots, out var fresh, out var lifted))
                return;
            // ox + Tail is tipX + 1. oy puts the cloud's last row 5 above tipY, room for the tail.
            int ox = tipX + 1 - Tail, oy = tipY - (H - 1) - 5;
            SpeechBubble.Slip(p, ox + x, oy + y, w, h, false);
            SpeechBubble.TailAt(p, ox + Tail, oy + H - 1, false);
            // A lifted dot rises one pixel.
            for (int d = 0; d < dots; d++)
            {
                int dx = ox + DotsX + d * (Dot + Gap);
                int dy = oy + DotsY - (d == lifted ? 1 : 0);
                var col = PixelUI.InkDark;
                if ((fresh & (1 << d)) != 0) // landing: a half tone on the way down
                {
                    // A fresh dot sits one pixel higher again, on top of any lift.
                    dy -= 1;
                    col = Color32.Lerp(col, PixelUI.Paper, 0.45f);
                }
                p.Fill(dx, dy, Dot, Dot, col);
            }
        }

        /// <summary>Pixel size and what each dot is doing; false while the cloud is too small
        /// to draw.</summary>
        bool Shape(out int x, out int y, out int w, out int h, out int dots, out int fresh, out int lifted)
        {
            // The spring may overshoot, and up to 1.06 is let through so the cloud can bulge.
            float s = Mathf.Clamp(_open.Value, 0f, 1.06f);
            float grow = PopupArt.Ease(Mathf.Clamp01(s * 1.4f));
            // Height trails width: width is full at s ≈ 0.71, height at s ≈ 0.89.
            float ride = PopupArt.Ease(Mathf.Clamp01(s * 1.4f - 0.25f));
            w = Mathf.Max(6, Mathf.RoundToInt(W * Mathf.Min(1.03f, grow)));
            h = Mathf.Max(5, Mathf.RoundToInt(H * Mathf.Min(1.03f, ride)));
            // This keeps the tail column fixed. At w = 18, x = 0; at w = 10, x = 4.
            x = Tail - Mathf.RoundToInt(Tail * (float)w / W); // grows up and left from the tip
            // The cloud shrinks toward its bottom, where the tail is.
            y = H - h;
            dots = fresh = 0;
            lifted = -1;

            if (s < Settle) return false;
            if (s <= 0.85f) return true; // no dots until the cloud is nearly open

            // A dot is fresh for Settle seconds after it appears.
            for (int d = 0; d < 3 && _written >= First + d * Between; d++)
            {
                dots++;
                if (_written - (First + d * Between) < Settle) fresh |= 1 << d;
            }
            // Hops start 0.30 s after the third dot appears.
            float since = _written - 0.74f;
            if (dots == 3 && since >= 0f)
            {
                // In each 1.1 s sweep, dot t is lifted from t*0.16 s to (t+1)*0.16 s. For the
                // remaining 0.62 s no dot is lifted.
                int t = Mathf.FloorToInt((since % Round) / Turn);
                lifted = t < 3 ? t : -1;
            }
            return true;
        }
    }
}
