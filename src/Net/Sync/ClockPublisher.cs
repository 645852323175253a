using System;
using System.Globalization;
using Net.Admin;
using Net.Wire;

namespace Net.Sync
{
    /// <summary>
    /// Decides when the server sends the world clock: on the first sample, after a jump,
    /// once <see cref="Period"/> seconds have passed, when the flags or rates change, or
    /// when the clock has drifted from what the last message predicts by more than
    /// <see cref="DriftMinutes"/>.
    /// </summary>
    public sealed class ClockPublisher
    {
        /// <summary>Seconds after which the clock is sent again whatever it reads.</summary>
        public double Period = 10;

        /// <summary>Minutes the clock may drift from the last message's prediction before it is sent again.</summary>
        public double DriftMinutes = 0.5;

        private bool _has;
        private ClockMsg _last;
        /// <summary>
        /// The clock's jump count at the last send. A different count means the clock was jumped
        /// since then.
        /// </summary>
        private int _jumps;
        private double _sentAt;

        /// <summary>Whether one of its messages has gone out yet.</summary>
        public bool HasSent => _has;

        /// <summary>The last message sent.</summary>
        public ClockMsg Last => _last;

        /// <summary>When it was sent, in real seconds.</summary>
        public double SentAt => _sentAt;

        /// <summary>Messages it has sent.</summary>
        public int Sends { get; private set; }

        /// <summary>
        /// Records <paramref name="sample"/> as sent and returns true if it is due, and only
        /// then; the caller does the sending.
        /// </summary>
        public bool Poll(double now, in ClockMsg sample, int jumps)
        {
            // State changes only when a message is due. A sample that is not due leaves the last
            // message, its time and the counters as they were.
            if (!Due(now, in sample, jumps)) return false;
            _has = true;
            _last = sample;
            _jumps = jumps;
            _sentAt = now;
            Sends++;
            return true;
        }

        /// <summary>Whether <paramref name="sample"/> is one the clients should be sent.</summary>
        public bool Due(double now, in ClockMsg sample, int jumps)
        {
            // A time earlier than the last send also counts as due. With Period 10 and a send at
            // 3.0, the next send is due by 13.0 whatever the clock reads.
            if (!_has || jumps != _jumps || now - _sentAt >= Period || now < _sentAt) return true;
            // A change in the flags or in any rate is sent at once. Rates are compared with a
            // relative tolerance, see Same.
            if (sample.Flags != _last.Flags || !Same(sample.Rate, _last.Rate) || !Same(sample.PerSecond, _last.PerSecond) || !Same(sample.Speed, _last.Speed)) return true;

            // Drift example: the last message read 100 min at rate 2 and was sent at 0 s. At 5 s
            // it predicts 110. A sample of 110.6 is 0.6 off, which is more than 0.5, so it is
            // sent.
            return Math.Abs(sample.Minutes - Expected(now)) > DriftMinutes;
        }

        /// <summary>Where the last message that was sent puts its clock at <paramref name="now"/>; <c>NaN</c> before any.</summary>
        public double Expected(double now)
        {
            // Max(0, ...) keeps a time before the send from running the prediction backwards.
            return _has ? RunOn(in _last, Math.Max(0, now - _sentAt)) : double.NaN;
        }

        /// <summary>What a clock reading <paramref name="m"/> will read <paramref name="seconds"/> later, if nobody sends another one.</summary>
        public static double RunOn(in ClockMsg m, double seconds)
        {
            if (seconds <= 0) return m.Minutes;

            var now = m.Minutes;
            // The race's length in real seconds: 60 min left at rate 20 lasts 3 s. A message that
            // is not racing never runs out here.
            var left = m.Racing && m.Rate > 0 ? m.RaceLeft / m.Rate : double.PositiveInfinity;

            if (seconds <= left) return now + m.Rate * seconds;
            // Past the race the clock runs at RateAfterRace. Example: 100 min, rate 20, 60 min of
            // race, PerSecond 1, Speed 2. After 5 s: 100 + 60 + 2 × (5 − 3) = 164.
            return now + m.RaceLeft + m.RateAfterRace * (seconds - left);
        }

        /// <summary>Back to nothing sent, so the next sample is sent at once.</summary>
        public void Reset()
        {
            // The last message, jumps and send time are kept but go unread while _has is false.
            _has = false;
            Sends = 0;
        }

        /// <summary>
        /// The tolerance is 1e-6 of |a|, and never less than 1e-6. For a = 1000 the two may differ
        /// by up to 0.001.
        /// </summary>
        private static bool Same(float a, float b) => Math.Abs(a - b) <= 1e-6f * Math.Max(1, Math.Abs(a));
    }

