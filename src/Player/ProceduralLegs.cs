using System;
using System.Collections.Generic;
using Audio;
using Core;
using static Core.Enums;
using Environment;
using UnityEngine;
using UnityEngine.Audio;
using World;

namespace Player
{
    public class ProceduralLegs : MonoBehaviour
    {
        [Header("Stepping")]
        public float stepDistance = 0.18f; // How far feet can drift from home before stepping
        public float strideLength = 0.1f; // Minimum cross-step (df srcbase: stridelen 7, in hundredths of an edge)
        public float overshootMult = 0.05f; // Scales with speed: landings lead further as the legs reach under faster (srcbase: overshoot 5)
        public float stepSpeed = 4f;
        public float stepHeight = 0.03f;

        [Tooltip("Random landing offset per step, so no two steps land identically.")]
        public Vector2 stepJitter = new Vector2(0.02f, 0.01f);

        [Tooltip("Hip to ground, world units. Steps are as long and as quick as a person's with legs this long would take at the speed.")]
        public float legLength = 0.4f;

        [Header("2.5D")]
        public float yScale = 0.4f;

        [Tooltip("How much planted feet stick to the ground as the body moves. 1 = fully planted, lower = calmer.")]
        [Range(0f, 1f)]
        public float driftScale = 0.5f;

        [Header("Settling")]
        public float momentumDecay = 3f; // How fast the legs settle after moving

        [Header("Foot turn")]
        [Tooltip("How far a foot pitches seen from the side, degrees: heel up as it leaves the ground, toes up as it lands.")]
        public float footPitch = 28f;

        [Header("References")]
        public Character player;
        public Transform leftFoot; // Visual foot objects (move with legs)
        public Transform rightFoot;

        [Tooltip("Layers checked for a FootstepSoundMaterial under the landing foot.")]
        public LayerMask groundLayers = ~0;

        [Header("Effects")]
        public GameObject footstepPrefab;

        // Posed: whether the feet are moved at all. Shows: whether the steps are seen and heard on this machine.
        public bool Posed { get; set; } = true;
        public bool Shows { get; set; } = true;
        bool Showing => Shows && !Headless.Active;

        [Tooltip("Played when no ground material is found underfoot.")]
        public AudioResource footstepSound;

        [Tooltip("Per-material footsteps. Ground colliders tagged with a FootstepSoundMaterial pick from here.")]
        public FootstepSoundData[] footstepSounds;

        public AudioResource rustleSound;

        [Tooltip("Armour rattling with every step - as loud as how much metal is worn, silent with none.")]
        public AudioResource armorSound;

        [Range(0f, 1f)]
        public float armorVolume = 0.35f;

        [Tooltip("How far a footstep carries. Quieter than a weapon, so it fades out inside the screen rather than at the edge of it.")]
        public float soundRange = 7f;

        [Header("Idle")]
        public float restSpacing = 0.08f; // Feet hug the body while standing still
        public float restYOffset = -0.15f; // Just under the body rather than down on the ground
        public float sidewalkYMult = 0.5f; // Resting feet still track north/south facing (srcbase: draw_dude_foot)
        public float idleReturnSpeed = 3f;

        // Movement and posture sounds (MoveSounds.cs), made on first use.
        public MoveSounds Sounds => _sounds ??= new MoveSounds(this);
        /// <summary>
        /// Multiplies step height; 1 on firm dry ground and up to 2.5.
        /// </summary>
        float _lift = 1f; // How far this step clears the ground, x wetness, mud, thicket
        int _rung = -1; // The rung the feet were last placed on

        private Vector2 _leftLocal;
        private Vector2 _rightLocal;
        private Vector2 _stepStartLocal;
        private Vector2 _stepTargetLocal;
        /// <summary>
        /// 0 at takeoff, 1 at landing.
        /// </summary>
        private float _stepT;
        private bool _stepping;
        private bool _steppingLeft;
        private float _due; // Until the next planted step is allowed - srcbase's aniwheel on the rhythm
        private float _swing;
        /// <summary>
        /// Starts large so the bob begins settled rather than mid-cycle.
        /// </summary>
        private float _sinceLanded = 99f;
        private float _bounceOn; // The bob's envelope - walking, not standing (srcbase: player_is_walking)
        float _momentum;
        Vector2 _lastPlayerPos;
        private float _leftPitch;
        private float _rightPitch;
        float _idleTime;
        bool _wasIdle;

        MoveSounds _sounds; // Kept on the legs so a roll's landing can play after the roll has ended.
        bool _wasCrouching = false;
        ProceduralRoll _roll;
        bool _rollLanded;
        float _strideFrom;
        float _settleAt = -1f; // When the feet have finished landing after a stop - the rest of srcbase's shuffle
        Wetness _wetness;

        // How far along the current stride the feet are, -1 to +1: minus one with the right foot forward, plus one with the left
        // (srcbase: aniframe/framesteps). Half a step's worth from it turns walking into running.
        public float Stride { get; private set; }
        public float Bounce { get; private set; }

        // A foot reached the ground: which foot, and how hard.
        public event System.Action<bool, float> Landed;

        // Both feet back at rest under the body, dropping any step in progress.
        public void Rest()
        {
            _leftLocal = new Vector2(-restSpacing, restYOffset);
            _rightLocal = new Vector2(restSpacing, restYOffset);
            _stepping = false;
            Stride = 0f;
            _leftPitch = _rightPitch = 0f;
            // Resets the drift baseline so the jump to rest is not also applied as drift.
            _lastPlayerPos = transform.position;
        }

