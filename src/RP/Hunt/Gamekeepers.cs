/*
 * Keeps gamekeeper NPCs for whoever holds SasovCastle and sells players leave to fish or to set
 * snares. A single runner ticks once a second. On the host it plans a round near the hall, spawns
 * a keeper when a player comes near a round point, releases it when every player is far, and has
 * it watch players for poaching. On a client it only attaches the talk component to bodies the
 * host named as keepers. The host records keeper brains in Kept and sends their net ids when that
 * set changes and to each joining player. Buying runs from KeeperTalk to Buy, which calls Sell
 * directly on the host or sends a request that OnLeave answers with Sell's result byte.
 */
using System.Collections.Generic;
using System.Text;
using Core;
using static Core.Enums;
using Faction = Core.Enums.Faction;
using Environment;
using Games;
using Interaction;
using Life;
using Modes;
using Modes.Rp;
using Net;
using Net.Items;
using Net.Npcs;
using Net.Replication;
using Net.Wire;
using Player;
using Saving;
using UnityEngine;
using UnityEngine.Events;
using Work.Glue;

namespace RP.Hunt
{
    public sealed class Gamekeepers : MonoBehaviour
    {
        /// <summary>
        /// Distance from a round point to the nearest player under which a missing keeper is
        /// spawned; it is smaller than Gone, so a keeper does not spawn and vanish at the same
        /// edge.
        /// </summary>
        private const float Near = 130f;
        /// <summary>
        /// Distance from the nearest player beyond which a standing keeper is released.
        /// </summary>
        private const float Gone = 200f;
        /// <summary>
        /// Sight range Watch uses for the nearest player.
        /// </summary>
        private const float Watches = 9f;
        /// <summary>
        /// Wait after a keeper's death before it may return, in Preserve.Now units. Sell divides
        /// that clock by the same 1440 to get a day number, so this is one such day.
        /// </summary>
        private const double DeadFor = 1440d;
        /// <summary>
        /// High bits of a keeper body's id; Tend ORs in the low 16 bits of the key's hash.
        /// </summary>
        private const uint Ids = 0x7f200000u;

        /// <summary>
        /// Range used by KeeperTalk.CanInteract. Sell accepts up to 2.8, so a buyer who moves a
        /// little after asking is still served.
        /// </summary>
        public const float Reach = 1.8f;

        /// <summary>
        /// The buy request and the told-result event both use 144, one through Requests and one
        /// through NetEvents; KeepersEvent carries the keeper id list.
        /// </summary>
        private const int LeaveRequest = 144;
        private const int LeaveToldEvent = 144;
        private const int KeepersEvent = 147;

        /// <summary>
        /// Kind byte in a buy request; OnLeave maps LeaveHunt to "hunt" and any other byte to
        /// "fish".
        /// </summary>
        private const byte LeaveFish = 0;
        private const byte LeaveHunt = 1;

        /// <summary>
        /// Result bytes from Sell, which KeeperWords.Words turns into a spoken line; LeaveWords
        /// means the sale went through.
        /// </summary>
        private const byte LeaveWords = 1;
        private const byte LeavePurse = 2;
        private const byte LeaveOwnLord = 3;
        private const byte LeaveLordGone = 4;
        private const byte LeaveKeeperGone = 5;
        private const byte LeaveTooFar = 6;

        /// <summary>
        /// One planned keeper per holder. Its round is planned once, while Body and Brain come and
        /// go as players approach or leave.
        /// </summary>
        private sealed class Keeper
        {
            public string Lord, Key;
            public GameObject Body;
            public NpcBrain Brain;
            public readonly List<Vector2> Round = new List<Vector2>();
            /// <summary>
            /// Preserve.Now time before which Tend will not respawn the keeper; negative infinity
            /// allows the first spawn at once.
            /// </summary>
            public double DeadUntil = double.NegativeInfinity;
        }

