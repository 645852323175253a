/*
 * Runs the arena mode on host and clients. Configure picks the rules, the map and the siege
 * numbers from the host's arguments. A client's pick travels as a PickRequest to OnPick, which
 * validates it with Check and stores it with Take; Arm and Gear then dress the body after Opened
 * strips parts above the player's level and the rules, issued kits and side colours reshape it.
 * When the account's level is still pending, the pick waits in _kits and Settle dresses the body
 * later from Tick. Dead players wait in _dead until they ask to come back or the siege timing
 * allows, and static fields hold this client's view of its pick, reset by Afresh.
 */
using System;
using System.Collections.Generic;
using Core;
using Modes;
using Net;
using Net.Chat;
using Net.Combat;
using Net.Replication;
using Net.Items;
using Net.Wire;
using Player;
using UI.Pixel;
using UnityEngine;
using Random = System.Random;

namespace Modes.Brawl
{
    /// <summary>The arena deathmatch: open ground, everyone fights everyone, and they come back
    /// for the next round when they ask to.</summary>
    public sealed class BrawlMode : GameMode
    {
        public const string Id = "brawl";
        public const string SceneName = "BrawlArena";
        /// <summary>
        /// HalfH is also the extra span that SimBounds adds to the map's width and height.
        /// </summary>
        public const float HalfW = 22f;
        public const float HalfH = 16f;
        /// <summary>
        /// Minimum unscaled seconds between two stored picks from one account, checked in OnPick
        /// against _pickedAt.
        /// </summary>
        const float PickEvery = 0.5f;
        /// <summary>
        /// Unscaled seconds handed to _kits.Hold as the deadline when a pick arrives while the
        /// account's level is still pending.
        /// </summary>
        const float LevelWait = 3f;
        /// <summary>
        /// Interval, in unscaled seconds, between prunes of destroyed bodies from both kit books.
        /// </summary>
        const float PruneEvery = 10f;
        /// <summary>
        /// Added to the death time to form a queue entry's due time; in a siege, Tick subtracts it
        /// again to recover the moment of death.
        /// </summary>
        public const float RespawnAfter = 3f;
        /// <summary>
        /// Seconds since the body was last struck before MayGiveUp lets the player kill himself to
        /// respawn.
        /// </summary>
        public const float GiveUpAfterHit = 5f;
        /// <summary>
        /// Unscaled seconds during which Tick keeps refilling the stamina of the newest local body.
        /// </summary>
        const float FreshFor = 2f;
        public const int MostDyes = 64;
        /// <summary>
        /// Check refuses a loadout with more pieces than this, and also an arms field value at or
        /// above it.
        /// </summary>
        public const int MostPieces = 32;

        /// <summary>
        /// Request ids registered in RegisterNet, which host and clients must share. HeldEvent
        /// travels through NetEvents, not Requests.
        /// </summary>
        const int PickRequest = 112;
        const int RespawnRequest = 113;
        const int TokenRequest = 114;
        const int HeldEvent = 113;

        public static readonly Vector2 Centre = Vector2.zero;

        /// <summary>
        /// The host's last accepted loadout per account. A null account is stored under "" by Take,
        /// and the pick is reused on every spawn and by Rearm.
        /// </summary>
        readonly Dictionary<string, Loadout> _picks = new Dictionary<string, Loadout>();
        /// <summary>
        /// Dead slots waiting to respawn: the due time (death plus RespawnAfter) and whether the
        /// player has asked to come back.
        /// </summary>
        readonly List<(PlayerSlot slot, float at, bool again)> _dead = new List<(PlayerSlot slot, float at, bool again)>();
        /// <summary>
        /// Bodies already dressed, plus accounts whose kit is held back for their level. Arm
        /// dresses only when _kits.Kit(body) succeeds.
        /// </summary>
        readonly KitBook<PlayerMovement> _kits = new KitBook<PlayerMovement>();
        /// <summary>
        /// Bodies wearing the bare gunfight kit, so that Take can let a real pick replace it.
        /// </summary>
        readonly KitBook<PlayerMovement> _bare = new KitBook<PlayerMovement>();
        /// <summary>
        /// Unscaled time of each account's last stored pick, read by the PickEvery throttle.
        /// </summary>
        readonly Dictionary<string, float> _pickedAt = new Dictionary<string, float>();
        /// <summary>
        /// Scratch list that _kits.Due refills on each Settle.
        /// </summary>
        readonly List<string> _due = new List<string>();
        readonly Random _spots = new Random();
        /// <summary>
        /// Unscaled time of the next prune of the kit books.
        /// </summary>
        float _nextPrune;
        /// <summary>
        /// Set once the clock (on the host) or the weather has been forced, so that Tick does it
        /// only once; OnShutdown resets both flags.
        /// </summary>
        bool _noon;
        bool _sky;
        /// <summary>
        /// The newest local body and the unscaled end of its stamina window, both set in
        /// OnLocalBodyChanged.
        /// </summary>
        static PlayerMovement _fresh;
        static float _freshUntil;

        public override ICombatPolicy Combat => CombatPolicy.ServerDecides;
        /// <summary>The area around the arena that the simulation has to cover.</summary>
        public override Rect? SimBounds
        {
            get
            {
                // The margin is 8 units on each side when the map's extents match the constants.
                // With centre (0,0), HalfW 22 and HalfH 16: x = -30, width 44 + 16 = 60, so the
                // span is -30..30; y = -24, height 32 + 16 = 48, so -24..24.
                ArenaMap map = ArenaMap.Current;
                return new Rect(map.Centre.x - map.HalfW - 8f, map.Centre.y - map.HalfH - 8f,
                    map.HalfW * 2f + HalfH, map.HalfH * 2f + HalfH);
            }
        }

        /// <summary>The weapon of this client's last accepted pick, or -1 before any.</summary>
        public static int Weapon { get; private set; } = -1;
        /// <summary>The level and dev title last told to this client (see <see cref="Held"/>).</summary>
        public static (int level, bool dev)? HeldTo { get; private set; }
        /// <summary>
        /// Unity calls this at subsystem registration, so these statics and the spawn hook start
        /// empty in each play session even without a domain reload.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Afresh();
            PlayerFlow<PlayerMovement>.AtOnce = null;
        }

        /// <summary>Forgets this client's pick, its level and grants, and any reply still on its way.</summary>
        static void Afresh()
        {
            Weapon = -1;
            HeldTo = null;
            Grants.HeldTo(null);
            _sending = false;
            // Bumping the session makes Answered ignore replies to picks sent before this point;
            // clearing _sending lets FirstPick offer the picker again.
            _session++;
        }

