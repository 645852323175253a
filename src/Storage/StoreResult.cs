/*
 * Outcome of one move: how many moved, why the rest did not, how many were someone else's, and
 * what was paid.
 */
using RP.Items;

namespace Storage
{
    public struct StoreResult
    {
        public int Moved;
        public StoreDeny Deny;
        public int NotTheirs;
        public ItemStack What;
        public StoreSide From;
        public int Paid;
        public bool Ok => Moved > 0;

        /// <summary>
        /// Zero moved, carrying only the reason and the source side.
        /// </summary>
        public static StoreResult Denied(StoreDeny why, StoreSide from = StoreSide.Bag)
            => new StoreResult { Deny = why, From = from };

        public override string ToString()
            => Moved <= 0 ? "nothing: " + Deny : $"{What.Id}x{Moved}{(Deny == StoreDeny.None ? "" : " (" + Deny + ")")}";
    }
}