        /// <summary>Served only: which bodies for the holder of Šášov are his.</summary>
        private static readonly HashSet<NpcBrain> Kept = new HashSet<NpcBrain>();
        /// <summary>Live on this client: the ids the host told it.</summary>
        private static readonly HashSet<uint> ClientIds = new HashSet<uint>();
        /// <summary>
        /// Ids last sent to clients; compared with Now so the event goes out only when the set
        /// changes.
        /// </summary>
        private static readonly List<uint> Told = new List<uint>();
        /// <summary>
        /// Scratch list that TellKeepers refills from Kept on each call.
        /// </summary>
        private static readonly List<uint> Now = new List<uint>();
        /// <summary>
        /// The single runner that Boot creates; Any returns false until it exists.
        /// </summary>
        private static Gamekeepers _runner;

        /// <summary>
        /// Holder the current keepers were planned for; Update replans when the holder of
        /// SasovCastle differs.
        /// </summary>
        private string _plannedFor;
        private readonly List<Keeper> _keepers = new List<Keeper>();
        /// <summary>
        /// Unscaled times of the next one-second tick and the next watch pass.
        /// </summary>
        private float _next, _nextWatch;
        private readonly List<Vector2> _players = new List<Vector2>();
        /// <summary>
        /// Per keeper-and-player Time.time before which Watch stays silent, set 240 seconds ahead
        /// after each check.
        /// </summary>
        private readonly Dictionary<(NpcBrain, Character), float> _spoken = new Dictionary<(NpcBrain, Character), float>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs at subsystem registration, so statics from an earlier play session in the same
            // domain do not carry over.
            _runner = null;
            Kept.Clear();
            ClientIds.Clear();
            Told.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void BootNet()
        {
            // Registers the host request handler and the two client events. Joined is removed
            // before it is added, so a repeated boot does not subscribe twice.
            Requests.Handle(LeaveRequest, OnLeave);
            NetEvents.On(LeaveToldEvent, OnTold, false);
            NetEvents.On(KeepersEvent, OnKeepers, false);
            Roster.Joined -= Joined;
            Roster.Joined += Joined;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // After each scene load at most one runner is made, and it survives later scene loads.
            if (_runner != null) return;
            var go = new GameObject(nameof(Gamekeepers));
            DontDestroyOnLoad(go);
            _runner = go.AddComponent<Gamekeepers>();
        }

        /// <summary>Whether a keeper is about: a living keeper's brain and the rounds
        /// all keepers walk.</summary>
        public static bool Any(out NpcBrain keeper, List<Vector2> round)
        {
            // Round points of every keeper are collected, and keeper ends as the last living brain
            // in the list, so true means at least one keeper body is alive. round may be null.
            keeper = null;
            round?.Clear();
            if (_runner == null) return false;
            foreach (var k in _runner._keepers)
            {
                round?.AddRange(k.Round);
                if (k.Brain != null && k.Brain.IsAlive) keeper = k.Brain;
            }
            return keeper != null;
        }

        public static bool IsKeeper(NpcBrain who)
        {
            if (who == null) return false;
            // The host checks its own set; a client matches the body's net id against the list the
            // host last sent.
            if (!Authority.IsClient) return Kept.Contains(who);
            var id = NetEntities.IdOf(who.gameObject);
            return !id.IsNone && ClientIds.Contains(id.Value);
        }

        // ------------------------------------------------------------------
        // The host mans them
        // ------------------------------------------------------------------

        private void Update()
        {
            // Everything below runs at most once per unscaled second, whatever the time scale.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            // A client only attaches talk components; planning and spawning happen only where the
            // game is decided.
            if (Authority.IsClient) { ClientTick(); return; }

            bool online = Authority.Online;
            // Offline, the local body is the only player and its presence is the condition for
            // serving. Online, this side must decide and be serving NPCs.
            var local = online ? null : Roster.Local?.Body;
            bool canServe = online ? Authority.Decides && NpcNet.Serving : local != null;
            // If the preserve is off, no ValleyRelief is active, the mode forbids villagers or
            // nothing can be served, every body is released but the plan is kept.
            if (!Preserve.On || ValleyRelief.Active == null || !GameModes.Allows(global::Modes.Feature.Villagers) || !canServe)
            {
                LetAllGo();
                return;
            }

            Players(local);
            // Any change of holder, including to or from none, drops all bodies and the plan. With
            // no holder the keeper list stays empty.
            string lord = Holdings.Of("SasovCastle");
            if (lord != _plannedFor)
            {
                LetAllGo();
                _keepers.Clear();
                _plannedFor = lord;
                if (lord != null) Plan(lord);
            }

            // Tend runs for every keeper each tick. Watch needs a live brain and has its own
            // timer, which is also one second.
            foreach (var k in _keepers) Tend(k);
            if (Time.unscaledTime >= _nextWatch)
            {
                _nextWatch = Time.unscaledTime + 1f;
                foreach (var k in _keepers) if (k.Brain != null) Watch(k);
            }
        }

