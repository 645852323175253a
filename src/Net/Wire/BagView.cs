using System;
using System.Collections.Generic;

namespace Net.Wire
{
    /// <summary>
    /// What a bag should SHOW, given the model and the edits whose answer is
    /// still in the air. The model never shows a prediction and the prediction
    /// never writes into the model: the server's answer replaces the model at
    /// the seam, and the edits still ahead land after it - the one order that
    /// shows what the player expects.
    ///
    /// An edit is remembered against the packet that carries it, and settled
    /// when that packet comes back out of the reliable stream - in order, so
    /// by then the delta of the edit itself has been replayed into the model.
    ///
    /// Unity-free: the game marks the slots, the model does no window.
    /// </summary>
    public sealed class BagView
    {
        readonly BagModel _model;
        readonly List<Pending> _pending = new List<Pending>();

        public BagView(BagModel model) => _model = model ?? throw new ArgumentNullException(nameof(model));

        public BagModel Model => _model;
        public int PendingCount => _pending.Count;

        /// <summary>An edit of this bag was sent in packet <paramref name="seq"/>.</summary>
        public void Predict(ushort seq, ItemKey key, int delta)
        {
            // A zero delta or a key without content is never remembered.
            if (delta != 0 && !key.IsNone) _pending.Add(new Pending { Seq = seq, Key = key, Delta = delta });
        }

        /// <summary>Packet <paramref name="seq"/> answered: its edits no longer need a prediction.</summary>
        public void Settle(ushort seq)
        {
            // Every edit sent in that packet settles together. The walk runs backwards so removals
            // do not skip entries.
            for (var i = _pending.Count - 1; i >= 0; i--)
                if (_pending[i].Seq == seq) _pending.RemoveAt(i);
        }

        public uint CountOf(ItemKey key)
        {
            // The sum is kept in a long so pending removals can go below zero before the clamp.
            // For example, model 3 with a pending -5 shows 0.
            long v = _model.CountOf(key);
            foreach (var p in _pending)
                if (p.Key == key) v += p.Delta;
            return v <= 0 ? 0u : v > uint.MaxValue ? uint.MaxValue : (uint)v;
        }

        public bool Dimmed(ItemKey key)
        {
            foreach (var p in _pending)
                if (p.Key == key && p.Delta < 0) return true;
            return false;
        }

        public void Rows(List<BagRow> into)
        {
            foreach (var key in _model.Order)
                into.Add(new BagRow { Key = key, Count = CountOf(key), Dimmed = Dimmed(key) });
            // A key the model does not have yet shows as a ghost row after the
            // model's own rows, once, until its delta arrives.
            for (var i = 0; i < _pending.Count; i++)
            {
                var key = _pending[i].Key;
                // A ghost is shown once, at its first pending edit, and only while the model lacks
                // the key. After that the model's own row shows it.
                if (_model.CountOf(key) != 0 || FirstPending(key) != i) continue;
                var count = CountOf(key);
                // A ghost whose predicted count is 0 is left out.
                if (count > 0) into.Add(new BagRow { Key = key, Count = count, Ghost = true });
            }
        }

        int FirstPending(ItemKey k)
        {
            for (var i = 0; i < _pending.Count; i++) if (_pending[i].Key == k) return i;
            return -1;
        }

        struct Pending
        {
            public ushort Seq;
            public ItemKey Key;
            public int Delta;
        }
    }
}
