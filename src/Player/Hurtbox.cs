using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    // A region of a body that can be hurt: a trigger box on one limb or the torso, with its region and damage
    // multiplier. The box sits on its own child on the Hurtbox layer, which collides with nothing, and can
    // follow the part's sprite. All holds every enabled box for the weapon queries.
    public class Hurtbox : MonoBehaviour
    {
        public enum Region
        { Head, Torso, Arm, Leg }

        public const string LayerName = "Hurtbox";

        [Tooltip("What part of the body this is - aim assist picks the torso unless the cursor is right on another part.")]
        public Region region = Region.Torso;
        [Tooltip("Damage landing here, times the blow's.")] public float damageMultiplier = 1f;
        [Tooltip("How thick the body is front to back, around its feet. A blow or an arrow further up or down the ground than this passes it by, however it lines up on screen.")] [Min(0.01f)] public float depth = .25f;
        [Tooltip("Fit the box to the sprite on this part, and again whenever it changes - facing, a new outfit.")] public bool fitToSprite = true;
        [Tooltip("How much of the sprite the box covers. Sprites have empty edges.")] [Range(.3f, 1f)] public float fit = .8f;
        [Tooltip("The box when not fitting to the sprite, in this part's space.")] public Vector2 size = new Vector2(.3f, .3f);

        public Vector2 offset;

        public BoxCollider2D Box { get; private set; }
        public Damagable Damagable { get; private set; }
        public Character Owner { get; private set; }
        public RagdollPart Part { get; private set; }

        public SpriteRenderer Renderer { get; private set; }

        // Dead, torn off, or without a body: its ground is found under it rather than read from the body.
        public bool Fallen => (Damagable != null && Damagable.IsDead) || (Part != null && Part.IsSevered) || Owner == null;

        // The ground this box is at: the body's own, while it's standing; where a fallen part has come down.
        public float GroundY => Fallen ? FlyingPart.GroundUnder(transform, transform.position.y) : Owner.GroundY;
        // Where this region sits - a blow has somewhere to land.
        public Vector2 Center => Box != null ? (Vector2)Box.bounds.center : (Vector2)transform.position;
        private void Reset()
        {
            string n = name.ToLowerInvariant();
            // Name checks run in this order: head, then hand/arm, then foot/leg, so "HeadArm"
            // comes out as Head. Anything unmatched is Torso.
            region = n.Contains("head") ? Region.Head : n.Contains("hand") || n.Contains("arm") ? Region.Arm : n.Contains("foot") || n.Contains("leg") ? Region.Leg : Region.Torso;
            damageMultiplier = DefaultMultiplier(region);
        }
        // The default multiplier for a region.
        public static float DefaultMultiplier(Region region)
        {
            switch (region)
            {
                case Region.Head: return 1.6f;
                case Region.Arm: return .6f;
                case Region.Leg: return .6f;
                default: return 1f;
            }
        }

        void Awake()
        {
            Owner = GetComponentInParent<Character>();
            Damagable = GetComponentInParent<Damagable>(true);
            Part = GetComponent<RagdollPart>();
            Renderer = GetComponent<SpriteRenderer>();
            // The trigger is on its own child, on the Hurtbox layer.
            var child = new GameObject(LayerName) { layer = Mathf.Max(0, Layer) };
            // worldPositionStays false puts the child at the part's origin, so offset is in the
            // part's own space.
            child.transform.SetParent(transform, false);
            Box = child.AddComponent<BoxCollider2D>();
            Box.isTrigger = true;
            // These hold when not fitting, or when the part has no sprite yet.
            Box.size = size;
            Box.offset = offset;
            Fit();
        }
        /// <summary>
        /// Awake runs before the first OnEnable, so every listed box already has its collider.
        /// </summary>
        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }
        void LateUpdate()
        {
            // The box is refit only when the sprite or its flip changes, not every frame.
            if (fitToSprite && Renderer != null && (Renderer.sprite != _fitted || Renderer.flipX != _flipped)) Fit();
        }
        private Sprite _fitted;
        private bool _flipped;
        // Fits the box to the part's sprite, mirrored with it.
        private void Fit()
        {
            if (!fitToSprite || Renderer == null || Renderer.sprite == null || Box == null) return;
            _fitted = Renderer.sprite;
            _flipped = Renderer.flipX;
            var b = _fitted.bounds;
            var o = (Vector2)b.center;
            // Sprite bounds ignore flipX, so the offset is mirrored by hand about the pivot.
            if (_flipped) o.x = -o.x;
            // With fit 0.8, a 1 x 2 sprite gets a 0.8 x 1.6 box.
            Box.size = (Vector2)b.size * fit;
            Box.offset = o;
        }

        /// <summary>
        /// The layer test comes first, so colliders on other layers skip the parent search.
        /// </summary>
        public static Hurtbox Of(Collider2D collider) =>
            collider != null && collider.gameObject.layer == Layer ? collider.GetComponentInParent<Hurtbox>() : null;

        // A body's box by its object name.
        public static Hurtbox Find(Character who, string name)
        {
            if (who == null || string.IsNullOrEmpty(name)) return null;
            var boxes = who.GetComponentsInChildren<Hurtbox>(true);
            // This includes inactive children. The first exact name match wins.
            for (int i = 0; i < boxes.Length; i++) if (boxes[i].name == name) return boxes[i];
            return null;
        }

        // Whether a blow or shot at groundY is within this body's depth (plus slack).
        public bool AtDepth(float groundY, float slack = 0f) => Mathf.Abs(groundY - GroundY) <= depth + slack;

        // The gizmos' colour for each region.
        internal static Color RegionColour(Region region)
        {
            switch (region)
            {
                case Region.Head: return new Color(1, .3f, .3f);
                case Region.Arm: return new Color(1, .8f, .2f);
                case Region.Leg: return new Color(.3f, .7f, 1);
                default: return new Color(.4f, 1, .4f);
            }
        }

        // Draws the box in its region's colour and, at the body's ground, its depth.
        void OnDrawGizmosSelected()
        {
            Vector2 sz = size, off = offset;
            var r = Renderer != null ? Renderer : GetComponent<SpriteRenderer>();
            if (fitToSprite && r != null && r.sprite != null)
            {
                var b = r.sprite.bounds;
                sz = (Vector2)b.size * fit;
                off = new Vector2(r.flipX ? -b.center.x : b.center.x, b.center.y);
            }
            Color c = RegionColour(region);
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = new Color(c.r, c.g, c.b, .15f);
            Gizmos.DrawCube(off, sz);
            Gizmos.color = c;
            Gizmos.DrawWireCube(off, sz);
            Gizmos.matrix = Matrix4x4.identity;
            var body = Owner != null ? Owner : GetComponentInParent<Character>();
            if (body == null) return;
            var world = transform.TransformPoint(off);
            float w = Mathf.Abs(transform.lossyScale.x * sz.x);
            var seat = new Vector3(world.x, body.GroundY, world.z);
            Gizmos.color = new Color(c.r, c.g, c.b, .5f);
            // The depth is drawn as the span +-depth about the body's ground line.
            Gizmos.DrawWireCube(seat, new Vector3(w, depth * 2f, 0));
            Gizmos.DrawLine(seat, world);
        }

        private static int _layer = -2;
        public static int Layer
        {
            get
            {
                // -2 means the layer has not been looked up yet. A missing layer caches as -1, so
                // the error logs only once.
                if (_layer != -2) return _layer;
                _layer = LayerMask.NameToLayer(LayerName);
                // Collision is switched off against all 32 layers, this one included. The boxes
                // are found only by queries.
                if (_layer < 0) Debug.LogError("No \"" + LayerName + "\" layer - add one in Tags and Layers.");
                else for (int i = 0; i < 32; i++) Physics2D.IgnoreLayerCollision(_layer, i, true);
                return _layer;
            }
        }
        // Every enabled box.
        public static readonly List<Hurtbox> All = new List<Hurtbox>();

        /// <summary>
        /// A missing layer gives mask 0, which matches nothing. useTriggers is needed because every
        /// box is a trigger.
        /// </summary>
        public static ContactFilter2D Filter => new ContactFilter2D { useLayerMask = true, layerMask = Layer >= 0 ? 1 << Layer : 0, useTriggers = true };
    }
}
