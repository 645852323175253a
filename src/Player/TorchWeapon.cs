using UnityEngine;
using Core;
using static Core.Enums;
using Environment;
using Player;

namespace Player
{
    /// <summary>
    /// A torch in the hand. It is posed by its own hold - a hand offset and a stick angle - eased between
    /// a lit hold and an unlit carried hold, and mirrored to the way the body is drawn. It is never swung
    /// and cannot guard; a press lights it or puts it out.
    /// <para/>
    /// The flame is a <see cref="TorchFlame"/> below it, made by <see cref="Build"/> when there is none.
    /// </summary>
    public class TorchWeapon : ProceduralWeapon
    {
        /// <summary>It is not a weapon.</summary>
        public override bool IsWeapon => false;
        /// <summary>It does not turn the body by a swing axis of its own.</summary>
        protected override bool TurnsBody => false;
        /// <summary>It handles the secondary press itself.</summary>
        public override bool HandlesSecondary => true;

        /// <summary>The stick's sprite - empty draws a plain wooden one in code.</summary>
        [Tooltip("The stick. Empty = a plain wooden one drawn in code.")]
        public Sprite stickSprite;

        /// <summary>Held in the left hand when it is in the off hand, or when the body is drawn facing left.</summary>
        public override bool HeldInLeftHand => InOffHand || FacingSide < 0;

        /// <summary>Which side it is held on: -1 when the body is drawn facing left, or when it is in the off
        /// hand and the body is not facing right; otherwise 1.</summary>
        private int FacingSide => !player
            ? 1
            : player.DrawnDirection == Dir.Left ? -1
            : InOffHand && player.DrawnDirection != Dir.Right ? -1
            : 1;

        /// <summary>The flame at the top of the stick.</summary>
        public TorchFlame Flame { get; private set; }

        // ---- The pose ----
        // A torch is never swung, only carried: the hand and the stick ease between a raised hold while
        // it is lit and a lower hold at the side while it is not, with one shape for the body facing
        // across and one for facing toward or away, mirrored to the side it is held on.

        /// <summary>How far off upright it leans forward while it is lit.</summary>
        [Tooltip("Degrees the stick leans off upright toward where the body faces.")]
        public float lean = 12f;

        /// <summary>Where the hand holds it while it is lit, from the shoulder - one for the body facing
        /// across (mirrored facing left), one for facing toward or away.</summary>
        [Header("Held Lit")]
        [Tooltip("Where the hand holds it from the shoulder, facing right - mirrored facing left.")]
        public Vector2 heldSide = new Vector2(0.2f, 0.06f);
        [Tooltip("Where the hand holds it from the shoulder, facing toward or away from the camera.")]
        public Vector2 heldFront = new Vector2(0.2f, 0.02f);
        /// <summary>Where the hand carries it while it is put out - lower, at the side - given in the same
        /// two shapes as the lit hold.</summary>
        [Header("Carried Out")]
        [Tooltip("Where the hand carries it put out, facing right - lower, at the side.")]
        public Vector2 carriedSide = new Vector2(0.14f, -0.1f);
        [Tooltip("Where the hand carries it put out, facing toward or away from the camera.")]
        public Vector2 carriedFront = new Vector2(0.17f, -0.1f);
        /// <summary>How far off upright it is slanted while it is put out - halved when the body faces
        /// toward or away.</summary>
        [Tooltip("Degrees off upright the stick is slanted forward while it is out, like a stick carried at the side.")]
        public float carriedSlant = 50f;

        /// <summary>How quickly the hand and the stick ease into a new pose - turning round, lighting it,
        /// putting it out.</summary>
        [Header("Moving")]
        [Tooltip("How quickly the hand and the stick ease into a new pose - turning round, lighting it, putting it out.")]
        public float poseSpeed = 12f;

        /// <summary>How high up the stick the flame is placed when it is made.</summary>
        [Tooltip("Where the flame sits, up the stick from the grip.")]
        public float flameAt = 0.42f;

        /// <summary>How quickly the flame is raised when lit and lowered when put out.</summary>
        [Tooltip("How fast it is raised when lit and lowered when put out.")]
        public float raiseSpeed = 5f;

        // 0..1 between carried put out and held up lit. It eases rather than snapping, and starts
        // raised.
        private float _raise = 1f;
        /// <summary>
        /// 90 is upright. With the default slants the pose keeps it between 40 and 140.
        /// </summary>
        private float _angle = 90f;
        private Vector2 _hand;
        /// <summary>
        /// Until the first step, the pose snaps to its target instead of easing.
        /// </summary>
        private bool _posedOnce;

