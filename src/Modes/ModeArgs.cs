/*
 * Turns the process's command-line words into one settings object, with defaults for anything not
 * given. Parse walks the words once. Each flag word is matched case-insensitively, and Value and
 * Number take the following word as its argument by advancing the shared loop index. Address
 * splits a -connect target into host and port. A bad flag doesn't stop the scan: only the first
 * problem is kept in error, and two rules that pair flags are checked only when nothing went wrong
 * earlier. The parsed object lives in the static Current, which ResetStatics clears at Unity's
 * earliest initialization stage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Core;
using Net.Wire;
using UnityEngine;

namespace Modes
{
    /// <summary>The command line, understood. Parsed once, by ModeBoot, before anything else starts.</summary>
    public sealed class ModeArgs
    {
        /// <summary>
        /// Trimmed and lower-cased; it stays null unless -mode was given a value.
        /// </summary>
        public string Mode;
        public bool Server, Host, Relay;
        /// <summary>
        /// Connect holds only the host part of -connect. A port written there goes into Port
        /// instead. JoinCode is trimmed and upper-cased.
        /// </summary>
        public string Connect, JoinCode;
        public string World = "village";
        public string Data;
        public string Name, Key;
        public string Auth = "key";
        /// <summary>The player's build profile: a named recipe.</summary>
        public string Profile;
        public ushort Port = 7777;
        /// <summary>
        /// Zero means not given for MaxPlayers, whose range starts at 1; Bots and Workers also
        /// accept an explicit 0.
        /// </summary>
        public int MaxPlayers, Bots, Workers;
        /// <summary>-fps and -tick are framing for a person watching a log: how many frames a second the screen asks for, and how many times a second the network runs.</summary>
        public int Fps = 50;
        public int TickHz = 25;
        public float QuitAfter;
        /// <summary>
        /// Set only by -tick, so a caller can tell "-tick 25" apart from the default 25.
        /// </summary>
        public bool TickSpecified { get; private set; }
        public NetConditions NetSim;
        /// <summary>
        /// Parse already lower-cases its keys; the comparer also lets ExtraValue and HasExtra match
        /// any casing.
        /// </summary>
        public readonly Dictionary<string, string> Extra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static ModeArgs Parse(IReadOnlyList<string> argv, out string error)
        {
            // The defaults are filled in before anything is read, so a null argv or a rejected
            // flag still returns usable settings.
            ModeArgs a = new ModeArgs();
            error = null;
            if (argv == null) return a;
            for (int i = 0; i < argv.Count; i++)
            {
                string w = argv[i];
                // Words that aren't flags are skipped here, such as the program path and values
                // that Unity reads.
                if (!IsFlag(w)) continue;
                // IsFlag admits one or two dashes, so -Port and --PORT both become "port".
                string flag = w.TrimStart('-').ToLowerInvariant();
                string problem = null;
                switch (flag)
                {
                    case "server": a.Server = true; break;
                    case "host": a.Host = true; break;
                    case "relay": a.Relay = true; break;
                    case "mode": a.Mode = Value(argv, ref i, flag, ref problem)?.Trim().ToLowerInvariant(); break;
                    case "connect":
                    {
                        string addr = Value(argv, ref i, flag, ref problem);
                        if (addr == null) break;
                        problem = Address(a, addr);
                        break;
                    }
                    case "join": a.JoinCode = Value(argv, ref i, flag, ref problem)?.Trim().ToUpperInvariant(); break;
                    case "port":
                        // On a bad or missing number, Number has already set the problem and Port
                        // keeps its earlier value.
                        if (!Number(argv, ref i, flag, 1, 65535, ref problem, out int port)) break;
                        a.Port = (ushort)port;
                        break;
                    case "world":
                    {
                        string world = Value(argv, ref i, flag, ref problem);
                        if (world == null) break;
                        // The leading-dot test rejects "." and ".." as well as hidden names; the
                        // separators and colon keep it to one folder level.
                        if (world.Length == 0 || world.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || world.StartsWith("."))
                        {
                            problem = "-world: \"" + world + "\" is not a plain folder name";
                            break;
                        }
                        a.World = world;
                        break;
                    }
                    case "data": a.Data = Value(argv, ref i, flag, ref problem); break;
                    case "maxplayers":
                        if (!Number(argv, ref i, flag, 1, 255, ref problem, out int mp)) break;
                        a.MaxPlayers = mp;
                        break;
                    case "fps":
                        if (!Number(argv, ref i, flag, 1, 1000, ref problem, out int fps)) break;
                        a.Fps = fps;
                        break;
                    case "tick":
                        if (!Number(argv, ref i, flag, 1, 240, ref problem, out int tick)) break;
                        a.TickHz = tick;
                        a.TickSpecified = true;
                        break;
                    case "name": a.Name = Value(argv, ref i, flag, ref problem); break;
                    case "key": a.Key = Value(argv, ref i, flag, ref problem); break;
                    case "auth":
                    {
                        string mode = Value(argv, ref i, flag, ref problem)?.ToLowerInvariant();
                        // A null mode means Value already reported the missing value, so no second
                        // problem is set.
                        if (mode == "key" || mode == "none") a.Auth = mode;
                        else if (mode != null) problem = "-auth: \"" + mode + "\" - say key or none";
                        break;
                    }
                    case "netsim":
                    {
                        string spec = Value(argv, ref i, flag, ref problem);
                        if (spec == null) break;
                        // The format is left to NetConditions.TryParse; on failure NetSim keeps
                        // its earlier value.
                        if (NetConditions.TryParse(spec, out NetConditions c)) a.NetSim = c;
                        else problem = "-netsim: \"" + spec + "\" - write rtt:jitter:loss[:dup], e.g. 200:30:3";
                        break;
                    }
                    case "bots":
                        if (!Number(argv, ref i, flag, 0, 256, ref problem, out int bots)) break;
                        a.Bots = bots;
                        break;
                    case "workers":
                        if (!Number(argv, ref i, flag, 0, 64, ref problem, out int workers)) break;
                        a.Workers = workers;
                        break;
                    case "profile":
                    {
                        string name = Value(argv, ref i, flag, ref problem)?.Trim().ToLowerInvariant();
                        if (name == null) break;
                        if (Modes.Profiles.BuildProfile.IsName(name)) a.Profile = name;
                        else problem = "-profile: \"" + name + "\" - a profile's name is a-z, 0-9, - and _ (Resources/Build/Profiles/<name>.json)";
                        break;
                    }
                    case "quitafter":
                    {
                        string v = Value(argv, ref i, flag, ref problem);
                        if (v == null) break;
                        // Only a decimal point is allowed: "2.5" parses, while "+3" and "1,5"
                        // don't. "-1" reaches here as a value because IsFlag doesn't treat a dash
                        // before a digit as a flag.
                        if (float.TryParse(v, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float q) && q >= 0f) a.QuitAfter = q;
                        else problem = "-quitafter: \"" + v + "\" is not a number of seconds";
                        break;
                    }
                    default:
                        // A flag of your own: anything else - -customs, -rush, -seed 7 - ModeArgs.Parse sets
                        // down and reads from anywhere in the game: ModeArgs.Current.Extra. A word with no flag on it is not ours: let Unity have it.
                        if (flag.Length > 0)
                        {
                            // The next word becomes the value only if it isn't a flag itself.
                            // "-seed 7" stores "7", and "-rush -seed 7" stores rush as "" and then
                            // reads seed as its own flag.
                            if (i + 1 < argv.Count && !IsFlag(argv[i + 1])) a.Extra[flag] = argv[++i];
                            else a.Extra[flag] = "";
                        }
                        break;
                }
                // Later problems are dropped, but their flags have still been read, so the rest of
                // the settings are parsed in full.
                if (problem != null && error == null) error = problem;
            }
            // These two checks only run when every flag parsed, so a flag problem is never masked
            // by them.
            if (error == null && a.Relay && !a.Host && a.JoinCode == null)
                error = "-relay goes with -host (or join with -join <code>)";
            if (error == null && a.Server && a.Host)
                error = "-server and -host are two different things: a dedicated server, or a game that hosts";
            return a;
        }

        public static ModeArgs Current
        {
            // Reading before anything is assigned gives a default instance, never null.
            get { return _current ?? (_current = new ModeArgs()); }
            set { _current = value; }
        }
        private static ModeArgs _current;

        /// <summary>A flag of your own, as the command line had it. -customs, -rush: "". -seed 7: "7". null for a flag the command line never had.</summary>
        public string ExtraValue(string flag)
        { return flag != null && Extra.TryGetValue(flag.TrimStart('-'), out string v) ? v : null; }

        /// <summary>
        /// Leading dashes are stripped so "-seed" and "seed" match the same key.
        /// </summary>
        public bool HasExtra(string flag) { return flag != null && Extra.ContainsKey(flag.TrimStart('-')); }

        /// <summary>
        /// Works on raw words without parsing, so a caller can ask about a flag before Parse runs.
        /// A word taken as another flag's value is still counted if it looks like a flag.
        /// </summary>
        public static bool HasFlag(IReadOnlyList<string> argv, string name)
        {
            if (argv == null || string.IsNullOrEmpty(name)) return false;
            name = name.TrimStart('-');
            for (int i = 0; i < argv.Count; i++)
            {
                string w = argv[i];
                if (IsFlag(w) && string.Equals(w.TrimStart('-'), name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static bool IsFlag(string word)
        {
            if (string.IsNullOrEmpty(word) || word[0] != '-') return false;
            // For "--x" the letter checked is at index 2, for "-x" at index 1; "-" and "--" alone
            // fail the length test.
            int letter = word.Length > 1 && word[1] == '-' ? 2 : 1;
            // One dash, or two: either reads. What neither reads as is a letter - digits are a number, a space is a shell's damage, a quote is a path's damage - and none of those is a flag.
            return letter < word.Length && char.IsLetter(word[letter]);
        }

        private static string Value(IReadOnlyList<string> argv, ref int i, string flag, ref string problem)
        {
            // "-name -host" reports that -name needs a value. The index isn't advanced, so -host
            // is still read on the next pass.
            if (i + 1 >= argv.Count || IsFlag(argv[i + 1])) { problem = "-" + flag + " needs a value"; return null; }
            // The pre-increment consumes the value, so the loop's own i++ moves past it.
            return argv[++i];
        }

        private static bool Number(IReadOnlyList<string> argv, ref int i, string flag, int least, int most, ref string problem, out int value)
        {
            value = 0;
            string v = Value(argv, ref i, flag, ref problem);
            if (v == null) return false;
            // "+30" is accepted. "-5" arrives as a value, parses, and then fails the range check
            // with the same message as a non-number.
            if (int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) && value >= least && value <= most) return true;
            problem = "-" + flag + ": \"" + v + "\" - a whole number from " + least + " to " + most;
            return false;
        }

        // "host" or "host:7777". IPv6 without brackets has colons of its own, so only one colon counts as a port.
        private static string Address(ModeArgs a, string address)
        {
            address = address.Trim();
            string host = address, port = null;
            // For "[::1]:7000" the host is "::1" and the port is "7000". "[]" yields an empty
            // host, which is caught below.
            if (address.StartsWith("["))
            {
                int end = address.IndexOf(']');
                if (end < 0) return "-connect: \"" + address + "\" - an IPv6 address in [ ] is not closed";
                host = address.Substring(1, end - 1);
                string rest = address.Substring(end + 1);
                if (rest.Length > 0)
                {
                    if (rest[0] != ':') return "-connect: \"" + address + "\" - write [address]:port";
                    port = rest.Substring(1);
                }
            }
            else
            {
                int colon = address.IndexOf(':');
                if (colon >= 0 && colon == address.LastIndexOf(':')) { host = address.Substring(0, colon); port = address.Substring(colon + 1); }
            }
            if (host.Length == 0) return "-connect: \"" + address + "\" - no address";
            if (port != null)
            {
                // NumberStyles.None rejects signs and surrounding spaces in the port.
                if (!int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out int p) || p < 1 || p > 65535)
                    return "-connect: \"" + address + "\" - the port must be 1 to 65535";
                a.Port = (ushort)p;
            }
            // Connect is only set when the whole address is accepted. Every error path returns
            // before Port or Connect changes.
            a.Connect = host;
            return null;
        }

        /// <summary>
        /// Clears Current at the earliest runtime stage, so a play session started without a domain
        /// reload doesn't inherit the previous session's settings.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { _current = null; }
    }
}
