using Player;
using RP.Items;

namespace RP.Glue
{
    /// <summary>An item's flags as the RP definitions give them, for the game's own items: an item
    /// the definitions do not list goes by its type.</summary>
    public static class RpItemFlags
    {
        static ItemDefs Defs => RpItemRegistry.Booted ? RpItemRegistry.Defs : null;

        static string IdOf(ItemData item) => RpItemRegistry.IdOf(item) ?? item.name;

        public static bool KeptOnDeath(ItemData item, ItemTag tag)
            => item != null && ItemRules.Kept(Defs, IdOf(item), item.ItemType, tag);

        public static bool Readable(ItemData item, ItemTag tag)
            => item != null && ItemRules.Readable(Defs, IdOf(item), tag);
    }
}
