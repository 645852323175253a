using System;
using System.Collections.Generic;

namespace Net.Wire
{
    /// <summary>
    /// One bag of keyed stacks: the rules, with nothing on the wire and no Unity.
    ///
    /// One rule, in two places: a unique instance is one copy (claiming another
    /// of what you have is an add that is refused), any other key stacks up to
    /// <see cref="uint.MaxValue"/>. The server's bag and the client's
    /// truth are both this class, so the prediction in the view cannot disagree
    /// with the server about what fits; the container's own rules
    /// (types, filters, closed levels) stay with their owners.
    ///
    /// Rows keep insertion order: a delta does not reorder them, which is what
    /// keeps a drag on the client where the server will put it.
    /// </summary>
    public sealed class BagModel
    {
        /// <summary>The most rows a whole bag read back may hold.</summary>
        public const int MaxRows = 1024;

        readonly Dictionary<ItemKey, uint> _counts = new Dictionary<ItemKey, uint>();
        readonly List<ItemKey> _order = new List<ItemKey>();
        readonly List<BagDelta> _changes = new List<BagDelta>();
        /// <summary>
        /// This maps a key to the index of its queued delta in _changes, so a key has one delta.
        /// The exception is a removal followed by a re-add, which queues a second delta.
        /// </summary>
        readonly Dictionary<ItemKey, int> _changeAt = new Dictionary<ItemKey, int>();

        /// <summary>
        /// False while a peer mirrors this bag: the deltas it would queue are what
        /// it just replayed.
        /// </summary>
        public bool TrackChanges = true;

        public int Count => _order.Count;

        /// <summary>Rows in display order: each where its first copy was put in.</summary>
        public IReadOnlyList<ItemKey> Order => _order;

        /// <summary>What this bag holds of that key: 0 when it has no row for it.</summary>
        public uint CountOf(ItemKey key) => _counts.TryGetValue(key, out var c) ? c : 0;
        /// <summary>
        /// Asking for 0 is always false.
        /// </summary>
        public bool Has(ItemKey key, uint n = 1) => n > 0 && CountOf(key) >= n;

        /// <summary>Every row of this content together, not one instance.</summary>
        public uint Total(ContentId content)
        {
            uint sum = 0;
            foreach (var key in _order)
                if (key.Content == content) sum += _counts[key];
            return sum;
        }

        public Deny CanAdd(ItemKey key, uint n)
        {
            if (key.IsNone || n == 0) return Deny.Invalid;
            var have = CountOf(key);
            if (key.IsUnique)
                return n == 1 && have == 0 ? Deny.None : Deny.Invalid;

            // This is written as a subtraction so the check itself cannot overflow. For example,
            // have 4294967290 and n 5 reaches uint.MaxValue and fits; n 6 is NoRoom.
            return have <= uint.MaxValue - n ? Deny.None : Deny.NoRoom;
        }

        public Deny Add(ItemKey key, uint n)
        {
            var deny = CanAdd(key, n);
            if (deny != Deny.None) return deny;
            Put(key, CountOf(key) + n);
            return Deny.None;
        }

        public Deny CanRemove(ItemKey key, uint n)
        {
            if (key.IsNone || n == 0) return Deny.Invalid;
            return CountOf(key) >= n ? Deny.None : Deny.Gone;
        }

        public Deny Remove(ItemKey key, uint n)
        {
            var deny = CanRemove(key, n);
            if (deny != Deny.None) return deny;
            Put(key, CountOf(key) - n);
            return Deny.None;
        }

        /// <summary>
        /// A move checks both sides before either side changes: whatever does not
        /// fit is refused and nothing is half done. Over the whole amount or not
        /// at all - a stack never splits here (the model has one count per row).
        /// </summary>
        public Deny MoveTo(BagModel other, ItemKey key, uint n)
        {
            // The source is checked first, so a missing stack reports Gone even when the target
            // would also refuse.
            var deny = CanRemove(key, n);
            if (deny == Deny.None) deny = other.CanAdd(key, n);
            if (deny != Deny.None) return deny;
            // Both bags queue their own delta, if they track changes.
            Put(key, CountOf(key) - n);
            other.Put(key, other.CountOf(key) + n);
            return Deny.None;
        }

