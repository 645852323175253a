/*
 * Connects a player's inventory (the Bag side) to a merchant's shared stock (the Box side) for a
 * shop window. The base class caches three things: Eyes are rebuilt at most once per second of
 * unscaled time, unit prices are kept per side, id and tag until the state version, bag version or
 * eyes change, and the coin total is recomputed only when the bag version moves. MerchantLink
 * restocks the state when it is built, then each Move validates the request and quotes it. A
 * purchase of a thing from the box goes to BuyThing, which spawns world objects; every other move
 * goes to Goods, which transfers stacks and exchanges coin.
 */
using System;
using Games;
using RP.Economy;
using RP.Items;
using Storage;

namespace Interaction
{
    public abstract class TradeLinkBase : ITradeLink
    {
        public readonly Merchant Merchant;
        public readonly MerchantState State;

        /// <summary>
        /// Bag is wrapped once from the inventory given here, while Box always reads through State,
        /// so the stock it shows is the merchant's shared one.
        /// </summary>
        protected TradeLinkBase(Merchant merchant, MerchantState state, Player.CharacterInventory inventory)
        {
            Merchant = merchant;
            State = state;
            Inventory = inventory;
            Bag = BagStore.Side(inventory);
        }

        public IStoreSide Bag { get; }
        public IStoreSide Box => State.Stock;

        public IStoreCatalog Catalog => MerchantCatalog.Shared;
        public StoreLock Lock => NoLock;

        public Ownership Whose => Ownership.Nobodys;

        public int Purse => State.Purse;

        private static readonly StoreLock NoLock = new();

        protected readonly Player.CharacterInventory Inventory;

        /// <summary>
        /// Values are unit prices, because PriceOf always prices a stack of one.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<(StoreSide side, string id, ItemTag tag), TradePrice> _prices = new();

        /// <summary>
        /// Starting at int.MinValue marks nothing as priced yet, so the first PriceOf finds a
        /// mismatch and clears the empty cache.
        /// </summary>
        private int _pricedAt = int.MinValue;
        private int _pricedBag = int.MinValue;
        private TradeEyes _pricedEyes;

        private int _coin;
        private int _coinAt = int.MinValue;

        protected abstract float Heard { get; }

        protected abstract double Again(string id);
        protected abstract int Lately { get; }

        private float _eyesAt = float.NegativeInfinity;

        private TradeEyes _eyes;

        public abstract StoreResult Move(StoreSide from, int index, int toSlot, int n);

        /// <summary>
        /// Anything not coming from the Box is the merchant buying from the player, so it is
        /// bounded by State.Purse and judged through Eyes. From the Box the player buys, and only
        /// the player's Coin bounds it.
        /// </summary>
        protected TradeQuote Quote(StoreSide from, ItemStack s, int n)
        {
            return from != StoreSide.Box
                ? MerchantBook.QuoteSell(State.Kind, State.Stock, s, n, State.Purse, Catalog, Eyes)
                : MerchantBook.QuoteBuy(State.Kind, State.Stock, s, n, Coin);
        }

        /// <summary>
        /// Setting the timestamp to negative infinity makes the next read of Eyes rebuild them
        /// instead of waiting out the second.
        /// </summary>
        protected void LookAgain()
        {
            _eyesAt = float.NegativeInfinity;
        }

        public TradeEyes Eyes
        {
            get
            {
                // The negative-infinity start forces a build on the first read. For the hour, a
                // clock value of 605 gives (int)(605/60.0) = 10.
                if (UnityEngine.Time.unscaledTime - _eyesAt >= 1f)
                {
                    _eyesAt = UnityEngine.Time.unscaledTime;
                    _eyes = new TradeEyes
                    {
                        Today = StolenGoods.Today,
                        Village = Merchant.Village,
                        Self = Merchant.Self,
                        House = Merchant.House,
                        Thief = UnityEngine.Mathf.Clamp01(Heard),
                        Hour = MerchantBook.Clock == null ? 0 : (int)(MerchantBook.Clock() / 60.0),
                        Again = _again ??= Again,
                        Lately = Lately,
                    };
                }
                return _eyes;
            }
        }

        /// <summary>
        /// This caches the delegate, so every rebuilt TradeEyes reuses one Func instead of a fresh
        /// one made from the method group.
        /// </summary>
        private System.Func<string, double> _again;

