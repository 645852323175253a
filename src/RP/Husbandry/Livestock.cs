/*
 * Sells beasts from the trader into a pen and buys them back. It wraps the HusbandrySim's add and
 * remove with price quotes, a per-day sale count, and the trader's purse and stock kept in an
 * optional Market. QuoteBuy and QuoteSell build a LivestockLine whose Reason is null when the deal
 * may go ahead; Buy and Sell run them again before touching wallets, the sim or the market. Each
 * finished deal records its events both on the outcome and in the sim. With no market, purse and
 * stock read as zero and the toll falls back to 5%.
 */
using System;
using System.Collections.Generic;
using RP.Economy;

namespace RP.Husbandry
{
    /// <summary>
    /// Buying beasts from the trader and selling them back: a daily sale limit, the trader's
    /// purse and stock, and the market toll taken from every sale (fractions carried per seller).
    /// </summary>
    public sealed class Livestock
    {
        public const string StockKey = "animals";

        readonly HusbandrySim _sim;
        readonly Market _market;
        readonly TraderDef _trader;
        /// <summary>
        /// Counts beasts sold on day `_day` only. `_day` starts at long.MinValue, so no real day
        /// matches it before the first purchase.
        /// </summary>
        int _soldToday;
        /// <summary>
        /// The market-clock accumulators are drained by KeepOwnMarket once they reach a whole real
        /// minute or game hour.
        /// </summary>
        double _ownMinutes;
        double _ownSeconds;
        /// <summary>
        /// Holds the fraction of a coin each seller still owes in toll, keyed by player id.
        /// </summary>
        readonly Dictionary<ulong, double> _tollCarry = new Dictionary<ulong, double>();
        long _day = long.MinValue;

        /// <summary>Coin paid out for bought beasts so far.</summary>
        public double ImportsTotal { get; private set; }

        /// <summary>True when this keeps its own market clock (no host market ticks it).</summary>
        public bool OwnsMarket { get; }

        public Livestock(HusbandrySim sim, Market market = null, TraderDef trader = null, bool ownMarket = false)
        {
            _sim = sim ?? throw new ArgumentNullException(nameof(sim));
            _market = market;
            _trader = trader;
            OwnsMarket = ownMarket && market != null;
            // Seeds an owned market whose trader has no coin with PurseMax, clamped to at least
            // zero.
            if (OwnsMarket && Purse <= 0)
                _market.SetPurse(TraderId, Math.Max(0, _trader?.PurseMax ?? 0));
        }

        /// <summary>Advances an owned market once a real minute or a game hour has gathered.</summary>
        public void KeepOwnMarket(double realSeconds, double gameMinutes, int onlinePlayers)
        {
            if (!OwnsMarket) return;
            _ownSeconds += Math.Max(0.0, realSeconds);
            _ownMinutes += Math.Max(0.0, gameMinutes);
            // Short ticks are gathered and passed on as one advance. For example, two 30-second
            // ticks make a single call with 60. The whole sum is passed and then zeroed, and the
            // player count is at least 1.
            if (_ownSeconds >= 60.0)
            {
                _market.AdvanceRealTime(_ownSeconds, Math.Max(1, onlinePlayers));
                _ownSeconds = 0.0;
            }
            if (_ownMinutes >= 60.0)
            {
                _market.AdvanceGameTime(_ownMinutes);
                _ownMinutes = 0.0;
            }
        }

        /// <summary>Beasts the trader still sells today; -1 when there is no limit.</summary>
        public int LeftToday
        {
            get
            {
                if (_sim.Config.SellsPerDay <= 0) return -1;
                // A count left from an earlier day is ignored without being reset. With
                // SellsPerDay 3 and one sale today, this gives 2; with one sale yesterday, it
                // gives 3.
                return Math.Max(0, _sim.Config.SellsPerDay - (Today() == _day ? _soldToday : 0));
            }
        }

        /// <summary>
        /// A NaN sim clock counts as day 0.
        /// </summary>
        long Today() => !double.IsNaN(_sim.Now) ? (long)Math.Floor(_sim.Now / 1440.0) : 0L;

        public string TraderId => _trader?.Id ?? _sim.Config.Trader;

        public Market Market => _market;

        public int Purse => _market == null ? 0 : (int)Math.Floor(_market.Purse(TraderId));

        double F
        {
            get
            {
                // An F on the trader's "animals" buy entry wins. Otherwise the trader's own F is
                // used, or 0.5 when there is no trader.
                if (_trader == null || !_trader.Buys.TryGetValue(StockKey, out BuyEntry entry))
                    return _trader?.F ?? 0.5;
                return entry.F ?? _trader.F;
            }
        }

        double D
        {
            get
            {
                if (_trader == null || !_trader.Buys.TryGetValue(StockKey, out BuyEntry entry))
                    return 0.0;
                return entry.D;
            }
        }

        /// <summary>
        /// With no market the toll is 5% of each sale.
        /// </summary>
        double Toll => _market?.Config.MarketToll ?? 0.05;

        public LivestockLine QuoteBuy(string kind)
        {
            KindDef def = _sim.Config.Kind(kind);
            if (def == null) return new LivestockLine { Kind = kind, Reason = "unknown" };
            return new LivestockLine
            {
                Kind = kind,
                Price = def.Price,
                Reason = !def.Sold ? "not_sold" : LeftToday == 0 ? "sold_out" : null
            };
        }

        public List<LivestockLine> ForSale()
        {
            var lines = new List<LivestockLine>();
            string reason = LeftToday == 0 ? "sold_out" : null;
            foreach (KindDef def in _sim.Config.ForSale())
                lines.Add(new LivestockLine { Kind = def.Id, Price = def.Price, Reason = reason });
            return lines;
        }