        /// <summary>
        /// Fills _players for Nearest: only the local body when offline, otherwise every living
        /// player body.
        /// </summary>
        private void Players(Character local)
        {
            _players.Clear();
            if (local != null) { _players.Add(local.transform.position); return; }
            foreach (var body in PlayerBodies.All)
                if (body != null && body.IsAlive) _players.Add(body.transform.position);
        }

        /// <summary>
        /// Compares squared lengths and takes one root at the end. With no players the result stays
        /// positive infinity, so Tend neither spawns a keeper nor keeps one.
        /// </summary>
        private float Nearest(Vector2 at)
        {
            float best = float.PositiveInfinity;
            foreach (var p in _players) best = Mathf.Min(best, (p - at).sqrMagnitude);
            return float.IsPositiveInfinity(best) ? best : Mathf.Sqrt(best);
        }

        /// <summary>The round is laid around the village nearest the hall, on dry
        /// ground away from marsh.</summary>
        private void Plan(string lord)
        {
            // Without the hall no keeper is planned. _plannedFor is already set, so planning is
            // not tried again until the holder changes.
            var hall = GameObject.Find("SasovCastle");
            if (hall == null) return;
            Vector2 at = hall.transform.position;
            var centre = at;
            float best = float.MaxValue;
            // Picks the village whose outline average is closest to the hall and inside the world.
            // Outlines under three points are skipped, and if no village fits, the hall is the
            // centre.
            foreach (var area in VillageArea.All)
            {
                if (area == null) continue;
                var outline = area.Outline(4);
                if (outline.Count < 3) continue;
                Vector2 mid = Vector2.zero;
                foreach (var p in outline) mid += p;
                mid /= outline.Count;
                float d = (mid - at).sqrMagnitude;
                if (d < best && GameModes.Current.InWorld(mid)) { best = d; centre = mid; }
            }

            var keeper = new Keeper { Lord = lord, Key = "life:keeper:" + lord };
            // Rings of radius 20 to 120 are searched outward, twelve angles each, until four
            // points are found. Each ring turns half a step per radius: for radius 2 and i = 0 the
            // angle is (0 + 1) × 30° = 30°, at 20 units out.
            for (int radius = 2; radius <= 12 && keeper.Round.Count < 4; radius++)
            {
                float a = radius * 10f;
                for (int i = 0; i < 12 && keeper.Round.Count < 4; i++)
                {
                    float ang = (i + radius * 0.5f) * Mathf.PI * 2f / 12f;
                    var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                    var point = centre + dir * a;
                    // The probe must read at least 0.3 from WaterArea.Beneath and must not be
                    // marsh. The keeper stands 4 units back toward the centre, where the reading
                    // must be under 0.05, so it stands on dry ground beside that water.
                    if (WaterArea.Beneath(point, out var water) < 0.3f ||
                        water == WaterArea.Kind.Marsh) continue;
                    var stood = point - dir * 4f;
                    bool apart = true;
                    // 625 is 25 squared, so round points must lie more than 25 units apart.
                    foreach (var o in keeper.Round) apart &= (o - stood).sqrMagnitude > 625f;
                    if (!apart || WaterArea.Beneath(stood, out _) >= 0.05f) continue;
                    keeper.Round.Add(stood);
                }
            }
            // A round always has at least one point, so Tend can index Round[0].
            if (keeper.Round.Count == 0) keeper.Round.Add(centre);
            _keepers.Add(keeper);
        }

