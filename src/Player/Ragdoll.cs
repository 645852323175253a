using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Tilemaps;

using Modes.Brawl;

namespace Player
{
    /// <summary>
    /// Turns a character's rig into a loose corpse: the torso and each limb become free bodies
    /// under one new root, hinged to the torso and re-sorted as ground clutter. Go acts only once
    /// per component.
    /// </summary>
    public class Ragdoll : MonoBehaviour
    {
        [Tooltip("The part everything else hangs off. Left empty, the first body part on the rig is used.")]
        public Transform torso;
        [Tooltip("Extra parts to include. The head, hands and feet on the rig are found automatically either way.")]
        public Transform[] limbs;

        [Header("Bodies")]
        [Tooltip("How hard a weapon still in hand is flung loose when the body goes down. 0 drops it straight underneath.")]
        public float weaponDropScatter = 1.5f;
        public float torsoMass = 1f;
        public float limbMass = 0.3f;
        [Tooltip("How quickly the corpse slides to a stop.")]
        public float linearDrag = 8f;
        [Tooltip("How quickly it stops tumbling. Keep this well under the linear drag or the limbs cannot swing.")]
        public float angularDrag = 2f;

        [Header("Collapse")]
        [Tooltip("Fastest the corpse can be launched, whatever hit it.")]
        public float maxLaunchSpeed = 5f;
        [Tooltip("Extra scatter on each limb, so they do not all fly the same way.")]
        public float limbScatter = 0.8f;
        [Tooltip("Random tumble, degrees per second.")]
        public float spin = 120f;
        [Tooltip("How far a limb can swing from the pose it died in, degrees. 0 lets them spin freely.")]
        public float swingLimit = 30f;
        [Tooltip("Where parts pivot unless they carry a RagdollPart saying otherwise.")]
        public RagdollPart.HingePoint defaultHinge = RagdollPart.HingePoint.Body;
        [Tooltip("Whether it spasms and heaves a last few breaths after going limp.")]
        public bool twitch = true;

        [Header("Rot")]
        [Tooltip("Seconds it lies as it fell before it starts to rot.")]
        public float rotStarts = 90f;
        [Tooltip("Seconds from the first greying of the flesh to bare bone.")]
        public float rotTakes = 420f;
        [Tooltip("Seconds from death before the bones and what is left fade away. 0 leaves them forever.")]
        public float despawnAfter = 1800f;
        [Tooltip("Seconds the corpse takes to fade out.")]
        public float fadeDuration = 2f;

        [Header("Corpse Sorting")]
        [Tooltip("Sorting layer every piece moves to, so the body lies among the ground clutter.")]
        public string sortingLayer = "GroundClutter";
        public int sortingOrder = 1000;

        public bool IsRagdolled { get; private set; }
        public Transform CorpseRoot { get; private set; }

        // Each renderer's place in the corpse's stacking order, relative to sortingOrder.
        private readonly Dictionary<SpriteRenderer, int> _orders = new();

        public void Go(Vector2 impulse) => Go(impulse, 1f);

