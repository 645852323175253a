using System;
using System.Collections.Generic;
using System.Globalization;
using static Core.Enums;

namespace Player
{
    /// <summary>
    /// What a carried weight does to a body - walking, sprinting, tiring and getting up off the ground.
    /// Pure numbers.
    /// </summary>
    public readonly struct CarryLoad : IEquatable<CarryLoad>
    {
        /// <summary>What a body carries without feeling it.</summary>
        public const float ComfortKg = 22f;

        /// <summary>From here the body is heavily laden.</summary>
        public const float HeavyKg = 45f;

        /// <summary>From here the body is overloaded.</summary>
        public const float OverKg = 80f;

        /// <summary>The lowest the walking pace ever drops to.</summary>
        public const float PaceFloor = 0.1f;

        // How many kilograms over the comfort line halve the walking pace, and how sharply the curve bites.
        private const double PaceScale = 48.5;
        private const double PaceBend = 1.75;

        // How much of a sprint the load leaves.
        private const double SprintScale = 30d;
        private const double SprintBend = 2d;

        // How much harder keeping the same weight up costs.
        private const double EffortScale = 40d;
        private const double EffortBend = 1.5;

        // How much breath the load leaves, never below the floor.
        private const double BreathScale = 50d;
        private const double BreathBend = 1.5;
        private const float BreathFloor = 0.25f;

        // How fast the body gets back up, and how long it stands still first.
        private const float RollFloor = 0.30f;
        private const float RollBend = 0.6f;
        private const float RollRestSeconds = 0.6f;

        /// <summary>The weight carried, in kilograms.</summary>
        public readonly float Kg;

        /// <summary>Walking speed it leaves - 1 under the comfort line, 0.1 the lowest a body gets to.</summary>
        public readonly float Pace;

        /// <summary>How much of the sprint it leaves - 1 under the comfort line.</summary>
        public readonly float SprintKeep;

        /// <summary>How much harder keeping the same weight up costs - one under the comfort line.</summary>
        public readonly float Effort;

        /// <summary>How much breath it leaves - one under the comfort line, never below 0.25.</summary>
        public readonly float Breath;

        /// <summary>
        /// How fast the body gets back on its feet, as a multiplier on getting up -
        /// one under the comfort line.
        /// </summary>
        public readonly float RollPace;

        /// <summary>Seconds of standing still before it gets going at all - none under the comfort line.</summary>
        public readonly float RollRest;

        /// <summary>What a pile of this many kg leaves of a body's walk.</summary>
        public static float PaceAt(float kg) => Of(kg).Pace;

        /// <summary>
        /// How much of a sprint multiplier the load leaves a body.
        /// </summary>
        public float Run(float sprint) => 1f + Math.Max(0f, sprint - 1f) * SprintKeep;

        /// <summary>
        /// How fast the body will actually go - walk speed times what the load leaves of the walk times
        /// what it leaves of a sprint, times a boost of at least one.
        /// </summary>
        public float TopSpeed(float walk, float sprint, float boost = 1f)
            => Math.Max(0f, walk) * Pace * Run(sprint) * Math.Max(1f, boost);

        /// <summary>The band a carried weight belongs to</summary>
        public static CarryState StateOf(float kg)
        {
            // Each band starts just above its line: exactly 22 kg is Light, 45 Laden and 80
            // Heavily laden.
            if (kg > OverKg) return CarryState.Overloaded;
            if (kg > HeavyKg) return CarryState.HeavilyLaden;
            if (kg > ComfortKg) return CarryState.Laden;
            return CarryState.Light;
        }

        /// <summary>The band's name</summary>
        public static string Word(CarryState state)
        {
            switch (state)
            {
                case CarryState.Laden: return "Laden";
                case CarryState.HeavilyLaden: return "Heavily laden";
                case CarryState.Overloaded: return "Overloaded";
                default: return "Light";
            }
        }

        /// <summary>
        /// A weight as text: one decimal under 100 kg, whole kilograms from there.
        /// </summary>
        public static string Kilos(float kg)
        {
            // NaN and negative weights show as 0.0 kg.
            if (float.IsNaN(kg) || kg < 0f) kg = 0f;
            // From 100 kg up, Math.Round rounds halves to even, so 100.5 shows as 100 kg.
            return kg < 100f
                ? kg.ToString("0.0", CultureInfo.InvariantCulture) + " kg"
                : Math.Round(kg).ToString("0", CultureInfo.InvariantCulture) + " kg";
        }

        /// <summary>Weightless.</summary>
        public static readonly CarryLoad None = new(0f);

        private CarryLoad(float kg)
        {
            Kg = kg;

            double over = Over(kg);

            // This halves at PaceScale over the comfort line: 70.5 kg gives 0.5 and 80 kg about
            // 0.42. The 0.1 floor is reached only near 192 kg.
            Pace = (float)Math.Max(PaceFloor, 1d / (1d + Math.Pow(over / PaceScale, PaceBend)));
            // Halves at 52 kg. It has no floor, so with enough weight it tends to zero and Run
            // tends to 1.
            SprintKeep = (float)(1d / (1d + Math.Pow(over / SprintScale, SprintBend)));
            // Doubles at 62 kg and keeps rising without limit.
            Effort = (float)(1d + Math.Pow(over / EffortScale, EffortBend));
            // Halves at 72 kg. It stops at the 0.25 floor from about 126 kg.
            Breath = (float)Math.Max(BreathFloor, 1d / (1d + Math.Pow(over / BreathScale, BreathBend)));

            // Follows the walking pace more gently: a pace of 0.5 gives 0.66. It bottoms out at
            // 0.3 once the pace drops below about 0.13.
            RollPace = (float)Math.Max(RollFloor, Math.Pow(Pace, RollBend));
            // A pace of 0.5 gives 0.3 s. At most it is 0.54 s, at the pace floor.
            RollRest = RollRestSeconds * (1f - Pace);
        }

        /// <summary>The load of a pile of this many kilograms; negative or NaN counts as none.</summary>
        public static CarryLoad Of(float kg) => new(float.IsNaN(kg) || kg < 0f ? 0f : kg);

        // What a body feels, not what it carries - everything below the comfort line is nothing.
        private static double Over(float kg) => float.IsNaN(kg) ? 0d : Math.Max(0d, (double)kg - ComfortKg);

        /// <summary>The band this load is in.</summary>
        public CarryState State => StateOf(Kg);

        /// <summary>Whether the load is felt at all.</summary>
        public bool Felt => Kg > ComfortKg;

        /// <summary>
        /// Every other field is worked out from Kg, so comparing Kg alone is enough.
        /// </summary>
        public bool Equals(CarryLoad other) => Kg == other.Kg;
        public override bool Equals(object obj) => obj is CarryLoad other && Equals(other);
        public override int GetHashCode() => Kg.GetHashCode();

        public override string ToString() =>
            $"{Kilos(Kg)} {Word(State)}: pace {Pace:0.###} sprint keep {SprintKeep:0.###} effort {Effort:0.##} breath {Breath:0.##} roll {RollPace:0.##} +{RollRest:0.##} s";
    }