    /// <summary>
    /// The host's commands for the world clock and the weather: <c>time</c>, <c>clock</c>
    /// and <c>weather</c>, with the parsing and printing they share.
    /// </summary>
    public static class SyncCommands
    {
        /// <summary>The host's name for moving its clock.</summary>
        public const string TimeCommand = "time";

        /// <summary>The host's name for stopping it and starting it again.</summary>
        public const string ClockCommand = "clock";

        /// <summary>The host's name for the weather.</summary>
        public const string WeatherCommand = "weather";

        /// <summary>The highest speed and clock scale that is accepted.</summary>
        public const float MostSpeed = 60;

        /// <summary>What a day is, in the same minutes the clock is measured in.</summary>
        public const float MinutesPerDay = 1440;

        /// <summary>
        /// Registers the clock's commands for <paramref name="clock"/> and the weather's for
        /// <paramref name="weather"/>; a missing hand leaves its commands unregistered.
        /// </summary>
        public static void Register(IClockHand clock, IWeatherHand weather)
        {
            if (clock != null)
            {
                // Both clock commands are registered for the Gm role.
                CommandTable.Register(TimeCommand, PlayerRoles.Gm, "time [<hh:mm> | +<minutes>|+<h>h[<m>] | speed <x>]", (in CommandContext ctx, System.Collections.Generic.IReadOnlyList<string> args) => Time(clock, args));
                CommandTable.Register(ClockCommand, PlayerRoles.Gm, "clock [pause | resume]", (in CommandContext ctx, System.Collections.Generic.IReadOnlyList<string> args) => Clock(clock, args));
            }
            if (weather != null) CommandTable.Register(WeatherCommand, PlayerRoles.Gm, "weather [<name> [lock] | release]", (in CommandContext ctx, System.Collections.Generic.IReadOnlyList<string> args) => Weather(weather, args));
        }

        /// <summary>
        /// All three names are removed, whichever hands were given to Register.
        /// </summary>
        public static void Unregister()
        {
            CommandTable.Unregister(TimeCommand);
            CommandTable.Unregister(ClockCommand);
            CommandTable.Unregister(WeatherCommand);
        }

        /// <summary>
        /// The clock: move it, or print it.
        ///
        /// <code>time</code>            what time it is, and whether it runs.
        /// <code>time 18:30</code>      wind it to the next 18:30 - tomorrow if that has gone.
        /// <code>time +90</code>        wind it on by that many minutes.
        /// <code>time +2h</code>  <code>time +2h30</code>
        ///                         the same, in hours and minutes.
        /// <code>time speed 4</code>
        ///                         run four times as fast.
        /// </summary>
        public static string Time(IClockHand clock, System.Collections.Generic.IReadOnlyList<string> args)
        {
            if (clock == null || !clock.Ready) return "No world clock is running.";
            if (args == null || args.Count == 0) return State(clock);

            var word = args[0];

            // "speed" is matched before the time forms, so it is never read as a time.
            if (string.Equals(word, "speed", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Count < 2) return "Speed x" + Num(clock.Speed) + ". Usage: time speed <x> (0 to " + Num(MostSpeed) + ").";
                // NaN passes every range comparison, so it is checked on its own. Infinity is
                // above MostSpeed, and 0 is accepted.
                if (!float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var speed) || float.IsNaN(speed) || speed < 0 || speed > MostSpeed)
                    return "Speed must be a number from 0 to " + Num(MostSpeed) + ".";
                if (!clock.SetSpeed(speed)) return "The clock refused.";
                return "Time runs x" + Num(speed) + " now. " + State(clock);
            }

            double minutes;
            string what;

            if (word.StartsWith("+", StringComparison.Ordinal))
            {
                // "+0" is refused. Spans are digits only, so they cannot be negative.
                if (!TryParseSpan(word.Substring(1), out minutes) || minutes <= 0) return "Usage: time +<minutes> or +<h>h[<m>] (forward only), e.g. time +90, time +2h30.";
                what = "on " + Span(minutes);
            }
            else if (TryParseTime(word, out var hour, out var minute))
            {
                // Until gives 1 to 1440 minutes, so the jump is always forward. When it is that
                // time now, the jump is a whole day.
                minutes = Until(clock.Minutes, hour, minute);
                what = string.Format("on to {0:00}:{1:00} ({2} later)", hour, minute, Span(minutes));
            }
            else return "Usage: time <hh:mm> (the next time it is that o'clock), time +<minutes>, time speed <x>.";

