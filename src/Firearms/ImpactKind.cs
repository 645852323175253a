namespace Firearms
{
    /// <summary>
    /// What a round struck, sent as one byte; Player is the last, so anything past it is refused.
    /// </summary>
    public enum ImpactKind : byte
    {
        None,
        Body,
        Guard,
        Shield,
        Wall,
        Ground,
        Spark,
        Player,
    }
}
