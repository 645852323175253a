namespace Modes
{
    /// <summary>What the connect screen offers when it is opened: which pages, which
    /// page it starts on, the ways of joining and hosting, and an optional server to
    /// go to.</summary>
    public sealed class ConnectOptions
    {
        /// <summary>
        /// By default both pages are offered, and the screen starts on Join.
        /// </summary>
        public ConnectPages Pages = ConnectPages.Both;
        public ConnectPages Start = ConnectPages.Join;
        public JoinWays Join;
        public HostWays Host;
        public ushort Port;
        public int Players;
        public FixedServer Server;
        public bool JoinNow;
        public bool Plain;
        public bool Direct;

        /// <summary>Options with every page on offer.</summary>
        public static ConnectOptions Everything => new ConnectOptions();

        /// <summary>
        /// Every bit of page must be set. Has(Both) needs both, and a zero value is always true.
        /// </summary>
        public bool Has(ConnectPages page) => (Pages & page) == page;

        public override string ToString()
            => string.Format("pages {0}, start {1}, join {2}, host {3}", Pages, Start, Join, Host)
             + (Server != null ? ", server " + Server : "")
             + (JoinNow ? ", at once" : "");
    }
}
