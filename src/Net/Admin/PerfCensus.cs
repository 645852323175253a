namespace Net.Admin
{
    /// <summary>What the server holds at one moment, for the perf line: players, npcs and animals, items, traffic, memory, objects.</summary>
    public struct PerfCensus
    {
        public int Players;
        public int MaxPlayers;
        public int Npcs;
        public int NpcsActive;
        public int NpcsNear;
        public int NpcsDormant;
        public int Animals;
        /// <summary>Items counted; only when HasItems.</summary>
        public int Items;
        public bool HasItems;
        /// <summary>Traffic over the window; only when HasNet.</summary>
        public long BytesInPerSecond;
        public long BytesOutPerSecond;
        public int RttAvgMs;
        public int RttMaxMs;
        public bool HasNet;
        public long MemoryBytes;
        /// <summary>The object counts; only when HasObjects.</summary>
        public int Objects;
        public int Bodies;
        public int Arrows;
        public int Debris;
        public int Textures;
        public int Sprites;
        public long ManagedBytes;
        public bool HasObjects;
    }
}
