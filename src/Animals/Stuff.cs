namespace Animals
{
    /// <summary>
    /// Kept in a byte, so there is room for 256 members. These run 0 to 40 without gaps, so a new
    /// one takes 41.
    /// </summary>
    public enum Stuff : byte
    {
        Coat = 0,
        Mane = 1,
        Muzzle = 2,
        Hoof = 3,
        Points = 4,
        White = 5,
        Halter = 6,
        Eye = 7,
        Nostril = 8,
        EarInside = 9,
        Iron = 10,
        PaleHoof = 11,
        Dorsal = 12,
        Dapple = 13,
        Fleck = 14,
        Head = 15,
        Leather = 16,
        Strap = 17,
        Girth = 18,
        Seam = 19,
        Cloth = 20,
        Trim = 21,
        Brass = 22,
        Wood = 23,
        Bone = 24,
        Padding = 25,
        Drape = 26,
        Charge = 27,
        Hem = 28,
        Lining = 29,
        Plate = 30,
        Rim = 31,
        Rivet = 32,
        Mail = 33,
        Boiled = 34,
        Quilt = 35,
        Stitch = 36,
        Lace = 37,
        Plume = 38,
        Arms = 39,
        Hose = 40,
    }
}
