using System;
using System.Collections.Generic;
using Net.Wire;
using UnityEngine;

namespace Net.Admin
{
    /// <summary>
    /// Admin command lines over the session (Msg 6): a client sends what its player typed and hears
    /// the answer as an AdminReply record; the world process runs each line through
    /// <see cref="AdminNet"/> with the sender's roles. A host's own lines run in process, and their
    /// answers are told on the next Tick, so a caller holding the sequence hears them.
    /// </summary>
    public static class GmNet
    {
        private static INetHub _hub;
        private static ushort _seq;
        private static readonly BitWriter Out = new BitWriter(256);
        private static readonly Queue<(ushort Seq, string Text)> Pending = new Queue<(ushort, string)>();

        /// <summary>What was typed and answered here, for the console screen.</summary>
        public static readonly UI.Pixel.ConsoleLog Log = new UI.Pixel.ConsoleLog();

        /// <summary>An answer to a line run from here, by its sequence.</summary>
        public static event Action<ushort, string> Answered;

        /// <summary>A session is up that can carry command lines.</summary>
        public static bool Available => _hub != null;

        /// <summary>The roles this machine's own player holds; none without one.</summary>
        public static PlayerRoles LocalRoles => Roster.Local?.Roles ?? PlayerRoles.None;

        public static bool Dev => (LocalRoles & PlayerRoles.Dev) != 0;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _hub = null;
            _seq = 0;
            Pending.Clear();
            Answered = null;
        }

        public static void Start(INetHub hub)
        {
            Stop();
            if (hub == null) return;
            _hub = hub;
            if (hub.IsServer) hub.Register(Msg.Admin, OnCommand);
            else hub.OnRecord(Rec.AdminReply, OnReply);
        }

        public static void Stop()
        {
            if (_hub == null) return;
            if (_hub.IsServer) _hub.Register(Msg.Admin, null);
            else _hub.OnRecord(Rec.AdminReply, null);
            _hub = null;
            Pending.Clear();
        }

        /// <summary>Tells the answers of lines run in process.</summary>
        public static void Tick()
        {
            while (Pending.Count > 0)
            {
                var (seq, text) = Pending.Dequeue();
                Tell(seq, text);
            }
        }

        /// <summary>Sends one command line; its sequence, or 0 when nothing was sent.</summary>
        public static ushort Run(string line)
        {
            if (_hub == null || string.IsNullOrWhiteSpace(line)) return 0;
            if (++_seq == 0) _seq = 1;
            ushort seq = _seq;
            Log.Add(UI.Pixel.ConsoleLog.Kind.Typed, line);
            if (_hub.IsServer)
            {
                var me = Roster.Local;
                string answer = AdminNet.Run(me?.Peer ?? 0, me, line, Time.realtimeSinceStartupAsDouble);
                Pending.Enqueue((seq, answer));
                return seq;
            }
            Out.Reset();
            AdminWire.WriteCommand(Out, seq, line);
            _hub.SendToServer(Channel.Reliable, Out);
            return seq;
        }

        /// <summary>A line from a peer, run with that player's roles; the answer goes back to him alone.</summary>
        private static void OnCommand(ulong from, ref BitReader r)
        {
            if (!AdminWire.TryReadCommand(ref r, out ushort seq, out string line)) return;
            string answer = AdminNet.Run(from, Roster.ByPeer(from), line, Time.realtimeSinceStartupAsDouble);
            var w = _hub.BeginRecord(from, Rec.AdminReply);
            AdminWire.WriteReply(w, seq, answer);
            _hub.EndRecord(from);
        }

        private static void OnReply(uint tick, ref BitReader r)
        {
            if (AdminWire.TryReadReply(ref r, out ushort seq, out string text)) Tell(seq, text);
        }

        private static void Tell(ushort seq, string text)
        {
            if (!string.IsNullOrEmpty(text))
                Log.Add(AdminConsole.RanNothing(text) ? UI.Pixel.ConsoleLog.Kind.Error : UI.Pixel.ConsoleLog.Kind.Reply, text);
            try { Answered?.Invoke(seq, text); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
