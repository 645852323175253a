/*
 * Twenty-three horse coats, numbered 0 to 22 with no gaps, grouped by colour: bays, seal brown,
 * chestnuts, black, greys, duns, buckskin, palomino, roans and perlino.
 */
namespace Animals
{
    public enum Coat
    {
        DarkBay = 0,
        Bay = 1,
        BloodBay = 2,
        LightBay = 3,
        SealBrown = 4,
        Chestnut = 5,
        Sorrel = 6,
        LiverChestnut = 7,
        FlaxenChestnut = 8,
        Black = 9,
        SteelGrey = 10,
        DappleGrey = 11,
        LightGrey = 12,
        FleaBittenGrey = 13,
        BayDun = 14,
        RedDun = 15,
        Grullo = 16,
        Buckskin = 17,
        Palomino = 18,
        StrawberryRoan = 19,
        BayRoan = 20,
        BlueRoan = 21,
        Perlino = 22,
    }
}