        public TradePrice PriceOf(StoreSide side, ItemStack what)
        {
            TradeEyes eyes = Eyes;
            // Any change in the stock, purse, bag or eyes throws away every cached price at once.
            if (_pricedAt != State.Version || _pricedBag != Bag.Version || !_pricedEyes.Same(eyes))
            {
                _pricedAt = State.Version;
                _pricedBag = Bag.Version;
                _pricedEyes = eyes;
                _prices.Clear();
            }

            var key = (side, what.Id, what.Tag);
            if (!_prices.TryGetValue(key, out var price))
            {
                price = MerchantBook.PriceOf(State.Kind, State.Stock, side, new ItemStack(what.Id, 1, what.Tag), Catalog, eyes);
                _prices[key] = price;
            }

            return price;
        }

        /// <summary>
        /// This sums the inventory's money only when the bag's version changes, and gives 0 with no
        /// inventory.
        /// </summary>
        public int Coin
        {
            get
            {
                if (_coinAt != Bag.Version)
                {
                    _coinAt = Bag.Version;
                    _coin = Inventory == null ? 0 : Money.Total(Inventory);
                }
                return _coin;
            }
        }

        /// <summary>
        /// A trade link refuses shuffling within a side, take-all and lock changes.
        /// </summary>
        public bool Shift(StoreSide side, int from, int to, int n) => false;
        public int All(StoreSide from, System.Collections.Generic.List<StoreResult> into) => 0;
        public StoreDeny Unlock() => StoreDeny.Invalid;
        public StoreDeny Relock() => StoreDeny.Invalid;
    }

    /// <summary>The link a merchant is traded through. The wares and the purse belong to the MerchantState, so they survive the panel closing.</summary>
    public sealed class MerchantLink : TradeLinkBase
    {
        public event System.Action<StoreResult> Dealt;

        private readonly Player.Character actor;

        /// <summary>
        /// Restocking on opening brings the shelves and purse up to today before any quote is made.
        /// </summary>
        public MerchantLink(Merchant merchant, Player.Character actor) : base(merchant, merchant.State, Player.CharacterInventory.Of(actor))
        {
            this.actor = actor;
            State.Restock();
        }

        protected override float Heard => Merchant.HeardOfTheft(actor);

        /// <summary>Who walked in his door, for what he remembers of them.</summary>
        private string Seller => Chest.ActorId(actor);

        /// <summary>
        /// This is the seller's share of recent sales of this id. Lately exposes the tracker's
        /// version so the eyes can see that it moved.
        /// </summary>
        protected override double Again(string id) => SoldLately.Shared.Share(Seller, id);
        protected override int Lately => SoldLately.Shared.Version;

        public override StoreResult Move(StoreSide from, int index, int toSlot, int n)
        {
            IStoreSide source = from == StoreSide.Bag ? Bag : Box;
            // A bad index, an empty slot, a non-positive count or a missing inventory is denied
            // before quoting.
            if (Inventory == null || index < 0 || index >= source.Count || source[index].Count <= 0 || n <= 0)
            {
                return StoreResult.Denied(StoreDeny.Invalid, from);
            }

            ItemStack item = source[index];
            TradeQuote quote = Quote(from, item, n);
            // When the merchant recognises an offered item from the bag, Recognised is told with
            // the offered count before the denial goes back.
            if (quote.Go <= 0 && quote.Why == StoreDeny.Recognised && from == StoreSide.Bag) Merchant.Recognised(actor, new ItemStack(item.Id, n, item.Tag));
            if (quote.Go <= 0) return StoreResult.Denied(quote.Why, from);

            StoreResult result = from == StoreSide.Box && MerchantBook.IsThing(item.Id)
                ? BuyThing(index, item, quote)
                : Goods(from, index, item, quote);
            if (result.Moved > 0)
            {
                Dealt?.Invoke(result);
                // Only moves that shifted something notify listeners and record the trade with the
                // merchant's person.
                Life.Acquaintance.Traded(Merchant.Person as Player.NpcBrain, actor, result.Paid);
            }

            return result;
        }

        private StoreResult Goods(StoreSide from, int index, ItemStack s, TradeQuote q)
        {
            // Affordability is checked on the quoted total before anything moves.
            if (from == StoreSide.Box && !Money.CanAfford(q.Total, Inventory)) return StoreResult.Denied(StoreDeny.Poor, from);

            IStoreSide destination = from == StoreSide.Bag ? Bag : Box;
            IStoreSide source = from == StoreSide.Bag ? Box : Bag;
            StoreResult moved = StoreTransfer.Move(destination, index, source, -1, q.Go, Catalog, null, from);
            if (moved.Moved <= 0) return moved;

            // The payment follows what actually arrived, so a trade that lands less than the quote charges the coin priced for what landed.
            int paid = moved.Moved == q.Go ? q.Total : Again(from, s, moved.Moved);
            // When buying, the player pays and the purse grows. When selling, the merchant pays
            // out of the purse.
            if (from == StoreSide.Box)
            {
                Money.Pay(paid, Inventory, null);
                State.Purse += paid;
                Modes.Rp.CoinBook.Gone("merchant.buy", paid, actor);
            }
            else
            {
                Money.Give(paid, Inventory);
                State.Purse -= paid;
                Modes.Rp.CoinBook.Made("merchant.sale", paid, actor);
                Clean(s, moved.Moved);
                // The sale is recorded at reference worth times the count that landed, which feeds
                // Again for later quotes.
                SoldLately.Shared.Sold(Seller, s.Id, (double)MerchantBook.Ref(State.Kind, s.Id, s.Tag) * moved.Moved);
                LookAgain();
            }

            moved.Paid = paid;
            // If the transfer itself raised no denial, the quote's reason is kept, so a partly
            // refused quote still reports why.
            if (moved.Deny == StoreDeny.None && q.Why != StoreDeny.None) moved.Deny = q.Why;
            return moved;
        }

