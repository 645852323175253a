namespace Modes
{
    /// <summary>What this process is doing: playing alone, hosting, joining, or serving without a screen.</summary>
    public enum FlowKind
    {
        Offline,
        Host,
        Client,
        Dedicated,
    }
}
