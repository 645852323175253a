using UnityEngine;
using Player;

namespace Camera
{
    /// <summary>
    /// Makes the camera feel like it is there instead of floating over the game.
    ///
    /// Zoom follows the situation: a fight nearby, a wound being bound, the visor
    /// down or a crouch bring it closer; running, riding, height and a drawn bow
    /// or scoped gun take it further out. Everything eases in rather than jumping.
    ///
    /// Blows punch the zoom through a spring, a hard hit taken knocks the view
    /// off level, and a landed blow, a kill or a parry holds the moment by running
    /// time slower for a fraction of a second.
    ///
    /// Of the player's own blows only the ones that land count, and a strike that
    /// is already known to be parried or dodged does nothing.
    ///
    /// In a fight the view leans toward the enemy being fought, and with the
    /// visor down it sways with the player's breathing.
    /// </summary>
    [DefaultExecutionOrder(90)]
    public class CameraFeel : MonoBehaviour
    {
        [Header("Closing In")]
        [Tooltip("How much closer it comes with a fight on - somebody near who is after the player.")]
        [Range(0f, 0.5f)] public float fightZoom = 0.12f;
        [Tooltip("Enemies within this far count as a fight.")]
        public float fightRange = 6f;
        [Tooltip("Closer with the hands busy close in - binding a wound.")]
        [Range(0f, 0.5f)] public float tendingZoom = 0.15f;
        [Tooltip("How much further toward the mouse it leans with the visor down - the slit is only good for looking where it points, so the view goes where the eyes do.")]
        [Range(0f, 3f)] public float visorLean = 2f;
        [Tooltip("How far the view sways with each breath inside the helmet - more out of breath.")]
        public float visorSway = 0.06f;
        [Tooltip("Closer with the visor down.")]
        [Range(0f, 0.6f)] public float visorZoom = 0.3f;
        [Tooltip("Closer, crouched.")]
        [Range(0f, 0.5f)] public float crouchZoom = 0.16f;
        [Tooltip("Closer, down in growth over the eyes - a crop, a bush, long grass crouched in.")]
        [Range(0f, 0.5f)] public float growthZoom = 0.1f;
        [Tooltip("How much further out the view draws for every unit of height the player is up - on a walkway, a wall.")]
        [Range(0f, 0.5f)] public float heightZoom = 0.18f;

        [Header("Standing Back")]
        [Tooltip("Further out running.")]
        [Range(0f, 0.5f)] public float sprintZoom = 0.06f;
        [Tooltip("Zoomed out this much on a horse, and this much more at a gallop.")]
        [Range(0f, 0.5f)] public float mountZoom = 0.05f;
        [Tooltip("Zoomed out this much on a horse, and this much more at a gallop.")]
        [Range(0f, 0.5f)] public float rideZoom = 0.15f;
        [Tooltip("Further out with a bow drawn - room to see what it is aimed at.")]
        [Range(0f, 0.5f)] public float bowZoom = 0.12f;
        [Tooltip("How much further toward the aim it leans with a bow drawn, on top of the usual.")]
        [Range(0f, 1f)] public float bowLean = 0.25f;
        [Tooltip("Further out still with a scoped gun out, and further toward the aim - the far side of the field in view.")]
        [Range(0f, 1f)] public float scopeZoom = 0.3f;
        [Range(0f, 1f)] public float scopeLean = 0.5f;
        [Tooltip("How quickly it settles into each of these.")]
        public float settle = 2.5f;

        [Header("Blows")]
        [Tooltip("Punch in for a blow the player lands, at full strength.")]
        [Range(0f, 0.3f)] public float landedPunch = 0.05f;
        [Tooltip("Punch in for a blow the player takes, at full strength.")]
        [Range(0f, 0.3f)] public float takenPunch = 0.08f;
        [Tooltip("Punch in for a kill.")]
        [Range(0f, 0.3f)] public float killPunch = 0.01f;
        [Tooltip("Seconds a punch takes to wear off.")]
        public float punchTime = 0.35f;
        [Tooltip("Degrees a hard hit to the player knocks the view off level.")]
        public float hurtTilt = 2f;

