using System;
using Core;
using Firearms;
using Player;
using UnityEngine;

namespace Camera
{
    /// <summary>
    /// The world's camera. The one last enabled is <see cref="Active"/>;
    /// on disable it lets go.
    /// Two facilities: position (follow target / secondary target, optional mouse
    /// lean) and zoom/aim (multiplier-based FOV, smoothed).
    /// </summary>
    public class CameraMovement : MonoBehaviour
    {
        /// <summary>The camera in charge - whichever was enabled last.</summary>
        public static CameraMovement Active { get; private set; }

        /// <summary>The unity camera, for pixel mapping and raycasts.</summary>
        public UnityEngine.Camera View => _camera;

        /// <summary>The zoom set by <see cref="SetZoom"/>.</summary>
        public float Zoom => _zoom;

        /// <summary>The view size the multiplier and zoom work from.</summary>
        public float BaseSize => baseFOV;

        /// <summary>Whether the camera is held still.</summary>
        public bool Held => _hold;

        public Transform target;
        public Transform secondaryTarget;
        public float secondaryTargetInfluence;

        public float smoothSpeed = 5f;

        [Tooltip("How far the camera leans toward the mouse cursor. 0 = plain follow.")]
        [Range(0f, 1f)]
        public float mouseInfluence = 0.3f;

        /// <summary>
        /// Stays 5 only when Awake finds no camera; otherwise size 5 gives 5 * 1.12 = 5.6.
        /// </summary>
        private float baseFOV = 5f;   // Set from the camera's orthographic size in Awake
        private float _fovMultiplier = 1f;
        private float _zoom = 1f;
        /// <summary>
        /// A speed of zero or less means "use the default", so -1 marks none set.
        /// </summary>
        private float _zoomSpeed = -1f;
        private float _focusSpeed = -1f;
        private float _returnSpeed = -1f;

        // Lean-forward scale; the lean eases toward it.
        public float MouseLeanScale { get; set; } = 1f;
        private float _mouseLean = 1f;

        // Aim lean: the more of its way the player is into the draw, the more of
        // the lean-forward the camera adds - so it pushes out toward the cursor.
        // Only ranged weapons add it; never in a cutscene or with nothing held.
        private const float AimLean = 1.6f;
        // Holding a ranged weapon without aiming reads a little extra forward too.
        private const float RangedHeld = 0.35f;

        private float _aim;
        private ProceduralWeapon _held;
        /// <summary>
        /// Starts far back so the first Aiming call reads the weapon at once.
        /// </summary>
        private int _heldReadAt = -100;

        // The view opens a little wider than the camera's own size.
        private const float WiderView = 1.12f;

        // How far the lean alone opens the view.
        private const float LeanWiden = 0.3f;
        /// <summary>
        /// Eases between 1 and 1 + LeanWiden, so 1 to 1.3.
        /// </summary>
        private float _leanWiden = 1f;

        private UnityEngine.Camera _camera;
        private CameraFeel _feel;
        /// <summary>
        /// The smoothed size before feel, mount and lean scales are applied.
        /// </summary>
        private float _size;
        private float desiredFOV;

        private Transform _focus;

        private Transform _raisedOf;

        private Character _raised;

        /// <summary>What the camera is pointed at instead of the target, if anything.</summary>
        public Transform Focus => _focus;

        // The hold - a still frame at a set position and size.
        private bool _hold;
        private Vector2 _heldAt;
        private float _heldSize;

        // The blend back after a focus is cleared.
        private float _returnStart;
        private float _returnBlend;
        /// <summary>
        /// Runs 0 to 1 over the blend time; with no blend time it stays 0, so the return speed
        /// holds until the camera arrives.
        /// </summary>
        private float ReturnBlend =>
            _returnBlend > 0f ? Mathf.Clamp01((Time.time - _returnStart) / _returnBlend) : 0f;

