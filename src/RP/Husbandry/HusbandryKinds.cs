namespace RP.Husbandry
{
    /// <summary>What is done for or to an animal or a pen; sent as a number.</summary>
    public enum CareAction : byte
    {
        None,
        Feed,
        Water,
        Bedding,
        MuckOut,
        Stock,
        Unstock,
        Milk,
        Shear,
        Pluck,
        CollectEggs,
        TakeEgg,
        Lead,
        LetGo,
        Slaughter,
        Skin,
        Butcher,
    }

    /// <summary>When a drop comes off a body; the same numbers as Animals.DropTable.When.</summary>
    public enum DropStage : byte
    {
        Killed = 0,
        Skinned = 1,
        Butchered = 2,
    }

    /// <summary>How an animal died; saved as a number.</summary>
    public enum DeathCause : byte
    {
        None,
        Killed,
        Starved,
        Slaughtered,
    }

    /// <summary>Which way a care chore goes: to the book here, over the net, or nowhere.</summary>
    public enum CareRoute : byte
    {
        None,
        Local,
        Net,
    }

    /// <summary>Where an animal is between life and the larder; saved and sent as a number.</summary>
    public enum AnimalStage : byte
    {
        Alive,
        Carcass,
        Skinned,
        /// <summary>The same as Alive.</summary>
        Live = Alive,
    }

    /// <summary>What happened among the herds; sent as a number.</summary>
    public enum HusbandryEventKind : byte
    {
        Changed,
        Denied,
        Born,
        Grew,
        Conceived,
        Ate,
        Drank,
        Starving,
        Harmed,
        Died,
        Gone,
        Fed,
        Watered,
        Bedded,
        MuckedOut,
        Stocked,
        Unstocked,
        Milked,
        Sheared,
        Plucked,
        Laid,
        Collected,
        Taken,
        Leading,
        Released,
        Butchered,
        Skinned,
        Dropped,
        Given,
        Bought,
        Sold,
        Theft,
        WorkGo,
        Xp,
    }
}
