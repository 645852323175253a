using System;
using System.Text;
using UnityEngine;

namespace Net.Chat
{
    /// <summary>
    /// Every rule about chat that is the same on a client and on a
    /// server -- what may be sent and to whom, how far it may travel,
    /// what may be written.
    /// </summary>
    public static class ChatRules
    {
        /// <summary>The longest a line may be, in UTF-16 code units.</summary>
        public const int MaxChars = 200;

        /// <summary>Hearing range of SAY, world units.</summary>
        public const float SayRange = 12;

        /// <summary>Hearing range of SHOUT, world units.</summary>
        public const float ShoutRange = 30;

        /// <summary>
        /// What an unrecognized <c>/word</c> answers.
        /// </summary>
        public const string NoCommandReason = "No such chat command: /{0}. /help lists them.";

        /// <summary>
        /// What bare <c>/w</c> -- whisper with no name left -- answers.
        /// </summary>
        public const string WhomReason = "Whisper to whom? /w name text";

        /// <summary>The <c>/help</c> line.</summary>
        public const string HelpText =
            "/s say (12 steps)   /y shout (30 steps)   /o or // out of " +
            "character   /me does something   /w name - whisper   /r - " +
            "answer the last whisper   /clear   /wave /bow /flourish /salute " +
            "/beckon /cheer /laugh /shrug - an emote";

        /// <summary>An emote's <c>/word</c>.</summary>
        public static readonly string[] EmoteWords =
        {
            "wave", "bow", "flourish", "salute", "beckon", "cheer", "laugh",
            "shrug",
        };

        private static bool IsEmote(string word)
        {
            return Array.IndexOf(EmoteWords, word) >= 0;
        }

        /// <returns>The hearing range a channel's lines carry, or infinity
        /// for the range-less ones.</returns>
        public static float RangeOf(ChatChannel channel)
        {
            switch (channel)
            {
                case ChatChannel.Say:
                // Me carries Say's range. Ooc, Whisper, Notice and every other channel are
                // unlimited.
                case ChatChannel.Me:
                    return SayRange;
                case ChatChannel.Shout:
                    return ShoutRange;
                default:
                    return float.PositiveInfinity;
            }
        }

        /// <returns>Whether a channel's lines belong to their speaker's own
        /// character.</returns>
        public static bool InCharacter(ChatChannel channel)
        {
            return channel == ChatChannel.Say
                || channel == ChatChannel.Shout
                || channel == ChatChannel.Me;
        }

        /// <returns>Whether a channel may be chosen by its speaker and sent
        /// at all.</returns>
        public static bool Sendable(ChatChannel channel)
        {
            // None, System and AskPeople are never sendable.
            return channel == ChatChannel.Say
                || channel == ChatChannel.Shout
                || channel == ChatChannel.Ooc
                || channel == ChatChannel.Whisper
                || channel == ChatChannel.Me
                || channel == ChatChannel.Notice;
        }

