/*
 * Seven saddle kinds, with Riding as the zero default, through Pack and Harness.
 */
namespace Animals
{
    public enum Saddle
    {
        Riding = 0,
        Bohemian = 1,
        War = 2,
        Court = 3,
        Hungarian = 4,
        Pack = 5,
        Harness = 6,
    }
}
