/*
 * Names the trade a yard belongs to; the values count up from zero in the order listed.
 */
namespace Environment
{
    /// <summary>Which trade's yard.</summary>
    public enum Workyard
    {
        Smithy,
        Tannery,
        Sawpit,
        Pottery,
        Carpenter,
        OreSorting,
        StampMill
    }
}