        /// <summary>
        /// Only a host (any flow but Client) reads rules, map and siege numbers from args. A client
        /// keeps FreeForAll, Ring and the defaults. The map is settled in steps: the requested one,
        /// then the dedicated rotation, then siege consistency, then a final check against the
        /// rules' own list.
        /// </summary>
        public override void Configure(ModeArgs args)
        {
            Afresh();
            Skirmish.Clear();
            Siege.Clear();
            bool host = ModeFlow.Kind != FlowKind.Client;
            ArenaRules.Current = (host ? ArenaRules.Find(args?.ExtraValue("rules")) : null)
                                 ?? ArenaRules.FreeForAll;
            ArenaMap.Current = (host ? ArenaMap.Find(args?.ExtraValue("map")) : null)
                               ?? ArenaMap.Ring;
            // A dedicated server takes the next map of its rotation when the rules allow it.
            if (ModeFlow.Kind == FlowKind.Dedicated)
            {
                // A map from the rotation is taken only when the current rules list it.
                ArenaMap next = ArenaTravel.NextMap();
                if (next != null && ArenaMap.For(ArenaRules.Current).Contains(next)) ArenaMap.Current = next;
            }
            // Siege rules play only on their own maps.
            if (ArenaRules.IsSiege && !ArenaMap.For(ArenaRules.Current).Contains(ArenaMap.Current))
                ArenaMap.Current = ArenaMap.For(ArenaRules.Current)[0];
            // And a siege map is never played under other rules.
            if (!ArenaRules.IsSiege && ArenaMap.Current.Siege) ArenaMap.Current = ArenaMap.Ring;
            // Last guard: a map outside the rules' list is replaced by the first listed map whose
            // scene can be streamed, or Ring when none can. For example, a siege map asked for
            // under non-siege rules becomes Ring, and if Ring is not on those rules' list either,
            // it becomes the first loadable map they list.
            if (!ArenaMap.For(ArenaRules.Current).Contains(ArenaMap.Current))
                ArenaMap.Current = ArenaMap.For(ArenaRules.Current).Find(
                    m => Application.CanStreamedLevelBeLoaded(m.Scene)) ?? ArenaMap.Ring;
            // A client passes null, so the match keeps whatever defaults ArenaMatch.Configure sets
            // without args.
            ArenaMatch.Configure(host ? args : null);
            // A missing, unparsable or non-positive horde leaves MostAlive at what Siege.Clear
            // left it.
            if (host && int.TryParse(args?.ExtraValue("horde"), out int horde) && horde > 0)
                Siege.MostAlive = horde;
            // Host-only: a client keeps the defaults.
            Siege.AliveBase = host && int.TryParse(args?.ExtraValue("hordebase"), out int b) && b >= 0 ? b : 10;
            // Only a positive number replaces the default of 5; a base of 0 is accepted above, but
            // a per-player count of 0 is not.
            Siege.PerPlayer = host && int.TryParse(args?.ExtraValue("hordeper"), out int p) && p > 0 ? p : 5;
            // Bot count is clamped to 0..MostGrants, so 40 becomes 16 and -3 becomes 0; a client
            // always gets 0.
            Siege.Bots = host && int.TryParse(args?.ExtraValue("siegebots"), out int bots)
                ? Mathf.Clamp(bots, 0, MostGrants) : 0;
            Siege.ProfileAt = host && int.TryParse(args?.ExtraValue("siegeprofile"), out int at) ? at : 0;
            // The mode's scene follows the chosen map, so the loader opens that map's scene rather
            // than SceneName.
            Info.Scene = ArenaMap.Current.Scene;
        }

        /// <summary>
        /// Only rules flagged Hosted are offered in the host menu.
        /// </summary>
        static ArenaRules[] Hostable => Array.FindAll(ArenaRules.All, r => r.Hosted);

        /// <summary>
        /// Values, Shown and Notes for each choice are built from the same array in the same order,
        /// so index i names one entry across all three; an empty map note becomes null.
        /// </summary>
        public override System.Collections.Generic.IReadOnlyList<HostChoice> HostChoices() => new[]
        {
            new HostChoice
            {
                Flag = "rules", Label = "Game mode",
                Values = Array.ConvertAll(Hostable, r => r.Id),
                Shown = Array.ConvertAll(Hostable, r => r.Title),
                Notes = Array.ConvertAll(Hostable, r => r.Note),
            },
            new HostChoice
            {
                Flag = "map", Label = "Map",
                Values = Array.ConvertAll(ArenaMap.Hostable, m => m.Id),
                Shown = Array.ConvertAll(ArenaMap.Hostable, m => m.Title),
                Notes = Array.ConvertAll(ArenaMap.Hostable,
                    m => m.Note.Length > 0 ? m.Note : null),
            },
        };

        // No hits during a truce; between players, only across teams and never in a siege.
        public override bool CanHarm(Character attacker, Character victim) =>
            !ArenaMatch.Truce
            && !(attacker is PlayerMovement && victim is PlayerMovement
                 && (Skirmish.Together(attacker, victim) || Siege.Active))
            && base.CanHarm(attacker, victim);
        // Teams decide in a skirmish; in a siege all players are on one side.
        public override bool? SameSide(Character a, Character b) =>
            Skirmish.Active ? Skirmish.Together(a, b)
            : Siege.Active && a is PlayerMovement && b is PlayerMovement ? true : (bool?)null;
        /// <summary>
        /// The local player sits out when his skirmish side is out, or when he is only watching,
        /// whatever the mode.
        /// </summary>
        public override bool LocalSitsOut => (Skirmish.Active && Skirmish.IAmOut) || Skirmish.OnlyWatching;

        /// <summary>
        /// Besides the network handlers, installs Whole as the PlayerFlow AtOnce hook; OnShutdown
        /// and ResetStatics remove it again.
        /// </summary>
        public override void RegisterNet()
        {
            Requests.Handle(PickRequest, OnPick);
            Requests.Handle(RespawnRequest, OnRespawn);
            Requests.Handle(TokenRequest, OnToken);
            NetEvents.On(HeldEvent, OnHeld, false);
            Skirmish.RegisterNet();
            Siege.RegisterNet();
            ArenaMatch.RegisterNet();
            PlayerFlow<PlayerMovement>.AtOnce = Whole;
        }

        /// <summary>
        /// True for every slot and cause while this mode is current.
        /// </summary>
        static bool Whole(PlayerSlot slot, SpawnCause why) => GameModes.Current is BrawlMode;

        /// <summary>
        /// Undoes everything the mode set up, including the SignedIn subscription added in
        /// OnLocalBodyChanged, and puts the rules back to FreeForAll.
        /// </summary>
        public override void OnShutdown()
        {
            Afresh();
            ArenaSpectator.End();
            PlayerFlow<PlayerMovement>.AtOnce = null;
            _noon = _sky = false;
            _picks.Clear(); _dead.Clear(); _kits.Clear(); _bare.Clear(); _pickedAt.Clear();
            ArenaLoot.Clear();
            ArenaXp.Forget();
            ArenaArms.Clear();
            Skirmish.Clear(); SkirmishHud.End();
            Siege.Clear(); SiegeHud.End();
            ArenaMatch.Clear(); MatchHud.End();
            ArenaRules.Current = ArenaRules.FreeForAll;
            PlayAccount.SignedIn -= SendToken;
        }

        public override SpawnPlan PlanSpawn(PlayerSlot p, SpawnCause why)
        {
            // A match spectator is never spawned at all: no body, just the camera.
            if (Skirmish.Watches(p)) return SpawnPlan.Nobody;
            // The spot comes from the siege when one runs, otherwise from the skirmish for this
            // slot on the current map, and Ground then adjusts it.
            return SpawnPlan.At(Ground(Siege.Active ? Siege.Spot(_spots)
                : Skirmish.Spot(p, _spots, ArenaMap.Current)));
        }

        /// <summary>A siege map puts the spot on walkable ground; any other map fits it into the
        /// arena or falls back to its middle.</summary>
        static Vector2 Ground(Vector2 at) => ArenaMap.Current.Siege ? OnGround(at)
            : ArenaGround.FitOrMiddle(at, ArenaMap.Current.Centre);

        /// <summary>The spot itself when it is walkable, else a walkable point within 8 units of it
        /// where there is one.</summary>
        static Vector2 OnGround(Vector2 at) =>
            !NavGrid.Walkable(at) && NavGrid.Place(at, 8f, out Vector2 clear) ? clear : at;

        /// <summary>
        /// Both trackers hear of every joiner, whichever of them is active.
        /// </summary>
        public override void OnPlayerJoined(PlayerSlot p) { Skirmish.Joined(p); Siege.Joined(p); }

        /// <summary>
        /// Admission is decided by RankedSlot from the joiner's account alone.
        /// </summary>
        public override string Admit(in JoinInfo join) => RankedSlot.Admit(join.Account);