        /// <summary>
        /// tumble scales both the limb scatter and the random spin. A torsoSpin value replaces the
        /// torso's random spin outright and is not scaled by tumble.
        /// </summary>
        public void Go(Vector2 impulse, float tumble, float? torsoSpin = null)
        {
            // Any later call is ignored, so a second blow never builds a second corpse.
            if (IsRagdolled) return;
            IsRagdolled = true;

            Transform body = ResolveTorso();
            List<Transform> limbList = CollectLimbs(body);

            if (body.TryGetComponent(out DrawnTurn turn)) turn.Straighten();
            // Must run before any part is moved to the clutter layer, because the recorded
            // stacking is read from the layers and orders the rig has now. SortAsClutter relies on
            // that record.
            RememberOrders();
            StopDrivers();

            // The rig's own body may still be simulated and is about to move anyway.
            if (body != transform && TryGetComponent(out Rigidbody2D driving))
                driving.simulated = false;

            // One root holds every piece, so the sorting group stacks the whole corpse as a single
            // unit among the clutter.
            Transform corpse = Group(new GameObject($"{name} Corpse"), sortingLayer, sortingOrder).transform;
            corpse.position = body.position;
            corpse.gameObject.AddComponent<Emptied>();
            CorpseRoot = corpse;

            // World position is kept, so the torso stays exactly where it fell.
            body.SetParent(corpse, true);

            // Nothing gets flung into a wall: the launch is cut short some way before the first
            // solid thing in its path, unless the body already starts inside one.
            Vector2 fling = ShortOfWalls(Vector2.ClampMagnitude(impulse, maxLaunchSpeed), linearDrag, 0.35f);

            Rigidbody2D bodyBody = MakeBody(body, torsoMass);
            bodyBody.linearVelocity = fling;
            // Unlike the limbs, the torso gets no scatter on top of the shared fling.
            bodyBody.angularVelocity = torsoSpin ?? Random.Range(-spin, spin) * tumble;
            SortAsClutter(body);

            var limbBodies = new List<Rigidbody2D>();
            foreach (Transform limb in limbList)
            {
                limb.SetParent(corpse, true);

                Rigidbody2D rb = MakeBody(limb, limbMass);
                limbBodies.Add(rb);
                // Every limb shares the torso's fling, so the body stays together, plus a random
                // offset of up to limbScatter × tumble.
                rb.linearVelocity = fling + Random.insideUnitCircle * (limbScatter * tumble);
                rb.angularVelocity = Random.Range(-spin, spin) * tumble;

                var hinge = limb.gameObject.AddComponent<HingeJoint2D>();
                hinge.connectedBody = bodyBody;

                RagdollPart part = limb.GetComponent<RagdollPart>();
                RagdollPart.HingePoint at = part != null ? part.hingeAt : defaultHinge;

                // Each limb swings from the corner nearest the body, where it attached, rather
                // than from its own centre - so arms and legs hang and tumble off their ends
                // instead of penduluming stiffly from the middle. Parts marked Self pivot on
                // their own origin instead.
                hinge.anchor = at == RagdollPart.HingePoint.Self
                    ? Vector2.zero
                    : AttachAnchor(limb, body);
                // The connected anchor is taken from where the limb sits now, so the joint starts
                // already satisfied and the limb does not snap toward the torso.
                hinge.autoConfigureConnectedAnchor = true;

                // The limits are measured from the angle between limb and torso when the joint is
                // made, which is the pose it died in.
                if (swingLimit > 0f)
                {
                    hinge.useLimits = true;
                    hinge.limits = new JointAngleLimits2D { min = -swingLimit, max = swingLimit };
                }

                SortAsClutter(limb);
            }

            if (twitch) CorpseTwitch.Begin(bodyBody, limbBodies);

            // Each piece rots on its own clock. The rig root is included because it may still hold
            // sprites that were never split off.
            Rot.Begin(body.gameObject, rotStarts, rotTakes, despawnAfter);
            Rot.Begin(gameObject, rotStarts, rotTakes, despawnAfter);
            foreach (Transform limb in limbList) Rot.Begin(limb.gameObject, rotStarts, rotTakes, despawnAfter);
        }

        /// <summary>The sorting group on <paramref name="on"/>, added if it has none, set to the given
        /// layer and order. The layer goes on the group, not on each piece.</summary>
        public static SortingGroup Group(GameObject on, string layer, int order)
        {
            // Reuses an existing group, so calling this again only updates it.
            if (!on.TryGetComponent(out SortingGroup group)) group = on.AddComponent<SortingGroup>();
            // An empty layer keeps whatever layer the group already had.
            if (!string.IsNullOrEmpty(layer)) group.sortingLayerName = layer;
            group.sortingOrder = order;
            group.enabled = true;
            return group;
        }

        public Transform Torso => ResolveTorso();

        /// <summary>
        /// Falls back to the rig root itself when there is neither an assigned torso nor a
        /// BodyPartSway.
        /// </summary>
        private Transform ResolveTorso()
        {
            if (torso != null) return torso;

            // The Body Parts rig: the shell transform is the right place to hinge the limbs off.
            BodyPartSway shell = GetComponentInChildren<BodyPartSway>(true);
            return shell != null ? shell.transform : transform;
        }

