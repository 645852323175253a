/*
 * Holds the mine's tunable settings as public fields with built-in defaults, covering the grid,
 * digging, tools, stamina, yields, generation, roof, movement, load, light and value. The
 * constructor adds four default strata covering rows 3 to 43, and StratumAt and GroundAt map a row
 * index to the stratum that covers it. FromJson starts from those defaults and overlays only the
 * keys a JSON document supplies. It converts human units into the fields' integer units: seconds
 * to milliseconds, kilograms to grams, fractional shares to permille. Cell kinds are named in JSON
 * by case-insensitive strings resolved through TryKind, and names it does not know are skipped
 * rather than rejected.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RP.Mining
{
    /// <summary>
    /// The settings are mutable public fields; the readonly collections can't be reassigned, but
    /// FromJson edits their contents in place.
    /// </summary>
    public sealed class MineConfig
    {
        /// <summary>
        /// TileSub equals Sub times TilePx (16 × 8 = 128); FromJson uses TileSub to turn tiles per
        /// second into the Walk value.
        /// </summary>
        public const int Sub = 16;
        public const int TilePx = 8;
        public const int TileSub = 128;

        //grid and timing
        public int Width = 56, Height = 44;
        /// <summary>
        /// StratumAt returns null for row indexes smaller than this, and GroundAt then reports Sky.
        /// FromJson can only raise it, from strata entries that lack a usable ground.
        /// </summary>
        public int SurfaceRows = 3;
        public int MouthX = 8;
        /// <summary>
        /// FromJson never assigns this, so its walk conversion always divides by this default of
        /// 50.
        /// </summary>
        public int TickRate = 50;

        //digging
        public readonly int[] Hardness =
        {
            0, 1, 1, 3, 5, 6, 1, 2, 3, 4, 5, 3, 4, 1, 0, 0,
        };
        /// <summary>
        /// Hardness above is indexed by the byte value of CellKind, as FromJson writes it. This
        /// value comes from digSecondsPerHardness times 1000, so 0.6 becomes 600.
        /// </summary>
        public int DigMsPerHardness = 600;

        //skills
        public int SkillTimeBase = 1250, SkillTimePerPoint = 5;
        /// <summary>
        /// Tool factors are permille values read through Permille, so a JSON 0.8 becomes 800 and
        /// the default 1000 stands for 1.0.
        /// </summary>
        public int PickFactor = 1000;
        public int GadRockFactor = 800, GadSoilFactor = 1200;
        public int HandsSoilFactor = 3000;

        //wear
        public int PickWear = 50, GadWear = 40;

        //stamina
        public int StaminaMax = 100;
        /// <summary>
        /// FromJson reads none of the skill-time, stamina or strike fields, so they always keep
        /// these defaults.
        /// </summary>
        public int StaminaPerCell = 6;
        public int StaminaRegenPerSecond = 8;
        public int TiredWorkPermille = 500;

        //strike
        public int StrikeEveryTicks = 20;

        //yields
        public readonly Dictionary<CellKind, Yield[]> Yields = new Dictionary<CellKind, Yield[]>
        {
            [CellKind.IronOre]       = new[] { new Yield("IronOre",   1000) },
            [CellKind.CopperOre]     = new[] { new Yield("CopperOre", 1000) },
            [CellKind.Galena]        = new[] { new Yield("SilverOre",  450), new Yield("LeadOre", 550) },
            [CellKind.GoldQuartz]    = new[] { new Yield("GoldOre",   1000) },
            [CellKind.Pyrite]        = new[] { new Yield("Pyrite",    1000) },
            [CellKind.AmethystGeode] = new[] { new Yield("Amethyst",  1000) },
            [CellKind.ClayPocket]    = new[] { new Yield("PottersClay",1000) },
            [CellKind.Rock]          = new[] { new Yield("Stone",      166) },
            [CellKind.HardRock]      = new[] { new Yield("Stone",      166) },
            [CellKind.DeepRock]      = new[] { new Yield("Stone",      166) },
        };

        /// <summary>
        /// Yields above pairs each cell kind with item names and permille shares; for galena, 450 +
        /// 550 = 1000. The Extra fields describe one added item tied to a cell kind, an inclusive
        /// row range and a permille chance, and FromJson fills them only from the first entry of
        /// yield.extra.
        /// </summary>
        public string ExtraItem = "NativeSilver";
        public CellKind ExtraKind = CellKind.CopperOre;
        public int ExtraRowFrom = 11, ExtraRowTo = 24;
        public int ExtraPermille = 30;

        /// <summary>
        /// RichBonus comes from yield.richBonus as a whole number; SkillBonusDivisor is not read
        /// from JSON.
        /// </summary>
        public int RichBonus = 1;
        public int SkillBonusDivisor = 300;

        //layout and generation
        public readonly List<Stratum> Strata = new List<Stratum>();

        /// <summary>
        /// Counts are stored in thousandths: dailyBudget.perMinerCells values are multiplied by
        /// 1000, so 24 becomes 24000 and 0.34 becomes 340. A perMinerCells object replaces the
        /// whole list, even when none of its names resolve.
        /// </summary>
        public readonly List<KeyValuePair<CellKind, int>> BudgetMilli = new List<KeyValuePair<CellKind, int>>
        {
            new(CellKind.IronOre, 24000), new(CellKind.CopperOre, 14000),
            new(CellKind.Galena, 6000), new(CellKind.GoldQuartz, 2000),
            new(CellKind.Pyrite, 6000), new(CellKind.AmethystGeode, 340),
        };
        /// <summary>
        /// FromJson does not read ActiveMinerCells, InitialDays, InitialClayPockets or
        /// HiddenDaysMax; the other generation fields here can come from dailyBudget.
        /// </summary>
        public int ActiveMinerCells = 30;
        public int ActiveMinersMax = 4;
        public int RichPermille = 150;
        public int MinDistanceFromOpen = 3;
        /// <summary>
        /// FromJson sets VeinMin and VeinMax from vein.length as [min, max], but sets VeinWidthMax
        /// only from the second element of vein.width.
        /// </summary>
        public int VeinMin = 6, VeinMax = 12, VeinWidthMax = 2;
        public int ExpandBelowPermille = 250;
        public int ExpandRows = 8;

        public int InitialDays = 3;

        public int InitialClayPockets = 24;

        public int HiddenDaysMax = 4;

        //structure
        public readonly int[] RoofS =
        {
            99, 3, 3, 4, 5, 5, 3, 3, 4, 5, 5, 4, 5, 3, 99, 5,
        };
        /// <summary>
        /// RoofS above is indexed by the byte value of CellKind, like Hardness, and roof.S
        /// overrides single entries by kind name.
        /// </summary>
        public int ShaftMaxWidth = 2;

        public int PropMaxSpan = 3;
        public int PropKnockOutMs = 2000;
        public int PropSplinterPermille = 500;
        public int PlaceReach = 2;
        /// <summary>
        /// Replaced as a whole by the t values of the roof.timeline events whose do starts with
        /// creak, in timeline order; it is left alone when the timeline has none.
        /// </summary>
        public int[] CreakAt = { 0, 4, 8, 12 };
        /// <summary>
        /// Set from the t of the pebbles and collapse timeline events; a later event of the same
        /// kind overwrites an earlier one.
        /// </summary>
        public int PebblesAt = 15, CollapseAt = 25;
        /// <summary>
        /// The min and max pairs here and below come from each event's damage array as [min, max].
        /// </summary>
        public int PebbleMin = 1, PebbleMax = 2, PebblePermille = 500;
        public int CollapseMin = 40, CollapseMax = 80;
        public int StunSeconds = 3;
        /// <summary>
        /// FillRowsBelow and StunSeconds are read only from a collapse event, and BreathSeconds
        /// from roof.trapped.breathSeconds.
        /// </summary>
        public int FillRowsBelow = 2;
        public int BreathSeconds = 60;

        //accidents
        public int MinHp = 1;

        //movement
        public int Walk = 10;
        /// <summary>
        /// FromJson sets Walk, SafeFallTiles and FallDamagePerTile; JumpSpeed, Gravity, MaxFall,
        /// Climb and the movement fields after them keep their defaults.
        /// </summary>
        public int JumpSpeed = 24, Gravity = 2, MaxFall = 40, Climb = 7;
        public int SafeFallTiles = 4, FallDamagePerTile = 10;
        public int InjuredPermille = 800;
        public int BodyHalfWidth = 48, BodyHeight = 160;
        public int JumpBufferTicks = 6;

        public int PoseWindowTicks = 15;

        //load
        public int LoadBareGrams = 24000, LoadBasketGrams = 40000;
        /// <summary>Carried weight per item, grams.</summary>
        public readonly Dictionary<string, int> Grams = new Dictionary<string, int>
        {
            ["IronOre"] = 2000, ["CopperOre"] = 1500, ["SilverOre"] = 1500, ["LeadOre"] = 2000,
            ["GoldOre"] = 1500, ["NativeSilver"] = 50, ["Pyrite"] = 200, ["Stone"] = 3000,
            ["PottersClay"] = 2000, ["Amethyst"] = 100, ["Firewood"] = 1000,
        };

        //sight
        public int LightNone = 1000, LightLamp = 4500, LightLantern = 5500, LightTorch = 6000;
        /// <summary>
        /// The Light values above are stored times 1000, so a JSON radius of 4.5 gives 4500;
        /// LightEveryTicks, SeeCols and SeeRows are not read from JSON.
        /// </summary>
        public int LightEveryTicks = 5;
        public int SeeCols = 21, SeeRows = 12;

        /// <summary>
        /// FromJson copies fuel.MinersLamp.gameMinutes and fuel.Torch.burnGameMinutes into these as
        /// given, with no unit conversion.
        /// </summary>
        public int TallowSeconds = 480, TorchSeconds = 180;

        //value
        public int UrburaPermille = 100;
        /// <summary>
        /// FromJson never changes this set, while UrburaPermille comes from urbura.share as
        /// permille.
        /// </summary>
        public readonly HashSet<string> Taxed = new HashSet<string>
        {
            "IronOre", "CopperOre", "SilverOre", "LeadOre", "GoldOre", "NativeSilver", "Pyrite",
            "Amethyst",
        };

        //time
        public int ReconnectKeepSeconds = 600;

        /// <summary>
        /// The null check comes first because Dictionary.TryGetValue throws on a null key; null or
        /// unlisted items weigh 1000 grams.
        /// </summary>
        public int GramsOf(string item) => item != null && Grams.TryGetValue(item, out int g) ? g : 1000;
        /// <summary>
        /// An unlit lamp, or any lamp value other than the three matched here, gets LightNone.
        /// </summary>
        public int RadiusOf(MineLamp lamp, bool lit) =>
            !lit ? LightNone : lamp == MineLamp.Torch ? LightTorch : lamp == MineLamp.Lantern ? LightLantern
                 : lamp == MineLamp.MinersLamp ? LightLamp : LightNone;

        /// <summary>
        /// Field initializers have already run, so Strata exists here. The defaults are soil on
        /// rows 3–10 with 300 permille clay, rock on 11–24, hard rock on 25–36 and deep rock on
        /// 37–43, and each stratum's ore weights sum to 1000.
        /// </summary>
        public MineConfig()
        {
            var soil = new Stratum { RowFrom = 3, RowTo = 10, Ground = CellKind.Soil,
                Alt = CellKind.Clay, AltPermille = 300 };
            soil.Ores.Add(new KeyValuePair<CellKind, int>(CellKind.IronOre, 700));
            soil.Ores.Add(new KeyValuePair<CellKind, int>(CellKind.ClayPocket, 300));
            var rock = new Stratum { RowFrom = 11, RowTo = 24, Ground = CellKind.Rock };
            rock.Ores.Add(new KeyValuePair<CellKind, int>(CellKind.CopperOre, 550));
            rock.Ores.Add(new KeyValuePair<CellKind, int>(CellKind.IronOre, 200));
            rock.Ores.Add(new KeyValuePair<CellKind, int>(CellKind.Pyrite, 250));
            var hard = new Stratum { RowFrom = 25, RowTo = 36, Ground = CellKind.HardRock };
            hard.Ores.Add(new KeyValuePair<CellKind, int>(CellKind.Galena, 750));
            hard.Ores.Add(new KeyValuePair<CellKind, int>(CellKind.CopperOre, 250));
            var deep = new Stratum { RowFrom = 37, RowTo = 43, Ground = CellKind.DeepRock };
            deep.Ores.Add(new KeyValuePair<CellKind, int>(CellKind.GoldQuartz, 850));
            deep.Ores.Add(new KeyValuePair<CellKind, int>(CellKind.AmethystGeode, 150));
            Strata.Add(soil);
            Strata.Add(rock);
            Strata.Add(hard);
            Strata.Add(deep);
        }

        public Stratum StratumAt(int row)
        {
            // The first match in list order wins, so overlapping ranges resolve to the earlier
            // stratum.
            foreach (var s in Strata)
            {
                if (row >= s.RowFrom && row <= s.RowTo) return s;
            }
            // A row that no range covers, with index at least SurfaceRows, falls to the last
            // listed stratum; with the defaults, row 50 gives deep rock. A row index under
            // SurfaceRows, or any row when Strata is empty, gives null.
            return row >= SurfaceRows && Strata.Count > 0 ? Strata[Strata.Count - 1] : null;
        }

        public CellKind GroundAt(int row)
        {
            Stratum s = StratumAt(row);
            // A null stratum reads as Sky, so rows 0–2 are Sky with the defaults.
            return s != null ? s.Ground : CellKind.Sky;
        }

        /// <summary>
        /// A null name is looked up as the empty string, which KindNames does not contain, so it
        /// returns false; matching ignores case.
        /// </summary>
        public static bool TryKind(string name, out CellKind kind) =>
            KindNames.TryGetValue(name ?? "", out kind);

        /// <summary>
        /// Built-in defaults, with the JSON document's values overlaid where present.
        /// </summary>
        public static MineConfig FromJson(string json)
        {
            var c = new MineConfig();
            // Null, empty or whitespace input returns the defaults unchanged; otherwise
            // JObject.Parse throws on malformed JSON.
            if (string.IsNullOrWhiteSpace(json)) return c;

            JObject o = JObject.Parse(json);
            // The grid is applied only when given as exactly two numbers, width then height.
            if (o["grid"] is JArray g && g.Count == 2) { c.Width = (int)g[0]; c.Height = (int)g[1]; }

            if (o["hardness"] is JObject h)
            {
                foreach (JProperty p in h.Properties())
                {
                    // Names TryKind does not resolve are skipped, so only listed kinds change.
                    if (TryKind(p.Name, out CellKind k)) c.Hardness[(byte)k] = (int)p.Value;
                }
            }
            if (o["digSecondsPerHardness"] != null)
            {
                // Seconds become milliseconds with rounding: 0.6 gives 600.
                c.DigMsPerHardness = (int)Math.Round((double)o["digSecondsPerHardness"] * 1000d);
            }
            if (o["toolFactor"] is JObject tf)
            {
                // Only a non-object Pickaxe value is read as a factor; an object there is skipped.
                if (tf["Pickaxe"] != null && tf["Pickaxe"].Type != JTokenType.Object)
                    c.PickFactor = Permille(tf["Pickaxe"]);
                if (tf["MinersTools"] is JObject gad)
                {
                    c.GadRockFactor = gad["rock"] != null ? Permille(gad["rock"]) : c.GadRockFactor;
                    c.GadSoilFactor = gad["soil"] != null ? Permille(gad["soil"]) : c.GadSoilFactor;
                }
                if (tf["hands"] is JObject ha && ha["soil"] != null) c.HandsSoilFactor = Permille(ha["soil"]);
            }

            //strata in file order. Keys the parser doesn't know are ignored; an entry without
            //a known, non-air ground contributes no stratum and only widens the surface rows.
            if (o["strata"] is JArray strata)
            {
                // Any strata array replaces the defaults entirely, so an empty array leaves no
                // strata and StratumAt then returns null for every row.
                c.Strata.Clear();
                foreach (JToken st in strata)
                {
                    if (!(st["rows"] is JArray rows)
                        || !TryKind((string)st["ground"], out CellKind ground) || ground == CellKind.Sky)
                    {
                        // With the default SurfaceRows of 3, rows [0, 2] give max(3, 2 + 1) = 3
                        // and rows [0, 4] give 5.
                        if (st["rows"] is JArray sr) c.SurfaceRows = Math.Max(c.SurfaceRows, (int)sr[1] + 1);
                        continue;
                    }
                    // Both row bounds are inclusive, matching the checks in StratumAt.
                    var stratum = new Stratum { RowFrom = (int)rows[0], RowTo = (int)rows[1], Ground = ground };
                    if (st["alt"] is JObject alt)
                    {
                        foreach (JProperty p in alt.Properties())
                        {
                            // A stratum keeps one alternate kind; when several known names appear,
                            // the last one in the object wins.
                            if (TryKind(p.Name, out CellKind k)) { stratum.Alt = k; stratum.AltPermille = Permille(p.Value); }
                        }
                    }
                    if (st["ore"] is JObject ore)
                    {
                        foreach (JProperty p in ore.Properties())
                        {
                            // Ore weights are kept in object order, each converted to permille.
                            if (TryKind(p.Name, out CellKind k)) stratum.Ores.Add(new KeyValuePair<CellKind, int>(k, Permille(p.Value)));
                        }
                    }
                    c.Strata.Add(stratum);
                }
            }

            if (o["dailyBudget"] is JObject b)
            {
                if (b["perMinerCells"] is JObject counts)
                {
                    c.BudgetMilli.Clear();
                    foreach (JProperty p in counts.Properties())
                    {
                        if (TryKind(p.Name, out CellKind k))
                            c.BudgetMilli.Add(new KeyValuePair<CellKind, int>(k, (int)Math.Round((double)p.Value * 1000d)));
                    }
                }
                if (b["richShare"] != null) c.RichPermille = Permille(b["richShare"]);
                if (b["minDistanceFromOpen"] != null) c.MinDistanceFromOpen = (int)b["minDistanceFromOpen"];
                // A missing vein object gives null through ?. and skips the assignment.
                if (b["vein"]?[(object)"length"] is JArray len) { c.VeinMin = (int)len[0]; c.VeinMax = (int)len[1]; }
                if (b["vein"]?[(object)"width"] is JArray wid) c.VeinWidthMax = (int)wid[1];
                if (b["activeMiners"]?[(object)"max"] != null) c.ActiveMinersMax = (int)b["activeMiners"]["max"];
                if (b["expandWhenUnexploredBelow"] != null) c.ExpandBelowPermille = Permille(b["expandWhenUnexploredBelow"]);
                if (b["expandRows"] != null) c.ExpandRows = (int)b["expandRows"];
            }
            if (o["roof"] is JObject roof)
            {
                if (roof["S"] is JObject s)
                {
                    foreach (JProperty p in s.Properties())
                    {
                        if (TryKind(p.Name, out CellKind k)) c.RoofS[(byte)k] = (int)p.Value;
                    }
                }
                if (roof["shaftMaxWidth"] != null) c.ShaftMaxWidth = (int)roof["shaftMaxWidth"];
                if (roof["propKnockOutSeconds"] != null)
                    c.PropKnockOutMs = (int)Math.Round((double)roof["propKnockOutSeconds"] * 1000d);
                if (roof["propSplinterChance"] != null) c.PropSplinterPermille = Permille(roof["propSplinterChance"]);
                if (roof["trapped"]?[(object)"breathSeconds"] != null) c.BreathSeconds = (int)roof["trapped"]["breathSeconds"];
                if (roof["timeline"] is JArray tl)
                {
                    var creaks = new List<int>();
                    foreach (JToken ev in tl)
                    {
                        // A missing do reads as empty and matches no branch, so the event only has
                        // its t read.
                        string d = (string)ev["do"] ?? "";
                        int t = (int)ev["t"];
                        // This is a prefix match, so any event named creak followed by more text
                        // also counts.
                        if (d.StartsWith("creak")) creaks.Add(t);
                        else if (d == "pebbles")
                        {
                            c.PebblesAt = t;
                            if (ev["damage"] is JArray w) { c.PebbleMin = (int)w[0]; c.PebbleMax = (int)w[1]; }
                        }
                        else if (d == "collapse")
                        {
                            c.CollapseAt = t;
                            if (ev["damage"] is JArray w) { c.CollapseMin = (int)w[0]; c.CollapseMax = (int)w[1]; }
                            if (ev["stun"] != null) c.StunSeconds = (int)ev["stun"];
                            if (ev["fillRowsBelow"] != null) c.FillRowsBelow = (int)ev["fillRowsBelow"];
                        }
                    }
                    if (creaks.Count > 0) c.CreakAt = creaks.ToArray();
                }
            }
            if (o["accident"]?[(object)"minHp"] != null) c.MinHp = (int)o["accident"]["minHp"];
            if (o["move"] is JObject mv)
            {
                // Tiles per second times TileSub over TickRate: 4 tiles per second gives 4 × 128 /
                // 50 = 10.24, rounded to 10.
                if (mv["walkTilesPerSec"] != null) c.Walk = (int)Math.Round((double)mv["walkTilesPerSec"] * MineConfig.TileSub / c.TickRate);
                if (mv["safeFallTiles"] != null) c.SafeFallTiles = (int)mv["safeFallTiles"];
                if (mv["fallDamagePerTile"] != null) c.FallDamagePerTile = (int)mv["fallDamagePerTile"];
            }
            if (o["load"] is JObject ld)
            {
                if (ld["bareKg"] != null) c.LoadBareGrams = (int)Math.Round((double)ld["bareKg"] * 1000d);
                if (ld["withBasketOrSackKg"] != null) c.LoadBasketGrams = (int)Math.Round((double)ld["withBasketOrSackKg"] * 1000d);
                if (ld["weights"] is JObject wt)
                    foreach (JProperty p in wt.Properties()) c.Grams[p.Name] = (int)Math.Round((double)p.Value * 1000d);
            }
            if (o["light"] is JObject li)
            {
                // Milli keeps the current value for any missing key.
                c.LightNone = Milli(li["none"], c.LightNone);
                c.LightLamp = Milli(li["MinersLamp"], c.LightLamp);
                c.LightLantern = Milli(li["Lantern"], c.LightLantern);
                c.LightTorch = Milli(li["Torch"], c.LightTorch);
            }
            if (o["fuel"] is JObject fu)
            {
                if (fu["MinersLamp"]?[(object)"gameMinutes"] != null) c.TallowSeconds = (int)fu["MinersLamp"]["gameMinutes"];
                if (fu["Torch"]?[(object)"burnGameMinutes"] != null) c.TorchSeconds = (int)fu["Torch"]["burnGameMinutes"];
            }
            if (o["wear"] is JObject we)
            {
                // Wear is scaled by 100, not 1000, so 0.5 gives 50; an object-valued Pickaxe is
                // skipped.
                if (we["Pickaxe"] != null && we["Pickaxe"].Type != JTokenType.Object) c.PickWear = (int)Math.Round((double)we["Pickaxe"] * 100d);
                if (we["MinersTools"]?[(object)"perCell"] != null) c.GadWear = (int)Math.Round((double)we["MinersTools"]["perCell"] * 100d);
            }
            if (o["urbura"]?[(object)"share"] != null) c.UrburaPermille = Permille(o["urbura"]["share"]);
            if (o["net"]?[(object)"reconnectKeepLoadMinutes"] != null)
                c.ReconnectKeepSeconds = (int)o["net"]["reconnectKeepLoadMinutes"] * 60;
            if (o["yield"] is JObject yl)
            {
                // richBonus and extra share this object with the kind keys; the loop below skips
                // them because TryKind does not know those names.
                if (yl["richBonus"] != null) c.RichBonus = (int)yl["richBonus"];
                foreach (JProperty p in yl.Properties())
                {
                    // Skips unknown kinds, non-array values and empty arrays, so those keep their
                    // defaults.
                    if (!TryKind(p.Name, out CellKind k) || !(p.Value is JArray y) || y.Count == 0) continue;
                    var list = new List<Yield>();
                    // Two shapes are accepted. ["Stone", 0.166] gives one yield of 166 permille,
                    // or 1000 if the share is omitted. [["SilverOre", 0.45], ["LeadOre", 0.55]]
                    // gives one yield per two-element pair, and other entries are skipped.
                    if (y[0].Type == JTokenType.String) list.Add(new Yield((string)y[0], y.Count > 1 ? Permille(y[1]) : 1000));
                    else
                        foreach (JToken pair in y)
                            if (pair is JArray pa && pa.Count == 2) list.Add(new Yield((string)pa[0], Permille(pa[1])));
                    c.Yields[k] = list.ToArray();
                    // A rock entry also overwrites hardRock and deepRock with separate copies, so
                    // a hardRock key only sticks if it comes after rock in the object.
                    if (k == CellKind.Rock) { c.Yields[CellKind.HardRock] = list.ToArray(); c.Yields[CellKind.DeepRock] = list.ToArray(); }
                }
                // Only the first extra entry is used; any others are ignored.
                if (yl["extra"] is JArray ex && ex.Count > 0)
                {
                    JToken e = ex[0];
                    if (TryKind((string)e["cell"], out CellKind ek)) c.ExtraKind = ek;
                    // A missing item keeps the current ExtraItem, and an unknown cell keeps
                    // ExtraKind.
                    c.ExtraItem = (string)e["item"] ?? c.ExtraItem;
                    if (e["rows"] is JArray rr) { c.ExtraRowFrom = (int)rr[0]; c.ExtraRowTo = (int)rr[1]; }
                    if (e["chance"] != null) c.ExtraPermille = Permille(e["chance"]);
                }
            }
            return c;
        }

        /// <summary>
        /// Permille turns 0.15 into 150; its callers check for a present token first, while Milli
        /// returns the fallback for null itself.
        /// </summary>
        static int Permille(JToken t) => (int)Math.Round((double)t * 1000d);
        static int Milli(JToken t, int fallback) => t != null ? (int)Math.Round((double)t * 1000d) : fallback;
        //JSON names → CellKind
        static readonly Dictionary<string, CellKind> KindNames = new Dictionary<string, CellKind>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["air"] = CellKind.Sky, ["soil"] = CellKind.Soil, ["clay"] = CellKind.Clay, ["rock"] = CellKind.Rock,
            ["hardRock"] = CellKind.HardRock, ["deepRock"] = CellKind.DeepRock, ["rubble"] = CellKind.Rubble,
            ["IronOre"] = CellKind.IronOre, ["CopperOre"] = CellKind.CopperOre, ["galena"] = CellKind.Galena,
            ["goldQuartz"] = CellKind.GoldQuartz, ["pyrite"] = CellKind.Pyrite,
            ["amethystGeode"] = CellKind.AmethystGeode, ["clayPocket"] = CellKind.ClayPocket,
            ["surface"] = CellKind.Surface, ["bedrock"] = CellKind.Bedrock,
        };

        /// <summary>
        /// Pairs one item name with a permille share; the default galena yields are 450 and 550.
        /// </summary>
        public sealed class Yield
        {
            public string Item;
            public int Permille;

            public Yield(string item, int permille)
            {
                Item = item;
                Permille = permille;
            }
        }

        /// <summary>
        /// Holds an inclusive row range, a ground kind, an alternate kind whose AltPermille stays 0
        /// unless set, and permille-weighted ores.
        /// </summary>
        public sealed class Stratum
        {
            public int RowFrom;
            public int RowTo;
            public CellKind Ground;
            public CellKind Alt;
            public int AltPermille;
            /// <summary>
            /// The reference is readonly; the constructor and FromJson fill the list in place, in
            /// the order given.
            /// </summary>
            public readonly List<KeyValuePair<CellKind, int>> Ores = new List<KeyValuePair<CellKind, int>>();
        }
    }
}