        // -----------------------------------------------------------------
        /// <summary>
        /// Prepares a typed line for sending: runs of whitespace become one
        /// space, control, format and lone surrogate characters are dropped,
        /// and the line stops before it would pass <see cref="MaxChars"/>
        /// UTF-16 units or 255 UTF-8 bytes.
        /// </summary>
        public static string Clean(string typed)
        {
            if (string.IsNullOrEmpty(typed))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(
                Math.Min(typed.Length, MaxChars));
            bool pendingSpace = false;
            int units = 0;
            int bytes = 0;
            for (int i = 0; i < typed.Length; i++)
            {
                char c = typed[i];
                if (char.IsWhiteSpace(c))
                {
                    // Whitespace only marks a space as pending, and only once text exists. So
                    // leading and trailing runs vanish and "  a \t b  " becomes "a b".
                    pendingSpace = sb.Length > 0;
                    continue;
                }
                // Tab and newline were already caught as whitespace; other control and format
                // characters are dropped.
                if (char.IsControl(c)
                    || char.GetUnicodeCategory(c) ==
                        System.Globalization.UnicodeCategory.Format)
                {
                    continue;
                }
                // A pair only counts when a high surrogate is directly followed by a low one.
                bool pair = char.IsHighSurrogate(c)
                    && i + 1 < typed.Length && char.IsLowSurrogate(typed[i + 1]);
                if (!pair && char.IsSurrogate(c))
                {
                    continue;   // a lone high or low
                }
                // Each kept char costs one unit and at least one UTF-8 byte, plus one of each for
                // a pending space. A pair costs 2 units and 4 bytes, U+0080..U+07FF costs 2 bytes,
                // and the rest of the BMP costs 3 bytes.
                int cuBytes = 1 + (pendingSpace ? 1 : 0);
                int cuUnits = cuBytes;
                if (pair)
                {
                    cuBytes += 3;
                    cuUnits += 1;
                }
                else if (c >= (char)128)
                {
                    cuBytes += c < (char)2048 ? 1 : 2;
                }
                // The first char that does not fit ends the line, along with its pending space. So
                // a pair is never split and no trailing space is left. For example, U+4E00
                // repeated: 85 of them use 255 bytes, and the 86th would need 258.
                if (units + cuUnits > MaxChars
                    || bytes + cuBytes > 255)
                {
                    break;
                }
                if (pendingSpace)
                {
                    sb.Append(' ');
                }
                sb.Append(c);
                if (pair)
                {
                    // Consumes the low half so the loop does not visit it again.
                    sb.Append(typed[++i]);
                }
                units += cuUnits;
                bytes += cuBytes;
                pendingSpace = false;
            }
            return sb.ToString();
        }

        // -----------------------------------------------------------------
        /// <summary>
        /// What a line the field hands over means: a leading <c>//</c> is out
        /// of character, a line without a leading <c>/</c> goes to the
        /// current channel, and otherwise the first word names a command, an
        /// alias of one, or an emote.
        /// </summary>
        public static ChatCommand Parse(string typed, ChatChannel current = ChatChannel.Say)
        {
            string line = (typed ?? "").Trim();
            if (line.Length == 0)
            {
                return new ChatCommand { Ask = ChatAsk.Nothing };
            }
            if (current == ChatChannel.None || current == ChatChannel.System
                || current == ChatChannel.AskPeople)
            {
                // Not a channel anyone types into.
                current = ChatChannel.Say;
            }
            // Checked before the single-slash case, so "//hi" is out-of-character "hi".
            if (line.StartsWith("//", StringComparison.Ordinal))
            {
                return Send(ChatChannel.Ooc, line.Substring(2));
            }
            if (line[0] != '/')
            {
                return Send(current, line);
            }
            int space = line.IndexOf(' ');
            // The command word is matched case-insensitively. A lone "/" gives an empty word,
            // which falls to the unknown-command error.
            string head = (space < 0 ? line.Substring(1) : line.Substring(1, space - 1))
                .ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).TrimStart();
            switch (head)
            {
                case "say":
                case "s":
                    return Send(ChatChannel.Say, rest);
                case "sh":
                case "shout":
                case "yell":
                case "y":
                    return Send(ChatChannel.Shout, rest);
                case "ooc":
                case "o":
                    return Send(ChatChannel.Ooc, rest);
                case "me":
                case "em":
                    return Send(ChatChannel.Me, rest);
                case "notice":
                case "n":
                    return Send(ChatChannel.Notice, rest);
                case "reply":
                case "r":
                    // /r with nothing to say does nothing rather than erroring.
                    return Clean(rest).Length == 0
                        ? new ChatCommand { Ask = ChatAsk.Nothing }
                        : new ChatCommand { Ask = ChatAsk.Reply,
                            Channel = ChatChannel.Whisper, Text = Clean(rest) };
                case "msg":
                case "pm":
                case "tell":
                case "whisper":
                case "w":
                    // A name with no text after it still gives Ask Nothing, with To set.
                    string whom = TakeName(ref rest);
                    if (string.IsNullOrEmpty(whom))
                    {
                        return Error(WhomReason);
                    }
                    ChatCommand whisper = Send(ChatChannel.Whisper, rest);
                    whisper.To = whom;
                    return whisper;
                case "help":
                case "?":
                    return new ChatCommand { Ask = ChatAsk.Help };
                case "cls":
                case "clear":
                    return new ChatCommand { Ask = ChatAsk.Clear };
                case "emote":
                case "e":
                    // The emote name is lowercased; a bare "/e" errors.
                    string named = TakeName(ref rest)?.ToLowerInvariant();
                    if (named == null || !IsEmote(named))
                    {
                        // The error names the command word "e" or "emote", not the emote that was
                        // asked for.
                        return Error(NoCommandReason, head);
                    }
                    return new ChatCommand { Ask = ChatAsk.Emote, Emote = named };
                default:
                    // Any emote word works directly as a command, e.g. "/wave".
                    if (!IsEmote(head))
                    {
                        return Error(NoCommandReason, head);
                    }
                    return new ChatCommand { Ask = ChatAsk.Emote, Emote = head };
            }
        }