        [Header("Lock On")]
        [Tooltip("Share of the way to the enemy being fought the camera leans - both of them in the frame. 0 is off.")]
        [Range(0f, 0.6f)] public float lockPull = 0.3f;
        [Tooltip("An enemy fighting the player within this counts for it.")]
        public float lockRange = 6f;
        [Tooltip("How much of the mouse lean is kept while locked - less, so the fight holds still in the frame.")]
        [Range(0f, 1f)] public float lockMouse = 0.45f;
        [Tooltip("How much nearer the cursor another enemy has to be than the one locked on, before the lock goes over to them - so the cursor can go round the one it has without letting go.")]
        public float lockSwitch = 1.2f;
        [Tooltip("How quickly the lean eases over to a new enemy, or back when there is none.")]
        public float lockSpeed = 2.5f;
        [Tooltip("Near the player the lean hardly moves at all, so a fight right on top of them does not rock the camera.")]
        public float lockDeadzone = 0.5f;

        [Header("Hit Stop")]
        [Tooltip("Real seconds the moment of a kill the player made is held.")]
        public float killStop = 0.07f;
        [Tooltip("Real seconds a parry is held.")]
        public float parryStop = 0.09f;
        [Tooltip("Real seconds a full blow the player lands is held, with the heaviest weapon - a knife hardly at all, a maul this long. Taken blows and blows into a shield are held for less.")]
        public float heftStop = 0.075f;
        [Tooltip("How slow the held moment runs.")]
        [Range(0f, 1f)] public float stopSpeed = 0.1f;
        [Tooltip("How fast time runs for a moment as a blow starts at the player - the cue to parry or dodge. 1 is off.")]
        [Range(0.2f, 1f)] public float threatSlow = 0.55f;
        [Tooltip("Real seconds that slow lasts.")]
        public float threatTime = 0.3f;
        [Tooltip("Real seconds before it can happen again, so a crowd does not keep the game in slow motion.")]
        public float threatCooldown = 0.7f;

        // Smoothed zoom and lean; the punch goes on top of the zoom.
        public float SizeScale { get; private set; } = 1f;
        public float LeanScale { get; private set; } = 1f;
        float _mood = 1f;
        float _lean = 1f;

        // Springs for the punch and the roll, both easing back to rest.
        float _punch;
        float _punchVelocity;
        float _tilt;
        float _tiltVelocity;

        /// <summary>How far toward that enemy it leans - eased, so it comes on and off rather than jumping.</summary>
        public Vector2 LockOffset { get; private set; }

        /// <summary>How far out the frame has been jarred - 0 at rest, and it wears off on its own.</summary>
        public Vector2 DazeOffset
        {
            get
            {
                float daze = Player.Concussion.PlayerLevel;
                // Unscaled time, so the jarring keeps moving while a hit stop slows the game.
                if (daze <= 0.001f) return Vector2.zero;
                float t = Time.unscaledTime;
                // Uneven noise under a slow sway reads as a head that has not
                // found the ground.
                Vector2 noise = new Vector2(
                    Mathf.PerlinNoise(t * 0.45f, 3.1f) - 0.5f,
                    Mathf.PerlinNoise(7.7f, t * 0.4f) - 0.5f);
                Vector2 sway = new Vector2(Mathf.Sin(t * 1.1f), Mathf.Sin(t * 0.8f + 1f) * 0.5f) * 0.25f;
                return (noise * 1.6f + sway) * daze;
            }
        }

        /// <summary>The enemy the view is drawn toward - null when there is none.</summary>
        public Character Locked { get; private set; }
        float _lockAmount;
        float _nextLock;

        PlayerMovement _player;
        int _localSeen;

        /// <summary>The camera that is running - the weapon asks it how hard the view is leaning.</summary>
        public static CameraFeel Current { get; private set; }

