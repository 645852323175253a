/*
 * Bit flags that combine with OR. Each of the six parts has its own bit.
 */
namespace Animals
{
    [System.Flags]
    public enum TackParts
    {
        None = 0,
        Breast = 1,
        Crupper = 2,
        Browband = 4,
        Noseband = 8,
        Cloth = 16,
        Girth = 32,
    }
}
