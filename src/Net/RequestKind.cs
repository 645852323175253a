namespace Net
{
    /// <summary>
    /// Request codes (the request space, apart from the event codes). The combat tells share their
    /// numbers with the events that tell them on (CombatRuntime): 84-99, with the contact at 100 and
    /// the clash at 107 (ContactClient). The container requests take 63-68.
    /// </summary>
    public static class RequestKind
    {
        public const byte Combat_Stuck      = 84;
        public const byte Combat_Blocked    = 85;
        public const byte Combat_Shield     = 86;
        public const byte Combat_Fell       = 87;
        public const byte Combat_Died       = 88;
        public const byte Combat_Unbraced   = 89;
        public const byte Combat_Opened     = 90;
        public const byte Combat_Recoil     = 91;
        public const byte Combat_ArrowClaim = 95;
        public const byte Combat_Contact    = 100;
        public const byte Combat_Bind       = 107;

        public const byte ContainerOpen  = 63;
        public const byte ContainerClose = 64;
        public const byte ContainerMove  = 65;
        public const byte ContainerShift = 66;
        public const byte ContainerAll   = 67;
        public const byte ContainerTurn  = 68;
    }

    /// <summary>Event codes of the containers (the event space): 63 and 64.</summary>
    public static class NetEventKind
    {
        public const byte ContainerState = 63;
        public const byte ContainerLid   = 64;
    }
}
