namespace Net
{
    /// <summary>How a body is driven here: simulated locally with no session part, the owner's own body, or a puppet of another machine's.</summary>
    public enum BodyMode : byte
    {
        Local = 0,
        Owner = 1,
        Puppet = 2,
    }
}
