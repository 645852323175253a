using UnityEngine;

namespace Modes.Brawl;

/// <summary>
/// Whether a point is off the arena. A brawler coming off the fighting place onto a path road is
/// walking to a fight that is not there - and never shows up - so the watch puts him back on it.
/// </summary>
public static class ArenaBorder
{
    // A brawler stepping onto the rock between the strip and the screen edge is still there to
    // fight, so nothing happens until he is well clear of the ground itself.
    const float Margin = 0.4f;

    /// <summary>
    /// Being off only counts in a brawl on a map that is not a siege. Anywhere else every point is
    /// inside.
    /// </summary>
    public static bool Outside(Vector2 at)
    {
        if (GameModes.Current is not BrawlMode)
        {
            return false;
        }
        ArenaMap map = ArenaMap.Current;
        if (map == null || map.Siege)
        {
            return false;
        }
        // With the centre at x 0 and HalfW 10, x 10.3 is still inside and 10.5 is off. The same
        // holds along y with HalfH.
        return Mathf.Abs(at.x - map.Centre.x) > map.HalfW + Margin
               || Mathf.Abs(at.y - map.Centre.y) > map.HalfH + Margin;
    }
}
