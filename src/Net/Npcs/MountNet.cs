using System.Collections.Generic;
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using UnityEngine;

namespace Net.Npcs
{
    // Who rides and who is led. The grants live in the Book, on the host.
    public static class MountNet
    {
        /// <summary>The horse flags a holder reads (HorseNet.Pose): 4 ridden, 8 led.</summary>
        static class Bits
        {
            public const ushort Ridden = 4;
            public const ushort Led = 8;
        }

        public const float Reach = 4f;

        /// <summary>
        /// These codes must match between client and host.
        /// </summary>
        const byte MountAsk = 128;
        const byte DismountAsk = 129;
        const byte LeadAsk = 130;

        static readonly MountBook Book = new MountBook();
        // Horses held by a remote peer: the follower that takes that peer's poses, and the peer.
        static readonly Dictionary<uint, (FollowCore core, ulong peer)> Follows = new();
        static readonly List<uint> Released = new();
        static readonly BitWriter Args = new(16);
        static float _unusedSince = -1f;
        static readonly HashSet<uint> OwnedHere = new();

        // what this body has asked for and is waiting on
        sealed class Ask
        {
            public uint Horse;
            public Animals.Horse Body;
            public HorseHold How;
            public Player.PlayerMovement Player;
            public float Side;
            public bool Granted, Owned;
            public float Since;
        }

        static Ask _ask;
        static uint _held;
        static Animals.Horse _heldHorse;
        static HorseHold _heldHow;
        static float _heldSince;

        const float OffGrace = 2f;

        /// <summary>
        /// Runs before each play session so statics from a previous session do not carry over when
        /// domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Clear();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            Requests.Handle(MountAsk, OnMount);
            Requests.Handle(LeadAsk, OnLead);
            Requests.Handle(DismountAsk, OnDismount);

            // Unsubscribing first keeps a second boot from subscribing twice.
            Roster.Left -= OnLeft;
            Roster.Left += OnLeft;

            EntityRegistry.Owned -= OnOwned;
            EntityRegistry.Owned += OnOwned;

            EntityRegistry.Made -= OnMade;
            EntityRegistry.Made += OnMade;

            OwnerUplink.AlsoSend = AlsoSend;
            OwnerInbox.OtherBody = OtherBody;
            FollowDriver.Carried = Carried;
            ReplicationRuntime.Stopped -= Clear;
            ReplicationRuntime.Stopped += Clear;
        }

        static void Clear()
        {
            Book.Clear();
            Follows.Clear();
            LastRidden.Clear();
            Released.Clear();
            OwnedHere.Clear();
            _ask = null;
            _held = 0;
            _heldHorse = null;
            _heldHow = HorseHold.None;
            _unusedSince = -1f;
        }

        // ---- local actions ----------------------------------------------------------

        // whether this body may ask for the horse: nothing pending, and no one else holds it
        public static bool MayAsk(Animals.Horse horse)
        {
            if (horse == null || _ask != null) return false;
            NetId id = HorseNet.IdOf(horse);
            if (id.IsNone) return false;
            // A horse already held may be asked for again, for example to switch from leading to
            // riding.
            if (id.Value == _held) return true;
            if (Authority.Decides)
            {
                ulong marked = Book.HolderOf(id.Value);
                // A holder of 0 or ulong.MaxValue counts as free here.
                return marked == 0 || marked == ulong.MaxValue;
            }
            var t = HorseNet.TrackOf(id);
            return t == null || (!t.Pose.Has(Bits.Ridden) && !t.Pose.Has(Bits.Led));
        }

        // Whether this horse is mine — what the riding state asks before it needs the queue machinery.
        // False for every horse mid-request and every horse not yet mine.
        public static bool Granted(Animals.Horse horse) => horse != null && _held != 0 && _heldHorse == horse;

        // whether this body is the avatar the local player controls
        public static bool LeadsHere(Player.Character who) => who != null && who == Roster.Local?.Body;

        public static void AskMount(Player.PlayerMovement player, Animals.Horse horse, float side)
        { AskFor(player, horse, HorseHold.Ride, side); }
        public static void AskLead(Player.PlayerMovement player, Animals.Horse horse) =>
            AskFor(player, horse, HorseHold.Lead, 0f);

