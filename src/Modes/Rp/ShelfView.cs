using System.Collections.Generic;
using RP.Economy;

namespace Modes.Rp
{
    // The shelf as a player at that shop sees it: what is for sale, what is
    // theirs on it and what they are owed.
    public sealed class ShelfView
    {
        public string           Shop;
        public ConsignWhy       Why;
        /// <summary>
        /// A long, not an int.
        /// </summary>
        public long             Owed;
        /// <summary>
        /// Sale and Mine are never replaced, so refill them rather than assign new lists.
        /// </summary>
        public readonly List<ConsignLot> Sale = new List<ConsignLot>();
        public readonly List<ConsignLot> Mine = new List<ConsignLot>();
    }
}
