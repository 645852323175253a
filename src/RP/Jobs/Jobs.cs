/*
 * Holds the data and rules for jobs that people at places hand out: a JobWorld of places and their
 * people, each Job as one flat record, and JobRules with the limits, pay and wants behind them. A
 * Job leaves memory two ways. Capture and Restore turn it into a JSON object and back. Write and
 * Read put a narrower set of its fields on a BitWriter and take them off a BitReader in the same
 * order. JobOutcome gathers the result of acting on jobs, and No fails it with a reason.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Net.Wire;

namespace RP.Jobs
{
    /// <summary>
    /// A person who can give or receive jobs, found through JobWorld.Person by Key.
    /// </summary>
    public sealed class JobPerson
    {
        public string Key = "";
        public string Role = "";
        public string Place = "";
        public float X;
        public float Y;
        public string Purse = "";
        /// <summary>
        /// A non-empty Purse wins, so people sharing one Purse count as one house; with an empty
        /// Purse the person's own Key is their house.
        /// </summary>
        public string House { get { return !string.IsNullOrEmpty(Purse) ? Purse : Key; } }
    }

    public sealed class JobPlace
    {
        public string Id = "";
        public float X;
        public float Y;
        public float WatchX;
        public float WatchY;
        public bool Castle;
        public readonly List<JobPerson> People = new List<JobPerson>();
    }

    public sealed class JobWorld
    {
        public readonly List<JobPlace> Places = new List<JobPlace>();

        /// <summary>
        /// Linear scan that returns the first place with an equal Id, or null; a later place with
        /// the same Id is never reached.
        /// </summary>
        public JobPlace Place(string id)
        {
            for (int i = 0; i < Places.Count; i++) if (Places[i].Id == id) return Places[i];
            return null;
        }

        /// <summary>
        /// Checks every place's people in order and returns the first matching key. A null or empty
        /// key returns null at once, so people still holding the default empty Key are never found.
        /// </summary>
        public JobPerson Person(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            for (int i = 0; i < Places.Count; i++)
                for (int j = 0; j < Places[i].People.Count; j++)
                    if (Places[i].People[j].Key == key) return Places[i].People[j];
            return null;
        }
    }

    /// <summary>
    /// One job as a flat record; which fields matter depends on Kind, as RoundsDone reads Rounds
    /// and Leg only for a Patrol.
    /// </summary>
    public sealed class Job
    {
        public uint Id;
        public JobKind Kind;
        public JobState State;
        public string Account = "";
        public string Giver = "";
        public string GiverRole = "";
        public string GiverPlace = "";
        public string To = "";
        public string ToRole = "";
        public string ToPlace = "";
        public uint Seal;
        public string Item = "";
        public int Count;
        public int Pay;
        public int Day;
        public int Until;
        public double From;
        public double Till;
        public float X;
        public float Y;
        public float Radius;
        public int Stood;
        public int Away;
        public string Tale = "";
        /// <summary>
        /// Place ids joined by '|', split apart by RoundPlaces.
        /// </summary>
        public string Rounds = "";
        /// <summary>
        /// RoundsDone reads this as a bit mask, one bit per entry of RoundPlaces.
        /// </summary>
        public int Leg;
        public string House = "";

        /// <summary>
        /// Sealed covers the same kinds as IsErrand except Fetch.
        /// </summary>
        public bool IsErrand { get { return Kind == JobKind.Letter || Kind == JobKind.Fetch || Kind == JobKind.Parcel || Kind == JobKind.Collect; } }
        public bool Sealed { get { return Kind == JobKind.Letter || Kind == JobKind.Parcel || Kind == JobKind.Collect; } }
        // the places of a round, in order
        public string[] RoundPlaces { get { return Rounds != null && Rounds.Length > 0 ? Rounds.Split('|') : new string[0]; } }
        /// <summary>
        /// Done only when Leg has exactly one bit set for each round place: with three places, (1
        /// &lt;&lt; 3) - 1 = 7, binary 111. An empty Rounds never counts as done.
        /// </summary>
        public bool RoundsDone { get { return Kind == JobKind.Patrol && RoundPlaces.Length > 0 && Leg == (1 << RoundPlaces.Length) - 1; } }

        public JObject Capture()
        {
            // These keys must match the ones Restore reads; enums are stored as their int values.
            return new JObject
            {
                ["id"] = Id, ["kind"] = (int)Kind, ["state"] = (int)State, ["acc"] = Account, ["giver"] = Giver, ["grole"] = GiverRole,
                ["gplace"] = GiverPlace, ["to"] = To, ["trole"] = ToRole, ["tplace"] = ToPlace, ["item"] = Item,
                ["count"] = Count, ["pay"] = Pay, ["day"] = Day, ["until"] = Until, ["seal"] = Seal, ["from"] = From,
                ["till"] = Till, ["x"] = X, ["y"] = Y, ["r"] = Radius, ["stood"] = Stood, ["away"] = Away, ["tale"] = Tale,
                ["leg"] = Leg, ["rounds"] = Rounds, ["house"] = House
            };
        }

        public static Job Restore(JToken t)
        {
            // Anything that is not a JSON object, null included, restores to nothing.
            var o = t as JObject;
            if (o == null) return null;
            // Each missing key falls back to zero or an empty string, so a partial object still
            // loads.
            var j = new Job
            {
                Id = (uint?)o["id"] ?? 0, Kind = (JobKind)((int?)o["kind"] ?? 0), State = (JobState)((int?)o["state"] ?? 0),
                Account = (string)o["acc"] ?? "", Giver = (string)o["giver"] ?? "", GiverRole = (string)o["grole"] ?? "",
                GiverPlace = (string)o["gplace"] ?? "", To = (string)o["to"] ?? "", ToRole = (string)o["trole"] ?? "",
                ToPlace = (string)o["tplace"] ?? "", Item = (string)o["item"] ?? "", Count = (int?)o["count"] ?? 0,
                Pay = (int?)o["pay"] ?? 0, Day = (int?)o["day"] ?? 0, Until = (int?)o["until"] ?? 0, Seal = (uint?)o["seal"] ?? 0,
                From = (double?)o["from"] ?? 0, Till = (double?)o["till"] ?? 0, X = (float?)o["x"] ?? 0, Y = (float?)o["y"] ?? 0,
                Radius = (float?)o["r"] ?? 0, Stood = (int?)o["stood"] ?? 0, Away = (int?)o["away"] ?? 0,
                Tale = (string)o["tale"] ?? "", Leg = (int?)o["leg"] ?? 0, Rounds = (string)o["rounds"] ?? "",
                House = (string)o["house"] ?? ""
            };
            // A job with Id 0 or Kind None is not treated as a job and is dropped.
            return j.Id != 0 && j.Kind != JobKind.None ? j : null;
        }

        // The wire does not carry Account, House, the post (X, Y, Radius) or Away.
        public void Write(BitWriter w)
        {
            // The order of these writes is the wire format and must match Read field for field.
            w.VarU(Id);
            w.U8((byte)Kind);
            w.U8((byte)State);
            // Each string goes out through Str8 with a limit of 255.
            w.Str8(Giver, 255); w.Str8(GiverRole, 255); w.Str8(GiverPlace, 255);
            w.Str8(To, 255); w.Str8(ToRole, 255); w.Str8(ToPlace, 255);
            w.Str8(Item, 255);
            // Count and Pay go out unsigned, so a negative value is sent as 0.
            w.VarU((uint)Math.Max(0, Count));
            w.VarU((uint)Math.Max(0, Pay));
            w.VarS(Day);
            w.VarS(Until);
            w.VarU(Seal);
            // From and Till go out as whole unsigned numbers: the fraction is dropped and a
            // negative becomes 0, so 12.75 arrives as 12.
            w.VarU((uint)Math.Max(0d, From));
            w.VarU((uint)Math.Max(0d, Till));
            w.VarU((uint)Math.Max(0, Stood));
            // A null Tale or Rounds is sent as an empty string.
            w.Str8(Tale ?? "", 255);
            w.VarU((uint)Math.Max(0, Leg));
            w.Str8(Rounds ?? "", 255);
        }

        /// <summary>
        /// Reads fields in Write's order. The fields Write leaves out keep their defaults, so a job
        /// read off the wire has an empty Account and House and zero X, Y, Radius and Away.
        /// </summary>
        public static Job Read(ref BitReader r)
        {
            return new Job
            {
                Id = r.VarU(), Kind = (JobKind)r.U8(), State = (JobState)r.U8(),
                Giver = r.Str8(255), GiverRole = r.Str8(255), GiverPlace = r.Str8(255),
                To = r.Str8(255), ToRole = r.Str8(255), ToPlace = r.Str8(255),
                Item = r.Str8(255), Count = (int)r.VarU(), Pay = (int)r.VarU(),
                Day = r.VarS(), Until = r.VarS(), Seal = r.VarU(), From = r.VarU(), Till = r.VarU(), Stood = (int)r.VarU(),
                Tale = r.Str8(255), Leg = (int)r.VarU(), Rounds = r.Str8(255)
            };
        }
    }

    /// <summary>
    /// Result of an operation on jobs: Ok with Job, or a reason in Why. Done and Moved list jobs
    /// affected along the way, and Paid holds an amount.
    /// </summary>
    public sealed class JobOutcome
    {
        public bool Ok;
        public string Why;
        public Job Job;
        public readonly List<Job> Done = new List<Job>();
        public readonly List<Job> Moved = new List<Job>();
        public int Paid;

        /// <summary>
        /// Marks the outcome failed with a reason and returns it, so a caller can write return
        /// outcome.No(...); Done and Moved are left as they were.
        /// </summary>
        internal JobOutcome No(string why) { Ok = false; Why = why; return this; }
    }

    public static class JobRules
    {
        public const int LabourDay = 8;
        /// <summary>
        /// Times of day here are written as hour times 60, so 21 * 60 is 1260.
        /// </summary>
        public const int WatchFrom = 21 * 60;
        public const int WatchHours = 4;
        public const int WatchPay = 4;
        public const float WatchRadius = 10f;
        public const float WatchShare = 0.75f;
        public const int WatchAskedFrom = 16 * 60;

        public static readonly string[] Logs = { "Log", "FirLog", "OakLog" };
        public const int Fee = 2;
        public const float LetterUnitsPerDenar = 150f;
        public const int LetterLeast = 2;
        public const int LetterMost = 10;
        public const int Days = 2;
        public const int OpenMost = 2;              // unaccepted, a person offers at most this many
        public const int TakenPerDay = 3;
        public const int GivenPerDay = 1;
        public const int CastleGivesPerDay = 8;
        public const string LetterItem = "Letter";
        public const string ParcelItem = "Sack";
        public const int DayWatchFrom = 13 * 60;
        public const int DayWatchAskedFrom = 6 * 60;
        public const float RoundsRadius = 12f;
        public const int RoundsPerWell = 2;

        /// <summary>
        /// A castle role gives CastleGivesPerDay (8) and every other role gives GivenPerDay (1).
        /// </summary>
        public static int GivenPerDayBy(string role) { return Castle(role) ? CastleGivesPerDay : GivenPerDay; }

        /// <summary>
        /// Exactly these two role names count as castle roles, compared case-sensitively.
        /// </summary>
        public static bool Castle(string role) { return role == "Steward" || role == "Guard"; }
        // a castle has two ready at 6:00, rising to its full day's number by 20:00
        public static int ReadyBy(string role, double hour)
        {
            int want = GivenPerDayBy(role);
            if (!Castle(role)) return want;
            // For a castle's 8: at hour 13.0, 2 + (int)(7 * 6 / 14) = 5; at 20.0, 2 + 6 = 8.
            // Before 6.0 the term goes negative and Max holds it at 2, and after 20.0 Min holds it
            // at 8.
            return Math.Max(2, Math.Min(want, 2 + (int)((hour - 6.0) * (want - 2) / 14.0)));
        }

        // seals lie in the upper half of the 32-bit range
        public static bool IsSeal(ulong maker) { return maker >= 0x80000000UL && maker <= 0xFFFFFFFFUL; }
        /// <summary>
        /// Distance over 150, rounded to nearest with midpoints to even, then held between 2 and
        /// 10: 900 gives 6, 100 gives 2, 2000 gives 10.
        /// </summary>
        public static int LetterPay(float distance) { return Math.Max(LetterLeast, Math.Min(LetterMost, (int)Math.Round(distance / LetterUnitsPerDenar))); }

        // the same key, or two "v:" keys that agree on everything before the last '/'
        public static bool OneHouse(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            if (a == b) return true;
            // Two different keys can only match when both use the "v:" form.
            if (!a.StartsWith("v:", StringComparison.Ordinal) || !b.StartsWith("v:", StringComparison.Ordinal)) return false;
            int sa = a.LastIndexOf('/'), sb = b.LastIndexOf('/');
            // sa > 2 needs at least one character between "v:" and the slash. "v:ab/1" and
            // "v:ab/2" share "v:ab" and match, while "v:ab/1" and "v:abc/1" have their slashes at
            // different places and do not.
            return sa > 2 && sa == sb && string.CompareOrdinal(a, 0, b, 0, sa) == 0;
        }

        // role -> what it asks for, each with a count and a weight
        public static readonly Dictionary<string, (string item, int count, int gramsEach)[]> Wants =
            new Dictionary<string, (string item, int count, int gramsEach)[]>(StringComparer.Ordinal)
        {
            {
                "Innkeeper", new[] {
                    ("Hazelnuts", 4, 8), ("Mushrooms", 3, 6), ("FreshFish", 2, 4), ("HareCarcass", 1, 2), ("HenEgg", 6, 10), ("Onion", 4, 8)
                }
            },
            {
                "Smith", new[] {
                    ("BirchBark", 3, 6), ("Charcoal", 4, 8), ("TallowCandle", 2, 4), ("Rope", 1, 2)
                }
            },
            {
                "Craftsman", new[] {
                    ("WillowWithies", 4, 8), ("OakBark", 3, 6), ("HornComb", 1, 1), ("Bones", 4, 8)
                }
            },
            {
                "Farmer", new[] {
                    ("Sack", 1, 2), ("Rope", 1, 2), ("WoodenBowl", 1, 2), ("NailBundle", 1, 1), ("FlintAndSteel", 1, 1)
                }
            },
            {
                "Cottar", new[] {
                    ("Hazelnuts", 3, 6), ("CrabApples", 4, 8), ("Mushrooms", 2, 4), ("BreadSlice", 2, 4)
                }
            },
            {
                "Guard", new[] {
                    ("HareCarcass", 2, 3), ("Pike", 1, 2), ("FreshFish", 2, 4), ("Barbel", 2, 4), ("PondCarp", 1, 2),
                    ("Grayling", 2, 3), ("TallowCandle", 4, 6), ("Charcoal", 6, 10), ("Whetstone", 1, 2), ("LinenCloth", 1, 2)
                }
            },
            {
                "Steward", new[] {
                    ("HareCarcass", 2, 3), ("Pike", 1, 2), ("FreshFish", 2, 4), ("Barbel", 2, 4), ("PondCarp", 1, 2),
                    ("Grayling", 2, 3), ("TallowCandle", 4, 6), ("Charcoal", 6, 10)
                }
            }
        };

        // What can be gathered or caught rather than bought.
        public static readonly HashSet<string> Found = new HashSet<string>(StringComparer.Ordinal)
            { "Hazelnuts", "Mushrooms", "CrabApples", "FreshFish", "Pike", "Barbel", "PondCarp", "Grayling", "HareCarcass", "BirchBark", "OakBark", "WillowWithies", "Bones" };
    }
}
