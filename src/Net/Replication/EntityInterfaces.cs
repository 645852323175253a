using Net.Wire;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>Writes one join section for the player who joins; false leaves the section out for him.</summary>
    public delegate bool JoinSectionWriter(PlayerSlot who, BitWriter data);

    /// <summary>What <see cref="NetEntities"/> forwards to: the entities of the running session.</summary>
    public interface INetEntities
    {
        NetId Add(GameObject go, EntityKind kind, in Binding binding, ulong ownerPeer);
        void Remove(NetId id, byte reason);
        void SetOwner(NetId id, ulong peer);
        void Touch(NetId id);
        GameObject Find(NetId id);
        NetId IdOf(GameObject go);
        /// <summary>Where a replica stands at the render tick; false when nothing is known of it.</summary>
        bool Sample(NetId id, out InterpSample s);
        /// <summary>The tick a client draws its replicas at.</summary>
        double RenderTick { get; }
    }

    /// <summary>The world process's entities as the server replication reads them.</summary>
    public interface IWorldEntities
    {
        /// <summary>The entity's state now; false when it is gone.</summary>
        bool Capture(NetId id, EntityKind kind, ref EntityState state);
        void WriteBlob(NetId id, EntityKind kind, BitWriter blob);
    }

    /// <summary>Where the client replication puts what the server sent.</summary>
    public interface IEntitySink
    {
        bool Spawn(NetId id, EntityKind kind, in Binding binding, ref BitReader blob, in EntityState state);
        void ApplyBlob(NetId id, ref BitReader blob);
        void Apply(NetId id, in InterpSample sample);
        void Despawn(NetId id, byte reason);
        /// <summary>This client's own body, made from its appearance.</summary>
        bool OwnBody(NetId id, EntityKind kind, ref BitReader blob, in EntityState state);
        void Owned(NetId id, bool owned);
    }

    /// <summary>One peer's traffic over the last period, for the report.</summary>
    public struct PeerTraffic
    {
        public ulong Peer;
        public float SnapshotBytesPerSecond;
        public float ReliableBytesPerSecond;
        /// <summary>The share of snapshots the budget limited.</summary>
        public float LimitedShare;
        public int InInterest;
        public int PendingSpawns;
        public int LastSnapshotBytes;
        public NetId Body;
    }
}
