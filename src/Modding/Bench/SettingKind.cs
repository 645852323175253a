namespace Modding.Bench
{
    /// <summary>What a bench setting holds: on or off, one of a list, a number or a whole number.</summary>
    public enum SettingKind
    {
        Toggle,
        Choice,
        Number,
        Whole,
    }
}
