// Stand-in for Netcode for GameObjects' NetworkTransport: the base of the component that moves a manager's bytes.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// The manager drives a transport through the internal members below: it starts a server or a
    /// client link, sends framed messages by connection id, and polls what the link's threads queued.
    /// A client knows its server as id 0; a server numbers its clients from 1.
    /// </summary>
    public abstract class NetworkTransport : MonoBehaviour
    {
        /// <summary>How a transport connection ended.</summary>
        public enum DisconnectEvents
        {
            TransportShutdown,
            Disconnected,
            ProtocolTimeout,
            MaxConnectionAttempts,
            ClosedByRemote,
            ClosedRemoteConnection,
            AuthenticationFailure,
            ProtocolError
        }

        public virtual ulong ServerClientId
        {
            get { return 0; }
        }

        /// <summary>Called from the link's threads when something was queued, so the manager can run on the main thread.</summary>
        internal Action Wake;

        internal abstract bool StartServerLink();

        internal abstract bool StartClientLink();

        internal abstract bool Send(ulong connection, TransportFrame kind, byte[] data, int offset, int length, NetworkDelivery delivery);

        /// <summary>Closes one connection; with <paramref name="flush"/> its queued frames go out first.</summary>
        internal abstract void Close(ulong connection, bool flush);

        /// <summary>Stops the link and closes every connection; with <paramref name="flush"/> queued frames go out first.</summary>
        internal abstract void StopLink(bool flush);

        /// <summary>True while stopped connections are still sending what they had queued.</summary>
        internal abstract bool Flushing { get; }

        internal abstract bool Poll(out TransportEvent happened);

        /// <summary>The last measured round trip to a connection, in milliseconds.</summary>
        internal abstract ulong Rtt(ulong connection);
    }

    /// <summary>What a frame on the wire carries. Ping and Pong stay inside the link.</summary>
    internal enum TransportFrame : byte
    {
        Hello = 1,
        Approved = 2,
        Refused = 3,
        Data = 4,
        Bye = 5,
        Ping = 6,
        Pong = 7
    }

    internal enum TransportEventKind
    {
        /// <summary>A server accepted a connection (not yet a client: it has to say hello and be approved).</summary>
        Accepted,
        /// <summary>A client's connection to its server came up.</summary>
        Connected,
        Frame,
        Closed,
        /// <summary>A server's listening socket failed.</summary>
        Failed
    }

    internal struct TransportEvent
    {
        public TransportEventKind Kind;
        public ulong Connection;
        public TransportFrame Frame;
        public byte[] Data;
        public NetworkTransport.DisconnectEvents Reason;
    }
}