        /// <summary>Everything that should come apart: the body parts on the rig, the feet and
        /// hands, and any extra limbs set in the inspector.</summary>
        private List<Transform> CollectLimbs(Transform body)
        {
            var parts = new List<Transform>();
            // This also finds the torso's own BodyPartSway. Add drops it, along with duplicates
            // and nulls.
            foreach (BodyPartSway part in GetComponentsInChildren<BodyPartSway>(true))
                Add(parts, part.transform, body);

            ProceduralLegs legs = GetComponentInChildren<ProceduralLegs>(true);
            if (legs != null)
            {
                Add(parts, legs.leftFoot, body);
                Add(parts, legs.rightFoot, body);
            }

            ProceduralHands hands = GetComponentInChildren<ProceduralHands>(true);
            if (hands != null)
            {
                Add(parts, hands.leftHand, body);
                Add(parts, hands.rightHand, body);
            }

            if (limbs != null)
                foreach (Transform limb in limbs) Add(parts, limb, body);

            return parts;
        }

        /// <summary>
        /// Switches off everything that poses or moves the rig, so none of it fights the physics
        /// that now owns the pieces.
        /// </summary>
        private void StopDrivers()
        {
            foreach (Character character in GetComponentsInChildren<Character>(true))
                character.enabled = false;
            foreach (BodyPartSway bodyPart in GetComponentsInChildren<BodyPartSway>(true))
                bodyPart.enabled = false;
            foreach (ProceduralLegs legs in GetComponentsInChildren<ProceduralLegs>(true))
                legs.enabled = false;
            foreach (ProceduralHands hands in GetComponentsInChildren<ProceduralHands>(true))
                hands.enabled = false;
            foreach (DirectionFlipper flipper in GetComponentsInChildren<DirectionFlipper>(true))
                flipper.enabled = false;
            foreach (Crawl crawl in GetComponentsInChildren<Crawl>(true))
                crawl.enabled = false;

            LetGo();
        }

        /// <summary>Makes the body let go of what it carries. An NPC that keeps its arms only stops
        /// doing damage; otherwise the authority drops the weapons and everyone else hides what
        /// was held.</summary>
        public void LetGo()
        {
            CharacterInventory inventory = GetComponentInChildren<CharacterInventory>(true);
            bool authority = Net.Authority.Decides;

            // A kept weapon stays in hand on every peer, but it is made harmless.
            if (KeepsArms())
            {
                // The body keeps its weapon, but it no longer hurts anyone.
                if (inventory != null) inventory.enabled = false;
                foreach (WeaponDamage weapon in GetComponentsInChildren<WeaponDamage>(true))
                    weapon.SetDamaging(false);
                return;
            }

            if (inventory != null)
            {
                // Only the authority creates the death drops. The inventory is disabled on every
                // peer either way.
                if (authority) inventory.DropDeathWeapons();
                inventory.enabled = false;
            }

            // Only the authority drops what was held; elsewhere the held weapons and shields are
            // hidden and removed.
            if (authority)
            {
                DropHeldWeapons();
                return;
            }

            foreach (WeaponPickup weapon in GetComponentsInChildren<WeaponPickup>(true))
            {
                if (weapon != null && weapon.IsEquipped)
                    HideDeathHeld(weapon.gameObject);
            }

            foreach (Shield shield in GetComponentsInChildren<Shield>(true))
            {
                if (shield != null && shield.Owner != null)
                    HideDeathHeld(shield.gameObject);
            }
        }

        /// <summary>
        /// True only for an NPC, and then only in siege or in an offline game with at least 40
        /// characters.
        /// </summary>
        private bool KeepsArms()
            => GetComponentInParent<NpcBrain>() != null
               && (ArenaRules.IsSiege || (!Net.Authority.Online && Character.All.Count >= 40));

        private static void HideDeathHeld(GameObject held)
        {
            // Destroy takes effect later in the frame. Deactivating first hides the item at once.
            held.SetActive(false);
            Destroy(held);
        }

        private void DropHeldWeapons()
        {
            foreach (WeaponPickup weapon in GetComponentsInChildren<WeaponPickup>(true))
            {
                if (weapon == null) continue;
                if (!weapon.IsEquipped) continue;

                // The throw speed is 0.35 to 1.4 times weaponDropScatter. At 1.5 that gives 0.525
                // to 2.1. At 0 the speed is zero, and ShortOfWalls returns it unchanged.
                Vector2 scatter = Random.insideUnitCircle.normalized
                                  * (weaponDropScatter * Random.Range(0.35f, 1.4f));
                weapon.Drop(weapon.transform.position, ShortOfWalls(scatter, 4f, 0.2f));
            }
        }

