/*
 * Lets a CharacterInventory serve as an IItemStore. RP ids are turned into ItemData through
 * RpItemRegistry, and the bag's rows are walked by their StackKey. Count sums every matching row,
 * optionally for one tag, and Take removes rows and merges what it got by id and tag. Give adds
 * all in one call or reports the whole count as overflow. With a null inventory, counts are zero,
 * Take returns nothing and Give hands everything back.
 */
using System.Collections.Generic;
using Interaction;
using Player;
using RP.Items;

namespace RP.Glue
{
    /// <summary>A body's bag as an item store: its rows are counted, taken from and given to by
    /// their RP ids.</summary>
    public sealed class RpBagStore : IItemStore
    {
        readonly CharacterInventory _inv;

        public RpBagStore(CharacterInventory inv)
        {
            _inv = inv;
        }

        public CharacterInventory Inventory => _inv;

        /// <summary>
        /// A plain row carries no instance, so its tag is None without a lookup.
        /// </summary>
        static ItemTag TagOf(StackKey key) => key.IsPlain ? ItemTag.None : Net.Items.Instances.TagOf(key.Inst);

        public int Count(string id)
        {
            ItemData item = RpItemRegistry.Item(id);
            if (item == null || _inv == null) return 0;
            int n = 0;
            foreach (StackKey key in _inv.Rows)
                if (key.Item == item) n += (int)_inv.AmountOf(key);
            return n;
        }

        public int Count(string id, ItemTag tag)
        {
            ItemData item = RpItemRegistry.Item(id);
            if (item == null || _inv == null) return 0;
            int n = 0;
            foreach (StackKey key in _inv.Rows)
                if (key.Item == item && TagOf(key) == tag) n += (int)_inv.AmountOf(key);
            return n;
        }

        /// <summary>
        /// Counts rows of any tag, so a tagged tool counts as held.
        /// </summary>
        public bool HasTool(string id) => Count(id) > 0;

        /// <summary>Plain rows go before tagged ones unless one tag is asked for.</summary>
        public List<ItemStack> Take(string id, int count, ItemTag? only = null)
        {
            var taken = new List<ItemStack>();
            ItemData item = RpItemRegistry.Item(id);
            if (item == null || _inv == null || count <= 0) return taken;
            // Pass 0 takes plain rows and pass 1 takes tagged ones: asking for 5 from a bag with 3
            // plain and 4 tagged takes all 3 plain, then 2 tagged.
            for (int pass = 0; pass < 2 && count > 0; pass++)
            {
                // The rows are copied, as removing changes the bag's order.
                var rows = new List<StackKey>(_inv.Rows);
                foreach (StackKey key in rows)
                {
                    if (count <= 0) break;
                    if (key.Item != item) continue;
                    ItemTag tag = TagOf(key);
                    // With a tag asked for, only rows of that tag are used; otherwise pass 0 skips
                    // tagged rows and pass 1 skips plain rows.
                    if (only.HasValue ? tag != only.Value : pass == 0 != tag.IsNone) continue;
                    int n = System.Math.Min(count, (int)_inv.AmountOf(key));
                    // A failed removal skips the row without lowering count, so the list comes
                    // back short rather than throwing.
                    if (n <= 0 || !_inv.RemoveItem(key, (uint)n).Item1) continue;
                    count -= n;
                    Add(taken, new ItemStack(id, n, tag));
                }
                // With one tag asked for, a second pass would use the same filter, so there is
                // only one pass.
                if (only.HasValue) break;
            }
            return taken;
        }

        /// <summary>
        /// Folds a stack into an entry with the same id and tag, so rows taken across both passes
        /// come back as one stack per tag.
        /// </summary>
        static void Add(List<ItemStack> list, ItemStack st)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Id == st.Id && list[i].Tag == st.Tag)
                {
                    ItemStack s = list[i];
                    s.Count += st.Count;
                    list[i] = s;
                    return;
                }
            }
            list.Add(st);
        }

        /// <summary>The bag takes all or nothing; what it refuses is handed back as overflow.</summary>
        public int Give(string id, int count, ItemTag tag = default)
        {
            if (string.IsNullOrEmpty(id) || count <= 0) return 0;
            // A tagged item is looked up in KeyItems first, falling back to the plain registry
            // when that gives null.
            ItemData item = tag.IsNone ? RpItemRegistry.Item(id) : KeyItems.Item(id, tag) ?? RpItemRegistry.Item(id);
            if (item == null || _inv == null) return count;
            // Returns 0 when everything went in; otherwise the whole count comes back, never a
            // part.
            return _inv.AddItem(item, tag, (uint)count).Item1 ? 0 : count;
        }
    }
}
