using System;
using System.Globalization;

namespace Net.Admin
{
    /// <summary>
    /// The timed stop: <c>stop now</c>/<c>stop 30</c> announces, counts down,
    /// and only then does quitting fall - players are warned rather than cut
    /// off.
    ///
    /// <para>Pure: the clock is passed in, so the countdown is decided in the
    /// time it was given - a test runs this in steps of no time at all.</para>
    ///
    /// <para>The last minute announces every ten seconds and each of the last
    /// five; before that once a minute - and marks are <i>passed</i>, not
    /// landed on, so a tick that skips over one still announces. The schedule
    /// is computed from when the count started, so nothing drifts.</para>
    /// </summary>
    public sealed class StopCountdown
    {
        /// <summary>A plain <c>stop</c>'s exit code - systemd leaves it down.</summary>
        public const int ExitStop = 0;

        /// <summary>A <c>restart</c>'s exit code - what a launcher that restarts on failure brings back.</summary>
        public const int ExitRestart = 3;

        /// <summary>What the launcher is told about a stop that needs no words of their own.</summary>
        public const string SleepText = "Server shut down.";

        /// <summary>The same, for a restart.</summary>
        public const string RestartText = "Server restarting.";

        /// <summary>What reconnecting players read - the configured text, or this plain one.</summary>
        public const string ClosingReason = "Server shutting down.";

        /// <summary>No countdown may outlast a day: a typo should not park a server for a week.</summary>
        public const int MostSeconds = 24 * 60 * 60;

        private string _pending;
        /// <summary>
        /// int.MaxValue means nothing has been announced yet.
        /// </summary>
        private int _told = int.MaxValue;

        /// <summary>A countdown is running.</summary>
        public bool Running { get; private set; }

        /// <summary>What the launcher is told when it ends: 0 leaves it down, <see cref="ExitRestart"/> brings it back.</summary>
        public int ExitCode { get; private set; }

        /// <summary>
        /// The admin's own words for the stop (what replaces
        /// <see cref="SleepText"/> and <see cref="RestartText"/>), or null.
        /// It rides along in every notice after the time left.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>The clock's reading at which quitting falls.</summary>
        public double At { get; private set; }

        /// <summary>Who asked ("name#uid", or "console"): the host's own note on whose word a timed stop came out of - never said to a player.</summary>
        public string By { get; private set; }

        /// <summary>Whether the coming stop brings the process back.</summary>
        public bool Restart => ExitCode == ExitRestart;

        /// <summary>The players' reason for leaving at the zero: the admin's words, or the plain line by the exit code.</summary>
        public string KickText
        {
            get
            {
                // Whitespace-only words count as none; Begin already stores them as null.
                if (!string.IsNullOrWhiteSpace(Message))
                {
                    return Message;
                }

                return Restart ? RestartText : SleepText;
            }
        }

        /// <summary>
        /// Start the count: <see cref="Tick"/> falls at <paramref name="now"/> +
        /// <paramref name="seconds"/>. Clamped to a day; a zero ends at the next
        /// tick unannounced. The first notice is handed out by the next tick.
        /// </summary>
        public void Begin(double now, double seconds, int exitCode, string message, string by = null)
        {
            // Negative times become zero, and anything beyond a day becomes a day.
            seconds = Math.Max(0.0, Math.Min(MostSeconds, seconds));
            Running = true;
            ExitCode = exitCode;
            Message = string.IsNullOrWhiteSpace(message) ? null : message.Trim();
            By = by;
            At = now + seconds;
            // The first notice goes out whatever the count, mark or not. Begin at 100 for 90 s: At
            // is 190 and "Server shuts down in 90 seconds." waits for the next tick.
            var first = Left(now);
            // Later notices need a mark strictly below this count.
            _told = first;
            _pending = first > 0 ? Notice(first) : null;
        }

        /// <summary>Call it off before it lands; nothing is announced.</summary>
        public bool Cancel()
        {
            if (!Running)
            {
                return false;
            }

            Running = false;
            _pending = null;
            _told = int.MaxValue;
            return true;
        }

        /// <summary>Seconds left on the clock, rounded up - what the announcements are worded in.</summary>
        public int Left(double now)
        {
            if (!Running)
            {
                return 0;
            }

            // The epsilon keeps float noise just above a whole second from
            // rounding up to the next one.
            return Math.Max(0, (int)Math.Ceiling(At - now - 1E-9));
        }

        /// <summary>
        /// One tick: the notice to announce now, if any, and whether quitting
        /// falls.
        /// </summary>
        public bool Tick(double now, out string notice)
        {
            notice = null;
            if (!Running)
            {
                return false;
            }

            // The pending first notice is handed out even on the tick that reaches zero, together
            // with true.
            if (_pending != null)
            {
                notice = _pending;
                _pending = null;
            }

            var left = Left(now);
            if (left <= 0)
            {
                Running = false;
                _told = int.MaxValue;
                return true;
            }

            // At most one notice per tick. A mark that a pending notice shadows is still seen on
            // the next tick, because _told is unchanged. A skipped mark is announced in the actual
            // time left: going from 65 to 58 passes 60 and says "58 seconds".
            if (notice == null && left < _told && MarkBetween(left, _told))
            {
                notice = Notice(left);
                _told = left;
            }

            return false;
        }

        /// <summary>
        /// Whether a count of seconds left is announced: every whole minute,
        /// every ten seconds in the last minute, and each of the last five.
        /// </summary>
        public static bool IsMark(int secondsLeft)
        {
            // 120 and 50 are marks, 90 and 45 are not, and 1 to 5 all are.
            return secondsLeft > 0
                && (secondsLeft % 60 == 0 || (secondsLeft <= 60 && secondsLeft % 10 == 0) || secondsLeft <= 5);
        }

        // True when any announced mark lies in [low, high); with nothing told
        // yet, only low itself counts.
        private static bool MarkBetween(int low, int high)
        {
            if (high == int.MaxValue)
            {
                return IsMark(low);
            }

            // At most one step per second in the gap, and a count never exceeds a day.
            for (var s = low; s < high; s++)
            {
                if (IsMark(s))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The notice a mark is announced as - the admin's message rides along, whole.</summary>
        public string Notice(int secondsLeft)
        {
            var when = Restart ? "Server restarts in " : "Server shuts down in ";
            var text = when + Span(secondsLeft) + ".";
            // The admin's words follow after one space.
            return Message == null ? text : text + " " + Message;
        }

        /// <summary>The bit after <c>Server shuts down in</c>, in minutes once the count is a whole number of them.</summary>
        public static string Span(int seconds)
        {
            if (seconds >= 60 && seconds % 60 == 0)
            {
                var minutes = seconds / 60;
                // 120 gives "2 minutes", 60 "1 minute", 90 "90 seconds".
                return minutes == 1 ? "1 minute" : minutes.ToString(CultureInfo.InvariantCulture) + " minutes";
            }

            return seconds == 1 ? "1 second" : seconds.ToString(CultureInfo.InvariantCulture) + " seconds";
        }
    }
}
