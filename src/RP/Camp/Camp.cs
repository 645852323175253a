/*
 * Models a campfire-like object whose fuel burns down lazily. Fuel is stored with the time AsOf
 * when it was last settled, FuelAt derives the current amount without changing state, and the
 * mutating calls (Settle, Step, Light, AddFuel, Douse, Kick) first fold elapsed burn into Fuel.
 * Step moves wetness with rain or drying and reports the lit-to-out transition, and Gone decides
 * when the object may be removed. Cookery turns cooking time and heat into a doneness fraction,
 * stages, sickness chance and a pot dish, with Fare packing cook and keeping state into one byte.
 * State round-trips through ToJson and FromJson, and times are in minutes, as the hour constants
 * are multiplied by 60 before being compared with them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RP.Camp
{
    /// <summary>
    /// Mutable state for one fire, candle or hearth; every public field is written by ToJson and
    /// restored by FromJson.
    /// </summary>
    public sealed class CampfireState
    {
        /// <summary>
        /// Upper bound on Fuel, in minutes of burn at rate 1; AddFuel and FromJson clamp to it.
        /// </summary>
        public const double MostFuel = 600;

        /// <summary>
        /// A ring fire loses fuel at 0.8 per minute, so a full 600 lasts 750 minutes.
        /// </summary>
        public const double RingBurn = 0.8;

        /// <summary>
        /// Minutes of rain at intensity 1 that take Wet from 0 to 1; at rain 0.5 an open fire soaks
        /// through in 24 minutes.
        /// </summary>
        public const double DouseMinutes = 12;

        public const double RingDouseMinutes = 24;

        /// <summary>
        /// Minutes for Wet to fall from 1 to 0 while unlit; FuelOf also reuses it as the burn
        /// minutes of one Firewood.
        /// </summary>
        public const double DryMinutes = 90;

        public const double DryLitMinutes = 20;

        /// <summary>
        /// CannotLight refuses while Wet is above this value.
        /// </summary>
        public const float WetToLight = 0.5f;

        public const float RainToLight = 0.5f;

        /// <summary>
        /// Ashes fade linearly to nothing over this many hours after the fire goes out.
        /// </summary>
        public const double AshHours = 24;

        public const double RingStaysHours = 168;

        public const double LaidStaysHours = 72;

        public const int RingStones = 6;

        public uint Id;

        public CampKind Kind;

        public float X;

        public float Y;

        public bool Ring;

        public bool Lit;

        public double Fuel;

        /// <summary>
        /// Time at which Fuel was last brought up to date; FuelAt measures burn from here.
        /// </summary>
        public double AsOf;

        public float Wet;

        public bool Sheltered;

        public double LaidAt;

        /// <summary>
        /// -1 means the fire has never gone out; Ashes and Gone test for it.
        /// </summary>
        public double OutAt = -1;

        public ulong Owner;

        public CampCooking Spit;

        public CampCooking Pot;

        public CampCooking Rack;

        public const double CandleMinutes = 300;

        public const double CandleDouseMinutes = 2;

        /// <summary>
        /// Any slot other than Spit or Pot resolves to Rack, and Set follows the same mapping.
        /// </summary>
        public CampCooking At(CampSlot slot)
        {
            return slot == CampSlot.Spit ? Spit : slot == CampSlot.Pot ? Pot : Rack;
        }

        public void Set(CampSlot slot, CampCooking c)
        {
            if (slot == CampSlot.Spit)
            {
                Spit = c;
            }
            else if (slot == CampSlot.Pot)
            {
                Pot = c;
            }
            else
            {
                Rack = c;
            }
        }

        /// <summary>
        /// A hearth burns nothing, so FuelAt never drops for it.
        /// </summary>
        public double BurnRate
        {
            get { return Kind == CampKind.Hearth ? 0 : Ring ? RingBurn : 1; }
        }

        public bool IsHearth
        {
            get { return Kind == CampKind.Hearth; }
        }

        public bool IsCandle
        {
            get { return Kind == CampKind.Candle; }
        }

        /// <summary>
        /// Unlit fuel stays fixed, and a now earlier than AsOf counts as zero elapsed. Example:
        /// Fuel 100, AsOf 10, now 60, with a ring gives 100 - 50 * 0.8 = 60.
        /// </summary>
        public double FuelAt(double now)
        {
            if (!Lit)
            {
                return Fuel;
            }
            return Math.Max(0, Fuel - Math.Max(0, now - AsOf) * BurnRate);
        }

        public bool Burning(double now)
        {
            return Lit && FuelAt(now) > 0;
        }

        /// <summary>
        /// Flame size runs from 0.45 up to 1.2 and saturates at 180 minutes left; with 90 minutes
        /// left it is 0.45 + 0.75 * 0.5 = 0.825.
        /// </summary>
        public float Flames(double now)
        {
            double left = FuelAt(now);
            if (!Lit || left <= 0)
            {
                return 0;
            }
            return (float)(0.45 + 0.75 * Math.Min(1, left / 180));
        }

        /// <summary>
        /// Full while burning and 0 if the fire never went out; otherwise it falls linearly, so 12
        /// hours after OutAt it is 0.5.
        /// </summary>
        public float Ashes(double now)
        {
            if (Burning(now))
            {
                return 1;
            }
            if (OutAt < 0)
            {
                return 0;
            }
            double since = now - OutAt;
            return (float)Math.Max(0, Math.Min(1, 1 - since / (AshHours * 60)));
        }

        /// <summary>
        /// Must run before Lit or Fuel change, so burn under the old state is charged and the new
        /// state starts counting from now.
        /// </summary>
        public void Settle(double now)
        {
            Fuel = FuelAt(now);
            AsOf = now;
        }

        /// <summary>
        /// Advances the fire to now and returns true only when it changed from lit to unlit during
        /// this call. A hearth is forced to be lit, full and dry and never goes out.
        /// </summary>
        public bool Step(double now, float rain)
        {
            if (IsHearth)
            {
                AsOf = now;
                Lit = true;
                Fuel = MostFuel;
                Wet = 0;
                return false;
            }
            // Span is taken from the old AsOf before it is overwritten below.
            double span = Math.Max(0, now - AsOf);
            bool was = Lit;
            double left = FuelAt(now);
            Fuel = left;
            AsOf = now;
            // A burnout returns at once, so wetness is not updated on that step.
            if (Lit && left <= 0)
            {
                Lit = false;
                OutAt = now;
                return true;
            }
            // Rain adds rain * span / soak, so rain 0.5 for 6 minutes on an open fire adds 0.25; a
            // sheltered fire only dries.
            if (rain > 0.05f && !Sheltered)
            {
                double soak = IsCandle ? CandleDouseMinutes : Ring ? RingDouseMinutes : DouseMinutes;
                Wet = (float)Math.Min(1, Wet + rain * span / soak);
            }
            else if (Wet > 0)
            {
                // Drying is faster while lit: 20 minutes per full unit against 90 unlit.
                Wet = (float)Math.Max(0, Wet - span / (Lit ? DryLitMinutes : DryMinutes));
            }
            // Reaching full wetness puts a lit fire out in the same step that soaked it.
            if (Lit && Wet >= 1)
            {
                Lit = false;
                OutAt = now;
            }
            return was && !Lit;
        }

        /// <summary>
        /// Returns the first reason lighting fails, or null when it can be lit; the order of checks
        /// decides which message is shown.
        /// </summary>
        public string CannotLight(double now, float rain)
        {
            if (Lit)
            {
                return "It is already burning.";
            }
            if (Fuel <= 0)
            {
                return "There is no wood on it.";
            }
            if (Wet > WetToLight)
            {
                return "The wood is too wet to catch.";
            }
            if (!Sheltered && rain > RainToLight)
            {
                return "It will not catch in this rain.";
            }
            return null;
        }

        /// <summary>
        /// Settle moves AsOf to now, so burn is counted from the moment of lighting and not from
        /// when the fire was last touched.
        /// </summary>
        public bool Light(double now, float rain)
        {
            if (CannotLight(now, rain) != null)
            {
                return false;
            }
            Settle(now);
            Lit = true;
            return true;
        }

        /// <summary>
        /// Refuses non-positive amounts and fires within one minute of the cap. Otherwise it
        /// clamps, so Fuel 550 plus 90 gives 600 and still returns true.
        /// </summary>
        public bool AddFuel(double now, double minutes)
        {
            Settle(now);
            if (minutes <= 0 || Fuel >= MostFuel - 1)
            {
                return false;
            }
            Fuel = Math.Min(MostFuel, Fuel + minutes);
            return true;
        }

        /// <summary>
        /// Wet is set to 1, so after a dousing the fire cannot be relit until dry weather brings it
        /// to 0.5 or below, about 45 unlit minutes through Step. OutAt moves only if it was lit, so
        /// the ash fade is not restarted.
        /// </summary>
        public void Douse(double now)
        {
            Settle(now);
            bool was = Lit;
            Lit = false;
            Wet = 1;
            if (was)
            {
                OutAt = now;
            }
        }

        /// <summary>
        /// Scatters the fire and its fuel. OutAt is reset when something was there or none was ever
        /// recorded, so Gone counts the empty age from now.
        /// </summary>
        public void Kick(double now)
        {
            Settle(now);
            bool was = Lit || Fuel > 0;
            Lit = false;
            Fuel = 0;
            if (was || OutAt < 0)
            {
                OutAt = now;
            }
        }

        /// <summary>
        /// A hearth goes once all three slots are empty and more than 5 minutes have passed since
        /// LaidAt. An unlit candle goes when empty or three days after it was laid or went out.
        /// Other fires stay while lit or holding cooking; with fuel left they wait three days, and
        /// empty ones wait 24 hours, or 168 for a ring, from OutAt or else LaidAt.
        /// </summary>
        public bool Gone(double now)
        {
            if (IsHearth)
            {
                return Spit == null && Pot == null && Rack == null && now - LaidAt > 5;
            }
            if (IsCandle)
            {
                return !Lit && (Fuel <= 0 || now - Math.Max(LaidAt, OutAt) > 3 * 24 * 60);
            }
            if (Lit || Spit != null || Pot != null || Rack != null)
            {
                return false;
            }
            if (Fuel > 0)
            {
                return now - Math.Max(LaidAt, OutAt) > 3 * 24 * 60;
            }
            double beganOut = OutAt >= 0 ? OutAt : LaidAt;
            return now - beganOut > (Ring ? RingStaysHours : 24) * 60;
        }

        /// <summary>
        /// Minutes of burn one item adds, matched after the item/ prefix is removed; unknown ids
        /// give 0.
        /// </summary>
        public static double FuelOf(string id)
        {
            switch (Bare(id))
            {
                case "Firewood":
                    return DryMinutes;
                case "Brushwood":
                    return 30;
                case "Log":
                case "OakLog":
                case "FirLog":
                    return 240;
                case "Charcoal":
                    return 60;
                case "ShingleBundle":
                    return 40;
            }
            return 0;
        }

        /// <summary>
        /// Items that can lay a new fire; Charcoal and ShingleBundle give fuel in FuelOf but are
        /// not on this list.
        /// </summary>
        public static bool Lays(string id)
        {
            string bare = Bare(id);
            return bare == "Firewood" || bare == "Brushwood" || bare == "Log" || bare == "OakLog" || bare == "FirLog";
        }

        /// <summary>
        /// Removes a leading item/ prefix; null and unprefixed ids come back unchanged.
        /// </summary>
        public static string Bare(string id)
        {
            if (id == null || !id.StartsWith("item/", StringComparison.Ordinal))
            {
                return id;
            }
            return id.Substring(5);
        }

        /// <summary>
        /// MemberwiseClone copies the value fields, and each cooking slot is then replaced by its
        /// own Copy result so the two states do not hold the same slot objects.
        /// </summary>
        public CampfireState Copy()
        {
            CampfireState copy = (CampfireState)MemberwiseClone();
            copy.Spit = Spit == null ? null : Spit.Copy();
            copy.Pot = Pot == null ? null : Pot.Copy();
            copy.Rack = Rack == null ? null : Rack.Copy();
            return copy;
        }

        /// <summary>
        /// Values are rounded to keep output short. Owner is written as a string, and FromJson
        /// reads it back with ulong.TryParse.
        /// </summary>
        public JObject ToJson()
        {
            JObject o = new JObject
            {
                ["id"] = Id, ["kind"] = (int)Kind,
                ["x"] = Math.Round(X, 3), ["y"] = Math.Round(Y, 3),
                ["ring"] = Ring, ["lit"] = Lit, ["fuel"] = Math.Round(Fuel, 2), ["asOf"] = Math.Round(AsOf, 2),
                ["wet"] = Math.Round(Wet, 3), ["shelter"] = Sheltered, ["laid"] = Math.Round(LaidAt, 2),
                ["out"] = Math.Round(OutAt, 2), ["owner"] = Owner.ToString()
            };
            // Empty slots are left out, and FromJson reads a missing key back as null.
            if (Spit != null)
            {
                o["spit"] = Cooking(Spit);
            }
            if (Pot != null)
            {
                o["pot"] = Cooking(Pot);
            }
            if (Rack != null)
            {
                o["rack"] = Cooking(Rack);
            }
            return o;
        }

        static JObject Cooking(CampCooking c)
        {
            JObject o = new JObject
            {
                ["item"] = c.Item, ["n"] = c.Count, ["spent"] = Math.Round(c.Spent, 4),
                ["done"] = Math.Round(c.Done, 4), ["owner"] = c.Owner.ToString()
            };
            if (c.Tool != null)
            {
                o["tool"] = c.Tool;
            }
            // Contents are written as [id, count] pairs, and only when there are any.
            if (c.In.Count > 0)
            {
                JArray into = new JArray();
                foreach (Cookery.Into i in c.In)
                {
                    into.Add(new JArray(i.Id, i.Count));
                }
                o["in"] = into;
            }
            return o;
        }

        /// <summary>
        /// Returns null for anything that is not an object, and also for id 0, so such records are
        /// dropped. Missing fields fall back to defaults, OutAt to -1, and fuel is clamped to
        /// 0..MostFuel.
        /// </summary>
        public static CampfireState FromJson(JToken t)
        {
            JObject o = t as JObject;
            if (o == null)
            {
                return null;
            }
            CampfireState s = new CampfireState
            {
                Id = (uint?)o["id"] ?? 0, Kind = (CampKind)(byte)((int?)o["kind"] ?? 0),
                X = (float?)o["x"] ?? 0, Y = (float?)o["y"] ?? 0,
                Ring = (bool?)o["ring"] ?? false, Lit = (bool?)o["lit"] ?? false,
                Fuel = Math.Max(0, Math.Min(MostFuel, (double?)o["fuel"] ?? 0)),
                AsOf = (double?)o["asOf"] ?? 0, Wet = (float?)o["wet"] ?? 0,
                Sheltered = (bool?)o["shelter"] ?? false, LaidAt = (double?)o["laid"] ?? 0,
                OutAt = (double?)o["out"] ?? -1,
                Owner = ulong.TryParse((string)o["owner"], out ulong owner) ? owner : 0
            };
            s.Spit = CookingFrom(o["spit"]);
            s.Pot = CookingFrom(o["pot"]);
            s.Rack = CookingFrom(o["rack"]);
            return s.Id == 0 ? null : s;
        }

        /// <summary>
        /// Entries in the in list with fewer than two elements are skipped, and counts are clamped
        /// to at least 0.
        /// </summary>
        static CampCooking CookingFrom(JToken t)
        {
            JObject o = t as JObject;
            if (o == null)
            {
                return null;
            }
            CampCooking c = new CampCooking
            {
                Item = (string)o["item"], Count = Math.Max(0, (int?)o["n"] ?? 0),
                Spent = (float?)o["spent"] ?? 0, Done = (float?)o["done"] ?? 0,
                Owner = ulong.TryParse((string)o["owner"], out ulong owner) ? owner : 0,
                Tool = (string)o["tool"]
            };
            JArray into = o["in"] as JArray;
            if (into != null)
            {
                foreach (JToken x in into)
                {
                    JArray a = x as JArray;
                    if (a != null && a.Count >= 2)
                    {
                        c.In.Add(new Cookery.Into((string)a[0], Math.Max(0, (int)a[1])));
                    }
                }
            }
            return c;
        }
    }

    /// <summary>
    /// Thresholds apply to a doneness fraction that grows by Cooked per tick.
    /// </summary>
    public static class Cookery
    {
        public const float UnderdoneAt = 0.3f;

        public const float DoneAt = 0.75f;

        public const float BurntAt = 1.35f;

        public const float LostAt = 3;

        public const float PotSeconds = 80;

        public const int PotHolds = 6;

        public const int SpitHolds = 2;

        /// <summary>
        /// Example: 0.5 is Underdone, 1.0 is Done, 2 is Burnt and 3 or more is Lost.
        /// </summary>
        public static Doneness Stage(float done)
        {
            if (done >= LostAt)
            {
                return Doneness.Lost;
            }
            if (done >= BurntAt)
            {
                return Doneness.Burnt;
            }
            if (done >= DoneAt)
            {
                return Doneness.Done;
            }
            return done >= UnderdoneAt ? Doneness.Underdone : Doneness.Raw;
        }

        /// <summary>
        /// Lost and Burnt both collapse to Cook.Burnt; anything below Underdone is Raw.
        /// </summary>
        public static Cook CookOf(Doneness d)
        {
            return d == Doneness.Underdone ? Cook.Underdone : d == Doneness.Done ? Cook.Done : Doneness.Burnt == d || Doneness.Lost == d ? Cook.Burnt : Cook.Raw;
        }

        /// <summary>
        /// A fire with under 15 minutes of fuel cooks at half heat, and one with more than 240
        /// cooks at 1.15.
        /// </summary>
        public static float Heat(bool lit, double fuelMinutes)
        {
            if (!lit || fuelMinutes <= 0)
            {
                return 0;
            }
            if (fuelMinutes < 15)
            {
                return 0.5f;
            }
            return fuelMinutes <= 240 ? 1 : 1.15f;
        }

        /// <summary>
        /// Returns the doneness gained; 40 seconds at heat 1 with cookSeconds 80 adds 0.5. Negative
        /// inputs count as zero.
        /// </summary>
        public static float Cooked(float seconds, float heat, float cookSeconds)
        {
            return cookSeconds <= 0 ? 0 : Math.Max(0, seconds) * Math.Max(0, heat) / cookSeconds;
        }

        /// <summary>
        /// Each item after the first adds 15 percent, so two items at 60 seconds take 69.
        /// </summary>
        public static float SpitSeconds(FoodEntry e, int count)
        {
            return e == null ? 0 : e.CookSeconds * (1 + 0.15f * Math.Max(0, count - 1));
        }

        public static float CookShare(Cook cook)
        {
            return cook == Cook.Underdone ? 0.8f : cook == Cook.Burnt ? 0.5f : 1;
        }

        /// <summary>
        /// Cooking risk applies only to raw-kind food that is kept fresh; Pork and RawBoarHam get
        /// the fowl rate only when underdone. Risks combine as independent chances: underdone fowl
        /// at 0.5 with going-off food at 0.25 gives 1 - 0.5 * 0.75 = 0.625.
        /// </summary>
        public static float SickChance(FoodEntry e, byte fare, float fresh)
        {
            if (e == null)
            {
                return 0;
            }
            float risk = 0;
            Cook cook = Fare.CookOf(fare);
            bool kept = Fare.KeptOf(fare) != Kept.Fresh;
            if (e.Raw && !kept)
            {
                bool fowl = e.Kind == FoodKind.Fowl || e.Id == "Pork" || e.Id == "RawBoarHam";
                if (cook == Cook.Underdone)
                {
                    risk = fowl ? 0.5f : e.Kind == FoodKind.Fish ? 0.2f : 0.35f;
                }
                else if (cook == Cook.Raw)
                {
                    risk = e.Kind == FoodKind.Fish ? 0.15f : 0.6f;
                }
            }
            // Spoiled food reuses the DoneAt value, 0.75, as its chance.
            float spoiled = Freshness.Band(fresh) == FreshBand.GoingOff ? 0.25f : Freshness.Band(fresh) == FreshBand.Spoiled ? DoneAt : 0;
            return 1 - (1 - risk) * (1 - spoiled);
        }

        /// <summary>
        /// Hides never count, and fish is edible raw. Raw meat and fowl become edible once cooked
        /// past Raw or kept in some way other than fresh.
        /// </summary>
        public static bool Edible(FoodEntry e, byte fare)
        {
            if (e == null)
            {
                return false;
            }
            return e.Kind != FoodKind.Hide && (!e.Raw || e.Kind == FoodKind.Fish || Fare.CookOf(fare) != Cook.Raw || Fare.KeptOf(fare) != Kept.Fresh);
        }

        /// <summary>
        /// Sums portions over known items with positive count and portions, and under 2 gives null
        /// with bowls 0. Bowls are portions / 1.5 rounded to even and clamped to 1..8, so 5
        /// portions give 3 bowls and 3.75 give 2. Meat or fish wins, then the other bases in the
        /// order below.
        /// </summary>
        public static string Dish(IReadOnlyList<Into> pot, out int bowls)
        {
            bowls = 0;
            float portions = 0;
            HashSet<string> bases = new HashSet<string>(StringComparer.Ordinal);
            if (pot == null)
            {
                return null;
            }
            foreach (Into i in pot)
            {
                FoodEntry of = FoodBook.Of(i.Id);
                if (of == null || i.Count <= 0 || of.Portions <= 0)
                {
                    continue;
                }
                portions += of.Portions * i.Count;
                if (of.PotBase != null)
                {
                    bases.Add(of.PotBase);
                }
            }
            if (portions < 2)
            {
                return null;
            }
            bowls = Math.Max(1, Math.Min(8, (int)Math.Round(portions / 1.5f)));
            if (bases.Contains("meat") || bases.Contains("fish"))
            {
                return "StewBowl";
            }
            if (bases.Contains("peas"))
            {
                return "PeaSoup";
            }
            if (bases.Contains("cabbage"))
            {
                return "CabbageSoup";
            }
            if (bases.Contains("millet"))
            {
                return "MilletPorridge";
            }
            if (bases.Contains("buckwheat"))
            {
                return "BuckwheatPorridge";
            }
            if (bases.Contains("barley"))
            {
                return "BarleyGruel";
            }
            return "StewBowl";
        }

        /// <summary>
        /// True for any known food with portions, the same test Dish uses to count an item.
        /// </summary>
        public static bool Potted(string id)
        {
            FoodEntry e = FoodBook.Of(id);
            return e != null && e.Portions > 0;
        }

        /// <summary>
        /// One ingredient stack in a pot: an id and a count.
        /// </summary>
        public struct Into
        {
            public string Id;

            public int Count;

            public Into(string id, int count)
            {
                Id = id;
                Count = count;
            }
        }
    }

    /// <summary>
    /// Cook sits in the low two bits and Kept in the next two; for example, Cook 2 with Kept 1
    /// packs to 6.
    /// </summary>
    public static class Fare
    {
        public static byte Of(Cook cook, Kept kept)
        {
            return (byte)((byte)cook | ((byte)kept << 2));
        }

        public static Cook CookOf(byte fare)
        {
            return (Cook)(fare & 3);
        }

        public static Kept KeptOf(byte fare)
        {
            return (Kept)((fare >> 2) & 3);
        }
    }

    public sealed class FoodEntry
    {
        public string Id;

        public FoodKind Kind;

        public float Hours;

        public string SpoilsTo;

        public float Roast;

        public string RoastsInto;

        public string SmokesInto;

        public int SmokedCount = 1;

        public float CookSeconds;

        public float Portions;

        public string PotBase;

        public bool Roasts
        {
            get { return Roast > 0; }
        }

        /// <summary>
        /// Meat, fowl and fish count as raw kinds, which drives SickChance and Edible.
        /// </summary>
        public bool Raw
        {
            get { return Kind == FoodKind.Meat || Kind == FoodKind.Fowl || Kind == FoodKind.Fish; }
        }
    }
}
