/*
 * Twelve grazer kinds, in threes of female, male and young for each herd.
 */
namespace Animals
{
    public enum GrazerKind
    {
        Ewe = 0,
        Ram = 1,
        Lamb = 2,
        Doe = 3,
        Billy = 4,
        Kid = 5,
        Cow = 6,
        Bull = 7,
        Calf = 8,
        GreyCow = 9,
        GreyOx = 10,
        GreyCalf = 11,
    }
}
