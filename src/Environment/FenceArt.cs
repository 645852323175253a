/*
 * Holds fixed pixel measures for the palisade art: the sheet's height, one other height, and a
 * RectInt per log giving its x, y, width and height on that sheet.
 */
using UnityEngine;
namespace Environment
{
    /// <summary>
    /// The slot map for the palisade's face: the rect of each log on its sheet, in pixels.
    /// </summary>
    public static class FenceArt
    {
        /// <summary>
        /// Every log rect fits under this height; the highest top edge is 421's log at 1189 + 121 =
        /// 1310.
        /// </summary>
        public const int SheetHeight = 1344;
        public const int DoorTall = 66;
        /// <summary>
        /// Holds 47 logs, 17 to 21 pixels wide and 111 to 126 tall. Neighbours in a run share an
        /// edge (0 + 20 = 20, 20 + 21 = 41), and gaps such as 79 to 95 are skipped. The first six
        /// rects of the lower band repeat the first six of the upper band, 189 pixels further along
        /// y (947 to 1136).
        /// </summary>
        public static readonly RectInt[] PalisadeLogs = new RectInt[]
        {
            new RectInt(0, 947, 20, 113), new RectInt(20, 947, 21, 117), new RectInt(41, 947, 20, 113), new RectInt(61, 949, 18, 111),
            new RectInt(95, 945, 21, 119), new RectInt(116, 946, 20, 114), new RectInt(152, 952, 19, 112), new RectInt(171, 951, 19, 113),
            new RectInt(190, 951, 21, 117), new RectInt(211, 949, 18, 115), new RectInt(229, 956, 20, 113), new RectInt(249, 953, 21, 120),
            new RectInt(270, 956, 20, 113), new RectInt(290, 955, 20, 114), new RectInt(310, 952, 18, 112), new RectInt(328, 951, 19, 113),
            new RectInt(347, 948, 21, 120), new RectInt(406, 943, 19, 113), new RectInt(425, 940, 21, 120), new RectInt(446, 942, 19, 114),
            new RectInt(0, 1136, 20, 113), new RectInt(20, 1136, 21, 117), new RectInt(41, 1136, 20, 113), new RectInt(61, 1138, 18, 111),
            new RectInt(95, 1134, 21, 119), new RectInt(116, 1135, 20, 114), new RectInt(213, 1153, 17, 126), new RectInt(246, 1165, 19, 113),
            new RectInt(265, 1165, 21, 117), new RectInt(286, 1163, 18, 115), new RectInt(304, 1170, 20, 113), new RectInt(324, 1175, 21, 120),
            new RectInt(345, 1178, 20, 113), new RectInt(365, 1179, 17, 112), new RectInt(382, 1183, 20, 112), new RectInt(402, 1182, 19, 113),
            new RectInt(421, 1189, 21, 121), new RectInt(479, 1194, 20, 113), new RectInt(499, 1191, 21, 120), new RectInt(520, 1191, 17, 116),
            new RectInt(823, 1165, 21, 112), new RectInt(844, 1164, 19, 113), new RectInt(863, 1161, 21, 120), new RectInt(884, 1163, 19, 114),
            new RectInt(939, 1164, 20, 119), new RectInt(959, 1167, 21, 120), new RectInt(980, 1169, 19, 114)
        };
    }
}
