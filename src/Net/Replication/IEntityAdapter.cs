using Net.Wire;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>How one kind of replicated entity is read on the world process and shown on a client.</summary>
    public interface IEntityAdapter
    {
        EntityKind Kind { get; }
        /// <summary>The world's object into the state sent in snapshots.</summary>
        void Capture(GameObject go, ref EntityState s);
        /// <summary>What a client needs once to make the entity: its look, written at spawn.</summary>
        void WriteSpawn(GameObject go, BitWriter blob);
        GameObject Spawn(in Binding binding, ref BitReader blob, in EntityState s);
        /// <summary>A changed look, after spawn.</summary>
        void ApplyBlob(GameObject go, ref BitReader blob);
        /// <summary>One delivered sample onto the replica.</summary>
        void Apply(GameObject go, in InterpSample s);
        void Despawn(GameObject go, byte reason);
    }
}
