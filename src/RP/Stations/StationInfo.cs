namespace RP.Stations
{
    /// <summary>a placed station as the host knows it</summary>
    public sealed class StationInfo
    {
        public ulong Key;
        public string Type;
        public double X, Y;
        public ulong Owner;
        public string Trader;
        public string Id;
        public uint Version;
    }
}
