using System;

namespace Net.Combat
{
    /// <summary>
    /// Adopts a difference between the host's and the owner's stamina only once it has shown the
    /// same sign twice in a row.
    /// </summary>
    public struct BreathCheck
    {
        // Sign of the last gap beyond the slack, awaiting a second one.
        private int _sign;

        // The same for the winded flag.
        private int _winded;

        /// <summary>
        /// The value to spend on the difference, or zero while none has persisted yet.
        /// </summary>
        public float Take(float server, float own, float slack)
        {
            float gap = server - own;
            // A NaN gap, or one within the slack, disarms any pending sign. A negative slack
            // counts as zero.
            if (float.IsNaN(gap) || Math.Abs(gap) <= Math.Max(0f, slack))
            {
                _sign = 0;
                return 0f;
            }
            int sign = gap > 0f ? 1 : -1;
            // The first gap, or a gap whose sign has flipped, only arms. A second gap of the same
            // sign returns in full and disarms. With slack 6, server 80 and own 70 twice, this
            // gives 0 and then 10.
            if (_sign != sign)
            {
                _sign = sign;
                return 0f;
            }
            _sign = 0;
            return gap;
        }

        /// <summary>
        /// The flag to adopt, -1 / 0 / +1 for clear / no change / winded, resolving only once the
        /// two sides have disagreed the same way twice in a row.
        /// </summary>
        public int Winded(bool server, bool own)
        {
            if (server == own)
            {
                _winded = 0;
                return 0;
            }
            int sign = server ? 1 : -1;
            // Same arming as Take: the first disagreement arms and a repeat resolves.
            if (_winded != sign)
            {
                _winded = sign;
                return 0;
            }
            _winded = 0;
            return sign;
        }

        public void Reset()
        {
            _sign = 0;
            _winded = 0;
        }
    }

    /// <summary>
    /// A bounded, tick-ordered ring of stamina values and winded flags; when full, the oldest
    /// entry is dropped.
    /// </summary>
    public sealed class BreathBook
    {
        private readonly Entry[] _items;
        private int _start;
        private int _count;

        public BreathBook(int capacity = 64)
        {
            // Fewer than two slots is refused.
            if (capacity < 2) throw new ArgumentOutOfRangeException(nameof(capacity));
            _items = new Entry[capacity];
        }

        public int Count => _count;

        /// <summary>The tick of the newest entry, or NaN when empty.</summary>
        public double Newest => _count > 0 ? At(_count - 1).Tick : double.NaN;

        /// <summary>The tick of the oldest retained entry, or NaN when empty.</summary>
        public double Oldest => _count > 0 ? At(0).Tick : double.NaN;

        public void Clear()
        {
            _start = 0;
            _count = 0;
        }

        /// <summary>
        /// Record a value at a tick. Older ticks are ignored, the same tick overwrites, and a full
        /// book drops its oldest entry.
        /// </summary>
        public void Record(double tick, float value, bool winded)
        {
            if (double.IsNaN(tick) || double.IsInfinity(tick) || float.IsNaN(value)) return;
            if (_count > 0)
            {
                double newest = At(_count - 1).Tick;
                // Older ticks are refused, which keeps the ring ordered. At and Shift rely on that
                // order.
                if (tick < newest) return;
                if (tick == newest)
                {
                    Set(_count - 1, new Entry { Tick = tick, Value = value, Winded = winded });
                    return;
                }
            }
            if (_count == _items.Length)
            {
                // A full ring advances its start, and the new entry overwrites the oldest slot.
                _start = (_start + 1) % _items.Length;
                _count--;
            }
            Set(_count, new Entry { Tick = tick, Value = value, Winded = winded });
            _count++;
        }