        /// <summary>
        /// Finds the camera and base size before any zoom or multiplier call, since
        /// UpdateDesiredFOV and LateUpdate both need _camera.
        /// </summary>
        private void Awake()
        {
            _camera = GetComponent<UnityEngine.Camera>();
            if (_camera == null) _camera = UnityEngine.Camera.main;

            // Initialize baseFOV from the camera's current orthographic size,
            // opened a little wider.
            if (_camera != null) baseFOV = _camera.orthographicSize * WiderView;
            desiredFOV = baseFOV;
            _size = baseFOV;
            _feel = GetComponent<CameraFeel>();
            // Adding one here means later code usually finds _feel set, though each use still
            // checks for null.
            if (_feel == null) _feel = gameObject.AddComponent<CameraFeel>();
        }

        public void SetSecondaryTarget(Transform transform, float influence = 1f)
        {
            secondaryTarget = transform;
            secondaryTargetInfluence = influence;
        }

        public void ClearSecondaryTarget()
        {
            secondaryTarget = null;
            secondaryTargetInfluence = 0f;
        }

        public void SetFOVMultiplier(float multiplier)
        {
            _fovMultiplier = multiplier;
            UpdateDesiredFOV();
        }

        public void ClearFOVMultiplier()
        {
            _fovMultiplier = 1f;
            UpdateDesiredFOV();
        }

        /// <summary>Hold the camera still at a given position and size.</summary>
        public void Hold(Vector2 at, float size)
        {
            _hold = true;
            _heldAt = at;
            _heldSize = size;
        }

        /// <summary>Let the camera go - it carries in from where it was held.</summary>
        public void Release()
        {
            if (!_hold) return;
            _hold = false;
            // _size is the unscaled size, so the zoom eases from the held size toward desiredFOV.
            _size = _heldSize;   // carry in from where it was held
        }

        /// <summary>
        /// Land the camera where it is this frame - for when the scene has been
        /// put in place under a cover. The follow and the zoom both ease toward
        /// the target, so without this they carry in behind whatever the cover
        /// just lifted on.
        /// </summary>
        public void Snap()
        {
            var p = _focus != null ? _focus : target;
            if (p != null)
                transform.position = new Vector3(p.position.x, p.position.y,
                    transform.position.z);
            // Lands on the pivot without lean or standing height; the next LateUpdate eases the
            // rest.
            _size = desiredFOV;
            if (_camera)
                _camera.orthographicSize = desiredFOV *
                    (_feel != null ? _feel.SizeScale : 1f);
        }

        /// <summary>
        /// Zoom to a value directly, replacing whatever was set before.
        /// </summary>
        public void SetZoom(float zoom, float speed = -1f)
        {
            // The floor keeps UpdateDesiredFOV from dividing by zero. Zoom 2 halves the size, e.g.
            // 5.6 to 2.8.
            _zoom = Mathf.Max(0.01f, zoom);
            _zoomSpeed = speed;
            if (ReturnBlend >= 1f) _returnBlend = 0f;
            UpdateDesiredFOV();
        }

        /// <summary>
        /// Point the camera at something that is not the target. On release
        /// the camera carries back to the target rather than snapping.
        /// </summary>
        public void SetFocus(Transform focus, float followSpeed = -1f)
        {
            _focus = focus;
            _focusSpeed = followSpeed;
        }

        public void ClearFocus(float returnSpeed = -1f, float blendTime = 0f)
        {
            _focus = null;
            _focusSpeed = -1f;
            // Kept until the camera is within 0.1 units of where it wants to be, or the blend
            // completes.
            _returnSpeed = returnSpeed;        // carry back to the player
            _returnStart = Time.time;
            _returnBlend = Mathf.Max(0f, blendTime);
        }

        private void UpdateDesiredFOV()
        {
            // Base 5.6, multiplier 1.5, zoom 2 gives 4.2. With no camera the old value stays.
            if (_camera)
                desiredFOV = baseFOV * _fovMultiplier / _zoom;
        }

