namespace Environment
{
    /// <summary>What brought a place down: left to fall, burned, or fallen in.</summary>
    public enum RuinCause
    {
        Abandoned,
        Fire,
        Collapse
    }
}
