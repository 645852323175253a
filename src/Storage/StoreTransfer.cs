/*
 * Moves items between two IStoreSide stores, either one stack at a time or every stack that passes
 * a filter, limited by slot room and weight. Move takes from the source before putting into the
 * destination and returns any shortfall to the source. All runs Move per stack and collects the
 * results into a list.
 */
using System;
using System.Collections.Generic;
using RP.Items;

namespace Storage
{
    public static class StoreTransfer
    {
        const float Slack = 0.0005f;

        /// <summary>
        /// How many pieces fit by weight; no weight cap or a weightless piece gives int.MaxValue.
        /// Example: MaxKg 10, Kg 7 and pieceKg 1.5 give 2. Slack keeps float error from losing a
        /// whole piece.
        /// </summary>
        public static int RoomByKg(IStoreSide side, float pieceKg)
        {
            if (side == null || side.MaxKg <= 0f || pieceKg <= 0f)
                return int.MaxValue;

            float spare = side.MaxKg - side.Kg;
            return spare <= 0f ? 0 : (int)Math.Floor(spare / pieceKg + Slack);
        }

        /// <summary>
        /// Moves up to n of ONE stack from (index). Takes first, then puts; whatever does not fit is put back.
        /// </summary>
        /// <param name="from">The side taken from</param>
        /// <param name="index">The stack in it.</param>
        /// <param name="to">The side put into.</param>
        /// <param name="toSlot">A slot on to, or -1 for any.</param>
        /// <param name="n">How many to move.</param>
        /// <param name="catalog">Learn what kind of item it is</param>
        public static StoreResult Move(IStoreSide from, int index, IStoreSide to, int toSlot, int n, IStoreCatalog catalog, string actor, StoreSide fromSide = StoreSide.Bag)
        {
            if (from == null || to == null || catalog == null || index < 0 || index >= from.Count)
                return StoreResult.Denied(StoreDeny.Invalid, fromSide);

            ItemStack s = from[index];
            if (s.Count <= 0 || n <= 0)
                return StoreResult.Denied(StoreDeny.Invalid, fromSide);

            StoreItemInfo info = catalog.Info(s.Id, s.Tag);
            // Items marked Kept cannot go into a side whose Fixed is true.
            if (info.Kept && to.Fixed)
                return StoreResult.Denied(StoreDeny.Kept, fromSide);

            int want = Math.Min(n, s.Count);
            int hold = to.Fits(s.Id, s.Tag, want, toSlot);
            int byKg = RoomByKg(to, info.Kg);
            // The move is the smallest of the request, the slot room and the weight room. When
            // none fits, zero slot room means NoRoom, otherwise TooHeavy.
            int amount = Math.Min(hold, Math.Min(want, byKg));

            if (amount <= 0)
                return StoreResult.Denied(hold <= 0 ? StoreDeny.NoRoom : StoreDeny.TooHeavy, fromSide);

            if (!from.Take(index, amount, actor, out int theirs))
                return StoreResult.Denied(StoreDeny.Gone, fromSide);

            int put = to.Put(s.Id, s.Tag, amount, toSlot, actor);
            // Any shortfall goes back to the source, into the same slot when the source is Fixed,
            // with no actor.
            if (put < amount)
                from.Put(s.Id, s.Tag, amount - put, from.Fixed ? index : -1, null);

            // Example: want 10, Fits 10 and weight room 4 move 4 with Deny TooHeavy.
            return new StoreResult
            {
                Moved = put,
                NotTheirs = Math.Min(theirs, put),
                What = new ItemStack(s.Id, put, s.Tag),
                From = fromSide,
                Deny = put < want ? (hold < want ? StoreDeny.NoRoom : StoreDeny.TooHeavy) : StoreDeny.None
            };
        }

        public static int All(IStoreSide from, IStoreSide to, IStoreCatalog catalog, string actor, Func<ItemStack, StoreItemInfo, bool> which, List<StoreResult> into, StoreSide fromSide = StoreSide.Bag)
        {
            int moved = 0;
            // Walks from the last slot down. A result is recorded only when something moved or a
            // reason was given.
            for (int i = from.Count - 1; i >= 0; i--)
            {
                ItemStack s = from[i];
                if (s.Count <= 0) continue;
                StoreItemInfo info = catalog.Info(s.Id, s.Tag);
                if (which != null && !which(s, info)) continue;

                StoreResult r = Move(from, i, to, -1, s.Count, catalog, actor, fromSide);
                if (r.Moved > 0 || r.Deny != StoreDeny.None) into?.Add(r);
                moved += r.Moved;
            }
            return moved;
        }

        /// <summary>
        /// Filter that keeps kept items and keys out of All, whether the catalog or the tag marks
        /// the key.
        /// </summary>
        public static bool StoredByAll(ItemStack s, StoreItemInfo info)
            => !info.Kept && !info.IsKey && !s.Tag.IsKey;
    }
}
