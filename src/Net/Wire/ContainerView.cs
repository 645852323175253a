using System;
using System.Collections.Generic;

namespace Net.Wire
{
    /// <summary>
    /// What the panel draws: the confirmed slots with this client's own unconfirmed edits
    /// laid over them.
    /// </summary>
    public sealed class ContainerView
    {
        /// <summary>
        /// Delta is signed: positive for a predicted deposit, negative for a predicted take.
        /// </summary>
        struct Pending { public ushort Seq; public int Slot; public ItemKey Key; public int Delta; }

        readonly ContainerModel _model;
        readonly List<Pending> _pending = new List<Pending>();

        public ContainerView(ContainerModel model) =>
            _model = model ?? throw new ArgumentNullException(nameof(model));

        public ContainerModel Model => _model;
        public int PendingCount => _pending.Count;

        public void Predict(ushort seq, int slot, ItemKey key, int delta)
        {
            // Zero deltas and slots outside the model are never queued.
            if (delta == 0 || slot < 0 || slot >= _model.Capacity) return;
            _pending.Add(new Pending { Seq = seq, Slot = slot, Key = key, Delta = delta });
        }
        public void Settle(ushort seq)
        {
            // Removes every edit with this sequence. Walking backwards keeps indices valid across
            // RemoveAt.
            for (int i = _pending.Count - 1; i >= 0; i--)
                if (_pending[i].Seq == seq)
                    _pending.RemoveAt(i);
        }

        /// <summary>
        /// What `slot` shows: "ghost" is a predicted deposit into a slot that is confirmed
        /// empty, "dimmed" is a take not yet confirmed.
        /// </summary>
        public ContainerSlot Slot(int slot, out bool ghost, out bool dimmed)
        {
            var c = _model[slot];
            // A long sum cannot wrap when takes exceed the count. It is clamped back into uint on
            // return.
            long count = c.Count;
            var key = c.Key;
            dimmed = false;
            foreach (var p in _pending) if (p.Slot == slot)
            {
                // A deposit into an empty slot takes the predicted item's key.
                if (c.IsEmpty && p.Delta > 0)
                    key = p.Key;
                // Edits for a different key than the one shown leave the count alone.
                if (p.Key != key) continue;
                count += p.Delta;
                dimmed |= p.Delta < 0;
            }
            ghost = c.IsEmpty && count > 0;
            return count > 0
                ? new ContainerSlot { Key = key, Count = (uint)Math.Min(count, uint.MaxValue) }
                : default;
        }
    }
}
