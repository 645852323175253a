using System;
using System.Collections.Generic;
using Animals;
using static Core.Enums;
using Modes;
using Net;
using Net.Crafting;
using Net.Wire;
using Player;
using RP.Data;
using RP.Economy;
using RP.Glue;
using RP.Items;
using RP.Skills;
using UI.Pixel;
using UnityEngine;
using Work;
using Work.Glue;

namespace RP.Husbandry.Glue
{
    /// <summary>
    /// Opens the husbandry when a game mode has livestock: reads animals.json, builds the sim,
    /// the herdsman's trade and the receiving side in the world process (a market of its own
    /// when there is no world), or marks this process a client whose chores go over the wire.
    /// It answers the husbandry requests, delivers notices and hands out the screens' links.
    /// </summary>
    public static class Husbandry
    {
        /// <summary>The parsed animals.json.</summary>
        public static AnimalsConfig Config { get; private set; }

        /// <summary>The sim this process keeps (null on a client).</summary>
        public static HusbandrySim Sim { get; private set; }

        /// <summary>The receiving side, or null.</summary>
        public static HusbandryServer Server { get; private set; }

        /// <summary>The herdsman's livestock trade, or null.</summary>
        public static Livestock Trade => Server?.Trade;

        /// <summary>
        /// True only in the process that holds the sim; a client that asks over the wire has this
        /// false and AsClient true.
        /// </summary>
        public static bool Active => Sim != null;

        /// <summary>A client with a husbandry loaded: chores go over the wire, see below.</summary>
        public static bool AsClient { get; private set; }

        /// <summary>Whether care screens read the local sim or ask over the wire.</summary>
        public static CareRoute Route => CareAccess.Route(Active, AsClient);

        /// <summary>The world this process was opened with, or null.</summary>
        public static RpWorldState World { get; private set; }

        /// <summary>The seed the last Begin used.</summary>
        private static ulong _seed = 1438L;

        /// <summary>
        /// Guards against a second subscription to GameModes.Selected and Authority.Changed, which
        /// would open or close the husbandry twice per event.
        /// </summary>
        private static bool _modeHooked;
        private static float _rain;

        /// <summary>
        /// Runs before the first scene loads, so a play session started without a domain reload
        /// does not inherit the last session's sim, hooks or caches.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Config = null;
            Sim = null;
            Server = null;
            World = null;
            AsClient = false;
            // The test rig swaps IsOnline, so it is put back to the census-based default here.
            IsOnline = DefaultOnline;
            Happened = null;
            _modeHooked = false;
            _noticeHooked = false;
            Ids.Clear();
            Online.Clear();
            Seen.Clear();
            Hands.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void HookModes()
        {
            if (_modeHooked) return;
            _modeHooked = true;
            // A mode with livestock in its features opens the husbandry; a mode without it
            // closes it.
            GameModes.Selected += mode =>
            {
                if (HasLivestock(mode)) Begin();
                else if (Active || AsClient) End();
            };
            // Becoming a client while the husbandry runs here reopens it as a client.
            Authority.Changed += role =>
            {
                // Begin ends the running husbandry first and then finds this process a client, so
                // the same seed carries over and AsClient is set.
                if (role == Role.Client && Active) Begin(_seed);
            };
            // A mode the start selected before this hook (as a dedicated server's does) opens it now.
            if (HasLivestock(GameModes.Current) && !Active && !AsClient) Begin();
        }

        static bool HasLivestock(GameMode mode) =>
            mode != null && (mode.Info.Features & Feature.Livestock) != 0;

