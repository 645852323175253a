using System;
using System.Globalization;

namespace Net.Admin
{
    /// <summary>When a long-running server restarts itself each day, and how long before it the
    /// warning comes.</summary>
    public sealed class DailyRestart
    {
        /// <summary>The least time the process runs before its first daily restart.</summary>
        public static readonly TimeSpan MinUptime = TimeSpan.FromHours(1);

        public TimeSpan At            { get; }
        public int      WarnSeconds   { get; }
        public DateTime Next          { get; private set; }

        public DailyRestart(TimeSpan at, int warnSeconds, DateTime startedLocal)
        {
            At = at;
            WarnSeconds = Math.Max(0, warnSeconds);
            // Started 02:30 with At 03:00: 03:30 is past 03:00, so the first restart is the next
            // day's.
            Next = NextAfter(startedLocal + MinUptime, at);
        }

        /// <summary>A restart time as HH:mm on a 24-hour clock. An empty one is none at all - present
        /// and unable to be read are different things, and the second one is a mistake to be told
        /// rather than a daily restart that quietly never happens.</summary>
        public static bool TryParse(string text, out TimeSpan? at)
        {
            at = null;
            // Blank means no restart: true with null.
            if (string.IsNullOrWhiteSpace(text)) return true;
            if (!DateTime.TryParseExact(text.Trim(), new[] { "H:mm", "HH:mm" },
                                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var when))
                return false;
            at = when.TimeOfDay;
            return true;
        }

        public static DateTime NextAfter(DateTime from, TimeSpan at)
        {
            var next = from.Date + at;
            // Strictly later: a from exactly on the time moves to the next day.
            return next > from ? next : next.AddDays(1);
        }

        /// <summary>True once, from WarnSeconds before the restart time; seconds is what is left, and
        /// the next restart moves on to the following day.</summary>
        public bool Due(DateTime nowLocal, out int seconds)
        {
            seconds = 0;
            if (nowLocal < Next.AddSeconds(-WarnSeconds)) return false;
            // Rounded up: 4.2 s left reports 5; a late call reports 0.
            seconds = (int)Math.Max(0, Math.Ceiling((Next - nowLocal).TotalSeconds));
            // Counted from now when called late, so missed days do not fire one after another.
            Next = NextAfter(Next > nowLocal ? Next : nowLocal, At);
            return true;
        }
    }
}
