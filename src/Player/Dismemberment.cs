using System.Collections.Generic;
using static Core.Enums;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Detaches a <see cref="RagdollPart"/> from the body at random chance.
    /// </summary>
    public class Dismemberment : MonoBehaviour
    {
        [Header("Chance")]
        [Range(0f, 1f)] public float chanceOnHit = 0.04f;
        [Range(0f, 1f)] public float chanceOnDeath = 0.25f;
        [Tooltip("How badly hurt a part has to be (its wounds together, 0-1; a blow of the wounds' " +
                 "damageForWorst is 1) before a blow can take it off a living body. The chance rises " +
                 "from nothing here to chanceOnHit for a part cut to pieces.")]
        [Range(0f, 1f)] public float severHurt = 0.55f;
        [Tooltip("Share of that chance left for the head of a body still on its feet - a blow that " +
                 "takes it off, or smashes it, ends everything, so it is the rarest of them.")]
        [Range(0f, 1f)] public float headOnHit = 0.3f;
        [Tooltip("Online, a player's hand or foot struck comes off this many times as readily.")]
        [Range(1f, 3f)] public float playerLimbOnline = 1.5f;

        [Tooltip("How many parts can come off at once on death.")]
        public int maxOnDeath = 2;

        [Header("Consequences")]
        [Tooltip("Speed multiplier for each leg lost. Losing both kills instead.")]
        [Range(0.05f, 1f)] public float legSpeedMultiplier = 0.35f;

        [Header("Effect")]
        [Tooltip("Spawned as a child of any part that comes off, unless the part names its own.")]
        public GameObject severEffect;

        [Header("Flight")]
        [Tooltip("How fast a part comes off along the blow, along the ground.")]
        public float flingSpeed = 1.3f;
        [Tooltip("Random speed added in any direction, so no two come off alike.")]
        public float flingScatter = 0.45f;
        [Tooltip("How fast it is thrown up into the air. Picked between these.")]
        public Vector2 rise = new Vector2(0.8f, 1.8f);
        [Tooltip("Degrees per second it tumbles through the air.")]
        public float tumble = 600f;
        [Tooltip("Seconds before the effect is removed. 0 leaves it to clean itself up.")]
        public float effectLifetime = 5f;

        [Header("Sorting")]
        public string sortingLayer = "GroundClutter";
        public int sortingOrder = 1000;

        [Header("Despawn")]
        [Tooltip("Seconds it lies as it fell before it starts to rot.")]
        public float rotStarts = 90f;
        [Tooltip("Seconds from the first greying of the flesh to bare bone.")]
        public float rotTakes = 420f;
        [Tooltip("Seconds before a severed part's bones fade away. 0 leaves them forever.")]
        public float despawnAfter = 1800f;
        [Tooltip("Seconds a severed part takes to fade out.")]
        public float fadeDuration = 2f;

        /// <summary>
        /// Shared by every instance; it is only filled and read inside one PickPart call.
        /// </summary>
        static readonly List<RagdollPart> Candidates = new();

        Character _character;
        CharacterStats _stats;
        Damagable _damagable;
        ProceduralLegs _legs;
        ProceduralHands _hands;
        Crawl _crawl;
        Ragdoll _ragdoll;
        /// <summary>
        /// This never goes back down, so a second leg lost at any point kills.
        /// </summary>
        int _legsLost;

        // Set while a crush drives the cut, so the record of the cut names it as the cause.
        bool _crushing;

        void Awake()
        {
            _character = GetComponentInParent<Character>();
            _stats = GetComponentInParent<CharacterStats>();
            _damagable = GetComponentInChildren<Damagable>(true);
            _legs = GetComponentInChildren<ProceduralLegs>(true);
            _hands = GetComponentInChildren<ProceduralHands>(true);
            _crawl = GetComponentInChildren<Crawl>(true);
            _ragdoll = GetComponentInChildren<Ragdoll>(true);
        }

        public void TrySever(Vector2 direction, bool onDeath, RagdollPart hit = null, bool crush = false, float hurt = 1f)
        {
            // Nothing is cut while CombatNet.Presenting is set, or for a body that Spares covers.
            if (Net.Combat.CombatNet.Presenting || Spares(_character))
                return;

            // On a hit the chance grows with how badly hurt the part is; on death it is fixed.
            var chance = onDeath
                ? chanceOnDeath
                : chanceOnHit * Mathf.InverseLerp(severHurt, 1f, hurt);

            // On death there are maxOnDeath rolls, each with its own chance. A value below 1 still
            // gives one roll.
            var count = onDeath ? Mathf.Max(1, maxOnDeath) : 1;

            var hitUsable = hit != null && !hit.IsSevered && hit.canBeSevered;

            // Online, a player's struck hand or foot comes off more readily on the first roll.
            var playerLimb = hitUsable &&
                             _character is PlayerMovement &&
                             Net.Authority.Online &&
                             (hit.kind == RagdollPart.PartKind.Arm || hit.kind == RagdollPart.PartKind.Leg);

            for (var i = 0; i < count; i++)
            {
                // With the defaults, hurt 0.775 is halfway from 0.55 to 1, so the chance is 0.04 ×
                // 0.5 = 0.02. For a player's limb online on the first roll it is 0.03. Hurt at or
                // under severHurt gives 0.
                if (Random.value > (playerLimb && i == 0 ? Mathf.Min(1f, chance * playerLimbOnline) : chance)) continue;

                // The part that was hit goes first if it qualifies; after that, on death, a random one.
                var part = hitUsable && i == 0
                    ? hit
                    : onDeath ? PickPart() : null;
                // No part to take. On a hit only the struck part qualifies, and on death none is
                // left.
                if (part == null) return;

                // A blow at the head of a body that is still standing rarely takes it.
                if (!onDeath && part.kind == RagdollPart.PartKind.Head && Random.value > headOnHit)
                    continue;

                // Armour over the part can stop the cut.
                if (part.TryGetComponent(out Hurtbox hurtbox) &&
                    Random.value < ArmorPiece.AgainstChop(_character, hurtbox.region)) continue;

                // The neck check uses the blow's direction and is skipped for a crush.
                if (!crush && part.kind == RagdollPart.PartKind.Head && Random.value < ArmorPiece.OverNeck(_character, direction)) continue;

                if (crush)
                {
                    // Cleared in finally, so an exception inside Gore.Crush can't leave later cuts
                    // recorded as crushes.
                    _crushing = true;
                    try { Gore.Crush(part.GetComponent<Hurtbox>(), direction); }
                    finally { _crushing = false; }
                }
                else
                {
                    Sever(part, direction);
                }
            }
        }

        /// A player's body is never dismembered while offline.
        public static bool Spares(Character body) =>
            body is PlayerMovement && !Net.Authority.Online;

        public bool Sever(RagdollPart part, Vector2 direction)
        {
            if (part == null || part.IsSevered || !part.canBeSevered || Spares(_character))
                return false;

            Net.Combat.BlowRecord.Cut(_character, part, _crushing);
            part.MarkSevered();

            var limb = part.transform;
            var stump = limb.parent;
            // The direction from the stump out to the limb, in world space. It is the blow's
            // direction when the part has no parent.
            var fling = stump != null ? (Vector2)(limb.position - stump.position) : direction;
            // Read while the part is still attached.
            var wasDown = _ragdoll != null && _ragdoll.IsRagdolled;
            // A standing body's parts land on its ground line.
            var groundY = !wasDown && _character != null
                ? _character.GroundY
                : limb.position.y - 0.03f; // already down: the part settles onto whatever it rested on

            // Done before the parent change, so the part's sway and flipper can't write to it once
            // it is loose.
            Release(limb);

            // Off the body, keeping where it is in the world.
            limb.SetParent(null, true);

            // A bleed from the stump it came off and one from the bit itself.
            if (!wasDown)
            {
                // The stump spurts along the fling, or straight up when the limb sits right on the
                // stump.
                Blood.Spurt(stump, _character, fling.sqrMagnitude > 0.0001f ? fling : Vector2.up, 6f);
                Blood.Spurt(limb, null, -fling, 4f);
            }
            else
            {
                // A body already down gets one smaller spurt, off the bit itself.
                Blood.Spurt(limb, null, -fling, 1.2f);
            }

            Camera.CameraShaker.ShakeAt(Camera.CameraShaker.Kind.Gore, limb.position, 8f);

            // Thrown out along the blow.
            var throwVelocity = direction.sqrMagnitude > 0.0001f ? direction.normalized * flingSpeed : Vector2.zero;
            var head = part.kind == RagdollPart.PartKind.Head;
            // A head goes 1.2 times as high, and a part off a downed body goes half as high. A
            // roll of 1.5 for a head off a downed body gives 1.5 × 1.2 × 0.5 = 0.9.
            var thrownUp = Random.Range(rise.x, rise.y) * (head ? 1.2f : 1f) * (wasDown ? 0.5f : 1f);
            FlyingPart.Launch(limb, groundY, throwVelocity + Random.insideUnitCircle * flingScatter, thrownUp, Random.Range(-tumble, tumble), head);
            // Given the throw, or the fling when the blow had no direction.
            Gore.Severed(limb, stump, limb.position, throwVelocity.sqrMagnitude > 0.0001f ? throwVelocity : fling, groundY);

            Seeping.Start(limb, wasDown ? 8f : 20f);
            Sort(limb);
            Rot.Begin(limb.gameObject, rotStarts, rotTakes, despawnAfter);
            SpawnEffect(part, limb);
            // This runs last, after the part has gone; a head kills the body.
            ApplyCost(part.kind);
            return true;
        }

        void SpawnEffect(RagdollPart part, Transform limb)
        {
            var prefab = part.severEffect != null ? part.severEffect : severEffect;
            if (prefab == null) return;

            var fx = Instantiate(prefab, limb);
            fx.transform.localPosition = part.severEffectOffset;
            if (effectLifetime > 0f) Destroy(fx, effectLifetime);
        }

        RagdollPart PickPart()
        {
            Candidates.Clear();
            var total = 0f;
            foreach (var part in GetComponentsInChildren<RagdollPart>(true))
            {
                // Parts with no weight are never picked at random, though a struck one can still
                // come off.
                if (part.IsSevered || !part.canBeSevered || part.severWeight <= 0f) continue;
                Candidates.Add(part);
                total += part.severWeight;
            }

            if (Candidates.Count == 0) return null;

            // Weighted pick: with weights 1 and 3 the roll lies between 0 and 4, and the first
            // part comes up when it is 1 or less, a quarter of the time.
            var roll = Random.Range(0f, total);
            foreach (var part in Candidates)
            {
                roll -= part.severWeight;
                if (roll <= 0f) return part;
            }
            // Only reached if rounding leaves the roll a hair above zero after the last weight.
            return Candidates[^1];
        }

        void ApplyCost(RagdollPart.PartKind kind)
        {
            switch (kind)
            {
                case RagdollPart.PartKind.Head:
                    if (_damagable != null)
                        _damagable.Kill();
                    break;

                case RagdollPart.PartKind.Leg:
                    _legsLost++;
                    // A leg taken from a dead body is counted but costs nothing more.
                    if (_damagable != null && _damagable.IsDead) break;

                    if (_legsLost >= 2)
                    {
                        if (_damagable != null)
                            _damagable.Kill();
                        break;
                    }

                    // A body that can crawl crawls; one that can't is slowed instead.
                    if (_crawl != null)
                        _crawl.Begin(!Net.Authority.Online || Net.Authority.Decides);
                    else if (_stats != null)
                        _stats.AddEffect(EffectType.MovementSpeedMultiplier, -(1f - legSpeedMultiplier) * 100f);
                    break;

                case RagdollPart.PartKind.Arm:
                    // Only a living player's inventory is told of the lost arm.
                    if (_character is PlayerMovement && _damagable != null && !_damagable.IsDead)
                    {
                        var inventory = CharacterInventory.Of(_character);
                        if (inventory != null)
                            inventory.Maimed();
                    }
                    break;
            }
        }

        void Release(Transform limb)
        {
            // The part is about to stop being part of the body. Stop its own animations so they can't
            // write the limb's local position/rotation back underneath it once it's parented away, and
            // clear the body's references - a missing limb shouldn't keep steering as if it were there.
            if (limb.TryGetComponent(out BodyPartSway sway))
                sway.enabled = false;
            if (limb.TryGetComponent(out DirectionFlipper flipper))
                flipper.enabled = false;

            if (_legs != null)
            {
                if (_legs.leftFoot == limb) _legs.leftFoot = null;
                if (_legs.rightFoot == limb) _legs.rightFoot = null;
            }
            if (_hands != null)
            {
                if (_hands.leftHand == limb) _hands.leftHand = null;
                if (_hands.rightHand == limb) _hands.rightHand = null;
            }
        }

        void Sort(Transform limb)
        {
            var overrideLayer = !string.IsNullOrEmpty(sortingLayer);
            var renderers = new List<SpriteRenderer>(limb.GetComponentsInChildren<SpriteRenderer>(true));
            // Ordered by layer, then by order, then from highest on screen down. Among ties, lower
            // parts end up drawn over higher ones.
            renderers.Sort((a, b) =>
            {
                var byLayer = SortingLayer.GetLayerValueFromID(a.sortingLayerID).CompareTo(SortingLayer.GetLayerValueFromID(b.sortingLayerID));
                if (byLayer != 0) return byLayer;

                var byOrder = a.sortingOrder.CompareTo(b.sortingOrder);
                return byOrder != 0 ? byOrder : ( b.bounds.center.y).CompareTo(a.bounds.center.y); // higher first
            });

            // An item carried on a limb rides on its clothing's order (see Ragdoll.WornOverWearers),
            // once, before the overrides below flatten the lot to one plane.
            Ragdoll.WornOverWearers(renderers, limb);

            // Above the ground clutter, and in order among themselves on that plane.
            for (var i = 0; i < renderers.Count; i++)
            {
                // An empty sortingLayer keeps each renderer's own layer; the orders are rewritten
                // either way.
                if (overrideLayer) renderers[i].sortingLayerName = sortingLayer;
                // Spaced by two from sortingOrder (1000, 1002, 1004 with the default), which
                // leaves a free order between each pair.
                renderers[i].sortingOrder = sortingOrder + i * 2;
            }

            // One group for the whole part, so it's drawn entire or not, in one place.
            Ragdoll.Group(limb.gameObject, sortingLayer, sortingOrder);
        }
    }
}
