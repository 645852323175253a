/*
 * Carries role-play faction commands between players and the host and returns their answers. Calls
 * such as Found, Ask or Letter pack their arguments into a rented writer and pass it to Send. Send
 * either runs the host's own handler directly or sends a request, then turns the result into text
 * for the done callback. FactionWorld serves requests 113 to 119. Events 113 to 117 bring the
 * roll, the player's own standing, notices, the choice prompt and enlisted villagers back into
 * FactionView and the UI. Said and Tell route host messages to one player, handling them locally
 * when that player sits on the host.
 */
using System;
using Core;
using Modes.Brawl;
using Net;
using Net.Wire;
using Player;
using UI.Pixel;
using UnityEngine;

namespace Modes.Rp
{
    public static class FactionNet
    {
        /// <summary>
        /// Letter kinds lead request 118, acts follow the instance id in request 119, and charter
        /// subcommands lead request 113.
        /// </summary>
        public const byte LetterAlliance = 1, LetterEnding = 2, LetterConduct = 3;
        public const byte ActSeal = 1, ActTear = 2;
        public const byte CharterFound = 1, CharterArms = 2;

        public static readonly int[] ConductDays = { 1, 3, 7 };

        /// <summary>
        /// Before the scene load, where the command line already selects its mode: a mode whose
        /// handlers share these ids registers after them and keeps them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void Boot()
        {
            RegisterNet();
            Authority.Changed -= RoleChanged;
            Authority.Changed += RoleChanged;
        }

        /// <summary>
        /// These are kept as fields so Claim can compare by reference. Converting a method group
        /// creates a new delegate each time, and that would never be reference-equal to the
        /// registered one.
        /// </summary>
        static readonly RequestHandler Founding = FactionWorld.OnCharter;

        static readonly NetEventHandler Rolling = OnRoll;

        /// <summary>
        /// Registering again replaces the handlers for these ids, which Claim relies on to take
        /// them back.
        /// </summary>
        public static void RegisterNet()
        {
            Requests.Handle(113, Founding);
            Requests.Handle(114, FactionWorld.OnAsk);
            Requests.Handle(115, FactionWorld.OnAnswer);
            Requests.Handle(116, FactionWorld.OnRank);
            Requests.Handle(117, FactionWorld.OnLeave);
            Requests.Handle(118, FactionWorld.OnWrite);
            Requests.Handle(119, FactionWorld.OnLetter);
            NetEvents.On(113, Rolling, false);
            NetEvents.On(114, OnMine, false);
            NetEvents.On(115, OnSaid, false);
            NetEvents.On(116, OnChoose, false);
            NetEvents.On(117, OnEnlisted, false);
        }

        // Re-registers when the role-play mode is current but its handlers
        // have been replaced.
        internal static void Claim()
        {
            // Only id 113 is checked, as a sign for the whole set. If either handler differs,
            // every id is registered again.
            if (GameModes.Current is not RpMode) return;
            if (!ReferenceEquals(Requests.HandlerFor(113), Founding)
                || !ReferenceEquals(NetEvents.HandlerFor(113), Rolling))
                RegisterNet();
        }

        /// <summary>
        /// Any role change drops the cached view, whatever the new role is.
        /// </summary>
        static void RoleChanged(Role role) { FactionView.Clear(); }

        // ---- The wire ------------------------------------------------

        public static void Found(string name, Arms look, Action<string> done)
        {
            var w = BitWriter.Rent();
            w.U8(CharterFound);
            // A null name goes out empty, with 96 passed as the length limit.
            w.Str8(name ?? "", 96);
            look.Write(w);
            Send(113, w, done);
        }

        public static void Arms(Arms look, Action<string> done)
        {
            var w = BitWriter.Rent();
            w.U8(CharterArms);
            // An empty name keeps the layout the same as Found's, so both subcommands share one
            // shape on the wire.
            w.Str8("", 255);
            look.Write(w);
            Send(113, w, done);
        }

        public static void Ask(string faction, Action<string> done)
        {
            var w = BitWriter.Rent();
            w.Str8(faction ?? "", 255);
            Send(114, w, done);
        }

        public static void Answer(string account, bool yes, Action<string> done)
        {
            var w = BitWriter.Rent();
            w.Str8(account ?? "", 255);
            w.Bool(yes);
            Send(115, w, done);
        }

        public static void SetRank(string account, FactionRank rank, Action<string> done)
        {
            var w = BitWriter.Rent();
            w.Str8(account ?? "", 255);
            w.U8((byte)rank);
            Send(116, w, done);
        }

        public static void Leave(Action<string> done) =>
            Send(117, BitWriter.Rent(), done);

