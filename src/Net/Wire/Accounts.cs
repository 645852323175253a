using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Net.Wire
{
    /// <summary>
    /// The display-name rules, shared by the wire (what is to be stored) and the
    /// lobby (what is to be shown as the player types).
    /// </summary>
    public static class Accounts
    {
        public const string SteamPrefix = "steam:";
        public const string NamePrefix = "name:";

        /// <summary>
        /// A zero Steam id means none and gives null, not "steam:0".
        /// </summary>
        public static string Steam(ulong steamId)
            => steamId != 0 ? SteamPrefix + steamId.ToString(CultureInfo.InvariantCulture) : null;

        public static string Named(string name)
        {
            string n = NormalizeName(name);
            // Lowercased for the key only, so "Ann Lee" and "ann lee" are one account while the
            // shown name keeps its case.
            return n.Length != 0 ? NamePrefix + n.ToLowerInvariant() : null;
        }

        public static string Of(JoinIdKind kind, ulong steamId, string name) => kind switch
        {
            JoinIdKind.Name => Named(name),
            JoinIdKind.Steam => Steam(steamId),
            _ => null,
        };

        /// <summary>
        /// Parse loose account storage keys into the host's canonical form.
        /// Persistent files can name either an opaque Steam ID or a name;
        /// parse into the host's canonical <c>steam:</c> or <c>name:</c> form.
        /// Returns false rather than guessing at anything else.
        /// </summary>
        public static bool TryNormalize(string account, out string normalized)
        {
            normalized = null;
            if (string.IsNullOrWhiteSpace(account)) return false;
            string raw = account.Trim();

            // Prefix matching ignores case: "STEAM:5" becomes "steam:5".
            if (raw.StartsWith(SteamPrefix, StringComparison.OrdinalIgnoreCase))
            {
                string digits = raw.Substring(SteamPrefix.Length).Trim();
                // A ulong has at most 20 digits; longer input is refused before parsing, and
                // TryParse still rejects 20-digit values above the maximum.
                if (digits.Length == 0 || digits.Length > 20) return false;
                foreach (char c in digits)
                    if (c < '0' || c > '9') return false;          // no sign, no space, no '_'
                if (!ulong.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out ulong id)
                    || id == 0)
                    return false;
                // Re-formatting drops leading zeros: "steam:007" becomes "steam:7".
                normalized = Steam(id);
                return true;
            }

            if (raw.StartsWith(NamePrefix, StringComparison.OrdinalIgnoreCase))
            {
                normalized = Named(raw.Substring(NamePrefix.Length));
                // Null when nothing printable remains after normalising.
                return normalized != null;
            }
            return false;
        }

        /// <summary>
        /// Trim, collapse whitespace, drop unprintables, bound the length.
        /// Deterministic, so the host can apply it and still agree with whatever
        /// the client held when it sent.
        ///
        /// Schema-shared: the persist store keys on this, so it can never change.
        /// </summary>
        public static string NormalizeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;

            var sb = new StringBuilder(name.Length);
            bool gap = false;
            int bytes = 0;
            for (int i = 0; i < name.Length;)
            {
                char c = name[i];
                // Whitespace is tested before controls, so tabs and newlines separate words
                // instead of vanishing.
                if (char.IsWhiteSpace(c))
                {
                    // A gap is recorded only after some text, so leading whitespace is dropped.
                    // The space is written only before the next kept character, so trailing
                    // whitespace never survives.
                    gap = sb.Length > 0;
                    i++;
                    continue;
                }
                // Format characters such as zero-width marks are removed, so names that look alike
                // normalise alike.
                if (char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format)
                {
                    i++;
                    continue;
                }

                bool pair = char.IsHighSurrogate(c) && i + 1 < name.Length && char.IsLowSurrogate(name[i + 1]);
                if (!pair && char.IsSurrogate(c))          // lone surrogate: can't be encoded
                { i++; continue; }

                // UTF-8 width: ASCII 1 byte, below 0x800 2, other BMP characters 3, a surrogate
                // pair 4, plus 1 for a pending space.
                int need = (gap ? 1 : 0) + (pair ? 4 : c < 0x80 ? 1 : c < 0x800 ? 2 : 3);
                // Stops at the first character that would not fit instead of skipping it, so a
                // pair is never split. Nine 3-byte characters keep eight (24 bytes).
                if (bytes + need > JoinPayload.MaxNameBytes) break;

                if (gap) sb.Append(' ');
                sb.Append(c);
                if (pair) { sb.Append(name[i + 1]); i += 2; } else i++;
                bytes += need;
                gap = false;
            }
            return sb.ToString();
        }
    }
}