        /// <summary>
        /// What had been told at or before <paramref name="tick"/>, or false where that predates
        /// anything retained.
        /// </summary>
        public bool At(double tick, out float value, out bool winded)
        {
            value = 0f;
            winded = false;
            if (double.IsNaN(tick)) return false;
            // Searches newest first. With ticks 10, 12 and 15, asking for 13 yields 12, while
            // asking for 9 gives false.
            for (int k = _count - 1; k >= 0; k--)
            {
                Entry e = At(k);
                if (e.Tick > tick) continue;
                value = e.Value;
                winded = e.Winded;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shift every entry at or after <paramref name="fromTick"/> by the delta, floored at zero,
        /// and set its winded flag when <paramref name="winded"/> is given.
        /// </summary>
        public void Shift(double fromTick, float delta, bool? winded = null)
        {
            if (double.IsNaN(fromTick) || float.IsNaN(delta)) return;
            for (int k = _count - 1; k >= 0; k--)
            {
                Entry e = At(k);
                if (e.Tick < fromTick) break; // Ordered: everything before is older.
                // A delta of -30 on a value of 20 leaves 0.
                e.Value = Math.Max(0f, e.Value + delta);
                if (winded.HasValue) e.Winded = winded.Value;
                Set(k, e);
            }
        }

        /// <summary>
        /// Physical index wraps: start 62, capacity 64 and i 3 give slot 1.
        /// </summary>
        private Entry At(int i) => _items[(_start + i) % _items.Length];

        private void Set(int i, Entry e)
        {
            _items[(_start + i) % _items.Length] = e;
        }

        private struct Entry
        {
            public double Tick;
            public float Value;
            public bool Winded;
        }
    }

    /// <summary>
    /// The timing arithmetic of the duel, and how far stamina may differ between the two sides.
    /// Pure on purpose, so the numbers can be tested.
    /// </summary>
    public static class DuelRules
    {
        /// <summary>
        /// Whether the time left now plus the seconds elapsed since the attack's stamp on the tick
        /// clock reaches the commit point less the slack.
        /// </summary>
        /// <param name="stampTick">
        /// The attack's start on the tick clock; NaN or infinite counts no elapsed time.
        /// </param>
        public static bool BeforeCommit(
            float leftNow,
            double nowTick,
            double stampTick,
            float tickHz,
            float commitSeconds,
            float slackSeconds)
        {
            double elapsed = 0.0;
            if (!double.IsNaN(stampTick) && !double.IsInfinity(stampTick) && tickHz > 0f)
                elapsed = Math.Max(0.0, (nowTick - stampTick) / tickHz);
            // 0.2 s left, 0.5 s elapsed, a commit of 0.8 and a slack of 0.1 give 0.7 ≥ 0.7, which
            // is true.
            return leftNow + elapsed >= commitSeconds - Math.Max(0f, slackSeconds);
        }

        /// <summary>
        /// Seconds elapsed since the stamp on the tick clock, clamped to at most
        /// <paramref name="most"/>; zero for an unknown stamp.
        /// </summary>
        public static float Age(double nowTick, double stampTick, float tickHz, float most)
        {
            if (double.IsNaN(stampTick) || double.IsInfinity(stampTick) || tickHz <= 0f) return 0f;
            // 30 ticks at 60 Hz with most 0.25 gives 0.25. A stamp ahead gives 0, as does a
            // negative most.
            return (float)Math.Max(0.0, Math.Min(Math.Max(0f, most), (nowTick - stampTick) / tickHz));
        }

        /// <summary>
        /// A share of the fresh window, raised so that it covers at least the floor in seconds.
        /// </summary>
        public static float ChainShare(float share, float freshSeconds, float floorSeconds)
        {
            // Share 0.1, fresh 0.5 s and floor 0.1 s give 0.2. Without a positive window the share
            // is unchanged.
            return freshSeconds > 0f
                ? Math.Max(share, Math.Max(0f, floorSeconds) / freshSeconds)
                : share;
        }

        /// <summary>
        /// The wind-up rescaled from one duration to another, clamped to [0, 1]; 1 when the new
        /// duration is not positive.
        /// </summary>
        public static float Rescale(float windup, float before, float after)
        {
            if (after <= 0f) return 1f;
            // Wind-up 0.5 from 0.4 s to 0.8 s gives 0.25, and a wind-up shortened below its
            // progress caps at 1.
            return Math.Max(0f, Math.Min(1f, Math.Max(0f, windup) * Math.Max(0f, before) / after));
        }

        /// <summary>
        /// Whether an input made this recently is still within the round trip, capped.
        /// </summary>
        public static bool RiposteBuffered(float since, float roundTrip, float cap)
            => since >= 0f && since <= Math.Min(Math.Max(0f, roundTrip), Math.Max(0f, cap));

        /// <summary>
        /// How old a contact may be: one-way latency, jitter and the slack ticks, but never less
        /// than the rewind cap.
        /// </summary>
        /// <param name="oneWay">Measured one-way latency.</param>
        /// <param name="jitter">Measured one-way variation.</param>
        public static float ContactAge(float oneWay, float jitter, float slackTicks, float tickHz, float rewindCap)
        {
            // Hz below 1 counts as 1, so a zero rate cannot divide by zero. For 0.05 + 0.01 + 2/60
            // ≈ 0.093 s against a cap of 0.2, the cap wins.
            float transit = Math.Max(0f, oneWay) + Math.Max(0f, jitter)
                + Math.Max(0f, slackTicks) / Math.Max(1f, tickHz);
            return Math.Max(Math.Max(0f, rewindCap), transit);
        }

        /// <summary>
        /// How far the two sides' stamina may differ and still agree: four percent of the maximum,
        /// and at least six points.
        /// </summary>
        public static float BreathSlack(float max) => Math.Max(6f, 0.04f * Math.Max(0f, max));
    }
}