        private void Tend(Keeper k)
        {
            // A dead keeper starts the respawn wait. A living one that is too far from every
            // player is released without a wait.
            if (k.Body != null)
            {
                if (k.Brain == null || !k.Brain.IsAlive)
                {
                    Kept.Remove(k.Brain);
                    k.Body = null; k.Brain = null;
                    k.DeadUntil = Preserve.Now + DeadFor;
                    TellKeepers();
                    return;
                }
                if (Nearest(k.Body.transform.position) > Gone)
                {
                    Kept.Remove(k.Brain);
                    Lives.LetGo(k.Body);
                    k.Body = null; k.Brain = null;
                    TellKeepers();
                }
                return;
            }
            if (Preserve.Now < k.DeadUntil) return;

            // The spawn spot is the round point closest to any player, and it is used only if that
            // player is within Near.
            Vector2 spot = k.Round[0];
            float near = float.MaxValue;
            foreach (var o in k.Round)
            {
                float d = Nearest(o);
                if (d < near) { near = d; spot = o; }
            }
            if (near > Near) return;
            // Asks for nav data over a 16 by 16 square around the spot and returns until it is
            // known, so the spawn is retried next tick. The spot then moves to a placed point
            // within 4 units if one is found.
            var region = new Rect(spot - Vector2.one * 8f, Vector2.one * 16f);
            NavGrid.Want(region);
            if (!NavGrid.Known(region)) return;
            if (NavGrid.Place(spot, 4f, out var placed)) spot = placed;
            // The id is the fixed high bits ORed with the low 16 bits of the key's hash; a hash
            // ending 0x1234 gives 0x7f201234. fresh tells whether the body is new, and only a new
            // body is woken.
            var body = Lives.Body(spot, "Gamekeeper", k.Key, Ids | (uint)(Lives.Hash(k.Key) & 0xffff),
                out bool fresh, "hunter", Faction.Soldier, true);
            if (body == null) return;
            var brain = body.GetComponent<NpcBrain>();
            k.Body = body; k.Brain = brain;
            brain.keepsLaw = true;
            brain.torchFactions = new[] { brain.faction };
            brain.torchChance = 1f;

            // A round, not a spot.
            var round = new List<Vector2>();
            // Each round point is placed on the nav grid where possible, then walked as one patrol
            // block from time 0 at travel speed 0.33.
            foreach (var o in k.Round) round.Add(NavGrid.Place(o, 4f, out var p) ? p : o);
            var schedule = Lives.Schedule(body);
            schedule.travelSpeed = 0.33f;
            schedule.blocks.Add(new NpcSchedule.Block
            {
                name = "Round", start = 0f,
                activity = new PatrolActivity { points = round },
            });
            if (fresh) BodyKit.Wake(body);
            // Online, the body is enlisted under the holder. Then it is recorded as kept, given
            // its talk component, and clients are told.
            if (Authority.Online) FactionWorld.Enlist(brain, k.Lord);
            Kept.Add(brain);
            Offer(brain);
            TellKeepers();
        }

        /// <summary>Watches the nearest player in sight: a poacher or one carrying
        /// poached catch is named, others are spoken to now and then.</summary>
        private void Watch(Keeper k)
        {
            var keeper = k.Brain;
            // An engaged keeper does nothing. Only the single nearest living player within 9 units
            // and in sight is considered.
            if (keeper.Engaged) return;
            var who = PlayerBodies.Nearest(keeper.transform.position, out float d);
            if (who == null || !who.IsAlive || d > Watches || !keeper.Sees(who)) return;
            float now = Time.time;
            if (_spoken.TryGetValue((keeper, who), out float wait) && now < wait) return;
            // Once the table has more than 256 entries it is emptied, which also ends every
            // pending wait.
            if (_spoken.Count > 256) _spoken.Clear();
            _spoken[(keeper, who)] = now + 240f;

            // Active poaching is reported with 6 and carrying poached catch from this holder's
            // land with 8. Someone fishing without poaching hears leave_ok, and anyone else is
            // greeted 40% of the time.
            var fishing = Fishing.Of(who);
            if (fishing != null && fishing.Poaching)
            {
                BarkCaller.Remark(keeper, "keeper_poacher", true);
                Preserve.Poached(who, who.transform.position, 6, keeper);
                return;
            }
            if (Preserve.CarriesPoached(who, k.Lord))
            {
                BarkCaller.Remark(keeper, "keeper_poached_catch", true);
                Preserve.Poached(who, who.transform.position, 8, keeper);
                return;
            }
            if (fishing != null) { BarkCaller.Remark(keeper, "keeper_leave_ok", false); return; }
            if (Random.value < 0.4f) BarkCaller.Remark(keeper, "keeper_greet", false);
        }

