/*
 * Adapts a character inventory to the row store a RowBag works over, with stack keys as rows.
 * Reads go by index, and removal and addition go through the inventory and report success. BagRows
 * turns a key or record into an ItemStack or item record.
 */
using System.Collections.Generic;
using Net;
using Player;
using RP.Items;
using Storage;
using UnityEngine;

namespace Interaction
{
    /// <summary>A body's bag, as a row store.</summary>
    public sealed class BagStore : IBagRows<StackKey>
    {
        public readonly CharacterInventory Inventory;
        public BagStore(CharacterInventory inventory) => Inventory = inventory;

        public static RowBag<StackKey> Side(CharacterInventory inventory)
            => new RowBag<StackKey>(new BagStore(inventory));

        /// <summary>
        /// A null inventory counts as empty, but RowAt and CountAt do not check for null.
        /// </summary>
        public int Count => Inventory != null ? Inventory.ItemsCount() : 0;
        public StackKey RowAt(int index) => Inventory.KeyAt(index);
        public int CountAt(int index) => (int)Inventory.CountAt(index);
        public ItemStack Stack(StackKey row, int count) => BagRows.Stack(row, count);
        public float KgOf(StackKey row) => CharacterInventory.KilosOf(BagRows.Item(row));

        /// <summary>
        /// Zero or negative n fails before reaching the inventory, so the uint cast never sees a
        /// negative count.
        /// </summary>
        public bool Remove(StackKey row, int n)
            => Inventory != null && n > 0 && Inventory.RemoveItem(row, (uint)n).Item1;

        public bool Add(string id, ItemTag tag, int n)
        {
            // An id and tag that resolve to no item make Add fail.
            ItemData item = KeyItems.Item(id, tag);
            return Inventory != null && item != null && n > 0
                && Inventory.AddItem(item, tag, (uint)n).Item1;
        }

        public bool Knows(string id, ItemTag tag)
            => Inventory != null && KeyItems.Item(id, tag) != null;

        float IBagRows<StackKey>.Limit => 0f;
    }

    /// <summary>Row-shape conversions, keeping the key and the record apart: some rows
    /// are records, a bag's are their keys.</summary>
    public static class BagRows
    {
        public static ItemStack Stack(ItemData row, int count) => KeyItems.Stack(row, count);
        public static ItemData Item(ItemData row) => row;

        public static ItemStack Stack(StackKey row, int count)
        {
            ItemStack s = KeyItems.Stack(row.Item, count);
            // A plain key keeps KeyItems' stack; otherwise it is rebuilt with the tag of the key's
            // instance.
            return row.IsPlain ? s : new ItemStack(s.Id, count, Net.Items.Instances.TagOf(row.Inst));
        }

        public static ItemData Item(StackKey row) => row.Item;
    }
}
