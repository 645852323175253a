namespace Environment
{
    /// <summary>When a spot is kept.</summary>
    public enum GenWhen
    {
        Anytime,
        Day,
        Night
    }
}
