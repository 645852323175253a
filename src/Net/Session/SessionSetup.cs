/*
 * Turns launch settings into session inputs. It chooses a data folder and assembles a ServerPlan
 * with the whitelist, ban list, admission rules, welcome info, tick rate and notes for the
 * operator. It also computes player caps, builds client join payloads and parses host:port
 * addresses. The Try methods report problems as a false result with an error message, while
 * ServerPlan.Notes gathers warnings that do not stop a start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Modes;
using Net.Wire;

namespace Net.Session
{
    public static class SessionSetup
    {
        public const string WhitelistName = "whitelist.json";
        public const string BansName = "bans.json";
        public const string ServerFolder = "Server";
        public const string HostedFolder = "Hosted";

        public const ushort DefaultPort = 7777;

        public const string NoAddressReason = "Type the server's address.";
        public const string BadAddressReason = "\"{0}\" is not an address (write host or host:port).";

        public static string DataFolder(string persistentDataPath, ModeArgs args, bool dedicated)
        {
            // An explicit data argument wins and is made absolute. Otherwise a dedicated server
            // uses root/Server, and a hosted world uses root/Hosted/world, with "village" when no
            // world is given.
            if (!string.IsNullOrWhiteSpace(args?.Data))
                return Path.GetFullPath(args.Data.Trim());

            string root = persistentDataPath ?? string.Empty;
            return dedicated
                ? Path.Combine(root, ServerFolder)
                : Path.Combine(root, HostedFolder, args?.World ?? "village");
        }

        public static bool TryServer(in ServerFacts facts, ModeInfo mode, ModeArgs args,
            string dataFolder, bool listenHost, int maxPlayers, Func<JoinInfo, string> veto,
            out ServerPlan plan, out string error)
        {
            plan = null;
            error = null;

            // Null args become defaults, so later reads of args need no null checks.
            args = args ?? new ModeArgs();
            if (mode == null) { error = "No mode to serve"; return false; }
            if (string.IsNullOrWhiteSpace(dataFolder)) { error = "No data folder"; return false; }

            ServerPlan made = new() { DataFolder = dataFolder };

            try { Directory.CreateDirectory(dataFolder); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
            {
                error = "Cannot use the data folder " + dataFolder + ": " + exception.Message;
                return false;
            }

            string whitelistPath = Path.Combine(dataFolder, WhitelistName);
            made.Whitelist = new WhitelistFile(whitelistPath, 5.0);

            if (!File.Exists(whitelistPath))
            {
                // With no file, a listen host writes an open whitelist and goes on. A dedicated
                // server only notes it and stays closed until players are listed.
                if (listenHost)
                {
                    if (!made.Whitelist.Save(new Whitelist(true, null), out string wrote))
                    {
                        error = "Cannot write " + whitelistPath + ": " + wrote;
                        return false;
                    }

                    made.Notes.Add("No whitelist yet: wrote an open one to " + whitelistPath +
                        " - anyone with the address or join code may come in (each name keeps to the key it first came with); " +
                        "set \"open\": false and list the players to close the village.");
                }
                else
                {
                    made.Notes.Add("No whitelist at " + whitelistPath +
                        ": nobody can join until it lists them (console: whitelist add <name> [steamId] [roles]), " +
                        "or start with -auth none for a LAN test.");
                }
            }

            // A failed load that sets LastError is noted; a failed load without one adds no note.
            if (!made.Whitelist.Load() && made.Whitelist.LastError != null)
                made.Notes.Add("The whitelist does not read (" + made.Whitelist.LastError + "): the village stays closed until it is fixed.");

            made.BansPath = Path.Combine(dataFolder, BansName);
            // An unreadable ban list aborts the plan, unlike whitelist problems.
            if (!BanList.TryLoad(made.BansPath, out BanList bans, out string banError))
            {
                error = "The ban list does not read (" + banError + "); fix or remove it before starting.";
                return false;
            }

            int wanted = maxPlayers > 0 ? maxPlayers : args.MaxPlayers;
            int cap = Cap(maxPlayers, args, mode, dedicated: !listenHost);

            // For example, no explicit max, -maxplayers 40 and a mode limit of 16 give a cap of 16
            // and the note "-maxplayers for 40 players: ... takes at most 16."
            if (wanted > cap && cap > 0)
            {
                made.Notes.Add(string.Format("{0} for {1} players: {2} takes at most {3}.",
                    maxPlayers > 0 ? "Asked" : "-maxplayers", wanted, mode.Title, cap));
            }

            made.Admission = new Admission(in facts, made.Whitelist.Current, bans, cap)
            {
                Auth = string.Equals(args.Auth, "none", StringComparison.OrdinalIgnoreCase) ? AuthMode.None : AuthMode.Key,
                ModeVeto = veto,
                InviteWord = Invite.Server,
            };

            if (made.Admission.InviteWord != null)
            {
                made.Notes.Add(Invite.Unlisted
                    ? "-invitekey: unlisted, only joins with the word get in."
                    : "-password: only joins with the password get in.");
            }

            if (made.Admission.Auth == AuthMode.None)
                made.Notes.Add("-auth none: anyone may join under any name (LAN tests only).");

            made.Welcome = WelcomeOf(mode, args.World);
            // Brawl with no explicit tick and the default 25 runs at 50. An explicit -tick 25
            // keeps 25. Other modes use a positive args.TickHz, or else 25.
            made.TickHz = mode.Id == "brawl" && !args.TickSpecified && args.TickHz == 25 ? 50 : (args.TickHz > 0 ? args.TickHz : 25);

            plan = made;
            return true;
        }

        public static int Cap(int maxPlayers, ModeArgs args, ModeInfo mode, bool dedicated = false)
        {
            int rec = mode != null ? mode.MaxPlayers : 0;
            int most = mode != null ? mode.MostPlayers(dedicated) : 0;

            // The explicit count wins, then a positive args value, then the mode's recommended
            // count; a positive MostPlayers then clamps it. So 0, no args, 8 and 0 give 8.
            int wanted = maxPlayers > 0 ? maxPlayers : (args != null && args.MaxPlayers > 0 ? args.MaxPlayers : rec);
            if (most <= 0) return wanted;

            return Math.Min(wanted, most);
        }

        public static WelcomeInfo WelcomeOf(ModeInfo mode, string world)
        {
            return new WelcomeInfo
            {
                ModeId = mode?.Id ?? string.Empty,
                World = string.IsNullOrEmpty(world) ? "village" : world,
                Scene = mode?.Scene ?? string.Empty,
                ModeProtocol = mode?.Protocol ?? 0,
                Features = (uint)(mode?.Features ?? Modes.Feature.None),
            };
        }

        public static bool TryJoinPayload(in ServerFacts mine, string name, string keyText, ulong steamId,
            string locale, Func<byte[]> installKey, JoinFlags flags, out JoinPayload payload, out string error)
        {
            payload = default;
            error = null;

            // A name is required only when there is no Steam id.
            if (steamId == 0 && Accounts.NormalizeName(name).Length == 0)
            {
                error = "Choose a name of 1 to 24 letters.";
                return false;
            }

            byte[] key;

            if (string.IsNullOrWhiteSpace(keyText))
            {
                // A blank key field uses the installed key, or an empty key if there is none; a
                // field that fails to parse returns its parse error.
                key = installKey?.Invoke() ?? JoinKey.Empty();
            }
            else if (!JoinKey.TryParse(keyText, out key, out error))
            {
                return false;
            }

            // Any key that is not exactly 16 bytes is replaced by an empty key.
            if (key == null || key.Length != 16)
                key = JoinKey.Empty();

            // A missing locale defaults to "en".
            payload = JoinPayload.For(in mine, name, key, steamId, string.IsNullOrEmpty(locale) ? "en" : locale, flags);
            return true;
        }

        public static bool TryAddress(string address, ushort port, out string host, out ushort usePort, out string error)
        {
            host = null;
            // A zero port means DefaultPort unless the text carries one.
            usePort = port != 0 ? port : DefaultPort;
            error = null;

            string text = address?.Trim();

            if (string.IsNullOrEmpty(text))
            {
                error = NoAddressReason;
                return false;
            }

            string portText = null;

            // A bracketed host such as "[::1]:9000" gives host "::1" and port 9000. A missing
            // bracket (-1) or an empty "[]" makes close less than 2.
            if (text[0] == '[')
            {
                int close = text.IndexOf(']');

                if (close < 2)
                {
                    error = string.Format(CultureInfo.InvariantCulture, BadAddressReason, address);
                    return false;
                }

                host = text.Substring(1, close - 1);

                if (close + 1 < text.Length)
                {
                    // After the closing bracket only ":port" may follow.
                    if (text[close + 1] != ':')
                    {
                        error = string.Format(CultureInfo.InvariantCulture, BadAddressReason, address);
                        return false;
                    }

                    portText = text.Substring(close + 2);
                }
            }
            else
            {
                int colons = text.IndexOf(':');

                // Exactly one colon splits host and port. A text with several colons, such as a
                // bare "::1", is taken whole as the host.
                if (colons >= 0 && colons == text.LastIndexOf(':'))
                {
                    host = text.Substring(0, colons);
                    portText = text.Substring(colons + 1);
                }
                else
                {
                    host = text;
                }
            }

            // Rejects an empty host, as in ":80", and any host with a space.
            if (string.IsNullOrEmpty(host) || host.IndexOf(' ') >= 0)
            {
                error = string.Format(CultureInfo.InvariantCulture, BadAddressReason, address);
                return false;
            }

            if (portText != null)
            {
                // NumberStyles.None accepts digits only, with no sign or whitespace; values over
                // 65535 fail TryParse, and 0 is rejected.
                if (!ushort.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out ushort parsed) || parsed == 0)
                {
                    error = string.Format(CultureInfo.InvariantCulture, BadAddressReason, address);
                    return false;
                }

                usePort = parsed;
            }

            return true;
        }

        /// <summary>
        /// The result of TryServer: everything a server start needs, plus Notes to show the
        /// operator.
        /// </summary>
        public sealed class ServerPlan
        {
            public string DataFolder;
            public Admission Admission;
            public WhitelistFile Whitelist;
            public string BansPath;
            public WelcomeInfo Welcome;
            public int TickHz;

            public readonly List<string> Notes = new();
        }
    }
}
