using System.Collections.Generic;
using RP.Items;

namespace Storage
{
    /// <summary>One side of a move: a bag or a box, read by index and changed by puts and takes.</summary>
    public interface IStoreSide
    {
        int Count { get; }
        /// <summary>Whether the side has fixed slots that can stand empty.</summary>
        bool Fixed { get; }
        ItemStack this[int index] { get; }
        float Kg { get; }
        /// <summary>The weight cap; 0 for none.</summary>
        float MaxKg { get; }
        /// <summary>Changes whenever the contents do.</summary>
        int Version { get; }

        /// <summary>How many of n would fit, into the slot or anywhere when it is -1.</summary>
        int Fits(string id, ItemTag tag, int n, int slot);
        /// <summary>Puts up to n in, into the slot or anywhere when it is -1, and returns how many went.</summary>
        int Put(string id, ItemTag tag, int n, int slot = -1, string by = null);
        /// <summary>Takes n from a row, all or nothing; notTheirs is how many were put in by someone else.</summary>
        bool Take(int index, int n, string by, out int notTheirs);
        /// <summary>Moves n from one slot to another on the same side.</summary>
        bool Shift(int from, int to, int n);
    }

    /// <summary>What the storage screen needs to know of an item.</summary>
    public interface IStoreCatalog
    {
        StoreItemInfo Info(string id, ItemTag tag);
    }

    /// <summary>A handle over a bag's rows, for <see cref="RowBag{TRow}"/>.</summary>
    public interface IBagRows<TRow>
    {
        int Count { get; }
        TRow RowAt(int index);
        int CountAt(int index);
        ItemStack Stack(TRow row, int count);
        float KgOf(TRow row);
        bool Remove(TRow row, int n);
        bool Add(string id, ItemTag tag, int n);
        bool Knows(string id, ItemTag tag);
        /// <summary>The weight limit; 0 for none.</summary>
        float Limit { get; }
    }

    /// <summary>An actor's bag joined to a box: what the storage screen moves between.</summary>
    public interface IStorageLink
    {
        IStoreSide Bag { get; }
        IStoreSide Box { get; }
        IStoreCatalog Catalog { get; }
        StoreLock Lock { get; }
        Ownership Whose { get; }

        StoreResult Move(StoreSide from, int index, int toSlot, int n);
        bool Shift(StoreSide side, int from, int to, int n);
        int All(StoreSide from, List<StoreResult> into);
        StoreDeny Unlock();
        StoreDeny Relock();
    }

    /// <summary>A link to a merchant's stock, where a move is a sale or a purchase.</summary>
    public interface ITradeLink : IStorageLink
    {
        /// <summary>The merchant's coin.</summary>
        int Purse { get; }
        /// <summary>The actor's coin.</summary>
        int Coin { get; }
        TradePrice PriceOf(StoreSide side, ItemStack what);
    }

    /// <summary>A link that knows who put each box slot's contents in.</summary>
    public interface IDeposits
    {
        /// <summary>Whether the slot holds anything the actor did not put in himself.</summary>
        bool NotMine(int boxIndex);
    }
}