        // In ranked rules only a player without a side may use it.
        public override bool AllowsZenrilin(PlayerSlot who) => !ArenaRules.IsRanked
                                                           || who != null && RankedSlot.SideOf(who.Account) == 0;
        /// <summary>
        /// Under ranked rules the Zenrilin option is watch-only.
        /// </summary>
        public override bool ZenrilinWatchOnly => ArenaRules.IsRanked;

        /// <summary>
        /// Skirmish.Spawned runs before the null checks so it hears every spawn. A held-back kit is
        /// left for Settle, and only a gunfight dresses a pickless body.
        /// </summary>
        public override void OnPlayerSpawned(PlayerSlot p, PlayerMovement body)
        {
            Skirmish.Spawned(p);
            if (p == null || body == null || p.Account == null) return;
            // Kit held back while its level is awaited.
            if (_kits.Holding(p.Account)) return;
            // The saved pick, where there is one.
            if (_picks.TryGetValue(p.Account, out Loadout pick)) { Arm(p, body, pick); Held(p, pick); }
            // In a gunfight, a body without a pick gets the bare kit.
            else if (Gunfight.Active && Arm(p, body, new Loadout())) _bare.Kit(body);
        }

        /// <summary>Tells the owner's client which weapon it was dressed with, at what level, and its grants.</summary>
        static void Held(PlayerSlot p, Loadout pick)
        {
            // The host's own slot is skipped; Pick sets its Weapon directly.
            if (p.IsLocal) return;
            // Layout: weapon, level as u16 clamped to 0..65535, dev flag, grants. OnHeld reads the
            // fields in this same order.
            BitWriter w = BitWriter.Rent();
            ModCaps.Weapon(w, pick.Weapon);
            w.U16((ushort)Mathf.Clamp(Progression.LevelOf(p), 0, 65535));
            w.Bool(Progression.IsDev(p));
            WriteGrants(w, Grants.Of(p));
            NetEvents.ToOwner(p, HeldEvent, w);
            w.Return();
        }

        /// <summary>The most grants sent over the wire.</summary>
        const int MostGrants = 16;
        /// <summary>
        /// All fields are read before the checks. The values are ignored on the deciding side and
        /// for a weapon BrawlKit does not know.
        /// </summary>
        static void OnHeld(uint tick, ref BitReader r)
        {
            int weapon = ModCaps.Weapon(ref r);
            int level = r.U16();
            bool dev = r.Bool();
            List<string> grants = ReadGrants(ref r);
            if (Authority.Decides || !BrawlKit.Valid(weapon)) return;
            Weapon = weapon;
            HeldTo = (level, dev);
            Grants.HeldTo(grants);
        }

        static void WriteGrants(BitWriter w, System.Collections.Generic.ICollection<string> grants)
        {
            // At most MostGrants ids go out, so 20 grants write a count of 16 and the loop breaks
            // before the 17th; each id is a Str8 of up to 40.
            int count = grants == null ? 0 : Mathf.Min(grants.Count, MostGrants);
            w.U8((byte)count);
            if (count == 0) return;
            int at = 0;
            foreach (string id in grants)
            {
                if (at++ >= count) break;
                w.Str8(id, 40);
            }
        }

        /// <summary>
        /// A short message is tolerated: fewer than 8 bits left gives an empty list, and reading
        /// stops early when the bits run out. The count is clamped to MostGrants as on the writing
        /// side.
        /// </summary>
        static List<string> ReadGrants(ref BitReader r)
        {
            List<string> grants = new List<string>();
            if (r.BitsLeft < 8) return grants;
            int count = Mathf.Min(r.U8(), MostGrants);
            for (int i = 0; i < count && r.BitsLeft >= 8; i++) grants.Add(r.Str8(40));
            return grants;
        }

        /// <summary>
        /// The body leaves both kit books so the next body can be dressed. The queue entry starts
        /// without an ask to come back.
        /// </summary>
        public override void OnPlayerDied(PlayerSlot p, PlayerMovement body, Character killer)
        {
            _kits.Gone(body);
            _bare.Gone(body);
            Skirmish.Died(p);
            if (p != null) _dead.Add((p, Time.time + RespawnAfter, false));
        }

        public override void OnPlayerLeft(PlayerSlot p, LeaveReason why)
        {
            // A leaver is never respawned.
            _dead.RemoveAll(d => d.slot == p);
            Skirmish.Left(p);
            // A held-back kit for the leaver's account is dropped too.
            if (p?.Account != null) _kits.Drop(p.Account);
        }

        /// <summary>
        /// Host-only duties run first; the stamina refill, clock, weather and respawn loop follow
        /// on every peer.
        /// </summary>
        public override void Tick(float dt)
        {
            if (Authority.Decides)
            {
                ArenaXp.Tick(dt);
                RankedSlot.Tick();
                ArenaArms.Tick();
                ArenaLoot.Sweep();
                Settle();
                // The single | makes all three trackers tick every frame; when any of them returns
                // true, every queued respawn is discarded.
                if (Skirmish.Tick() | Siege.Tick() | ArenaMatch.Tick(dt)) _dead.Clear();
                if (Time.unscaledTime >= _nextPrune)
                {
                    _nextPrune = Time.unscaledTime + PruneEvery;
                    _kits.Prune(b => b != null);
                    _bare.Prune(b => b != null);
                }
            }
            // A fresh body keeps its stamina full for a moment after it arrives.
            if (_fresh != null && Time.unscaledTime < _freshUntil && _fresh.IsAlive
                && _fresh.TryGetComponent(out Stamina stamina)) stamina.Refill();
            // Respawn timing uses scaled Time.time, while picks, holds and prunes use unscaled
            // time.
            float now = Time.time;
            // Noon and a clear sky, set once, so a round does not finish in the dark.
            var clock = World.WorldClock.Instance;
            // Only the deciding side moves the clock to 12:00 and pauses it. Every peer switches
            // the weather to "Clear" at once once a weather system offers it.
            if (!_noon && clock != null && Authority.Decides) { clock.Jump(clock.MinutesUntil(12, 0)); clock.Pause(); _noon = true; }
            if (!_sky && World.WeatherSystem.Instance != null && World.WeatherSystem.Instance.Find("Clear") != null)
            { World.WeatherSystem.Instance.SetWeather("Clear", 0f, true); _sky = true; }
            // Walks backwards so RemoveAt leaves the unvisited indices valid. In a siege, the
            // Waiting phase respawns at once, and Holding respawns once Siege.RespawnAfter has
            // passed since death: died at 100, at = 103, Siege.RespawnAfter 5 gives 105. Outside a
            // siege, both the due time and the ask are needed.
            for (int i = _dead.Count - 1; i >= 0; i--)
                // Outside a siege, a dead player waits until he asks to come back.
                if (Siege.Active
                    ? Siege.Now == Siege.Phase.Waiting || Siege.Now == Siege.Phase.Holding
                      && now >= _dead[i].at - RespawnAfter + Siege.RespawnAfter
                    : now >= _dead[i].at && _dead[i].again)
                {
                    // A player who left, or is alive again, is dropped from the queue.
                    PlayerSlot slot = _dead[i].slot;
                    // The entry stays for the next tick only when the slot is on the roster, has
                    // no living body, and Respawn returns false.
                    if (!Contains(slot) || slot.Body != null && slot.Body.IsAlive
                        || ModeFlow.Respawn(slot, SpawnCause.Respawn)) _dead.RemoveAt(i);
                }
        }

        /// <summary>Dresses the bodies whose held-back kit is now due.</summary>
        void Settle()
        {
            // _due receives the accounts whose hold KitBook reports as due, given the time and the
            // pending check. Accounts without a body or a saved pick are skipped.
            _kits.Due(Time.unscaledTime, ArenaXp.Pending, _due);
            foreach (string account in _due)
            {
                PlayerSlot slot = Roster.ByAccount(account);
                if (slot?.Body == null || !_picks.TryGetValue(account, out Loadout pick)) continue;
                ArmNow(slot, pick);
            }
        }

