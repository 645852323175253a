/*
 * Ten mix volumes, numbered zero to nine: Master first, then Music through Instruments.
 */
namespace Audio
{
    public enum MixVolume
    {
        Master = 0,
        Music = 1,
        Ambience = 2,
        Effects = 3,
        Combat = 4,
        Footsteps = 5,
        World = 6,
        Voice = 7,
        Interface = 8,
        Instruments = 9,
    }
}
