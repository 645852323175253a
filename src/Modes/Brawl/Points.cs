using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// Prices weapons, shields and armour in points, checked against Budget.
    /// </summary>
    public static class Points
    {
        // The most points a loadout may cost (see Within).
        public const int Budget = 100;

        // Weights for pricing armour: the share of a hit each region takes.
        private const float Scale = 60f;           // points per unit of protection
        /// <summary>
        /// Also weights poise damage in WorthOf.
        /// </summary>
        private const float Head = 0.30f;          // share of a hit that goes to the head
        private const float Trunk = 0.40f;
        /// <summary>
        /// Applied to the sum of arm and leg coverage.
        /// </summary>
        private const float Limbs = 0.15f;         // charged per arm and per leg

        private static int[] _weapons;
        private static int[] _pieces;

        /// <summary>Drops the memoised catalogue point costs.</summary>
        public static void Forget() => ResetStatics();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _weapons = null;
            _pieces = null;
        }

        /// <summary>
        /// A weapon's point cost: what a mod declares, the shooting table's price,
        /// or else measured off its pickup prefab. An out-of-range index costs none.
        /// </summary>
        public static int Weapon(int i)
        {
            if (i < 0 || i >= BrawlKit.Weapons.Length) return 0;
            // Order of precedence: a mod's declared cost, then the shooting table, then the
            // measured prefab.
            if (Modding.Mods.PointsOf(BrawlKit.Weapons[i]) is int declared) return declared;
            if (Shooting.TryGetValue(BrawlKit.KindOf(i), out int cost)) return cost;

            // Every weapon is measured the first time any one is needed; Forget drops the table so
            // they are measured again.
            if (_weapons == null)
            {
                _weapons = new int[BrawlKit.Weapons.Length];
                for (int w = 0; w < _weapons.Length; w++) _weapons[w] = WorthOf(BrawlKit.PickupOf(w));
            }
            return _weapons[i];
        }

        /// <summary>
        /// What a pickup costs, measured off its own prefab: its damage with
        /// armour-pierce, plus its poise damage weighted as a head hit.
        /// </summary>
        public static int WorthOf(WeaponPickup pickup)
        {
            ProceduralWeapon procedural = pickup != null ? pickup.GetComponentInChildren<ProceduralWeapon>(true) : null;
            WeaponDamage damage = procedural != null ? procedural.GetComponentInChildren<WeaponDamage>(true) : null;
            float dealt = damage != null
                ? damage.damage * (1f + procedural.armorPierce) + damage.poiseDamage * Head
                : 15f; // nothing to measure: costs none
            // 15 dealt is free and each 2 above it adds a point. Damage 30, pierce 0.5 and poise
            // 20 give 45 + 6 = 51, so (51 - 15) / 2 = 18. Halves round to even, so 52 dealt also
            // gives 18.
            return Mathf.Max(0, Mathf.RoundToInt((dealt - 15f) / 2f));
        }

        /// <summary>
        /// A shooting kind's stock price, or the pickup measured off its prefab
        /// when the kind has none.
        /// </summary>
        public static int WorthOf(WeaponPickup pickup, string kind)
            => kind != null && Shooting.TryGetValue(kind, out int cost)
                ? cost
                : WorthOf(pickup);
        public static int Piece(int i)
        {
            if (i < 0 || i >= BrawlKit.Pieces.Length) return 0;
            if (Modding.Mods.PointsOf(BrawlKit.Pieces[i]) is int declared) return declared;

            if (_pieces == null)
            {
                _pieces = new int[BrawlKit.Pieces.Length];
                for (int p = 0; p < _pieces.Length; p++) _pieces[p] = WorthOf(BrawlKit.ArmourOf(p));
            }
            return _pieces[i];
        }

        /// <summary>
        /// An armour piece, costed by what it covers: its cut, stab and blunt
        /// values averaged, weighted by head, torso and limb coverage.
        /// </summary>
        public static int WorthOf(ArmorPiece a)
        {
            if (a == null) return 0;
            float block = (a.cut + a.stab + a.blunt) / 3f;
            // Cut 0.6, stab 0.3 and blunt 0.3 give a block of 0.4. Full head and torso cover gives
            // (0.3 + 0.4) * 0.4 = 0.28, and times Scale 60 that is 16.8, so 17 points.
            float covered = (a.head * Head + a.torso * Trunk + (a.arms + a.legs) * Limbs) * block;
            return Mathf.Max(0, Mathf.RoundToInt(covered * Scale));
        }

        /// <summary>What any carried thing costs: a weapon as a weapon, a shield as a shield.</summary>
        public static int Thing(int thing)
        {
            // A negative shield index means the thing is a weapon.
            int shield = BrawlKit.ShieldOf(thing);
            return shield < 0 ? Weapon(thing) : Shield(shield);
        }

        /// <summary>
        /// What a shield costs, by its type; an unknown type costs as a round shield.
        /// </summary>
        public static int Shield(int i)
            => i < 0 || i >= BrawlKit.Shields.Length
                ? 0
                : (BrawlKit.Shields[i] switch
                {
                    "WoodenBuckler"  => 3,
                    "BucklerShield"  => 5,
                    "RoundShield"    => 8,
                    "HeaterShield"   => 10,
                    "KiteShield"     => 12,
                    "Pavise"         => 14,
                    _                => 8,
                });

        /// <summary>
        /// One point on top of the shield for a bound edge, where the shield binds at all.
        /// </summary>
        public static int Edge(int shield, ShieldEdge edge)
            => Bound(edge) && Binding(shield) != ShieldEdge.None ? 1 : 0;

        /// <summary>
        /// The edge a shield type answers to: round and kite shields a hide edge,
        /// heater and pavise a lining, anything else none.
        /// </summary>
        public static ShieldEdge Binding(int shield)
            => shield < 0 || shield >= BrawlKit.Shields.Length
                ? ShieldEdge.None
                : BrawlKit.Shields[shield] switch
                {
                    "RoundShield" or "KiteShield" => ShieldEdge.Hide,
                    "HeaterShield" or "Pavise" => ShieldEdge.Lining,
                    _ => ShieldEdge.None,
                };

        // The lined shields: heater and pavise.
        private static bool Lined(int shield) => Binding(shield) == ShieldEdge.Lining;

        /// <summary>
        /// What the untied strap answers to: Uncovered for a lined shield, none otherwise.
        /// </summary>
        public static ShieldEdge Unbound(int shield)
            => !Lined(shield) ? ShieldEdge.None : ShieldEdge.Uncovered;

        /// <summary>
        /// The edge choices one shield pick offers, in order: its binding, none for
        /// a shield that is not lined, then uncovered. A shield that binds nothing
        /// offers none.
        /// </summary>
        public static List<ShieldEdge> EdgeChoices(int shield)
        {
            List<ShieldEdge> all = new List<ShieldEdge>();
            ShieldEdge bound = Binding(shield);
            if (bound == ShieldEdge.None) return all;
            all.Add(bound);
            // A lined shield offers no None choice. A round shield gives Hide, None, Uncovered; a
            // heater gives Lining, Uncovered.
            if (!Lined(shield)) all.Add(ShieldEdge.None);
            all.Add(ShieldEdge.Uncovered);
            return all;
        }

        /// <summary>
        /// A loadout's edge: a bound edge answers with the shield's own binding, an
        /// uncovered edge stays where the shield binds, else the untied answer.
        /// </summary>
        public static ShieldEdge EdgeOf(Loadout l)
            => l == null ? ShieldEdge.None
                : Bound(l.Edge) ? Binding(LookShield(l))
                : l.Edge == ShieldEdge.Uncovered && Binding(LookShield(l)) != ShieldEdge.None ? ShieldEdge.Uncovered
                : Unbound(LookShield(l));

        /// <summary>The shield a loadout holds, or else the first one it carries.</summary>
        public static int LookShield(Loadout l)
        {
            if (l == null) return -1;
            // The held shield comes before carried ones; failing that, the first carried shield.
            if (l.Shield >= 0) return l.Shield;
            foreach (int thing in l.Carried) if (BrawlKit.ShieldOf(thing) >= 0) return BrawlKit.ShieldOf(thing);
            return -1;
        }

        /// <summary>Either bound edge: hide or lining.</summary>
        public static bool Bound(ShieldEdge edge) => edge == ShieldEdge.Hide || edge == ShieldEdge.Lining;

        /// <summary>
        /// The total points a loadout costs: weapon, the shield with its edge when the
        /// weapon is one-handed, carried things and armour pieces.
        /// </summary>
        public static int Of(Loadout l)
        {
            if (l == null) return 0;
            // The held shield and its edge count only with a one-handed weapon, while carried
            // shields are priced regardless. Weapon 18, round shield 8 and a hide edge 1 make 27.
            int total = Weapon(l.Weapon) + (l.Shield >= 0 && BrawlKit.OneHanded(l.Weapon) ? Shield(l.Shield) + Edge(l.Shield, l.Edge) : 0);
            foreach (int thing in l.Carried) total += Thing(thing);
            foreach (int piece in l.Pieces) total += Piece(piece);
            return total;
        }

        /// <summary>True if the loadout fits the budget.</summary>
        public static bool Within(Loadout l) => Of(l) <= Budget;

        // Stock prices of the shooting kinds.
        private static readonly Dictionary<string, int> Shooting = new Dictionary<string, int>
        {
            ["HuntingCrossbow"] = 22,
            ["Longbow"] = 28,
            ["Crossbow"] = 30,
            ["StrongBow"] = 34,
            ["CrowBow"] = 34,
            ["HeavyArbalest"] = 40,
            ["HandCannon"] = 42,
            ["Javelin"] = 12,
        };
    }
}
