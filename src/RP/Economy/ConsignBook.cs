using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Items;

namespace RP.Economy
{
    /// <summary>One thing put up for sale and not yet sold or taken away.</summary>
    public sealed class ConsignLot
    {
        public int Id;
        public string Owner;
        public string Shop;
        public string Item;
        public string Name;
        public ItemTag Tag;
        public int Left;
        public int Price;
        /// <summary>
        /// The day the lot was left; ForSale and Buy measure KeepDays from it.
        /// </summary>
        public int Day;
        /// <summary>Sold so far, kept after the last one is given over so the whole of what was taken in shows on the lot.</summary>
        public int Sold;
    }

    /// <summary>
    /// A shop taking things to sell on commission: what is left with it, what
    /// it is being asked for, and what each person who left a thing with it
    /// is owed out of what has sold. The shop keeps a tenth of every sale.
    /// </summary>
    public sealed class ConsignBook
    {
        /// <summary>
        /// Both limits count only lots with something left, expired ones included. An owner must
        /// withdraw stale lots to free a place.
        /// </summary>
        public const int LotsPerOwner = 6;
        public const int LotsPerShop = 40;
        /// <summary>A lot left this many days ago is no longer on sale.</summary>
        public const int KeepDays = 14;
        /// <summary>The highest price a lot may be asked for, each.</summary>
        public const int MostPrice = 9600;

        public System.Func<int> Today;
        public System.Func<string, bool> Takes;
        /// <summary>Whether an item may be left on commission.</summary>
        public System.Func<string, ItemTag, bool> Tradable;

        /// <summary>
        /// Raised by every call that changes lots or debts, Clear included.
        /// </summary>
        public int Version { get; private set; }
        int Now => Today?.Invoke() ?? 0;

        public void Clear() { _lots.Clear(); _owed.Clear(); _next = 1; Version++; }

        /// <summary>What a shop keeps of a sale: a tenth, rounded up, at least one and never more than the sale.</summary>
        public static int Cut(int total) => total <= 0 ? 0 : Math.Min(total, Math.Max(1, (total + 9) / 10));

        public ConsignLot Lot(int id)
        {
            // Null when no lot has the id.
            return _lots.Find(l => l.Id == id);
        }

        /// <summary>What a shop currently has on sale.</summary>
        public List<ConsignLot> ForSale(string shop)
        {
            int today = Now;
            // A lot left on day 10 is on sale through day 23 and off the shelf on day 24. Its
            // goods stay in the lot until withdrawn.
            return _lots.FindAll(l => l.Shop == shop && l.Left > 0 && today - l.Day < KeepDays);
        }

        /// <summary>Lots a name has had with a shop, sold out or not -- so a sale that cleaned the shelf is still something to be paid.</summary>
        public List<ConsignLot> Of(string shop, string owner)
        {
            // Includes expired and sold-out lots.
            return _lots.FindAll(l => l.Shop == shop && l.Owner == owner);
        }

        /// <summary>What a shop owes a name out of what has sold for them.</summary>
        public long Owed(string shop, string owner)
        {
            // Shop and owner names compare case-sensitively here, unlike ledger accounts.
            return _owed.TryGetValue((shop, owner), out long v) ? v : 0;
        }

        /// <summary>What all shops owe all owners together.</summary>
        public long Held
        {
            get { long n = 0; foreach (long v in _owed.Values) n += v; return n; }
        }

        public int Lots => _lots.Count;

        /// <summary>Hand a set of a thing to a shop to sell for <paramref name="price"/> each.</summary>
        public ConsignWhy Leave(string owner, string shop, ITradeHands hands, string id, ItemTag tag, int n, int price, out ConsignLot lot)
        {
            lot = null;
            // Checks run in this order, and the first one that fails decides the reason returned.
            if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(shop) || hands?.Bag == null) return ConsignWhy.Missing;
            if (Takes != null && !Takes(shop)) return ConsignWhy.NotShop;
            if (n <= 0 || string.IsNullOrEmpty(id)) return ConsignWhy.Missing;
            if (price < 1 || price > MostPrice) return ConsignWhy.Price;
            if (Tradable != null && !Tradable(id, tag)) return ConsignWhy.Bound;
            // A stolen thing that is still hot is not taken in.
            if (tag.IsStolen && Storage.StorageLaw.Hot(tag, Now)) return ConsignWhy.Stolen;
            if (Of(shop, owner).FindAll(l => l.Left > 0).Count >= LotsPerOwner
                || _lots.FindAll(l => l.Shop == shop && l.Left > 0).Count >= LotsPerShop) return ConsignWhy.TooMany;
            // Held is checked before Take, so a bag short of n is refused before anything is
            // pulled.
            var had = TradeTable.Held(hands.Bag, id, tag);
            if (had < n) return ConsignWhy.Missing;
            if (!Take(hands.Bag, id, tag, n, owner))
            {
                // What came out before the refusal goes back into the bag.
                int pulled = had - TradeTable.Held(hands.Bag, id, tag);
                if (pulled > 0) hands.Bag.Put(id, tag, pulled, -1, owner);
                return ConsignWhy.Missing;
            }
            // Name is not set here. It stays null and is saved as an empty string.
            lot = new ConsignLot { Id = _next++, Owner = owner, Shop = shop, Item = id, Tag = tag, Left = n, Price = price, Day = Now };
            _lots.Add(lot);
            Version++;
            return ConsignWhy.None;
        }

