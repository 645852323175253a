/*
 * Turns a build profile's menu description into the title menu's lines, using the entries and game
 * modes the build offers. The public Lines first gathers every offered entry that some profile
 * line names, then walks the profile's menu in order, recursing into groups. A "modes" line stands
 * for whatever offered entries no line names, and a "used" set shared across the whole walk keeps
 * any entry from appearing twice. Lines that cannot be built are skipped, with a message added to
 * the optional notes list instead of an exception. Host and join lines get connect options merged
 * from every host or join line aimed at the same mode.
 */
using System;
using System.Collections.Generic;

namespace Modes.Profiles
{
    /// <summary>
    /// The profile's order turned into the lines themselves.
    /// </summary>
    public static class MenuPlan
    {
        /// <summary>
        /// Default labels, used whenever a profile line gives no label of its own.
        /// </summary>
        public const string PlayLabel = "Play";
        public const string HostLabel = "Host a game";
        public const string JoinLabel = "Join a game";

        public const string SettingsLabel = "Settings";
        public const string QuitLabel = "Quit";

        public const string LoadoutsLabel = "Loadouts";
        public const string ProfileLabel = "Profile";
        public const string RankedLabel = "Ranked duels";

        public const string LeaderboardsLabel = "Leaderboards";
        public const string ModsLabel = "Mods";

        /// <summary>
        /// Entry ids that continue, new-game and load lines pick from the campaign; Picked matches
        /// them against entry ids ignoring case.
        /// </summary>
        public const string ContinueId = "continue";
        public const string NewGameId = "new";
        public const string LoadId = "load";

        public static List<MenuLine> Lines(BuildProfile profile, IReadOnlyList<MenuEntry> offered,
            IReadOnlyList<GameMode> modes, List<string> notes = null)
        {
            // Null inputs become the standard profile and empty lists, so the method still returns
            // at least the Quit line.
            profile ??= BuildProfile.Standard();
            offered ??= Array.Empty<MenuEntry>();
            modes ??= Array.Empty<GameMode>();
            // The first mode in the list is treated as the campaign; with no modes it is null, and
            // every campaign line then picks nothing.
            GameMode campaign = modes.Count > 0 ? modes[0] : null;

            // What the profile names keeps its place; what it does not name and
            // the build still offers goes where the profile's "modes" line stands.
            HashSet<MenuEntry> claimed = new();
            // Claims are collected over all lines before any line is placed, so a "modes" line
            // placed before the line that names an entry still leaves that entry out.
            foreach (ProfileLine line in profile.AllLines)
            {
                foreach (MenuEntry entry in Picked(line, offered, modes, campaign))
                    claimed.Add(entry);
            }
            // One set is shared by the top level and every group, so an entry placed in one group
            // is not listed again in another.
            HashSet<MenuEntry> used = new();
            List<MenuLine> result = Lines(profile, profile.Menu, offered, modes, campaign, claimed, used, notes);

            // For example, a profile whose only line names a mode this build lacks yields one note
            // and no lines, and Quit is added so the menu is never empty.
            if (result.Count == 0)
            {
                Note(notes, $"the profile {profile.Name} leaves the menu without a line in this build: Quit is added");
                result.Add(new MenuLine { Action = LineAction.Quit, Label = QuitLabel });
            }
            return result;
        }

