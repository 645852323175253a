/*
 * Holds a fixed set of polylines for drawing. Each short array is a flat list of x, y pairs.
 * Width, Top and Bottom give the extent of every point: x runs from 0 to 118 and y from -12 to 9.
 * Many strokes begin exactly where an earlier one ends, for example at 11,4 or 25,4. Two short
 * strokes end on their own first point, so they form closed squares. Nothing here draws the
 * strokes.
 */
namespace Modes.Brawl
{
    internal static class ScribeStrokes
    {
        public const int Width = 118;
        public const int Top = -12;
        public const int Bottom = 9;

        public static readonly short[][] Words =
        {
            new short[] { 0, 4, 2, 1, 3, -1, 3, 1, 5, 4, 6, 6, 6, 8, 4, 9 },
            new short[] { 0, 8, 2, 9, 6, 9, 8, 8, 9, 7, 11, 4 },
            new short[] { 11, 4, 13, 1, 16, -4, 17, -6, 18, -9, 18, -11, 17, -12, 15, -11, 14, -9, 13, -5, 12, 1, 11, 9 },
            new short[] { 11, 9, 12, 6, 13, 4, 15, 1, 17, 0, 19, 0, 20, 1, 20, 3, 18, 4, 15, 4 },
            new short[] { 15, 4, 17, 5, 18, 8, 19, 9, 20, 9, 22, 8, 23, 7, 25, 4 },
            new short[] { 25, 4, 27, 0, 25, 6, 25, 8, 26, 9, 27, 9, 29, 8, 30, 7, 32, 4 },
            new short[] { 32, 4, 34, 1, 37, -4, 38, -6, 39, -9, 39, -11, 38, -12, 36, -11, 35, -9, 34, -5, 33, 2, 33, 8, 34, 9, 35, 9, 37, 8, 38, 7, 40, 4 },
            new short[] { 40, 4, 42, 1, 45, -4, 46, -6, 47, -9, 47, -11, 46, -12, 44, -11, 43, -9, 42, -5, 41, 2, 41, 8, 42, 9, 43, 9, 45, 8, 46, 7, 48, 4 },
            new short[] { 28, -5, 28, -4, 29, -4, 29, -5, 28, -5 },
            new short[] { 64, 4, 66, 0, 64, 6, 64, 8, 65, 9, 66, 9, 68, 8, 69, 7, 71, 4 },
            new short[] { 71, 4, 73, 1, 74, -1, 74, 1, 76, 4, 77, 6, 77, 8, 75, 9 },
            new short[] { 71, 8, 73, 9, 77, 9, 79, 8, 80, 7, 82, 4 },
            new short[] { 82, 4, 84, 1, 85, -1, 85, 1, 87, 4, 88, 6, 88, 8, 86, 9 },
            new short[] { 82, 8, 84, 9, 88, 9, 90, 8, 91, 7, 93, 4 },
            new short[] { 93, 4, 95, 0, 93, 6, 93, 8, 94, 9, 96, 9, 98, 8, 100, 6, 102, 3 },
            new short[] { 103, 0, 101, 6, 101, 8, 102, 9, 103, 9, 105, 8, 106, 7, 108, 4 },
            new short[] { 109, 7, 111, 6, 112, 5, 113, 3, 113, 1, 112, 0, 111, 0, 109, 1, 108, 3, 108, 6, 109, 8, 111, 9, 113, 9, 115, 8, 116, 7, 118, 4 },
            new short[] { 67, -5, 67, -4, 68, -4, 68, -5, 67, -5 },
        };
    }
}
