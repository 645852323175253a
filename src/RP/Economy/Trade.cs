using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Items;

namespace RP.Economy
{
    /// <summary>One item line in a trade.</summary>
    public struct TradeLine
    {
        public string Id;
        public ItemTag Tag;
        public int Count;
        public TradeLine(string id, ItemTag tag, int count) { Id = id; Tag = tag; Count = count; }
    }

    /// <summary>One side's half of a deal. The items stay in that player's inventory until
    /// the deal settles.</summary>
    public sealed class TradeOffer
    {
        public readonly List<TradeLine> Goods = new List<TradeLine>();
        public int Coin;
        public bool Empty => Coin <= 0 && Goods.Count == 0;
    }

    /// <summary>
    /// One deal between two accounts. The offers are mutable while each of the two
    /// accepts independently; they trade the instant the second one does.
    /// </summary>
    public sealed class TradeDeal
    {
        public int Id;
        /// <summary>The player who asked first and the player who answered.</summary>
        public string A, B;
        public bool AcceptA, AcceptB;
        /// <summary>Changes every time anything is offered, so an <e>accept</e> sent against
        /// an offer the other player has already changed is refused rather than honoured.</summary>
        public int Version;
        public readonly TradeOffer OfA = new TradeOffer(), OfB = new TradeOffer();
        public bool Has(string account) => account == A || account == B;
        public string Other(string account) => account == A ? B : A;
        public TradeOffer Of(string account) => account == A ? OfA : OfB;
    }

    /// <summary>
    /// The pure rules of player-to-player trade, with no <c>UnityEngine</c> and no network.
    ///
    /// What holds here:
    /// <list type="bullet">
    ///   <item>Nothing moves until both sides accept, and nothing moves <b>partly</b>: an item
    ///   that will not fit anywhere aborts the whole deal and hands everything back.</item>
    ///   <item>Any change to any offer makes both accepts count for nothing, so nobody can be
    ///   caught out by an offer swapped under them.</item>
    ///   <item>Near, held and worth are checked again at the instant of the accept, not only
    ///   when the offer was typed in.</item>
    /// </list>
    /// </summary>
    public sealed class TradeTable
    {
        public const int MostLines = 12;
        public const double AskWaits = 30;

        /// <summary>The ledger both coin moves are recorded against.</summary>
        public CoinLedger Ledger = CoinLedger.Shared;

        /// <summary>How close the two must still be at the instant each asks and at the
        /// instant each accepts. Null leaves distance out of it.</summary>
        public Func<string, string, bool> Near;
        /// <summary>Is this item, with this tag, allowed to change hands? A <b>null</b>
        /// <see cref="Tradable"/> lets anything be traded.</summary>
        public Func<string, ItemTag, bool> Tradable;
        /// <summary>Seconds, for the ask that has not been answered yet. Zero until some clock
        /// is given.</summary>
        public Func<double> Clock;
        private double Now => Clock?.Invoke() ?? 0;

        private readonly Dictionary<string, TradeDeal> _byAccount = new Dictionary<string, TradeDeal>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by (asker, asked) with the time of the ask. A reverse pair means the other side
        /// has asked too.
        /// </summary>
        private readonly Dictionary<(string from, string to), double> _asks = new Dictionary<(string, string), double>();
        private int _next = 1;

        public TradeDeal Of(string account) => account != null && _byAccount.TryGetValue(account, out var d) ? d : null;
        /// <summary>
        /// Each open deal is stored under both of its accounts, so the count is halved.
        /// </summary>
        public int Open => _byAccount.Count / 2;

        /// <summary>Every deal open, each once. A copy, so it can be read while deals change.</summary>
        public List<TradeDeal> Deals
        {
            get
            {
                var all = new List<TradeDeal>();
                // Each deal appears twice among the values, so the list skips one it already
                // holds.
                foreach (var d in _byAccount.Values) if (!all.Contains(d)) all.Add(d);
                return all;
            }
        }

        /// <summary>Drops every deal and every ask.</summary>
        public void Clear() { _byAccount.Clear(); _asks.Clear(); }

