namespace Net.Zenrilin
{
    /// <summary>
    /// Zenrilin events take codes 192-196, which lie between the table and mod ranges.
    /// </summary>
    public static class EvZenrilin
    {
        public const byte Roll = 192;
        public const byte State = 193;
        public const byte Made = 194;
        public const byte Triggers = 195;
        public const byte Bolt = 196;
    }

    /// <summary>
    /// Zenrilin requests run from 192 to 207. The overlap with EvZenrilin numbers is fine because requests
    /// are a separate space.
    /// </summary>
    public static class ReqZenrilin
    {
        public const byte Enter = 192;
        public const byte Leave = 193;
        public const byte Look = 194;
        public const byte Spawn = 195;
        public const byte Delete = 196;
        public const byte Move = 197;
        public const byte Order = 198;
        public const byte Possess = 199;
        public const byte Release = 200;
        public const byte Pilot = 201;
        public const byte Hour = 202;
        public const byte Weather = 203;
        public const byte Vouch = 204;
        public const byte Use = 205;
        public const byte Compose = 206;
        public const byte Trigger = 207;
    }
}
