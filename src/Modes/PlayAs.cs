using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Modes
{
    /// <summary>What kind of Play As run to put together.</summary>
    public enum PlayAsKind
    {
        /// <summary>This editor as the listening game, with the editor tab's own address rule.</summary>
        Host,

        /// <summary>This editor as the listening game, reached through a relay instead of a port.</summary>
        HostRelay,

        /// <summary>A connect aimed the way the filled-in connect form aims it.</summary>
        Client,

        /// <summary>A join by the code a relayed host gave out.</summary>
        ClientByCode,

        /// <summary>The server build, ready to take.</summary>
        Dedicated,
    }

    /// <summary>
    /// Everything the line is put together from, already gathered - by whichever tab wants a line
    /// cut, so neither tab holds control fields the other one cannot reach. A port of 0 means the
    /// game's own; the rest on '' mean the game's own too.
    /// </summary>
    public sealed class PlayAsSettings
    {
        public string Mode = "rp";
        public int MaxPlayers;
        public string Name = "Editor";
        public string Key = "";
        public string Address = "127.0.0.1";
        public string Code = "";
        public int Port = 7777;
        public bool Gm;
        public int Bots;
        public string NetSim = "";
        public bool OpenDoor = true;
        public string Extra = "";
    }

    /// <summary>
    /// Putting a run line together, which is what the Play As tab exists for: hosting, joining
    /// or serving, demanding nothing first.
    /// </summary>
    public static class PlayAs
    {
        /// <summary>
        /// Each word is quoted on its own. Extra is added last, unquoted. Null settings build the
        /// line from the defaults.
        /// </summary>
        public static string Line(PlayAsKind kind, PlayAsSettings s)
        {
            if (s == null)
            {
                s = new PlayAsSettings();
            }

            var words = new List<string>();
            // A blank mode falls back to "rp"; otherwise it is trimmed and lowercased, so " RP "
            // becomes "rp".
            string mode = string.IsNullOrWhiteSpace(s.Mode) ? "rp" : s.Mode.Trim().ToLowerInvariant();
            switch (kind)
            {
                case PlayAsKind.Host:
                case PlayAsKind.HostRelay:
                    words.Add("-mode");
                    words.Add(mode);
                    words.Add("-host");
                    if (kind == PlayAsKind.HostRelay)
                    {
                        // A relayed host gets no -port word, whatever Port holds.
                        words.Add("-relay");
                    }
                    else
                    {
                        Port(words, s);
                    }
                    Most(words, s);
                    Name(words, s);
                    break;
                case PlayAsKind.Client:
                    words.Add("-connect");
                    // Client lines carry no -mode and no -maxplayers. A blank address falls back
                    // to the loopback one.
                    words.Add(string.IsNullOrWhiteSpace(s.Address) ? "127.0.0.1" : s.Address.Trim());
                    Name(words, s);
                    Key(words, s);
                    if (s.Gm)
                    {
                        words.Add("-gm");
                    }
                    break;
                case PlayAsKind.ClientByCode:
                    words.Add("-join");
                    // An empty code still yields a word, which Quote turns into "", so -join
                    // always has an argument.
                    words.Add((s.Code ?? "").Trim());
                    Name(words, s);
                    Key(words, s);
                    if (s.Gm)
                    {
                        words.Add("-gm");
                    }
                    break;
                case PlayAsKind.Dedicated:
                    words.Add("-server");
                    words.Add("-mode");
                    words.Add(mode);
                    Port(words, s);
                    Most(words, s);
                    // OpenDoor adds "-auth none". Only dedicated lines read OpenDoor and Bots.
                    if (s.OpenDoor)
                    {
                        words.Add("-auth");
                        words.Add("none");
                    }
                    if (s.Bots > 0)
                    {
                        words.Add("-bots");
                        words.Add(s.Bots.ToString(CultureInfo.InvariantCulture));
                    }
                    break;
            }

            // NetSim is added for every kind, after the kind's own words.
            if (!string.IsNullOrWhiteSpace(s.NetSim))
            {
                words.Add("-netsim");
                words.Add(s.NetSim.Trim());
            }

            var line = new StringBuilder();
            foreach (var w in words)
            {
                if (line.Length > 0)
                {
                    line.Append(' ');
                }
                line.Append(Quote(w));
            }
            // Extra is trimmed but not quoted, so any flags or quotes in it reach the line exactly
            // as typed.
            if (!string.IsNullOrWhiteSpace(s.Extra))
            {
                line.Append(' ').Append(s.Extra.Trim());
            }
            return line.ToString();
        }

        private static void Port(List<string> words, PlayAsSettings s)
        {
            // Zero, negative values and 7777 write nothing. Only another port is spelled out, e.g.
            // 7778 gives "-port 7778".
            if (s.Port > 0 && s.Port != 7777)
            {
                words.Add("-port");
                words.Add(s.Port.ToString(CultureInfo.InvariantCulture));
            }
        }

        private static void Most(List<string> words, PlayAsSettings s)
        {
            if (s.MaxPlayers > 0)
            {
                words.Add("-maxplayers");
                words.Add(s.MaxPlayers.ToString(CultureInfo.InvariantCulture));
            }
        }

        private static void Name(List<string> words, PlayAsSettings s)
        {
            if (!string.IsNullOrWhiteSpace(s.Name))
            {
                words.Add("-name");
                words.Add(s.Name.Trim());
            }
        }

        private static void Key(List<string> words, PlayAsSettings s)
        {
            if (!string.IsNullOrWhiteSpace(s.Key))
            {
                words.Add("-key");
                words.Add(s.Key.Trim());
            }
        }

        /// <summary>
        /// A word gets quotes where the shell would split it otherwise, and when it is empty -
        /// which lands a name with a space in it in one word, the form a command line reads.
        /// </summary>
        private static string Quote(string w)
        {
            // A space, tab, either quote or a backslash forces quotes. Inside them, backslashes
            // are doubled and quotes escaped, so Editor 2 becomes "Editor 2".
            return w.Length > 0 && w.IndexOfAny(new[] { ' ', '"', '\'', '\\', '\t' }) < 0
                ? w
                : "\"" + w.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
