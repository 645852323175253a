using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Builds the roll out of the character's own sprite parts, so it reads as a character doing a roll rather
    /// than a flat special-move clip.
    ///
    /// Nothing here touches the root, the collider or the animator, so dodging, hits and animation events all
    /// keep their real position. Everything is undone at the start of the next Update.
    ///
    /// It spins about the body (the torso), and the feet are drawn in toward it when they are tucked up - so
    /// roll the torso, not the whole character, or the feet are left trailing. For a humanoid that is the hips
    /// or the spine.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public class ProceduralRoll : MonoBehaviour
    {
        [Header("Spin")]
        [Tooltip("Full turns over one roll. Keep it whole or the body ends up on its side.")]
        public float spins = 1f;

        [Tooltip("How the spin is spread over the roll - ease in and out reads as a push-off and a landing.")]
        public AnimationCurve spinCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [Header("Tuck")]
        [Tooltip("How tucked the body is over the roll. 0 = standing, 1 = balled up. Should start and end at 0.")]
        public AnimationCurve tuckCurve = new AnimationCurve(
            new Keyframe(0f, 0f),
            new Keyframe(0.3f, 1f),
            new Keyframe(0.7f, 1f),
            new Keyframe(1f, 0f));

        [Tooltip("How far the torso drops toward the ground when fully tucked.")]
        public float crouch = 0.15f;

        [Header("Head")]
        [Tooltip("Degrees the head tips into a sideways roll when fully tucked.")]
        public float headTilt = 35f;

        [Tooltip("How far the head pulls down into the shoulders when fully tucked.")]
        public float headTuck = 0.08f;

        [Header("Feet")]
        [Tooltip("Where each foot sits relative to the torso pivot when fully tucked (right foot; the left mirrors X).")]
        public Vector2 footTuckOffset = new Vector2(0.08f, -0.18f);

        [Header("Up / Down Tumble")]
        [Tooltip("Thinnest a sprite gets when it is side-on to the camera. 1 = no squash at all, 0 = paper.")]
        [Range(0f, 1f)] public float minSquash = 0.45f;

        [Tooltip("How far a part must swing toward or away from the camera before it re-sorts in front of or behind the rest.")]
        public float sortDepth = 0.04f;

        [Tooltip("Sorting order steps added to a part swung toward the camera (and taken off one swung away).")]
        public int sortStep = 2;

        [Header("Landing")]
        [Tooltip("How hard the body parts lurch forward when the roll ends. 0 = off.")]
        public float landingImpulse = 0.6f;

        [Header("References")]
        public Character player;

        [Tooltip("The torso - the roll spins around its pivot. Defaults to this transform.")]
        public Transform body;

        public Transform head;
        public Transform leftFoot;
        public Transform rightFoot;

        /// <summary>0 standing .. 1 fully tucked, for other visuals (the ball sprite) to read.</summary>
        public float Tuck { get; private set; }

        /// <summary>The current spin angle, in degrees.</summary>
        public float Angle { get; private set; }

        /// <summary>True when the roll is pitching forward/back over the camera.</summary>
        public bool IsTumble { get; private set; }

        float _appliedCrouch;
        float _appliedHeadTuck;
        bool _posed;
        bool _showingBack;
        Quaternion _appliedBodyRotation = Quaternion.identity;
        Quaternion _appliedHeadRotation = Quaternion.identity;

        SpriteRenderer[] _sprites;
        BodyPartSway[] _parts;
        DirectionFlipper[] _flippers;

        void Awake()
        {
            if (player == null)
                player = GetComponentInParent<Character>();
            if (body == null)
                body = transform;

            // This falls back to this transform when there is no Character.
            Transform part = player != null ? player.transform : transform;
            // Inactive parts are included here, while CollectSprites takes active sprites only.
            _parts = part.GetComponentsInChildren<BodyPartSway>(true);
            _flippers = part.GetComponentsInChildren<DirectionFlipper>(true);
        }

        void OnEnable()
        {
            if (player != null)
            {
                player.RollStarted += OnRollStarted;
                player.RollEnded += OnLanded;
            }
        }

        void OnDisable()
        {
            if (player != null)
            {
                player.RollStarted -= OnRollStarted;
                player.RollEnded -= OnLanded;
            }
            // Disabling the component leaves the parts unposed and the flippers facing front.
            Undo();
            ShowFront();
            Tuck = 0f;
            Angle = 0f;
        }

        void ShowFront()
        {
            // Flippers are cleared only when this component set their override, so other code that
            // overrides them is left alone.
            if (!_showingBack)
                return;
            _showingBack = false;
            foreach (DirectionFlipper flip in _flippers)
                if (flip != null)
                    flip.ClearOverride();
        }

        void Update()
        {
            // Undo runs before anything else, so each frame starts from the transforms the
            // animator and other scripts left, and the roll's offsets never build up from frame to
            // frame.
            Undo();
            if (player == null || !player.IsRolling)
            {
                Tuck = 0f;
                Angle = 0f;
                ShowFront();
                return;
            }

            float t = player.RollProgress;
            Tuck = Mathf.Clamp01(tuckCurve.Evaluate(t));
            Angle = 360f * spins * spinCurve.Evaluate(t);

            // While tumbling up or down, the half of the spin past side-on shows the character's back.
            Vector2 dir = player.RollDirection;
            // A tie counts as sideways. A diagonal like (1, 1), or a zero direction, spins in the
            // plane.
            IsTumble = Mathf.Abs(dir.y) > Mathf.Abs(dir.x);

            // Cos is below zero between 90 and 270 degrees of spin, which is the back half of the
            // turn.
            bool back = IsTumble && Mathf.Cos(Angle * Mathf.Deg2Rad) < 0f;
            if (back != _showingBack)
            {
                _showingBack = back;
                Core.Enums.Dir forced = dir.y < 0f ? Core.Enums.Dir.Down : Core.Enums.Dir.Up;
                foreach (DirectionFlipper flip in _flippers)
                {
                    if (flip == null)
                        continue;
                    if (back) flip.SetOverride(forced);
                    else flip.ClearOverride();
                }
            }
        }

        void LateUpdate()
        {
            // When the character is standing and not spinning, nothing is applied, so the next
            // Undo has nothing to take back.
            if (Angle == 0f && Tuck == 0f)
                return;

            // This flag tells the next Undo that there is a rotation and offsets to take back.
            _posed = true;

            _appliedCrouch = crouch * Tuck;
            body.localPosition += Vector3.down * _appliedCrouch;

            if (head != null)
            {
                _appliedHeadTuck = headTuck * Tuck;
                head.localPosition += Vector3.down * _appliedHeadTuck;
            }

            if (IsTumble)
                Tumble();
            else
                Spin();
        }

        void Spin()
        {
            // Rolling left spins counter-clockwise, rolling right clockwise.
            float direction = player.RollDirection.x < 0f ? 1f : -1f;

            Quaternion spin = Quaternion.Euler(0f, 0f, direction * Angle);
            _appliedBodyRotation = spin;
            // The spin is multiplied in front of the animated rotation. Undo takes it back with
            // the inverse in that same position, so both sides have to keep this order.
            body.localRotation = spin * body.localRotation;

            if (head != null)
            {
                _appliedHeadRotation = Quaternion.Euler(0f, 0f, direction * headTilt * Tuck);
                head.localRotation = _appliedHeadRotation * head.localRotation;
            }

            // The pivot is read after the body has rotated. A transform's own rotation does not
            // move its position.
            Vector2 pivot = body.position;
            TuckFoot(rightFoot, pivot, footTuckOffset, spin);
            TuckFoot(leftFoot, pivot, new Vector2(-footTuckOffset.x, footTuckOffset.y), spin);
        }

        /// <summary>Pulls a foot in toward the torso pivot at the tuck's radius.</summary>
        void TuckFoot(Transform foot, Vector2 pivot, Vector2 tuckOffset, Quaternion spin)
        {
            if (foot == null)
                return;
            Vector2 arm = (Vector2)foot.position - pivot;
            // At Tuck 0 the foot keeps its current offset, and at Tuck 1 it sits exactly at
            // tuckOffset. That offset is then turned with the body. For example, (0.08, -0.18)
            // turned 90 degrees counter-clockwise becomes (0.18, 0.08).
            arm = Vector2.Lerp(arm, tuckOffset, Tuck);
            Vector3 rotated = spin * (Vector3)arm;
            foot.position = new Vector3(pivot.x + rotated.x, pivot.y + rotated.y, foot.position.z);
            // This replaces the foot's own world rotation instead of adding to it.
            foot.rotation = spin;
        }

        /// <summary>State held between the undo and the redo of one tumble frame.</summary>
        struct PartState
        {
            public Transform Transform;
            public SpriteRenderer Sprite;
            public Vector3 LocalPosition;
            public Vector3 LocalScale;
            public int SortingOrder;
            public float LossyY;
        }

        readonly List<PartState> _tumbled = new List<PartState>();

        void Tumble()
        {
            // Angle runs 0..360 over the roll, so cos goes +1, -1, +1 and sin decides which parts swing
            // toward the camera.
            float direction = player.RollDirection.y < 0f ? 1f : -1f;
            float angle = Angle * Mathf.Deg2Rad;
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            Vector2 pivot = body.position;

            // The feet are drawn in under the torso without being rotated.
            PlaceFootFlat(rightFoot, pivot, footTuckOffset);
            PlaceFootFlat(leftFoot, pivot, new Vector2(-footTuckOffset.x, footTuckOffset.y));

            if (_sprites == null)
                _sprites = CollectSprites();

            // Every part is recorded before any is changed. Moving or scaling a parent also moves
            // and rescales its children, so LossyY has to be read while the whole body is still
            // unsquashed.
            _tumbled.Clear();
            foreach (SpriteRenderer sprite in _sprites)
            {
                if (sprite == null)
                    continue;
                Transform part = sprite.transform;
                _tumbled.Add(new PartState
                {
                    Transform = part,
                    Sprite = sprite,
                    LocalPosition = part.localPosition,
                    LocalScale = part.localScale,
                    SortingOrder = sprite.sortingOrder,
                    LossyY = part.lossyScale.y
                });
            }

            // Never thinner than minSquash; the sign turns the parts over once they are past side-on.
            float squashed = Mathf.Max(Mathf.Abs(cos), minSquash) * (cos < 0f ? -1f : 1f);

            foreach (PartState state in _tumbled)
            {
                Transform part = state.Transform;
                SpriteRenderer sprite = state.Sprite;

                float dy = part.position.y - pivot.y;

                // Positive depth means the part has swung toward the camera.
                float depth = direction * dy * sin;

                // Squash the part's height about the torso pivot.
                part.position = new Vector3(part.position.x, pivot.y + dy * cos, part.position.z);

                // World-space scale, compensated for the parent: a child's lossyScale is its parent's scale
                // times its own, so the parent has to come back out or the whole body squashes twice over.
                float parentY = part.parent != null ? part.parent.lossyScale.y : 1f;
                Vector3 scale = part.localScale;
                // This guards against dividing by a zero parent scale. In that case the part's
                // local scale is squashed instead.
                scale.y = Mathf.Abs(parentY) > 0.0001f
                    ? state.LossyY * squashed / parentY
                    : state.LocalScale.y * squashed;
                part.localScale = scale;

                // Overlap decides what shows: the body that is swung toward the camera comes in front.
                if (depth > sortDepth)
                    sprite.sortingOrder = state.SortingOrder + sortStep;
                else if (depth < -sortDepth)
                    sprite.sortingOrder = state.SortingOrder - sortStep;
            }
        }

        /// <summary>Pulls a foot in toward the torso pivot at the tuck's radius, without rotating it.</summary>
        void PlaceFootFlat(Transform foot, Vector2 pivot, Vector2 tuckOffset)
        {
            if (foot == null)
                return;
            Vector2 arm = Vector2.Lerp((Vector2)foot.position - pivot, tuckOffset, Tuck);
            foot.position = new Vector3(pivot.x + arm.x, pivot.y + arm.y, foot.position.z);
        }

        /// <summary>The character's active sprites.</summary>
        SpriteRenderer[] CollectSprites()
        {
            Transform part = player != null ? player.transform : transform;
            // The result is cached until the next RollStarted clears it.
            return part.GetComponentsInChildren<SpriteRenderer>(false);
        }

        void Undo()
        {
            for (int i = _tumbled.Count - 1; i >= 0; i--)
            {
                PartState state = _tumbled[i];
                if (state.Transform == null)
                    continue;
                state.Transform.localPosition = state.LocalPosition;
                state.Transform.localScale = state.LocalScale;
                if (state.Sprite != null)
                    state.Sprite.sortingOrder = state.SortingOrder;
            }
            _tumbled.Clear();

            // The spin and crouch are taken back only on frames where LateUpdate applied them.
            if (!_posed)
                return;
            _posed = false;

            if (body != null)
            {
                // In tumble frames _appliedBodyRotation stays at identity, so this step changes
                // nothing there and only the crouch comes back off.
                body.localRotation = Quaternion.Inverse(_appliedBodyRotation) * body.localRotation;
                // Subtracting down raises the part by exactly the amount LateUpdate lowered it.
                body.localPosition -= Vector3.down * _appliedCrouch;
            }
            if (head != null)
            {
                head.localRotation = Quaternion.Inverse(_appliedHeadRotation) * head.localRotation;
                head.localPosition -= Vector3.down * _appliedHeadTuck;
            }
            _appliedBodyRotation = Quaternion.identity;
            _appliedHeadRotation = Quaternion.identity;
            _appliedCrouch = 0f;
            _appliedHeadTuck = 0f;
        }

        void OnRollStarted()
        {
            // The sprites may have changed since the last roll, so they are collected again.
            _sprites = null;
        }

        void OnLanded()
        {
            if (landingImpulse <= 0f || _parts == null)
                return;
            // The push is opposite to the roll direction.
            Vector2 push = -player.RollDirection;
            foreach (BodyPartSway part in _parts)
                if (part != null)
                    part.AddImpulse(push, landingImpulse);
        }
    }
}