            if (!clock.Jump(minutes)) return "The clock refused.";
            return "Time wound " + what + ". " + State(clock);
        }

        /// <summary>
        /// The clock stopped or started again: <c>clock pause</c> (or <c>stop</c>) freezes it,
        /// and <c>clock resume</c> (or <c>start</c>, <c>run</c>) lets it run.
        /// </summary>
        public static string Clock(IClockHand clock, System.Collections.Generic.IReadOnlyList<string> args)
        {
            if (clock == null || !clock.Ready) return "No world clock is running.";
            if (args == null || args.Count == 0) return State(clock);

            var token = args[0].ToLowerInvariant();
            bool paused;
            if (token == "pause" || token == "stop") paused = true;
            else if (token == "resume" || token == "start" || token == "run") paused = false;
            else return "Usage: clock [pause | resume].";

            if (!clock.SetPaused(paused)) return "The clock refused.";
            return "Time " + (paused ? "stopped" : "runs again") + ". " + State(clock);
        }

        /// <summary>What time it is, whether the clock runs, and how fast.</summary>
        public static string State(IClockHand clock)
        {
            // The game rate is PerSecond times Speed. For example, 1 × 4 prints as 4 game minutes
            // per real second.
            return "It is " + Show(clock.Minutes) + ", " + (clock.Paused ? "stopped" : "running") + " x" + Num(clock.Speed) + " (" + Num(clock.PerSecond * clock.Speed) + " game min per real s).";
        }

        /// <summary>
        /// The weather: turn it, look at it, have it back.
        ///
        /// <code>weather</code>              what it is, and which weathers are known.
        /// <code>weather fog</code>          turn to fog.
        /// <code>weather storm lock</code>   turn to storm and stay.
        /// <code>weather release</code>      let it change by chance again.
        /// </summary>
        public static string Weather(IWeatherHand weather, System.Collections.Generic.IReadOnlyList<string> args)
        {
            if (weather == null || !weather.Ready) return "No weather system is running.";
            if (args == null || args.Count == 0) return WeatherState(weather) + " Known: " + Known(weather) + ".";

            var word = args[0];
            // "release" is checked before name matching, so no weather can be reached by that
            // word.
            if (string.Equals(word, "release", StringComparison.OrdinalIgnoreCase))
            {
                if (!weather.Release()) return "The weather refused.";
                return "The weather changes by chance again. " + WeatherState(weather);
            }

            var lock_ = false;
            // Any second word other than "lock" is a usage error. Words after the second are
            // ignored.
            if (args.Count >= 2)
            {
                if (!string.Equals(args[1], "lock", StringComparison.OrdinalIgnoreCase)) return "Usage: weather [<name> [lock] | release].";
                lock_ = true;
            }

            var name = Match(weather, word);
            if (name == null) return "No weather called '" + word + "'. Known: " + Known(weather) + ".";
            if (!weather.Set(name, lock_)) return "The weather refused.";

            return "The weather turns " + name + (lock_ ? " and stays" : "") + ". " + WeatherState(weather);
        }

        private static string WeatherState(IWeatherHand weather)
        {
            return "Weather: " + (weather.Current ?? "none") + (weather.Locked ? " (locked)" : "") + ".";
        }

        private static string Known(IWeatherHand weather)
        {
            var names = weather.Names;
            return names != null && names.Count > 0 ? string.Join(", ", names) : "none";
        }

        /// <summary>Case-insensitive, and a prefix that names only one of them - <c>sto</c> is the storm, <c>f</c> is nothing yet.</summary>
        private static string Match(IWeatherHand weather, string word)
        {
            var names = weather.Names;
            if (names == null || string.IsNullOrEmpty(word)) return null;

            string found = null;
            var hits = 0;
            foreach (var name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                // An exact name wins even when it is also a prefix of another: with "rain" and
                // "rainstorm", "rain" picks rain.
                if (string.Equals(name, word, StringComparison.OrdinalIgnoreCase)) return name;
                if (name.StartsWith(word, StringComparison.OrdinalIgnoreCase))
                {
                    found = name;
                    hits++;
                }
            }
            // No prefix hits, or several, give null.
            return hits == 1 ? found : null;
        }

