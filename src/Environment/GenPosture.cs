namespace Environment
{
    /// <summary>How a body is put at a spot.</summary>
    public enum GenPosture
    {
        Stand,
        Kneel,
        Sit,
        Lie,
        Lean
    }
}