        /// <summary>Opens the husbandry in this process: the world's one (market and skills
        /// shared with the rest of it) or a standalone set, the request handlers, the Work
        /// layer's rules, the AnimalKeepers' hooks. Closes a running one first.</summary>
        public static void Begin(ulong worldSeed = 1438UL, RpWorldState world = null)
        {
            // Ending first keeps request handlers and hooks from being registered twice.
            if (Active || AsClient) End();
            _seed = worldSeed;
            // A missing animals.json parses as an empty object rather than failing.
            Config = AnimalsConfig.Parse(RpResources.ReadText("animals.json") ?? "{}");
            // Hooked before the client return, so clients also receive notices sent by the world
            // process.
            HookNotices();
            if (Authority.IsClient)
            {
                AsClient = true; // the world process decides; this one asks and is told.
                Debug.Log("[RP] husbandry on (client: the chores ask the world process)");
                return;
            }
            World = world;
            var data = world?.Data ?? RpItemRegistry.Data;
            Sim = new HusbandrySim(Config, new HusbandrySettings
            {
                WorldSeed = worldSeed,
                Skills = world?.Skills ?? SkillBook.Process,
                SkillRules = data.Skills,
                IsFoodOrDrink = FoodOrDrink,
                Drops = new UnityDropBook(),
                PriceOf = PriceOf,
            });
            // With no world market, the herdsman trades against a market made from the item data
            // and kept apart from any other.
            bool standalone = world?.Market == null;
            if (standalone)
                Debug.LogWarning("[RP] husbandry started without the RP world: no XP kept, " +
                                 "the herdsman keeps a market of his own");
            Server = new HusbandryServer(Sim,
                new Livestock(Sim, world?.Market ?? data.NewMarket(), data.Traders.Get(Config.Trader), standalone),
                new WorldHost())
            {
                Grows = HerdsGrow,
            };
            Saving.Stores.Register(new AnimalsSection());
            // Request kinds 176 to 182 inclusive, seven in all; End unregisters the same range.
            for (byte kind = 176; kind <= 182; kind++)
            {
                // The lambda captures this per-iteration copy, because every closure shares a C#
                // for-loop variable.
                byte k = kind;
                Requests.Handle(k, (PlayerSlot who, ref BitReader args, BitWriter reply) => Handle(k, who, ref args, reply));
            }
            AnimalKeepers.Knows = HusbandryWorld.Knows;
            AnimalKeepers.KeepsEggs = HusbandryWorld.KeepsEggs;
            // A creature counts as kept when HusbandryWorld has a non-zero id for it.
            Dressing.Kept = c => HusbandryWorld.IdOf(c) != 0u;
            Dressing.Household = (owner, actor) => Sim != null && Sim.Household(owner, actor);
            WorkRunner.Words = Refusal;
            AnimalHarm.Struck += Harmed;
            Roster.Left += LeftServer;
            HusbandryWorld.Make();
            Debug.Log($"[RP] husbandry on (world process, seed {worldSeed}): {Config.Kinds.Count} kinds, the herdsman is {Config.Trader}");
        }

        public static void End()
        {
            // Only the world process registered handlers and hooks; the notice hook stays in place
            // because HookNotices runs once per session.
            if (Active)
            {
                for (byte k = 176; k <= 182; k++) Requests.Handle(k, null);
                AnimalHarm.Struck -= Harmed;
                Roster.Left -= LeftServer;
                AnimalKeepers.Knows = null;
                AnimalKeepers.KeepsEggs = null;
                Dressing.Kept = null;
                Dressing.Household = null;
                // Hands refusal wording back to the Work layer alone.
                WorkRunner.Words = WorkDeny.Words;
                HusbandryWorld.Unmake();
            }
            Sim = null;
            Server = null;
            World = null;
            AsClient = false;
            Seen.Clear();
        }

        /// <summary>A player who leaves has their chores cancelled and the animals they lead let go.</summary>
        static void LeftServer(PlayerSlot slot)
        {
            if (!Active || slot == null) return;
            ulong actor = AccountId(slot.Account);
            Sim.Cancel(actor);
            Sim.Unlead(actor);
            // Each entry point that changes the sim ends with a Flush, as here.
            HusbandryWorld.Flush();
        }

        /// <summary>Let-go and broken refusals keep the Work layer's words; the rest are the husbandry's.</summary>
        static string Refusal(string reason) =>
            reason == "let_go" || reason == "broken" ? WorkDeny.Words(reason) : HusbandryDeny.Words(reason);

        static int PriceOf(string id)
        {
            ItemData data = RpItemRegistry.Item(id);
            // Unknown items and items priced 0 or below count as 1, so a price of 0 becomes 1.
            return data != null ? Mathf.Max(1, data.Price) : 1;
        }

