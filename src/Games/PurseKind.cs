namespace Games
{
    /// <summary>
    /// What a pocket's purse is, poorest first; it decides the purse's look and what it holds.
    /// The kinds of wearer online name the same purses: the lawless carry a rag, a citizen a
    /// girdle purse, a traveller a dyed one.
    /// </summary>
    public enum PurseKind
    {
        Rag = 0,
        Pouch = 1,
        Girdle = 2,
        Fine = 3,
        Rich = 4,
        Lawless = Rag,
        Citizen = Girdle,
        Tourist = Fine
    }

    /// <summary>The things a purse can hold, by the look they are drawn with.</summary>
    public enum Trinket
    {
        Coins = 0,
        Coin = Coins,
        Ring = 1,
        Key = 2,
        Die = 3,
        Seal = 4,
        Comb = 5,
        FireSteel = 6,
        Letter = 7
    }

    /// <summary>What the one being robbed is doing, which sets how quickly they notice.</summary>
    public enum Wearer
    {
        Standing = 0,
        Walking = 1,
        Asleep = 2
    }
}
