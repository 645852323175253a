using System.Collections.Generic;
using Animals;
using Audio;
using Core;
using Environment;
using Net;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Takes a character onto a horse and off it again: the approach, the mount, the reins,
    /// the dismount and the flight when he is thrown.
    /// </summary>
    [DefaultExecutionOrder(29001)]
    [DisallowMultipleComponent]
    public sealed class Riding : MonoBehaviour
    {
        /// <summary>How the reins are held on this machine.</summary>
        public enum Steering { Reins, Mouse, Screen }

        public const string SteerPref = "Setting.RideSteer";
        const string MouseSteerPref = "Setting.MouseSteer";
        public static Steering Steer
        {
            // With no saved choice, the default follows the mouse-steer setting: 0 gives Screen,
            // anything else or nothing saved gives Reins.
            get => (Steering)PlayerPrefs.GetInt(
                SteerPref,
                PlayerPrefs.GetInt(MouseSteerPref, 1) == 0 ? (int)Steering.Screen : 0);
            // Only the new key is written; the mouse-steer setting is left as it was.
            set => PlayerPrefs.SetInt(SteerPref, (int)value);
        }

        public enum Phase
        {
            None,        // on his own feet
            Approach,    // coming up alongside, matching the horse's pace
            Mounting,    // the mounting action is playing; the body is borrowed
            Seated,      // reins in hand
            Reining,     // had his hand off them; his own input makes the next step
            Dismounting, // coming down
            Airborne,    // off in mid-air
        }

        public const float VaultFrom = 3f;

        /// <summary>The speeds asked of the horse at each gait.</summary>
        public static readonly float[] Paces = { 1.5f, 3.6f, 6f, 9f };

        /// <summary>The fastest a horse may go and still be vaulted onto.</summary>
        const float Catchable = 8.5f;

        /// <summary>How long the approach may take before stepping off instead.</summary>
        const float ApproachFor = 2.5f;
        /// <summary>Close enough to a route mark to count as there.</summary>
        const float There = 0.08f;
        /// <summary>Slower than this the horse counts as standing.</summary>
        const float StillEnough = 0.5f;
        /// <summary>How long, once level, a rider may wait on a moving horse before giving up.</summary>
        const float WaitFor = 1.5f;
        const float Gravity = 10f;
        const float RunOut = 7f;
        const float RollBefore = 0.18f;
        const float RollAfter = 0.1f;
        /// <summary>How long the body takes to settle after landing.</summary>
        const float Blend = 0.15f;
        const float HandsBlend = 0.08f;
        /// <summary>The time over which the falling torso sits back upright.</summary>
        const float Straighten = 0.18f;
        /// <summary>How much of the asked turn the legs follow.</summary>
        const float LegTurn = 0.35f;
        Character _who;
        Rigidbody2D _rb;
        Collider2D _own;
        Horse _horse;
        HorseRider _rider;
        /// <summary>
        /// +1 or −1: the flank of the horse he is on.
        /// </summary>
        int _side;
        float _since;
        float _arrivedAt = -1f;
        float _approachFor;
        float _speedWas;
        bool _vault;
        bool _thrown;
        bool _begunThisFrame;
        bool _rollAsked;
        bool _keysFreed;
        float _rollAskedAt = float.NegativeInfinity;
        /// <summary>
        /// The frame the last ride ended, so a start on that same frame is refused.
        /// </summary>
        int _endedFrame = -1;
        // The marks, in the horse's own space, the approach walks through in turn.
        readonly List<Vector2> _route = new();
        /// <summary>
        /// The horse's size, kept for the flight once the horse is gone.
        /// </summary>
        float _unit = 1.3f;

        /// <summary>How far the camera rises while he is up. Zero while on his feet.</summary>
        public float CameraLift { get; private set; }
        public Vector2 CameraLead { get; private set; }
        /// <summary>How much wider to see, with how fast this horse is going.</summary>
        public float CameraWiden { get; private set; } = 1f;
        /// <summary>How fast this horse is going, against what it reaches: zero off it or standing still, one at full gallop.</summary>
        public float SpeedShare => _horse != null && Now != Phase.Airborne ? Mathf.Clamp01(_horse.Speed / 12f) : 0f;

        /// <summary>
        /// Negative infinity while no thrown landing is waiting for a roll.
        /// </summary>
        float _thrownAt = float.NegativeInfinity;
        Vector2 _thrownWith;
        /// <summary>
        /// Negative while no glide is waiting.
        /// </summary>
        float _coastWith = -1f;
        Vector2 _coastWay;
        bool _unhorsed;
        Vector2 _overWay;
        /// <summary>
        /// How much releasing the horse frightens it: 1 after a throw, Unhorse's argument after a
        /// knock-off.
        /// </summary>
        float _fright = 1f;

        public Phase Now { get; private set; }
        /// <summary>Whether he is sitting in the saddle with the pose drawn.</summary>
        public bool Sat => (Now == Phase.Seated || Now == Phase.Reining) && _rider != null && _rider.Posed;
        /// <summary>Anywhere between starting the approach and landing again.</summary>
        public bool Busy => Now != Phase.None;
        /// <summary>The mount he is attached to.</summary>
        public Horse Horse => _horse;
        /// <summary>The one he last mounted.</summary>
        public Horse Last { get; private set; }
        /// <summary>The rider pose drawn for him, while he owns his body and is not in the air.</summary>
        public HorseRider RiderDrawn =>
            !OwnsRoot || Now == Phase.Airborne ? null : _rider;
        /// <summary>The borrowed rider, while it is live.</summary>
        public HorseRider Lent =>
            _rider != null && _rider.Live ? _rider : null;
        public Transform HandRight => _handR;
        public Transform HandLeft => _handL;
        /// <summary>
        /// Starts far enough back that HandsFree is false before any LetGo.
        /// </summary>
        int _freeFrame = -10;

        /// <summary>Frees the hands from the reins this frame and the next.</summary>
        public void LetGo()
        {
            // Must be called every frame to keep the hands free; the effect lapses one frame after
            // the last call.
            _freeFrame = Time.frameCount;
        }

        /// <summary>Whether <see cref="LetGo"/> reached here this frame or the one before.</summary>
        public bool HandsFree => Busy && Time.frameCount - _freeFrame <= 1;

        /// <summary>The ground beside the horse on its near side.</summary>
        public bool Beside(out Vector2 ground)
        {
            ground = default;
            if (!OwnsRoot || _horse == null || Now == Phase.Airborne) return false;
            ground = _horse.ToWorld(new Vector2(_horse.Cut.seat.x,
                _horse.NearSide * (_horse.HalfWidth + 0.45f)));
            return true;
        }
        // Set while the ride has taken over his body.
        public bool OwnsRoot { get; private set; }
        /// <summary>An index into <see cref="Paces"/>.</summary>
        public int Gait { get; private set; }

        public static Riding Of(Character who)
        {
            if (who == null) return null;
            // Found or added once, then cached on the Character.
            if (who.Riding == null)
            {
                if (!who.TryGetComponent(out Riding found))
                    found = who.gameObject.AddComponent<Riding>();
                who.Riding = found;
            }
            return who.Riding;
        }

        void Awake()
        {
            _who = GetComponent<Character>();
            _rb = GetComponent<Rigidbody2D>();
            _own = GetComponent<Collider2D>();
            // Only a player gets a HorseCall.
            if (_who is PlayerMovement && !TryGetComponent<HorseCall>(out _))
                gameObject.AddComponent<HorseCall>();
        }

        void Start()
        {
            if (_who.Health != null) _who.Health.onDied.AddListener(Died);
        }

        void OnEnable() { HorseMount.Mounting += Begin; }

        void OnDisable()
        {
            HorseMount.Mounting -= Begin;
            // Disabling mid-ride gives him his body back.
            if (Busy) Abandon();
        }

        /// <summary>The press that starts the taking of the reins, from either side.</summary>
        public void Begin(PlayerMovement player, Horse horse, float side)
        {
            // Refused while busy, when online for a horse the network has not granted, and on the
            // frame a ride ended, so the press that ended one cannot start another.
            if (player != _who || Busy || horse == null || Authority.Online && !Net.Npcs.MountNet.Granted(horse)
                || Time.frameCount == _endedFrame) return;
            if (_who.Leading != null) _who.Leading.Release();

            _horse = horse;
            _side = side >= 0f ? 1 : -1;
            _since = 0f;
            _arrivedAt = -1f;
            _speedWas = horse.Speed;
            // A longer approach for the faster horse.
            _approachFor = ApproachFor + horse.Speed * 0.15f;
            _begunThisFrame = true;
            _thrown = false;
            // Seeded now so a throw before the first Update still has a velocity to use.
            _lastHorseVelocity = horse.Velocity;
            Gait = 0;
            Sheathe();

            // Catch it running alongside, sprinting and fresh, and he vaults on with the horse
            // still going. Otherwise he walks up and mounts it standing.
            Vector2 runner = _rb != null ? _rb.linearVelocity : Vector2.zero;
            float angle = Vector2.Angle(runner, horse.Velocity);
            float burden = _who.Footing != null ? _who.Footing.Burden : 0f;
            // A vault needs the horse above its pace for 3 and no faster than 8.5, him sprinting
            // within 2.5 of its velocity and under 30° off its heading, a burden under 0.6, and
            // the stamina to act.
            _vault = horse.Speed > horse.Paced(3f) && horse.Speed <= Catchable
                     && _who.IsSprinting
                     && (runner - horse.Velocity).magnitude < ApproachFor
                     && angle < 30f
                     && burden < 0.6f
                     && (_who.Stamina == null || _who.Stamina.CanAct);
            if (_vault)
            {
                // He lands in the saddle at the gait nearest the horse's current speed.
                Gait = Nearest(horse);
                if (!Borrow()) return;
                _rider.Act = new VaultMount(_side, Drawn(transform.position));
                Now = Phase.Mounting;
                return;
            }

            _route.Clear();
            // Marks are in the horse's space: x along it, y across it, with _side picking the
            // flank.
            Vector2 from = horse.ToLocal(transform.position);
            float barrel = horse.Cut.bar.x;
            // Coming from ahead or behind, go round to the side first.
            if (from.x > barrel + 0.5f) _route.Add(new Vector2(0.7f, _side * 0.9f));
            else if (from.x < barrel - 0.5f) _route.Add(new Vector2(-0.6f, _side * 0.9f));

            _route.Add(new Vector2(barrel + 0.28f, _side * 0.56f));

            Now = Phase.Approach;
            // No running into the body he is about to get on.
            horse.Pass(_own, true);
        }

        /// <summary>
        /// Puts him straight into the saddle with no approach or mounting action.
        /// </summary>
        public bool Sit(Horse horse)
        {
            if (Busy || horse == null || !horse.CanBeRidden || horse.Rider != null || !_who.IsAlive) return false;
            if (_who.Leading != null) _who.Leading.Release();
            _horse = horse;
            _side = horse.NearSide >= 0f ? 1 : -1;
            _since = 0f;
            _begunThisFrame = true;
            _thrown = false;
            _lastHorseVelocity = horse.Velocity;
            Gait = Nearest(horse);
            Sheathe();
            if (!Borrow()) return false;
            _rider.Act = null;
            Now = Phase.Seated;
            // With no mounting act, the horse is marked ridden at once.
            _horse.RiddenBy = _who;
            return true;
        }

        /// <summary>
        /// Knocks him off the back of the horse and sends him flying.
        /// </summary>
        public bool Unhorse(Vector2 push, float up = 1.4f, float fright = 0.3f)
        {
            if (!OwnsRoot || _horse == null || Now == Phase.Airborne) return false;
            Vector2 away = -_horse.WayToWorld(Vector2.right);
            // The knock leans toward the horse's back: its backward way weighted 1.2 against the
            // push's unit direction.
            _overWay = (away * 1.2f + push.normalized).normalized;
            _unhorsed = true;
            _thrown = true;
            _fright = fright;
            // Launched with 55% of the horse's velocity plus the push.
            Fling(_horse.Velocity * 0.55f + push, up);
            return true;
        }

        static int Nearest(Horse horse)
        {
            int at = 0;
            for (int i = 1; i < Paces.Length; i++)
                if (Mathf.Abs(horse.Paced(Paces[i]) - horse.Speed)
                    < Mathf.Abs(horse.Paced(Paces[at]) - horse.Speed)) at = i;
            return at;
        }

        /// <summary>
        /// Replaces the run input while he is making his way over: toward the next route mark.
        /// Pushing away from it gives up the approach and keeps what he meant.
        /// </summary>
        public Vector2 ApproachInput(Vector2 keys, out bool sprint)
        {
            // He never sprints on the approach.
            sprint = false;
            if (Now != Phase.Approach || _route.Count == 0) return keys;
            Vector2 way = _horse.ToWorld(_route[0]) - (Vector2)transform.position;
            // Against it is a change of plan.
            if (keys.sqrMagnitude > RollAfter && Vector2.Dot(keys.normalized, way.normalized) < -0.3f)
            {
                Abandon();
                return keys;
            }

            if (way.magnitude <= There) return Vector2.zero;
            // Full speed from 0.18 away, easing to about two thirds just outside There.
            return way.normalized * Mathf.Clamp01(way.magnitude / 0.3f + 0.4f);
        }

        void Approach()
        {
            // The horse is held for the whole approach.
            _horse.Hold();
            if (!_who.IsAlive || !_who.enabled || _who.IsDown || _who.Panic.HasValue || _who.IsStaggered
                || _since > _approachFor || !_horse.CanBeRidden)
            {
                Abandon();
                return;
            }

            Vector2 way = _horse.ToWorld(_route[0]) - (Vector2)transform.position;
            if (way.magnitude > There)
            {
                // Close to the last mark, face along the horse rather than across it.
                if (_route.Count == 1 && way.magnitude < 0.35f)
                    _who.SetFacingOverride(_horse.ToWorld(new Vector2(_route[0].x, 0f)) - (Vector2)transform.position);
                return;
            }
            if (_route.Count > 1) { _route.RemoveAt(0); return; }

            // Taken once, on the first frame he stands on the final mark.
            if (_arrivedAt < 0f) _arrivedAt = _since;
            float held = _horse.Speed;
            // A horse that slowed since last frame counts as giving way, which keeps the wait
            // going.
            bool overtaken = held < _speedWas - 0.01f;
            _speedWas = held;
            if (held > StillEnough)
            {
                // A horse that keeps going without slowing is given up on after a while.
                if (_since - _arrivedAt > WaitFor && !overtaken) Abandon();
                return;
            }

            if (!Borrow()) return;
            _rider.Act = new StandMount(_side, Drawn(transform.position));
            Now = Phase.Mounting;
        }

        /// <summary>
        /// The reins: steering and gait changes while seated, or once the mount has handed over control.
        /// </summary>
        public void Rein(Vector2 way, int step, bool turnOnly = false)
        {
            RiderAct act = _rider != null ? _rider.Act : null;
            // Input counts only while seated or reining, or while mounting once the act has passed
            // its Control time.
            if (Now != Phase.Seated && Now != Phase.Reining
                && (Now != Phase.Mounting || act == null || act.t < act.Control))
                return;
            if (step != 0) Gait = Mathf.Clamp(Gait + step, 0, Paces.Length - 1);
            if (Now == Phase.Reining)
            {
                // After letting go of the reins, the keys must first come to rest; only a fresh
                // push takes the reins back, so keys still held from asking off do not cancel it.
                if (way.sqrMagnitude <= 0.01f) _keysFreed = true;
                else if (_keysFreed) Now = Phase.Seated;
                if (Now == Phase.Reining) return;
            }

            // Hands off the reins: the horse keeps its gait and only follows his legs.
            if (HandsFree && _horse.Speed > 0.5f)
                _horse.Drive(Legs(way), _horse.Paced(Paces[Gait]));
            else
                _horse.Drive(Steady(way), way.sqrMagnitude > 0.01f && !turnOnly ? _horse.Paced(Paces[Gait]) : 0f);
        }

        /// <summary>
        /// A direction turned only part of the way from straight ahead toward the keys.
        /// </summary>
        Vector2 Legs(Vector2 way)
        {
            Vector2 ahead = _horse.WayToWorld(Vector2.right);
            if (way.sqrMagnitude < 0.01f) return ahead;
            // Keys 90° to the left turn the horse only 31.5°.
            float turn = Vector2.SignedAngle(ahead, way) * LegTurn;
            float angle = Mathf.Atan2(ahead.y, ahead.x) + turn * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        /// <summary>
        /// The asked direction, turned less sharply the more the mounted hands are lowered.
        /// </summary>
        public Vector2 Steady(Vector2 way)
        {
            MountedHands hands = MountedHands.Of(_who);
            if (hands == null || _horse == null || hands.Lowered < 0.05f || way.sqrMagnitude < 1e-6f)
                return way;

            Vector2 ahead = _horse.WayToWorld(Vector2.right);
            // Hands lowered 0 give the full turn and 1 gives 30%; a 90° ask with the hands half
            // lowered turns 58.5°.
            float turn = Vector2.SignedAngle(ahead, way) * Mathf.Lerp(1f, 0.3f, hands.Lowered);
            float angle = Mathf.Atan2(ahead.y, ahead.x) + turn * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * way.magnitude;
        }

        /// <summary>
        /// Asks to get off: a leap straight away, or the reins let go so the horse halts first.
        /// Ignored on the frame the ride began.
        /// </summary>
        public void AskOff(bool leap, Vector2 keys)
        {
            if (_begunThisFrame) return;
            if (Now == Phase.Approach)
            {
                Abandon();
                return;
            }
            if (Now != Phase.Seated && Now != Phase.Reining) return;

            int side = SideOff(keys);
            // No side has room: the request is dropped and he stays up.
            if (side == 0) return;
            _side = side;

            if (leap)
            {
                _rider.Act = new LeapOff(_side);
                Now = Phase.Dismounting;
            }
            else
            {
                // The keys must be released before Rein hands control back.
                _keysFreed = false;
                Now = Phase.Reining;
            }
        }

        /// <summary>Asks for a roll on landing, while in the air.</summary>
        public bool TimedRoll()
        {
            if (Now != Phase.Airborne) return false;
            // A second press keeps the first press's time, so pressing early and again just before
            // landing still misses the window.
            if (_rollAsked) return true;
            _rollAsked = true;
            _rollAskedAt = Time.time;
            return true;
        }

        /// <summary>
        /// Which side to get off: the one the keys point to, else the outside of the horse's
        /// turn, else his own side, else the other, whichever first has room.
        /// </summary>
        int SideOff(Vector2 keys)
        {
            int from = 0;
            if (keys.sqrMagnitude > RollAfter)
            {
                // The keys' direction is measured across the horse; under 0.3 sideways picks no
                // side.
                float to = _horse.ToLocal(transform.position + (Vector3)keys.normalized).y
                           - _horse.ToLocal(transform.position).y;
                if (Mathf.Abs(to) > 0.3f) from = to > 0f ? 1 : -1;
            }
            // A moving horse turning harder than 0.3 puts him off on the outside of the turn: a
            // positive turn gives the -1 side.
            int with = _horse.Speed > StillEnough && Mathf.Abs(_horse.Turning) > 0.3f
                ? (_horse.Turning > 0f ? -1 : 1) : 0;

            // Zero means no preference and is skipped.
            foreach (int side in new[] { from, with, _side, -_side })
                if (side != 0 && Room(side)) return side;
            return 0;
        }

        /// <summary>Whether a man can stand on that side: where his feet will be when he lands, or beside him now.</summary>
        bool Room(int side)
        {
            float distance = _horse.HalfWidth + 0.55f;
            Vector2 now = _horse.ToWorld(new Vector2(_horse.Cut.seat.x, side * distance));
            // How far this horse travels before he hits the ground.
            float speed = _horse.Velocity.magnitude;
            // At a speed of 7 that is 3.15 units in 0.45 s plus 3.5 more, 6.65 ahead of the spot
            // beside him.
            Vector2 lands = now + _horse.Velocity * 0.45f
                          + _horse.Velocity.normalized * (speed * speed / 14f);
            // Room at either the landing spot or the spot beside him now is enough.
            return Lands(lands) || Lands(now);
        }

        /// <summary>One spot a man might land on: not in the water, on the mesh, and reachable from the horse.</summary>
        bool Lands(Vector2 landing)
        {
            if (WaterArea.DepthAt(landing) > 0.3f) return false;
            if (!NavPath.TryPlaceOnMesh(landing, out Vector2 foot, 1.5f)) return false;
            // The mesh point must lie within 0.2 of the spot and be reachable on foot from the
            // horse.
            return (foot - landing).sqrMagnitude < 0.04f
                && NavPath.IsWalkable(_horse.transform.position, foot);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            _since += dt;
            // Runs every frame, even when not riding, since the glide and fall after a landing
            // come after the ride has ended.
            Settle();
            // With zero delta (paused) nothing advances; _begunThisFrame is still cleared.
            if (!Busy || dt <= 0f) { _begunThisFrame = false; return; }

            // A horse destroyed without passing through here must not leave this man
            // floating wherever his anchor last was.
            if (_horse == null && Now != Phase.Airborne) { Abandon(); return; }
            // Kept from before the horse went down, for the throw.
            if (_horse != null && !_horse.IsDown) _lastHorseVelocity = _horse.Velocity;

            switch (Now)
            {
                case Phase.Approach: Approach(); break;
                case Phase.Mounting:
                case Phase.Seated:
                case Phase.Reining:
                case Phase.Dismounting: if (!Thrown()) OnHorse(dt); break;
                case Phase.Airborne: Fly(dt); break;
            }
            // Cleared only after this frame's step, so an AskOff from the press that began the
            // ride is ignored.
            _begunThisFrame = false;
        }

        void OnHorse(float dt)
        {
            RiderAct act = _rider.Act;
            float burden = _who.Footing != null ? _who.Footing.Burden : 0f;
            if (act != null)
            {
                float from = act.t;
                // Run slower under a burden.
                act.t += dt / (1f + LegTurn * burden);
                if (act.Cues != null)
                    foreach ((float at, string what, float volume) in act.Cues)
                        if (from < at && act.t >= at) Hear(what, volume);
                if (act.SitAt >= 0f && from < act.SitAt && act.t >= act.SitAt)
                {
                    // The horse takes his weight as he sits, harder after a vault.
                    _horse.Jolt(_side, _vault ? 1f : 0.6f);
                }
                if (act.Weight > 0f) _horse.Bear(_side, act.Weight);
                // Until control is handed over, a moving mount keeps going and a standing one holds.
                bool mounting = act is VaultMount or LeapOff;
                if (mounting && act.t < act.Control)
                    _horse.Drive(_horse.WayToWorld(Vector2.right), _horse.Pacing);
                else if (!mounting && act.t < act.Control)
                    _horse.Hold();
                if (act is LeapOff && act.t >= act.Release) { Leap(); return; }
                if (act is HaltDismount && act.t >= act.Release)
                {
                    // Down from a halted horse: he takes it by the lead if he can, else lets it go.
                    Horse rode = _horse;
                    Landed(Vector2.zero, rolled: false, feetHeard: true);
                    if (_who.Leading == null || !_who.Leading.Take(rode, inHand: true))
                        rode.Release(transform.position, 0f);
                    return;
                }

                // Only a finished mount seats him and marks the horse ridden.
                if (act.Done && act is StandMount or VaultMount) { _rider.Act = null; Now = Phase.Seated; _horse.RiddenBy = _who; if (_who is PlayerMovement) Achievements.Unlock("IN_THE_SADDLE"); }
            }

            if (Now == Phase.Reining)
            {
                // Nothing is being asked, so the horse slows to a halt.
                _horse.Hold();
                // Stopped with the hand off the reins: he climbs down.
                if (_horse.Speed <= 0.5f) { _rider.Act = new HaltDismount(_side); Now = Phase.Dismounting; }
            }

            // Without a drawn pose, nothing below runs, the camera included.
            if (!_rider.Posed) return;
            Snap();
            _who.SetFacingOverride(_horse.WayToWorld(Vector2.right));
            // Smoothing, never a snap.
            CameraLift = Mathf.Lerp(CameraLift,
                0.6f * _rider.Shown.hip.y * _horse.UnitSize,
                1f - Mathf.Exp(-dt / 0.15f));
            // Each smoothing uses 1 − e^(−dt/τ), so it settles at the same rate at any frame rate;
            // τ is 0.15 s, 0.35 s and 0.8 s. At full gallop the lead is 0.4 of the velocity and
            // the view 1.18 times wider.
            float share = SpeedShare;
            CameraLead = Vector2.Lerp(CameraLead,
                _horse.Velocity * (0.2f + 0.2f * share),
                1f - Mathf.Exp(-dt / LegTurn));
            CameraWiden = Mathf.Lerp(CameraWiden, 1f + 0.18f * share * share,
                1f - Mathf.Exp(-dt / 0.8f));
        }

        /// <summary>Wherever the drawn pose puts his hip, seen from the ground now.</summary>
        void Snap()
        {
            RiderPose pose = _rider.Shown;
            // The pose's z is the horse's across axis, as in Drawn.
            Put(_horse.ToWorld(new Vector2(pose.hip.x, pose.hip.z)));
        }

        /// <summary>
        /// On the rigidbody as well as the transform, so the position holds before physics runs.
        /// </summary>
        void Put(Vector2 at)
        {
            _rb.position = at;
            transform.position = new Vector3(at.x, at.y, transform.position.z);
        }

        void FixedUpdate()
        {
            // While he is up, his kinematic body carries the horse's velocity.
            if (OwnsRoot && _horse != null && Now != Phase.Airborne)
                _rb.linearVelocity = _horse.Velocity;
        }

        /// <summary>
        /// Whether the horse has gone from under him, or he can no longer ride; if so he is
        /// set down or thrown.
        /// </summary>
        bool Thrown()
        {
            bool gone = _horse == null || !_horse.isActiveAndEnabled
                        || _horse.Rider != _rider || _rider == null || !_rider.Live;
            // Horse still under him, rideable, and he is on his feet and not panicking: nothing to
            // do.
            if (!gone && _horse.CanBeRidden && !_who.IsDown && !_who.Panic.HasValue) return false;

            // Not yet committed to the mount: he just steps back down.
            RiderAct act = _rider != null ? _rider.Act : null;
            // Before the act's Commit time, with the horse still there, he steps down without
            // being thrown.
            if (Now == Phase.Mounting && act != null && act.t < act.Commit && !gone)
            {
                _horse.Release(transform.position, 0f);
                Landed(Vector2.zero, rolled: false);
                return true;
            }

            // Thrown away from the side the horse falls to; else toward its near side; else toward
            // the side he mounted from.
            float side = _horse != null && _horse.FallSide != 0f ? -_horse.FallSide
                : _horse != null ? _horse.NearSide : _side;
            // Without a horse, the size kept from the last one is used.
            float unit = _horse != null ? _horse.UnitSize : _unit;
            // The way it was going before it went down.
            Vector2 launch = _lastHorseVelocity * 0.9f + (_horse != null
                ? _horse.WayToWorld(new Vector2(0f, side)) * ApproachFor * unit
                : Vector2.zero);
            // A throw always frightens the horse fully and never counts as being knocked off
            // backwards.
            _thrown = true;
            _unhorsed = false;
            _fright = 1f;
            Fling(launch, 1.2f);
            return true;
        }

        /// <summary>A leap off to the side, harder off a moving horse.</summary>
        void Leap()
        {
            // Pushed 3.2 across off a moving horse, 2 off a standing one, and slightly backward.
            float sideways = _horse.Speed > StillEnough ? 3.2f : 2f;
            Vector2 launch = _horse.Velocity + _horse.WayToWorld(new Vector2(-0.5f, _side * sideways)) * _horse.UnitSize;
            // The horse is jolted toward the other side.
            _horse.Jolt(-_side, 0.5f);
            _thrown = false;
            _unhorsed = false;
            Fling(launch, 0.8f);
        }

        void Fling(Vector2 launch, float up)
        {
            // The height his body was at when it came off, and the way he was
            // facing — read before the body is handed back, while both are still there.
            float height = 0f;
            int facing = 3;
            if (_rider != null && _horse != null && _rider.Posed)
            {
                height = Mathf.Max(0f, _rider.Shown.hip.y - StandingHip());
                facing = _rider.BodyFacing;
            }
            // Where he was turned to when it came off, so the fall starts from it.
            _leanFrom = _body != null ? Signed(_body.localEulerAngles.z) : 0f;
            if (_handsFound) { _handLWorld = _handL.position; _handRWorld = _handR.position; }
            _unit = _horse != null ? _horse.UnitSize : _unit;
            Vector2 at = transform.position;
            Unborrow();
            // The flippers hold the facing read from the pose until Restore clears them.
            foreach (DirectionFlipper flip in _flippers)
                if (flip != null) flip.SetOverride((Core.Enums.Dir)facing);
            if (_horse != null)
            {
                // Where the horse is let go: three units back along its heading when he was
                // knocked off, one unit to the side away from him when thrown, else where he was.
                // Only a throw frightens it.
                Vector2 where = _unhorsed ? at - _horse.WayToWorld(Vector2.right) * 3f
                    : _thrown ? at + _horse.WayToWorld(new Vector2(0f, -_side)) : at;
                _horse.Release(where, _thrown ? _fright : 0f);
            }
            // Fly moves him by hand, so the rigidbody starts still.
            _rb.linearVelocity = Vector2.zero;
            _flying = launch;
            _height = height;
            _rise = up;
            _flewAt = Time.time;
            // A roll asked during an earlier flight must not carry over.
            _rollAsked = false;
            _rollAskedAt = float.NegativeInfinity;
            Now = Phase.Airborne;
        }

        /// <summary>An angle from 0–360 into -180–180.</summary>
        static float Signed(float degrees) => degrees > 180f ? degrees - 360f : degrees;

        /// <summary>His hip height when standing, in the horse's pose units.</summary>
        float StandingHip()
        {
            if (_horse == null) return DefaultHip;
            return 7.64f / (31f * _horse.look.size);
        }

        /// <summary>Carried by gravity and his own momentum until he reaches the ground.</summary>
        void Fly(float dt)
        {
            // Height rises and falls under Gravity from the launch's upward speed: launched at 1.4
            // from saddle level, he is back down after 0.28 s; any starting height adds to that.
            _rise -= Gravity * dt;
            _height += _rise * dt;

            // Stopped at whatever is in the way rather than gliding through it, sliding along it.
            Vector2 step = _flying * dt;
            if (_own != null && step.sqrMagnitude > 1e-10f)
            {
                // Only layers his own layer collides with, and no triggers.
                var filter = new ContactFilter2D { useTriggers = false, useLayerMask = true };
                filter.SetLayerMask(Physics2D.GetLayerCollisionMask(gameObject.layer));
                float length = step.magnitude;
                // At most six hits are read; any more are dropped.
                int count = _own.Cast(step / length, filter, _hits, length + 0.01f);

                float farthest = length;
                Vector2 against = Vector2.zero;
                for (int i = 0; i < count; i++)
                {
                    Collider2D hit = _hits[i].collider;
                    if (hit == null) continue;
                    // The horse's own colliders never stop him.
                    if (_horse != null && hit.attachedRigidbody != null
                        && hit.attachedRigidbody.transform == _horse.transform) continue;
                    // Already touching a surface but moving away from it: not a block.
                    if (_hits[i].distance <= 0f && Vector2.Dot(_hits[i].normal, step) >= 0f) continue;
                    if (_hits[i].distance - 0.01f < farthest)
                    {
                        // Stopped 0.01 short of the surface so the next cast does not start inside
                        // it.
                        farthest = Mathf.Max(0f, _hits[i].distance - 0.01f);
                        against = _hits[i].normal;
                    }
                }

                Vector2 spent = step - step / length * farthest;
                step = step / length * farthest;
                if (against != Vector2.zero)
                {
                    // The rest of the step slides along the surface, and only the velocity into it
                    // is removed, so he skids along a wall instead of stopping dead.
                    step += spent - against * Vector2.Dot(spent, against);
                    _flying -= against * Mathf.Min(0f, Vector2.Dot(_flying, against));
                }
            }
            Put((Vector2)transform.position + step);
            // Still above ground: the landing waits.
            if (_height > 0f) return;

            _height = 0f;
            // Counts as a roll only if the press came within RollBefore times the burden window,
            // plus this frame, before touchdown: 0.18 s unburdened, 0.108 s at full burden. A
            // press made earlier than that is too old and he lands without a roll.
            bool rolled = _rollAsked && Time.time - _rollAskedAt <= RollBefore * Window() + dt;
            Landed(_flying, rolled);
        }

        void LateUpdate()
        {
            if (Now == Phase.Airborne) { if (_body != null) FlightPose(); return; }
            if (Time.time - _landedAt >= Blend) return;
            if (_body != null) Settling();
        }

        /// <summary>
        /// The body and feet lifted by the flight's height, the torso turned back upright or over
        /// after a knock-off, and the hands brought from where they were to their rest.
        /// </summary>
        void FlightPose()
        {
            float t = Time.time - _flewAt;
            Vector3 lift = Vector3.up * (_height * _unit);
            _body.localPosition = _bodyRest + lift;
            // Knocked off, he tips toward the knock, to 75% of OverAngle over 0.55 s; otherwise he
            // straightens from his lean over Straighten.
            float turn = _unhorsed ? Mathf.LerpAngle(_leanFrom, 0.75f * OverAngle(), S(t / 0.55f))
                : Mathf.Lerp(_leanFrom, 0f, S(t / Straighten));
            _body.localRotation = Quaternion.Euler(0f, 0f, turn);
            if (_feet != null) _feet.localPosition = _feetRest + lift;

            if (!_handsFound) return;
            // Taken once, on the first frame, relative to the body so its own turn carries them round too.
            if (t <= Time.deltaTime + 1e-4f)
            {
                _handLFrom = _handL.parent.InverseTransformPoint(_handLWorld);
                _handRFrom = _handR.parent.InverseTransformPoint(_handRWorld);
            }
            // The hands reach their rest within HandsBlend; when knocked off they splay out and
            // up, mirrored for the left hand.
            float grip = S(t / HandsBlend);
            Vector3 flings = _unhorsed ? new Vector3(0.07f, 0.12f, 0f) * S(t / 0.25f)
                : Vector3.zero;
            _handL.localPosition = Vector3.Lerp(_handLFrom, _handLRest + new Vector3(-flings.x, flings.y, 0f), grip);
            _handR.localPosition = Vector3.Lerp(_handRFrom, _handRRest + flings, grip);
        }

        /// <summary>How far over he falls, toward the way he was knocked.</summary>
        float OverAngle()
        {
            // The vertical part is halved so the fall leans more to the side; straight up gives
            // 0°, straight right −90°.
            Vector2 over = new Vector2(_overWay.x, _overWay.y * 0.5f);
            if (over.sqrMagnitude <= 1e-6f) return 0f;
            return Mathf.Atan2(-over.x, over.y) * Mathf.Rad2Deg;
        }

        /// <summary>From where his body and hands were on landing to where they are now.</summary>
        void Settling()
        {
            // LateUpdate runs after the animations have written the body and hands, so this blends
            // from the landed pose into theirs over Blend.
            float body = S((Time.time - _landedAt) / Blend);
            _body.localPosition = Vector3.Lerp(_bodyLanded, _body.localPosition, body);
            _body.localRotation = Quaternion.Slerp(_bodyTurnLanded, _body.localRotation, body);

            if (!_handsFound) return;
            _handL.localPosition = Vector3.Lerp(_handLLanded, _handL.localPosition, body);
            _handR.localPosition = Vector3.Lerp(_handRLanded, _handR.localPosition, body);
        }

        /// <summary>Smoothstep over 0–1.</summary>
        static float S(float x)
        {
            x = Mathf.Clamp01(x);
            // S(0.25) is about 0.156 and S(0.5) is 0.5.
            return x * x * (3f - 2f * x);
        }

        float _landedAt = float.NegativeInfinity;
        float _flewAt = -float.MaxValue;
        float _height;
        float _rise;
        Vector2 _flying;
        float _leanFrom;
        bool _handsFound;

        /// <summary>Where his things were left at the moment he landed.</summary>
        Vector3 _bodyLanded;
        Vector3 _handLLanded;
        Vector3 _handRLanded;
        Quaternion _bodyTurnLanded;
        Vector3 _handLRest;
        Vector3 _handRRest;
        Vector3 _handLWorld;
        Vector3 _handRWorld;
        Vector3 _handLFrom;
        Vector3 _handRFrom;

        /// <summary>The roll window, shorter under a burden.</summary>
        float Window() => 1f - 0.4f * (_who.Footing != null ? _who.Footing.Burden : 0f);

        void Hear(string what, float volume)
        {
            Vector2 at = transform.position;
            ProceduralLegs legs = GetComponentInChildren<ProceduralLegs>(true);
            switch (what)
            {
                // "Hop" and "Land" go only through the legs' sounds; every other cue plays from
                // the saddle set, with gear sounds for "Sit" and "Strain".
                case "Hop":
                    if (legs != null && MoveSounds.Ready) legs.Sounds.Hop(at, volume);
                    return;
                case "Land":
                    if (legs != null && MoveSounds.Ready) legs.Touchdown(volume);
                    return;
            }
            GameSounds.At("World/Saddle/" + what, at, volume, 8f, AudioBus.World);
            if (legs != null && MoveSounds.Ready && (what == "Sit" || what == "Strain"))
                legs.Sounds.Gear(at, what == "Sit" ? MoveSounds.Pace.Sprint : MoveSounds.Pace.Run, volume * 0.8f);
        }

        /// <summary>
        /// Back on his own feet: the body handed back, the ride ended, and whatever the landing
        /// calls for (a fall, a glide, or a roll).
        /// </summary>
        void Landed(Vector2 velocity, bool rolled, bool feetHeard = false)
        {
            if (_rider != null) Unborrow();
            if (_body != null)
            {
                _landedAt = Time.time;
                _bodyLanded = _bodyRest;
                _bodyTurnLanded = _body.localRotation;
                if (_handsFound)
                {
                    _handLLanded = _handL.localPosition;
                    _handRLanded = _handR.localPosition;
                }
            }
            // Restore still needs _horse to stop ignoring the horse's collider, so the horse is
            // dropped only after this.
            Restore(velocity, pass: true);

            float hit = velocity.magnitude;
            // Footstep volume rises with speed: a landing at 4 plays at 1. Skipped when the caller
            // has already played them.
            if (!feetHeard && MoveSounds.Ready)
                foreach (ProceduralLegs legs in GetComponentsInChildren<ProceduralLegs>())
                    legs.Touchdown(0.5f + hit / 8f);

            // Both flags are read before they are cleared, because the branches below depend on
            // how the ride ended.
            bool impact = _thrown, unhorsed = _unhorsed;
            _thrown = false;
            _unhorsed = false;
            Now = Phase.None;
            if (_horse != null && _horse.RiddenBy == _who) _horse.RiddenBy = null;
            _horse = null;
            _endedFrame = Time.frameCount;
            // A roll request only counts if he can roll now; otherwise the throw and fall branches
            // below apply.
            rolled &= _who.CanRoll;

            if (unhorsed && !rolled)
            {
                _landedAt = float.NegativeInfinity; // Coming to rest the way he was, not easing back
                _rb.linearVelocity = velocity;
                Fall(velocity, backwards: true);
            }
            else if (impact && !rolled)
            {
                // Thrown: a short window to roll before he falls.
                _thrownAt = Time.time;
                _thrownWith = velocity;
                _who.Coast(velocity, 7f);
            }
            else if (rolled || hit > 6f)
            {
                _who.Roll(velocity.sqrMagnitude > 0.01f ? velocity : _who.FacingVector, false);
                // Carried on once the roll ends.
                _coastWith = Mathf.Min(hit * 0.6f, 8.75f);
                _coastWay = velocity.normalized;
            }
            else if (hit > 2f) _who.Coast(velocity, 7f);
        }

        void Settle()
        {
            // The glide after a roll starts once the roll itself gives out.
            if (_coastWith > 0f && !_who.IsRolling) { _who.Coast(_coastWay * _coastWith, 7f); _coastWith = -1f; }

            // Negative infinity means no throw is waiting.
            if (_thrownAt < 0f) return;
            if (_who.IsRolling)
            {
                // Rolled out of the throw: the glide follows the roll instead of a fall.
                _coastWith = Mathf.Min(_thrownWith.magnitude * 0.6f, 8.75f);
                _coastWay = _thrownWith.normalized;
                _thrownAt = float.NegativeInfinity;
                return;
            }
            // After a throw he has RollAfter times the burden window to start rolling before the
            // fall and its damage come: 0.1 s unburdened, 0.06 s at full burden.
            if (Time.time - _thrownAt <= RollAfter * Window()) return;
            _thrownAt = float.NegativeInfinity;
            _rb.linearVelocity = _thrownWith;
            Fall(_thrownWith);
        }

        void Fall(Vector2 velocity, bool backwards = false)
        {
            FallOver over = GetComponentInChildren<FallOver>();
            if (over != null && backwards)
                over.Fall(_overWay, Random.Range(1.8f, 3f), -1f, true, 0f);
            else if (over != null) over.Fall(velocity);
            // No damage at 3 or slower. At 7 the scaled speed is 1, giving 16 damage and a
            // knockback of 30; at 11 it is 2, giving about 42 damage.
            float speed = Mathf.Max(0f, velocity.magnitude - 3f) / 4f;
            if (speed <= 0f || _who.Health == null) return;   // Gentle enough to walk off
            _who.Health.Damage(Mathf.Pow(speed, 1.4f) * 16f, velocity.normalized,
                Core.Enums.DamageType.True, speed * 30f);
        }

        /// <summary>A part of the man's own body, never one inside his armour.</summary>
        Transform FindPart(string name)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == name && t.GetComponentInParent<ArmorPiece>() == null) return t;
            return null;
        }

        readonly List<Behaviour> _off = new();
        readonly List<(Renderer, bool)> _hidden = new();
        readonly List<(Hurtbox, float)> _depths = new();
        readonly List<DirectionFlipper> _flippers = new();
        Transform _body, _feet;
        Transform _handL, _handR;
        Vector3 _bodyRest, _feetRest;
        Vector2 _lastHorseVelocity;
        RigidbodyType2D _bodyType;
        RigidbodyInterpolation2D _interpolation;
        readonly RaycastHit2D[] _hits = new RaycastHit2D[6];
        const float DefaultHip = 0.25f;         // Standing hip height when there is no horse

        /// <summary>A part under the given root, never one inside armour.</summary>
        static Transform FindUnder(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name && t.GetComponentInParent<ArmorPiece>() == null) return t;
            return null;
        }

        /// <summary>Where he was, in the horse's own terms.</summary>
        Vector3 Drawn(Vector2 world)
        {
            Vector2 l = _horse.ToLocal(world);
            // Horse-local y goes to pose z, at zero height.
            return new Vector3(l.x, 0f, l.y);
        }

        /// <summary>
        /// Takes over his body for the ride: his own animation behaviours off, the shield hidden,
        /// hurtboxes deepened, the rigidbody made kinematic, and the rider pose borrowed from the horse.
        /// </summary>
        bool Borrow()
        {
            _body = FindPart("Body");
            _feet = FindPart("Feet");
            // No body part: the ride is given up before anything is changed.
            if (_body == null) { Abandon(); return false; }
            _handL = FindUnder(_body, "HandL");
            _handR = FindUnder(_body, "HandR");
            _handsFound = _handL != null && _handR != null;

            _off.Clear();
            foreach (Behaviour bh in GetComponentsInChildren<Behaviour>(true))
            {
                if (bh is not (BodyPartSway or ProceduralHands or ProceduralRoll or ProceduralLegs
                    or Shield or WorldLight.HeightVolume)) continue;
                // Only behaviours that were on are turned off and recorded, so Restore turns on
                // none that were off.
                if (!bh.enabled) continue;
                if (bh is BodyPartSway sway) sway.Rest();
                bh.enabled = false;
                _off.Add(bh);
            }
            if (_body.TryGetComponent(out DrawnTurn turn)) { turn.Straighten(); _off.Add(turn); }
            // Hand turns are zeroed before their rest positions are taken.
            if (_handL != null) _handL.localRotation = Quaternion.identity;
            if (_handR != null) _handR.localRotation = Quaternion.identity;
            _bodyRest = _body.localPosition;
            _feetRest = _feet != null ? _feet.localPosition : Vector3.zero;
            _handLRest = _handL != null ? _handL.localPosition : Vector3.zero;
            _handRRest = _handR != null ? _handR.localPosition : Vector3.zero;

            _flippers.Clear();
            _flippers.AddRange(_body.GetComponentsInChildren<DirectionFlipper>(true));
            if (_feet != null) _flippers.AddRange(_feet.GetComponentsInChildren<DirectionFlipper>(true));

            // The shield is hidden for as long as he rides.
            _hidden.Clear();
            foreach (Behaviour bh in _off)
                if (bh is Shield)
                    foreach (Renderer r in bh.GetComponentsInChildren<Renderer>(true))
                    {
                        _hidden.Add((r, r.forceRenderingOff));
                        r.forceRenderingOff = true;
                    }

            _depths.Clear();
            foreach (Hurtbox hurtbox in GetComponentsInChildren<Hurtbox>(true))
            {
                _depths.Add((hurtbox, hurtbox.depth));
                // Deepened to at least 0.58 of the horse's size; the old depths are kept for
                // Restore.
                hurtbox.depth = Mathf.Max(hurtbox.depth, 0.58f * _horse.UnitSize);
            }

            // The old body type and interpolation are kept before he is made kinematic.
            _bodyType = _rb.bodyType;
            _interpolation = _rb.interpolation;
            _rb.bodyType = RigidbodyType2D.Kinematic;
            // The horse's own movement carries the whole.
            _rb.interpolation = RigidbodyInterpolation2D.None;
            _rb.linearVelocity = Vector2.zero;
            // Set before the rider is borrowed, so an Abandon on failure restores the rigidbody as
            // well.
            OwnsRoot = true;
            _who.SetCrouch(false);

            _rider = HorseRider.Borrow(_horse, _body, _feet, _who);
            if (_rider == null) { Abandon(); return false; }
            _horse.Pass(_own, true);
            Last = _horse;
            if (!TryGetComponent<MountedHands>(out _)) gameObject.AddComponent<MountedHands>();
            return true;
        }

        /// <summary>Hands the rider pose back to the horse and drops it.</summary>
        void Unborrow()
        {
            if (_rider == null) return;
            // If the horse still holds this rider it unrides; otherwise the rider returns itself.
            // The rider object is destroyed either way.
            if (_horse != null && _horse.Rider == _rider) _horse.Unride();
            else _rider.Return();
            Destroy(_rider.gameObject);
            _rider = null;
        }

        /// <summary>Gives him his body back: everything <see cref="Borrow"/> changed, undone.</summary>
        void Restore(Vector2 velocity, bool pass)
        {
            if (_body != null) _body.localPosition = _bodyRest;
            if (_feet != null) _feet.localPosition = _feetRest;
            if (_handL != null) _handL.localPosition = _handLRest;
            if (_handR != null) _handR.localPosition = _handRRest;

            foreach (Behaviour bh in _off)
                if (bh != null && (_who.IsAlive || bh is not WorldLight.HeightVolume))
                    bh.enabled = true;
            _off.Clear();

            foreach ((Renderer r, bool wasOff) in _hidden)
                if (r != null) r.forceRenderingOff = wasOff;
            _hidden.Clear();

            foreach ((Hurtbox hurtbox, float depth) in _depths)
                if (hurtbox != null) hurtbox.depth = depth;
            _depths.Clear();

            foreach (DirectionFlipper flip in _flippers)
                if (flip != null) flip.ClearOverride();
            _flippers.Clear();

            foreach (ProceduralLegs legs in GetComponentsInChildren<ProceduralLegs>(true))
                legs.Rest();

            // The rigidbody settings go back only if Borrow changed them.
            if (OwnsRoot)
            {
                _rb.bodyType = _bodyType;
                _rb.interpolation = _interpolation;
                OwnsRoot = false;
            }
            _rb.linearVelocity = velocity;
            _who.ClearFacingOverride();
            Net.Bodies.NetBody.Reassert(_who);
            CameraLift = 0f;
            CameraLead = Vector2.zero;
            CameraWiden = 1f;
            if (_horse != null && pass) _horse.Pass(_own, false);
        }

        /// <summary>Gives up the ride wherever it stands, with no landing.</summary>
        void Abandon()
        {
            Horse horse = _horse;
            // Undone only if Borrow got far enough to change something.
            if (OwnsRoot || _rider != null)
            {
                Unborrow();
                Restore(Vector2.zero, true);
            }
            else _who.ClearFacingOverride();
            if (horse != null)
            {
                horse.Pass(_own, false);
                horse.Release(transform.position, 0f);
            }
            Now = Phase.None;
            if (_horse != null && _horse.RiddenBy == _who) _horse.RiddenBy = null;
            _horse = null;
            _endedFrame = Time.frameCount;
        }

        /// <summary>Sets him down beside the horse at once.</summary>
        public void OffNow()
        {
            if (!Busy) return;
            // Without his body taken there is nothing to set down; the ride just ends.
            if (!OwnsRoot) { Abandon(); return; }
            if (_horse != null)
            {
                Vector2 beside = _horse.ToWorld(new Vector2(_horse.Cut.seat.x, _side * (_horse.HalfWidth + 0.25f)));
                Put(beside);
                _horse.Release(beside, 0f);
            }
            Unborrow();
            Restore(Vector2.zero, true);
            Now = Phase.None;
            if (_horse != null && _horse.RiddenBy == _who) _horse.RiddenBy = null;
            _horse = null;
            _endedFrame = Time.frameCount;
        }

        /// <summary>Drops his body beside the horse when he dies, carried on by some of its speed.</summary>
        public void Died()
        {
            if (!OwnsRoot)
            {
                // Without his body taken (approaching, or in the air), the ride just ends.
                if (Busy) Abandon();
                return;
            }
            bool flying = Now == Phase.Airborne;
            Vector2 carried = flying ? _flying : _horse != null ? _horse.Velocity * 0.5f : Vector2.zero;
            if (_horse != null && !flying)
            {
                Vector2 beside = _horse.ToWorld(new Vector2(_horse.Cut.seat.x, _side * (_horse.HalfWidth + 0.25f)));
                Put(beside);
                // The horse is let go fully frightened.
                _horse.Release(beside, 1f);
            }
            Unborrow();
            Restore(carried, flying);
            Now = Phase.None;
            if (_horse != null && _horse.RiddenBy == _who) _horse.RiddenBy = null;
            _horse = null;
            _endedFrame = Time.frameCount;
        }

        /// <summary>Puts weapons away for the ride; a lit torch in the main hand stays out.</summary>
        void Sheathe()
        {
            foreach (ProceduralWeapon weapon in GetComponentsInChildren<ProceduralWeapon>())
                if (weapon is not TorchWeapon || weapon.IsSheathed || weapon.InOffHand)
                    weapon.Sheathe();
        }
    }
}
