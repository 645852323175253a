using System;
using System.Text;

namespace Net.Session
{
    /// <summary>
    /// Unity Relay's join code and allocation size, and the player-facing wording for Relay's errors.
    /// </summary>
    public static class RelayCode
    {
        /// <summary>The most connections a room is allocated for.</summary>
        public const int MostGuests = 100;

        /// <summary>The guests of a room for `maxPlayers`: everyone but the host, clamped to 1..MostGuests.</summary>
        public static int Guests(int maxPlayers)
        {
            int guests = maxPlayers - 1;
            // For example, 8 players give 7 guests, 0 players give 1, and 500 give 100.
            return guests < 1 ? 1 : (guests > MostGuests ? MostGuests : guests);
        }

        /// <summary>The connections to allocate: the guests plus the staff seats, never past MostGuests.</summary>
        public static int Allocation(int maxPlayers)
        {
            // For example, 8 players give 7 + 2 = 9. At 99 or more guests the cap eats the staff
            // seats.
            int target = Guests(maxPlayers) + StaffSeats;

            return System.Math.Min(MostGuests, target);
        }

        /// <summary>Seats allocated on top of the guests.</summary>
        public const int StaffSeats = 2;

        public const string NoCodeReason = "Type the join code the host gave you.";

        public const string UnknownCodeReason =
            "No village has that join code (it changes every time the host starts).";

        public const string NoRelayReason = "No Relay server is free right now. Try again in a minute.";

        public const string RefusedReason =
            "Unity Relay refused this game (the project's Relay setup or sign-in).";

        public const string OfflineReason = "Could not reach Unity's services. Check the internet connection.";

        // Relay's error codes
        const int JoinCodeNotFound = 15009;
        const int NoSuitableRelay = 15010;
        const int InactiveProject = 15006;

        const int Unauthorized = 15401;
        const int Forbidden = 15403;
        const int EntityNotFound = 15404;

        /// <summary>The code in upper case with only its letters and digits, so a shown code and a typed one compare equal.</summary>
        public static string Normalize(string typed)
        {
            // Null stays null, so callers can tell no input from an empty code.
            if (typed == null) return null;

            var cleaned = new StringBuilder(typed.Length);
            foreach (char c in typed)
            {
                // Only ASCII a–z are raised. Other letters, spaces and dashes are dropped by the
                // next line.
                char upper = c >= 'a' && c <= 'z' ? (char)(c - 32) : c;
                if ((upper >= 'A' && upper <= 'Z') || (upper >= '0' && upper <= '9')) cleaned.Append(upper);
            }
            return cleaned.ToString();
        }

        /// <summary>Whether the typed text, once normalized, is a non-empty code of at most sixteen characters.</summary>
        public static bool LooksLikeCode(string typed)
        {
            string code = Normalize(typed);
            // Whitespace or punctuation alone normalizes to empty and is rejected.
            return !string.IsNullOrEmpty(code) && code.Length <= 16;
        }

        /// <summary>A stale pasted code is not a valid code on the wire: it gets a sentence of its own, everything else Relay says is reported with the code that said it.</summary>
        public static string Explain(int errorCode, string message, bool joining)
        {
            switch (errorCode)
            {
                case JoinCodeNotFound: return UnknownCodeReason;
                // While joining, "not found" means a stale code. While hosting, it is reported as
                // Relay worded it.
                case EntityNotFound: return joining ? UnknownCodeReason : "Unity Relay: " + (message ?? "not found");
                case NoSuitableRelay: return NoRelayReason;
                case InactiveProject:
                case Unauthorized:
                case Forbidden: return RefusedReason;
                // no code at all: the services were not reached
                case 0:
                    // An error code of 0 is read as the services never being reached.
                    return string.IsNullOrEmpty(message)
                        ? OfflineReason
                        : OfflineReason + " (" + message + ")";
                default: return "Unity Relay: " + (string.IsNullOrEmpty(message) ? "error " + errorCode : message);
            }
        }
    }
}
