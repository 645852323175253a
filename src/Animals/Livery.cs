/*
 * Nine livery colours: Own is zero, then Undyed and seven named colours.
 */
namespace Animals
{
    public enum Livery
    {
        Own = 0,
        Undyed = 1,
        Red = 2,
        Scarlet = 3,
        Blue = 4,
        Green = 5,
        Black = 6,
        White = 7,
        Yellow = 8,
    }
}
