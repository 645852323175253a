namespace Modes
{
    /// <summary>How a hosted world is opened to others: through the relay, on a port, or as the player chooses.</summary>
    public enum HostWays
    {
        Both,
        Relay,
        Direct,
        Choose = Both,
    }
}