        /// <summary>
        /// This re-prices only the units that landed. Held(Box) is read after the transfer, so
        /// adding the moved count back gives the shelf count before a purchase. For example, 2 left
        /// after taking 3 gives 5, and the asks at 5, 4 and 3 are summed.
        /// </summary>
        private int Again(StoreSide from, ItemStack s, int moved)
        {
            if (from == StoreSide.Box)
            {
                int after = MerchantBook.Held(Box, s.Id) + moved, sum = 0;
                for (int i = 0; i < moved; i++) sum += MerchantBook.Ask(State.Kind, s.Id, s.Tag, after - i);
                return sum;
            }

            // For a sale, subtracting the moved count gives the shelf count before the sale, and
            // worth is summed as the shelf fills.
            int holding = MerchantBook.Held(Box, s.Id) - moved;
            double wanted = 0;
            MerchantBook.Judge(State.Kind, s, Eyes, out double want, out _);
            for (int i = 0; i < moved; i++) wanted += MerchantBook.Worth(State.Kind, s, holding + i, want, out _);
            // The 1e-9 keeps a sum landing a hair under a whole number from losing a coin to
            // Floor.
            return UnityEngine.Mathf.Max(0, (int)Math.Floor(wanted + 1e-9));
        }

        /// <summary>
        /// The units that just arrived are taken from the first stack with the same id and tag
        /// holding at least that many. They are put back without the stolen flag, and any that do
        /// not fit go back under the old tag to slot i.
        /// </summary>
        private void Clean(ItemStack s, int moved)
        {
            if (!s.Tag.IsStolen || moved <= 0) return;

            for (int i = 0; i < Box.Count; i++)
            {
                ItemStack held = Box[i];
                if (held.Id != s.Id || held.Tag != s.Tag || held.Count < moved) continue;
                if (!Box.Take(i, moved, null, out _)) continue;
                int back = Box.Put(s.Id, s.Tag.WithoutStolen(), moved);
                if (back < moved) Box.Put(s.Id, s.Tag, moved - back, i);
                return;
            }
        }

        /// <summary>
        /// The payment is taken before the stock, and it is refunded if the box cannot give up the
        /// quoted count.
        /// </summary>
        private StoreResult BuyThing(int index, ItemStack s, TradeQuote q)
        {
            UnityEngine.GameObject prefab = Saving.Content.Prefab(s.Id);
            if (prefab == null) return StoreResult.Denied(StoreDeny.Gone, StoreSide.Box);
            if (!Money.Pay(q.Total, Inventory, null)) return StoreResult.Denied(StoreDeny.Poor, StoreSide.Box);
            if (!Box.Take(index, q.Go, null, out _)) { Money.Give(q.Total, Inventory); return StoreResult.Denied(StoreDeny.Gone, StoreSide.Box); }

            State.Purse += q.Total;
            Modes.Rp.CoinBook.Gone("merchant.buy", q.Total, actor);

            UnityEngine.Vector2 at = (UnityEngine.Vector2)actor.transform.position + new UnityEngine.Vector2(0.3f, -0.2f);
            // Each item spawns 0.15 units further right of a point beside the actor. A pickup the
            // inventory cannot carry is dropped at its spawn point.
            for (int i = 0; i < q.Go; i++)
            {
                UnityEngine.GameObject made = Net.Items.WorldItems.SpawnThing(prefab, at + new UnityEngine.Vector2(0.15f * i, 0f));
                if (made != null && made.TryGetComponent(out Player.WeaponPickup pack) && !Inventory.Carry(pack)) pack.Drop(at + new UnityEngine.Vector2(0.15f * i, 0f));
            }
            return new StoreResult { Moved = q.Go, What = new ItemStack(s.Id, q.Go, s.Tag), From = StoreSide.Box, Paid = q.Total, Deny = q.Why };
        }
    }
}
