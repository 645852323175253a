/*
 * Each feature is a single bit, 0 to 25, so a mode's set is combined with | and tested with & or
 * HasFlag; None is the empty set, with no bits.
 */
using System;

namespace Modes
{
    /// <summary>What a mode allows; a mode's Features holds every one it does.</summary>
    [Flags]
    public enum Feature
    {
        None = 0,
        Pause = 1 << 0,
        TimeScale = 1 << 1,
        TimeSkip = 1 << 2,
        PhotoMode = 1 << 3,
        LocalSaves = 1 << 4,
        Story = 1 << 5,
        Achievements = 1 << 6,
        PlayerVsPlayer = 1 << 7,
        Respawn = 1 << 8,
        Chat = 1 << 9,
        BreakGates = 1 << 10,
        BreakFences = 1 << 11,
        Dressing = 1 << 12,
        GmTools = 1 << 13,
        Growth = 1 << 14,
        Hunger = 1 << 15,
        Jail = 1 << 16,
        Livestock = 1 << 17,
        Reputation = 1 << 18,
        Skills = 1 << 19,
        StartingKit = 1 << 20,
        Threats = 1 << 21,
        Trading = 1 << 22,
        Villagers = 1 << 23,
        WildHerds = 1 << 24,
        Wildfire = 1 << 25,
    }
}