        private void LetAllGo()
        {
            // Releases every body and removes it from Kept, then tells clients the shorter list;
            // the planned rounds stay.
            foreach (var k in _keepers)
            {
                if (k.Body != null) { Kept.Remove(k.Brain); Lives.LetGo(k.Body); }
                k.Body = null; k.Brain = null;
            }
            TellKeepers();
        }

        // ------------------------------------------------------------------
        // Leaves: asked for by a player, paid to the keeper
        // ------------------------------------------------------------------

        public static byte Sell(NpcBrain keeper, Character buyer, string kind, string lang)
        {
            // Checks run in order and the first failure sets the byte: keeper gone or not kept
            // here, buyer too far, no holder, buyer is the holder's own, keeper shuns the buyer,
            // then purse and price.
            if (keeper == null || buyer == null || !keeper.IsAlive || !buyer.IsAlive || !Kept.Contains(keeper))
                return LeaveKeeperGone;
            if (Vector2.Distance(keeper.transform.position, buyer.transform.position) > 2.8f)
                return LeaveTooFar;
            string lord = Holdings.Of("SasovCastle");
            if (lord == null) return LeaveLordGone;
            if (Preserve.LordsOwn(buyer, lord)) return LeaveOwnLord;
            if (keeper.Shuns(buyer)) return LeaveKeeperGone;
            var purse = CharacterInventory.Of(buyer);
            int price = GameRights.PriceOf(kind);
            var slip = Saving.Content.Item("item/WrittenCharter");
            // LeavePurse covers a missing inventory, a missing charter item and too little money.
            if (purse == null || slip == null || !Money.CanAfford(price, purse)) return LeavePurse;
            string holder = Law.Reputation.AccountOf(buyer);
            // Offline the name is empty, so the letter is addressed to its bearer.
            string name = Authority.Online ? CharacterName.OfBody(buyer) : "";
            bool sk = lang == "sk";
            // Only the holder id "sasov" gets a written name; any other id is shown as it is.
            string lordName = lord == "sasov" ? (sk ? "zo Šášova" : "of Šášov") : lord;
            var day = Preserve.Now;
            var right = GameRights.Make(kind, holder, name, lord, lordName, day, null, null);
            right.Title = LetterTitle(right.Kind, sk);
            right.Body = string.Format(LetterBody(right.Kind, sk),
                string.IsNullOrEmpty(name) ? (sk ? "doručiteľ tohto listu" : "the bearer of this letter") : name,
                lordName, right.UntilDay);
            // The whole price leaves the buyer's purse for the keeper's.
            if (!Money.Pay(price, purse, CharacterInventory.Of(keeper))) return LeavePurse;
            // The price is taken before the letter exists. If the instance cannot be made or the
            // buyer cannot hold it, the keeper pays the price back. The encoded letter carries day
            // Now / 1440 + 1: at Now 2000 that is day 2.
            var slipped = Encoding.UTF8.GetBytes(GameRights.Encode(right, sk ? "Hájnik" : "The gamekeeper",
                lordName, (int)(day / 1440d) + 1).ToString(Newtonsoft.Json.Formatting.None));
            var instance = Instances.Table.Create("item/WrittenCharter", InstanceKind.Text, slipped);
            if (instance.IsNone || !purse.AddItem(new StackKey(slip, instance), 1).Item1)
            {
                Money.Pay(price, CharacterInventory.Of(keeper), purse);
                return LeavePurse;
            }
            // Only a completed sale is booked in CoinBook and voiced.
            CoinBook.Gone("fee.leave", price, buyer);
            BarkCaller.Remark(keeper, "keeper_sold", false);
            return LeaveWords;
        }

        private static string LetterTitle(string kind, bool sk)
        {
            // Any kind other than "hunt" gives the fishing title.
            switch (kind)
            {
                case "hunt": return sk ? "List na kladenie osídel" : "Leave to snare";
                default: return sk ? "List na lov rýb" : "Leave to fish";
            }
        }

