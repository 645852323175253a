using System;
using System.Collections.Generic;
using Modes;
using Net;
using Net.Session;
using Net.Wire;
using UnityEngine;

namespace Net.Chat
{
    /// <summary>
    /// The authority's end of chat. It validates what someone may say where,
    /// who hears it, and who the roster tells about. A line that passes is
    /// given who sent it written into it and routed to its listeners; a line
    /// that does not is refused to its sender alone.
    ///
    /// It is not a <see cref="Modes.GameMode"/>: it keeps its own state for
    /// the lifetime of a world and is told when to attach and when to detach.
    /// </summary>
    public sealed class ChatServer
    {
        public const string TooFastReason = "You are speaking too fast.";
        public const string MutedReason   = "You are muted for {1} more minutes.";
        public const string OocOffReason  = "Out-of-character chat is off here.";
        public const string NotStaffReason = "Only staff can give notices.";
        public const string SelfReason     = "That is you.";

        public const string JoinedText   = "{0} joined.";
        public const string LeftText     = "{0} left.";
        public const string KickedText   = "{0} was sent away.";
        public const string BannedText   = "{0} was banned.";
        public const string LostText     = "{0} lost the connection.";

        /// <summary>
        /// How often the authority looks at who is connected and re-sends the
        /// roster when that changed.
        /// </summary>
        public const double RosterEvery = 2.0;

        /// <summary>
        /// The authority's live server, or null while none is attached.
        /// </summary>
        public static ChatServer Current { get; private set; }

        private readonly INetHub _hub;
        private readonly IChatWorld _world;
        private readonly ChatThrottle _pace = new();
        private readonly ChatThrottle _asks = new() { Burst = 3, Every = 0.5 };
        private readonly ChatThrottle _writes = new() { Burst = 4, Every = 0.5 };
        private readonly Dictionary<string, double> _mutes = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<PlayerSlot, LeaveReason> _leaving = new();
        private readonly List<Person> _people = new();

        /// <summary>
        /// Who is writing right now, by peer. A peer that leaves is removed
        /// when the roster reports it gone.
        /// </summary>
        private readonly HashSet<ulong> _typing = new();
        private double _nextRoster;

        /// <summary>
        /// Hash of the last roster the room was told about, so an unchanged
        /// list is not sent again.
        /// </summary>
        private ulong _rosterHash;
        private bool _attached;

        /// <summary>
        /// Whether out-of-character chat is accepted in this room.
        /// </summary>
        public bool OocAllowed = true;

        /// <summary>How a slot is named, injectable so the chat layer need not reach into gameplay.</summary>
        public Func<PlayerSlot, string> NameOf = static s => CharacterName.Of(s) is { Length: > 0 } n ? n : "?";

        public ChatServer(INetHub hub, IChatWorld world)
        {
            // Both are required, since every routing path goes through the hub or the world.
            _hub = hub ?? throw new ArgumentNullException(nameof(hub));
            _world = world ?? throw new ArgumentNullException(nameof(world));
        }

        /// <summary>
        /// Every line routed, after it has been delivered, for the console to
        /// mirror into its log.
        /// </summary>
        public event Action<ChatLine> Said;

        // ─── lifecycle ─────────────────────────────────────────────────────

        public void Attach()
        {
            // The flag makes Attach and Detach idempotent. Attaching twice would otherwise
            // subscribe the roster handlers twice.
            if (_attached) return;
            _attached = true;
            Current = this;
            // OnChat handles records under 7, the tag WriteSay leads with. Detach registers null
            // under the same tag.
            _hub.Register(7, OnChat);
            Roster.Joined += OnJoined;
            Roster.Left += OnLeft;
            // Taken now, so the first Tick resends only if something changed since attaching.
            _rosterHash = RosterHash();

            // Local players already in the room get the roster at once.
            foreach (var p in Players)
                if (p.IsLocal) SendPeople(p);
        }

        public void Detach()
        {
            if (!_attached) return;
            _attached = false;
            // Cleared only if it still points here, so detaching an older server does not unset a
            // newer one.
            if (ReferenceEquals(Current, this)) Current = null;
            _hub.Register(7, null);
            Roster.Joined -= OnJoined;
            Roster.Left -= OnLeft;
            _leaving.Clear();
        }

