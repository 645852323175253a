/*
 * Five armour skins, numbered zero to four, from Chanfron to Tourney.
 */
namespace Animals
{
    public enum ArmourSkin
    {
        Chanfron = 0,
        Leather = 1,
        Mail = 2,
        Plate = 3,
        Tourney = 4,
    }
}
