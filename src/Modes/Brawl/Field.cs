namespace Modes.Brawl
{
    /// <summary>How a coat of arms' field is divided; the values are the places in Heraldry.Fields.</summary>
    public enum Field : byte
    {
        Plain,
        PerPale,
        PerFess,
        Quarterly,
        PerBend,
        PerBendSinister,
        Pale,
        Fess,
        Chief,
        Bend,
        Cross,
        Saltire,
        Chevron,
        Bordure,
        Paly,
        Barry,
        PerSaltire,
        Chequy,
        Gyronny,
        TiercedPale,
        TiercedFess,
    }
}
