using System.Collections.Generic;
using Audio;
using Games;
using Law;
using Net;
using Net.Items;
using Net.Wire;
using Player;
using RP.Boards;
using RP.Crafting;
using RP.Data;
using RP.Economy;
using RP.Forging;
using RP.Items;
using RP.Skills;
using RP.Stations;
using Saving;
using UI.Pixel;
using UnityEngine;

namespace RP.Glue
{
    // --------------------------------------------------------------------
    // The unified host: ONE station world, whoever is in play

    public sealed class StationHost : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared on destroy; only one host lives per session, and a second one
        /// removes its own component.
        /// </summary>
        public static StationHost Active { get; private set; }

        // The one station world: on the host the server end decides and the loopback end carries the
        // local client; on a machine someone else hosts `Server` is null and `Local` the whole world.
        public StationSite Site { get; private set; }
        public RpWorldState World { get { return Site?.World; } }
        public StationServer Server { get { return Site?.Server; } }
        public StationLoopback Loopback { get { return Site?.Loopback; } }
        public StationClient Local { get { return Site?.Local; } }
        public StationNames Names { get; private set; }
        public double Now { get { return Site?.Now ?? 0d; } }
        readonly Dictionary<ulong, CraftStation> _stations = new Dictionary<ulong, CraftStation>();
        readonly Dictionary<string, PixelPaint> _icons = new Dictionary<string, PixelPaint>(System.StringComparer.Ordinal);
        readonly List<StationNotice> _heard = new List<StationNotice>();