        public static void Write(byte kind, string faction, ulong peer, int days,
            Action<string> done)
        {
            var w = BitWriter.Rent();
            w.U8(kind);
            w.Str8(faction ?? "", 255);
            w.U64(peer);
            // Days must fit one byte: 10 stays 10, -2 becomes 0 and 300 becomes 255.
            w.U8((byte)Mathf.Clamp(days, 0, 255));
            w.Str8(Core.Loc.Language, 255);
            Send(118, w, done);
        }

        public static void Letter(uint instance, byte act, Action<string> done)
        {
            var w = BitWriter.Rent();
            w.VarU(instance);
            w.U8(act);
            w.Str8(Core.Loc.Language, 255);
            Send(119, w, done);
        }

        /// <summary>
        /// done receives the fixed refusal text when offline or denied. Otherwise it gets the
        /// reply's text, or null when the reply carries none.
        /// </summary>
        static void Send(byte req, BitWriter args, Action<string> done)
        {
            if (!Authority.Online) { args.Return(); done?.Invoke("You cannot do that now."); return; }
            // On the deciding machine, the handler reads the args buffer as if it came from the
            // local player's slot. Without a handler or a local slot, the request counts as
            // NotAllowed.
            if (Authority.Decides)
            {
                // The host answers its own request directly.
                var h = Requests.HandlerFor(req);
                var reply = BitWriter.Rent();
                var reader = new BitReader(args.Buffer, 0, args.ByteLength);
                var r = h != null && Roster.Local != null
                    ? h(Roster.Local, ref reader, reply)
                    : Deny.NotAllowed;
                var br = new BitReader(reply.Buffer, 0, reply.ByteLength);
                var text = r == Deny.None ? Reason(ref br) : "You cannot do that now.";
                // Both rented writers go back only after their readers have finished with the
                // buffers.
                args.Return(); reply.Return();
                done?.Invoke(text);
                return;
            }
            Requests.Send(req, args, null, (Deny result, ref BitReader payload) =>
                done?.Invoke(result == Deny.None ? Reason(ref payload) : "You cannot do that now."));
            args.Return();
        }

        /// <summary>
        /// At least 8 bits must remain before a string is read, and an empty string counts as no
        /// text.
        /// </summary>
        static string Reason(ref BitReader r) =>
            r.BitsLeft >= 8 ? r.Str8(255) is { Length: > 0 } s ? s : null : null;

        // ---- Replies -------------------------------------------------

        static void OnRoll(uint tick, ref BitReader r) => FactionView.ReadRoll(ref r);

        static void OnMine(uint tick, ref BitReader r) => FactionView.ReadMine(ref r);

        // Parts starting with "~" are localisation keys.
        static void OnSaid(uint tick, ref BitReader r)
        {
            // Reads what Said writes: the line, a count byte, then that many parts. A part "~rank"
            // becomes the translation of the key "rank", while "north" is kept as written.
            var line = r.Str8(255);
            var n = r.U8();
            var parts = new object[n];
            for (var q = 0; q < n; q++)
            {
                var raw = r.Str8(255);
                parts[q] = raw.StartsWith("~", StringComparison.Ordinal) ? Core.Loc.T(raw.Substring(1)) : raw;
            }
            LoadingScreen.Notice(Core.Loc.F(line, parts));
        }

        static void OnChoose(uint tick, ref BitReader r) => FactionScreen.Offer();

        static void OnEnlisted(uint tick, ref BitReader r) => FactionView.ReadEnlisted(ref r);

        // ---- Speaking ------------------------------------------------

        internal static void TellAll(byte kind, BitWriter w)
        {
            // Besides the broadcast, a host with its own player also gets the event through Tell.
            NetEvents.ToAll(kind, w);
            if (Authority.HasLocalPlayer && Roster.Local != null) Tell(Roster.Local, kind, w);
        }

        internal static void Said(PlayerSlot slot, string line, params string[] parts)
        {
            // Sends the notice as event 115 to one slot. A null slot is ignored.
            if (slot == null) return;
            var w = BitWriter.Rent();
            w.Str8(line, 255);
            w.U8((byte)parts.Length);
            foreach (var p in parts) w.Str8(p ?? "", 255);
            Tell(slot, 115, w);
            w.Return();
        }

        // Delivered locally on the host through the same handler it would
        // use for a remote arrival.
        internal static void Tell(PlayerSlot slot, byte kind, BitWriter w)
        {
            if (slot == null) return;
            // Remote owners get the event over the network. For the local slot, the handler is
            // called at once with tick 0. The writer stays with the caller, who returns it.
            if (!slot.IsLocal) { NetEvents.ToOwner(slot, kind, w); return; }
            var h = NetEvents.HandlerFor(kind);
            var r = new BitReader(w.Buffer, 0, w.ByteLength);
            h?.Invoke(0, ref r);
        }
    }
}