        /// <summary>
        /// Called once a frame. Every <see cref="RosterEvery"/> seconds the
        /// roster is checked and re-sent to everyone if it changed.
        /// </summary>
        public void Tick()
        {
            var now = _world.Now;
            // _nextRoster starts at zero, so the first Tick after Attach checks at once.
            if (now < _nextRoster) return;
            _nextRoster = now + RosterEvery;
            var hash = RosterHash();
            if (hash == _rosterHash) return;
            _rosterHash = hash;
            foreach (var p in Players) SendPeople(p);
        }

        // ─── saying things ─────────────────────────────────────────────────

        /// <summary>
        /// Validate one line from <paramref name="from"/> and route it, returning
        /// whether it was accepted. Refusals are told to the sender quietly,
        /// with what was refused kept off everyone else's screen.
        /// </summary>
        /// <param name="to">For <see cref="ChatChannel.Whisper"/>, who it is addressed
        /// to, matched exactly as <see cref="Addressee.TryFind"/> matches it.</param>
        public bool Say(PlayerSlot from, ChatChannel channel, string text, string to = null)
        {
            if (from == null) return false;

            // Clean first: a line that is only control characters is silence
            // and is dropped without being paced.
            var clean = ChatRules.Clean(text);
            // Sendable is checked here as well as in OnChat, because server code can call Say
            // directly.
            if (clean.Length == 0 || !ChatRules.Sendable(channel)) return false;

            // With chat off the line is dropped without telling the sender, and no token is spent.
            if (!_world.ChatAllowed) return false;

            var now = _world.Now;

            // Notices are the staff speaking as themselves, and only staff may.
            if (channel == ChatChannel.Notice && !IsStaff(from.Roles))
                return Refuse(from, NotStaffReason);

            // Silence is asked about first: a muted player learns that they
            // are muted and for how many minutes.
            if (MutedFor(from, now) is var left and > 0)
                return Refuse(from, MutedReason, null, Math.Max(1, (int)Math.Ceiling(left / 60.0)).ToString());

            // Pacing comes after the staff and mute checks, so a refused notice or a muted line
            // spends no token. The out-of-character refusal below comes after it and does spend
            // one.
            if (!_pace.Take(from.Peer, now)) return Refuse(from, TooFastReason);

            if (channel == ChatChannel.Ooc && !OocAllowed) return Refuse(from, OocOffReason);

            var line = new ChatLine
            {
                Channel  = channel,
                FromPeer = from.Peer,
                BodyId   = from.BodyId.Value,
                From     = NameOf(from),
                Text     = clean,
                Flags    = channel == ChatChannel.Notice ? LineFlags.Staff : LineFlags.None,
            };

            switch (channel)
            {
                case ChatChannel.Whisper:
                    if (!Addressee.TryFind(Players, to, NameOf, out var target, out var miss))
                        return Refuse(from, miss.Template, miss.A0, miss.A1);
                    // Compared by reference, so whispering your own name is refused only after the
                    // lookup has found you.
                    if (ReferenceEquals(target, from)) return Refuse(from, SelfReason);

                    line.To = NameOf(target);
                    // The addressee gets the line first, then the sender gets their own copy
                    // flagged Mine.
                    Deliver(target, line, LineFlags.ToYou);
                    Deliver(from,   line, LineFlags.Mine);
                    break;

                case ChatChannel.Say:
                case ChatChannel.Shout:
                case ChatChannel.Me:
                {
                    var range = ChatRules.RangeOf(channel);
                    var heard = false;
                    // A speaker with no position reaches nobody but themselves, and is then
                    // flagged Unheard.
                    if (_world.TryPosition(from, out var at))
                        foreach (var p in Players)
                        {
                            if (ReferenceEquals(p, from)) continue;
                            if (!_world.TryPosition(p, out var there)) continue;
                            // Squared distances avoid a square root. With a range of 10, anyone
                            // within 100 squared units hears.
                            if ((there - at).sqrMagnitude > range * range) continue;
                            Deliver(p, line, LineFlags.None);
                            heard = true;
                        }
                    // The speaker always sees their own words, flagged as
                    // unheard when nobody was in range.
                    Deliver(from, line, LineFlags.Mine | (heard ? LineFlags.None : LineFlags.Unheard));
                    break;
                }

                default:
                    // Every other channel reaches every player on the server,
                    // regardless of where they stand.
                    foreach (var p in Players)
                        Deliver(p, line, ReferenceEquals(p, from) ? LineFlags.Mine : LineFlags.None);
                    break;
            }

            _world.Log($"[chat] {channel} {line.From}{(line.To != null ? " -> " + line.To : "")}: {clean}");

            // Mirrored after everyone who can hear it has received it.
            Raise(line);
            return true;
        }

