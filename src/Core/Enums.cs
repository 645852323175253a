/*
 * Groups the game's shared enumerations as nested types of one abstract class, so other code names
 * them as Enums.DamageType and the like, and the class itself can't be instantiated.
 */
namespace Core
{
    public abstract class Enums
    {
        /// <summary>
        /// Members take implicit values counting up from zero, so an unset value is the first
        /// member, Physical here, and inserting a member shifts every later number.
        /// </summary>
        public enum DamageType
        {
            Physical,
            Magical,
            Mental,
            True,
        }

        public enum HitMaterial
        {
            Flesh,
            Metal,
            Wood,
            Stone,
        }

        public enum GroundMaterial
        {
            Carpet,
            Dirt,
            Floor,
            Gravel,
            Snow,
            Tiles,
            Water,
            Wood,
            Grass,
            Mud,
            Stone,
            Boulder,
        }

        /// <summary>
        /// None is zero, so it is what an unset field holds.
        /// </summary>
        public enum AnimationPlayForce
        {
            None,
            Soft,
            Hard,
        }

        public enum WeaponType
        {
            None,
            Sword,
            Spear,
            Bow,
            Spell,
            Torch,
            Blunt,
            Bash,
        }

        /// <summary>
        /// The weight class a weapon is wielded by.
        /// </summary>
        public enum WeaponSize
        {
            /// <summary>
            /// Auto, the first member, is what an unset size holds.
            /// </summary>
            Auto,
            Small,
            Medium,
            Large,
        }

        public enum Faction
        {
            /// <summary>
            /// Neutral, at zero, is the faction an unset field holds.
            /// </summary>
            Neutral,
            Player,
            Civilian,
            Soldier,
            Bandit,
            Red,
            Blue,
        }

        /// <summary>
        /// None comes last, so an unset direction is Up rather than None.
        /// </summary>
        public enum Dir
        {
            Up,
            Down,
            Left,
            Right,
            None,
        }

        /// <summary>
        /// Values follow declaration order; anything that keeps these as numbers holds its old
        /// meaning only if new members are appended at the end.
        /// </summary>
        public enum EffectType
        {
            MaxHealth,
            InstantHealth,
            ExtraHealth,
            HealthRegen,
            HealthRegenMultiplier,
            HealthRegenRate,
            PhysicalDamageMultiplier,
            PhysicalDamageResistance,
            MagicalDamageMultiplier,
            MagicalDamageResistance,
            MentalDamageResistance,
            MentalDamageMultiplier,
            AttackSpeedMultiplier,
            MovementSpeedMultiplier,
            ReachMultiplier,
            InstantDamage,
            Poison,
            Blindness,
            Slowness,
            Fire,
            Wet,
            Sick,
            Cancer,
            ModryJezko,
            MaxStamina,
            StaminaRegen,
            StaminaCostMultiplier,
            Bandage,
            Lockpicking,
            Pickpocketing,
            Stitch,
            Rush,
            Burning,
        }

        /// <summary>What an item is, which is a label.</summary>
        public enum ItemType
        {
            Helmet,
            Chestplate,
            Consumable,
            Quest,
            Key,
            Misc,
            Curiosity,
            Dice,
            Coin,
            Book,
            Tool,
            Weapon,
            Armor,
        }
    }
}
