/*
 * Six swine kinds: tame sow, boar and piglet, then the same three wild.
 */
namespace Animals
{
    public enum SwineKind
    {
        Sow = 0,
        Boar = 1,
        Piglet = 2,
        WildSow = 3,
        WildBoar = 4,
        Squeaker = 5,
    }
}