        /// <summary>
        /// The server's own line to everyone. Host and admin console commands
        /// go through here rather than <see cref="Say"/>, since they have no
        /// <see cref="PlayerSlot"/>.
        /// </summary>
        public void Notice(string fromName, string text)
        {
            var clean = ChatRules.Clean(text);
            if (clean.Length == 0) return;
            var line = new ChatLine
            {
                Channel  = ChatChannel.Notice,
                Flags    = LineFlags.Staff,
                FromPeer = 0,
                From     = fromName ?? "",
                Text     = clean,
            };
            // Everyone gets the notice, with no Mine flag, since the server has no slot among
            // them.
            foreach (var p in Players) Deliver(p, line, LineFlags.None);
            _world.Log($"[chat] Notice {line.From}: {clean}");
            Raise(line);
        }

        /// <summary>
        /// A staff line only <paramref name="to"/> sees, spoken by somebody
        /// with no slot of their own.
        ///
        /// <paramref name="fromPeer"/> is the sender's own connection id, or
        /// zero where there is none.
        /// </summary>
        public void Private(string fromName, PlayerSlot to, string text, ulong fromPeer = 0)
        {
            var clean = ChatRules.Clean(text);
            if (to == null || clean.Length == 0) return;
            var line = new ChatLine
            {
                Channel  = ChatChannel.Whisper,
                Flags    = LineFlags.Staff,
                FromPeer = fromPeer,
                From     = fromName ?? "",
                To       = NameOf(to),
                Text     = clean,
            };
            // Only the addressee gets the line, because the sender has no slot to echo to.
            Deliver(to, line, LineFlags.ToYou);
            _world.Log($"[chat] Staff {line.From} -> {line.To}: {clean}");
            Raise(line);
        }

        /// <summary>
        /// Tell one player in the server's voice, to their own screen and
        /// nobody else's. <paramref name="template"/> is the message text;
        /// <paramref name="a0"/> and <paramref name="a1"/> are its words.
        /// </summary>
        public void Tell(PlayerSlot to, string template, string a0 = null, string a1 = null)
        {
            if (to == null || string.IsNullOrEmpty(template)) return;
            // The template travels unformatted in Text, with its words carried in From and To.
            Deliver(to, new ChatLine
            {
                Channel  = ChatChannel.System,
                FromPeer = 0,
                From     = a0 ?? "",
                To       = a1,
                Text     = template,
            }, LineFlags.None);
        }

        /// <summary>
        /// Tell every player except <paramref name="except"/> something, in
        /// the server's own voice. <paramref name="a0"/> gets substituted into
        /// every copy of <paramref name="template"/>.
        /// </summary>
        public void TellAll(string template, string a0 = null, PlayerSlot except = null)
        {
            foreach (var p in Players)
                if (!ReferenceEquals(p, except)) Tell(p, template, a0);
        }

        /// <summary>
        /// Keep a player from speaking for <paramref name="minutes"/> of room
        /// time. Zero or less lifts it. The clock is the room's own.
        /// </summary>
        public void Mute(PlayerSlot who, double minutes)
        {
            // Mutes are keyed by account, ignoring case, so they outlast a reconnect. A slot with
            // no account cannot be muted. For example, 5 minutes at room time 100 ends at 400.
            if (who == null || string.IsNullOrEmpty(who.Account)) return;
            if (minutes <= 0) _mutes.Remove(who.Account);
            else _mutes[who.Account] = _world.Now + minutes * 60.0;
        }

        /// <summary>
        /// What remains of <paramref name="who"/>'s mute at <paramref name="now"/>, or
        /// zero. Expired records are dropped here rather than swept.
        /// </summary>
        public double MutedFor(PlayerSlot who, double now)
        {
            if (who == null || string.IsNullOrEmpty(who.Account)) return 0;
            if (!_mutes.TryGetValue(who.Account, out var until)) return 0;
            if (until > now) return until - now;
            // Expired, so the record is removed here and the table keeps no finished mutes.
            _mutes.Remove(who.Account);
            return 0;
        }

