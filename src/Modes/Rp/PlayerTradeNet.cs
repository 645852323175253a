/*
 * Runs player-to-player trades and consignment shelves with the host as the only judge. Boot wires
 * the TradeTable and ConsignBook to world lookups, registers request handlers 226 to 234, client
 * events 226 to 228 and a save section. Client moves go through Reply, which runs the handler in
 * place on the host or sends a request otherwise. Host handlers change Table or Shelves and push
 * results through Send, which calls the event handler directly for a local or offline player.
 * Event and reply handlers update Current, Shelf, AskedBy and LastWhy and bump Version; a Runner
 * ends deals whose sides drift apart.
 */
using System;
using Interaction;
using Net;
using Net.Wire;
using Newtonsoft.Json.Linq;
using Player;
using RP.Economy;
using Saving;
using UI.Pixel;
using UnityEngine;
using Loc = Core.Loc;
using RpKeys = Interaction.KeyItems;

namespace Modes.Rp
{
    /// <summary>
    /// Player-to-player trade and shelf sales over the network. The host runs the rules and answers every request; each client
    /// keeps the view of its own trade and the last shelf it looked at.
    /// </summary>
    public static class PlayerTradeNet
    {
        /// <summary>
        /// Key of the save section the nested Store registers under.
        /// </summary>
        public const string Section = "consign";
        /// <summary>
        /// Place key that Settled compares against MerchantBook.PlaceOfKey and Merchant.Place.
        /// </summary>
        public const string Podhradie = "sasovpodhradie";
        /// <summary>
        /// World units, compared squared: trades need a distance of at most 3.2 (squared 10.24),
        /// and shelves allow one unit more, 4.2 (squared 17.64).
        /// </summary>
        public const float Reach = 3.2f;
        /// <summary>
        /// Length limits passed to Str16 for item tag text (MostTag) and shop keys (MostKey).
        /// </summary>
        private const int MostTag = 200, MostKey = 600;

        public static TradeView Current { get; private set; }
        public static ShelfView Shelf { get; private set; }
        public static TradeWhy LastWhy { get; private set; }
        public static bool LastDone { get; private set; }
        /// <summary>
        /// Bumped by each event and reply handler that changes the client-side state above, so one
        /// number tells a view that something changed.
        /// </summary>
        public static int Version { get; private set; }
        /// <summary>The name of the player who asked to trade and has not been answered, for the HUD line.</summary>
        public static string AskedBy { get; private set; }
        /// <summary>
        /// Read from the game mode on each access rather than cached.
        /// </summary>
        public static bool On { get { return GameModes.Allows(Feature.Trading); } }
        public static readonly TradeTable Table = new TradeTable();
        public static readonly ConsignBook Shelves = new ConsignBook();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            Table.Near = Near;
            // Table and Shelves carry no world knowledge themselves; every lookup they need is
            // injected here as a delegate.
            Table.Tradable = (id, tag) => Tradable(id, tag);
            Table.Clock = () => Time.realtimeSinceStartupAsDouble;
            Shelves.Today = () => World.WorldClock.Instance != null ? World.WorldClock.Instance.Day : 0;
            Shelves.Takes = p => Settled(p);
            // Shelves add one rule on top of Tradable: items whose tag has a maker that
            // JobRules.IsSeal accepts cannot be left for sale.
            Shelves.Tradable = (id, tag) => Tradable(id, tag) && !(tag.HasMaker && RP.Jobs.JobRules.IsSeal(tag.Maker));
            // The shop's cut goes into the merchant's purse; when no merchant matches the key,
            // nothing is added.
            Shelves.CutTo = (shop, d) => { Merchant m = Merchant.Find(shop); if (m != null) m.State.Purse += d; };

