// The host's part, as the Unity player does it: load the game, list the scenes in the build, and
// hand both to the stand-in engine. The game reads its own command line.
using System.Reflection;
using UnityEngine;

public static class Start
{
    /// <summary>The scenes in the build, the first one loaded at the start.</summary>
    public static readonly string[] Scenes =
    {
        "MainMenu", "MainGame", "ArenaAlpha", "BrawlArena", "SasovSiege",
        "ArenaFord", "ArenaFarm", "ArenaQuarry", "ArenaYard", "ArenaChest",
    };

    private static int Main()
    {
        return EngineHost.Run(Assembly.Load("Program"), Scenes);
    }
}