        /// <summary>
        /// Note why <paramref name="slot"/> is about to leave, so its
        /// <see cref="Roster.Left"/> can say something true rather than the
        /// same thing every time. The connection is still reported by the
        /// caller afterwards; this only changes what the room is told.
        /// </summary>
        public void NoteLeaving(PlayerSlot slot, LeaveReason why)
        {
            if (slot != null) _leaving[slot] = why;
        }

        // ─── roster ────────────────────────────────────────────────────────

        /// <summary>
        /// Send <paramref name="to"/> the room's list, their own line included,
        /// as they may see it.
        /// </summary>
        public void SendPeople(PlayerSlot to)
        {
            if (to == null) return;
            // The shared buffer is reused on every call. Both consumers below are done with it
            // before returning: the inbox copies each row through SetAll, and the wire writes each
            // row at once.
            _people.Clear();
            foreach (var p in Players) _people.Add(PersonFor(p, to));

            if (to.IsLocal)
            {
                _world.LocalInbox?.People.SetAll(_people);
                return;
            }

            ChatWire.WritePeople(_hub.BeginRecord(to.Peer, 11), _people);
            _hub.EndRecord(to.Peer);
        }

        /// <summary>
        /// One row as <paramref name="viewer"/> may see it. A stranger's
        /// account is not theirs to read: a login is as identifying as a
        /// character name. Staff see the real row, because moderating without
        /// knowing who someone is is guessing.
        /// </summary>
        public Person PersonFor(PlayerSlot p, PlayerSlot viewer)
        {
            var self = ReferenceEquals(p, viewer);
            return new Person
            {
                Peer    = p.Peer,
                Name    = NameOf(p),
                Account = self || IsStaff(viewer.Roles) ? p.Account ?? "" : "",
                Roles   = p.Roles,
                RttMs   = p.IsLocal ? 0 : (int)Math.Round(Math.Max(0, p.RttMs)),
                You     = self,

                // How someone looks, rather than only how they are named.
                // Level, banner and rank come from the current mode and fall
                // to nothing where it keeps none.
                SteamId = SteamNames.IdOf(p.Account),
                Level   = LevelOf(p),
                Banner  = BannerOf(p),
                Rank    = RankOf(p),
            };
        }

        private void OnJoined(PlayerSlot slot)
        {
            if (slot == null) return;

            // The new arrival gets the whole list, them included; everyone
            // already here learns of one row and appends it locally rather
            // than being sent the whole thing on every knock.
            SendPeople(slot);
            TellWriting(slot);
            foreach (var p in Players)
            {
                if (ReferenceEquals(p, slot)) continue;
                // Built once per viewer, since what a row shows depends on who reads it.
                var row = PersonFor(slot, p);
                if (p.IsLocal) _world.LocalInbox?.People.Upsert(row);
                else
                {
                    ChatWire.WriteJoined(_hub.BeginRecord(p.Peer, 11), row);
                    _hub.EndRecord(p.Peer);
                }
            }

            // The arrival is left out of their own join notice.
            if (_world.ChatAllowed) TellAll(JoinedText, NameOf(slot), slot);
            // Taken after the join deltas, so the next Tick does not send every player the whole
            // list again.
            _rosterHash = RosterHash();
        }

        private void OnLeft(PlayerSlot slot)
        {
            if (slot == null) return;
            // The typing mark and all three throttle records are dropped by peer. A peer id reused
            // by a later connection therefore starts with a fresh budget and no stale typing mark.
            _typing.Remove(slot.Peer);
            _world.LocalInbox?.Typing.Remove(slot.Peer);
            // With nothing noted, a departure counts as Quit and the room hears LeftText. The note
            // is consumed either way.
            var why = _leaving.TryGetValue(slot, out var saw) ? saw : LeaveReason.Quit;
            _leaving.Remove(slot);
            _pace.Forget(slot.Peer);
            _asks.Forget(slot.Peer);
            _writes.Forget(slot.Peer);

            foreach (var p in Players)
            {
                if (ReferenceEquals(p, slot)) continue;
                if (p.IsLocal) _world.LocalInbox?.People.Remove(slot.Peer);
                else
                {
                    ChatWire.WriteLeft(_hub.BeginRecord(p.Peer, 11), slot.Peer);
                    _hub.EndRecord(p.Peer);
                }
            }

            // The room is told why they left, as noted by whoever let them go;
            // a shutdown says nothing.
            string line = null;
            switch (why)
            {
                case LeaveReason.Kicked: line = KickedText; break;
                case LeaveReason.Banned: line = BannedText; break;
                case LeaveReason.Timeout: line = LostText; break;
                case LeaveReason.Shutdown: break;

                default: line = LeftText; break;
            }
            if (line != null && _world.ChatAllowed) TellAll(line, NameOf(slot), slot);
            // Refreshing the hash here means the next Tick sees no change, so it does not resend a
            // whole roster the deltas above already covered.
            _rosterHash = RosterHash();
        }