        // Moves one foot by an offset, ending its step if it was the one in the air.
        public void Slide(bool left, Vector2 by)
        {
            // The step lerp would otherwise overwrite the moved foot on the next frame.
            if (_stepping && _steppingLeft == left)
            {
                _stepping = false;
            }

            if (left)
            {
                _leftLocal += by;
                return;
            }

            _rightLocal += by;
        }

        void Start()
        {
            if (player == null)
            {
                player = GetComponentInParent<Character>();
            }

            _leftLocal = new Vector2(-restSpacing, restYOffset);
            _rightLocal = new Vector2(restSpacing, restYOffset);
            _lastPlayerPos = transform.position;

            if (player != null)
            {
                // Mirrored in OnDestroy. A character found only after Start is never subscribed.
                player.RollStarted += OnRollStarted;
                player.RollEnded += OnRollEnded;
                player.Bumped += OnBumped;
                player.Staggered += OnStaggered;
                player.Blocked += OnBlocked;
            }
        }

        void OnDestroy()
        {
            if (player != null)
            {
                player.RollStarted -= OnRollStarted;
                player.RollEnded -= OnRollEnded;
                player.Bumped -= OnBumped;
                player.Staggered -= OnStaggered;
                player.Blocked -= OnBlocked;
            }
        }

        // Struck dead before blocking with it: the boot half-plants instead of pushing off.
        void OnStaggered()
        {
            if (!Showing || !MoveSounds.Ready)
            {
                return;
            }

            Sounds.Gear(transform.position, MoveSounds.Pace.Land, 0.9f);
            // Queues the second, deeper sound; LateUpdate plays it once this time passes.
            _settleAt = Time.time + UnityEngine.Random.Range(0.3f, 0.45f); // Boot, then the deeper thud of the plant (srcbase: cushwave / plop)
        }

        // A guard caught someone: the gear rattles with it, softer for a parry.
        void OnBlocked(bool parried)
        {
            if (Showing && MoveSounds.Ready)
            {
                Sounds.Gear(transform.position, parried ? MoveSounds.Pace.Walk : MoveSounds.Pace.Run, parried ? 0.5f : 0.75f);
            }
        }

        void OnRollStarted()
        {
            _rollLanded = false;

            // Two footsteps near the end of a roll distorted the feet at the exit (see LateUpdateTimed) - landing on one
            // of the turns instead is what the reference does (df srcbase: drawstat with feetdraw + the landing sound).
            if (!Showing)
            {
                return;
            }

            if (MoveSounds.Ready)
            {
                Sounds.Roll(transform.position);
                return;
            }

            if (rustleSound != null)
            {
                AudioManager.SpawnSound(rustleSound, transform.position, true, soundRange, 0.6f, false, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Footsteps, false, false);
            }
        }

        // The other side of it: the turns have definitely ended, so this is never early. One playing twice is what the flag is for.
        void OnRollEnded()
        {
            if (!_rollLanded)
            {
                RollLanded();
            }
        }

        void RollLanded()
        {
            _rollLanded = true;

            Vector2 pos = transform.position;
            // The landing is placed at the right foot and always sent as an explicit landing.
            OnFootLanded(new Vector3(pos.x + _rightLocal.x, pos.y + _rightLocal.y, 0f), 1f, false, true);
        }
        void OnBumped(float impact)
        {
            // Only characters without their own bump clip get this one.
            if (player.bumpSound == null && Showing && MoveSounds.Ready)
            {
                Sounds.Bump(transform.position, impact);
            }
        }

        // Both feet hitting the ground at once - a landing from a fall, the end of a vault climb, touching down off a ladder
        // rung, catching the edge. One landing under the body stands for both of them.
        public void Touchdown(float strength)
        {
            Vector2 pos = transform.position;
            // Strength is clamped to 0..1; the landing is placed under the body at rest height.
            OnFootLanded(new Vector3(pos.x, pos.y + restYOffset, 0f), Mathf.Clamp01(strength), false, true);
        }

        // A hurdle or a table top (df srcbase: dudebuf.c lean_x/lean_y in the f_holdover/f_planted branches). Only the body
        // moves; the feet ease towards poses along the vault's direction, lifted in the middle of it.
        void Vaulted()
        {
            // Mid-step and mid-wobble both read against the body mid-jump - the leg snapped to where it was leaving from (df srcbase: lean_x/lean_y 0 over the counter).
            _stepping = false;
            Stride = 0f;
            Bounce = 0f;
            _leftPitch = _rightPitch = 0f;
            _idleTime = 0f;
            _wasIdle = false;
            _due = 0f;

            _lastPlayerPos = transform.position;

            float rung = player.Vault.Progress;
            float arc = Mathf.Sin(Mathf.PI * rung);
            // The vault direction with its depth squashed like the rest of the world.
            Vector2 way = player.Vault.Way, along = new Vector2(way.x, way.y * yScale);

            // One foot forward and the other back, swapping as the body goes - both feet hold a side rather than hovering over the middle
            // while the body strides (df srcbase: lean_y +3 / -2 with division positive moving +2 toward the left foot's tile).
            Vector2 leftGoal = new Vector2(-restSpacing, restYOffset) + along * (0.12f * arc) + Vector2.up * (0.13f * arc);
            // The right foot slides from 0.05 behind to 0.09 ahead across the vault. At mid-vault
            // (arc 1) the left foot leads by 0.12 and lifts 0.13, while the right sits at 0.02 and
            // lifts 0.1.
            Vector2 rightGoal = new Vector2(restSpacing, restYOffset) + along * (0.14f * rung - 0.05f) + Vector2.up * (0.1f * arc);
            _leftLocal = Smooth.Damp(_leftLocal, leftGoal, 22f, Time.deltaTime);
            _rightLocal = Smooth.Damp(_rightLocal, rightGoal, 22f, Time.deltaTime);
        }