        /// <summary>
        /// Frame stamps: several getters call StepPose and several paths call Toggle in a frame,
        /// and these keep each to once.
        /// </summary>
        private int _posedFrame = -1;
        private int _toggledFrame = -1;

        private WeaponPickup _pickup;
        /// <summary>
        /// Set once the torch has been out unsheathed, and never cleared.
        /// </summary>
        private bool _heldOut;

        /// <summary>Steps the pose once a frame, whichever member asks for it first.</summary>
        private void StepPose()
        {
            if (_posedFrame == Time.frameCount) return;
            // The first step moves nothing, and the pose is set straight to its target below.
            float delta = _posedOnce ? Time.deltaTime : 0f;
            _posedFrame = Time.frameCount;

            if (Flame != null) _raise = Mathf.MoveTowards(_raise, Flame.IsLit ? 1f : 0f, raiseSpeed * delta);

            // The way the body is drawn: across (left or right) or toward/away, and which side it is on.
            Dir drawn = player ? player.DrawnDirection : Dir.Down;
            bool across = drawn == Dir.Left || drawn == Dir.Right;
            // -1 when facing left, or when in the off hand facing toward or away. In the off hand
            // facing right it stays 1.
            int into = drawn == Dir.Left || (InOffHand && !across) ? -1 : 1;
            // Where the hand holds it, between the carried and the lit hold, mirrored to its side.
            Vector2 whichWay = across ? Vector2.Lerp(carriedSide, heldSide, _raise) : Vector2.Lerp(carriedFront, heldFront, _raise);
            whichWay.x *= into;
            // How far off upright the stick is slanted, halved when the body faces toward or away.
            float slant = across ? Mathf.Lerp(carriedSlant, lean, _raise) : Mathf.Lerp(carriedSlant * 0.5f, lean * 0.5f, _raise);
            // Facing right and lit this gives 90 - 12 = 78, and facing left 102. Carried across it
            // is 40 or 140, carried toward or away 65 or 115.
            float size = 90f - slant * into;

            if (!_posedOnce)
            {
                _hand = whichWay;
                _angle = size;
                _posedOnce = true;
                return;
            }
            float amount = Smooth.Factor(poseSpeed, delta);
            _hand = Vector2.Lerp(_hand, whichWay, amount);
            // The angles stay well away from a wrap, so a plain LerpAngle is all it needs.
            _angle = Mathf.LerpAngle(_angle, size, amount);
        }

        protected override Vector2 PosedPosition
        {
            get
            {
                StepPose();
                // The hand offset is added in world units, neither turned nor scaled with the
                // pivot.
                return (Vector2)pivot.position + _hand;
            }
        }

        /// <summary>It is drawn BEHIND the body when the body faces AWAY from the camera.</summary>
        protected override bool DrawnBehind(Vector2 handDirection) => player && player.DrawnDirection == Dir.Up;

        /// <summary>The stick is turned to the pose's angle, never swung.</summary>
        protected override float BladeTarget
        {
            // DeltaAngle gives the shortest signed turn, within -180..180, from the current angle
            // to the pose.
            get { StepPose(); return Mirror * Mathf.DeltaAngle(WeaponAngle, _angle); }
        }

        /// <summary>Aims the way the body faces rather than where the player aims.</summary>
        protected override float AimAngle()
        {
            if (!player) return base.AimAngle();
            Vector2 facing = player.FacingVector;
            return Mathf.Atan2(facing.y, facing.x) * Mathf.Rad2Deg;
        }

        /// <summary>For the player, a press draws it when sheathed and otherwise lights or puts it out; for
        /// anyone else the secondary press does so while it is in the main hand. It never reads attack
        /// input itself.</summary>
        protected override bool ReadsInputThisFrame
        {
            get
            {
                if (player is PlayerMovement)
                {
                    // A press while sheathed only draws it. Lighting takes a later press.
                    if (IsSheathed) { if (Pressed) Draw(false); return false; }
                    KeepDrawn();
                    if (Flame != null && Pressed) Toggle();
                    return false;
                }
                KeepDrawn();
                // In the off hand it ignores the secondary press.
                if (Flame != null && player && !InOffHand && player.SecondaryPressed) Toggle();
                // Always false, so no attack input is ever read from it.
                return false;
            }
        }

        /// <summary>Lights it or puts it out, whichever it is - once a frame, whichever path a second
        /// hand's press travels by.</summary>
        private void Toggle()
        {
            // Without this, two paths toggling in one frame would light it and then put it
            // straight out.
            if (_toggledFrame == Time.frameCount) return;
            _toggledFrame = Time.frameCount;
            if (Flame.IsLit) Flame.PutOut();
            else Flame.TryLight();
        }

        /// <summary>Stowed before it was ever held out, the flame is set unlit.</summary>
        protected override void OnStowed() { if (!_heldOut && Flame != null) Flame.SetLit(false); }

