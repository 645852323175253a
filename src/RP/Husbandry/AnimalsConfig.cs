/*
 * Holds the animal-husbandry tuning table, with every field initializer serving as the default.
 * Parse builds a fresh instance from a JSON object, reading one section at a time and passing each
 * field's current default to the Js helpers as the fallback. Callers then query it through lookups
 * for kinds and species, a calendar that maps world minutes to days of the year and shearing
 * seasons, per-kind product lists cached by kind id, and feed checks that map an item to a feed
 * key and then to points and shares per species.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Util;

namespace RP.Husbandry
{
    /// The animals table as the pens read it; the field values are the defaults.
    public sealed class AnimalsConfig
    {
        // needs

        public double Hunger = -0.8, PigHunger = -0.6, Thirst = -1.2;
        public double NightOutsideComfort = -2, RainComfort = -1, ShelterComfort = 2, BeddingComfort = 1;
        public double GrazeDay = 0.6, DrinkBelow = 60, DrinkRestores = 40, EatBelow = 60, StartNeeds = 80, OfflineFloor = 30;
        public double ProductsNeedCondition = 30;

        /// <summary>
        /// GrainSack lists the items that all count under the shared "grainSack" feed key, and
        /// FeedKey only uses that key when the species has an entry for it.
        /// </summary>
        public readonly List<string> GrainSack = new List<string>();
        public readonly List<string> SpoiledPrefixes = new List<string>();
        /// <summary>
        /// Items named here are never treated as spoiled food, even when they start with one of the
        /// SpoiledPrefixes.
        /// </summary>
        public readonly HashSet<string> NotFood = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed first by an item id or by one of the group keys "grainSack" or "spoiledFood", then
        /// by species id, giving the feed points that FeedPoints reads.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, double>> Feed =
            new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
        /// <summary>
        /// Same two-level shape as Feed; Parse clamps every share to at least 1, and FeedShares
        /// falls back to 1 when an entry is missing.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, int>> Shares =
            new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        public readonly List<string> Bedding = new List<string>();
        public double BeddingMinutesPerUnit = 1440;
        public int BeddingMost = 8;
        public int WaterUnits = 40, BucketAdds = 5, FeedBundles = 16, NestMost = 12;
        public string Bucket = "Bucket";

        // products, by the body that carries them

        public readonly Dictionary<string, List<ProductDef>> Products =
            new Dictionary<string, List<ProductDef>>(StringComparer.Ordinal);
        /// <summary>
        /// ProductsOf skips any product whose Tier is not in this set; a "tiers" array in the JSON
        /// replaces the whole set rather than adding to it.
        /// </summary>
        public readonly HashSet<string> Tiers = new HashSet<string>(StringComparer.Ordinal) { "MUST", "SHOULD" };

        // breeding and young

        public double BreedMinCondition = 60, ChancePerDay = 0.25, AdultAfterDays = 5, RollAtMinuteOfDay = 360;
        public int PerPen = 8, PerPlayer = 12, PerServer = 80;

        // care

        public double MilkSeconds = 4, ShearSeconds = 4, PluckSeconds = 3, CollectSeconds = 1, FeedSeconds = 1;
        public double WaterSeconds = 3, BeddingSeconds = 2, SlaughterSeconds = 2, SkinSeconds = 6, ButcherSeconds = 10;
        public double GroundSpeed = 0.5, Reach = 2.5;
        public double LeadSeconds = 0.8, LetGoSeconds = 0.3, TakeEggSeconds = 0.6;

        // work

        public double MuckSeconds = 6, StockSeconds = 1;
        public readonly List<string> LeadTools = new List<string>();
        public readonly List<string> MuckTools = new List<string>();
        public double MuckPerBeastHour = 0.5, MuckOutAbove = 20, MuckComfortAbove = 60, MuckComfort = -0.5;
        public int StockMost = 40;

        // the year

        public int YearDays = 365, StartDayOfYear = 258;
        /// <summary>
        /// Each pair is an inclusive (start, end) range of 1-based days of the year; a start above
        /// the end wraps past the year's end, so (350, 20) covers days 350 through the last day and
        /// 1 through 20.
        /// </summary>
        public readonly List<(int, int)> ShearSeason = new List<(int, int)>();
        public double StarvePerHour = 2, HealPerHour = 1, HealAbove = 60;

        // butchering and the raw hide

        public readonly List<string> SlaughterTools = new List<string>();
        public readonly List<string> SkinTools = new List<string>();
        public readonly List<string> ButcherTools = new List<string>();
        public string ButcherFrame = "ButcherFrame";
        public double CarcassMinutes = 720, XpFullPrice = 300;
        public readonly Dictionary<string, Dictionary<string, string>> TableRenames =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        public readonly Dictionary<string, int> AddBones = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Xp = new Dictionary<string, string>(StringComparer.Ordinal);

        // the herdsman and the pens

        public string Trader = "Herdsman";
        public int SellsPerDay = 6;
        public readonly Dictionary<string, KindDef> Kinds = new Dictionary<string, KindDef>(StringComparer.Ordinal);
        public readonly Dictionary<string, SpeciesDef> Species = new Dictionary<string, SpeciesDef>(StringComparer.Ordinal);

        /// <summary>
        /// Returns null for a null or unknown id; SpeciesOfKind relies on this, so an unknown kind
        /// or a kind with no species yields null rather than throwing.
        /// </summary>
        public KindDef Kind(string id) => id != null && Kinds.TryGetValue(id, out KindDef k) ? k : null;
        public SpeciesDef SpeciesOf(string speciesId) => speciesId != null && Species.TryGetValue(speciesId, out SpeciesDef d) ? d : null;
        public SpeciesDef SpeciesOfKind(string kind) => SpeciesOf(Kind(kind)?.Species);

        private List<string> _handTools;
        public IReadOnlyList<string> HandTools
        {
            get
            {
                // The cache is rebuilt whenever its length no longer equals MuckTools plus
                // LeadTools, so tools added after the first read show up; muck tools come first,
                // then lead tools.
                if (_handTools == null || _handTools.Count != MuckTools.Count + LeadTools.Count)
                {
                    _handTools = new List<string>(MuckTools);
                    _handTools.AddRange(LeadTools);
                }
                return _handTools;
            }
        }

        /// The day of the year (1-based) a moment falls in, counting from the
        /// day of the year the world begins on.
        public int DayOfYear(double minute)
        {
            // Floor instead of truncation puts negative minutes on the previous day, e.g. minute
            // -1 gives day -1 rather than 0.
            long day = (long)Math.Floor(minute / 1440.0);
            // Guards the modulo below against a zero or negative YearDays, since the public field
            // can be set after Parse.
            int year = Math.Max(1, YearDays);
            // The % operator in C# keeps the sign of the dividend, so a negative result is shifted
            // up by one year. With the defaults (start 258, 365 days), minute 0 gives day index 0,
            // d = 257, and the method returns 258; day index 108 gives d = 0, which returns 1.
            long d = (StartDayOfYear - 1 + day) % year;
            if (d < 0) d += year;
            return (int)d + 1;
        }

        /// True when the day of the year falls in one of the shearing ranges,
        /// or always when no range is given.
        public bool InShearSeason(double minute)
        {
            // With no ranges configured, shearing is allowed on every day.
            if (ShearSeason.Count == 0) return true;
            int d = DayOfYear(minute);
            // Ranges are inclusive; for a wrapped range such as (350, 20), day 5 matches through d
            // <= end.
            foreach ((int start, int end) in ShearSeason)
                if (start <= end ? d >= start && d <= end : d >= start || d <= end) return true;
            return false;
        }

        /// How many days until the shearing season.
        public int DaysToShearSeason(double minute)
        {
            // Checks today and each of the next YearDays days in turn. It returns 0 both when the
            // season is already on and when no tested day matches, for instance when every range
            // names days outside 1..YearDays.
            for (int days = 0; days <= YearDays; days++)
                if (InShearSeason(minute + days * 1440.0)) return days;
            return 0;
        }

        /// <summary>
        /// Yields only kinds flagged Sold, in the dictionary's enumeration order, and does so
        /// lazily on each enumeration.
        /// </summary>
        public IEnumerable<KindDef> ForSale()
        {
            foreach (KindDef kind in Kinds.Values) if (kind.Sold) yield return kind;
        }

        /// One kind's products as an array, cached by kind id.
        private readonly Dictionary<string, ProductDef[]> _productArrays =
            new Dictionary<string, ProductDef[]>(StringComparer.Ordinal);
        private static readonly ProductDef[] NoProducts = new ProductDef[0];
        /// <summary>
        /// The array reflects Products, Tiers and the kind's product list as they were at the first
        /// call for that id. ForgetCache has to be called after any of these change for later calls
        /// to see the new values. A kind with a null Id shares the "" cache slot.
        /// </summary>
        public ProductDef[] ProductArray(KindDef kind)
        {
            if (kind == null) return NoProducts;
            if (!_productArrays.TryGetValue(kind.Id ?? "", out ProductDef[] a))
                _productArrays[kind.Id ?? ""] = a = new List<ProductDef>(ProductsOf(kind)).ToArray();
            return a;
        }
        /// The last fattening product a kind carries, or null.
        public ProductDef FattenOf(KindDef kind)
        {
            ProductDef[] all = ProductArray(kind);
            ProductDef f = null;
            // The loop keeps overwriting f, so when several fattening products are present the one
            // that comes last in ProductsOf order wins.
            for (int i = 0; i < all.Length; i++) if (all[i].IsFatten) f = all[i];
            return f;
        }
        public void ForgetCache() { _productArrays.Clear(); }
        /// <summary>
        /// Yields lazily in two levels of order: first the body names in the kind's Products list,
        /// then each body's rows in table order. Body names missing from the table are skipped.
        /// </summary>
        public IEnumerable<ProductDef> ProductsOf(KindDef kind)
        {
            if (kind == null) yield break;
            foreach (string body in kind.Products)
            {
                if (!Products.TryGetValue(body, out List<ProductDef> rows)) continue;
                foreach (ProductDef p in rows)
                {
                    if (!Tiers.Contains(p.Tier)) continue;
                    // Egg products and the product whose id is exactly "milk" are given only to
                    // female kinds, and young kinds get only fattening products.
                    if (p.IsEgg && !kind.Female) continue;
                    if (p.Id == "milk" && !kind.Female) continue;
                    if (kind.Young && !p.IsFatten) continue;   // growing stock is only for growing
                    yield return p;
                }
            }
        }

        /// <summary>
        /// Any malformed JSON text makes JObject.Parse throw before a config is built.
        /// </summary>
        public static AnimalsConfig Parse(string json) => Parse(JObject.Parse(json));
        public static AnimalsConfig Default() => new AnimalsConfig();

        public static AnimalsConfig Parse(JObject o)
        {
            // Starts from the field defaults; the list and dictionary fields start empty, so each
            // AddRange and indexed assignment below fills them from scratch.
            var c = new AnimalsConfig();

            JToken n = o["needs"];
            c.Hunger = Js.Dbl(n, "hunger", c.Hunger); c.PigHunger = Js.Dbl(n, "pigHunger", c.PigHunger);
            c.Thirst = Js.Dbl(n, "thirst", c.Thirst);
            c.NightOutsideComfort = Js.Dbl(n, "nightOutsideComfort", c.NightOutsideComfort);
            c.RainComfort = Js.Dbl(n, "rainComfort", c.RainComfort);
            c.ShelterComfort = Js.Dbl(n, "shelterComfort", c.ShelterComfort);
            c.BeddingComfort = Js.Dbl(n, "beddingComfort", c.BeddingComfort);
            c.GrazeDay = Js.Dbl(n, "grazeDay", c.GrazeDay); c.DrinkBelow = Js.Dbl(n, "drinkBelow", c.DrinkBelow);
            c.DrinkRestores = Js.Dbl(n, "drinkRestores", c.DrinkRestores);
            c.EatBelow = Js.Dbl(n, "eatBelow", c.EatBelow); c.StartNeeds = Js.Dbl(n, "start", c.StartNeeds);
            JToken off = o["offline"];
            c.OfflineFloor = Js.Dbl(off, "floor", c.OfflineFloor);
            c.ProductsNeedCondition = Js.Dbl(o, "productsNeedCondition", c.ProductsNeedCondition);

            // groups
            JToken groups = o["groups"];
            c.GrainSack.AddRange(Js.Strings(groups, "grainSack"));
            // The null-conditional index means a missing "groups" section hands a null token on to
            // Js.Strings.
            c.SpoiledPrefixes.AddRange(Js.Strings(groups?["spoiledFood"], "prefixes"));
            foreach (string ni in Js.Strings(groups?["spoiledFood"], "notFood")) c.NotFood.Add(ni);

            // feed and shares, by the item that names them
            foreach (var feedPair in Js.Obj(o, "feed"))
            {
                // Feed entries whose value is not a JSON object are skipped, so the item gets no
                // Feed entry at all.
                if (!(feedPair.Value is JObject rates)) continue;
                var byKind = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (var rate in rates) byKind[rate.Key] = (double)rate.Value;
                c.Feed[feedPair.Key] = byKind;
            }
            foreach (var sharePair in Js.Obj(o, "shares"))
            {
                if (!(sharePair.Value is JObject shares)) continue;
                var byKind = new Dictionary<string, int>(StringComparer.Ordinal);
                // Shares below 1 are raised to 1, so 0 or -3 both become 1.
                foreach (var share in shares) byKind[share.Key] = Math.Max(1, (int)share.Value);
                c.Shares[sharePair.Key] = byKind;
            }

            // bedding
            JToken bedding = o["bedding"];
            c.Bedding.AddRange(Js.Strings(bedding, "items"));
            c.BeddingMinutesPerUnit = Js.Dbl(bedding, "minutesPerUnit", c.BeddingMinutesPerUnit);
            c.BeddingMost = Js.Int(bedding, "most", c.BeddingMost);

            JToken trough = o["trough"];
            c.WaterUnits = Js.Int(trough, "waterUnits", c.WaterUnits);
            c.BucketAdds = Js.Int(trough, "bucketAdds", c.BucketAdds);
            c.FeedBundles = Js.Int(trough, "feedBundles", c.FeedBundles);
            c.Bucket = Js.Str(trough, "bucket", c.Bucket);
            c.NestMost = Js.Int(o["nest"], "most", c.NestMost);

            // products
            foreach (var body in Js.Obj(o, "products"))
            {
                var rows = new List<ProductDef>();
                if (body.Value is JObject prods)
                    foreach (var pp in prods)
                    {
                        JToken v = pp.Value;
                        // Fallbacks passed here are 0 for every, extraPorkPer and max, 101 for
                        // twoAboveCondition, and "MUST" for tier; needs, tool and gives fall back
                        // to null.
                        var p = new ProductDef
                        {
                            Group = body.Key, Id = pp.Key,
                            Every = Js.Dbl(v, "every", 0), Needs = Js.Str(v, "needs", null),
                            Tool = Js.Str(v, "tool", null), Gives = Js.Str(v, "gives", null),
                            TwoAboveCondition = Js.Int(v, "twoAboveCondition", 101),
                            ExtraPer = Js.Dbl(v, "extraPorkPer", 0), Max = Js.Int(v, "max", 0),
                            Tier = Js.Str(v, "tier", "MUST"),
                        };
                        // When IsFatten is true, the product's output is forced to "Pork" and any
                        // "gives" value read above is replaced.
                        if (p.IsFatten) p.Gives = "Pork";
                        string chance = Js.Str(v, "perDayChance", null);
                        // perDayChance is read as a string and only its leading digits and dots
                        // are kept, so "0.3/day" gives 0.3; a null or empty value leaves
                        // PerDayChance at its own default.
                        if (!string.IsNullOrEmpty(chance)) p.PerDayChance = LeadingNumber(chance);
                        rows.Add(p);
                    }
                c.Products[body.Key] = rows;
            }
            // An empty "tiers" array leaves the set empty, and ProductsOf then yields nothing for
            // any kind.
            if (o["tiers"] is JArray tiers) { c.Tiers.Clear(); foreach (JToken t in tiers) c.Tiers.Add((string)t); }

            // breeding
            JToken breed = o["breeding"];
            c.BreedMinCondition = Js.Dbl(breed, "minCondition", c.BreedMinCondition);
            c.ChancePerDay = Js.Dbl(breed, "chancePerDay", c.ChancePerDay);
            c.AdultAfterDays = Js.Dbl(breed, "adultAfterDays", c.AdultAfterDays);
            c.RollAtMinuteOfDay = Js.Dbl(breed, "rollAtMinuteOfDay", c.RollAtMinuteOfDay);
            JToken caps = o["caps"];
            c.PerPen = Js.Int(caps, "perPen", c.PerPen);
            c.PerPlayer = Js.Int(caps, "perPlayer", c.PerPlayer);
            c.PerServer = Js.Int(caps, "perServer", c.PerServer);

            // care
            JToken care = o["care"];
            c.MilkSeconds = Js.Dbl(care, "milkSeconds", c.MilkSeconds);
            c.ShearSeconds = Js.Dbl(care, "shearSeconds", c.ShearSeconds);
            c.PluckSeconds = Js.Dbl(care, "pluckSeconds", c.PluckSeconds);
            c.CollectSeconds = Js.Dbl(care, "collectSeconds", c.CollectSeconds);
            c.FeedSeconds = Js.Dbl(care, "feedSeconds", c.FeedSeconds);
            c.WaterSeconds = Js.Dbl(care, "waterSeconds", c.WaterSeconds);
            c.BeddingSeconds = Js.Dbl(care, "beddingSeconds", c.BeddingSeconds);
            c.SlaughterSeconds = Js.Dbl(care, "slaughterSeconds", c.SlaughterSeconds);
            c.LeadSeconds = Js.Dbl(care, "leadSeconds", c.LeadSeconds);
            c.LetGoSeconds = Js.Dbl(care, "letGoSeconds", c.LetGoSeconds);
            c.TakeEggSeconds = Js.Dbl(care, "takeEggSeconds", c.TakeEggSeconds);
            c.MuckSeconds = Js.Dbl(care, "muckSeconds", c.MuckSeconds);
            c.StockSeconds = Js.Dbl(care, "stockSeconds", c.StockSeconds);
            c.Reach = Js.Dbl(care, "reach", c.Reach);

            // work
            JToken work = o["work"];
            c.LeadTools.AddRange(Js.Strings(work, "leadTools"));
            c.MuckTools.AddRange(Js.Strings(work, "muckTools"));
            c.MuckPerBeastHour = Js.Dbl(work, "muckPerBeastHour", c.MuckPerBeastHour);
            c.MuckOutAbove = Js.Dbl(work, "muckOutAbove", c.MuckOutAbove);
            c.MuckComfortAbove = Js.Dbl(work, "muckComfortAbove", c.MuckComfortAbove);
            c.MuckComfort = Js.Dbl(work, "muckComfort", c.MuckComfort);
            c.StockMost = Js.Int(work, "stockMost", c.StockMost);

            // the year
            JToken year = o["year"];
            // The day count is clamped to at least 1 so that DayOfYear and DaysToShearSeason stay
            // well defined.
            c.YearDays = Math.Max(1, Js.Int(year, "days", c.YearDays));
            c.StartDayOfYear = Js.Int(year, "worldStartsOn", c.StartDayOfYear);
            // Only array entries with at least two elements are added; anything after the second
            // element is ignored, and other entries are skipped.
            if (year?["shearSeason"] is JArray seasons)
                foreach (JToken s in seasons)
                    if (s is JArray pair && pair.Count >= 2) c.ShearSeason.Add(((int)pair[0], (int)pair[1]));

            // health
            JToken health = o["health"];
            c.StarvePerHour = Js.Dbl(health, "starvePerHour", c.StarvePerHour);
            c.HealPerHour = Js.Dbl(health, "healPerHour", c.HealPerHour);
            c.HealAbove = Js.Dbl(health, "healAbove", c.HealAbove);

            // slaughter and butcher
            JToken sl = o["slaughter"];
            c.SlaughterTools.AddRange(Js.Strings(sl, "slaughterTools"));
            c.SkinTools.AddRange(Js.Strings(sl, "skinTools"));
            c.ButcherTools.AddRange(Js.Strings(sl, "butcherTools"));
            c.SkinSeconds = Js.Dbl(sl, "skinSeconds", c.SkinSeconds);
            c.ButcherSeconds = Js.Dbl(sl, "butcherSeconds", c.ButcherSeconds);
            c.GroundSpeed = Js.Dbl(sl, "groundSpeed", c.GroundSpeed);
            c.ButcherFrame = Js.Str(sl, "frame", c.ButcherFrame);
            c.CarcassMinutes = Js.Dbl(sl, "carcassMinutes", c.CarcassMinutes);
            c.XpFullPrice = Js.Dbl(sl, "xpFullAt", c.XpFullPrice);
            foreach (var rename in Js.Obj(sl, "tableRenames"))
            {
                var by = new Dictionary<string, string>(StringComparer.Ordinal);
                if (rename.Value is JObject opts) foreach (var pp in opts) by[pp.Key] = (string)pp.Value;
                c.TableRenames[rename.Key] = by;
            }
            foreach (var bones in Js.Obj(sl, "addBones")) c.AddBones[bones.Key] = (int)bones.Value;
            foreach (var xp in Js.Obj(o, "xp")) c.Xp[xp.Key] = (string)xp.Value;

            c.Trader = Js.Str(o["trader"], "id", c.Trader);
            c.SellsPerDay = Js.Int(o["trader"], "sellsPerDay", c.SellsPerDay);

            // species
            foreach (var sp in Js.Obj(o, "species"))
            {
                JToken v = sp.Value;
                var d = new SpeciesDef
                {
                    Id = sp.Key, NameSk = Js.Str(v, "sk", sp.Key), NameEn = Js.Str(v, "en", sp.Key),
                    Grazes = Js.Bool(v, "grazes", false), Nests = Js.Bool(v, "nests", false),
                };
                var shelter = Js.Strings(v, "shelter");
                d.ShelterSk = shelter.Count > 0 ? shelter[0] : "";
                d.ShelterEn = shelter.Count > 1 ? shelter[1] : d.ShelterSk;
                // Hunger is taken from c, so the "needs" section has to be read before species are
                // built. The species id "pig" gets PigHunger, and every other species gets Hunger.
                d.HungerPerHour = sp.Key == "pig" ? c.PigHunger : c.Hunger;
                // Gestation and litter come from the breeding section keyed by species id. A
                // species missing there gets 0 gestation days and a litter of 1 to 1.
                d.GestationDays = Js.Int(breed?["gestationDays"], sp.Key, 0);
                // The litter minimum is raised to at least 1 and the maximum to at least the
                // minimum, so [0, 3] becomes 1..3 and [4, 2] becomes 4..4.
                if (breed?["litter"]?[sp.Key] is JArray litter && litter.Count >= 2)
                { d.LitterMin = Math.Max(1, (int)litter[0]); d.LitterMax = Math.Max(d.LitterMin, (int)litter[1]); }
                c.Species[sp.Key] = d;
            }

            // kinds; a string "young" names the kind's young instead of marking it young
            foreach (var kp in Js.Obj(o, "kinds"))
            {
                JToken v = kp.Value;
                // Only the exact strings "F" and "M" set Female or Male; any other value, or none,
                // leaves both false.
                string sex = Js.Str(v, "sex", "");
                var k = new KindDef
                {
                    Id = kp.Key, Species = Js.Str(v, "species", null),
                    Female = sex == "F", Male = sex == "M",
                    Young = Js.Bool(v, "young", false), Body = Js.Str(v, "body", "grazer"),
                    Price = Js.Int(v, "price", 0), Sold = Js.Bool(v, "sold", false), Breeds = Js.Bool(v, "breeds", true),
                };
                // When "young" is a boolean, the Js.Bool value above stands; when it is a string,
                // that string becomes YoungKind and Young is cleared.
                if (v?["young"] is JValue yv && yv.Type == JTokenType.String)
                { k.YoungKind = (string)yv; k.Young = false; }
                var grows = Js.Strings(v, "grows");
                // Growth targets are set only when there are at least two entries, with the female
                // kind first and the male kind second.
                if (grows.Count >= 2) { k.GrowsFemale = grows[0]; k.GrowsMale = grows[1]; }
                k.Products.AddRange(Js.Strings(v, "products"));
                c.Kinds[kp.Key] = k;
            }
            return c;
        }

        /// <summary>
        /// Scans digits and dots from the start of the string with no sign allowed, so "-0.5" gives
        /// 0. The invariant culture makes "." the decimal separator, and a prefix that fails to
        /// parse, such as "1.2.3", also gives 0.
        /// </summary>
        private static double LeadingNumber(string s)
        {
            int i = 0;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
            return i > 0 && double.TryParse(s.Substring(0, i),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n)
                   ? n : 0;
        }

        // ------------------------------------------------------------------ reading the items

        /// The feed key an item counts as for a species: its own entry, the
        /// grain sack group or spoiled food.
        public string FeedKey(string item, string species, Func<string, bool> isFoodOrDrink)
            => string.IsNullOrEmpty(item) || species == null ? null
            : (Feed.TryGetValue(item, out var f) && f.ContainsKey(species)) ? item
            : GrainSack.Contains(item) && Feed.TryGetValue("grainSack", out var g) && g.ContainsKey(species) ? "grainSack"
            : IsSpoiledFood(item, isFoodOrDrink) && Feed.TryGetValue("spoiledFood", out var sp) && sp.ContainsKey(species) ? "spoiledFood" : null;

        public bool IsSpoiledFood(string item, Func<string, bool> isFoodOrDrink)
        {
            // The NotFood check comes first, so it overrides any prefix match.
            if (string.IsNullOrEmpty(item) || NotFood.Contains(item)) return false;
            bool name = false;
            // A prefix counts only when an uppercase letter follows it. For a prefix P, "PApple"
            // matches, while "P" alone and "Papple" do not.
            foreach (string p in SpoiledPrefixes)
                if (item.StartsWith(p, StringComparison.Ordinal) && item.Length > p.Length && char.IsUpper(item[p.Length]))
                { name = true; break; }
            // With a null predicate, the name test alone decides; otherwise the item must also
            // pass isFoodOrDrink.
            return name && (isFoodOrDrink == null || isFoodOrDrink(item));
        }

        /// <summary>
        /// True when at least one species has a feed key for the item; with no species configured,
        /// it is always false.
        /// </summary>
        public bool IsFeed(string item, Func<string, bool> isFoodOrDrink)
        {
            foreach (string species in Species.Keys)
                if (FeedKey(item, species, isFoodOrDrink) != null) return true;
            return false;
        }

        /// <summary>
        /// Returns 0 for a null key, an unknown key, or a species that has no rate under that key.
        /// </summary>
        public double FeedPoints(string key, string species) =>
            key != null && Feed.TryGetValue(key, out var rates) && rates.TryGetValue(species, out var p) ? p : 0;

        /// <summary>
        /// Defaults to 1 and clamps again to at least 1, so callers always get a positive share
        /// count.
        /// </summary>
        public int FeedShares(string key, string species) =>
            key != null && Shares.TryGetValue(key, out var found) && found.TryGetValue(species, out int s) ? Math.Max(1, s) : 1;

        public bool IsBedding(string item) => item != null && Bedding.Contains(item);

        /// Every item the table names.
        public IEnumerable<string> NamedItems()
        {
            // The group keys are skipped because they are not item ids. The result is not
            // deduplicated, so an item named in several sections is yielded more than once.
            foreach (string n in Feed.Keys)
                if (n != "grainSack" && n != "spoiledFood") yield return n;
            foreach (string n in GrainSack) yield return n;
            foreach (string n in Bedding) yield return n;
            foreach (var rows in Products.Values)
                foreach (ProductDef p in rows)
                {
                    // Each product contributes its output, required item and tool whenever they
                    // are set, regardless of tier or kind.
                    if (!string.IsNullOrEmpty(p.Gives)) yield return p.Gives;
                    if (!string.IsNullOrEmpty(p.Needs)) yield return p.Needs;
                    if (!string.IsNullOrEmpty(p.Tool)) yield return p.Tool;
                }
            // The bucket item comes last and is left out when its name is empty.
            if (!string.IsNullOrEmpty(Bucket)) yield return Bucket;
        }
    }
}
