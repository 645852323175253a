/*
 * Runs a networked free camera, Zenrilin, in which the server keeps one Master entry per peer that
 * holds it, and a client only sends requests and applies what it hears back. Boot registers a
 * handler for each request kind and for each broadcast event. Every server handler reads its
 * arguments, passes Check (membership, a per-master budget, the watch-only rule) and then hands
 * the edit to ZenrilinWorld, writing any refusal reason into the reply. ServerFrame keeps a
 * piloted body under its master's camera and, about once a second, re-runs May, sends the visible
 * marks and the trigger areas, or drops the seat. The client side keeps Granted, Piloting, Marks,
 * Areas and the last refusal text in statics, which the UI reads.
 */
using System;
using System.Collections.Generic;
using Modes;
using Net;
using Net.Replication;
using Net.Session;
using Net.Wire;
using Net.Zenrilin;
using Player;
using UnityEngine;
using Zenrilin;

namespace Zenrilin
{
    /// <summary>
    /// Zenrilin over the network. The server holds who has the camera and rules on every request;
    /// a client asks and hears back what was decided.
    /// </summary>
    public static class ZenrilinNet
    {
        /// <summary>
        /// Seconds between one master's rolls in ServerFrame: re-checking May, sending marks and,
        /// if changed, the trigger areas.
        /// </summary>
        private const float RollEvery = 1f;

        /// <summary>Whether this seat may have Zenrilin, and if not, why.</summary>
        public static bool May(PlayerSlot who, out string why)
        {
            // The reason stays null only when access is granted; each refusal path below sets its
            // own text.
            why = null;
            // A null seat is refused before any member is read, so the checks below can read
            // who.Account and who.Roles freely.
            if (who == null) { why = "Nobody."; return false; }

            // With no current mode the match test counts as passed, so only ZenrilinGate decides.
            GameMode mode = GameModes.Current;
            bool match = mode == null || mode.AllowsZenrilin(who);

            // ZenrilinGate weighs the account, the seat's Brawl grants, whether its identity is
            // proved and whether the match allows it; the branches below only choose the reason
            // text for a refusal.
            if (ZenrilinGate.Allowed(who.Account, Modes.Brawl.Grants.Of(who), Proved(who), match))
            {
                return true;
            }
            // A match refusal is reported first, ahead of the sign-in reason, even for the fixed
            // account.
            if (!match) { why = "Not in this match."; return false; }

            // For this one fixed account, a refusal while ArenaXp still has its sign-in pending is
            // reported as a wait rather than a flat no.
            if (who.Account == "steam:76561190000000001" && who.Account != null
                && Modes.Brawl.ArenaXp.Pending(who.Account))
            {
                why = "Your sign-in is being checked - a moment.";
                return false;
            }
            why = "Not yours to use.";
            return false;
        }

        /// <summary>
        /// Whether the seat's identity is proved: a dev pass (admitted by key) with the dev role, a
        /// known Steam id, or the builder's own local seat.
        /// </summary>
        private static bool Proved(PlayerSlot who)
        {
            // The session's admission is shared by every seat, so the dev test needs both key
            // admission and this seat's own Dev role bit.
            Admission a = NetSession.Admission;
            bool dev = a != null && a.Auth == AuthMode.Key && (who.Roles & PlayerRoles.Dev) != 0;

            // SteamOf pulls a Steam id out of the account string; when it cannot, steam stays null
            // and only the other two proofs count.
            string steam = who.Account != null && Modes.Brawl.ArenaXp.SteamOf(who.Account, out string id) ? id : null;

            // Holds only for the local seat and only when the machine's own Steam id equals this
            // fixed value.
            bool local = who.IsLocal && LocalIdentity.SteamId() == 76561190000000001UL;
            return ZenrilinGate.Proved(dev, steam, local);
        }

        /// <summary>
        /// One entry per peer that currently holds Zenrilin on the server; a seat is a master
        /// exactly while it has an entry here.
        /// </summary>
        private static readonly Dictionary<ulong, Master> Masters = new Dictionary<ulong, Master>();
        /// <summary>
        /// Peers to drop, gathered during ServerFrame's loop and removed after it.
        /// </summary>
        private static readonly List<ulong> Gone = new List<ulong>();
        /// <summary>
        /// Shared scratch that the id-reading handlers fill; it is overwritten by the next request,
        /// so a handler must finish with it before returning.
        /// </summary>
        private static readonly List<uint> Ids = new List<uint>(64);
        /// <summary>
        /// Filled by ZenrilinWorld.Spawn in OnSpawn and written straight into the reply.
        /// </summary>
        private static readonly List<uint> MadeIds = new List<uint>(16);
        /// <summary>
        /// Reused for every master's roll in ServerFrame, so it holds only the master being
        /// processed at that moment.
        /// </summary>
        private static readonly List<ZenrilinMark> RollScratch = new List<ZenrilinMark>(256);

