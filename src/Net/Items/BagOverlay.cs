using System.Collections.Generic;
using Net.Wire;

namespace Net.Items
{
    // The predictions a held bag shows over the server's model: what the
    // local player's own actions predict of it, until each one settles.
    public sealed class BagOverlay
    {
        struct Pending { public ushort Seq; public ItemKey Key; public int Delta; }

        readonly List<Pending> _pending = new List<Pending>(8);

        public int Count => _pending.Count;

        public void Predict(ushort seq, ItemKey key, int delta)
        {
            // A zero change or an uncatalogued key predicts nothing and is not kept.
            if (delta == 0 || key.IsNone) return;
            _pending.Add(new Pending { Seq = seq, Key = key, Delta = delta });
        }

        // Returns whether anything settled - the caller repaints when it did.
        public bool Settle(ushort seq)
        {
            bool any = false;
            // The walk goes backwards so RemoveAt does not skip entries. Every prediction carrying
            // the seq settles.
            for (int i = _pending.Count - 1; i >= 0; i--)
                if (_pending[i].Seq == seq) { _pending.RemoveAt(i); any = true; }
            return any;
        }

        public void Clear() => _pending.Clear();

        public int DeltaOf(ItemKey key)
        {
            int sum = 0;
            foreach (var p in _pending) if (p.Key == key) sum += p.Delta;
            return sum;
        }

        // The count the player sees: model plus every prediction, clamped.
        public uint Shown(ItemKey key, uint model)
        {
            // uint plus int is computed as long, so a negative total does not wrap. For example,
            // model 3 with pending -5 shows 0.
            long v = model + DeltaOf(key);
            return v <= 0 ? 0u : (v >= uint.MaxValue ? uint.MaxValue : (uint)v);
        }

        // Held in flight out of the bag - a sale awaiting its ruling - reads
        // as gone.
        public bool Dimmed(ItemKey key)
        {
            // Any single negative prediction dims the item, even when the total is positive.
            foreach (var p in _pending) if (p.Key == key && p.Delta < 0) return true;
            return false;
        }

        // Predictions whose item has no model row: one row per distinct key
        // with a positive total.
        public void Ghosts(System.Func<ItemKey, bool> inModel, List<BagDelta> into)
        {
            for (int i = 0; i < _pending.Count; i++)
            {
                var key = _pending[i].Key;
                if (inModel(key)) continue;
                // Only the key's first entry adds a row, so each key appears once; a total of zero
                // or less adds none. Rows are appended, and into is not cleared.
                if (First(key) == i && DeltaOf(key) > 0)
                    into.Add(new BagDelta { Key = key, Count = (uint)DeltaOf(key) });
            }
        }

        int First(ItemKey k)
        {
            for (int i = 0; i < _pending.Count; i++) if (_pending[i].Key == k) return i;
            return -1;
        }
    }
}
