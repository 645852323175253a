using static Core.Enums;
using Player;
using RP.Items;
using UnityEngine;
using World;

namespace Interaction
{
    /// <summary>Lockpick sets: the one to pick with, and spending one on a lock.</summary>
    public static class Picklocks
    {
        public const string Ring = "Lockpicks";
        public const string Case = "FinePicklocks";
        public const int RingPicks = 3, CasePicks = 5;
        public const float CaseWider = 1.2f;
        public const string Nothing = "I have nothing to pick it with.";

        /// <summary>The set to pick with — the better one when both are carried — and how many picks it has left.</summary>
        public static ItemData Best(CharacterInventory bag, out int picks)
        {
            picks = 0;
            if (bag == null) return null;
            var better = Saving.Content.Item(Case);
            var worse = Saving.Content.Item(Ring);
            // The case wins when both are carried. picks is the set's fixed count, 5 or 3, not
            // read from the inventory.
            if (better != null && bag.AmountOf(better) > 0u) { picks = CasePicks; return better; }
            if (worse != null && bag.AmountOf(worse) > 0u) { picks = RingPicks; return worse; }
            return null;
        }

        public static bool IsCase(ItemData @set) => @set != null && @set.name == Case;

        /// <summary>One pick, spent on an opened lock.</summary>
        public static void Spend(CharacterInventory bag, ItemData @set)
        {
            // Removes one of the set item, and nothing when none is carried.
            if (bag != null && @set != null && bag.AmountOf(@set) > 0u)
                bag.RemoveItem(@set, 1u);
        }
    }
}
