/*
 * Simulates a trading economy held in memory: each trader's purse, stock per item and units sold
 * today live in a TraderState keyed by trader id. Selling to a trader runs through Simulate, which
 * QuoteSell and SellBulk share, and then Apply moves the coin, stock, toll and events; haggled
 * sales settle through Apply as well. Buying from a trader goes through QuoteBuy and then Buy.
 * Coin taken from players as tolls, fees and rent enters Income, which records a share for the
 * King and spreads the pending remainder over the purses of non-fixed traders with Distribute.
 * AdvanceRealTime pays a budget the same way, AdvanceGameTime drains stock, Dawn resets daily caps
 * and fills fixed traders' purses, and WeekEnded charges rent. Snapshot and Restore carry all of
 * this state, including the per-actor fractional carries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using RP.Items;
using RP.Util;

namespace RP.Economy
{
    /// <summary>
    /// Server-authoritative simulation of purchases, sales and coin movement:
    /// inputs in, a <see cref="MarketOutcome"/> plus events out. The Multiplayer
    /// shell only supplies players, bags and purses.
    /// </summary>
    public sealed class Market
    {
        /// <summary>
        /// When null, Buy issues no documents and puts goods in the bag untagged.
        /// </summary>
        public DocumentStore Documents;

        /// <summary>Pays tolls, taxes and sales. Defaults to the process-wide
        /// shared ledger so existing call sites need no changes.</summary>
        public CoinLedger Ledger = CoinLedger.Shared;

        /// <summary>Optional lookups the shell provides; both may be null, in
        /// which case an empty name and day 0 are stamped.</summary>
        public Func<ulong, string> ActorName;
        /// <summary>
        /// Both lookups are read only in Buy, when a trader issues a document for the item bought.
        /// </summary>
        public Func<int> GameDay;

        /// <summary>
        /// Multiplies the real-time budget and the chest fill at Dawn. It is set by
        /// RecomputeStabilizer or SetStabilizer and persisted.
        /// </summary>
        public double Stabilizer { get; private set; } = 1.0;
        /// <summary>
        /// Replaced at each Dawn and fed to MinerScale and to the mine's precious output. Dawn
        /// clamps it to zero or more.
        /// </summary>
        public int ActiveMiners { get; private set; } = 1;

        /// <summary>
        /// The share of Income waiting to be placed in purses. Whatever Distribute cannot place
        /// because every eligible purse is full stays here, and later Income and AdvanceRealTime
        /// calls retry it.
        /// </summary>
        public double TreasuryPending { get; private set; }
        /// <summary>
        /// These totals only accumulate here and are saved and restored with the rest of the state.
        /// </summary>
        public double TreasuryIncomeTotal { get; private set; }
        public double KingsTotal { get; private set; }
        public double ImportsTotal { get; private set; }
        public double BudgetPaidTotal { get; private set; }

        /// <summary>
        /// Budget that AdvanceRealTime could not place because every eligible purse was full. It is
        /// kept and persisted.
        /// </summary>
        private double _budgetCarry;

        /// <summary>
        /// Holds one entry for each defined trader, created in the constructor. Other methods index
        /// it directly with t.Id and rely on that entry existing.
        /// </summary>
        private readonly Dictionary<string, TraderState> _state
            = new Dictionary<string, TraderState>(StringComparer.Ordinal);
        /// <summary>
        /// The fractional part of toll owed by each actor, added to that actor's next sale. Without
        /// it, rounding each toll down would lose coin over many small sales.
        /// </summary>
        private readonly Dictionary<ulong, double> _tollCarry = new Dictionary<ulong, double>();

        private readonly EconomyConfig _cfg;
        private readonly TraderDefs _defs;
        /// <summary>
        /// May be null. Reference prices are then 0, and nothing counts as kept, as gear or as an
        /// issued item name.
        /// </summary>
        private readonly ItemDefs _items;
        /// <summary>
        /// Optional. Without it MinerScale stays 1 and Dawn fills no chests.
        /// </summary>
        private readonly MineBudget _mine;

        public Market(EconomyConfig cfg, TraderDefs traders, ItemDefs items, MineBudget mine = null)
        {
            // Null arguments fall back to defaults, so no later code has to null-check the config
            // or the trader definitions.
            _cfg = cfg ?? new EconomyConfig();
            _defs = traders ?? new TraderDefs();
            _items = items;
            _mine = mine;
            // Every trader starts with a zero purse and empty stock. Restore or SetPurse must fund
            // them.
            foreach (var t in _defs.All) _state[t.Id] = new TraderState();
            // Reference-price overrides from the config are pushed into the item definitions, so
            // Ref sees them.
            items?.SetOverrides(_cfg.RefOverrides);
        }

        #region access

        public EconomyConfig Config => _cfg;

        public double Purse(string trader)
        {
            // An unknown or null trader reads as 0. A null id is mapped to "" because Dictionary
            // throws on a null key.
            return _state.TryGetValue(trader ?? "", out var st) ? st.Purse : 0.0;
        }

        public double Stock(string trader, string item)
        {
            return _state.TryGetValue(trader ?? "", out var st) && st.Stock.TryGetValue(item, out var s)
                ? s : 0.0;
        }

        public void SetPurse(string trader, double denars)
        {
            // Negative amounts clamp to 0. An unknown trader is ignored, and no state is created
            // for it.
            if (_state.TryGetValue(trader ?? "", out var st)) st.Purse = Math.Max(0, denars);
        }

        public void SetStock(string trader, string item, double s)
        {
            // Same rule as SetPurse. The item key is created if it is missing.
            if (_state.TryGetValue(trader ?? "", out var st)) st.Stock[item] = Math.Max(0, s);
        }

        /// <summary>
        /// Units of each item set aside by TakeUrbura, keyed by item id. It is public so the shell
        /// can read and draw from it, and it is persisted by Snapshot.
        /// </summary>
        public readonly Dictionary<string, int> UrburaStock = new Dictionary<string, int>(StringComparer.Ordinal);

        #endregion

        #region pricing and whether a merchant want an item

        private int Ref(string item, ItemTag tag)
        {
            // Without item definitions every price is 0, which Simulate treats as glutted and
            // OpenHaggle usually routes to bulk.
            if (_items == null) return 0;
            // A quality-tagged item is priced at its quality. Otherwise the plain reference price
            // is used, with a negative value clamped to 0.
            return tag.HasQuality ? _items.PriceAt(item, tag) : Math.Max(0, _items.RefPrice(item));
        }

        /// <summary>Scales C and D by the active miners when the trader asks for it.</summary>
        private double MinerScale(TraderDef t)
        {
            // Returns 1.0 unless the trader opts in and a mine budget is present.
            return t.ScaleWithActiveMiners && _mine != null ? _mine.Scale(ActiveMiners) : 1.0;
        }

        /// <summary>What a trader pays for an item, or null with the reason not
        /// to. By name first, then by gear kind ("weapons" / "armour").</summary>
        private BuyEntry EntryFor(TraderDef t, string item, out string why)
        {
            // The order of checks decides the reason reported: kept item first, then a noble
            // piece, then "not_wanted".
            why = null;
            // A kept item is never sold.
            if (_items != null && _items.KeptOnDeath(item)) { why = "kept_item"; return null; }
            var g = _items?.GearOf(item);
            // A noble weapon or armour piece is refused only by traders whose Excludes contains
            // "noble".
            if (g != null && g.Noble && t.Excludes.Contains("noble")) { why = "noble_piece"; return null; }
            // An entry for the exact item wins over the gear-kind category entry.
            if (t.Buys.TryGetValue(item, out var e)) return e;
            // A gear kind other than Weapon maps to "armour". Items with no gear record can only
            // match by name.
            if (g != null && t.Buys.TryGetValue(g.Kind == GearKind.Weapon ? "weapons" : "armour", out e)) return e;
            why = "not_wanted";
            return null;
        }

        /// <summary>Side-effect-free: for the HUD, Status command and UI.</summary>
        public SellQuote QuoteSell(string trader, string item, int count, ItemTag tag = default)
        {
            // The quote holds only a reason for an unknown trader. Otherwise it runs the same
            // Simulate that SellBulk uses, so the accepted count and total match what a sale would
            // do.
            var q = new SellQuote();
            var t = _defs.Get(trader);
            if (t == null) { q.Reason = "unknown_trader"; return q; }
            int r = Ref(item, tag);
            // The counter tells the UI whether the item must be haggled or can be sold in bulk.
            q.Counter = CounterOf(t, item, tag, count);
            Simulate(t, item, tag, count, r, out q.Accepted, out q.Total, out q.Reason);
            return q;
        }

        /// <summary>The worth the merchant counters at, from the item's reference
        /// price, his demand and his current stock.</summary>
        public int HaggleWorthOf(string trader, string item, ItemTag tag = default)
        {
            var t = _defs.Get(trader);
            return t == null ? 0 : HaggleWorthOf(t, item, tag);
        }

        private int HaggleWorthOf(TraderDef t, string item, ItemTag tag)
        {
            // The reason is discarded. An item the trader does not want simply has worth 0.
            var e = EntryFor(t, item, out _);
            if (e == null) return 0;
            // An item the trader has never taken counts as zero stock.
            double stock = _state[t.Id].Stock.TryGetValue(item, out var s) ? s : 0.0;
            return PriceRules.HaggleWorth(Ref(item, tag), e.D * MinerScale(t), stock);
        }

        private Counter CounterOf(TraderDef t, string item, ItemTag tag, int count)
        {
            // A fixed trader, or any count above one, always goes to bulk. A single unit is left
            // to PriceRules, which compares the haggle worth against the configured minimum.
            return !t.Fixed && count <= 1
                ? PriceRules.CounterFor(HaggleWorthOf(t, item, tag), count, _cfg.HaggleMinWorth)
                : Counter.Bulk;
        }

        /// <summary>Shared decision so the quote and the sale can never disagree.</summary>
        private void Simulate(TraderDef t, string item, ItemTag tag, int count, int refPrice,
                              out int accepted, out int total, out string reason)
        {
            // Works only on local copies of purse and stock, so calling this changes no state.
            // Apply does the real bookkeeping afterwards.
            accepted = 0; total = 0; reason = null;
            // An item tagged with a document is never bought.
            if (tag.HasDocument) { reason = "kept_item"; return; }
            // EntryFor sets the reason when it returns null, and that reason is returned as is.
            var e = EntryFor(t, item, out reason);
            if (e == null) return;
            var st = _state[t.Id];
            // An entry's own F overrides the trader-wide F.
            double f = e.F ?? t.F;
            double purse = st.Purse;

            if (t.Fixed)
            {
                // The 1e-9 keeps a product such as 2.9999999 from flooring to 2. For example, a
                // reference price of 10 with f 0.5 gives 5 per unit.
                int unit = (int)Math.Floor(refPrice * f + 1e-9);
                if (unit <= 0) { reason = "glutted"; return; }
                // Each unit costs the same amount. With a unit of 5, a purse of 12 and a count of
                // 3, two units are accepted for 10 and the reason becomes "no_coin_today".
                while (accepted < count && purse >= unit) { accepted++; total += unit; purse -= unit; }
                if (accepted < count) reason = "no_coin_today";
                return;
            }

            // Only this branch uses stock and D. A fixed trader's price ignores both.
            double d = e.D * MinerScale(t);
            double stock = st.Stock.TryGetValue(item, out var s0) ? s0 : 0.0;
            // Each pass re-prices with the stock already raised by the units accepted so far.
            // Later units can therefore fetch less or be refused, while the units accepted earlier
            // keep counting.
            while (accepted < count)
            {
                // Refusal stops the loop but keeps what was accepted before. SellBulk still pays
                // for those units, with "glutted" as its informative reason.
                if (PriceRules.Refuses(refPrice, f, d, stock, _cfg.RefuseBelowShare))
                { reason = "glutted"; return; }

                double unit = PriceRules.BuyValue(refPrice, f, d, stock);
                if (unit >= 1.0)
                {
                    // A unit worth at least 1 is paid its floored value. The 1e-9 guards against
                    // floating-point error.
                    int pay = (int)Math.Floor(unit + 1e-9);
                    if (purse < pay) { reason = "no_coin_today"; return; }
                    purse -= pay; total += pay; accepted++; stock += 1;
                    continue;
                }
                // A unit worth less than 1 is sold in lots. A whole lot fetches one coin.
                int lot = PriceRules.LotSize(unit);
                // Only whole lots clear. With a lot of 4 and 6 units left, 4 are taken and the
                // remaining 2 stop the loop as "lot_incomplete".
                if (count - accepted < lot) { reason = "lot_incomplete"; return; }
                if (purse < 1.0) { reason = "no_coin_today"; return; }
                // A lot counts as several units but costs the purse just 1.
                purse -= 1; total += 1; accepted += lot; stock += lot;
            }
        }

        /// <summary>Atomic: re-checks the bag and removes exactly what it
        /// accepted, so two racing sells cannot both pay for the same copper.</summary>
        public MarketOutcome SellBulk(ulong actor, string trader, string item,
                                      int count, IItemStore bag, IWallet wallet, ItemTag tag = default)
        {
            var o = new MarketOutcome();
            var t = _defs.Get(trader);
            if (t == null) return o.Deny("unknown_trader", actor, trader, item);
            // The bag is checked before anything else, so a sale never pays for items the player
            // no longer holds.
            if (bag.Count(item, tag) < count || count <= 0)
                return o.Deny("missing_items", actor, trader, item);

            int r = Ref(item, tag);
            // A single unit worth haggling over is refused here, so the player has to go through
            // OpenHaggle and SettleHaggle.
            if (CounterOf(t, item, tag, count) == Counter.Haggle)
                return o.Deny("use_haggle", actor, trader, item);
            Simulate(t, item, tag, count, r, out int accepted, out int total, out string reason);
            // Nothing was accepted, so the bag is left alone. A null reason falls back to
            // "not_wanted".
            if (accepted <= 0) return o.Deny(reason ?? "not_wanted", actor, trader, item);

            // Only the accepted units are removed. The rest of the requested count stays in the
            // bag.
            bag.Take(item, accepted, tag);
            Apply(o, actor, t, item, tag, accepted, total, wallet);
            // Set after Apply so that the reason Simulate gave for stopping early reaches the
            // caller on a successful outcome.
            o.Reason = reason;   // e.g. "lot_incomplete" is informative, not fatal
            return o;
        }

        private void Apply(MarketOutcome o, ulong actor, TraderDef t, string item, ItemTag tag,
                           int accepted, int total, IWallet wallet)
        {
            var st = _state[t.Id];
            // The purse is charged the gross total. The toll is cut from the player's payout, not
            // from the trader.
            st.Purse -= total;
            // A fixed trader's stock is not raised, matching Simulate, where a fixed trader's
            // price never depends on stock.
            if (!t.Fixed)
            {
                st.Stock[item] = (st.Stock.TryGetValue(item, out var s) ? s : 0.0) + accepted;
            }

            // The toll must be computed before paying out, because the wallet and the ledger both
            // receive the net amount.
            int tax = Toll(actor, total);
            // A null wallet is allowed. The sale still completes, and the net coin is simply not
            // credited anywhere.
            wallet?.Receive(total - tax);
            Ledger?.Made("merchant.sale", total - tax, CoinLedger.AccountOf(actor));

            o.Ok = true; o.Count = accepted; o.Total = total;
            o.Events.Add(new EconomyEvent
            {
                Kind = EconomyEventKind.Sold, Actor = actor, Trader = t.Id,
                Item = item, Count = accepted, Value = total, Tag = tag
            });

            // Only a non-zero toll produces a TollPaid event and an Income call.
            if (tax > 0)
            {
                o.Events.Add(new EconomyEvent
                {
                    Kind = EconomyEventKind.TollPaid, Actor = actor, Trader = t.Id, Value = tax
                });
                // The toll enters the treasury as income, so part of it flows back into merchant
                // purses.
                o.Events.AddRange(Income(tax, "toll", actor));
            }
        }

        private int Toll(ulong actor, int total)
        {
            // A non-positive toll rate or total charges nothing and leaves the carry untouched.
            if (_cfg.MarketToll <= 0 || total <= 0) return 0;
            double exact = total * _cfg.MarketToll
                         + (_tollCarry.TryGetValue(actor, out var c) ? c : 0.0);
            // Min keeps the tax from exceeding the sale. For example, at a rate of 0.05 a sale of
            // 30 gives 1.5: the tax is 1 and 0.5 carries over. A later sale of 10 then gives 0.5 +
            // 0.5 = 1.0, so the tax is 1 and the carry returns to 0.
            int tax = Math.Min(total, (int)Math.Floor(exact + 1e-9));
            // What remains is the fraction below one coin. It is kept per actor, so tolls from
            // different players never mix.
            _tollCarry[actor] = exact - tax;
            return tax;
        }

        #endregion

        #region haggling

        /// <summary>The most a trader will give for one unit of this item right
        /// now. A fixed trader and a purchase that would be bulk anyway have no
        /// haggling and say so here.</summary>
        public HaggleTerms OpenHaggle(string trader, string item, ItemTag tag = default,
                                      HaggleContext? context = null)
        {
            var h = new HaggleTerms();
            var t = _defs.Get(trader);
            // Every early return leaves Ok false and gives only a reason.
            if (t == null) { h.Reason = "unknown_trader"; return h; }
            // A kept record opens no terms: no haggling and no bulk sale.
            if (tag.HasDocument) { h.Reason = "kept_item"; return h; }
            var e = EntryFor(t, item, out var why);
            if (e == null) { h.Reason = why; return h; }
            int r = Ref(item, tag);
            // A fixed trader, or an item whose plain reference price is already below the haggle
            // minimum, goes to bulk before stock is even looked at.
            if (t.Fixed || PriceRules.CounterFor(r, 1, _cfg.HaggleMinWorth) == Counter.Bulk)
            { h.Reason = "use_bulk"; return h; }

            var st = _state[t.Id];
            double ds = e.D * MinerScale(t);
            double stock = st.Stock.TryGetValue(item, out var s) ? s : 0.0;
            // Uses the same refusal test as Simulate, so a glutted item cannot be haggled either.
            if (PriceRules.Refuses(r, e.F ?? t.F, ds, stock, _cfg.RefuseBelowShare))
            { h.Reason = "glutted"; return h; }

            int worth = PriceRules.HaggleWorth(r, ds, stock);
            // Checked a second time on the worth after demand and stock, since high stock can push
            // an item below the haggle minimum.
            if (PriceRules.CounterFor(worth, 1, _cfg.HaggleMinWorth) == Counter.Bulk)
            { h.Reason = "use_bulk"; return h; }

            // Without a context the generous defaults are used for mood and skill.
            var ctx = context ?? HaggleContext.Generous;
            h.Ok = true;
            h.Worth = worth;
            // Floored, so the purse bound compared against the agreed price is a whole number.
            h.Purse = (int)Math.Floor(st.Purse);
            h.Shrewd = t.Shrewd;
            // The maximum price never exceeds the worth, whatever mood, skill, shrewdness and
            // purse allow.
            h.MaxPrice = Math.Min(h.Worth,
                PriceRules.HaggleMaxPrice(h.Worth, ctx.Mood, ctx.Skill, t.Shrewd, h.Purse));
            return h;
        }

        /// <summary>Settles an appraisal at the price agreed. Atomic like every
        /// sale here: the bag is re-checked and exactly one unit taken. Any price
        /// up to the trader's maximum clears.</summary>
        public MarketOutcome SettleHaggle(ulong actor, string trader, string item, int agreed,
                                          IItemStore bag, IWallet wallet, ItemTag tag = default,
                                          HaggleContext? context = null)
        {
            var o = new MarketOutcome();
            // Terms are recomputed from the live stock and purse, so an earlier quote cannot be
            // replayed after conditions change.
            var terms = OpenHaggle(trader, item, tag, context);
            if (!terms.Ok) return o.Deny(terms.Reason, actor, trader, item);
            if (bag.Count(item, tag) < 1) return o.Deny("missing_items", actor, trader, item);
            // A price of zero or less is reported as "over_worth" too.
            if (agreed <= 0) return o.Deny("over_worth", actor, trader, item);
            if (agreed > terms.MaxPrice)
            {
                // An agreed price above the maximum is recorded as Suspicious, with the bound in
                // the reason, before it is denied.
                o.Events.Add(new EconomyEvent
                {
                    Kind = EconomyEventKind.Suspicious, Actor = actor, Trader = trader,
                    Item = item, Count = 1, Value = agreed, Tag = tag,
                    Reason = "over_worth>" + terms.MaxPrice
                });
                return o.Deny("over_worth", actor, trader, item);
            }
            // Agreeing to a price the trader cannot pay is denied outright, never paid in part.
            if (agreed > terms.Purse) return o.Deny("no_coin_today", actor, trader, item);

            bag.Take(item, 1, tag);
            // Exactly one unit is sold, at the agreed price. Apply then raises stock and takes the
            // toll as in a bulk sale.
            Apply(o, actor, _defs.Get(trader), item, tag, 1, agreed, wallet);
            return o;
        }

        /// <summary>Window mode: the price was handed to the client at open, so
        /// the bounds are replayed from there rather than recomputed. Every check
        /// other than the clearing band holds — nothing is trusted.</summary>
        public MarketOutcome SettleHaggle(ulong actor, string trader, string item, int agreed,
                                          IItemStore bag, IWallet wallet, ItemTag tag, HaggleTerms issued)
        {
            var o = new MarketOutcome();
            var t = _defs.Get(trader);
            if (t == null) return o.Deny("unknown_trader", actor, trader, item);
            // Terms that were never issued as Ok cannot be settled. A missing reason falls back to
            // "use_bulk".
            if (!issued.Ok) return o.Deny(issued.Reason ?? "use_bulk", actor, trader, item);
            // The kept-document check is repeated because the tag here comes from the settle call,
            // not from the open.
            if (tag.HasDocument) return o.Deny("kept_item", actor, trader, item);
            if (bag.Count(item, tag) < 1) return o.Deny("missing_items", actor, trader, item);
            if (agreed <= 0) return o.Deny("over_worth", actor, trader, item);
            if (agreed > issued.MaxPrice)
            {
                o.Events.Add(new EconomyEvent
                {
                    Kind = EconomyEventKind.Suspicious, Actor = actor, Trader = trader,
                    Item = item, Count = 1, Value = agreed, Tag = tag,
                    Reason = "over_worth>" + issued.MaxPrice
                });
                return o.Deny("over_worth", actor, trader, item);
            }
            // The purse is read live and floored, as in OpenHaggle, so coin spent since the open
            // still counts.
            if (agreed > Math.Floor(_state[t.Id].Purse))
                return o.Deny("no_coin_today", actor, trader, item);

            bag.Take(item, 1, tag);
            Apply(o, actor, t, item, tag, 1, agreed, wallet);
            return o;
        }

        #endregion

        #region bulk sales

        /// <summary>What that trader sells for, how many are left today (-1 for
        /// no cap) and why not, if not. Never haggled down.</summary>
        public (int price, int stock, string reason) QuoteBuy(string trader, string item)
        {
            var t = _defs.Get(trader);
            if (t == null) return (0, 0, "unknown_trader");
            // Only items listed in the trader's Sells can be bought, whatever the trader buys.
            if (!t.Sells.TryGetValue(item, out var e)) return (0, 0, "not_sold_here");
            var st = _state[t.Id];
            int p;
            // A fixed price in the entry wins. Otherwise the price is derived from reference
            // price, G, demand and stock.
            if (e.Price.HasValue) p = e.Price.Value;
            else
            {
                int r = Ref(item, default);
                // A trader that does not buy the item contributes zero demand to its selling
                // price.
                double d = t.Buys.TryGetValue(item, out var b) ? b.D * MinerScale(t) : 0.0;
                double stock = st.Stock.TryGetValue(item, out var s) ? s : 0.0;
                p = PriceRules.SellPrice(r, t.G, d, stock);
            }
            // A PerDay of 0 or less means no cap, which is reported as -1. Otherwise what is left
            // is the cap minus SoldToday, floored at 0.
            int left = e.PerDay > 0
                ? Math.Max(0, e.PerDay - (st.SoldToday.TryGetValue(item, out var done) ? done : 0))
                : -1;
            // A negative price is returned as 0. Running out is reported as "sold_out", alongside
            // a normal price.
            return (Math.Max(0, p), left, left == 0 ? "sold_out" : null);
        }

        public MarketOutcome Buy(ulong actor, string trader, string item,
                                 int count, IItemStore bag, IWallet wallet)
        {
            var o = new MarketOutcome();
            var (price, left, err) = QuoteBuy(trader, item);
            // Any error other than "sold_out" denies at once. "sold_out" is left to the explicit
            // check below.
            if (err != null && err != "sold_out") return o.Deny(err, actor, trader, item);
            if (left == 0) return o.Deny("sold_out", actor, trader, item);
            if (count <= 0) return o.Deny("missing_items", actor, trader, item);
            // A capped item is trimmed to what is left. For example, a request of 5 with 3 left
            // buys 3.
            if (left > 0) count = Math.Min(count, left);
            int cost = price * count;
            // The wallet is charged before anything is handed over, and a failed Spend denies with
            // no change of state.
            if (wallet == null || !wallet.Spend(cost))
                return o.Deny("no_money", actor, trader, item);

            var t = _defs.Get(trader);
            var st = _state[t.Id];
            // SoldToday counts units for the daily cap and is cleared at Dawn.
            st.SoldToday[item] = (st.SoldToday.TryGetValue(item, out var done) ? done : 0) + count;
            // Only stock the trader already tracks is reduced, clamped at 0. Buying never creates
            // a stock entry.
            if (st.Stock.TryGetValue(item, out var s)) st.Stock[item] = Math.Max(0, s - count);

            ImportsTotal += cost;
            Ledger?.Gone("merchant.buy", cost, CoinLedger.AccountOf(actor));
            o.Ok = true; o.Count = count; o.Total = cost;

            // An item flagged as a thing, or gear that is not an ordinary item, is not put in the
            // bag here. Only a GearBought event reports it.
            bool thing = t.Sells[item].Thing || (_items != null && _items.IsGear(item) && !_items.IsItem(item));
            if (thing)
            {
                o.Events.Add(new EconomyEvent
                {
                    Kind = EconomyEventKind.GearBought, Actor = actor, Trader = trader,
                    Item = item, Count = count, Value = cost
                });
                return o;
            }

            // Goods go in the bag one at a time so that an issued document can
            // carry its own number.
            int dropped = 0;
            for (int i = 0; i < count; i++)
            {
                var tag = ItemTag.None;
                // A document is created for each unit only if the trader issues this item and a
                // store is attached.
                if (t.Issues.Contains(item) && Documents != null)
                {
                    var def = _items?.Item(item);
                    string who = ActorName?.Invoke(actor) ?? "";
                    // The item's display name is used when known, and the trader's NameSk falls
                    // back to its id.
                    var doc = Documents.Create(def?.Name ?? item, who, 0, t.NameSk ?? t.Id,
                                               GameDay?.Invoke() ?? 0, item);
                    tag = ItemTag.OfDocument(doc.Id);
                    o.Events.Add(new EconomyEvent
                    {
                        Kind = EconomyEventKind.DocumentIssued, Actor = actor, Trader = trader,
                        Item = item, Count = 1, Value = doc.Id, Tag = tag
                    });
                }
                // A null bag delivers nothing, so each unit counts as undelivered.
                int undelivered = bag?.Give(item, 1, tag) ?? 1;
                // Paid units that fail to fit are dropped, not refunded. Plain units are summed
                // into one event after the loop.
                if (undelivered > 0)
                {
                    o.Reason = "dropped";   // coin already spent; the rest is lost, never duplicated
                    // Plain goods are counted together; a document is reported on its own.
                    if (tag.IsNone) dropped += undelivered;
                    else o.Events.Add(new EconomyEvent
                    {
                        Kind = EconomyEventKind.Dropped, Actor = actor, Trader = trader,
                        Item = item, Count = undelivered, Tag = tag
                    });
                }
            }
            // Bought reports the full count and cost, including any units that were dropped.
            o.Events.Add(new EconomyEvent
            {
                Kind = EconomyEventKind.Bought, Actor = actor, Trader = trader,
                Item = item, Count = count, Value = cost
            });
            if (dropped > 0)
                o.Events.Add(new EconomyEvent
                {
                    Kind = EconomyEventKind.Dropped, Actor = actor, Trader = trader,
                    Item = item, Count = dropped
                });
            return o;
        }

        #endregion

        #region treasury, stabilizer and dawn

        /// <summary>The King's cut of everything charged publicly; the configured
        /// share of the fee goes back into merchant purses.</summary>
        public List<EconomyEvent> Income(double amount, string source, ulong actor = 0)
        {
            var events = new List<EconomyEvent>();
            // Zero or negative amounts add nothing and produce no events.
            if (amount <= 0) return events;
            TreasuryIncomeTotal += amount;
            // The King's share is only recorded in KingsTotal. The back-to-purses share is queued
            // separately, and the two are computed independently from the same amount.
            double kings = amount * _cfg.KingsShare;
            KingsTotal += kings;
            TreasuryPending += amount * _cfg.TreasuryBackToPurses;
            events.Add(new EconomyEvent
                { Kind = EconomyEventKind.Income, Actor = actor, Value = (long)Math.Round(amount), Reason = source });
            events.Add(new EconomyEvent
                { Kind = EconomyEventKind.KingsShare, Value = (long)Math.Round(kings), Reason = source });
            // Small fees would otherwise sit pending and build up a backlog.
            TreasuryPending = Distribute(TreasuryPending);
            return events;
        }

        /// <summary>Charges the public building fee.</summary>
        public bool ChargeStationFee(ulong actor, IWallet wallet, List<EconomyEvent> events = null)
        {
            int fee = _cfg.StationFee;
            // A fee of zero or less charges nothing and emits no events, and the call still
            // reports success.
            if (fee <= 0) return true;
            // On failure no event, ledger entry or income is recorded.
            if (wallet == null || !wallet.Spend(fee)) return false;
            events?.Add(new EconomyEvent { Kind = EconomyEventKind.FeePaid, Actor = actor, Value = fee });
            Ledger?.Gone("fee.station", fee, CoinLedger.AccountOf(actor));
            // The fee enters Income in full, so part of it returns to merchant purses.
            var inc = Income(fee, "stationFee", actor);
            events?.AddRange(inc);
            return true;
        }

        private double Distribute(double amount)
        {
            if (amount <= 0) return 0.0;
            // Up to four passes. Each pass re-shares what full purses could not absorb among the
            // traders that still have room.
            for (int pass = 0; pass < 4 && amount > 1e-9; pass++)
            {
                double open = 0;
                foreach (var t in _defs.All)
                    if (t.Weight > 0 && !t.Fixed && _state[t.Id].Purse < t.PurseMax)
                        open += t.Weight;
                // With every eligible purse full, the whole remaining amount is returned to the
                // caller.
                if (open <= 0) break;
                double spent = 0;
                foreach (var t in _defs.All)
                {
                    if (t.Weight <= 0 || t.Fixed) continue;
                    var st = _state[t.Id];
                    if (st.Purse >= t.PurseMax) continue;
                    // Each trader's share is proportional to its weight among open traders. For
                    // example, 100 split between two traders of weight 1 gives 50 each; if one has
                    // room for only 10, the other 40 is passed on.
                    double want = amount * t.Weight / open;
                    double got = Math.Min(t.PurseMax - st.Purse, want);
                    st.Purse += got;
                    // The part of a share that did not fit is collected for the next pass.
                    spent += want - got;
                }
                // In the example, the second pass finds only the roomier trader open and gives it
                // the 40.
                amount = spent;
            }
            // Anything still left after four passes is returned, not lost.
            return amount;
        }

        /// <summary>Real-time budget, scaled by players online and the stabilizer.</summary>
        public double AdvanceRealTime(double seconds, int onlinePlayers)
        {
            if (seconds <= 0) return 0.0;
            // The hourly rate per online player is prorated to the elapsed seconds and scaled by
            // the stabilizer. For example, 60 per hour, 3 players and 600 seconds at a stabilizer
            // of 1 gives 30.
            double rate = _cfg.BudgetPerOnlinePlayerRealHour
                        * Math.Max(0, onlinePlayers) * seconds / 3600.0 * Stabilizer;
            double before = TotalPurses();
            double carried = Distribute(rate);
            // The amount paid is measured as the change in total purses, so it excludes anything
            // Distribute handed back.
            double paid = TotalPurses() - before;
            BudgetPaidTotal += paid;
            _budgetCarry += carried;
            // Pending treasury coin gets another chance while purses may have room again.
            if (TreasuryPending > 0) TreasuryPending = Distribute(TreasuryPending);
            return paid;
        }

        private double TotalPurses()
        {
            double sum = 0;
            // Fixed traders are excluded, matching the traders Distribute pays.
            foreach (var t in _defs.All) if (!t.Fixed) sum += _state[t.Id].Purse;
            return sum;
        }

        /// <summary>Trader stock drains over game time.</summary>
        public void AdvanceGameTime(double gameMinutes)
        {
            // Zero or negative time drains nothing.
            if (gameMinutes <= 0) return;
            foreach (var t in _defs.All)
            {
                var st = _state[t.Id];
                // Only the miner scale applies here, not the entry's D. For non-opted traders it
                // is 1.
                double d = MinerScale(t);
                // The keys are copied because the loop assigns into the same dictionary.
                foreach (var item in new List<string>(st.Stock.Keys))
                {
                    // Items matched only by gear category drain at the category's rate. Items with
                    // no entry at all do not drain.
                    double c = t.Buys.TryGetValue(item, out var e) ? e.C : CategoryEntry(t, item)?.C ?? 0;
                    double drained = c * d;
                    // The rate is per game day (1440 minutes), so 720 minutes drains half of c
                    // times the scale. Stock never goes below 0.
                    st.Stock[item] = Math.Max(0, st.Stock[item] - drained * gameMinutes / 1440.0);
                }
            }
        }

        /// <summary>
        /// Mirrors the category fallback in EntryFor, without the kept or noble checks.
        /// </summary>
        private BuyEntry CategoryEntry(TraderDef t, string item)
        {
            var g = _items?.GearOf(item);
            if (g == null) return null;
            return t.Buys.TryGetValue(g.Kind == GearKind.Weapon ? "weapons" : "armour", out var e) ? e : null;
        }

        /// <summary>Dawn runs when the King sleeps.</summary>
        public List<EconomyEvent> Dawn(int activeMiners)
        {
            var events = new List<EconomyEvent>();
            // Set first, so the miner scale and the mine's output below use the new count.
            ActiveMiners = Math.Max(0, activeMiners);
            foreach (var t in _defs.All)
            {
                var st = _state[t.Id];
                // Every trader's daily caps reset, fixed or not.
                st.SoldToday.Clear();                      // daily import caps reset
                // Only fixed traders get a chest fill, and only when both the mine budget and the
                // item definitions are present.
                if (!t.Fixed || _mine == null || _items == null) continue;

                // The chest receives the worth of the mine's precious output at
                // reference price, up to its maximum.
                double value = _mine.PreciousValue(ActiveMiners, id => _items.RefPrice(id),
                                                   id => t.Buys.ContainsKey(id), _cfg.ChamberRate)
                             * Stabilizer;
                double before = st.Purse;
                // Capped at PurseMax, so the event reports the actual gain, which can be 0 for a
                // full chest.
                st.Purse = Math.Min(t.PurseMax, st.Purse + value);
                events.Add(new EconomyEvent
                    { Kind = EconomyEventKind.ChestFilled, Trader = t.Id, Value = (long)Math.Round(st.Purse - before) });
            }
            return events;
        }

        /// <summary>Recomputes the stabilizer from the coin held by active players.</summary>
        public double RecomputeStabilizer(double coinHeldByActive, int activePlayers)
        {
            // The result is bounded by the configured minimum and maximum passed in here.
            Stabilizer = PriceRules.Stabilizer(coinHeldByActive, activePlayers,
                _cfg.StabilizerTarget, _cfg.StabilizerMin, _cfg.StabilizerMax);
            return Stabilizer;
        }

        /// <summary>Restores a persisted rate; only negative values are clamped.</summary>
        public void SetStabilizer(double f)
        {
            // Negative values become 0. Values above the configured maximum are kept as given.
            Stabilizer = Math.Max(0.0, f);
        }

        #endregion

        /// <summary>Continuous credit toward urbura. The accumulator lives on the
        /// buyer, exactly like <see cref="_tollCarry"/>: units bought together pay
        /// once, not once each. Returns what is left over for the ordinary
        /// purchase and what was taken.</summary>
        public (int eligible, int accrued) TakeUrbura(ulong actor, string item, int count,
                                                      List<EconomyEvent> events = null)
        {
            // With nothing to take, or the rate off, the whole count stays eligible. A negative
            // count is returned as 0.
            if (count <= 0 || _cfg.Urbura <= 0) return (Math.Max(0, count), 0);
            // The carry is keyed by actor and item together, so fractions of different items never
            // combine.
            string key = actor.ToString(CultureInfo.InvariantCulture) + "/" + item;
            double exact = count * _cfg.Urbura
                         + (_urburaCarry.TryGetValue(key, out var c) ? c : 0.0);
            // For example, at a rate of 0.1, buying 3 gives 0.3 and takes nothing. A later 8 gives
            // 1.1, takes 1, carries 0.1 and returns (7, 1).
            int got = Math.Min(count, (int)Math.Floor(exact + 1e-9));
            _urburaCarry[key] = exact - got;
            if (got > 0)
            {
                // Only whole units taken are added to the stock and reported.
                UrburaStock[item] = (UrburaStock.TryGetValue(item, out var s) ? s : 0) + got;
                events?.Add(new EconomyEvent
                    { Kind = EconomyEventKind.Urbura, Actor = actor, Item = item, Count = got });
            }
            return (count - got, got);
        }

        /// <summary>
        /// The fractional part of the urbura credit per "actor/item" key, persisted by Snapshot.
        /// </summary>
        private readonly Dictionary<string, double> _urburaCarry
            = new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>Rentals per player: the kind rented and the weeks left unpaid.</summary>
        private readonly Dictionary<ulong, (string kind, int count)> _rentals
            = new Dictionary<ulong, (string kind, int count)>();

        public void SetRental(ulong actor, string kind)
        {
            // A null or empty kind removes the rental.
            if (string.IsNullOrEmpty(kind)) { _rentals.Remove(actor); return; }
            // Changing the kind keeps the count of unpaid weeks already owed.
            _rentals[actor] = (kind, _rentals.TryGetValue(actor, out var c) ? c.count : 0);
        }

        /// <summary>Charges rent and evicts after too many unpaid weeks. Players
        /// who were not online miss the cycle.</summary>
        public List<EconomyEvent> WeekEnded(Func<ulong, bool> wasOnline,
                                            Func<ulong, IWallet> walletOf)
        {
            var events = new List<EconomyEvent>();
            // With both rent and lucrum off, no rental is charged and nobody is evicted.
            if (!_cfg.RentOn && !_cfg.LucrumOn) return events;
            // The keys are copied because the loop may remove or reassign entries.
            foreach (var actor in new List<ulong>(_rentals.Keys))
            {
                // With no wasOnline callback, every renter is charged.
                if (wasOnline != null && !wasOnline(actor)) continue;   // inactivity misses the cycle
                var (kind, missed) = _rentals[actor];
                int amount = 0;
                // Rent applies only if the kind has a configured weekly price. Lucrum is added for
                // every renter.
                if (_cfg.RentOn && _cfg.RentPerGameWeek.TryGetValue(kind, out int r)) amount += r;
                if (_cfg.LucrumOn) amount += _cfg.LucrumPerGameWeek;
                // A rental that owes nothing this week keeps its unpaid count unchanged.
                if (amount <= 0) continue;

                var wallet = walletOf?.Invoke(actor);
                if (wallet != null && wallet.Spend(amount))
                {
                    // Any payment clears the unpaid streak.
                    _rentals[actor] = (kind, 0);
                    events.Add(new EconomyEvent
                        { Kind = EconomyEventKind.RentCharged, Actor = actor, Value = amount, Reason = kind });
                    Ledger?.Gone("rent", amount, CoinLedger.AccountOf(actor));
                    events.AddRange(Income(amount, "rent", actor));
                }
                else
                {
                    // For example, with eviction after 3 weeks a renter goes 1 unpaid, then 2, and
                    // is evicted at the third missed payment.
                    int weeks = missed + 1;
                    events.Add(new EconomyEvent
                        { Kind = EconomyEventKind.RentUnpaid, Actor = actor, Value = amount, Count = weeks, Reason = kind });
                    if (weeks >= _cfg.EvictAfterWeeksUnpaid)
                    {
                        _rentals.Remove(actor);
                        events.Add(new EconomyEvent
                            { Kind = EconomyEventKind.Evicted, Actor = actor, Reason = kind });
                    }
                    else
                    {
                        _rentals[actor] = (kind, weeks);
                    }
                }
            }
            return events;
        }

        #region persistence

        /// <summary>
        /// Writes every trader, the economy totals, all carries and the rentals into one object.
        /// Restore reads the same keys back.
        /// </summary>
        public JObject Snapshot()
        {
            var jt = new JObject();
            foreach (var kv in _state)
            {
                var stock = new JObject();
                // Stock and purses are rounded to four decimals, so a restore can differ by tiny
                // fractions.
                foreach (var s in kv.Value.Stock) stock[s.Key] = Math.Round(s.Value, 4);
                var sold = new JObject();
                foreach (var s in kv.Value.SoldToday) sold[s.Key] = s.Value;
                jt[kv.Key] = new JObject
                {
                    ["purse"] = Math.Round(kv.Value.Purse, 4),
                    ["stock"] = stock,
                    ["soldToday"] = sold
                };
            }
            var a = new JObject();
            // Actor ids are written with the invariant culture so that Restore can parse them
            // back.
            foreach (var kv in _tollCarry) a[kv.Key.ToString(CultureInfo.InvariantCulture)] = kv.Value;
            var uc = new JObject();
            foreach (var kv in _urburaCarry) uc[kv.Key] = kv.Value;
            var us = new JObject();
            foreach (var kv in UrburaStock) us[kv.Key] = kv.Value;
            var rs = new JObject();
            // Each rental is stored as a two-element array of the kind and the unpaid weeks.
            foreach (var kv in _rentals) rs[kv.Key.ToString(CultureInfo.InvariantCulture)] = new JArray(kv.Value.kind, kv.Value.count);
            return new JObject
            {
                ["v"] = 1,
                ["traders"] = jt,
                ["stabilizer"] = Stabilizer,
                ["activeMiners"] = ActiveMiners,
                ["treasuryPending"] = TreasuryPending,
                ["treasuryTotal"] = TreasuryIncomeTotal,
                ["kings"] = KingsTotal,
                ["imports"] = ImportsTotal,
                ["budgetPaid"] = BudgetPaidTotal,
                ["budgetCarry"] = _budgetCarry,
                ["tollCarry"] = a,
                ["urburaCarry"] = uc,
                ["urburaStock"] = us,
                ["rentals"] = rs
            };
        }

        public void Restore(JObject o)
        {
            // A null snapshot leaves the current state untouched.
            if (o == null) return;
            foreach (var kv in Js.Obj(o, "traders"))
            {
                // Traders missing from the current definitions are skipped. Traders missing from
                // the snapshot keep their current state.
                if (!_state.TryGetValue(kv.Key, out var st)) continue;
                st.Purse = Js.Dbl(kv.Value, "purse");
                // Stock and daily counts are replaced, not merged, so nothing from before the
                // restore remains.
                st.Stock.Clear();
                foreach (var s in Js.Obj(kv.Value, "stock"))
                    st.Stock[s.Key] = (double)s.Value;
                st.SoldToday.Clear();
                foreach (var s in Js.Obj(kv.Value, "soldToday"))
                    st.SoldToday[s.Key] = (int)s.Value;
            }
            // Missing fields fall back to 1.0 and 1, the same values a fresh Market starts with.
            Stabilizer = Js.Dbl(o, "stabilizer", 1.0);
            ActiveMiners = Js.Int(o, "activeMiners", 1);
            TreasuryPending = Js.Dbl(o, "treasuryPending");
            TreasuryIncomeTotal = Js.Dbl(o, "treasuryTotal");
            KingsTotal = Js.Dbl(o, "kings");
            ImportsTotal = Js.Dbl(o, "imports");
            BudgetPaidTotal = Js.Dbl(o, "budgetPaid");
            _budgetCarry = Js.Dbl(o, "budgetCarry");
            _tollCarry.Clear();
            foreach (var kv in Js.Obj(o, "tollCarry"))
                if (ulong.TryParse(kv.Key, out ulong id)) _tollCarry[id] = (double)kv.Value;
            _urburaCarry.Clear();
            foreach (var kv in Js.Obj(o, "urburaCarry"))
                _urburaCarry[kv.Key] = (double)kv.Value;
            UrburaStock.Clear();
            foreach (var kv in Js.Obj(o, "urburaStock"))
                UrburaStock[kv.Key] = (int)kv.Value;
            _rentals.Clear();
            foreach (var kv in Js.Obj(o, "rentals"))
                if (ulong.TryParse(kv.Key, out ulong r) && kv.Value is JArray ra && ra.Count >= 2)
                    _rentals[r] = ((string)ra[0], (int)ra[1]);
        }

        /// <summary>
        /// Mutable per-trader state. Simulate reads it, and Apply, Buy, Distribute,
        /// AdvanceGameTime, Dawn and Restore change it.
        /// </summary>
        private sealed class TraderState
        {
            public double Purse;
            /// <summary>
            /// Fractional units are allowed, because AdvanceGameTime drains stock continuously.
            /// </summary>
            public readonly Dictionary<string, double> Stock = new Dictionary<string, double>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> SoldToday = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        #endregion
    }
}
