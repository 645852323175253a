namespace Saving
{
    /// <summary>
    /// The order a load restores in: everything of one phase before anything of the next, so a
    /// part can count on what an earlier phase put back.
    /// </summary>
    public enum SavePhase
    {
        Early = 0,
        Late = 1,
        Final = 2,
    }
}
