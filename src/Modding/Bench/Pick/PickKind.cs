namespace Modding.Bench.Pick
{
    /// <summary>What a picker offers: the game's addresses, the mod's files, words and RP rows, or a plain list of choices.</summary>
    public enum PickKind
    {
        Choice,
        Thing,
        Item,
        Quest,
        Dialogue,
        Asset,
        Rp,
        Picture,
        Sound,
        SoundSet,
        Text,
        Line,
        Bark,
        Merchant,
        Mod,
    }

    /// <summary>Where a pickable comes from: the game's own, a mod this one needs, or this mod.</summary>
    public enum PickFrom
    {
        Ours,
        Needed,
        Mod,
    }
}
