namespace Net.Items
{
    /// <summary>What becomes of the copy a client showed for a claim once the answer comes: nothing to do, keep it, do it away, or lay it back.</summary>
    public enum ClaimEnd : byte
    {
        None = 0,
        Keep = 1,
        DoAway = 2,
        LayBack = 3,
    }
}
