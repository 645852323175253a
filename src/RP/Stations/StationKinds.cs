namespace RP.Stations
{
    /// <summary>How a recipe line stands for the one at the station; sent as a number.</summary>
    public enum RecipeState : byte
    {
        Ready,
        Join,
        Working,
        Busy,
        Full,
        TooMany,
        NotHere,
        Disabled,
        MissingInput,
        MissingPart,
        MissingTool,
        NeedsNearby,
        SkillTooLow,
        NoMoney,
    }

    /// <summary>What a station tells the one working it; sent as a number.</summary>
    public enum NoticeKind : byte
    {
        Plain,
        Good,
        Bad,
        Ready,
        Finished,
        Stopped,
        Called,
        Given,
        Dropped,
        Fee,
        Toll,
        Xp,
        LevelUp,
        TendDue,
        Tended,
        TendMissed,
        ToolUsedUp,
        BeingTaken,
        TakenByOther,
        Theft,
        Search,
    }

    /// <summary>What the station server asks its host to do in the world.</summary>
    public enum HostEventKind : byte
    {
        ItemsDropped,
        GearGiven,
        Assembled,
        Applied,
        TookOthers,
        Suspicious,
    }
}

namespace RP.Stations
{
    /// <summary>What a station request asks for: the request kinds the station server answers
    /// (see <see cref="StationRequest"/>), 160 to 171.</summary>
    public static class StationOp
    {
        /// <summary>Open or read the station: the view is the answer.</summary>
        public const byte Refresh = 160;
        public const byte Start = 161;
        public const byte Finish = 162;
        public const byte Cancel = 163;
        public const byte Load = 164;
        public const byte Unload = 165;
        public const byte Tend = 166;
        /// <summary>Collect a job's yield.</summary>
        public const byte Take = 167;
        public const byte Sell = 168;
        /// <summary>Ask the trader for her terms on an item.</summary>
        public const byte Haggle = 169;
        /// <summary>Settle a haggle at the agreed price.</summary>
        public const byte Settle = 170;
        public const byte Buy = 171;
    }

    /// <summary>A station's refusal reasons (the snake_case codes the server gives) as words, and as the net's denial.</summary>
    public static class StationDeny
    {
        static readonly System.Collections.Generic.Dictionary<string, string> Said =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["unknown_station"] = "There is nothing here to work at",
            ["station_gone"] = "It is gone",
            ["too_far_from_station"] = "Too far away",
            ["out_of_range"] = "Too far away",
            ["walked_off"] = "You walked away",
            ["station_busy"] = "Someone else is working here",
            ["station_full"] = "There is no room for more",
            ["already_working"] = "You are already at work",
            ["too_many_running"] = "You have too much going at once",
            ["unknown_recipe"] = "Nobody knows how to make that",
            ["recipe_disabled"] = "That cannot be made here",
            ["wrong_station"] = "That is not made here",
            ["recipe_book_mismatch"] = "That cannot be made here",
            ["missing_input"] = "You lack what it takes",
            ["missing_items"] = "You lack what it takes",
            ["missing_part"] = "A part is missing",
            ["part_mismatch"] = "The parts do not fit together",
            ["missing_tool"] = "You lack the tool",
            ["needs_nearby"] = "Something it needs is not near",
            ["skill_too_low"] = "You lack the skill",
            ["no_money"] = "You have too little coin",
            ["no_coin_today"] = "\"That's all the coin I have today.\"",
            ["kept_item"] = "You keep that on you",
            ["sold_out"] = "Sold out",
            ["not_sold_here"] = "That is not sold here",
            ["not_wanted"] = "The merchant does not buy that",
            ["no_trader_here"] = "Nobody trades here",
            ["unknown_trader"] = "Nobody trades here",
            ["use_haggle"] = "That is haggled over",
            ["use_bulk"] = "That is sold by the lot",
            ["no_haggle_open"] = "Nothing is being haggled over",
            ["haggle_lapsed"] = "The offer has lapsed",
            ["over_worth"] = "More than it is worth",
            ["lot_incomplete"] = "Not enough for a lot",
            ["no_job"] = "Nothing is being made",
            ["not_your_job"] = "That is not your work",
            ["not_owner"] = "That is not yours",
            ["owner_came"] = "Its owner came back",
            ["being_raked"] = "Someone else is taking it",
            ["nothing_ready"] = "Nothing is ready yet",
            ["nothing_loaded"] = "Nothing is loaded",
            ["not_loadable"] = "That does not go in here",
            ["not_an_input"] = "That is not used here",
            ["load_full"] = "It is full",
            ["no_tend_due"] = "It needs nothing yet",
            ["no_quality"] = "That has no quality to judge",
            ["quality_over_cap"] = "That is beyond what this station can do",
            ["too_fast"] = "Too fast",
            ["no_target"] = "There is nothing to work on",
            ["no_text"] = "There is nothing written",
            ["already_sealed"] = "It is already sealed",
            ["noble_piece"] = "That piece is not for sale",
            ["forge_weld"] = "That must be forged",
            ["dish_ornate"] = "That must be forged",
        };

        /// <summary>The words for a reason; an unknown code is spelt out from its parts, none gives "".</summary>
        public static string Words(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return "";
            if (Said.TryGetValue(reason, out string words)) return Core.Loc.T(words);
            string spaced = reason.Replace('_', ' ');
            return char.ToUpperInvariant(spaced[0]) + spaced.Substring(1);
        }

        /// <summary>The net's denial for a reason; null or empty is none.</summary>
        public static Net.Deny ToNet(string reason)
        {
            switch (reason)
            {
                case null:
                case "":
                    return Net.Deny.None;
                case "unknown_station":
                case "station_gone":
                    return Net.Deny.Gone;
                case "too_far_from_station":
                case "out_of_range":
                case "walked_off":
                    return Net.Deny.TooFar;
                case "not_your_job":
                case "not_owner":
                    return Net.Deny.NotYours;
                case "station_busy":
                case "already_working":
                case "being_raked":
                    return Net.Deny.Busy;
                case "station_full":
                case "load_full":
                    return Net.Deny.NoRoom;
                case "too_fast":
                    return Net.Deny.TooSoon;
                case "no_money":
                case "no_coin_today":
                    return Net.Deny.NoMoney;
                default:
                    return Net.Deny.Invalid;
            }
        }
    }
}

namespace RP.Stations
{
    /// <summary>The way a station client's requests reach the server: over the net, or through the loopback.</summary>
    public interface IStationLink
    {
        void Send(StationRequest q, System.Action<StationReply> done);
    }
}

namespace RP.Stations
{
    /// <summary>A message the station server sends one actor: its kind and its bytes.</summary>
    public struct StationOut
    {
        public ulong To;
        public byte Kind;
        public byte[] Payload;
    }
}