        /// <summary>The given velocity cut short, so a body being launched stops some way before a
        /// wall instead of being pushed out from behind it. The velocity is unchanged when there
        /// is open ground the whole way, or when the body already starts inside something solid.</summary>
        private Vector2 ShortOfWalls(Vector2 velocity, float drag, float margin)
        {
            float speed = velocity.magnitude;
            // Without drag the travel distance has no bound. A near-still velocity has nothing to
            // cut.
            if (speed < 0.01f || drag <= 0f) return velocity;

            var origin = (Vector2)transform.position;
            // The probe starts from the rig root, not from the torso.
            if (WorldLight.HeightVolume.SolidAtAny(origin, 0.3f) != null) return velocity;

            Vector2 heading = velocity / speed;
            // Under linear damping a body travels about speed / drag before it stops. The margin
            // extends the search past that point.
            float reach = speed / drag + margin;
            const float step = 0.1f;
            for (float d = step; d <= reach; d += step)
            {
                if (WorldLight.HeightVolume.SolidAtAny(origin + heading * d, 0.3f) != null)
                    return heading * (Mathf.Max(0f, d - margin - step) * drag);
            }
            return velocity;
        }

        private static void Add(List<Transform> parts, Transform part, Transform body)
        {
            // The torso is never its own limb, and each part is taken only once.
            if (part == null || part == body || parts.Contains(part)) return;

            // A limb already cut off is on the floor as its own prop - leave it there rather than
            // bringing it into the pile and sorting it twice.
            if (part.TryGetComponent(out RagdollPart rigged) && rigged.IsSevered) return;

            parts.Add(part);
        }

        /// <summary>The corner of <paramref name="limb"/>'s sprite nearest the body - the one where
        /// it was attached. Placing the hinge there, rather than at the sprite's own centre, is what
        /// makes a limb swing from its end instead of pendulum-ing stiffly from the middle.</summary>
        private static Vector2 AttachAnchor(Transform limb, Transform body)
        {
            // The torso's position is expressed in the limb's local space.
            Vector2 toBody = limb.InverseTransformPoint(body.position);
            // If the limb sits on the torso's position, it pivots on its own origin.
            if (toBody.sqrMagnitude < 1e-6f) return Vector2.zero;

            SpriteRenderer sprite = limb.GetComponent<SpriteRenderer>();
            if (sprite == null) sprite = limb.GetComponentInChildren<SpriteRenderer>();

            // No sprite to read a corner from - linking it a little short is the safest fallback.
            if (sprite == null || sprite.sprite == null)
                return Vector2.ClampMagnitude(toBody, 0.1f);

            Vector2 direction = toBody.normalized;
            Vector3 extents = sprite.sprite.bounds.extents;   // half of its local width and height
            // The direction is scaled by the half-size on each axis. For example, extents (0.2,
            // 0.5) and direction (0.6, 0.8) give an anchor of (0.12, 0.4).
            return new Vector2(direction.x * extents.x, direction.y * extents.y);
        }

        /// <summary>Records each renderer's place in the stack, before we disturb it.</summary>
        public void RememberOrders()
        {
            // Only the first record counts. A later call would read layers that SortAsClutter has
            // already changed.
            if (_orders.Count > 0) return;

            // A corpse has nothing to roll; it stays as it fell.
            foreach (ProceduralRoll roll in GetComponentsInChildren<ProceduralRoll>(true))
                roll.enabled = false;

            var sprites = new List<SpriteRenderer>(GetComponentsInChildren<SpriteRenderer>(true));

            // By layer, then by order, and where those tie, from the top of the body down, so
            // parts sharing a layer and order still stack in a fixed way once they are apart.
            Transform torso = ResolveTorso();
            sprites.Sort((a, b) =>
            {
                int layer = SortingLayer.GetLayerValueFromID(a.sortingLayerID)
                    .CompareTo(SortingLayer.GetLayerValueFromID(b.sortingLayerID));
                if (layer != 0) return layer;

                int order = a.sortingOrder.CompareTo(b.sortingOrder);
                if (order != 0) return order;

                // b is compared against a, so the higher sprite sorts earlier. It gets the smaller
                // order and draws beneath the parts below it.
                return SortY(b, torso).CompareTo(SortY(a, torso));
            });

            // What is worn draws over its wearer. Done after the height sort so it wins where
            // the two disagree.
            WornOverWearers(sprites, transform);

            // Orders are spaced two apart. The third sprite gets 4, which becomes sortingOrder + 4
            // once it is sorted as clutter.
            for (int i = 0; i < sprites.Count; i++) _orders[sprites[i]] = i * 2;
        }