        // ---------------------------------------------------------------- asking

        /// <summary>
        /// Ask <paramref name="to"/> to trade. The first time is only recorded, and the answer
        /// is <see cref="TradeWhy.Asked"/>; the other side asking back within
        /// <see cref="AskWaits"/> seconds is what opens the deal.
        ///
        /// Either side already trading is answered with <see cref="TradeWhy.Busy"/> before
        /// distance is checked or anything is recorded.
        /// </summary>
        public TradeWhy Ask(string from, string to, out TradeDeal deal)
        {
            deal = null;
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) return TradeWhy.Gone;
            if (from == to) return TradeWhy.Same;
            // Busy is checked before distance, so a busy pair is never told TooFar.
            if (Of(from) != null || Of(to) != null) return TradeWhy.Busy;
            if (Near != null && !Near(from, to)) return TradeWhy.TooFar;

            double now = Now;
            // A deal opens only if the other side asked first and at most AskWaits seconds ago.
            // With no Clock, Now is always 0, so an earlier reverse ask never expires.
            if (!_asks.TryGetValue((to, from), out double wasAsked) || now - wasAsked > AskWaits)
            {
                // Asking again refreshes this side's own ask time.
                _asks[(from, to)] = now;
                return TradeWhy.Asked;
            }
            // Answered.
            _asks.Remove((to, from));
            _asks.Remove((from, to));

            // A is the earlier asker. Version starts at 1, so a client's first accept must send 1.
            deal = new TradeDeal { Id = _next++, A = to, B = from, Version = 1 };
            _byAccount[to] = deal;
            _byAccount[from] = deal;
            return TradeWhy.None;
        }

        // ----------------------------------------------------------------- offering

        /// <summary>
        /// <paramref name="account"/>'s whole offer now, replacing the last one. The goods are
        /// checked against the hand <e>now</e>, coin against the purse <e>now</e> and every id
        /// against <see cref="Tradable"/>, but <e>nothing is taken until both have accepted</e>.
        /// Any change makes both accepts count for nothing.
        /// </summary>
        public TradeWhy Set(string account, ITradeHands hands, IReadOnlyList<TradeLine> goods, int coin)
        {
            var d = Of(account);
            if (d == null) return TradeWhy.Closed;
            if (hands == null) return TradeWhy.Gone;
            // Any bad argument refuses the whole offer, and the previous offer stays untouched.
            if (coin < 0 || goods == null) return TradeWhy.Missing;

            var set = new List<TradeLine>();
            foreach (var l in goods)
            {
                if (l.Count <= 0 || string.IsNullOrEmpty(l.Id)) return TradeWhy.Missing;
                // Lines with the same id and tag are merged. The checked sum throws
                // OverflowException rather than wrapping negative.
                int at = set.FindIndex(m => m.Id == l.Id && m.Tag.Equals(l.Tag));
                if (at >= 0) set[at] = new TradeLine(l.Id, l.Tag, checked(set[at].Count + l.Count));
                else set.Add(l);
            }
            // The line limit counts merged lines, so repeats of one item take a single line.
            if (set.Count > MostLines) return TradeWhy.TooMany;
            foreach (var l in set)
            {
                if (Tradable != null && !Tradable(l.Id, l.Tag)) return TradeWhy.Bound;
                if (Held(hands.Bag, l.Id, l.Tag) < l.Count) return TradeWhy.Missing;
            }
            // A missing purse counts as zero coin. An offer of zero coin always passes.
            if (coin > (hands.Purse?.Denars ?? 0)) return TradeWhy.NoCoin;

            var o = d.Of(account);
            o.Goods.Clear();
            o.Goods.AddRange(set);
            o.Coin = coin;
            // Even an identical resubmission clears both accepts and bumps Version.
            Changed(d);
            return TradeWhy.None;
        }

        private static void Changed(TradeDeal d)
        {
            d.AcceptA = d.AcceptB = false;
            d.Version++;
        }

