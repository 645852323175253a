namespace Net.Items
{
    /// <summary>
    /// The item requests a client makes (the request space): the core's interact, read and notice
    /// (ReqCore 1, 4 and 5), then 16-22 for what it does with what it holds. ItemsClient sends
    /// them by these numbers.
    /// </summary>
    public static class Act
    {
        public const byte Interact = Net.Wire.ReqCore.Interact;
        public const byte FetchInstance = Net.Wire.ReqCore.ReadInstance;
        public const byte Notice = Net.Wire.ReqCore.Loadout;
        public const byte Drop = 16;
        public const byte Use = 17;
        public const byte Throw = 18;
        public const byte LetGo = 19;
        public const byte LayDownArmour = 20;
        public const byte Plant = 21;
        public const byte Board = 22;
    }
}