        private static List<MenuLine> Lines(BuildProfile profile, List<ProfileLine> list,
            IReadOnlyList<MenuEntry> offered, IReadOnlyList<GameMode> modes, GameMode campaign,
            HashSet<MenuEntry> claimed, HashSet<MenuEntry> used, List<string> notes)
        {
            List<MenuLine> result = new();

            foreach (ProfileLine line in list)
            {
                switch (line.Kind)
                {
                    // Unclaimed entries go in offered order under their own labels.
                    case LineKind.Modes:
                        foreach (MenuEntry entry in offered)
                        {
                            if (entry is not null && !claimed.Contains(entry))
                                Add(result, used, Of(entry, null));
                        }
                        break;

                    case LineKind.Mode:
                    {
                        // The profile's label is used only when exactly one entry is picked; a
                        // mode line with no entry id that matches three entries gives three lines
                        // under the entries' own labels.
                        GameMode mode = Find(modes, line.Mode);
                        List<MenuEntry> picked = Picked(line, offered, modes, campaign);

                        // An unknown mode also picks nothing, so the loop below adds nothing after
                        // the note.
                        if (mode is null)
                            Note(notes, $"\"mode\" {line.Mode}: there is no such mode in this build");
                        else if (picked.Count == 0)
                        {
                            Note(notes, $"\"mode\" {line.Mode}: it has no main-menu line" +
                                        (line.Entry is null ? "" : $" \"{line.Entry}\"") + " in this build");
                        }

                        foreach (MenuEntry entry in picked)
                            Add(result, used, Of(entry, picked.Count == 1 ? line.Label : null));
                        break;
                    }

                    // A singleplayer line picks all of the campaign's entries and ignores its
                    // label; the other three kinds pick the one campaign entry with their fixed
                    // id.
                    case LineKind.Singleplayer:
                    case LineKind.Continue:
                    case LineKind.NewGame:
                    case LineKind.Load:
                    {
                        List<MenuEntry> picked = Picked(line, offered, modes, campaign);
                        if (picked.Count == 0)
                            Note(notes, $"\"{BuildProfile.Word(line.Kind)}\": the campaign has no such line in this build");

                        foreach (MenuEntry entry in picked)
                        {
                            // A "new" entry becomes a new-game line carrying the scene and spawn
                            // only when the profile gives one of them; otherwise it keeps the
                            // entry's own action through Of.
                            bool startsANewGame = entry.Id == NewGameId && (line.Scene is not null || line.Spawn.HasValue);
                            string label = line.Kind == LineKind.Singleplayer ? null : line.Label;
                            Add(result, used, startsANewGame
                                ? new MenuLine
                                {
                                    Action = LineAction.NewGame,
                                    Label = label ?? entry.Label,
                                    Entry = entry,
                                    Mode = entry.Mode ?? campaign,
                                    Scene = line.Scene,
                                    Spawn = line.Spawn,
                                }
                                : Of(entry, label));
                        }
                        break;
                    }

                    case LineKind.Play:
                    {
                        // The mode comes from the server's mode, not from the line's mode, and may
                        // be either listen or dedicated; a missing mode falls back to the default
                        // id in Shared.
                        GameMode mode = Shared(modes, line.Server?.Mode, "play", notes, Hosting.Listen | Hosting.Dedicated);
                        if (mode is not null)
                            result.Add(new MenuLine
                            {
                                Action = LineAction.Play,
                                Label = line.Label ?? PlayLabel,
                                Mode = mode,
                                Connect = new ConnectOptions
                                {
                                    Pages = ConnectPages.Join,
                                    Start = ConnectPages.Join,
                                    Join = JoinWays.Address,
                                    Server = line.Server,
                                    JoinNow = true,
                                },
                            });
                        break;
                    }

                    case LineKind.Host:
                    {
                        // Hosting from the menu needs a mode that supports listen hosting.
                        GameMode mode = Shared(modes, line.Mode, "host", notes, Hosting.Listen);
                        if (mode is not null)
                            result.Add(new MenuLine
                            {
                                Action = LineAction.Host,
                                Label = line.Label ?? HostLabel,
                                Mode = mode,
                                Connect = Sheet(profile, line, mode, modes),
                            });
                        break;
                    }

                    case LineKind.Join:
                    {
                        GameMode mode = Shared(modes, line.Mode, "join", notes, Hosting.Listen | Hosting.Dedicated);
                        if (mode is not null)
                            result.Add(new MenuLine
                            {
                                Action = LineAction.Join,
                                Label = line.Label ?? JoinLabel,
                                Mode = mode,
                                Connect = Sheet(profile, line, mode, modes),
                            });
                        break;
                    }

                    // Development lines list every non-campaign mode with a negative menu order
                    // that can run offline, titled by its title or else its id.
                    case LineKind.Dev:
                    {
                        int before = result.Count;
                        foreach (GameMode mode in modes)
                        {
                            if (mode is not null && mode != campaign && mode.Info.MenuOrder < 0
                                && (mode.Info.Hosting & Hosting.Offline) != 0)
                            {
                                result.Add(new MenuLine { Action = LineAction.Offline, Label = mode.Info.Title ?? mode.Info.Id, Mode = mode });
                            }
                        }
                        // An unchanged count means no development mode qualified.
                        if (result.Count == before)
                            Note(notes, "\"dev\": no development mode in this build (they are only in editor and development builds)");
                        break;
                    }

                    // These lines always appear: they carry only an action and a label, and
                    // ProfileBoot maps the action to a screen or to the caller's own callbacks.
                    case LineKind.Settings:
                        result.Add(new MenuLine { Action = LineAction.Settings, Label = line.Label ?? SettingsLabel });
                        break;

                    case LineKind.Quit:
                        result.Add(new MenuLine { Action = LineAction.Quit, Label = line.Label ?? QuitLabel });
                        break;

                    case LineKind.Loadouts:
                        result.Add(new MenuLine { Action = LineAction.Loadouts, Label = line.Label ?? LoadoutsLabel });
                        break;

                    case LineKind.Profile:
                        result.Add(new MenuLine { Action = LineAction.Profile, Label = line.Label ?? ProfileLabel });
                        break;

                    case LineKind.Ranked:
                        result.Add(new MenuLine { Action = LineAction.Ranked, Label = line.Label ?? RankedLabel });
                        break;

                    case LineKind.Leaderboards:
                        result.Add(new MenuLine { Action = LineAction.Leaderboards, Label = line.Label ?? LeaderboardsLabel });
                        break;

                    case LineKind.Mods:
                        result.Add(new MenuLine { Action = LineAction.Mods, Label = line.Label ?? ModsLabel });
                        break;

                    case LineKind.Group:
                    {
                        // A group's children are built with the same claimed and used sets; a
                        // group that would be empty is dropped with a note rather than shown with
                        // no lines.
                        List<MenuLine> lines = Lines(profile, line.Lines, offered, modes, campaign, claimed, used, notes);
                        if (lines.Count == 0)
                            Note(notes, $"the group \"{line.Label}\" has no line this build can give: left out");
                        else
                            result.Add(new MenuLine { Action = LineAction.Group, Label = line.Label, Children = lines });
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>The labels, in lines' order, ready for a selector.</summary>
        public static string[] Labels(IReadOnlyList<MenuLine> lines)
        {
            // Index i of the result is the label of line i, so a selector's index maps straight
            // back to its line.
            string[] labels = new string[lines.Count];
            for (int i = 0; i < lines.Count; i++)
                labels[i] = lines[i].Label;
            return labels;
        }

        /// <summary>The offered entries a line picks: its mode's, or the campaign's, by id.</summary>
        private static List<MenuEntry> Picked(ProfileLine line, IReadOnlyList<MenuEntry> offered,
            IReadOnlyList<GameMode> modes, GameMode campaign)
        {
            List<MenuEntry> result = new();
            GameMode mode;
            string id = null;

            // Only mode and campaign kinds pick entries; every other kind picks none and so claims
            // nothing.
            switch (line.Kind)
            {
                case LineKind.Mode:
                    mode = Find(modes, line.Mode);
                    id = line.Entry;
                    break;
                case LineKind.Singleplayer: mode = campaign; break;
                case LineKind.Continue: mode = campaign; id = ContinueId; break;
                case LineKind.NewGame: mode = campaign; id = NewGameId; break;
                case LineKind.Load: mode = campaign; id = LoadId; break;
                default: return result;
            }
            if (mode is null)
                return result;

            foreach (MenuEntry entry in offered)
            {
                // An entry qualifies when it belongs to the chosen mode and, if an id is set, has
                // that id regardless of case.
                if (entry is not null && entry.Mode == mode && (id is null || string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase)))
                    result.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// A plain entry line: the given label wins, otherwise the entry's own label.
        /// </summary>
        private static MenuLine Of(MenuEntry entry, string label)
            => new() { Action = LineAction.Entry, Label = label ?? entry.Label, Entry = entry, Mode = entry.Mode };

        /// An entry belongs to one line: the title menu does not list it twice.
        private static void Add(List<MenuLine> lines, HashSet<MenuEntry> used, MenuLine line)
        {
            // Lines with no entry are always added; HashSet.Add returns false for an entry already
            // placed, so a repeat is dropped silently.
            if (line.Entry is null || used.Add(line.Entry))
                lines.Add(line);
        }

        /// <summary>The names, address and room a line starts its sheet with - its own, then the other lines in it.</summary>
        private static ConnectOptions Sheet(BuildProfile profile, ProfileLine own, GameMode mode, IReadOnlyList<GameMode> modes)
        {
            // The line's own page is both the only page so far and the one the sheet opens on.
            ConnectPages page = own.Kind == LineKind.Host ? ConnectPages.Host : ConnectPages.Join;
            ConnectOptions options = new() { Pages = page, Start = page };
            Ways(options, own);

            // Other host or join lines for the same mode add their page and settings, so one
            // connect screen can offer both hosting and joining.
            foreach (ProfileLine other in profile.AllLines)
            {
                if (other == own)
                    continue;
                if (other.Kind is not (LineKind.Host or LineKind.Join))
                    continue;
                // A line with no mode counts as the default mode, the same default Shared uses.
                if (Find(modes, other.Mode ?? "rp") != mode)
                    continue;
                ConnectPages which = other.Kind == LineKind.Host ? ConnectPages.Host : ConnectPages.Join;
                // The first line for each page wins, and the line's own page is already set, so
                // later lines cannot overwrite it.
                if (options.Has(which))
                    continue;
                // A host page is added only if the mode can be hosted with a listen server.
                if (which == ConnectPages.Host && (mode.Info.Hosting & Hosting.Listen) == 0)
                    continue;
                options.Pages |= which;
                Ways(options, other);
            }
            return options;
        }

        /// <summary>
        /// Host lines supply host, port and player count; join lines supply only the ways of
        /// joining.
        /// </summary>
        private static void Ways(ConnectOptions options, ProfileLine line)
        {
            if (line.Kind == LineKind.Host)
            {
                options.Host = line.Host;
                options.Port = line.Port;
                options.Players = line.Players;
            }
            else
                options.Join = line.Join;
        }

        /// <summary>The mode a line shows, checked against the way it is used; null and a note when it cannot.</summary>
        private static GameMode Shared(IReadOnlyList<GameMode> modes, string id, string word, List<string> notes, Hosting how)
        {
            // With no id given, the default mode id is looked up.
            id ??= "rp";
            GameMode mode = Find(modes, id);
            if (mode is null)
            {
                Note(notes, $"\"{word}\": there is no mode called {id} in this build");
                return null;
            }
            // The mode must share at least one flag with how; Listen or Dedicated accepts either
            // kind of mode.
            if ((mode.Info.Hosting & how) == 0)
            {
                // The wording follows the requested way: listen-only means hosting, anything else
                // means joining.
                Note(notes, $"\"{word}\": {mode.Info.Id} cannot be " + (how == Hosting.Listen ? "hosted from the game" : "joined"));
                return null;
            }
            return mode;
        }

        private static GameMode Find(IReadOnlyList<GameMode> modes, string id)
        {
            // An empty id matches nothing; otherwise the first mode whose id matches, ignoring
            // case, is returned.
            if (string.IsNullOrEmpty(id))
                return null;
            foreach (GameMode mode in modes)
            {
                if (mode is not null && string.Equals(mode.Info.Id, id, StringComparison.OrdinalIgnoreCase))
                    return mode;
            }
            return null;
        }

        /// <summary>
        /// With no notes list the message is dropped.
        /// </summary>
        private static void Note(List<string> notes, string note)
            => notes?.Add(note);
    }
}