        // -----------------------------------------------------------------
        private static ChatCommand Send(ChatChannel channel, string text)
        {
            string clean = Clean(text);
            return clean.Length == 0
                ? new ChatCommand { Ask = ChatAsk.Nothing, Channel = channel }
                : new ChatCommand { Ask = ChatAsk.Send, Channel = channel, Text = clean };
        }

        private static ChatCommand Error(string why, string arg = null)
        {
            return new ChatCommand { Ask = ChatAsk.Error, Error = why, ErrorArg = arg };
        }

        /// <summary>
        /// Takes the first word off <paramref name="rest"/>, honouring
        /// quotes -- "Some Player" is one name. The quote marks come off and
        /// the quoted name is trimmed.
        /// </summary>
        private static string TakeName(ref string rest)
        {
            rest = rest.TrimStart();
            if (rest.Length == 0)
            {
                return null;
            }
            string name;
            if (rest[0] == '"')
            {
                // An unclosed quote takes the rest of the line as the name. For example, "Some
                // Player" hi gives the name Some Player and leaves hi as the text. An empty pair
                // of quotes gives "", which Parse treats as no name.
                int close = rest.IndexOf('"', 1);
                name = close < 0 ? rest.Substring(1) : rest.Substring(1, close - 1);
                rest = close < 0 ? "" : rest.Substring(close + 1).TrimStart();
                return name.Trim();
            }
            int space = rest.IndexOf(' ');
            // An unquoted name is kept with its case as typed.
            name = space < 0 ? rest : rest.Substring(0, space);
            rest = space < 0 ? "" : rest.Substring(space + 1).TrimStart();
            return name;
        }
    }

    /// <summary>
    /// Limits how fast each peer may send lines: a token bucket per peer,
    /// refilled by the caller's clock (<paramref name="now"/> in seconds).
    /// </summary>
    public sealed class ChatThrottle
    {
        /// <summary>How many lines a peer may push before they are refused --
        /// the bucket's ceiling, and the burst allowed at all.</summary>
        public int Burst = 5;

        /// <summary>Seconds one line's worth of allowance takes to refill.</summary>
        public double Every = 1.2;

        private readonly System.Collections.Generic.Dictionary<ulong,
            (double allowance, double at)> _buckets =
                new System.Collections.Generic.Dictionary<ulong,
                    (double allowance, double at)>();

        /// <returns>
        /// Whether this line may pass. A backwards <paramref name="now"/>
        /// counts as zero elapsed, so a clock that jumps back never widens
        /// the allowance.
        /// </returns>
        public bool Take(ulong peer, double now)
        {
            if (!_buckets.TryGetValue(peer, out (double allowance, double at) b))
            {
                // A peer not yet seen starts with a full bucket.
                b = (Burst, now);
            }
            // With Burst 5 and Every 1.2, five lines at once leave 0 allowance. 1.2 s later one
            // more line may pass, and 6 s refills all five.
            double refill = Math.Max(0, now - b.at) / Every;
            double allowance = Math.Min(Burst, b.allowance + refill);
            if (allowance < 1)
            {
                // A refused line costs nothing, but its time is still stored so the same elapsed
                // time is never credited twice.
                _buckets[peer] = (allowance, now);
                return false;
            }
            _buckets[peer] = (allowance - 1, now);
            return true;
        }

        /// <summary>A peer who leaves takes their allowance with them.</summary>
        public void Forget(ulong peer)
        {
            // A peer who comes back starts full again.
            _buckets.Remove(peer);
        }

        /// <summary>
        /// Everyone forgotten at once.
        /// </summary>
        public void Clear()
        {
            _buckets.Clear();
        }
    }
}