        public LivestockLine QuoteSell(uint animal)
        {
            AnimalRecord record = _sim.Animal(animal);
            if (record == null) return new LivestockLine { Animal = animal, Reason = "unknown" };
            KindDef def = _sim.KindOf(record);
            var line = new LivestockLine
            {
                Animal = animal,
                Kind = record.Kind,
                Pen = record.Pen,
                Condition = (byte)Math.Max(0.0, Math.Min(100.0, Math.Round(record.Condition))),
                Carrying = record.Carrying,
                Young = def != null && def.Young
            };
            if (!record.Alive)
            {
                line.Reason = "dead";
                return line;
            }
            double stock = _market != null ? _market.Stock(TraderId, StockKey) : 0.0;
            // The trader's offer depends on the kind's base price, F, D and how many beasts the
            // trader already holds. A price of zero or less reads as not wanted. A purse short of
            // the price reads as no coin.
            line.Price = PriceRules.BuyPrice(def.Price, F, D, stock);
            if (line.Price <= 0) line.Reason = "not_wanted";
            else if (_market != null && _market.Purse(TraderId) < line.Price) line.Reason = "no_coin";
            return line;
        }

        public HusbandryOutcome Buy(ulong actor, string kind, uint pen, IWallet wallet)
        {
            var outcome = new HusbandryOutcome();
            LivestockLine line = QuoteBuy(kind);
            // The checks run in this order: the quote, then the pen, then the keeper, then the
            // sim's own rule, and the wallet last. Any denial before the wallet step leaves the
            // buyer's coin untouched. Spend is only called after Denars covers the price.
            if (line.Reason != null) return Deny(outcome, line.Reason, actor, pen);
            PenRecord record = _sim.Pen(pen);
            if (record == null) return Deny(outcome, "not_here", actor, pen);
            if (!record.Keeps(actor)) return Deny(outcome, "not_yours", actor, pen);
            string why = _sim.CanAdd(kind, actor, pen);
            if (why != null) return Deny(outcome, why, actor, pen);
            if (wallet == null || wallet.Denars < line.Price || !wallet.Spend(line.Price))
                return Deny(outcome, "no_money", actor, pen);

            AnimalRecord beast = _sim.Add(kind, actor, pen);
            ImportsTotal += line.Price;
            _market?.Ledger?.Gone("merchant.buy", line.Price, CoinLedger.AccountOf(actor));
            // The daily count rolls over only here, when a purchase lands on a new day.
            long today = Today();
            if (today != _day)
            {
                _day = today;
                _soldToday = 0;
            }
            _soldToday++;
            outcome.Animal = beast.Id;
            outcome.Value = line.Price;
            Add(outcome, new HusbandryEvent
            {
                Kind = HusbandryEventKind.Bought, Actor = actor, Owner = actor, Animal = beast.Id,
                Pen = pen, Item = kind, Value = line.Price
            });
            return outcome.Done();
        }

        public HusbandryOutcome Sell(ulong actor, uint animal, IWallet wallet)
        {
            var outcome = new HusbandryOutcome();
            AnimalRecord record = _sim.Animal(animal);
            if (record == null) return Deny(outcome, "unknown", actor, 0, animal);
            if (record.Owner != actor) return Deny(outcome, "not_yours", actor, 0, animal);
            LivestockLine line = QuoteSell(animal);
            if (line.Reason != null) return Deny(outcome, line.Reason, actor, 0, animal);

            // The trader pays the full price out of the purse and gains one beast in stock. A
            // seller's earlier toll carry only feeds the next toll.
            if (_market != null)
            {
                _market.SetPurse(TraderId, _market.Purse(TraderId) - line.Price);
                _market.SetStock(TraderId, StockKey, _market.Stock(TraderId, StockKey) + 1.0);
            }
            // the toll in whole coins; the fraction is carried to the seller's next sale
            double owed = line.Price * Toll + (_tollCarry.TryGetValue(actor, out double carry) ? carry : 0.0);
            int toll = (int)Math.Floor(owed + 1e-9);
            _tollCarry[actor] = owed - toll;
            // The seller gets the price minus the toll. A null wallet still completes the sale.
            wallet?.Receive(line.Price - toll);
            _market?.Ledger?.Made("merchant.sale", line.Price - toll, CoinLedger.AccountOf(actor));
            if (toll > 0) _market?.Income(toll, "toll", actor);

            // Kind and pen are read before the animal leaves the sim, so both events can carry
            // them.
            string kind = record.Kind;
            uint pen = record.Pen;
            _sim.Remove(animal);
            outcome.Animal = animal;
            outcome.Value = line.Price - toll;
            // The Sold event keeps the gross price in Value and the toll in Count. outcome.Value
            // holds the net amount instead.
            Add(outcome, new HusbandryEvent
            {
                Kind = HusbandryEventKind.Sold, Actor = actor, Owner = actor, Animal = animal,
                Pen = pen, Item = kind, Value = line.Price, Count = toll
            });
            Add(outcome, new HusbandryEvent
            {
                Kind = HusbandryEventKind.Gone, Actor = actor, Owner = actor, Animal = animal,
                Pen = pen, Item = kind, Reason = "sold"
            });
            return outcome.Done();
        }

        /// <summary>
        /// Every event goes both to the caller's outcome and into the sim's own record.
        /// </summary>
        void Add(HusbandryOutcome outcome, HusbandryEvent e)
        {
            outcome.Events.Add(e);
            _sim.Note(e);
        }

        /// <summary>
        /// Forwards to outcome.Deny, which takes the animal before the pen.
        /// </summary>
        static HusbandryOutcome Deny(HusbandryOutcome outcome, string why, ulong actor, uint pen = 0, uint animal = 0)
            => outcome.Deny(why, actor, animal, pen);
    }
}
