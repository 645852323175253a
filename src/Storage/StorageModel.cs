/*
 * A fixed-size container of item stacks that records, per slot, who deposited it and how many
 * units are credited to them. Take can therefore split a withdrawal into the taker's own units and
 * others'. Put, Take and Shift change slots only through Store and Withdraw, which keep that
 * record consistent and bump Version. Slot capacity is the catalog MaxStack, at least 1, and Put
 * limits by that alone, not by MaxKg. Snapshot and Restore round-trip the state through JSON, and
 * Seen hides contents while the lock holds.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Items;

namespace Storage
{
    public sealed class StorageModel : IStoreSide
    {
        public const int MaxSlots = 64;

        /// <summary>
        /// Parallel to _by and _deposited, indexed by slot. A slot's credited count is kept no
        /// higher than its stack count.
        /// </summary>
        readonly ItemStack[] _slots;
        readonly string[] _by;
        readonly int[] _deposited;
        readonly IStoreCatalog _catalog;
        /// <summary>
        /// Incremented on every change, including Clear and Restore, so observers can detect edits.
        /// </summary>
        int _version;

        public StoreOwner Owner;
        public string Title = "Chest";
        public readonly StoreLock Lock = new StoreLock();
        /// <summary>
        /// Slot counts outside 1 to 64 throw, and a negative weight limit becomes 0.
        /// </summary>
        public StorageModel(int slots, float maxKg, IStoreCatalog catalog)
        {
            if (slots <= 0 || slots > MaxSlots)
                throw new ArgumentOutOfRangeException(nameof(slots), "1 to " + MaxSlots + " slots");
            _slots = new ItemStack[slots];
            _by = new string[slots];
            _deposited = new int[slots];
            MaxKg = Math.Max(0f, maxKg);
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        }
        public IStoreCatalog Catalog => _catalog;
        public int Count => _slots.Length;
        public bool Fixed => true;
        /// <summary>
        /// Out-of-range indices return an empty default stack instead of throwing.
        /// </summary>
        public ItemStack this[int index] => index >= 0 && index < _slots.Length ? _slots[index] : default;
        public float MaxKg { get; set; }
        public int Version => _version;

        /// <summary>
        /// Recomputed on each read as catalog unit weight times count for every occupied slot.
        /// </summary>
        public float Kg
        {
            get
            {
                float kg = 0f;
                for (int i = 0; i < _slots.Length; i++)
                    if (_slots[i].Count > 0) kg += _catalog.Info(_slots[i].Id, _slots[i].Tag).Kg * _slots[i].Count;
                return kg;
            }
        }
        public int Used
        {
            get
            {
                int n = 0;
                foreach (var s in _slots) if (s.Count > 0) n++;
                return n;
            }
        }
        public bool IsEmpty => Used == 0;

        /// <summary>
        /// An invalid slot yields null and 0.
        /// </summary>
        public string DepositorOf(int slot, out int deposited)
        {
            deposited = Valid(slot) ? _deposited[slot] : 0;
            return Valid(slot) ? _by[slot] : null;
        }

        public int CountOf(string id, ItemTag tag)
        {
            int n = 0;
            foreach (var s in _slots) if (s.Count > 0 && s.Id == id && s.Tag == tag) n += s.Count;
            return n;
        }

        bool Valid(int slot) => slot >= 0 && slot < _slots.Length;
        int Cap(string id, ItemTag tag) => Math.Max(1, _catalog.Info(id, tag).MaxStack);
        /// <summary>
        /// An empty slot offers the full cap, and a different id or tag offers 0. With a cap of 20
        /// and 15 held, the room is 5.
        /// </summary>
        int RoomIn(int slot, string id, ItemTag tag)
        {
            var s = _slots[slot];
            if (s.Count <= 0) return Cap(id, tag);
            if (s.Id != id || s.Tag != tag) return 0;
            return Math.Max(0, Cap(id, tag) - s.Count);
        }

        /// <summary>
        /// Changes nothing. With slot -1 it sums room across slots until it reaches n, using a long
        /// for the running total.
        /// </summary>
        public int Fits(string id, ItemTag tag, int n, int slot)
        {
            if (string.IsNullOrEmpty(id) || n <= 0) return 0;
            if (slot >= 0) return Valid(slot) ? Math.Min(n, RoomIn(slot, id, tag)) : 0;
            long room = 0;
            for (int i = 0; i < _slots.Length && room < n; i++) room += RoomIn(i, id, tag);
            return (int)Math.Min(n, room);
        }

        /// <summary>
        /// A targeted slot takes up to its room. Otherwise matching stacks are topped up in order
        /// before empty slots are used, and the stored count may be below n. With a cap of 10, slot
        /// 0 holding 7 and n = 12, slot 0 takes 3 and the first empty slot takes 9.
        /// </summary>
        public int Put(string id, ItemTag tag, int n, int slot = -1, string by = null)
        {
            if (string.IsNullOrEmpty(id) || n <= 0) return 0;
            if (slot >= 0)
            {
                if (!Valid(slot)) return 0;
                return Store(slot, id, tag, Math.Min(n, RoomIn(slot, id, tag)), by);
            }

            int moved = 0;
            for (int i = 0; i < _slots.Length && moved < n; i++)
                if (_slots[i].Count > 0 && _slots[i].Id == id && _slots[i].Tag == tag)
                    moved += Store(i, id, tag, Math.Min(n - moved, RoomIn(i, id, tag)), by);
            for (int i = 0; i < _slots.Length && moved < n; i++)
                if (_slots[i].Count <= 0)
                    moved += Store(i, id, tag, Math.Min(n - moved, RoomIn(i, id, tag)), by);
            return moved;
        }

        /// <summary>
        /// Fails without change if the slot holds fewer than n. The taker's share is their credit
        /// capped at n. For a slot of 8 with 3 credited to `by`, taking 5 gives 3 theirs and 2
        /// notTheirs, and a null `by` makes all 5 notTheirs.
        /// </summary>
        public bool Take(int index, int n, string by, out int notTheirs)
        {
            notTheirs = 0;
            if (!Valid(index) || n <= 0 || _slots[index].Count < n) return false;
            int theirs = by != null && _by[index] == by ? Math.Min(n, _deposited[index]) : 0;
            notTheirs = n - theirs;
            Withdraw(index, n, theirs);
            return true;
        }

        /// <summary>
        /// A different item at the target swaps both stacks and their deposit records, but only for
        /// a whole-stack move. An empty or matching target receives n units if it has room, and up
        /// to n credited units travel with them.
        /// </summary>
        public bool Shift(int from, int to, int n)
        {
            if (!Valid(from) || !Valid(to) || from == to || n <= 0) return false;
            if (_slots[from].Count < n) return false;
            var s = _slots[from];
            var occupant = _slots[to];

            if (occupant.Count > 0)
            {
                bool same = occupant.Id == s.Id && occupant.Tag == s.Tag;
                if (!same)
                {
                    if (n != s.Count) return false;

                    _slots[from] = occupant;
                    _slots[to] = s;
                    (_by[from], _by[to]) = (_by[to], _by[from]);
                    (_deposited[from], _deposited[to]) = (_deposited[to], _deposited[from]);
                    _version++;
                    return true;
                }
            }

            if (RoomIn(to, s.Id, s.Tag) < n) return false;

            int theirs = Math.Min(n, _deposited[from]);
            string by = _by[from];
            Withdraw(from, n, theirs);
            // The explicit deposit credits only the carried units. A null depositor leaves the
            // target's own record untouched.
            Store(to, s.Id, s.Tag, n, theirs > 0 ? by : null, theirs);
            return true;
        }

        /// <summary>
        /// Adds untagged units by default, with no depositor credit.
        /// </summary>
        public int Fill(string id, int n, ItemTag tag = default) => Put(id, tag, n, -1, null);
        public void Clear()
        {
            Array.Clear(_slots, 0, _slots.Length);
            Array.Clear(_by, 0, _by.Length);
            Array.Clear(_deposited, 0, _deposited.Length);
            _version++;
        }

        /// <summary>
        /// A fresh slot starts with no depositor. Credit, which defaults to n, is granted only when
        /// the slot has no depositor or the same one. Adding to someone else's stack therefore
        /// earns nothing.
        /// </summary>
        int Store(int slot, string id, ItemTag tag, int n, string by, int deposit = -1)
        {
            if (n <= 0) return 0;
            var s = _slots[slot];
            if (s.Count <= 0)
            {
                s = new ItemStack(id, 0, tag);
                _by[slot] = null;
                _deposited[slot] = 0;
            }
            s.Count += n;
            _slots[slot] = s;

            int credit = deposit < 0 ? n : deposit;
            if (by != null && credit > 0 && (_by[slot] == null || _by[slot] == by))
            {
                _by[slot] = by;
                _deposited[slot] += credit;
            }
            _version++;
            return n;
        }

        /// <summary>
        /// Credit drops by `theirs` and is then capped at the remaining count. With 10 held, 6
        /// credited and 7 taken with 0 theirs, 3 remain and credit becomes min(6,3) = 3. An emptied
        /// slot resets to default, and zero credit clears the depositor.
        /// </summary>
        void Withdraw(int slot, int n, int theirs)
        {
            var s = _slots[slot];
            s.Count -= n;
            _deposited[slot] = Math.Min(Math.Max(0, _deposited[slot] - theirs), Math.Max(0, s.Count));
            if (_deposited[slot] == 0) _by[slot] = null;
            _slots[slot] = s.Count > 0 ? s : default;
            _version++;
        }

        /// <summary>
        /// Writes one entry per slot, with null for empty slots, or an empty array when every slot
        /// is empty. "t", "by"/"mine" and "locked" appear only when the tag is set, credit is
        /// positive and a lock is fitted.
        /// </summary>
        public JObject Snapshot()
        {
            var slots = new JArray();
            bool any = false;
            for (int i = 0; i < _slots.Length; i++)
            {
                var s = _slots[i];
                if (s.Count <= 0) { slots.Add(JValue.CreateNull()); continue; }
                any = true;
                var o = new JObject { ["id"] = s.Id, ["n"] = s.Count };
                if (!s.Tag.IsNone) o["t"] = s.Tag.ToString();
                if (_by[i] != null && _deposited[i] > 0) { o["by"] = _by[i]; o["mine"] = _deposited[i]; }
                slots.Add(o);
            }
            var result = new JObject { ["slots"] = any ? slots : new JArray() };
            if (Lock.Fitted) result["locked"] = Lock.Locked;
            return result;
        }

        /// <summary>
        /// Returns the same data, but with an empty slot list while the lock holds.
        /// </summary>
        public JObject Seen()
        {
            var o = Snapshot();
            if (Lock.Holds) o["slots"] = new JArray();
            return o;
        }

        /// <summary>
        /// Clears first, so unusable data leaves the box empty. Entries past the slot count are
        /// ignored, and stacks load without a cap check. A bad tag format falls back to None, and
        /// credit is capped at the stack size. The locked flag applies only to a fitted lock.
        /// </summary>
        public void Restore(JToken data)
        {
            Clear();
            if (!(data is JObject o)) return;
            if (o["locked"] is JValue lv && lv.Type == JTokenType.Boolean && Lock.Fitted) Lock.Locked = (bool)lv;
            if (!(o["slots"] is JArray arr)) return;
            for (int i = 0; i < arr.Count && i < _slots.Length; i++)
            {
                if (!(arr[i] is JObject so)) continue;
                string id = (string)so["id"];
                int n = (int?)so["n"] ?? 0;
                if (string.IsNullOrEmpty(id) || n <= 0) continue;

                ItemTag tag;
                try { tag = ItemTag.Parse((string)so["t"]); }
                catch (FormatException) { tag = ItemTag.None; }
                _slots[i] = new ItemStack(id, n, tag);

                string by = (string)so["by"];
                int mine = (int?)so["mine"] ?? 0;
                if (!string.IsNullOrEmpty(by) && mine > 0)
                {
                    _by[i] = by;
                    _deposited[i] = Math.Min(mine, n);
                }
            }
            _version++;
        }

        /// <summary>
        /// Compares counts, plus id and tag for occupied slots. Depositors, lock and title are
        /// ignored.
        /// </summary>
        public bool SameAs(StorageModel other)
        {
            if (other == null || other._slots.Length != _slots.Length) return false;
            for (int i = 0; i < _slots.Length; i++)
            {
                var a = _slots[i];
                var b = other._slots[i];
                if (a.Count != b.Count) return false;
                if (a.Count > 0 && (a.Id != b.Id || a.Tag != b.Tag)) return false;
            }
            return true;
        }

        /// <summary>
        /// Empty slots print as "-".
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string>(_slots.Length);
            foreach (var s in _slots) parts.Add(s.Count > 0 ? s.ToString() : "-");
            return string.Join(", ", parts);
        }
    }
}