        /// <summary>
        /// Runs before the first scene loads, so a play session entered without a domain reload
        /// does not inherit the previous session's host.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Active = null;
        }

        // Bring the station world up if nobody has: each station's OnEnable catches it wherever it ends
        // up, and Prepare re-anchors everything on the world the mode brings.
        public static StationHost Ensure(RpWorldState world = null)
        {
            // An existing host is returned as is and the world argument is ignored; Prepare is
            // where that mismatch is warned about.
            if (Active != null) return Active;
            var host = new GameObject("RP Stations").AddComponent<StationHost>();
            host.Boot(world);
            return host;
        }

        // The mode's hook: the authority's world is in play, so stations spawn the same as anywhere.
        public static StationHost Prepare(RpWorldState world)
        {
            var host = Ensure(world);
            if (world != null && host.World != null && !ReferenceEquals(host.World, world))
                Debug.LogWarning("[RP stations] the host was made before the mode's world (a station woke first): "
                    + "call StationHost.Prepare before spawning the stations, or the stations keep a world of their own");
            host.Rebind();
            return host;
        }

        void Awake()
        {
            // Only the component is destroyed, so whatever else sits on that GameObject survives.
            if (Active != null && Active != this) { Destroy(this); return; }
            Active = this;
        }

        void OnDestroy()
        {
            // A duplicate removed in Awake never subscribed to anything, so it leaves the static
            // hooks and the site alone.
            if (Active != this) return;
            Active = null;
            Authority.Changed -= RoleChanged;
            if (Site != null)
            {
                Site.LocalChanged -= LocalChanged;
                // Unhooks Pulsed and Noticed from the bound client before the site closes it.
                LocalChanged(null);
                Site.Close();
            }
        }

        void Boot(RpWorldState world)
        {
            var data = world != null ? world.Data : null;
            if (data == null)
                // Standalone scene, and what the edit-mode tests mean by "the registry".
                data = RpItemRegistry.Boot();
            Names = new StationNames(data);
            StationArt.Icons = IconOf;
            // The clock is unscaled real time, so pausing with timeScale does not stall station
            // timing.
            Site = new StationSite(data, world, () => Time.realtimeSinceStartupAsDouble)
            {
                // Serve and unserve follow the authority itself: the station server dies with the session,
                // never on a native shutdown, and the machine that comes up next re-serves.
                Configure = Configure,
                Serve = site =>
                {
                    StationNet.Serve(site.Server, slot => ActorIds.Of(slot.Account), () => site.Now,
                        now => site.Loopback?.Drain(now));
                },
                Unserve = site => StationNet.Unserve(),
                RemoteLink = () => new StationNet.RequestLink(data.Recipes),
                Listen = StationNet.Listen,
                Unlisten = client => StationNet.Unlisten(),
                Unclaimed = StationNet.Send
            };
            // Subscribed before the first Rebind, so the client that Bind opens reaches
            // LocalChanged.
            Site.LocalChanged += LocalChanged;
            Authority.Changed += RoleChanged;
            Rebind();
            Debug.Log($"[RP stations] host up ({(Server != null ? "deciding here" : "client")}, {Authority.Role})");
        }

        void RoleChanged(Role role) => Rebind();

        // Public so a mode that brings its own world (or changes who is in play after boot) can re-aim.
        public void Rebind()
        {
            if (Site == null) return;
            _localActor = LocalActor();
            Site.Bind(Authority.Role, _localActor);   // closes the old authority's client when it moved
            // The store is registered once, and only after a server exists; a later rebind never
            // registers it again.
            if (Server != null && !_registered)
            {
                Stores.Register(Site.Store);
                _registered = true;
            }
        }

        // The actor the player on this machine plays: the server's local slot is that player, and on a
        // client the roster's Local entry is themselves once the welcome has named them.
        ulong _localActor;
        bool _registered;
        string _localAccount;
        ulong _localOf;
        ulong LocalActor()
        {
            var slot = Authority.HasLocalPlayer ? Roster.Local : null;
            if (slot == null) return 0;
            // The actor id is cached against the account string's reference, so ActorIds.Of runs
            // again only when the slot hands a different string.
            if (!ReferenceEquals(slot.Account, _localAccount))
            {
                _localAccount = slot.Account;
                _localOf = ActorIds.Of(slot.Account);
            }
            return _localOf;
        }

        void Configure(StationServer server)
        {
            server.BagOf = BagOf;
            server.WalletOf = WalletOf;
            server.NameOf = NameOf;
            server.DistanceTo = DistanceTo;
            server.Players = Players;
            // Converts milliseconds to seconds, e.g. 120 ms gives 0.12; an actor with no slot
            // counts as 0.
            server.RttOf = actor => (StationNet.SlotOf(actor)?.RttMs ?? 0) / 1000d;
            // A world without a wallet lookup of its own is pointed at the players' purses.
            var w = Site.World;
            // Only fills a missing lookup; a world that brings its own keeps it.
            if (w.WalletOf == null) w.WalletOf = WalletOf;
            // Stations that woke before the server did catch up now.
            foreach (var st in _stations.Values)
                if (st != null) Add(server, st);
        }

        // --- the player on this machine's station client, and the stations in the scene -------

        // Re-listening follows the local client: a station client exists only while this machine holds a
        // body, so a stay or a spawn opens it and a death or a lobby closes it.
        StationClient _bound;

        void LocalChanged(StationClient client)
        {
            if (_bound != null)
            {
                _bound.Pulsed -= OnPulse;
                _bound.Noticed -= OnNoticed;
            }
            _bound = client;
            if (client != null)
            {
                client.Pulsed += OnPulse;
                client.Noticed += OnNoticed;
            }
        }

        public void Register(CraftStation st)
        {
            if (st == null) return;
            // A second station with the same Key replaces the first.
            _stations[st.Key] = st;
            if (Server != null) Add(Server, st);   // once the server catches up the station clicks
        }

        // Owner and trader are taken at registration.
        static void Add(StationServer server, CraftStation st)
        {
            Vector2 p = st.transform.position;
            // Position, owner and trader are read once here, so moving the station later does not
            // reach the server; only counters pass a trader.
            server.Add(st.Key, st.stationType, p.x, p.y, st.Owner, st.IsCounter ? st.trader : null, st.Id);
        }

        public void Unregister(CraftStation st)
        {
            // Removes only if the entry is still this station, so a replaced station's teardown
            // cannot drop its successor.
            if (st != null && _stations.TryGetValue(st.Key, out var mine) && ReferenceEquals(mine, st))
                _stations.Remove(st.Key);
        }

        public CraftStation Station(ulong key) =>
            _stations.TryGetValue(key, out var st) ? st : null;

        public IEnumerable<CraftStation> Stations => _stations.Values;

        // --- the server's callbacks: actors to pockets, purses, positions -----------------------

        static PlayerMovement BodyOf(ulong actor) =>
            actor != 0 ? StationNet.SlotOf(actor)?.Body : null;

        static IItemStore BagOf(ulong actor)
        {
            var body = BodyOf(actor);
            var inv = body != null ? body.GetComponent<CharacterInventory>() : null;
            // A new wrapper per call; null when the actor has no body or the body has no
            // inventory.
            return inv != null ? new RpBagStore(inv) : null;
        }

        static IWallet WalletOf(ulong actor)
        {
            var body = BodyOf(actor);
            var inv = body != null ? body.GetComponent<CharacterInventory>() : null;
            return inv != null ? new RpCoinWallet(inv) : null;
        }

        static string NameOf(ulong actor) => StationNet.SlotOf(actor)?.Name ?? "";

        double DistanceTo(ulong actor, ulong key)
        {
            var m = BodyOf(actor);
            // Infinity for an unknown actor or station, so every range check against it fails.
            if (m == null || !_stations.TryGetValue(key, out var st) || st == null)
                return double.PositiveInfinity;
            Vector2 who = m.transform.position;
            var col = st.GetComponent<Collider2D>();
            // Measures to the collider's nearest edge; a station without a Collider2D is measured
            // to its pivot.
            Vector2 near = col != null ? col.ClosestPoint(who) : (Vector2)st.transform.position;
            return Vector2.Distance(who, near);
        }

        static IEnumerable<ulong> Players()
        {
            // Only roster entries with a body count as players.
            var all = Roster.All;
            for (int i = 0; i < all.Count; i++)
                if (all[i].Body != null) yield return ActorIds.Of(all[i].Account);
        }

        // --- frame: the remote link's receipts, the workers, the look of the benches -----------

        void Update()
        {
            if (Site == null) return;
            // The role can change in ways no event reaches us (a host leaving, a scene bringing its own
            // world), so the local actor is checked every frame.
            if (LocalActor() != _localActor) Rebind();
            double now = Now;
            Loopback?.Pump(now);
            // Resets to zero instead of subtracting, so a 1.4 s frame runs one second's work and
            // drops the 0.4 s.
            _tick += Time.unscaledDeltaTime;
            if (_tick >= 1) { _tick = 0; Loopback?.Tick(now); Apply(); Looks(now); }
            // A queued board opens once the screen is free.
            if (_next != null && !PixelGameHost.IsOpen)
            {
                var board = _next;
                // Cleared before showing, so a board queued while this one opens is kept for a
                // later frame.
                _next = null;
                Show(board);
            }
            Hud();                                 // low notices when no board wants the screen
        }

        void Show(IPixelGame board)
        {
            _shown = board;
            PixelGameHost.Show(board);
        }

        // --- the HUD line: pennies and skill, with no room for a board -------------------------

        // The local client's notices become popups when no station board is showing them.
        void Hud()
        {
            var local = Local;
            if (local == null || local.Notices.Count == 0) return;
            // While a station or counter board is on top, the notices wait.
            if (PixelGameHost.IsOpen && _shown is { Done: false } && (_shown is StationBoard || _shown is CounterBoard))
                return;
            // The list is reused every frame to avoid allocating.
            _heard.Clear();
            local.TakeNotices(_heard);
            foreach (var n in _heard) Toast(n);
        }

        void Toast(StationNotice n)
        {
            string words = n.Words(id => StationArt.T(Names.Item(id)),
                s => s >= 0 ? StationArt.T(StationNames.Skill((SkillId)s)) : "", StationArt.T);
            CraftStation at = Station(n.Station);
            string heading = at == null ? StationArt.T("Station")
                : at.IsCounter ? StationArt.T(Names.Trader(at.trader))
                : StationArt.T(Names.Station(at.stationType));
            switch (n.Kind)
            {
                // A gift shows its object when it has an icon.
                case NoticeKind.Given:
                    if (IconOf(n.Item) != null) Popups.Item(IconOf(n.Item), StationArt.T(Names.Item(n.Item)), n.Count);
                    else Popups.Objective(heading, words, false, 0, 0);
                    break;
                // Skill, fee and toll notices get no popup.
                case NoticeKind.Xp: case NoticeKind.Fee: case NoticeKind.Toll:
                    break;
                default: Popups.Objective(heading, words, false, 0, 0); break;
            }
        }

        // --- the world: the host's earlier events -----------------------------------------------

        // The events the server leaves for the host: drops, handed-out gear, thefts and warnings.
        void Apply()
        {
            if (Server == null || Server.HostEvents.Count == 0) return;
            // Works on a snapshot so the list can be cleared first; anything raised while handling
            // waits for the next second.
            var events = new List<HostEvent>(Server.HostEvents);
            Server.HostEvents.Clear();
            foreach (var e in events)
            {
                var body = BodyOf(e.Actor);
                // Near the actor when it has a body, else at the station, else at the world
                // origin.
                Vector2 at = body != null
                    ? (Vector2)body.transform.position + new Vector2(0.3f, -0.2f)
                    : _stations.TryGetValue(e.Station, out var st) && st != null ? (Vector2)st.transform.position : Vector2.zero;
                switch (e.Kind)
                {
                    case HostEventKind.ItemsDropped:
                        var def = RpItemRegistry.Item(e.Item);
                        if (def != null) WorldItems.Spawn(def, e.Count, at);
                        break;
                    case HostEventKind.GearGiven:
                        Give(e, body, at);
                        break;
                    case HostEventKind.TookOthers:
                        var owner = BodyOf(e.Owner);
                        // A theft with no body for the thief is only logged; a negative value is
                        // reported as 0.
                        bool seen = body != null && Justice.Report(Offence.Theft, body, owner, at, Mathf.Max(0, e.Value));
                        Debug.Log($"[RP stations] theft: actor {e.Actor} took actor {e.Owner}'s {e.Item} ({e.Value} d){(seen ? ", seen" : ", unseen")}");
                        break;
                    case HostEventKind.Suspicious: Debug.LogWarning($"[RP stations] suspicious: {e}"); break;
                    default: Debug.Log($"[RP stations] {e}"); break;
                }
            }
        }

        // House gear handed out through the one shared spawn path: a missing thing is warned about and
        // nothing is handed over.
        void Give(HostEvent e, PlayerMovement body, Vector2 at)
        {
            var prefab = Content.Prefab("thing/" + e.Item);
            if (prefab == null) { Debug.LogWarning($"[RP stations] no thing/{e.Item} to give actor {e.Actor}"); return; }
            var inv = body != null ? body.GetComponent<CharacterInventory>() : null;
            int fell = 0;
            // A count of zero or less still hands over one thing.
            for (int i = 0; i < Mathf.Max(1, e.Count); i++)
            {
                // Each thing is spaced 0.15 along x, so the third lands 0.30 from the first.
                var go = WorldItems.SpawnThing(prefab, at + new Vector2(0.15f * i, 0));
                // A thing that failed to spawn is neither carried nor counted as fallen.
                if (go == null) continue;
                var pickup = go.GetComponent<WeaponPickup>();
                if (inv != null && pickup != null && inv.Carry(pickup)) continue;
                if (pickup != null) pickup.Drop(at + new Vector2(0.15f * i, 0));
                fell++;   // the bag is full or the thing is loose-only: the kit lies where it fell
            }
            // The actor is told how many fell to the ground instead of reaching the pocket.
            if (fell > 0)
                Server.Tell(e.Actor, new StationNotice { Kind = NoticeKind.Dropped, Station = e.Station,
                    Item = e.Item, Count = fell, Skill = -1 });
        }

        // --- looks --------------------------------------------------------------------------

        void Looks(double now)
        {
            // With a server here the looks come from its state; without one they come from pulses
            // in OnPulse.
            if (Server == null) return;
            foreach (var st in _stations.Values)
                if (st != null && st.stateLooks != null && st.stateLooks.Length > 0)
                    st.ShowState(Server.PulseOf(st.Key, now).Look);
        }

        void OnPulse(StationPulse p)
        {
            // Here the client alone drives the look (the server lives elsewhere and pulses by radio).
            if (Server == null && _stations.TryGetValue(p.Key, out var st) && st != null)
                st.ShowState(p.Look);
        }

        // The worker stopping the shop is an abort of the board it is working at, on whoever holds it.
        void OnNoticed(StationNotice n)
        {
            // Only a stop carrying the current anvil's token counts; a stop for an earlier forging
            // is ignored.
            if (n.Kind != NoticeKind.Stopped || _anvil == null || _anvil.Done || n.Token != _anvilToken) return;
            _anvilStopped = true;
            _anvil.Abort(n.Item);
        }

        // --- use ------------------------------------------------------------------------------

        const float PrefetchEvery = 5f;
        ulong _prefetched;
        float _prefetchedAt;

        // Ask for a station's state ahead of use, at most once every few seconds per station.
        public void Prefetch(CraftStation st)
        {
            if (st == null || Local == null || !Authority.IsClient || PixelGameHost.IsOpen) return;
            float now = Time.unscaledTime;
            // Only the last station is remembered, so switching between two stations asks again at
            // once.
            if (st.Key == _prefetched && now - _prefetchedAt < PrefetchEvery) return;
            _prefetched = st.Key;
            _prefetchedAt = now;
            // Already open: a fresh read is enough.
            if (Local.Key == st.Key) Local.Refresh();
            else Local.Open(st.Key);
        }

        public void Use(CraftStation st, Character actor)
        {
            // Only the body this machine controls may open a board; unlike OpenHere, a board
            // already showing does not block it.
            if (st == null || Local == null || actor == null || actor is not PlayerMovement { } m || !PlayerMovement.Mine(m)) return;
            Open(st);
        }

        public void OpenHere(CraftStation st)
        {
            // Refused while any board is on screen.
            if (st == null || Local == null || PixelGameHost.IsOpen) return;
            Open(st);
        }

        void Open(CraftStation st)
        {
            Show(BoardFor(st));
        }

        IPixelGame BoardFor(CraftStation st)
        {
            // Every board is a reading of a request: the open station is refreshed, any other one opened.
            if (Authority.IsClient && Local.Key == st.Key) Local.Refresh(); else Local.Open(st.Key);
            // On the host the loopback is the whole transport: draining now keeps the click feeling instant.
            Loopback?.Pump(Now);
            if (st.IsCounter)
            {
                var counter = new CounterBoard(Local, Names) { Caps = LiveCaps.Now() };
                counter.Cues.Play = (set, v, pitch) => GameSounds.UI(set, v, pitch);
                counter.Haggle += t => Haggle(st, t);
                return counter;
            }
            var bench = new StationBoard(Local, Names) { Caps = LiveCaps.Now() };
            bench.Cues.Play = (set, v, pitch) => GameSounds.UI(set, v, pitch);
            bench.Launch += t => Minigame(st, t);
            return bench;
        }

        // --- the hammer edge -------------------------------------------------------------------

        PixelPaint IconOf(string id)
        {
            // Empty ids are not cached; an item with no sprite is cached as null so the registry
            // is not asked again.
            if (string.IsNullOrEmpty(id)) return null;
            if (_icons.TryGetValue(id, out var icon)) return icon;
            var def = RpItemRegistry.Item(id);
            icon = def != null && def.ItemSprite != null ? PixelUI.Pixels(def.ItemSprite) : null;
            _icons[id] = icon;
            return icon;
        }

        // ONE anvil board at a time (the screen only shows one): its token and stop flag are kept here.
        ForgeBoard _anvil;
        uint _anvilToken;
        bool _anvilStopped;
        IPixelGame _next;
        IPixelGame _shown;
        float _tick;

        void Minigame(CraftStation st, MinigameTicket t)
        {
            var tpl = RpData.Forge;
            string key = t.Template;
            // The ticket is cancelled so the station is not left waiting on work that will never
            // start.
            if (key == null || !tpl.Templates.ContainsKey(key))
            {
                Debug.LogWarning($"[RP stations] no forge template '{key}' for {t.Minigame}: the work is put aside");
                Local.Cancel(t.Token);
                return;
            }
            // The cap is at least 1 even when the ticket carries 0.
            var session = new ForgeSession { Template = key, Seed = t.Seed, Skill = t.Level, RecipeCap = Mathf.Max(1, t.QualityCap), HasOil = true };
            var board = new ForgeBoard(session.Start(tpl))
            {
                Title = Names.Item(Local.Book.Get(t.Recipe)?.Out.Count > 0 ? Local.Book.Get(t.Recipe).Out[0].Id : t.Recipe),
                CapsFrom = LiveCaps.Now,
                OutsideFrom = LiveOutside.Now
            };
            board.Cues.Play = (set, v, pitch) => GameSounds.UI(set, v, pitch);
            // Used for the elapsed time sent on finish, in whole milliseconds: 12.3456 s becomes
            // 12346.
            float opened = Time.realtimeSinceStartup;
            _anvil = board; _anvilToken = t.Token; _anvilStopped = false;
            board.Finished += done =>
            {
                // Read before anything else, since a stop notice sets it while the board is still
                // finishing.
                bool stopped = _anvilStopped;
                // Cleared only if no newer anvil board has replaced this one.
                if (ReferenceEquals(_anvil, done)) _anvil = null;
                if (stopped) { Reopen(st); return; }   // the worker took the shop: this forging is over
                // Falls back to computing the result when the simulation has not stored one.
                var result = done.Sim.Result ?? done.Sim.Compute();
                if (result.Aborted) Local.Cancel(t.Token);
                else Local.FinishMinigame(t, result.Q, result.Cracked, result.Flaws,
                    Mathf.RoundToInt((Time.realtimeSinceStartup - opened) * 1000f));
                Reopen(st);
            };
            // Queued, not shown: Update opens it once the current board has closed.
            _next = board;
        }

        // --- a stall, haggled across the counter -----------------------------------------------

        void Haggle(CraftStation st, HaggleTicket t)
        {
            var trader = new Haggler { Name = Names.Trader(t.Trader), Trade = "", Shrewd = t.Shrewd, Mood = t.Mood, Purse = t.Purse };
            var ware = new HaggleWare { Name = Names.Item(t.Item), Worth = t.Worth, Look = IconOf(t.Item) };
            // Folds the 64-bit seed into 32 bits by XORing its high half into its low half, e.g.
            // 0x1_00000002 gives 3.
            var game = new HaggleGame(trader, ware, true, t.Skill, unchecked((int)(t.Seed ^ (t.Seed >> 32))), 100000);
            game.Finished += done =>
            {
                // A struck price is settled with the station.
                if (done.Struck) Local.SettleHaggle(t, done.Price * 4);
                Reopen(st);
            };
            _next = game;
        }

        void Reopen(CraftStation st)
        {
            if (st == null || Local == null) return;
            // Queues a fresh board, which also sends a new refresh or open for the station.
            _next = BoardFor(st);
        }
    }
}