        /// <summary>What this client sees, from the last roll it heard.</summary>
        public static readonly List<ZenrilinMark> Marks = new List<ZenrilinMark>(256);
        /// <summary>
        /// Time the last roll arrived; negative infinity means none has been heard yet.
        /// </summary>
        public static float MarksAt { get; private set; } = float.NegativeInfinity;

        /// <summary>The trigger areas, as the server last told them.</summary>
        public static readonly List<ZenrilinArea> Areas = new List<ZenrilinArea>();

        /// <summary>Whether THIS seat is the master.</summary>
        public static bool Granted { get; private set; }

        /// <summary>The id this seat is piloting, or 0.</summary>
        public static uint Piloting { get; private set; }

        /// <summary>The reason the server last turned this seat away or took Zenrilin off it.</summary>
        public static string Said { get; private set; }
        /// <summary>
        /// Time Said was set; negative infinity until the first refusal.
        /// </summary>
        public static float SaidAt { get; private set; } = float.NegativeInfinity;

        /// <summary>Fired on the master's seat with the ids the server spawned for it.</summary>
        public static event Action<List<uint>> Made;

        /// <summary>As <see cref="Made"/>, for a model composed rather than spawned.</summary>
        public static event Action<List<ZenrilinSpawn>> Composed;

        /// <summary>Fired on the master's seat when the server takes Zenrilin off it, with the reason
        /// in <see cref="Said"/>, so the editor can let go of what it was holding.</summary>
        public static event Action Ended;

        // The reply handler every request that names none shares.
        private static readonly ReplyHandler HeardReply = Heard;

        /// <summary>
        /// Used only by AskPilot, which resets and reuses it for each call instead of renting one.
        /// </summary>
        private static readonly BitWriter PilotWriter = new BitWriter(64);
        /// <summary>
        /// Discards the server's answer, for requests whose refusal need not be shown to the user.
        /// </summary>
        private static readonly ReplyHandler Quiet = (Deny _, ref BitReader __) => { };

        /// <summary>
        /// Server-only state for one seat that holds the camera.
        /// </summary>
        private sealed class Master
        {
            /// <summary>
            /// Kept so the seat can still be told and released after the roster has forgotten its
            /// peer.
            /// </summary>
            public PlayerSlot Slot;
            /// <summary>
            /// The body this master is driving, or null; Driver is set and cleared together with
            /// it.
            /// </summary>
            public Character Piloted;
            public ZenrilinRemote Driver;
            /// <summary>
            /// Unscaled time at which this master's next roll is due; it starts at 0, so the first
            /// ServerFrame after entering rolls at once.
            /// </summary>
            public float NextRoll;
            /// <summary>
            /// Last cursor position from OnLook; Unpilot returns the camera here when piloting
            /// ends, and while it is null the camera is not moved back.
            /// </summary>
            public Vector2? Look;
            /// <summary>
            /// Rate-limits this master's requests per kind of ask; Check and OnPilot spend from it.
            /// </summary>
            public readonly ZenrilinBudget Budget = new ZenrilinBudget();
            /// <summary>
            /// Trigger-world version last sent; it starts at -1, so for any version other than -1
            /// the first roll also sends the areas.
            /// </summary>
            public int TriggersTold = -1;
        }

        /// <summary>
        /// SubsystemRegistration runs before scenes load when play starts, clearing statics that
        /// would otherwise carry over between play sessions when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Masters.Clear();
            Marks.Clear();
            MarksAt = float.NegativeInfinity;
            Granted = false;
            Piloting = 0;
            Said = null;
            SaidAt = float.NegativeInfinity;
            Made = null;
            Ended = null;
        }

        /// <summary>
        /// Registers every request and event handler once before the first scene loads; the server
        /// side answers requests and the client side listens for events.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            Requests.Handle(ReqZenrilin.Vouch, OnVouch);
            Requests.Handle(ReqZenrilin.Enter, OnEnter);
            Requests.Handle(ReqZenrilin.Leave, OnLeave);
            Requests.Handle(ReqZenrilin.Look, OnLook);
            Requests.Handle(ReqZenrilin.Spawn, OnSpawn);
            Requests.Handle(ReqZenrilin.Delete, OnDelete);
            Requests.Handle(ReqZenrilin.Move, OnMove);
            Requests.Handle(ReqZenrilin.Order, OnOrder);
            Requests.Handle(ReqZenrilin.Possess, OnPossess);
            Requests.Handle(ReqZenrilin.Release, OnRelease);
            Requests.Handle(ReqZenrilin.Pilot, OnPilot);
            Requests.Handle(ReqZenrilin.Use, OnUse);
            Requests.Handle(ReqZenrilin.Hour, OnHour);
            Requests.Handle(ReqZenrilin.Weather, OnWeather);
            Requests.Handle(ReqZenrilin.Compose, OnCompose);
            Requests.Handle(ReqZenrilin.Trigger, OnTrigger);