        /// <summary>
        /// Buy some of a lot at its asking price: the coin leaves the buyer, the
        /// shop keeps its cut at once and is left owing the rest to the owner.
        /// </summary>
        public ConsignWhy Buy(string buyer, string shop, ITradeHands hands, int lotId, int n, int price)
        {
            var lot = Lot(lotId);
            // Expired lots cannot be bought, but they can still be withdrawn, since Withdraw has
            // no day check.
            if (lot == null || lot.Shop != shop || lot.Left <= 0 || Now - lot.Day >= KeepDays) return ConsignWhy.Closed;
            if (hands?.Bag == null || hands.Purse == null || string.IsNullOrEmpty(buyer)) return ConsignWhy.Missing;
            if (buyer == lot.Owner) return ConsignWhy.Own;
            // The buyer's price must equal the lot's, so a sale is refused when the price the
            // buyer saw is out of date.
            if (price != lot.Price || n <= 0 || n > lot.Left) return ConsignWhy.Stale;
            // Price is capped at MostPrice, but n is bounded only by Left, so a large enough lot
            // throws here instead of wrapping.
            int cost = checked(price * n);
            if (hands.Purse.Denars < cost) return ConsignWhy.NoCoin;
            if (hands.Bag.Fits(lot.Item, lot.Tag, n, -1) < n) return ConsignWhy.NoRoom;
            // Coin first, then the thing: a purse that will not do still walks away with both untouched.
            if (!hands.Purse.Spend(cost)) return ConsignWhy.NoCoin;
            int got = hands.Bag.Put(lot.Item, lot.Tag, n, -1, buyer);
            if (got < n)
            {
                // A short Put is undone: what went in is pulled back and the whole cost returned,
                // leaving the lot as it was.
                if (got > 0) Take(hands.Bag, lot.Item, lot.Tag, got, null);
                hands.Purse.Receive(cost);
                return ConsignWhy.NoRoom;
            }
            // A tenth rounded up, at least one: 5 gives 1, 90 gives 9, 95 gives 10, 101 gives 11.
            int cut = Cut(cost);
            lot.Left -= n;
            lot.Sold += n;
            // Price 30 × 3 is 90, so the shop keeps 9 and the owner is owed 81.
            _owed[(shop, lot.Owner)] = Owed(shop, lot.Owner) + (cost - cut);
            CutTo?.Invoke(shop, cut);
            // The cut leaves circulation against the buyer's name. The owner's share only changes
            // hands, so it is Moved, not Made.
            Ledger?.Gone("fee.consign", cut, buyer);
            Ledger?.Moved("consign", cost - cut);
            Version++;
            return ConsignWhy.None;
        }

        /// <summary>The shop's cut, handed to it.</summary>
        public System.Action<string, int> CutTo;
        /// <summary>The book everything here is counted in.</summary>
        public CoinLedger Ledger = CoinLedger.Shared;

        /// <summary>Take back what is left of a lot the owner brought in.</summary>
        public ConsignWhy Withdraw(string owner, string shop, ITradeHands hands, int lotId, out int back)
        {
            back = 0;
            var lot = Lot(lotId);
            if (lot == null || lot.Shop != shop || lot.Left <= 0) return ConsignWhy.Closed;
            if (lot.Owner != owner) return ConsignWhy.NotYours;
            if (hands?.Bag == null) return ConsignWhy.Missing;
            // Put may place fewer than are left. The rest stay in the lot, which is then kept.
            back = hands.Bag.Put(lot.Item, lot.Tag, lot.Left, -1, owner);
            if (back <= 0) return ConsignWhy.NoRoom;
            lot.Left -= back;
            // Removed only when empty and either never sold or fully paid out.
            Drop(lot);
            Version++;
            return ConsignWhy.None;
        }