        void LateUpdate()
        {
            using BuildTimes.Timer _ = BuildTimes.Time("Legs");
            LateUpdateTimed();
        }

        void LateUpdateTimed()
        {
            // Checked before the early returns, so a queued plant sound still plays while the feet
            // are not posed or the body is missing.
            if (_settleAt > 0f && Time.time >= _settleAt)
            {
                _settleAt = -1f;

                if (Showing && MoveSounds.Ready)
                {
                    Sounds.Gear(transform.position, MoveSounds.Pace.Walk, 0.45f); // The second of the two, at rest after the stop
                }
            }

            if (player == null || player.rb == null)
            {
                return;
            }

            // Keeping the last position current means resuming does not apply the whole gap as one
            // frame of drift. The roll, vault and ladder branches do the same.
            if (!Posed)
            {
                _lastPlayerPos = transform.position;
                return;
            }

            if (player.IsCrouching != _wasCrouching)
            {
                _wasCrouching = player.IsCrouching;

                if (Showing && MoveSounds.Ready)
                {
                    Sounds.Crouch(transform.position, _wasCrouching);
                }
            }

            if (player.IsRolling)
            {
                _stepping = false;
                Stride = 0f;
                _leftPitch = _rightPitch = 0f;
                _momentum = 0f;
                _idleTime = 0f;
                _wasIdle = false;
                _lastPlayerPos = transform.position;

                Vector2 leftHome = new Vector2(-restSpacing, restYOffset);
                Vector2 rightHome = new Vector2(restSpacing, restYOffset);
                // Three times the idle rate, so the feet are tucked in by the time the roll ends.
                _leftLocal = Smooth.Damp(_leftLocal, leftHome, idleReturnSpeed * 3f, Time.deltaTime);
                _rightLocal = Smooth.Damp(_rightLocal, rightHome, idleReturnSpeed * 3f, Time.deltaTime);

                // The roll's own drawing reads its own progress, which can outlive the state by a frame - so the landing
                // step here rather than too soon, and never twice with OnRollEnded.
                if (!_rollLanded)
                {
                    if (_roll == null)
                    {
                        _roll = player.GetComponentInChildren<ProceduralRoll>(true);
                    }

                    // Progress is the roll's drawn angle over its full turns, so 2 spins at 576
                    // degrees gives 0.8. Without a roll component with spins, the character's own
                    // roll progress is used.
                    float progress = _roll != null && _roll.spins > 0f ? _roll.Angle / (360f * _roll.spins) : player.RollProgress;
                    // The landing fires at 80% through the roll. OnRollEnded covers rolls that end
                    // before reaching this.
                    if (progress >= 0.8f)
                    {
                        RollLanded();
                    }
                }

                PlaceFeet();
                return;
            }

            if (player.IsVaulting)
            {
                Vaulted();
                PlaceFeet();
                return;
            }

            // Climbing a ladder or rope is not walking: the steps stood down and the body kept stepping the whole way.
            // df srcbase: the body's feet follow the rung it is physically on.
            if (player.Rungs > 0f)
            {
                _stepping = false;
                Stride = 0f;
                _leftPitch = _rightPitch = 0f;
                _momentum = 0f;
                _idleTime = 0f;
                _wasIdle = false;
                _lastPlayerPos = transform.position;

                float step = player.standingHeight;
                float rungs = player.Rungs;
                float relative = transform.position.y - player.transform.position.y;

                // Even rungs are the left foot's (-restSpacing) and odd ones the right's (+restSpacing), so each foot sits on the
                // nearest rung of its own parity and the two climb in turn.
                float left = Mathf.Max(0f, Mathf.Round((step + 0.03f) / rungs * 0.5f) * 2f * rungs);
                // Each foot snaps to the nearest rung of its own parity: even multiples of the
                // rung spacing for the left, odd ones for the right. With spacing 0.25 and height
                // 1.0, (1.03 / 0.25) = 4.12, so the left foot goes to rung 4 (1.0) and the right
                // to rung 5 (1.25). The branch only runs with Rungs above zero, so the division is
                // defined.
                float right = Mathf.Max(0f, (Mathf.Round(((step + 0.03f) / rungs - 1f) * 0.5f) * 2f + 1f) * rungs);
                _leftLocal = Smooth.Damp(_leftLocal, new Vector2(-restSpacing, left - relative), 16f, Time.deltaTime);
                _rightLocal = Smooth.Damp(_rightLocal, new Vector2(restSpacing, right - relative), 16f, Time.deltaTime);

                // Rung index used only to time the rung sound. _rung is -1 whenever the body is
                // off a ladder, so the first rung after starting to climb makes no sound.
                int onRung = Mathf.RoundToInt((step + 0.03f) / rungs);
                if (onRung != _rung && _rung >= 0 && Showing && MoveSounds.Ready)
                {
                    Sounds.Rung(transform.position);
                }

                _rung = onRung;
                PlaceFeet();
                return;
            }

            _rung = -1;

            Vector2 velocity = player.rb.linearVelocity;
            float speed = velocity.magnitude;
            float normalizedSpeed = Mathf.Clamp01(speed / player.maxSpeed);

            // Momentum jumps up instantly but decays at momentumDecay per second. At 3, it falls
            // from 1 to 0 in a third of a second.
            if (normalizedSpeed > _momentum)
            {
                _momentum = normalizedSpeed;
            }
            else
            {
                _momentum = Mathf.MoveTowards(_momentum, 0f, momentumDecay * Time.deltaTime);
            }

            // "Settling" sound when starting to move after standing.
            bool standing = normalizedSpeed < 0.05f;
            if (standing)
            {
                _idleTime += Time.deltaTime;
            }
            else
            {
                // Only after more than half a second standing, so brief pauses make no sound.
                if (_wasIdle && _idleTime > 0.5f && Showing)
                {
                    // Set down on starting to walk (srcbase: player_start_walking).
                    if (MoveSounds.Ready)
                    {
                        Sounds.Shift(transform.position, 0.7f);
                    }
                    else if (rustleSound != null)
                    {
                        AudioManager.SpawnSound(rustleSound, transform.position, true, soundRange, 1f, false, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Footsteps, false, false);
                    }
                }

                _idleTime = 0f;
            }

            _wasIdle = standing;

            Vector2 currentPos = transform.position;
            Vector2 moveDelta = currentPos - _lastPlayerPos;
            _lastPlayerPos = currentPos;

            // Planted feet are moved back by the body's travel, so at driftScale 1 they stay fixed
            // in the world. The foot in the air is skipped because its position comes from the
            // step lerp.
            Vector2 planted = moveDelta * driftScale;
            if (!_stepping || !_steppingLeft)
            {
                _leftLocal -= planted;
            }

            if (!_stepping || _steppingLeft)
            {
                _rightLocal -= planted;
            }

            // Sidewalks: feet alternate north/south with sideways motion.
            float sidewalk = Mathf.Abs(velocity.x) / player.maxSpeed;
            float yOffset = restSpacing * sidewalkYMult * Mathf.Clamp01(sidewalk);
            // Zero sideways speed counts as -1, but yOffset is 0 then anyway.
            float facingNorth = velocity.x > 0f ? 1 : -1;
            Vector2 leftRest = new Vector2(-restSpacing, restYOffset + yOffset * facingNorth);
            Vector2 rightRest = new Vector2(restSpacing, restYOffset - yOffset * facingNorth);

            // The cadence, not the distance to home, is what fires a step when the body is covering ground: srcbase's `aniwheel`
            // counts `maxstepdist` over `elapsed_time` and calls `next_step` when it runs out. With only the distance test, the
            // interval between steps was whatever the speed made it - and the springy body then arrived at the threshold
            // permanently out of phase with the swing, so the feet shuffled against it instead of striding.
            bool walking = speed > 0.3f;

            // How long a step lasts depends on how fast the speed is compared with how long the legs are, and how much energy it
            // carries relative to the effort to swing them - srcbase's `maxstepdist / elapsed_time`. The energy in it (v squared
            // over g times the legs) says how hard the run is.
            float lift = speed * speed / (9.81f * Mathf.Max(0.05f, legLength));
            // 0 for a walk and 1 for a hard run: lift 0.5 or less gives 0, lift 1.5 or more gives
            // 1.
            float power = Mathf.Clamp01(lift - 0.5f);

            Incline incline = player.Incline;
            // Seconds per step, clamped to 1/7..0.7, and 0 when not walking. With legLength 0.4:
            // at speed 1, lift is 0.255, giving 1.2 * 0.4 * 0.664 / 1 = 0.32 s; at speed 3, lift
            // is 2.29, giving 0.21 s. walking requires speed above 0.3, so the division by speed
            // is defined.
            float rhythm = walking ? Mathf.Clamp(1.2f * legLength * Mathf.Pow(lift, 0.3f) / speed * (incline != null ? incline.StepShare : 1f), 1f / 7f, 0.7f) : 0f;
            // Counts down only while walking. It is reset to 0 otherwise, so the first walking
            // frame fires a step at once.
            _due = walking ? _due - Time.deltaTime : 0f;
            _sinceLanded += Time.deltaTime;

            // The body bobs once per step from the last landing: a walk eases into the step, a run is a hard cushion.
            _bounceOn = Mathf.MoveTowards(_bounceOn, walking ? 1f : 0f, Time.deltaTime * 4f);
            // Phase runs from the last landing; the 0.2 floor keeps the division defined when
            // rhythm is 0. Once a step's time has passed, the clamp holds the cosine at 1 until
            // the next landing. The (2 * power - 1) factor flips the bob: a walk dips at landing
            // and a hard run peaks there.
            Bounce = walking || _bounceOn > 0f ? Mathf.Cos(Mathf.PI * 2f * Mathf.Clamp01(_sinceLanded / Mathf.Max(rhythm, 0.2f))) * (2f * power - 1f) * _bounceOn : 0f;

            if (_stepping)
            {
                // _swing is zeroed for steps fired outside the walking cadence, so those steps use
                // stepSpeed instead.
                float travel = _swing > 0f ? 1f / _swing : stepSpeed * (1f + normalizedSpeed * 0.5f); // Walking, the swing's own length; otherwise base + speed
                float wound = Hurt(_steppingLeft);
                travel *= 1f - 0.35f * wound; // A wounded leg swings slower, plants shallower, and so limps (srcbase: hitframes 2 and 10)
                // A wounded opposite leg hurries this swing by up to 1.5x, so the weight comes off
                // the bad leg quickly. Stepping with a fully hurt left leg runs at 0.65x, and
                // stepping off it with the right runs at 1.5x.
                travel *= 1f + 0.5f * Hurt(!_steppingLeft);
                float leg = Mud;
                travel *= 1f - 0.35f * leg; // And once it is in the mud too
                _stepT += Time.deltaTime * travel;

                // The landing is fired before the lerp below. With _stepT clamped to 1, that lerp
                // then places the foot exactly on the target with zero height.
                if (_stepT >= 1f)
                {
                    _stepT = 1f;
                    _stepping = false;

                    if (_steppingLeft)
                    {
                        _leftLocal = _stepTargetLocal;
                    }
                    else
                    {
                        _rightLocal = _stepTargetLocal;
                    }

                    Vector2 landed = _steppingLeft ? _leftLocal : _rightLocal;
                    Vector3 footWorldPos = new Vector3(currentPos.x + landed.x, currentPos.y + landed.y, 0f);
                    _sinceLanded = 0f;
                    // Landing strength is the current momentum, not the instantaneous speed.
                    OnFootLanded(footWorldPos, _momentum, _steppingLeft);
                }

                // Smoothstep, so the foot eases out and in.
                float t = _stepT * _stepT * (3f - 2f * _stepT);
                Stride = Mathf.Lerp(_strideFrom, _steppingLeft ? 1f : -1f, t);
                Vector2 pos = Vector2.Lerp(_stepStartLocal, _stepTargetLocal, t);
                float slope = incline != null ? incline.Up : 0f;
                // 4t(1 - t) peaks at 1 halfway, so the arc tops out at stepHeight times the
                // modifiers. A fully wounded leg lifts 0.3x as high; full mud lifts 3.5x as high.
                float height = 4f * stepHeight * (1f - 0.7f * wound) * (1f + 2.5f * leg) * (1f + 0.3f * power) * (1f + 0.8f * slope) * _lift * _stepT * (1f - _stepT); // A lifted wounded leg drags its toe (df srcbase: dudebuf.c hitframes 2 and 14)
                if (_steppingLeft)
                {
                    _leftLocal = pos + Vector2.up * height;
                }
                else
                {
                    _rightLocal = pos + Vector2.up * height;
                }
            }
            else
            {
                // Standing still, the stride eases back to neither foot forward.
                if (standing)
                {
                    Stride = Smooth.Damp(Stride, 0f, 4f, Time.deltaTime);
                }

                // Distances to home are measured with the squashed depth undone, so a foot off to the north or south counts as
                // far as one off to the side.
                float back = 1f / yScale;

                Vector2 leftHome = _leftLocal - leftRest;
                leftHome.y *= back;

                Vector2 rightHome = _rightLocal - rightRest;
                rightHome.y *= back;

                float distLeftFlat = leftHome.magnitude;
                float distRightFlat = rightHome.magnitude;
                // Momentum 0 needs only 30% of stepDistance (0.054 by default); momentum 0.5 or
                // above needs the full 0.18.
                float threshold = Mathf.Lerp(stepDistance * 0.3f, stepDistance, Mathf.Clamp01(_momentum * 2f));

                // Walking, the rhythm fires the step (or a foot left far behind); otherwise a foot past the threshold. Walking,
                // the foot furthest behind along the motion steps; otherwise the one furthest from its home.
                bool needStep = walking ? _due <= 0f || Mathf.Max(distLeftFlat, distRightFlat) > stepDistance * 1.5f : distLeftFlat > threshold || distRightFlat > threshold;
                // Walking, the foot whose offset projects least onto the velocity is the one
                // furthest behind; ties go to the left.
                bool stepLeft = walking ? Vector2.Dot(_leftLocal - leftRest, velocity) <= Vector2.Dot(_rightLocal - rightRest, velocity) : distLeftFlat >= distRightFlat;

                if (needStep)
                {
                    _stepping = true;
                    _steppingLeft = stepLeft;
                    _stepT = 0f;
                    _strideFrom = Stride;
                    _stepStartLocal = stepLeft ? _leftLocal : _rightLocal;

                    Vector2 movement = Vector2.zero;
                    if (speed > 0.1f)
                    {
                        movement = velocity.normalized;
                        movement.y *= yScale;
                    }

                    Vector2 startRest = stepLeft ? leftRest : rightRest;
                    float wound = Dizzy;
                    if (wound > 0.1f)
                    {
                        // Feet land further out and approximately anywhere when off-balance (srcbase: dizzy bias + rnd).
                        startRest.x = startRest.x * (1f - 0.8f * wound) + (stepLeft ? 1f : -1f) * UnityEngine.Random.Range(0f, 0.1f) * wound;
                    }

                    // Off the cadence the lead just scales with momentum, and it is zero when the
                    // body has stopped.
                    float stepMove = strideLength * _momentum + _momentum * overshootMult;
                    _swing = 0f;
                    if (walking)
                    {
                        // The cycle is swing then stance: the foot is in the air for this fraction of it and planted for the rest.
                        // The swing is kept a fixed fraction of the step rather than fitting a faster run's half-step.
                        _swing = rhythm * Mathf.Lerp(0.75f, 0.9f, power);

                        // Stepping again before the plant came off the foot: the debt waits instead of being dropped.
                        _due = Mathf.Max(_due + rhythm, rhythm * 0.6f);

                        // The landing leads by as much ground as the body covers over the step, less what the swing itself covers.
                        stepMove = 0.5f * speed * driftScale * (2f * rhythm - _swing);
                        movement = velocity / speed;
                    }

                    // A fully wounded leg reaches only half the lead.
                    _stepTargetLocal = startRest + movement * (stepMove * (1f - 0.5f * Hurt(stepLeft))); // Favours stepping only partway when wounded on that leg
                    // Sampled at the target before jitter is added. The value holds for the whole
                    // step and scales its height.
                    _lift = Lift(currentPos + _stepTargetLocal);

                    // Dizziness quadruples the jitter at most.
                    float jitterScale = 1f + 3f * wound;
                    _stepTargetLocal += new Vector2(UnityEngine.Random.Range(-stepJitter.x, stepJitter.x) * jitterScale, UnityEngine.Random.Range(-stepJitter.y, stepJitter.y) * jitterScale);
                }
                else if (_momentum < 0.05f)
                {
                    _leftLocal = Smooth.Damp(_leftLocal, leftRest, idleReturnSpeed, Time.deltaTime);
                    _rightLocal = Smooth.Damp(_rightLocal, rightRest, idleReturnSpeed, Time.deltaTime);
                }
            }

            // Seen from the side each foot pitches by its travel (df srcbase: the dudebuf pitch table - the heel drops
            // as the foot leaves the ground and the toes as it lands), and comes back flat when standing still. The harder
            // the run, the less the toes come up on landing.
            Vector2 behind = walking ? -velocity / speed : Vector2.zero;
            _leftPitch = FootPitch(true, _leftPitch, _leftLocal, leftRest, behind, power);
            _rightPitch = FootPitch(false, _rightPitch, _rightLocal, rightRest, behind, power);

            PlaceFeet();
        }

