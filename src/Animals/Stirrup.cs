/*
 * Four stirrup shapes, numbered zero to three, with Trapezoid as the default.
 */
namespace Animals
{
    public enum Stirrup
    {
        Trapezoid = 0,
        Bohemian = 1,
        Plated = 2,
        Round = 3,
    }
}
