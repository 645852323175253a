/*
 * Defines three things: the record of one completed husbandry act, the closed catalogue of denial
 * reasons with their byte codes and wording, and the outcome object that an attempt fills in.
 * HusbandryOutcome.Deny stores the reason and also appends a Denied event carrying it, so a
 * refusal reaches listeners the same way as any other event. Reasons are passed around as strings,
 * and Code and Of turn them into one byte and back by their position in All.
 */
using System.Collections.Generic;

namespace RP.Husbandry
{
    /// <summary>
    /// One completed act - returned to the caller and passed on to the players it concerns.
    /// </summary>
    public sealed class HusbandryEvent
    {
        public HusbandryEventKind Kind;
        public uint               Animal;
        public uint               Pen;
        /// <summary>Who did it, 0 for the system.</summary>
        public ulong              Actor;
        /// <summary>The beast's owner.</summary>
        public ulong              Owner;
        public string             Item;       //!< the beast's kind or the item involved
        public string             Reason;     //!< deny reason
        public int                Count;      //!< how many (a litter, eggs laid)
        /// <summary>
        /// A number whose meaning depends on Kind; for Died events the notice code reads it as the
        /// manner of death.
        /// </summary>
        public long               Value;
        /// <summary>
        /// Trim drops the trailing space when Reason is null or empty.
        /// </summary>
        public override string    ToString() => $"{Kind} animal={Animal} pen={Pen} actor={Actor} owner={Owner} {Item}x{Count} {Value} {Reason}".Trim();
    }

    /// <summary>Closed list; the client renders by reason and by event kind.</summary>
    public static class HusbandryDeny
    {
        /// <summary>
        /// Each entry's position is its byte code: index 0 is null (no reason), 1 is Unknown, 2 is
        /// NotYours, and so on. Inserting or reordering entries therefore changes every later code.
        /// The constants are compile-time values, so using them above their declarations is fine.
        /// </summary>
        public static readonly string[] All =
        {
            null,
            Unknown, NotYours, Dead, Alive, NotReady, NeedsItem, NeedsTool, Full, Empty, Busy,
            TooFast, BadTicket, NoRoom, NoMoney, NotSold, NotWanted, TooFar, NotHere, Young, Nothing,
            Caps, NoCoin, SkinFirst, SoldOut, NotSeason,
        };

        public const string Unknown     = "unknown";
        public const string NotYours    = "not_yours";
        public const string Dead        = "dead";
        public const string Alive       = "alive";
        public const string NotReady    = "not_ready";
        public const string NeedsItem   = "needs_item";
        public const string NeedsTool   = "needs_tool";
        public const string Full        = "full";
        public const string Empty       = "empty";
        public const string Busy        = "busy";
        public const string TooFast     = "too_fast";
        public const string BadTicket   = "bad_ticket";
        public const string NoRoom      = "no_room";
        public const string NoMoney     = "no_money";
        public const string NotSold     = "not_sold";
        public const string NotWanted   = "not_wanted";
        public const string TooFar      = "too_far";
        public const string NotHere     = "not_here";
        public const string Young       = "young";
        public const string Nothing     = "nothing";
        public const string Caps        = "caps";
        public const string NoCoin      = "no_coin";
        public const string SkinFirst   = "skin_first";
        public const string SoldOut     = "sold_out";
        public const string NotSeason   = "not_season";

        public static byte Code(string reason)
        {
            // A linear search starting after the null slot; for example, "dead" returns 3.
            for (int i = 1; i < All.Length; i++) if (All[i] == reason) return (byte)i;
            // Null maps to 0, and any string not in the list collapses to 1, Unknown.
            return reason == null ? (byte)0 : (byte)1;
        }

        /// <summary>
        /// A byte beyond the table decodes as Unknown instead of throwing.
        /// </summary>
        public static string Of(byte code) => code < All.Length ? All[code] : Unknown;

        /// <summary>
        /// Unknown, null and any unlisted string all fall to the default wording.
        /// </summary>
        public static string Words(string reason) => reason switch
        {
            NotYours    => "That is not yours.",
            Dead        => "It is dead.",
            Alive       => "It is still alive.",
            NotReady    => "Not yet - give it time.",
            NeedsItem   => "You have nothing for that.",
            NeedsTool   => "You need the right tool.",
            Full        => "It is full.",
            Empty       => "There is nothing in it.",
            Busy        => "Somebody is already at it.",
            TooFast     => "That was too quick.",
            BadTicket   => "That work was not yours to finish.",
            NoRoom      => "There is no room for more.",
            NoMoney     => "You cannot pay for that.",
            NotSold     => "He does not sell those.",
            NotWanted   => "He does not want it.",
            TooFar      => "You are too far away.",
            NotHere     => "Not here.",
            Young       => "It is too young for that.",
            Nothing     => "There is nothing to take.",
            Caps        => "No room for more beasts.",
            NoCoin      => "He has no coin left today.",
            SkinFirst   => "Skin it first.",
            SoldOut     => "He has no more beasts to sell today.",
            NotSeason   => "Not the season for it.",
            _           => "That cannot be done.",
        };
    }

    /// <summary>The outcome of one attempt - success, or a denial with the reason, and the events it caused.</summary>
    public sealed class HusbandryOutcome
    {
        public bool               Ok;
        public string             Reason;
        public uint               Ticket;
        public double             Seconds;
        public uint               Animal;
        public int                Value;
        /// <summary>
        /// The reference is readonly but the list is not; Deny and callers append to it.
        /// </summary>
        public readonly List<HusbandryEvent> Events = new List<HusbandryEvent>();

        /// <summary>
        /// Marks the outcome failed, records the reason both on the outcome and as a Denied event,
        /// and returns this so a caller can write return outcome.Deny(...).
        /// </summary>
        internal HusbandryOutcome Deny(string reason, ulong actor = 0, uint animal = 0, uint pen = 0)
        {
            Ok = false; Reason = reason;
            Events.Add(new HusbandryEvent { Kind = HusbandryEventKind.Denied, Actor = actor, Animal = animal, Pen = pen, Reason = reason });
            return this;
        }
        /// <summary>
        /// Only sets Ok; events added earlier are kept.
        /// </summary>
        internal HusbandryOutcome Done() { Ok = true; return this; }
        /// <summary>
        /// Prints "ok" or "denied" with the reason, then each event's ToString in brackets when
        /// there are any.
        /// </summary>
        public override string ToString() => (Ok ? "ok" : $"denied {Reason}") + (Events.Count > 0 ? " [" + string.Join(", ", Events) + "]" : "");
    }
}
