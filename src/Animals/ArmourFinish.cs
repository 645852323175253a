/*
 * Four named armour finishes, from Bright to Russet, numbered zero to three.
 */
namespace Animals
{
    public enum ArmourFinish
    {
        Bright = 0,
        Worn = 1,
        Blackened = 2,
        Russet = 3,
    }
}
