namespace Saving
{
    /// <summary>The phases, 0 to 2, in which <see cref="IStoreSection.Restore"/> is called, one frame apart.</summary>
    public enum SectionPhase
    {
        /// <summary>The records themselves are read.</summary>
        Cores = 0,
        /// <summary>The records are in place; what hangs on them is restored.</summary>
        CoresRestored = 1,
        /// <summary>The last phase, before the load ends.</summary>
        Final = 2,
    }
}
