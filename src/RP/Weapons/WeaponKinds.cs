namespace RP.Weapons
{
    /// <summary>The two ways a weapon is put together: a sword from blade to scabbard, or a head on a haft.
    /// Sent as a number.</summary>
    public enum BuildKind : byte
    {
        Sword,
        Hafted,
    }

    /// <summary>The places a part goes. Guard, grip and pommel are numbered from 1, the order the
    /// parts file lists a hilt's defaults in.</summary>
    public enum PartSlot : byte
    {
        Blade = 0,
        Guard = 1,
        Grip = 2,
        Pommel = 3,
        Scabbard = 4,
        Head = 5,
        Haft = 6,
    }
}
