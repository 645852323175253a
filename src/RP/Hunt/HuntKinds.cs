namespace RP.Hunt
{
    /// <summary>What a trap is; saved and sent as a number, FishTrap the last.</summary>
    public enum TrapKind : byte
    {
        None = 0,
        Snare = 1,
        FishTrap = 2,
    }

    /// <summary>What a leave to hunt covers.</summary>
    public enum Quarry : byte
    {
        Fish,
        SmallGame,
        BigGame,
    }

    /// <summary>The water a fish is caught in.</summary>
    public enum Water : byte
    {
        Pond,
        Brook,
        River,
    }

    /// <summary>What is on the hook.</summary>
    public enum Bait : byte
    {
        None,
        Worm,
        Bread,
        Fish,
    }
}

namespace RP.Hunt
{
    /// <summary>Where a cast stands, from the line going in to the fish landed or lost; sent as a number.</summary>
    public enum Cast : byte
    {
        Waiting,
        Biting,
        Fighting,
        Landed,
        Missed,
        Snapped,
        Slipped,
        Empty,
    }
}

namespace RP.Hunt
{
    /// <summary>What a trap holds when it is looked at: the catch, if any, whether it was robbed,
    /// and whether the trap itself is kept.</summary>
    public struct TrapCheck
    {
        public string Item;
        public bool Robbed;
        public bool Kept;
    }
}