        private static string LetterBody(string kind, bool sk)
        {
            // {0} is the holder's name or the bearer, {1} the lord's name and {2} the right's
            // UntilDay; any kind other than "hunt" gives the fishing text.
            switch (kind)
            {
                case "hunt":
                    return sk
                        ? "Nech je známe, že {0} smie klásť osídla na zajace a vtáctvo v lesoch pána {1} až do {2}. dňa. Diviak však ostáva pánov. Dané pánovým hájnikom."
                        : "Let it be known that {0} may set snares for hares and birds in the woods of the lord {1} until the {2}th day. The boar remains the lord's. Given by the lord's gamekeeper.";
                default:
                    return sk
                        ? "Nech je známe, že {0} smie loviť ryby udicou vo vodách pána {1} až do {2}. dňa. Dané pánovým hájnikom."
                        : "Let it be known that {0} may fish with a rod in the waters of the lord {1} until the {2}th day. Given by the lord's gamekeeper.";
            }
        }

        /// <summary>Asks the host to sell one. Its word comes back as a speech bubble.</summary>
        public static void Buy(NpcBrain keeper, Character me, string kind)
        {
            if (keeper == null || me == null) return;
            // On the host the sale happens at once. A client sends the keeper's net id, a kind
            // byte and a language of at most 8 characters, and speaks the returned byte unless the
            // request is denied.
            if (!Authority.IsClient) { Say(me, Sell(keeper, me, kind, Loc.Language)); return; }
            var id = NetEntities.IdOf(keeper.gameObject);
            if (id.IsNone) return;
            var args = BitWriter.Rent();
            args.VarU(id.Value);
            args.U8(kind == "hunt" ? LeaveHunt : LeaveFish);
            args.Str8(Loc.Language ?? "", 8);
            Requests.Send(LeaveRequest, args, null, (Deny result, ref BitReader r) =>
            {
                if (result == Deny.None) Say(me, r.U8());
            });
            args.Return();
        }

        private static void Say(Character me, byte word)
        {
            // A byte with no line says nothing.
            var line = KeeperWords.Words(word);
            if (line != null) ChoreTarget.Say(me, Loc.T(line));
        }

        /// <summary>
        /// The buyer is always the sender's own body, never an id from the message. A missing or
        /// dead body is refused, an unknown keeper is gone, and otherwise Sell's byte goes back in
        /// the reply.
        /// </summary>
        private static Deny OnLeave(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            uint id = args.VarU();
            byte kind = args.U8();
            string lang = args.Str8(8);
            var me = who?.Body;
            if (me == null || !me.IsAlive) return Deny.NotAllowed;
            var keeper = NetEntities.Find(new NetId(id))?.GetComponent<NpcBrain>();
            if (keeper == null) return Deny.Gone;
            reply.U8(Sell(keeper, me, kind == LeaveHunt ? "hunt" : "fish", lang));
            return Deny.None;
        }

        // ------------------------------------------------------------------
        // Which bodies are keepers, told to the clients
        // ------------------------------------------------------------------

        private static void TellKeepers()
        {
            // Only an online host serving NPCs sends the list, and brains without a net id are
            // left out.
            if (!Authority.Online || !Authority.Decides || !NpcNet.Serving) return;
            Now.Clear();
            foreach (var b in Kept)
            {
                var id = b != null ? NpcNet.IdOf(b) : NetId.None;
                if (!id.IsNone) Now.Add(id.Value);
            }
            // The sets are compared by size and membership, so a change of order alone sends
            // nothing.
            bool same = Now.Count == Told.Count;
            for (int i = 0; same && i < Now.Count; i++) same = Told.Contains(Now[i]);
            if (same) return;
            Told.Clear();
            Told.AddRange(Now);
            var w = IdList(Told);
            NetEvents.ToAll(KeepersEvent, w);
            w.Return();
        }

        /// <summary>A client just joined: tell it which bodies are keepers.</summary>
        private static void Joined(PlayerSlot who)
        {
            // Nothing is sent to a joining player while no keeper has been told.
            if (who == null || !Authority.Online || !Authority.Decides || Told.Count == 0) return;
            var w = IdList(Told);
            NetEvents.ToOwner(who, KeepersEvent, w);
            w.Return();
        }

        /// <summary>
        /// Wire form is a count followed by that many ids; the caller returns the rented writer.
        /// </summary>
        private static BitWriter IdList(List<uint> ids)
        {
            var w = BitWriter.Rent();
            w.VarU((uint)ids.Count);
            foreach (uint id in ids) w.VarU(id);
            return w;
        }

