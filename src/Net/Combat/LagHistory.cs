using UnityEngine;

namespace Net.Combat
{
    /// <summary>
    /// Per-body continuous-tick history for lag compensation. Driver samples at sporadic receipt times, but a swing's window is a tick range,
    /// so sampling at the shooter's tick needs a body position for any arbitrary tick. Entries are stored on the ServerTick axis (Double) and sampled
    /// with linear interpolation: the same path the body's FollowDriver walks between snapshots. Ticks before the oldest entry clamp to it; ticks past
    /// the newest run a short idle extrapolation (the clamp above bounds how far back a swing can reach).
    /// </summary>
    public sealed class LagHistory
    {
        private struct Entry { public double Tick; public Vector2 Pos; public Vector2 Vel; }
        private readonly Entry[] _items;
        private readonly float _tickHz;
        private int _start;
        private int _count;

        /// <summary>
        /// At 60 Hz the default keeps entries within 60 ticks of the newest. Trimming never leaves
        /// fewer than two.
        /// </summary>
        public float KeepSeconds = 1f;   // this × tickHz worth retained behind the newest entry
        public float RunOnSeconds = 0.1f;

        public LagHistory(int capacity, float tickHz)
        {
            if (capacity < 2) throw new System.ArgumentOutOfRangeException(nameof(capacity));
            _items = new Entry[capacity];
            _tickHz = tickHz;
        }

        public int Count => _count;
        public double Newest => _count > 0 ? At(_count - 1).Tick : double.NaN;
        public double Oldest => _count > 0 ? At(0).Tick : double.NaN;

        public void Add(double tick, Vector2 pos, Vector2 vel)
        {
            // Entries with a NaN or infinite tick, or a NaN position, are dropped without a word.
            if (double.IsNaN(tick) || double.IsInfinity(tick) || float.IsNaN(pos.x) || float.IsNaN(pos.y)) return;
            int at = _count;
            while (at > 0 && At(at - 1).Tick > tick) at--;   // late entries are kept in tick order
            // A second entry at an existing tick overwrites it instead of adding a duplicate.
            if (at > 0 && At(at - 1).Tick == tick) { Set(at - 1, new Entry { Tick = tick, Pos = pos, Vel = vel }); return; }
            if (_count == _items.Length)
            {
                // When full, an entry older than everything held is dropped. Otherwise the oldest
                // is evicted and the insert point moves down one.
                if (at == 0) return;
                _start = (_start + 1) % _items.Length;
                _count--;
                at--;
            }
            for (int i = _count; i > at; i--) Set(i, At(i - 1));
            Set(at, new Entry { Tick = tick, Pos = pos, Vel = vel });
            _count++;
            double keepFrom = Newest - KeepSeconds * _tickHz;
            while (_count > 2 && At(0).Tick < keepFrom)
            {
                _start = (_start + 1) % _items.Length;
                _count--;
            }
        }

        public bool Sample(double tick, out Vector2 pos) => Sample(tick, out pos, out _);

        public bool Sample(double tick, out Vector2 pos, out Vector2 vel)
        {
            pos = Vector2.zero;
            vel = Vector2.zero;
            if (_count == 0) return false;
            Entry first = At(0), last = At(_count - 1);
            // Before the oldest entry, the position clamps to it, but the sample is reported as
            // failed when the tick is more than half a tick earlier.
            if (tick <= first.Tick) { pos = first.Pos; vel = first.Vel; return tick >= first.Tick - 0.5; }
            if (tick >= last.Tick)
            {
                // Extrapolation past the newest entry is capped at RunOnSeconds: 12 ticks past at
                // 60 Hz is 0.2 s, so the position is last + velocity × 0.1.
                float ran = Mathf.Min((float)((tick - last.Tick) / _tickHz), RunOnSeconds);
                pos = last.Pos + last.Vel * ran;
                vel = last.Vel;
                return true;
            }
            // Scans newest first for the pair whose earlier end is at or before the tick.
            for (int i = _count - 1; i > 0; i--)
            {
                Entry a = At(i - 1), b = At(i);
                if (tick < a.Tick) continue;
                double span = b.Tick - a.Tick;
                // A zero span takes the later entry whole.
                float k = span > 1e-9 ? (float)((tick - a.Tick) / span) : 1f;
                pos = Vector2.LerpUnclamped(a.Pos, b.Pos, k);
                vel = Vector2.LerpUnclamped(a.Vel, b.Vel, k);
                return true;
            }
            pos = first.Pos;
            vel = first.Vel;
            return true;
        }

        private Entry At(int i) => _items[(_start + i) % _items.Length];
        private void Set(int i, Entry e) => _items[(_start + i) % _items.Length] = e;
    }
}