        void OnEnable()
        {
            Current = this;
            Damagable.AnyDamaged += OnDamaged;
            Damagable.AnyDied += OnDied;
        }

        void OnDisable()
        {
            Damagable.AnyDamaged -= OnDamaged;
            Damagable.AnyDied -= OnDied;
            if (Current == this) Current = null;
            if (_player != null) _player.Blocked -= OnBlocked;
            _player = null;
            // Released at once, pause or not, because Update will not come round again to do it.
            Release(false);
        }

        void OnDamaged(Damagable body, Character attacker, float damage)
        {
            if (body == null || damage <= 0f) return;
            // Damage of 15 gives 0.5; 30 or more gives full strength.
            float strength = Mathf.Clamp01(damage / 30f);

            // The player's own body is checked first, so a hit the player deals to themselves
            // counts as taken.
            if (body.Owner != null && PlayerMovement.Mine(body.Owner))
            {
                // A blow taken punches, knocks the view off level and holds the
                // moment for less than one landed.
                Punch(takenPunch * Mathf.Lerp(0.4f, 1f, strength));
                // The roll goes a random way as a kick to the spring's speed: 2 degrees at full
                // strength gives 24.
                _tiltVelocity += (UnityEngine.Random.value < 0.5f ? -1 : 1) * hurtTilt * 12f * strength;
                // Scaled down to 0.6, so a full blow taken is held for about 61% of a full one
                // landed.
                Heavy(attacker, strength * 0.6f);
                return;
            }

            // A blow of the player's is felt only where it lands, and a strike
            // already known to be parried or dodged counts as nothing.
            if (PlayerMovement.Mine(attacker) && !Net.Combat.CombatNet.Foretold(attacker, body.Owner))
            {
                Punch(landedPunch * Mathf.Lerp(0.3f, 1f, strength));
                Heavy(attacker, strength);
            }
        }

        /// <summary>
        /// The heft of the attacker's weapon, so a maul holds the moment for
        /// longer than a knife.
        /// </summary>
        public void Heavy(Character attacker, float strength)
        {
            // An unknown weapon counts as heft 0.3, which squares to 0.09.
            float heft = attacker != null ? (ProceduralWeapon.Wielded(attacker)?.Heft ?? 0.3f) : 0.3f;
            // At heft 1 and full strength this is 0.075 s; at strength 0 it is 0.35 of that.
            float time = heftStop * heft * heft * Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(strength));
            // Anything under 15 ms would not be seen, so it is skipped.
            if (time >= 0.015f) Stop(time);
        }

        void OnDied(Damagable body)
        {
            // Only a kill whose last blow was the local player's counts.
            if (body == null || !PlayerMovement.Mine(body.LastAttacker)) return;
            Punch(killPunch);
            Stop(killStop);
        }

        /// <summary>A parry punches harder than a landed hit and holds the moment;
        /// a plain block gets a lighter punch.</summary>
        void OnBlocked(bool parried)
        {
            if (parried)
            {
                Punch(landedPunch * 1.5f);
                Stop(parryStop);
            }
            else Punch(landedPunch * 0.5f);
        }

        public void Punch(float amount)
        {
            // Negative speed moves the punch toward a closer view; with punchTime 0.35 the kick is
            // about 15.4 times the amount.
            _punchVelocity -= amount * Mathf.Sqrt(PunchStiffness) * 2.7f;
        }

        /// <summary>The stiffness that makes the spring cease its motion in punchTime.</summary>
        float PunchStiffness => 4f / Mathf.Max(0.01f, punchTime * punchTime);

        /// <summary>Slows time for a moment - the held breath after a hit lands.</summary>
        public void Stop(float seconds)
        {
            Slow(stopSpeed, seconds);
        }