        // A foot's toe-up and heel-up turn for this frame, whether it is in the air or not (df srcbase: dudebuf.c f_pitch):
        // in the air it pitches by where it is in the step - down as it leaves, up as it comes back - and planted or standing
        // still the pitch eases towards how far the foot has been left behind.
        float FootPitch(bool left, float pitch, Vector2 local, Vector2 rest, Vector2 back, float running)
        {
            float pitching = (1f - 0.6f * Mud) * (1f - 0.5f * Hurt(left)); // A wounded leg lifts more slowly, so it pitches less (df srcbase: dudebuf.c aniframe/framesteps)
            if (_stepping && _steppingLeft == left)
            {
                // Cosine of the step phase: +1 at takeoff, 0 at the top, -1 at landing.
                float t = Mathf.Cos(Mathf.PI * _stepT); // 1 just left the ground, 0 at the top, -1 just reaching the ground
                if (t < 0f)
                {
                    // At power 1, the toes come up only half as far on landing.
                    t *= 1f - 0.5f * running;
                }

                return t * pitching;
            }

            // How far the foot has gone past its own home against the way the body is moving.
            float fromHome = Mathf.Clamp01(Vector2.Dot(local - rest, back) / stepDistance);

            return Smooth.Damp(pitch, 0.7f * fromHome * pitching, 14f, Time.deltaTime);
        }

