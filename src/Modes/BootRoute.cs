using System;
using Modes.Profiles;
using Net;

namespace Modes
{
    /// <summary>
    /// What the command line, or a build profile, asked to happen.
    /// </summary>
    public enum BootAction
    {
        /// <summary>No profile: the normal front door, a main menu that waits for the player.</summary>
        Campaign,
        /// <summary>Play a mode offline, straight away, with nobody else needed.</summary>
        Offline,
        /// <summary>Host a mode for others (a listen server; this machine plays too).</summary>
        Host,
        /// <summary>Connect to a running server.</summary>
        Join,
        /// <summary>A server with no player character on it.</summary>
        Dedicated,
        /// <summary>The command line was wrong; say how and stop.</summary>
        Exit,
    }

    /// <summary>
    /// What the command line asked for. <see cref="BootRoute.Decide"/> works it out from the command
    /// line and the build profile alone.
    /// </summary>
    public struct BootPlan
    {
        /// <summary>
        /// A default plan is Campaign with no mode.
        /// </summary>
        public BootAction Action;
        /// <summary>The mode to run, when there is one.</summary>
        public GameMode Mode;
        /// <summary>Where to connect, when the action is <see cref="BootAction.Join"/>.</summary>
        public ConnectRequest Connect;
        /// <summary>
        /// Whether the game goes through the relay rather than a direct address.
        /// </summary>
        public bool Relay;
        /// <summary>The port to host on, when there is no request to carry one.</summary>
        public ushort Port;
        /// <summary>The seat count to host for: the mode's, unless the player asked for fewer.</summary>
        public int MaxPlayers;
        /// <summary>The process exit code when the action is <see cref="BootAction.Exit"/>.</summary>
        public int ExitCode;
        /// <summary>Why, when the command line cannot be followed. Shown, never swallowed.</summary>
        public string Problem;
        /// <summary>
        /// The build profile's start that led here, when there is one.
        /// </summary>
        public ProfileStart Start;

        /// <summary>True when the route is a network game rather than play offline or a menu.</summary>
        public bool Online
        {
            get
            {
                return Action == BootAction.Host || Action == BootAction.Join
                    || Action == BootAction.Dedicated;
            }
        }

        public override string ToString()
        {
            // The action, then the mode, the profile start and the problem, each only when set.
            return Action + (Mode != null ? " " + Mode : "")
                + (Start != null ? " [profile: " + Start + "]" : "")
                + (Problem != null ? " (" + Problem + ")" : "");
        }
    }

    public static class BootRoute
    {
        /// <summary>
        /// The mode a dedicated server runs when none is named.
        /// </summary>
        public const string DefaultServerMode = "rp";

        /// <summary>
        /// The mode a bare <c>-host</c> hosts.
        /// </summary>
        public const string DefaultHostMode = "rp";

