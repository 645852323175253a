namespace Environment
{
    /// <summary>Which market: the stalls it holds and the trades it draws.</summary>
    public enum MarketKind
    {
        MarketTown,
        FairOpenField,
        MiningTown
    }
}