        /// <summary>Is <paramref name="slot"/> still on the roster (by reference)?</summary>
        static bool Contains(PlayerSlot slot)
        {
            // Compares references, so a new slot object for the same account does not count.
            foreach (PlayerSlot s in Roster.All) if (ReferenceEquals(s, slot)) return true;
            return false;
        }

        /// <summary>Picks a weapon with a harness's pieces.</summary>
        public static void Pick(int weapon, int harness)
        {
            // The harness's pieces are appended to a fresh loadout, which keeps its other parts at
            // their defaults.
            Loadout loadout = new Loadout { Weapon = weapon };
            loadout.Pieces.AddRange(BrawlKit.PiecesOf(harness));
            Pick(loadout);
        }

        /// <summary>
        /// An invalid weapon is dropped silently. On the deciding side the pick is checked and
        /// applied locally; elsewhere it is sent as a request and Answered handles the reply.
        /// </summary>
        public static void Pick(Loadout loadout)
        {
            if (loadout == null || !BrawlKit.Valid(loadout.Weapon)) return;
            if (Authority.Decides)
            {
                PlayerSlot who = Roster.Local;
                // The local path validates and stores the dye-trimmed copy, not the loadout passed
                // in.
                Loadout asked = Sent(loadout);
                var mode = GameModes.Current as BrawlMode;
                if (who == null || mode == null) return;
                var cause = Check(asked);
                // A refusal shows a toast and leaves Weapon unchanged.
                if (cause != Deny.None) { ItemsClient.Toast(cause); return; }
                mode.Take(who, asked);
                Weapon = loadout.Weapon;
                return;
            }
            // Carried slots BrawlKit does not know become -1, which Check accepts, so one stale
            // slot does not get the whole pick refused.
            Loadout sent = loadout.Copy();
            for (int h = 0; h < sent.Carried.Length; h++)
                if (!BrawlKit.ValidThing(sent.Carried[h])) sent.Carried[h] = -1;
            BitWriter w = BitWriter.Rent();
            PickWire.Write(w, sent, Points.EdgeOf(loadout));
            // Captured so that Answered can recognise a reply that outlived a reconnect.
            int session = _session;
            int weapon = loadout.Weapon;
            // Set while the answer is awaited, so the first pick is not offered again meanwhile.
            _sending = Requests.Impl != null;
            Requests.Send(PickRequest, w, null, (Deny result, ref BitReader answer)
                => Answered(session, weapon, result, ref answer));
            w.Return();
        }

        static int _session;
        static bool _sending;

        /// <summary>
        /// The reply mirrors OnPick's: level u16 and dev flag (17 bits), then the taken part's
        /// name, the level that opens it, and grants. A shorter reply, such as one for a held-back
        /// pick, sets only Weapon.
        /// </summary>
        static void Answered(int session, int weapon, Deny result, ref BitReader answer)
        {
            if (session != _session) return;   // A reconnect lost the reply; its pick went with it.
            _sending = false;
            if (result == Deny.None)
            {
                Weapon = weapon;
                if (answer.BitsLeft < 17) return;
                int level = answer.U16();
                bool dev = answer.Bool();
                HeldTo = (level, dev);
                string grant = answer.BitsLeft >= 8 ? answer.Str8(60) : "";
                int opens = answer.BitsLeft >= 16 ? answer.U16() : 0;
                Grants.HeldTo(ReadGrants(ref answer));
                if (!string.IsNullOrEmpty(grant))
                    // Says which part of the pick was still locked.
                    LoadingScreen.Notice(opens >= 65535
                        ? Loc.F("Only the developer has {0}.", Loc.T(grant))
                        : Loc.F("{0} opens at level {1} on this server.", Loc.T(grant), opens));
                return;
            }
            // After a refusal the toast shows the cause. Weapon stays -1 only if no pick was ever
            // accepted.
            ItemsClient.Toast(result);
            Character body = Roster.Local?.Body;
            // Refused with nothing picked yet: offer the picker again.
            if (Weapon < 0 && body != null && body.IsAlive) LoadoutScreen.Deploy();
        }

        /// <summary>A copy of the loadout that carries only the dyes it actually wears.</summary>
        static Loadout Sent(Loadout loadout)
        {
            // Only the dyes that WornDyes reports survive in the copy.
            Loadout kit = loadout.Copy();
            kit.Dyes.Clear();
            foreach (var part in loadout.WornDyes()) kit.Dyes[part.Key] = part.Value;
            return kit;
        }

        /// <summary>Refuses a loadout with any unknown, unfitting or out-of-range part.</summary>
        static Deny Check(Loadout loadout)
        {
            if (!BrawlKit.Valid(loadout.Weapon) || loadout.Pieces.Count > MostPieces
                || !BrawlKit.Wearable(loadout.Pieces, out _)) return Deny.Invalid;
            foreach (int piece in loadout.Pieces) if (piece < 0 || piece >= BrawlKit.Pieces.Length) return Deny.Invalid;
            if (loadout.Shield >= 0 && (loadout.Shield >= BrawlKit.Shields.Length
                || !BrawlKit.OneHanded(loadout.Weapon))) return Deny.Invalid;
            if (!Hilts.Fits(loadout.Weapon, loadout.Hilt)) return Deny.Invalid;
            // The loops below index Carried, CarriedHilts and CarriedTints at 0..2, so exactly
            // three carried slots are required.
            if (loadout.Carried == null || loadout.Carried.Length != 3) return Deny.Invalid;
            foreach (int thing in loadout.Carried)
                if (thing != -1 && !BrawlKit.ValidThing(thing)) return Deny.Invalid;
            if (!BrawlKit.Pack(loadout, out _)) return Deny.Invalid;
            if (loadout.Eyes < 0 || loadout.Eyes >= BodyLook.Eyes.Length
                || loadout.Skin < 0 || loadout.Skin >= BodyLook.SkinCount) return Deny.Invalid;
            if (loadout.Hair < 0 || loadout.Hair >= HairLook.Hairs.Length
                || loadout.Beard < 0 || loadout.Beard >= HairLook.Beards.Length
                || loadout.HairColour < 0 || loadout.HairColour >= HairLook.Colours.Length) return Deny.Invalid;
            if (loadout.Banner < 0 || loadout.Banner >= BackBanner.Cuts.Length
                || loadout.BannerArms == null) return Deny.Invalid;
            // A tint of 0 means none. Any other tint must be a known, non-dev dye whose metal flag
            // matches what Finish.WeaponMetal says for that part.
            for (int h = 0; h < 3; h++)
            {
                byte w = loadout.WeaponTints[h];
                if (w != 0)
                {
                    Dye dye = Loadouts.DyeOf(w);
                    if (dye == null || dye.DevOnly || dye.Metal != Finish.WeaponMetal(h)) return Deny.Invalid;
                }
            }
            for (int h = 0; h < 3; h++)
            {
                // A carried weapon's hilt must fit it; an empty or non-weapon slot skips the hilt
                // check, but its tints are still checked.
                if (BrawlKit.Valid(loadout.Carried[h])
                    && !Hilts.Fits(loadout.Carried[h], loadout.CarriedHilts[h])) return Deny.Invalid;
                for (int p = 0; p < 3; p++)
                {
                    byte w = loadout.CarriedTints[h][p];
                    if (w != 0)
                    {
                        Dye dye = Loadouts.DyeOf(w);
                        if (dye == null || dye.DevOnly || dye.Metal != Finish.WeaponMetal(p)) return Deny.Invalid;
                    }
                }
            }
            if (loadout.ShieldMake < 0 || loadout.ShieldMake >= BucklerLook.Count) return Deny.Invalid;
            // Every shield tint that is set must be a known, non-dev metal dye.
            foreach (byte w in loadout.ShieldTints)
            {
                if (w != 0)
                {
                    Dye dye = Loadouts.DyeOf(w);
                    if (dye == null || dye.DevOnly || !dye.Metal) return Deny.Invalid;
                }
            }
            if (loadout.Arms == null || (int)loadout.Arms.Field >= MostPieces) return Deny.Invalid;
            return Loadouts.Fits(loadout.Pieces, loadout.Dyes) ? Deny.None : Deny.Invalid;
        }

