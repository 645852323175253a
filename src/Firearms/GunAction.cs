namespace Firearms
{
    /// <summary> What a player did with a gun, sent as one byte. </summary>
    public enum GunDid : byte
    {
        Round,
        Select,
        Reload,
        Cancel,
        Release,
        Dry,
    }

    /// <summary>
    /// One thing a player did with a gun, stamped with the server tick it was done at: a round carries its
    /// flight and the lag of what was shown, a cancel the reload step it stopped at, a select the fire mode.
    /// </summary>
    public struct GunAction
    {
        public GunDid Kind;
        public double Tick;
        public float Lag;
        public GunFlight Flight;
        public byte Step;
        public bool Single;
    }
}