            // Request ids 226 to 229 are the trade moves; 230 to 234 are shelf ops 0 to 4. The
            // event ids 226 to 228 below must match the cases in Send's direct dispatch.
            Requests.Handle(226, OnAsk);
            Requests.Handle(227, OnSet);
            Requests.Handle(228, OnAccept);
            Requests.Handle(229, OnCancel);
            Requests.Handle(230, (PlayerSlot who, ref BitReader b, BitWriter w) => AtShelf(who, ref b, w, 0));
            Requests.Handle(231, (PlayerSlot who, ref BitReader b, BitWriter w) => AtShelf(who, ref b, w, 1));
            Requests.Handle(232, (PlayerSlot who, ref BitReader b, BitWriter w) => AtShelf(who, ref b, w, 2));
            Requests.Handle(233, (PlayerSlot who, ref BitReader b, BitWriter w) => AtShelf(who, ref b, w, 3));
            Requests.Handle(234, (PlayerSlot who, ref BitReader b, BitWriter w) => AtShelf(who, ref b, w, 4));
            NetEvents.On(226, OnTable, false);
            NetEvents.On(227, OnEnded, false);
            NetEvents.On(228, OnAsked, false);
            Stores.Register(new Store());
            // Removing before adding keeps a repeated Boot from subscribing Left twice.
            Roster.Left -= Left; Roster.Left += Left;
        }

