/*
 * Holds fixed pixel rectangles, each given as x, y, width and height, that pick single pictures
 * out of one icon strip of SheetWidth by SheetHeight pixels.
 */
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// Points at the individual pictures on the map icon set.
    /// </summary>
    public static class MapIcons
    {
        /// <summary>Size of the strip the pictures are packed into.</summary>
        public const int SheetWidth = 349;
        public const int SheetHeight = 20;

        /// <summary>
        /// Rectangles sit in order with one blank column between: Castle covers x 1 to 33, column
        /// 34 is empty, and Town starts at 35. Every rectangle's y plus height minus one is 18, so
        /// all of them end on the same bottom row.
        /// </summary>
        public static readonly RectInt Castle     = new RectInt(  1, 1, 33, 18);
        public static readonly RectInt Town       = new RectInt( 35, 1, 36, 18);
        public static readonly RectInt Village    = new RectInt( 72, 3, 23, 16);
        public static readonly RectInt Farm       = new RectInt( 96, 6, 22, 13);
        public static readonly RectInt Inn        = new RectInt(119, 6, 27, 13);
        public static readonly RectInt Church     = new RectInt(147, 3, 13, 16);
        public static readonly RectInt Mill       = new RectInt(161, 4, 12, 15);
        public static readonly RectInt Ruin       = new RectInt(174, 6, 22, 13);
        public static readonly RectInt Bridge     = new RectInt(197, 9, 21, 10);
        public static readonly RectInt Camp       = new RectInt(219, 6, 17, 13);
        public static readonly RectInt Landmark   = new RectInt(237, 5, 20, 14);
        // Trees come in four kinds, conifer and leafed.
        public static readonly RectInt Pine       = new RectInt(258,  8,  6, 11);
        public static readonly RectInt Pine2      = new RectInt(265,  9,  6, 10);
        public static readonly RectInt Tree       = new RectInt(272,  9,  8, 10);
        public static readonly RectInt Tree2      = new RectInt(281, 10,  6,  9);
        public static readonly RectInt Mountain   = new RectInt(288,  5, 29, 14);
        /// <summary>
        /// Hill covers x 318 to 347, inside the 349-pixel width, and rows 11 to 18, under the
        /// height of 20.
        /// </summary>
        public static readonly RectInt Hill       = new RectInt(318, 11, 30,  8);
    }
}
