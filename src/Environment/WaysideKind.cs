namespace Environment
{
    /// <summary>What stands by the way.</summary>
    public enum WaysideKind
    {
        Spring,
        SpringShrine,
        BoundaryStone,
        BoundaryMound,
        Washing,
        LimePit,
        Wreck
    }
}