        // How far up this spot lifts a step - soaked ground, standing water, and thicket the foot has to clear (df srcbase: dudebuf.c).
        static float Lift(Vector2 at)
        {
            float thicket = Mathf.Clamp01(Grass.Thicket(at) / 0.3f);
            float soaked = Mathf.Clamp01(GroundState.WaterAt(at) - 0.15f);
            float depth = Mathf.Clamp01(WaterArea.DepthAt(at) / 0.3f);
            return 1f + 1.5f * Mathf.Max(thicket, Mathf.Max(soaked, depth));
        }

        // How deep in mud the body's footing is.
        float Mud => player != null && player.Footing != null ? player.Footing.Mud : 0f;

        float Dizzy => player != null && player.Impairment != null ? player.Impairment.Head : 0f;

        // One leg's share of being unable to carry it (df srcbase: *walkwhack by how hurt that shin is, in dudebuf.c step).
        float Hurt(bool left)
        {
            Wounds wounds = player != null ? player.Wounds : null;
            return wounds == null ? 0f : left ? wounds.LeftLeg : wounds.RightLeg;
        }

        void PlaceFeet()
        {
            // The feet pitch the way the body is drawn facing, not the mouse.
            Dir face = player != null ? player.DrawnDirection : Dir.None;

            // Facing right flips the sign. Facing up, down or no direction gives no pitch at all.
            float side = face == Dir.Right ? -1f : face == Dir.Left ? 1f : 0f;
            PlaceFoot(leftFoot, _leftLocal, side * _leftPitch * footPitch);
            PlaceFoot(rightFoot, _rightLocal, side * _rightPitch * footPitch);
        }