        /// <summary>
        /// Runs time slower for a while. Two at once take whichever is slower
        /// and last until the later one ends.
        ///
        /// Only from full speed: time already running slowly for some other
        /// reason is left alone, and nothing happens while the game is paused
        /// or in photo mode.
        /// </summary>
        public void Slow(float speed, float seconds)
        {
            // Zero or negative seconds do nothing.
            if (seconds <= 0f || !Core.TimeScale.EffectsAllowed) return;
            // Only a slow of this camera's own may be stacked on; any other scale below or above 1
            // is left alone.
            if (!_stopped && !Mathf.Approximately(Time.timeScale, 1f)) return;
            if (TimeHeld) return;
            // A 0.1 stop during a 0.55 threat slow runs at 0.1 until the later of the two end
            // times.
            _stopScale = _stopped ? Mathf.Min(_stopScale, speed) : speed;
            _stopUntil = Mathf.Max(_stopUntil, Time.unscaledTime + seconds);
            _stopped = true;
            Core.TimeScale.Set(_stopScale, "CameraFeel");
        }

        /// <summary>
        /// Runs time slower for a moment as a blow is about to land on the
        /// player - the cue to parry or dodge. Enemies ask for it, and a
        /// cooldown keeps a crowd from holding the game in slow motion.
        /// </summary>
        public static void Threat()
        {
            if (Current == null || Current.threatSlow >= 1f
                || Time.unscaledTime < Current._nextThreat) return;
            // The cooldown counts from the start, so with the defaults time runs free for 0.4 s
            // between slows.
            Current._nextThreat = Time.unscaledTime + Current.threatCooldown;
            Current.Slow(Current.threatSlow, Current.threatTime);
        }

        static bool TimeHeld => Core.TimeScale.Paused || UI.Pixel.PhotoMode.IsOpen;
        bool _stopped;
        float _stopUntil = -1f;
        float _stopScale = 1f;

        void Release(bool waitForPause = true)
        {
            if (!_stopped) return;
            // A pause or photo mode owns the clock, so a slow that ends during
            // one waits until it is over.
            if (waitForPause && TimeHeld) return;
            _stopped = false;
            // Time is set back to full only while the scale is still the one this camera set; if
            // something else has changed it since, that is kept.
            if (Mathf.Approximately(Time.timeScale, _stopScale)) Core.TimeScale.Set(1f, "CameraFeel");
            _stopScale = 1f;
        }

