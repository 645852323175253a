namespace Games
{
    /// <summary>The four suits of the 48-card deck, as the wire carries them (0..3).</summary>
    public enum Suit
    {
        Acorns = 0,
        Leaves = 1,
        Hearts = 2,
        Bells = 3
    }

    /// <summary>
    /// The twelve ranks, lowest first, as the wire carries them (0..11). A numbered rank is named
    /// by its number plus two; the Two is the Daus, the deck's ace.
    /// </summary>
    public enum Rank
    {
        Two = 0,
        Daus = Two,
        Three = 1,
        Four = 2,
        Five = 3,
        Six = 4,
        Seven = 5,
        Eight = 6,
        Nine = 7,
        Banner = 8,
        Unter = 9,
        Ober = 10,
        King = 11
    }
}
