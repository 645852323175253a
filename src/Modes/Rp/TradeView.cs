/*
 * Holds one player's side of a trade: its id and version, the other party, both offers and two
 * flags.
 */
using RP.Economy;

namespace Modes.Rp
{
    // A trade as one player sees it.
    public sealed class TradeView
    {
        public int         Id;
        public int         Version;
        public string      Other;
        public string      OtherName;
        /// <summary>
        /// Both offer fields are readonly, so each view keeps the same two offer objects for its
        /// whole life.
        /// </summary>
        public readonly TradeOffer My    = new TradeOffer();
        public readonly TradeOffer Their = new TradeOffer();
        public bool        Mine, Theirs;
    }
}
