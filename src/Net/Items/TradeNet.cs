using System;
using System.Collections.Generic;
using Interaction;
using Modes;
using MyBox;
using Net.Replication;
using Net.Wire;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Player;
using RP.Economy;
using RP.Items;
using RP.Jobs;
using Saving;
using Storage;
using UnityEngine;

namespace Net.Items
{
    /// <summary>
    /// Shopkeepers' shops over the network. The world process decides every deal and tells the clients looking at a
    /// shop its stock, the merchant's purse and the share figures of the one asking; a client only asks.
    /// </summary>
    public static class TradeNet
    {
        /// <summary>Metres a player may drift past a merchant before the shop is taken away.</summary>
        private const float Slack = 1f;

        /// <summary>A stock list's most bytes.</summary>
        private const int MostSnapshot = 12000;

        /// <summary>A shopkeeper's key's most bytes.</summary>
        private const int MostKey = 600;

        /// <summary>The most singly owned kinds worked out for one viewer.</summary>
        private const int MostShares = 64;

        /// <summary>The component that drives the sweeps, made on first need.</summary>
        private static Runner _runner;

        /// <summary>The share figures last heard for this process's player, by kind.</summary>
        private static readonly Dictionary<string, double> SharesHere = new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>How many times this process has been told the share figures.</summary>
        private static int _sharesTold;

        /// <summary>The list the share figures are worked out into before they are written.</summary>
        private static readonly List<KeyValuePair<string, double>> Shares = new List<KeyValuePair<string, double>>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            //Trading is a request: the viewing client asks, and only the world process moves coin and goods
            Requests.Handle(Requests.StockOpen, OnOpen);
            Requests.Handle(Requests.StockDeal, OnDeal);
            Requests.Handle(Requests.StockClose, OnClose);

            //What the world process decided comes back as events
            NetEvents.On(NetEvents.Stock, OnStock);
            NetEvents.On(NetEvents.Seated, OnSeated);
            NetEvents.On(NetEvents.ShopShut, OnShut);
            Stores.Register(new MerchantsSection());

            // Unsubscribed first so a second Boot does not add the handler twice.
            Roster.Left -= Left;
            Roster.Left += Left;

            //A joining player is told where the merchants sit
            Roster.Joined -= Joined;
            Roster.Joined += Joined;

            //A change of role forgets everything said so far
            Authority.Changed -= RoleChanged;
            Authority.Changed += RoleChanged;
        }

