namespace Net
{
    /// <summary>Request codes of the match modes' own asks: the siege kit (117, as the siege shop sends it; the RP faction's leave has the same id, and only the mode current handles it).</summary>
    public static class Request
    {
        public const byte SiegeKit = 117;
    }
}
