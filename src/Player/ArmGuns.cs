using Core;
using static Core.Enums;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A droid's two gun arms: the hands (the ProceduralHands pair) are held out to either side
    /// of the aim, and shots come from the muzzle of each arm in turn, barrel by barrel. An arm
    /// that fired is kicked back and settles forward again. Optionally the hands show their own
    /// picture instead of the body sheet's hand cells.
    /// </summary>
    [DefaultExecutionOrder(120)]
    public sealed class ArmGuns : MonoBehaviour
    {
        [Tooltip("How far each arm is held to the side of the aim, world units.")] public float spread = 0.25f;
        [Tooltip("How far out along the aim an arm's muzzle is, from the body's middle, world units.")] public float reach = 0.5f;
        [Tooltip("How high over the feet the arms are held, world units.")] public float raise = 0.55f;
        [Tooltip("How far an arm is driven back by its own shot, world units.")] public float kick = 0.14f;
        [Tooltip("How fast a driven-back arm comes forward again: the share of the way left covered each second.")] public float settle = 10f;
        [Tooltip("How long the forearm's picture is, world units: it is held with its far end at the muzzle.")] public float length = 0.3f;
        [Tooltip("How many barrels each arm has, side by side: a destroyer droid's twin blasters have two. They fire one after another, arm by arm.")] public int barrels = 1;
        [Tooltip("How far apart an arm's barrels are, world units.")] public float barrelGap = 0.1f;
        [Tooltip("The hands are the forearms: held out along the aim. Off for a body whose arms are in its own picture.")] public bool hands = true;
        [Tooltip("The arms' own picture instead of the body sheet's hand cells (muzzle end at the bottom): a gun too big for a hand's cell.")] public Sprite picture;

        // Scale on the vertical part of the arm offsets.
        private const float Lying = 0.45f;

        private readonly float[] _back = new float[2];
        private Character _body;
        private ProceduralHands _held;
        private SpriteRenderer _right;
        private SpriteRenderer _left;
        // The next shot: the arms alternate, and each arm steps to its next barrel after both have fired.
        private int _next;
        /// <summary>
        /// With two barrels, shots go arm 0 barrel 0, arm 1 barrel 0, arm 0 barrel 1, arm 1 barrel
        /// 1, then wrap.
        /// </summary>
        private int Arm => _next % 2;
        /// <summary>
        /// Max(1, …) keeps a barrel count of zero or less from dividing by zero.
        /// </summary>
        private int Barrel => (_next / 2) % Mathf.Max(1, barrels);

        private void Awake()
        {
            _body = GetComponent<Character>();
            _held = GetComponentInChildren<ProceduralHands>(true);
        }

        /// <summary>
        /// Where the next shot comes from: the muzzle of the arm and barrel whose turn it is.
        /// Without enabled gun arms, the gun's own point.
        /// </summary>
        public static Vector2 Muzzle(Character body, Vector2 gunsOwn)
        {
            if (body == null || !body || !body.TryGetComponent<ArmGuns>(out var arms) || !arms.enabled)
            {
                return gunsOwn;
            }

            // Shots leave from the resting muzzle, not from where the kicked-back arm is drawn.
            return arms.MuzzleOf(arms.Arm, 0f, arms.Barrel);
        }

        /// <summary>
        /// A shot was fired: the arm that fired it is kicked back, and the turn moves on.
        /// </summary>
        public static void Fired(Character body)
        {
            if (body == null || !body || !body.TryGetComponent<ArmGuns>(out var arms) || !arms.enabled)
            {
                return;
            }

            // A new shot resets the arm to the full kick rather than adding to what is left.
            arms._back[arms.Arm] = arms.kick;
            // Wrapping keeps _next within 0 to 2 × barrels - 1.
            arms._next = (arms._next + 1) % (2 * Mathf.Max(1, arms.barrels));
        }

        private Vector2 Aim()
        {
            var toward = _body.AimPoint - Middle();
            // An aim point within 0.01 units of the middle gives no usable direction, so the
            // facing is used.
            return toward.sqrMagnitude > 1e-4f ? toward.normalized : _body.FacingVector;
        }

        private Vector2 Middle()
        {
            return (Vector2)transform.position + Vector2.up * (raise * Mathf.Abs(transform.lossyScale.y));
        }

        /// <summary>
        /// An arm's muzzle: out to its side of the aim and forward along it, less
        /// <paramref name="pulled"/>. A barrel shifts it sideways among the arm's barrels.
        /// </summary>
        private Vector2 MuzzleOf(int arm, float pulled = 0f, int barrel = -1)
        {
            var aim = Aim();
            // Arm 0 goes to the left of the aim and arm 1 to the right: aiming along +x puts arm 0
            // at +y.
            var across = new Vector2(-aim.y, aim.x) * (arm == 0 ? 1f : -1f);
            var along = aim * (reach - pulled);
            // Vertical offsets shrink to 0.45, so aiming straight up with reach 0.5 puts the
            // muzzle 0.225 above the middle.
            across.y *= Lying;
            along.y *= Lying;
            // With two barrels 0.1 apart and spread 0.25, the barrels sit at 0.2 and 0.3. Hand
            // placement passes no barrel and uses spread alone.
            float offset = spread + (barrel < 0 || barrels < 2 ? 0f : (barrel - (barrels - 1) * 0.5f) * barrelGap);
            float up = Mathf.Abs(transform.lossyScale.y);
            return Middle() + (across * offset + along) * up;
        }

        private void LateUpdate()
        {
            // The decay is frame-rate independent. At settle 10, 0.1 s leaves e^-1 of the kick, so
            // 0.14 becomes about 0.052.
            float settle = Mathf.Exp(-this.settle * Time.deltaTime);
            // Kick decays even on frames when the hands are not placed.
            _back[0] *= settle;
            _back[1] *= settle;

            if (!hands || _held == null || _body == null || !_body.IsAlive || Headless.Active)
            {
                return;
            }

            var aim = Aim();
            // The +90° turns the picture's bottom, its muzzle end, to point along the aim.
            var turned = Quaternion.Euler(0f, 0f, Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg + 90f);
            Place(_held.rightHand, 0, turned);
            Place(_held.leftHand, 1, turned);

            if (picture == null)
            {
                return;
            }

            if (_right == null && _held.rightHand != null)
            {
                _right = _held.rightHand.GetComponent<SpriteRenderer>();
            }

            if (_left == null && _held.leftHand != null)
            {
                _left = _held.leftHand.GetComponent<SpriteRenderer>();
            }

            // The picture is reapplied whenever something else puts another sprite on a hand.
            if (_right != null && _right.sprite != picture)
            {
                _right.sprite = picture;
            }

            if (_left != null && _left.sprite != picture)
            {
                _left.sprite = picture;
            }
        }

        /// <summary>
        /// One forearm: held out along the aim with its far end at the muzzle, pulled back by
        /// <paramref name="arm"/>'s current kick. The hand keeps its own depth.
        /// </summary>
        private void Place(Transform hand, int arm, Quaternion turned)
        {
            if (hand == null)
            {
                return;
            }

            // The hand sits at the forearm's middle, half a length back from the muzzle. With
            // reach 0.5, length 0.3 and no kick, that is 0.35 along the aim.
            var at = MuzzleOf(arm, _back[arm] + length * 0.5f);
            hand.SetPositionAndRotation(new Vector3(at.x, at.y, hand.position.z), turned);
        }
    }
}
