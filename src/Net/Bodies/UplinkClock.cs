using System;
using Net.Wire;

namespace Net.Bodies
{
    /// <summary>The owner's clock for the uplink. A press goes the moment it is seen, aim and motion go on
    /// the tick, and a token bucket limits how many messages go a second.
    ///
    /// Pure, so its scheduling is testable without a transport: the owner reports what it sees each
    /// frame, asks whether a message is due, and stamps the tick each press was felt at into whatever it
    /// sends.</summary>
    public sealed class UplinkClock
    {
        /// <summary>The tick's interval; <see cref="Retune"/> sets it and its floor together.</summary>
        public double Interval = 0.04;
        /// <summary>
        /// The shortest gap between aim-only sends.
        /// </summary>
        public double MinInterval = 1.0 / 50;
        /// <summary>How fast tokens come back: the most messages a second this side sends.</summary>
        public double MostPerSecond = 50;
        /// <summary>
        /// The bucket's capacity, and also the deepest debt Send can run it into.
        /// </summary>
        public double Burst = 6;

        public UplinkClock() { ClearTicks(); }

        /// <summary>
        /// Negative infinity makes the first Due true on the tick, and makes the first Send start
        /// the schedule at now plus Interval.
        /// </summary>
        private double _sentAt = double.NegativeInfinity;
        private double _due = double.NegativeInfinity;
        private bool _pressWaiting, _aimWaiting, _observed;
        private ushort _combatFlags, _aim;
        private byte _stance, _guardBits, _guardDirection;
        private bool _called;
        private double _calledAt;
        /// <summary>Half the lateness of the latest call to <see cref="Due"/>.</summary>
        private double _slack;
        private bool _filled;
        private double _tokens;
        private double _filledAt;
        private ushort _seq;
        private PressCounters _counters;
        /// <summary>
        /// Indexed by press kind 0 to 7, the kinds PressCounters.Since is asked about.
        /// </summary>
        private readonly double[] _pressTicks = new double[8];
        private double _guardTick = double.NaN;

        /// <summary>Take up the server's tick rate: interval, floor and rate together.</summary>
        public void Retune(int tickHz)
        {
            // The rate is clamped to 1..240 Hz. At 30 Hz: Interval and floor 0.0333 s, and max(50,
            // 60) = 60 messages a second. At 20 Hz: 0.05 s and 50.
            int hz = Math.Max(1, Math.Min(240, tickHz));
            Interval = 1.0 / hz;
            MinInterval = Interval;
            MostPerSecond = Math.Max(50, 2 * hz);
        }

        /// <summary>What the latest display says, once a frame before asking whether a message is due, and the
        /// tick a guard change was felt at (NaN where there is none).</summary>
        public void Observe(in EntityState state, in GuardSample guard, double tick = double.NaN)
        {
            // Only the masked flag bits count; changes in the other bits wake nothing.
            ushort flags = (ushort)(state.Flags & 0x483C);
            byte bits = (byte)guard.Bits;
            // The first observation after construction or Reset only records a baseline, so
            // nothing is marked waiting.
            if (_observed)
            {
                bool guardChanged = bits != _guardBits ||
                                    ((flags ^ _combatFlags) & 0x0004) != 0;
                if (guardChanged || flags != _combatFlags || state.Stance != _stance) _pressWaiting = true;
                if (state.Aim != _aim || guard.Direction != _guardDirection) _aimWaiting = true;
                // A guard change is not a press but rides the message the same way, dated where it began.
                if (guardChanged && tick > 0) _guardTick = tick;
            }
            _observed = true;
            _combatFlags = flags;
            _aim = state.Aim;
            _stance = state.Stance;
            _guardBits = bits;
            _guardDirection = guard.Direction;
        }

        public uint Presses => _counters.Value;
        public ushort LastSeq => _seq;
        public int Sent { get; private set; }
        public double PressTick(int kind) => _pressTicks[kind];
        public double GuardTick => _guardTick;

        /// <summary>Count this frame's presses; true when a counter moved.</summary>
        public bool Count(bool attackDown, bool attackUp, bool offDown, bool secondary, bool special,
            bool feint, bool roll, bool gripSwitch) =>
            Count(attackDown, attackUp, offDown, secondary, special, feint, roll, gripSwitch,
                double.NaN);

