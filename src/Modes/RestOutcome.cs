namespace Modes
{
    /// <summary>What lying down in a bed does: nothing, heal only, or heal, move the clock on and save.</summary>
    public enum RestOutcome
    {
        Refuse,
        HealOnly,
        SkipClockAndSave,
    }
}
