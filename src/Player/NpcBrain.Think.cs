/*
 * Runs an NPC's mind each frame. Awake applies tuning, finds child components, rolls any unset
 * courage and skill, hooks health and stagger events, then calls Pause. ReadInput calls Think,
 * which stops early while paused, climbing, marched, drilled or staggered. Mindful limits the
 * heavier awareness and decision calls to some frames, with longer gaps when the NPC is idle and
 * far. On other frames reflexes, the current state's tick and a chain of movement filters still
 * shape MoveInput, then crouch, guard and look direction are set. Attack and Calm let other code
 * set or clear the target from outside.
 */
using Core;
using static Core.Enums;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Player
{
    using Camera = UnityEngine.Camera;
    public partial class NpcBrain : Character, ISimLodBody, INpcMind
    {
        /// <summary>
        /// A negative _practised is read as "not practised yet" and falls back to the clamped
        /// skill.
        /// </summary>
        private float Practised => _practised < 0f ? Mathf.Clamp01(skill) : _practised;

        private void Practise()
        {
            // The curve bends skill before blending: with skill 0.5 and practiseCurve 2, p is
            // 0.25, so each chance moves a quarter of the way toward its skilled value. The blends
            // start from the current values, so a second call moves them further still.
            float p = Mathf.Pow(Mathf.Clamp01(skill), practiseCurve);
            _practised = p;
            blockChance = Mathf.Lerp(blockChance, skilledBlockChance, p);
            riposteChance = Mathf.Lerp(riposteChance, skilledRiposteChance, p);
            dodgeChance = Mathf.Lerp(dodgeChance, skilledDodgeChance, p);
            stepOutScale = Mathf.Lerp(stepOutScale, skilledStepOutScale, p);
            // Only the upper bound of hesitation is blended.
            hesitation.y = Mathf.Lerp(hesitation.y, skilledHesitation, p);
        }

        /// <summary>
        /// Decides at once, without waiting for Mindful's throttle.
        /// </summary>
        void React() => Decide(now: true);

        protected override void Awake()
        {
            base.Awake();
            (tuning != null ? tuning : NpcTuning.For(faction)).ApplyTo(this);
            Bandaging.Understood += Understood;
            if (!TryGetComponent<FenceVault>(out var vault)) vault = gameObject.AddComponent<FenceVault>();
            Vault = vault;
            // Random.value is in [0,1], so the seed falls in [0,100].
            _weaveSeed = Random.value * 100f;
            _senses = GetComponentInChildren<NpcSenses>();
            _crawl = GetComponentInChildren<Crawl>();
            _hands = GetComponentInChildren<ProceduralHands>();
            _inventory = GetComponentInChildren<CharacterInventory>();
            _home = transform.position;
            _idleFacing = DirectionOf(facing);
            RollTraits();
            // A negative courage means "roll one"; the range comes from the faction when
            // courageByFaction is set.
            if (courage < 0f)
            {
                Vector2 range = courageByFaction ? FactionNerve.Instance.RangeFor(faction, courageRange) : courageRange;
                courage = Random.Range(range.x, range.y);
            }
            // Skill uses the same negative sentinel, and Practise must come after it so it blends
            // from the final skill.
            if (skill < 0f) skill = Random.Range(skillRange.x, skillRange.y);
            Practise();
            if (weaponHolder == null) weaponHolder = FindHolder(transform);
            if (Health != null)
            {
                // The baseline health is recorded before listening, and every Suffered event
                // refreshes it.
                _lastHealth = Health.Health;
                Health.onDamaged.AddListener(OnWounded);
                Health.Suffered += _ => _lastHealth = Health.Health;
            }
            Staggered += OnStaggered;
            Blocked += OnBlockedBlow;
            Pause();
        }

        public bool Far { get; private set; }
        /// <summary>
        /// Seconds gathered since the previous thinking frame, so per-think rates stay per second
        /// however sparse the thinking is.
        /// </summary>
        float MindDelta { get; set; }

        // Far only while idling or patrolling with nothing to chase and no script running: then it thinks less often.
        bool Mindful()
        {
            Far = Target == null && !IsScripted
                && (Current == State.Idle || Current == State.Patrol)
                && (Relevance.Enabled ? FarByTier : FarFromCamera());
            // Time is owed on every call, including skipped ones, and is paid out in full when
            // thinking resumes.
            _mindOwed += Time.deltaTime;
            // The wait only applies when far, reckless, marching or band-resting; otherwise the
            // mind thinks every frame and _nextMind is ignored.
            if ((Far || Reckless || MarchGoal != null || BandResting) && Time.time < _nextMind) return false;
            // Random gaps of 0.25–0.4 s far and 0.18–0.28 s near spread the minds' thinking frames
            // apart.
            _nextMind = Time.time + (Far ? Random.Range(0.25f, 0.4f) : Random.Range(0.18f, 0.28f));
            // At 60 fps with a 0.3 s gap, MindDelta comes out near 0.3.
            MindDelta = _mindOwed;
            _mindOwed = 0;
            return true;
        }

        // What the camera sees, cached for the frame - Camera.main is a tag find, and a hundred minds would all pay for it.
        bool FarFromCamera()
        {
            if (_viewFrame != Time.frameCount)
            {
                _viewFrame = Time.frameCount;
                var cam = Camera.main;
                // With no main camera the view is empty, and the width test below then counts
                // every NPC as near.
                if (cam == null) _view = Rect.zero;
                else
                {
                    // A perspective camera is treated as having a fixed half-height of 10 units.
                    float half = cam.orthographic ? cam.orthographicSize : 10f;
                    // A 10-unit margin is added: orthographicSize 5 at aspect 16:9 gives
                    // half-extents of about (18.9, 15).
                    var size = new Vector2(half * cam.aspect, half) + Vector2.one * 10;
                    _view = new Rect((Vector2)cam.transform.position - size, size * 2);
                }
            }
            return _view.width > 0 && !_view.Contains(transform.position);
        }

        protected override void ReadInput()
        {
            // Think is timed under the "NPC minds" label.
            using (Environment.BuildTimes.Time("NPC minds"))
                Think();
        }

        void Think()
        {
            // These early returns come before Mindful, so no thinking time is owed while climbing
            // or under orders.
            if (_paused || Climbing() || Marched() || Drilled()) return;
            bool thinking = Mindful();
            if (thinking) IsSprinting = false;   // each behaviour decides when to run, the flag never outlives those frames
            // State timers count down every frame, thinking or not.
            _timer -= Time.deltaTime;
            // Nerve recovers over time.
            if (_shaken > 0f && thinking) _shaken = Mathf.MoveTowards(_shaken, 0f, nerveRecovery * (1f + PackBoldness) * MindDelta);
            if (thinking)
            {
                AcquireTarget();
                WatchOpponent();
                WatchTheirStyle();
                WatchDuel();
                FadeReputation();
                ChooseMoveset();
                MindVisor();
                MindTorch();
                MindArms();
                MindLaw();
                MindLeash();
            }
            // An unarmed fighter re-decides every frame instead of on thinking frames.
            if (Fighting && !IsArmed) React();
            // The weapon stays drawn while fighting, frightened, edgy outside Care, or confronting
            // at Threaten or above unless the case is hands-off.
            if (_weapon != null && (Fighting || Frightened || (Edgy && Current != State.Care)
                    || (Current == State.Confront && _case.Rung >= Law.Rung.Threaten && !_case.HandsOff)))
                _weapon.KeepDrawn();
            // A citizen at rest puts the weapon away and lowers it, if nothing has cause to mistrust him.
            if (Current == State.Idle && !OnErrand && !OnSpot && IsArmed && rb.linearVelocity.sqrMagnitude < 0.05f)
                _weapon.Plant();
            // Windup is cleared outside Attack unless the inventory reports busy hands.
            if (_weapon != null && Current != State.Attack && (_inventory == null || !_inventory.HandsBusy))
                _weapon.Windup = 0f;

            if (Current == State.Flee || Current == State.Retreat) SpreadPanic();

            // While staggered the timer gets its frame back, so state timers hold still, and the
            // state tick, movement filters, guard and look direction all keep their previous
            // values.
            if (IsStaggered)
            {
                _timer += Time.deltaTime;
                return;
            }
            // Band orders are checked every frame, not only on thinking frames.
            MindBandOrders();
            if (thinking)
            {
                Decide(false);
                MindSpotInterruptions();
                MindChatInterruptions();
                MindGreeting();
                MindLife();
                MindDoors();
            }
            // Faltering and reflexes are both skipped while clutching, and reflexes also while
            // faltering.
            if (!Clutching)
            {
                MaybeFalter();
                if (!Faltering) Reflexes();
            }

            // While clutching it still runs its state below, but does not stumble.
            if (!Clutching && TickFalter()) { _timer += Time.deltaTime; }
            else if (Mounted && TickMounted()) { }
            else switch (Current)
            {
                case State.Chase: TickChase(); break;
                case State.Circle: TickCircle(); break;
                case State.Attack: TickAttack(); break;
                case State.BackOff: TickBackOff(); break;
                case State.Startled: TickStartled(); break;
                case State.Retreat: TickRetreat(); break;
                case State.Flee: TickFlee(); break;
                case State.SeekWeapon: TickSeekWeapon(); break;
                case State.Investigate: TickInvestigate(); break;
                case State.Patrol: TickPatrol(); break;
                case State.Care: TickCare(); break;
                case State.Regroup: TickRegroup(); break;
                case State.Confront: TickConfront(); break;
                // Idle and any state not listed fall back to the idle tick.
                default: TickIdle(); break;
            }
            LeftCare();
            MindCrossbow();
            MindGun();

            // Cover data counts only if it was written this frame; otherwise it is cleared before
            // use.
            if (_tacticsFrame != Time.frameCount) { _behind = null; _toCover = _inCover = false; }
            // Standing behind someone nearly at rest (under 0.3 units/s) counts as cover for
            // crouching.
            bool loaded = _behind != null && _behind.rb != null && _behind.rb.linearVelocity.sqrMagnitude < 0.09f;
            SetCrouch(_inCover || loaded
                || (Current == State.Care && (_care == CareStep.Tend || _care == CareStep.Drag || _care == CareStep.Self || _care == CareStep.Hold)));
            // Someone being tended or dragged stops walking unless fighting or frightened.
            if (global::Player.Bandaging.IsTended(this) || global::Player.Dragging.IsDragged(this)) if (!Fighting && !Frightened) MoveInput = Vector2.zero;
            MoveInput = FromPlace(MoveInput);
            Footwork();
            ChaseTheRunner();
            Stepping();
            GiveWay();
            // Ground clamping is skipped while riding.
            if (Riding == null) MoveInput = OnGround(MoveInput, 0f);
            // OnSpot zeroes movement after every filter above, so it overrides them all.
            if (OnSpot) MoveInput = Vector2.zero;
            WatchFeet();

            // The guard drops for exactly the regrip frame even inside the guard window.
            BlockHeld = Time.time < _guardUntil && Time.frameCount != _regripFrame;
            MaybeShove();
            // It faces the target when fighting or frightened unless fleeing; otherwise
            // FacingOverride, then velocity above 0.5 units/s, then FacingVector.
            LookDirection = Target != null && (Fighting || Frightened) && Current != State.Flee
                ? (Vector2)(Target.transform.position - transform.position)
                : FacingOverride ?? (rb.linearVelocity.sqrMagnitude > 0.25f ? rb.linearVelocity : FacingVector);
        }

        void Reflexes()
        {
            // A reckless mind only blocks, and only when fighting or frightened.
            if (Reckless)
            {
                if (Fighting || Frightened) TryBlock();
                return;
            }
            if (Fighting)
            {
                TryDodge();
                ReadStance();
                TryBlock();
                ReadFeint();
                JoinHook();
                TryPunish();
                FollowTheRoll();
                TryStopHit();
                TryMeetCharge();
            }
            else if (Frightened || Current == State.SeekWeapon)
            {
                TryDodge();
                TryBlock();
            }
            else if (Current == State.Care)
                TryBlock();
        }

        // The equipped weapon of another character, looked up again at most every half second per opponent.
        ProceduralWeapon WeaponOf(Character other)
        {
            if (other != _watched || Time.time >= _nextWatchLook)
            {
                _watched = other;
                _nextWatchLook = Time.time + 0.5f;
                // The inventory's held weapon is preferred; ProceduralWeapon.Wielded is the
                // fallback. Switching opponent refreshes at once.
                var inventory = other != null ? other.GetComponentInChildren<CharacterInventory>() : null;
                _watchedWeapon = inventory != null && inventory.CurrentWeaponHeld != null
                    ? inventory.CurrentWeaponHeld.Weapon
                    : ProceduralWeapon.Wielded(other);
            }
            return _watchedWeapon;
        }

        void Equip(WeaponPickup pickup)
        {
            // With an inventory the pickup goes through EquipDirect; otherwise it is fitted
            // straight onto the holder, and both paths zero _armedCheck.
            if (pickup == null) return;
            if (_inventory != null)
            {
                _inventory.EquipDirect(pickup, inHand: true);
                _armedCheck = 0f;
                return;
            }
            if (weaponHolder == null) return;
            pickup.Equip(weaponHolder, this, _hands, true);
            if (_hands != null) _hands.weapon = pickup.Weapon;
            _armedCheck = 0f;
        }

        /// <summary>
        /// Without a holder the body position stands in as the weapon point.
        /// </summary>
        Vector2 WeaponPoint() => weaponHolder != null ? (Vector2)weaponHolder.position : (Vector2)transform.position;

        // A child named WeaponHolder, if the prefab has one.
        static Transform FindHolder(Transform root)
        {
            // Inactive children are searched too, and the first match in traversal order wins.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == "WeaponHolder") return t;
            return null;
        }

        /// <summary>
        /// Combo, guard, defence plan and steering are cleared so a script starts without
        /// half-finished combat.
        /// </summary>
        protected override void OnScriptTaken()
        {
            _comboLeft = 0;
            _guardUntil = 0;
            _plan = Defence.None;
            _awaitingSwing = _afterPress = _stringNext = false;
            _steering.Clear();
            if (_weapon != null) _weapon.Windup = 0f;
        }

        protected override void OnScriptReleased(bool stayHere)
        {
            // With stayHere, home moves to the current spot before pausing.
            if (stayHere) SetHome(transform.position);
            Pause();
        }

        public void Attack(Character target)
        {
            // Null, self and dead targets are ignored.
            if (target == null || target == this || !target.IsAlive) return;
            Target = target;
            // The order is kept in _ordered apart from Target, and Calm clears both.
            _ordered = target;
            _memory.Saw(target.transform.position, MemoryDuration);
            _armedCheck = 0f;
            if (_senses != null) _senses.Track(target);
            React();
        }

        public void Calm()
        {
            Target = null;
            _memory.Forget();
            _shaken = 0f;
            // Negative infinity leaves no dread window open.
            _dreadUntil = float.NegativeInfinity;
            _notices.Clear();
            _ordered = null;
            OnCalmed();
            Pause();
        }

        void OnCalmed()
        {
            Close();
            _sayNext = null;
            _grudge = null;
            _grudgeUntil = 0f;
            _edgyUntil = 0f;
            _reputation.Clear();
            ForgetDeeds();
            _goingBack = false;
            _backFrom = null;
        }

        void OnLawDisabled()
        {
            _sayNext = null;
            Close();
        }

        void OnOccupied() => _occupiedAt = Time.time;
        void OnDeoccupied()
        {
            // Time spent occupied shifts the case only while there is a suspect; -1 marks "not
            // occupied".
            if (_suspect != null && _occupiedAt >= 0f) _case.Shift(Time.time - _occupiedAt);
            _occupiedAt = -1f;
        }

        // It gives ground to whoever is in its way instead of walking through them, and shuffles apart when there
        // is nowhere to go, so a crowd at an entrance queues rather than piling into the doorway.
        void GiveWay()
        {
            MoveInput = NpcSteering.GiveWay(this, MoveInput, personalSpace, givesWay, shuffleApart);
        }

        // On a ladder it only climbs: walking pace, no running, no guard.
        bool Climbing()
        {
            if (!Environment.Levels.OnRungs(this, out var along)) return false;
            MoveInput = along * walkSpeed;
            IsSprinting = false;
            BlockHeld = false;
            LookDirection = along;
            return true;
        }

        void MoveAlong(Vector2 destination, float speed)
        {
            // The target counts as chased when it is within 1.5 units of the destination (2.25 is
            // 1.5 squared).
            Character chasing = Target != null && ((Vector2)Target.transform.position - destination).sqrMagnitude < 2.25f
                ? Target : null;
            MindKeys();
            // A level route wins and may rewrite destination through ref; otherwise local steering
            // is used, passed through LetThrough.
            if (Environment.Levels.Route(this, ref destination, chasing, out var along))
            { MoveInput = along * speed; return; }
            MoveInput = LetThrough(_steering.Along(transform.position, destination) * speed);
        }

        void LateUpdate()
        {
            // Gizmos are drawn only with debugDraw on: the path, a state-coloured stalk, the
            // target line and the wanted weapon.
            if (!debugDraw) return;
            _steering.Draw(transform.position, Color.green, Color.red);
            var point = (Vector2)transform.position + Vector2.up * 1.1f;
            Debug.DrawLine(transform.position, point, StateColour());
            if (Target != null) Debug.DrawLine(point, Target.transform.position, IsArmed ? Color.magenta : Color.cyan);
            if (Current == State.SeekWeapon && _wanted != null) Debug.DrawLine(point, _wanted.transform.position, Color.blue);
        }

        /// <summary>
        /// Idle and any unlisted state draw dark grey.
        /// </summary>
        Color StateColour() => Current switch
        {
            State.Chase => new Color(1f, 0.6f, 0f),
            State.Attack => Color.red,
            State.BackOff => Color.yellow,
            State.Startled => Color.white,
            State.Retreat => new Color(1f, 0.5f, 0.8f),
            State.Flee => Color.cyan,
            State.SeekWeapon => Color.blue,
            State.Investigate => new Color(0.6f, 0.4f, 1f),
            State.Circle => new Color(1f, 0.85f, 0.3f),
            State.Patrol => Color.grey,
            State.Regroup => new Color(0.3f, 1f, 0.5f),
            State.Confront => new Color(0.9f, 0.9f, 0.2f),
            _ => new Color(0.3f, 0.3f, 0.3f),
        };

        /// <summary>
        /// An unknown direction falls back to down.
        /// </summary>
        static Vector2 DirectionOf(Dir d) => d switch
        {
            Dir.Up => Vector2.up,
            Dir.Down => Vector2.down,
            Dir.Left => Vector2.left,
            Dir.Right => Vector2.right,
            _ => Vector2.down,
        };
    }
}
