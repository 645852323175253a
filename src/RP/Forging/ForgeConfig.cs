/*
 * Holds every tunable number of the forging process: the charge-to-power curve, the heat bands,
 * the working and quench windows, crack and quality factors, temper colours, dish settings,
 * minimum seconds per piece and the target profiles. The constructor fills in defaults and a
 * built-in set of templates. FromJson starts from those defaults and overrides only the sections
 * and keys present in the JSON. Template.At evaluates a piecewise-linear profile and Mean averages
 * it, which FromJson uses to derive a start share for a template given none. BandAt, BandIndex and
 * BandLo place a heat in a band, and IdealRange and QuenchRange widen their windows by skill.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RP.Forging
{
    /// <summary>One heat band and what working in it does. Max is the band's upper edge.</summary>
    public sealed class Band
    {
        /// <summary>
        /// Matched against the band ids listed in Ideal by IdealRange.
        /// </summary>
        public string Id;
        /// <summary>
        /// The list must run in ascending Max, because BandAt takes the first band whose Max
        /// exceeds the heat, and a band's lower edge is the previous band's Max (BandLo).
        /// </summary>
        public double Max;
        /// <summary>
        /// Fields left out of an initializer stay 0; bands loaded by FromJson default Move to 1 and
        /// Crack, ScalePerSec and BurnPerSec to 0 instead.
        /// </summary>
        public double Move;
        public double Crack;
        public double ScalePerSec;
        public double BurnPerSec;
    }

    /// <summary>
    /// A target profile: Value at each position along the piece, linearly interpolated between
    /// the points. Shape = mean of Value along Pos.
    /// </summary>
    public sealed class Template
    {
        public string Id;
        public PieceKind Kind;
        /// <summary>
        /// Pos and Value are parallel arrays of equal length, filled by Add. At scans Pos in order,
        /// so positions are expected to ascend, normally from 0 to 1.
        /// </summary>
        public double[] Pos;
        public double[] Value;
        /// <summary>Every piece but the dish is hardened.</summary>
        public bool Hardened => Kind != PieceKind.Dish;

        /// <summary>
        /// Clamps below the first point to Value[0] and past the last to the last value; otherwise
        /// interpolates inside the first segment whose end reaches pos. For blade_arming, At(0.5)
        /// falls in segment 0.18..0.85: f = 0.32 / 0.67 ≈ 0.478, giving 5 + (3 − 5) × 0.478 ≈ 4.04.
        /// An empty profile gives 0.
        /// </summary>
        public double At(double pos)
        {
            if (Pos.Length == 0) return 0;
            if (pos <= Pos[0]) return Value[0];
            for (var i = 1; i < Pos.Length; i++)
                if (pos <= Pos[i])
                {
                    // Two equal positions make a zero-width segment; f is then 1 and the later
                    // point's value is returned, which avoids a division by zero.
                    var t = Pos[i] - Pos[i - 1]; var f = t <= 0 ? 1 : (pos - Pos[i - 1]) / t;
                    return Value[i - 1] + (Value[i] - Value[i - 1]) * f;
                }
            return Value[Value.Length - 1];
        }
        /// <summary>
        /// Midpoint rule with 400 samples from 0.00125 to 0.99875, so the mean covers only
        /// positions 0..1; clamping in At supplies the edge values if the profile starts late or
        /// ends early.
        /// </summary>
        public double Mean()
        {
            double s = 0; const int n = 400;
            for (var i = 0; i < n; i++) s += At((i + 0.5) / n);
            return s / n;
        }
        /// <summary>
        /// Add always overwrites this default with the share it is given, which is 0 for dishes.
        /// </summary>
        public double StartShare = 0.56;
    }

    /// <summary>
    /// Every number of the process, with its default; FromJson overrides any of them.
    /// </summary>
    public sealed class ForgeConfig
    {
        public int TickRate = 50;

        // column geometry
        public int Columns = 48;
        /// <summary>
        /// Divides a template's Mean in FromJson to derive its start share when none is given.
        /// </summary>
        public double StartThickness = 6;
        public double TargetLength = 72;
        public double BlowThin = 0.8;
        public int Face = 3;

        // charge → power: the dwell maps onto TapPower..FullPower along ChargeCurve.
        public double TapPower = 0.25;
        public double FullPower = 1.6;
        public double ChargeCurve = 1.5;
        public int FullChargeMs = 900;
        /// <summary>A dwell of at least this is a wild blow.</summary>
        public int WildAfterMs = 1300;
        /// <summary>The longest charge a blow can take (MaxChargeMs).</summary>
        public int ArmGivesMs = 2000;
        public double WildPower = 1.15;
        public double WildDent = 1.6;
        public double[] WildOffset = { 3, 6 };

        public int MaxChargeMs => ArmGivesMs;

        /// <summary>
        /// Clamps ms / FullChargeMs to 0..1 and raises it to ChargeCurve. A 450 ms dwell gives f =
        /// 0.5, 0.5^1.5 ≈ 0.354, power 0.25 + 1.35 × 0.354 ≈ 0.727. Any dwell from FullChargeMs up
        /// gives FullPower, and a FullChargeMs of 0 or less treats every dwell as full.
        /// </summary>
        public double ChargePower(int ms)
        {
            var f = FullChargeMs <= 0 ? 1 : System.Math.Max(0, System.Math.Min(1, (double)ms / FullChargeMs));
            return TapPower + (FullPower - TapPower) * System.Math.Pow(f, ChargeCurve);
        }
        /// <summary>
        /// Inverse of ChargePower, floored to whole ms. For example, power 0.41875 gives (0.16875 /
        /// 1.35)^(1/1.5) = 0.125^(2/3) = 0.25, about 225 ms before flooring. Powers at or below
        /// TapPower give 0, and powers at or above FullPower give FullChargeMs.
        /// </summary>
        public int ChargeFor(double power)
        {
            if (power <= TapPower || FullPower <= TapPower) return 0;
            if (power >= FullPower) return FullChargeMs;
            return (int)System.Math.Floor(System.Math.Pow((power - TapPower) / (FullPower - TapPower), 1 / ChargeCurve) * FullChargeMs);
        }
        /// <summary>
        /// Linear place of power between TapPower (0) and FullPower (1). It is floored at 0 but not
        /// capped, so a power above FullPower gives more than 1.
        /// </summary>
        public double Force01(double power)
            => FullPower <= TapPower ? 1 : System.Math.Max(0, (power - TapPower) / (FullPower - TapPower));
        /// <summary>
        /// With the defaults, dwells from 900 to 1299 ms already give full power without counting
        /// as wild.
        /// </summary>
        public bool IsWild(int ms) => ms >= WildAfterMs;

        /// <summary>
        /// MaxHeat equals the last default band's Max. FromJson resets it to the last loaded band's
        /// Max when bands are given; Ambient has no JSON key.
        /// </summary>
        public double InFire = 40, Bellows = 120, OutOfFire = -35, PerBlow = -8, Ambient = 20, MaxHeat = 1400;
        public int FuelSecondsPerCharcoal = 60;

        // the heat bands, by their upper edge, and what each does
        public readonly List<Band> Bands = new List<Band>
        {
            new Band { Id = "black",   Max = 550,  Move = 0.15, Crack = 0.15 },
            new Band { Id = "dullRed", Max = 700,  Move = 0.4,  Crack = 0.03 },
            new Band { Id = "cherry",  Max = 850,  Move = 0.7 },
            new Band { Id = "orange",  Max = 1000, Move = 1.0 },
            new Band { Id = "yellow",  Max = 1150, Move = 1.3,  ScalePerSec = 0.010 },
            new Band { Id = "white",   Max = 1400, Move = 1.5,  BurnPerSec = 0.040 },
        };

        /// <summary>The working window of every piece, as band ids.</summary>
        public readonly Dictionary<PieceKind, string[]> Ideal = new Dictionary<PieceKind, string[]>
        {
            { PieceKind.Blade, new[] { "orange" } },
            { PieceKind.Head,  new[] { "orange", "yellow" } },
            { PieceKind.Tool,  new[] { "orange", "yellow" } },
            { PieceKind.Dish,  new[] { "cherry", "orange" } },
        };
        /// <summary>The quench window, in °C.</summary>
        public double QuenchLo = 780, QuenchHi = 900;
        public double WaterCrack = 0.12, OilCrack = 0.03;
        public double ThinBladeExtra = 0.08;
        public double TooHotCrackMul = 2.0;
        public int TooHotQuality = -5;
        public double SoftKeenCap = 0.6;

        // tempering: the colours each piece may be tempered to
        public int TemperSeconds = 6;
        /// <summary>
        /// The dish keeps its empty array even after FromJson, which reads only blade, head and
        /// tool targets.
        /// </summary>
        public readonly Dictionary<PieceKind, Temper[]> TemperTargets = new Dictionary<PieceKind, Temper[]>
        {
            { PieceKind.Blade, new[] { Temper.Gold, Temper.Bronze } },
            { PieceKind.Head,  new[] { Temper.Purple } },
            { PieceKind.Tool,  new[] { Temper.Purple } },
            { PieceKind.Dish,  new Temper[0] },                  // never tempered
        };

        // dish
        public double HardPerfect = 1.00, HardOneOff = 0.75, HardTwoOff = 0.50, HardSoft = 0.40;
        /// <summary>
        /// Read from the JSON key dish.falloffColumns.
        /// </summary>
        public int DishFalloff = 3;
        public int WorkHardenAfter = 25;

        /// <summary>
        /// AnnealSeconds can come from JSON, while AnnealHeat and DishColdMove have no JSON keys.
        /// </summary>
        public int AnnealSeconds = 5;
        public double AnnealHeat = 550;
        public double DishColdMove = 0.5;

        // the minimum seconds per piece
        public readonly Dictionary<PieceKind, int> MinSeconds = new Dictionary<PieceKind, int>
        {
            { PieceKind.Blade, 40 }, { PieceKind.Head, 25 }, { PieceKind.Tool, 25 }, { PieceKind.Dish, 20 },
        };

        public int MunitionCap = 60;
        /// <summary>
        /// Keyed by template id. Add overwrites an existing id, so a JSON template with a built-in
        /// id replaces it.
        /// </summary>
        public readonly Dictionary<string, Template> Templates = new Dictionary<string, Template>();

        /// <summary>
        /// Each point is {position, value}, with positions running from 0 to 1; the second argument
        /// becomes the template's StartShare.
        /// </summary>
        public ForgeConfig()
        {
            Add("blade_arming", 0.56,
                new[] { 0d,2 }, new[] { 0.16, 2 }, new[] { 0.18, 5 }, new[] { 0.85, 3 }, new[] { 1.0, 1 });
            Add("blade_long", 0.56,
                new[] { 0d,2 }, new[] { 0.20, 2 }, new[] { 0.22, 5 }, new[] { 0.88, 3 }, new[] { 1.0, 1 });
            Add("blade_short", 0.60,
                new[] { 0d,2 }, new[] { 0.20, 2 }, new[] { 0.22, 5 }, new[] { 0.80, 4 }, new[] { 1.0, 1 });
            Add("blade_messer", 0.64,
                new[] { 0d,3 }, new[] { 0.22, 3 }, new[] { 0.24, 5 }, new[] { 0.80, 4 }, new[] { 0.92, 3 }, new[] { 1.0, 1 });
            Add("blade_falchion", 0.64,
                new[] { 0d,2 }, new[] { 0.20, 2 }, new[] { 0.22, 4 }, new[] { 0.75, 5 }, new[] { 0.92, 4 }, new[] { 1.0, 1 });
            Add("blade_estoc", 0.71,
                new[] { 0d,2 }, new[] { 0.18, 2 }, new[] { 0.20, 6 }, new[] { 0.90, 4 }, new[] { 1.0, 2 });
            Add("head", 0.54,
                new[] { 0d,5 }, new[] { 0.35, 5 }, new[] { 0.45, 3 }, new[] { 1.0, 1 });

            // the dishes, with no start share
            Add("dish_skull", 0,
                new[] { 0d,0 }, new[] { 0.20, 3 }, new[] { 0.50, 5 }, new[] { 0.80, 3 }, new[] { 1.0, 0 });
            Add("dish_kettle", 0,
                new[] { 0d,0 }, new[] { 0.15, 0 }, new[] { 0.30, 3 }, new[] { 0.50, 5 },
                new[] { 0.70, 3 }, new[] { 0.85, 0 }, new[] { 1.0, 0 });
            Add("dish_sallet", 0,
                new[] { 0d,0 }, new[] { 0.25, 4 }, new[] { 0.55, 5 }, new[] { 0.85, 2 }, new[] { 1.0, 1 });
            Add("dish_bascinet", 0,
                new[] { 0d,0 }, new[] { 0.30, 4 }, new[] { 0.55, 6 }, new[] { 0.80, 4 }, new[] { 1.0, 0 });
            Add("dish_barbute", 0,
                new[] { 0d,0 }, new[] { 0.20, 4 }, new[] { 0.50, 5 }, new[] { 0.80, 4 }, new[] { 1.0, 0 });
            Add("dish_visor", 0,
                new[] { 0d,0 }, new[] { 0.30, 2 }, new[] { 0.50, 3 }, new[] { 0.70, 2 }, new[] { 1.0, 0 });
            Add("dish_snout", 0,
                new[] { 0d,0 }, new[] { 0.25, 2 }, new[] { 0.50, 6 }, new[] { 0.75, 2 }, new[] { 1.0, 0 });
            Add("dish_bevor", 0,
                new[] { 0d,0 }, new[] { 0.40, 3 }, new[] { 0.60, 3 }, new[] { 1.0, 0 });
            Add("dish_breast", 0,
                new[] { 0d,0 }, new[] { 0.20, 2 }, new[] { 0.50, 4 }, new[] { 0.80, 2 }, new[] { 1.0, 0 });
            Add("dish_box", 0,
                new[] { 0d,0 }, new[] { 0.10, 3 }, new[] { 0.45, 3 }, new[] { 0.50, 4 },
                new[] { 0.55, 3 }, new[] { 0.90, 3 }, new[] { 1.0, 0 });
            Add("dish_pauldron", 0,
                new[] { 0d,0 }, new[] { 0.30, 3 }, new[] { 0.60, 4 }, new[] { 1.0, 1 });
            Add("dish_rondel", 0,
                new[] { 0d,0 }, new[] { 0.50, 2 }, new[] { 1.0, 0 });
            Add("dish_gauntlet", 0,
                new[] { 0d,0 }, new[] { 0.25, 3 }, new[] { 0.60, 2 }, new[] { 1.0, 1 });
            Add("dish_sabaton", 0,
                new[] { 0d,0 }, new[] { 0.30, 2 }, new[] { 0.70, 2 }, new[] { 1.0, 0 });
        }

        /// <summary>
        /// Each inner array must hold at least two numbers, position first and value second. The
        /// kind comes from the id prefix, and an existing template with the same id is replaced.
        /// </summary>
        private void Add(string id, double share, params double[][] points)
        {
            var t = new Template { Id = id, Kind = KindOf(id), Pos = new double[points.Length], Value = new double[points.Length], StartShare = share };
            for (var i = 0; i < points.Length; i++) { t.Pos[i] = points[i][0]; t.Value[i] = points[i][1]; }
            Templates[id] = t;
        }

        /// <summary>
        /// Chooses by prefix: "dish" gives Dish, "blade" Blade, "tool" Tool, and any other id,
        /// "head" included, gives Head. A null id gives Blade.
        /// </summary>
        public static PieceKind KindOf(string id)
            => id == null ? PieceKind.Blade
             : id.StartsWith("dish") ? PieceKind.Dish : id.StartsWith("blade") ? PieceKind.Blade
             : id.StartsWith("tool") ? PieceKind.Tool : PieceKind.Head;

        /// <summary>
        /// Takes the first band whose Max is strictly above the heat, so 700 lands in cherry, not
        /// dullRed. Heats at or above the last Max return the last band, and Bands must not be
        /// empty.
        /// </summary>
        public Band BandAt(double heat)
        {
            foreach (var b in Bands) if (heat < b.Max) return b;
            return Bands[Bands.Count - 1];
        }
        /// <summary>
        /// Same rule as BandAt, returning the position in Bands instead of the band.
        /// </summary>
        public int BandIndex(double heat)
        {
            for (var i = 0; i < Bands.Count; i++) if (heat < Bands[i].Max) return i;
            return Bands.Count - 1;
        }
        /// <summary>
        /// The first band's lower edge is 0; for example, index 3 (orange) starts at 850.
        /// </summary>
        public double BandLo(int index) => index <= 0 ? 0 : Bands[index - 1].Max;

        /// <summary>
        /// Spans the lowest lower edge to the highest upper edge of the named bands, then widens
        /// both ends by span × skill / 200, with skill clamped to 0..100. For a head, orange and
        /// yellow give 850..1150; skill 50 widens by 75 to 775..1225.
        /// </summary>
        public void IdealRange(PieceKind kind, int skill, out double lo, out double hi)
        {
            lo = double.MaxValue; hi = 0;
            foreach (var id in Ideal[kind])
                for (var i = 0; i < Bands.Count; i++)
                    if (Bands[i].Id == id) { lo = System.Math.Min(lo, BandLo(i)); hi = System.Math.Max(hi, Bands[i].Max); }
            var wider = (hi - lo) * System.Math.Max(0, System.Math.Min(100, skill)) / 200;
            lo -= wider; hi += wider;
        }
        /// <summary>
        /// Same widening as IdealRange: at skill 100 the 780..900 window widens by 60 to 720..960.
        /// </summary>
        public void QuenchRange(int skill, out double lo, out double hi)
        {
            var wider = (QuenchHi - QuenchLo) * System.Math.Max(0, System.Math.Min(100, skill)) / 200;
            lo = QuenchLo - wider; hi = QuenchHi + wider;
        }

        /// <summary>The quality ceiling for a skill, never above the recipe's own cap.</summary>
        public int QualityCap(int skill, int recipeCap)
            => System.Math.Min(recipeCap, 40 + (int)(0.6 * System.Math.Max(0, System.Math.Min(100, skill))));

        // ------------------------------------------------------------------ json

        public static ForgeConfig FromJson(string json)
        {
            // Starts from the full defaults, built-in templates included, so a null or blank
            // string returns them unchanged.
            var c = new ForgeConfig();
            if (string.IsNullOrWhiteSpace(json)) return c;
            // JObject.Parse throws on malformed JSON or a root that is not an object.
            var j = JObject.Parse(json);

            if (j["columns"] != null) c.Columns = (int)j["columns"];
            if (j["blowThin"] != null) c.BlowThin = (double)j["blowThin"];
            if (j["face"] != null) c.Face = (int)j["face"];
            // Read before the templates section, so templates derived at the end divide by this
            // thickness. Built-in templates keep their fixed shares.
            if (j["startStock"]?["thickness"] != null) c.StartThickness = (double)j["startStock"]["thickness"];

            if (j["charge"] is JObject ch)
            {
                // A missing key or an explicit JSON null casts to null and keeps the current
                // value.
                c.TapPower = (double?)ch["tap"] ?? c.TapPower;
                c.FullPower = (double?)ch["full"] ?? c.FullPower;
                c.ChargeCurve = (double?)ch["curve"] ?? c.ChargeCurve;
                c.FullChargeMs = (int?)ch["fullMs"] ?? c.FullChargeMs;
                c.WildAfterMs = (int?)ch["wildMs"] ?? c.WildAfterMs;
                c.ArmGivesMs = (int?)ch["armGivesMs"] ?? c.ArmGivesMs;
                c.WildPower = (double?)ch["wildPower"] ?? c.WildPower;
                c.WildDent = (double?)ch["wildDent"] ?? c.WildDent;
                // Taken only when the array holds exactly two numbers; otherwise the default
                // offset stays.
                if (ch["wildOffset"] is JArray wo && wo.Count == 2)
                    c.WildOffset = new[] { (double)wo[0], (double)wo[1] };
            }

            if (j["heat"] is JObject ht)
            {
                c.InFire = (double?)ht["inFire"] ?? c.InFire;
                c.Bellows = (double?)ht["bellows"] ?? c.Bellows;
                c.OutOfFire = (double?)ht["outOfFire"] ?? c.OutOfFire;
                c.PerBlow = (double?)ht["perBlow"] ?? c.PerBlow;
                c.FuelSecondsPerCharcoal = (int?)ht["fuelSecondsPerCharcoal"] ?? c.FuelSecondsPerCharcoal;
            }

            // Replaces the whole band list in the given order, which must be ascending by max for
            // the band lookups. Each entry needs a max, and the array must not be empty for the
            // MaxHeat step below.
            if (j["bands"] is JArray bands)
            {
                c.Bands.Clear();
                foreach (var b in bands)
                    c.Bands.Add(new Band
                    {
                        Id = (string)b["id"], Max = (double)b["max"],
                        Move = (double?)b["move"] ?? 1, Crack = (double?)b["crack"] ?? 0,
                        ScalePerSec = (double?)b["scalePerSec"] ?? 0, BurnPerSec = (double?)b["burnPerSec"] ?? 0,
                    });
                c.MaxHeat = c.Bands[c.Bands.Count - 1].Max;
            }

            // Only the property names quench, blade, head and dish are acted on. A head list is
            // shared by Head and Tool, and a quench array needs exactly two numbers.
            if (j["ideal"] is JObject id)
            {
                foreach (var p in id.Properties())
                {
                    if (p.Name == "quench" && p.Value is JArray qq && qq.Count == 2)
                    { c.QuenchLo = (double)qq[0]; c.QuenchHi = (double)qq[1]; continue; }
                    if (p.Value is JArray arr)
                    {
                        var names = new string[arr.Count];
                        for (var i = 0; i < arr.Count; i++) names[i] = (string)arr[i];
                        if (p.Name == "blade") c.Ideal[PieceKind.Blade] = names;
                        else if (p.Name == "head") { c.Ideal[PieceKind.Head] = names; c.Ideal[PieceKind.Tool] = names; }
                        else if (p.Name == "dish") c.Ideal[PieceKind.Dish] = names;
                    }
                }
            }

            // Crack factors sit under nested objects (water.crack, tooHot.crackMul); a missing
            // parent yields null through ?. and keeps the default.
            if (j["quench"] is JObject q)
            {
                c.WaterCrack = (double?)q["water"]?["crack"] ?? c.WaterCrack;
                c.OilCrack = (double?)q["oil"]?["crack"] ?? c.OilCrack;
                c.ThinBladeExtra = (double?)q["thinBladeExtra"] ?? c.ThinBladeExtra;
                c.TooHotCrackMul = (double?)q["tooHot"]?["crackMul"] ?? c.TooHotCrackMul;
                c.TooHotQuality = (int?)q["tooHot"]?["quality"] ?? c.TooHotQuality;
                c.SoftKeenCap = (double?)q["tooCold"]?["keenCap"] ?? c.SoftKeenCap;
            }

            // Colour names are parsed case-insensitively, and names that do not parse are dropped
            // without error.
            if (j["temper"] is JObject tp)
            {
                c.TemperSeconds = (int?)tp["seconds"] ?? c.TemperSeconds;
                if (tp["targets"] is JObject tt)
                    foreach (var p in tt.Properties())
                    {
                        if (!(p.Value is JArray arr)) continue;
                        var list = new List<Temper>();
                        foreach (var s in arr)
                            if (System.Enum.TryParse((string)s, true, out Temper t)) list.Add(t);
                        if (p.Name == "blade") c.TemperTargets[PieceKind.Blade] = list.ToArray();
                        else if (p.Name == "head") c.TemperTargets[PieceKind.Head] = list.ToArray();
                        else if (p.Name == "tool") c.TemperTargets[PieceKind.Tool] = list.ToArray();
                    }
            }

            if (j["dish"] is JObject dish)
            {
                c.DishFalloff = (int?)dish["falloffColumns"] ?? c.DishFalloff;
                c.WorkHardenAfter = (int?)dish["workHardenAfter"] ?? c.WorkHardenAfter;
                c.AnnealSeconds = (int?)dish["annealSeconds"] ?? c.AnnealSeconds;
            }

            // Tool takes the head key as well, so head and tool stay equal whenever head is given.
            if (j["minSeconds"] is JObject m)
            {
                c.MinSeconds[PieceKind.Blade] = (int?)m["blade"] ?? c.MinSeconds[PieceKind.Blade];
                c.MinSeconds[PieceKind.Head] = (int?)m["head"] ?? c.MinSeconds[PieceKind.Head];
                c.MinSeconds[PieceKind.Tool] = (int?)m["head"] ?? c.MinSeconds[PieceKind.Tool];
                c.MinSeconds[PieceKind.Dish] = (int?)m["dish"] ?? c.MinSeconds[PieceKind.Dish];
            }

            // a template without a start share takes its mean over the start thickness
            var per = j["startStock"]?["perTemplate"] as JObject;
            // Each property is a template id mapped to an array of [position, value] pairs; empty
            // arrays are skipped.
            if (j["templates"] is JObject templates)
                foreach (var p in templates.Properties())
                    if (p.Value is JArray points && points.Count > 0)
                    {
                        var pos = new double[points.Count][];
                        for (var i = 0; i < points.Count; i++)
                        { pos[i] = new[] { (double)points[i][0], (double)points[i][1] }; }
                        // The share comes from startStock.perTemplate under the same name, or 0
                        // when absent.
                        var share = per?[p.Name] != null ? (double)per[p.Name] : 0;
                        c.Add(p.Name, share, pos);
                        // A non-dish template with no positive share gets Mean / StartThickness. A
                        // profile constant at 3 with thickness 6 gives a share of 0.5.
                        if (share <= 0 && c.Templates[p.Name].Kind != PieceKind.Dish)
                            c.Templates[p.Name].StartShare = c.Templates[p.Name].Mean() / c.StartThickness;
                    }
            return c;
        }
    }
}
