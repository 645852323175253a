namespace Modes.Rp
{
    /// <summary>A member's standing in a faction, lowest first; None is outside it.</summary>
    public enum FactionRank : byte
    {
        None,
        Member,
        Captain,
        Commander,
        Leader,
    }
}
