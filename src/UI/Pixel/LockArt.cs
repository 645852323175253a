using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// The lockpicking board, 276 by 162: the lock's face with its cylinder, the needle sweeping
    /// round it and the gate it must be set in (its clean start marked), the pins along the top
    /// (set ones raised), the picks left, and the keys at the foot. The cylinder turns as the pins
    /// set and shines once the lock opens; a snapped pick is shown broken.
    /// </summary>
    public static class LockArt
    {
        public const int W = 276, H = 162;

        /// <summary>Everything the board shows, as Lockpicking keeps it.</summary>
        public struct View
        {
            public Interaction.LockKind Kind;
            public int Seed, Pins, Set, Picks, PicksLeft;
            /// <summary>Angles in degrees, clockwise from the top.</summary>
            public float Needle, GateAt, GateWide, Clean;
            public bool Backwards, GateShown, Waiting, Opened, Unlocked, Snapped;
            public float Lift, Insert, Turn, Slip, Glint, Bounce, Shine, SnapT;
            public string SetKey, LeaveKey;
        }

        static readonly Color32 Iron = new Color32(70, 70, 78, 255);
        static readonly Color32 IronLight = new Color32(128, 128, 138, 255);
        static readonly Color32 IronDark = new Color32(34, 32, 38, 255);
        static readonly Color32 Brass = new Color32(190, 150, 70, 255);
        static readonly Color32 BrassLight = new Color32(236, 204, 120, 255);
        static readonly Color32 Gate = new Color32(120, 170, 96, 255);
        static readonly Color32 GateClean = new Color32(200, 236, 150, 255);

        const int Cx = 138, Cy = 74, Face = 52, Cylinder = 22;

        public static PixelPaint Paint(View v)
        {
            var p = new PixelPaint(W, H);
            bool fine = v.Kind >= Interaction.LockKind.Fine;
            Color32 plate = fine ? Brass : Iron, plateLight = fine ? BrassLight : IronLight;

            // The board and the lock's plate.
            p.Slab(0, 0, W, H, PixelUI.Black, 3);
            p.Slab(1, 1, W - 2, H - 2, new Color32(44, 36, 30, 255), 3);
            Disc(p, Cx + 2, Cy + 3, Face, new Color32(0, 0, 0, 110));
            Disc(p, Cx, Cy, Face, IronDark);
            Disc(p, Cx, Cy, Face - 2, plate);
            for (int i = 0; i < 4; i++)
            {
                float a = (i * 90f + 45f) * Mathf.Deg2Rad;
                Disc(p, Cx + Mathf.RoundToInt(Mathf.Sin(a) * (Face - 8)), Cy - Mathf.RoundToInt(Mathf.Cos(a) * (Face - 8)), 2, plateLight);
            }

            // The gate, an arc just outside the cylinder, its clean start brighter.
            if (v.GateShown)
            {
                for (float d = 0f; d <= v.GateWide; d += 1f)
                {
                    float deg = v.GateAt + d;
                    bool clean = v.Backwards ? d >= v.GateWide - v.Clean : d <= v.Clean;
                    for (int r = Cylinder + 4; r <= Cylinder + 9; r++)
                        Dot(p, deg, r, clean ? GateClean : Gate);
                }
            }

            // The cylinder, turned as the pins set, slipping back on a dropped pin.
            float turn = v.Turn * 90f - v.Slip * 8f;
            Disc(p, Cx, Cy, Cylinder + 2, IronDark);
            Disc(p, Cx, Cy, Cylinder, v.Glint > 0f ? PixelPaint.Mix(plateLight, PixelUI.PaperLight, v.Glint) : plateLight);
            for (int r = -Cylinder + 6; r <= Cylinder - 6; r++)
            {
                // The keyway, turning with the cylinder.
                float a = turn * Mathf.Deg2Rad;
                int x = Cx + Mathf.RoundToInt(Mathf.Sin(a) * r), y = Cy - Mathf.RoundToInt(Mathf.Cos(a) * r);
                p.Set(x, y, IronDark);
                p.Set(x + 1, y, IronDark);
            }

            // The needle, from the middle out past the gate.
            if (!v.Snapped)
            {
                float reach = (Cylinder + 14) * Mathf.Clamp01(0.3f + 0.7f * Mathf.Min(1f, v.Insert));
                for (float r = 4f; r <= reach; r += 0.5f) Dot(p, v.Needle, r, r > Cylinder + 3 ? PixelUI.PaperLight : PixelUI.InkFaint);
            }
            else
            {
                // The snapped pick: a stub and the broken end falling away.
                for (float r = 4f; r <= Cylinder - 4; r += 0.5f) Dot(p, v.Needle, r, PixelUI.InkFaint);
                int fall = Mathf.RoundToInt(v.SnapT * v.SnapT * 80f);
                for (int i = 0; i < 8; i++) p.Set(Cx + Cylinder + 6 + i, Cy + 10 + fall + i / 3, PixelUI.PaperShade);
            }

            // The pins along the top: set ones raised, the next one lifting as the gate nears.
            int pins = Mathf.Clamp(v.Pins, 1, 8);
            int pinsX = Cx - pins * 9 / 2;
            for (int i = 0; i < pins; i++)
            {
                bool set = i < v.Set || v.Opened || v.Unlocked;
                float lift = set ? 1f : i == v.Set ? Mathf.Clamp01(v.Lift) * 0.5f : 0f;
                int bounce = set && i == v.Set - 1 ? Mathf.RoundToInt(v.Bounce * 2f) : 0;
                int x = pinsX + i * 9, top = 8 - Mathf.RoundToInt(lift * 5f) - bounce;
                p.Fill(x, top, 5, 12, set ? BrassLight : Brass);
                p.Frame(x, top, 5, 12, IronDark, 0);
                p.HLine(x, 20, 5, IronDark);
            }

            // The picks left, down the left side.
            for (int i = 0; i < Mathf.Max(v.Picks, v.PicksLeft); i++)
            {
                bool left = i < v.PicksLeft;
                int y = 30 + i * 10;
                p.HLine(12, y, 22, left ? PixelUI.PaperShade : IronDark);
                p.HLine(30, y - 1, 4, left ? PixelUI.PaperShade : IronDark);
            }

            // The shine once it opens: a ring of light spreading off the cylinder.
            if (v.Shine >= 0f && v.Shine < 1f)
            {
                float r = Cylinder + v.Shine * 40f;
                Color32 c = new Color32(255, 240, 200, (byte)(200 * (1f - v.Shine)));
                for (float deg = 0f; deg < 360f; deg += 2f) Dot(p, deg, r, c, true);
            }

            // The keys at the foot.
            int footY = H - 18;
            string word = v.Waiting ? "Begin" : v.Unlocked ? "Open" : "Set";
            int kx = 10;
            if (!string.IsNullOrEmpty(v.SetKey) && !v.Snapped && !v.Unlocked)
            {
                int kw = ButtonCap.Width(v.SetKey);
                ButtonCap.Draw(p, kx, footY, kw, v.SetKey);
                kx += kw + 4;
                PixelText.Draw(p, word, PixelArt.Body, kx, footY + 3, PixelUI.PaperLight);
                kx += PixelText.Width(word, PixelArt.Body) + 10;
            }
            if (!string.IsNullOrEmpty(v.LeaveKey))
            {
                int kw = ButtonCap.Width(v.LeaveKey);
                ButtonCap.Draw(p, kx, footY, kw, v.LeaveKey);
                PixelText.Draw(p, "Leave", PixelArt.Body, kx + kw + 4, footY + 3, PixelUI.PaperLight);
            }
            string tries = v.PicksLeft == 1 ? "1 pick left" : v.PicksLeft + " picks left";
            PixelText.Draw(p, v.Snapped ? "The pick snapped" : tries, PixelArt.Body, W - 10 - PixelText.Width(v.Snapped ? "The pick snapped" : tries, PixelArt.Body), footY + 3,
                v.Snapped || v.PicksLeft <= 1 ? PixelUI.BloodLight : PixelUI.PaperShade);
            return p;
        }

        static void Disc(PixelPaint p, int cx, int cy, int r, Color32 c)
        {
            for (int y = -r; y <= r; y++)
                for (int x = -r; x <= r; x++)
                    if (x * x + y * y <= r * r + r) p.Blend(cx + x, cy + y, c);
        }

        /// <summary>A pixel at an angle (degrees clockwise from the top) and distance from the middle.</summary>
        static void Dot(PixelPaint p, float degrees, float r, Color32 c, bool blend = false)
        {
            float a = degrees * Mathf.Deg2Rad;
            int x = Cx + Mathf.RoundToInt(Mathf.Sin(a) * r), y = Cy - Mathf.RoundToInt(Mathf.Cos(a) * r);
            if (blend) p.Blend(x, y, c);
            else p.Set(x, y, c);
        }
    }
}