        /// <summary>The loadout with every part above the player's level taken off or swapped for its
        /// plain form, then trimmed to the points budget. <paramref name="taken"/> names the first part
        /// taken and <paramref name="need"/> the level that opens it (int.MaxValue for never).</summary>
        static Loadout Opened(Loadout asked, int level, bool dev, ICollection<string> grants,
            out string taken, out int need)
        {
            // Works on a copy and never refuses. Lock keeps only the first part taken and its
            // level. A dev keeps every part, but still loses the dyes of pieces he does not wear.
            Loadout kit = asked.Copy();
            string first = null;
            int at = 0;
            void Lock(string what, int opens)
            {
                if (first != null) return;
                first = what;
                at = opens;
            }
            // own keeps the raw level; Grants.Level may raise the level used for most checks, but
            // the banner below is compared with own.
            int own = level;
            level = Grants.Level(level, grants);
            if (!dev)
            {
                // A locked weapon becomes its Skins.Face form; a hilt that no longer fits is
                // emptied, and a shield goes when the new weapon is two-handed.
                if (Skins.Level(kit.Weapon, grants) > level)
                {
                    Lock(BrawlKit.WeaponName(kit.Weapon), Skins.Level(kit.Weapon, grants));
                    kit.Weapon = Skins.Face(kit.Weapon);
                    if (!Hilts.Fits(kit.Weapon, kit.Hilt)) kit.Hilt = new string[Hilts.Size];
                    if (kit.Shield >= 0 && !BrawlKit.OneHanded(kit.Weapon)) kit.Shield = -1;
                }
                for (int i = 0; i < kit.Hilt.Length; i++)
                    if (kit.Hilt[i] != null && Hilts.Level(kit.Hilt[i]) > level)
                    {
                        Lock(Hilts.Name(kit.Hilt[i]), Hilts.Level(kit.Hilt[i]));
                        kit.Hilt[i] = null;
                    }
                for (int i = 0; i < kit.WeaponTints.Length; i++)
                {
                    Dye dye = Loadouts.DyeOf(kit.WeaponTints[i]);
                    if (dye != null && dye.LevelFor(grants) > level)
                    {
                        Lock(dye.Name, dye.LevelFor(grants));
                        kit.WeaponTints[i] = 0;
                    }
                }
                for (int h = 0; h < kit.Carried.Length; h++)
                {
                    if (kit.Carried[h] >= 0 && BrawlKit.ThingLevel(kit.Carried[h], grants) > level)
                    {
                        Lock(BrawlKit.ThingName(kit.Carried[h]), BrawlKit.ThingLevel(kit.Carried[h], grants));
                        // A locked carried shield is emptied, while a locked carried weapon takes
                        // its Skins.Face form; the hilt slots are reset to four when they no
                        // longer fit.
                        kit.Carried[h] = BrawlKit.ShieldOf(kit.Carried[h]) >= 0 ? -1 : Skins.Face(kit.Carried[h]);
                        if (!BrawlKit.Valid(kit.Carried[h]) || !Hilts.Fits(kit.Carried[h], kit.CarriedHilts[h]))
                            kit.CarriedHilts[h] = new string[4];
                    }
                    for (int i = 0; i < kit.CarriedHilts[h].Length; i++)
                        if (kit.CarriedHilts[h][i] != null && Hilts.Level(kit.CarriedHilts[h][i]) > level)
                        {
                            Lock(Hilts.Name(kit.CarriedHilts[h][i]), Hilts.Level(kit.CarriedHilts[h][i]));
                            kit.CarriedHilts[h][i] = null;
                        }
                    for (int i = 0; i < kit.CarriedTints[h].Length; i++)
                    {
                        Dye dye = Loadouts.DyeOf(kit.CarriedTints[h][i]);
                        if (dye != null && dye.LevelFor(grants) > level)
                        {
                            Lock(dye.Name, dye.LevelFor(grants));
                            kit.CarriedTints[h][i] = 0;
                        }
                    }
                }
                if (BucklerLook.Level(kit.ShieldMake) > level)
                {
                    Lock(BucklerLook.Name(kit.ShieldMake), BucklerLook.Level(kit.ShieldMake));
                    kit.ShieldMake = 0;
                }
                for (int i = 0; i < kit.ShieldTints.Length; i++)
                {
                    Dye dye = Loadouts.DyeOf(kit.ShieldTints[i]);
                    if (dye != null && dye.LevelFor(grants) > level)
                    {
                        Lock(dye.Name, dye.LevelFor(grants));
                        kit.ShieldTints[i] = 0;
                    }
                }
                if (kit.Shield >= 0 && BrawlKit.ShieldLevel(kit.Shield) > level)
                {
                    Lock(BrawlKit.ShieldName(kit.Shield), BrawlKit.ShieldLevel(kit.Shield));
                    kit.Shield = -1;
                }
                // Locked arms are replaced with default arms; ArmsLocked names the first part that
                // caused the lock.
                if (!Heraldry.Allowed(level, false, kit.Arms, grants))
                {
                    Lock(ArmsLocked(kit.Arms, level, grants, out int armsNeed), armsNeed);
                    kit.Arms = new Arms();
                }
                if (BackBanner.Level(kit.Banner, grants) > own)
                {
                    Lock(BackBanner.Name(kit.Banner), BackBanner.Level(kit.Banner, grants));
                    kit.Banner = 0;
                }
                if (!Heraldry.Allowed(level, false, kit.BannerArms, grants))
                {
                    Lock(ArmsLocked(kit.BannerArms, level, grants, out int bannerNeed), bannerNeed);
                    kit.BannerArms = new Arms();
                }
                // A locked make of a piece falls back to its plain form, dyes and all.
                for (int p = 0; p < kit.Pieces.Count; p++)
                {
                    int piece = kit.Pieces[p];
                    int plain = BrawlKit.PlainOf(piece);
                    if (plain != piece && plain >= 0 && Loadouts.PieceLevel(piece, grants) > level
                        && Loadouts.PieceLevel(plain, grants) <= level)
                    {
                        Lock(BrawlKit.MakeName(piece), Loadouts.PieceLevel(piece, grants));
                        kit.Pieces[p] = plain;
                        foreach (KeyValuePair<string, byte> dye in new List<KeyValuePair<string, byte>>(kit.Dyes))
                            if (Loadout.Split(dye.Key, out int of, out int part) && of == piece)
                                kit.Dyes[Loadout.Key(plain, part)] = dye.Value;
                    }
                }
                // Pieces still above the level, with no usable plain form, are named and then
                // removed.
                foreach (int piece in kit.Pieces)
                    if (Loadouts.PieceLevel(piece, grants) > level)
                        Lock(BrawlKit.PieceName(piece), Loadouts.PieceLevel(piece, grants));
                kit.Pieces.RemoveAll(piece => Loadouts.PieceLevel(piece, grants) > level);
                BrawlKit.Settle(kit.Pieces, -1);
                // A dye that is unknown, dev-only or above the level is removed. A dev-only dye
                // locks with int.MaxValue; an unknown one is removed without being named.
                foreach (KeyValuePair<string, byte> worn in new List<KeyValuePair<string, byte>>(kit.Dyes))
                {
                    Dye dye = Loadouts.DyeOf(worn.Value);
                    if (dye == null || dye.DevOnly || dye.LevelFor(grants) > level)
                    {
                        if (dye != null) Lock(dye.Name, dye.DevOnly ? int.MaxValue : dye.LevelFor(grants));
                        kit.Dyes.Remove(worn.Key);
                    }
                }
                // Over the points budget: the dearest carried things go first, then the dearest pieces.
                while (!Points.Within(kit) && Array.Exists(kit.Carried, c => c >= 0))
                {
                    int most = -1;
                    for (int i = 0; i < kit.Carried.Length; i++)
                        if (kit.Carried[i] >= 0
                            && (most < 0 || Points.Thing(kit.Carried[i]) > Points.Thing(kit.Carried[most])))
                            most = i;
                    Lock(BrawlKit.ThingName(kit.Carried[most]), int.MaxValue);
                    kit.Carried[most] = -1;
                }
                // Then the dearest pieces go, the first listed winning ties, until the kit fits or
                // no pieces remain.
                while (!Points.Within(kit) && kit.Pieces.Count > 0)
                {
                    int dearest = kit.Pieces[0];
                    foreach (int piece in kit.Pieces)
                        if (Points.Piece(piece) > Points.Piece(dearest)) dearest = piece;
                    Lock(BrawlKit.PieceName(dearest), int.MaxValue);
                    kit.Pieces.Remove(dearest);
                    BrawlKit.Settle(kit.Pieces, -1);
                }
                // The shield's edge is dropped before the shield itself.
                if (!Points.Within(kit) && kit.Shield >= 0 && kit.Edge != ShieldEdge.None)
                    kit.Edge = ShieldEdge.None;
                if (!Points.Within(kit) && kit.Shield >= 0)
                {
                    Lock(BrawlKit.ShieldName(kit.Shield), int.MaxValue);
                    kit.Shield = -1;
                }
            }
            // Dyes of pieces that are not worn go.
            foreach (string key in new List<string>(kit.Dyes.Keys))
                if (!Loadout.Split(key, out int piece, out _) || !kit.Pieces.Contains(piece))
                    kit.Dyes.Remove(key);
            taken = first;
            need = at;
            return kit;
        }

