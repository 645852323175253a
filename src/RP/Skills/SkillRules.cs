using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Util;

namespace RP.Skills
{
    /// <summary>
    /// Values index ActorSkills' xp array and set the order of its Write/Read. IsArms takes the
    /// contiguous range Swords..Crossbows. New skills go at the end, never inside or before that
    /// range.
    /// </summary>
    public enum SkillId
    {
        Smithing, Armouring, Leatherwork, Cooking, Woodcutting, Husbandry,
        // arms practice: used by combat and the training yard, nothing crafts with them
        Swords, Daggers, Hafted, Polearms, Archery, Crossbows,
        Mining,
    }

    /// <summary>The family a weapon in the hand belongs to.</summary>
    public enum WeaponFamily { None, Sword, Dagger, Hafted, Polearm, Bow, Crossbow }

    /// <summary>What one defended blow does to the block.</summary>
    public enum GuardOutcome { Holds, Slips, Beaten, Parry }

    /// <summary>The effect curves of the arms skills at 0..100.</summary>
    public static class SkillEffects
    {
        // The skill as a share of the scale, 0..1.
        public static double Share(int s) => (s < 0 ? 0 : s > 100 ? 100 : s) / 100.0;
        /// <summary>
        /// The 0.8 power lifts the low and middle range. At skill 50 the eased share is 0.574, so
        /// Holds is 0.648 and Parries is 0.627.
        /// </summary>
        static double Eased(int s) => Math.Pow(Share(s), 0.8);
        // The chance a block holds: 0.2 untrained, 0.98 at the top.
        public static double Holds(int s) => 0.2 + 0.78 * Eased(s);
        // the beaten roll in [0, BeatenShare): zero at the top of the scale
        public static double BeatenShare(int s) => 0.85 * (1 - Share(s));
        // The chance a parry lands: 0.15 untrained, 0.98 at the top.
        public static double Parries(int s) => 0.15 + 0.83 * Eased(s);

        public static GuardOutcome Guard(int s, double holdRoll, double beatRoll)
        {
            // The hold roll decides first. Only a failed hold rolls beaten against slips. At skill
            // 100 BeatenShare is 0, so a failed block always slips. Guard never returns Parry.
            if (holdRoll < Holds(s)) return GuardOutcome.Holds;
            return beatRoll < BeatenShare(s) ? GuardOutcome.Beaten : GuardOutcome.Slips;
        }
        public static bool Parry(int s, double roll) => roll < Parries(s);

        // What a green hand pays on breath, windup and recovery; a practised one far less.
        public static double BreathMul(int s) => 1.6 - 0.75 * Share(s);
        /// <summary>
        /// Windup falls from 1.5 to 1.0 and recovery from 1.45 to 1.0. Breath falls from 1.6 to
        /// 0.85.
        /// </summary>
        public static double WindupMul(int s) => 1.5 - 0.5 * Share(s);
        public static double RecoverMul(int s) => 1.45 - 0.45 * Share(s);
        // The cone of a thrust: wide from the beginner, tight from the practised.
        public static double StrayDegrees(int s) => 9.0 - 8.5 * Share(s);
        // A contender with no character sheet takes its points from a 0..1 skill (a negative one
        // reads as half): a perfect one is 100, an armed watch keeps at least 55.
        public static int NpcPoints(float skill, bool armedWatch, bool perfect)
        {
            if (perfect) return 100;
            // Math.Round rounds halves to even, so 0.125 gives 12. A skill above 1 counts as 1.
            int level = (int)Math.Round(100.0 * (skill < 0 ? 0.5f : skill > 1 ? 1f : skill));
            return armedWatch ? Math.Max(level, 55) : level;
        }
        // A strike wanders inside the cone by two stable draws from its seed.
        public static double Stray(int s, int seed)
        {
            double
                a = Unit(seed, 0x51),
                b = Unit(seed, 0xA7);
            // The sum of two uniform draws minus 1 lies in (−1, 1) and peaks at 0. At skill 0 a
            // strike strays up to ±9°, at 100 up to ±0.5°.
            return StrayDegrees(s) * (a + b - 1);
        }

        /// <summary>The cook's watch multiplier: 1 untrained, 0.4 at the top.</summary>
        public static double CookWatch(int s) => 1.0 - 0.6 * Share(s);

