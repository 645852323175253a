/*
 * Connects a bag side to a StorageModel box and routes single moves, bulk transfers and lock
 * turning through the box's lock. Transfers run through StoreTransfer. Each result that moved
 * items out of the box is priced by StorageLaw.OnTake. When that reports an offence, Mark restamps
 * the taken units in the bag. Moved then fires for the result, and Stolen fires after it. Unlock
 * and Relock need a key in the bag whose cut matches the lock.
 */
using System;
using System.Collections.Generic;
using RP.Items;
using UnityEngine;

namespace Storage
{
    public sealed class LocalStorageLink : IStorageLink, IDeposits
    {
        /// <summary>
        /// Static hook shared by every link that supplies the mark for a box and item id. When it
        /// is null, Mark uses the default mark.
        /// </summary>
        public static Func<StorageModel, string, StolenMark> Marks;

        readonly StorageModel _box;
        readonly string _actor;

        public LocalStorageLink(IStoreSide bag, StorageModel box, string actor, Ownership whose)
        {
            Bag = bag ?? throw new ArgumentNullException(nameof(bag));
            _box = box ?? throw new ArgumentNullException(nameof(box));
            _actor = actor;
            Whose = whose;
        }

        public IStoreSide Bag { get; }
        public IStoreSide Box => _box;
        public StorageModel Model => _box;
        public IStoreCatalog Catalog => _box.Catalog;
        public StoreLock Lock => _box.Lock;
        public Ownership Whose { get; set; }
        public string Actor => _actor;

        /// <summary>
        /// Returns true for a non-empty slot unless the actor deposited all of it. For example, a
        /// slot of 5 with 3 credited to this actor returns true. An empty slot returns false.
        /// </summary>
        public bool NotMine(int boxIndex)
        {
            var s = _box[boxIndex];
            int theirs;
            string by = _box.DepositorOf(boxIndex, out theirs);
            return s.Count > 0 && (_actor == null || by != _actor || theirs < s.Count);
        }

        /// <summary>
        /// Mark runs before Told, so Moved listeners see the restamped tag. Stolen is raised last,
        /// with a one-element array.
        /// </summary>
        public StoreResult Move(StoreSide from, int index, int toSlot, int n)
        {
            if (_box.Lock.Holds) return StoreResult.Denied(StoreDeny.Locked, from);

            var src = from == StoreSide.Bag ? Bag : _box;
            var dst = from == StoreSide.Bag ? (IStoreSide)_box : Bag;
            var result = StoreTransfer.Move(src, index, dst, toSlot, n, Catalog, _actor, from);
            var theft = Theft(result);
            if (theft.Any) Mark(ref result);
            Told(result);
            if (theft.Any)
                Stolen?.Invoke(new[] { result }, theft);
            return result;
        }

        /// <summary>
        /// Only reorders slots inside the box. Asking for the bag side returns false.
        /// </summary>
        public bool Shift(StoreSide side, int from, int to, int n)
        {
            if (_box.Lock.Holds || side != StoreSide.Box) return false;
            return _box.Shift(from, to, n);
        }

        /// <summary>
        /// Taking from the box passes no filter. Putting from the bag passes
        /// StoreTransfer.StoredByAll. Results reach `into` only after marking, and a held lock
        /// returns 0 without adding any.
        /// </summary>
        public int All(StoreSide from, List<StoreResult> into)
        {
            if (_box.Lock.Holds) return 0;

            var results = new List<StoreResult>();
            int moved = from == StoreSide.Box
                ? StoreTransfer.All(_box, Bag, Catalog, _actor, which: null, into: results, fromSide: StoreSide.Box)
                : StoreTransfer.All(Bag, _box, Catalog, _actor, StoreTransfer.StoredByAll, results, StoreSide.Bag);

            List<StoreResult> theirs = null;
            // Count and Worth are summed across thefts, while Offence keeps the value of the last
            // one.
            var worst = default(LawCall);
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                var theft = Theft(r);
                if (theft.Any)
                {
                    Mark(ref r);
                    // Written back so the list carries any tag change Mark made to its copy.
                    results[i] = r;
                }
                Told(r);
                if (theft.Any)
                {
                    (theirs ?? (theirs = new List<StoreResult>())).Add(r);
                    worst.Offence = theft.Offence;
                    worst.Count += theft.Count;
                    worst.Worth += theft.Worth;
                }
            }
            // One Stolen call covers the whole batch.
            if (theirs != null) Stolen?.Invoke(theirs, worst);
            into?.AddRange(results);
            return moved;
        }

        /// <summary>
        /// Invalid unless the lock is both fitted and locked. Locked is returned when FindKey finds
        /// no matching key in the bag. Turned(true) reports the opening.
        /// </summary>
        public StoreDeny Unlock()
        {
            var l = _box.Lock;
            if (!l.Holds) return StoreDeny.Invalid;
            if (KeyRules.FindKey(Bag, l.Cut) < 0) return StoreDeny.Locked;

            l.Locked = false;
            Turned?.Invoke(true);
            return StoreDeny.None;
        }

        /// <summary>
        /// Invalid without a fitted lock or when it is already locked.
        /// </summary>
        public StoreDeny Relock()
        {
            var l = _box.Lock;
            if (!l.Fitted || l.Locked) return StoreDeny.Invalid;
            if (KeyRules.FindKey(Bag, l.Cut) < 0) return StoreDeny.Locked;

            l.Locked = true;
            Turned?.Invoke(false);
            return StoreDeny.None;
        }

        void Told(StoreResult r)
        {
            if (r.Moved > 0) Moved?.Invoke(r);
        }

        /// <summary>
        /// Restamps only the units that were not the actor's. It takes them from the first bag
        /// stack with the same id and old tag that holds enough. Units that will not fit with the
        /// new tag go back with the old one. The result's tag changes only if every moved unit was
        /// restamped. For example, with 5 moved and 3 not theirs, the bag gets 3 marked units and
        /// the result keeps the old tag.
        /// </summary>
        void Mark(ref StoreResult r)
        {
            int notTheirs = r.NotTheirs;
            var mark = notTheirs > 0 && Marks != null ? Marks(_box, r.What.Id) : default;
            var have = r.What.Tag;
            var now = StorageLaw.Marked(have, mark);
            if (now == have) return;

            int from = -1;
            for (int i = 0; i < Bag.Count && from < 0; i++)
                if (Bag[i].Id == r.What.Id && Bag[i].Tag == have && Bag[i].Count >= notTheirs)
                    from = i;
            if (from < 0 || !Bag.Take(from, notTheirs, _actor, out _)) return;

            int stamped = Bag.Put(r.What.Id, now, notTheirs, -1, _actor);
            if (stamped < notTheirs)
                Bag.Put(r.What.Id, have, notTheirs - stamped, -1, _actor);      // back as it was
            if (stamped == notTheirs && notTheirs == r.Moved) r.What.Tag = now;
        }

        public event Action<IReadOnlyList<StoreResult>, LawCall> Stolen;
        public event Action<StoreResult> Moved;
        public event Action<bool> Turned;

        /// <summary>
        /// Only results that moved units out of the box count. Each is priced by Whose, the
        /// not-theirs count, and the catalog price for the item's id and tag.
        /// </summary>
        LawCall Theft(StoreResult r)
        {
            if (r.Moved <= 0 || r.From != StoreSide.Box) return default;
            return StorageLaw.OnTake(Whose, r.NotTheirs, Catalog.Info(r.What.Id, r.What.Tag).Price);
        }
    }
}
