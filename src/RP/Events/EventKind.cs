namespace RP.Events
{
    /// <summary>The valley's events; saved as a number.</summary>
    public enum EventKind : byte
    {
        Raid,
        Ambush,
        Poacher,
        ShedThief,
    }
}
