namespace Net.Wire
{
    /// <summary>
    /// Why an entity left a client, as the Despawn record carries it (the top bit of that byte is
    /// the record's own flag, so a reason stays below 128). The numbers are the test sim's
    /// (Net.Wire.Sim.DespawnReason) where the two share a meaning.
    /// </summary>
    public static class DespawnReason
    {
        /// <summary>The server no longer shows it to this client.</summary>
        public const byte ServerCulled = 1;
        public const byte Destroyed = 2;
        public const byte Died = 3;
        public const byte Taken = 4;
        /// <summary>An item baked into the scenery; the client draws it in.</summary>
        public const byte Baked = 5;
        /// <summary>Another entity took its place.</summary>
        public const byte Replaced = 6;
        /// <summary>An admin command took it away.</summary>
        public const byte Admin = 7;
        /// <summary>The game took it out of the world.</summary>
        public const byte Removed = 8;
    }
}
