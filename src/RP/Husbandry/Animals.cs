/*
 * Holds the mutable state for animal husbandry: one record per animal, one per pen, and the
 * catalog definitions for kinds, species and products. Records refer to each other by numeric id.
 * An animal stores its pen, mother and sire as uint ids and its kind as a catalog string. A pen
 * holds its feed, water, bedding, nest and store contents. CareTarget names either an animal or a
 * pen as the target of a single care command.
 */
using System;
using System.Collections.Generic;
using RP.Items;

namespace RP.Husbandry
{
    /// <summary>An individual animal.</summary>
    public sealed class AnimalRecord
    {
        public uint Id;
        public string Kind;            // catalog id
        public ulong Owner;
        public uint Pen;
        public string Look;
        public bool Female;
        public ulong Seed;
        public uint Mother;
        public double BornAt;
        public double Hunger;
        public double Thirst;
        public double Comfort;
        /// <summary>
        /// Health starts at 100, while Hunger, Thirst and Comfort start at zero.
        /// </summary>
        public double Health = 100;
        public bool Carrying;
        public double DueAt;
        public uint Sire;
        /// <summary>
        /// The last-product times start as NaN, so any ordinary comparison against them is false
        /// until a real time is stored.
        /// </summary>
        public double LastMilk = double.NaN;
        public double LastFleece = double.NaN;
        public double LastFeathers = double.NaN;
        public double FedMinutes;
        public int ExtraMeat;
        public AnimalStage Stage;
        public DeathCause Cause;
        public double DiedAt;
        public ulong KilledBy;
        public bool Warned;
        public ulong LedBy;

        public bool Alive => Stage == AnimalStage.Alive;
        /// <summary>
        /// This is the unweighted mean of the three needs; for example, Hunger 60, Thirst 90 and
        /// Comfort 30 give 60.
        /// </summary>
        public double Condition => (Hunger + Thirst + Comfort) / 3d;
        /// <summary>
        /// MemberwiseClone copies every field, and all fields are value types or strings, so
        /// changing the clone never reaches the original.
        /// </summary>
        public AnimalRecord Clone() => (AnimalRecord)MemberwiseClone();
    }

    /// <summary>A pen.</summary>
    public sealed class PenRecord
    {
        public uint Id;
        public string Key;
        public ulong Owner;
        public readonly List<ulong> Keepers = new List<ulong>();
        public bool Shelter;
        public bool Pasture;
        public float X, Y, W = 6, H = 4;
        /// <summary>
        /// Ordinal sorted dictionaries iterate their keys in a fixed order that does not depend on
        /// culture.
        /// </summary>
        public readonly SortedDictionary<string, int> Feed = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public readonly SortedDictionary<string, int> Open = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public int Water;
        public int Bedding;
        public double BeddingLeft;
        public readonly SortedDictionary<string, int> Nest = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public double Muck;
        public readonly SortedDictionary<string, int> Store = new SortedDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>Per keeper.</summary>
        public readonly Dictionary<ulong, int> FedXpDay = new Dictionary<ulong, int>();
        /// <summary>
        /// FeedUnits and Eggs are recomputed on every read by summing all counts in Feed or Nest.
        /// </summary>
        public int FeedUnits { get { int n = 0; foreach (int v in Feed.Values) n += v; return n; } }
        public int Eggs { get { int n = 0; foreach (int v in Nest.Values) n += v; return n; } }
        /// <summary>
        /// An actor id of 0 never counts as a keeper, even when Owner is also 0; otherwise the
        /// owner or anyone in Keepers qualifies.
        /// </summary>
        public bool Keeps(ulong actor) => actor != 0 && (actor == Owner || Keepers.Contains(actor));
    }

    /// <summary>An animal or its pen — the target of one care command.</summary>
    public struct CareTarget : IEquatable<CareTarget>
    {
        public bool IsPen;
        public uint Id;
        public static CareTarget Animal(uint id) => new CareTarget { IsPen = false, Id = id };
        public static CareTarget PenOf(uint id) => new CareTarget { IsPen = true, Id = id };
        public bool Equals(CareTarget o) => IsPen == o.IsPen && Id == o.Id;
        public override bool Equals(object obj) => obj is CareTarget t && Equals(t);
        /// <summary>
        /// Doubling the id and adding the pen bit keeps an animal and a pen with the same id apart;
        /// for example, animal 5 hashes to 10 and pen 5 to 11.
        /// </summary>
        public override int GetHashCode() => (int)Id * 2 + (IsPen ? 1 : 0);
        public override string ToString() => (IsPen ? "pen " : "animal ") + Id;
    }

    public sealed class KindDef
    {
        public string Id;              // the animal's catalog id
        public string Species;
        public bool Female, Male, Young;
        public string YoungKind;
        public string Body;
        public int Price;
        public bool Sold;
        public string GrowsFemale;
        public string GrowsMale;
        public readonly List<string> Products = new List<string>();
        public bool Breeds = true;
    }
    public sealed class SpeciesDef
    {
        public string Id, NameSk, NameEn, ShelterSk, ShelterEn;
        public bool Grazes;
        public bool Nests;
        public int GestationDays;
        /// <summary>
        /// A species with no catalog values defaults to litters of exactly one and a HungerPerHour
        /// of -0.8.
        /// </summary>
        public int LitterMin = 1, LitterMax = 1;
        public double HungerPerHour = -0.8;
    }
    public sealed class ProductDef
    {
        public string Group;
        public string Id;
        public double Every;
        public double PerDayChance;
        public string Needs;
        public string Tool, Gives;
        public double ExtraPer;
        public int Max;
        public int TwoAboveCondition = 101;
        public string Tier = "MUST";
        /// <summary>
        /// IsEgg and IsFatten match only the exact ordinal ids "egg" and "fatten".
        /// </summary>
        public bool IsEgg => Id == "egg";
        public bool IsFatten => Id == "fatten";
    }
}
