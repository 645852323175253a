namespace Storage
{
    /// <summary>The two sides of the storage screen: the actor's bag and the box it is joined to.
    /// Sent and looped over as 0 and 1.</summary>
    public enum StoreSide : byte
    {
        Bag = 0,
        Box = 1,
    }

    /// <summary>Why a move, a key turn or a trade did not go through; None when it did.</summary>
    public enum StoreDeny : byte
    {
        None,
        Invalid,
        NoRoom,
        TooHeavy,
        Locked,
        Kept,
        Gone,
        Poor,
        Broke,
        Unwanted,
        Glutted,
        Trifle,
        Recognised,
        NoFence,
        Thief,
    }

    /// <summary>Whose a box is, as the one looking into it sees it.</summary>
    public enum Ownership : byte
    {
        Nobodys,
        Mine,
        Theirs,
    }

    /// <summary>What a box's owner id names.</summary>
    public enum OwnerKind : byte
    {
        Nobody,
        Character,
        Account,
        Role,
        Area,
        /// <summary>A character named by his actor id; the same owner as <see cref="Character"/>.</summary>
        Actor = Character,
    }

    /// <summary>The kinds of container, by what <see cref="StorageKinds"/> makes of them; saved as a number.</summary>
    public enum ContainerKind : byte
    {
        Wooden,
        IronBound,
        Strongbox,
        Sack,
        Cask,
        LinenChest,
        TableDrawer,
    }

    /// <summary>What the law makes of a move out of someone else's box.</summary>
    public enum StoreOffence : byte
    {
        None,
        Theft,
        Lockpicking,
    }

    /// <summary>What a merchant's price took into account, shown beside it.</summary>
    [System.Flags]
    public enum TradeNote
    {
        None = 0,
        /// <summary>Sold to him plenty lately.</summary>
        Again = 1 << 0,
        /// <summary>Going off.</summary>
        Ageing = 1 << 1,
        /// <summary>He has plenty.</summary>
        Glut = 1 << 2,
        /// <summary>Too far gone to buy.</summary>
        Spoiled = 1 << 3,
        /// <summary>Stolen, and taken by a fence.</summary>
        Fenced = 1 << 4,
        /// <summary>He has heard the seller steal.</summary>
        Suspected = 1 << 5,
        /// <summary>Marked stolen.</summary>
        Stolen = 1 << 6,
        /// <summary>Stolen from him.</summary>
        His = 1 << 7,
        /// <summary>Stolen in his village.</summary>
        Here = 1 << 8,
    }
}
