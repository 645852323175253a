using System;
using System.Collections.Generic;
using System.Text;
using Net.Wire;
using UnityEngine;

namespace Net.Admin
{
    /// <summary>Admin commands by name, each with the least role that may run it. The console may
    /// run them all.</summary>
    public static class CommandTable
    {
        static readonly Dictionary<string, Entry> Commands
            = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        sealed class Entry
        {
            public string Name, Usage;
            public PlayerRoles Min;
            public CommandRun Run;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Commands.Clear();

        public static void Register(string name, PlayerRoles min, string usage, CommandRun run)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOf(' ') >= 0)
                throw new ArgumentException("A command is named by one word", nameof(name));
            if (run == null) throw new ArgumentNullException(nameof(run));
            // The dictionary ignores case, so registering "Kick" after "kick" replaces it; the
            // stored name is lower-case for messages and help.
            Commands[name] = new Entry { Name = name.ToLowerInvariant(), Usage = usage ?? name, Min = min, Run = run };
        }

        /// <summary>Removes a command by name.</summary>
        public static bool Unregister(string name) => name != null && Commands.Remove(name);

        public static bool Has(string name) => name != null && Commands.ContainsKey(name);

        /// <summary>One line, as these words: what it answers, or why it was not understood.</summary>
        public static string Run(string line, in CommandContext ctx)
        {
            var words = Tokenize(line);
            // A line of only blanks answers with nothing.
            if (words.Count == 0) return "";
            if (!TryFind(words[0], out Entry entry, out var problem)) return problem;
            // The role is checked before the arguments are read; this text and the two in TryFind
            // are what AdminConsole.RanNothing looks for.
            if (!Allowed(entry.Min, ctx)) return "Not allowed: '" + entry.Name + "' needs " + RoleName(entry.Min) + ".";
            words.RemoveAt(0);
            try { return entry.Run(ctx, words) ?? ""; }
            // one command's own bug is logged and answered, not thrown.
            catch (Exception e) { UnityEngine.Debug.LogException(e); return "Error: " + entry.Name + ": " + e.Message; }
        }

        /// <summary>The name a word means: exact, else the one command it is the start of.</summary>
        public static bool TryFind(string word, out string name, out string problem)
        {
            bool found = TryFind(word, out Entry entry, out problem);
            name = found ? entry.Name : null;
            return found;
        }

        static bool TryFind(string word, out Entry entry, out string problem)
        {
            problem = null;
            // An exact name wins even when it is the start of other names too: "give" beats
            // "giveall".
            if (!string.IsNullOrEmpty(word) && Commands.TryGetValue(word, out entry)) return true;
            entry = null;
            List<string> matches = null;
            if (!string.IsNullOrEmpty(word))
                foreach (var kv in Commands)
                    if (kv.Key.StartsWith(word, StringComparison.OrdinalIgnoreCase))
                    {
                        (matches ?? (matches = new List<string>())).Add(kv.Value.Name);
                        // Holds the last match, which is kept only when it is the only one.
                        entry = kv.Value;
                    }
            if (matches != null && matches.Count == 1) return true;
            entry = null;
            if (matches == null) { problem = "Unknown command '" + word + "'. Type help."; return false; }
            matches.Sort(StringComparer.Ordinal);
            // Ambiguous names are listed in ordinal order, so the answer is the same every time.
            problem = "'" + word + "' could be: " + string.Join(", ", matches) + ".";
            return false;
        }

        /// <summary>Words split at blanks: a quoted name with a space stays one word, and \ takes the
        /// meaning away from the character after it.</summary>
        public static List<string> Tokenize(string line)
        {
            var words = new List<string>();
            if (string.IsNullOrEmpty(line)) return words;
            var current = new StringBuilder();
            bool had = false;
            char quote = '\0';
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // This works inside quotes too; a backslash as the last character is kept as
                // itself.
                if (c == '\\' && i + 1 < line.Length) { current.Append(line[++i]); had = true; continue; }
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0'; else current.Append(c);
                }
                else if (c == '"' || c == '\'') { quote = c; had = true; }
                else if (c == ' ' || c == '\t' || c == '\r' || c == '\n')
                {
                    if (had) { words.Add(current.ToString()); current.Clear(); had = false; }
                }
                else { current.Append(c); had = true; }
            }
            if (had) words.Add(current.ToString());
            return words;
        }

        /// <summary>What this seat may run, by name, with what it is for.</summary>
        public static IEnumerable<(string Name, string Usage, PlayerRoles Min)> Help(PlayerRoles roles)
        {
            // Never the console here, so the list goes by rank alone.
            var ctx = new CommandContext { Roles = roles };
            var list = new List<(string, string, PlayerRoles)>();
            foreach (var e in Commands.Values) if (Allowed(e.Min, ctx)) list.Add((e.Name, e.Usage, e.Min));
            list.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
            return list;
        }

        /// <summary>A role admits every command at or below its rank; the console admits all.</summary>
        public static bool Allowed(PlayerRoles min, in CommandContext ctx)
            => ctx.Console || Rank(ctx.Roles) >= Rank(min);

        /// <summary>
        /// The highest flag decides: Helper with Gm ranks 3.
        /// </summary>
        static int Rank(PlayerRoles roles)
            => (roles & PlayerRoles.Dev) != 0 ? 5
               : (roles & PlayerRoles.Admin) != 0 ? 4
               : (roles & PlayerRoles.Gm) != 0 ? 3
               : (roles & PlayerRoles.Helper) != 0 ? 2
               : (roles & PlayerRoles.Player) != 0 ? 1
               : 0;

        /// <summary>
        /// A minimum holding none of these flags ranks 0 and admits every seat.
        /// </summary>
        static string RoleName(PlayerRoles min)
            => Rank(min) == 5 ? "dev" : Rank(min) == 4 ? "admin" : Rank(min) == 3 ? "gm"
               : Rank(min) == 2 ? "helper" : Rank(min) == 1 ? "player" : "nothing";
    }
}
