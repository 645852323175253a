namespace Modes
{
    /// <summary>How a player joins: by address, by join code, or as the player picks.</summary>
    public enum JoinWays
    {
        Both,
        Address,
        Code,
        Pick = Both,
    }
}
