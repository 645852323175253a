using System;
using System.Collections.Generic;

namespace Net.Wire
{
    /// <summary>
    /// What the server believes each player has, kept per slot.
    ///
    /// Every packet sent records the state of each entity it carried.
    /// An ack then makes those states the baseline that later packets
    /// may be encoded against. A view belongs to a slot and carries an
    /// epoch, so an ack for a packet sent to an earlier occupant of the
    /// slot is never adopted.
    /// </summary>
    public sealed class ServerBaselines
    {
        readonly int[] _viewOf;                 // per-slot: index into the pool, or -1
        BaselineView[] _views = new BaselineView[64];

        public ServerBaselines(int maxSlots, int history = 64)
        {
            if (maxSlots <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxSlots));
            // A power of two no larger than 64 divides 65536, so seq & mask picks the same ring
            // slot for a sequence before and after the 16-bit wrap.
            if (history < 2 || history > 64 || (history & (history - 1)) != 0)
                throw new ArgumentOutOfRangeException(nameof(history), "a power of two from 2 to 64");

            _viewOf = new int[maxSlots];
            for (int i = 0; i < maxSlots; i++)
                _viewOf[i] = -1;
            _sent = new SentPacket[history];
            for (int i = 0; i < history; i++)
                _sent[i] = new SentPacket();
            _historyMask = history - 1;
        }

        int _count;
        public int Count => _count;
        public int History => _sent.Length;
        /// <summary>
        /// A ref taken here is only good until the next Enter or Leave: Enter may resize into a new
        /// array, and Leave moves the last view into a freed index.
        /// </summary>
        public ref BaselineView this[int index] => ref _views[index];

        // Index into the pool, or -1.
        public int IndexOf(int slot)
        {
            if (slot < 0 || slot >= _viewOf.Length)
                return -1;
            return _viewOf[slot];
        }

        public bool Has(int slot) => IndexOf(slot) >= 0;

        // Join with no baseline of any kind, so the first send goes out
        // absolute. The epoch tells this view apart from earlier views
        // of the same slot.
        int _epochs;
        /// <summary>
        /// A slot that already has a view keeps it, with its old id and epoch. An out-of-range slot
        /// throws here, unlike IndexOf.
        /// </summary>
        public int Enter(int slot, uint id)
        {
            if (_viewOf[slot] >= 0)
                return _viewOf[slot];

            // The pool doubles, so growing from 64 to 128 views happens once and never shrinks.
            if (_count == _views.Length)
                Array.Resize(ref _views, _views.Length << 1);

            int i = _count++;
            _views[i] = new BaselineView
            {
                Slot = slot,
                Id = id,
                Epoch = ++_epochs,
                Accum = 1f,
            };
            _viewOf[slot] = i;
            return i;
        }

        // Swap-last, updating the index of the view that moves.
        public void Leave(int slot)
        {
            int i = IndexOf(slot);
            if (i < 0)
                return;
            // The moved view's slot must be pointed at its new index, or IndexOf would return an
            // index at or past Count.
            int last = --_count;
            if (i != last)
            {
                _views[i] = _views[last];
                _viewOf[_views[i].Slot] = i;
            }
            _views[last] = default;
            _viewOf[slot] = -1;
        }

        // Forget every view and every packet sent.
        public void Clear()
        {
            for (int i = 0; i < _count; i++)
                _viewOf[_views[i].Slot] = -1;
            _count = 0;
            // Old packets are invalidated so late acks return 0. _begun, _newestFull and _epochs
            // are kept, so Unwrap and epochs carry on across a Clear.
            foreach (var p in _sent)
            {
                p.Valid = false;
                p.Records.Clear();
            }
            _current = null;
        }

        long _newestFull;
        bool _begun;

        // Lift a sequence number out of its mod 65536 window.
        public long Unwrap(ushort seq)
        {
            // Before the first BeginPacket there is nothing to unwrap against, so the raw sequence
            // is used.
            if (!_begun)
                return seq;
            return _newestFull + Seq.Diff(seq, (ushort)_newestFull);
        }

        // The last History packets sent, by sequence.
        readonly SentPacket[] _sent;
        readonly int _historyMask;
        SentPacket _current;

