namespace Net
{
    /// <summary>Event codes of the core's own systems beside EvCore's 1-12: the tank, and what a body's belly holds.</summary>
    public enum CoreEvent : byte
    {
        TankSeats = 13,
        TankShot = 14,
        TankBurst = 15,
        TankWorked = 16,
        BellyKnown = 17,
    }

    /// <summary>Request codes of the core's own systems beside ReqCore's 1-7 (items take 16-22): the tank.</summary>
    public enum CoreRequest : byte
    {
        TankBoard = 8,
        TankLeave = 9,
        TankSeat = 10,
        TankInput = 11,
    }

    /// <summary>Event codes told to everybody near or in a match: a blast (37), a brawler's arms (38), the siege (39).</summary>
    public static class NetEvent
    {
        public const byte Blast = 37;
        public const byte BrawlerArms = 38;
        public const byte Siege = 39;
    }
}
