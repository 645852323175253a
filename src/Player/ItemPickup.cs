/*
 * A world item lying on the ground that a character can pick up, which can also be attached to a
 * holder as equipped gear and later dropped, laid or tossed back out. Initialise sets up the
 * sprite, trigger collider and gravity-free rigidbody once item data exists, and SetEquipped flips
 * every piece of that state between held and loose together. While a stackable pile that is not
 * full is being interacted with offline, it pulls matching nearby piles toward itself each physics
 * step. On pickup, pulled piles within the merge radius are folded into its amount; for a remote
 * actor online, MergeNear folds in piles in reach instead. The static All list holds every enabled
 * pickup and is what MergeNear searches.
 */
using System.Collections.Generic;
using System.Linq;
using Core;
using static Core.Enums;
using MyBox;
using UnityEngine;

namespace Player
{
    [RequireComponent(typeof(Collider2D))]
    public class ItemPickup : MonoBehaviour, Interaction.IInteractable
    {
        /// <summary>
        /// Filled by OnEnable and emptied by OnDisable, so a pickup disabled by SetEquipped(true)
        /// drops out of it until it is loose again.
        /// </summary>
        public static readonly List<ItemPickup> All = new List<ItemPickup>();

        [SerializeField] private ItemData itemData;
        [SerializeField] private uint amount = 1;
        [SerializeField][Tooltip("Radius to pull similar items in from")] private float pullRadius = 1f;
        [SerializeField][Tooltip("Radius where pulled items become 1 object when interacted")] private float mergeRadius = 1f;
        [SerializeField][Tooltip("Pulling force to other objects")] private float pullForce = 1f;
        public Collider2D pickupCollider;
        public float droppedAngle = -20f;
        public int droppedSortingOrder;

        [Header("Highlight")] public float highlightScale = 1.15f;
        public float highlightSpeed = 14f;
        private SpriteRenderer _sprite;
        private Vector3 _baseScale;
        private Rigidbody2D _body;
        private bool _initialized;
        /// <summary>
        /// Reused hit buffer for StartEnslaving, so at most 16 colliders in the pull radius are
        /// ever considered.
        /// </summary>
        private readonly Collider2D[] _overlap = new Collider2D[16];

        /// <summary>
        /// True only between StartEnslaving and StopEnslaving; FixedUpdate pulls only while it is
        /// set.
        /// </summary>
        private bool _pullMasterCertificate;
        private readonly HashSet<ItemPickup> _pulledItems = new HashSet<ItemPickup>();
        /// <summary>
        /// The pile currently pulling this one; set by GetEnslaved, cleared by GetRights.
        /// </summary>
        private ItemPickup _pullMaster;
        private Net.Wire.InstanceId _instance;
        public ItemData ItemData
        {
            get
            {
                // Lazy, because data may arrive through SetData after Awake ran with none.
                Initialise(); 
                return itemData;
            }
        }

        public uint Amount => amount;
        public Net.Wire.InstanceId Instance => _instance;
        /// <summary>
        /// Falls back to Helmet when no data is assigned.
        /// </summary>
        public ItemType ItemType => itemData != null ? itemData.ItemType : ItemType.Helmet;

        public bool IsEquipped { get; private set; }

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        private void Awake()
        {
            Initialise();
        }

        private void Initialise()
        {
            // Without data the flag stays false, so a later call through ItemData, Equip or Drop
            // can still complete the setup.
            if (_initialized || !itemData) return;
            _initialized = true;
            // With no ground sprite the item sprite is scaled: SpriteScale 0.5 gives a base scale
            // of (0.5, 0.5, 0.5).
            _baseScale = Vector3.one *
                         (itemData.HasGroundSprite ? 1f : itemData.SpriteScale); // base scale already defined in the prefab

            _sprite = GetComponentInChildren<SpriteRenderer>(true);
            if (_sprite)
                _sprite.sprite = RP.Camp.FoodCard.GroundLook(itemData, _instance) ?? itemData.GroundSprite;

            if (pickupCollider == null) pickupCollider = GetComponent<Collider2D>();
            if (pickupCollider == null)
            {
                var circle = gameObject.AddComponent<CircleCollider2D>();
                circle.radius = 0.25f;
                pickupCollider = circle;
            }

            // Forced to a trigger so the pickup is found by overlaps without physically blocking
            // anything.
            pickupCollider.isTrigger = true;

            _body = GetComponent<Rigidbody2D>();
            if (_body == null) _body = gameObject.AddComponent<Rigidbody2D>();
            _body.gravityScale = 0f;
            _body.linearDamping = 6f;
            _body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            _body.interpolation = RigidbodyInterpolation2D.Interpolate;
            // Leaves the pickup loose, interactable and enabled.
            SetEquipped(false);
        }