        private static void OnKeepers(uint tick, ref BitReader r)
        {
            // Each event replaces the whole set, and at most 32 ids are read.
            ClientIds.Clear();
            uint n = r.VarU();
            for (uint i = 0; i < n && i < 32; i++) ClientIds.Add(r.VarU());
        }

        private static void OnTold(uint tick, ref BitReader r)
        {
            // Speaks a result byte pushed by the host if a local body exists.
            var me = Roster.Local?.Body;
            if (me != null) Say(me, r.U8());
        }

        private static void ClientTick()
        {
            // Each tick a client checks that every keeper body it can find has a talk component.
            foreach (uint id in ClientIds)
            {
                var go = NetEntities.Find(new NetId(id));
                if (go != null && go.TryGetComponent<NpcBrain>(out var brain)) Offer(brain);
            }
        }

        private static void Offer(NpcBrain keeper)
        {
            // Headless runs and keepers that already have one are skipped, so repeated calls add
            // at most one child. The child shares the keeper's layer and is not saved.
            if (Headless.Active || keeper == null || keeper.GetComponentInChildren<KeeperTalk>(true) != null) return;
            var host = new GameObject("Leave")
            {
                layer = keeper.gameObject.layer,
                hideFlags = HideFlags.DontSave,
            };
            host.transform.SetParent(keeper.transform, false);
            host.AddComponent<KeeperTalk>();
        }
    }

    /// <summary>A second door on a keeper: buying leave to fish or to set snares.</summary>
    [DisallowMultipleComponent]
    public sealed class KeeperTalk : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>
        /// Order matches the menu options built in Awake and the kinds Sell knows.
        /// </summary>
        private static readonly string[] Kinds = { "fish", "hunt" };

        private NpcBrain _keeper;
        private Interaction.ExtraInteractions _fan;
        private int _picked = -1;
        private bool _enabled = true;

        private void Awake()
        {
            // The keeper is the parent brain. A small trigger circle gives this component its own
            // hit area, and each option only records which index was picked.
            _keeper = GetComponentInParent<NpcBrain>();
            var trigger = gameObject.AddComponent<CircleCollider2D>();
            trigger.isTrigger = true;
            trigger.radius = 0.55f;
            _fan = gameObject.AddComponent<Interaction.ExtraInteractions>();
            for (int i = 0; i < Kinds.Length; i++)
            {
                int index = i;
                var option = new Interaction.InteractionOption
                {
                    Name = Loc.F(i == 0 ? "Leave to fish - {0}" : "Leave to snare - {0}",
                        Money.Short(GameRights.PriceOf(Kinds[i]))),
                };
                option.OnInteract.AddListener(() => _picked = index);
                _fan.Options.Add(option);
            }
        }

        public bool Interactable
        {
            get
            {
                // Closed while the game host UI is open, and on the host while the keeper is
                // engaged. Otherwise it is open only for a known keeper, and the setter only
                // stores the flag.
                if (!_enabled || !isActiveAndEnabled || _keeper == null || !_keeper.IsAlive ||
                    global::UI.Pixel.PixelGameHost.IsOpen || (!Authority.IsClient && _keeper.Engaged)) return false;
                return Gamekeepers.IsKeeper(_keeper);
            }
            set => _enabled = value;
        }

        public string InteractionText => "Buy leave";
        public Vector3? PromptAt => transform.position + Vector3.up * 1.5f;
        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }

        public void OnInteracted()
        {
            // The pick is used once; with no pick, leave to fish is bought.
            int picked = _picked;
            _picked = -1;
            Interact(Roster.Local?.Body, picked < 0 ? 0 : picked);
        }

        public bool CanInteract(Character actor)
        {
            // Range is Reach measured between the actor and the keeper.
            return Interactable && actor != null &&
                   Vector2.Distance(actor.transform.position, _keeper.transform.position) <= Gamekeepers.Reach;
        }

        public void Interact(Character actor, int option)
        {
            // An index outside Kinds or a closed interaction does nothing.
            if (actor == null || option < 0 || option >= Kinds.Length || !Interactable) return;
            Gamekeepers.Buy(_keeper, actor, Kinds[option]);
        }
    }
}
