namespace Environment
{
    /// <summary>What a body at a spot does with its hands.</summary>
    public enum GenTask
    {
        Rest,
        Hammer,
        Chop,
        Dig,
        Stir,
        Scrub,
        Sweep,
        Drink,
        Pray,
        WarmHands
    }
}
