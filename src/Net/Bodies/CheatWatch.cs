#nullable enable

using System;
using System.Collections.Generic;
using Net.Wire;
using UnityEngine;

namespace Net.Bodies
{
    /// <summary>
    /// What the server keeps on each peer's clock reports and speed corrections, and the kick that acts on it.
    /// </summary>
    public static class CheatWatch
    {
        /// <summary>
        /// Raised with the peer and the detail, just before that peer is kicked.
        /// </summary>
        public static event Action<ulong, string>? Caught;
        public const string SpeedHackReason = "Kicked for a speed hack: your game's clock ran faster than the server's.";
        public const string MovementReason = "Kicked for moving faster or further than your character can.";

        /// <summary>How many speed corrections inside <see cref="KickWindowSeconds"/> earn a kick.</summary>
        public const int KickCorrections = 20;
        /// <summary>How long one correction stays counted, in seconds.</summary>
        public const double KickWindowSeconds = 15;

        /// <summary>One peer's record: its clock measurement, its recent corrections, and the reason it earned.</summary>
        private sealed class Watch
        {
            public readonly ClockWatch Clock = new ClockWatch();
            /// <summary>A ring of correction times - the newest overwrites the oldest.</summary>
            public readonly double[] Corrections = new double[KickCorrections];
            public int Next;
            public string? Reason;
            public string? Detail;
            public bool Kicked;

            /// <summary>
            /// Empty slots stay at negative infinity, so no span can fall inside the window until
            /// 20 corrections are recorded.
            /// </summary>
            public Watch() { for (int i = 0; i < Corrections.Length; i++) Corrections[i] = double.NegativeInfinity; }
        }

        private static readonly Dictionary<ulong, Watch> Peers = new Dictionary<ulong, Watch>();

        /// <summary>Record one clock report from a peer.</summary>
        public static void Clock(ulong peer, ushort clientMs, double serverSeconds)
        {
            var w = Of(peer);
            // Only the first reason earned is kept.
            if (w.Clock.Note(clientMs, serverSeconds) && w.Reason == null)
                Earn(w, SpeedHackReason, $"clock {w.Clock.Rate:0.00}x the server's ({w.Clock.Lead:0.0} s ahead in {w.Clock.LeadOver:0} s)");
        }

        /// <summary>Count one speed correction - <see cref="KickCorrections"/> of them inside <see cref="KickWindowSeconds"/> earn a kick.</summary>
        public static void Corrected(ulong peer, CorrectionReason why, double serverSeconds)
        {
            // Only speed corrections count towards a kick.
            if (why != CorrectionReason.Speed) return;
            var w = Of(peer);
            w.Corrections[w.Next] = serverSeconds;
            w.Next = (w.Next + 1) % KickCorrections;
            // After the write, Next points at the oldest slot. With the oldest at 100 s and the
            // newest at 110 s the span is 10 s, under 15, and a kick is earned; with the oldest at
            // 94 s the span is 16 s and nothing happens.
            if (w.Reason != null || serverSeconds - w.Corrections[w.Next] > KickWindowSeconds) return;
            Earn(w, MovementReason, $"{KickCorrections} corrections in {serverSeconds - w.Corrections[w.Next]:0.0} s, the last for {why}");
        }

        /// <summary>Has this peer's clock looked suspect or fast, or has it earned a kick?</summary>
        public static bool Holds(ulong peer)
            => Peers.TryGetValue(peer, out var w) && (w.Clock.Suspect || w.Clock.Fast || w.Reason != null);

        /// <summary>On the server, kick a peer that has earned it - once.</summary>
        public static void KickIfCaught(ulong peer)
        {
            // Kicked makes this a one-time action per record.
            if (!Peers.TryGetValue(peer, out var w) || w.Reason == null || w.Kicked) return;
            var hub = NetHub.Impl;
            // Only a server can kick; elsewhere the record stays and can still be acted on later.
            if (hub == null || !hub.IsServer) return;

            // Set before the event and the kick, so a call made from inside either one does not
            // kick twice.
            w.Kicked = true;
            string who = Roster.ByPeer(peer)?.Name ?? "?";
            Debug.LogWarning($"[Cheat] {who} (peer {peer}) kicked: {w.Detail}");
            // Earn always sets both, so Detail is set whenever Reason is.
            Caught?.Invoke(peer, w.Detail!);
            hub.Kick(peer, w.Reason!);
        }

        /// <summary>Drop a peer's record.</summary>
        public static void Forget(ulong peer) => Peers.Remove(peer);

        /// <summary>Drop every record.</summary>
        public static void Clear() => Peers.Clear();

        /// <summary>Record why a peer is to be kicked.</summary>
        private static void Earn(Watch w, string reason, string detail)
        {
            w.Reason = reason;
            w.Detail = detail;
        }

        private static Watch Of(ulong peer)
        {
            // Records are created on first use, so any peer's report starts one.
            if (!Peers.TryGetValue(peer, out var w)) Peers[peer] = w = new Watch();
            return w;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { Peers.Clear(); Caught = null; }
    }
}