        void Update()
        {
            // The player is looked up again when lost or when the local body changes, and the
            // Blocked handler moves with it so it stays on one player only.
            if (_player == null || Net.Bodies.LocalBinding.Changed(ref _localSeen))
            {
                PlayerMovement player = PlayerMovement.Find();
                if (player != _player)
                {
                    if (_player != null) _player.Blocked -= OnBlocked;
                    _player = player;
                    if (_player != null) _player.Blocked += OnBlocked;
                }
            }

            // The end is in real time, so a slow does not stretch itself.
            if (_stopped && Time.unscaledTime >= _stopUntil) Release();

            // Last frame's breath sway comes back off before anything else moves.
            transform.position -= _appliedSway;
            _appliedSway = Vector3.zero;

            // Real time, so easing and springs keep their pace during a hit stop.
            var dt = Time.unscaledDeltaTime;
            // 1 is the plain view; below 1 is closer, above is further out.
            float mood = 1f, lean = 1f;
            if (_player != null && _player.IsAlive)
            {
                if (Time.unscaledTime >= _nextLook)
                {
                    _nextLook = Time.unscaledTime + 0.3f; // a vicinity check - a few times a second is plenty
                    _fight = Fight();
                }

                // Closer: a fight, the hands busy with a bandage - and the visor,
                // which narrows what there is to see.
                if (_fight) mood -= fightZoom;
                if (_player.Bandaging != null && _player.Bandaging.Active) mood -= tendingZoom;
                mood -= visorZoom * Player.Visor.PlayerFeel.Zoom * Player.Visor.PlayerShut;
                lean += visorLean * Player.Visor.PlayerFeel.Lean * Player.Visor.PlayerShut;
                if (_player.IsCrouching) mood -= crouchZoom;
                if (_player.Footing != null) mood -= growthZoom * _player.Footing.Overgrown;
                // Higher ground shows more of what is around, up to a limit.
                mood += heightZoom * Mathf.Min(_player.standingHeight, 4f);

                // Out: running, while actually moving.
                if (_player.IsSprinting && _player.MoveInput.sqrMagnitude > 0.01f)
                    mood += sprintZoom;

                // Out: up on the horse, and further out going faster.
                if (_player.Riding != null && _player.Riding.Busy)
                    mood += mountZoom + rideZoom * _player.Riding.SpeedShare;

                // Further out and a touch toward the aim while something is being
                // aimed, and further again with a scope.
                BowWeapon bow = ProceduralWeapon.Wielded(_player) as BowWeapon;
                CrossbowWeapon crossbow = ProceduralWeapon.Wielded(_player) as CrossbowWeapon;
                Firearms.Firearm gun = ProceduralWeapon.Wielded(_player) as Firearms.Firearm;
                bool aiming = gun != null && !gun.Stowed && !gun.IsSheathed;
                if ((bow != null && bow.IsPullingBack)
                    || (crossbow != null && crossbow.IsAiming) || aiming)
                {
                    mood += bowZoom;
                    // bowLean 0.25 adds about 0.83 to the lean scale.
                    lean += bowLean / .3f;
                }
                // A scope adds on top of the bow zoom and lean, never instead of them.
                if (aiming && gun.scoped)
                {
                    mood += scopeZoom;
                    lean += scopeLean / .3f;
                }
            }

            LockOn(dt);
            // Locked on, less of the mouse lean is kept so the fight holds still.
            lean *= Mathf.Lerp(1f, lockMouse, _lockAmount);
            _mood = Core.Smooth.Damp(_mood, mood, settle, dt);
            _lean = Core.Smooth.Damp(_lean, lean, settle, dt);

            Core.Spring.Step(ref _punch, ref _punchVelocity, 0f, PunchStiffness, 0.9f, dt);
            // The roll has a fixed stiffness, so punchTime does not change it.
            Core.Spring.Step(ref _tilt, ref _tiltVelocity, 0f, 120f, 0.5f, dt);

            // Crouch, visor and fight alone take the view to 0.42; the floor keeps it from going
            // below 0.3 with a punch on top.
            SizeScale = Mathf.Max(0.3f, _mood + _punch);
            LeanScale = _lean;
        }

        /// <summary>Who, if anyone, the view is drawn toward this frame — and by how much.</summary>
        void LockOn(float dt)
        {
            // With manual control the player's own lock is used; otherwise one is
            // picked five times a second, which is quicker than anyone changes
            // their mind.
            if (_player != null && _player.combatControl == Player.PlayerMovement.CombatControl.Manual)
                Locked = _player.InCombatMode ? _player.ManualLock : null;
            else if (Time.unscaledTime >= _nextLock)
            {
                _nextLock = Time.unscaledTime + 0.2f;
                Locked = PickLock();
            }

            Vector2 target = Vector2.zero;
            if (Locked != null && Locked.IsAlive && _player != null)
            {
                // Both ends at the middle of their own sprite, because the camera
                // is centred on the player's body.
                Vector2 to = Aiming.CenterMass(Locked) - Aiming.CenterMass(_player);
                // No pull inside the dead zone, so a fight right on top of the
                // player does not rock the view.
                float d = Mathf.Max(0f, to.magnitude - lockDeadzone);
                // A near-zero vector is not normalised.
                target = to.sqrMagnitude > 1e-4f ? to.normalized * d * lockPull : Vector2.zero;
            }

            _lockAmount = Core.Smooth.Damp(_lockAmount, Locked != null ? 1f : 0f, lockSpeed, dt);
            LockOffset = Vector2.Lerp(LockOffset, target, Core.Smooth.Factor(lockSpeed, dt));
        }