        /// <summary>As <see cref="Count"/>, and the tick each press was felt at is kept where its counter moved.</summary>
        public bool Count(bool attackDown, bool attackUp, bool offDown, bool secondary, bool special,
            bool feint, bool roll, bool gripSwitch, double tick)
        {
            // A press is detected only by the counter value moving.
            uint before = _counters.Value;
            _counters.CountFrame(attackDown, attackUp, offDown, secondary, special, feint, roll,
                gripSwitch);
            bool moved = _counters.Value != before;
            _pressWaiting |= moved;
            if (moved)
            {
                // NaN where there is no tick to give.
                double t = tick > 0 ? tick : double.NaN;
                // Only kinds whose counter moved get the new tick; the other kinds keep their
                // earlier one.
                for (int kind = 0; kind < _pressTicks.Length; kind++)
                    if (PressCounters.Since(_counters.Value, before, kind) != 0) _pressTicks[kind] = t;
            }

            return moved;
        }

        /// <summary>Fold what the counted presses were felt at into a message's body, relative to now.</summary>
        public void Stamp(ref OwnerBody body, double nowTick)
        {
            // Ticks are not cleared here or in Send, so later messages carry the same press times
            // until a press moves them.
            for (int kind = 0; kind < _pressTicks.Length; kind++) body.TimePress(kind, _pressTicks[kind], nowTick);
            body.TimeGuard(_guardTick, nowTick);
        }

        /// <summary>Something a message would say that the display has not folded in yet: the next
        /// <see cref="Due"/> with a token in hand answers yes.</summary>
        public void Urge() => _pressWaiting = true;

        /// <summary>Whether a message should go this frame. Never without a token; always when a press is
        /// waiting; otherwise when the tick is due, less half the lateness of this call, or when the aim has
        /// changed and the floor interval has passed since the last send. The first call has no lateness.</summary>
        public bool Due(double now)
        {
            // Lateness counts at most 0.1 s, so a long stall does not queue up ticks.
            double delta = _called ? Math.Max(0, Math.Min(0.1, now - _calledAt)) : 0;
            // Example: calls 0.016 s apart give 0.008 s of slack, so the tick counts as due 8 ms
            // early. A 0.5 s stall counts as 0.1 s and gives 0.05 s.
            _called = true;
            _calledAt = now;
            _slack = 0.5 * delta;
            Refill(now);
            // The tolerance stops a floating-point refill landing just short of 1 from blocking a
            // send.
            if (_tokens < 1 - 1e-9) return false;
            if (_pressWaiting) return true;
            // && binds tighter than ||, so the floor applies only to the aim branch.
            return now >= _due - _slack - 1e-6 || _aimWaiting && now - _sentAt >= MinInterval - 1e-6;
        }

        /// <summary>Stamp and count the message about to go; returns its sequence number.</summary>
        public ushort Send(double now)
        {
            // Only a send at or past the tick moves the schedule; press and aim sends between
            // ticks leave it alone.
            if (now >= _due - _slack - 1e-6)
                _due = (now - _due > Interval || double.IsInfinity(_due)) ? now + Interval : _due + Interval;
            Refill(now);
            // Send spends even without a token; the floor bounds the debt. With Burst 6 at 50/s,
            // climbing from -6 back to 1 takes 0.14 s.
            _tokens = Math.Max(-Burst, _tokens - 1);
            _sentAt = now;
            _pressWaiting = false;
            _aimWaiting = false;
            Sent++;
            _seq = (ushort)(_seq + 1);
            // The sequence wraps from 65535 to 1 and skips 0, so 0 only ever means nothing sent
            // since Reset.
            if (_seq == 0) _seq = 1;
            return _seq;
        }

        private void Refill(double now)
        {
            // The first refill after construction or Reset fills the bucket to Burst.
            if (!_filled) { _filled = true; _tokens = Burst; _filledAt = now; return; }
            // Time that goes backwards adds no tokens and keeps the old stamp.
            if (now > _filledAt)
            {
                _tokens = Math.Min(Burst, _tokens + (now - _filledAt) * MostPerSecond);
                _filledAt = now;
            }
        }

        /// <summary>
        /// Wraps modulo 65536 ms: 70 s gives 70000 - 65536 = 4464.
        /// </summary>
        public static ushort ClockMs(double seconds) => unchecked((ushort)(long)Math.Floor(seconds * 1000));

        /// <summary>
        /// Interval and rate are kept; the bucket refills to Burst at the next Due because _filled
        /// is cleared.
        /// </summary>
        public void Reset()
        {
            _sentAt = double.NegativeInfinity;
            _due = double.NegativeInfinity;
            _pressWaiting = _aimWaiting = false;
            _seq = 0;
            _counters = default;
            _observed = false;
            _called = false;
            _slack = 0;
            _filled = false;
            ClearTicks();
            Sent = 0;
        }

        /// <summary>No press or guard tick known.</summary>
        private void ClearTicks()
        {
            for (int kind = 0; kind < _pressTicks.Length; kind++) _pressTicks[kind] = double.NaN;
            _guardTick = double.NaN;
        }
    }
}