        /// <summary>A stable draw in [0,1) from the strike's seed: the replay and the other hand see the same swing.</summary>
        public static double Unit(int seed, uint salt)
        {
            // SplitMix64-style mixing of seed and salt. The ulong products wrap by design, and the
            // unchecked cast maps negative seeds too. Each salt gives an independent draw from one
            // seed.
            ulong x = unchecked((uint)seed) * 0x9E3779B97F4A7C15UL + salt * 0xBF58476D1CE4E5B9UL + 0x94D049BB133111EBUL;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            // The top 53 bits scaled by 2⁻⁵³ give a double exactly in [0, 1).
            return ((x ^ (x >> 31)) >> 11) * (1.0 / (1UL << 53));
        }
    }

    /// <summary>A weapon in the hand classes itself: ranged by its flags, then by name keys -
    /// short blades, edged, long and hafted, in that order; with no telling name a spear is a
    /// polearm, a blunt one hafted, and the rest a sword or, when small, a dagger.</summary>
    public static class WeaponFamilies
    {
        /// <summary>
        /// Lists are tried in order and by substring. "polehammer" and "poleaxe" hit Long before
        /// Hafts reach "hammer" and "axe". A name holding both "dagger" and "sword" is a dagger.
        /// </summary>
        static readonly string[] Short = { "dagger", "knife", "rondel", "ballock", "stiletto", "baselard", "sickle", "dirk" };
        static readonly string[] Edged = { "sword", "sabre", "saber", "messer", "falchion", "estoc", "cleaver",
                                           "flamberge", "zweihander", "dussack", "tesak" };
        static readonly string[] Long = { "halberd", "bardiche", "billhook", "bill", "glaive", "poleaxe", "polehammer",
                                           "spear", "pike", "lance", "partisan", "voulge", "pitchfork", "fork", "scythe",
                                           "quarterstaff", "staff", "hoe", "rake" };
        static readonly string[] Hafts = { "axe", "valaska", "mace", "morningstar", "eveningstar", "club", "mallet",
                                           "maul", "hammer", "sledge", "pickaxe", "pick", "shovel", "cudgel", "kropac",
                                           "flail" };

        /// <param name="small">a small weapon with no telling name is a dagger rather than a sword</param>
        public static WeaponFamily Of(string name, bool bow, bool crossbowOrGun, bool spear, bool blunt, bool small = false)
        {
            // The crossbow flag wins over the bow flag. Both win over any name.
            if (crossbowOrGun) return WeaponFamily.Crossbow;
            if (bow) return WeaponFamily.Bow;
            // A null name matches nothing, so only the flags decide.
            string n = (name ?? "").ToLowerInvariant();
            foreach (var key in Short) if (n.Contains(key)) return WeaponFamily.Dagger;
            foreach (var key in Edged) if (n.Contains(key)) return WeaponFamily.Sword;
            foreach (var key in Long) if (n.Contains(key)) return WeaponFamily.Polearm;
            foreach (var key in Hafts) if (n.Contains(key)) return WeaponFamily.Hafted;
            if (spear) return WeaponFamily.Polearm;
            if (blunt) return WeaponFamily.Hafted;
            return small ? WeaponFamily.Dagger : WeaponFamily.Sword;
        }

        public static bool Melee(WeaponFamily f)
            => f != WeaponFamily.None && f != WeaponFamily.Bow && f != WeaponFamily.Crossbow;
    }

    /// <summary>The arms techniques a skill level opens.</summary>
    public enum Technique : byte { Parry = 0, Hook = 1, Bind = 2, Shearing = 3, MasterStrike = 4 }

    /// <summary>The technique ladder: the level each technique opens at (default
    /// 10/15/25/35/50).</summary>
    public sealed class Techniques
    {
        public static readonly int Count = Enum.GetValues(typeof(Technique)).Length;
        /// <summary>
        /// Indexed by the Technique value. Its length must match the enum.
        /// </summary>
        readonly int[] _at = { 10, 15, 25, 35, 50 }; // parry, hook, bind, shearing, master strike

        public static Techniques Default() => new Techniques();

        /// <summary>A corrupt ladder never takes the master down: unknown keys and wrong kinds
        /// fall back, the levels clamp to 0..100.</summary>
        public static Techniques Parse(JToken t)
        {
            var w = new Techniques();
            if (!(t is JObject o)) return w;
            // The IsDefined check is needed because Enum.TryParse accepts a numeric name like "7".
            // Non-integer values, floats included, are ignored.
            foreach (var p in o.Properties())
                if (Enum.TryParse(p.Name, true, out Technique k) && Enum.IsDefined(typeof(Technique), k)
                    && p.Value.Type == JTokenType.Integer)
                    w._at[(int)k] = Math.Max(0, Math.Min(100, (int)p.Value));
            return w;
        }