        private void FixedUpdate()
        {
            if (_pullMasterCertificate) WhipSlaves();
        }


        public bool Interactable { get; set; }

        /// <summary>
        /// No data gives plain "Pick up"; otherwise a stolen egg reads "Steal X", and a pile of 3
        /// reads "Pick up X x3".
        /// </summary>
        public string InteractionText =>
            itemData != null
                ? StolenEgg ? $"Steal {itemData.ItemName}"
                : amount > 1
                    ? $"Pick up {itemData.ItemName} x{amount}"
                    : $"Pick up {itemData.ItemName}"
                : "Pick up";

        /// <summary>
        /// A stolen egg needs the interaction held for EggHold seconds; anything else is taken at
        /// once.
        /// </summary>
        public float HoldFor => StolenEgg ? EggHold : 0f;

        /// <summary>An egg inside somebody else's walls: to keep it is to steal it, and stealing takes a moment.</summary>
        private const float EggHold = 1f;

        private bool StolenEgg
        {
            get
            {
                // The name check is ordinal, so it is case-sensitive; an item that was dropped is
                // never counted as stolen.
                if (Dropped || itemData == null || !itemData.name.EndsWith("Egg", System.StringComparison.Ordinal)) return false;
                var me = Net.Roster.Local?.Body;
                if (me == null || !Law.Justice.IsSubject(me)) return false;
                var area = Environment.PrivateArea.At(transform.position);
                // True only when the pickup sits inside a private area that the local character
                // does not own.
                return area != null && !area.Owns(me);
            }
        }

        public void OnInteractionBegin()
        {
            if (!Interactable) return;
            // Pulling happens only offline.
            if (Net.Authority.Online) return;
            // A full pile starts no pull: with StackSize 10 and amount 10 nothing is drawn in.
            if (itemData.Stackable && amount < itemData.StackSize) StartEnslaving();
        }

        public void OnInteractionEnd()
        {
            if (!Interactable) return;
            // Frees every pulled pile, so an interaction that ends without a pickup leaves them
            // interactable again.
            StopEnslaving();
        }

        public void OnInteracted() => Interact(Net.Roster.Local?.Body, -1);
        
        public bool CanInteract(Character actor) =>
            Interactable && !IsEquipped && (actor == null || !actor.IsDown);

        public void Interact(Character actor, int option)
        {
            if (!Interactable) return;
            CharacterInventory inventory = CharacterInventory.Of(actor);
            if (inventory == null)
            {
                Debug.LogError($"[{name}] Nobody with an inventory to pick this up.", this);
                Net.Items.InteractNet.Refuse(Net.Deny.Gone);
                return;
            }
            if (itemData == null)
            {
                Debug.LogWarning($"[{name}] No itemData assigned to ItemPickup.", this);
                Net.Items.InteractNet.Refuse(Net.Deny.Gone);
                return;
            }
            // Pulled piles that reached the merge radius are absorbed, for example 3 plus 2 gives
            // 5; the rest are freed by GetRights.
            foreach (ItemPickup pull in _pulledItems)
            {
                if (!pull)
                    continue;
                if (pull._pullMaster == this && Vector2.Distance(transform.position, pull.transform.position) <= mergeRadius)
                {
                    amount += pull.Amount;
                    pull.Interactable = false;
                    Net.Items.WorldThings.Taken(pull.gameObject);
                    Destroy(pull.gameObject);
                }
                else pull.GetRights();
            }

            _pulledItems.Clear();
            // Only items that were not put down by someone are reported as taken; with no actor,
            // the character is looked for above the inventory.
            if (!Dropped) Law.Justice.Took(actor != null ? actor : inventory.GetComponentInParent<Character>(), transform.position, itemData, (int)amount);
            Audio.GameSounds.At("World/Item/Pick", transform.position, 0.9f, 6f, Audio.AudioBus.World);
            // Online, an actor that is not the locally owned mover is served here: unreached piles
            // are merged and the take is immediate, refused with NoRoom on failure.
            if (Net.Authority.Online && !(actor is PlayerMovement mover && PlayerMovement.Mine(mover)))
            {
                MergeNear();
                if (!inventory.TakeNow(this)) Net.Items.InteractNet.Refuse(Net.Deny.NoRoom);
                return;
            }
            inventory.PickUp(this);
        }

