namespace RP.Woodcutting
{
    /// <summary>Why a blow at a tree was refused; None when it was not. Sent as a number, 6 at most.</summary>
    public enum FellDeny : byte
    {
        None = 0,
        NoTree = 1,
        NotStanding = 2,
        TooFar = 3,
        NoTool = 4,
        TooSoon = 5,
        Protected = 6,
    }

    /// <summary>What has grown back where a tree was felled, by rank (see Growths).</summary>
    public enum Growth : byte
    {
        Stump = 0,
        Shoots = 1,
        Sapling = 2,
        Young = 3,
    }

    /// <summary>A tree's life: standing, falling, down. Saved as a number.</summary>
    public enum TreeStage : byte
    {
        Standing = 0,
        Falling = 1,
        Felled = 2,
    }

    /// <summary>What happened at a tree.</summary>
    public enum FellEventKind : byte
    {
        Changed,
        Denied,
        Shook,
        Cut,
        NotchDone,
        Creak,
        Shout,
        Fall,
        Landed,
        Gain,
        Wear,
        Xp,
        Grew,
        Regrown,
        Healed,
    }
}