        public int At(Technique t) => _at[(int)t];
        public bool Knows(int level, Technique t) => level >= _at[(int)t];

        /// <summary>The nearest technique to open above the level, among those <paramref name="has"/> allows.</summary>
        public bool Next(int level, Func<Technique, bool> has, out Technique next, out int at)
        {
            // When nothing is found, next stays Parry and at stays int.MaxValue. Ties go to the
            // lower technique.
            next = Technique.Parry; at = int.MaxValue;
            for (int i = 0; i < _at.Length; i++)
                if (_at[i] > level && _at[i] < at && (has == null || has((Technique)i))) { next = (Technique)i; at = _at[i]; }
            return at != int.MaxValue;
        }

        /// <summary>The highest technique opened by going from one level to the other.</summary>
        public Technique? LearnedBetween(int from, int to, Func<Technique, bool> has = null)
        {
            // A level equal to `from` is not new. Example: going from 10 to 30 on the default
            // ladder opens Hook and Bind and returns Bind.
            Technique? best = null; int at = -1;
            for (int i = 0; i < _at.Length; i++)
                if (_at[i] > from && _at[i] <= to && _at[i] > at && (has == null || has((Technique)i)))
                { best = (Technique)i; at = _at[i]; }
            return best;
        }

        /// <summary>The English name: the master strike reads as two words.</summary>
        public static string En(Technique t) => t == Technique.MasterStrike ? "Master strike" : t.ToString();

        /// <summary>Every melee arm owns the techniques; only axes, maces and polearms own the hook.</summary>
        public static bool For(SkillId s, Technique t)
        {
            // Archery and Crossbows own no technique at all.
            if (!SkillRules.IsArms(s) || s == SkillId.Archery || s == SkillId.Crossbows) return false;
            return t != Technique.Hook || s == SkillId.Hafted || s == SkillId.Polearms;
        }
    }

    /// <summary>Practice xp with diminishing returns: gains on one skill heat it up, the heat
    /// halves over time, and the fraction left over carries to the next gain.</summary>
    public sealed class SkillPractice
    {
        public const int DrillCap = 20;
        public double HalfLife = 300;
        public double Soft = 40;

        /// <summary>xp per action when the rules name none.</summary>
        public static readonly Dictionary<string, int> Defaults = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["parry"] = 5, ["block"] = 3, ["blockSlipped"] = 2, ["blowLanded"] = 3,
            ["shotHit"] = 4, ["drill"] = 1, ["cookDone"] = 3, ["cookBurnt"] = 1,
        };

        struct Heat { public double Value, At, Carry; }
        readonly Dictionary<(ulong, SkillId), Heat> _heat = new Dictionary<(ulong, SkillId), Heat>();

        public int Count => _heat.Count;

        public static int Base(SkillRules rules, string action)
        {
            // A positive rate from the rules wins. Zero or a negative rate falls through to the
            // defaults, and an unknown action gives 0.
            int xp = rules?.XpFor(action) ?? 0;
            if (xp > 0) return xp;
            return Defaults.TryGetValue(action ?? "", out var d) ? d : 0;
        }

        /// <summary>A worthier foe teaches more: 0.5 against the untrained, 1.5 against the top.</summary>
        public static double Against(int foe) => 0.5 + SkillEffects.Share(foe);

        public long Gain(ulong actor, SkillId id, double xp, double now)
        {
            // Zero or negative xp leaves the heat and carry untouched.
            if (xp <= 0) return 0;
            var key = (actor, id);
            _heat.TryGetValue(key, out var h);
            // A fresh entry has At and Value at zero, so it skips decay. Otherwise heat halves
            // every HalfLife of the `now` clock.
            if (h.At > 0 || h.Value > 0)
                h.Value *= Math.Pow(0.5, Math.Max(0, now - h.At) / HalfLife);
            // Heat damps the gain. At heat 40 with Soft 40, a gain of 3 yields 1.5 plus the carry.
            // Heat grows by the raw xp, not by what was gained.
            double gained = xp / (1 + h.Value / Soft) + h.Carry;
            h.Value += xp;
            h.At = now;
            // Example: two gains of 3 at the same instant. The first returns 3. The second
            // computes 3/(1+3/40)=2.79, returns 2 and carries 0.79 into the next gain.
            long whole = (long)Math.Floor(gained);
            h.Carry = gained - whole;
            _heat[key] = h;
            return whole;
        }