        // ─── incoming ──────────────────────────────────────────────────────

        private void OnChat(ulong from, ref BitReader r)
        {
            ChatWire.ReadSay(ref r, out var channel, out var text, out var to);
            // The packet is read in full before the sender is looked up. A peer with no remote
            // slot is dropped silently.
            var slot = SlotOf(from);
            if (slot == null) return;

            // Typing is not speech, so it is not paced as speech and not routed
            // anywhere: it is told to the room, and the words it comes with
            // are only read as on or off.
            if (channel == ChatChannel.Typing)
            {
                // Only the exact text "1" turns typing on. Anything else, empty included, turns it
                // off.
                SetTyping(slot, text == "1");
                return;
            }

            if (channel == ChatChannel.AskPeople)
            {
                // Asking is paced, but never refused loudly: a client that
                // asks too often simply hears nothing.
                if (_asks.Take(from, _world.Now)) SendPeople(slot);
                return;
            }

            if (!ChatRules.Sendable(channel))
            {
                _world.Log($"[chat] {slot} sent on channel {(byte)channel}; dropped");
                return;
            }
            Say(slot, channel, text, to);
        }

        /// <summary>
        /// Tell the room <paramref name="who"/> is writing, or has stopped.
        /// A local player's inbox is updated on the spot without the wire.
        ///
        /// Asking again while already writing, or to stop when nothing was
        /// said, tells nobody anything.
        /// </summary>
        public void SetTyping(PlayerSlot who, bool on)
        {
            if (who == null) return;
            if (on)
            {
                // Starting needs chat allowed, typing not already on, and a token from the writing
                // throttle. Stopping is never paced, so a stop always goes through when typing was
                // on.
                if (!_world.ChatAllowed || _typing.Contains(who.Peer)) return;
                if (!_writes.Take(who.Peer, _world.Now)) return;
                _typing.Add(who.Peer);
            }
            else if (!_typing.Remove(who.Peer))
                return;

            // Sent to every player, the writer included.
            foreach (var p in Players)
                TellTyping(p, who.Peer, on, who.BodyId.Value);
        }

        /// <summary>Tell a new arrival who is already writing, since they could not have been told when it happened.</summary>
        private void TellWriting(PlayerSlot to)
        {
            foreach (var p in Players)
                if (!ReferenceEquals(p, to) && _typing.Contains(p.Peer))
                    TellTyping(to, p.Peer, true, p.BodyId.Value);
        }

        private void TellTyping(PlayerSlot to, ulong peer, bool on, uint body)
        {
            if (to.IsLocal)
            {
                var inbox = _world.LocalInbox;
                if (inbox == null) return;
                if (on) inbox.Typing[peer] = body;
                else inbox.Typing.Remove(peer);
                return;
            }

            ChatWire.WriteTyping(_hub.BeginRecord(to.Peer, 11), peer, on, body);
            _hub.EndRecord(to.Peer);
        }

        /// <summary>
        /// Answer a client that asks for the list, paced so that asking too
        /// often gets no answer.
        /// </summary>
        public void AskPeople(PlayerSlot who)
        {
            if (who != null && _asks.Take(who.Peer, _world.Now)) SendPeople(who);
        }

        private PlayerSlot SlotOf(ulong peer)
        {
            foreach (var p in Players)
                if (p.Peer == peer && !p.IsLocal) return p;
            return null;
        }

        /// <summary>
        /// A null list reads as empty, so every loop here tolerates a world with no players yet.
        /// </summary>
        public IReadOnlyList<PlayerSlot> Players => _world.Players ?? Array.Empty<PlayerSlot>();

