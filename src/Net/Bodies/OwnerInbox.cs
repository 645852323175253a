/*
 * On the server, receives client owner-state messages registered under id 3, limits each peer's
 * rate, and hands each body's pose to the FollowDriver that the sending peer owns. Listen binds to
 * the current hub once and moves the per-peer Gate and CheatWatch cleanup away from any previous
 * hub. Handle decodes into one shared packet, gives the client clock to CheatWatch, routes the
 * bodies, runs piggybacked requests of the kinds allowed through Rides, raises Received, and then
 * asks CheatWatch whether to kick the peer.
 */
using System;
using System.Collections.Generic;
using Core;
using Net.Replication;
using Net.Wire;
using UnityEngine;
namespace Net.Bodies
{
    public static class OwnerInbox
    {
        /// <summary>
        /// One packet is reused for every message, so Received listeners see contents that the next
        /// message overwrites.
        /// </summary>
        private static readonly OwnerStatePacket Packet = new OwnerStatePacket();
        private static readonly UplinkGate Gate = new UplinkGate();
        private static INetHub _listening;
        // Request kinds allowed to ride the uplink.
        private static readonly HashSet<byte> RiderKinds = new HashSet<byte>();
        /// <summary>
        /// Reply buffer handed to rider handlers; it is reset before each handler runs, and this
        /// class sends its contents nowhere.
        /// </summary>
        private static readonly BitWriter RiderReply = new BitWriter(64);

        public static void Rides(byte kind) { RiderKinds.Add(kind); }

        public static event Action<ulong, OwnerStatePacket> Received;

        // A pose for a body nobody steers, offered to the game.
        public static Func<ulong, OwnerBody, ushort, ushort, double, bool> OtherBody;

        /// <summary>
        /// The number of bodies in the last admitted packet that neither a driver nor OtherBody
        /// accepted; reset for each admitted packet.
        /// </summary>
        public static int Unrouted { get; private set; }
        public static int Dropped => Gate.Dropped;

        public static void Listen()
        {
            INetHub hub = NetHub.Impl;
            // Only a server hub that is not already bound gets registered.
            if (hub == null || !hub.IsServer || ReferenceEquals(hub, _listening)) return;
            if (_listening != null)
            {
                _listening.PeerLeft -= Gate.Forget;
                _listening.PeerLeft -= CheatWatch.Forget;
            }
            hub.Register(3, Handle);
            hub.PeerLeft += Gate.Forget;
            hub.PeerLeft += CheatWatch.Forget;
            _listening = hub;
            Gate.Clear();
            CheatWatch.Clear();
            Gate.RatePerSecond = RateFor(ReplicationRuntime.TickHz);
            Gate.Burst = BurstFor(ReplicationRuntime.TickHz);
        }

        /// <summary>
        /// For example, at 30 Hz the rate is 72 per second and the burst 12. At 20 Hz the rate of
        /// 48 is raised to the floor of 60, and the burst of 8 to 10.
        /// </summary>
        public static float RateFor(int tickHz) { return Mathf.Max(60, tickHz * 2.4f); }
        public static float BurstFor(int tickHz) { return Mathf.Max(10, tickHz * 0.4f); }

        public static void Handle(ulong from, ref BitReader r)
        {
            double now = BodyNet.ServerTickNow;
            // The gate works in seconds: the server tick divided by the tick rate.
            if (!Gate.Admit(from, now / ReplicationRuntime.TickHz,
                out bool first, out int dropped))
            {
                // Warns only when the gate marks the first drop, not on every dropped message.
                if (first) Debug.LogWarning(
                    $"[Bodies] peer {from} sends owner states faster than {Gate.RatePerSecond}/s - {dropped} dropped so far");
                return;
            }
            OwnerStateCodec.Read(ref r, Packet);
            CheatWatch.Clock(from, Packet.ClientTimeMs, now / ReplicationRuntime.TickHz);
            Unrouted = 0;
            for (int i = 0; i < Packet.Count; i++)
            {
                OwnerBody b = Packet.Bodies[i];
                FollowDriver f = FollowDriver.For(b.Id);
                if (f == null || f.Owner != from)
                {
                    // A body whose driver belongs to another peer always counts as unrouted.
                    // OtherBody only sees bodies with no driver, and the body also counts as
                    // unrouted when OtherBody is unset or returns false.
                    if (f != null || OtherBody == null || !OtherBody(from, b, Packet.Seq,
                        Packet.ClientTimeMs, now)) Unrouted++;
                    continue;
                }
                f.Receive(in b, Packet.Seq, Packet.ClientTimeMs, Packet.RenderTick,
                    now, Packet.NowTick, Packet.CorrectionAck);
            }
            // Riders run after every body has been routed.
            for (int i = 0; i < Packet.RiderCount; i++) Ride(from, Packet.Riders[i], Packet.RiderLengths[i]);
            Received?.Invoke(from, Packet);
            CheatWatch.KickIfCaught(from);
        }

        private static void Ride(ulong from, byte[] bytes, int length)
        {
            // The rider's first byte picks the request kind, and only kinds allowed through Rides
            // that have a handler run. The peer must also have a roster slot. The reader starts
            // after that kind byte.
            RequestHandler handler = RiderKinds.Contains(bytes[0]) ? Requests.HandlerFor(bytes[0]) : null;
            PlayerSlot slot = handler != null ? Roster.ByPeer(from) : null;
            if (slot == null) return;
            BitReader r = new BitReader(bytes, 1, length - 1);
            RiderReply.Reset();
            handler(slot, ref r, RiderReply);
        }

        /// <summary>
        /// Clears the hub binding, the gate, the listeners and the counter at subsystem
        /// registration.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _listening = null;
            Gate.Clear();
            Received = null;
            OtherBody = null;
            Unrouted = 0;
        }
    }
}
