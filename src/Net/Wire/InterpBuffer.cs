using System;
using UnityEngine;

namespace Net.Wire
{
    /// <summary>Pacing constants for client interpolation.</summary>
    public struct InterpSettings
    {
        /// <summary>
        /// Buffer times are in ticks; dividing a time difference by TickHz gives seconds, e.g. 5
        /// ticks at 25 Hz is 0.2 s.
        /// </summary>
        public float TickHz;
        public float ExtrapolateSeconds;
        public float GapSeconds;
        public float SnapDistance;

        public static InterpSettings Default => new InterpSettings
        {
            TickHz = 25f,
            ExtrapolateSeconds = 0.15f,
            GapSeconds = 1f,
            SnapDistance = 3f
        };
    }

    public sealed class InterpBuffer
    {
        private readonly Entry[] _items;
        private int _count;
        private InterpSettings _settings;

        public InterpBuffer(int capacity = 32) : this(capacity, InterpSettings.Default) {}

        public InterpBuffer(int capacity, InterpSettings settings)
        {
            if (capacity < 2) throw new ArgumentOutOfRangeException(nameof(capacity), "at least two samples");
            // Must be positive, since every time difference is divided by it.
            if (!(settings.TickHz > 0f)) throw new ArgumentOutOfRangeException(nameof(settings), "ticks per second");
            _items = new Entry[capacity];
            _settings = settings;
        }

        public InterpSettings Settings { get => _settings; set => _settings = value; }
        public int Count => _count;
        public int Capacity => _items.Length;

        /// <summary>Time of the oldest sample, or NaN when empty.</summary>
        public double OldestTime => _count > 0 ? _items[0].Time : double.NaN;
        public double NewestTime => _count > 0 ? _items[_count - 1].Time : double.NaN;

        public void Clear() => _count = 0;

        /// <summary>The sample at <paramref name="i"/>, with its time and tick.</summary>
        public EntityState StateAt(int i, out double time, out uint tick)
        {
            var e = _items[i];
            time = e.Time;
            tick = e.Tick;
            return e.State;
        }

        /// <summary>
        /// Insert a sample, keeping time order. Duplicates of a time already
        /// held replace the old one. Returns false when the buffer is full and
        /// the sample is older than everything in it (nothing older could ever
        /// be drawn anyway).
        /// </summary>
        public bool Add(double time, uint tick, in EntityState s)
        {
            // Non-finite times would break the ordering comparisons below, so they are refused.
            if (double.IsNaN(time) || double.IsInfinity(time)) return false;

            // The scan starts at the newest sample, so in-order arrivals cost one comparison.
            int i = _count;
            while (i > 0 && _items[i - 1].Time > time) i--;

            if (i > 0 && _items[i - 1].Time == time)
            {
                _items[i - 1] = new Entry { Time = time, Tick = tick, State = s };
                return true;
            }

            if (_count == _items.Length)
            {
                if (i == 0) return false;          // older than all, and no room for old ones
                // Evicts the oldest to make room; the insertion point shifts down with it.
                Array.Copy(_items, 1, _items, 0, _count - 1);
                _count--;
                i--;
            }

            // Later samples move up one slot to open position i.
            if (i < _count)
                Array.Copy(_items, i, _items, i + 1, _count - i);

            _items[i] = new Entry { Time = time, Tick = tick, State = s };
            _count++;
            return true;
        }

        /// <summary>Drop samples older than <paramref name="time"/>, oldest first.</summary>
        public void DropBefore(double time)
        {
            int k = 0;
            while (k < _count && _items[k].Time < time) k++;
            // Samples at exactly the given time are kept.
            if (k == 0) return;
            Array.Copy(_items, k, _items, 0, _count - k);
            _count -= k;
        }

        /// <summary>
        /// Drop what can no longer be drawn at <paramref name="renderTime"/>:
        /// everything before the last sample at or below it. Later samples are
        /// needed to interpolate towards.
        /// </summary>
        public void Trim(double renderTime)
        {
            int b = Bracket(renderTime);
            // One sample before `from` is also kept, because Sample uses it to compute Snapped.
            int keep = b - 1;                     // bracket's `from` must survive
            // With b at 0 or 1 there is nothing to drop.
            if (keep <= 0) return;
            Array.Copy(_items, keep, _items, 0, _count - keep);
            _count -= keep;
        }

        /// <summary>Sample the buffer at a render time.</summary>
        public bool Sample(double renderTime, out InterpSample s)
        {
            s = default;
            if (_count == 0) return false;

            int b = Bracket(renderTime);

            // Render time before every sample: hold the oldest still; Extrapolated stays false
            // from the default.
            if (b < 0)
            {
                var first = _items[0];
                s.Pos = PosOf(in first.State);
                s.Vel = Vector2.zero;
                s.Discrete = first.State;
                s.LookDegrees = first.State.Look * (360f / 256f);
                s.Tick = first.Tick;
                s.Snapped = false;
                return true;
            }

            // Discrete state and tick always come from the earlier sample; only position, velocity
            // and look are blended.
            var a = _items[b];
            s.Discrete = a.State;
            s.LookDegrees = a.State.Look * (360f / 256f);
            s.Tick = a.Tick;
            // Snapped reports whether the move into `a` was a jump.
            s.Snapped = b > 0 && IsSnap(_items[b - 1], a);

            // No later sample to head towards, so run on from the newest.
            if (b == _count - 1)
            {
                RunOn(in a, renderTime, ref s);
                return true;
            }

            var c = _items[b + 1];
            // Δtime in ticks over TickHz is the span in seconds, which Hermite needs to scale
            // velocities.
            double seconds = (c.Time - a.Time) / _settings.TickHz;

            // Across a long gap or a jump, interpolating would draw a slide that never happened,
            // so hold at `a` and run on instead.
            if (seconds > _settings.GapSeconds || IsSnap(a, c))
            {
                RunOn(in a, renderTime, ref s);
                return true;
            }

            // Bracket gives a.Time <= renderTime < c.Time, so u is in [0, 1).
            float u = (float)((renderTime - a.Time) / (c.Time - a.Time));
            var v0 = VelOf(in a.State);
            var v1 = VelOf(in c.State);
            // Hermite's velocity output is discarded; s.Vel comes from the linear blend below
            // instead.
            Hermite(PosOf(in a.State), v0, PosOf(in c.State), v1, (float)seconds, u, out s.Pos, out var _);

            s.Vel = v0 + (v1 - v0) * u;

            // The +256 keeps the left operand positive, since % takes the sign of the dividend.
            // From 250 to 5: (5 - 250 + 384) % 256 - 128 = 11 steps forward.
            int swing = ((c.State.Look - a.State.Look + 128 + 256) % 256) - 128; // shorter way round
            // One step is 360/256 = 1.40625 degrees; the result can leave [0, 360), e.g. 250 + 11
            // steps gives about 367.
            s.LookDegrees = (a.State.Look + swing * u) * (360f / 256f);

            s.Extrapolated = false;
            return true;
        }

