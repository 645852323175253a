namespace RP.Events
{
    /// <summary>
    /// The rules of market day: the day of the week it falls on, the hours
    /// of the stalls, the traders and the doubled watch, the tolls, and
    /// what a sale makes.
    /// </summary>
    public static class MarketDayRules
    {
        /// <summary>The day of the week the square is open.</summary>
        public const int Weekday = 5;

        /// <summary>The square opening and the stalls taking their place.</summary>
        public const float StallsUp = 7f;
        /// <summary>The square empty again.</summary>
        public const float StallsDown = 17f;
        /// <summary>The traders about.</summary>
        public const float TradersIn = 6f;
        /// <summary>
        /// Half past six in the evening.
        /// </summary>
        public const float TradersOut = 18.5f;
        /// <summary>The extra watch at night: from eight in the evening
        /// until two.</summary>
        public const float WatchFrom = 20f;
        /// <summary>
        /// Below WatchFrom, so the watch runs past midnight into the next day.
        /// </summary>
        public const float WatchTo = 2f;

        public const int TraderToll = 4;
        public const int VillagerToll = 1;
        public const int StallRent = 4;

        public const int PlayerStalls = 4;

        /// <summary>A sale every 40 s, and at most 30 on the day.</summary>
        public const float SaleEvery = 40f;
        public const int MostSales = 30;

        /// <summary>The day's number, counted in whole days of the clock.</summary>
        public static int DayOf(double minutes) => (int)System.Math.Floor(minutes / 1440d);

        /// <summary>
        /// Adding 7 again keeps negative days in range, so day -2 gives 5 and is a market day.
        /// </summary>
        public static bool IsMarketDay(int day) => (day % 7 + 7) % 7 == Weekday;

        /// <summary>Whether the stalls are up at this hour.</summary>
        public static bool StallsOpen(int day, float hour)
            => IsMarketDay(day) && hour >= StallsUp && hour < StallsDown;

        /// <summary>Whether the traders are about at this hour.</summary>
        public static bool TradersAbout(int day, float hour)
            => IsMarketDay(day) && hour >= TradersIn && hour < TradersOut;

        /// <summary>Whether the square is extra watched at this hour: the
        /// day's own evening, running on past midnight.</summary>
        public static bool WatchDoubled(int day, float hour)
            => IsMarketDay(day) && hour >= WatchFrom
               || IsMarketDay(day - 1) && hour < WatchTo;

        /// <summary>What a sale makes: the best bid rounded down, and
        /// nothing below one.</summary>
        public static int Sale(double bestBid) => bestBid >= 1 ? (int)System.Math.Floor(bestBid) : 0;
    }
}