    /// <summary>
    /// The weight of a stack, kept as a running total in double precision: each count change adds how
    /// much a unit weighs times how many the count moved.
    /// </summary>
    public struct BagWeight
    {
        private double _kg;

        /// <summary>What the stack weighs now. Never below zero.</summary>
        public float Kg => (float)Math.Max(0d, _kg);

        /// <summary>A count changing on a row.</summary>
        public void Row(float each, uint was, uint now, int rowsLeft)
        {
            // Nothing left, so nothing weighs
            if (rowsLeft <= 0) { _kg = 0d; return; }

            // The running total is kept in double so many small count changes do not drift. A
            // negative unit weight counts as zero, and a falling count subtracts: ten coins at
            // 0.002 dropping to four take off 0.012.
            _kg += ((double)now - was) * Math.Max(0f, each);
        }

        /// <summary>Sets the whole weight at once, never below zero.</summary>
        public void Set(double kg) => _kg = Math.Max(0d, kg);
    }

    /// <summary>
    /// Weights of carried things: a hand-picked table by name, with fallbacks by weapon kind and size
    /// and by item type.
    /// </summary>
    public static class CarryWeights
    {
        /// <summary>What a shield weighs when it is not listed.</summary>
        public const float ShieldKg = 4f;

        /// <summary>
        /// Names are matched ignoring case. A name given twice, in any casing, silently keeps its
        /// last weight.
        /// </summary>
        private static readonly Dictionary<string, float> Things = new(StringComparer.OrdinalIgnoreCase)
        {
            // Daggers, knives and blades in the hand
            ["TableKnife"] = 0.1f, ["Stick"] = 0.5f, ["Knife"] = 0.2f,
            ["Skinningknife"] = 0.2f, ["Nobleskinningknife"] = 0.25f,
            ["noz"] = 0.2f, ["BallockDagger"] = 0.4f, ["RondelDagger"] = 0.4f, ["Baselard"] = 0.5f,
            ["Cleaver"] = 0.6f, ["Gigacleaver"] = 4f, ["Shortsword"] = 0.9f, ["Nobleshortsword"] = 0.9f,
            ["Messer"] = 1.2f, ["Falchion"] = 1.3f, ["Saber"] = 1.1f,
            ["GrosseMesser"] = 1.8f, ["Bauernwehr"] = 0.6f, ["InlaidSaber"] = 1.1f,
            ["Longsword"] = 1.4f, ["Noblelongsword"] = 1.4f, ["BastardSword"] = 1.5f,
            ["Estoc"] = 1.6f, ["Greatsword"] = 2.6f, ["Zweihander"] = 3.2f, ["Flamberge"] = 3.2f,

            // Axes, polearms, spears and tools
            ["mec"] = 1.4f, ["mec 2"] = 1.4f, ["mece"] = 1.4f, ["mec na dreve"] = 1f,
            ["Throwingaxe"] = 0.6f, ["Hatchet"] = 0.7f,
            ["Handaxe"] = 1.2f, ["BeardedAxe"] = 1.4f, ["Longaxe"] = 2.5f, ["Gigagreataxe"] = 4.5f, ["Poleaxe"] = 2.8f, ["Noblepoleaxe"] = 2.8f, ["Bardiche"] = 3f, ["Halberd"] = 3.2f,
            ["SerpentHalberd"] = 3.2f, ["Glaive"] = 2.6f, ["Bill"] = 2.6f, ["Billhook"] = 1f,
            ["Javelin"] = 1.2f, ["Spear"] = 2f, ["Noblespear"] = 2f, ["Pike"] = 3f, ["Valaska"] = 1.2f, ["Flail"] = 2.6f, ["Kropac"] = 3f, ["Ahlspiess"] = 2.6f,
            ["BoarSpear"] = 2.5f, ["kopia 1"] = 2f, ["kopia 2"] = 2f, ["Quarterstaff"] = 1.8f, ["tyc"] = 1.5f,
            ["Pitchfork"] = 1.8f, ["Scythe"] = 2f, ["Gigascythe"] = 4f, ["Sickle"] = 0.4f,
            ["Hoe"] = 1.5f, ["Shovel"] = 1.8f, ["lopata"] = 1.8f, ["metla"] = 0.8f, ["Pickaxe"] = 2.5f, ["Auger"] = 1f, ["Club"] = 1f,

            // Instruments
            ["Lute"] = 1f, ["Recorder"] = 0.3f, ["Fujara"] = 1.2f, ["Fiddle"] = 0.6f, ["Organ"] = 4f,
            ["SlideTrumpet"] = 1.2f, ["Warhorn"] = 1.5f, ["Nakers"] = 3f,

            // Maces, hammers and clubs
            ["Cudgel"] = 1f, ["StuddedClub"] = 1.3f, ["SledgeHammer"] = 5f, ["Mace"] = 1.4f, ["Noblemace"] = 1.4f, ["Morningstar"] = 1.8f, ["Warhammer"] = 1.5f, ["WarPick"] = 1.4f,
            ["Polehammer"] = 2.8f, ["DevPolehammer"] = 2.8f, ["Mallet"] = 1f, ["Maul"] = 4.5f, ["Gigamaul"] = 7f, ["Hammer"] = 0.6f, ["kladivo"] = 0.6f, ["SmithHammer"] = 1.2f,

            // Training kit and bows
            ["LongswordWaster"] = 1.1f, ["Federschwert"] = 1.3f, ["ShortswordWaster"] = 0.7f, ["DaggerWaster"] = 0.3f, ["PaddedSpear"] = 1.8f, ["WoodenMace"] = 0.9f,
            ["Longbow"] = 0.9f, ["StrongBow"] = 1f, ["CrowBow"] = 1f, ["luk"] = 0.8f, ["luk 2"] = 0.8f,

            // Crossbows, firearms, lights and shields
            ["HuntingCrossbow"] = 3f, ["Crossbow"] = 3.5f, ["HeavyArbalest"] = 6.5f, ["HandCannon"] = 6f,
            ["Torch"] = 0.5f, ["Lantern"] = 1f, ["BucklerShield"] = 1.5f,
            ["WoodenBuckler"] = 0.8f, ["RoundShield"] = 3.5f, ["HeaterShield"] = 4f, ["KiteShield"] = 5f, ["BigusShieldus"] = 8f,
        };