        private void OnEnable()
        {
            // Take over as the active camera.
            Active = this;
        }

        // The follow target's PlayerMovement, resolved when the follow target
        // changes - GetComponent every LateUpdate would be a per-frame search.
        private PlayerMovement _follows;
        private Transform _followsOf;

        private PlayerMovement Follows(Transform t)
        {
            if (t != _followsOf)
            {
                _followsOf = t;
                _follows = t != null ? t.GetComponent<PlayerMovement>() : null;
            }
            return _follows;
        }

        private void OnDisable()
        {
            // Only clear if still ours, so disabling an older camera cannot unset a newer one.
            if (Active == this) Active = null;
        }

        private float Aiming()
        {
            // Re-read the held weapon every ten frames rather than every frame.
            if (Time.frameCount - _heldReadAt > 10)
            {
                _heldReadAt = Time.frameCount;
                _held = ProceduralWeapon.Wielded(target);
            }
            // Nothing held, or a melee weapon, adds no aim lean.
            if (_held == null || !_held.IsRanged) return 0f;
            // A stowed or sheathed firearm reads as merely held.
            if (_held is Firearm gun)
                return gun.Stowed || gun.IsSheathed ? RangedHeld : 1f;
            // A bow by how far it is drawn, a crossbow while it aims.
            if (_held is BowWeapon bow) return Mathf.Max(RangedHeld, bow.Drawn);
            return _held is CrossbowWeapon cb && cb.IsAiming ? 1f : RangedHeld;
        }

