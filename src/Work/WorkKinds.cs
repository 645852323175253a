namespace Work
{
    /// <summary>Every chore a body can be set to, at a fire, a build, a pen, an animal or a
    /// carcass; sent as a number.</summary>
    public enum ChoreKind : byte
    {
        None,
        // at a fire
        Light,
        Stoke,
        Roast,
        Pot,
        Ladle,
        Hang,
        TakeOff,
        TakeDown,
        Douse,
        RingStones,
        // at a build
        Raise,
        Bring,
        Stock,
        Unstock,
        Dismantle,
        Break,
        Sow,
        Watering,
        Weed,
        Harvest,
        // at a pen or an animal
        FillFeed,
        FillWater,
        Bedding,
        MuckOut,
        Milk,
        Shear,
        Pluck,
        CollectEggs,
        TakeEgg,
        Lead,
        LetGo,
        Halter,
        KickOut,
        BreedSow,
        Slaughter,
        // at a carcass
        Skin,
        Butcher,
    }

    /// <summary>What picking a line of the chore menu came to.</summary>
    public enum ChorePick : byte
    {
        Nothing,
        Look,
        Gone,
        Lacks,
        Start,
    }

    /// <summary>How far a carcass has been dressed.</summary>
    public enum CarcassStage : byte
    {
        Whole,
        Skinned,
    }

    /// <summary>Where on a pen, or on what, a chore is done.</summary>
    public enum WorkSpot : byte
    {
        Body,
        FeedTrough,
        WaterTrough,
        Bed,
        Nest,
    }
}