        /// <summary>True only for things with a hand-picked weight in the table.</summary>
        public static bool Listed(string thing, out float kg)
        {
            kg = 0f;
            // A null or empty name is never listed, and kg comes back as 0.
            return !string.IsNullOrEmpty(thing) && Things.TryGetValue(thing, out kg);
        }

        /// <summary>Every name the table has a weight for.</summary>
        public static IEnumerable<string> Names => Things.Keys;

        /// <summary>What a weapon weighs: the table's weight if listed, otherwise one by kind and size.</summary>
        /// <param name="type">What kind of weapon it is</param>
        /// <param name="size">Its size; when none is given, one-handed counts as medium and two-handed as large</param>
        /// <param name="oneHanded">Whether it is carried in one hand</param>
        /// <returns>Its weight in kilograms</returns>
        public static float Weapon(string thing, WeaponType type, WeaponSize size, bool oneHanded = true)
        {
            // A listed weight wins even if the kind and size passed in disagree with it.
            if (Listed(thing, out float kg)) return kg;

            if (size == WeaponSize.Auto) size = oneHanded ? WeaponSize.Medium : WeaponSize.Large;

            switch (type)
            {
                case WeaponType.Sword:
                    return size == WeaponSize.Large ? 2.6f : size == WeaponSize.Small ? 0.4f : 1.3f;
                case WeaponType.Spear:
                    // Small and medium spears weigh the same.
                    return size == WeaponSize.Large ? 2.6f : 2f;
                case WeaponType.Blunt:
                    return size == WeaponSize.Large ? 4f : size == WeaponSize.Small ? 0.8f : 1.4f;
                case WeaponType.Bow:
                    return size == WeaponSize.Large ? 3.5f : 1f;
                case WeaponType.Torch:
                    return 0.5f;
                default: return 1f;
            }
        }

        /// <summary>What a shield weighs: the table's weight if listed, otherwise <see cref="ShieldKg"/>.</summary>
        public static float Shield(string thing) => Listed(thing, out float kg) ? kg : ShieldKg;

        /// <summary>What an item weighs: the given weight if it is a positive finite number, otherwise one by item type.
        /// </summary>
        public static float Item(float given, ItemType type)
        {
            // Zero, negative, NaN and infinite weights all fall back to the item type.
            if (given > 0f && float.IsFinite(given)) return given;

            switch (type)
            {
                case ItemType.Dice: return 0.01f;
                case ItemType.Coin: return 0.002f;
                case ItemType.Key: return 0.05f;
                case ItemType.Quest: return 0.1f;
                case ItemType.Curiosity: return 0.1f;
                case ItemType.Consumable: return 0.2f;
                case ItemType.Helmet: return 2f;
                case ItemType.Chestplate: return 8f;
                default: return 0.5f;
            }
        }
    }
}