        /// <summary>Fold in the matching stacks a pull did not reach.</summary>
        private void MergeNear()
        {
            // Armour pieces and non-stackable items are never merged.
            if (itemData == null || !itemData.Stackable || GetComponentInChildren<ArmorPiece>(true) != null) return;
            // Iterates a snapshot so that changes to All while piles are destroyed cannot disturb
            // the loop.
            foreach (ItemPickup other in ItemPickup.All.ToArray())
            {
                // Only loose, interactable piles with the same data and instance, within
                // mergeRadius, are folded in.
                if (other == null || other == this || other.IsEquipped || other.ItemData != itemData
                    || other.Instance != _instance || !other.Interactable
                    || Vector2.Distance(transform.position, other.transform.position) > mergeRadius)
                    continue;
                amount += other.Amount;
                other.Interactable = false;
                Net.Items.WorldThings.Taken(other.gameObject);
                Destroy(other.gameObject);
            }
        }

        /// <summary>Attach to a holder, as equipped gear. Nothing is taken away from the inventory.</summary>
        public void Equip(Transform holder)
        {
            Initialise();
            // Stops any flight in progress before reparenting, so it does not keep moving the
            // transform after it is held.
            FlyingPart.Halt(transform);
            transform.SetParent(holder);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = _baseScale;
            SetEquipped(true);
        }

        /// <summary>Put it on the ground where the player stands.</summary>
        public void Drop(Vector3 position) => Drop(position, Vector2.zero);

        /// <summary>Whether it was put on the ground by someone rather than lying where it was placed.</summary>
        public bool Dropped { get; private set; }

        /// <summary>Lay this pickup where its wearer was, marked as dropped or not.</summary>
        public void Lay(Vector3 position, bool dropped)
        {
            Drop(position);
            // Overrides the true that Drop always sets.
            Dropped = dropped;
        }

        /// <summary>Fling it off a collapsing body into the air, and settle it at its own ground.</summary>
        public void Toss(Vector3 position, Vector2 velocity, float groundY)
        {
            Drop(position);
            ArmorPiece piece = GetComponentInChildren<ArmorPiece>(true);
            // Hard armour lands as metal; otherwise no material is given.
            FlyingPart flight = FlyingPart.Toss(transform, groundY, velocity,
                piece != null && piece.Hard ? HitMaterial.Metal : (HitMaterial?)null);
            // Armour lands with the sound of the armour, not with whatever guess the physics made.
            if (itemData != null) flight.LandSet = itemData.DropSet(piece);
        }

        public void Drop(Vector3 position, Vector2 velocity)
        {
            Initialise();
            Dropped = true;
            transform.SetParent(null);
            transform.position = position;
            // Ground sprites lie flat; other items are tilted by droppedAngle, -20 degrees by
            // default.
            transform.rotation = Quaternion.Euler(0f, 0f,
                itemData != null && itemData.HasGroundSprite ? 0f : droppedAngle);
            transform.localScale = _baseScale;
            SetEquipped(false);
            if (_sprite) _sprite.sortingOrder = droppedSortingOrder;
            // Everything above still applies to a pickup without a rigidbody; only the wake and
            // the launch velocity are skipped.
            if (!_body) return;
            Net.Items.ItemRest.Wake(_body);
            // Set after SetEquipped(false) has turned body simulation back on.
            _body.linearVelocity = velocity;
        }

