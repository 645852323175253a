namespace Net.Wire
{
    /// <summary>Bits of a player's <see cref="EntityState.Flags"/> read outside the player states (PlayerStates packs them all).</summary>
    public static class EntityFlags
    {
        /// <summary>The body is dead.</summary>
        public const ushort Dead = 1 << 9;
    }
}
