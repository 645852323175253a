/*
 * Names the materials a stack can be made of; the values count up from zero in the order listed.
 */
namespace Environment
{
    /// <summary>What a stack is made of.</summary>
    public enum StackKind
    {
        Timber,
        Planks,
        SplitWood,
        Rounds,
        Brushwood,
        Stones,
        Barrels,
        Crates,
        Sacks,
        Baskets,
        Pots,
        Hay,
        Charcoal,
        Goods
    }
}
