namespace Modes.Profiles
{
    /// <summary>What one line of a profile's menu does.</summary>
    public enum LineKind
    {
        Modes,
        Mode,
        Singleplayer,
        Continue,
        NewGame,
        Load,
        Play,
        Host,
        Join,
        Dev,
        Settings,
        Quit,
        Group,
        Loadouts,
        Profile,
        Ranked,
        Leaderboards,
        Mods,
    }
}
