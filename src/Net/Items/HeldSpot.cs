namespace Net.Items
{
    /// <summary>Which thing in hand is let go: the main hand, the off hand, the shield, or a belt slot from Slot0 on. One byte on the wire, at most 7.</summary>
    public enum HeldSpot : byte
    {
        Main = 0,
        Off = 1,
        Shield = 2,
        Slot0 = 3,
    }
}
