using System;

namespace Net.Wire
{
    /// <summary>
    /// Keeps a client's clock following the server's.
    ///
    /// The first clock after a (re)join is jumped to. After that, a gap
    /// larger than AdvanceAboveMinutes is stepped over, and a smaller one
    /// is closed over ConvergeSeconds by a rate that is never negative and
    /// has a bounded ceiling.
    /// </summary>
    public sealed class ClockFollow
    {
        readonly float _tickHz;         // the server's tick, for extrapolation

        bool _has;
        double _minutes;
        float _rate;
        bool _paused;

        public ClockFollow(float tickHz = 25f)
        {
            _tickHz = tickHz;
        }

        public bool HasClock => _has;

        // What the server's clock is travelling at. 0 while paused, so a
        // caller never needs to check pause separately.
        public float ServerRate => _paused ? 0f : _rate;
        public bool ServerPaused => _paused;
        public float AdvanceAboveMinutes = 2f;
        public float ConvergeSeconds = 5f;
        public float MostSpeedup = 2f;

        bool _restore = true;

        public void OnClock(double minutes, float rate, bool paused, uint tick)
        {
            // A NaN or infinite time is ignored entirely, so the previous clock stays in force.
            if (double.IsNaN(minutes) || double.IsInfinity(minutes))
                return;
            _minutes = minutes;
            // A NaN or negative rate is taken as 0.
            _rate = float.IsNaN(rate) || rate < 0 ? 0 : rate;
            _paused = paused;
            _tick = tick;
            _has = true;
        }

        // Call when a (re)join is confirmed: the next clock is jumped to
        // rather than followed.
        public void Rejoin()
        {
            _has = false;
            _restore = true;
        }

        public ClockAction Update(double localMinutes, double serverTickNow)
        {
            if (!_has)
                return new ClockAction { Step = ClockStep.None, Rate = 0 };

            double serverNow = ServerMinutesAt(serverTickNow);
            float serverRate = ServerRate;

            // The first update ever, and the first after Rejoin, returns Restore with the absolute
            // server minutes.
            if (_restore)
            {
                _restore = false;
                return new ClockAction { Step = ClockStep.Restore, Minutes = serverNow, Rate = serverRate };
            }

            double gap = serverNow - localMinutes;

            // A step, not a smear, for a large gap.
            if (gap > AdvanceAboveMinutes)
                return new ClockAction { Step = ClockStep.Advance, Minutes = gap, Rate = serverRate };

            float ceiling = Math.Max(
                serverRate * MostSpeedup,
                (float)(AdvanceAboveMinutes / ConvergeSeconds));
            // With serverRate 1 and a 1-minute gap: wanted 1.2 and ceiling max(2, 0.4) = 2, so the
            // rate is 1.2. While paused the ceiling is 0.4, so a gap still closes.
            float wanted = serverRate + (float)(gap / ConvergeSeconds);
            return new ClockAction
            {
                Step = ClockStep.None,
                Rate = Math.Max(0f, Math.Min(ceiling, wanted)),
            };
        }

        /// <summary>The server's minutes right now, extrapolated.</summary>
        public double ServerMinutesAt(double serverTickNow)
        {
            if (!_has)
                return double.NaN;

            // A tick earlier than the one stored is clamped to no elapsed time, so the
            // extrapolated clock never runs backwards.
            double elapsed = (serverTickNow - _tick) / _tickHz;
            return _paused ? _minutes : _minutes + _rate * Math.Max(0, elapsed);
        }

        // Whole hours passed over
        public static int HoursCrossed(double fromMinutes, double toMinutes)
        {
            // The negated test also returns 0 when either value is NaN.
            if (!(toMinutes > fromMinutes))
                return 0;
            // From 50 to 130 minutes: floor(2.17) - floor(0.83) = 2, for 60 and 120.
            return (int)(Math.Floor(toMinutes / 60d) - Math.Floor(fromMinutes / 60d));
        }

        uint _tick;                     // the tick _minutes was read at
    }
}
