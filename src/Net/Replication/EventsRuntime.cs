using Net.Wire;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>The runtime events handle: sends go through the server replication, handlers are
    /// registered with the client replication; on a process without the one or the other, the call
    /// does nothing.</summary>
    public sealed class EventsRuntime : INetEvents
    {
        private readonly ServerReplication _server;
        private readonly ClientReplication _client;

        /// <summary>
        /// Either side may be null: a process without a server ignores sends, and one without a
        /// client ignores handlers.
        /// </summary>
        public EventsRuntime(ServerReplication server, ClientReplication client)
        {
            _server = server;
            _client = client;
        }

        public void ToPeer(ulong peer, byte kind, BitWriter payload)
            => _server?.ToPeer(peer, kind, NetId.None, payload);

        public void ToInterest(NetId subject, byte kind, BitWriter payload)
            => _server?.ToInterest(subject, kind, payload);

        public void ToRadius(Vector2 at, float radius, byte kind, BitWriter payload)
            => _server?.ToRadius(at, radius, kind, payload);

        public void ToAll(byte kind, BitWriter payload)
            => _server?.ToAll(kind, payload);

        public void On(byte kind, NetEventHandler handler, bool atRenderTime)
            => _client?.On(kind, handler, atRenderTime);
    }
}