        void PlaceFoot(Transform foot, Vector2 local, float angle)
        {
            if (foot == null)
            {
                return;
            }

            Vector2 pos = transform.position;
            // Keeps the foot's own z. The rotation is set in world space, so any parent rotation
            // is overridden.
            foot.SetPositionAndRotation(new Vector3(pos.x + local.x, pos.y + local.y, foot.position.z), Quaternion.Euler(0f, 0f, angle));
        }

        void OnFootLanded(Vector3 worldPos, float strength, bool left, bool landing = false)
        {
            // Whether the landing is shown here, and whether this machine decides the noise and scent it leaves.
            bool show = Showing;
            // Ordinary strides only make noise and scent when Relevance is off. Explicit landings
            // (rolls, touchdowns) always do on the deciding machine.
            bool send = Net.Authority.Decides && (landing || !Relevance.Enabled);

            // Landed fires on every path, so listeners see each step even when nothing is shown or
            // sent.
            if (!show && !send)
            {
                Landed?.Invoke(left, strength);
                return;
            }

            if (show && footstepPrefab != null)
            {
                Instantiate(footstepPrefab, worldPos, Quaternion.identity);
            }

            FootstepSoundMaterial under = GroundUnder(worldPos);
            float depth = WaterArea.DepthAt(worldPos);
            float subsurface = GroundState.WaterAt(worldPos);

            // Beside the shore the water is still under the foot - somewhere between dry and ankle-deep - even though nothing in
            // it is deep enough to wade.
            float wet = System.Math.Max(depth, subsurface * 0.1f);
            // Wading starts at 0.03 water depth or 0.15 soak.
            bool wade = wet > 0.03f || subsurface > 0.15f;
            // Water overrides any collider material. The result is null when no material is found
            // and the ground is dry.
            GroundMaterial? ground = wade ? GroundMaterial.Water : under != null ? under.material : (GroundMaterial?)null;

            float mud = 0f;
            if (show)
            {
                mud = GroundWet.Mud(worldPos, ground);
                if (!wade)
                {
                    // Marshy ground off the shore counts as half mud.
                    mud = System.Math.Max(mud, WaterArea.MarshAt(worldPos) * 0.5f);
                }

                // Mud above 0.15 zeroes the wetness, matching WetStep's mud branch.
                float wetness = mud > 0.15f ? 0f : WetAt(worldPos); // In mud, the mud's sound stands for the wet.

                // MoveSounds gets the collider material and the water state separately. When it
                // declines the step, this component's own clips play instead.
                if (!MoveSounds.Ready || !Sounds.Step(worldPos, strength, under != null ? under.material : (GroundMaterial?)null, depth, wade, wetness, mud, landing)) // Otherwise this component's own sounds play them.
                {
                    wetness = PlayOwn(worldPos, strength, under, wet, wade, ground, mud);
                }

                ImpactEffects.Step(worldPos, ground, strength, mud, wetness);
            }

            if (!wade && send)
            {
                Scent.Lay(worldPos, player, strength); // Wading leaves no smell - the water removes it, and would hide any.
            }

            if (show)
            {
                Footprints.Stamp(worldPos, ground, player != null ? player.LastDirection : Dir.None, left, strength, this, mud);
            }

            Landed?.Invoke(left, strength);

            if (player != null && send)
            {
                Noise.Make(worldPos, StepRange(player, strength, ground), NoiseKind.Step, player);
            }
        }