        /// <summary>
        /// The enemy after the player that is nearest the cursor, within range and
        /// in sight. The one already held keeps the lock unless another is nearer
        /// by lockSwitch. Failing any, a hostile player within range and in sight.
        /// </summary>
        Character PickLock()
        {
            // A lockPull of 0 turns the automatic pick off.
            if (_player == null || !_player.IsAlive || lockPull <= 0f) return null;
            Vector2 from = _player.transform.position, cursor = _player.Cursor;
            Character best = null;
            float score = float.MaxValue;

            foreach (NpcBrain npc in NpcSquad.After(_player))
            {
                // Standing, it counts while fighting; downed, only while armed.
                if (!npc.Downed ? !npc.IsFighting : !npc.IsArmed) continue;
                Vector2 to = (Vector2)npc.transform.position - from;
                float range = to.magnitude;
                // Only what the player can actually see counts.
                if (range > lockRange || Visor.Sight(_player, to) < 0.6f) continue;
                // Score is distance from the cursor plus a tenth of the range; the one held gets
                // lockSwitch off, so another must be 1.2 nearer to take over.
                float s = Vector2.Distance(cursor, Aiming.CenterMass(npc)) + range * 0.1f
                    - (npc == Locked ? lockSwitch : 0f);
                if (s < score) { score = s; best = npc; }
            }

            // A hostile player is looked for only when no NPC qualified, and is checked for range
            // and sight again here.
            PlayerMovement other = best == null ? PlayerBodies.Foe(_player, lockRange) : null;
            if (best == null && other != null && other.IsAlive && !other.IsDown)
            {
                Vector2 to = (Vector2)other.transform.position - from;
                if (to.magnitude <= lockRange && Visor.Sight(_player, to) >= 0.6f) best = other;
            }

            return best;
        }

        /// <summary>What the camera's rotation looked like when it last wrote it,
        /// so the next write takes the new tilt off without taking off whatever
        /// else has put on top.</summary>
        float _appliedTilt;
        Vector3 _appliedSway;
        float _breath;

        void LateUpdate()
        {
            Sway();

            // The roll goes on as the change since last frame, so it never
            // builds up and whatever else rotates the camera is kept.
            float tilt = Mathf.Clamp(_tilt, -hurtTilt * 2f, hurtTilt * 2f);
            // Only the change since last frame is applied, so the roll never builds up.
            transform.localRotation *= Quaternion.Euler(0f, 0f, tilt - _appliedTilt);
            _appliedTilt = tilt;
        }

        /// <summary>
        /// The view moves with breathing while the visor is down.
        ///
        /// Out of breath goes further and faster. Last in the frame, subtracted
        /// back out at the top of the next one, so the moves still accumulate
        /// underneath it.
        /// </summary>
        void Sway()
        {
            float shut = Visor.PlayerShut;
            // With the visor up nothing is added; Update has already taken last frame's sway off.
            if (shut <= 0.001f || _player == null)
                return;

            // Without stamina the player counts as rested.
            float tired = _player.Stamina != null ? 1f - _player.Stamina.Fraction : 0f;
            // Scaled time, so the breath slows along with a hit stop.
            _breath += Time.deltaTime * Mathf.Lerp(0.9f, 2.4f, tired);
            float strength = visorSway * Player.Visor.PlayerFeel.Sway * shut * Mathf.Lerp(0.6f, 1.6f, tired);
            var sway = new Vector3(
                Mathf.Sin(_breath * 0.7f) * 0.6f,
                Mathf.Sin(_breath * 2f) * 0.5f + Mathf.Sin(_breath) * 0.5f,
                0f) * strength;

            transform.position += sway;
            _appliedSway = sway;
        }

        // A fight going on near the player - somebody is after them and close.
        float _nextLook, _nextThreat;
        bool _fight;

        bool Fight()
        {
            Vector2 at = _player.transform.position;
            // Somebody close whose target is the player.
            foreach (Character body in Character.All)
                if (body is NpcBrain brain && brain.IsAlive
                    && brain.Target == _player
                    && ((Vector2)brain.transform.position - at).sqrMagnitude < fightRange * fightRange)
                    return true;
            return false;
        }

    }
}
