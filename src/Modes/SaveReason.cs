namespace Modes
{
    /// <summary>Why the world or a character is being written down.</summary>
    public enum SaveReason
    {
        Autosave,
        Admin,
        PlayerDied,
        PlayerLeft,
        Shutdown,
    }
}
