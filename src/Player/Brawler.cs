using System;
using UnityEngine;
using static Core.Enums;
using Camera;
using Environment;
using Net.Combat;

namespace Player
{
    /// <summary>
    /// When two fighters are at it close, a blow can end in a clinch: both of them fall to the
    /// ground together instead of the hit going in.
    /// </summary>
    public class Brawler : MonoBehaviour
    {
        /// <summary>
        /// Measured between the two bodies' edges, not their centres.
        /// </summary>
        [Tooltip("Gap between the two of them, in metres, under which blows thrown at each other can end in a clinch.")]
        public float clinchGap = 0.3f;

        [Tooltip("Chance a blow thrown at somebody that close, while they are throwing one back, takes the two down."), Range(0f, 1f)]
        public float clinchChance = 0.2f;

        [Tooltip("Seconds each lies on the ground before getting up - rolled for each; in a duel "
            + "between two players (an arena's ranked match) one roll for both, so the clinch "
            + "resets the fight and the dice do not decide it.")]
        public Vector2 lieFor = new Vector2(0.8f, 1.8f);

        public Character Body { get; private set; }

        void Awake()
        {
            Body = GetComponent<Character>();
        }

        FallOver _fall;
        FallOver Fall => _fall != null ? _fall : (_fall = GetComponent<FallOver>());

        /// <summary>
        /// Rolls whether this attacker's swing meets its target's swing in a clinch, and if so takes
        /// both of them to the ground.
        /// </summary>
        public static void Maybe(Character attacker)
        {
            // Both sides need a Brawler, or a blow never ends in a clinch.
            if (attacker == null || !attacker.TryGetComponent(out Brawler self))
                return;

            // The clinch is rolled on the attacker's own machine only.
            if (CombatNet.Remote(attacker)) return;

            // Only a hit that is actually aimed at somebody can meet their swing.
            Character target = attacker.AimTarget != null ? attacker.AimTarget : attacker.FaceLock;
            if (target == null || !target.IsAlive || !target.TryGetComponent(out Brawler other))
                return;

            // The distance less both radii, so overlapping bodies give a negative gap; the clamp
            // below then treats it as no gap.
            float gap = Vector2.Distance(attacker.transform.position, target.transform.position)
                      - attacker.Radius - target.Radius;
            if (gap > self.clinchGap)
                return;

            // The target has to be committed to a blow of its own.
            if (!(ProceduralWeapon.Wielded(target) is MeleeWeapon blade) || !blade.Committed)
                return;

            // Nobody already rolling can be taken down.
            if (attacker.IsRolling || target.IsRolling)
                return;

            // The closer it is, the more likely it ends on the ground: 1.5x at no gap, 0.6x at the edge.
            float near = Mathf.Lerp(1.5f, 0.6f, Mathf.Clamp01(gap / self.clinchGap));
            // The two fighters' chances are averaged, then scaled by closeness. With 0.2 each,
            // that is 0.3 at no gap and 0.12 at the edge.
            if (UnityEngine.Random.value >= (self.clinchChance + other.clinchChance) * 0.5f * near)
                return;

            if (CombatNet.Remote(target))
            {
                // The target lives on another machine: announce the clinch with a shared seed, then play it here
                // under that same seed so both sides roll the same.
                int seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);

                // The clinch is announced before it plays here, so the other side gets the seed.
                CombatNet.Clinched(attacker, target, seed);

                // Clinch draws the lie times and the tilt from Random, so it has to run inside the
                // seeded scope to match the other side's rolls.
                using (NetRandomScope one = NetRandom.Scope(seed))
                    CombatNet.PlayClinch(() => self.Clinch(other));
                return;
            }

            self.Clinch(other);
        }

        internal void Clinch(Brawler other)
        {
            FallOver a = Fall;
            FallOver o = other.Fall;
            // If either of them cannot fall, neither does.
            if (a == null || o == null || !a.CanFall || !o.CanFall)
                return;

            // Along the line between them: they pile into each other and end up sprawled that way.
            Character b = other.Body;
            Vector2 mine = Body.transform.position;
            Vector2 diff = (Vector2)b.transform.position - mine;
            // When they stand on the same spot the direction between them is unusable, so the
            // attacker's facing is used instead.
            Vector2 along = diff.sqrMagnitude > 0.0001f ? diff.normalized : Body.FacingVector;

            LetGo(Body);
            LetGo(b);

            Vector2 at = mine + diff * 0.5f;

            // Both are pushed the same way, attacker to target: the attacker piles in and the
            // target is driven back.
            Shove(Body, along * 2.4f);
            Shove(b, along * 1.6f);

            float mineDown = UnityEngine.Random.Range(lieFor.x, lieFor.y);

            // In a ranked round both lie for the same time, so the clinch resets the fight.
            bool shared = Modes.Brawl.ArenaRules.IsRanked;
            // In a ranked round the other's own lieFor range is never read.
            float hisDown = shared ? mineDown : UnityEngine.Random.Range(other.lieFor.x, other.lieFor.y);

            // Only the attacker's fall is tilted, by 12 to 28 degrees either way. The target goes
            // straight along the line.
            float knock = UnityEngine.Random.Range(12f, 28f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            a.Fall((Vector2)(Quaternion.Euler(0f, 0f, knock) * (Vector3)along), mineDown);
            o.Fall(along, hisDown, rising: o.riseTime);

            Noise.Make(at, 6f, NoiseKind.Scuffle, Body);
            CameraShaker.ShakeAt(CameraShaker.Kind.BodyFall, at, reach: 8f);

            // NPCs decide what to do next once they are back on their feet.
            if (Body is NpcBrain first)
                first.Invoke("AfterBrawl", mineDown + a.riseTime + 0.4f);
            if (other.Body is NpcBrain second)
                second.Invoke("AfterBrawl", hisDown + o.riseTime + 0.4f);
        }

        /// <summary>
        /// Makes a fighter drop what they are holding, and their shield, as they go down.
        /// </summary>
        static void LetGo(Character who)
        {
            // Only the side that has authority drops items.
            if (!Net.Authority.Decides)
                return;

            CharacterInventory inventory = who.GetComponentInChildren<CharacterInventory>(true);

            if (inventory != null) inventory.Drop(weapon: true);
            else who.GetComponentInChildren<ActiveRagdoll>(true)?.Disarm();

            Shield.On(who)?.Drop();
        }

        /// <summary>Sets a body's velocity - the thing that throws it away from the other.</summary>
        static void Shove(Character who, Vector2 velocity)
        {
            if (who.rb != null) who.rb.linearVelocity = velocity;
        }
    }
}
