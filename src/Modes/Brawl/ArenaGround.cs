using System.Collections.Generic;
using Core;
using UnityEngine;

namespace Modes.Brawl;

/// <summary>
/// Whether a place in the arena is somewhere a body can stand: walkable ground, flat enough, and
/// reachable from the middle of the arena. The screen edge is not wall, and a body falls off a
/// cliff in the arena too, so only such places are used to lodge brawlers.
/// </summary>
public static class ArenaGround
{
    // Good standing, in the terms the grid keeps the ground in.
    const float Plain = 0.25f;

    const float Search = 10f;

    // The resolution of the survey over the arena.
    const float Step = 1.25f;

    // Fewer good spots than this and the survey is tried again later.
    const int Enough = 12;

    /// <summary>
    /// The map the survey in Good was made for. A different map forces a new survey.
    /// </summary>
    static ArenaMap _of;
    static readonly List<Vector2> Good = new();

    // A survey that found too few spots is looked at again after this time.
    static float _retry;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        Good.Clear();
        _of = null;
    }

    /// <summary>
    /// Drops the survey, so the next Fit surveys again, even on the same map.
    /// </summary>
    public static void Forget()
    {
        Good.Clear();
        _of = null;
    }

    /// <summary>The good spot a place should be, and whether there were any.</summary>
    public static bool Fit(Vector2 want, Vector2 middle, out Vector2 at)
    {
        // When no spot is near, at stays as want and false comes back.
        at = want;
        LookOver(middle);
        // A starting squared distance of 100 means only spots within 10 units of want are taken:
        // one 9 away counts, one 11 away does not.
        float nearest = 100;
        bool any = false;
        foreach (Vector2 spot in Good)
        {
            float sq = (spot - want).sqrMagnitude;
            if (sq < nearest)
            {
                nearest = sq;
                at = spot;
                any = true;
            }
        }
        // A little scatter around the chosen spot.
        if (any)
        {
            // The returned point can be up to 0.5 from the surveyed spot.
            at += Random.insideUnitCircle * 0.5f;
        }
        return any;
    }

    /// <summary>A good place near <paramref name="want"/>, or the middle of the place.</summary>
    public static Vector2 FitOrMiddle(Vector2 want, Vector2 middle)
    {
        // Without a good spot, this gives the nearest walkable place within 8 of middle, or middle
        // itself.
        return Fit(want, middle, out Vector2 at)
            ? at
            : (Core.NavGrid.Place(middle, 8f, out Vector2 near) ? near : middle);
    }

    // Every step around the arena's middle, kept only where it is walking ground, flat, and
    // reachable from the middle.
    static void LookOver(Vector2 middle)
    {
        ArenaMap map = ArenaMap.Current;
        // A survey is kept per map. It is redone only for a new map, or when it found fewer than
        // Enough spots and the retry time has passed.
        if (map == null || (_of == map && (Good.Count >= Enough || Time.unscaledTime < _retry)))
        {
            return;
        }
        _of = map;
        // Set before the survey, so one that fails or finds little waits 5 seconds before the next
        // try.
        _retry = Time.unscaledTime + 5f;
        Good.Clear();
        if (!Core.NavGrid.Walkable(middle) && Core.NavGrid.Place(middle, 8f, out Vector2 moved))
        {
            // The middle does not always stand on walkable ground.
            middle = moved;
        }
        // One flood over the grid's own ground gives every place its route back to the middle.
        NavGrid.Reach reach = Core.NavGrid.Spread(middle, (map.HalfW + map.HalfH) * 2f, false);
        // With no flood there are no spots: Good stays empty and the retry time decides the next
        // try.
        if (reach == null)
        {
            return;
        }
        // The survey keeps one unit off each edge. With HalfW 10 the columns run from -9 to 8.5,
        // in 15 steps of 1.25.
        for (float z = -map.HalfH + 1f; z <= map.HalfH - 1f; z += Step)
        {
            for (float x = -map.HalfW + 1f; x <= map.HalfW - 1f; x += Step)
            {
                Vector2 step = map.Centre + new Vector2(x, z);
                if (Core.NavGrid.Walkable(step) && Environment.Cliff.HeightAt(step) < Plain
                    && reach.To(step, out _))
                {
                    Good.Add(step);
                }
            }
        }
        Debug.Log($"[ArenaGround] {map.Title}: {Good.Count} good spots to put people up on");
    }
}
