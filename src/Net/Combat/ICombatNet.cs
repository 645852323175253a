/*
 * Declares only the calls CombatNet passes on, with no behaviour; every implementer must take each
 * one, including those it ignores. The parameters are kept as given, so what a seed, part or point
 * means is decided by the caller and the implementer.
 */
using Player;
using UnityEngine;
using static Core.Enums;

namespace Net.Combat
{
    /// <summary>What <see cref="CombatNet"/> forwards to while a session runs: the game's blows, arrows and their outcomes.</summary>
    public interface ICombatNet
    {
        void Deciding(BlowRecord blow);
        void Landed(BlowRecord blow);
        void Claim(Character attacker, Character victim, HitClaim claim, BlowKind kind);
        void ArrowClaim(Character shooter, Character victim, HitClaim claim);
        void MeetArrow(Arrow arrow, Character shooter, Character victim, HitClaim claim);
        void ArrowLanded(Character shooter, Character victim, ArrowFate fate, Hurtbox part, Vector2 point);
        /// <summary>
        /// Awaiting and Incoming receive only the arrow, so any shooter or victim must come from
        /// the arrow itself.
        /// </summary>
        void Awaiting(Arrow arrow);
        void Incoming(Arrow arrow);
        void Bashed(Character attacker, Character target, float damage, float poise,
                    Vector2 along, float push, float guardCost, Hurtbox part, WoundKind wound, DamageMix mix, Vector2 from);
        void Blocked(Character body, bool parried, Vector2 push, Vector2 point, float damage, bool quiet, bool muffled);
        void ShieldStruck(Player.Shield shield, int seed, float damage, Vector2 at, Vector2 direction, WoundKind kind, Character attacker);
        /// <summary>
        /// Wound and mix are nullable here while Bashed takes them as plain values, so an
        /// implementer must handle them being absent.
        /// </summary>
        void Damaged(Damagable body, int seed, float damage, Vector2 direction, DamageType type, float poise,
                     Character attacker, Hurtbox part, WoundKind? wound, DamageMix? mix);
        /// <summary>
        /// Lying and rising are passed as separate numbers alongside onBack.
        /// </summary>
        void Fell(Character body, Vector2 direction, float lying, float rising, bool onBack);
        void Died(Character body, Vector2 direction, bool chop);
        void MasterReady(Character body);
        void Opened(Character victim, int seed, Hurtbox part, Vector2 through, Vector2 sweep, float force, bool cuts, bool burst, bool guts);
        void Clinched(Character attacker, Character target, int seed);
        /// <summary>
        /// The loser is given as an int, not as one of the two weapons.
        /// </summary>
        void Clashed(MeleeWeapon a, MeleeWeapon b, Vector2 point, int loser);
        void ToAttacker(Character attacker, float stagger, bool caught, bool parried, float spend, bool landed, float wet);
    }
}