        // How far a footfall is heard, which depends on its gait rather than the distance covered - its own deliberately, so
        // guards can be told by how far a footfall carried rather than by how faint it sounds: running wakes, a walk is
        // ordinary, a crouch carries hardly past the foot.
        static float StepRange(Character who, float strength, GroundMaterial? ground)
        {
            // A walk at strength 1 on gravel carries 1.8 * 1 * 1.35 = 2.43. A sprint in water
            // carries 5.2. A crouch at strength 0 on carpet carries 0.6 * 0.6 * 0.55 = 0.2.
            return (who.IsSprinting ? 4f : who.IsCrouching ? 0.6f : 1.8f) * (0.6f + strength * 0.4f) * Loudness(ground);
        }

        // This body's footfall at a spot, graded by the ground found under it.
        public void StepHeard(Vector2 at, float strength)
        {
            FootstepSoundMaterial under = GroundUnder(at);
            Heard(player, at, strength, under != null ? under.material : (GroundMaterial?)null);
        }

        // Whoever's footfall, without a known material: heard as dry ground unless it is in water.
        public static void StepHeardBy(Character who, Vector2 at, float strength)
        {
            Heard(who, at, strength, null);
        }

        static void Heard(Character who, Vector2 at, float strength, GroundMaterial? material)
        {
            // Same wading rule as OnFootLanded; keep the two thresholds in step.
            float wet = System.Math.Max(WaterArea.DepthAt(at), GroundState.WaterAt(at) * 0.1f);
            bool wade = wet > 0.03f || GroundState.WaterAt(at) > 0.15f;
            GroundMaterial? ground = wade ? GroundMaterial.Water : material;

            if (!wade)
            {
                Scent.Lay(at, who, strength);
            }

            // The noise is made only for a known body.
            if (who != null)
            {
                Noise.Make(at, StepRange(who, strength, ground), NoiseKind.Step, who);
            }
        }

        // How loud a gait is relative to ground: soft ground muffles it, hard and loose ground carries it further.
        static float Loudness(GroundMaterial? ground)
        {
            // Null and any unlisted material count as 1.
            return ground switch
            {
                GroundMaterial.Carpet => 0.55f,
                GroundMaterial.Grass => 0.7f,
                GroundMaterial.Snow => 0.75f,
                GroundMaterial.Mud => 0.8f,
                GroundMaterial.Dirt => 0.85f,
                GroundMaterial.Floor => 1.15f,
                GroundMaterial.Tiles => 1.2f,
                GroundMaterial.Wood => 1.25f,
                GroundMaterial.Water => 1.3f,
                GroundMaterial.Gravel => 1.35f,
                _ => 1f,
            };
        }

        // This component's own footstep sounds, used when MoveSounds doesn't play the step: ground or water, rustle,
        // armour, then the wet or muddy layer.
        float PlayOwn(Vector3 worldPos, float strength, FootstepSoundMaterial under, float water, bool wading, GroundMaterial? ground, float mud)
        {
            AudioResource step = GetFootstepSound(under);
            if (wading)
            {
                AudioResource wet = SoundFor(GroundMaterial.Water);
                if (wet != null)
                {
                    step = wet;
                }
            }

            if (step != null)
            {
                // Volume runs 0.3 to 1 with strength. Wading adds up to half again, reached at 0.4
                // depth.
                AudioManager.SpawnSound(step, worldPos, true, soundRange, (0.3f + strength * 0.7f) * (wading ? 1f + Mathf.Clamp01(water / 0.4f) * 0.5f : 1f), false, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Footsteps, false, false);
            }

            // Light steps, strength 0.3 or less, make no rustle.
            if (rustleSound != null && strength > 0.3f)
            {
                AudioManager.SpawnSound(rustleSound, worldPos, true, soundRange, strength * 0.4f, false, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Footsteps, false, false);
            }

            // Armour worn clanks with the step, as loud as how much of it there is.
            float clank = armorSound != null ? ArmorPiece.Clank(player) : 0f;
            if (clank > 0.05f)
            {
                AudioManager.SpawnSound(armorSound, worldPos, true, soundRange, armorVolume * clank * (0.35f + strength * 0.65f), false, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Footsteps, false, false);
            }

            // The wetness returned comes from WetStep, which reads the patch again itself.
            return WetStep(worldPos, step, strength, ground, mud);
        }

