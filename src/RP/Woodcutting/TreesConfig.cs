/*
 * Builds the woodcutting settings from an optional JSON object, falling back to built-in JSON
 * defaults for the size rows, axe factors, kind list and species table. FromJson parses the text
 * and Read fills a fresh instance, so each instance is read once; Default is FromJson with no
 * text. The lookups SizeFor, SpeciesOf and ChopFactor then read the filled collections. Hits turns
 * a base hit count, a skill level and an axe factor into the number of strokes needed.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Util;

namespace RP.Woodcutting
{
    public sealed class TreesConfig
    {
        /// <summary>
        /// Four height rows in ascending order. SizeFor treats each row's tall pair as a [min, max)
        /// range, and logs may be either one number or a [min, max] pair.
        /// </summary>
        const string DefaultSizes =
            "[" +
            "{\"tall\":[0,3],\"notch\":1,\"back\":2,\"logs\":0,\"brushwood\":0,\"extra\":[[\"HaftBlank\",1]],\"fallDamage\":40}," +
            "{\"tall\":[3,6],\"notch\":2,\"back\":4,\"logs\":1,\"brushwood\":1,\"fallDamage\":80}," +
            "{\"tall\":[6,9],\"notch\":3,\"back\":6,\"logs\":[2,3],\"brushwood\":2,\"fallDamage\":140}," +
            "{\"tall\":[9,99],\"notch\":4,\"back\":9,\"logs\":4,\"brushwood\":3,\"fallDamage\":200}" +
            "]";

        /// <summary>
        /// Maps a tool name to its chop multiplier. A sword has a positive factor here, but IsAxe
        /// still rejects it.
        /// </summary>
        const string DefaultAxes =
            "{\"Longaxe\":1.3,\"BeardedAxe\":1.1,\"Handaxe\":1.0,\"Hatchet\":0.7,\"Throwingaxe\":0.6,\"sword\":0.2}";

        /// <summary>
        /// Maps a kind index to a species name. Indexes 0 to 6 all name Broadleaf, so SpeciesOf(3)
        /// resolves the Broadleaf species.
        /// </summary>
        const string DefaultKinds =
            "[\"Broadleaf\",\"Broadleaf\",\"Broadleaf\",\"Broadleaf\",\"Broadleaf\",\"Broadleaf\",\"Broadleaf\"," +
            "\"Fir\",\"Alder\",\"Willow\",\"Beech\",\"Oak\",\"Hornbeam\",\"Birch\",\"Maple\",\"Lime\",\"Ash\",\"Larch\"," +
            "\"Pear\",\"Pollard\",\"Coppice\",\"Veteran\",\"Snag\"]";

        /// <summary>
        /// Species keyed by name. Entries without a log key, such as the protected ones, are read
        /// with null as the Log fallback.
        /// </summary>
        const string DefaultSpecies =
            "{" +
            "\"Oak\":{\"log\":\"OakLog\",\"bark\":[\"OakBark\",2]}," +
            "\"Veteran\":{\"protected\":true}," +
            "\"Fir\":{\"log\":\"FirLog\"}," +
            "\"Larch\":{\"log\":\"FirLog\"}," +
            "\"Beech\":{\"log\":\"Log\"}," +
            "\"Hornbeam\":{\"log\":\"Log\",\"extra\":[[\"HaftBlank\",1]]}," +
            "\"Ash\":{\"log\":\"Log\",\"extra\":[[\"HaftBlank\",1]]}," +
            "\"Maple\":{\"log\":\"Log\"}," +
            "\"Birch\":{\"log\":\"Log\",\"bark\":[\"BirchBark\",3]}," +
            "\"Lime\":{\"log\":\"Log\",\"extra\":[[\"LimewoodBlock\",2]]}," +
            "\"Alder\":{\"log\":\"Log\",\"bark\":[\"AlderBark\",2]}," +
            "\"Willow\":{\"log\":\"Log\",\"extra\":[[\"WillowWithies\",2]]}," +
            "\"Pear\":{\"protected\":true}," +
            "\"Pollard\":{\"protected\":true}," +
            "\"Coppice\":{\"protected\":true,\"poles\":true,\"regrowGameMinutes\":1440}," +
            "\"Snag\":{\"only\":[[\"Firewood\",2]]}," +
            "\"Broadleaf\":{\"log\":\"Log\"}" +
            "}";

        public static TreesConfig Default()
        {
            return FromJson(null);
        }

        public static TreesConfig FromJson(string json)
        {
            var c = new TreesConfig();
            // Blank or null text means there is no override object, so every section comes from
            // the defaults and all scalar fields keep their initial values.
            var j = string.IsNullOrWhiteSpace(json) ? null : JObject.Parse(json);
            c.Read(j);
            return c;
        }

        void Read(JObject o)
        {
            // A section present in the JSON replaces its default wholesale rather than merging
            // with it. A key that is missing, or whose value is not an array, falls back to the
            // default rows.
            var sizes = o?["sizes"] as JArray ?? JArray.Parse(DefaultSizes);
            var names = new[] { "sapling", "young", "grown", "big" };
            foreach (var e in sizes)
            {
                // Rows are named sapling, young, grown and big in order. A fifth row would be
                // named size4, because Sizes.Count is the index of the row being built.
                var s = new Size
                {
                    Name = Sizes.Count < names.Length ? names[Sizes.Count] : "size" + Sizes.Count,
                };
                var t = e["tall"] as JArray;
                // Without a usable tall pair, MinTall and MaxTall stay 0, so SizeFor's range test
                // can never match this row.
                if (t != null && t.Count >= 2)
                {
                    s.MinTall = (float)t[0];
                    s.MaxTall = (float)t[1];
                }
                // Notch and back cuts are clamped to at least 1, and brushwood and fall damage to
                // at least 0; log counts are not clamped.
                s.Notch = Math.Max(1, Js.Int(e, "notch", 1));
                s.Back = Math.Max(1, Js.Int(e, "back", 1));
                s.Brushwood = Math.Max(0, Js.Int(e, "brushwood", 0));
                s.FallDamage = Math.Max(0, Js.Int(e, "fallDamage", 0));
                var lg = e["logs"] as JArray;
                // logs given as [2,3] yields LogsMin 2 and LogsMax 3, while a plain 1 sets both to
                // 1.
                if (lg != null && lg.Count >= 2)
                {
                    s.LogsMin = (int)lg[0];
                    s.LogsMax = (int)lg[1];
                }
                else
                {
                    s.LogsMin = s.LogsMax = Js.Int(e, "logs", 0);
                }
                Pairs(e["extra"], s.Extra);
                Sizes.Add(s);
            }
            // The last two sizes are the large ones, when there are more than two.
            for (var i = 0; i < Sizes.Count; i++) Sizes[i].Large = i >= Sizes.Count - 2 && Sizes.Count > 2;

            // AxeFactor compares keys case-insensitively, so a JSON key longaxe fills the same
            // entry as Longaxe.
            var axes = o?["axeFactor"] as JObject ?? JObject.Parse(DefaultAxes);
            foreach (var p in axes.Properties()) AxeFactor[p.Name] = (double)p.Value;
            var kinds = o?["kinds"] as JArray ?? JArray.Parse(DefaultKinds);
            foreach (var k in kinds) Kinds.Add((string)k);
            // Each species property becomes one Species. Bark is taken only when it is given as an
            // [item, count] pair.
            var sp = o?["species"] as JObject ?? JObject.Parse(DefaultSpecies);
            foreach (var p in sp.Properties())
            {
                var s = new Species
                {
                    Name = p.Name,
                    Log = Js.Str(p.Value, "log", null),
                    Protected = Js.Bool(p.Value, "protected", false),
                    Poles = Js.Bool(p.Value, "poles", false),
                    RegrowGameMinutes = Js.Int(p.Value, "regrowGameMinutes", 0),
                };
                var b = p.Value["bark"] as JArray;
                if (b != null && b.Count >= 2) { s.BarkItem = (string)b[0]; s.BarkCount = (int)b[1]; }
                Pairs(p.Value["extra"], s.Extra);
                Pairs(p.Value["only"], s.Only);
                SpeciesByName[s.Name] = s;
            }

            // Scalar settings are read only from a supplied object. Each Js call receives the
            // field's current value as its fallback argument.
            if (o == null) return;
            SwordKeenLossPerHit = Js.Dbl(o, "swordKeenLossPerHit", SwordKeenLossPerHit);
            AxeWearPerHit = Js.Dbl(o, "axeWearPerHit", AxeWearPerHit);
            LooseWrongSideShare = Js.Dbl(o["loose"], "wrongSideShare", LooseWrongSideShare);
            WarnHitsLeft = Js.Int(o, "warnHitsLeft", WarnHitsLeft);
            TipSeconds = Js.Dbl(o, "tipSeconds", TipSeconds);
            SlowTipSeconds = Js.Dbl(o, "slowTipSeconds", SlowTipSeconds);
            LeanDegrees = Js.Dbl(o, "leanDegrees", LeanDegrees);
            CutHeight = Js.Dbl(o, "cutHeight", CutHeight);
            FallZoneWidth = Js.Dbl(o, "fallZoneWidth", FallZoneWidth);
            ShowCuts = Js.Bool(o["show"], "notchOnTrunk", ShowCuts);
            // Both show keys are read and OR-ed together, each with the current ShowFallZone as
            // its fallback.
            ShowFallZone = Js.Bool(o["show"], "fallArrowAfterNotch", ShowFallZone)
                || Js.Bool(o["show"], "fallZoneStripAfterNotch", ShowFallZone);
            Reach = Js.Dbl(o, "reach", Reach);
            MinHitSeconds = Js.Dbl(o, "minHitSeconds", MinHitSeconds);
            GiveReach = Js.Dbl(o, "giveReach", GiveReach);
            var acc = o["accident"];
            AccidentMinHp = Js.Int(acc, "minHp", AccidentMinHp);
            KnockdownSeconds = Js.Dbl(acc, "knockdownSeconds", KnockdownSeconds);
            // The null-conditional indexer is needed because a missing accident object leaves acc
            // null, and indexing it directly would throw.
            InjuredSpeedMul = Js.Dbl(acc?["injured"], "speedMul", InjuredSpeedMul);
            InjuredGameMinutes = Js.Dbl(acc?["injured"], "gameMinutes", InjuredGameMinutes);
            ShoutSk = Js.Str(o["shout"], "sk", ShoutSk);
            ShoutEn = Js.Str(o["shout"], "en", ShoutEn);
            BrushwoodItem = Js.Str(o, "brushwoodItem", BrushwoodItem);
            var rg = o["regrow"];
            ShootsAt = Js.Dbl(rg, "shootsAt", ShootsAt);
            SaplingAt = Js.Dbl(rg, "saplingAt", SaplingAt);
            YoungAt = Js.Dbl(rg, "youngAt", YoungAt);
            FullAt = Js.Dbl(rg, "fullAt", FullAt);
            SaplingTall = (float)Js.Dbl(rg, "saplingTall", SaplingTall);
            YoungTall = (float)Js.Dbl(rg, "youngTall", YoungTall);
            CutsHealAt = Js.Dbl(o, "cutsHealAt", CutsHealAt);
            var xp = o["xp"];
            XpFellSmall = Js.Str(xp, "fellSmall", XpFellSmall);
            XpFellLarge = Js.Str(xp, "fellLarge", XpFellLarge);
            XpLog = Js.Str(xp, "log", XpLog);
            ProtectedInVillageAreas = Js.Bool(o, "protectedInVillageAreas", ProtectedInVillageAreas);
            PermitItem = Js.Str(o["permit"], "item", PermitItem);
        }

        /// <summary>
        /// Appends each [name, count] pair from an array of arrays. A non-array token adds nothing,
        /// inner entries with fewer than two items are skipped, and the target list is never
        /// cleared.
        /// </summary>
        static void Pairs(JToken t, List<KeyValuePair<string, int>> into)
        {
            var a = t as JArray;
            if (a == null) return;
            foreach (var p in a)
            {
                var q = p as JArray;
                if (q != null && q.Count >= 2) into.Add(new KeyValuePair<string, int>((string)q[0], (int)q[1]));
            }
        }

        /// <summary>
        /// Filled by Read in the order the JSON lists the rows. SizeFor scans in that order and
        /// returns the first row that matches.
        /// </summary>
        public readonly List<Size> Sizes = new List<Size>();
        public readonly Dictionary<string, double> AxeFactor = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Species names are matched case-sensitively, unlike axe names.
        /// </summary>
        public readonly Dictionary<string, Species> SpeciesByName = new Dictionary<string, Species>(StringComparer.Ordinal);
        public readonly List<string> Kinds = new List<string>();
        public double SwordKeenLossPerHit = 0.05;
        public double AxeWearPerHit = 0.10;
        public double LooseWrongSideShare = 0.5;
        public int WarnHitsLeft = 2;
        public double TipSeconds = 1.2;
        public double SlowTipSeconds = 3.0;
        public double LeanDegrees = 3.0;
        public double CutHeight = 0.35;
        public double FallZoneWidth = 1.5;
        public bool ShowCuts = true;
        public bool ShowFallZone = true;
        public double Reach = 2.5;
        public double MinHitSeconds = 0.3;
        public double GiveReach = 8.0;
        public int AccidentMinHp = 1;
        public double KnockdownSeconds = 3.0;
        public double InjuredSpeedMul = 0.8;
        public double InjuredGameMinutes = 120;
        public string ShoutSk = "Strom padá!";
        public string ShoutEn = "Tree falling!";
        public string BrushwoodItem = "Brushwood";
        public double ShootsAt = 1440;
        public double SaplingAt = 2880;
        public double YoungAt = 5760;
        public double FullAt = 8640;
        public float SaplingTall = 2f;
        public float YoungTall = 5f;
        public double CutsHealAt = 1440;
        public bool ProtectedInVillageAreas = true;
        public string PermitItem = "WoodPermit";
        public string XpFellSmall = "fellYoung";
        public string XpFellLarge = "fellBig";
        public string XpLog = "buckLog";

        // Heights past the last row fit the last one.
        public Size SizeFor(float tall)
        {
            // With the default rows, tall 4 falls in [3, 6) and returns young. Tall 150 matches no
            // row and gets big, and a negative height gets sapling.
            foreach (var s in Sizes) if (tall >= s.MinTall && tall < s.MaxTall) return s;
            // NaN also lands here, because it fails every range test and !(tall < 0) holds for it.
            if (!(tall < 0) && Sizes.Count > 0) return Sizes[Sizes.Count - 1];
            // With no rows at all, a new minimal Size with one notch and one back cut is built on
            // each call and is not stored.
            return Sizes.Count > 0 ? Sizes[0] : new Size { Notch = 1, Back = 1 };
        }

        public Species SpeciesOf(int kind)
        {
            // An index outside Kinds, or a null entry looked up as the empty string, falls through
            // to the Broadleaf species. If even that is absent, a new Broadleaf with Log "Log" is
            // built.
            var name = kind >= 0 && kind < Kinds.Count ? Kinds[kind] : "Broadleaf";
            Species s;
            return SpeciesByName.TryGetValue(name ?? "", out s)
                ? s
                : (SpeciesByName.TryGetValue("Broadleaf", out s) ? s : new Species { Name = "Broadleaf", Log = "Log" });
        }

        public double ChopFactor(string tool)
        {
            double f;
            // Returns 0 for a null or empty tool, an unknown name, or a factor that is zero,
            // negative or NaN. With the defaults, Hatchet gives 0.7.
            return string.IsNullOrEmpty(tool) || !AxeFactor.TryGetValue(tool, out f) || !(f > 0) ? 0 : f;
        }

        public bool IsAxe(string tool)
        {
            // A sword still gets a chop factor for Hits but is not counted as an axe.
            return ChopFactor(tool) > 0 && !string.Equals(tool, "sword", StringComparison.OrdinalIgnoreCase);
        }

        // hits = base * (1200 - 4 * level) / (factor * 1000), rounded up and at least 1.
        public static int Hits(int baseHits, int woodcutting, double axeFactor)
        {
            // A zero or negative factor means the tool cannot fell, which is reported as
            // int.MaxValue hits.
            if (axeFactor <= 0) return int.MaxValue;
            var lv = Math.Max(0, Math.Min(100, woodcutting));
            // The level is clamped to 0..100, so the multiplier stays between 1200 and 800. Long
            // arithmetic keeps large base counts from overflowing int.
            var num = (long)baseHits * (1200 - 4 * lv);
            var den = Math.Max(1L, (long)Math.Round(axeFactor * 1000d));
            // Ceiling division: base 4, level 50 and factor 1.3 give num 4000 and den 1300, so
            // (4000 + 1299) / 1300 = 4.
            return (int)Math.Max(1L, (num + den - 1) / den);
        }

        /// <summary>
        /// One height row parsed from the sizes JSON. Read sets Large on the top two rows when
        /// there are more than two.
        /// </summary>
        public sealed class Size
        {
            public string Name;
            public float MinTall;
            public float MaxTall;
            public int Notch;
            public int Back;
            public int LogsMin;
            public int LogsMax;
            public int FallDamage;
            public int Brushwood;
            public bool Large;
            public readonly List<KeyValuePair<string, int>> Extra = new List<KeyValuePair<string, int>>();
        }

        /// <summary>
        /// Per-species drops and flags. Only holds the pairs read from the only key and Extra those
        /// from extra, each as a name and a count.
        /// </summary>
        public sealed class Species
        {
            public string Name;
            public string Log;
            public string BarkItem;
            public int BarkCount;
            public bool Protected;
            public bool Poles;
            public int RegrowGameMinutes;
            public readonly List<KeyValuePair<string, int>> Extra = new List<KeyValuePair<string, int>>();
            public readonly List<KeyValuePair<string, int>> Only = new List<KeyValuePair<string, int>>();
        }
    }
}