        /// <summary>
        /// Decides what the command line, or a build profile, asked to happen.
        /// 
        /// A headless launch, <c>-server</c>, or a dedicated profile with no host or join on the
        /// command line runs a dedicated server. Otherwise the command line wins; a profile's other
        /// starts apply only when the command line names no mode.
        /// </summary>
        public static BootPlan Decide(ModeArgs args, bool headless, Func<string, GameMode> find,
                                      GameMode campaign, string parseError = null,
                                      BuildProfile profile = null)
        {
            // A null args reads as an empty command line.
            if (args == null) args = new ModeArgs();
            ProfileStart start = profile != null ? profile.Start : null;
            // Whether the command line itself asks to host or join.
            bool mentions = args.Host || args.Connect != null || args.JoinCode != null;

            // Checked before the parse error, so a headless or -server launch with a bad command
            // line exits with a code instead of reaching a menu.
            if (headless || args.Server
                || (start != null && start.Kind == StartKind.Dedicated && !mentions))
                return Dedicated(args, find, parseError, start);

            // From here on a bad command line shows in the menu and the game goes on.
            if (parseError != null) return Menu(campaign, "The command line was not understood: " + parseError);

            // A join asked for on the command line.
            if (args.Connect != null) return Join(args, false);
            // -connect wins over everything below it, -host included. A join code alone joins
            // through the relay; with -host it is left to the host branch.
            if (args.JoinCode != null && !args.Host) return Join(args, true);

            if (args.Host)
            {
                string id = args.Mode ?? DefaultHostMode;
                GameMode m = find(id);
                if (m == null) return Menu(campaign, "There is no mode called \"" + args.Mode + "\" to host.");
                if ((m.Info.Hosting & Hosting.Listen) == 0)
                    return Menu(campaign, m.Info.Title + " cannot be hosted from the game.");
                return new BootPlan { Action = BootAction.Host, Mode = m, Relay = args.Relay, Port = args.Port,
                    MaxPlayers = MostPlayers(args, m) };
            }

            // From here on, a mode named on the command line means the profile's start is not
            // used.
            if (args.Mode == null)
            {
                // With no mode named, a profile may choose the start; without one, the campaign.
                if (start == null || start.Kind == StartKind.None)
                    return new BootPlan { Action = BootAction.Campaign, Mode = campaign };
                return Autostart(start, args, find, campaign);
            }

            GameMode game = find(args.Mode);
            if (game == null) return Menu(campaign, "There is no mode called \"" + args.Mode + "\".");
            // Naming the campaign is the same as naming nothing, except that the profile is
            // ignored.
            if (game == campaign) return new BootPlan { Action = BootAction.Campaign, Mode = campaign };
            if ((game.Info.Hosting & Hosting.Offline) != 0)
                return new BootPlan { Action = BootAction.Offline, Mode = game, MaxPlayers = 1 };
            // A mode that cannot be played offline does not start here without -host or a join.
            return Menu(campaign, game.Info.Title + " is played with others: add -host, or join with -connect or -join.");
        }

        /// <summary>
        /// How many the host seats: the mode's own ceiling (<see cref="ModeInfo.MaxPlayers"/>), unless
        /// the player asked for a number with <c>-maxplayers</c>. Asking for more than the mode offers
        /// is honoured as far as the mode allows (<see cref="ModeInfo.MostPlayers"/>), not refused.
        /// </summary>
        public static int MostPlayers(ModeArgs args, GameMode mode, bool dedicated = false)
        {
            // With MaxPlayers 8 and MostPlayers 16: no -maxplayers gives 8, 12 gives 12, 20 gives
            // 16. A ceiling of 0 still seats one, and a MostPlayers below the ceiling never lowers
            // it.
            int ceiling = Math.Max(1, mode.Info.MaxPlayers);
            int most    = Math.Max(ceiling, mode.Info.MostPlayers(dedicated));
            return args == null || args.MaxPlayers <= 0 ? ceiling : Math.Min(args.MaxPlayers, most);
        }

