namespace Environment
{
    /// <summary>What a spot is there for; Any lets anybody take it.</summary>
    public enum GenUse
    {
        Any,
        Loiter,
        Work,
        Sell,
        Watch,
        Sit,
        Sleep,
        Cook,
        Drink,
        Pray,
        TendAnimal
    }
}
