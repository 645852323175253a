namespace Zenrilin
{
    /// <summary>
    /// The words a Zenrilin reply is read in, in one place. Culture-neutral by
    /// construction.
    /// </summary>
    public static class ZenrilinWords
    {
        /// <summary>A whole number, without a culture.</summary>
        public static string Count(int n)
        {
            // The invariant culture means a count never gets a locale's group separator.
            return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>An hour as HH:00, zero-padded, without a culture.</summary>
        public static string Hour(int hour)
        {
            // For example, 6 gives "06:00" and 23 gives "23:00".
            return hour.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":00";
        }

        /// <summary>The word an order is shown under; empty for any other.</summary>
        public static string OrderName(ZenrilinOrder o)
        {
            switch (o)
            {
                case ZenrilinOrder.Move: return "Move";
                case ZenrilinOrder.Attack: return "Attack";
                case ZenrilinOrder.Guard: return "Guard";
                case ZenrilinOrder.Hold: return "Hold";
                case ZenrilinOrder.Follow: return "Follow";
                case ZenrilinOrder.Routine: return "Own day";
            }

            // The default value and any unnamed order give "", so the caller can show nothing.
            return "";
        }
    }
}
