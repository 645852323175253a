using UnityEngine;

namespace UI.Pixel
{
    public static partial class PixelDraw
    {
        /// <summary>How tall a button is: the height of its kit pieces, lip included.</summary>
        public static int ButtonHeight => PixelArt.ButtonLeft.height;

        /// <summary>How tall a bar is: the height of its kit pieces.</summary>
        public static int BarHeight => PixelArt.BarEmptyLeft.height;

        /// <summary>
        /// The width a bar is drawn at for w asked: its two ends and as many whole middle pieces
        /// as fit, so the middle never stops part-way through its pattern; never narrower than
        /// the two ends.
        /// </summary>
        public static int BarWidth(int w)
        {
            int ends = PixelArt.BarEmptyLeft.width + PixelArt.BarEmptyRight.width;
            int middle = Mathf.Max(1, PixelArt.BarEmptyMiddle.width);
            if (w <= ends) return ends;
            return ends + (w - ends) / middle * middle;
        }
    }
}