        /// <summary>One row of a delta. Unique keys hold one copy whatever the delta says.</summary>
        public void Apply(in BagDelta d)
        {
            if (d.Key.IsNone) return;
            // A delta carries the new count, not a difference; a count of 0 removes the row.
            Put(d.Key, d.Key.IsUnique ? Math.Min(1u, d.Count) : d.Count);
        }

        public void Clear()
        {
            // This walks backwards because each Put to 0 removes the row from _order.
            for (var i = _order.Count - 1; i >= 0; i--) Put(_order[i], 0);
        }

        /// <summary>
        /// Hands over the changes queued since the last drain and forgets them.
        /// Returns how many there were.
        /// </summary>
        public int Drain(List<BagDelta> into)
        {
            // Appends to into; whatever into already held stays.
            into.AddRange(_changes);
            var n = _changes.Count;
            _changes.Clear();
            _changeAt.Clear();
            return n;
        }

        /// <summary>
        /// Sets one row. Moving something into an empty row APPENDS it - there is
        /// no way to ask the server to put a row anywhere - and a row that reaches
        /// zero leaves and with it the place it held.
        ///
        /// A change already queued for the key is overwritten with the new count,
        /// unless it removed the row and the row is back: then a new delta follows
        /// it, so a peer appends the row again as well.
        /// </summary>
        void Put(ItemKey key, uint count)
        {
            var had = _counts.TryGetValue(key, out var was);
            // An unchanged count queues nothing.
            if (had && was == count) return;
            if (count == 0)
            {
                if (!had) return;
                _counts.Remove(key);
                _order.Remove(key);
            }
            else
            {
                if (!had) _order.Add(key);
                _counts[key] = count;
            }

            if (!TrackChanges) return;
            // A removal that was queued and is followed by a re-add keeps its delta, and the new
            // count is appended after it. For example, [A:3], then remove, gives [A:0]; then add 2
            // gives [A:0, A:2]. A peer then drops A and appends it at the end, as here.
            if (_changeAt.TryGetValue(key, out var i) && (_changes[i].Count != 0 || count == 0))
            {
                _changes[i] = new BagDelta { Key = key, Count = count };
                return;
            }
            _changeAt[key] = _changes.Count;
            _changes.Add(new BagDelta { Key = key, Count = count });
        }

        /// <summary>For a save: the whole bag, in the order it shows.</summary>
        public void WriteFull(BitWriter w)
        {
            w.VarU((uint)_order.Count);
            foreach (var key in _order)
            {
                key.Write(w);
                w.VarU(_counts[key]);
            }
        }

        public void ReadFull(ref BitReader r)
        {
            var rows = r.VarU();
            if (rows > MaxRows) throw new WireException("Bag with " + rows + " rows");
            // With TrackChanges on, clearing queues a 0 delta for every old row.
            Clear();
            for (var i = 0; i < (long)rows; i++)
            {
                var key = ItemKey.Read(ref r);
                var count = r.VarU();
                // Zero counts, repeated keys and a unique row counted other than 1 are all
                // refused.
                if (count == 0 || CountOf(key) != 0 || key.IsUnique && count != 1)
                    throw new WireException("Bad bag row " + key);
                Put(key, count);
            }
        }

        /// <summary>A delta is pure data - no view - so it can sit in a packet being replayed.</summary>
        public static void WriteDelta(BitWriter w, in BagDelta d)
        {
            d.Key.Write(w);
            w.VarU(d.Count);
        }

        /// <summary>One delta; a unique instance counted more than once is refused.</summary>
        public static BagDelta ReadDelta(ref BitReader r)
        {
            var d = new BagDelta { Key = ItemKey.Read(ref r), Count = r.VarU() };
            // A count of 0 passes: it is a removal.
            return d.Key.IsUnique && d.Count > 1 ? throw new WireException("An instance counted " + d.Count) : d;
        }

        public bool SameAs(BagModel other)
        {
            // Order counts too: the same rows in another order are not the same.
            if (other == null || other._order.Count != _order.Count) return false;
            for (var i = 0; i < _order.Count; i++)
                if (_order[i] != other._order[i] || _counts[_order[i]] != other._counts[_order[i]])
                    return false;
            return true;
        }
    }
}
