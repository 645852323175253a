/*
 * Four music moods, rising from Calm through Explore and Tense to Combat.
 */
namespace Audio
{
    public enum MusicMood
    {
        Calm = 0,
        Explore = 1,
        Tense = 2,
        Combat = 3,
    }
}
