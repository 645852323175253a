using System;
using System.Collections.Generic;
using Net.Wire;

namespace Net
{
    /// <summary>The running session as game systems see it: messages, records, peers.</summary>
    public interface INetHub
    {
        /// <summary>This process is the world's server side (dedicated or host).</summary>
        bool IsServer { get; }
        IReadOnlyList<ulong> ReadyPeers { get; }
        event Action<ulong> PeerReady;
        event Action<ulong> PeerLeft;
        void Send(ulong to, Channel ch, BitWriter message);
        void SendToServer(Channel ch, BitWriter message);
        BitWriter BeginRecord(ulong peer, byte recKind);
        void EndRecord(ulong peer);
        void Register(byte msg, MsgHandler handler);
        void OnRecord(byte recKind, RecordHandler handler);
        int RttMs(ulong peer);
        void Kick(ulong peer, string reason);
    }
}
