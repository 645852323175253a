using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RP.Hunt
{
    /// <summary>One leave on a Preserve: a standing permission, fish or game, from its lord to one
    /// account, for a week.  Carried as a card.</summary>
    public sealed class LeaveLetter
    {
        /// <summary>The kind of a fishing leave.</summary>
        public const string FishKind = "fish";
        /// <summary>The kind of a small-game leave.</summary>
        public const string HuntKind = "hunt";

        /// <summary>
        /// Only "hunt" reads as small game; any other value, empty included, covers fish.
        /// </summary>
        public string Kind = "";
        /// <summary>The account it names.</summary>
        public string For = "";
        /// <summary>The name on the books, for the card.</summary>
        public string ForName = "";
        /// <summary>The lord whose water it is.</summary>
        public string Lord = "";
        /// <summary>When the week is out, in world minutes.</summary>
        public double Until;
        /// <summary>The in-world day it is out, for the card.</summary>
        public int UntilDay;
        public string Title = "";
        public string Body = "";

        /// <summary>What the letter covers: small game for a hunting leave, fish otherwise.</summary>
        public Quarry Covers { get { return Kind == HuntKind ? Quarry.SmallGame : Quarry.Fish; } }
    }

    /// <summary>The rules and wording of leaves and poaching on a Preserve.</summary>
    public static class GameRights
    {
        /// <summary>How long a leave is good for, in days.</summary>
        public const int LeaveDays = 7;
        /// <summary>The price of a fishing leave.</summary>
        public const int FishLeavePrice = 4;
        /// <summary>The price of a hunting leave.</summary>
        public const int HuntLeavePrice = 8;
        /// <summary>How many days a catch taken without permission stays poached.</summary>
        public const int PoachedDays = 2;

        /// <summary>The price of a leave of this kind.</summary>
        public static int PriceOf(string kind) { return kind == LeaveLetter.HuntKind ? HuntLeavePrice : FishLeavePrice; }

        /// <summary>May a player take this quarry where they stand?  Off a Preserve, or on their own,
        /// always; on another lord's, only with the leave for it.</summary>
        public static bool Allowed(Quarry quarry, bool inPreserve, bool lordsOwn, bool fishLeave, bool huntLeave)
        {
            // Off a Preserve, or on the lord's own, anything may be taken, big game included.
            if (!inPreserve || lordsOwn) return true;
            // Big game is not sport fish and not small game — no letter covers it.
            if (quarry == Quarry.Fish) return fishLeave;
            if (quarry == Quarry.SmallGame) return huntLeave;
            return false;
        }

        /// <summary>The owner key of a lord.</summary>
        public static string LordOwner(string lord)
        {
            return "lord:" + lord;
        }

        /// <summary>Does a leave cover this account, this quarry, on this lord's Preserve, now?
        /// A fish leave covers no game, a game leave covers no fish, and big game is never covered.</summary>
        public static bool Covers(LeaveLetter l, string account, string lord, Quarry quarry, double now)
        {
            // Null covers nothing. The account is matched ignoring case and the lord exactly.
            // Until must lie strictly after now.
            return l != null
                && quarry != Quarry.BigGame
                && l.Covers == quarry
                && l.Until > now
                && string.Equals(l.For, account, StringComparison.OrdinalIgnoreCase)
                && string.Equals(l.Lord, lord, StringComparison.Ordinal);
        }

        /// <summary>Is a catch still marked as poached from this lord?</summary>
        public static bool Poached(bool stolen, uint owner, int stolenDay, uint lordMark, int today)
        {
            // A catch is poached on the day taken and the two after: taken on day 10, it is
            // poached through day 12. A mark of 0 never counts.
            return stolen && owner == lordMark && lordMark != 0 && today - stolenDay <= PoachedDays;
        }

        /// <summary>Writes a leave good for a week from now.</summary>
        public static LeaveLetter Make(string kind, string account, string name,
            string lord, string lordName, double now, string title, string body)
        {
            // There are 1440 world minutes a day. From minute 100 the leave runs to 10180, which
            // is UntilDay 8, since days count from 1.
            var until = now + LeaveDays * 1440.0;
            return new LeaveLetter
            {
                Kind = kind == LeaveLetter.HuntKind ? LeaveLetter.HuntKind : LeaveLetter.FishKind,
                For = account ?? "",
                ForName = name ?? "",
                Lord = lord ?? "",
                Until = until,
                UntilDay = (int)(until / 1440.0) + 1,
                Title = title ?? "",
                Body = body ?? "",
            };
        }

        /// <summary>Text down the wire as a card.</summary>
        public static JObject Encode(LeaveLetter l, string author, string seal, int day)
        {
            // The "lv" keys must match Parse. Until goes out rounded to a tenth of a minute.
            return new JObject
            {
                ["title"] = l.Title,
                ["body"] = l.Body,
                ["author"] = author ?? "",
                ["seal"] = seal ?? "",
                ["day"] = day,
                ["lv"] = new JObject
                {
                    ["k"] = l.Kind,
                    ["for"] = l.For,
                    ["forName"] = l.ForName,
                    ["lord"] = l.Lord,
                    ["until"] = Math.Round(l.Until, 1),
                    ["untilDay"] = l.UntilDay,
                },
            };
        }

        /// <summary>The leave on a card, if that is what this is.</summary>
        public static LeaveLetter Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var j = JObject.Parse(json);
                // A card without an "lv" object is not a leave.
                var l = j["lv"] as JObject;
                if (l == null) return null;
                return new LeaveLetter
                {
                    Kind = (string)l["k"] ?? "",
                    For = (string)l["for"] ?? "",
                    ForName = (string)l["forName"] ?? "",
                    Lord = (string)l["lord"] ?? "",
                    Until = (double?)l["until"] ?? 0,
                    UntilDay = (int?)l["untilDay"] ?? 0,
                    Title = (string)j["title"] ?? "",
                    Body = (string)j["body"] ?? "",
                };
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }
    }
}
