namespace Environment
{
    /// <summary>The goods a market stall sells.</summary>
    public enum Trade
    {
        Vegetables,
        Pots,
        Bread,
        Meat,
        Leather,
        Ironware,
        Cloth,
        Salt,
        MiningTools
    }
}
