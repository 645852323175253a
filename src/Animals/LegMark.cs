/*
 * Five leg markings, with None as the default, then Coronet up to Stocking.
 */
namespace Animals
{
    public enum LegMark
    {
        None = 0,
        Coronet = 1,
        Pastern = 2,
        Sock = 3,
        Stocking = 4,
    }
}
