/*
 * A merchant's price for an item; Not builds a refusal with its reason and a lot of 1.
 */
namespace Storage
{
    public struct TradePrice
    {
        public bool Deals;
        public int Each;
        public int Lot;
        public StoreDeny Why;
        public TradeNote Note;
        public int Usual;

        public static TradePrice Not(StoreDeny why) => new TradePrice { Why = why, Lot = 1 };
    }
}