        /// <summary>Pay a name what a shop owes it out of what has sold.</summary>
        public ConsignWhy Collect(string owner, string shop, ITradeHands hands, out int paid)
        {
            paid = 0;
            long owed = Owed(shop, owner);
            if (owed <= 0) return ConsignWhy.Nothing;
            if (hands?.Purse == null) return ConsignWhy.Missing;
            // Anything over int.MaxValue stays owed for a later Collect.
            paid = (int)Math.Min(int.MaxValue, owed);
            _owed[(shop, owner)] = owed - paid;
            if (owed - paid <= 0) _owed.Remove((shop, owner));
            hands.Purse.Receive(paid);
            // Empty lots for this owner and shop are forgotten once nothing is owed. While a
            // remainder is still owed they stay.
            foreach (var l in Of(shop, owner)) Drop(l);
            Version++;
            return ConsignWhy.None;
        }

        /// <summary>All sold and all paid, forgotten; sold out but still owed, kept until the money is there.</summary>
        void Drop(ConsignLot lot)
        {
            if (lot.Left <= 0 && (lot.Sold == 0 || Owed(lot.Shop, lot.Owner) <= 0)) _lots.Remove(lot);
        }

        /// <summary>Pull <paramref name="n"/> of an item out of a bag.</summary>
        static bool Take(Storage.IStoreSide bag, string id, ItemTag tag, int n, string by)
        {
            // From the high slots down.
            for (int i = bag.Count - 1; i >= 0 && n > 0; i--) { var it = bag[i]; if (it.Id != id || !it.Tag.Equals(tag)) continue; int c = Math.Min(n, it.Count); if (!bag.Take(i, c, by, out int gave)) return false; n -= c; }
            // True only when all n came out. A refused take returns false with the later slots
            // already taken.
            return n == 0;
        }

        public JObject Capture()
        {
            var lots = new JArray();
            foreach (var l in _lots)
                lots.Add(new JObject { ["id"] = l.Id, ["owner"] = l.Owner, ["name"] = l.Name ?? "", ["shop"] = l.Shop, ["item"] = l.Item, ["tag"] = l.Tag.ToString(), ["left"] = l.Left, ["price"] = l.Price, ["day"] = l.Day, ["sold"] = l.Sold });
            var owed = new JArray();
            foreach (var kv in _owed)
                owed.Add(new JObject { ["shop"] = kv.Key.Shop, ["owner"] = kv.Key.Owner, ["d"] = kv.Value });
            return new JObject { ["next"] = _next, ["lots"] = lots, ["owed"] = owed };
        }

        public void Restore(JToken data)
        {
            Clear();
            if (!(data is JObject o)) return;
            // _next is never below 1, and is raised past every restored id below so new lots never
            // reuse one.
            _next = Math.Max(1, (int?)o["next"] ?? 1);
            if (o["lots"] is JArray a)
                foreach (JToken t in a)
                {
                    var l = new ConsignLot
                    {
                        Id = (int?)t["id"] ?? 0, Owner = (string)t["owner"], Name = (string)t["name"] ?? "",
                        Shop = (string)t["shop"], Item = (string)t["item"], Tag = ItemTag.Parse((string)t["tag"]),
                        Left = (int?)t["left"] ?? 0, Price = (int?)t["price"] ?? 0, Day = (int?)t["day"] ?? 0, Sold = (int?)t["sold"] ?? 0
                    };
                    // Sold-out lots with Left 0 are kept, since they may still be owed for. Lots
                    // without an id, owner, shop, item or a price of at least 1 are dropped.
                    if (l.Id > 0 && !string.IsNullOrEmpty(l.Owner) && !string.IsNullOrEmpty(l.Shop) && !string.IsNullOrEmpty(l.Item) && l.Left >= 0 && l.Price >= 1)
                    {
                        _lots.Add(l);
                        _next = Math.Max(_next, l.Id + 1);
                    }
                }
            if (o["owed"] is JArray b)
                foreach (JToken t in b)
                {
                    string shop = (string)t["shop"], owner = (string)t["owner"];
                    long d = (long?)t["d"] ?? 0;
                    // Debts of zero or less are not restored, matching Collect, which removes a
                    // debt once it is paid.
                    if (!string.IsNullOrEmpty(shop) && !string.IsNullOrEmpty(owner) && d > 0) _owed[(shop, owner)] = d;
                }
        }

        readonly List<ConsignLot> _lots = new List<ConsignLot>();
        readonly Dictionary<(string Shop, string Owner), long> _owed = new Dictionary<(string Shop, string Owner), long>();
        int _next = 1;
    }
}
