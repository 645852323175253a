namespace Net.Combat
{
    /// <summary>What a blast word tells: a blast, or a shield raised or lowered against it. One byte on the wire.</summary>
    public enum BlastKind : byte
    {
        Blast = 0,
        ShieldUp = 1,
        ShieldDown = 2,
    }

    /// <summary>What a blow did to the weapon that struck; travels shifted left of a one-bit flag.</summary>
    public enum WearNews : byte
    {
        Chip = 0,
        Notch = 1,
    }
}
