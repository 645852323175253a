using Net.Wire;
using UnityEngine;

namespace Net.Bodies
{
    /// <summary>What bodies need of the running replication: the acks an owner sends, the server tick, and corrections of an owner's body.</summary>
    public interface IBodyNet
    {
        ushort SnapAck { get; }
        uint AckBits { get; }
        double ServerTickNow { get; }
        void Correct(ulong peer, in Correction correction);
        void CorrectionDone(ulong peer);
    }

    /// <summary>Where a puppet reads where its body should be.</summary>
    public interface IBodyFeed
    {
        bool Sample(NetId id, out InterpSample s);
        NetId IdOf(GameObject go);
    }
}
