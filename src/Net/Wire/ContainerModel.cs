using System;
using System.Collections.Generic;

namespace Net.Wire
{
    /// <summary>
    /// A container's slots. Validation lives here: a full slot refuses, a slot holding a
    /// different item refuses, a unique never stacks. Each slot remembers who deposited into it
    /// and how much of it is still their credit.
    /// </summary>
    public sealed class ContainerModel
    {
        public const float CloseDistance = 3f;

        public const int MaxSlots = 256;

        readonly ContainerSlot[] _slots;
        readonly bool[] _changed;   // index parallel to `_slots`
        public ContainerOwner Owner;
        public WorldKey Lock;
        readonly List<ulong> _viewers = new List<ulong>(4);
        readonly List<ContainerDelta> _changes = new List<ContainerDelta>();

        public ContainerModel(int slots)
        {
            // Capacity must be 1 to MaxSlots. ReadDelta bounds slot indices by MaxSlots, not by
            // this container's capacity.
            if (slots <= 0 || slots > MaxSlots) throw new ArgumentOutOfRangeException(nameof(slots), $"1 to {MaxSlots} slots");
            _slots = new ContainerSlot[slots];
            _changed = new bool[slots];
        }

        /// <summary>Whether mutations are marked for the next drain.</summary>
        public bool TrackChanges = true;

        public int Capacity => _slots.Length;
        public ContainerSlot this[int slot] => _slots[slot];
        public bool IsEmpty
        {
            get
            {
                foreach (var s in _slots) if (!s.IsEmpty) return false;
                return true;
            }
        }

        /// <summary>How many of `key` the container holds over all its slots.</summary>
        public uint CountOf(ItemKey key)
        {
            uint n = 0;
            foreach (var s in _slots) if (s.Key == key) n += s.Count;
            return n;
        }
        public IReadOnlyList<ulong> Viewers => _viewers;
        public bool IsViewer(ulong peer) => _viewers.Contains(peer);
        /// <summary>
        /// Returns false for a peer already viewing, so the viewer list never holds a peer twice.
        /// </summary>
        public bool Open(ulong peer)
        {
            if (_viewers.Contains(peer)) return false;
            _viewers.Add(peer);
            return true;
        }
        public bool Close(ulong peer) => _viewers.Remove(peer);
        /// <summary>
        /// Closes only when strictly beyond CloseDistance. A peer at exactly 3 stays open, and a
        /// peer that was not viewing returns false.
        /// </summary>
        public bool CloseIfFar(ulong peer, float distance) => distance > CloseDistance && Close(peer);

        public Deny CanAdd(ItemKey key, uint n, int slot) => Fit(key, n, slot, out _);

        public Deny Add(ItemKey key, uint n, int slot = -1, string by = null)
        {
            var d = Fit(key, n, slot, out var at); if (d != Deny.None) return d;
            Store(at, key, n, by);
            return Deny.None;
        }
        public Deny Remove(int slot, uint n)
        {
            if (!Valid(slot) || n == 0) return Deny.Invalid;
            if (_slots[slot].Count < n) return Deny.Gone;
            Withdraw(slot, n);
            return Deny.None;
        }

        /// <summary>
        /// A deposit from the bag. Atomic: nothing moves unless the bag holds the items and the
        /// container has room. `by` is the depositor credited for the items.
        /// </summary>
        public Deny Put(BagModel bag, ItemKey key, uint n, int slot, string by)
        {
            // Both checks run before either side changes. The bag loses items only when the
            // container is known to take them.
            var d = bag.CanRemove(key, n); if (d != Deny.None) return d;
            d = Fit(key, n, slot, out var at); if (d != Deny.None) return d;
            bag.Remove(key, n);
            Store(at, key, n, by);
            return Deny.None;
        }

        /// <summary>
        /// A withdrawal into the bag. `notTheirs` is how much of what was taken was not the
        /// taker's own deposit.
        /// </summary>
        public Deny Take(BagModel bag, int slot, uint n, string by, out uint notTheirs)
        {
            notTheirs = 0;
            if (!Valid(slot) || n == 0) return Deny.Invalid;
            var s = _slots[slot];
            if (s.Count < n) return Deny.Gone;
            var d = bag.CanAdd(s.Key, n); if (d != Deny.None) return d;
            // Credit comes back only to the slot's own depositor. Example: 10 items, 4 credited to
            // "a"; "a" takes 6, so back is 4 and notTheirs is 2. Anyone else taking 6 gets
            // notTheirs 6.
            var back = by != null && s.Depositor == by ? Math.Min(n, s.Deposited) : 0;
            notTheirs = n - back;
            bag.Add(s.Key, n);
            Withdraw(slot, n, back);
            return Deny.None;
        }

