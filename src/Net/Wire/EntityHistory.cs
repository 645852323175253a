using System;

namespace Net.Wire
{
    /// <summary>
    /// Per entity, indexed by sequence number.
    /// </summary>
    public sealed class EntityHistory
    {
        public const int Size = 64;

        readonly long[] _seq = new long[Size];
        readonly bool[] _valid = new bool[Size];
        readonly EntityState[] _states = new EntityState[Size];

        bool _any;
        long _newest;
        public bool Any => _any;
        public long NewestSeq => _newest;

        public void Clear()
        {
            // Only the flags are cleared; old states stay in the array but TryGet cannot reach
            // them.
            Array.Clear(_valid, 0, Size);
            _any = false;
            _newest = 0;
        }

        // A slot is reused every Size sequences: once it holds a newer
        // sequence, TryGet reports a miss for the older one.
        public void Put(long seq, in EntityState s)
        {
            // Size is a power of two, so the mask gives 0 to 63 even for a negative seq.
            int i = (int)(seq & (Size - 1));
            // Never move a slot backwards
            if (_valid[i] && _seq[i] > seq)
                return;

            _seq[i] = seq;
            _valid[i] = true;
            _states[i] = s;
            // NewestSeq only rises; a late Put of an older sequence does not lower it.
            if (!_any || seq > _newest)
                _newest = seq;
            _any = true;
        }

        public bool TryGet(long seq, out EntityState s)
        {
            int i = (int)(seq & (Size - 1));
            if (_valid[i] && _seq[i] == seq)
            {
                s = _states[i];
                return true;
            }
            s = default;
            return false;
        }
    }
}
