using System; using System.Collections.Generic; using RP.Items; using RP.Skills;
namespace RP.Crafting
{
    /// What a craft did, for whoever owns the world to act on.
    public sealed class CraftEvent
    {
        public CraftEventKind Kind;
        public ulong Actor;
        public ulong Station;
        public uint Token;
        public string Recipe;
        public string Item;
        public int Count;
        public ItemTag Tag;
        public SkillId? Skill;
        public long Value;
        public string Reason;
        public string Target;
        public ulong Owner;
        public Dictionary<string, ItemStack> Parts;
        public string Build;
        public string Thing;

        /// <summary>
        /// The tag is omitted when it is none. Trim removes spaces left at the ends when fields are
        /// empty.
        /// </summary>
        public override string ToString()
        { return $"{Kind} actor={Actor} st={Station} tok={Token} {Recipe} {Item}x{Count} {(Tag.IsNone ? "" : "[" + Tag.ToString() + "]")} {Reason}".Trim(); }

        /// The result's quality, -1 when there is none.
        public int Quality = -1;
    }

    public sealed class CraftOutcome
    {
        public bool Ok;
        public string Reason;
        public uint Token;
        public double Seconds;
        public ulong Seed;
        public string Minigame;
        public int Count;
        public readonly List<CraftEvent> Events = new List<CraftEvent>();

        /// <summary>
        /// Returns the same outcome so a caller can deny in one return. Events added earlier are
        /// kept.
        /// </summary>
        internal CraftOutcome Deny(string reason, ulong actor, ulong station = 0, string recipe = null)
        {
            Ok = false; Reason = reason;
            Events.Add(new CraftEvent { Kind = CraftEventKind.Denied, Actor = actor, Station = station, Recipe = recipe, Reason = reason });
            return this;
        }
    }

    public struct JobInfo
    {
        public uint Token;
        public ulong Actor;
        public ulong Station;
        public string Recipe;
        public double StartedAt;
        public double Done;     // game-seconds of work completed
        public double Need;     // game-seconds of work required
        /// Who else is working this job.
        public List<ulong> Helpers;
        /// <summary>
        /// The actor always counts as one worker; null Helpers means a worker count of 1.
        /// </summary>
        public int Workers { get { return 1 + (Helpers?.Count ?? 0); } }
        /// <summary>
        /// Work with no requirement counts as done, and overrun is capped. Done 30 of Need 60 gives
        /// 0.5, and Done 90 of Need 60 gives 1.
        /// </summary>
        public double Progress { get { return Need <= 0 ? 1 : Math.Min(1, Done / Need); } }
    }

    /// What a player chose when starting a craft.
    public sealed class BeginOptions
    {
        /// The dialog's answers, one per choice group.
        public int[] Choices;
        public bool Steel;
        /// The parts picked, by slot.
        public Dictionary<string, ItemStack> Parts;
        /// The text a document is written with.
        public string Title, Body;
        /// Who an addressed document is for.
        public string Target;
        public ItemStack? Document;
    }

    public struct FinishReport
    {
        public double Rtt;        // round trip time
        public int? Quality;      // the minigame's answer, if any
        /// <summary>
        /// A default FinishReport has InRange false, so it reports the player as away from the
        /// station.
        /// </summary>
        public int Flaws;
        public bool Cracked;
        public bool InRange;      // whether the player is at the station
        public bool Brittle;

        /// <summary>
        /// A timed finish has no minigame quality and assumes the player is at the station.
        /// </summary>
        public static FinishReport Timed(double rtt = 0) { return new FinishReport { Rtt = rtt, InRange = true }; }
        public static FinishReport Minigame(int q, double rtt = 0, bool cracked = false, bool brittle = false)
        { return new FinishReport { Rtt = rtt, Quality = q, Cracked = cracked, InRange = true, Brittle = brittle }; }
    }

    public sealed class AssemblyMade
    {
        public string Build, Thing;
        public int Price;
    }

    /// Rules and hooks a craft service runs with.
    public sealed class CraftSettings
    {
        /// <summary>
        /// Zero is replaced by the economy's fee when a service is built from the data set or the
        /// world state.
        /// </summary>
        public int StationFee;
        /// Charges the station fee (actor, station, fee).
        public Func<ulong, ulong, int, bool> ChargeFee;
        public Func<ulong, string, double, bool> Nearby;
        public double SecondsPerGameMinute = 1.0;
        public ulong Seed = 1438UL;
        /// Weapon parts: whether a player's picked parts fit a recipe.
        public Func<Recipe, IReadOnlyDictionary<string, ItemStack>, string> PartsFit;
        /// What the picked parts assemble into.
        public Func<Recipe, IReadOnlyDictionary<string, ItemStack>, AssemblyMade> Assemble;
        public Func<ulong, string> ActorName;
        /// The world day.
        public Func<int> GameDay;
        public DocumentStore Documents;
    }
}
