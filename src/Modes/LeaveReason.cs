namespace Modes
{
    /// <summary>Why a player left the session.</summary>
    public enum LeaveReason
    {
        Quit,
        Kicked,
        Banned,
        Timeout,
        Shutdown,
    }
}
