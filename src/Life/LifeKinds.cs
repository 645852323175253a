namespace Life
{
    /// <summary>A kind of dealing someone remembers; saved as a number.</summary>
    public enum Dealing : byte
    {
        Met,
        Traded,
        Helped,
        Gave,
        Wronged,
    }

    /// <summary>Where someone stands with a person, from what they know first-hand and by word.</summary>
    public enum Standing : byte
    {
        Stranger,
        Known,
        Friend,
        Wronged,
    }
}
