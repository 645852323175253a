using static Core.Enums;
using Player;
using UnityEngine;

namespace Net.Combat
{
    /// <summary>Everything a released blow means to its victim. If the magnitudes sat off to the
    /// side, a blow stowed in an old slot could be blocked, scored, or felt with the damage of the
    /// blow that took that slot over.</summary>
    public struct BlowFacts
    {
        public WeaponDamage Blade; public MeleeWeapon Weapon; public Strike Strike; public int Lane;
        public Vector2 Aim; public float HalfArc, Reach;
        public float Whole, Poise, Push, GuardCost; public DamageType Type; public WoundKind Wound;
        public DamageMix Mix; public ComboRecipe Finishing;
        public bool Master, Riposte;
        public float MasterDamage, MaxStack, RunningPower, TooCloseDamage, InnerReach, SetAgainstCharge,
            GapChance, GapRange, GapPierce;
        /// <summary>
        /// Only Cut and Thrust count as edged.
        /// </summary>
        public bool Edged { get { return Strike == Strike.Cut || Strike == Strike.Thrust; } }
    }
}