        static bool PlayerThere(ulong actor)
        {
            var c = SlotOf(actor)?.Body;
            return c != null && c.IsAlive;
        }

        /// <summary>
        /// The explicit null test catches destroyed Unity objects, which the type pattern alone
        /// lets through.
        /// </summary>
        static bool HandAlive(object body) => body is Character c && c != null && c.IsAlive;

        /// <summary>Whether the actor is present, as the herd hands judge it.</summary>
        public static bool Present(ulong actor) => Hands.Present(actor);

        /// <summary>
        /// Hashes are cached by account; a null account uses the key "" but is hashed as null.
        /// </summary>
        public static ulong AccountId(string account)
        {
            string key = account ?? "";
            if (!Ids.TryGetValue(key, out ulong hash))
            {
                // Once the cache holds more than 4096 accounts it is emptied whole, and later
                // calls hash again.
                if (Ids.Count > 4096) Ids.Clear();
                Ids[key] = hash = HusbandryServer.AccountId(account);
            }
            return hash;
        }

        /// <summary>The actor of a player's body, else of a hand's.</summary>
        public static ulong ActorOf(Character body)
        {
            PlayerSlot slot = Roster.ByBody(body);
            return slot != null ? AccountId(slot.Account) : Hands.ActorOf(body);
        }

        public static PlayerSlot SlotOf(ulong actor)
        {
            // 0 stands for no actor and never matches a slot.
            if (actor == 0UL) return null;
            var all = Roster.All;
            for (int i = 0; i < all.Count; i++)
                if (AccountId(all[i].Account) == actor) return all[i];
            return null;
        }

        public static Character BodyOf(ulong actor)
        {
            var body = SlotOf(actor)?.Body;
            if (body != null) return body;
            return Hands.BodyOf(actor) is Character c && c != null ? c : null;
        }

        /// <summary>Whether an owner counts as online; by default, whether the last census
        /// found their body in the roster.</summary>
        public static Func<ulong, bool> IsOnline = DefaultOnline;

        /// <summary>
        /// Reads the set built by the last Census, which only runs inside Env, so it can be a tick
        /// behind.
        /// </summary>
        public static bool DefaultOnline(ulong actor) => Online.Contains(actor);

        public static readonly HerdHands Hands = new HerdHands { Players = PlayerThere, Alive = HandAlive };

        static readonly Dictionary<string, ulong> Ids = new Dictionary<string, ulong>(StringComparer.Ordinal);
        static readonly HashSet<ulong> Online = new HashSet<ulong>();
        static readonly HusbandryEnv TickEnv = new HusbandryEnv();

        /// <summary>Who has a body in the roster, by hash, once per tick.</summary>
        static void Census()
        {
            Online.Clear();
            var all = Roster.All;
            for (int i = 0; i < all.Count; i++)
                if (all[i].Body != null) Online.Add(AccountId(all[i].Account));
        }

        public static int OnlineCount => Online.Count;

        /// <summary>This machine's own character nearest the world point, or null.</summary>
        public static Character HereNear(Vector2 at)
        {
            Character best = null;
            float bestD = float.PositiveInfinity;
            var all = PlayerBodies.All;
            for (int i = 0; i < all.Count; i++)
            {
                PlayerMovement p = all[i];
                if (p == null || !PlayerMovement.Mine(p)) continue;
                float d = ((Vector2)p.transform.position - at).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = p;
                }
            }
            return best;
        }

        /// <summary>
        /// Real time, unaffected by Time.timeScale or pauses.
        /// </summary>
        public static double Clock() => Time.realtimeSinceStartupAsDouble;

        public static double GameMinute()
        {
            var wc = global::World.WorldClock.Instance;
            // Without a world clock, scaled play time in minutes stands in, so 90 seconds gives
            // 1.5.
            return wc != null ? wc.TotalMinutes : Time.timeAsDouble / 60.0;
        }

        /// <summary>
        /// Kept in statics so the cached NightAt delegate reads the current values without a new
        /// closure each tick.
        /// </summary>
        static float _dawn = 4.8f, _night = 19.2f;