        /// <summary>Clears the static state left over from the previous play session.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // SubsystemRegistration runs before BeforeSceneLoad, so this clearing happens before
            // Boot wires things up again.
            Table.Clear();
            Shelves.Clear();
            Current = null; Shelf = null; AskedBy = null;
            // Dropping the reference lets Run build a fresh watcher in the new session.
            _runner = null;
        }

        /// <summary>
        /// Three cases, in order: a key starting with "v:" whose place is Podhradie is settled; any
        /// other key MerchantBook knows a place for is not; otherwise a found merchant counts only
        /// if it has no Character component and its Place is Podhradie.
        /// </summary>
        public static bool Settled(string shop)
        {
            if (shop != null && shop.StartsWith("v:", StringComparison.Ordinal) && MerchantBook.PlaceOfKey(shop) == Podhradie) return true;
            if (MerchantBook.PlaceOfKey(shop) != null) return false;
            Merchant m = Merchant.Find(shop); return m != null && m.GetComponent<Character>() == null && m.Place == Podhradie;
        }

        static Character BodyOf(string account)
        { Character b = Roster.ByAccount(account)?.Body; return b != null && b.IsAlive ? b : null; }

        static bool Near(string a, string b)
        { Character ca = BodyOf(a), cb = BodyOf(b); return ca != null && cb != null && ((Vector2)ca.transform.position - (Vector2)cb.transform.position).sqrMagnitude <= Reach * Reach; }

        static bool Tradable(string id, RP.Items.ItemTag tag)
        {
            // Unknown items (no ItemData) are not tradable, nor are quest, key and coin items.
            ItemData d = RpKeys.Item(id, tag);
            return d != null && d.ItemType != Core.Enums.ItemType.Quest && d.ItemType != Core.Enums.ItemType.Key && d.ItemType != Core.Enums.ItemType.Coin;
        }

        /// <summary>The bag and purse of <paramref name="account"/>'s living body, or null when it has none.</summary>
        static ITradeHands HandsOf(string account)
        {
            // A new Hands is built on every call, wrapping the current inventory's bag and coin
            // purse.
            Character body = BodyOf(account); CharacterInventory ci = body != null ? CharacterInventory.Of(body) : null;
            if (ci == null) return null;
            return new Hands { Bag = BagStore.Side(ci), Purse = new RP.Glue.RpCoinWallet(ci) };
        }

        static void Left(PlayerSlot slot)
        {
            // Only the host reacts. The leaving player gets no event; the partner is told the
            // trade ended with Gone.
            if (!Authority.Decides || slot == null) return;
            string other = Table.Cancel(slot.Account);
            if (other != null) Ended(Roster.ByAccount(other), TradeWhy.Gone, false);
        }

        // ----------------------------------------------------------------- the rules, the host's half

        /// <summary>Ends every deal whose two sides are no longer near each other.</summary>
        static void Watch()
        {
            // A side with no living body ends the deal as Gone, otherwise as TooFar. The deal is
            // cancelled through A and both sides are told.
            foreach (TradeDeal d in Table.Deals)
                if (!Near(d.A, d.B)) { TradeWhy why = BodyOf(d.A) == null || BodyOf(d.B) == null ? TradeWhy.Gone : TradeWhy.TooFar; Table.Cancel(d.A); Ended(Roster.ByAccount(d.A), why, false); Ended(Roster.ByAccount(d.B), why, false); }
        }

        static Deny OnAsk(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            string account = args.Str8(255);
            // Returning a Deny other than None leaves the reply without a why byte; the client
            // callbacks skip reading in that case.
            if (who?.Body == null || !who.Body.IsAlive) return Deny.Gone;
            // With trading off, Closed is answered without touching the table.
            TradeDeal made = null; TradeWhy why = On ? Table.Ask(who.Account, account, out made) : TradeWhy.Closed;
            reply.U8((byte)why);
            // Asked sends event 228 to the asked player with the asker's account and name; None
            // means Ask returned a deal, whose table both sides then get.
            if (why == TradeWhy.Asked) { PlayerSlot at = Roster.ByAccount(account); if (at != null) { BitWriter t = BitWriter.Rent(); t.Str8(who.Account, 255); t.Str8(who.Name ?? "", 255); Send(at, 228, t); t.Return(); } }
            else if (why == TradeWhy.None) TellBoth(made);
            // Makes sure the host's distance watcher exists once any trade is asked for.
            Run();
            return Deny.None;
        }

        static Deny OnSet(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // ReadOffer clamps line count, item counts and coin before the table sees them.
            var o = new TradeOffer(); ReadOffer(ref args, o);
            // HandsOf may return null when the player has no living body; Set receives that as is.
            TradeWhy why = who == null ? TradeWhy.Gone : Table.Set(who.Account, HandsOf(who.Account), o.Goods, o.Coin);
            reply.U8((byte)why);
            if (why == TradeWhy.None) TellBoth(Table.Of(who.Account));
            return Deny.None;
        }

        static Deny OnAccept(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // The Version the client last saw, sent by AcceptTable.
            int version = (int)args.VarU();
            TradeDeal made = who != null ? Table.Of(who.Account) : null;
            TradeWhy why = made == null ? TradeWhy.Closed : Table.Accept(who.Account, version, HandsOf, out _);
            reply.U8((byte)why);
            // With no deal there is no one to tell beyond this reply.
            if (made == null) return Deny.None;
            // A deal that is gone from the table has ended for both sides; one still open is shown to both again.
            if (Table.Of(made.A) == null) { Ended(Roster.ByAccount(made.A), why, true); Ended(Roster.ByAccount(made.B), why, true); }
            else TellBoth(made);
            return Deny.None;
        }

        static Deny OnCancel(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // The canceller is always told the trade ended with None, even when there was no deal;
            // only an actual partner is told Gone.
            string other = who != null ? Table.Cancel(who.Account) : null;
            Ended(who, TradeWhy.None, false);
            if (other != null) Ended(Roster.ByAccount(other), TradeWhy.Gone, false);
            return Deny.None;
        }

        /// <summary>Every shelf request, told apart by <paramref name="op"/>: 0 looks, 1 leaves goods, 2 buys, 3 takes a lot back,
        /// 4 collects. The answer always carries the shelf as it stands afterwards.</summary>
        static Deny AtShelf(PlayerSlot who, ref BitReader args, BitWriter reply, int op)
        {
            // The shop key always comes first, as the client-side AtShelf writes it before any
            // op-specific arguments.
            string shop = args.Str16(MostKey);
            Merchant m = Merchant.Find(shop);
            Character body = who != null ? who.Body : null;
            if (body == null || !body.IsAlive || m == null) return Deny.Gone;
            Vector2 gap = (Vector2)m.transform.position - (Vector2)body.transform.position;
            // Too far is refused before any op runs, so no shelf is written back.
            if (gap.sqrMagnitude > (Reach + 1f) * (Reach + 1f)) return Deny.TooFar;
            ConsignWhy why = ConsignWhy.None;
            // May be null; the ConsignBook calls receive it as is.
            ITradeHands hands = HandsOf(who.Account);
            switch (op)
            {
                // Leaving goods and buying need a shop that Takes accepts; otherwise op becomes
                // -1, so nothing below matches and the answer is NotShop. Looking, taking back and
                // collecting still work everywhere.
                case 1: case 2: if (!Shelves.Takes(shop)) op = -1; break;
            }
            switch (op)
            {
                case 1:
                    {
                        // Reads must follow the client's write order: item id, tag text, then two
                        // numbers passed to Leave in that order.
                        string item = args.Str8(255); RP.Items.ItemTag tag = RP.Items.ItemTag.Parse(args.Str16(MostTag));
                        why = Shelves.Leave(who.Account, shop, hands, item, tag, (int)args.VarU(), (int)args.VarU(), out ConsignLot lot);
                        // The seller's display name is stored on the new lot for other players'
                        // boards.
                        if (lot != null) lot.Name = who.Name ?? "";
                    }
                    break;
                case 2:
                    {
                        // Lot id, quantity and a third number, read in this order and passed to
                        // Buy.
                        int id = (int)args.VarU(), qty = (int)args.VarU(), buyer = (int)args.VarU();
                        why = Shelves.Buy(who.Account, shop, hands, id, qty, buyer);
                    }
                    break;
                case 3:
                    why = Shelves.Withdraw(who.Account, shop, hands, (int)args.VarU(), out _);
                    break;
                case 4:
                    why = Shelves.Collect(who.Account, shop, hands, out _);
                    break;
            }
            if (op == -1) why = ConsignWhy.NotShop;
            reply.U8((byte)why);
            // Every op, including looks and refusals after the reach check, is answered with the
            // shelf as the asker now sees it.
            WriteShelf(reply, shop, who.Account);
            return Deny.None;
        }

        // ----------------------------------------------------------- the events — what the rules say

        static void Send(PlayerSlot to, byte kind, BitWriter w)
        {
            // A null target is ignored, so callers pass Roster lookups straight in.
            if (to == null) return;
            // The local player, or any player when offline, gets the event by reading the buffer
            // at once with tick 0; the writer is only returned after Send finishes, so the buffer
            // stays valid.
            if (to.IsLocal || !Authority.Online)
            {
                BitReader r = new BitReader(w.Buffer, 0, w.ByteLength);
                switch (kind) { case 226: OnTable(0, ref r); break; case 227: OnEnded(0, ref r); break; case 228: OnAsked(0, ref r); break; }
            }
            else NetEvents.ToOwner(to, kind, w);
        }

        static void TellBoth(TradeDeal d)
        {
            // Skipped for null, which Table.Of gives when no deal exists.
            if (d == null) return;
            Tell(d, d.A); Tell(d, d.B);
        }

        static void Tell(TradeDeal d, string account)
        {
            PlayerSlot them = Roster.ByAccount(account), other = Roster.ByAccount(d.Other(account));
            BitWriter w = BitWriter.Rent();
            // Written from account's point of view: its own accept flag and offer come before the
            // other side's, matching the Mine, Theirs, My, Their read order in OnTable.
            w.VarU((uint)d.Id); w.VarU((uint)d.Version); w.Str8(d.Other(account), 255); w.Str8(other?.Name ?? "", 255);
            w.U8((byte)((account == d.A ? d.AcceptA : d.AcceptB) ? 1 : 0)); w.U8((byte)((account == d.A ? d.AcceptB : d.AcceptA) ? 1 : 0));
            WriteOffer(w, d.Of(account)); WriteOffer(w, d.Of(d.Other(account)));
            Send(them, 226, w);
            w.Return();
        }

        static void Ended(PlayerSlot to, TradeWhy why, bool done)
        {
            BitWriter w = BitWriter.Rent();
            w.U8((byte)why); w.U8((byte)(done ? 1 : 0));
            Send(to, 227, w);
            w.Return();
        }

        /// <summary>
        /// Format: line count, then for each line its id, tag text and count, then the coin amount.
        /// ReadOffer reads the same order.
        /// </summary>
        public static void WriteOffer(BitWriter w, TradeOffer o)
        {
            w.VarU((uint)o.Goods.Count);
            foreach (TradeLine l in o.Goods) { w.Str8(l.Id, 255); w.Str16(l.Tag.ToString(), MostTag); w.VarU((uint)l.Count); }
            w.VarU((uint)o.Coin);
        }

        public static void ReadOffer(ref BitReader r, TradeOffer o)
        {
            o.Goods.Clear();
            // At most 13 lines are read; counts are capped at 1,000,000 and coin at 100,000,000.
            int n = Math.Min((int)r.VarU(), 13);
            for (int i = 0; i < n; i++) { string id = r.Str8(255); RP.Items.ItemTag tag = RP.Items.ItemTag.Parse(r.Str16(MostTag)); o.Goods.Add(new TradeLine(id, tag, (int)Math.Min(r.VarU(), 1_000_000u))); }
            o.Coin = (int)Math.Min(r.VarU(), 100_000_000u);
        }

        static void WriteShelf(BitWriter w, string shop, string account)
        {
            // Format: lots for sale, then the asker's own lots, then what the asker is owed,
            // clamped to fit a uint. ReadShelf reads the same order.
            var sale = Shelves.ForSale(shop); var mine = Shelves.Of(shop, account);
            w.VarU((uint)sale.Count); foreach (ConsignLot l in sale) WriteLot(w, l);
            w.VarU((uint)mine.Count); foreach (ConsignLot l in mine) WriteLot(w, l);
            w.VarU((uint)Math.Min(Shelves.Owed(shop, account), uint.MaxValue));
        }

        static void WriteLot(BitWriter w, ConsignLot l)
        {
            w.VarU((uint)l.Id); w.Str8(l.Owner ?? "", 255); w.Str8(l.Name ?? "", 255); w.Str8(l.Item, 255);
            // A negative Day is sent as 0.
            w.Str16(l.Tag.ToString(), MostTag); w.VarU((uint)l.Left); w.VarU((uint)l.Price); w.VarU((uint)l.Sold); w.VarU((uint)Math.Max(0, l.Day));
        }

        static ConsignLot ReadLot(ref BitReader r)
        { return new ConsignLot { Id = (int)r.VarU(), Owner = r.Str8(255), Name = r.Str8(255), Item = r.Str8(255), Tag = RP.Items.ItemTag.Parse(r.Str16(MostTag)), Left = (int)r.VarU(), Price = (int)r.VarU(), Sold = (int)r.VarU(), Day = (int)r.VarU() }; }

        static ShelfView ReadShelf(string shop, ConsignWhy why, ref BitReader r)
        {
            var v = new ShelfView { Shop = shop, Why = why };
            int n = (int)r.VarU(); for (int i = 0; i < n; i++) v.Sale.Add(ReadLot(ref r));
            n = (int)r.VarU(); for (int i = 0; i < n; i++) v.Mine.Add(ReadLot(ref r));
            v.Owed = r.VarU();
            return v;
        }

        // ------------------------------------------------------- what a client is told

        static void OnTable(uint tick, ref BitReader r)
        {
            var t = new TradeView { Id = (int)r.VarU(), Version = (int)r.VarU(), Other = r.Str8(255), OtherName = r.Str8(255) };
            t.Mine = r.U8() != 0; t.Theirs = r.U8() != 0;
            ReadOffer(ref r, t.My); ReadOffer(ref r, t.Their);
            // The board opens only when no trade was shown; later tables just replace Current.
            bool fresh = Current == null;
            // An open trade answers any pending ask, so the HUD line is cleared.
            Current = t; AskedBy = null; Version++;
            if (fresh) PlayerTradeBoard.Open();
        }

        static void OnEnded(uint tick, ref BitReader r)
        {
            LastWhy = (TradeWhy)r.U8(); LastDone = r.U8() != 0;
            // Also the path by which a deal finished by accepting reaches each client, with
            // LastDone set.
            Current = null; Version++;
        }

        static void OnAsked(uint tick, ref BitReader r)
        {
            // The asker's account is read only to move past it; the name is kept for the hint and
            // for the prompt's "Trade back" text.
            r.Str8(255); AskedBy = r.Str8(255); Version++;
            Popups.Hint(Loc.F("{0} wants to trade.", AskedBy), Core.Control.Interact, Loc.T("Trade back"), 6f);
        }

        // ------------------------------------------------------------------------ the moves, from the player

        static void Reply(ReplyHandler then, byte req, BitWriter w)
        {
            // On the host the handler runs in place and answers without a round trip.
            if (Authority.Decides)
            {
                // When there is no handler or no local slot, this falls through to a network
                // request.
                RequestHandler h = Requests.HandlerFor(req);
                if (h != null)
                {
                    PlayerSlot me = Roster.Local;
                    if (me != null)
                    {
                        // The handler reads the request as if it came over the wire, and its reply
                        // is handed to the callback in the same shape a network reply would have.
                        BitReader a = new BitReader(w.Buffer, 0, w.ByteLength);
                        BitWriter rep = BitWriter.Rent();
                        Deny d = h(me, ref a, rep);
                        BitReader back = new BitReader(rep.Buffer, 0, rep.ByteLength);
                        if (then != null) then(d, ref back);
                        rep.Return();
                        return;
                    }
                }
            }
            Requests.Send(req, w, null, then);
        }

        public static void AskTrade(string account)
        { BitWriter w = BitWriter.Rent(); w.Str8(account ?? "", 255); Reply((Deny d, ref BitReader p) => { if (d == Deny.None) { LastWhy = (TradeWhy)p.U8(); Version++; } }, 226, w); w.Return(); }

        public static void SetOffer(TradeOffer o)
        { BitWriter w = BitWriter.Rent(); WriteOffer(w, o); Reply(Why, 227, w); w.Return(); }

        public static void AcceptTable()
        { if (Current == null) return; BitWriter w = BitWriter.Rent(); w.VarU((uint)Current.Version); Reply(Why, 228, w); w.Return(); }

        public static void CancelTrade()
        { BitWriter w = BitWriter.Rent(); Reply(null, 229, w); w.Return(); Current = null; Version++; }

        static void Why(Deny d, ref BitReader p)
        { if (d != Deny.None) return; LastWhy = (TradeWhy)p.U8(); Version++; }

        /// <summary>Sends a shelf request for <paramref name="m"/>'s shop; <paramref name="args"/> writes what the request carries
        /// after the shop key. The shelf view is replaced when the answer comes back.</summary>
        public static void AtShelf(Merchant m, byte req, Action<BitWriter> args = null)
        {
            if (m == null) return;
            string shop = m.Key;
            BitWriter w = BitWriter.Rent();
            // The shop key goes first; args then writes the op-specific fields in the order the
            // host handler reads them.
            w.Str16(shop, MostKey);
            if (args != null) args(w);
            Reply((Deny d, ref BitReader p) =>
            {
                if (d != Deny.None) return;
                ConsignWhy why = (ConsignWhy)p.U8();
                // The whole shelf view is replaced, tagged with the captured shop key and the why.
                Shelf = ReadShelf(shop, why, ref p);
                Version++;
            }, req, w);
            w.Return();
        }

        internal static void Run()
        {
            // At most one runner per session, and only in play mode.
            if (_runner != null || !Application.isPlaying) return;
            // Hidden, left out of saves and kept across scene loads, so the watch survives scene
            // changes.
            var go = new GameObject("PlayerTrade") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
        }

        static Runner _runner;
        private sealed class Runner : MonoBehaviour
        {
            private float _next;
            /// <summary>
            /// On the host, Watch runs at most every half second of unscaled time; elsewhere Update
            /// returns at once.
            /// </summary>
            private void Update() { if (!Authority.Decides || Time.unscaledTime < _next) return; _next = Time.unscaledTime + 0.5f; PlayerTradeNet.Watch(); }
        }

        /// <summary>The bag and purse of one side of a trade.</summary>
        private sealed class Hands : ITradeHands { public Storage.IStoreSide Bag { get; set; } public IWallet Purse { get; set; } }

        private sealed class Store : IStoreSection
        {
            public string Key { get { return Section; } }
            /// <summary>
            /// Only the host saves the shelves; clients give null for this section.
            /// </summary>
            public JToken Capture() { return Authority.Decides ? Shelves.Capture() : null; }
            /// <summary>
            /// Shelves are restored in phase 0 only; other phases are ignored.
            /// </summary>
            public void Restore(JToken data, int phase) { if (phase == 0) Shelves.Restore(data); }
        }
    }
}
