/*
 * Holds one entity's spawn data as plain fields: its id, kind, tick, binding and state, with no
 * behaviour.
 */
namespace Net.Replication
{
    public struct SpawnRecord
    {
        public Net.Wire.NetId Id;
        public Net.Wire.EntityKind Kind;
        public uint Tick;
        public Net.Wire.Binding Binding;
        public Net.Wire.EntityState State;
    }
}