        static void AskFor(Player.PlayerMovement player, Animals.Horse horse, HorseHold how, float side)
        {
            NetId id = HorseNet.IdOf(horse);
            if (player == null || horse == null || id.IsNone || _ask != null) return;
            _ask = new Ask { Horse = id.Value, Body = horse, How = how, Player = player, Side = side, Since = Time.unscaledTime };
            if (Authority.Decides)
            {
                var host = Roster.Local;
                var d = host != null ? Grant(host, id.Value, how) : Deny.NotAllowed;
                _ask.Granted = d == Deny.None;
                // On the host, ownership is already in hand, so only the grant decides.
                _ask.Owned = true;
                if (_ask.Granted) TryStart();
                else _ask = null;
                return;
            }
            // One we already hold: no entity of ours was created, so none will ever be owned — the host's
            // answer has not changed either, so the two it needed are already in hand.
            if (id.Value == _held && OwnedHere.Contains(id.Value)) _ask.Owned = true;

            Args.Reset();
            // Only the side's sign travels; zero counts as the positive side.
            if (how == HorseHold.Ride) NpcRequests.WriteMount(Args, id.Value, (sbyte)(side >= 0f ? 1 : -1));
            else NpcRequests.WriteThing(Args, id.Value);
            Requests.Send(how == HorseHold.Ride ? MountAsk : LeadAsk, Args, null, Answered);
        }

        static void Answered(Deny result, ref BitReader payload)
        {
            // An answer that arrives after the four-second timeout finds no ask and is ignored.
            if (_ask == null) return;
            if (result != Deny.None) { _ask = null; return; }
            _ask.Granted = true;
            TryStart();
        }

        // the host has said yes and the horse is ours — now the body does it
        static void TryStart()
        {
            var a = _ask;
            // Both the host's yes and ownership of the horse are needed, and they can arrive in
            // either order. Answered and OnOwned both call this, so whichever comes second starts
            // the hold.
            if (a == null || !a.Granted || !a.Owned) return;
            // Cleared before acting so a later call cannot start the same ask twice.
            _ask = null;
            // the horse or the body is gone meanwhile: hand the grant back
            if (a.Body == null || a.Player == null) { Let(a.Horse); return; }
            _held = a.Horse; _heldHorse = a.Body; _heldHow = a.How; _heldSince = Time.unscaledTime; _unusedSince = -1f;
            if (a.How == HorseHold.Ride) Animals.HorseMount.Mount(a.Player, a.Body, a.Side);
            else if (a.Player.Leading != null) a.Player.Leading.Take(a.Body, false);
        }

        static void Let(uint horse)
        {
            if (horse == 0) return;
            if (Authority.Decides)
            {
                var host = Roster.Local;
                if (host != null && Book.Release(horse, host.Peer)) Unhold(horse);
            }
            else
            {
                Args.Reset();
                NpcRequests.WriteThing(Args, horse);
                Requests.Send(DismountAsk, Args, null, null);
            }
            // The local hold is cleared whether or not the host's book agreed to the release.
            if (_held == horse) { _held = 0; _heldHorse = null; _heldHow = HorseHold.None; }
        }

        internal static void LocalFrame()
        {
            float now = Time.unscaledTime;
            if (_ask != null && now - _ask.Since > 4f)
            {
                // The host never leaves an ask pending, because it grants and starts in one call.
                // Only a client reaches here with a grant it never got ownership for, and that
                // grant is handed back.
                if (_ask.Granted && !Authority.Decides) Let(_ask.Horse);   // a grant that cannot be acted on
                _ask = null;
            }
            if (_held == 0) return;

            var host = Roster.Local;
            var body = host?.Body;
            bool astride = body != null && body.Riding != null && body.Riding.Busy && body.Riding.Horse == _heldHorse;
            bool leading = body != null && body.Leading != null && body.Leading.Led == _heldHorse;

            // A missing horse, a missing body or a dead body ends the hold before any switch is
            // reported.
            if (_heldHorse == null || body == null || !body.IsAlive) { Let(_held); return; }

            // the body now holds it the other way than it was granted — tell the host
            if ((astride && _heldHow != HorseHold.Ride) || (leading && !astride && _heldHow != HorseHold.Lead))
                Switch(astride ? HorseHold.Ride : HorseHold.Lead);

            // Worked numbers: granted at t=10, nothing is checked before t=11.5. The first idle
            // frame after that (say 11.6) only marks the start, and the hold is let go on the
            // first idle frame after 11.9. Any frame spent riding or leading resets the mark.
            if (astride || leading) { _unusedSince = -1f; return; }
            if (now - _heldSince < 1.5f) return;
            if (_unusedSince < 0f) { _unusedSince = now; return; }
            if (now - _unusedSince > 0.3f) Let(_held);
        }

        static void Switch(HorseHold how)
        {
            _heldHow = how;
            if (Authority.Decides)
            {
                var host = Roster.Local;
                if (host != null) Grant(host, _held, how);
                return;
            }
            Args.Reset();
            // A switch to riding always sends side 1, because the original side is not kept.
            if (how == HorseHold.Ride) NpcRequests.WriteMount(Args, _held, 1);
            else NpcRequests.WriteThing(Args, _held);
            Requests.Send(how == HorseHold.Ride ? MountAsk : LeadAsk, Args, null, null);
        }

        static void OnMade(NetId id, GameObject go)
        {
            HorseNet.Named(id, go);
        }

