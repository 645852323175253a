using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// The map's paper and inks, which the net sheets and screens drawn like the map share: the
    /// parchment, its shade, and the ink from full strength down to faint. (The inking of the
    /// map's chunks at a scale is the rest of this class.)
    /// </summary>
    public sealed partial class MapInk
    {
        public static readonly Color32 Parchment = new Color32(228, 211, 172, 255);
        public static readonly Color32 ParchmentShade = new Color32(204, 183, 140, 255);
        public static readonly Color32 Ink = new Color32(60, 44, 32, 255);
        public static readonly Color32 InkLight = new Color32(104, 84, 62, 255);
        public static readonly Color32 InkFaint = new Color32(150, 128, 100, 255);

        /// <summary>Faint ink for the hatching over unknown ground where there is no paper under it.</summary>
        static readonly Color32 Hatch = new Color32(150, 128, 100, 110);

        /// <summary>
        /// A pixel of ground not yet seen, at map pixel x, y: faded into the parchment with a
        /// faint diagonal hatch over it. Where nothing is under it (under is clear) only the
        /// hatch is drawn, so the paper below shows.
        /// </summary>
        public static Color32 Unknown(int x, int y, Color32 under)
        {
            bool hatch = ((x + y) & 7) == 0;
            if (under.a == 0) return hatch ? Hatch : under;
            Color32 faded = PixelPaint.Mix(under, Parchment, 0.8f);
            return hatch ? PixelPaint.Mix(faded, InkFaint, 0.5f) : faded;
        }
    }
}