        private void SetEquipped(bool equipped)
        {
            IsEquipped = equipped;
            Interactable = !equipped;
            // Touches the component's own collider as well as pickupCollider, which may be a
            // different one.
            GetComponent<Collider2D>().enabled = !equipped;
            if (_body) _body.simulated = !equipped;
            if (pickupCollider)
            {
                pickupCollider.enabled = !equipped;
                pickupCollider.isTrigger = true;
            }
            if (!equipped) transform.localScale = _baseScale;
            // Disabling the component stops FixedUpdate and fires OnDisable, removing it from All
            // while equipped.
            enabled = !equipped;
            if (equipped) Net.Items.WorldThings.Held(gameObject);
            else Net.Items.WorldThings.Loose(gameObject);
        }


        /// <summary>Set the stack size, e.g. when splitting a pile.</summary>
        public void SetAmount(uint value)
        {
            amount = value;
        }

        /// <summary>Reassign the backing data.</summary>
        public void SetData(ItemData data)
        {
            itemData = data;
        }

        /// <summary>Which record a rolled copy is, and the way it looks because of it.</summary>
        public void SetInstance(Net.Wire.InstanceId instance)
        {
            _instance = instance;
            // Without a sprite or data there is nothing to refresh; Initialise does the lookup
            // later.
            if (_sprite && itemData)
                _sprite.sprite = RP.Camp.FoodCard.GroundLook(itemData, instance) ?? itemData.GroundSprite;
        }
        
        private void StartEnslaving()
        {
            _pullMasterCertificate = true;
            int count = Physics2D.OverlapCircle(transform.position, pullRadius, ContactFilter2D.noFilter, _overlap);
            // The buffer keeps stale hits from earlier calls, so entries at or past count are
            // skipped.
            foreach (Collider2D col in _overlap)
            {
                // Skips itself, piles already pulled by another, ones with different data or
                // instance, and ones not interactable.
                if (_overlap.IndexOfItem(col) >= count || !col ||
                    !col.TryGetComponent(out ItemPickup slave) || slave == this || slave._pullMaster ||
                    !slave.ItemData.Stackable || slave.ItemData != ItemData || slave.Instance != _instance ||
                    !slave.Interactable)
                    continue;
                slave.GetEnslaved(this);
                _pulledItems.Add(slave);
            }
        }

        private void StopEnslaving()
        {
            _pullMasterCertificate = false;
            foreach (ItemPickup slave in _pulledItems)
            {
                slave.GetRights();
            }
            _pulledItems.Clear();
        }

        private void WhipSlaves()
        {
            // Drops piles destroyed since the last step before they are touched.
            _pulledItems.RemoveWhere(slave => slave == null);
            foreach (ItemPickup slave in _pulledItems)
            {
                if (!slave.TryGetComponent(out Rigidbody2D body))
                    continue;
                Vector2 delta = transform.position - body.transform.position;
                // Piles already inside the merge radius get no force: with mergeRadius 1, a pile
                // at distance 0.8 gives 0.64 < 1 and stays put.
                if (delta.sqrMagnitude < mergeRadius * mergeRadius)
                    continue;
                // Normalised, so the pull is the same strength at any distance.
                body.AddForce(delta.normalized * pullForce);
            }
        }
        
        private void GetEnslaved(ItemPickup master)
        {
            _pullMaster = master;
            // A pile being pulled cannot itself be picked up until it is freed.
            Interactable = false;
        }

        private void GetRights()
        {
            _pullMaster = null;
            Interactable = true;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.DrawWireSphere(transform.position, pullRadius);
            // The pull radius is drawn in the current colour; the merge radius is drawn in yellow.
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(transform.position, mergeRadius);
                
        }
    }
}
