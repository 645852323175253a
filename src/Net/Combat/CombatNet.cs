/*
 * Decides how each melee, missile and shield contact is handled on this peer, and forwards combat
 * events to the pluggable Impl, which drops every forward while it is null. Routing first checks
 * whether the game is online and which peer decides. It then applies the current game mode's
 * combat policy, or Standard if the mode has none. Scoped flags mark code that runs inside a
 * resolution, replay or presentation. Each flag is saved, set and restored in a finally block, so
 * nested or throwing calls leave the outer value intact.
 */
using System;

using UnityEngine;

using Player;
using Firearms;
using Modes;
using static Core.Enums;

namespace Net.Combat
{
    public static class CombatNet
    {
        public static ICombatNet Impl { get; set; }

        public static bool Active => Authority.Online;
        public static bool Replaying { get; private set; }
        
        public static bool Resolving { get; private set; }

        /// <summary>
        /// Sets Resolving only while the action runs, then restores the earlier value.
        /// </summary>
        public static void Resolve(Action action)
        {
            bool wasResolving = Resolving;
            Resolving = true;
            
            try
            {
                action();
            }
            finally
            {
                Resolving = wasResolving;
            }
        }

        /// <summary>
        /// True only when online and the mode's policy is the shared ServerDecides instance.
        /// </summary>
        public static bool ServerJudged => Active && GameModes.Current.Combat == CombatPolicy.ServerDecides;

        /// <summary>
        /// During firearm resolution on the deciding peer nothing counts as remote. Under server
        /// judging a client treats every non-null character as remote. Otherwise only puppets are.
        /// </summary>
        public static bool Remote(Character who) => !(FirearmNet.Resolving && Authority.Decides) && (ServerJudged ? (Authority.IsClient && who != null) : Authority.IsPuppet(who));

        public static bool Mine(Character who) => Authority.Online && PlayerMovement.Mine(who);

        /// <summary>
        /// Tells whether this peer computes the outcome for the character. Under server judging
        /// only the deciding peer does. Otherwise the decider follows Authority.Simulates and other
        /// peers run only characters they own.
        /// </summary>
        public static bool Runs(Character who)
        {
            if (FirearmNet.Resolving && Authority.Decides) return true;

            return ServerJudged ? Authority.Decides : (Authority.Decides ? Authority.Simulates(who) : Authority.IsOwner(who));
        }

        /// <summary>
        /// Sending is suppressed while FirearmNet.Applying is set and for null characters.
        /// </summary>
        public static bool Tells(Character who) => Authority.Online && !FirearmNet.Applying && who != null && Runs(who);

        public static Route MeleeRoute(Character attacker, Character struck, bool blade)
        {
            Route route = RouteOf(attacker, struck, blade, false);
            // Melee never uses Report, so a Report from the policy becomes a local hit.
            return route == Route.Report ? Route.Here : route;
        }

        public static Route MissileRoute(Character shooter, Character struck) => RouteOf(shooter, struck, false, true);

        /// <summary>
        /// Checks run in order: offline or decider-side firearm resolution, then a swing that hit
        /// no character, then a blade from a client-run attacker, then the policy. Last comes the
        /// remote-victim override.
        /// </summary>
        static Route RouteOf(Character attacker, Character struck, bool blade, bool missile)
        {
            if (!Active || (FirearmNet.Resolving && Authority.Decides)) return Route.Here;

            if (struck == null)
            {
                return blade && Remote(attacker) ? Route.Ignore : Route.Here;
            }

            // Only blade melee is dropped here. Missiles and blunt blows from such an attacker
            // still reach the policy.
            if (!missile && blade && ClientRun(attacker)) return Route.Ignore;

            ICombatPolicy policy = GameModes.Current.Combat ?? CombatPolicy.Standard;
            Route route = missile ? policy.Missile(attacker, struck) : policy.Melee(attacker, struck);

            // If the policy would resolve locally but the victim is remote, the hit becomes a
            // Claim when the attacker is not remote, and is dropped when both are remote.
            return route == Route.Here && Remote(struck) ? (Remote(attacker) ? Route.Ignore : Route.Claim) : route;
        }

        /// <summary>
        /// True on the deciding peer under server judging for a player character that is a puppet
        /// there.
        /// </summary>
        public static bool ClientRun(Character attacker) => ServerJudged && Authority.Decides && attacker is PlayerMovement && Authority.IsPuppet(attacker);

        public static bool Foretold(Character attacker, Character victim) => Impl != null && ContactClient.Foretold(attacker, victim);

        
        
        public static bool DecidesClashes => Authority.Decides;

        /// <summary>
        /// The reported one-way delay is capped at 0.25 seconds.
        /// </summary>
        public static float OneWay => Mathf.Clamp(Authority.OneWay, 0f, 0.25f);
        /// <summary>
        /// For example, a 0.25 one-way gives 0.35, which is capped to 0.3, and a zero delay gives
        /// 0.1.
        /// </summary>
        public static float Window => Mathf.Clamp(OneWay + 0.1f, 0.08f, 0.3f);

        
        
        
        
        
        
        /// <summary>
        /// A null action does nothing. Otherwise Replaying is true for its duration.
        /// </summary>
        public static void Replay(Action play)
        {
            if (play == null) return;

            bool was = Replaying;
            
            Replaying = true;
            
            try { play(); }
            
            finally { Replaying = was; }
        }

        public static bool Presenting { get; private set; }

        
        
        
        
        
        
