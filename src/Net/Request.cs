namespace Net
{
    /// <summary>Request codes of the match modes' own asks: the siege kit (37).</summary>
    public static class Request
    {
        public const byte SiegeKit = 37;
    }
}