        /// <summary>Move each renderer that shares its wearer's layer and order above that wearer.
        ///
        /// Done in up to three passes rather than once because moving one renderer can leave
        /// another out of place again.</summary>
        public static void WornOverWearers(List<SpriteRenderer> stack, Transform root)
        {
            // Only hurtboxes under root count as wearers.
            var owners = new List<Hurtbox>(root.GetComponentsInChildren<Hurtbox>(true));

            // After three passes, the stack can still hold some out of place.
            for (int pass = 0; pass < 3; pass++)
            {
                bool any = false;
                for (int i = 0; i < stack.Count; i++)
                {
                    SpriteRenderer item = stack[i];
                    Hurtbox owner = BloodCanvas.WearerOf(item, owners);
                    SpriteRenderer body = owner != null ? owner.Renderer : null;
                    if (body == null || body.sortingLayerID != item.sortingLayerID
                                     || body.sortingOrder != item.sortingOrder)
                        continue;

                    int at = stack.IndexOf(body);
                    // The item already draws above its wearer.
                    if (at <= i) continue;

                    stack.RemoveAt(i);
                    // After the removal the wearer sits at at − 1, so inserting at at puts the
                    // item directly above it.
                    stack.Insert(at, item);
                    any = true;
                    // Index i now holds the next item, so it is checked again.
                    i--;
                }
                if (!any) break;
            }
        }

        /// <summary>The height a renderer stands at, in the torso's own terms rather than in the
        /// world's.</summary>
        private static float SortY(SpriteRenderer sprite, Transform torso)
        {
            // A sprite sorted by its pivot is measured at its pivot, otherwise at its centre.
            Vector3 at = sprite.spriteSortPoint == SpriteSortPoint.Pivot
                ? sprite.transform.position
                : sprite.bounds.center;
            // Without a torso, plain world height is used.
            if (torso == null) return at.y;

            // A mirrored rig has a negative lossy scale.
            return torso.InverseTransformPoint(at).y * Mathf.Sign(torso.lossyScale.y);
        }

        private void SortAsClutter(Transform part)
        {
            bool retag = !string.IsNullOrEmpty(sortingLayer);
            foreach (SpriteRenderer sprite in part.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (retag) sprite.sortingLayerName = sortingLayer;
                // A sprite missing from the record, such as one added after death, gets offset 0
                // and sits at sortingOrder itself.
                sprite.sortingOrder = sortingOrder + _orders.GetValueOrDefault(sprite);
            }
        }

        private Rigidbody2D MakeBody(Transform part, float mass)
        {
            // An existing body is reused and overwritten, so every piece ends up with the same
            // settings.
            if (!part.TryGetComponent(out Rigidbody2D body)) body = part.gameObject.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Dynamic;
            body.simulated = true;
            body.gravityScale = 0f;                  // this is a top-down game
            body.mass = mass;
            body.linearDamping = linearDrag;
            body.angularDamping = angularDrag;
            body.constraints = RigidbodyConstraints2D.None;   // nothing lies frozen on the floor
            body.interpolation = RigidbodyInterpolation2D.Interpolate;
            return body;
        }

        /// <summary>Removes the corpse's root once all of its pieces are gone.</summary>
        private class Emptied : MonoBehaviour
        {
            private float _next;

            private void Update()
            {
                // _next starts at 0, so the first frame checks at once. After that it checks every
                // two seconds.
                if (Time.time < _next) return;
                _next = Time.time + 2f;

                // Every piece has gone - don't leave an empty node behind.
                if (transform.childCount == 0) Destroy(gameObject);
            }
        }
    }
}
