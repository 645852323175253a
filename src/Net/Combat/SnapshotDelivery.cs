/*
 * Estimates snapshot loss from sequence numbers over the newest 128 sequences. A ring of seen
 * flags advances as newer sequences arrive, late ones fill their old slot, and GapPercent counts
 * unseen slots within the tracked span.
 */
using System;
using Net.Wire;

namespace Net.Combat
{
    /// <summary>Remote gaps are inferred from authoritative snapshot sequences; 0% until two snapshots exist.</summary>
    public sealed class SnapshotDelivery
    {
        private const int Window = 128;
        private readonly bool[] _seen = new bool[Window];
        private bool _started; private ushort _latest; private int _span; private int _head;

        public void Observe(ushort seq)
        {
            if (!_started) { _started = true; _latest = seq; _span = 1; _seen[0] = true; return; }
            int delta = Seq.Diff(seq, _latest);
            if (delta > 0)
            {
                // Each skipped sequence gets an unseen slot; a jump of 128 or more wipes the whole
                // window.
                for (int i = 0; i < Math.Min(delta, Window); i++) { _head = (_head + 1) % Window; _seen[_head] = false; }
                _span = Math.Min(Window, _span + delta); _latest = seq; _seen[_head] = true;
            }
            else if (-delta < _span) _seen[(_head + delta + Window) % Window] = true;
        }
        public float GapPercent
        {
            // Sequences 1, 2 and 4 give span 4 with 3 seen, so 25%.
            get { int got = 0; for (int i = 0; i < _span; i++) if (_seen[(_head - i + Window) % Window]) got++; return _span <= 0 ? 0f : 100f * (_span - got) / _span; }
        }
    }
}