        /// <summary>
        /// An open box reordered: <paramref name="n"/> out of one slot into a compatible one. The
        /// deposit credit moves with the items.
        /// </summary>
        public Deny Move(int from, int to, uint n)
        {
            if (!Valid(from) || !Valid(to) || from == to || n == 0) return Deny.Invalid;
            var s = _slots[from];
            if (s.Count < n) return Deny.Gone;
            var d = Fit(s.Key, n, to, out _); if (d != Deny.None) return d;
            // `s` is a copy taken before Withdraw resets the slot, so its Depositor is still
            // readable for Store. Example: 5 items with 3 credited; moving 4 carries 3 credit and
            // leaves the source with none.
            var credit = Math.Min(n, s.Deposited);
            Withdraw(from, n, credit);
            // Credit is passed explicitly so the default "credit all n" never applies here. If the
            // target has another depositor, the carried credit is dropped.
            Store(to, s.Key, n, credit > 0 ? s.Depositor : null, credit);
            return Deny.None;
        }

        // ---------- server-side mutators ----------

        /// <summary>
        /// A change replayed from the wire, written exactly as it came.
        /// </summary>
        public void Apply(in ContainerDelta d)
        {
            if (!Valid(d.Slot)) return;
            // The wire carries only key and count, so a replayed slot has no depositor. A zero
            // count or a None key both empty the slot.
            _slots[d.Slot] = d.Count == 0 || d.Key.IsNone ? default : new ContainerSlot { Key = d.Key, Count = d.Count };
            Changed(d.Slot);
        }
        public void Clear()
        {
            // Only slots that held something are marked, so the next drain reports each removal
            // once.
            for (int i = 0; i < _slots.Length; i++)
                if (!_slots[i].IsEmpty) { _slots[i] = default; Changed(i); }
        }

        /// <summary>
        /// The net change since the last drain: one entry per slot that changed, no matter how
        /// many times it got there.
        /// </summary>
        public int Drain(List<ContainerDelta> into)
        {
            // Emits in slot order with the slot's current state. A slot changed and then changed
            // back still produces an entry.
            int n = 0;
            for (int i = 0; i < _slots.Length; i++)
            {
                if (!_changed[i]) continue;
                _changed[i] = false;
                into.Add(new ContainerDelta { Slot = i, Key = _slots[i].Key, Count = _slots[i].Count });
                n++;
            }
            return n;
        }

        // ---------- internals ----------

        bool Valid(int slot) => slot >= 0 && slot < _slots.Length;

        /// <summary>Where `n` of `key` would land, without landing anything.</summary>
        Deny Fit(ItemKey key, uint n, int slot, out int at)
        {
            at = -1;
            // Zero counts, None keys and any unique count other than 1 are refused before looking
            // at slots.
            if (key.IsNone || n == 0 || (key.IsUnique && n != 1)) return Deny.Invalid;
            if (slot >= 0)
            {
                if (!Valid(slot)) return Deny.Invalid;
                if (!Fits(slot, key, n)) return Deny.NoRoom;
                at = slot;
                return Deny.None;
            }
            // -1 asks for a search; any other negative slot is invalid.
            if (slot != -1) return Deny.Invalid;
            // Uniques never share a slot, so their search skips the stacking pass.
            if (!key.IsUnique)
                for (int i = 0; i < _slots.Length; i++)
                    if (_slots[i].Key == key && !_slots[i].IsEmpty && Fits(i, key, n)) { at = i; return Deny.None; }
            // Second pass: the first empty slot, in index order.
            for (int i = 0; i < _slots.Length; i++)
                if (_slots[i].IsEmpty) { at = i; return Deny.None; }
            return Deny.NoRoom;
        }

        bool Fits(int slot, ItemKey key, uint n)
        {
            var s = _slots[slot];
            // The count must stay within uint: a slot at uint.MaxValue - n + 1 refuses n more. A
            // unique fits only an empty slot.
            return s.IsEmpty || (!key.IsUnique && s.Key == key && s.Count <= uint.MaxValue - n);
        }