        /// <summary>
        /// Hermite between two samples, with velocities as derivatives.
        /// Exposed on its own: it is the single most important function in this
        /// file and the easiest to get a sign wrong in.
        /// </summary>
        public static void Hermite(Vector2 p0, Vector2 v0, Vector2 p1, Vector2 v1, float span, float u,
                                   out Vector2 pos, out Vector2 vel)
        {
            // Clamped so callers outside the bracket get an endpoint rather than an overshoot.
            if (u < 0f) u = 0f; else if (u > 1f) u = 1f;

            // A zero-length span would divide by zero in the derivative terms.
            if (!(span > 0f)) { pos = u < 1f ? p0 : p1; vel = u < 1f ? v0 : v1; return; }

            // At u = 0 this yields p0 with velocity v0, and at u = 1 it yields p1 with velocity
            // v1.
            float u2 = u * u, u3 = u2 * u;

            // h00 + h01 = 1 for every u, so the position terms are a true blend.
            float h00 = 2f * u3 - 3f * u2 + 1f;
            float h10 = u3 - 2f * u2 + u;
            float h01 = -2f * u3 + 3f * u2;
            float h11 = u3 - u2;

            // Velocities are per second and u runs over `span` seconds, so each tangent is scaled
            // by span.
            pos = h00 * p0 + h10 * span * v0 + h01 * p1 + h11 * span * v1;

            // Derivatives with respect to u, then back into world velocity by
            // dividing by the span.
            float dh00 = 6f * u2 - 6f * u, dh10 = 3f * u2 - 4f * u + 1f;
            // Only the position terms are divided by span; the velocity terms already carry span
            // and it cancels.
            float dh01 = -6f * u2 + 6f * u, dh11 = 3f * u2 - 2f * u;

            vel = (dh00 * p0 + dh01 * p1) / span + dh10 * v0 + dh11 * v1;
        }

        /// <summary>Did something happen between these samples that interpolation would hide?</summary>
        public bool IsSnap(in EntityState a, in EntityState b, double seconds)
        {
            // Bit 0x8000 in the newer sample's flags forces a snap regardless of distance.
            if ((b.Flags & 0x8000) != 0) return true;

            var pa = PosOf(in a); var pb = PosOf(in b);
            // Allows what the faster of the two velocities could cover: with SnapDistance 3, speed
            // 10 and 0.2 s, up to 5 units is still interpolated. A negative span counts as zero.
            float moved = Math.Max(VelOf(in a).magnitude, VelOf(in b).magnitude) * (float)Math.Max(0, seconds);
            return (pb - pa).magnitude > _settings.SnapDistance + moved;
        }

        private bool IsSnap(in Entry a, in Entry b) => IsSnap(a.State, b.State, (b.Time - a.Time) / _settings.TickHz);

        private void RunOn(in Entry a, double renderTime, ref InterpSample s)
        {
            double ahead = (renderTime - a.Time) / _settings.TickHz;
            var p = PosOf(in a.State);
            var v = VelOf(in a.State);

            // Exactly at a sample's time there is nothing to extrapolate.
            if (ahead <= 0)
            {
                // Asked for the past it still holds.
                s.Pos = p; s.Vel = v; s.Extrapolated = false;
                return;
            }

            // Capped: with ExtrapolateSeconds 0.15 and velocity (4, 0), any ahead of 0.15 s or
            // more gives p + (0.6, 0).
            float d = (float)Math.Min(ahead, _settings.ExtrapolateSeconds);
            s.Pos = p + v * d;
            // Once the cap is reached the drawn position stops moving, so velocity is reported as
            // zero.
            s.Vel = ahead < _settings.ExtrapolateSeconds ? v : Vector2.zero;
            s.Extrapolated = true;
        }

        /// <summary>Index of the last sample at or before t, or -1.</summary>
        private int Bracket(double t)
        {
            // Scans from the newest sample, since render time usually sits near the end.
            int i = _count - 1;
            while (i >= 0 && _items[i].Time > t) i--;
            return i;
        }

        public static Vector2 PosOf(in EntityState s) => new Vector2(Quant.Pos(s.X), Quant.Pos(s.Y));
        public static Vector2 VelOf(in EntityState s) => new Vector2(Quant.Vel(s.VX), Quant.Vel(s.VY));

        private struct Entry { public double Time; public uint Tick; public EntityState State; }
    }
}