        private void LateUpdate()
        {
            // The hold beats focus, lean and feel: the held size is applied as is, unscaled.
            if (_hold)
            {
                transform.position = new Vector3(_heldAt.x, _heldAt.y,
                    transform.position.z);
                if (_camera) _camera.orthographicSize = _heldSize;
                return;
            }

            var p = _focus != null ? _focus : target;
            // With no focus and no target, neither position nor zoom is touched.
            if (p == null) return;

            Vector2 lookOffset = Vector2.zero;
            float leanRoom = 1f;
            // Lean, secondary target, feel and mount offsets apply only while following; a focus
            // is centred plainly.
            if (_focus == null)
            {
                if (mouseInfluence > 0f && _camera != null)
                {
                    // The aim point in world space. Under a stick it is the
                    // stick's cursor - or the target itself while locked on a
                    // face or resting mounted; otherwise the mouse.
                    var pm = Follows(target);
                    bool stick = pm != null && pm.StickAim;
                    Vector2 aim = stick && (pm.FaceLock != null || (pm.Mounted && pm.StickResting))
                        ? (Vector2)target.position
                        : stick
                            ? pm.Cursor
                            : (Vector2)_camera.ScreenToWorldPoint(Input.mousePosition);

                    // While scripted the lean fades out.
                    bool scripted = pm != null && pm.IsScripted;
                    // At 1.5 per second a full lean fades out in about 0.67 seconds.
                    _mouseLean = Mathf.MoveTowards(_mouseLean,
                        scripted ? 0f : MouseLeanScale,
                        Time.deltaTime * 1.5f);

                    // Ease the aim weight in and out, so the camera reaches out
                    // with the weapon rather than jumping.
                    _aim = Mathf.MoveTowards(_aim, Aiming(), Time.deltaTime * 2f);
                    // Full aim gives 1 + 1.6 = 2.6; merely held (0.35) gives about 1 + 1.6 * 0.28
                    // = 1.45.
                    float aimFactor = 1f + AimLean * Mathf.SmoothStep(0f, 1f, _aim);

                    // Aim 4 units right with influence 0.3 leans 1.2 units; at full aim, 3.12.
                    // The mouse's aim is read through this camera, so it is measured from the
                    // view's middle; from the target, the lean would move the aim it is made from.
                    lookOffset = (aim - (stick ? (Vector2)target.position : (Vector2)transform.position))
                        * (mouseInfluence * aimFactor * _mouseLean *
                           (_feel != null ? _feel.LeanScale : 1f));

                    // And open the view while it leans, by how far it leans.
                    leanRoom = 1f + LeanWiden * Mathf.Clamp01(lookOffset.magnitude /
                        Mathf.Max(0.01f, _camera.orthographicSize));
                }

                // Secondary target influence (e.g. watching NPCs during dialogue)
                if (secondaryTarget && secondaryTargetInfluence > 0f)
                    lookOffset += (Vector2)(secondaryTarget.position - target.position)
                        * secondaryTargetInfluence;

                if (_feel != null)
                    lookOffset += _feel.LockOffset + _feel.DazeOffset;

                // A busy mount's camera lead and lift, else the incline's lead.
                if (_raised != null && _raised.Riding != null && _raised.Riding.Busy)
                    lookOffset += _raised.Riding.CameraLead +
                        Vector2.up * _raised.Riding.CameraLift;
                else if (_raised != null && _raised.Incline != null)
                    lookOffset += _raised.Incline.CameraLead;
            }

            // The Character the camera is centred on, re-read when that changes.
            if (p != _raisedOf)
            {
                _raisedOf = p;
                _raised = p.GetComponent<Character>();
            }
            // Raise the view by the character's standing height while following.
            float standingHeight = _focus == null && _raised != null
                ? _raised.standingHeight : 0f;
            var desired = new Vector3(p.position.x + lookOffset.x,
                p.position.y + lookOffset.y + standingHeight,
                transform.position.z);

            // The follow speed - the focus's own, or the return speed blending
            // back into the normal one; once the blend runs out or the camera
            // arrives, the return speed is given up.
            float blend = _focus == null ? ReturnBlend : 0f;
            // A focus uses its own speed; following uses the return speed, moving toward
            // smoothSpeed as the blend runs.
            float followSpeed = _focus != null && _focusSpeed > 0f
                ? _focusSpeed
                : _focus == null && _returnSpeed > 0f
                    ? Mathf.Lerp(_returnSpeed, smoothSpeed, blend)
                    : smoothSpeed;
            transform.position = Smooth.Damp(transform.position, desired,
                followSpeed, Time.deltaTime);
            if (_focus == null && _returnSpeed > 0f)
            {
                if (((Vector2)(desired - transform.position)).sqrMagnitude < 0.01f
                    || blend >= 1f)
                    _returnSpeed = -1f;
            }

            // A zoom speed set by SetZoom eases toward the default, 0.8 of the follow speed, as
            // the return blend runs.
            float useSpeed = _zoomSpeed > 0f
                ? Mathf.Lerp(_zoomSpeed, smoothSpeed * 0.8f, blend)
                : smoothSpeed * 0.8f;
            // A set zoom speed lasts through a focus and is given up once the return blend
            // completes.
            if (_focus == null && _zoomSpeed > 0f && blend >= 1f)
                _zoomSpeed = -1f;

            if (_camera)
            {
                _size = Smooth.Damp(_size, desiredFOV, useSpeed, Time.deltaTime);
                // The feel's size scale only applies while following, not under a focus.
                float sizeScale = _feel != null && _focus == null ? _feel.SizeScale : 1f;
                // The view widens a little while a ridden mount is busy.
                if (_focus == null && _raised != null && _raised.Riding != null
                    && _raised.Riding.Busy)
                    sizeScale *= _raised.Riding.CameraWiden;
                // Half the zoom speed, so the view opens more slowly than it zooms.
                _leanWiden = Smooth.Damp(_leanWiden, leanRoom, useSpeed * 0.5f,
                    Time.deltaTime);
                sizeScale *= _leanWiden;
                _camera.orthographicSize = _size * sizeScale;

                // Once the zoom lands within 0.01 its own speed is given up for the default.
                if (_focus == null && _zoomSpeed > 0f &&
                    Mathf.Abs(_size - desiredFOV) < 0.01f)
                    _zoomSpeed = -1f;
            }
        }
    }
}
