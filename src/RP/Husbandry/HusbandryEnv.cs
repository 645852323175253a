using System;

namespace RP.Husbandry
{
    /// <summary>
    /// The night and the weather as PREDICATES of the game clock: a day runs 0-1440 minutes and
    /// its hour is `(minute % 1440 + 1440) % 1440 / 60` (06:00 = 360). They are read whenever
    /// they are needed instead of being frozen for a round.
    /// </summary>
    public sealed class HusbandryEnv
    {
        /// <summary>The standalone night: from 19:12 to 04:48.</summary>
        public static bool DefaultNight(double minute)
        {
            // A double remainder keeps the dividend's sign, so the second pass folds negative
            // minutes into 0-1440; for example, -60 gives hour 23.
            double h = ((minute % 1440.0) + 1440.0) % 1440.0 / 60.0;
            // 19.2 h is 19:12 and 4.8 h is 04:48; night spans midnight, so the test is an OR, not
            // a range.
            return h >= 19.2 || h < 4.8;
        }

        /// <summary>Whether it is night at a game minute.</summary>
        public Func<double, bool> IsNight;

        /// <summary>Whether it rains at a game minute.</summary>
        public Func<double, bool> IsRaining;

        /// <summary>Whether a player id is online right now.</summary>
        public Func<ulong, bool> IsOnline;

        public bool Grows = true;
    }
}
