using System;
using System.Collections.Generic;
using System.Globalization;

namespace Net.Admin
{
    /// <summary>Runs what comes in on stdin and the drop folder, each as the console; paces what players send.</summary>
    public sealed class AdminConsole
    {
        readonly Action<string, string, string, string> _audit;
        readonly Action<string> _reply;
        readonly Func<string, string, string> _runFile;
        double _nextFlush;

        public AdminConsole(Action<string, string, string, string> audit, Action<string> reply)
        {
            _audit = audit ?? delegate { };
            _reply = reply ?? delegate { };
            // Dropped-file lines run with full admin rights, audited as source "file" under the
            // note's name.
            _runFile = (file, line) => Run(line, "file", "file:" + file, Wire.PlayerRoles.Admin, true);
        }

        public StdinLines   Stdin { get; set; }
        public CommandDrop  Drop  { get; set; }

        public const string ConsoleIssuer = "console";
        public const int    StdinPerFrame = 16;     // a pasted script can't stall the game
        public const int    PlayerBurst = 10;
        public const double PlayerWindow = 5;
        public const string SlowDown = "Slow down - too many commands at once.";

        /// <summary>Whatever came in on stdin and in the drop folder, run as the console; player
        /// windows that have run out are closed once a second.</summary>
        public int Pump(double now, DateTime utcNow)
        {
            int did = 0;
            if (Stdin != null)
            {
                string line;
                int taken = 0;
                // Blank lines count toward the 16 too, so a frame takes at most 16 lines, whatever
                // they hold.
                while (taken++ < StdinPerFrame && Stdin.TryTake(out line))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    _reply(Run(line.Trim(), "stdin", ConsoleIssuer, Wire.PlayerRoles.Admin, true));
                    did++;
                }
            }
            if (Drop != null) did += Drop.Poll(now, utcNow, _runFile);
            // Windows whose time ran out are closed here, so held refusals reach the audit even if
            // that player sends nothing more.
            if (now >= _nextFlush) { _nextFlush = now + 1; Flush(now); }
            return did;
        }

        /// <summary>One line as the console: its answer, and a line in the audit log.</summary>
        public string Run(string line, string source, string issuer, Wire.PlayerRoles roles, bool console)
        {
            string reply = Execute(line, issuer, roles, console);
            _audit(source, issuer, line, reply);
            return reply;
        }

        /// <summary>One line a player typed - paced, minus what they may not run.</summary>
        public string RunForPlayer(ulong peer, string issuer, Wire.PlayerRoles roles, string line, double now)
        {
            var window = WindowOf(peer, issuer, now);
            // Every line counts before anything else, refusals and blank lines included, so the
            // 11th line inside one window is refused.
            if (++window.Count > PlayerBurst) return Refused(window, line, SlowDown);
            if (string.IsNullOrWhiteSpace(line)) return Refused(window, line ?? "", "");

            string reply = Execute(line, issuer, roles, false);
            // what they may not run, and what was not understood, is refused: the first one written down, the rest counted.
            if (RanNothing(reply)) return Refused(window, line, reply);
            _audit("game", issuer, line, reply);
            return reply;
        }

        public void Forget(ulong peer)
        {
            // Closed first, so a leaving player's held refusals are still written.
            if (_recent.TryGetValue(peer, out var w)) { Close(w); _recent.Remove(peer); }
        }

        readonly Dictionary<ulong, Window> _recent = new Dictionary<ulong, Window>();

        /// <summary>
        /// This matches the exact refusal texts CommandTable.Run and TryFind write; if those texts
        /// change, this must change with them.
        /// </summary>
        public static bool RanNothing(string reply)
            => reply != null
               && (reply.StartsWith("Not allowed: ", StringComparison.Ordinal)
                   || reply.StartsWith("Unknown command '", StringComparison.Ordinal)
                   || (reply.StartsWith("'", StringComparison.Ordinal)
                       && reply.IndexOf("' could be: ", StringComparison.Ordinal) > 0));

        static string Execute(string line, string issuer, Wire.PlayerRoles roles, bool console)
        {
            var ctx = new CommandContext { Issuer = issuer, Roles = roles, Console = console };
            try { return CommandTable.Run(line, ctx); }
            // a command's own bug gets the command's caller told.
            catch (Exception e) { return "Error: " + e.Message; }
        }

        Window WindowOf(ulong peer, string issuer, double now)
        {
            // Windows are fixed, not sliding: 10 lines just before a window ends and 10 just after
            // it all pass.
            if (!_recent.TryGetValue(peer, out var w)) _recent[peer] = w = new Window { Start = now };
            else if (now - w.Start >= PlayerWindow) { Close(w); w.Start = now; w.Count = 0; }
            // Kept current so a closing summary is written under the name the player last had.
            w.Issuer = issuer;
            return w;
        }

        string Refused(Window w, string line, string reply)
        {
            // Only the first refusal of each window goes to the audit; later ones are counted for
            // Close.
            if (!w.RefusalAudited) { w.RefusalAudited = true; _audit("game", w.Issuer, line, reply); }
            else { w.Held++; w.LastRefusal = reply; }
            return reply;
        }

        void Close(Window w)
        {
            if (w.Held > 0)
                _audit("game", w.Issuer,
                       "(" + w.Held.ToString(CultureInfo.InvariantCulture) + " more lines refused in "
                           + PlayerWindow.ToString("0", CultureInfo.InvariantCulture)
                           + " s, counted, not written)",
                       w.LastRefusal ?? "");
            // Reset so the next window writes its first refusal again.
            w.Held = 0; w.RefusalAudited = false; w.LastRefusal = null;
        }

        void Flush(double now)
        {
            foreach (var w in _recent.Values)
                if (w.Held > 0 && now - w.Start >= PlayerWindow) Close(w);
        }

        sealed class Window
        {
            public double Start;
            public int    Count;
            public int    Held;
            public bool   RefusalAudited;
            public string Issuer;
            public string LastRefusal;
        }
    }
}