        // Whether a packet with this sequence may be encoded against the
        // view's acked state, and how many packets back that state is.
        public bool BaselineFor(int index, ushort seq, out int baseAge)
        {
            ref BaselineView view = ref _views[index];
            baseAge = 0;
            if (!view.HasAcked)
                return false;

            long age = Unwrap(seq) - view.AckedFull;
            // Age 0 or less means the ack is not older than this packet. With History 64, a
            // baseline acked at full 100 serves packets 101 to 163.
            if (age < 1 || age > _historyMask)
                return false;

            baseAge = (int)age;
            return true;
        }

        public void BeginPacket(ushort seq)
        {
            long full = Unwrap(seq);
            // The newest full sequence only moves forward; beginning an older sequence does not
            // pull it back.
            if (!_begun || full > _newestFull)
                _newestFull = full;
            _begun = true;

            // This reuses the slot of the packet History sequences earlier. Its records are lost,
            // and an ack for it then returns 0 because Seq no longer matches.
            _current = _sent[seq & _historyMask];
            _current.Seq = seq;
            _current.Full = full;
            _current.Valid = true;
            _current.Acked = false;
            _current.Records.Clear();
        }

        // One call per entity the packet contains - new ones included.
        public void Sent(int index, in EntityState state)
        {
            if (_current == null)
                throw new InvalidOperationException("BeginPacket first");

            ref BaselineView view = ref _views[index];

            // Full: grow every packet's list together.
            if (_current.Records.Count == _current.Records.Capacity)
            {
                // Every list in the ring is raised to the same capacity, at least 32, so no list
                // has to grow again when its turn comes round.
                int cap = Math.Max(32, _current.Records.Capacity * 2);
                foreach (var p in _sent)
                    if (p.Records.Capacity < cap)
                        p.Records.Capacity = cap;
            }

            _current.Records.Add(new SentRecord
            {
                Slot = view.Slot, Id = view.Id, Epoch = view.Epoch, State = state,
            });

            // LastChangeFull moves on the first send and whenever ExactDiff is nonzero, so
            // resending an unchanged state leaves it alone.
            if (!view.HasSent || StateCodec.ExactDiff(in state, in view.LastSent) != 0)
                view.LastChangeFull = _current.Full;
            view.HasSent = true;
            view.LastSentFull = _current.Full;
            view.LastSent = state;
        }

        // Adopts the packet's states as the acked baselines of the views
        // they were sent to; returns how many views advanced.
        public int Ack(ushort seq)
        {
            SentPacket p = _sent[seq & _historyMask];
            // A wrong Seq means the slot was reused by a newer packet; an Acked packet is a
            // duplicate ack. Both adopt nothing.
            if (!p.Valid || p.Seq != seq || p.Acked)
                return 0;
            p.Acked = true;

            int adopted = 0;
            for (int i = 0; i < p.Records.Count; i++)
            {
                SentRecord r = p.Records[i];
                int index = IndexOf(r.Slot);
                if (index < 0)
                    continue;

                ref BaselineView view = ref _views[index];
                // A view that left and re-entered gets a new epoch, so a record sent to the
                // earlier occupant never becomes its baseline.
                if (view.Id != r.Id || view.Epoch != r.Epoch)
                    continue;

                // Already advanced by the ack of a newer packet
                if (view.HasAcked && p.Full <= view.AckedFull)
                    continue;

                view.Acked = r.State;
                view.AckedSeq = seq;
                view.AckedFull = p.Full;
                view.HasAcked = true;
                adopted++;
            }
            return adopted;
        }

        // How many records this packet carried, 0 if unknown.
        public int RecordsIn(ushort seq)
        {
            SentPacket p = _sent[seq & _historyMask];
            return p.Valid && p.Seq == seq ? p.Records.Count : 0;
        }

        sealed class SentPacket
        {
            public ushort Seq;
            public long Full;
            public bool Valid;
            public bool Acked;
            public readonly List<SentRecord> Records = new(32);
        }

        struct SentRecord
        {
            public int Slot;
            public uint Id;
            public int Epoch;
            public EntityState State;
        }
    }
}
