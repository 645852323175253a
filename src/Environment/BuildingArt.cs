/*
 * Names the pixel rectangles of the building parts on one sprite sheet, each a RectInt of left x,
 * y, width and height, kept as static readonly fields sorted by name.
 */
using UnityEngine;

namespace Environment
{
    /// <summary>The parts sheet the building art's drawn from.</summary>
    public static class BuildingArt
    {
        public static readonly RectInt Archway = new RectInt(190, 229, 73, 74);
        public static readonly RectInt AwningGrey = new RectInt(377, 49, 49, 28);
        public static readonly RectInt AwningRed = new RectInt(428, 49, 50, 28);
        /// <summary>
        /// The four Back pieces all sit at y 45 and are 32 pixels tall, so they line up as one row;
        /// BackGap is the narrowest at 12 wide.
        /// </summary>
        public static readonly RectInt BackGap = new RectInt(110, 45, 12, 32);
        public static readonly RectInt BackLeft = new RectInt(67, 45, 19, 32);
        public static readonly RectInt BackMerlon = new RectInt(88, 45, 20, 32);
        public static readonly RectInt BackRight = new RectInt(124, 45, 20, 32);
        /// <summary>
        /// Band spans x 271 to 302, BandLeft 305 to 312 and BandRight 315 to 322, each 28 tall at y
        /// 49, which leaves a two-pixel gutter between neighbours.
        /// </summary>
        public static readonly RectInt Band = new RectInt(271, 49, 32, 28);
        public static readonly RectInt BandLeft = new RectInt(305, 49, 8, 28);
        public static readonly RectInt BandRight = new RectInt(315, 49, 8, 28);
        public static readonly RectInt BannerA = new RectInt(346, 99, 16, 40);
        public static readonly RectInt BannerB = new RectInt(165, 92, 17, 47);
        /// <summary>
        /// BannerC to BannerF share y 104 and a size of 19 by 35, and step 21 pixels in x, from 418
        /// to 481.
        /// </summary>
        public static readonly RectInt BannerC = new RectInt(418, 104, 19, 35);
        public static readonly RectInt BannerD = new RectInt(439, 104, 19, 35);
        public static readonly RectInt BannerE = new RectInt(460, 104, 19, 35);
        public static readonly RectInt BannerF = new RectInt(481, 104, 19, 35);
        public static readonly RectInt Beam = new RectInt(99, 9, 56, 7);
        public static readonly RectInt Brick = new RectInt(95, 223, 93, 80);
        public static readonly RectInt Corbel = new RectInt(261, 32, 32, 10);
        public static readonly RectInt DoorArched = new RectInt(364, 100, 31, 39);
        public static readonly RectInt DoorBanded = new RectInt(304, 98, 40, 41);
        public static readonly RectInt DoorDouble = new RectInt(184, 95, 56, 44);
        public static readonly RectInt DoorPlain = new RectInt(270, 98, 32, 41);
        /// <summary>
        /// Fill, Olive, Slate and Tiles are all 96 by 64 at y 141, one row of equal blocks.
        /// </summary>
        public static readonly RectInt Fill = new RectInt(395, 141, 96, 64);
        public static readonly RectInt Floor = new RectInt(265, 231, 172, 72);
        /// <summary>
        /// FloorDirt and FloorPlanks are 64 square, FloorFlags is half as wide at 32 by 64, and
        /// Floor is the largest at 172 by 72.
        /// </summary>
        public static readonly RectInt FloorDirt = new RectInt(439, 239, 64, 64);
        public static readonly RectInt FloorFlags = new RectInt(67, 141, 32, 64);
        public static readonly RectInt FloorPlanks = new RectInt(1, 141, 64, 64);
        /// <summary>
        /// The Front pieces are 24 tall where the Back ones are 32; FrontLeft sits apart at x 480,
        /// y 53, but keeps that height.
        /// </summary>
        public static readonly RectInt FrontGap = new RectInt(23, 18, 12, 24);
        public static readonly RectInt FrontLeft = new RectInt(480, 53, 19, 24);
        public static readonly RectInt FrontMerlon = new RectInt(1, 18, 20, 24);
        public static readonly RectInt FrontRight = new RectInt(37, 18, 20, 24);
        public static readonly RectInt Hatch = new RectInt(100, 22, 29, 20);
        public static readonly RectInt Logs = new RectInt(1, 79, 50, 60);
        public static readonly RectInt Olive = new RectInt(297, 141, 96, 64);
        /// <summary>
        /// Each cap is as wide as the field it goes with: OliveCap, SlateCap and TilesCap are 96
        /// wide and 8 tall, while ShingleCap is 64 wide and ThatchCap 84, both 6 tall.
        /// </summary>
        public static readonly RectInt OliveCap = new RectInt(1, 8, 96, 8);
        public static readonly RectInt PaleStone = new RectInt(1, 207, 92, 96);
        public static readonly RectInt Planks = new RectInt(53, 81, 56, 58);
        public static readonly RectInt Plinth = new RectInt(131, 23, 128, 19);
        /// <summary>
        /// Post is the thinnest part, 6 pixels wide and 56 tall.
        /// </summary>
        public static readonly RectInt Post = new RectInt(111, 83, 6, 56);
        public static readonly RectInt RimLeft = new RectInt(146, 45, 20, 32);
        public static readonly RectInt RimRight = new RectInt(168, 45, 15, 32);
        public static readonly RectInt Shingle = new RectInt(1, 44, 64, 33);
        public static readonly RectInt ShingleCap = new RectInt(157, 10, 64, 6);
        public static readonly RectInt ShingleEave = new RectInt(223, 10, 64, 6);
        public static readonly RectInt Slate = new RectInt(199, 141, 96, 64);
        public static readonly RectInt SlateCap = new RectInt(393, 34, 96, 8);
        /// <summary>
        /// SlateEave and TilesEave are both 80 by 5, narrower than their 96-wide fields;
        /// ShingleEave is 64 by 6.
        /// </summary>
        public static readonly RectInt SlateEave = new RectInt(1, 1, 80, 5);
        public static readonly RectInt Sprig = new RectInt(82, 21, 16, 21);
        public static readonly RectInt Thatch = new RectInt(185, 45, 84, 32);
        public static readonly RectInt ThatchCap = new RectInt(289, 10, 84, 6);
        public static readonly RectInt Tiles = new RectInt(101, 141, 96, 64);
        public static readonly RectInt TilesCap = new RectInt(295, 34, 96, 8);
        public static readonly RectInt TilesEave = new RectInt(375, 11, 80, 5);
        public static readonly RectInt VineA = new RectInt(119, 91, 16, 48);
        public static readonly RectInt VineB = new RectInt(137, 91, 26, 48);
        public static readonly RectInt VineBerry = new RectInt(242, 96, 26, 43);
        /// <summary>
        /// WindowGlass and WindowShutter share the 28-pixel row at y 49 with the bands and awnings,
        /// while WindowSlit is 37 tall.
        /// </summary>
        public static readonly RectInt WindowGlass = new RectInt(352, 49, 23, 28);
        public static readonly RectInt WindowShutter = new RectInt(325, 49, 25, 28);
        public static readonly RectInt WindowSlit = new RectInt(397, 102, 19, 37);
        public static readonly RectInt WindowWood = new RectInt(59, 18, 21, 24);
    }
}