        const float WetStart = 0.15f;

        // How wet the current patch of ground is, 0..1: rain falling on it outdoors, what has soaked into the ground, and
        // what the body is carrying.
        float WetAt(Vector2 worldPos)
        {
            WeatherSystem weather = WeatherSystem.Instance;
            // Rain counts only above 0.1 and outdoors; rain 0.55 gives 0.5.
            float rain = weather != null && weather.Rain > 0.1f && !InteriorZone.Covers(worldPos) ? Mathf.InverseLerp(0.1f, 1f, weather.Rain) : 0f;
            // Soak only counts above WetStart and is capped at 0.8.
            float ground = Mathf.InverseLerp(WetStart, 1f, GroundWet.At(worldPos)) * 0.8f;

            if (_wetness == null)
            {
                // A missing Wetness is looked up again on every call.
                _wetness = GetComponentInParent<Wetness>();
            }

            // The body's own wetness starts counting at 0.3 and is capped at 0.5.
            float body = _wetness != null ? Mathf.InverseLerp(WetStart + 0.15f, 1f, _wetness.Value) * 0.5f : 0f;

            return Mathf.Max(rain, Mathf.Max(ground, body));
        }

        // And wet ground adds the wet kind of the same step on top of it (df srcbase: drewet_feet plays the quieter wet version
        // over the regular one - it is not a different pair of sounds). Returns how much of this step the feet got.
        float WetStep(Vector2 worldPos, AudioResource step, float strength, GroundMaterial? ground, float mud)
        {
            float wetness = WetAt(worldPos);
            float volume = 0.3f + strength * 0.7f;

            // In mud the mud's sound plays instead of the ordinary wet layer, or a muffled water slosh where there is no mud sound.
            if (mud > 0.15f)
            {
                AudioResource bog = SoundFor(GroundMaterial.Mud);
                // Skips a layer that would repeat the clip already played as the base step.
                if (bog != null && bog != step)
                {
                    AudioManager.SpawnSound(bog, worldPos, true, soundRange, volume * Mathf.Lerp(0.4f, 1f, mud), false, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Footsteps, false, false);
                }
                else
                {
                    AudioResource wet = SoundFor(GroundMaterial.Water);
                    if (wet != null && wet != step)
                    {
                        // Slapping it back up out of it - muffled and lighter than the dry click (df srcbase: drewet_feet over df_bogsnd).
                        AudioManager.SpawnSound(wet, worldPos, true, soundRange, volume * Mathf.Lerp(0.3f, 0.7f, mud), true, 0.55f, 0.7f, 1f, false, true, null, 1f, AudioBus.Footsteps, false, false);
                    }
                }

                // In mud, the ordinary wet layer never plays and the feet report no wetness.
                return 0f;
            }

            if (wetness <= 0f)
            {
                return 0f;
            }

            AudioResource wetSound = SoundFor(GroundMaterial.Water);
            if (wetSound != null && wetSound != step)
            {
                AudioManager.SpawnSound(wetSound, worldPos, true, soundRange, volume * Mathf.Lerp(0.25f, 0.75f, wetness), false, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Footsteps, false, false);
            }

            return wetness;
        }

        AudioResource SoundFor(GroundMaterial material)
        {
            if (footstepSounds == null)
            {
                return null;
            }

            // The first entry with a matching material and a clip wins.
            foreach (FootstepSoundData data in footstepSounds)
            {
                if (data.groundMaterial == material && data.clip != null)
                {
                    return data.clip;
                }
            }

            return null;
        }

        /// <summary>
        /// One buffer shared by every instance. Its contents are only valid until the next
        /// GroundUnder call.
        /// </summary>
        static readonly List<Collider2D> Overlaps = new();

        FootstepSoundMaterial GroundUnder(Vector2 worldPos)
        {
            // Triggers are included, so trigger-only material zones count.
            ContactFilter2D filter = new() { useLayerMask = true, layerMask = groundLayers, useTriggers = true };
            int count = Physics2D.OverlapPoint(worldPos, filter, Overlaps);

            FootstepSoundMaterial best = null;
            for (int i = 0; i < count; i++)
            {
                FootstepSoundMaterial fs = Overlaps[i].GetComponentInParent<FootstepSoundMaterial>();
                // The highest priority wins; on a tie, the first collider found is kept.
                if (fs != null && (best == null || fs.priority > best.priority))
                {
                    best = fs;
                }
            }

            return best;
        }

        AudioResource GetFootstepSound(FootstepSoundMaterial best)
        {
            // Every path without a matching clip falls back to footstepSound, which may itself be
            // null.
            if (footstepSounds == null || footstepSounds.Length == 0)
            {
                return footstepSound;
            }

            if (best == null)
            {
                return footstepSound;
            }

            foreach (FootstepSoundData data in footstepSounds)
            {
                if (data.groundMaterial == best.material && data.clip != null)
                {
                    return data.clip;
                }
            }

            return footstepSound;
        }
    }
}
