using System;
using System.Collections.Generic;
using Net.Session;
using static Modes.Profiles.MenuPlan;

namespace Modes.Profiles
{
    /// <summary>What a menu line asks for: a mode's menu, or one of the game's own actions.</summary>
    public enum LineAction : byte
    {
        /// <summary>Opens the mode's menu.</summary>
        Open,
        /// <summary>Starts a game in the mode.</summary>
        Play,
        /// <summary>Hosts a game of the mode.</summary>
        Host,
        /// <summary>Joins a game of the mode.</summary>
        Join,
        /// <summary>Picks the world back up.</summary>
        Continue,
        /// <summary>Loads a saved world.</summary>
        Load,
        /// <summary>The settings screen.</summary>
        Settings,
        /// <summary>The developer's things.</summary>
        Dev,
        /// <summary>Every mode, to pick one.</summary>
        Modes,
        /// <summary>Quits the game.</summary>
        Quit,
        /// <summary>The player's profile.</summary>
        Profile,
        /// <summary>The player's loadouts.</summary>
        Loadouts,
        /// <summary>A group of lines - nothing on the click but opening the lines listed.</summary>
        Group,
        /// <summary>An entry the build offers, as it stands.</summary>
        Entry,
        /// <summary>Starts a new game at the line's own scene and spawn.</summary>
        NewGame,
        /// <summary>Plays the mode on this machine alone.</summary>
        Offline,
        /// <summary>The ranked duels screen.</summary>
        Ranked,
        /// <summary>The leaderboards.</summary>
        Leaderboards,
        /// <summary>The mods screen.</summary>
        Mods,
    }

    /// <summary>The buttons a menu holds, a mode's menu's just as the profile's are.</summary>
    public sealed class MenuLine
    {
        /// <summary>
        /// Decides which fields matter: Scene and Spawn for Play, Connect for Host and Join,
        /// Children for Group.
        /// </summary>
        public LineAction Action;
        public string Label;
        public MenuEntry Entry;

        /// <summary>Which mode the line is for.</summary>
        public GameMode Mode;

        /// <summary>Play: the scene to load by name, or null for the mode's own.</summary>
        public string Scene;

        /// <summary>Play: where to stand in the named scene (null is the scene's first spot).</summary>
        public Spot? Spawn;

        /// <summary>Host/Join: the ways in; the mode's own default if null.</summary>
        public ConnectOptions Connect;

        /// <summary>A group's own lines (<see cref="LineAction.Group"/>); null for an ordinary line.</summary>
        public List<MenuLine> Children;

        /// <summary>Whether a line is one of the online ways in (Host/Join/Play).</summary>
        public bool Online => Action == LineAction.Play || Action == LineAction.Host || Action == LineAction.Join;
        /// <summary>
        /// The mode shows only when set, e.g. a line labelled "Start" with Action Play and no mode
        /// gives "Start (Play)".
        /// </summary>
        public override string ToString() => Label + " (" + Action + (Mode != null ? " " + Mode : "") + ")";
    }
}