        /// <summary>
        /// A profile that names what to start: a host, a mode, a server to play on, or the campaign.
        /// A profile that names something this build does not have comes back as the campaign with
        /// the problem set: a player is never stuck behind a profile this build does not know.
        /// </summary>
        static BootPlan Autostart(ProfileStart start, ModeArgs args, Func<string, GameMode> find,
                                  GameMode campaign)
        {
            switch (start.Kind)
            {
                case StartKind.Host:
                {
                    string id = start.Mode ?? DefaultHostMode;
                    GameMode m = find(id);
                    if (m == null) return Menu(campaign, "The build's profile hosts \"" + id + "\", which is not in this build.");
                    if ((m.Info.Hosting & Hosting.Listen) == 0)
                        return Menu(campaign, m.Info.Title + " cannot be hosted from the game.");
                    // The profile's own count is capped by MaxPlayers alone, not the higher
                    // MostPlayers: 12 against a ceiling of 8 gives 8. A non-zero port in the
                    // profile beats -port.
                    int most = Math.Max(1, m.Info.MaxPlayers);
                    // Only a direct profile hosts without the relay.
                    return new BootPlan { Action = BootAction.Host, Mode = m, Relay = start.Host != HostWays.Direct,
                        Port = start.Port != 0 ? start.Port : args.Port,
                        MaxPlayers = start.Players > 0 ? Math.Min(start.Players, most) : MostPlayers(args, m),
                        Start = start };
                }
                case StartKind.Mode:
                {
                    GameMode game = find(start.Mode);
                    if (game == null)
                        return Menu(campaign, "The build's profile plays \"" + start.Mode + "\", which is not in this build.");
                    if (game == campaign) return new BootPlan { Action = BootAction.Campaign, Mode = campaign };
                    if ((game.Info.Hosting & Hosting.Offline) != 0)
                        return new BootPlan { Action = BootAction.Offline, Mode = game, MaxPlayers = 1,
                            Start = start };
                    return Menu(campaign, game.Info.Title + " is played with others: the profile should host or play it.");
                }
                case StartKind.Play:
                    // A play profile reaches the campaign with its start attached.
                    if (start.Server == null)
                        return Menu(campaign, "The build's profile plays on a server it does not name.");
                    // No connect request is made here; the server stays in Start.
                    return new BootPlan { Action = BootAction.Campaign, Mode = campaign, Start = start };
                case StartKind.NewGame:
                case StartKind.Continue:
                    return new BootPlan { Action = BootAction.Campaign, Mode = campaign, Start = start };
                // None, Dedicated and any unlisted kind start the campaign without the start.
                // Decide never sends a Dedicated start here: it either runs the server or returns
                // a host or join first.
                default:
                    return new BootPlan { Action = BootAction.Campaign, Mode = campaign };
            }
        }

        static BootPlan Dedicated(ModeArgs args, Func<string, GameMode> find, string parseError,
                                  ProfileStart start)
        {
            // Every failure here exits rather than falling back to the menu.
            if (parseError != null) return Exit("the command line was not understood: " + parseError);
            if (args.Host) return Exit("-host is a game hosting from its screen, not a dedicated server");
            if (args.Connect != null || args.JoinCode != null)
                return Exit("a dedicated server does not join anyone (-connect / -join)");

            // The mode the command line did not name, a dedicated profile fills in; what it named wins.
            string id = args.Mode ?? (start != null && start.Kind == StartKind.Dedicated ? start.Mode : null) ?? DefaultServerMode;
            // -mode first, then a dedicated profile's mode, then DefaultServerMode.
            GameMode mode = find(id);
            if (mode == null) return Exit("there is no mode called \"" + id + "\"");
            if ((mode.Info.Hosting & Hosting.Dedicated) == 0)
                return Exit("the mode \"" + mode.Info.Id + "\" cannot run on a dedicated server");

            // Seats may reach the mode's dedicated limit. Only a dedicated start is attached; a
            // headless launch with another kind of profile runs without it.
            return new BootPlan { Action = BootAction.Dedicated, Mode = mode, Port = args.Port,
                MaxPlayers = MostPlayers(args, mode, true),
                Start = start != null && start.Kind == StartKind.Dedicated ? start : null };
        }

        static BootPlan Join(ModeArgs args, bool relay)
        {
            // A relay join keeps only the join code and a direct one only the address; the port,
            // name and key go either way.
            return new BootPlan { Action = BootAction.Join, Relay = relay,
                Connect = new ConnectRequest { Relay = relay, Address = relay ? null : args.Connect,
                    Port = args.Port, JoinCode = relay ? args.JoinCode : null,
                    Name = args.Name, Key = args.Key } };
        }

        static BootPlan Menu(GameMode campaign, string problem)
        {
            // Campaign with Problem set, so the menu can show the reason.
            return new BootPlan { Action = BootAction.Campaign, Mode = campaign, Problem = problem };
        }

        static BootPlan Exit(string problem)
        {
            // Exit code 2 for every refusal.
            return new BootPlan { Action = BootAction.Exit, ExitCode = 2, Problem = problem };
        }
    }
}
