/*
 * Holds fixed, read-only data as static fields: five PixelFace objects built from inline
 * PixelGlyph tables, a sixth returned by SpeechFace.Make, five character grids stored as arrays of
 * row strings, and a set of Unity RectInt regions. Nothing is computed apart from the field values
 * themselves. C# runs static field initializers in declaration order, so Speech, the last field,
 * is built after everything above it. The RectInt regions sit in horizontal bands. Within a band
 * the regions share a bottom edge, and neighbouring regions leave exactly one column between them.
 */
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// A static class, so it is never instantiated and every field is shared by all callers. All
    /// initializers run as part of one type initialization before a field is first read. If any of
    /// them throws, including SpeechFace.Make, every later access to any field of this class fails
    /// with TypeInitializationException, not just access to the failing field. Because the fields
    /// are readonly, the references cannot be reassigned. Array contents, such as the grid strings,
    /// can still be replaced through the reference, and any such change is seen by every other
    /// caller.
    /// </summary>
    public static class PixelArt
    {
        /// <summary>
        /// Built from the five integers 1, 6, 10, 2, 3 and a glyph table. Each PixelGlyph entry
        /// starts with a character code cast to char. The entries run through codes 32 (space) to
        /// 126 in ascending order, then accented capitals such as 193 (Á) and 268 (Č), then the
        /// matching lowercase letters, and last 176 (°), 215 (×), 183 (·), 8211 and 8212 (en and em
        /// dash) and 8216 to 8222 (curly quotes). Past 126 the order is not numeric (268 comes
        /// before 201), so a binary search by code would miss entries.
        /// </summary>
        public static readonly PixelFace Body = new PixelFace(1, 6, 10, 2, 3,
            new PixelGlyph[]
            {
                new PixelGlyph((char)32, 0, 0, 0, 0, 0, 0, 3),new PixelGlyph((char)33, 231, 22, 1, 6, 0, 6, 2),new PixelGlyph((char)34, 114, 5, 3, 2, 0, 7, 4),new PixelGlyph((char)35, 243, 15, 5, 5, 0, 6, 6),new PixelGlyph((char)36, 243, 39, 3, 7, 0, 7, 4),new PixelGlyph((char)37, 233, 22, 4, 6, 0, 6, 5),new PixelGlyph((char)38, 249, 15, 4, 5, 0, 5, 5),new PixelGlyph((char)39, 112, 5, 1, 2, 0, 7, 2),new PixelGlyph((char)40, 183, 112, 3, 10, 0, 8, 4),new PixelGlyph((char)41, 187, 112, 3, 10, 0, 8, 4),new PixelGlyph((char)42, 1, 8, 5, 5, 0, 8, 6),new PixelGlyph((char)43, 249, 10, 3, 3, 0, 5, 4),new PixelGlyph((char)44, 118, 5, 2, 2, 0, 1, 3),new PixelGlyph((char)45, 12, 2, 3, 1, 0, 4, 4),new PixelGlyph((char)46, 16, 2, 1, 1, 0, 1, 2),new PixelGlyph((char)47, 129, 38, 4, 8, 0, 7, 5),new PixelGlyph((char)48, 238, 22, 3, 6, 0, 6, 4),new PixelGlyph((char)49, 242, 22, 3, 6, 0, 6, 4),new PixelGlyph((char)50, 246, 22, 3, 6, 0, 6, 4),new PixelGlyph((char)51, 250, 22, 3, 6, 0, 6, 4),new PixelGlyph((char)52, 1, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)53, 6, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)54, 10, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)55, 14, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)56, 18, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)57, 22, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)58, 7, 8, 1, 5, 1, 5, 3),new PixelGlyph((char)59, 26, 14, 2, 6, 0, 5, 3),new PixelGlyph((char)60, 9, 8, 3, 5, 0, 5, 4),new PixelGlyph((char)61, 1, 4, 4, 3, 0, 5, 5),new PixelGlyph((char)62, 13, 8, 3, 5, 0, 5, 4),new PixelGlyph((char)63, 29, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)64, 33, 14, 5, 6, 0, 6, 6),new PixelGlyph((char)65, 39, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)66, 44, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)67, 49, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)68, 54, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)69, 59, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)70, 64, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)71, 69, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)72, 74, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)73, 79, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)74, 83, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)75, 87, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)76, 92, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)77, 96, 14, 5, 6, 0, 6, 6),new PixelGlyph((char)78, 102, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)79, 107, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)80, 112, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)81, 117, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)82, 122, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)83, 127, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)84, 132, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)85, 136, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)86, 141, 14, 5, 6, 0, 6, 6),new PixelGlyph((char)87, 147, 14, 5, 6, 0, 6, 6),new PixelGlyph((char)88, 153, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)89, 157, 14, 5, 6, 0, 6, 6),new PixelGlyph((char)90, 163, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)91, 191, 112, 3, 10, 0, 8, 4),new PixelGlyph((char)92, 134, 38, 4, 8, 0, 7, 5),new PixelGlyph((char)93, 195, 112, 3, 10, 0, 8, 4),new PixelGlyph((char)94, 121, 5, 3, 2, 0, 8, 4),new PixelGlyph((char)95, 18, 2, 6, 1, 1, 0, 8),new PixelGlyph((char)96, 125, 5, 2, 2, 0, 8, 3),new PixelGlyph((char)97, 17, 8, 3, 5, 0, 5, 4),new PixelGlyph((char)98, 168, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)99, 21, 8, 3, 5, 0, 5, 4),new PixelGlyph((char)100, 172, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)101, 25, 8, 3, 5, 0, 5, 4),new PixelGlyph((char)102, 176, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)103, 247, 39, 3, 7, 0, 5, 4),new PixelGlyph((char)104, 180, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)105, 184, 14, 1, 6, 0, 6, 2),new PixelGlyph((char)106, 139, 38, 2, 8, 0, 6, 3),new PixelGlyph((char)107, 186, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)108, 190, 14, 2, 6, 0, 6, 3),new PixelGlyph((char)109, 29, 8, 5, 5, 0, 5, 6),new PixelGlyph((char)110, 35, 8, 3, 5, 0, 5, 4),new PixelGlyph((char)111, 39, 8, 3, 5, 0, 5, 4),new PixelGlyph((char)112, 251, 39, 3, 7, 0, 5, 4),new PixelGlyph((char)113, 1, 29, 4, 7, 0, 5, 5),new PixelGlyph((char)114, 43, 8, 3, 5, 0, 5, 4),new PixelGlyph((char)115, 47, 8, 3, 5, 0, 5, 4),new PixelGlyph((char)116, 193, 14, 3, 6, 0, 6, 4),new PixelGlyph((char)117, 51, 8, 3, 5, 0, 5, 4),new PixelGlyph((char)118, 55, 8, 3, 5, 0, 5, 4),new PixelGlyph((char)119, 59, 8, 5, 5, 0, 5, 6),new PixelGlyph((char)120, 65, 8, 3, 5, 0, 5, 4),new PixelGlyph((char)121, 6, 29, 3, 7, 0, 5, 4),new PixelGlyph((char)122, 69, 8, 4, 5, 0, 5, 5),new PixelGlyph((char)123, 199, 112, 3, 10, 0, 8, 4),new PixelGlyph((char)124, 203, 112, 1, 10, 0, 8, 2),new PixelGlyph((char)125, 205, 112, 3, 10, 0, 8, 4),new PixelGlyph((char)126, 128, 5, 4, 2, 0, 4, 5),new PixelGlyph((char)193, 29, 78, 4, 9, 0, 9, 5),new PixelGlyph((char)196, 10, 29, 4, 7, 0, 7, 5),new PixelGlyph((char)268, 91, 78, 4, 9, 0, 9, 5),new PixelGlyph((char)270, 96, 78, 4, 9, 0, 9, 5),new PixelGlyph((char)201, 34, 78, 4, 9, 0, 9, 5),new PixelGlyph((char)282, 101, 78, 4, 9, 0, 9, 5),new PixelGlyph((char)205, 39, 78, 4, 9, 0, 9, 4),new PixelGlyph((char)313, 106, 78, 3, 9, 0, 9, 4),new PixelGlyph((char)317, 203, 14, 5, 6, 0, 6, 6),new PixelGlyph((char)327, 113, 78, 4, 9, 0, 9, 5),new PixelGlyph((char)211, 44, 78, 4, 9, 0, 9, 5),new PixelGlyph((char)212, 49, 78, 4, 9, 0, 9, 5),new PixelGlyph((char)340, 118, 78, 4, 9, 0, 9, 5),new PixelGlyph((char)344, 123, 78, 4, 9, 0, 9, 5),new PixelGlyph((char)352, 128, 78, 4, 9, 0, 9, 5),new PixelGlyph((char)356, 133, 78, 3, 9, 0, 9, 4),new PixelGlyph((char)218, 54, 78, 4, 9, 0, 9, 5),new PixelGlyph((char)366, 213, 112, 4, 10, 0, 10, 5),new PixelGlyph((char)221, 59, 78, 3, 9, 1, 9, 6),new PixelGlyph((char)381, 141, 78, 4, 9, 0, 9, 5),new PixelGlyph((char)225, 63, 78, 4, 9, 0, 9, 4),new PixelGlyph((char)228, 15, 29, 3, 7, 0, 7, 4),new PixelGlyph((char)269, 142, 38, 3, 8, 0, 8, 4),new PixelGlyph((char)271, 197, 14, 5, 6, 0, 6, 6),new PixelGlyph((char)233, 68, 78, 4, 9, 0, 9, 4),new PixelGlyph((char)283, 146, 38, 3, 8, 0, 8, 4),new PixelGlyph((char)237, 73, 78, 3, 9, 0, 9, 2),new PixelGlyph((char)314, 110, 78, 2, 9, 0, 9, 3),new PixelGlyph((char)318, 209, 14, 4, 6, 0, 6, 5),new PixelGlyph((char)328, 150, 38, 3, 8, 0, 8, 4),new PixelGlyph((char)243, 77, 78, 3, 9, 0, 9, 4),new PixelGlyph((char)244, 81, 78, 4, 9, 0, 9, 4),new PixelGlyph((char)341, 154, 38, 3, 8, 0, 8, 4),new PixelGlyph((char)345, 158, 38, 3, 8, 0, 8, 4),new PixelGlyph((char)353, 162, 38, 3, 8, 0, 8, 4),new PixelGlyph((char)357, 214, 14, 5, 6, 0, 6, 6),new PixelGlyph((char)250, 86, 78, 4, 9, 0, 9, 4),new PixelGlyph((char)367, 137, 78, 3, 9, 0, 9, 4),new PixelGlyph((char)253, 209, 112, 3, 10, 0, 8, 4),new PixelGlyph((char)382, 166, 38, 4, 8, 0, 8, 5),new PixelGlyph((char)176, 74, 8, 3, 5, 0, 5, 4),new PixelGlyph((char)215, 78, 8, 3, 5, 0, 5, 4),new PixelGlyph((char)183, 25, 2, 1, 1, 0, 1, 2),new PixelGlyph((char)8211, 27, 2, 3, 1, 0, 4, 4),new PixelGlyph((char)8212, 31, 2, 3, 1, 0, 4, 4),new PixelGlyph((char)8216, 133, 5, 1, 2, 0, 7, 2),new PixelGlyph((char)8217, 135, 5, 1, 2, 0, 7, 2),new PixelGlyph((char)8220, 137, 5, 3, 2, 0, 7, 4),new PixelGlyph((char)8221, 141, 5, 3, 2, 0, 7, 4),new PixelGlyph((char)8222, 145, 5, 3, 2, 0, 7, 4)
            });
        /// <summary>
        /// Built from 2, 9, 17, 3, 5; this is the only face here whose first argument is not 1. It
        /// covers the same characters in the same order as Body. The final argument of each face's
        /// space entry equals that face's fifth integer: 5 here, 3 for Body, 4 for Display, 3 for
        /// Caps and Script. Some entries carry negative values, for example 'A' (65) with -1 in its
        /// fifth slot and '_' (95) with -1 in its sixth. Whatever reads a PixelGlyph has to accept
        /// negative numbers in those positions.
        /// </summary>
        public static readonly PixelFace Title = new PixelFace(2, 9, 17, 3, 5,
            new PixelGlyph[]
            {
                new PixelGlyph((char)32, 0, 0, 0, 0, 0, 0, 5),new PixelGlyph((char)33, 167, 88, 2, 10, 1, 10, 3),new PixelGlyph((char)34, 223, 9, 3, 4, 1, 10, 4),new PixelGlyph((char)35, 213, 38, 7, 8, 0, 8, 7),new PixelGlyph((char)36, 26, 110, 7, 12, 0, 10, 7),new PixelGlyph((char)37, 59, 47, 10, 9, 0, 9, 10),new PixelGlyph((char)38, 170, 88, 9, 10, 0, 10, 9),new PixelGlyph((char)39, 90, 4, 2, 3, 0, 9, 2),new PixelGlyph((char)40, 33, 136, 4, 13, 0, 10, 4),new PixelGlyph((char)41, 38, 136, 4, 13, 0, 10, 4),new PixelGlyph((char)42, 153, 8, 5, 5, 0, 10, 5),new PixelGlyph((char)43, 159, 8, 5, 5, 1, 7, 6),new PixelGlyph((char)44, 227, 9, 2, 4, 1, 2, 3),new PixelGlyph((char)45, 35, 2, 4, 1, 0, 4, 4),new PixelGlyph((char)46, 252, 5, 2, 2, 1, 2, 3),new PixelGlyph((char)47, 43, 136, 6, 13, 0, 10, 6),new PixelGlyph((char)48, 69, 21, 7, 7, 0, 7, 7),new PixelGlyph((char)49, 221, 38, 5, 8, 0, 8, 5),new PixelGlyph((char)50, 77, 21, 7, 7, 0, 7, 7),new PixelGlyph((char)51, 70, 47, 7, 9, 0, 7, 7),new PixelGlyph((char)52, 78, 47, 7, 9, 0, 7, 7),new PixelGlyph((char)53, 86, 47, 7, 9, 0, 7, 7),new PixelGlyph((char)54, 94, 47, 7, 9, 0, 9, 7),new PixelGlyph((char)55, 102, 47, 7, 9, 0, 7, 7),new PixelGlyph((char)56, 180, 88, 7, 10, 0, 10, 7),new PixelGlyph((char)57, 110, 47, 7, 9, 0, 7, 7),new PixelGlyph((char)58, 85, 21, 2, 7, 1, 7, 3),new PixelGlyph((char)59, 118, 47, 2, 9, 1, 7, 3),new PixelGlyph((char)60, 88, 21, 6, 7, 1, 7, 7),new PixelGlyph((char)61, 93, 4, 7, 3, 0, 5, 7),new PixelGlyph((char)62, 95, 21, 6, 7, 1, 7, 7),new PixelGlyph((char)63, 188, 88, 6, 10, 0, 10, 6),new PixelGlyph((char)64, 132, 111, 11, 11, 0, 9, 11),new PixelGlyph((char)65, 121, 47, 10, 9, -1, 9, 9),new PixelGlyph((char)66, 132, 47, 8, 9, 0, 9, 8),new PixelGlyph((char)67, 141, 47, 8, 9, 0, 9, 8),new PixelGlyph((char)68, 150, 47, 9, 9, 0, 9, 9),new PixelGlyph((char)69, 160, 47, 8, 9, 0, 9, 8),new PixelGlyph((char)70, 169, 47, 7, 9, 0, 9, 7),new PixelGlyph((char)71, 177, 47, 9, 9, 0, 9, 9),new PixelGlyph((char)72, 187, 47, 10, 9, 0, 9, 10),new PixelGlyph((char)73, 198, 47, 4, 9, 0, 9, 4),new PixelGlyph((char)74, 203, 47, 6, 9, 0, 9, 6),new PixelGlyph((char)75, 210, 47, 9, 9, 0, 9, 9),new PixelGlyph((char)76, 220, 47, 8, 9, 0, 9, 8),new PixelGlyph((char)77, 229, 47, 11, 9, 0, 9, 11),new PixelGlyph((char)78, 241, 47, 10, 9, 0, 9, 10),new PixelGlyph((char)79, 1, 37, 9, 9, 0, 9, 9),new PixelGlyph((char)80, 11, 37, 7, 9, 0, 9, 7),new PixelGlyph((char)81, 195, 88, 10, 10, 0, 9, 10),new PixelGlyph((char)82, 19, 37, 9, 9, 0, 9, 9),new PixelGlyph((char)83, 29, 37, 7, 9, 0, 9, 7),new PixelGlyph((char)84, 37, 37, 8, 9, 0, 9, 8),new PixelGlyph((char)85, 46, 37, 9, 9, 0, 9, 9),new PixelGlyph((char)86, 56, 37, 10, 9, -1, 9, 9),new PixelGlyph((char)87, 67, 37, 14, 9, -1, 9, 13),new PixelGlyph((char)88, 82, 37, 10, 9, -1, 9, 9),new PixelGlyph((char)89, 93, 37, 9, 9, -1, 9, 8),new PixelGlyph((char)90, 103, 37, 7, 9, 0, 9, 7),new PixelGlyph((char)91, 34, 110, 4, 12, 0, 10, 4),new PixelGlyph((char)92, 50, 136, 6, 13, 0, 10, 6),new PixelGlyph((char)93, 39, 110, 4, 12, 0, 10, 4),new PixelGlyph((char)94, 230, 9, 6, 4, 1, 9, 7),new PixelGlyph((char)95, 40, 2, 8, 1, 0, -1, 8),new PixelGlyph((char)96, 101, 4, 4, 3, 0, 10, 4),new PixelGlyph((char)97, 102, 21, 7, 7, 0, 7, 7),new PixelGlyph((char)98, 144, 111, 8, 11, 0, 11, 8),new PixelGlyph((char)99, 110, 21, 8, 7, 0, 7, 8),new PixelGlyph((char)100, 153, 111, 8, 11, 0, 11, 8),new PixelGlyph((char)101, 119, 21, 7, 7, 0, 7, 7),new PixelGlyph((char)102, 206, 88, 6, 10, 0, 10, 6),new PixelGlyph((char)103, 213, 88, 8, 10, 0, 7, 8),new PixelGlyph((char)104, 222, 88, 9, 10, 0, 10, 9),new PixelGlyph((char)105, 111, 37, 4, 9, 0, 9, 4),new PixelGlyph((char)106, 57, 136, 6, 13, -1, 10, 5),new PixelGlyph((char)107, 232, 88, 8, 10, 0, 10, 8),new PixelGlyph((char)108, 241, 88, 4, 10, 0, 10, 4),new PixelGlyph((char)109, 127, 21, 12, 7, 0, 7, 12),new PixelGlyph((char)110, 140, 21, 8, 7, 0, 7, 8),new PixelGlyph((char)111, 149, 21, 7, 7, 0, 7, 7),new PixelGlyph((char)112, 246, 88, 8, 10, 0, 7, 8),new PixelGlyph((char)113, 1, 77, 8, 10, 0, 7, 8),new PixelGlyph((char)114, 157, 21, 7, 7, 0, 7, 7),new PixelGlyph((char)115, 165, 21, 6, 7, 0, 7, 6),new PixelGlyph((char)116, 227, 38, 5, 8, 0, 8, 5),new PixelGlyph((char)117, 172, 21, 9, 7, 0, 7, 9),new PixelGlyph((char)118, 182, 21, 8, 7, -1, 7, 7),new PixelGlyph((char)119, 191, 21, 13, 7, 0, 7, 13),new PixelGlyph((char)120, 205, 21, 8, 7, 0, 7, 8),new PixelGlyph((char)121, 10, 77, 9, 10, 0, 7, 9),new PixelGlyph((char)122, 214, 21, 7, 7, 0, 7, 7),new PixelGlyph((char)123, 44, 110, 5, 12, 0, 10, 5),new PixelGlyph((char)124, 64, 136, 2, 13, 1, 10, 3),new PixelGlyph((char)125, 50, 110, 5, 12, 0, 10, 5),new PixelGlyph((char)126, 1, 1, 7, 2, 0, 5, 7),new PixelGlyph((char)193, 211, 166, 10, 15, -1, 15, 9),new PixelGlyph((char)196, 67, 136, 10, 13, -1, 13, 9),new PixelGlyph((char)268, 21, 150, 8, 15, 0, 15, 8),new PixelGlyph((char)270, 30, 150, 9, 15, 0, 15, 9),new PixelGlyph((char)201, 222, 166, 8, 15, 0, 15, 8),new PixelGlyph((char)282, 40, 150, 8, 15, 0, 15, 8),new PixelGlyph((char)205, 231, 166, 4, 15, 0, 15, 4),new PixelGlyph((char)313, 49, 150, 8, 15, 0, 15, 8),new PixelGlyph((char)317, 116, 37, 12, 9, 0, 9, 12),new PixelGlyph((char)327, 58, 150, 10, 15, 0, 15, 10),new PixelGlyph((char)211, 236, 166, 9, 15, 0, 15, 9),new PixelGlyph((char)212, 246, 166, 9, 15, 0, 15, 9),new PixelGlyph((char)340, 69, 150, 9, 15, 0, 15, 9),new PixelGlyph((char)344, 79, 150, 9, 15, 0, 15, 9),new PixelGlyph((char)352, 89, 150, 7, 15, 0, 15, 7),new PixelGlyph((char)356, 97, 150, 8, 15, 0, 15, 8),new PixelGlyph((char)218, 1, 150, 9, 15, 0, 15, 9),new PixelGlyph((char)366, 24, 182, 9, 17, 0, 17, 9),new PixelGlyph((char)221, 11, 150, 9, 15, -1, 15, 8),new PixelGlyph((char)381, 116, 150, 7, 15, 0, 15, 7),new PixelGlyph((char)225, 78, 136, 7, 13, 0, 13, 7),new PixelGlyph((char)228, 162, 111, 7, 11, 0, 11, 7),new PixelGlyph((char)269, 125, 136, 8, 13, 0, 13, 8),new PixelGlyph((char)271, 170, 111, 12, 11, 0, 11, 12),new PixelGlyph((char)233, 86, 136, 7, 13, 0, 13, 7),new PixelGlyph((char)283, 134, 136, 7, 13, 0, 13, 7),new PixelGlyph((char)237, 94, 136, 4, 13, 0, 13, 4),new PixelGlyph((char)314, 76, 183, 4, 16, 0, 16, 4),new PixelGlyph((char)318, 20, 77, 8, 10, 0, 10, 8),new PixelGlyph((char)328, 142, 136, 8, 13, 0, 13, 8),new PixelGlyph((char)243, 99, 136, 7, 13, 0, 13, 7),new PixelGlyph((char)244, 107, 136, 7, 13, 0, 13, 7),new PixelGlyph((char)341, 151, 136, 7, 13, 0, 13, 7),new PixelGlyph((char)345, 159, 136, 7, 13, 0, 13, 7),new PixelGlyph((char)353, 167, 136, 6, 13, 0, 13, 6),new PixelGlyph((char)357, 233, 38, 9, 8, 0, 8, 9),new PixelGlyph((char)250, 115, 136, 9, 13, 0, 13, 9),new PixelGlyph((char)367, 106, 150, 9, 15, 0, 15, 9),new PixelGlyph((char)253, 66, 183, 9, 16, 0, 13, 9),new PixelGlyph((char)382, 174, 136, 7, 13, 0, 13, 7),new PixelGlyph((char)176, 165, 8, 4, 5, 0, 10, 4),new PixelGlyph((char)215, 222, 21, 8, 7, 0, 7, 8),new PixelGlyph((char)183, 9, 1, 2, 2, 0, 5, 2),new PixelGlyph((char)8211, 49, 2, 4, 1, 0, 4, 4),new PixelGlyph((char)8212, 54, 2, 4, 1, 0, 4, 4),new PixelGlyph((char)8216, 106, 4, 2, 3, 0, 9, 2),new PixelGlyph((char)8217, 109, 4, 2, 3, 0, 9, 2),new PixelGlyph((char)8220, 237, 9, 3, 4, 1, 10, 4),new PixelGlyph((char)8221, 241, 9, 3, 4, 1, 10, 4),new PixelGlyph((char)8222, 245, 9, 3, 4, 1, 10, 4)
            });
        /// <summary>
        /// Built from 1, 15, 19, 5, 4. It has the same character set as Body and Title plus one
        /// extra entry, 8230 (horizontal ellipsis), placed between 183 and 8211; no other table in
        /// this class has that code. Its negative fifth-slot values go further than in the other
        /// faces, down to -4 for 'j' (106) and -2 for 'J' (74). A string drawn in another face that
        /// contains an ellipsis has no matching entry there.
        /// </summary>
        public static readonly PixelFace Display = new PixelFace(1, 15, 19, 5, 4,
            new PixelGlyph[]
            {
                new PixelGlyph((char)32, 0, 0, 0, 0, 0, 0, 4),new PixelGlyph((char)33, 90, 184, 3, 15, 0, 15, 4),new PixelGlyph((char)34, 91, 8, 5, 5, 0, 17, 6),new PixelGlyph((char)35, 94, 184, 9, 15, -1, 15, 9),new PixelGlyph((char)36, 9, 202, 8, 21, 0, 18, 9),new PixelGlyph((char)37, 34, 183, 9, 16, 0, 15, 10),new PixelGlyph((char)38, 104, 184, 8, 15, 0, 15, 9),new PixelGlyph((char)39, 88, 8, 2, 5, -1, 17, 1),new PixelGlyph((char)40, 40, 204, 4, 19, 0, 17, 5),new PixelGlyph((char)41, 45, 204, 4, 19, -1, 17, 4),new PixelGlyph((char)42, 130, 99, 8, 10, 0, 17, 9),new PixelGlyph((char)43, 139, 99, 8, 10, -1, 11, 8),new PixelGlyph((char)44, 97, 8, 3, 5, 0, 4, 4),new PixelGlyph((char)45, 179, 5, 8, 2, -1, 7, 8),new PixelGlyph((char)46, 186, 9, 3, 4, 0, 4, 4),new PixelGlyph((char)47, 1, 182, 7, 17, 0, 16, 8),new PixelGlyph((char)48, 113, 184, 6, 15, 0, 15, 7),new PixelGlyph((char)49, 120, 184, 6, 15, 0, 15, 7),new PixelGlyph((char)50, 127, 184, 6, 15, 0, 15, 7),new PixelGlyph((char)51, 134, 184, 6, 15, 0, 15, 7),new PixelGlyph((char)52, 141, 184, 7, 15, 0, 15, 8),new PixelGlyph((char)53, 149, 184, 6, 15, 0, 15, 7),new PixelGlyph((char)54, 156, 184, 6, 15, 0, 15, 7),new PixelGlyph((char)55, 163, 184, 6, 15, 0, 15, 7),new PixelGlyph((char)56, 170, 184, 6, 15, 0, 15, 7),new PixelGlyph((char)57, 177, 184, 6, 15, 0, 15, 7),new PixelGlyph((char)58, 148, 99, 3, 10, 0, 10, 4),new PixelGlyph((char)59, 93, 111, 3, 11, 0, 10, 4),new PixelGlyph((char)60, 228, 67, 6, 9, 0, 10, 7),new PixelGlyph((char)61, 227, 14, 8, 6, -1, 9, 8),new PixelGlyph((char)62, 235, 67, 6, 9, 0, 11, 7),new PixelGlyph((char)63, 184, 184, 7, 15, 0, 15, 8),new PixelGlyph((char)64, 192, 184, 8, 15, 0, 15, 9),new PixelGlyph((char)65, 201, 184, 8, 15, -1, 15, 8),new PixelGlyph((char)66, 210, 184, 6, 15, 0, 15, 7),new PixelGlyph((char)67, 217, 184, 6, 15, 0, 15, 7),new PixelGlyph((char)68, 224, 184, 7, 15, -1, 15, 7),new PixelGlyph((char)69, 232, 184, 7, 15, -1, 15, 7),new PixelGlyph((char)70, 1, 200, 7, 23, -1, 18, 7),new PixelGlyph((char)71, 240, 184, 6, 15, 0, 15, 7),new PixelGlyph((char)72, 247, 184, 8, 15, -1, 15, 8),new PixelGlyph((char)73, 1, 166, 4, 15, -1, 15, 4),new PixelGlyph((char)74, 18, 203, 6, 20, -2, 15, 5),new PixelGlyph((char)75, 6, 166, 8, 15, -1, 15, 8),new PixelGlyph((char)76, 15, 166, 7, 15, -1, 15, 7),new PixelGlyph((char)77, 23, 166, 12, 15, -1, 15, 12),new PixelGlyph((char)78, 36, 166, 8, 15, -1, 15, 8),new PixelGlyph((char)79, 45, 166, 6, 15, 0, 15, 7),new PixelGlyph((char)80, 52, 166, 6, 15, 0, 15, 7),new PixelGlyph((char)81, 9, 182, 6, 17, 0, 15, 7),new PixelGlyph((char)82, 59, 166, 7, 15, 0, 15, 8),new PixelGlyph((char)83, 67, 166, 6, 15, 0, 15, 7),new PixelGlyph((char)84, 74, 166, 7, 15, -1, 15, 7),new PixelGlyph((char)85, 82, 166, 9, 15, -1, 15, 9),new PixelGlyph((char)86, 92, 166, 7, 15, -1, 15, 7),new PixelGlyph((char)87, 100, 166, 11, 15, -1, 15, 11),new PixelGlyph((char)88, 112, 166, 8, 15, -1, 15, 8),new PixelGlyph((char)89, 121, 166, 7, 15, -1, 15, 7),new PixelGlyph((char)90, 129, 166, 7, 15, -1, 15, 7),new PixelGlyph((char)91, 50, 204, 5, 19, 0, 17, 6),new PixelGlyph((char)92, 16, 182, 7, 17, 0, 16, 8),new PixelGlyph((char)93, 56, 204, 5, 19, -1, 17, 5),new PixelGlyph((char)94, 101, 8, 7, 5, 0, 15, 8),new PixelGlyph((char)95, 188, 5, 8, 2, -1, 2, 8),new PixelGlyph((char)96, 190, 9, 4, 4, 0, 15, 5),new PixelGlyph((char)97, 152, 99, 8, 10, 0, 10, 9),new PixelGlyph((char)98, 137, 166, 7, 15, -1, 15, 7),new PixelGlyph((char)99, 161, 99, 6, 10, 0, 10, 7),new PixelGlyph((char)100, 1, 136, 6, 13, 0, 13, 7),new PixelGlyph((char)101, 168, 99, 6, 10, 0, 10, 7),new PixelGlyph((char)102, 25, 203, 6, 20, -1, 15, 6),new PixelGlyph((char)103, 145, 166, 6, 15, 0, 10, 7),new PixelGlyph((char)104, 32, 203, 7, 20, -1, 15, 7),new PixelGlyph((char)105, 124, 151, 4, 14, -1, 14, 4),new PixelGlyph((char)106, 62, 204, 6, 19, -4, 14, 3),new PixelGlyph((char)107, 152, 166, 7, 15, -1, 15, 7),new PixelGlyph((char)108, 160, 166, 4, 15, -1, 15, 4),new PixelGlyph((char)109, 175, 99, 12, 10, -1, 10, 12),new PixelGlyph((char)110, 188, 99, 8, 10, -1, 10, 8),new PixelGlyph((char)111, 197, 99, 6, 10, 0, 10, 7),new PixelGlyph((char)112, 165, 166, 6, 15, 0, 10, 7),new PixelGlyph((char)113, 172, 166, 7, 15, 0, 10, 7),new PixelGlyph((char)114, 204, 99, 6, 10, 0, 10, 7),new PixelGlyph((char)115, 211, 99, 6, 10, 0, 10, 7),new PixelGlyph((char)116, 180, 166, 6, 15, -1, 15, 6),new PixelGlyph((char)117, 218, 99, 9, 10, -1, 10, 9),new PixelGlyph((char)118, 228, 99, 7, 10, -1, 10, 7),new PixelGlyph((char)119, 236, 99, 11, 10, -1, 10, 11),new PixelGlyph((char)120, 1, 88, 8, 10, -1, 10, 8),new PixelGlyph((char)121, 187, 166, 7, 15, -1, 10, 7),new PixelGlyph((char)122, 10, 88, 6, 10, 0, 10, 7),new PixelGlyph((char)123, 69, 204, 7, 19, -1, 17, 7),new PixelGlyph((char)124, 77, 204, 2, 19, 0, 17, 3),new PixelGlyph((char)125, 80, 204, 7, 19, -1, 17, 7),new PixelGlyph((char)126, 184, 38, 8, 8, 0, 12, 9),new PixelGlyph((char)193, 88, 204, 8, 19, -1, 19, 8),new PixelGlyph((char)196, 245, 205, 8, 18, -1, 18, 8),new PixelGlyph((char)268, 150, 204, 6, 19, 0, 19, 7),new PixelGlyph((char)270, 157, 204, 7, 19, -1, 19, 7),new PixelGlyph((char)201, 97, 204, 7, 19, -1, 19, 7),new PixelGlyph((char)282, 165, 204, 7, 19, -1, 19, 7),new PixelGlyph((char)205, 105, 204, 4, 19, -1, 19, 4),new PixelGlyph((char)313, 173, 204, 7, 19, -1, 19, 7),new PixelGlyph((char)317, 44, 183, 7, 16, -1, 16, 7),new PixelGlyph((char)327, 186, 204, 8, 19, -1, 19, 8),new PixelGlyph((char)211, 110, 204, 6, 19, 0, 19, 7),new PixelGlyph((char)212, 117, 204, 6, 19, 0, 19, 7),new PixelGlyph((char)340, 195, 204, 7, 19, 0, 19, 8),new PixelGlyph((char)344, 203, 204, 7, 19, 0, 19, 8),new PixelGlyph((char)352, 211, 204, 6, 19, 0, 19, 7),new PixelGlyph((char)356, 218, 204, 8, 19, -1, 19, 8),new PixelGlyph((char)218, 124, 204, 9, 19, -1, 19, 9),new PixelGlyph((char)366, 227, 204, 9, 19, -1, 19, 9),new PixelGlyph((char)221, 134, 204, 7, 19, -1, 19, 7),new PixelGlyph((char)381, 237, 204, 7, 19, -1, 19, 7),new PixelGlyph((char)225, 129, 151, 8, 14, 0, 14, 9),new PixelGlyph((char)228, 8, 136, 8, 13, 0, 13, 9),new PixelGlyph((char)269, 174, 151, 6, 14, 0, 14, 7),new PixelGlyph((char)271, 195, 166, 6, 15, 0, 15, 7),new PixelGlyph((char)233, 138, 151, 6, 14, 0, 14, 7),new PixelGlyph((char)283, 181, 151, 6, 14, 0, 14, 7),new PixelGlyph((char)237, 145, 151, 4, 14, -1, 14, 4),new PixelGlyph((char)314, 181, 204, 4, 19, -1, 19, 4),new PixelGlyph((char)318, 52, 183, 6, 16, -1, 16, 6),new PixelGlyph((char)328, 188, 151, 8, 14, -1, 14, 8),new PixelGlyph((char)243, 150, 151, 6, 14, 0, 14, 7),new PixelGlyph((char)244, 157, 151, 6, 14, 0, 14, 7),new PixelGlyph((char)341, 197, 151, 6, 14, 0, 14, 7),new PixelGlyph((char)345, 204, 151, 6, 14, 0, 14, 7),new PixelGlyph((char)353, 211, 151, 6, 14, 0, 14, 7),new PixelGlyph((char)357, 59, 183, 6, 16, -1, 16, 6),new PixelGlyph((char)250, 164, 151, 9, 14, -1, 14, 9),new PixelGlyph((char)367, 218, 151, 9, 14, -1, 14, 9),new PixelGlyph((char)253, 142, 204, 7, 19, -1, 14, 7),new PixelGlyph((char)382, 228, 151, 6, 14, 0, 14, 7),new PixelGlyph((char)176, 176, 29, 5, 7, 0, 15, 6),new PixelGlyph((char)215, 193, 38, 6, 8, 0, 10, 7),new PixelGlyph((char)183, 109, 8, 5, 5, 0, 9, 6),new PixelGlyph((char)8230, 195, 9, 11, 4, 0, 4, 12),new PixelGlyph((char)8211, 197, 5, 10, 2, -1, 7, 10),new PixelGlyph((char)8212, 208, 5, 13, 2, -1, 7, 13),new PixelGlyph((char)8216, 115, 8, 3, 5, 0, 17, 4),new PixelGlyph((char)8217, 119, 8, 3, 5, 0, 17, 4),new PixelGlyph((char)8220, 123, 8, 7, 5, 0, 17, 8),new PixelGlyph((char)8221, 131, 8, 7, 5, 0, 17, 8),new PixelGlyph((char)8222, 139, 8, 7, 5, 0, 5, 8)
            });
        /// <summary>
        /// Built from 1, 9, 13, 3, 3, the same five integers as Script. Unlike Body, Title and
        /// Display, this table has no entries for 35 (#), 36 ($), 96 (`), 123 ({) or 125 (}). Text
        /// containing those characters finds no glyph here. The accented letters and the trailing
        /// punctuation codes match Body's list in the same order. The entry for '^' (94) is the one
        /// with -4 in its fifth slot and 0 as its final argument.
        /// </summary>
        public static readonly PixelFace Caps = new PixelFace(1, 9, 13, 3, 3,
            new PixelGlyph[]
            {
                new PixelGlyph((char)32, 0, 0, 0, 0, 0, 0, 3),new PixelGlyph((char)33, 146, 78, 3, 9, 0, 9, 4),new PixelGlyph((char)34, 6, 4, 6, 3, 0, 9, 5),new PixelGlyph((char)37, 19, 29, 8, 7, 0, 7, 9),new PixelGlyph((char)38, 150, 78, 7, 9, 0, 9, 7),new PixelGlyph((char)39, 170, 9, 3, 4, 0, 9, 3),new PixelGlyph((char)40, 158, 78, 3, 9, 0, 9, 4),new PixelGlyph((char)41, 162, 78, 3, 9, 0, 9, 4),new PixelGlyph((char)42, 220, 14, 6, 6, 0, 9, 7),new PixelGlyph((char)43, 171, 38, 8, 8, 0, 8, 8),new PixelGlyph((char)44, 174, 9, 3, 4, 0, 3, 4),new PixelGlyph((char)45, 149, 5, 5, 2, 0, 5, 5),new PixelGlyph((char)46, 13, 4, 3, 3, 0, 3, 4),new PixelGlyph((char)47, 166, 78, 4, 9, 0, 9, 5),new PixelGlyph((char)48, 28, 29, 6, 7, 0, 7, 7),new PixelGlyph((char)49, 35, 29, 3, 7, 0, 7, 3),new PixelGlyph((char)50, 39, 29, 7, 7, 0, 7, 7),new PixelGlyph((char)51, 218, 112, 6, 10, 0, 7, 7),new PixelGlyph((char)52, 225, 112, 7, 10, 0, 7, 7),new PixelGlyph((char)53, 233, 112, 7, 10, 0, 7, 7),new PixelGlyph((char)54, 171, 78, 6, 9, 0, 9, 7),new PixelGlyph((char)55, 241, 112, 7, 10, 0, 7, 7),new PixelGlyph((char)56, 178, 78, 6, 9, 0, 9, 7),new PixelGlyph((char)57, 249, 112, 6, 10, 0, 7, 7),new PixelGlyph((char)58, 47, 29, 3, 7, 0, 7, 4),new PixelGlyph((char)59, 180, 38, 3, 8, 0, 8, 4),new PixelGlyph((char)60, 51, 29, 3, 7, 0, 7, 4),new PixelGlyph((char)61, 82, 8, 5, 5, 0, 6, 6),new PixelGlyph((char)62, 55, 29, 3, 7, 0, 7, 4),new PixelGlyph((char)63, 185, 78, 5, 9, 0, 9, 6),new PixelGlyph((char)64, 0, 0, 0, 0, 0, 0, 0),new PixelGlyph((char)65, 191, 78, 8, 9, 0, 9, 8),new PixelGlyph((char)66, 200, 78, 8, 9, 0, 9, 9),new PixelGlyph((char)67, 209, 78, 7, 9, 0, 9, 8),new PixelGlyph((char)68, 217, 78, 8, 9, 0, 9, 9),new PixelGlyph((char)69, 226, 78, 7, 9, 0, 9, 8),new PixelGlyph((char)70, 234, 78, 6, 9, 0, 9, 6),new PixelGlyph((char)71, 241, 78, 8, 9, 0, 9, 9),new PixelGlyph((char)72, 1, 67, 9, 9, -1, 9, 9),new PixelGlyph((char)73, 11, 67, 5, 9, -1, 9, 4),new PixelGlyph((char)74, 182, 137, 4, 12, -1, 9, 4),new PixelGlyph((char)75, 17, 67, 9, 9, -1, 9, 8),new PixelGlyph((char)76, 27, 67, 8, 9, -1, 9, 7),new PixelGlyph((char)77, 56, 111, 12, 11, -1, 9, 12),new PixelGlyph((char)78, 36, 67, 9, 9, -1, 9, 8),new PixelGlyph((char)79, 46, 67, 8, 9, 0, 9, 9),new PixelGlyph((char)80, 187, 137, 8, 12, -1, 9, 8),new PixelGlyph((char)81, 1, 99, 9, 10, 0, 9, 9),new PixelGlyph((char)82, 55, 67, 9, 9, -1, 9, 8),new PixelGlyph((char)83, 65, 67, 7, 9, 0, 9, 8),new PixelGlyph((char)84, 73, 67, 8, 9, 0, 9, 8),new PixelGlyph((char)85, 82, 67, 9, 9, -1, 9, 8),new PixelGlyph((char)86, 92, 67, 8, 9, -1, 9, 8),new PixelGlyph((char)87, 101, 67, 12, 9, -1, 9, 12),new PixelGlyph((char)88, 114, 67, 7, 9, 0, 9, 7),new PixelGlyph((char)89, 196, 137, 8, 12, -1, 9, 8),new PixelGlyph((char)90, 122, 67, 7, 9, 0, 9, 8),new PixelGlyph((char)91, 130, 67, 3, 9, 0, 9, 4),new PixelGlyph((char)92, 134, 67, 4, 9, 0, 9, 5),new PixelGlyph((char)93, 139, 67, 3, 9, 0, 9, 4),new PixelGlyph((char)94, 155, 5, 4, 2, -4, 10, 0),new PixelGlyph((char)95, 160, 5, 6, 2, -1, 0, 5),new PixelGlyph((char)97, 59, 29, 7, 7, 0, 7, 7),new PixelGlyph((char)98, 143, 67, 6, 9, 0, 9, 7),new PixelGlyph((char)99, 67, 29, 5, 7, 0, 7, 5),new PixelGlyph((char)100, 150, 67, 6, 9, 0, 9, 7),new PixelGlyph((char)101, 73, 29, 5, 7, 0, 7, 5),new PixelGlyph((char)102, 157, 67, 5, 9, 0, 9, 5),new PixelGlyph((char)103, 11, 99, 7, 10, 0, 7, 7),new PixelGlyph((char)104, 69, 111, 6, 11, 0, 9, 7),new PixelGlyph((char)105, 163, 67, 3, 9, 0, 9, 3),new PixelGlyph((char)106, 205, 137, 2, 12, 0, 9, 3),new PixelGlyph((char)107, 167, 67, 7, 9, 0, 9, 7),new PixelGlyph((char)108, 175, 67, 3, 9, 0, 9, 3),new PixelGlyph((char)109, 79, 29, 11, 7, 0, 7, 11),new PixelGlyph((char)110, 91, 29, 7, 7, 0, 7, 7),new PixelGlyph((char)111, 99, 29, 6, 7, 0, 7, 7),new PixelGlyph((char)112, 19, 99, 6, 10, 0, 7, 7),new PixelGlyph((char)113, 26, 99, 7, 10, 0, 7, 7),new PixelGlyph((char)114, 106, 29, 6, 7, 0, 7, 6),new PixelGlyph((char)115, 113, 29, 6, 7, 0, 7, 7),new PixelGlyph((char)116, 179, 67, 4, 9, 0, 9, 4),new PixelGlyph((char)117, 120, 29, 7, 7, 0, 7, 7),new PixelGlyph((char)118, 128, 29, 6, 7, 0, 7, 7),new PixelGlyph((char)119, 135, 29, 11, 7, 0, 7, 11),new PixelGlyph((char)120, 147, 29, 6, 7, 0, 7, 6),new PixelGlyph((char)121, 34, 99, 6, 10, 0, 7, 7),new PixelGlyph((char)122, 154, 29, 7, 7, 0, 7, 7),new PixelGlyph((char)124, 184, 67, 2, 9, 0, 9, 3),new PixelGlyph((char)126, 17, 4, 5, 3, 0, 5, 6),new PixelGlyph((char)193, 208, 137, 8, 12, 0, 12, 8),new PixelGlyph((char)196, 76, 111, 8, 11, 0, 11, 8),new PixelGlyph((char)268, 11, 123, 7, 12, 0, 12, 8),new PixelGlyph((char)270, 19, 123, 8, 12, 0, 12, 9),new PixelGlyph((char)201, 217, 137, 7, 12, 0, 12, 8),new PixelGlyph((char)282, 28, 123, 7, 12, 0, 12, 8),new PixelGlyph((char)205, 225, 137, 5, 12, -1, 12, 4),new PixelGlyph((char)313, 36, 123, 8, 12, -1, 12, 7),new PixelGlyph((char)317, 204, 67, 10, 9, -1, 9, 9),new PixelGlyph((char)327, 49, 123, 9, 12, -1, 12, 8),new PixelGlyph((char)211, 231, 137, 8, 12, 0, 12, 9),new PixelGlyph((char)212, 240, 137, 8, 12, 0, 12, 9),new PixelGlyph((char)340, 59, 123, 9, 12, -1, 12, 8),new PixelGlyph((char)344, 69, 123, 9, 12, -1, 12, 8),new PixelGlyph((char)352, 79, 123, 7, 12, 0, 12, 8),new PixelGlyph((char)356, 87, 123, 8, 12, 0, 12, 8),new PixelGlyph((char)218, 1, 123, 9, 12, -1, 12, 8),new PixelGlyph((char)366, 242, 152, 9, 13, -1, 13, 8),new PixelGlyph((char)221, 81, 184, 8, 15, -1, 12, 8),new PixelGlyph((char)381, 96, 123, 7, 12, 0, 12, 8),new PixelGlyph((char)225, 41, 99, 7, 10, 0, 10, 7),new PixelGlyph((char)228, 187, 67, 7, 9, 0, 9, 7),new PixelGlyph((char)269, 81, 99, 5, 10, 0, 10, 5),new PixelGlyph((char)271, 195, 67, 8, 9, 0, 9, 9),new PixelGlyph((char)233, 49, 99, 5, 10, 0, 10, 5),new PixelGlyph((char)283, 87, 99, 5, 10, 0, 10, 5),new PixelGlyph((char)237, 55, 99, 3, 10, 0, 10, 3),new PixelGlyph((char)314, 45, 123, 3, 12, 0, 12, 3),new PixelGlyph((char)318, 215, 67, 5, 9, 0, 9, 5),new PixelGlyph((char)328, 93, 99, 7, 10, 0, 10, 7),new PixelGlyph((char)243, 59, 99, 6, 10, 0, 10, 7),new PixelGlyph((char)244, 66, 99, 6, 10, 0, 10, 7),new PixelGlyph((char)341, 101, 99, 6, 10, 0, 10, 6),new PixelGlyph((char)345, 108, 99, 6, 10, 0, 10, 6),new PixelGlyph((char)353, 115, 99, 6, 10, 0, 10, 7),new PixelGlyph((char)357, 221, 67, 6, 9, 0, 9, 6),new PixelGlyph((char)250, 73, 99, 7, 10, 0, 10, 7),new PixelGlyph((char)367, 85, 111, 7, 11, 0, 11, 7),new PixelGlyph((char)253, 235, 152, 6, 13, 0, 10, 7),new PixelGlyph((char)382, 122, 99, 7, 10, 0, 10, 7),new PixelGlyph((char)176, 162, 29, 6, 7, 0, 7, 7),new PixelGlyph((char)215, 169, 29, 6, 7, 0, 7, 6),new PixelGlyph((char)183, 23, 4, 3, 3, 0, 5, 4),new PixelGlyph((char)8211, 167, 5, 5, 2, 0, 5, 5),new PixelGlyph((char)8212, 173, 5, 5, 2, 0, 5, 5),new PixelGlyph((char)8216, 178, 9, 3, 4, 0, 9, 3),new PixelGlyph((char)8217, 182, 9, 3, 4, 0, 9, 3),new PixelGlyph((char)8220, 27, 4, 6, 3, 0, 9, 5),new PixelGlyph((char)8221, 34, 4, 6, 3, 0, 9, 5),new PixelGlyph((char)8222, 41, 4, 6, 3, 0, 9, 5)
            });
        /// <summary>
        /// Uses the same five integers as Caps and lists exactly the same character codes in the
        /// same order, including the gaps at 35, 36, 96, 123 and 125. Only the numbers after each
        /// code differ. Switching between Caps and Script therefore never changes which characters
        /// have an entry.
        /// </summary>
        public static readonly PixelFace Script = new PixelFace(1, 9, 13, 3, 3,
            new PixelGlyph[]
            {
                new PixelGlyph((char)32, 0, 0, 0, 0, 0, 0, 3),new PixelGlyph((char)33, 242, 67, 3, 9, 0, 9, 4),new PixelGlyph((char)34, 48, 4, 6, 3, 0, 9, 5),new PixelGlyph((char)37, 182, 29, 8, 7, 0, 7, 9),new PixelGlyph((char)38, 246, 67, 7, 9, 0, 9, 7),new PixelGlyph((char)39, 207, 9, 3, 4, 0, 9, 3),new PixelGlyph((char)40, 1, 57, 3, 9, 0, 9, 4),new PixelGlyph((char)41, 5, 57, 3, 9, 0, 9, 4),new PixelGlyph((char)42, 236, 14, 6, 6, 0, 9, 7),new PixelGlyph((char)43, 200, 38, 8, 8, 0, 8, 8),new PixelGlyph((char)44, 211, 9, 3, 4, 0, 3, 4),new PixelGlyph((char)45, 222, 5, 5, 2, 0, 5, 5),new PixelGlyph((char)46, 55, 4, 3, 3, 0, 3, 4),new PixelGlyph((char)47, 9, 57, 4, 9, 0, 9, 5),new PixelGlyph((char)48, 191, 29, 5, 7, 0, 7, 6),new PixelGlyph((char)49, 197, 29, 3, 7, 0, 7, 3),new PixelGlyph((char)50, 201, 29, 6, 7, 0, 7, 6),new PixelGlyph((char)51, 17, 88, 5, 10, 0, 7, 6),new PixelGlyph((char)52, 23, 88, 7, 10, -1, 7, 6),new PixelGlyph((char)53, 31, 88, 6, 10, 0, 7, 6),new PixelGlyph((char)54, 14, 57, 5, 9, 0, 9, 6),new PixelGlyph((char)55, 38, 88, 7, 10, -1, 7, 6),new PixelGlyph((char)56, 20, 57, 6, 9, 0, 9, 7),new PixelGlyph((char)57, 46, 88, 5, 10, 0, 7, 6),new PixelGlyph((char)58, 208, 29, 3, 7, 0, 7, 4),new PixelGlyph((char)59, 209, 38, 3, 8, 0, 8, 4),new PixelGlyph((char)60, 212, 29, 3, 7, 0, 7, 4),new PixelGlyph((char)61, 147, 8, 5, 5, 0, 6, 6),new PixelGlyph((char)62, 216, 29, 3, 7, 0, 7, 4),new PixelGlyph((char)63, 27, 57, 5, 9, 0, 9, 6),new PixelGlyph((char)64, 0, 0, 0, 0, 0, 0, 0),new PixelGlyph((char)65, 33, 57, 8, 9, 0, 9, 8),new PixelGlyph((char)66, 42, 57, 8, 9, 0, 9, 9),new PixelGlyph((char)67, 51, 57, 7, 9, 0, 9, 8),new PixelGlyph((char)68, 59, 57, 8, 9, 0, 9, 9),new PixelGlyph((char)69, 68, 57, 7, 9, 0, 9, 8),new PixelGlyph((char)70, 76, 57, 6, 9, 0, 9, 6),new PixelGlyph((char)71, 83, 57, 8, 9, 0, 9, 9),new PixelGlyph((char)72, 92, 57, 9, 9, -1, 9, 9),new PixelGlyph((char)73, 102, 57, 5, 9, -1, 9, 4),new PixelGlyph((char)74, 104, 123, 4, 12, -1, 9, 4),new PixelGlyph((char)75, 108, 57, 9, 9, -1, 9, 8),new PixelGlyph((char)76, 118, 57, 8, 9, -1, 9, 7),new PixelGlyph((char)77, 97, 111, 12, 11, -1, 9, 12),new PixelGlyph((char)78, 127, 57, 9, 9, -1, 9, 8),new PixelGlyph((char)79, 137, 57, 8, 9, 0, 9, 9),new PixelGlyph((char)80, 109, 123, 8, 12, -1, 9, 8),new PixelGlyph((char)81, 52, 88, 9, 10, 0, 9, 9),new PixelGlyph((char)82, 146, 57, 9, 9, -1, 9, 8),new PixelGlyph((char)83, 156, 57, 7, 9, 0, 9, 8),new PixelGlyph((char)84, 164, 57, 8, 9, 0, 9, 8),new PixelGlyph((char)85, 173, 57, 9, 9, -1, 9, 8),new PixelGlyph((char)86, 183, 57, 8, 9, -1, 9, 8),new PixelGlyph((char)87, 192, 57, 12, 9, -1, 9, 12),new PixelGlyph((char)88, 205, 57, 7, 9, 0, 9, 7),new PixelGlyph((char)89, 118, 123, 8, 12, -1, 9, 8),new PixelGlyph((char)90, 213, 57, 7, 9, 0, 9, 8),new PixelGlyph((char)91, 221, 57, 3, 9, 0, 9, 4),new PixelGlyph((char)92, 225, 57, 4, 9, 0, 9, 5),new PixelGlyph((char)93, 230, 57, 3, 9, 0, 9, 4),new PixelGlyph((char)94, 228, 5, 4, 2, -4, 10, 0),new PixelGlyph((char)95, 233, 5, 6, 2, -1, 0, 5),new PixelGlyph((char)97, 220, 29, 6, 7, 0, 7, 6),new PixelGlyph((char)98, 234, 57, 5, 9, 0, 9, 6),new PixelGlyph((char)99, 227, 29, 4, 7, 0, 7, 4),new PixelGlyph((char)100, 240, 57, 5, 9, 0, 9, 6),new PixelGlyph((char)101, 232, 29, 5, 7, 0, 7, 5),new PixelGlyph((char)102, 246, 57, 5, 9, 0, 9, 5),new PixelGlyph((char)103, 62, 88, 6, 10, 0, 7, 6),new PixelGlyph((char)104, 110, 111, 5, 11, 0, 9, 6),new PixelGlyph((char)105, 252, 57, 3, 9, 0, 9, 3),new PixelGlyph((char)106, 127, 123, 2, 12, 0, 9, 3),new PixelGlyph((char)107, 1, 47, 6, 9, 0, 9, 6),new PixelGlyph((char)108, 8, 47, 3, 9, 0, 9, 3),new PixelGlyph((char)109, 238, 29, 9, 7, 0, 7, 9),new PixelGlyph((char)110, 248, 29, 6, 7, 0, 7, 6),new PixelGlyph((char)111, 1, 21, 5, 7, 0, 7, 6),new PixelGlyph((char)112, 69, 88, 5, 10, 0, 7, 6),new PixelGlyph((char)113, 75, 88, 6, 10, 0, 7, 6),new PixelGlyph((char)114, 7, 21, 5, 7, 0, 7, 5),new PixelGlyph((char)115, 13, 21, 5, 7, 0, 7, 6),new PixelGlyph((char)116, 12, 47, 4, 9, 0, 9, 4),new PixelGlyph((char)117, 19, 21, 6, 7, 0, 7, 6),new PixelGlyph((char)118, 26, 21, 5, 7, 0, 7, 6),new PixelGlyph((char)119, 32, 21, 9, 7, 0, 7, 9),new PixelGlyph((char)120, 42, 21, 6, 7, 0, 7, 6),new PixelGlyph((char)121, 82, 88, 5, 10, 0, 7, 6),new PixelGlyph((char)122, 49, 21, 6, 7, -1, 7, 5),new PixelGlyph((char)124, 17, 47, 2, 9, 0, 9, 3),new PixelGlyph((char)126, 59, 4, 5, 3, 0, 5, 6),new PixelGlyph((char)193, 130, 123, 8, 12, 0, 12, 8),new PixelGlyph((char)196, 116, 111, 8, 11, 0, 11, 8),new PixelGlyph((char)268, 181, 123, 7, 12, 0, 12, 8),new PixelGlyph((char)270, 189, 123, 8, 12, 0, 12, 9),new PixelGlyph((char)201, 139, 123, 7, 12, 0, 12, 8),new PixelGlyph((char)282, 198, 123, 7, 12, 0, 12, 8),new PixelGlyph((char)205, 147, 123, 5, 12, -1, 12, 4),new PixelGlyph((char)313, 206, 123, 8, 12, -1, 12, 7),new PixelGlyph((char)317, 35, 47, 10, 9, -1, 9, 9),new PixelGlyph((char)327, 219, 123, 9, 12, -1, 12, 8),new PixelGlyph((char)211, 153, 123, 8, 12, 0, 12, 9),new PixelGlyph((char)212, 162, 123, 8, 12, 0, 12, 9),new PixelGlyph((char)340, 229, 123, 9, 12, -1, 12, 8),new PixelGlyph((char)344, 239, 123, 9, 12, -1, 12, 8),new PixelGlyph((char)352, 1, 110, 7, 12, 0, 12, 8),new PixelGlyph((char)356, 9, 110, 8, 12, 0, 12, 8),new PixelGlyph((char)218, 171, 123, 9, 12, -1, 12, 8),new PixelGlyph((char)366, 23, 136, 9, 13, -1, 13, 8),new PixelGlyph((char)221, 202, 166, 8, 15, -1, 12, 8),new PixelGlyph((char)381, 18, 110, 7, 12, 0, 12, 8),new PixelGlyph((char)225, 88, 88, 6, 10, 0, 10, 6),new PixelGlyph((char)228, 20, 47, 6, 9, 0, 9, 6),new PixelGlyph((char)269, 124, 88, 4, 10, 0, 10, 4),new PixelGlyph((char)271, 27, 47, 7, 9, 0, 9, 8),new PixelGlyph((char)233, 95, 88, 5, 10, 0, 10, 5),new PixelGlyph((char)283, 129, 88, 5, 10, 0, 10, 5),new PixelGlyph((char)237, 101, 88, 3, 10, 0, 10, 3),new PixelGlyph((char)314, 215, 123, 3, 12, 0, 12, 3),new PixelGlyph((char)318, 46, 47, 5, 9, 0, 9, 5),new PixelGlyph((char)328, 135, 88, 6, 10, 0, 10, 6),new PixelGlyph((char)243, 105, 88, 5, 10, 0, 10, 6),new PixelGlyph((char)244, 111, 88, 5, 10, 0, 10, 6),new PixelGlyph((char)341, 142, 88, 5, 10, 0, 10, 5),new PixelGlyph((char)345, 148, 88, 5, 10, 0, 10, 5),new PixelGlyph((char)353, 154, 88, 5, 10, 0, 10, 6),new PixelGlyph((char)357, 52, 47, 6, 9, 0, 9, 6),new PixelGlyph((char)250, 117, 88, 6, 10, 0, 10, 6),new PixelGlyph((char)367, 125, 111, 6, 11, 0, 11, 6),new PixelGlyph((char)253, 17, 136, 5, 13, 0, 10, 6),new PixelGlyph((char)382, 160, 88, 6, 10, -1, 10, 5),new PixelGlyph((char)176, 56, 21, 5, 7, 0, 7, 6),new PixelGlyph((char)215, 62, 21, 6, 7, 0, 7, 6),new PixelGlyph((char)183, 65, 4, 3, 3, 0, 5, 4),new PixelGlyph((char)8211, 240, 5, 5, 2, 0, 5, 5),new PixelGlyph((char)8212, 246, 5, 5, 2, 0, 5, 5),new PixelGlyph((char)8216, 215, 9, 3, 4, 0, 9, 3),new PixelGlyph((char)8217, 219, 9, 3, 4, 0, 9, 3),new PixelGlyph((char)8220, 69, 4, 6, 3, 0, 9, 5),new PixelGlyph((char)8221, 76, 4, 6, 3, 0, 9, 5),new PixelGlyph((char)8222, 83, 4, 6, 3, 0, 9, 5)
            });
        /// <summary>
        /// A grid written as one string per row: the array index selects the row and the character
        /// index selects the column. It has 30 rows of 7 characters each. The first row begins with
        /// a space, where every other row begins with 'c'. Only the space and the letters c, d, e,
        /// f, g and j appear. A reader indexing by column must stay below 7, or the string indexer
        /// throws IndexOutOfRangeException.
        /// </summary>
        public static readonly string[] BookSide = new string[] {
            " cccccd",
            "ceefedd",
            "cfcccdd",
            "cecggdd",
            "cecgcdd",
            "cfcgcdd",
            "cfcgfdd",
            "cfcccdd",
            "cfgggdd",
            "cccccdd",
            "cfffcdd",
            "cecgcdd",
            "cecgcdd",
            "cecgcdd",
            "cfffcdd",
            "cfffcdd",
            "cecgcdd",
            "cecgcdd",
            "cfffcdd",
            "cfffcdd",
            "cecgcdd",
            "cecgcdd",
            "cecgcdd",
            "cfffcdd",
            "cfffcdd",
            "cecgcdd",
            "cecgcdd",
            "cfffcdd",
            "cfffcdd",
            "ccccjdd"
        };
        /// <summary>
        /// A 36-row grid in the same one-string-per-row form as BookSide. Every row starts with 'c'
        /// except the last, which starts with a space, the same arrangement BookSide uses for its
        /// first row. The letters a, b, c, d, e, f, g, h and j appear. Row 20 is the only row with
        /// a run of 'b' inside the long stretch of 'd'.
        /// </summary>
        public static readonly string[] BookCorner = new string[] {
            "cggjjddbbaaaaaaaaaaahaaaaaaaaaaaaa",
            "cggjjddbbaaaaaaaaaaaahhhhhhhhhhhhh",
            "cggjjddbbaaaaaaaaaaaaaaaaaaaaaaaaa",
            "cggjjddbbaaaaaaaaaaaaaaaaaaaaaaaaa",
            "cggjjddbbaaaaaaaaaaaaaaaaaaaaaaaaa",
            "cggjjddbbaaaaaaaaaaaaaaaaaaaaaaaaa",
            "ccccjddbbaaaaaaaaaaaaaaaaaaaaaaaaa",
            "cfffcddbbaaaaaaaaaaaaaaaaaaaaaaaaa",
            "cfffcddbbaaaaaaaaaaaaaaaaaaaaaaaaa",
            "cecgcddbbaaaaaaaaaaaaaaaaaaaaaaaaa",
            "cecgcdddbbaaaaaaaaaaaaaaaaaaaaaaaa",
            "cfffcddddbbaaaaaaaaaaaaaaaaaaaaaaa",
            "cfffcddddddddddddddddddddddddddddd",
            "cecgcddddddddddddddddddddddddddddd",
            "cecgcddddddddddddddddddddddddddddd",
            "cecgcddddddddddddddddddddddddddddd",
            "cfffcddddddddddddddddddddddddddddd",
            "cfffcddddddddddddddddddddddddddddd",
            "cecgcddddddddddddddddddddddddddddd",
            "cecgcdddddddbdbbbbbbbbbbbbbbbbbbbb",
            "cfffcddddddddddddddddddddddddddddd",
            "cfffcddddddddddddddddddddddddddddd",
            "cecgcddddddddddddddddddddddddddddd",
            "cecgcddddddddddddddddddddddddddddd",
            "cecgcjdddddddddddddddddddddddddddd",
            "cfffcjdddddddddddddddddddddddddddd",
            "cccccccddddddddddddddddddddddddddd",
            "ceefefffcddddddddddddddddddddddddd",
            "cecccccgcjjjjjjjjjjjjjjjjjjjjjjjjj",
            "cfcgggcgcjjjjjjjjjjjjjjjjjjjjjjjjj",
            "cecgcfcgcjjjjjjjjjjjjjjjjjjjjjjjjj",
            "cecgcccgccccccccccccccccccccjjjjjj",
            "cfcffgggcfeeeffeeffeeeffeeffcjjjjj",
            "cfcccccgcfcccffccffcccffccffcggggg",
            "cfggggggcfgggffggffgggffggffcggggg",
            " ccccccccccccccccccccccccccccccccc"
        };
        /// <summary>
        /// A 27-row grid in the same row-string form. Besides the letters a, b, c, d, g, h, i and
        /// j, some rows contain the '?' character. A reader that treats every character as a lookup
        /// key must therefore handle '?' as well as letters. The first and last rows begin and end
        /// with 'd' and 'c' respectively.
        /// </summary>
        public static readonly string[] BookGutter = new string[] {
            "dddddddaaaaaaaaiaiiihiiiaiaaaaaaaaddddddd",
            "ddddddddddaaaaaaiiiihiiiiaaaaaadddddddddd",
            "ddddddddddddaaaiaiiihiiiaiaaadddddddddddd",
            "dddddddddddddaaaiiiihiiiiaaaddddddddddddd",
            "ddddddddddddddaiaiiihiiiaiadddddddddddddd",
            "dddddddddddddddaiiiihiiiiaddddddddddddddd",
            "dddddddddddddddiaiiihiiiaiddddddddddddddd",
            "bbbbddddddddddddiiiihiiiiddddddddddddbbbb",
            "ddddbddddddddddddiiihiiiddddddddddddbdddd",
            "dddddbdddddddddddiiihiiidddddddddddbddddd",
            "ddddddddddddddddddiihiidddddddddddddddddd",
            "dddddddbddddddddddiihiiddddddddddbddddddd",
            "dddddddddddddddddddihiddddddddddddddddddd",
            "ddddddddddddddddddddddddddddddddddddddddd",
            "ddddddddddddddddddddddddddddddddddddddddd",
            "jjjjdddddddddddddddddddddddddddddddddjjjj",
            "jjjjjjdddddddddddddddddddddddddddddjjjjjj",
            "jjjjjjjddddddddddddd?dddddddddddddjjjjjjj",
            "jjjjjjjjdddddddddddd?ddddddddddddjjjjjjjj",
            "jjjjjjjjjddddddddddd?dddddddddddjjjjjjjjj",
            "jjjjjjjjjjdddddd?ddd?ddddddddddjjjjjjjjjj",
            "jjjjjjjjjjjdd?ddd?dd?dd?ddddddjjjjjjjjjjj",
            "jjjjjjjjjjjjdd?ddd?d?d?dd?dddjjjjjjjjjjjj",
            "jjjjjjjjjjjjjjjjjjjjjjjjjjjjjjjjjjjjjjjjj",
            "gggggggggggjjjjjjjjjjjjjjjjjjjggggggggggg",
            "ggggggggggggjjjjjjjjjjjjjjjjjgggggggggggg",
            "cccccccccccgggggggggggggggggggccccccccccc"
        };
        /// <summary>
        /// A 12-row grid built only from 'a' and 'h'. Rows such as the last one are 21 characters
        /// long, and its first character is 'a' only in the top row; every later row starts with
        /// 'h'.
        /// </summary>
        public static readonly string[] PageCorner = new string[] {
            "aaaaaaaaahhhhhhhhhhhh",
            "aahhhhhhhaaaaaaaaaaha",
            "ahaaaaaaaaaaaaaaaaaha",
            "haaaaaaaaaaaaaaaaaaha",
            "haahhahhhahaaaaaaaaha",
            "haahaaaaaaaaaaaaaaaha",
            "haaaahhhhahaaaaaaaaha",
            "haahahaaaahaaahhhhaha",
            "haahahaahahaaahaahaha",
            "haahahhhhahaaahaahaha",
            "haaaaaaaaaaaaahaaaaha",
            "haahahhhhahaaahhhhhha"
        };
        /// <summary>
        /// A 20-row grid using only 'k', 'n' and 'h'. The top row begins "kk" and every later row
        /// begins with 'n', so the first column and the top row form an edge drawn in a different
        /// letter from the interior.
        /// </summary>
        public static readonly string[] CoverCorner = new string[] {
            "kknnnnnnnnnnnnnnnnnnnnn",
            "knkkkkkkkkkkkkkkkkkhkkk",
            "nkkkkkkkkkkkkkkkkkkhkkk",
            "nkkhhkhhhkhkkkkkkkkhkkk",
            "nkkhkkkkkkkkkkkkkkkhkkk",
            "nkkkkhhhhkhkkkkkkkkhkkk",
            "nkkhkhkkkkhkkkkkkkkhkkk",
            "nkkhkhkkhkhkkkhhhhkhkkk",
            "nkkhkhhhhkhkkkhkkhkhkkk",
            "nkkkkkkkkkkkkkhkkhkhkkk",
            "nkkhkhhhhkhkkkhkkkkhkkk",
            "nkkkkkkkkkkkkkhhhhhhkkk",
            "nkkkkkkkkkkkkkkkkkkkkkk",
            "nkkkkkkkkkkkkkkkkkkkkkk",
            "nkkkkkkhhhhhkkhkhhhkkkk",
            "nkkkkkkhkkkhkkkkkkhkkkk",
            "nkkkkkkhkkkhkkhkkkhkkkk",
            "nkkkkkkhhhkhkkhkkkhkkkk",
            "nkkkkkkkkkkhkkhhhhhkkkk",
            "nhhhhhhhhhhhkkkkkkkkkkk"
        };
        /// <summary>
        /// RectInt takes x, y, width, height, with xMax = x + width and yMax = y + height as
        /// exclusive ends. This region covers x 115–121 and y 2–11. Its yMax of 12 matches
        /// RubricRule, Cross, Check and the four Mark regions, so they form one band. It starts at
        /// 115, one past RubricRule's xMax of 114.
        /// </summary>
        public static readonly RectInt ArrowLeft = new RectInt(115, 2, 7, 10);
        /// <summary>
        /// Covers x 109–117 and y 29–42; its yMax of 43 is the bottom edge shared by every region
        /// in this band. EmptyFeet ends at xMax 108 and EmptyBody starts at 119, so columns 108 and
        /// 118 stay free on either side.
        /// </summary>
        public static readonly RectInt ArrowsLeft = new RectInt(109, 29, 9, 14);
        /// <summary>
        /// Covers x 20–49 and y 14–24 (yMax 25, the bottom edge of this band). TabLetter ends at
        /// xMax 19, leaving column 19 free; BarEmptyMiddle starts at 51, leaving column 50 free.
        /// </summary>
        public static readonly RectInt BarEmptyLeft = new RectInt(20, 14, 30, 11);
        /// <summary>
        /// Covers x 51–90 and y 14–24. At 40 wide it is wider than both end pieces (30 and 33), and
        /// it has the same height of 11 as the other bar pieces.
        /// </summary>
        public static readonly RectInt BarEmptyMiddle = new RectInt(51, 14, 40, 11);
        /// <summary>
        /// Covers x 92–124 and y 14–24. Its xMax of 125 leaves column 125 free before BarLeft at
        /// 126.
        /// </summary>
        public static readonly RectInt BarEmptyRight = new RectInt(92, 14, 33, 11);
        /// <summary>
        /// Same size as BarEmptyLeft (30×11) at the same y, shifted right by 106 (126 − 20).
        /// BarMiddle and BarRight are shifted by the same 106 from their empty counterparts. Each
        /// filled piece therefore lines up exactly with the matching empty piece.
        /// </summary>
        public static readonly RectInt BarLeft = new RectInt(126, 14, 30, 11);
        /// <summary>
        /// Covers x 157–196 and y 14–24, that is 51 + 106, with the same 40×11 size as
        /// BarEmptyMiddle.
        /// </summary>
        public static readonly RectInt BarMiddle = new RectInt(157, 14, 40, 11);
        /// <summary>
        /// Covers x 198–230 and y 14–24, that is 92 + 106, with 33×11 matching BarEmptyRight. Its
        /// xMax of 231 leaves column 231 free before EmptyHead.
        /// </summary>
        public static readonly RectInt BarRight = new RectInt(198, 14, 33, 11);
        /// <summary>
        /// Covers x 214–235 and y 53–69. Its yMax of 70 is shared with TabChosen, the Plate and
        /// Button pieces, KeyCap and TabBag. KeyCap ends at xMax 213, leaving column 213 free.
        /// </summary>
        public static readonly RectInt BookmarkArrow = new RectInt(214, 53, 22, 17);
        /// <summary>
        /// Covers x 95–109 and y 99–125. Its yMax of 126 is the bottom edge shared with
        /// PennantWide, Pennant, Holder, RingFlourish and Tab. Holder ends at xMax 94, leaving
        /// column 94 free.
        /// </summary>
        public static readonly RectInt BookmarkTag = new RectInt(95, 99, 15, 27);
        /// <summary>
        /// Covers x 143–158 and y 49–69. The three Button pieces are all 16×21 and start at 143,
        /// 160 and 177, 17 apart: the 16-pixel width plus one free column. PlateRight ends at xMax
        /// 142.
        /// </summary>
        public static readonly RectInt ButtonLeft = new RectInt(143, 49, 16, 21);
        /// <summary>
        /// Covers x 160–175 and y 49–69. Its yMax of 70 matches the other two Button pieces.
        /// </summary>
        public static readonly RectInt ButtonMiddle = new RectInt(160, 49, 16, 21);
        /// <summary>
        /// Covers x 177–192 and y 49–69. KeyCap starts at 194, leaving column 193 free.
        /// </summary>
        public static readonly RectInt ButtonRight = new RectInt(177, 49, 16, 21);
        /// <summary>
        /// Covers x 132–141 and y 5–11. Cross ends at xMax 131 and MarkBottomLeft starts at 143, so
        /// columns 131 and 142 are free.
        /// </summary>
        public static readonly RectInt Check = new RectInt(132, 5, 10, 7);
        /// <summary>
        /// An 8×8 square covering x 123–130 and y 4–11. ArrowLeft ends at xMax 122, leaving column
        /// 122 free.
        /// </summary>
        public static readonly RectInt Cross = new RectInt(123, 4, 8, 8);
        /// <summary>
        /// Covers x 136–163 and y 30–42. EmptyBody ends at xMax 135 and EmptyLegs starts at 165,
        /// leaving columns 135 and 164 free.
        /// </summary>
        public static readonly RectInt Curl = new RectInt(136, 30, 28, 13);
        /// <summary>
        /// Covers x 119–134 and y 29–42. It is the same 14 pixels tall as ArrowsLeft, and both
        /// reach yMax 43.
        /// </summary>
        public static readonly RectInt EmptyBody = new RectInt(119, 29, 16, 14);
        /// <summary>
        /// Covers x 92–107 and y 28–42. At 15 tall it is one row taller than EmptyBody, yet both
        /// still end at yMax 43. TabShirt ends at xMax 91.
        /// </summary>
        public static readonly RectInt EmptyFeet = new RectInt(92, 28, 16, 15);
        /// <summary>
        /// A 12×12 square covering x 178–189 and y 31–42. EmptyLegs ends at xMax 177, leaving
        /// column 177 free.
        /// </summary>
        public static readonly RectInt EmptyHands = new RectInt(178, 31, 12, 12);
        /// <summary>
        /// Covers x 232–241 and y 14–24. It sits in the bar band after BarRight (xMax 231), and
        /// Ring starts at 243, leaving column 242 free.
        /// </summary>
        public static readonly RectInt EmptyHead = new RectInt(232, 14, 10, 11);
        /// <summary>
        /// Covers x 165–176 and y 30–42. Its yMax of 43 matches the rest of this band.
        /// </summary>
        public static readonly RectInt EmptyLegs = new RectInt(165, 30, 12, 13);
        /// <summary>
        /// Covers x 191–204 and y 31–42. EmptyHands ends at xMax 190, leaving column 190 free.
        /// </summary>
        public static readonly RectInt EmptyNeck = new RectInt(191, 31, 14, 12);
        /// <summary>
        /// Covers x 206–237 and y 31–42. Round starts at 239, leaving column 238 free.
        /// </summary>
        public static readonly RectInt Flourish = new RectInt(206, 31, 32, 12);
        /// <summary>
        /// A 34×34 square covering x 60–93 and y 92–125. Pennant ends at xMax 59, leaving column 59
        /// free.
        /// </summary>
        public static readonly RectInt Holder = new RectInt(60, 92, 34, 34);
        /// <summary>
        /// A 16×16 square covering x 20–35 and y 27–42, the same size as TabGear, which starts at
        /// 37 after the free column 36.
        /// </summary>
        public static readonly RectInt HolderSmall = new RectInt(20, 27, 16, 16);
        /// <summary>
        /// Covers x 194–212 and y 49–69. Its height of 21 equals the Button pieces, so all of them
        /// span the same rows.
        /// </summary>
        public static readonly RectInt KeyCap = new RectInt(194, 49, 19, 21);
        /// <summary>
        /// A 7×7 square covering x 143–149 and y 5–11. The four Mark squares start at 143, 151, 159
        /// and 167, 8 apart: each width plus one free column.
        /// </summary>
        public static readonly RectInt MarkBottomLeft = new RectInt(143, 5, 7, 7);
        /// <summary>
        /// Covers x 151–157 and y 5–11.
        /// </summary>
        public static readonly RectInt MarkBottomRight = new RectInt(151, 5, 7, 7);
        /// <summary>
        /// Covers x 159–165 and y 5–11.
        /// </summary>
        public static readonly RectInt MarkTopLeft = new RectInt(159, 5, 7, 7);
        /// <summary>
        /// Covers x 167–173 and y 5–11, the last region in the top band. Its xMax is 174.
        /// </summary>
        public static readonly RectInt MarkTopRight = new RectInt(167, 5, 7, 7);
        /// <summary>
        /// Covers x 161–238 and y 251–318. Its yMax of 319 equals Note's (127 + 192), and Note ends
        /// at xMax 160, leaving column 160 free between them.
        /// </summary>
        public static readonly RectInt Medallion = new RectInt(161, 251, 78, 68);
        /// <summary>
        /// The largest region here, 159×192 = 30,528 pixels, covering x 1–159 and y 127–318. It
        /// starts one row below the 126 bottom edge of the band above.
        /// </summary>
        public static readonly RectInt Note = new RectInt(1, 127, 159, 192);
        /// <summary>
        /// Covers x 38–58 and y 76–125. PennantWide ends at xMax 37, leaving column 37 free.
        /// </summary>
        public static readonly RectInt Pennant = new RectInt(38, 76, 21, 50);
        /// <summary>
        /// Covers x 1–36 and y 71–125. It starts one row below the 70 bottom edge of the band above
        /// and ends at the shared yMax of 126.
        /// </summary>
        public static readonly RectInt PennantWide = new RectInt(1, 71, 36, 55);
        /// <summary>
        /// Covers x 44–75 and y 47–69. The three Plate pieces are all 32×23 and start at 44, 77 and
        /// 110, 33 apart. TabChosen ends at xMax 43.
        /// </summary>
        public static readonly RectInt PlateLeft = new RectInt(44, 47, 32, 23);
        /// <summary>
        /// Covers x 77–108 and y 47–69.
        /// </summary>
        public static readonly RectInt PlateMiddle = new RectInt(77, 47, 32, 23);
        /// <summary>
        /// Covers x 110–141 and y 47–69. ButtonLeft starts at 143, leaving column 142 free.
        /// </summary>
        public static readonly RectInt PlateRight = new RectInt(110, 47, 32, 23);
        /// <summary>
        /// Covers x 243–254 and y 14–24. Its xMax is 255, the same right edge that TabBag reaches.
        /// </summary>
        public static readonly RectInt Ring = new RectInt(243, 14, 12, 11);
        /// <summary>
        /// Covers x 111–214 and y 100–125. At 104 wide it is the widest region in its band.
        /// BookmarkTag ends at xMax 110 and Tab starts at 216.
        /// </summary>
        public static readonly RectInt RingFlourish = new RectInt(111, 100, 104, 26);
        /// <summary>
        /// Covers x 239–248 and y 31–42. Its yMax of 43 matches the other regions in this band.
        /// </summary>
        public static readonly RectInt Round = new RectInt(239, 31, 10, 12);
        /// <summary>
        /// Covers x 1–113 and y 1–11. Like TabLetter, TabQuest, TabChosen, PennantWide and Note it
        /// starts at x 1, so no region here includes column 0. Row 0 is not included either.
        /// </summary>
        public static readonly RectInt RubricRule = new RectInt(1, 1, 113, 11);
        /// <summary>
        /// Covers x 216–247 and y 100–125. It is the same 26 pixels tall as TabChosen but 10
        /// narrower (32 against 42).
        /// </summary>
        public static readonly RectInt Tab = new RectInt(216, 100, 32, 26);
        /// <summary>
        /// Covers x 237–254 and y 53–69. BookmarkArrow ends at xMax 236, leaving column 236 free.
        /// </summary>
        public static readonly RectInt TabBag = new RectInt(237, 53, 18, 17);
        /// <summary>
        /// Covers x 1–42 and y 44–69. TabQuest ends at yMax 43, leaving row 43 free between them.
        /// </summary>
        public static readonly RectInt TabChosen = new RectInt(1, 44, 42, 26);
        /// <summary>
        /// Covers x 37–52 and y 27–42. TabMap starts at 54, leaving column 53 free.
        /// </summary>
        public static readonly RectInt TabGear = new RectInt(37, 27, 16, 16);
        /// <summary>
        /// Covers x 1–18 and y 13–24. RubricRule ends at yMax 12, leaving row 12 free above it.
        /// </summary>
        public static readonly RectInt TabLetter = new RectInt(1, 13, 18, 12);
        /// <summary>
        /// Covers x 54–71 and y 27–42. TabShirt starts at 73, leaving column 72 free.
        /// </summary>
        public static readonly RectInt TabMap = new RectInt(54, 27, 18, 16);
        /// <summary>
        /// Covers x 1–18 and y 26–42. TabLetter above it ends at yMax 25, so row 25 is free; the
        /// bands are separated by one free row just as neighbours are separated by one free column.
        /// </summary>
        public static readonly RectInt TabQuest = new RectInt(1, 26, 18, 17);
        /// <summary>
        /// Covers x 73–90 and y 27–42. EmptyFeet starts at 92, leaving column 91 free.
        /// </summary>
        public static readonly RectInt TabShirt = new RectInt(73, 27, 18, 16);
        /// <summary>
        /// The only face not built from an inline table; it is whatever SpeechFace.Make returns.
        /// Because static initializers run in declaration order, Make runs after every field above
        /// it has been assigned. If it throws, the whole class fails to initialize, so no field of
        /// PixelArt can be read afterwards.
        /// </summary>
        public static readonly PixelFace Speech = SpeechFace.Make();
    }
}
