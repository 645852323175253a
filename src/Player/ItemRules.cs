using UnityEngine;
using static Core.Enums;

namespace Player
{
    /// <summary>
    /// What an item is to the game, decided in one place rather than tag-by-tag at every consumer.
    /// Nothing here holds a registry: the defaults in <see cref="RP.Items.ItemDefs"/> are used when given.
    /// </summary>
    public static class ItemRules
    {
        /// <summary>
        /// Survives the carrier's death rather than being taken. A document always does; otherwise the
        /// definitions decide, or quest and key items when there are none.
        /// </summary>
        public static bool Kept(RP.Items.ItemDefs defs, string id, ItemType? type, RP.Items.ItemTag tag)
        {
            // A document tag wins before the definitions are consulted.
            if (tag.HasDocument) return true;
            // Without definitions, only Quest and Key are kept; a null type is never kept.
            return defs != null ? defs.KeptOnDeath(id, tag, type) : type == ItemType.Quest || type == ItemType.Key;
        }

        /// <summary>Readable as-is: a document, or whatever the definitions call readable.</summary>
        public static bool Readable(RP.Items.ItemDefs defs, string id, RP.Items.ItemTag tag)
            => tag.HasDocument || (defs != null && defs.Readable(id, tag));

        /// <summary>Whether a trader will buy it: anything that is not kept on death.</summary>
        public static bool NpcBuys(RP.Items.ItemDefs defs, string id, ItemType? type, RP.Items.ItemTag tag)
            => !Kept(defs, id, type, tag);
        
        /// <summary>
        /// The copy reaches the item too: an instance carrying its own text is kept and read as a document,
        /// and on its own the registry has no way to know that.
        /// </summary>
        public static bool Kept(RP.Items.ItemDefs defs, string id, ItemType? type,
            Net.Items.InstanceTable table, Net.Wire.InstanceId inst)
            => Kept(defs, id, type, Net.Items.TagInstances.TagOf(table, inst)) || Net.Items.TagInstances.HasText(table, inst);

        /// <summary>
        /// Text carried by the instance makes it readable whatever its tag says.
        /// </summary>
        public static bool Readable(RP.Items.ItemDefs defs, string id, Net.Items.InstanceTable table, Net.Wire.InstanceId inst)
            => Readable(defs, id, Net.Items.TagInstances.TagOf(table, inst)) || Net.Items.TagInstances.HasText(table, inst);

        /// <summary>The component overload, for a carried item judged as it sits rather than as a record.</summary>
        public static bool Kept(ItemData item, Net.Wire.InstanceId inst = default)
        {
            // A null item is neither kept nor readable. The default instance is looked up like any
            // other.
            if (item == null) return false;
            return RP.Glue.RpItemFlags.KeptOnDeath(item, Net.Items.Instances.TagOf(inst)) || Net.Items.Instances.HasText(inst);
        }

        public static bool Readable(ItemData item, Net.Wire.InstanceId inst = default)
        {
            if (item == null) return false;
            return RP.Glue.RpItemFlags.Readable(item, Net.Items.Instances.TagOf(inst)) || Net.Items.Instances.HasText(inst);
        }

        /// <summary>
        /// Judges the item with the instance the stack is keyed by.
        /// </summary>
        public static bool Kept(StackKey key) => Kept(key.Item, key.Inst);
        public static bool Readable(StackKey key) => Readable(key.Item, key.Inst);
    }
}