        // Cached delegates, so a tick allocates none.
        static readonly Func<double, bool> NightAt = m =>
        {
            // Folds any minute count, negative ones too, into an hour of the day: -60 gives 23.0
            // and 1500 gives 1.0.
            double h = ((m % 1440.0) + 1440.0) % 1440.0 / 60.0;
            // Night wraps midnight: with the defaults, 19.2 to 24 and 0 to 4.8 are night.
            return h >= _night || h < _dawn;
        };
        /// <summary>
        /// Rain above 0.2 counts as raining.
        /// </summary>
        static readonly Func<double, bool> RainAt = m => _rain > 0.2F;
        /// <summary>
        /// Read at each call, whereas TickEnv.Grows is the value taken when Env last ran.
        /// </summary>
        static readonly Func<bool> HerdsGrow = () => global::World.Growing.Herds;

        /// <summary>The tick's facts from the world's clock and weather when they exist, else
        /// the defaults (dawn 4.8, night 19.2, no rain).</summary>
        public static HusbandryEnv Env()
        {
            var wc = global::World.WorldClock.Instance;
            var ws = global::World.WeatherSystem.Instance;
            _dawn = wc != null ? wc.dawnStart : 4.8F;
            _night = wc != null ? wc.nightStart : 19.2F;
            _rain = ws != null ? ws.Rain : 0F;
            Census();
            TickEnv.IsNight = NightAt;
            TickEnv.IsRaining = RainAt;
            TickEnv.IsOnline = IsOnline;
            TickEnv.Grows = global::World.Growing.Herds;
            return TickEnv;
        }

        static bool FoodOrDrink(string id)
        {
            ItemData i = RpItemRegistry.Item(id);
            // Salves, ointments, poultices and eyewash are consumables too but are not fed. The id
            // test is a case-sensitive substring match.
            return i != null && i.ItemType == ItemType.Consumable
                   && !id.Contains("Salve") && !id.Contains("Ointment") && !id.Contains("Poultice") && !id.Contains("Eyewash");
        }

        static Deny Handle(byte kind, PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            if (!Active || who == null) return Deny.NotAllowed;
            // The sim's own deny code is mapped to the network's by ToNet.
            byte deny = Server.Receive(kind, AccountId(who.Account), ref args, reply, Clock());
            HusbandryWorld.Flush();
            return HusbandryServer.ToNet(deny);
        }

        // A blow on a kept animal goes into the sim with the damage dealt.
        static void Harmed(AnimalHarm.Blow blow)
        {
            uint id = HusbandryWorld.IdOf(blow.Animal);
            // Id 0 means the creature is not kept.
            if (id == 0u || !Active) return;
            // Damage is rounded half to even, so 2.5 becomes 2 and 3.5 becomes 4.
            Sim.Harmed(id, ActorOf(blow.Victim), Mathf.RoundToInt(blow.Damage));
            HusbandryWorld.Flush();
        }

        /// <summary>Where HusbandryWorld raises an event.</summary>
        internal static void Raise(HusbandryEvent e) => Happened?.Invoke(e);

        /// <summary>Every event HusbandryWorld raises.</summary>
        public static event Action<HusbandryEvent> Happened;

        static bool _noticeHooked;

        static void HookNotices()
        { if (_noticeHooked) return; _noticeHooked = true;
            // Event 177 is the same one Tell sends to an owner's client.
            NetEvents.On(177, (uint _, ref BitReader r) => Show(HusbandryWire.ReadNotice(ref r)), true); }

        /// <summary>Shows a notice as a passing popup, unless it is empty or the game is headless.</summary>
        public static void Show(HusbandryNotice n)
        {
            string text = HusbandryNotice.Text(n);
            if (!string.IsNullOrEmpty(text) && !Core.Headless.Active) Popups.Passing(text);
        }

        /// <summary>
        /// Delivers a notice to an owner: shown here when offline or when their body is this
        /// machine's, sent to their client otherwise, dropped when they have no slot.
        /// </summary>
        public static void Tell(ulong owner, HusbandryNotice n)
        {
            if (!Authority.Online) { Show(n); return; }
            var slot = SlotOf(owner);
            if (slot == null) return;
            // An owner whose body is this machine's own gets the popup directly instead of a send
            // to itself.
            if (slot.Body != null && PlayerMovement.Mine(slot.Body)) { Show(n); return; }
            var wire = new BitWriter(48);
            HusbandryWire.WriteNotice(wire, n);
            NetEvents.ToOwner(slot, 177, wire);
        }

