using Net.Wire;

namespace Net.Sync
{
    /// One world's picture of the host's clock: the host's clock messages fed into ClockFollow
    /// against this client's own seconds.
    public sealed class ClockMirror
    {
        private readonly ClockFollow _follow;
        private readonly double _hz;
        private bool _hasEpoch;
        private double _epoch;

        /// The most one-way latency taken off a message's arrival, in seconds.
        public double MostOneWay = 1.0;
        /// How far the world may trail the host when a race ends before it jumps ahead, in minutes.
        public double LandAboveMinutes = 0.05;

        public ClockMirror(float tickHz = 25)
        {
            // A tick rate of 0 or less falls back to 25.
            _hz = tickHz > 0 ? tickHz : 25.0;
            _follow = new ClockFollow((float)_hz);
        }

        public ClockFollow Follow => _follow;
        private bool _heard;
        private ClockMsg _last;
        public bool Heard => _heard;
        public ClockMsg Last => _last;
        public bool Racing => _racing;
        /// How far the world may run: a race's end, a pause's minutes, or no limit.
        public double Ceiling => _racing ? _last.Minutes + _last.RaceLeft
            : _heard && _last.Paused ? _fedMinutes : double.PositiveInfinity;

        /// One clock message at this client's arrival time; a non-finite arrival is ignored.
        public void OnClock(in ClockMsg m, double arrivedSeconds, double oneWaySeconds)
        {
            if (double.IsNaN(arrivedSeconds) || double.IsInfinity(arrivedSeconds)) return;
            // The latency taken off is clamped to MostOneWay.
            double hold = double.IsNaN(oneWaySeconds) ? 0 : System.Math.Max(0, System.Math.Min(MostOneWay, oneWaySeconds));
            double hostClock = arrivedSeconds - hold;
            // The epoch's minute of headroom keeps early times above 0, since TickOf clamps
            // anything lower to 0. For example, a first host clock of 1000 s gives an epoch of
            // 940, and at 25 Hz that time is tick 1500.
            if (!_hasEpoch) { _epoch = hostClock - 60.0; _hasEpoch = true; }   // a minute of headroom before the first message
            _last = m;
            _heard = true;
            // A race needs a positive rate, because its end divides by the rate.
            _racing = m.Racing && m.Rate > 0;
            if (_racing)
            {
                // RaceLeft minutes at Rate minutes per second. For example, 30 minutes at 10 per
                // second ends 3 s after hostClock.
                _raceEndAt = hostClock + m.RaceLeft / m.Rate;
                // During a race the feed is never paused.
                Feed(m.Minutes, m.Rate, false, hostClock);
            }
            else Feed(m.Minutes, m.Rate, m.Paused, hostClock);
        }

        /// One frame: once a race's time is up, the host's clock after the race is fed and the
        /// world jumps ahead when it trails it; otherwise ClockFollow's own answer.
        public ClockAction Update(double localMinutes, double nowSeconds)
        {
            if (_racing && nowSeconds >= _raceEndAt)
            {
                _racing = false;
                // The host's clock after the race is fed at the race's end time, not now, so it
                // has already run on by the time between.
                Feed(_last.Minutes + _last.RaceLeft, _last.RateAfterRace, _last.Paused, _raceEndAt);
                var act = _follow.Update(localMinutes, Ticks(nowSeconds));
                if (act.Step == ClockStep.None)
                {
                    double host = _follow.ServerMinutesAt(Ticks(nowSeconds));
                    double ahead = host - localMinutes;
                    // The world jumps only when it trails by more than LandAboveMinutes. For
                    // example, 0.05 minutes is 3 s.
                    if (ahead > LandAboveMinutes)
                        act = new ClockAction { Step = ClockStep.Advance, Minutes = ahead,
                            Rate = _last.RateAfterRace };
                }
                return act;
            }
            // Before any message, time counts as tick 0.
            return _follow.Update(localMinutes, _hasEpoch ? Ticks(nowSeconds) : 0);
        }
        private double _raceEndAt;
        private bool _racing;

        private double Ticks(double seconds) => (seconds - _epoch) * _hz;

        /// The host's minutes at this client's time; NaN before any message.
        public double ServerMinutesAt(double nowSeconds) => _hasEpoch ? _follow.ServerMinutesAt(Ticks(nowSeconds)) : System.Double.NaN;

        /// Starts following again from the last feed, keeping the epoch.
        public void Restart()
        {
            _follow.Rejoin();
            // The last feed is replayed with its own time, so the host's minutes carry on from
            // then.
            if (_heard) _follow.OnClock(_fedMinutes, _fedRate, _fedPaused, TickOf(_fedAt));
        }

        /// Forgets everything heard; the epoch re-arms on the next message.
        public void Rejoin()
        {
            // The last feed's values stay, but with Heard false, Restart does not replay them.
            _follow.Rejoin();
            _hasEpoch = false;
            _heard = false;
            _racing = false;
            _last = default;
        }

        // The last feed, for Restart and Ceiling.
        private double _fedMinutes;
        private double _fedAt;
        private float _fedRate;
        private bool _fedPaused;
        private void Feed(double minutes, float rate, bool paused, double at)
        {
            _fedMinutes = minutes;
            _fedRate = rate;
            _fedPaused = paused;
            _fedAt = at;
            _follow.OnClock(minutes, rate, paused, TickOf(at));
        }

        /// This client's seconds as host ticks, clamped to the uint range.
        private uint TickOf(double seconds)
        {
            double t = System.Math.Round(Ticks(seconds));
            // A time before the epoch gives tick 0.
            return t <= 0 ? 0u : t >= 4294967295.0 ? 4294967295u : (uint)t;
        }
    }
}
