using System;

namespace Net.Wire.Sim
{
    /// <summary>
    /// The server's estimate of one player's input-clock offset: the client's 16-bit
    /// millisecond clock is unwrapped, and a ring of offset samples between arrival
    /// ticks and that clock keeps a running mean.
    /// </summary>
    public sealed class SimOwnerClock
    {
        readonly double[] _ring;
        int _count, _next;
        double _sum;
        bool _has;
        ushort _lastMs;
        double _ms;

        public SimOwnerClock(int window = 50)
        {
            // The window is clamped to at least 1, so the ring modulo in Note never divides by
            // zero.
            _ring = new double[Math.Max(1, window)];
        }

        /// <summary>The unwrapped client time, in seconds.</summary>
        public double ClientSeconds => _ms / 1000.0;

        public bool HasSample => _count > 0;

        public double MeanOffsetTicks => _count == 0 ? 0 : _sum / _count;

        /// <summary>Note one packet: its raw clock and its arrival tick. Returns the
        /// client clock expressed in ticks.</summary>
        public double Note(ushort clientMs, double arrivalTick, int tickHz)
        {
            if (!_has)
            {
                _has = true;
                double arrivalMs = arrivalTick / tickHz * 1000.0;
                // The first packet picks the 65536 ms wrap nearest the arrival time. For example,
                // arrival 70000 ms and clientMs 4500 give round(65500/65536) = 1, so 70036.
                _ms = clientMs + 65536.0 * Math.Round((arrivalMs - clientMs) / 65536.0);
            }
            else _ms += (short)(clientMs - _lastMs); // signed U16: wraps survive
            _lastMs = clientMs;

            // Despite its name, this value is in ticks: at 50 Hz, 1000 ms becomes 50 ticks.
            double serverMs = _ms / 1000.0 * tickHz;
            double offset = arrivalTick - serverMs;
            // Once the ring is full, the evicted sample is subtracted first, so _sum always covers
            // exactly _count samples.
            if (_count == _ring.Length) _sum -= _ring[_next];
            else _count++;
            _ring[_next] = offset;
            _sum += offset;
            _next = (_next + 1) % _ring.Length;
            return serverMs;
        }
    }
}
