namespace Interaction
{
    /// <summary>How good a lock is, worst first. Stored as its number (0..4) in plans, saves and the wire.</summary>
    public enum LockKind
    {
        Crude = 0,
        Simple = 1,
        Sturdy = 2,
        Fine = 3,
        Masterwork = 4
    }
}
