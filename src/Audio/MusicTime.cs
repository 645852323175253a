/*
 * Bit flags for time of day. Any is 15, so all four flags are set.
 */
namespace Audio
{
    [System.Flags]
    public enum MusicTime
    {
        Night = 1,
        Dawn = 2,
        Day = 4,
        Dusk = 8,
        Any = 15,
    }
}
