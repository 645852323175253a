/*
 * Registers the chat console commands and runs them against ChatServer.Current, answering each
 * command with a text reply and with NoChat when no server exists. Player arguments are resolved
 * through Addressee with the server's naming function, and a failed lookup returns its problem
 * text as the reply. The issuer string is read as "Name (account)": the name signs notices and
 * private words, and the account finds the issuer's own peer.
 */
using System;
using System.Collections.Generic;
using Net.Admin;
using Net.Wire;

namespace Net.Chat
{
    /// <summary>Chat's console commands: notices, private words, mutes and the out-of-character switch.</summary>
    public static class ChatCommands
    {
        /// <summary>Nothing to take the command: no session started the server.</summary>
        public const string NoChat = "The chat is not running (no session).";

        /// <summary>The longest mute somebody can ask for by hand.</summary>
        public const double MostMinutes = 30 * 24 * 60;

        /// <summary>Register the chat commands. Call this before any console opens.</summary>
        public static void Register()
        {
            // Chat only takes the `say`/`msg` word while no other command holds it.
            if (!CommandTable.Has("say"))
            {
                CommandTable.Register("say", PlayerRoles.Helper, "say <text> - a notice to everybody", Say);
            }
            if (!CommandTable.Has("msg"))
            {
                CommandTable.Register("msg", PlayerRoles.Helper, "msg <player> <text> - a private word", Msg);
            }
            // Unlike say and msg, these three are registered without checking whether the word is
            // already taken.
            CommandTable.Register("mute", PlayerRoles.Gm, "mute <player> [minutes] - silence a player (10 minutes)", Mute);
            CommandTable.Register("unmute", PlayerRoles.Gm, "unmute <player>", Unmute);
            CommandTable.Register("chat", PlayerRoles.Gm, "chat ooc on|off - out-of-character chat", Chat);
        }

        /// <summary>Whom a notice is from: the console's name is Server.</summary>
        private static string Who(in CommandContext ctx)
        {
            // The console, or an issuer with no text, signs as "Server".
            return !ctx.Console && !string.IsNullOrEmpty(ctx.Issuer) ? Short(ctx.Issuer) : "Server";
        }

        /// <summary>The name in "Name (account)".</summary>
        private static string Short(string issuer)
        {
            var open = issuer.IndexOf(" (", StringComparison.Ordinal);
            // Requiring open > 0 keeps a string that starts with " (" whole instead of cutting it
            // to nothing.
            return open > 0 ? issuer.Substring(0, open) : issuer;
        }

        /// <summary>Whose peer the console line is, to leave a private word off their own side.</summary>
        private static ulong PeerOf(in CommandContext ctx, ChatServer chat)
        {
            var issuer = ctx.Issuer;
            if (ctx.Console || string.IsNullOrEmpty(issuer) || !issuer.EndsWith(")", StringComparison.Ordinal))
            {
                return 0;
            }
            var open = issuer.LastIndexOf(" (", StringComparison.Ordinal);
            if (open < 0)
            {
                return 0;
            }
            // Takes what lies between the last " (" and the final ")". Example: "Ann (ann77)"
            // gives open 3, start 5 and length 11 - 3 - 3 = 5, so "ann77".
            var account = issuer.Substring(open + 2, issuer.Length - open - 3);
            foreach (var s in chat.Players)
            {
                // Account matching here is exact and case-sensitive, unlike Addressee's; when
                // nothing matches, the result is 0.
                if (s != null && !string.IsNullOrEmpty(s.Account) && string.Equals(s.Account, account, StringComparison.Ordinal))
                {
                    return s.Peer;
                }
            }
            return 0;
        }

        private static string Say(in CommandContext ctx, IReadOnlyList<string> args)
        {
            var chat = ChatServer.Current;
            if (chat == null)
            {
                return NoChat;
            }
            var text = string.Join(" ", args);
            // Only the cleaned text is checked for emptiness; the joined text as typed is what
            // goes to Notice.
            if (ChatRules.Clean(text).Length == 0)
            {
                return "say <text>";
            }
            chat.Notice(Who(ctx), text);
            return "Said to everybody.";
        }