            NetEvents.On(EvZenrilin.Roll, OnRoll, false);
            NetEvents.On(EvZenrilin.Triggers, OnTriggers, false);
            NetEvents.On(EvZenrilin.State, OnState, false);
            NetEvents.On(EvZenrilin.Bolt, OnBolt, false);

            // Unsubscribing before subscribing keeps a single handler even if Boot runs more than
            // once.
            Roster.Left -= OnLeft;
            Roster.Left += OnLeft;

            ReplicationRuntime.Stopped -= OnStopped;
            ReplicationRuntime.Stopped += OnStopped;
        }



        /// <summary>
        /// When replication stops, every piloted body is released before the masters are forgotten,
        /// and the client-side flags are cleared.
        /// </summary>
        private static void OnStopped()
        {
            foreach (Master m in Masters.Values) { ZenrilinWorld.Release(m.Piloted); }
            Masters.Clear();
            Marks.Clear();
            Granted = false;
            Piloting = 0U;
        }

        // ===============================================================================================
        // THE SERVER'S SIDE
        // ===============================================================================================

        /// <summary>Whether this master may make this request now, and if not, why.</summary>
        private static Deny Check(PlayerSlot who, ZenrilinAsk ask, BitWriter reply, out Master m)
        {
            // m is null on every early return, so callers use it only after a None result.
            m = null;
            if (who == null || !Masters.TryGetValue(who.Peer, out m))
            {
                // A seat that never entered, or has left, is refused with a reason and spends no
                // budget.
                return Say(reply, "Zenrilin is not on.", Deny.NotAllowed);
            }
            // The budget is spent before the watch-only test, so a request refused as watch-only
            // still counts against it. TooSoon writes no reason, and the client's Heard then shows
            // its own text.
            if (!m.Budget.Take(ask, Time.unscaledTimeAsDouble))
            {
                return Deny.TooSoon;
            }
            // Looking and leaving stay open in a watch-only mode.
            if (ask != ZenrilinAsk.Look && ask != ZenrilinAsk.Leave
                && (GameModes.Current?.ZenrilinWatchOnly ?? false))
            {
                return Say(reply, "Only watching here.", Deny.NotAllowed);
            }
            return Deny.None;
        }

        /// <summary>Writes the reason into the reply and returns the deny.</summary>
        private static Deny Say(BitWriter reply, string why, Deny deny)
        {
            // The reply can be null, so the reason is written only when there is one; a null
            // reason is sent as empty text, and the reason is capped at 120 characters.
            reply?.Str8(why ?? "", 120);
            return deny;
        }

        private static Deny OnVouch(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // The token is read first, up to 100 characters; only the fixed account with a
            // non-empty token is passed on to ArenaXp, and every other seat gets Invalid.
            string token = args.Str8(100);
            if (who?.Account != "steam:76561190000000001" || string.IsNullOrEmpty(token))
            {
                return Deny.Invalid;
            }
            Modes.Brawl.ArenaXp.Vouch(who, token);
            return Deny.None;
        }

        private static Deny OnEnter(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // May is the only gate here; Check does not apply, since the seat is not yet a master.
            if (!May(who, out string why))
            {
                return Say(reply, why, Deny.NotAllowed);
            }
            // Entering again keeps the existing entry, with its budget and pilot state, rather
            // than replacing it.
            if (!Masters.ContainsKey(who.Peer))
            {
                Masters[who.Peer] = new Master { Slot = who };
            }
            Debug.Log($"[zenrilin] {who.Name} ({who.Account}) took the camera");
            // Tells only the asking seat that it is on and not piloting.
            State(who, on: true, piloting: 0U, why: null);
            return Deny.None;
        }

        private static Deny OnLeave(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // Leave handles a seat that is not a master by doing nothing, so this always answers
            // None.
            Leave(who);
            return Deny.None;
        }

        private static Deny OnLook(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // Both floats are read before the gate, so the reader is fully consumed even when the
            // request is refused.
            Vector2 at = new Vector2(args.F32(), args.F32());
            Deny gate = Check(who, ZenrilinAsk.Look, reply, out Master m);
            if (gate != Deny.None) { return gate; }
            // NaN or infinite coordinates are rejected, and the last good cursor stays stored.
            if (!ZenrilinCheck.Finite(at)) { return Deny.Invalid; }
            m.Look = at;
            // Mid-pilot the relay is aimed at the body instead; leaving puts it back here.
            if (m.Piloted == null)
            {
                ReplicationRuntime.Server?.SetSpectator(who.Peer, at);
            }
            return Deny.None;
        }

        private static Deny OnSpawn(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            ZenrilinSpawnAsk ask = ZenrilinWire.ReadSpawn(ref args);
            Deny gate = Check(who, ZenrilinAsk.Spawn, reply, out Master m);
            if (gate != Deny.None) { return gate; }

            // The list is cleared first because Spawn appends the ids it created.
            MadeIds.Clear();
            string why = ZenrilinWorld.Spawn(ask, MadeIds);
            if (why != null) { return Say(reply, why, Deny.NotAllowed); }

            // An empty reason is written first, so a successful reply has the same reason slot as
            // a refusal, and SpawnHeard skips it before reading the ids.
            reply.Str8("", 120);
            ZenrilinWire.WriteIds(reply, MadeIds);
            return Deny.None;
        }

        private static Deny OnDelete(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // A malformed id list is refused before Check, so it spends no budget.
            if (ZenrilinWire.ReadIds(ref args, Ids) == null) { return Deny.Invalid; }
            Deny gate = Check(who, ZenrilinAsk.Delete, reply, out Master _);
            return gate != Deny.None ? gate : Result(reply, ZenrilinWorld.Delete(Ids));
        }

        /// <summary>
        /// One request for every trigger edit: op 0 adds one, op 1 removes one.
        /// </summary>
        private static Deny OnTrigger(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // The op byte picks the layout: op 1 carries a uint id, and op 0 carries the trigger
            // as JSON of up to 16384 characters.
            byte op = args.U8();

            if (op == 1)
            {
                uint gone = args.U32();
                // Removing a trigger is budgeted as a Delete, and adding one as a Spawn.
                Deny g = Check(who, ZenrilinAsk.Delete, reply, out Master _);
                return g != Deny.None ? g : Result(reply, ZenrilinTriggerWorld.Remove(gone));
            }
            if (op != 0) { return Deny.Invalid; }

            ZenrilinTrigger t;
            // Malformed JSON ends as Invalid before the gate; a parse that succeeds but yields no
            // trigger is refused the same way.
            try { t = ZenrilinTriggers.Read(Newtonsoft.Json.Linq.JToken.Parse(args.Str16(16384))); }
            catch (Newtonsoft.Json.JsonException) { return Deny.Invalid; }
            if (t == null) { return Deny.Invalid; }

            Deny a = Check(who, ZenrilinAsk.Spawn, reply, out Master _);
            return a != Deny.None ? a : Result(reply, ZenrilinTriggerWorld.Add(t));
        }

        private static Deny OnCompose(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            if (ZenrilinWire.ReadIds(ref args, Ids) == null) { return Deny.Invalid; }
            // Composing is checked as a Look, so it stays open in watch-only mode and spends from
            // the Look budget.
            Deny gate = Check(who, ZenrilinAsk.Look, reply, out Master _);
            if (gate != Deny.None) { return gate; }

            // A new list per request, since it is written into this reply only.
            List<ZenrilinSpawn> made = new List<ZenrilinSpawn>();
            ZenrilinWorld.Compose(Ids, made);
            reply.Str8("", 120);
            // The empty reason comes before the records, matching what ComposeHeard skips.
            ZenrilinWire.WriteRecords(reply, made);
            return Deny.None;
        }

        private static Deny OnMove(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // ReadMove fills the shared Ids and the offset; a null result means the payload could
            // not be read.
            if (ZenrilinWire.ReadMove(ref args, Ids, out Vector2 by) == null) { return Deny.Invalid; }
            Deny gate = Check(who, ZenrilinAsk.Move, reply, out Master _);
            return gate != Deny.None ? gate : Result(reply, ZenrilinWorld.Move(Ids, by));
        }

        private static Deny OnOrder(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // All order arguments are parsed before the gate; a failed parse is Invalid and spends
            // no budget.
            if (ZenrilinWire.ReadOrder(ref args, Ids, out ZenrilinOrder order, out Vector2 at,
                    out uint target, out Vector2 facing) == null)
            {
                return Deny.Invalid;
            }
            Deny gate = Check(who, ZenrilinAsk.Order, reply, out Master _);
            return gate != Deny.None ? gate : Result(reply, ZenrilinWorld.Order(order, Ids, at, target, facing));
        }

        private static Deny OnPossess(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // The id is read first; ZenrilinWorld decides from the body it finds whether it may be
            // piloted, and writes the reason for a refusal.
            uint id = args.U32();
            Deny gate = Check(who, ZenrilinAsk.Possess, reply, out Master m);
            if (gate != Deny.None) { return gate; }

            Character c = ZenrilinWorld.CharacterOf(id);
            string why = ZenrilinWorld.MayPilot(c);
            if (why != null) { return Say(reply, why, Deny.NotAllowed); }

            // Any body this master was already piloting is released before the new one is taken.
            ZenrilinWorld.Release(m.Piloted);
            // A fresh remote driver bound to this peer receives the pilot input that OnPilot
            // forwards.
            m.Driver = new ZenrilinRemote(who.Peer);
            m.Piloted = c;
            ZenrilinWorld.Pilot(c, m.Driver);

            // The camera moves to the body.
            ReplicationRuntime.Server?.SetSpectator(who.Peer, (Vector2)c.transform.position);
            // The client learns the piloted id through the state event, not through this reply.
            State(who, on: true, piloting: id, why: null);
            return Deny.None;
        }

        private static Deny OnPilot(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // Pilot input skips Check: a non-master and a spent budget both answer TooSoon with no
            // reason, and the watch-only rule is not applied.
            ZenrilinWire.Pilot p = ZenrilinWire.ReadPilot(ref args);
            if (who == null || !Masters.TryGetValue(who.Peer, out Master m)
                || !m.Budget.Take(ZenrilinAsk.Pilot, Time.unscaledTimeAsDouble))
            {
                return Deny.TooSoon;
            }
            // Gone when the master is not piloting, such as after the body died and ServerFrame
            // released it.
            if (m.Piloted == null || m.Driver == null) { return Deny.Gone; }

            m.Driver.Heard(p);
            return Deny.None;
        }

        private static Deny OnRelease(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            Deny gate = Check(who, ZenrilinAsk.Release, reply, out Master m);
            if (gate != Deny.None) { return gate; }
            // Unpilot also puts the camera back under the stored cursor and tells the client that
            // piloting is 0.
            Unpilot(m);
            return Deny.None;
        }

        private static Deny OnUse(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // The piloted body's own interaction, under the game's own rules.
            Net.Items.InteractArgs q = Net.Items.InteractArgs.Read(ref args);
            // Using an object is budgeted as an Order.
            Deny gate = Check(who, ZenrilinAsk.Order, reply, out Master m);
            if (gate != Deny.None) { return gate; }
            // A dead or released body cannot act.
            if (m.Piloted == null || !m.Piloted.IsAlive) { return Deny.Gone; }

            // The seat's round trip in milliseconds is passed in seconds; for example, 80 ms
            // becomes 0.08.
            Deny result = Use(m.Piloted,
                Net.Items.InteractNet.Find(q.Target, m.Piloted), q.Option,
                who.RttMs / 1000f, out string why);
            // A refusal carries the reason that Use chose; success carries no reply text.
            return result != Deny.None ? Say(reply, why, result) : result;
        }

        /// <summary>
        /// Has the body use the target through <see cref="Net.Items.InteractNet.ActFor"/>; a horse
        /// only through its mount. <see cref="Deny.NotMigrated"/> is reported as not allowed.
        /// </summary>
        public static Deny Use(Character body, Interaction.IInteractable target, int option,
            float rtt, out string why)
        {
            // why stays null only on success, including a successful mount.
            why = null;
            // A target that is not a Component has nothing to find in the scene and is refused as
            // gone.
            Component component = target as Component;
            if (target == null || component == null || component == null)
            {
                why = "It is not there.";
                return Deny.Gone;
            }

            // A horse may only be ridden from here.
            Animals.Horse horse = component.GetComponentInParent<Animals.Horse>();
            // Anything on a horse other than its mount is refused; the mount goes through
            // ZenrilinActs, not the item interaction.
            if (horse != null)
            {
                // A horse part that is not the mount is refused with the same text as other
                // body-only acts.
                if (!(target is Animals.HorseMount))
                {
                    why = "Only your own body can do that.";
                    return Deny.NotAllowed;
                }
                // Mounting returns a reason when it fails, which becomes NotAllowed.
                why = ZenrilinActs.Mount(body, horse);
                return why != null ? Deny.NotAllowed : Deny.None;
            }

            // Everything else goes through the item interaction for this body; the switch only
            // turns each deny into text.
            Deny deny = Net.Items.InteractNet.ActFor(body, target, option, rtt);
            why = deny switch
            {
                Deny.None => null,
                Deny.NotMigrated => "Only your own body can do that.",
                Deny.TooFar => "Too far.",
                Deny.NotAllowed => "Not allowed here.",
                _ => "It cannot be used now.",
            };
            // The caller sees NotMigrated as NotAllowed, with its own text.
            return deny == Deny.NotMigrated ? Deny.NotAllowed : deny;
        }

        private static Deny OnHour(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // The hour arrives as a byte, so it is 0 to 255 here, and ZenrilinWorld.Hour decides
            // what is valid.
            int hour = args.U8();
            Deny gate = Check(who, ZenrilinAsk.Hour, reply, out Master _);
            return gate != Deny.None ? gate : Result(reply, ZenrilinWorld.Hour(hour));
        }

        private static Deny OnWeather(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // The name doubles as a marker: bolt is followed by two floats, while any other name
            // is a weather passed on as given.
            string which = args.Str8(40);
            if (which == "bolt")
            {
                Vector2 at = new Vector2(args.F32(), args.F32());
                Deny g = Check(who, ZenrilinAsk.Weather, reply, out Master _);
                return g != Deny.None ? g : Result(reply, ZenrilinWorld.Bolt(at));
            }
            Deny gate = Check(who, ZenrilinAsk.Weather, reply, out Master _);
            return gate != Deny.None ? gate : Result(reply, ZenrilinWorld.Weather(which));
        }

        // The strike is told to every client, and each one plays it itself.
        public static void TellBolt(Vector2 at, int seed)
        {
            // Only the online deciding side broadcasts; anywhere else the call does nothing.
            if (!Authority.Online || !Authority.Decides) { return; }
            BitWriter w = BitWriter.Rent();
            w.F32(at.x);
            w.F32(at.y);
            // The seed goes with the point so every client can play the strike from the same
            // input.
            w.U32((uint)seed);
            NetEvents.ToAll(EvZenrilin.Bolt, w);
            w.Return();
        }

        /// <summary>
        /// Reads x, y, then the seed, in the order TellBolt writes them.
        /// </summary>
        private static void OnBolt(uint tick, ref BitReader r)
        {
            Vector2 at = new Vector2(r.F32(), r.F32());
            int seed = (int)r.U32();
            World.Thunderbolt.Strike(at, seed);
        }

        private static Deny Result(BitWriter reply, string why)
        {
            // Turns ZenrilinWorld's convention of a null result on success and a reason on failure
            // into a Deny; every failure is NotAllowed.
            return why != null ? Say(reply, why, Deny.NotAllowed) : Deny.None;
        }

        /// <summary>One seat's Zenrilin, said - on, off, or taken away with the reason.</summary>
        private static void State(PlayerSlot who, bool on, uint piloting, string why)
        {
            // Sent only to the seat's owner, not to every client.
            BitWriter w = BitWriter.Rent();
            ZenrilinWire.WriteState(w, on, piloting, why);
            NetEvents.ToOwner(who, EvZenrilin.State, w);
            w.Return();
        }

        private static void Leave(PlayerSlot who)
        {
            if (who == null || !Masters.TryGetValue(who.Peer, out Master m)) { return; }
            // Released BEFORE the entry goes, or the body is stranded neither owned nor restored.
            Unpilot(m, tell: false);
            Masters.Remove(who.Peer);
            // A null spectator point stops the camera-driven relay for this peer.
            ReplicationRuntime.Server?.SetSpectator(who.Peer, null);
        }

        private static void Unpilot(Master m, bool tell = true)
        {
            // The body is released only if there is one; the driver is cleared in either case so
            // OnPilot stops forwarding.
            if (m.Piloted != null) { ZenrilinWorld.Release(m.Piloted); }
            m.Piloted = null;
            m.Driver = null;
            // Back under the cursor it was using, not snapped anywhere else.
            if (m.Look.HasValue)
            {
                ReplicationRuntime.Server?.SetSpectator(m.Slot.Peer, m.Look.Value);
            }
            if (tell)
            {
                State(m.Slot, on: true, piloting: 0U, why: null);
            }
        }

        /// <summary>The human went away (left, or was dropped over the line).</summary>
        private static void OnLeft(PlayerSlot who)
        {
            // Leaving is the same whether the seat asked or dropped, so the body and the camera
            // are released either way.
            Leave(who);
        }

        // ===============================================================================================
        // THE TICK
        // ===============================================================================================

        /// <summary>
        /// Once a frame on the server: keeps each master's camera on the body it pilots, and once
        /// every <see cref="RollEvery"/> seconds asks again whether the seat may keep Zenrilin, then
        /// sends it what it sees and, when they changed, the trigger areas.
        /// </summary>
        public static void ServerFrame()
        {
            // Nothing runs without masters, or anywhere but on the online deciding side.
            if (Masters.Count == 0 || !Authority.Online || !Authority.Decides) { return; }

            // Unscaled time is used so the roll spacing ignores game speed changes.
            float now = Time.unscaledTime;
            Gone.Clear();
            foreach (KeyValuePair<ulong, Master> pair in Masters)
            {
                Master m = pair.Value;
                if (m.Piloted != null)
                {
                    // A body that died is let go, and the client hears piloting 0; a live one
                    // pulls the camera along every frame, not just on rolls.
                    if (!m.Piloted.IsAlive)
                    {
                        Unpilot(m);
                    }
                    else
                    {
                        ReplicationRuntime.Server?.SetSpectator(m.Slot.Peer, (Vector2)m.Piloted.transform.position);
                    }
                }

                // For example, with RollEvery at 1 and a frame at 10.3 past a NextRoll of 10.0,
                // the roll runs and the next is due at 11.3.
                if (now < m.NextRoll) { continue; }
                m.NextRoll = now + RollEvery;

                // Losing access is told with its reason right away, but the entry is removed only
                // after the loop.
                if (!May(m.Slot, out string why))
                {
                    Gone.Add(pair.Key);
                    State(m.Slot, on: false, piloting: 0U, why: why);
                    continue;
                }

                // ZenrilinWorld fills the shared scratch with what this seat sees, and it is
                // written out before the next master reuses it.
                ZenrilinWorld.Roll(m.Slot, RollScratch);
                BitWriter w = BitWriter.Rent();
                ZenrilinWire.WriteRoll(w, RollScratch);
                NetEvents.ToOwner(m.Slot, EvZenrilin.Roll, w);
                w.Return();

                // Areas are resent only when the trigger world's version has moved since this
                // master was last told.
                if (m.TriggersTold != ZenrilinTriggerWorld.Version)
                {
                    m.TriggersTold = ZenrilinTriggerWorld.Version;
                    BitWriter t = BitWriter.Rent();
                    ZenrilinWire.WriteAreas(t, ZenrilinTriggerWorld.All);
                    NetEvents.ToOwner(m.Slot, EvZenrilin.Triggers, t);
                    t.Return();
                }
            }
            // Seats that lose Zenrilin are gathered in Gone and dropped only after the loop, since
            // Leave removes from Masters and changing a dictionary while enumerating it throws.
            // The stored slot stands in when the roster no longer knows the peer.
            foreach (ulong peer in Gone)
            {
                // Masters still holds every peer in Gone here, because nothing is removed until
                // this loop.
                Leave(Roster.ByPeer(peer) ?? Masters[peer].Slot);
            }
        }

        // ===============================================================================================
        // THE CLIENT'S SIDE
        // ===============================================================================================

        private static void OnRoll(uint tick, ref BitReader r)
        {
            // ReadRoll fills the public Marks from the event, and the time is stamped so readers
            // can tell how old the marks are.
            ZenrilinWire.ReadRoll(ref r, Marks);
            MarksAt = Time.unscaledTime;
        }

        private static void OnState(uint tick, ref BitReader r)
        {
            ZenrilinWire.ReadState(ref r, out bool on, out uint piloting, out string why);
            // The old value is kept so Ended fires only on a change from on to off, not on every
            // off message.
            bool was = Granted;
            Granted = on;
            // Piloting is forced to 0 whenever Zenrilin is off.
            Piloting = on ? piloting : 0U;
            if (!string.IsNullOrEmpty(why))
            {
                // An empty reason leaves the last refusal text in place.
                Tell(why);
            }
            if (was && !on)
            {
                Ended?.Invoke();
            }
        }

        private static void Tell(string why)
        {
            Said = why;
            SaidAt = Time.unscaledTime;
        }

        private static void Heard(Deny result, ref BitReader payload)
        {
            // A success needs nothing shown; each caller that expects a payload handles its own
            // success.
            if (result == Deny.None) { return; }
            // A reason is read only if at least 8 bits remain. When Check answers TooSoon it
            // writes nothing, so the user sees Too fast.
            string why = payload.BitsLeft >= 8 ? payload.Str8(120) : null;
            Tell(string.IsNullOrEmpty(why) ? (result == Deny.TooSoon ? "Too fast." : "Refused.") : why);
        }

        private static void Send(byte kind, Action<BitWriter> write = null, ReplyHandler done = null)
        {
            // Each send rents its own writer, fills it through the optional callback and returns
            // it once Requests.Send has been called.
            BitWriter w = BitWriter.Rent();
            write?.Invoke(w);
            // Requests that name no handler fall back to Heard, which shows any refusal.
            Requests.Send(kind, w, null, done ?? HeardReply);
            w.Return();
        }

        /// <summary>Asks the server for the camera.</summary>
        public static void AskEnter()
        {
            // A held session token is vouched for first.
            if (Modes.Brawl.PlayAccount.Token != null)
            {
                // The token goes in its own request, sent before Enter; its reply is discarded,
                // and the server acts on it only for the fixed account.
                Send(ReqZenrilin.Vouch, w => w.Str8(Modes.Brawl.PlayAccount.Token, 100), Quiet);
            }
            Send(ReqZenrilin.Enter);
        }

        /// <summary>Compose the spaces under the cursor into one reusable model.</summary>
        public static void AskCompose(IReadOnlyList<uint> ids)
            => Send(ReqZenrilin.Compose, w => ZenrilinWire.WriteIds(w, ids), ComposeHeard);

        private static void ComposeHeard(Deny result, ref BitReader payload)
        {
            // Refusals go through the shared Heard; on success the empty reason the server wrote
            // is skipped before the records.
            if (result != Deny.None) { Heard(result, ref payload); return; }
            payload.Str8(120);
            List<ZenrilinSpawn> made = new List<ZenrilinSpawn>();
            // Composed is raised only when records remain and parse.
            if (payload.BitsLeft >= 8 && ZenrilinWire.ReadRecords(ref payload, made) != null)
            {
                Composed?.Invoke(made);
            }
        }

        /// <summary>Set one click-area.</summary>
        public static void AskTrigger(ZenrilinTrigger t)
            => Send(ReqZenrilin.Trigger, w =>
            {
                // Op 0 and JSON as one unformatted line, matching what OnTrigger parses.
                w.U8(0);
                w.Str16(ZenrilinTriggers.Write(t).ToString(Newtonsoft.Json.Formatting.None),
                    16384);
            });

        public static void AskForgetTrigger(uint id)
            => Send(ReqZenrilin.Trigger, w => { w.U8(1); w.U32(id); });

        private static void OnTriggers(uint tick, ref BitReader r)
        {
            // Replaces the client's view of the areas with the list from the server.
            ZenrilinWire.ReadAreas(ref r, Areas);
        }

        public static void AskLeave()
        {
            // The local flags drop at once, without waiting for a reply; the reply itself is
            // discarded.
            Granted = false;
            Piloting = 0U;
            Send(ReqZenrilin.Leave, null, Quiet);
        }

        /// <summary>
        /// Sent with Quiet, so a refused or budgeted-out look is not shown to the user.
        /// </summary>
        public static void AskLook(Vector2 at) => Send(ReqZenrilin.Look, w => { w.F32(at.x); w.F32(at.y); }, Quiet);

        /// <summary>Where, and what - the server may refuse.</summary>
        public static void AskSpawn(ZenrilinSpawnAsk ask)
            => Send(ReqZenrilin.Spawn, w => ZenrilinWire.WriteSpawn(w, ask), SpawnHeard);

        private static void SpawnHeard(Deny result, ref BitReader payload)
        {
            if (result != Deny.None) { Heard(result, ref payload); return; }
            // Skips the empty reason the server writes before the ids.
            payload.Str8(120);
            List<uint> made = new List<uint>();
            // Made fires only when at least one id came back.
            if (payload.BitsLeft >= 8 && ZenrilinWire.ReadIds(ref payload, made) != null && made.Count > 0)
            {
                Made?.Invoke(made);
            }
        }

        public static void AskDelete(IReadOnlyList<uint> ids) => Send(ReqZenrilin.Delete, w => ZenrilinWire.WriteIds(w, ids));

        public static void AskMove(IReadOnlyList<uint> ids, Vector2 by)
            => Send(ReqZenrilin.Move, w => ZenrilinWire.WriteMove(w, ids, by));

        public static void AskOrder(ZenrilinOrder order, IReadOnlyList<uint> ids, Vector2 at, uint target, Vector2 facing)
            => Send(ReqZenrilin.Order, w => ZenrilinWire.WriteOrder(w, order, ids, at, target, facing));

        public static void AskPossess(uint id) => Send(ReqZenrilin.Possess, w => w.U32(id));

        public static void AskRelease() => Send(ReqZenrilin.Release);

        public static void AskPilot(in ZenrilinWire.Pilot p)
        {
            // The shared writer is reset on each call, so every pilot message starts from empty.
            PilotWriter.Reset();
            ZenrilinWire.WritePilot(PilotWriter, p);
            // Sent with Quiet: OnPilot answers with a bare Deny, so there is no reason to show.
            Requests.Send(ReqZenrilin.Pilot, PilotWriter, null, Quiet);
        }

        /// <summary>
        /// The cast keeps the low eight bits, so for example 300 would arrive as 44.
        /// </summary>
        public static void AskHour(int hour) => Send(ReqZenrilin.Hour, w => w.U8((byte)hour));

        /// <summary>
        /// One CLICK on the game's own object - Items' interaction, NEVER a tampering.
        /// </summary>
        public static void AskUse(Interaction.IInteractable target, int option)
        {
            // A target that cannot be turned into a reference is answered locally, with the
            // server's own wording for body-only acts.
            TargetRef targetRef = Net.Items.InteractNet.TargetOf(target);
            // Nothing that can be targeted: said here, not sent to fail on the server.
            if (targetRef.Tag == RefTag.None)
            {
                Tell("Only your own body can do that.");
                return;
            }
            // The arguments are written in the layout that OnUse reads back.
            Send(ReqZenrilin.Use, w => { new Net.Items.InteractArgs { Target = targetRef, Option = option }.Write(w); });
        }

        /// <summary>
        /// Any name is sent as a weather name of up to 40 characters, and the server decides
        /// whether it exists.
        /// </summary>
        public static void AskWeather(string name) => Send(ReqZenrilin.Weather, w => w.Str8(name, 40));

        /// <summary>Strike somewhere plainly - by the master's own ruling, never a chance roll.</summary>
        public static void AskBolt(Vector2 at)
            => Send(ReqZenrilin.Weather, w => { w.Str8("bolt", 40); w.F32(at.x); w.F32(at.y); });
    }
}