        /// <summary>The first part of the arms above <paramref name="level"/>, and the level it opens at.</summary>
        static string ArmsLocked(Arms arms, int level, ICollection<string> grants, out int need)
        {
            // Checks field, emblem, the three tinctures and the emblem dye in that order, setting
            // need as it goes. When none is above the level it answers "The arms" with
            // int.MaxValue.
            FieldKind field = Heraldry.KindOf(arms.Field);
            if ((need = field.Level) > level) return field.Name;
            if (arms.Emblem != 0)
            {
                Emblem emblem = Heraldry.EmblemOf(arms.Emblem);
                if (emblem != null && (need = emblem.Level) > level) return emblem.Name;
            }
            for (int i = 0; i < 3; i++)
            {
                Dye dye = Loadouts.DyeOf(arms.Tinctures[i]);
                if (dye != null && (need = dye.LevelFor(grants)) > level) return dye.Name;
            }
            Dye mark = Loadouts.DyeOf(arms.EmblemDye);
            if (mark != null && (need = mark.LevelFor(grants)) > level) return mark.Name;
            need = int.MaxValue;
            return "The arms";
        }

        /// <summary>
        /// Steps: decode, Check, sender, throttle, then either a held-back pick or an immediate
        /// one. Only the immediate path writes the level reply that Answered parses.
        /// </summary>
        Deny OnPick(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            if (!PickWire.Read(ref args, out Loadout asked)) return Deny.Invalid;
            Deny cause = Check(asked);
            if (cause != Deny.None) return cause;
            if (who == null) return Deny.Gone;
            string account = who.Account ?? "";
            // Throttle example: a pick at 10.0 followed by one at 10.3 is TooSoon; one at 10.5 is
            // stored.
            if (_pickedAt.TryGetValue(account, out float last) && Time.unscaledTime - last < PickEvery)
                return Deny.TooSoon;
            // Its level is still on the way: keep the pick and dress the body once it arrives.
            if (ArenaXp.Pending(account) && who.Body != null && who.Body.IsAlive && !_kits.Kitted(who.Body))
            {
                _picks[account] = asked;
                _pickedAt[account] = Time.unscaledTime;
                _kits.Hold(account, Time.unscaledTime + LevelWait);
                return Deny.None;
            }
            // Take dresses the body; Opened then runs again only to learn which part was taken and
            // its level, and the kit it returns is discarded.
            Take(who, asked);
            int level = Progression.LevelOf(who);
            bool dev = Progression.IsDev(who);
            ICollection<string> grants = Grants.Of(who);
            Opened(asked, level, dev, grants, out string taken, out int need);
            reply.U16((ushort)Mathf.Clamp(level, 0, 65535));
            reply.Bool(dev);
            reply.Str8(taken ?? "", 60);
            reply.U16((ushort)Mathf.Clamp(need, 0, 65535));
            WriteGrants(reply, grants);
            return Deny.None;
        }

        /// <summary>Saves the pick and dresses the body with it now.</summary>
        void Take(PlayerSlot who, Loadout loadout)
        {
            // Saves the pick, restarts the throttle and drops any held-back kit before dressing.
            string account = who.Account ?? "";
            _picks[account] = loadout;
            _pickedAt[account] = Time.unscaledTime;
            _kits.Drop(account);
            PlayerMovement body = who.Body;
            // A body in the bare kit leaves _bare. At full health it also leaves _kits, so the Arm
            // call below can dress it with this pick; a hurt body stays in _kits.
            if (_bare.Kitted(body))
            {
                _bare.Gone(body);
                if (body.IsAlive && body.Health != null && body.Health.Health >= body.Health.MaxHealth)
                    _kits.Gone(body);
            }
            ArmNow(who, loadout);
        }

        /// <summary>The weapon is barred when the current rules do not offer it.</summary>
        static Loadout Unbowed(Loadout loadout)
        {
            // Only rules offering ranged weapons, throws and pikes together leave the loadout
            // untouched. Otherwise it is changed in place; callers pass Opened's copy.
            if (ArenaRules.Current.Ranged && ArenaRules.Current.Throws && ArenaRules.Current.Pikes) return loadout;
            // Barred carried things are taken out entirely.
            for (int h = 0; h < loadout.Carried.Length; h++)
                if (Barred(loadout.Carried[h]))
                {
                    loadout.Carried[h] = -1;
                    loadout.CarriedHilts[h] = new string[4];
                }
            if (!Barred(loadout.Weapon)) return loadout;
            // Looks only at the carried slots left after the barred ones were cleared. The chosen
            // weapon moves to the hand together with its hilt and tints.
            int free = System.Array.FindIndex(loadout.Carried, BrawlKit.Valid);
            if (free >= 0)   // A carried weapon takes the barred one's place, with its look.
            {
                loadout.Weapon = loadout.Carried[free];
                loadout.Hilt = loadout.CarriedHilts[free];
                for (int p = 0; p < loadout.WeaponTints.Length; p++) loadout.WeaponTints[p] = loadout.CarriedTints[free][p];
                loadout.Carried[free] = -1;
                loadout.CarriedHilts[free] = new string[4];
            }
            else
            {
                // With no carried weapon left, the hand gets BrawlKit.Fallback with empty hilt
                // slots.
                loadout.Weapon = BrawlKit.Fallback;
                loadout.Hilt = new string[Hilts.Size];
            }
            if (!Hilts.Fits(loadout.Weapon, loadout.Hilt)) loadout.Hilt = new string[Hilts.Size];
            if (loadout.Shield >= 0 && !BrawlKit.OneHanded(loadout.Weapon)) loadout.Shield = -1;
            return loadout;
        }

