/*
 * Resolves a typed word to one PlayerSlot by trying, in order, a peer number, an exact account, an
 * exact name from the caller's naming function, an exact screen name, and last a prefix of either
 * name that fits only one player. Each exact pass returns its first hit in list order, while
 * several prefix fits yield a Problem that lists them. Failures come back as a Problem template
 * with its arguments, which the string overload formats, and the Person overload runs the same
 * search over slots copied from a roster.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Net.Chat
{
    /// <summary>A name, an account, or a number somebody wrote, resolved to the one player it names.</summary>
    public static class Addressee
    {
        /// <summary>Nobody here has the word.</summary>
        public const string NobodyReason = "Nobody called \"{0}\" is here.";

        /// <summary>More than one: name them, or type the number.</summary>
        public const string AmbiguousReason = "\"{0}\" could be: {1}.";

        /// <summary>Nobody named.</summary>
        public const string NoNameReason = "Name somebody.";

        /// <summary>How a peer is written.</summary>
        public static string PeerWord(ulong peer)
        {
            // Example: peer 42 is written "#42"; the invariant culture keeps the digits free of
            // group separators, so TryFind can parse them back after dropping the '#'.
            return "#" + peer.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Who the word names among connected players.</summary>
        public static bool TryFind(IReadOnlyList<PlayerSlot> slots, string word, out PlayerSlot found, out string problem, Func<PlayerSlot, string> nameOf = null)
        {
            var ok = TryFind(slots, word, nameOf, out found, out var why);
            problem = ok ? null : why.ToString();
            return ok;
        }

        /// <summary>Who the word names, with the names to choose from when more than one fits.</summary>
        public static bool TryFind(IReadOnlyList<PlayerSlot> slots, string word, Func<PlayerSlot, string> nameOf, out PlayerSlot found, out Problem why)
        {
            found = null;
            why = default;
            // A null word acts like an empty one, and only one leading '#' is stripped, so "##2"
            // leaves "#2", which never parses as a number and goes on to the name searches.
            var w = (word ?? "").Trim();
            var hashed = w.StartsWith("#", StringComparison.Ordinal);
            if (hashed)
            {
                w = w.Substring(1);
            }
            if (w.Length == 0)
            {
                why = new Problem(NoNameReason);
                return false;
            }
            if (slots == null)
            {
                why = new Problem(NobodyReason, w);
                return false;
            }
            // The peer number is their word; "#2" reads best, and the bare number too.
            if (ulong.TryParse(w, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                foreach (var s in slots)
                {
                    // A bare number cannot pick a slot whose peer is ulong.MaxValue; only the '#'
                    // form reaches it. A number that matches no peer falls through to the name
                    // searches below.
                    if (s != null && s.Peer == number && (hashed || s.Peer != ulong.MaxValue))
                    {
                        found = s;
                        return true;
                    }
                }
            }
            // Accounts are tried before any name, ignoring case, so a word that is one player's
            // account and another player's name resolves to the account holder.
            foreach (var s in slots)
            {
                if (s != null && string.Equals(s.Account, w, StringComparison.OrdinalIgnoreCase))
                {
                    found = s;
                    return true;
                }
            }
            if (nameOf != null)
            {
                foreach (var s in slots)
                {
                    // Shown falls back to the screen name when nameOf returns null, so this pass
                    // can already hit a screen name before the screen-name pass below.
                    if (s != null && string.Equals(Shown(s, nameOf), w, StringComparison.OrdinalIgnoreCase))
                    {
                        found = s;
                        return true;
                    }
                }
            }
            foreach (var s in slots)
            {
                if (s != null && string.Equals(s.Name, w, StringComparison.OrdinalIgnoreCase))
                {
                    found = s;
                    return true;
                }
            }
            // Only reached when nothing matched exactly. Each slot adds at most one entry to fits,
            // even when both its shown name and its screen name start with the word. Example:
            // players Ann and Annie with the word "an" give two fits and the ambiguous problem,
            // while "anni" gives one fit and returns Annie.
            List<string> fits = null;
            PlayerSlot one = null;
            foreach (var s in slots)
            {
                if (s == null)
                {
                    continue;
                }
                var shown = nameOf != null ? Shown(s, nameOf) : s.Name;
                if (StartsWith(shown, w) || StartsWith(s.Name, w))
                {
                    fits = fits ?? new List<string>();
                    fits.Add(string.IsNullOrEmpty(shown) ? s.Name : shown);
                    one = s;
                }
            }
            if (fits != null && fits.Count == 1)
            {
                found = one;
                return true;
            }
            if (fits == null)
            {
                why = new Problem(NobodyReason, w);
                return false;
            }
            fits.Sort(StringComparer.OrdinalIgnoreCase);
            why = new Problem(AmbiguousReason, w, string.Join(", ", fits));
            return false;
        }

        /// <summary>The same answer from a roster somebody already read.</summary>
        public static bool TryFind(IReadOnlyList<Person> people, string word, out Person found, out string problem)
        {
            // Slots are added in the same order as people, so the found slot's index in slots is
            // the person's index; no naming function is passed, so only peers, accounts and screen
            // names are matched.
            var slots = new List<PlayerSlot>(people?.Count ?? 0);
            if (people != null)
            {
                foreach (var p in people)
                {
                    slots.Add(new PlayerSlot { Peer = p.Peer, Name = p.Name, Account = p.Account });
                }
            }
            found = default;
            if (!TryFind(slots, word, out var one, out problem))
            {
                return false;
            }
            found = people[slots.IndexOf(one)];
            return true;
        }

        /// <summary>The name somebody calls them, else their screen name.</summary>
        private static string Shown(PlayerSlot s, Func<PlayerSlot, string> nameOf)
        {
            var n = nameOf(s);
            return n ?? s.Name;
        }

        /// <summary>The word begins the name.</summary>
        private static bool StartsWith(string name, string w)
        {
            return !string.IsNullOrEmpty(name) && name.StartsWith(w, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Why the word names nobody, so the table can write the line.</summary>
        public struct Problem
        {
            public string Template;

            public string A0;

            public string A1;

            public Problem(string template, string a0 = null, string a1 = null)
            {
                Template = template;
                A0 = a0;
                A1 = a1;
            }

            public override string ToString()
            {
                // Missing arguments become empty strings; a default Problem, which has no
                // template, formats to null.
                return Template == null ? null : string.Format(Template, A0 ?? "", A1 ?? "");
            }
        }
    }
}
