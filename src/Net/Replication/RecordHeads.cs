using Net.Wire;

namespace Net.Replication
{
    /// <summary>One part of a join section: the section's key, and which part of how many this is.</summary>
    public struct ChunkHead
    {
        public uint Section;
        public int Part;
        public int Parts;
    }

    /// <summary>One event record: its kind, the server tick it was written for, and the entity it is about.</summary>
    public struct EventHead
    {
        public byte Kind;
        public uint Tick;
        public NetId Subject;
    }
}