        private void Deliver(PlayerSlot to, ChatLine line, LineFlags extra)
        {
            // ChatLine is a struct passed by value, so this OR changes only this recipient's copy.
            // A ToYou or Mine flag never carries over to the next Deliver of the same line.
            line.Flags |= extra;
            if (to.IsLocal) { _world.LocalInbox?.Hear(line); return; }
            ChatWire.WriteLine(_hub.BeginRecord(to.Peer, 11), line);
            _hub.EndRecord(to.Peer);
        }

        /// <summary>Answer a sender in the server's own voice, and say nothing to anyone else.</summary>
        private bool Refuse(PlayerSlot to, string why, string a0 = null, string a1 = null)
        {
            Tell(to, why, a0, a1);
            return false;
        }

        /// <summary>
        /// Mirror a routed line to whoever is listening. A listener that
        /// throws is logged, so it cannot break the routing that called it.
        /// </summary>
        private void Raise(in ChatLine line)
        {
            try { Said?.Invoke(line); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Same role mask as Person.Staff, so the two must change together.
        /// </summary>
        public static bool IsStaff(PlayerRoles roles) =>
            (roles & (PlayerRoles.Helper | PlayerRoles.Gm | PlayerRoles.Admin | PlayerRoles.Dev)) != PlayerRoles.None;

        /// <summary>
        /// What the Brawl learned about <paramref name="p"/>, or <c>0</c> where
        /// the current mode keeps none.
        /// </summary>
        private static int LevelOf(PlayerSlot p) =>
            GameModes.Current is Modes.Brawl.BrawlMode ? Modes.Brawl.Progression.LevelOf(p) : 0;

        private static int BannerOf(PlayerSlot p) =>
            GameModes.Current is Modes.Brawl.BrawlMode ? Modes.Brawl.Banners.Shown(p) : 0;

        /// <summary>
        /// The rank <paramref name="p"/> has won, or <c>-1</c> where the
        /// current mode keeps none.
        /// </summary>
        private static int RankOf(PlayerSlot p) =>
            GameModes.Current is Modes.Brawl.BrawlMode ? Modes.Brawl.Progression.RankOf(p) : -1;

        /// <summary>
        /// Everything the roster says about each row, folded into one
        /// FNV-1a hash so an unchanged roster is not sent again.
        /// </summary>
        private ulong RosterHash()
        {
            unchecked
            {
                // These are the standard 64-bit FNV-1a offset basis and prime, and unchecked lets
                // each multiply wrap.
                ulong h = 0xCBF29CE484222325UL;
                // Only the fields folded below decide whether a Tick resends. RttMs and Account
                // are not folded, so a change in ping or login alone never resends the roster.
                foreach (var p in Players)
                {
                    h = (h ^ p.Peer) * 0x100000001B3UL;
                    // Only the low byte of Roles is folded, the same byte WritePerson sends.
                    h = (h ^ (byte)p.Roles) * 0x100000001B3UL;
                    h = (h ^ Fnv.Hash64(NameOf(p) ?? "")) * 0x100000001B3UL;
                    h = (h ^ (ulong)LevelOf(p)) * 0x100000001B3UL;

                    // Folded in rather than only carried, so a changed banner
                    // or rank re-sends the roster by itself.
                    h = (h ^ (ulong)BannerOf(p)) * 0x100000001B3UL;
                    // Shifted by one as on the wire, so "no rank" (-1) folds in as zero.
                    h = (h ^ (ulong)(RankOf(p) + 1)) * 0x100000001B3UL;
                }
                return h;
            }
        }
    }

    /// <summary>
    /// One line as the authority routed it, kept for the receiving client's
    /// inbox. <see cref="FromPeer"/> is the sender's connection id, or zero
    /// for the server's own voice.
    /// </summary>
    public struct ChatLine
    {
        public ChatChannel Channel;
        public LineFlags   Flags;
        public ulong       FromPeer;
        public uint        BodyId;
        public string      From;
        public string      To;
        public string      Text;

        public override string ToString() =>
            $"{Channel} {From}{(string.IsNullOrEmpty(To) ? "" : " -> " + To)}: {Text}";
    }

    /// <summary>
    /// One row as the authority describes a player, after what they may see
    /// has been decided.
    ///
    /// <see cref="Account"/> is the stable id, sent only to the row's own
    /// client and to staff.
    /// </summary>
    public struct Person
    {
        public ulong       Peer;
        public string      Name;
        public string      Account;
        public PlayerRoles Roles;
        public int         RttMs;
        public bool        You;

        /// <summary>
        /// The account's Steam id, or <c>0</c>.
        /// </summary>
        public ulong SteamId;

        public int Level;

        /// <summary>
        /// The banner someone has chosen to show, or <c>0</c>.
        /// </summary>
        public int Banner;

        /// <summary>
        /// The rank someone has won, or <c>-1</c> where the room keeps none.
        /// </summary>
        public int Rank;

        /// <summary>Whether the row holds any staff role.</summary>
        public bool Staff =>
            (Roles & (PlayerRoles.Helper | PlayerRoles.Gm | PlayerRoles.Admin | PlayerRoles.Dev)) != PlayerRoles.None;

        public override string ToString() =>
            $"{Name} ({Peer}{(You ? ", you" : "")})";
    }

    /// <summary>
    /// How chat is said across the wire. Every name and the whole line are
    /// length-prefixed and capped, so a packet cannot be made to claim
    /// megabytes.
    /// </summary>
    public static class ChatWire
    {
        public const ulong Nobody = 0UL;

        public const int MaxNameBytes = 64;
        public const int MaxTextBytes = 255;
        public const int MaxPeople    = 512;

        public static void WriteSay(BitWriter w, ChatChannel channel, string text, string to = null)
        {
            w.U8(7);
            w.U8((byte)channel);
            w.Str8(text, MaxTextBytes);
            if (channel == ChatChannel.Whisper) w.Str8(to ?? "", MaxNameBytes);
        }

        public static void ReadSay(ref BitReader r, out ChatChannel channel, out string text, out string to)
        {
            channel = (ChatChannel)r.U8();
            text    = r.Str8(MaxTextBytes);
            // A whisper with fewer than 8 bits left reads its addressee as null rather than
            // failing the read.
            to      = channel == ChatChannel.Whisper && r.BitsLeft >= 8 ? r.Str8(MaxNameBytes) : null;
        }

        public static void WriteLine(BitWriter w, in ChatLine line)
        {
            w.U8(1);
            w.U8((byte)line.Channel);
            w.U8((byte)line.Flags);
            w.U64(line.FromPeer);
            w.U32(line.BodyId);
            w.Str8(line.From, MaxNameBytes);
            w.Str8(line.To, MaxNameBytes);
            w.Str8(line.Text, MaxTextBytes);
        }

        public static ChatLine ReadLine(ref BitReader r) => new ChatLine
        {
            Channel  = (ChatChannel)r.U8(),
            Flags    = (LineFlags)r.U8(),
            FromPeer = r.U64(),
            BodyId   = r.U32(),
            From     = r.Str8(MaxNameBytes),
            To       = r.Str8(MaxNameBytes),
            Text     = r.Str8(MaxTextBytes),
        };

        public static void WritePerson(BitWriter w, in Person p)
        {
            w.U64(p.Peer);
            w.Str8(p.Name, MaxNameBytes);
            w.Str8(p.Account, MaxNameBytes);
            w.U8((byte)p.Roles);
            // Clamped to fit a U16, so a 70000 ms ping arrives as 65535 and a negative one as 0.
            w.U16((ushort)Math.Max(0, Math.Min(65535, p.RttMs)));
            w.U8((byte)(p.You ? 1 : 0));

            w.U64(p.SteamId);
            // Levels above 65535 arrive as 65535.
            w.U16((ushort)Math.Max(0, Math.Min(65535, p.Level)));
            // Banner and rank are each clamped to one byte. A banner above 255 arrives as 255.
            // Rank can carry -1..254: -1 is sent as 0 and read back by ReadPerson as 0 - 1 = -1.
            w.U8((byte)Math.Max(0, Math.Min(MaxTextBytes, p.Banner)));

            // Rank plus one, so the -1 for "none" still fits a single byte.
            w.U8((byte)Math.Max(0, Math.Min(MaxTextBytes, p.Rank + 1)));
        }

        public static Person ReadPerson(ref BitReader r) => new Person
        {
            Peer    = r.U64(),
            Name    = r.Str8(MaxNameBytes),
            Account = r.Str8(MaxNameBytes),
            Roles   = (PlayerRoles)r.U8(),
            RttMs   = r.U16(),
            You     = (r.U8() & 1) != 0,
            SteamId = r.U64(),
            Level   = r.U16(),
            Banner  = r.U8(),
            Rank    = r.U8() - 1,
        };

        public static void WritePeople(BitWriter w, IReadOnlyList<Person> people)
        {
            w.U8(2);
            // Rows past MaxPeople are not sent. This keeps the count within the cap ReadPeople
            // enforces, so the reader never throws the whole list out.
            var n = Math.Min(people.Count, MaxPeople);
            w.VarU((uint)n);
            for (int i = 0; i < n; i++) WritePerson(w, people[i]);
        }

        /// <summary>
        /// Read a roster into <paramref name="into"/> (cleared first, since a
        /// list is an answer rather than an addition).
        /// </summary>
        public static void ReadPeople(ref BitReader r, List<Person> into)
        {
            into.Clear();
            var n = r.VarU();
            // The count is checked before any row is read, so an oversized claim fails at once
            // instead of partway through reading rows.
            if (n > MaxPeople) throw new WireException($"{n} people in one list");
            for (int i = 0; i < n; i++) into.Add(ReadPerson(ref r));
        }

        public static void WriteJoined(BitWriter w, in Person p)
        {
            w.U8(3);
            WritePerson(w, p);
        }

        public static void WriteLeft(BitWriter w, ulong peer)
        {
            w.U8(4);
            w.U64(peer);
        }

        public static void WriteTyping(BitWriter w, ulong peer, bool on, uint bodyId)
        {
            w.U8(5);
            w.U64(peer);
            w.U8((byte)(on ? 1 : 0));
            w.U32(bodyId);
        }
    }

    /// <summary>
    /// The roster a client has been told, kept current against the server's
    /// deltas and never asked of anyone.
    /// </summary>
    public sealed class PeopleBook
    {
        private readonly List<Person> _all = new();
        public IReadOnlyList<Person> All => _all;
        public int Count => _all.Count;

        /// <summary>Advances on every change, so presenters can check one number.</summary>
        public int Version { get; private set; }

        public bool TryYou(out Person you)
        {
            // The first You row wins. PersonFor sets You only on the viewer's own row.
            foreach (var p in _all) if (p.You) { you = p; return true; }
            you = default;
            return false;
        }

        /// <summary>
        /// The row for <paramref name="peer"/>. Rows are matched by peer, so a
        /// row can be found without knowing anyone's login.
        /// </summary>
        public bool TryGet(ulong peer, out Person person)
        {
            foreach (var p in _all) if (p.Peer == peer) { person = p; return true; }
            person = default;
            return false;
        }

        /// <summary>Replace the list without moving the version twice.</summary>
        public void SetAll(IReadOnlyList<Person> people)
        {
            _all.Clear();
            // Put deduplicates by peer, so a list that repeats a peer keeps its last row.
            if (people != null) foreach (var p in people) Put(p);
            Sort();
            Version++;
        }

        /// <summary>Add or refresh one row, which is what every join and changed state is.</summary>
        public void Upsert(in Person person)
        {
            Put(person);
            Sort();
            Version++;
        }

        /// <returns>Whether anyone was actually removed.</returns>
        public bool Remove(ulong peer)
        {
            var i = _all.FindIndex(p => p.Peer == peer);
            if (i < 0) return false;
            // Removing keeps the remaining rows in order, so no re-sort is needed.
            _all.RemoveAt(i);
            Version++;
            return true;
        }

        public void Clear()
        {
            // Clearing an empty book leaves Version alone, so presenters see no change.
            if (_all.Count == 0) return;
            _all.Clear();
            Version++;
        }

        private void Put(in Person person)
        {
            var peer = person.Peer;
            var i = _all.FindIndex(p => p.Peer == peer);
            if (i >= 0) _all[i] = person;
            else _all.Add(person);
        }

        /// <summary>
        /// Alphabetical, with the peer id after it, so the order does not
        /// depend on the order the server sent the rows in.
        /// </summary>
        private void Sort() => _all.Sort((a, b) =>
        {
            // Names are compared ordinally, ignoring case, so the order does not follow the
            // culture. Equal names fall back to the peer id, so no two rows tie.
            int c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : a.Peer.CompareTo(b.Peer);
        });
    }
}