        static bool Barred(int weapon) => !ArenaRules.Offers(weapon);

        /// <summary>Dresses a living slot's body again with its saved pick, or a plain loadout without one.</summary>
        public static void Rearm(PlayerSlot slot)
        {
            // Runs the same pipeline as Arm but skips the _kits gate, so it redresses a body that
            // is already kitted. Without a saved pick it uses a default loadout.
            if (!(GameModes.Current is BrawlMode mode) || slot == null || slot.Account == null
                || slot.Body == null || !slot.Body.IsAlive) return;
            Loadout pick = mode._picks.TryGetValue(slot.Account, out Loadout held) ? held : new Loadout();
            PlayerMovement body = slot.Body;
            Gear(body, Sided(slot, CaptureChest.Issue(slot,
                SiegeRanks.Issue(slot, Gunfight.Issue(Unbowed(Opened(
                    pick, Progression.LevelOf(slot), Progression.IsDev(slot), Grants.Of(slot), out _, out _)))))));
            // A remote owner is sent the new inventory, since the change was made on the host.
            if (!slot.IsLocal) LoadoutNet.Correct(slot, CharacterInventory.Of(body));
        }

        void ArmNow(PlayerSlot slot, Loadout loadout)
        {
            PlayerMovement body = slot.Body;
            // The correction goes out only when Arm actually dressed the body and the owner is
            // remote.
            if (Arm(slot, body, loadout) && !slot.IsLocal)
                LoadoutNet.Correct(slot, CharacterInventory.Of(body));
        }

        /// <summary>False when the body is gone, dead, or already kitted.</summary>
        bool Arm(PlayerSlot slot, PlayerMovement body, Loadout asked)
        {
            // _kits.Kit(body) fails for a body already kitted, so each body is dressed at most
            // once through this path.
            if (body == null || !body.IsAlive || !_kits.Kit(body)) return false;
            // Order of passes: Opened applies the level, Unbowed the rules, then the gunfight,
            // siege-rank and capture issues; Sided runs last so the side's dyes and arms override
            // the rest.
            Gear(body, Sided(slot, CaptureChest.Issue(slot, SiegeRanks.Issue(slot,
                Gunfight.Issue(Unbowed(Opened(asked, Progression.LevelOf(slot), Progression.IsDev(slot), Grants.Of(slot),
                    out _, out _)))))));
            return true;
        }

        /// <summary>Puts a living player straight into the issued kit of his new rank or side.</summary>
        public static void Promote(PlayerSlot slot)
        {
            // Ignores the saved pick. A capture match dresses the player in its issued kit in side
            // colours, otherwise in the siege-rank kit built on a default loadout.
            PlayerMovement body = slot?.Body;
            if (body == null || !body.IsAlive) return;
            Gear(body, CaptureChest.Active ? Sided(slot, CaptureChest.Issue(slot, new Loadout()))
                : SiegeRanks.Issue(slot, new Loadout()));
            if (!slot.IsLocal) LoadoutNet.Correct(slot, CharacterInventory.Of(body));
        }

        /// <summary>On a side, every non-metal part, seal and cord of each piece takes the side's dye,
        /// and the arms become the side's: its capture arms, or plain arms in its colour keeping the
        /// player's emblem.</summary>
        static Loadout Sided(PlayerSlot slot, Loadout l)
        {
            // Side 0 means no side, and the loadout is returned unchanged. Otherwise it is changed
            // in place.
            int side = Skirmish.SideOf(slot);
            if (side == 0) return l;
            byte side_dye = Skirmish.SideDyes[side];
            foreach (int p in l.Pieces)
            {
                foreach (var part in Loadouts.Parts(p))
                {
                    // Metal parts keep their finish.
                    if (!part.Metal) l.Dyes[Loadout.Key(p, part.Part)] = side_dye;
                }
                l.Dyes[Loadout.Key(p, 102)] = side_dye;
                l.Dyes[Loadout.Key(p, 103)] = side_dye;
            }
            // In a capture match the side's arms are copied in whole, so the player's emblem is
            // not kept.
            if (CaptureChest.Active) { l.Arms = CaptureChest.ArmsOf(side).Copy(); return l; }
            var arms = new Arms { Field = Field.Plain, Emblem = l.Arms?.Emblem ?? 0,
                                  EmblemDye = l.Arms?.EmblemDye ?? 0 };
            arms.Tinctures[0] = arms.Tinctures[1] = arms.Tinctures[2] = side_dye;
            // An emblem in the side's colour, or undyed, would vanish on it.
            if (arms.Emblem != 0 && (arms.EmblemDye == side_dye || arms.EmblemDye == 0))
                arms.EmblemDye = Skirmish.ChargeDye;
            l.Arms = arms;
            return l;
        }

        static void Gear(PlayerMovement body, Loadout loadout)
        {
            // A gunfight dresses from Gunfight.Record; otherwise weapon, pieces, shield and
            // carried things go on directly.
            if (Gunfight.Active) BrawlKit.Put(body, Gunfight.Record(loadout));
            else BrawlKit.Put(body, loadout.Weapon, loadout.Pieces, loadout.Shield, loadout.Carried);
            foreach (Shield shield in body.GetComponentsInChildren<Shield>(true))
                if (PaintedFor.Claim(shield.gameObject, body.gameObject)) shield.SetEdge(Points.EdgeOf(loadout));
            // Hilts and look marks go on the carried weapons first, then on the weapon in hand.
            for (int h = 0; h < loadout.Carried.Length; h++)
                if (BrawlKit.Valid(loadout.Carried[h]))
                    Hilts.Put(body.gameObject, loadout.Carried[h], loadout.CarriedHilts[h]);
            Hilts.Put(body.gameObject, loadout.Weapon, loadout.Hilt);
            for (int h = 0; h < loadout.Carried.Length; h++)
                if (BrawlKit.Valid(loadout.Carried[h]))
                    WeaponLook.Mark(body.gameObject, loadout.Carried[h], loadout.CarriedHilts[h], loadout.CarriedTints[h]);
            WeaponLook.Mark(body.gameObject, loadout.Weapon, loadout.Hilt, loadout.WeaponTints);
            // The dress, last: every render is painted, whichever gear ran before it.
            Loadouts.Apply(body, loadout.Dyes);
            body.girth = loadout.GirthShare;
            // ArenaArms receives the whole look, from arms and dyes to hair, shield and banner.
            ArenaArms.Set(body, loadout.Arms, loadout.GirthShare, loadout.Dyes,
                loadout.Weapon, loadout.Hilt, loadout.WeaponTints, loadout.Eyes, loadout.Skin,
                Points.EdgeOf(loadout), HairLook.Pack(loadout.Hair, loadout.Beard, loadout.HairColour),
                (byte)loadout.ShieldMake, loadout.ShieldTints, loadout.Carried, loadout.CarriedHilts, loadout.CarriedTints,
                loadout.Banner, loadout.BannerArms);
            BrawlKit.Bandages(body);
            // The body's net entity is touched only when it has an id.
            NetId body_id = NetEntities.IdOf(body.gameObject);
            if (!body_id.IsNone) NetEntities.Touch(body_id);
        }

        /// <summary>Sends the account token to the host; again whenever a later sign-in arrives.</summary>
        static void SendToken()
        {
            // Sent only by a client in this mode with a token, capped at 100 characters; the
            // request sends no reply handler.
            if (PlayAccount.Token == null || Authority.Decides || !(GameModes.Current is BrawlMode)) return;
            BitWriter w = BitWriter.Rent();
            w.Str8(PlayAccount.Token, 100);
            Requests.Send(TokenRequest, w, null, null);
            w.Return();
        }