        /// <summary>Reads an hour with optional minutes, split by ':', 'h' or '.'; 24:00 is midnight.</summary>
        public static bool TryParseTime(string s, out int hour, out int minute)
        {
            hour = minute = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;

            s = s.Trim().ToLowerInvariant();
            // The first separator splits the text, so "18:30", "18h30" and "18.30" all read the
            // same. "18h" reads as 18:00.
            var split = s.IndexOfAny(new[] { ':', 'h', '.' });
            var hours = split < 0 ? s : s.Substring(0, split);
            var minutes = split < 0 ? "" : s.Substring(split + 1);
            // && binds tighter than ||, so minutes are checked only when some follow the
            // separator. "18:" therefore reads as 18:00.
            if (!Digits(hours, 1, 2, out hour) || minutes.Length > 0 && !Digits(minutes, 1, 2, out minute)) return false;

            // 24:00 becomes 0:00. 24:30 stays hour 24 and fails the range check.
            if (hour == 24 && minute == 0) hour = 0;
            return hour >= 0 && hour <= 23 && minute >= 0 && minute <= 59;
        }

        /// <summary>Reads minutes, or hours with optional minutes (<c>2h</c>, <c>2h30</c>, <c>2h30m</c>), up to thirty days.</summary>
        public static bool TryParseSpan(string s, out double minutes)
        {
            minutes = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;

            s = s.Trim().ToLowerInvariant();
            // One trailing "m" is dropped, so "90m" reads as 90 and "2h30m" as "2h30".
            if (s.EndsWith("m", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 1);

            var h = s.IndexOf('h');
            var hours = 0;
            var mins = 0;
            if (h >= 0)
            {
                // Hours take up to three digits, and the 30-day cap below rejects anything above
                // 720 h.
                if (!Digits(s.Substring(0, h), 1, 3, out hours)) return false;
                var rest = s.Substring(h + 1);
                if (rest.Length > 0 && (!Digits(rest, 1, 2, out mins) || mins > 59)) return false;
            }
            else if (!Digits(s, 1, 5, out mins)) return false;

            // Plain minutes take up to five digits (99999) before the cap applies.
            minutes = hours * 60.0 + mins;
            // The cap is 30 × 1440 = 43200 minutes.
            return minutes <= 30 * MinutesPerDay;
        }

        /// <summary>A clock scale from a mode's arguments: a number above zero and at most <see cref="MostSpeed"/>, or nothing.</summary>
        public static float? ParseScale(string s)
        {
            // The invariant culture reads "1.5" the same way in every locale.
            if (string.IsNullOrWhiteSpace(s) || !float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var scale)) return null;
            // The negated comparisons also reject NaN. Infinity fails the upper bound.
            if (!(scale > 0f) || !(scale <= MostSpeed)) return null;
            return scale;
        }

        /// <summary>Minutes from <paramref name="now"/> to the next time it is that hour and minute - a whole day if it is that time now.</summary>
        public static double Until(double now, int hour, int minute)
        {
            double target = Math.Max(0, Math.Min(23, hour)) * 60 + Math.Max(0, Math.Min(59, minute));
            // % keeps the sign of a negative dividend, so a negative result is shifted up a day.
            // Example: now 3000 gives 560 (09:20). Winding to 18:30 (1110) is then 550 minutes
            // ahead.
            var today = now % MinutesPerDay;
            if (today < 0) today += MinutesPerDay;
            var ahead = target - today;
            return ahead > 0 ? ahead : ahead + MinutesPerDay;
        }

        /// <summary>The clock's minutes as the time of day and the day, counted from one.</summary>
        public static string Show(double minutes)
        {
            if (double.IsNaN(minutes) || double.IsInfinity(minutes) || minutes < 0) return "?";

            var whole = (long)Math.Floor(minutes);
            // Days are counted from 0 and shown from 1. For example, 1500 min shows as 01:00, day
            // 2.
            var day = whole / 1440;
            var ofDay = whole % 1440;
            return string.Format("{0:00}:{1:00}, day {2}", ofDay / 60, ofDay % 60, day + 1);
        }

        /// <summary>A length of time in hours and minutes.</summary>
        public static string Span(double minutes)
        {
            // The span is rounded to whole minutes: 89.6 prints as "1 h 30 min", and 0 prints as
            // "0 min".
            var mins = (long)Math.Round(minutes);
            var hours = mins / 60;
            mins %= 60;

            var text = new System.Text.StringBuilder();
            if (hours > 0) text.Append(hours).Append(" h");
            if (mins > 0 || hours == 0) text.Append(text.Length > 0 ? " " : "").Append(mins).Append(" min");
            return text.ToString();
        }

        private static bool Digits(string s, int least, int most, out int value)
        {
            value = 0;
            // Only ASCII digits count, with no sign. The length limits keep the value well inside
            // an int.
            if (s == null || s.Length < least || s.Length > most) return false;
            foreach (var c in s)
            {
                if (c < '0' || c > '9') return false;
                value = value * 10 + (c - '0');
            }
            return true;
        }

        private static string Num(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