        /// <summary>Any real drawing of it out on screen counts as being held, sheathed or not - see
        /// <see cref="_heldOut"/>.</summary>
        protected override void StepHand(float dt)
        {
            base.StepHand(dt);
            // Stays true once drawn. Only a torch stowed before this point is forced unlit in
            // OnStowed.
            if (!IsSheathed) _heldOut = true;
            // A lit torch that is sheathed while equipped goes out.
            if (Flame != null && Flame.IsLit && IsSheathed
                && _pickup != null && _pickup.IsEquipped) Flame.PutOut();
        }

        /// <summary>Lighting a torch uses no stamina and swings nothing - that is toggling it. What happens
        /// to one struck at is in <see cref="ReadsInputThisFrame"/>, where it is done.</summary>
        protected override void HandleAttackInput(float dt) { }
        protected override void BeginAttack() { }

        // ---- Setup ----

        protected override void Awake()
        {
            // Build comes first so that a flame it makes is found below. The code-drawn stick is
            // made only while playing.
            Build(Application.isPlaying);
            Flame = GetComponentInChildren<TorchFlame>(true);
            _pickup = GetComponent<WeaponPickup>();
            // The raise is set after base.Awake so the pose starts at the flame's state.
            base.Awake();
            // Start the pose at the flame's state rather than easing into it.
            if (Flame != null) _raise = Flame.IsLit ? 1.0f : 0.0f;
        }

        /// <summary>The torch's defaults when the component is added or reset in the editor.</summary>
        private void Reset()
        {
            weaponType = WeaponType.Torch;
            canGuard = false;
            staminaCost = 0f;
            restRadius = 0.3f;
            // No stick texture is drawn here, but an assigned stickSprite is still used.
            Build(false);
            // StepHand reads this pickup to know whether the torch is equipped.
            if (GetComponent<WeaponPickup>() == null) gameObject.AddComponent<WeaponPickup>();
        }

        /// <summary>Makes what is missing - the stick's renderer and sprite, the grip and the flame.</summary>
        private void Build(bool drawStick)
        {
            // The stick is drawn pointing straight up.
            spriteBladeAngle = 90f;

            // A torch is worked by lighting and extinguishing, not by swinging; it cannot be used to guard.
            canGuard = false;

            if (weaponSprite == null)
            {
                var go = new GameObject("Stick");
                go.transform.SetParent(transform, false);
                weaponSprite = go.AddComponent<SpriteRenderer>();
            }
            // | binds tighter than &&, so an empty sprite is filled only when a stick sprite is
            // set or drawing is allowed.
            if (weaponSprite.sprite == null && stickSprite != null | drawStick)
                weaponSprite.sprite = stickSprite != null ? stickSprite : DrawStick();

            if (mainGrip == null) { mainGrip = new GameObject("Main").transform; mainGrip.SetParent(transform, false); }

            // Inactive children count, so a disabled flame is not doubled.
            if (GetComponentInChildren<TorchFlame>(true) == null)
            {
                var flameGo = new GameObject("Flame");
                flameGo.transform.SetParent(transform, false);
                // flameAt is read only here. Changing it later does not move a flame that already
                // exists.
                flameGo.transform.localPosition = new Vector3(0, flameAt, 0);
                flameGo.AddComponent<TorchFlame>();
            }
        }

        /// <summary>A small wooden stick with a rag at the top, drawn in code.</summary>
        private static Sprite DrawStick()
        {
            // Rows 16-17 are the dark rag top and 13-15 a checkered rag. Rows 0-12 are the stick,
            // with a lighter middle column.
            int w = 3, h = 18;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "Torch Stick" };
            var dark = new Color(0.33f, 0.2f, 0.11f);
            var light = new Color(0.5f, 0.32f, 0.17f);
            var rag = new Color(0.27f, 0.2f, 0.13f);
            var ragDark = new Color(0.12f, 0.09f, 0.07f);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c;
                    if (y >= h - 2) c = ragDark; // the rag, at the top
                    else if (y >= h - 5) c = ((x + y) % 2 == 0) ? rag : rag * 0.8f;
                    else c = x == 1 ? light : dark;
                    // rag * 0.8 scales alpha too, so alpha is set back to opaque.
                    c.a = 1;
                    t.SetPixel(x, y, c);
                }
            // 18 px at 32 per unit is 0.5625 units tall. With the pivot 5 px up, the top is 13/32,
            // about 0.41, above the origin, just below the default flameAt of 0.42.
            t.Apply();
            // Centred near the bottom of the stick, at 32 px per unit.
            return Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 5 / (float)h), 32f);
        }
    }
}
