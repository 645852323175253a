using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Zenrilin
{
    /// <summary>
    /// The server commands a game master may run, built as typed lines from proper
    /// controls, together with the choices the controls offer.
    ///
    /// No Unity behaviour, so a test may read the lines this builds.
    /// </summary>
    public static class ZenrilinCommands
    {
        /// <summary>The save command.</summary>
        public const string Save = "save";

        /// <summary>Cancel a scheduled restart.</summary>
        public const string CancelRestart = "restart cancel";

        /// <summary>A public announcement; the text follows.</summary>
        public const string Announce = "say ";

        /// <summary>How long a ban may run, in hours; 0 is forever.</summary>
        public static readonly int[] BanHours = { 1, 24, 168, 0 };

        /// <summary>The same choices, in the words a picker offers; parallel to <see cref="BanHours"/>.</summary>
        public static readonly string[] BanNames = { "An hour", "A day", "A week", "For ever" };

        /// <summary>How long a restart runs on before it lands, in seconds.</summary>
        public static readonly int[] RestartSeconds = { 60, 300, 600 };

        /// <summary>
        /// These are parallel to RestartSeconds, index for index.
        /// </summary>
        public static readonly string[] RestartNames = { "In a minute", "In 5 minutes", "In 10 minutes" };

        /// <summary>
        /// The ranks, in the command's own spelling and order; "none" takes a rank
        /// away. Parallel to <see cref="RankNames"/>.
        /// </summary>
        public static readonly string[] Ranks = { "member", "captain", "commander", "leader", "none" };

        public static readonly string[] RankNames = { "Member", "Captain", "Commander", "Leader", "No rank" };

        /// <summary>The word, quoted so a name with a space in it is still one word.</summary>
        public static string Quote(string word)
        {
            // A null word quotes as "" so the line keeps the same number of arguments.
            if (word == null) word = "";
            var b = new StringBuilder(word.Length + 2).Append('"');
            foreach (char c in word)
            {
                // A quote or backslash is escaped with a backslash, so the word a"b is sent as
                // "a\"b".
                if (c == '"' || c == '\\') b.Append('\\');
                b.Append(c);
            }

            return b.Append('"').ToString();
        }

        /// <summary>A coordinate, to at most two places.</summary>
        private static string N(float v)
        {
            // "0.##" drops trailing zeros: 3 gives "3", 12.5 gives "12.5" and 1.234 gives "1.23".
            // The invariant culture keeps a comma from becoming the decimal mark.
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static string Kick(string player)
        {
            return "kick " + Quote(player);
        }

        public static string Ban(string player, int hours)
        {
            return "ban " + Quote(player) + " " + hours.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Lay the jail on or take it off.</summary>
        public static string Jail(string player, bool held)
        {
            return "freeze " + Quote(player) + (held ? " on" : " off");
        }

        public static string Teleport(string player, Vector2 at)
        {
            return "tp " + Quote(player) + " " + N(at.x) + " " + N(at.y);
        }

        public static string Heal(string player)
        {
            return "heal " + Quote(player);
        }

        /// <summary>Ask the server who a player is.</summary>
        public static string Whois(string player)
        {
            return "whois " + Quote(player);
        }

        /// <summary>Hand a player an item by its id; at least one.</summary>
        public static string Give(string player, string item, int count)
        {
            // A count below 1 is sent as 1.
            return "give " + Quote(player) + " " + Quote(item) + " " + Math.Max(1, count).ToString(CultureInfo.InvariantCulture);
        }

        public static string FactionAdd(string player, string faction)
        {
            return "faction add " + Quote(player) + " " + Quote(faction);
        }

        public static string FactionRemove(string player, string faction)
        {
            return "faction remove " + Quote(player) + " " + Quote(faction);
        }

        /// <summary>Give a player a rank in a faction.</summary>
        public static string Rank(string player, string rank, string faction)
        {
            // Unlike player and faction, the rank is not quoted. The words in Ranks have no spaces
            // or quotes.
            return "rank " + Quote(player) + " " + rank + " " + Quote(faction);
        }

        public static string BountyClear(string player, string faction)
        {
            return "bounty clear " + Quote(player) + " " + Quote(faction);
        }

        public static string Restart(int seconds)
        {
            // A negative delay is sent as 0.
            return "restart " + Math.Max(0, seconds).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The first line of a reply, trimmed.</summary>
        public static string FirstLine(string reply)
        {
            if (string.IsNullOrEmpty(reply)) return "";
            int i = reply.IndexOf('\n');
            // The line is cut at '\n' only. Trim then removes a '\r' left over from "\r\n".
            return (i >= 0 ? reply.Substring(0, i) : reply).Trim();
        }
    }
}