        /// <summary>
        /// Runs before scenes load, so the tables start empty each play session even where statics
        /// outlive one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Viewing.Clear();
            Sent.Clear();
            Seats.Clear();
            Pending.Clear();
            HeardHere.Clear();
            _runner = null;
        }

        private static void RoleChanged(Role role)
        {
            Viewing.Clear();
            Sent.Clear();
            Seats.Clear();
            Pending.Clear();
            HeardHere.Clear();

            //A client's merchant state is only ever what it was told, so it is emptied and comes back with the next stock
            if (role == Role.Client)
            {
                MerchantState.Clear();
            }
        }

        /// <summary>Writes a merchant's purse, how much it has heard, its stock and the share figures of the one asking.</summary>
        /// <param name="w">A fresh BitWriter</param>
        /// <param name="s">The merchant's stock</param>
        /// <param name="heard">How much this merchant has been heard, as of now</param>
        /// <param name="to">The player asking - the share figures are this person's</param>
        private static void WriteStock(BitWriter w, MerchantState s, float heard, Character to)
        {
            // The purse goes unsigned, so a negative purse is sent as 0 rather than wrapping to a
            // huge number.
            w.VarU((uint) Mathf.Max(0, s.Purse));
            // Heard goes as one byte: 0.25 becomes round(63.75) = 64 and reads back as 64/255,
            // about 0.251. Values outside 0..1 are clamped.
            w.U8((byte) Mathf.Clamp(Mathf.RoundToInt(heard * 255f), 0, 255));
            w.Str16(s.Stock.Snapshot().ToString(Formatting.None), MostSnapshot);

            //The figures are always those of the one asking
            SoldLately.Shared.SharesOf(to != null ? Chest.ActorId(to) : null, Shares);
            // At most MostShares kinds are written, the same cap ReadStock applies, so a longer
            // list is cut here rather than misread there.
            int n = Mathf.Min(Shares.Count, MostShares);
            w.VarU((uint) n);
            for (int i = 0; i < n; i++)
            {
                w.Str8(Shares[i].Key, 255);
                w.U8((byte) Mathf.Clamp(Mathf.RoundToInt((float) Shares[i].Value * 255f), 0, 255));
            }
            // Shares is one static buffer for every writer; it is emptied so the next call starts
            // from nothing.
            Shares.Clear();
        }

        /// <summary>Reads what <see cref="WriteStock"/> wrote; the share figures are kept even where there is no merchant here.</summary>
        /// <param name="r">The payload</param>
        /// <param name="s">The merchant's state here - may be null</param>
        private static void ReadStock(ref BitReader r, MerchantState s)
        {
            // A value above int.MaxValue is clamped instead of turning negative in the cast.
            int purse = (int) Math.Min(int.MaxValue, r.VarU());
            float heard = r.U8() / 255f;
            string state = r.Str16(MostSnapshot);

            // Capped at MostShares, the same cap the writer uses, so a valid payload is always
            // read in full.
            int n = (int) Math.Min(MostShares, r.VarU());
            // The figures are replaced as a whole on every stock heard, from any merchant, so they
            // are always those of the last stock read; a repeated kind keeps its last value.
            SharesHere.Clear();
            for (int i = 0; i < n; i++)
            {
                string id = r.Str8(255);
                SharesHere[id] = r.U8() / 255d;
            }
            // RemoteTradeLink reads this count as Lately, so it can tell new figures have come
            // even when they are equal to the old ones.
            _sharesTold++;

            // Everything is read before this return even with no merchant, so the share figures
            // above are kept from a stock meant for a merchant not here.
            if (s == null)
            {
                return;
            }

            HeardHere[s.Key] = heard;
            s.Purse = purse;
            try
            {
                // Purse and heard are already updated by here, so a stock that fails to parse
                // still changes those two while the listings stay as they were.
                s.Stock.Restore(JToken.Parse(state));
            }
            catch (JsonException)
            {
                //Left as it was when the stock cannot be read
            }
        }

        /// <summary>A listing's id and tag, so the deal names what the buyer was shown</summary>
        private static void WriteStack(BitWriter w, ItemStack s)
        {
            w.Str8(s.Id ?? "", 255);
            // A tag that is None goes as an empty string, and ReadStack turns an empty string back
            // into None.
            w.Str8(s.Tag.IsNone ? "" : s.Tag.ToString(), 255);
        }

        private static ItemStack ReadStack(ref BitReader r)
        {
            string id = r.Str8(255);
            string tag = r.Str8(255);
            ItemTag t = ItemTag.None;
            if (!string.IsNullOrEmpty(tag))
            {
                try
                {
                    // A tag that cannot be parsed becomes None, so only an untagged listing of
                    // that id can match it.
                    t = ItemTag.Parse(tag);
                }
                catch (FormatException)
                {
                    t = ItemTag.None;
                }
            }
            // Count 0: only id and tag name the listing, since Same never looks at the asked
            // stack's count; the amount travels on its own.
            return new ItemStack(id, 0, t);
        }

        /// <summary>The share figure last heard for a kind - 1 where none was heard.</summary>
        public static double ShareOf(string id)
        {
            double v;
            // With no figure heard, or a null id, the share is 1.
            return id != null && SharesHere.TryGetValue(id, out v) ? v : 1d;
        }

        /// <summary>How many times this process has been told the share figures.</summary>
        public static int SharesTold => _sharesTold;

        /// <summary>How much a merchant has heard, as of the last time its stock was sent here - zero where nothing was heard.</summary>
        public static float HeardOf(string key) => key != null && HeardHere.TryGetValue(key, out float h) ? h : 0f;

        /// <summary>How much each merchant has heard, by key, as last told.</summary>
        private static readonly Dictionary<string, float> HeardHere = new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>The merchant each player slot is looking at.</summary>
        private static readonly Dictionary<PlayerSlot, Viewer> Viewing = new Dictionary<PlayerSlot, Viewer>();

        /// <summary>The stock version last sent for each merchant state - the sweep resends only where it has moved on.</summary>
        private static readonly Dictionary<MerchantState, int> Sent = new Dictionary<MerchantState, int>();

        /// <summary>The network id each merchant sits on - NetId.None until one is found.</summary>
        private static readonly Dictionary<Merchant, NetId> Seats = new Dictionary<Merchant, NetId>();

        /// <summary>Seats heard of on a client whose body is not here yet.</summary>
        private static readonly List<(NetId, string, string, string)> Pending = new List<(NetId, string, string, string)>();

        /// <summary>Merchants gone from the seats - removed after the walk over the dictionary.</summary>
        private static readonly List<Merchant> Gone = new List<Merchant>();

        /// <summary>Merchants to be resent or seated - handled after the walk over the dictionary.</summary>
        private static readonly List<Merchant> Moved = new List<Merchant>();

        /// <summary>Viewers whose shop is to be shut - handled after the walk as well</summary>
        private static readonly List<PlayerSlot> Walked = new List<PlayerSlot>();

        private sealed class Viewer
        {
            public Merchant merchant;
            public MerchantLink link;
            public Character body;
        }

        /// <summary>Asks the world process to open this shopkeeper's window to this character; the window opens when the
        /// reply comes</summary>
        public static void Ask(Merchant merchant, Character actor)
        {
            if (merchant == null || actor == null || merchant.State == null)
            {
                return;
            }

            var body = BitWriter.Rent();
            body.Str16(merchant.Key, MostKey);
            Requests.Send(Requests.StockOpen, body, null, Opened);
            body.Return();

            // Runs when the host answers; == null also catches a merchant or character destroyed
            // in the meantime.
            void Opened(Deny result, ref BitReader payload)
            {
                if (merchant == null || actor == null)
                {
                    return;
                }

                if (result != Deny.None)
                {
                    ItemsClient.Toast(result);
                    return;
                }

                // The state is read again here, as it may have changed or gone while the request
                // was out.
                MerchantState s = merchant.State;
                ReadStock(ref payload, s);

                //Opened only if everything still holds once the host has answered; otherwise the host is told it is over
                if (CharacterInventory.Of(actor) == null || s == null || !StorageWindow.OpenWith(merchant, actor, new RemoteTradeLink(merchant, actor)))
                {
                    Closed(merchant);
                }
            }
        }

        /// <summary>Said when a window is let go of - whatever was moved before closing is done; nothing is taken back</summary>
        public static void Closed(Merchant merchant)
        {
            if (merchant == null)
            {
                return;
            }

            //Fire and forget: the world process also ends a viewing on its own when the player walks off
            var body = BitWriter.Rent();
            body.Str16(merchant.Key, MostKey);
            Requests.Send(Requests.StockClose, body, null, null);
            body.Return();
        }

        /// <summary>Sends a deal made in a client's window to the world process</summary>
        internal static void SendDeal(Merchant merchant, StoreSide side, ItemStack what, int index, int n)
        {
            var body = BitWriter.Rent();
            body.Str16(merchant.Key, MostKey);
            body.U8((byte) side);
            WriteStack(body, what);
            // The index is only a hint; the host finds the listing again by id and tag if it no
            // longer matches there.
            body.VarS(index);
            body.VarU((uint) n);
            Requests.Send(Requests.StockDeal, body, null, Movement);

            void Movement(Deny result, ref BitReader payload)
            {
                if (result != Deny.None)
                {
                    // Any denial of the request itself is shown as the listing being gone.
                    Said(StoreDeny.Gone, side);
                    return;
                }

                uint moved = payload.VarU();
                var deny = (StoreDeny) payload.U8();
                // A partial move that still carries a reason is not shown; only a deal that moved
                // nothing is reported as refused.
                if (moved == 0 && deny != StoreDeny.None)
                {
                    Said(deny, side);
                }
            }
        }

        /// <summary>Shows a refused deal in the open remote shop window.</summary>
        private static void Said(StoreDeny why, StoreSide from)
        {
            StorageBoard board = StorageWindow.Board;
            if (board == null || StorageWindow.Link is not RemoteTradeLink)
            {
                return;
            }

            // The words are picked for the side opposite to the one the items came from.
            board.Screen.Say(StorageScreen.Words(why, from == StoreSide.Bag ? StoreSide.Box : StoreSide.Bag),
                StorageScreen.NoticeKind.Bad);
        }

        private static void OnStock(uint tick, ref BitReader r)
        {
            // The world process already holds the state it sent, so its own events are ignored.
            if (Authority.Decides)
            {
                return;
            }

            //The payload is read even for a merchant that is not here, so the share figures still arrive
            var merchant = Merchant.Find(r.Str16(MostKey));
            ReadStock(ref r, merchant != null ? merchant.State : null);
        }

        private static void OnShut(uint tick, ref BitReader r)
        {
            if (Authority.Decides)
            {
                return;
            }

            //The window is closed only when it shows the merchant whose shop was shut
            Merchant merchant = Merchant.Find(r.Str16(MostKey));
            if (merchant != null && StorageWindow.Showing == merchant)
            {
                StorageWindow.Board?.Abort();
            }
        }

        private static void OnSeated(uint tick, ref BitReader r)
        {
            if (Authority.Decides)
            {
                return;
            }

            // Read in the order TellSeat writes: id, key, kind, title.
            var id = new NetId(r.VarU());
            string key = r.Str16(MostKey);
            string kind = r.Str8(255);
            string title = r.Str8(255);

            if (!SeatHere(id, key, kind, title))
            {
                //Its body is not here yet: kept until it is
                Pending.Add((id, key, kind, title));
                // The runner is started so the client sweep retries pending seats once a second.
                Run();
            }
        }

        private static bool SeatHere(NetId id, string key, string kind, string title)
        {
            GameObject go = NetEntities.Find(id);
            if (go == null)
            {
                return false;
            }

            //Under the key the world process gave it, so the same shop is not seated twice
            Merchant.Seat(go, kind, key, string.IsNullOrEmpty(title) ? null : title);
            return true;
        }

        /// <summary>Said on the world process when a merchant has been seated - the runner finds its network id and tells
        /// everyone where it sits.</summary>
        public static void Seated(Merchant merchant)
        {
            if (merchant == null || !Authority.Decides || !Authority.Online)
            {
                return;
            }

            // NetId.None marks the merchant for the runner's seat sweep to look up its network id.
            Seats[merchant] = NetId.None;
            Run();
        }

        /// <summary>Said on the world process when a merchant goes: everyone looking at its shop has it shut.</summary>
        public static void Drop(Merchant merchant)
        {
            if (!Authority.Decides || merchant == null)
            {
                return;
            }

            // The slots are gathered first and shut after the walk, because Shut removes entries
            // from Viewing and changing a Dictionary while it is being walked throws.
            Walked.Clear();
            foreach (var pair in Viewing)
            {
                if (pair.Value.merchant == merchant)
                {
                    Walked.Add(pair.Key);
                }
            }
            foreach (PlayerSlot slot in Walked)
            {
                Shut(slot);
            }
        }

        /// <summary>A slot coming clear ends its viewing.</summary>
        private static void Left(PlayerSlot slot)
        {
            // Only stopped: the slot is gone, so no ShopShut is sent to it.
            Stop(slot);
        }

        /// <summary>Ends <paramref name="who"/>'s viewing and tells its owner the shop was shut.</summary>
        private static void Shut(PlayerSlot who)
        {
            if (who == null || !Viewing.TryGetValue(who, out Viewer viewing))
            {
                return;
            }

            // The key is taken before Stop, which clears the viewing.
            string key = viewing.merchant != null ? viewing.merchant.Key : null;
            Stop(who);
            if (key == null)
            {
                return;
            }

            var body = BitWriter.Rent();
            body.Str16(key, MostKey);
            NetEvents.ToOwner(who, NetEvents.ShopShut, body);
            body.Return();
        }

        /// <summary>Tells a joining player where each seated merchant sits.</summary>
        private static void Joined(PlayerSlot slot)
        {
            if (!Authority.Decides || slot == null)
            {
                return;
            }

            //Only the seats - the stock comes with the window
            foreach (KeyValuePair<Merchant, NetId> pair in Seats)
            {
                // Seats not yet found are skipped; once the sweep finds them they go to all
                // connections, the joiner included.
                if (pair.Key == null || pair.Value.IsNone)
                {
                    continue;
                }

                TellSeat(pair.Key, pair.Value, slot);
            }
        }

        /// <summary>Tells one connection - or all of them - where a merchant sits.</summary>
        private static void TellSeat(Merchant m, NetId id, PlayerSlot to)
        {
            var body = BitWriter.Rent();
            body.VarU(id.Value);
            body.Str16(m.Key, MostKey);
            // Null kind and title go as empty strings; SeatHere turns an empty title back into
            // null.
            body.Str8(m.kind ?? "", 255);
            body.Str8(m.title ?? "", 255);
            if (to != null)
            {
                NetEvents.ToOwner(to, NetEvents.Seated, body);
            }
            else
            {
                NetEvents.ToAll(NetEvents.Seated, body);
            }
            body.Return();
        }

        /// <summary>The viewing a request is about, while that viewer is still at the shop.</summary>
        private static Viewer Open(PlayerSlot who, string key)
        {
            // The request must name the merchant this connection is viewing; any other key gets
            // null.
            if (who == null || !Viewing.TryGetValue(who, out Viewer v) || v.merchant == null || v.merchant.Key != key)
            {
                return null;
            }

            // Distance is checked again on every deal, not only in the sweep.
            if (!Near(v.body, v.merchant))
            {
                return null;
            }
            return v;
        }

        /// <summary>Whether the body is alive and still close to a willing merchant - measured to the merchant's
        /// Collider2D where there is an enabled one.</summary>
        private static bool Near(Character body, Merchant m)
        {
            if (body == null || !body.IsAlive || m == null || !m.isActiveAndEnabled || !m.Willing)
            {
                return false;
            }

            Vector2 at = body.transform.position;
            var sensor = m.GetComponent<Collider2D>();
            // Measured to the nearest point of an enabled Collider2D, so a body inside it is 0
            // away; without one, to the merchant's position.
            Vector2 edge = sensor != null && sensor.enabled ? sensor.ClosestPoint(at) : (Vector2) m.transform.position;
            // Near means within 4 metres of that point, e.g. 5 m from a merchant's centre whose
            // collider reaches 1.5 m toward the body is 3.5 m, still near.
            return Vector2.Distance(at, edge) <= 4f;
        }

        /// <summary>Opens a shop to the asking connection's body after the mode, distance and grudge checks, and replies
        /// with the stock.</summary>
        private static Deny OnOpen(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            var merchant = Merchant.Find(args.Str16(MostKey));

            //The body is the one this connection controls, and nothing else's
            Character body = who != null ? who.Body : null;

            //The mode's own word first
            if (!GameModes.Allows(Feature.Trading))
            {
                return Deny.NotAllowed;
            }

            if (merchant == null || merchant.State == null)
            {
                return Deny.Gone;
            }

            if (!Near(body, merchant))
            {
                return Deny.TooFar;
            }

            if (CharacterInventory.Of(body) == null)
            {
                return Deny.Invalid;
            }

            //A merchant holding a grudge against this player says no and greets them instead
            if (merchant.Shuns(body))
            {
                (merchant.Person as NpcBrain)?.Welcome(body);
                // The greeting is given and the shop stays shut.
                return Deny.NotAllowed;
            }

            //One viewing per connection: opening a second closes the first
            Stop(who);

            var link = new MerchantLink(merchant, body);
            Viewing[who] = new Viewer {merchant = merchant, link = link, body = body};
            // Marked as sent at the current version, because the reply below carries this stock
            // and the sweep would otherwise send it again.
            Sent[merchant.State] = merchant.State.Version;

            // Held for as long as the viewing lasts; Stop lets it go with Let.
            merchant.Hold(body);
            // Heard and the share figures are worked out for this body.
            WriteStock(reply, merchant.State, merchant.HeardOfTheft(body), body);
            // The runner sweeps for walking off and for stock changes from here on.
            Run();
            return Deny.None;
        }

        private static Deny OnClose(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            string key = args.Str16(MostKey);
            // A close only ends the viewing when it names the merchant now being viewed, so a late
            // close for an earlier shop does not end a newer viewing. It always answers None.
            if (who != null && Viewing.TryGetValue(who, out Viewer v) && v.merchant != null && v.merchant.Key == key)
            {
                Stop(who);
            }

            return Deny.None;
        }

        private static Deny OnDeal(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            Viewer viewing = Open(who, args.Str16(MostKey));
            var side = (StoreSide) args.U8();
            ItemStack what = ReadStack(ref args);
            int index = args.VarS();
            // Clamped so a count above int.MaxValue does not turn negative in the cast.
            int n = (int) Math.Min(int.MaxValue, args.VarU());

            if (viewing == null)
            {
                return Deny.TooFar;
            }

            // && binds tighter than ||, so this refuses either a side that is neither Bag nor Box
            // or a count of zero or less.
            if (side != StoreSide.Bag && side != StoreSide.Box || n <= 0)
            {
                return Deny.Invalid;
            }

            //The listing is found again on the side it came from, by what the buyer was shown
            IStoreSide from = side == StoreSide.Bag ? viewing.link.Bag : viewing.link.Box;
            int i = Find(from, what, index);
            if (i < 0)
            {
                return Deny.Gone;
            }

            // Move may carry out fewer than n; the reply says how many.
            StoreResult result = viewing.link.Move(side, i, -1, n);
            reply.VarU((uint) Mathf.Max(0, result.Moved));
            reply.U8((byte) result.Deny);

            //A deal changes the stock, so it goes to everyone looking at it
            Changed(viewing.merchant);
            return Deny.None;
        }

        /// <summary>The listing's index - the hinted one if it still matches, else the first that does</summary>
        private static int Find(IStoreSide side, ItemStack what, int hint)
        {
            // The hinted index is used only while it still holds the same listing, else the first
            // match counts.
            if (hint >= 0 && hint < side.Count && Same(side[hint], what))
            {
                return hint;
            }
            for (int i = 0; i < side.Count; i++)
            {
                if (Same(side[i], what))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// An empty listing never matches, and the asked stack's count is not compared.
        /// </summary>
        private static bool Same(ItemStack a, ItemStack b) => a.Count > 0 && a.Id == b.Id && a.Tag == b.Tag;

        private static void Stop(PlayerSlot who)
        {
            if (who == null || !Viewing.TryGetValue(who, out Viewer v))
            {
                return;
            }

            // Removed before Let, so Watched below no longer counts this viewer.
            Viewing.Remove(who);
            if (v.merchant == null)
            {
                return;
            }

            v.merchant.Let();
            // The version entry is kept while someone else is still looking; once nobody is, it
            // goes, so the next open starts fresh.
            if (v.merchant.State != null && !Watched(v.merchant))
            {
                Sent.Remove(v.merchant.State);
            }
        }

        /// <summary>Whether anyone is still looking at this merchant's shop.</summary>
        private static bool Watched(Merchant m)
        {
            foreach (Viewer v in Viewing.Values)
            {
                if (v.merchant == m)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Sends a merchant's stock to everyone looking at it.</summary>
        private static void Changed(Merchant m)
        {
            MerchantState s = m != null ? m.State : null;
            if (s == null)
            {
                return;
            }

            // Recorded before sending, so the sweep does not send the same version again.
            Sent[s] = s.Version;
            foreach (KeyValuePair<PlayerSlot, Viewer> pair in Viewing)
            {
                if (pair.Value.merchant != m)
                {
                    continue;
                }

                var body = BitWriter.Rent();
                body.Str16(m.Key, MostKey);
                // Written per viewer, because heard and the share figures depend on who is
                // looking.
                WriteStock(body, s, m.HeardOfTheft(pair.Value.body), pair.Value.body);
                NetEvents.ToOwner(pair.Key, NetEvents.Stock, body);
                body.Return();
            }
        }

        /// <summary>Starts the runner if there is none.</summary>
        private static void Run()
        {
            if (_runner != null)
            {
                return;
            }

            // Hidden, never saved, and kept across scene loads.
            var go = new GameObject("Trade Net") {hideFlags = HideFlags.HideAndDontSave};
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
        }

        private sealed class Runner : MonoBehaviour
        {
            private float _next;
            private float _nextSeat;

            private void Update()
            {
                // Swept every 0.2 s of unscaled time, so a time scale of 0 does not stop it.
                if (Time.unscaledTime < _next)
                {
                    return;
                }
                _next = Time.unscaledTime + 0.2f;

                // A client only retries pending seats.
                if (!Authority.Decides)
                {
                    Client();
                    return;
                }

                //Viewers who walked off have their shop shut
                Walked.Clear();
                foreach (KeyValuePair<PlayerSlot, Viewer> pair in Viewing)
                {
                    if (!Near(pair.Value.body, pair.Value.merchant))
                    {
                        Walked.Add(pair.Key);
                    }
                }
                foreach (PlayerSlot p in Walked)
                {
                    Shut(p);
                }

                //Stock that moved on since it was last sent goes out again
                Moved.Clear();
                foreach (Viewer v in Viewing.Values)
                {
                    MerchantState s = v.merchant != null ? v.merchant.State : null;
                    if (s == null)
                    {
                        continue;
                    }

                    // Sent for a missing entry or a newer version; a merchant with several viewers
                    // is listed once.
                    if (!Sent.TryGetValue(s, out int known) || known != s.Version)
                    {
                        if (!Moved.Contains(v.merchant))
                        {
                            Moved.Add(v.merchant);
                        }
                    }
                }
                foreach (Merchant m in Moved)
                {
                    Changed(m);
                }

                // Seats are swept once a second, less often than the stock.
                if (Time.unscaledTime >= _nextSeat)
                {
                    _nextSeat = Time.unscaledTime + 1f;
                    Seat();
                }
            }

            /// <summary>Finds the network id of each seated merchant that has none yet and tells everyone where it sits;
            /// merchants that are gone are forgotten.</summary>
            private static void Seat()
            {
                // Both lists are reused here; the stock pass above is done with Moved by now, and
                // in Seat it holds merchants with no id yet.
                Gone.Clear();
                Moved.Clear();

                foreach (KeyValuePair<Merchant, NetId> pair in Seats)
                {
                    // A merchant destroyed or without a Person is forgotten.
                    if (pair.Key == null || pair.Key.Person == null)
                    {
                        Gone.Add(pair.Key);
                        continue;
                    }

                    NetId now = pair.Value;
                    if (now.IsNone)
                    {
                        Moved.Add(pair.Key);
                    }
                }
                foreach (Merchant m in Gone)
                {
                    Seats.Remove(m);
                }
                foreach (Merchant m in Moved)
                {
                    // Where no id exists yet, the merchant stays at None and is tried again next
                    // second.
                    NetId id = NetEntities.IdOf(m.Person.gameObject);
                    if (id.IsNone)
                    {
                        continue;
                    }

                    Seats[m] = id;
                    TellSeat(m, id, null);
                }
            }

            private void Client()
            {
                if (Time.unscaledTime < _nextSeat || Pending.Count == 0)
                {
                    return;
                }
                _nextSeat = Time.unscaledTime + 1f;

                // Walked backwards so RemoveAt does not skip the next entry.
                for (int i = Pending.Count - 1; i >= 0; i--)
                {
                    (NetId, string, string, string) p = Pending[i];
                    if (SeatHere(p.Item1, p.Item2, p.Item3, p.Item4))
                    {
                        Pending.RemoveAt(i);
                    }
                }
            }

            private void OnDestroy()
            {
                // Cleared only when this is the current runner, so the next Run makes a new one.
                if (TradeNet._runner == this)
                {
                    TradeNet._runner = null;
                }
            }
        }
    }

    /// <summary>A trade link for a client's window: it prices with what the world process last said (<see cref="TradeNet.ShareOf"/>,
    /// <see cref="TradeNet.HeardOf"/>) and sends each deal to the world process to be carried out.</summary>
    public sealed class RemoteTradeLink : TradeLinkBase
    {
        public RemoteTradeLink(Merchant merchant, Character actor)
            : base(merchant, merchant.State, CharacterInventory.Of(actor))
        {
        }

        protected override float Heard => TradeNet.HeardOf(Merchant.Key);
        protected override double Again(string id) => TradeNet.ShareOf(id);
        protected override int Lately => TradeNet.SharesTold;

        /// <summary>Quotes a move here and sends it to the world process; what is returned is what the window shows until
        /// the stock comes back.</summary>
        public override StoreResult Move(StoreSide from, int index, int toSlot, int n)
        {
            IStoreSide src = from == StoreSide.Bag ? Bag : Box;
            if (Inventory == null || index < 0 || index >= src.Count || src[index].Count <= 0 || n <= 0)
            {
                return StoreResult.Denied(StoreDeny.Invalid, from);
            }

            ItemStack what = src[index];
            TradeQuote q = Quote(from, what, n);
            // Only a recognised refusal from the bag side is still sent; every other refusal stays
            // here.
            if (q.Go <= 0 && q.Why == StoreDeny.Recognised && from == StoreSide.Bag)
            {
                //A recognised item is still sent, so the world process can answer for it
                TradeNet.SendDeal(Merchant, from, what, index, n);
            }
            if (q.Go <= 0)
            {
                return StoreResult.Denied(q.Why, from);
            }

            //Nothing is moved here: the world process carries the deal out and sends the stock back
            TradeNet.SendDeal(Merchant, from, what, index, q.Go);
            // A quote only: the host's stock replaces it when it comes back.
            return new StoreResult { Moved = q.Go, What = new ItemStack(what.Id, q.Go, what.Tag), From = from, Paid = q.Total, Deny = q.Why };
        }
    }
}
