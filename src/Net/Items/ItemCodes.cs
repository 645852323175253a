namespace Net.Items
{
    /// <summary>
    /// Codes of giving, the weapon racks and the boss's stripping: requests 23 and 26-30 (the items
    /// hold 16-22, building 24-25), events 20-22.
    /// </summary>
    public static class Msg
    {
        public const byte GiveOffer = 23;
        public const byte GiveAccept = 26;
        public const byte GiveWithdraw = 27;
        public const byte RackHang = 28;
        public const byte RackTake = 29;
        public const byte BossStrip = 30;

        public const byte GiveOffered = 20;
        public const byte GiveEnded = 21;
        public const byte RackState = 22;
    }

    /// <summary>Request codes of the bounties: 31-34.</summary>
    public static class Rpc
    {
        public const byte BountyChest = 31;
        public const byte BountyNames = 32;
        public const byte BountyPost = 33;
        public const byte BountyDown = 34;
    }

    /// <summary>Event codes of the bounties: 27-30.</summary>
    public static class Ev
    {
        public const byte BountyChest = 27;
        public const byte BountyLeadChanged = 28;
        public const byte BountyBoard = 29;
        public const byte BountyTold = 30;
    }
}
