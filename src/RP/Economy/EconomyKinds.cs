namespace RP.Economy
{
    /// <summary>Why a trade between two players did not go through; None when it did. Sent as a number.</summary>
    public enum TradeWhy : byte
    {
        None,
        Asked,
        Busy,
        Closed,
        Gone,
        Missing,
        NoCoin,
        NoRoom,
        Bound,
        Same,
        Stale,
        TooFar,
        TooMany,
    }

    /// <summary>Why goods could not be put on or taken off a shop's shelf; None when they could. Sent as a number.</summary>
    public enum ConsignWhy : byte
    {
        None,
        Nothing,
        Missing,
        NotShop,
        NotYours,
        Own,
        Closed,
        Bound,
        Stolen,
        Price,
        NoCoin,
        NoRoom,
        Stale,
        TooMany,
    }

    /// <summary>What the market did, as an event the owner reads.</summary>
    public enum EconomyEventKind : byte
    {
        Bought,
        Sold,
        GearBought,
        Denied,
        Dropped,
        FeePaid,
        TollPaid,
        RentCharged,
        RentUnpaid,
        Evicted,
        Income,
        KingsShare,
        Urbura,
        ChestFilled,
        DocumentIssued,
        Suspicious,
    }
}

namespace RP.Economy
{
    /// <summary>How a sale is dealt at the counter: in bulk at the price, or haggled over.</summary>
    public enum Counter : byte
    {
        Bulk,
        Haggle,
    }
}

namespace RP.Economy
{
    /// <summary>The two sides of a trade or a shelf: the bag goods come from and go to, and the purse.</summary>
    public interface ITradeHands
    {
        Storage.IStoreSide Bag { get; }
        IWallet Purse { get; }
    }

    /// <summary>What a merchant would give for a count of an item: how many he takes, for how much,
    /// and whether it is dealt in bulk or haggled; Reason says why not.</summary>
    public sealed class SellQuote
    {
        public int Accepted;
        public int Total;
        public Counter Counter;
        public string Reason;
    }

    /// <summary>The bounds of one haggle, as the merchant opens it: what the piece is worth to him,
    /// the most he will go to, his purse and how shrewd he is; Reason says why there is none.</summary>
    public sealed class HaggleTerms
    {
        public bool Ok;
        public string Reason;
        public int Worth;
        public int MaxPrice;
        public int Purse;
        public double Shrewd;
    }
}
