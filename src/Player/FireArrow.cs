/*
 * Hangs a lit flame on an arrow and, when the Arrow raises Struck, decides whether that flame
 * starts a fire in wood, on the ground or on a body. The flame is a separate object, so each
 * LateUpdate moves it to the arrow's head, or to the spot where the arrow went in. The flame is
 * destroyed once something catches, or burns on until the _outAt deadline that Struck or a drop
 * sets and then goes out.
 */
using UnityEngine;
using WorldLight;
using Environment;

namespace Player
{
    // An arrow with a flame at its head. Where it strikes it may set wood, the ground or a body alight;
    // otherwise its flame burns on a little while and goes out.
    [RequireComponent(typeof(Arrow))]
    public class FireArrow : MonoBehaviour
    {
        [Header("Setting Alight")]
        [Tooltip("Chance it sets wood going when it goes in.")]
        [Range(0,1)] public float catchChance = 0.85f;
        [Tooltip("Chance it sets the ground going where it comes down - grass, straw.")]
        [Range(0,1)] public float groundChance = 0.5f;
        [Tooltip("Chance it sets somebody alight when it goes into them.")]
        [Range(0,1)] public float bodyChance = 0.6f;
        [Tooltip("How big the fire it starts is.")]
        [Min(0.1f)] public float fireSize = 0.5f;
        [Tooltip("Seconds the fire it starts burns where it hit, spreading as it goes.")]
        [Min(1f)] public float fireTime = 14f;

        [Header("Its Own Flame")]
        [Tooltip("How big the flame on its head is.")]
        [Min(0.1f)] public float flameSize = 0.7f;
        [Tooltip("Seconds it burns on once it is out of the air without having set anything going.")]
        [Min(0)] public float burnsOn = 5f;
        public Color lightColour = new Color(1f, 0.6f, 0.28f);
        [Min(0)] public float lightIntensity = 0.8f;
        [Min(0.1f)] public float lightRadius = 2.5f;

        Arrow _arrow;
        Environment.TorchFlame _flame;
        bool _struck;
        /// <summary>
        /// MaxValue means no time to go out has been set yet.
        /// </summary>
        float _outAt = float.MaxValue;
        // Where it stayed in, so the flame keeps to that spot on whatever it went into.
        Transform _heldOn;
        Vector2 _held;
        bool _holding;

        void Awake()
        {
            _arrow = GetComponent<Arrow>();
            _arrow.Struck += Struck;
            var flameObj = new GameObject("Arrow Flame");
            // Kept inactive while it is set up, so the flame starts with these values.
            flameObj.SetActive(false);
            flameObj.transform.position = _arrow.Head;
            _flame = flameObj.AddComponent<Environment.TorchFlame>();
            _flame.size = flameSize;
            _flame.intensity = lightIntensity;
            _flame.radius = lightRadius;
            _flame.innerRadius = 0.2f;
            _flame.lightColor = lightColour;
            flameObj.SetActive(true);
        }

        void OnDestroy()
        {
            if (_arrow != null) _arrow.Struck -= Struck;
            // The flame is not a child of the arrow, so it is destroyed along with it.
            if (_flame != null) Destroy(_flame.gameObject);
        }

        void Struck(Arrow arrow, Arrow.Strike strike)
        {
            _struck = true;
            if (_flame == null || !_flame.IsLit) return;
            if (strike.stayedIn)
            {
                _holding = true;
                _heldOn = strike.part != null ? strike.part.transform : null;
                // Kept in the part's local space so the flame follows the part as it moves; with
                // no part it is a fixed world point.
                _held = _heldOn != null ? (Vector2)_heldOn.InverseTransformPoint((Vector3)strike.surface) : strike.surface;
            }
            // Each roll is made only when the conditions before it failed, so a failed roll on
            // wood can still light the ground.
            Fire started = null;
            // Wood it stays in may catch; else the ground where it comes down; else whoever it went into, where this side runs their combat.
            if (strike.wall != null && strike.material == Core.Enums.HitMaterial.Wood && strike.stayedIn && UnityEngine.Random.value < catchChance)
                started = Fire.Start(strike.ground, strike.height, strike.wall, fireSize, fireTime);
            else if (strike.OnGround && UnityEngine.Random.value < groundChance)
                started = Fire.Start(strike.ground, 0f, null, fireSize * 0.8f, fireTime * 0.5f);
            else if (strike.part != null && strike.stayedIn && strike.part.Owner != null && UnityEngine.Random.value < bodyChance)
            {
                // Where this side does not run that body's combat, no one is set alight here, and
                // the flame only burns on.
                if (!Net.Combat.CombatNet.Runs(strike.part.Owner)) _outAt = Time.time + burnsOn;
                else
                {
                    // The body now burns, so the arrow's own flame is removed.
                    Burning.Ignite(strike.part.Owner);
                    Destroy(_flame.gameObject);
                    _flame = null;
                    return;
                }
            }
            // Whatever caught takes over from the arrow's flame.
            if (started != null) { Destroy(_flame.gameObject); _flame = null; return; }
            // When nothing caught, the flame burns on for burnsOn seconds.
            _outAt = Time.time + burnsOn;
        }

        void LateUpdate()
        {
            if (_flame == null) return;
            // An arrow found stuck before any strike was handled here loses its flame at once.
            if (!_struck && _arrow.Current == Arrow.State.Stuck) { Destroy(_flame.gameObject); _flame = null; return; }
            // A dropped arrow starts the burn-out timer if no strike has set one.
            if (_arrow.Current == Arrow.State.Dropped && _outAt == float.MaxValue) _outAt = Time.time + burnsOn;
            // Stuck, the flame keeps to where it went in; otherwise it rides at the head.
            Vector2 at = _holding && _arrow.Current == Arrow.State.Stuck
                ? (_heldOn != null ? (Vector2)_heldOn.TransformPoint((Vector3)_held) : _held)
                : _arrow.Head;
            _flame.transform.position = at;
            // While carried, the flame sits at a height of 1; otherwise it follows the arrow's
            // height, no lower than 0.05.
            _flame.restingHeight = _arrow.Current == Arrow.State.Carried ? 1f : Mathf.Max(0.05f, _arrow.Height);
            if (_flame.IsLit && Time.time >= _outAt)
            {
                _flame.PutOut();
                // The object is destroyed 3.5 seconds after PutOut, and _flame is cleared so
                // nothing here touches it again.
                Destroy(_flame.gameObject, 3.5f);
                _flame = null;
            }
        }
    }
}
