using Core;
using Net;
using System;
using UI.Pixel;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// The player as a <see cref="Character"/>: reads the keyboard, mouse, and gamepad,
    /// then hands the rigidbody and the drawing to the base class.
    /// </summary>
    public class PlayerMovement : Character
    {
        /// <summary>Hold the emote key this long to open the wheel instead of playing the one you fixed.</summary>
        public const float HoldForWheel = 0.2f;

        /// <summary>The last emote played by name, so the key keeps doing what you asked for.</summary>
        public const string LastEmotePref = "Emote.Last";

        /// <summary>The wheel is open under the held emote key.</summary>
        private bool _emoteWheel;

        /// <summary>The way the wheel is pointed, kept between frames.</summary>
        private Vector2 _emoteWay;

        /// <summary>Cached manually, since PlayerPrefs reads every frame cost.</summary>
        private Emote _emoteLast;

        /// <summary>Set by tests that start their own driven body: the scene's is retired, or it would overwrite Local.</summary>
        public static bool RetireScenePlayers;

        /// <summary>Set by the spawner while it instantiates a driven body, so its Awake keeps it instead of retiring it like a scene one.</summary>
        public static bool Spawning;

        /// <summary>The hold, in seconds, that turns a special press into a posture check.</summary>
        private const float CheckHold = 0.3f;
        private bool _specialDown;
        private float _specialFor;

        /// <summary>Whether sprinting holds until the key goes up, or one press starts and the next stops it.</summary>
        public const string SprintTogglePref = "Setting.SprintToggle";

        [Header("Combat Mode")]
        [Tooltip("Manual: the combat button locks on and lets go, the scroll wheel goes over to whoever else is nearest, and the directions are the mouse's way from the player: above, down-left, down-right. Automatic: it locks on to whoever is fighting it, and the directions are read round the enemy.")]
        public CombatControl combatControl = CombatControl.Manual;
        private float _nextSwitch;
        private float _nextLockLook;
        private CharacterInventory _inventory;
        private Vector2 _mouseAt;
        private float _lookedAt;
        private bool _padSprint;
        private bool _keySprint;
        private UnityEngine.Camera _camera;
        private UIManager _uiManager;
        private Character _quarry;
        private float _nextQuarryLook;

        private Vector2 _walkedFrom;
        private float _walked;

        /// <summary>The see-through test, bound once for the floor search under the cursor.</summary>
        private Func<WorldLight.HeightVolume, Vector2, bool> _unseen;

        [Header("Debug")]
        [Tooltip("Writes every blow at the player, and every blow of theirs, to the console: the lane it came in, the lane of the guard, whether it was a parry, and what came of it.")]
        public bool logBlows;

        [Header("Stance")]
        [Tooltip("How the guard's lane is picked. Around Enemy: where the cursor sits round the enemy locked on to - above them is the top, down-left and down-right of them the sides; with nobody locked, a flick. Flick: the last quick flick of the mouse, always.")]
        public StanceControl stanceControl = StanceControl.AroundEnemy;
        private Vector2 _cursor;
        private Vector2 _flick;
        private Vector2 _lastMouse;
        private float _nextFlick;

        private Vector3 EmoteWheelAt => transform.position + Vector3.up * 0.9f;

        /// <summary>Runs the emote key: a tap plays the remembered emote, a hold opens the wheel, and letting go plays the emote the wheel points at. The mouse or the pad's stick points the wheel.</summary>
        private void ReadEmotes()
        {
            if (_uiBusy || Dialogue.DialogueManager.InConversation)
            {
                CancelEmoteKey();
                return;
            }

            // A press only starts the key when no press is already being timed and an emote is
            // allowed.
            if (_emoteHeldAt < 0f && Controls.Down(Control.Emote) && Player.Emotes.Can(this))
            {
                _emoteHeldAt = Time.unscaledTime;
                _emoteWay = Vector2.zero;
            }
            if (_emoteHeldAt < 0f)
                return;

            bool released = Controls.Up(Control.Emote);
            // If the key is neither held nor released this frame, it was lost some other way, so
            // the wheel closes without playing.
            if (!released && !Controls.Held(Control.Emote))
            {
                CancelEmoteKey();
                return;
            }

            // This runs on unscaled time, so the wheel still opens while time is slowed or paused.
            if (!_emoteWheel && Controls.Held(Control.Emote) && Time.unscaledTime - _emoteHeldAt >= HoldForWheel)
                _emoteWheel = true;

            if (_emoteWheel)
            {
                Vector2 way = MenuInput.Pad ? Core.Pad.Look : MouseWay();
                // A near-centred stick or cursor (squared magnitude 0.1 or less) keeps the last
                // way pointed. Letting the stick spring back before releasing the key still picks
                // that way.
                if (way.sqrMagnitude > 0.1f)
                    _emoteWay = way;
                EmoteWheel.Show(EmoteWheelAt, _emoteWay);
            }

            if (!released)
                return;

            if (_emoteWheel)
            {
                int sector = EmoteWheel.Pick(_emoteWay);
                EmoteWheel.Hide(sector);
                // A negative sector means no emote was picked, and nothing plays.
                if (sector >= 0)
                    StartEmote(Player.Emotes.Wheel[sector]);
            }
            else
                StartEmote(LastEmote);

            _emoteHeldAt = -1f;
            _emoteWheel = false;
        }

        /// <summary>The key is no longer held, or the menus opened under it: the wheel closes and the moment passes.</summary>
        private void CancelEmoteKey()
        {
            if (_emoteWheel)
                EmoteWheel.Hide(-1);
            _emoteHeldAt = -1f;
            _emoteWheel = false;
        }

        /// <summary>The way the mouse points the wheel: from the wheel's spot on the screen to the cursor, in scaled UI units.</summary>
        private Vector2 MouseWay()
        {
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null)
                return Vector2.zero;
            Vector3 at = cam.WorldToScreenPoint(EmoteWheelAt);
            return ((Vector2)Input.mousePosition - (Vector2)at) / (PixelUI.Scale * 54);
        }

        /// <summary>The emote the key plays on a tap: the last the player played by name, or a wave the first time.</summary>
        private Emote LastEmote
        {
            get
            {
                if (_emoteLast == Emote.None)
                    _emoteLast = Player.Emotes.Parse(PlayerPrefs.GetString(LastEmotePref, ""));
                return _emoteLast == Emote.None ? Emote.Wave : _emoteLast;
            }
        }

        /// <summary>Plays an emote on the player and remembers it.</summary>
        public void StartEmote(Emote e)
        {
            // Only an emote that actually played is remembered.
            if (e == Emote.None || !Player.Emotes.Do(this, e, AimPoint))
                return;
            _emoteLast = e;
            PlayerPrefs.SetString(LastEmotePref, Player.Emotes.Name(e));
        }

        /// <summary>The body driven as the local player changed - including to none, when this body went.</summary>
        public static event Action<PlayerMovement> LocalChanged;

        /// <summary>Where a scene player was standing when it was retired, for the spawner to stand the joiner's body by: the retired one keeps none of it.</summary>
        public static Vector2? RetiredSpot { get; private set; }

        /// <summary>The special and alt keys a remote driver pressed for the player this frame.</summary>
        public bool DrivenSpecial { get; private set; }
        public bool DrivenAlt { get; private set; }

        /// <summary>Makes <paramref name="body"/> the local player and tells the world, once - setting the same body again says nothing.</summary>
        public static void SetLocal(PlayerMovement body)
        {
            // Setting the same body again raises nothing, so listeners hear each change once.
            if (Local == body)
                return;
            Local = body;
            SafeEvent.Raise(LocalChanged, body);
            PlayerBodies.RaiseLocalChanged(body);
        }

        /// <summary>This body stands down: it remembers where it stood, leaves the scene, and lets go of the inventory it held.</summary>
        private void RetireThis()
        {
            // The parent, when there is one, is what gets retired, so the whole rig goes.
            Transform root = transform.parent != null ? transform.parent : transform;
            GameObject go = root.gameObject;
            RetiredSpot = transform.position;
            // RetiredSpot is taken before deactivating. Deactivating runs OnDisable now, removing
            // the body from PlayerBodies, while Destroy only completes at the end of the frame.
            go.SetActive(false);
            CharacterInventory inv = CharacterInventory.Instance;
            // An inventory is only forgotten when it sits under this body's root.
            if (inv != null && inv.transform.IsChildOf(root))
                CharacterInventory.Forget(inv);
            if (Local == this)
                SetLocal(null);
            UnityEngine.Object.Destroy(go);
        }

        public override void ApplyIntent(in BodyIntent i)
        {
            base.ApplyIntent(i);
            FeintPressed = i.Feint;
            DrivenSpecial = i.Special;
            DrivenAlt = i.Alt;
            InCombatMode = i.CombatMode;
            // On a driven body, the manual lock mirrors the face lock from the intent.
            ManualLock = FaceLock;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            PlayerBodies.Add(this);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            PlayerBodies.Remove(this);
        }

        /// <summary>
        /// Statics survive from one play session to the next when domain reload is off, so they are
        /// cleared at startup.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetNetStatics()
        {
            LocalChanged = null;
            RetireScenePlayers = false;
            Spawning = false;
            RetiredSpot = null;
        }

        /// <summary>A held special key made good as a posture check this frame.</summary>
        public bool CheckPressed { get; private set; }

        /// <summary>Whether shift toggles sprint instead of holding it - for players whose hands will not hold a key down.</summary>
        public static bool SprintToggles
        {
            // The setting is stored as 1 or 0, and any other stored value reads as off.
            get => PlayerPrefs.GetInt(SprintTogglePref, 0) == 1;
            set => PlayerPrefs.SetInt(SprintTogglePref, value ? 1 : 0);
        }

        /// <summary>True while combat mode is on - key or pad, whichever the player reached for last.</summary>
        public bool InCombatMode { get; private set; }

        /// <summary>The enemy the lock is on to, in combat mode - whoever the player picked with the wheel, not necessarily the one fighting them. Manual only.</summary>
        public Character ManualLock { get; private set; }

        /// <summary>True when the aim is the right stick's to give - the mouse stays out of it until it moves again.</summary>
        public bool StickAim { get; private set; }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads as (_uiManager &amp;&amp; IsOpen) ||
        /// SettingsMenu.IsOpen || Journal.IsOpen.
        /// </summary>
        private bool _uiBusy => _uiManager && _uiManager.IsOpen || SettingsMenu.IsOpen || Journal.IsOpen;

        /// <summary>True while the player has no hands to spare - a menu open, or a conversation or a choice under way.</summary>
        private bool _handsOff => _uiBusy || Dialogue.DialogueManager.InConversation || DialogueView.Choosing;

        public override bool QuickGuardDraw => true;

        protected override bool PunishMissedParry => true;
        public bool FeintPressed { get; private set; }
        /// <summary>
        /// With a Driver, the local keys are ignored and the driven intent is used. The guard keys
        /// always read false for a driven body.
        /// </summary>
        public bool SpecialKeyPressed => Driver == null ? Controls.Down(Control.Special) && !_uiBusy : DrivenSpecial;
        public bool AltHeld => Driver == null ? Controls.Held(Control.AltAttack) && !_uiBusy : DrivenAlt;
        public bool GuardKeyPressed => Driver == null && Controls.Down(Control.Guard) && !_handsOff;
        public bool GuardKeyHeld => Driver == null && Controls.Held(Control.Guard) && !_handsOff && !_uiBusy;
        public static PlayerMovement Local { get; private set; }

        /// <summary>
        /// The body the player is driving, or null when nobody is (a scene with no player in it).
        /// </summary>
        public static PlayerMovement Find()
        {
            if (Local != null)
                return Local;
            // Online a remote puppet must never come back as "ours", so nothing is returned until Local is set.
            return Authority.Online || RetireScenePlayers ? null : FindAnyObjectByType<PlayerMovement>();
        }

        /// <summary>True when this body is driven by the key here - puppets and standby scene bodies are not.</summary>
        public static bool Mine(Character who) => who is PlayerMovement body && body.NetMode != BodyMode.Puppet;

        /// <summary>True while the guard should come up on its own: locked on to a living enemy, and not attacking, rolling, sprinting, bandaging, winding up a throw or a swing, or just out of a swing.</summary>
        protected override bool AutoGuard
        {
            get
            {
                if (FaceLock == null || !FaceLock.IsAlive || AttackPressed || AttackHeld || IsRolling)
                    return false;
                if (Shield.Big(this))
                    return false;
                // Sprinting only drops the guard while actually moving, with magnitude over 0.1.
                if (IsSprinting && MoveInput.sqrMagnitude > 0.01f)
                    return false;
                if (Bandaging != null && Bandaging.Active)
                    return false;
                ProceduralWeapon held = _inventory != null && _inventory.CurrentWeaponHeld != null ? _inventory.CurrentWeaponHeld.Weapon : null;
                // A throwable in hand and being thrown puts the guard away.
                if (SecondaryPressed && held != null && held.throwable && !held.HandlesSecondary && CharacterInventory.ThrowsAllowed)
                    return false;
                if (held is MeleeWeapon melee && melee.IsWindingUp)
                    return false;
                // A swing that landed leaves a shorter gap before the guard comes back.
                bool parried = held is MeleeWeapon parriedBy && parriedBy.LastSwingLanded;
                // After a swing that landed, the guard returns after 0.05 s instead of 0.15 s.
                float gap = parried ? 0.05f : 0.15f;
                return held == null || (!held.IsAttacking && held.TimeSinceAttackEnded > gap);
            }
        }

        /// <summary>True while a weapon in either hand bars the guard.</summary>
        protected override bool GuardLocked
        {
            get
            {
                if (_inventory == null) return false;
                if (_inventory.CurrentWeaponHeld is { Weapon: MeleeWeapon held } && held.BarsGuard) return true;
                return _inventory.OffHandHeld is { Weapon: MeleeWeapon off } && off.BarsGuard;
            }
        }

        /// <summary>A body collision with someone at this speed is a shoulder bump - a small shake scaled by the impact.</summary>
        protected override void OnBumped(float impact)
        {
            Camera.CameraShaker.Shake(Camera.CameraShaker.Kind.Bump, Mathf.Clamp(impact / 10f, 0.5f, 1.8f));
        }

        protected override bool SpatialGuardSounds => Authority.IsPuppet(this);

        /// <summary>The one being chased: the locked enemy, else the nearest living NPC within pursuit range that is after the player and not behind the way they move. Looked up again at most every 0.25 s.</summary>
        protected override Character Quarry
        {
            get
            {
                // A live lock skips the 0.25 s cache entirely.
                if (FaceLock != null && FaceLock.IsAlive)
                    return FaceLock;
                if (Time.time < _nextQuarryLook)
                    return _quarry;
                _nextQuarryLook = Time.time + 0.25f;
                // The cached quarry is cleared before the search, so one who left range or died is
                // not returned for another 0.25 s.
                _quarry = null;

                Vector2 from = transform.position;
                Vector2 vel = rb != null ? rb.linearVelocity : Vector2.zero;
                float radius = pursuitRange;
                foreach (Character brain in Character.All)
                {
                    if (brain is not NpcBrain enemy || enemy.Target != this || !enemy.IsAlive)
                        continue;
                    Vector2 to = (Vector2)enemy.transform.position - from;
                    float d = to.magnitude;
                    // While moving, an enemy level with or behind the way of travel is skipped.
                    // Standing still, all of them count. Shrinking radius to each hit leaves the
                    // nearest one.
                    if (d >= radius || (vel.sqrMagnitude > 0.01f && Vector2.Dot(vel, to) <= 0f))
                        continue;
                    radius = d;
                    _quarry = enemy;
                }
                return _quarry;
            }
        }

        // The body faces the aim, except while a menu is open, while rolling, or while sprinting somewhere out of combat mode.
        protected override bool FacesAim => !_uiBusy && !IsRolling && (InCombatMode || (IsSprinting ? MoveInput.sqrMagnitude <= 0.01f : true));

        protected override void Awake()
        {
            // This returns before base.Awake, so a retired body never registers or becomes Local.
            if (RetireScenePlayers && !Spawning)
            {
                RetireThis();
                return;
            }
            base.Awake();
            // Puppets never become Local.
            if (NetMode != BodyMode.Puppet)
                SetLocal(this);
            if (!TryGetComponent(out Riding riding))
                riding = gameObject.AddComponent<Riding>();
            Riding = riding;
            if (!TryGetComponent(out FenceVault vault))
                vault = gameObject.AddComponent<FenceVault>();
            Vault = vault;
            _inventory = GetComponentInChildren<CharacterInventory>(true);
            _camera = UnityEngine.Camera.main;
            _uiManager = FindAnyObjectByType<UIManager>();
            // A saved setting overrides the inspector value. The stored int is cast to the enum
            // without a range check.
            if (PlayerPrefs.HasKey("Setting.CombatControl"))
                combatControl = (CombatControl)PlayerPrefs.GetInt("Setting.CombatControl");
        }

        private void OnDestroy()
        {
            if (Local == this)
                SetLocal(null);
        }

        protected override void ReadInput()
        {
            ReadKeys();
            CountWalked();
        }

        /// <summary>Walking, by the ground moved on foot: every thousand units adds one to an achievement.</summary>
        private void CountWalked()
        {
            Vector2 at = transform.position;
            float step = Vector2.Distance(at, _walkedFrom);
            _walkedFrom = at;
            // _walkedFrom is updated before this check, so a skipped step is simply lost. A jump
            // of more than 5 units in one read, including the first read from the origin, is not
            // counted, and neither is riding.
            if (step > 5f || Riding != null && Riding.Busy)
                return;
            _walked += step;
            if (_walked < 1000f)
                return;
            // Subtracting 1000 keeps the remainder, so 1003.2 becomes 3.2. At most one award is
            // added per frame.
            _walked -= 1000f;
            Achievements.Add("THE_LONG_ROAD", 1);
        }

        private void ReadKeys()
        {
            if (Riding != null && Riding.Busy)
            {
                ReadRide();
                return;
            }
            // A busy UI zeroes the movement, but combat mode is still read below.
            Vector2 input = _uiBusy ? Vector2.zero : Controls.Move();
            MoveInput = input;
            IsSprinting = KeySprint(input) || PadSprint(input);

            if (!_uiBusy)
            {
                if (crouchToggles)
                {
                    if (Controls.Down(Control.Crouch))
                        SetCrouch(!IsCrouching);
                }
                else
                    SetCrouch(Controls.Held(Control.Crouch));
            }

            ReadCombatMode();
            ReadCombatIntent();

            if (!_uiBusy && Controls.Down(Control.Yield))
                Law.Justice.Yield(this);

            // On the pad, no roll while the stick is picking an option or driving the HUD or the emote wheel.
            if (Controls.Down(Control.Roll))
            {
                // This reads as "not on the pad, or none of the three takes the stick". Keyboard
                // rolls are never held back by them.
                if (!MenuInput.Pad || !Interaction.InteractionManager.PickingOption && !Hud.TakesStick && !EmoteWheel.TakesStick)
                {
                    // With no movement input, the roll goes the way the body faces.
                    Vector2 dir = input.sqrMagnitude > 0.01f ? input : FacingVector;
                    Roll(dir, false);
                }
            }

            ReadEmotes();
        }

        /// <summary>Reading the keys while mounted: the approach walks up to the mount; in the saddle the keys rein the horse, faster and slower change its gait, the saddle attacks are read while galloping or charging, and roll or get-off dismounts.</summary>
        private void ReadRide()
        {
            Vector2 move = _uiBusy ? Vector2.zero : Controls.Move();
            SetCrouch(false);
            ReadCombatMode();
            if (Riding.Now == Riding.Phase.Approach)
            {
                MoveInput = Riding.ApproachInput(move, out bool galloping);
                IsSprinting = galloping;
                if (!_uiBusy && GetOffPressed())
                    Riding.AskOff(false, move);
                return;
            }

            MoveInput = Vector2.zero;
            IsSprinting = false;
            if (_uiBusy)
            {
                Riding.Rein(Vector2.zero, 0, false);
                return;
            }

            // The result is -1, 0 or 1, and both keys on the same frame cancel out.
            int step = (Controls.Down(Control.RideFaster) ? 1 : 0) - (Controls.Down(Control.RideSlower) ? 1 : 0);
            // The pad's sticks steer on their own; the mouse only steers while neither is in use.
            bool held = StickAim || Core.Pad.Move.sqrMagnitude > 0.04f;

            if (Riding.HandsFree)
                Riding.Rein(move, step, false);
            else if (Player.Riding.Steer == Player.Riding.Steering.Reins && !held)
                Riding.Rein(Reined(move, out bool turnOnly), step, turnOnly);
            else
                Riding.Rein(Player.Riding.Steer == Player.Riding.Steering.Mouse && !held ? Steered(move) : move, step, false);

            if (Riding.Now is Riding.Phase.Seated or Riding.Phase.Reining)
                ReadSaddleAttacks();
            // A roll the horse cannot take becomes a dismount.
            if (Controls.Down(Control.Roll) && !Riding.TimedRoll())
                Riding.AskOff(true, move);
            if (GetOffPressed())
                Riding.AskOff(false, move);
        }

        /// <summary>The hands while mounted: a ready lance is lowered and raised, a ranged weapon keeps its aim off the horse, a couchable weapon is couched, and anything else swings on the lane picked from the saddle.</summary>
        private void ReadSaddleAttacks()
        {
            ReadCombatIntent();
            bool attack = Controls.Down(Control.Attack) && !_uiBusy;
            bool guard = Controls.Down(Control.Guard) && !_uiBusy;
            bool padPressed = Core.Pad.Down(Controls.PadKey(Control.Attack)) || Core.Pad.Down(Controls.PadKey(Control.Guard));
            bool held_attack = Controls.Held(Control.Attack) && !_uiBusy;
            bool held_guard = Controls.Held(Control.Guard) && !_uiBusy;
            bool shield = Shield.On(this) != null;
            // The guard key only blocks from the saddle when a shield is on.
            BlockHeld = shield && held_guard;          // the shield up
            FeintPressed = false;                      // no feint from the saddle
            OffAttackPressed = OffAttackHeld = false;  // no off-hand attacks from the saddle

            // A ready lance: attack, or guard without a shield, lowers it at the mark; letting go raises it.
            if (TryGetComponent(out Lance lance) && lance.Ready && !IsScripted)
            {
                if (held_attack || (!shield && held_guard))
                {
                    Character mark = LanceMark();
                    // Lower is called again only when the lance is raised or the mark has changed,
                    // not on every frame it is held.
                    if (!lance.IsLowered || lance.Aimed != mark)
                        lance.Lower(mark);
                }
                else if (lance.IsLowered) lance.Raise();
                // The lance takes all the attack flags for itself. Clearing them keeps the held
                // weapon from swinging as well.
                AttackPressed = AttackHeld = AttackReleased = false;
                return;
            }

            ProceduralWeapon held = _inventory != null && _inventory.CurrentWeaponHeld != null ? _inventory.CurrentWeaponHeld.Weapon : null;
            if (held != null && held.IsRanged)
            {
                // A ranged weapon keeps its aim off the horse, and a drawn one shooting lets go of the reins.
                AimPoint = MountedHands.KeepOffHorse(this, held, AimPoint);
                BlockHeld = false;
                if (held.IsDrawn && (AttackHeld || Shooting(held)))
                    Riding.LetGo();
                return;
            }
            bool couchable = MountedHands.CanCouch(held);
            bool couchOnly = couchable && MountedHands.CouchOnly(held);
            if (couchable)
            {
                MountedHands hands = MountedHands.Of(this);
                // With a shield the attack key couches; without, the guard key does, and the attack key too for a weapon that only couches.
                bool couching = shield ? held_attack : held_guard || (couchOnly && held_attack);
                if (hands != null && couching)
                    hands.Couch();
                guard = false;
                // A plain attack counts only until the weapon has been lowered for the hold time.
                attack = attack && !couchOnly && !shield && (hands == null || hands.Lowered < CheckHold);
            }

            // With a shield the strike goes to the side of the horse the aim is on, picked when the key goes down.
            if (shield)
            {
                guard = false;
                Vector2 ahead = Riding.Horse != null ? Riding.Horse.WayToWorld(Vector2.right) : FacingVector;
                Vector2 to = AimPoint - (Vector2)transform.position;
                // This is the sign of the 2D cross product of the horse's heading and the aim.
                // Positive means the aim is counter-clockwise of the heading, which gives lane -1.
                // For example, ahead (1,0) and aim (0,1) give 1, so lane -1. The lane is only
                // re-picked on the frame the attack key goes down.
                if (attack) _saddleLane = ahead.x * to.y - ahead.y * to.x > 0f ? -1 : 1;
            }
            else if (attack || guard)
                _saddleLane = attack != padPressed ? -1 : 1;

            Stance = _saddleLane;
            AttackPressed = attack || guard;
            // A couch-only weapon, or a couchable weapon with a shield up, never reports a held or
            // released attack. Otherwise the base class would also swing it.
            bool bitIsNotThis = !couchOnly && !(couchable && shield);                // a couch does not swing
            AttackHeld = bitIsNotThis && (held_attack || (!couchable && !shield && held_guard));

            AttackReleased = bitIsNotThis && (Controls.Up(Control.Attack) || (!couchable && !shield && Controls.Up(Control.Guard))) && !_uiBusy;
        }

        /// <summary>Whom a lowered lance points at: the aimed-at character if they are in the cone ahead of the horse, else the nearest living one in it, within 18 units.</summary>
        private Character LanceMark()
        {
            Animals.Horse horse = Riding != null ? Riding.Horse : null;
            if (horse == null)
                return null;
            Vector2 from = transform.position;
            Vector2 lead = horse.WayToWorld(Vector2.right).normalized;
            Character nearest = null;
            float nearestDistance = 18f;
            foreach (Character c in Character.All)
            {
                if (c == null || c == this || !c.IsAlive)
                    continue;
                Vector2 to = (Vector2)c.transform.position - from;
                float d = to.magnitude;
                // Under 0.5 units is skipped, which also keeps to / d away from dividing by almost
                // zero. A dot product of at least 0.85 with the heading is a cone of about 32°
                // each side. The aimed-at character wins at once, even when someone else in the
                // cone is nearer.
                if (d < 0.5f || d > 18f || Vector2.Dot(lead, to / d) < 0.85f)
                    continue;
                if (c == AimTarget)
                    return c;
                if (d < nearestDistance) { nearest = c; nearestDistance = d; }
            }
            return nearest;
        }

        /// <summary>Whether a held weapon is busy shooting: a bow pulling back or fetching an arrow, a crossbow aiming or reloading, a firearm reloading, anything else attacking.</summary>
        private static bool Shooting(ProceduralWeapon held) => held switch
        {
            BowWeapon bow => bow.IsPullingBack || bow.Fetching,
            CrossbowWeapon crossbow => crossbow.IsAiming || crossbow.IsReloading,
            Firearms.Firearm gun => gun.IsReloading,
            _ => held.IsAttacking,
        };

        /// <summary>While mounted, the get-off key or the interact key went down.</summary>
        private static bool GetOffPressed() => Controls.Down(Control.GetOff) || (!Controls.Blocked && Input.GetKeyDown(Controls.Key(Control.Interact)));

        /// <summary>The sprint key: held, or toggled by each press for hands that will not hold a key down.</summary>
        private bool KeySprint(Vector2 input)
        {
            if (!SprintToggles)
            {
                // Turning the toggle off clears the toggled state, so switching it back on starts
                // out not sprinting.
                _keySprint = false;
                return Controls.Held(Control.Sprint);
            }
            // A press that is the pad's own sprint button does not toggle the key's sprint.
            bool padSprint = Core.Pad.Connected && Core.Pad.Down(Controls.PadKey(Control.Sprint));
            // The pad's own sprint press is left to PadSprint, so one press does not start both.
            if (Controls.Down(Control.Sprint) && !padSprint)
                _keySprint = !_keySprint;
            // The toggled sprint ends when the move input drops under 0.2, a menu opens, or the
            // player is winded.
            if (input.sqrMagnitude < 0.04f || _uiBusy || Stamina != null && Stamina.Winded)
                _keySprint = false;
            return _keySprint;
        }

        /// <summary>The pad's sprint button starts a sprint that lasts until the player stops moving or a menu opens.</summary>
        private bool PadSprint(Vector2 input)
        {
            if (Controls.Down(Control.Sprint) && Core.Pad.Connected && Core.Pad.Down(Controls.PadKey(Control.Sprint)))
                _padSprint = true;
            if (input.sqrMagnitude < 0.04f || _uiBusy)
                _padSprint = false;
            return _padSprint;
        }

        private void ReadCombatMode()
        {
            // In automatic control there is no manual lock, so both are cleared every frame.
            if (combatControl != CombatControl.Manual)
            {
                InCombatMode = false;
                ManualLock = null;
                return;
            }
            if (!_uiBusy && Controls.Down(Control.CombatMode))
            {
                InCombatMode = !InCombatMode;
                // Turning combat mode on locks on to the target nearest the cursor, not nearest
                // the player.
                ManualLock = InCombatMode ? Nearest(null, false) : null;
                _nextLockLook = Time.time + 0.25f;
            }
            if (!InCombatMode)
                return;

            // The scroll wheel switches the lock only while the switch action has no key of its own.
            bool wheel = Controls.Key(Control.SwitchTarget) == KeyCode.None && Mathf.Abs(Input.mouseScrollDelta.y) > 0.01f;
            // The switch cooldown runs on unscaled time, so it still spaces switches while time is
            // slowed.
            if (!_uiBusy && !Controls.Blocked && (wheel || Controls.Down(Control.SwitchTarget) || Core.Pad.Down(Controls.SwitchTarget)) && Time.unscaledTime >= _nextSwitch)
            {
                // When nobody else qualifies, the lock stays where it was and is not cleared.
                ManualLock = Nearest(ManualLock, true) ?? ManualLock;
                _nextLockLook = Time.time + 0.25f;
                _nextSwitch = Time.unscaledTime + switchLockCooldown;
            }

            // The lock breaks when its target is gone, down, no longer lockable, or out of reach, and goes to whoever is nearest.
            if (ManualLock == null || !ManualLock.IsAlive || (ManualLock is NpcBrain locked && !Lockable(locked))
                || Vector2.Distance(ManualLock.transform.position, transform.position) > lockBreakRange)
            {
                // A lock that has just gone bad is replaced at once. With no lock, the search
                // repeats at most every 0.25 s.
                if (ManualLock != null || Time.time >= _nextLockLook)
                {
                    ManualLock = Nearest(null, false);
                    _nextLockLook = Time.time + 0.25f;
                }
            }
        }

        /// <summary>The way mouse steering last pointed, kept while the mouse is too close to the rider to say.</summary>
        private Vector2 _steerAhead = Vector2.up;

        /// <summary>Mouse steering from the saddle: forward on the keys goes the mouse's way from the rider, sideways goes across it. The pad, or no keys, rides as the keys say.</summary>
        private Vector2 Steered(Vector2 keys)
        {
            Vector2 cursor = Pointing();
            if (StickAim || Core.Pad.Move.sqrMagnitude > 0.04f || keys.sqrMagnitude <= 0.0001f)
                return keys;
            Vector2 want = cursor - (Vector2)transform.position;
            // The mouse must be over 0.8 units away (squared 0.64) to set a new heading.
            if (want.sqrMagnitude > 0.64f)
                _steerAhead = want.normalized;
            // This is the heading turned 90° clockwise. With a heading of (0,1), the side is
            // (1,0), so the right key goes right of the heading.
            Vector2 side = new Vector2(_steerAhead.y, -_steerAhead.x);
            return _steerAhead * keys.y + side * keys.x;
        }

        /// <summary>Free steering: sideways keys turn the horse's heading, faster when not pressing forward. Returns the way to go, and whether it is a turn only.</summary>
        private Vector2 Reined(Vector2 keys, out bool turnOnly)
        {
            // Anything up to 0.1 forward counts as a turn on the spot.
            turnOnly = keys.y <= 0.1f;
            if (Mathf.Abs(keys.x) < 0.1f && turnOnly || Riding.Horse == null)
                return Vector2.zero;
            // The heading is in radians. A full sideways key moves it 1.2 rad (about 69°) when
            // turning only, or 0.7 rad while going forward. The vertical part of the result is
            // scaled by 0.4.
            float heading = Riding.Horse.Heading - keys.x * (turnOnly ? 1.2f : 0.7f);
            return new Vector2(Mathf.Cos(heading), Mathf.Sin(heading) * 0.4f);
        }

        /// <summary>Whether the player is holding a ranged weapon - a bow, a crossbow, or a firearm.</summary>
        private bool HoldingRanged
        {
            get
            {
                if (_inventory == null)
                    _inventory = GetComponentInChildren<CharacterInventory>(true);
                return _inventory != null && _inventory.CurrentWeaponHeld != null &&
                    (_inventory.CurrentWeaponHeld.Weapon is BowWeapon || _inventory.CurrentWeaponHeld.Weapon is CrossbowWeapon || _inventory.CurrentWeaponHeld.Weapon is Firearms.Firearm);
            }
        }

        /// <summary>Someone the player can lock on to: a lockable NPC, or another player who is not down where the game mode allows player-vs-player.</summary>
        private static bool LockTarget(Character other)
        {
            if (other is not NpcBrain brain)
                return other is PlayerMovement player && !other.IsDown && Modes.GameModes.Allows(Modes.Feature.PlayerVsPlayer);
            return Lockable(brain);
        }

        /// <summary>An NPC the combat lock may pick out: one who is not downed, or who is still armed.</summary>
        public static bool Lockable(NpcBrain brain) => brain != null && (!brain.Downed || brain.IsArmed);

        /// <summary>The lock target within pick range who is nearest the player, or nearest the cursor, skipping the one being left.</summary>
        private Character Nearest(Character leaving, bool toPlayer)
        {
            Vector2 here = transform.position;
            // While the stick aims, the last stick aim point stands in for the mouse.
            Vector2 mouse = _camera != null && !StickAim ? (Vector2)_camera.ScreenToWorldPoint(Input.mousePosition) : _cursor;
            Character nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Character c in Character.All)
            {
                if (c == null || c == this || c == leaving || !c.IsAlive || !LockTarget(c) || !Factions.CanHarm(this, c) || Vector2.Distance(c.transform.position, here) > lockPickRange)
                    continue;
                float d = toPlayer ? Vector2.Distance(here, c.transform.position) : Vector2.Distance(mouse, Aiming.CenterMass(c));
                if (d >= nearestDistance)
                    continue;
                nearestDistance = d;
                nearest = c;
            }
            return nearest;
        }

        /// <summary>The camera to aim through: the active camera rig's view while it is enabled, else the cached camera, else the main camera.</summary>
        private UnityEngine.Camera View()
        {
            UnityEngine.Camera own = Camera.CameraMovement.Active != null ? Camera.CameraMovement.Active.View : null;
            if (own != null && own.isActiveAndEnabled)
                return own;
            if (_camera != null && _camera.isActiveAndEnabled)
                return _camera;
            return UnityEngine.Camera.main;
        }

        /// <summary>Everything melee and guard, except the when-to-parry read.</summary>
        private void ReadCombatIntent()
        {
            _camera = View();

            if (_camera != null && !PhotoMode.IsOpen)
            {
                AimPoint = Pointing();
                _cursor = AimPoint;
                // A ranged weapon held with the mouse gets no aim assist.
                bool bow = !StickAim && HoldingRanged;
                if (Aiming.Pick(this, AimPoint, bow ? 0f : aimAssistRadius, out Character locked, out Vector2 aimed))
                {
                    if (!bow)
                        AimPoint = aimed;
                    AimTarget = locked;
                }
                // With nothing to aim at, the aim's ground is the floor found under the cursor.
                else if (WorldLight.HeightVolume.SolidUnder(AimPoint, out Vector2 floor, out WorldLight.HeightVolume _, _unseen ??= (WorldLight.HeightVolume _, Vector2 at) => Environment.SeeThrough.Hides(AimPoint, at)))
                    AimGroundY = floor.y;
                FaceLocked();
            }

            AttackPressed = Controls.Down(Control.Attack) && !_handsOff;
            AttackHeld = Controls.Held(Control.Attack) && !_handsOff;
            AttackReleased = Controls.Up(Control.Attack) && !_handsOff;

            SecondaryPressed = Controls.Down(Control.Special) && !_handsOff;
            CheckPressed = false;
            if (_inventory == null)
                _inventory = GetComponentInChildren<CharacterInventory>(true);
            // A firearm that can check: holding special long enough is a posture check, letting go sooner is an ordinary special press.
            if (_inventory != null && _inventory.CurrentWeaponHeld != null && _inventory.CurrentWeaponHeld.Weapon is Firearms.Firearm gun && gun.CanCheck)
            {
                // A press only starts the timer, and SecondaryPressed is held back until the
                // outcome is known. Letting go before 0.3 s gives SecondaryPressed on the release
                // frame. Holding to 0.3 s gives CheckPressed for that single frame. The timer uses
                // scaled time.
                if (SecondaryPressed) { _specialDown = true; _specialFor = 0f; }
                SecondaryPressed = false;
                if (_specialDown)
                {
                    if (Controls.Held(Control.Special) && !_uiBusy)
                    {
                        _specialFor += Time.deltaTime;
                        if (_specialFor >= CheckHold) { _specialDown = false; CheckPressed = true; }
                    }
                    else
                    {
                        _specialDown = false;            // released too soon: an ordinary special press
                        SecondaryPressed = true;
                    }
                }
            }
            else
                _specialDown = false;
            // Dual wielding, the guard key attacks with the off hand; otherwise it blocks.
            if (_inventory != null && _inventory.DualWielding)
            {
                OffAttackPressed = Controls.Down(Control.Guard) && !_uiBusy;
                OffAttackHeld = Controls.Held(Control.Guard) && !_uiBusy;
            }
            else
                BlockHeld = Controls.Held(Control.Guard) && !_uiBusy;
            // A guard press is also a feint press whenever the player is not dual wielding.
            FeintPressed = Controls.Down(Control.Guard) && !_uiBusy && (_inventory == null || !_inventory.DualWielding);
            if (!_uiBusy)
                PickStance();
        }

        /// <summary>Where the controls aim: the right stick when it is the one in hand, else the mouse.</summary>
        private Vector2 Pointing()
        {
            // The stick does not aim while a menu, the HUD or the emote wheel is using it.
            Vector2 look = _uiBusy || Hud.TakesStick || EmoteWheel.TakesStick ? Vector2.zero : Core.Pad.Look;
            Vector2 mouse = Input.mousePosition;
            if (MenuInput.Pad && look.sqrMagnitude > 0.04f)
            {
                StickAim = true;
                _aimWay = look.normalized;
                _lookedAt = Time.time;
            }
            else if (!MenuInput.Pad)
            {
                // Moving the mouse more than 2 pixels (squared 4), or clicking, takes the aim back
                // from the stick.
                if ((mouse - _mouseAt).sqrMagnitude > 4f || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
                    StickAim = false;
            }
            else if (Core.Pad.Move.sqrMagnitude > 0.04f && !_uiBusy)
            {
                // Moving on the pad hands the aim to the stick, free to follow the walk at once.
                if (!StickAim)
                    _lookedAt = -10f;
                StickAim = true;
            }
            _mouseAt = mouse;
            if (!StickAim)
                return (Vector2)_camera.ScreenToWorldPoint(mouse);

            // With the stick left alone for over 0.6 s, the aim follows the walking direction.
            if (look.sqrMagnitude <= 0.04f && MoveInput.sqrMagnitude > 0.04f && Time.time - _lookedAt > 0.6f)
                _aimWay = MoveInput.normalized;
            Vector2 here = Aiming.CenterMass(this);
            Character there = Along(here, _aimWay);
            return there != null ? Aiming.CenterMass(there) : here + _aimWay * stickAimReach;
        }

        /// <summary>The lock target the player can harm that best lies along the ray from here - the pad aim's stand-in for the cursor.</summary>
        private Character Along(Vector2 here, Vector2 way)
        {
            Character best = null;
            float bestDistance = float.MaxValue;
            foreach (Character c in Character.All)
            {
                if (c == null || c == this || !c.IsAlive || !LockTarget(c) || !Factions.CanHarm(this, c))
                    continue;
                Vector2 to = Aiming.CenterMass(c) - here;
                float distance = to.magnitude, angle = Vector2.Angle(way, to);
                if (distance > lockPickRange || angle > stickAimCone)
                    continue;
                // The lowest score wins, and bestDistance holds that score. The angle counts
                // double. With a cone of 25 and a range of 9, one target at 10° and 6 units scores
                // 0.8 + 0.67 = 1.47. Another at 2° and 9 units scores 0.16 + 1 = 1.16, so the
                // second is picked.
                float score = angle / stickAimCone * 2f + distance / lockPickRange;
                if (score < bestDistance) { bestDistance = score; best = c; }
            }
            return best;
        }

        /// <summary>Locked on to somebody, the guard faces them. In manual control the aim goes right to them; in automatic the mouse nudges it off them by a share of where it points, and a mouse turned too far away leaves the aim alone.</summary>
        private void FaceLocked()
        {
            Character locked = combatControl == CombatControl.Manual ? ManualLock : Camera.CameraFeel.Current != null ? Camera.CameraFeel.Current.Locked : null;
            FaceLock = null;
            if (locked == null || !locked.IsAlive) return;
            // A ranged weapon keeps aiming at the mouse.
            if (HoldingRanged) return;
            FaceLock = locked;
            if (combatControl == CombatControl.Manual)
            {
                AimPoint = Aiming.CenterMass(locked);
                AimTarget = locked;
                return;
            }
            Vector2 here = Drawn;
            Vector2 wayToThem = Aiming.CenterMass(locked) - here;
            Vector2 wayPointed = AimPoint - here;
            // When the player stands on the enemy or on the aim, the angle is undefined and the
            // aim is left alone.
            if (wayToThem.sqrMagnitude < 0.0001f || wayPointed.sqrMagnitude < 0.0001f) return;
            float pointedOff = Vector2.SignedAngle(wayToThem, wayPointed);
            if (Mathf.Abs(pointedOff) > lockedAimBreak) return;
            // The aim is turned off the enemy by only a share of the mouse's angle. Pointing 40°
            // off with freedom 0.25 aims 10° off them. Past lockedAimBreak the method has already
            // returned, so AimPoint stays on the mouse, but FaceLock stays set.
            AimPoint = here + (Vector2)(Quaternion.Euler(0f, 0f, pointedOff * lockedAimFreedom) * wayToThem);
            AimTarget = locked;
        }

        /// <summary>Where the aim last pointed, in world space.</summary>
        public Vector2 Cursor => _cursor;

        /// <summary>True when the aim is on the stick and the stick has been left alone for a moment.</summary>
        public bool StickResting => StickAim && Time.time - _lookedAt > 0.6f;

        /// <summary>The way the player is looking: the stick's way when it aims, else from the player to the mouse, else the way the body faces.</summary>
        public Vector2 LookWay
        {
            get
            {
                if (StickAim)
                    return _aimWay;
                if (_camera == null)
                    return FacingVector;
                Vector2 way = (Vector2)_camera.ScreenToWorldPoint(Input.mousePosition) - (Vector2)transform.position;
                return way.sqrMagnitude > 0.0001f ? way.normalized : FacingVector;
            }
        }

        /// <summary>Picks the guard's lane: from the stick, from the cursor round the player in manual control, from the cursor round the locked enemy, or from a flick.</summary>
        private void PickStance()
        {
            if (StickAim)
            {
                Vector2 look = Hud.TakesStick || EmoteWheel.TakesStick ? Vector2.zero : Core.Pad.Look;
                // A stick tilt under 0.5 leaves the lane as it is.
                if (look.magnitude > 0.5f)
                    Lean(look);
                _flick = Vector2.zero;
                return;
            }
            if (combatControl == CombatControl.Manual)
            {
                Around(Aiming.CenterMass(this));
                // _lastMouse is kept current here so a later switch to Flick does not read the
                // whole gap as one flick.
                _lastMouse = Input.mousePosition;
                _flick = Vector2.zero;
                return;
            }
            if (stanceControl == StanceControl.AroundEnemy && FaceLock != null && FaceLock.IsAlive)
            {
                AroundEnemy(FaceLock);
                _lastMouse = Input.mousePosition;
                _flick = Vector2.zero;
                return;
            }
            Flick();
        }

        /// <summary>Where the cursor is round the enemy locked on to, the guard follows: above them is the top lane, to either side of them the sides.</summary>
        private void AroundEnemy(Character enemy) => Around(Aiming.CenterMass(enemy));

        /// <summary>Where the cursor is round a centre point picks the lane: up is the top, and down-left and down-right are the two sides.</summary>
        private void Around(Vector2 centre)
        {
            Vector2 off = _cursor - centre;
            // A cursor within aroundDeadzone of the centre changes nothing.
            if (off.magnitude < aroundDeadzone)
                return;
            Lean(off);
        }

        /// <summary>Leans the guard to the lane the way points, unless it is right on a sector's edge.</summary>
        private void Lean(Vector2 off)
        {
            float angle = Mathf.Atan2(off.y, off.x) * Mathf.Rad2Deg;
            // These are the same three lane edges as in Flick. A way close to an edge leaves the
            // current Stance as it is.
            if (Mathf.Abs(Mathf.DeltaAngle(angle, 30f)) < flickEdge || Mathf.Abs(Mathf.DeltaAngle(angle, 150f)) < flickEdge || Mathf.Abs(Mathf.DeltaAngle(angle, 270f)) < flickEdge)
                return;
            Stance = Lane.Of(off);
        }

        /// <summary>The guard follows the mouse's last quick flick: up is the top lane, down-left and down-right are the two sides. A slow drag aims and changes nothing; a direction is held until the mouse flicks somewhere else.</summary>
        private void Flick()
        {
            Vector2 mouse = Input.mousePosition;
            Vector2 moved = mouse - _lastMouse;
            _lastMouse = mouse;
            // Speed is in screen heights per second, so it does not depend on resolution. For
            // example, 20 pixels in 1/60 s on a 1080-pixel screen is 20 / 1080 × 60 ≈ 1.1, which
            // is above the default 0.45. The Max guards keep a zero height or a zero frame time
            // from dividing by zero.
            float speed = moved.magnitude / Mathf.Max(1f, Screen.height) / Mathf.Max(0.0001f, Time.unscaledDeltaTime);
            // A slow move, or a move against the direction gathered so far, throws away the flick
            // in progress. A flick must be one fast stroke in one rough direction.
            if (speed < flickSpeed || Vector2.Dot(moved, _flick) < 0f)
            {
                _flick = Vector2.zero;
                return;
            }
            _flick += moved;
            // The distance threshold is also scaled by screen height. At 1080 pixels and the
            // default 0.025, that is 27 pixels. Flicks are also spaced at least 0.08 s apart in
            // unscaled time.
            if (_flick.magnitude < flickDistance * Mathf.Max(1f, Screen.height) || Time.unscaledTime < _nextFlick)
                return;
            Vector2 flicked = _flick;
            _flick = Vector2.zero;
            float angle = Mathf.Atan2(flicked.y, flicked.x) * Mathf.Rad2Deg;
            // The lanes meet at 30, 150 and 270 degrees. A flick within flickEdge of one of these
            // lines is dropped instead of guessed. With the default 7, a flick at 33° changes
            // nothing.
            if (Mathf.Abs(Mathf.DeltaAngle(angle, 30f)) < flickEdge || Mathf.Abs(Mathf.DeltaAngle(angle, 150f)) < flickEdge || Mathf.Abs(Mathf.DeltaAngle(angle, 270f)) < flickEdge)
                return;
            Stance = Lane.Of(flicked);
            _nextFlick = Time.unscaledTime + 0.08f;
        }

        /// <summary>When the emote key went down, or below zero while it is up.</summary>
        private float _emoteHeldAt = -1f;

        [Header("Keys")]
        [Tooltip("Pressing crouch goes down and pressing it again stands. Off, it is held. The keys themselves are in the settings menu (Escape).")]
        public bool crouchToggles = true;

        [Tooltip("Manual, in combat mode: seconds between one switch of the lock on the scroll wheel and the next - one flick of the wheel is several ticks.")]
        public float switchLockCooldown = 0.2f;

        [Tooltip("Manual: how far off somebody can be and still be locked on to.")]
        public float lockPickRange = 9f;

        [Tooltip("Manual: further off than this and the lock goes over to whoever is nearest the mouse.")]
        public float lockBreakRange = 12f;

        [Header("Aim")]
        [Tooltip("How far the cursor can be from someone and still aim at them - at their chest, unless it is right on another part.")]
        [Min(0f)] public float aimAssistRadius = 0.6f;

        [Tooltip("Pad: how far ahead of the player the right stick aims when nobody is that way.")]
        [Min(0.5f)] public float stickAimReach = 4f;

        [Tooltip("Pad: degrees either side of the right stick's way that somebody in reach is aimed at instead.")]
        [Range(0f, 60f)] public float stickAimCone = 25f;
        private Vector2 _aimWay = Vector2.right;

        /// <summary>The lane the weapon is swung on while mounted, kept between presses.</summary>
        private int _saddleLane = 1;

        [Header("Lock On")]
        [Tooltip("Locked on to an enemy, the mouse only nudges the aim off them by this share of how far off it points.")]
        [Range(0f, 1f)] public float lockedAimFreedom = 0.25f;

        [Tooltip("Pointing further off the locked enemy than this, the mouse has the aim back - it means somebody else.")]
        public float lockedAimBreak = 70f;

        [Tooltip("Around Enemy: this close to the middle of them the cursor changes nothing - too close to call.")]
        public float aroundDeadzone = 0.25f;

        [Tooltip("How far the mouse has to travel in one flick to turn the guard to that lane - up, down-left, down-right - as a share of the screen's height.")]
        [Range(0.005f, 0.2f)] public float flickDistance = 0.025f;

        [Tooltip("How fast it has to be going, in screen heights a second. Slower than this is aiming, and moves nothing.")]
        public float flickSpeed = 0.45f;

        [Tooltip("Degrees either side of the line between two lanes where a flick, or the cursor round an enemy, does not count - too close to call.")]
        [Range(0f, 40f)] public float flickEdge = 7f;

        public enum CombatControl { Manual, Automatic }
        public enum StanceControl { AroundEnemy, Flick }
    }
}
