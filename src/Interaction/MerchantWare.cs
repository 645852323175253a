namespace Interaction
{
    /// <summary>
    /// One row of a merchant's wares: what it is, its stock and daily supply, and its reference value and price.
    /// </summary>
    public sealed class MerchantWare
    {
        public string Id;
        public bool Thing;
        public int Stock;
        public int PerDay;
        public int Ref;
        public int Price;
    }
}
