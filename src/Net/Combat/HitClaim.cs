using Player;
using UnityEngine;

namespace Net.Combat
{
    /// <summary>What one blow or arrow did as its attacker saw it: where it landed, how hard, and of what kind. Sent in this order by CombatCodec.Claim.</summary>
    public struct HitClaim
    {
        /// <summary>It struck a shield.</summary>
        public bool shield;
        /// <summary>The name of the body part struck; empty for none.</summary>
        public string part;
        /// <summary>The contact point, relative to what it struck.</summary>
        public Vector2 point;
        public float damage;
        /// <summary>The damage before the part's multiplier and other scaling.</summary>
        public float whole;
        public Vector2 direction;
        /// <summary>Where the blow came from.</summary>
        public Vector2 from;
        public Core.Enums.DamageType type;
        public float poise;
        public WoundKind wound;
        public DamageMix mix;
        public int lane;
        public bool master;
        public bool riposte;
        public float pierce;
        public float bleed;
        public float knockdown;
    }
}
