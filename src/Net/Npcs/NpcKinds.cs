namespace Net.Npcs
{
    /// <summary>How a player holds a horse: not at all, riding it, or leading it.</summary>
    public enum HorseHold : byte
    {
        None = 0,
        Ride = 1,
        Lead = 2,
    }

    /// <summary>Why a mount or lead was refused; None allows it.</summary>
    public enum MountDeny : byte
    {
        None = 0,
        Gone = 1,
        TooFar = 2,
        Taken = 3,
        NotAble = 4,
    }

    /// <summary>What one body did to another, told to everybody; one byte on the wire.</summary>
    public enum BodyEventKind : byte
    {
        None = 0,
        DragBegin = 1,
        DragEnd = 2,
        BandageBegin = 3,
        BandageEnd = 4,
        StitchBegin = 5,
    }

    /// <summary>Which kind of animal a replicated animal is; one byte on the wire.</summary>
    public enum AnimalSpecies : byte
    {
        Grazer = 0,
        Swine = 1,
        Fowl = 2,
    }

    /// <summary>An npc's gesture; one byte on the wire.</summary>
    public enum GestureKind : byte
    {
        None = 0,
        Wave = 1,
        Point = 2,
        Signal = 3,
    }

    /// <summary>A clip an animal plays for everybody; one byte on the wire.</summary>
    public enum AnimalClipKind : byte
    {
        None = 0,
        Struck = 1,
        Killed = 2,
    }
}
