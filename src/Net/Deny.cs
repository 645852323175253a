namespace Net
{
    /// <summary>
    /// The answer to a request: None grants it, every other value says why not. Rides the wire as
    /// one byte, so values are appended, never renumbered; Unsupported stays the last.
    /// </summary>
    public enum Deny : byte
    {
        None = 0,
        Gone = 1,
        TooFar = 2,
        NotYours = 3,
        Busy = 4,
        NoRoom = 5,
        NotAllowed = 6,
        TooSoon = 7,
        NoMoney = 8,
        Locked = 9,
        Invalid = 10,
        Timeout = 11,
        NotMigrated = 12,
        Unknown = 13,
        Unsupported = 14,
    }
}