        // ------------------------------------------------------------------ answer

        /// <summary>
        /// <paramref name="account"/> accepts against the offer <paramref name="version"/> that
        /// their screen shows. <paramref name="done"/> is true on the accept that settles it,
        /// where goods and coin change hands, and false on every accept before that.
        /// </summary>
        public TradeWhy Accept(string account, int version, Func<string, ITradeHands> handsOf, out bool done)
        {
            done = false;
            var d = Of(account);
            if (d == null) return TradeWhy.Closed;
            // A stale version is refused before the accept flag is set, so it leaves no mark.
            if (version != d.Version) return TradeWhy.Stale;
            // Distance is checked again on every accept, not only when the deal opened.
            if (Near != null && !Near(d.A, d.B)) return TradeWhy.TooFar;

            // Of(account) already proved membership, so any account other than A is B.
            if (account == d.A) d.AcceptA = true; else d.AcceptB = true;
            if (!d.AcceptA || !d.AcceptB) return TradeWhy.None;

            // A null handsOf hands Swap two nulls, which answers Gone.
            var wasItDone = Swap(d, handsOf?.Invoke(d.A), handsOf?.Invoke(d.B));
            // A failed settle leaves the deal open but clears both accepts and bumps Version, so
            // both sides must accept the current offer again.
            if (wasItDone != TradeWhy.None) { Changed(d); return wasItDone; }
            done = true;
            // The deal is closed only after goods and coin have moved.
            Close(d);
            return TradeWhy.None;
        }

        public void Unaccept(string account)
        {
            var d = Of(account);
            if (d == null) return;
            // Version is left alone here, so the other side's accept stays standing.
            if (account == d.A) d.AcceptA = false; else d.AcceptB = false;
        }

        /// <summary>Drops the account's deal and every ask to or from it. Returns the name of
        /// whoever the deal was with, so they can be told.</summary>
        public string Cancel(string account)
        {
            var d = Of(account);
            // The keys are copied first, because removing from a dictionary while enumerating it
            // throws.
            foreach (var k in new List<(string from, string to)>(_asks.Keys))
                if (k.from == account || k.to == account) _asks.Remove(k);
            // Asks are dropped even when the account has no open deal.
            if (d == null) return null;
            Close(d);
            return d.Other(account);
        }

        private void Close(TradeDeal d) { _byAccount.Remove(d.A); _byAccount.Remove(d.B); }

        /// <summary>How many of <paramref name="id"/> with <paramref name="tag"/> there are in
        /// the bag.</summary>
        public static int Held(Storage.IStoreSide bag, string id, ItemTag tag)
        {
            int n = 0;
            if (bag == null) return 0;
            for (int i = 0; i < bag.Count; i++)
            {
                var s = bag[i];
                // Sums across every stack with the same id and tag.
                if (s.Id == id && s.Tag.Equals(tag)) n += s.Count;
            }
            return n;
        }

        // ---------------------------------------------------------------- settling

        private struct Step { public Storage.IStoreSide Bag; public string Id; public ItemTag Tag; public int Count; public bool Took; }

        private TradeWhy Swap(TradeDeal d, ITradeHands ha, ITradeHands hb)
        {
            // Both bags and both purses must exist before anything is checked or moved.
            if (ha == null || hb == null || ha.Bag == null || hb.Bag == null || ha.Purse == null || hb.Purse == null) return TradeWhy.Gone;

            // Both sides are checked before the first move, so the common failures roll nothing
            // back.
            var check = Check(d.OfA, ha);
            if (check == TradeWhy.None) check = Check(d.OfB, hb);
            if (check != TradeWhy.None) return check;

            var done = new List<Step>();
            int paidA = 0, paidB = 0;
            // Order is A's goods, B's goods, A's coin, then B's coin. The && stops at the first
            // failure, so paidA and paidB hold only what was actually spent.
            if (!(Move(d.OfA, ha.Bag, hb.Bag, d.A, done)
                  && Move(d.OfB, hb.Bag, ha.Bag, d.B, done)
                  && Pay(ha.Purse, d.OfA.Coin, ref paidA)
                  && Pay(hb.Purse, d.OfB.Coin, ref paidB)))
            {
                // Everything that had moved is put back where it came from, coin included.
                Undo(done, ha.Purse, paidA, hb.Purse, paidB);
                // Every failure inside the moves is reported as NoRoom, whichever step it was.
                return TradeWhy.NoRoom;
            }

            // Coin is handed over only after all four steps succeeded. Until then it has only left
            // the payers.
            hb.Purse.Receive(paidA);
            ha.Purse.Receive(paidB);
            // Both sides are recorded even when an amount is zero.
            Ledger?.Moved("trade", paidA);
            Ledger?.Moved("trade", paidB);
            return TradeWhy.None;
        }

