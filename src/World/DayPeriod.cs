namespace World
{
    /// <summary>The part of the day the clock stands in, in the order the day runs.</summary>
    public enum DayPeriod
    {
        Dawn,
        Day,
        Dusk,
        Night
    }
}