        /// <summary>
        /// Adds `n` of `key` to a slot and credits `by` with `deposit` (the whole `n` when left
        /// at its default), unless the slot already belongs to another depositor.
        /// </summary>
        void Store(int slot, ItemKey key, uint n, string by, uint deposit = uint.MaxValue)
        {
            var s = _slots[slot];
            // uint.MaxValue marks "credit the whole n", so an explicit credit of exactly
            // uint.MaxValue cannot be expressed.
            uint credit = deposit == uint.MaxValue ? n : deposit;
            if (s.IsEmpty) s = new ContainerSlot { Key = key };
            s.Count += n;
            // A slot already credited to someone else keeps its depositor. The new items count but
            // credit nobody.
            if (by != null && credit > 0 && (s.Depositor == null || s.Depositor == by))
            {
                s.Depositor = by;
                s.Deposited += credit;
            }
            _slots[slot] = s;
            Changed(slot);
        }

        /// <summary>
        /// The shared withdraw: knock the items off the slot, reduce the deposit credit by the
        /// depositor's share, and empty a slot that hits zero.
        /// </summary>
        void Withdraw(int slot, uint n, uint theirs = 0)
        {
            var s = _slots[slot];
            s.Count -= n;
            // Credit is reduced without underflow, then capped at the remaining count. Example: 5
            // items all credited; a stranger takes 3, leaving credit min(5, 2) = 2.
            s.Deposited = s.Deposited > theirs ? s.Deposited - theirs : 0;
            s.Deposited = Math.Min(s.Deposited, s.Count);
            if (s.Deposited == 0) s.Depositor = null;
            // A slot at zero becomes default, dropping key, credit and depositor together.
            _slots[slot] = s.Count > 0 ? s : default;
            Changed(slot);
        }

        /// <summary>Mark a slot for the next drain.</summary>
        void Changed(int slot) { if (TrackChanges) _changed[slot] = true; }

        // ---------- wire form ----------

        /// <summary>
        /// The whole container: capacity, then the filled slots only.
        /// </summary>
        public void WriteFull(BitWriter w)
        {
            // Layout: capacity, filled count, then index, key and count for each filled slot in
            // ascending index. ReadFull relies on that order.
            w.VarU((uint)_slots.Length);
            int filled = 0;
            foreach (var s in _slots) if (!s.IsEmpty) filled++;
            w.VarU((uint)filled);
            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i].IsEmpty) continue;
                w.VarU((uint)i);
                _slots[i].Key.Write(w);
                w.VarU(_slots[i].Count);
            }
        }

        public void ReadFull(ref BitReader r)
        {
            uint cap = r.VarU();
            // The capacity on the wire must match the model already built; checked before
            // `Clear` so a bad packet leaves the replica standing.
            if (cap != (uint)_slots.Length)
                throw new WireException($"Container of {cap} slots read into {_slots.Length}");
            uint filled = r.VarU();
            if (filled > cap) throw new WireException("Container with " + filled + " filled slots of " + cap);
            // Clear marks every previously filled slot, so a drain after a full read also reports
            // slots that were emptied.
            Clear();
            int last = -1;
            for (uint i = 0; i < filled; i++)
            {
                uint slot = r.VarU();
                // Indices must strictly ascend. That refuses duplicates, and `last` starting at -1
                // lets slot 0 come first.
                if (slot >= cap || (int)slot <= last) throw new WireException("Container slot " + slot + " out of order");
                last = (int)slot;
                var key = ItemKey.Read(ref r);
                uint count = r.VarU();
                if (count == 0 || (key.IsUnique && count != 1)) throw new WireException("Bad container slot " + slot);
                _slots[slot] = new ContainerSlot { Key = key, Count = count };
                Changed((int)slot);
            }
        }

        public static void WriteDelta(BitWriter w, in ContainerDelta d)
        {
            w.VarU((uint)d.Slot);
            // An empty slot travels as its index plus a false bit.
            bool filled = d.Count > 0 && !d.Key.IsNone;
            w.Bool(filled);
            if (!filled) return;
            d.Key.Write(w);
            w.VarU(d.Count);
        }

        public static ContainerDelta ReadDelta(ref BitReader r)
        {
            uint slot = r.VarU();
            if (slot >= MaxSlots) throw new WireException("Container slot " + slot);
            var d = new ContainerDelta { Slot = (int)slot };
            if (!r.Bool()) return d;
            d.Key = ItemKey.Read(ref r);
            d.Count = r.VarU();
            if (d.Count == 0 || (d.Key.IsUnique && d.Count != 1)) throw new WireException("Bad container delta for slot " + slot);
            return d;
        }

        public bool SameAs(ContainerModel other)
        {
            // Compares key and count only. Depositors, credit and viewers are ignored.
            if (other == null || other._slots.Length != _slots.Length) return false;
            for (int i = 0; i < _slots.Length; i++)
                if (_slots[i].Key != other._slots[i].Key || _slots[i].Count != other._slots[i].Count) return false;
            return true;
        }
    }
}