        /// <summary>The side still holds what it offered, and the items may still be traded.</summary>
        private TradeWhy Check(TradeOffer o, ITradeHands h)
        {
            foreach (var l in o.Goods)
            {
                if (Tradable != null && !Tradable(l.Id, l.Tag)) return TradeWhy.Bound;
                if (Held(h.Bag, l.Id, l.Tag) < l.Count) return TradeWhy.Missing;
            }
            return o.Coin <= h.Purse.Denars ? TradeWhy.None : TradeWhy.NoCoin;
        }

        private static bool Pay(IWallet w, int coin, ref int paid)
        {
            // Zero coin succeeds without calling Spend, and paid stays 0.
            if (coin <= 0) return true;
            if (!w.Spend(coin)) return false;
            // paid is set only after Spend succeeds, so Undo refunds exactly what was taken.
            paid = coin;
            return true;
        }

        private static bool Move(TradeOffer o, Storage.IStoreSide from, Storage.IStoreSide to, string by, List<Step> done)
        {
            foreach (var l in o.Goods)
            {
                int left = l.Count;
                // Takes from as many stacks as needed, from the last slot down.
                for (int i = from.Count - 1; i >= 0 && left > 0; i--)
                {
                    var s = from[i];
                    if (s.Id != l.Id || !s.Tag.Equals(l.Tag)) continue;
                    int want = Math.Min(left, s.Count);
                    // A failed take returns with the earlier takes already logged in done, so Undo
                    // can reverse them.
                    if (!from.Take(i, want, by, out _)) return false;
                    done.Add(new Step { Bag = from, Id = l.Id, Tag = l.Tag, Count = want, Took = true });
                    left -= want;
                }
                // The bag held fewer copies than offered.
                if (left > 0) return false;

                // The return value is the count actually placed, and it may be less than asked.
                int put = to.Put(l.Id, l.Tag, l.Count, -1, by);
                // A partial put is logged too, so Undo takes back whatever did land.
                if (put > 0) done.Add(new Step { Bag = to, Id = l.Id, Tag = l.Tag, Count = put, Took = false });
                if (put < l.Count) return false;
            }
            return true;
        }

        private static void Undo(List<Step> done, IWallet a, int paidA, IWallet b, int paidB)
        {
            // Steps are reversed newest first.
            for (int i = done.Count - 1; i >= 0; i--)
            {
                var s = done[i];
                // Taken items go back into the bag they came from.
                if (s.Took) s.Bag.Put(s.Id, s.Tag, s.Count, -1, null);
                else TakeBack(s.Bag, s.Id, s.Tag, s.Count);
            }
            // Each payer gets back what Pay took, which is 0 when nothing was spent.
            a.Receive(paidA);
            b.Receive(paidB);
        }

        private static void TakeBack(Storage.IStoreSide bag, string id, ItemTag tag, int n)
        {
            for (int i = bag.Count - 1; i >= 0 && n > 0; i--)
            {
                var s = bag[i];
                if (s.Id != id || !s.Tag.Equals(tag)) continue;
                int want = Math.Min(n, s.Count);
                // A take that fails is skipped, and the loop goes on to earlier slots.
                if (bag.Take(i, want, null, out _)) n -= want;
            }
        }
    }
}
