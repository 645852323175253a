namespace Net
{
    /// <summary>Where the mode flow finds the session control; null in a build without multiplayer.</summary>
    public static class SessionControl
    {
        public static ISessionControl Impl { get; set; }

        public static bool Available => Impl != null;

        public static string LastError => Impl?.LastError;
    }
}
