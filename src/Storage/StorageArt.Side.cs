using UI.Pixel;
using UnityEngine;

namespace Storage
{
    public static partial class StorageArt
    {
        // ONE SIDE =========================================================================================

        /// <summary>
        /// One sheet: its heading, the weight it holds with the load's colour for the bag, the chips,
        /// then the grid - or, for a locked box, the lock - and the lines about what is picked.
        /// </summary>
        static void Side(PixelPaint p, StorageBoard b, StoreSide side)
        {
            var s = b.Screen;
            var sheet = StorageLayout.Sheet(side);
            var focusHere = s.Side == side;
            var x = sheet.x + 11;

            p.Slab(sheet.x, sheet.y, sheet.width, sheet.height, PixelUI.Paper);
            p.Frame(sheet.x, sheet.y, sheet.width, sheet.height, focusHere ? InkSoft : InkFaint);

            // The bag is the player's own; the box goes by its title, and by whose it is.
            var title = side == StoreSide.Bag ? T("Your bag") : T(b.BoxTitle);
            if (side == StoreSide.Box && !string.IsNullOrEmpty(b.OwnerName)) title = F("{0} of {1}", title, b.OwnerName);
            Level(p, PauseArt.Fit(title, PixelArt.Body, sheet.width - 22), PixelArt.Body, x, sheet.y + 6, focusHere ? Rubric : Ink);

            // What it holds by weight: the bag against what the body carries in all, the box against
            // its own limit.
            var held = side == StoreSide.Bag ? s.Link.Bag : s.Link.Box;
            string weight;
            var colour = InkSoft;
            if (side == StoreSide.Bag && b.Carried != null)
            {
                weight = CarryTag.Line(b.Carried(), out Player.CarryState state);
                colour = LoadColour(state);
            }
            else weight = held.MaxKg > 0f ? F("{0} of {1}", Weight(held.Kg), Weight(held.MaxKg)) : Weight(held.Kg);
            if (!(side == StoreSide.Box && s.Locked))
                PixelText.Draw(p, weight, PixelArt.Body, x, sheet.y + StorageLayout.WeightDy, colour);

            // The chips: take or store all, and locking again when the key is carried.
            if (side == StoreSide.Bag || !s.Locked)
            {
                Chip(p, b, side, StorageScreen.ChipAll, StorageBoard.AllLabel(side));
                if (side == StoreSide.Box && s.CanRelock) Chip(p, b, side, StorageScreen.ChipLock, StorageBoard.LockLabel);
            }

            if (side == StoreSide.Box && s.Locked) LockPanel(p, b);
            else Grid(p, b, side);

            Info(p, b, side, sheet, focusHere);
        }
    }
}
