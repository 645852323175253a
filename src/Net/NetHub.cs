namespace Net
{
    /// <summary>Where game systems find the running session; null offline.</summary>
    public static class NetHub
    {
        public static INetHub Impl { get; set; }

        public static bool Online => Impl != null;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Impl = null;
        }
    }
}
