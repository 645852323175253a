using System;

namespace Modes
{
    /// <summary>Who may run a mode's world: this machine alone, a game that hosts others, a dedicated server.</summary>
    [Flags]
    public enum Hosting
    {
        Offline = 1,
        Listen = 2,
        Dedicated = 4,
    }
}
