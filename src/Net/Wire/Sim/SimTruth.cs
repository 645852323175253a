using System;
using UnityEngine;

namespace Net.Wire.Sim
{
    /// <summary>
    /// A per-slot position history: the same slot's truth over time, kept in a ring of
    /// samples so a consumer can read the truth that corresponds to its own simulated
    /// instant rather than only the newest position.
    /// </summary>
    public sealed class SimTruth
    {
        /// <summary>
        /// 128 samples per slot. At the default 25 Hz with one sample per tick, that is about 5.1 s
        /// of history.
        /// </summary>
        public const int Ring = 128;
        readonly uint[] _id;
        readonly int[] _count, _next;
        readonly double[] _lastJump;
        readonly double[] _tick;
        readonly Vector2[] _pos, _vel;
        readonly bool[] _jump;
        readonly int _tickHz;

        public SimTruth(int slots, int tickHz = 25)
        {
            if (tickHz <= 0) throw new ArgumentOutOfRangeException(nameof(tickHz));
            _tickHz = tickHz;
            _id = new uint[slots];
            _count = new int[slots];
            _next = new int[slots];
            _lastJump = new double[slots];
            // These are flat arrays. Slot s owns entries s*Ring through s*Ring+Ring-1.
            _tick = new double[slots * Ring];
            _pos = new Vector2[slots * Ring];
            _vel = new Vector2[slots * Ring];
            _jump = new bool[slots * Ring];
            // NegativeInfinity means "no teleport yet", so it compares as older than any real
            // tick.
            for (int i = 0; i < slots; i++) _lastJump[i] = double.NegativeInfinity;
        }

        public int Slots => _id.Length;
        public uint IdOf(int slot) => _id[slot];

        public void Reset(int slot, uint id)
        {
            _id[slot] = id;
            // The old samples are left in place. A count of 0 makes them unreachable.
            _count[slot] = 0;
            _next[slot] = 0;
            _lastJump[slot] = double.NegativeInfinity;
        }

        public void Add(int slot, double tick, Vector2 pos, Vector2 vel, bool jump)
        {
            int count = _count[slot];
            if (count > 0)
            {
                // Adding Ring keeps the modulo non-negative when _next is 0.
                int head = slot * Ring + ((_next[slot] - 1 + Ring) % Ring);
                // Never replace a newer sample with an older one.
                if (tick < _tick[head]) return;
                // A repeat tick overwrites the newest sample in place. The jump flag is ORed so a
                // teleport is not lost, and ticks stay strictly increasing.
                if (tick == _tick[head])
                {
                    _pos[head] = pos; _vel[head] = vel; _jump[head] |= jump;
                    if (jump) _lastJump[slot] = tick;
                    return;
                }
            }
            int index = slot * Ring + _next[slot];
            _tick[index] = tick; _pos[index] = pos; _vel[index] = vel; _jump[index] = jump;
            _next[slot] = (_next[slot] + 1) % Ring;
            // Once the ring is full, the count stays at Ring and each write overwrites the oldest
            // sample.
            if (count < Ring) _count[slot] = count + 1;
            if (jump) _lastJump[slot] = tick;
        }

        public double LastJump(int slot) => _lastJump[slot];

        /// <summary>The newest sample's tick, or NaN when the slot has no history.</summary>
        public double Newest(int slot) =>
            _count[slot] == 0 ? double.NaN : _tick[slot * Ring + ((_next[slot] - 1 + Ring) % Ring)];

        public double Oldest(int slot) =>
            _count[slot] == 0 ? double.NaN : _tick[slot * Ring + Index(slot, 0)];

        /// <summary>
        /// k = 0 is the oldest sample and k = count-1 is the newest.
        /// </summary>
        int Index(int slot, int k) => (_next[slot] - _count[slot] + k + Ring) % Ring;

        /// <summary>Position and velocity at a tick. Between two samples it interpolates,
        /// but never across a teleport: when the later sample bears the teleport flag the
        /// earlier sample is held. Past the newest sample it dead-reckons on the newest
        /// velocity for at most 2 ticks; beyond that, before the oldest sample, or for a
        /// different id it returns false.
        /// </summary>
        public bool At(int slot, uint id, double tick, out Vector2 pos, out Vector2 vel)
        {
            pos = default;
            vel = default;
            int count = _count[slot];
            if (count == 0 || _id[slot] != id) return false;
            int ringStart = slot * Ring;
            double oldest = _tick[ringStart + Index(slot, 0)];
            if (tick < oldest) return false;
            int last = ringStart + Index(slot, count - 1);
            if (tick >= _tick[last])
            {
                // Extrapolation stops 2 ticks past the newest sample.
                if (tick - _tick[last] > 2.0) return false;
                pos = _pos[last] + _vel[last]
                    * (float)((tick - _tick[last]) / _tickHz);
                vel = _vel[last];
                return true;
            }
            // Binary search for the pair straddling the tick (the ring is in time order).
            int lo = 0, hi = count - 1;
            while (lo < hi)
            {
                // Rounding mid up lets lo = mid always progress. The search ends on the last
                // sample at or before tick.
                int mid = (lo + hi + 1) >> 1;
                if (_tick[ringStart + Index(slot, mid)] <= tick) lo = mid; else hi = mid - 1;
            }
            int a = ringStart + Index(slot, lo);
            // tick is below the newest sample here, so lo+1 always exists.
            int b = ringStart + Index(slot, lo + 1);
            if (_jump[b]) { pos = _pos[a]; vel = _vel[a]; return true; }
            // The divisor is never zero, because ticks are strictly increasing. Samples at 10 and
            // 12 with tick 11 give f = 0.5.
            float f = (float)((tick - _tick[a]) / (_tick[b] - _tick[a]));
            pos = _pos[a] + (_pos[b] - _pos[a]) * f;
            vel = _vel[a] + (_vel[b] - _vel[a]) * f;
            return true;
        }
    }
}