        public void Forget(ulong actor)
        {
            List<(ulong, SkillId)> gone = null;
            // Keys are collected first, because removing from a dictionary while enumerating its
            // keys throws.
            foreach (var k in _heat.Keys)
                if (k.Item1 == actor)
                {
                    if (gone == null) gone = new List<(ulong, SkillId)>();
                    gone.Add(k);
                }
            if (gone != null) foreach (var k in gone) _heat.Remove(k);
        }
    }

    /// <summary>The skills' English names and groups.</summary>
    public static class SkillNames
    {
        public static readonly SkillId[] Crafts = { SkillId.Smithing, SkillId.Armouring, SkillId.Leatherwork, SkillId.Cooking };
        public static readonly SkillId[] Land = { SkillId.Woodcutting, SkillId.Husbandry };
        public static readonly SkillId[] Arms = { SkillId.Swords, SkillId.Daggers, SkillId.Hafted, SkillId.Polearms, SkillId.Archery, SkillId.Crossbows };

        public static string En(SkillId s)
        {
            switch (s)
            {
                case SkillId.Swords: return "Swords";
                case SkillId.Daggers: return "Daggers and knives";
                case SkillId.Hafted: return "Axes and maces";
                case SkillId.Polearms: return "Spears and polearms";
                case SkillId.Crossbows: return "Crossbows and guns";
                default: return s.ToString();
            }
        }
    }

    /// <summary>How experience comes out of work already done: the xp rates per action, the
    /// titles and the technique ladder parse from asset json; without it the defaults hold.</summary>
    public sealed class SkillRules
    {
        readonly Dictionary<string, int> _xp = new Dictionary<string, int>(StringComparer.Ordinal);
        readonly List<(int at, string en, string sk)> _titles = new List<(int, string, string)>();
        readonly List<(int at, string en, string sk)> _armsTitles = new List<(int, string, string)>();
        readonly Dictionary<SkillId, string> _sk = new Dictionary<SkillId, string>();
        /// <summary>The technique ladder, from the json's "techniques" or the defaults.</summary>
        public Techniques Techniques { get; private set; } = Skills.Techniques.Default();
        public const int MaxLevel = 100;

        public static readonly int Count = Enum.GetValues(typeof(SkillId)).Length;

        public static bool IsArms(SkillId s) => s >= SkillId.Swords && s <= SkillId.Crossbows;
        /// <summary>
        /// None and Sword both map to Swords.
        /// </summary>
        public static SkillId Of(WeaponFamily f) => f == WeaponFamily.Dagger ? SkillId.Daggers
            : f == WeaponFamily.Hafted ? SkillId.Hafted
            : f == WeaponFamily.Polearm ? SkillId.Polearms
            : f == WeaponFamily.Bow ? SkillId.Archery
            : f == WeaponFamily.Crossbow ? SkillId.Crossbows : SkillId.Swords;

        public IReadOnlyDictionary<string, int> ActionXp => _xp;

        /// <summary>The fallback titles: four steps for the crafts, four for the arms.</summary>
        public static SkillRules Default()
        {
            var r = new SkillRules();
            r._titles.Add((0, "učeň", "apprentice")); r._titles.Add((25, "tovariš", "journeyman"));
            r._titles.Add((60, "majster", "master")); r._titles.Add((90, "veľmajster", "grand master"));
            r.ArmsDefaults();
            return r;
        }
        void ArmsDefaults()
        {
            _armsTitles.Clear();
            _armsTitles.Add((0, "nováčik", "untried")); _armsTitles.Add((25, "cvičený", "practised"));
            _armsTitles.Add((60, "skúsený", "seasoned")); _armsTitles.Add((90, "majster", "master"));
        }

        /// <summary>asset json may carry xp rates keyed by action name, and titles as
        /// [min, name, name] arrays</summary>
        public static SkillRules Parse(string json) => Parse(JObject.Parse(json));
        public static SkillRules Parse(JObject o)
        {
            var r = new SkillRules();
            foreach (var p in Js.Obj(o, "xp")) r._xp[p.Key] = (int)p.Value;
            foreach (var jt in Js.Arr(o, "titles"))
            {
                if (jt is JArray a && a.Count >= 3) r._titles.Add(((int)a[0], (string)a[1], (string)a[2]));
            }
            // With no titles the defaults stand in. The sort matters because Title keeps the last
            // threshold at or below the level.
            if (r._titles.Count == 0) r._titles.AddRange(Default()._titles);
            r._titles.Sort((x, y) => x.at.CompareTo(y.at));
            foreach (var jt in Js.Arr(o, "armsTitles"))
            {
                if (jt is JArray a && a.Count >= 3) r._armsTitles.Add(((int)a[0], (string)a[1], (string)a[2]));
            }
            if (r._armsTitles.Count == 0) r.ArmsDefaults();
            r._armsTitles.Sort((x, y) => x.at.CompareTo(y.at));
            // A missing "techniques" key gives null, which Parse answers with the default ladder.
            r.Techniques = Skills.Techniques.Parse(o["techniques"]);
            foreach (var p in Js.Obj(o, "sk"))
                if (TryParse(p.Key, out var sid)) r._sk[sid] = (string)p.Value;
            return r;
        }

        /// <summary>The skill's Slovak name from the json, or the enum's name.</summary>
        public string SlovakName(SkillId id) => _sk.TryGetValue(id, out var n) ? n : id.ToString();

        /// <summary>"none" reads as no skill</summary>
        public static bool TryParse(string name, out SkillId id)
        {
            id = SkillId.Mining;
            // Matching is case-sensitive. A numeric name inside the enum's range, such as "3",
            // parses as that value.
            return !string.IsNullOrEmpty(name) && name != "none"
                && Enum.TryParse(name, false, out id) && Enum.IsDefined(typeof(SkillId), id);
        }

        /// <summary>Points to the next level: levelling slows as the level climbs.</summary>
        public static int CostToNext(int s) => 10 + 2 * Clamp(s);

        /// <summary>The xp a level takes: level² + 9·level.</summary>
        public static int XpForLevel(int s) { s = Clamp(s); return s * s + 9 * s; }
        public static int LevelFor(long xp)
        {
            if (xp <= 0) return 0;
            // The top of the scale is XpForLevel(100) = 10900.
            if (xp >= XpForLevel(MaxLevel)) return MaxLevel;
            // This inverts s²+9s. The two loops correct any floating-point slip of the square
            // root. Example: xp 190 is exactly level 10, and 189 is level 9, since level 9 takes
            // 162.
            int lo = (int)Math.Floor((-9 + Math.Sqrt(81 + 4.0 * xp)) / 2);
            while (lo < MaxLevel && XpForLevel(lo + 1) <= xp) lo++;
            while (lo > 0 && XpForLevel(lo) > xp) lo--;
            return lo < 0 ? 0 : lo;
        }

        static int Clamp(int s) => s < 0 ? 0 : s > MaxLevel ? MaxLevel : s;

        // The effect curves the crafts apply at skill 0..100.

        /// <summary>The work time multiplier: 1.25 untrained, 0.75 at the top.</summary>
        public static double TimeMul(int s) => 1.25 - 0.005 * Clamp(s);
        /// <summary>The best quality the hand can reach (40-100).</summary>
        public static int QualityCap(int s) => (int)Math.Floor(40 + 0.6 * Clamp(s));
        /// <summary>How much the hand-forge's good/great bands gain (points of a beat's range, per side): 0..50.</summary>
        public static double BandWidenPct(int s) => Clamp(s) / 2.0;
        /// <summary>The spoilt-work tax: a master carries a third of the starting risk.</summary>
        public static double RiskMul(int s) => 1.0 - Clamp(s) / 150.0;

        /// <summary>A stroke of the pick brings out one ore more often, 0..0.33.</summary>
        public static double MiningExtraOreChance(int s) => Clamp(s) / 300.0;

        /// <summary>Strikes needed to fell: 1.2 untrained, 0.8 at the top.</summary>
        public static double WoodHitsMul(int s) => 1.2 - 0.004 * Clamp(s);

        /// <summary>A practised hand takes more off the land, up to half again as much (1..+50%).</summary>
        public static double HusbandryYieldMul(int s) => 1.0 + Clamp(s) / 200.0;
        /// <summary>The chance a dressed hide gives an extra piece, 0..0.33.</summary>
        public static double LeatherExtraPieceChance(int s) => Clamp(s) / 300.0;

        /// <summary>The title a character with this much training goes by.</summary>
        public (string en, string slovak) Title(int s)
        {
            // This fallback is what a level below every threshold gets, such as a negative one.
            var best = ("učeň", "apprentice");
            foreach (var t in _titles) if (s >= t.at) best = (t.en, t.sk);
            return best;
        }

        /// <summary>The title of this skill's own ladder: an arms skill uses the arms titles,
        /// every other the crafts'.</summary>
        public (string en, string slovak) Title(SkillId id, int s)
        {
            if (!IsArms(id)) return Title(s);
            var best = ("nováčik", "untried");
            foreach (var t in _armsTitles) if (s >= t.at) best = (t.en, t.sk);
            return best;
        }

        /// <summary>xp a client reports by action name (0 for unknown)</summary>
        public int XpFor(string action) => _xp.TryGetValue(action ?? "", out var v) ? v : 0;
    }

    /// <summary>A character's xp in each skill; the levels follow from it.</summary>
    public sealed class ActorSkills
    {
        readonly long[] _xp = new long[SkillRules.Count];
        public int Version { get; private set; }

        public long Xp(SkillId s) => _xp[(int)s];
        public int Level(SkillId s) => SkillRules.LevelFor(_xp[(int)s]);

        /// <summary>Adds xp up to the top level; the levels before and after, for whoever reports a rise.</summary>
        public (int before, int after) Add(SkillId s, long xp)
        {
            int before = Level(s);
            if (xp > 0)
            {
                long old = _xp[(int)s];
                // Capped at 10900. Version moves only when the stored xp actually changed, so
                // gains at the cap don't bump it.
                _xp[(int)s] = Math.Min(_xp[(int)s] + xp, SkillRules.XpForLevel(SkillRules.MaxLevel));
                if (_xp[(int)s] != old) Version++;
            }
            return (before, Level(s));
        }

        /// <summary>The exact level, either way.</summary>
        public void SetLevel(SkillId s, int level)
        {
            // XpForLevel clamps the level to 0..100. Progress inside the level is dropped, and
            // Version always moves.
            _xp[(int)s] = SkillRules.XpForLevel(level);
            Version++;
        }

        public void SetXp(SkillId s, long xp)
        {
            xp = Math.Max(0, Math.Min(xp, SkillRules.XpForLevel(SkillRules.MaxLevel)));
            if (_xp[(int)s] == xp) return;
            _xp[(int)s] = xp;
            Version++;
        }

        /// <summary>A floor: raise the skill to at least this level, never lower it.</summary>
        public void AtLeast(SkillId s, int level)
        {
            long floor = SkillRules.XpForLevel(level);
            if (_xp[(int)s] < floor) { _xp[(int)s] = floor; Version++; }
        }

        /// <summary>Takes the higher xp of each integer entry, capped at the top level.</summary>
        public void Merge(JToken t)
        {
            if (!(t is JObject o)) return;
            foreach (var p in o.Properties()) if (SkillRules.TryParse(p.Name, out var s) && p.Value.Type == JTokenType.Integer)
            {
                // Merge only ever raises, so negative or smaller entries have no effect.
                long v = Math.Min((long)p.Value, SkillRules.XpForLevel(SkillRules.MaxLevel));
                if (v > _xp[(int)s]) { _xp[(int)s] = v; Version++; }
            }
        }

        /// <summary>{"Swords":720,...} = xp; nonzero entries only</summary>
        public JObject Snapshot()
        {
            var o = new JObject();
            // Zero skills are omitted. Restore clears first, so a missing name reads back as 0.
            for (int i = 0; i < _xp.Length; i++) if (_xp[i] > 0) o[((SkillId)i).ToString()] = _xp[i];
            return o;
        }
        public void Restore(JToken t)
        {
            // Version moves even when the token isn't an object and everything reads back as zero.
            Array.Clear(_xp, 0, _xp.Length);
            Version++;
            if (!(t is JObject o)) return;
            foreach (var p in o.Properties()) if (SkillRules.TryParse(p.Name, out var s))
                _xp[(int)s] = Math.Max(0, (long)p.Value);
        }

        /// <summary>
        /// Every skill in enum order with no count or names. The reader must have the same SkillId
        /// set.
        /// </summary>
        public void Write(ByteWriter w) { foreach (var x in _xp) w.VarU((ulong)x); }
        public void Read(ByteReader r)
        {
            for (int i = 0; i < _xp.Length; i++) _xp[i] = (long)r.VarU();
            Version++;
        }
    }
}