        /// <summary>
        /// Holds the word passed to the current Present call. It is null outside one.
        /// </summary>
        public static ResultWord? Told { get; private set; }

        
        
        
        
        
        
        
        
        /// <summary>
        /// Runs through Replay, so Replaying is also true while Presenting and Told are set. Both
        /// flags are restored afterwards.
        /// </summary>
        public static void Present(Action play, ResultWord? told = null)
        {
            if (play == null) return;

            bool wasPresenting = Presenting;
            ResultWord? wasTold = Told;

            Presenting = true;
            Told = told;

            try { Replay(play); }
            finally { Presenting = wasPresenting; Told = wasTold; }
        }

        /// <summary>
        /// Opens a blow record only on the deciding peer under server judging, when the victim's
        /// events are sent and the victim has no open record. Otherwise it returns null. A non-null
        /// result must be passed to Decided to close it.
        /// </summary>
        public static BlowRecord Decide(Damagable body)
        {
            if (Impl == null || !ServerJudged || !Authority.Decides || body == null) return null;

            Character victim = body.Owner;

            if (!Tells(victim) || BlowRecord.Of(victim) != null) return null;

            BlowRecord blow = BlowRecord.Begin(body);

            Impl.Deciding(blow);

            return blow;
        }

        public static void Decided(BlowRecord blow)
        {
            // BlowRecord.End runs even if Landed throws, so the victim's record cannot stay open.
            if (blow == null) return;
            
            try { Impl?.Landed(blow); }
            finally { BlowRecord.End(blow); }
        }
        
        public static void Damaged(Damagable body, int seed, float damage, Vector2 direction, DamageType type, float poise, Character attacker, Hurtbox part, WoundKind? wound, DamageMix? mix)
            => Impl?.Damaged(body, seed, damage, direction, type, poise, attacker, part, wound, mix);
        public static void Blocked(Character body, bool parried, Vector2 push, Vector2 point, float damage, bool quiet, bool muffled)
            => Impl?.Blocked(body, parried, push, point, damage, quiet, muffled);
        
        public static void ShieldStruck(Shield shield, int seed, float damage, Vector2 at, Vector2 direction, WoundKind kind, Character attacker)
            => Impl?.ShieldStruck(shield, seed, damage, at, direction, kind, attacker);
        
        public static void Fell(Character body, Vector2 direction, float lying, float rising, bool onBack) => Impl?.Fell(body, direction, lying, rising, onBack);
        public static void Died(Character body, Vector2 direction, bool chop) => Impl?.Died(body, direction, chop);
        public static void MasterReady(Character body) => Impl?.MasterReady(body);
        public static void ToAttacker(Character attacker, float stagger = 0f, bool caught = false, bool parried = false, float spend = 0f, bool landed = false, float wet = 0f)
        {
            // Sent only for a remote attacker, or, on the server-judged decider, for a puppet
            // attacker.
            if (!Remote(attacker) && !(ServerJudged && Authority.Decides && Authority.IsPuppet(attacker))) return;
            
            Impl?.ToAttacker(attacker, stagger, caught, parried, spend, landed, wet);
        }
        
        public static void Claim(Character attacker, Character victim, HitClaim claim, BlowKind kind = BlowKind.Blade)
            => Impl?.Claim(attacker, victim, claim, kind);
        public static void Bashed(Character attacker, Character target, float damage, float poise, Vector2 along, float push, float guardCost, Hurtbox part, WoundKind wound, DamageMix mix, Vector2 from)
            => Impl?.Bashed(attacker, target, damage, poise, along, push, guardCost, part, wound, mix, from);
        
        public static int Opened(Character victim, Hurtbox part, Vector2 through, Vector2 sweep, float force, bool cuts, bool burst, bool guts)
        {
            // Returns 0 when nothing is sent. Otherwise the fresh seed is both sent and returned,
            // so the caller can use the same value.
            if (Impl == null || !Tells(victim) || part == null) return 0;
            
            int seed = NetRandom.Fresh();
            
            Impl.Opened(victim, seed, part, through, sweep, force, cuts, burst, guts);
            
            return seed;
        }
        
        public static void Awaiting(Arrow arrow) => Impl?.Awaiting(arrow);
        public static void ArrowClaim(Character shooter, Character victim, HitClaim claim) => Impl?.ArrowClaim(shooter, victim, claim);
        public static void MeetArrow(Arrow arrow, Character shooter, Character victim, HitClaim claim) => Impl?.MeetArrow(arrow, shooter, victim, claim);
        public static void ArrowLanded(Character shooter, Character victim, ArrowFate fate, Hurtbox part, Vector2 point) => Impl?.ArrowLanded(shooter, victim, fate, part, point);
        public static void Incoming(Arrow arrow) => Impl?.Incoming(arrow);
        public static void Clinched(Character attacker, Character target, int seed) => Impl?.Clinched(attacker, target, seed);
        /// <summary>
        /// Runs the clinch with Replaying set.
        /// </summary>
        public static void PlayClinch(Action clinch) => Replay(clinch);

        public static void Clashed(MeleeWeapon a, MeleeWeapon b, Vector2 point, int loser)
            => Impl?.Clashed(a, b, point, loser);

        public static Hurtbox Part(Character who, string name) => Hurtbox.Find(who, name);
        
        /// <summary>
        /// Runs at Unity subsystem registration, clearing static state that would otherwise carry
        /// over when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Impl = null;
            Replaying = false;
            Resolving = false;
            Presenting = false;
            Told = null;
        }
    }
}
