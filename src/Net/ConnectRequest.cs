namespace Net
{
    /// <summary>A join as the player asked for it: an address and port, or a relay join code, with the name and key to join under.</summary>
    public struct ConnectRequest
    {
        public bool Relay;
        public string Address;
        public ushort Port;
        public string JoinCode;
        public string Name;
        public string Key;
    }
}