        private static string Msg(in CommandContext ctx, IReadOnlyList<string> args)
        {
            var chat = ChatServer.Current;
            if (chat == null)
            {
                return NoChat;
            }
            // Both a player and at least one word of text are needed.
            if (args.Count < 2)
            {
                return "msg <player> <text>";
            }
            if (!Addressee.TryFind(chat.Players, args[0], out var who, out var problem, chat.NameOf))
            {
                return problem;
            }
            // The first argument is the addressee; the rest are joined back with single spaces as
            // the message.
            var words = new List<string>(args);
            words.RemoveAt(0);
            chat.Private(Who(ctx), who, string.Join(" ", words), PeerOf(in ctx, chat));
            return "Told " + chat.NameOf(who) + ".";
        }

        private static string Mute(in CommandContext ctx, IReadOnlyList<string> args)
        {
            var chat = ChatServer.Current;
            if (chat == null)
            {
                return NoChat;
            }
            if (args.Count < 1)
            {
                return "mute <player> [minutes]";
            }
            if (!Addressee.TryFind(chat.Players, args[0], out var who, out var problem, chat.NameOf))
            {
                return problem;
            }
            var minutes = 10.0;
            if (args.Count > 1)
            {
                // Minutes are parsed with the invariant culture, so the decimal point is always
                // '.'; NaN, infinities, zero and negatives are refused.
                if (!double.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out minutes)
                    || double.IsNaN(minutes) || double.IsInfinity(minutes) || minutes <= 0)
                {
                    return "Minutes must be a number above 0.";
                }
            }
            // Longer requests are cut to MostMinutes, 30 × 24 × 60 = 43200 minutes, or 30 days.
            minutes = Math.Min(minutes, MostMinutes);
            chat.Mute(who, minutes);
            // The player is told whole minutes rounded up, while the reply keeps one decimal: 2.5
            // minutes is told as 3 and reported as "2.5".
            chat.Tell(who, "You are muted for {1} minutes.", null, ((int)Math.Ceiling(minutes)).ToString(System.Globalization.CultureInfo.InvariantCulture));
            return chat.NameOf(who) + " is muted for " + minutes.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " minutes.";
        }

        private static string Unmute(in CommandContext ctx, IReadOnlyList<string> args)
        {
            var chat = ChatServer.Current;
            if (chat == null)
            {
                return NoChat;
            }
            if (args.Count < 1)
            {
                return "unmute <player>";
            }
            if (!Addressee.TryFind(chat.Players, args[0], out var who, out var problem, chat.NameOf))
            {
                return problem;
            }
            // Unmuting is a mute of zero minutes.
            chat.Mute(who, 0);
            chat.Tell(who, "You may speak again.");
            return chat.NameOf(who) + " may speak again.";
        }

        private static string Chat(in CommandContext ctx, IReadOnlyList<string> args)
        {
            var chat = ChatServer.Current;
            if (chat == null)
            {
                return NoChat;
            }
            // Only exactly "ooc on" or "ooc off", in any case, changes the setting, and every
            // player is told of it; anything else just reports the current state.
            if (args.Count == 2 && string.Equals(args[0], "ooc", StringComparison.OrdinalIgnoreCase)
                && (string.Equals(args[1], "on", StringComparison.OrdinalIgnoreCase) || string.Equals(args[1], "off", StringComparison.OrdinalIgnoreCase)))
            {
                chat.OocAllowed = string.Equals(args[1], "on", StringComparison.OrdinalIgnoreCase);
                chat.TellAll(chat.OocAllowed ? "Out-of-character chat is on." : "Out-of-character chat is off.");
                return chat.OocAllowed ? "Out-of-character chat is on." : "Out-of-character chat is off.";
            }
            return "chat ooc on|off (now " + (chat.OocAllowed ? "on" : "off") + ")";
        }
    }
}