        /// <summary>
        /// An empty token or a missing sender is refused; otherwise ArenaXp.Vouch takes the token
        /// for that slot.
        /// </summary>
        Deny OnToken(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            string token = args.Str8(100);
            if (who == null || string.IsNullOrEmpty(token)) return Deny.Invalid;
            ArenaXp.Vouch(who, token);
            return Deny.None;
        }

        /// <summary>Marks a queued dead player as asking to come back; false when he may not or is not queued.</summary>
        bool Asked(PlayerSlot who)
        {
            // Refused outright while coming back is barred or the player only watches. The tuple
            // is a value, so the entry is replaced whole with its ask set.
            if (!Skirmish.MayComeBack || Skirmish.Watches(who)) return false;
            for (int i = 0; i < _dead.Count; i++)
                if (ReferenceEquals(_dead[i].slot, who))
                    { _dead[i] = (who, _dead[i].at, true); return true; }
            return false;
        }

        /// <summary>Asks to come back into the round; <paramref name="answered"/> hears whether it was granted.</summary>
        public static void ComeBack(System.Action<bool> answered = null)
        {
            if (Authority.Decides)
            {
                // On the deciding side the local slot's ask is marked directly and the callback
                // hears the result at once.
                bool back = GameModes.Current is BrawlMode mode && Roster.Local != null
                            && mode.Asked(Roster.Local);
                answered?.Invoke(back);
                return;
            }
            BitWriter w = BitWriter.Rent();
            // A client sends an empty RespawnRequest; OnRespawn treats a dead sender as asking to
            // come back, and the callback hears true only for Deny.None.
            Requests.Send(RespawnRequest, w, null,
                (Deny result, ref BitReader a) => answered?.Invoke(result == Deny.None));
            w.Return();
        }

        /// <summary>A living body not struck for a while may give up.</summary>
        static bool MayGiveUp(PlayerMovement body) => body != null && body.IsAlive && body.Health != null
            && Time.time - body.Health.LastStruckAt >= GiveUpAfterHit;

        /// <summary>In a capture match, sends the player home; otherwise the player dies and respawns.</summary>
        public static void GiveUp()
        {
            // One RespawnRequest serves three asks: return home, give up and come back; OnRespawn
            // tells them apart by the sender's body state and the capture match.
            if (CaptureChest.Active)
            {
                if (Authority.Decides)
                {
                    string chat = CaptureChest.GoHome(Roster.Local);
                    if (!string.IsNullOrEmpty(chat)) ChatNet.Note("{0}", chat);
                }
                else { BitWriter w = BitWriter.Rent(); Requests.Send(RespawnRequest, w, null, null); w.Return(); }
                return;
            }
            // Checked locally before anything is sent, and OnRespawn checks again on the host.
            if (!MayGiveUp(Roster.Local?.Body)) return;
            if (Authority.Decides)
            {
                PlayerSlot me = Roster.Local;
                if (me?.Body != null && MayGiveUp(me.Body)) me.Body.Health.Kill();
                return;
            }
            BitWriter writer = BitWriter.Rent();
            Requests.Send(RespawnRequest, writer, null, null);
            writer.Return();
        }

        /// <summary>
        /// A dead sender is asking to come back: TooSoon when coming back is barred, Gone when he
        /// is not queued. A living one returns home in a capture match, or else gives up.
        /// </summary>
        Deny OnRespawn(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            if (who == null) return Deny.Gone;
            if (who.Body == null || !who.Body.IsAlive)
            {
                // Dead: the ask to come back.
                if (!Asked(who))
                    return !Skirmish.MayComeBack ? Deny.TooSoon : Deny.Gone;
                return Deny.None;
            }
            if (CaptureChest.Active)
            {
                string chat = CaptureChest.GoHome(who);
                if (!string.IsNullOrEmpty(chat)) ChatServer.Current?.Tell(who, "{0}", chat, null);
                // Any non-null message from GoHome, even an empty one, turns into TooSoon; only a
                // non-empty one is told to the player.
                return chat == null ? Deny.None : Deny.TooSoon;
            }
            if (!MayGiveUp(who.Body)) return Deny.TooSoon;
            who.Body.Health.Kill();   // Dies the normal way; the Died hook queues him.
            return Deny.None;
        }

        /// <summary>
        /// Removing before adding keeps a single SignedIn subscription. A new body sends the token,
        /// may open the first pick, starts the stamina window and ends spectating.
        /// </summary>
        public override void OnLocalBodyChanged(PlayerMovement body)
        {
            PlayAccount.SignedIn -= SendToken;
            PlayAccount.SignedIn += SendToken;
            if (body != null) SendToken();
            // The first pick runs only while no pick has been accepted and no request is pending,
            // and never on a dedicated server.
            if (body != null && Weapon < 0 && !_sending && !Authority.Dedicated) FirstPick();
            _fresh = body;
            _freshUntil = Time.unscaledTime + FreshFor;
            if (body != null) ArenaSpectator.End();
        }

        /// <summary>Whether the rules issue their own kit: a capture match, or a modded siege with ranks or kits.</summary>
        public static bool Issues => CaptureChest.Active
                                    || ArenaRules.Current?.ModSiege is {} round
                                       && (round.Ranks.Count > 0 || round.Kits.Count > 0);

        /// <summary>The first body: where the rules issue a kit, the active saved loadout is picked at
        /// once; otherwise the picker opens.</summary>
        static void FirstPick()
        {
            // The active index is clamped to the saved list, so Active 5 with three saved loadouts
            // picks index 2; with none saved, Loadouts.Fresh(0) is used.
            Loadout held = Loadouts.Saved.Count > 0
                ? Loadouts.Saved[Mathf.Clamp(Loadouts.Active, 0, Loadouts.Saved.Count - 1)] : Loadouts.Fresh(0);
            // A held loadout is sent at once only when the rules issue their own kit; otherwise
            // the picker opens.
            if (Issues && held is { } && BrawlKit.Valid(held.Weapon)) Pick(held);
            else LoadoutScreen.Deploy();
        }

        /// <summary>Closes the loadout picker and starts watching.</summary>
        public override void OnLocalDied(PlayerMovement body) { LoadoutScreen.Close(); ArenaSpectator.Begin(body); }

        /// <summary>
        /// The respawn entry asks to come back while spectating and gives up otherwise. It is
        /// enabled only when the matching ask could succeed: no ask pending and coming back
        /// allowed, a living body in a capture match, or MayGiveUp.
        /// </summary>
        public override void AddPauseEntries(List<MenuEntry> into)
        {
            into.Add(new MenuEntry { Id = "gear", Label = "Loadout", Order = -10, Chosen = LoadoutScreen.Deploy });
            into.Add(new MenuEntry { Id = "respawn", Label = CaptureChest.Active ? "Return to base" : "Respawn", Order = -9,
                Chosen = () => { if (ArenaSpectator.Watching) ArenaSpectator.Ask(); else GiveUp(); },
                Enabled = () => ArenaSpectator.Watching ? !ArenaSpectator.Asked && Skirmish.MayComeBack && !Skirmish.OnlyWatching
                    : CaptureChest.Active ? Roster.Local?.Body != null && Roster.Local.Body.IsAlive
                    : MayGiveUp(Roster.Local?.Body) });
            NetScreens.AddPauseEntries(into);
        }

        /// <summary>
        /// Scene here is only the starting value; Configure replaces it with the chosen map's
        /// scene.
        /// </summary>
        public override ModeInfo Info { get; } = new ModeInfo
        {
            Id = Id, Title = "The arena", Scene = SceneName, MaxPlayers = 16, ServedMost = 50,
            Hosting = Hosting.Listen | Hosting.Dedicated, MenuOrder = -1,
            Protocol = 34,
            Listed = true,
            Features = Feature.PlayerVsPlayer | Feature.Respawn | Feature.Chat | Feature.BreakGates,
        };
    }
}