        static void OnOwned(NetId id, GameObject go, bool owned)
        {
            var h = go != null ? go.GetComponent<Animals.Horse>() : null;
            if (h == null) return;
            if (owned)
            {
                OwnedHere.Add(id.Value);
                // This mirrors Hold and Unhold: NetDrive(true) applies while poses from elsewhere
                // place the horse.
                h.NetDrive(false);
                if (_ask != null && _ask.Horse == id.Value) { _ask.Owned = true; TryStart(); }
            }
            else
            {
                OwnedHere.Remove(id.Value);
                h.NetDrive(true);
                if (_held == id.Value)
                {
                    var me = Roster.Local?.Body;
                    // The host took the horse back, so the body is taken off it here, and no
                    // dismount is sent.
                    if (me != null && me.Leading != null && me.Leading.Led == h) me.Leading.Release();
                    if (me != null && me.Riding != null && me.Riding.Busy && me.Riding.Horse == h) me.Riding.AskOff(true, Vector2.zero);
                    _held = 0; _heldHorse = null; _heldHow = HorseHold.None;
                }
            }
        }

        // A held horse's pose rides out beside this body's own, while the packet has room for it.
        static void AlsoSend(OwnerStatePacket packet)
        {
            // The pose is sent only while this peer owns the horse, and only if the packet has
            // fewer than four entries.
            if (_held == 0 || _heldHorse == null || !OwnedHere.Contains(_held) || packet.Count >= 4) return;
            var h = new NetId(_held);
            var state = default(EntityState);
            HorsePose pose = HorseNet.Pose(_heldHorse, h);
            HorseStates.Write(in pose, ref state);
            packet.Add(h, in state, default);
        }

        // ---- the host's end ----------------------------------------------------------

        static Deny OnMount(PlayerSlot who, ref BitReader args, BitWriter reply) =>
            Grant(who, NpcRequests.ReadMount(ref args, out _), HorseHold.Ride);

        static Deny OnLead(PlayerSlot who, ref BitReader args, BitWriter reply) =>
            Grant(who, NpcRequests.ReadThing(ref args), HorseHold.Lead);

        static Deny OnDismount(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            uint id = NpcRequests.ReadThing(ref args);
            if (who != null && Book.Release(id, who.Peer)) Unhold(id);
            return Deny.None;
        }

        static Deny Grant(PlayerSlot who, uint id, HorseHold how)
        {
            var tracked = HorseNet.TrackOf(new NetId(id));
            var horse = tracked != null ? tracked.Horse : null;
            var body = who != null ? who.Body : null;
            if (horse == null) return Deny.Gone;
            if (body == null) return Deny.NotAllowed;
            float d = Vector2.Distance(body.transform.position, horse.transform.position);
            // A peer that already holds the horse is not blocked by being its own rider.
            bool marked = Book.HolderOf(id) == who.Peer;

            // free to this body if it is up, no one else is on it, and it can be held that way
            bool mine = !horse.IsDown && (marked || horse.Rider == null)
                && (how == HorseHold.Ride ? horse.CanBeRidden : horse.Reined);
            bool near = body.IsAlive && !body.IsDown;

            var d2 = Book.Ask(id, who.Peer, how, d, Reach, mine, near, Time.unscaledTimeAsDouble, out uint bumped);
            // A bumped horse is let go even if this ask is then refused.
            if (bumped != 0) Unhold(bumped);       // a horse the peer held before is let go
            if (d2 == MountDeny.None)
            {
                Hold(tracked, who);
                return Deny.None;
            }
            return d2 switch
            {
                MountDeny.Gone => Deny.Gone,
                MountDeny.Taken => Deny.Busy,
                MountDeny.TooFar => Deny.TooFar,
                _ => Deny.NotAllowed,
            };
        }

        // ---- where a held horse is -----------------------------------------------------

        // a remote holder drives the horse through a FollowCore fed by its own poses
        static void Hold(HorseTrack t, PlayerSlot who)
        {
            // The host's own hold needs no follower. An existing follower is kept when a peer
            // switches between riding and leading.
            if (who.IsLocal || Follows.ContainsKey(t.Id.Value)) return;
            var core = new FollowCore();
            core.Start(t.Horse.transform.position, ReplicationRuntime.ServerTickNow);
            Follows[t.Id.Value] = (core, who.Peer);
            t.Horse.NetDrive(true);
            // Ownership goes to the peer so its client starts driving the horse.
            NetEntities.SetOwner(t.Id, who.Peer);
        }

        static void Unhold(uint id)
        {
            var h = HorseNet.HorseOf(new NetId(id));
            if (Follows.Remove(id))
            {
                // The owner is reset only for horses that had a follower.
                NetEntities.SetOwner(new NetId(id), 0);
                if (h != null) h.NetDrive(false);
            }
        }