        /// <summary>The newest view of every care target seen in this process.</summary>
        static readonly Dictionary<CareTarget, CareView> Seen = new Dictionary<CareTarget, CareView>();

        /// <summary>Screens call this with every view they render.</summary>
        public static void Saw(CareView v)
        {
            if (v == null) return;
            // Past 512 targets the cache is emptied whole rather than trimmed.
            if (Seen.Count > 512) Seen.Clear();
            Seen[v.Target] = v;
        }

        public static CareView LastSeen(CareTarget t) => Seen.TryGetValue(t, out CareView v) ? v : null;

        /// <summary>
        /// The care screen's link for this character: the local sim with the character's bag
        /// when this process runs the husbandry, the wire on a client, else none.
        /// </summary>
        public static ICareLink CareLink(Character actor, CareTarget target)
        {
            if (actor == null) return null;
            switch (Route)
            {
                case CareRoute.Local:
                {
                    // Searches inactive children too, so a hidden inventory is still found.
                    CharacterInventory inv = actor.GetComponentInChildren<CharacterInventory>(true);
                    return new LocalCareLink(Sim, ActorOf(actor), target,
                        new RpBagStore(inv), () => WorldHost.CarriedBy(inv),
                        Clock, () => WorldHost.NearFrame(actor),
                        a => SlotOf(a)?.Name, _ => HusbandryWorld.Flush(), HerdsGrow);
                }
                case CareRoute.Net:
                    return new NetCareLink(target);
                default:
                    return null;
            }
        }

        /// <summary>A keeper's care link working from the pen's own store, or null when there
        /// is none.</summary>
        public static ICareLink KeeperLink(ulong keeper, CareTarget target, uint pen)
        {
            // Only the world process has pen stores, so clients always get null here.
            var store = Active ? PenStore.Farmhand(Sim, pen) : null;
            return store != null
                ? new LocalCareLink(Sim, keeper, target, store,
                    () => (IEnumerable<string>)store.Pen.Store.Keys, Clock, null,
                    a => SlotOf(a)?.Name, _ => HusbandryWorld.Flush(), HerdsGrow)
                : null;
        }

        /// <summary>Opens the livestock board at the herdsman's for this character.</summary>
        public static void OpenHerdsman(Character actor)
        {
            // Only this machine's own character opens the board, and never over an open game
            // screen.
            if (actor == null || !PlayerMovement.Mine(actor) || PixelGameHost.IsOpen) return;
            IHerdsmanLink link;
            CharacterInventory inv = actor.GetComponentInChildren<CharacterInventory>(true);
            var wallet = new RpCoinWallet(inv);
            // A process running the sim trades locally even if a client role is also set; with
            // neither, no board opens.
            if (Active) link = new LocalHerdsmanLink(Server, ActorOf(actor), wallet, _ => HusbandryWorld.Flush());
            else if (AsClient) link = new NetHerdsmanLink();
            else return;
            PixelGameHost.Show(new HerdsmanBoard(link)
            {
                Caps = RP.Boards.LiveCaps.Now(),
                YourCoin = () => wallet.Denars, // the coin this character carries
                Cues = { Play = (set, vol, pitch) => Audio.GameSounds.UI(set, vol, pitch) },
            });
        }

        /// <summary>A product's name: its definition's, else the carcass book's for a thing,
        /// else the item's, else the id spaced out.</summary>
        public static string ItemName(string id)
        {
            // Definition name first, then the carcass book for things that exist only in the
            // world, then the item's name, then the id spaced out.
            ItemDef d = RpItemRegistry.Defs.Item(id);
            if (d != null && !string.IsNullOrEmpty(d.NameEn)) return d.NameEn;
            if (RpItemRegistry.IsThingOnly(id)) return CarcassBook.Titled(id);
            ItemData data = RpItemRegistry.Item(id);
            return data != null ? data.ItemName : CareWords.Spaced(id);
        }
    }
}
