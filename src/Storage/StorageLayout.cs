/*
 * Fixed pixel geometry for a two-sheet storage screen: the bag sheet at x 4 and the box sheet at x
 * 190. Each sheet has a 5-column by 4-row cell grid that scrolls by rows through `top`. The
 * methods map slot indices to cell rectangles and back for hit testing. They also place the chips,
 * lock buttons, lock plate and picker card relative to a sheet.
 */
using UI.Pixel;
using UnityEngine;

namespace Storage
{
    public static class StorageLayout
    {
        public const int W = 376, H = 252;
        public const int SheetW = 182, SheetH = 210, SheetY = 4;
        public const int Cell = 30, Gap = 2;
        public const int GridDx = 12, GridDy = 42;
        /// <summary>
        /// Gaps included: 5*30+4*2 = 158 and 4*30+3*2 = 126.
        /// </summary>
        public const int GridW = 158, GridH = 126;   // 5 x 30 by 4 x 30
        public const int InfoDy = GridDy + GridH + 5;
        public const int NoticeY = SheetY + InfoDy + 40;
        public const int HintsY = SheetY + InfoDy + 53;
        public const int WeightDy = 21;
        public const int GaugeDy = WeightDy + 12;
        public const int ChipH = 14;
        public const int PickerW = 150, PickerH = 64;

        public static RectInt Sheet(StoreSide side) => new RectInt(side == StoreSide.Bag ? 4 : 190, SheetY, SheetW, SheetH);
        public static RectInt Grid(StoreSide side)
        {
            var seat = Sheet(side);
            return new RectInt(seat.x + GridDx, seat.y + GridDy, GridW, GridH);
        }
        public static RectInt CellAt(StoreSide side, int r, int c)
        {
            var grid = Grid(side);
            return new RectInt(grid.x + c * (Cell + Gap), grid.y + r * (Cell + Gap), Cell, Cell);
        }
        /// <summary>
        /// Index 12 with top 1 gives row 12/5-1 = 1 and column 2. A negative index or a row
        /// scrolled out of view gives a zero-size rect, which Picker detects by its width.
        /// </summary>
        public static RectInt CellRect(StoreSide side, int index, int top)
        {
            int row = index / 5 - top, col = index % 5;
            if (index < 0 || row < 0 || row >= 4) return new RectInt(0, 0, 0, 0);
            return CellAt(side, row, col);
        }
        /// <summary>
        /// Integer division over Cell+Gap maps a point in a gap to the cell on its left or above.
        /// The index is not checked against the side's slot count.
        /// </summary>
        public static int CellUnder(StoreSide side, Vector2Int at, int top)
        {
            var grid = Grid(side);
            if (!grid.Contains(at)) return -1;
            int c = (at.x - grid.x) / (Cell + Gap), r = (at.y - grid.y) / (Cell + Gap);
            if (c >= 5 || r >= 4) return -1;
            return (top + r) * 5 + c;
        }

        public static StoreSide? SideUnder(Vector2Int at)
        {
            if (Sheet(StoreSide.Bag).Contains(at)) return StoreSide.Bag;
            if (Sheet(StoreSide.Box).Contains(at)) return StoreSide.Box;
            return null;
        }

        /// <summary>
        /// A `which` of -1 gives the "all" chip, right-aligned 9 px inside the sheet. Any other
        /// value gives the lock chip, 4 px to its left on the same row.
        /// </summary>
        public static RectInt Chip(StoreSide side, int which, string allLabel, string lockLabel)
        {
            var seat = Sheet(side);
            int width = ChipWidth(allLabel);
            var all = new RectInt(seat.xMax - 9 - width, seat.y + WeightDy - 3, width, ChipH);
            if (which == -1) return all;

            int wide = ChipWidth(lockLabel);
            return new RectInt(all.x - 4 - wide, seat.y + WeightDy - 3, wide, ChipH);
        }
        /// <summary>
        /// Text width in the body font plus 12 px padding; null counts as empty.
        /// </summary>
        public static int ChipWidth(string label) => PixelText.Width(label ?? "", PixelArt.Body) + 12;

        /// <summary>
        /// Buttons stack 16 px apart, starting 128 px below the top of the box sheet.
        /// </summary>
        public static RectInt LockButton(int which)
        {
            var seat = Sheet(StoreSide.Box);
            return new RectInt(seat.x + 14, seat.y + 128 + which * 16, seat.width - 28, 14);
        }

        public static RectInt LockPlate()
        {
            var seat = Sheet(StoreSide.Box);
            return new RectInt(seat.x + seat.width / 2 - 24, seat.y + 44, 48, PickerH);
        }

        /// <summary>
        /// Placed 4 px below the cell, or 60 px down the sheet when the cell is hidden. It flips
        /// above the cell if it would pass 4 px from the sheet bottom, then is clamped and centred.
        /// For row 3 of the box sheet, the cell spans y 142 to 172. 176+64 = 240 exceeds 210, so
        /// the card goes to 142-4-64 = 74.
        /// </summary>
        public static RectInt Picker(StoreSide side, int index, int top)
        {
            var seat = Sheet(side);
            var cell = CellRect(side, index, top);
            int below = cell.width > 0 ? cell.yMax + 4 : seat.y + 60;
            if (cell.width > 0 && cell.yMax + 4 + PickerH > seat.yMax - 4) below = cell.y - 4 - PickerH;

            return new RectInt(seat.x + (seat.width - PickerW) / 2,
                Mathf.Clamp(below, seat.y + 4, seat.yMax - PickerH - 4), PickerW, PickerH);
        }

        /// <summary>
        /// Buttons 0 and 1 are chip-sized at the left and right edges of the y+20 row. Buttons 2 to
        /// 5 sit on the y+42 row, and any other value gives a 9 px square near the top-right
        /// corner.
        /// </summary>
        public static RectInt PickerButton(RectInt card, int which)
        {
            switch (which)
            {
                case 0: return new RectInt(card.x + 10, card.y + 20, ChipH, ChipH);
                case 1: return new RectInt(card.xMax - 10 - ChipH, card.y + 20, ChipH, ChipH);
                case 2: return new RectInt(card.x + 10, card.y + 42, 22, 13);
                case 3: return new RectInt(card.x + 35, card.y + 42, 22, 13);
                case 4: return new RectInt(card.x + 60, card.y + 42, 24, 13);
                case 5: return new RectInt(card.xMax - 54, card.y + 42, 44, 13);
                default: return new RectInt(card.xMax - 13, card.y + 4, 9, 9);
            }
        }
    }
}