        // a whole body can go - no per-horse dismount arrives then, and its holds must not stay frozen in mid-air
        static void OnLeft(PlayerSlot who)
        {
            if (who == null || !Authority.Decides) return;
            Released.Clear();
            Book.ReleaseAll(who.Peer, Released);
            for (int i = 0; i < Released.Count; i++) Unhold(Released[i]);
        }

        internal static void HorseGone(NetId id)
        {
            if (id.IsNone) return;
            Book.Forget(id.Value);
            Follows.Remove(id.Value);
        }

        internal static void ServerFrame()
        {
            if (Follows.Count == 0) return;
            double now = ReplicationRuntime.ServerTickNow;
            Released.Clear();
            foreach (var (id, f) in Follows)
            {
                var h = HorseNet.HorseOf(new NetId(id));
                var holder = Roster.ByPeer(f.peer);
                // Removal waits until after the loop, because Follows cannot change while it is
                // being enumerated.
                if (h == null || h.IsDown || holder?.Body == null || !holder.Body.IsAlive) { Released.Add(id); continue; }
                // When no sample is ready, the horse stays where it was.
                if (f.core.Sample(now, out var s)) h.NetPlace(s.Pos, AnimalStates.YawOf(s.Discrete.Look));
            }
            for (int i = 0; i < Released.Count; i++) { Book.Forget(Released[i]); Unhold(Released[i]); }
        }

        // a remote client's own numbers, charged exactly as a local body's are
        static bool OtherBody(ulong from, OwnerBody b, ushort seq, ushort clientTimeMs, double serverTick)
        {
            // Poses are taken only from the peer the follower belongs to. False lets other
            // handlers see the body.
            if (!Follows.TryGetValue(b.Id.Value, out var f) || f.peer != from) return false;
            var h = HorseNet.HorseOf(b.Id);
            // The body is consumed but dropped when the horse no longer exists.
            if (h == null) return true;
            // Speed cap is the top pace times 1.3 plus 1. A top pace of 8 gives 11.4, the same
            // figure used for carried weight.
            var lim = MoveLimits.Walking(h.Paced(Player.Riding.Paces[^1]) * 1.3f + 1f);
            lim.Frozen = CheatWatch.Holds(from);
            if (Modes.GameModes.Current.SimBounds is Rect r) { lim.HasBounds = true; lim.Bounds = r; }
            f.core.Receive(in b, seq, clientTimeMs, serverTick, lim);
            return true;
        }

        // ---- carrying weight -----------------------------------------------------------

        // A rider's load follows its horse's top pace, and it lingers a short grace after getting off.
        static readonly Dictionary<Player.Character, (float weight, float at)> LastRidden = new();
        const float CarryGrace = 2f;

        static float Carried(Player.Character c)
        {
            if (c is not Player.PlayerMovement) return 0f;
            // A body aboard the tank carries a fixed 40.
            if (World.Tank.Aboard(c) != null) return 40f;
            var who = Roster.ByBody(c);
            // Only the host's book holds grants. Elsewhere the body's own riding state is used.
            uint id = who != null ? Book.HorseOf(who.Peer) : 0;
            var held = id != 0 && Book.HowOf(id) == HorseHold.Ride ? HorseNet.HorseOf(new NetId(id)) : null;
            if (held == null && c.Mounted && c.Riding != null) held = c.Riding.Horse;
            // Scaled game time, so the carry grace pauses with the game.
            float now = Time.time;
            if (held != null)
            {
                // the fastest pace it can be pushed to, not the one it is at: the load is on it either way
                float w = held.Paced(Player.Riding.Paces[^1]) * 1.3f + 1f;
                LastRidden[c] = (w, now);
                return w;
            }
            if (LastRidden.TryGetValue(c, out var was))
            {
                if (now - was.at <= CarryGrace) return was.weight;
                // Entries are only removed when queried after the grace, so bodies that are never
                // asked about again stay in the map.
                LastRidden.Remove(c);
            }
            return 0f;
        }

        internal static void HolderOf(NetId id, Animals.Horse horse, out uint rider, out uint leader)
        {
            rider = leader = 0;
            if (id.IsNone) return;
            // The host answers from the book. A client knows only its own hold.
            if (Authority.Decides && Book.TryGet(id.Value, out var g))
            {
                var who = Roster.ByPeer(g.Peer);
                uint body = who != null ? who.BodyId.Value : 0;
                // A holder who has left the roster gives a body id of 0.
                if (g.How == HorseHold.Ride) rider = body; else leader = body;
                return;
            }
            if (_held == id.Value && Roster.Local != null)
            {
                if (_heldHow == HorseHold.Ride) rider = Roster.Local.BodyId.Value;
                else if (_heldHow == HorseHold.Lead) leader = Roster.Local.BodyId.Value;
            }
        }
    }
}
