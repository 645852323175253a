/*
 * Two drape patterns: Plain, which is the zero default, and Halved.
 */
namespace Animals
{
    public enum DrapeSkin
    {
        Plain = 0,
        Halved = 1,
    }
}
