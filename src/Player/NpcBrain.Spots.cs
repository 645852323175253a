using UnityEngine;
using World;
using System.Collections;

namespace Player
{
    public partial class NpcBrain : Character, ISimLodBody, INpcMind
    {
        // Nods between neighbours. Every so often he nods at someone he sees
        // nearby, or by day waves, and the other nods back a moment later.
        private void MindNeighbours()
        {
            // A returned nod, a short beat after the first one.
            if (_nodBackAt >= 0f && Time.time >= _nodBackAt)
            {
                _nodBackAt = -1f;
                // Checked before the look throttle so the returned nod lands on its own beat. It
                // is dropped if he has taken a target in the meantime.
                if (_noddedTo != null && _noddedTo.IsAlive && Target == null && Body != null)
                {
                    Body.Greet(_noddedTo.transform.position, false);
                    RaiseGesture(this, Gesture.Nod, _noddedTo.transform.position, null);
                }
            }
            if (Time.time < _nextNodLook) return;
            // The next look is scheduled before the other tests, so a character who cannot nod
            // still only checks at this pace.
            _nextNodLook = Time.time + Random.Range(0.8f, TakeFrom);
            if (Time.time < _noddedUntil || Far || Body == null) return;
            if (Target != null || _chat != null || OnSpot || Edgy || _paused || IsScripted) return;
            if (Current != State.Idle && Current != State.Patrol) return;
            Vector2 at = transform.position;
            for (int i = 0; i < All.Count; i++)
            {
                // He skips the one he last nodded to, so the same pair does not nod again and
                // again.
                if (All[i] is not NpcBrain other || other == this || other == _noddedTo) continue;
                if (!other.IsAlive || other.Body == null || other._paused) continue;
                float d2 = ((Vector2)other.transform.position - at).sqrMagnitude;
                if (d2 > 5.76f || d2 < 0.36f) continue;   // within 2.4, but not closer than 0.6
                // One of the two must be walking past.
                if (Current != State.Patrol && other.Current != State.Patrol) continue;
                if (other._chat != null || other.Target != null || other.OnSpot || other.Edgy) continue;
                if (Quarrel(other) || other.Quarrel(this)) continue;
                // An enemy is not given a civil nod.
                if (Core.Factions.StartsFightsWith(other, this)) continue;
                // Only someone he can see.
                if (_senses != null && !_senses.Sees(other)) continue;
                _noddedTo = other;
                _noddedUntil = Time.time + Random.Range(15f, HueReach);
                // The cooldowns above are already spent, so the 45% who rest here do not try again
                // straight away.
                if (Random.value > 0.55f) return;   // this one rests
                WorldClock clock = WorldClock.Instance;
                bool wave = (clock == null || clock.Night01 < 0.5f) && Random.value < 0.25f;
                Body.Greet(other.transform.position, wave);
                RaiseGesture(this, wave ? Gesture.Wave : Gesture.Nod, other.transform.position, null);
                // The neighbour owes a nod back only if he has none pending and is not in his own
                // cooldown. Pointing his _noddedTo back here stops him from opening a fresh nod at
                // this one later.
                if (other._nodBackAt < 0f && Time.time >= other._noddedUntil)
                {
                    other._noddedTo = this;
                    other._noddedUntil = Time.time + Random.Range(15f, HueReach);
                    other._nodBackAt = Time.time + Random.Range(0.4f, PressStep);
                }
                return;   // one nod a look
            }
        }

        // ------------------------------------------------------------------
        // Greeting. A character who sees the player up close greets him first,
        // and a wave owed back is given once its moment comes.
        // ------------------------------------------------------------------
        private void MindGreeting()
        {
            MindNeighbours();
            if (_waveBackAt >= 0f && Time.time >= _waveBackAt)
            {
                _waveBackAt = -1f;
                if (_waveBackTo != null && _waveBackTo.IsAlive && Target == null)
                {
                    Vector2 to = _waveBackTo.transform.position;
                    _greetedUntil = Time.time + Random.Range(20f, HueReach);
                    Body?.Greet(to, true);
                    RaiseGesture(this, Gesture.Wave, to, null);
                    if (Current == State.Idle) _greetFaceUntil = Time.time + Random.Range(1.5f, 3f);
                }
                _waveBackTo = null;
            }
            if (Time.time < _nextGreetLook) return;
            _nextGreetLook = Time.time + 0.3f;
            float range;
            PlayerMovement player = PlayerBodies.Nearest(transform.position, out range);
            if (player == null || !player.IsAlive || Quarrel(player) || Edgy || Shuns(player)) return;
            float dist = Vector2.Distance(transform.position, player.transform.position);
            // Once the player has been close, he must step well away before he
            // counts as arriving again.
            if (dist > 4f) _greetNear = false;
            if (_greetNear || dist > 2.2f) return;
            // Set before the gates below, so a single arrival gives one chance at a greeting. A
            // missed chance roll is not retried until the player goes beyond 4 and comes back
            // within 2.2.
            _greetNear = true;
            // Every other test below gates only the greeting starting.
            if (Current != State.Idle && Current != State.Patrol) return;
            if (Target != null || OnSpot || _chat != null) return;
            if (Time.time < _greetedUntil) return;       // say hello, not every step
            // The chance is rolled only when every gate above has passed.
            if (Random.value >= greetChance) return;
            // A long cooldown after a greeting, compared with the short one after a wave back.
            _greetedUntil = Time.time + Random.Range(90f, 200f);
            WorldClock clock = WorldClock.Instance;
            // Lawmen only nod, and nobody waves after dark.
            bool wave = !IsLawman && (clock == null || clock.Night01 < 0.5f) && Random.value < 0.5f;
            Body?.Greet(player.transform.position, wave);
            RaiseGesture(this, wave ? Gesture.Wave : Gesture.Nod, player.transform.position, null);
            _greetedPlayer = player;
            if (Current == State.Idle) _greetFaceUntil = Time.time + Random.Range(1.5f, 3f);
        }

        // ------------------------------------------------------------------
        // Points at the hostile it has made out, so an alerted character is
        // readable.
        // ------------------------------------------------------------------
        private void PointOut()
        {
            if (Target == null || Body == null) return;
            Vector2? ally = null;
            if (_senses != null)
            {
                // The first ally some way off, to be shown the threat.
                foreach (Character buddy in _senses.Allies)
                {
                    // Allies within 2 are already beside him and are skipped. With none further
                    // off he points with no ally to show.
                    if (buddy == null || Vector2.Distance(buddy.transform.position, transform.position) <= 2f) continue;
                    ally = (Vector2)buddy.transform.position;
                    break;
                }
            }
            Body.Signal(Target.transform.position, ally);
            RaiseGesture(this, Gesture.Point, Target.transform.position, ally);
        }

        // Which way an idler faces while chatting or while greeting. While a greet
        // is still running he turns to the player he greeted; otherwise he keeps
        // looking the way he was already facing.
        private Vector2 SocialFacing(Vector2 otherwise)
        {
            if (Time.time < _greetFaceUntil && _greetedPlayer != null)
                return (Vector2)_greetedPlayer.transform.position - (Vector2)transform.position;
            return otherwise;
        }

        // ------------------------------------------------------------------
        // Spots. Held-down subjects and idlers go to one: a table with people
        // around it, a bench, a doorway, the quay edge. Idle only, and a man with
        // a purpose does not spot.
        // ------------------------------------------------------------------
        public SpotUser SpotUser
        {
            get
            {
                if (_spotUser == null && !TryGetComponent(out _spotUser)) _spotUser = gameObject.AddComponent<SpotUser>();
                return _spotUser;
            }
        }

        public bool OnSpot => _spotUser != null && _spotUser.HoldsBody;
        public bool Asleep => _spotUser != null && _spotUser.Lying && _spotUser.Spot != null
                              && _spotUser.Spot.task == Spot.Task.Rest;

        // Sit or kneel at a particular spot now: a held-down subject, a character
        // brought to a door or a chair. Releasing stands and, unless instant, rises.
        public bool UseSpot(Spot spot, bool instant = false)
        {
            if (spot == null) return false;
            // Any spot he was walking to is released first, so he never holds two claims.
            ForgetSpotGoing();
            _spotHeld = true;   // a scripted use holds it until Release
            return SpotUser.Use(spot, instant);
        }
        public void LeaveSpot(bool hurried = false)
        {
            _spotHeld = false;
            ForgetSpotGoing();
            if (_spotUser != null && _spotUser.HoldsBody) GetUp(hurried);
        }

        // Stands him up from his spot and keeps him off that one for a while.
        private void GetUp(bool hurried)
        {
            // One still walking in has nothing to get up from yet.
            if (!_spotUser.InUse)
            {
                // A non-hurried get-up leaves a walk-in to carry on.
                if (hurried) _spotUser.Leave(true);
                return;
            }
            // Remembered so PickSpot skips this spot until _lastSpotUntil.
            if (_spotUser.Spot != null) { _lastSpot = _spotUser.Spot; _lastSpotUntil = Time.time + Random.Range(HuntReach, 150f); }
            _spotUser.Leave(hurried);
            // A hurried rise lets the idle logic act at once. Otherwise there is a short pause of
            // up to 2 seconds.
            if (Current == State.Idle) _timer = hurried ? 0f : Random.Range(0.8f, 2f);
        }
        private void ForgetSpotGoing()
        {
            if (_spotGoing != null) _spotGoing.Release(this);
            _spotGoing = null;
        }

        // Free to take a leisure spot: nothing on, not in work, and the
        // schedule either has nothing for him now or is giving him the time here.
        private bool FreeForSpots
        {
            get
            {
                if (!useSpots || Target != null || Edgy || OnErrand || _paused || Downed || IsScripted) return false;
                // Looked up once; if there is no schedule it stays null and he is always free by
                // schedule.
                if (!_scheduleLooked) { _schedule = GetComponent<NpcSchedule>(); _scheduleLooked = true; }
                if (_schedule == null || _schedule.IsPaused) return true;
                if (_schedule.Current == null) return true;
                // With a current entry he gets spots only after arriving, and only when that
                // activity is leisure.
                return _schedule.Arrived && _schedule.Current.activity.Leisure;
            }
        }

        private bool GoToSpot()
        {
            if (!FreeForSpots || Random.value >= spotChance) return false;   // every so often, not every idle stretch
            Spot spot = PickSpot();
            // If the claim fails nothing has changed, and he carries on as before.
            if (spot == null || !spot.Claim(this)) return false;
            _spotGoing = spot;
            _spotHeld = false;
            Current = State.Patrol;
            _target = spot.Approach;
            _steering.Clear();
            // Twice the straight-line walking time plus slack. With 6 to go at a speed of 3 that
            // is 4 seconds plus walkTimeout. The 0.1 floor keeps a zero speed from dividing by
            // zero.
            _timer = walkTimeout + Vector2.Distance(transform.position, _target) / Mathf.Max(0.1f, maxSpeed * walkSpeed) * 2f;
            return true;
        }

        // The spot that suits this man and this moment best, or null.
        private Spot PickSpot()
        {
            WorldClock clock = WorldClock.Instance;
            WeatherSystem weather = WeatherSystem.Instance;
            // Without a clock night counts as 0, and without weather he is treated as dry.
            float hours = clock ? clock.Hours : RingFar;
            float night = clock ? clock.Night01 : 0f;
            float rain = weather ? weather.Rain : 0f;
            float snow = weather ? weather.Snow : 0f;
            Wetness wetness = GetComponent<Wetness>();
            float wet = wetness ? wetness.Value : 0f;
            float strain = Stamina ? 1f - Stamina.Fraction : 0f;
            float hurt = Weakness;
            // Example: at full night with half stamina gone, 0.6 + 0.25 = 0.85 before any hurt,
            // clamped to 1.
            float tired = Mathf.Clamp01(night * 0.6f + strain * 0.5f + hurt);
            // The strongest single cause counts, not the sum. Full night alone gives 0.4, and
            // soaked through gives 0.8.
            float cold = Mathf.Clamp01(Mathf.Max(snow, Mathf.Max(wet * 0.8f, night * 0.4f)));
            bool meal = (hours >= 7f && hours < 9f) || (hours >= RingFar && hours < SeesViolence) || (hours >= PileReach && hours < 21f);
            // The spot must be within this radius of home and within twice it of where he stands.
            // With wanderRadius 4 those are 5.5 and 11.
            float radius = Mathf.Max(3f, wanderRadius + 1.5f);

            Spot best = null;
            float total = 0f;
            foreach (Spot spot in Spot.All)
            {
                if (spot == null || !spot.forIdlers || !spot.IsFreeFor(this)) continue;
                if (spot.owner != null && spot.owner != this) continue;   // another man's bench
                if (!spot.OpenFor(this, hours)) continue;
                if (spot == _lastSpot && Time.time < _lastSpotUntil) continue;   // he has just got up from this one
                if (!MayGo(spot.Approach)) continue;
                float homeDist = Vector2.Distance(_home, spot.Approach);
                float distNow = Vector2.Distance(transform.position, spot.Approach);
                if (homeDist > radius || distNow > radius * 2f) continue;   // he does not wander off for a bench
                // Night spots are open by day only to someone badly hurt.
                if (spot.when == Spot.When.Night && night < 0.5f && hurt < 0.5f) continue;
                if (spot.when == Spot.When.Day && night > 0.5f) continue;

                float want = Want(spot, tired, cold, hurt, night, meal);
                // Shelter when it rains: a spot under a roof is preferred.
                if (rain > QuarterAbove)
                    want *= Audio.InteriorZone.Covers(spot.Approach) ? TakeReach : 0.1f;
                // At 10 away the want is quartered (divided by 4).
                want /= 1f + distNow * 0.3f;   // nearer is likelier, not automatic
                if (want <= 0f) continue;
                total += want;
                // A running weighted pick: each spot replaces the current choice with chance
                // want/total, so each spot ends up chosen in proportion to its want. With wants 1
                // then 3, the second takes over with chance 3/4.
                if (Random.value * total < want) best = spot;
            }
            return best;
        }

        // How much he wants this spot now. Zero means he would not take it.
        private float Want(Spot spot, float tired, float cold, float weak, float night, bool meal)
        {
            if (spot.task == Spot.Task.Cheer) return 0f;   // those are for the crowd to find
            if (spot.IsWork)
            {
                // A work post counts only for its owner, or on his own premises
                // when nobody owns it, and only by day.
                if (spot.owner != this && (spot.owner != null || !Environment.PrivateArea.Theirs(this, spot.Approach)) || night >= 0.5f) return 0f;
                return 1.5f;
            }
            float want = spot.posture switch
            {
                Spot.Posture.Sit  => 1f + tired * 2.5f,
                Spot.Posture.Lean => 0.8f + tired * 0.6f,
                Spot.Posture.Kneel => 0.25f,
                Spot.Posture.Lie  => night > 0.6f ? 3f + tired * 3f : weak > 0.5f ? 2f * weak : 0.05f,
                _ => 0.6f
            };
            switch (spot.task)
            {
                // Scales from 0.4 when warm to 4.4 at full cold.
                case Spot.Task.WarmHands: want *= 0.4f + cold * 4f; break;
                // Outside meal hours, drinking still pulls at 1.5 once night is past 0.3.
                // Everything else here drops to half.
                case Spot.Task.Eat: case Spot.Task.Drink: want *= meal ? 2.5f : spot.task == Spot.Task.Drink && night > 0.3f ? 1.5f : 0.5f; break;
                case Spot.Task.Pray: want *= 0.5f + weak * 2f; break;
            }
            return want;
        }

        // How long he will keep a seat, given how worn out he is.
        private float StayFor(Spot spot)
        {
            float strain = Mathf.Clamp01((Stamina ? 1f - Stamina.Fraction : 0f) + Weakness);   // a weak man stays longer
            // The Max keeps the range from running backwards when y is below x. Full strain
            // doubles the stay: with stayFor (10, 20) and strain 0.5, the stay is 15 to 30.
            return Random.Range(spot.stayFor.x, Mathf.Max(spot.stayFor.x, spot.stayFor.y)) * (1f + strain);
        }

        // Each look: reach his spot and stop there, and stand up in his time or when
        // something needs him up. Returns true while a spot has hold of him.
        private bool MindSpot()
        {
            if (_spotGoing != null)
            {
                Spot at = _spotGoing;
                _spotGoing = null;
                // He takes the spot only once he has reached it; otherwise it is let go.
                if (Away(at.Approach) <= arriveDistance * 2f + 0.1f && SpotUser.Use(at, false))
                    _spotLeaveAt = Time.time + StayFor(at);
                else
                    at.Release(this);
            }
            if (_spotUser == null || !_spotUser.HoldsBody) return false;
            Stand();
            // A scripted hold (_spotHeld) never times out and needs LeaveSpot. One still walking
            // in is not InUse yet and is not stood up.
            if (_spotUser.InUse && !_spotHeld && Time.time >= _spotLeaveAt) GetUp(false);
            return true;
        }

        // Trouble coming on him, or a job being called in, gets him up at once
        // rather than two looks from now.
        private void MindSpotInterruptions()
        {
            // A spot claimed but not yet reached is let go as soon as trouble or an errand comes
            // up.
            if (_spotGoing != null && (Target != null || Fighting || Frightened || OnErrand)) ForgetSpotGoing();
            if (_spotUser == null || !_spotUser.HoldsBody) return;
            // Danger gets him up hurried, even from a scripted hold.
            if (Target != null || Fighting || Frightened) { LeaveSpot(true); return; }
            // An errand does not override a scripted hold. Any state other than Idle or Patrol
            // still does.
            if (OnErrand && !_spotHeld) LeaveSpot(false);
            else if (Current != State.Idle && Current != State.Patrol) LeaveSpot(false);
        }

        private Vector2 SpotFacing(Vector2 otherwise)
        {
            return _spotUser != null && _spotUser.HoldsBody ? _spotUser.FaceWay : otherwise;
        }

        // ------------------------------------------------------------------
        // Stepping. A quick jolt in the direction moved so the body leans over
        // and paces instead of sitting still.
        // ------------------------------------------------------------------
        private bool CanStep
        {
            get
            {
                if (rb == null || IsRolling || IsKnockedBack || IsStaggered || Downed) return false;
                if (Time.time < _nextStep) return false;
                return Stamina == null || Stamina.infinite || (!Stamina.Winded && Stamina.Current >= stepCost);
            }
        }

        // A jolt in `direction`: push, body lean, gear swing. ok=false
        // when nothing moves.
        private bool Step(Vector2 direction)
        {
            if (!CanStep || direction.sqrMagnitude < 0.0001f) return false;
            // Projection onto walkable ground can cancel the step entirely, hence the second
            // check.
            direction = OnGround(direction.normalized, 1.1f);   // kept on walkable ground
            if (direction.sqrMagnitude < 0.0001f) return false;
            _stepDir = direction.normalized;
            _nextStep = Time.time + stepCooldown;
            _steppingUntil = Time.time + stepTime;
            AddLunge(_stepDir * stepImpulse, stepTime);
            Stamina?.Spend(stepCost);

            // Kick the swaying body parts and gear against the step.
            foreach (BodyPartSway sway in GetComponentsInChildren<BodyPartSway>())
                sway.AddImpulse(-_stepDir, 0.8f);
            return true;
        }

        // While a step runs it overrides his steering. While a run-down lasts he
        // sprints in a chase or an attack, unless he is outpaced.
        private void Stepping()
        {
            // A running step replaces whatever steering set this frame.
            if (Time.time < _steppingUntil) MoveInput = _stepDir;
            if (Time.time < _runDownUntil
                && (Current == State.Chase || Current == State.Attack)
                && !Outpaced) IsSprinting = true;
        }

        private void ChaseTheRunner()
        {
            if (Ranged || Target == null || !Fighting || Downed || !IsArmed
                || Target.rb == null || Time.time < _nextRunnerLook || Outpaced) return;
            _nextRunnerLook = Time.time + FeetMoved;
            ProceduralWeapon reach = WeaponOf(Target);
            // Only in the 0.8 seconds after the target's swing ends, not while the target is
            // attacking.
            if (reach == null || reach.IsAttacking || reach.TimeSinceAttackEnded > 0.8f) return;

            // This vector runs from him to the target, so the dot below is positive when the
            // target moves away from him. With Target.maxSpeed 5, the target must be moving away
            // at more than 2.
            Vector2 toMe = (Vector2)(Target.transform.position - transform.position);
            float d = toMe.magnitude;
            // Only within 3 beyond attack reach.
            if (d < 0.1f || d > AttackDistance + 3f) return;
            // Only when he is running away.
            if (Vector2.Dot(Target.rb.linearVelocity, toMe / d) < Target.maxSpeed * 0.4f) return;

            // A more skilled fighter is likelier to give chase.
            if (!perfect && Random.value > Mathf.Clamp01(skill) * PressStep) return;
            // No point running him down straight into a swing the body cannot give.
            if (!CanAffordSwing()) return;
            // After committing, the next look is a full second away.
            _nextRunnerLook = Time.time + 1f;
            _committed = true;            // keep the swing, whatever he does in the dodge
            _punishUntil = Time.time + 0.8f;   // and a fresh window to land it in
            _runDownUntil = Time.time + 1.5f;   // and stay with it while he legs it
            if (Current != State.Attack && Current != State.Chase) EnterChase();
        }

        // ------------------------------------------------------------------
        // Night torches: an NPC who owns one draws it after dark and carries it
        // in his off hand until dawn.
        // ------------------------------------------------------------------
        bool TorchHeld => _torch != null && _torch.IsEquipped && _inventory != null && _inventory.OffHandHeld == _torch;

        bool TorchInTheWay => Current == State.Attack || Current == State.SeekWeapon || Current == State.Care
                              || IsStaggered || Downed
                              || (Health != null && Time.time - Health.LastStruckAt < 0.3f)
                              || (Ranged && Fighting);
        bool AtEase => !Fighting && !Frightened && !Edgy && Current != State.SeekWeapon
                       && Current != State.Care && !Downed;

        void MindTorch()
        {
            if (nightTorch == null || _inventory == null || _torchBusy) return;
            if (!_torchRolled)
            {
                _torchRolled = true;
                // Rolled once, so whether he carries a torch stays the same from night to night.
                _carriesTorch = System.Array.IndexOf(torchFactions, faction) >= 0 && UnityEngine.Random.value < torchChance;
            }
            if (!_carriesTorch) return;

            bool held = TorchHeld;
            // Trouble is checked before anything else, so a held torch is dropped first.
            if (held && TorchInTheWay) { ThrowTorchDown(); return; }

            if (held && _lightTorchAt > 0f && Time.time >= _lightTorchAt)
            {
                _lightTorchAt = 0f;
                var flame = TorchFlameOf(_torch);
                if (flame != null) flame.TryLight();   // sheltered from rain/out of fuel: stays out
            }

            if (Time.time < _nextTorchLook) return;
            _nextTorchLook = Time.time + Random.Range(0.8f, FetchDetour);
            float night = World.WorldClock.Instance != null ? World.WorldClock.Instance.Night01 : 0f;
            bool insideNow = torchOutdoorsOnly && (OnSpot || Audio.InteriorZone.Covers(transform.position));
            // With torchOutdoorsOnly he draws it only while on an errand more than 8 away.
            bool farEnough = !torchOutdoorsOnly || (_errand.HasValue && Away(_errand.Value) > 8f);
            if (held)
            {
                // Dawn, or under a roof: put it away once he is at ease.
                if ((night <= torchNight.y || insideNow) && AtEase)
                {
                    StartCoroutine(PutTorchAway());
                    return;
                }
                var flame = TorchFlameOf(_torch);
                // A torch that went out is retried on about 30% of looks, unless a lighting is
                // already due.
                if (flame != null && !flame.IsLit && _lightTorchAt <= 0f && UnityEngine.Random.value < 0.3f) flame.TryLight();
                return;
            }
            if (night < torchNight.x || insideNow || !farEnough || !AtEase) return;
            // The off hand must be free, and a shield rules the torch out.
            if (Shield.On(this) != null || _inventory.OffHandHeld != null || _inventory.HandsBusy) return;

            if (_torch != null && _torch.IsEquipped) _torch = null;   // picked up elsewhere since
            if (_torch != null)   // laid down earlier: fetch it once he is clear of the trouble
            {
                float d = Vector2.Distance(transform.position, _torch.transform.position);
                // One picked back up from the ground is lit again after a short beat.
                if (d <= 0.7f) TakeTorch(_torch, true);
                else if (d > torchFetchRange) _torch = null;   // thrown too far; he will have another
                return;
            }
            StartCoroutine(TakeOutTorch());
        }

        static Environment.TorchFlame TorchFlameOf(WeaponPickup torch)
        {
            return torch != null ? torch.GetComponentInChildren<Environment.TorchFlame>() : null;
        }

        // The torch worth his walking down to get, when it is night and he is free to.
        bool TorchToFetch(out Vector2 at)
        {
            at = default;
            if (!_carriesTorch || _torch == null || _torch.IsEquipped || TorchHeld
                || !AtEase || Shield.On(this) != null || WorldClock.Instance == null
                || WorldClock.Instance.Night01 < torchNight.x) return false;
            at = _torch.transform.position;
            return Vector2.Distance(transform.position, at) <= torchFetchRange;
        }

        IEnumerator TakeOutTorch()
        {
            _torchBusy = true;
            Vector2 at = (Vector2)transform.position + new Vector2(-0.15f, 0.25f);
            WeaponPickup torch = Instantiate(nightTorch, at, Quaternion.identity);
            var flag = torch.gameObject.AddComponent<NpcTorch>();
            flag.Owner = this;      // claimed before anything yields
            var flame = torch.GetComponentInChildren<Environment.TorchFlame>();
            if (flame != null) flame.SetLit(false);   // unlit; lit once it is in hand
            yield return null;      // let the pickup settle before it is taken into the hand
            _torchBusy = false;
            if (!AtEase || _paused || !TakeTorch(torch, false))
            {
                NpcTorch.Gone(torch);   // something came on him: the torch is given up
                yield break;
            }
            _lightTorchAt = Time.time + Random.Range(0.5f, 1.1f);   // a beat with it in hand before he lights it
        }

        // It goes into the off hand; when `lit` he lights it a moment later.
        bool TakeTorch(WeaponPickup torch, bool lit)
        {
            // If the off hand refuses the torch, _torch is left as it was.
            if (!_inventory.CarryOffHand(torch)) return false;
            _torch = torch;
            if (lit) _lightTorchAt = Time.time + Random.Range(0.3f, 0.7f);
            return true;
        }

        // Trouble empties the hand: the torch is tossed aside, away from the
        // threat, for him to fetch when the trouble is behind him. _torch is
        // kept: it still belongs to him.
        void ThrowTorchDown()
        {
            Vector2 away = Random.insideUnitCircle.normalized;
            if (Target != null)
            {
                Vector2 from = ((Vector2)Target.transform.position - (Vector2)transform.position).normalized;
                // Sideways to the threat, either side at random, and a little back from it. With
                // the threat straight to the right, this gives about (-0.37, ±0.93).
                away = (new Vector2(-from.y, from.x) * (Random.value < 0.5f ? 1f : -1f) - from * 0.4f).normalized;
            }
            _lightTorchAt = 0f;
            _inventory.LetGoOffHand(away * Random.Range(1.2f, 2.2f));
        }

        public void StowTorch()
        {
            if (!TorchHeld) return;
            WeaponPickup torch = _torch;
            _lightTorchAt = 0f;
            _inventory.ReleaseOffHand();
            // Unlike ThrowTorchDown, stowing forgets the torch.
            _torch = null;
            NpcTorch.Gone(torch);
        }

        IEnumerator PutTorchAway()
        {
            _torchBusy = true;
            WeaponPickup torch = _torch;
            var flame = torch != null ? torch.GetComponentInChildren<Environment.TorchFlame>() : null;
            // The flame goes out at once, and the hand is emptied only after the wait.
            if (flame != null) flame.PutOut();
            yield return new WaitForSeconds(Random.Range(0.8f, TakeFrom));
            _torchBusy = false;
            if (torch == null || torch != _torch || !TorchHeld) yield break;   // player took it, or it left his hand
            _inventory.ReleaseOffHand();
            _torch = null;
            NpcTorch.Gone(torch);
        }

        // ------------------------------------------------------------------
        // Traits. The inspector values are the middle of a spread that is rolled
        // between them and clamped, so a room of watchmen is not eight copies.
        // ------------------------------------------------------------------
        void RollTraits()
        {
            // With variety 1, each trait moves up to 0.3 either way, and courage and skill up to
            // 0.15.
            float w = variety * 0.3f;
            _aggression = Mathf.Clamp01(aggression + Random.Range(-w, w));
            _discipline = Mathf.Clamp01(discipline + Random.Range(-w, w));
            _awareness = Mathf.Clamp01(awareness + Random.Range(-w, w));
            _loyalty = Mathf.Clamp01(loyalty + Random.Range(-w, w));
            if (setCourage) courage = Mathf.Clamp01(courageLevel + Random.Range(-w, w) * 0.5f);
            if (setSkill) skill = Mathf.Clamp01(skillLevel + Random.Range(-w, w) * 0.5f);
            // Applied after the rolls, so it overrides them.
            if (perfect) { skill = 1f; _awareness = 1f; }
        }
        float Aggression => Initiative;
        /// <summary>
        /// Mathf.Lerp clamps its t, so these blends always stay between their two ends.
        /// </summary>
        float ByAggression(float wary, float eager) => Mathf.Lerp(wary, eager, Aggression);
        float ByDiscipline(float rabble, float drilled) => Mathf.Lerp(rabble, drilled, _discipline);
        float ByAwareness(float dull, float sharp) => Mathf.Lerp(dull, sharp, _awareness);
        float ByLoyalty(float cold, float devoted) => Mathf.Lerp(cold, devoted, _loyalty);
        /// <summary>
        /// At awareness 0.5 hearing is 1.05 times the inspector value.
        /// </summary>
        float Hearing => hearing * ByAwareness(0.6f, 1.5f);
        float MemoryDuration => memoryDuration * ByAwareness(0.6f, TakeReach);
        float GrudgeTime => grudgeTime * ByAwareness(0.6f, FetchDetour);
        public float SightScale => ByAwareness(0.8f, 1.25f);
        float CareRange => careRange * ByLoyalty(0.5f, 1.5f);
        /// <summary>
        /// The more loyal he is, the less courage he needs to help; at loyalty 1 it is 0.4 of
        /// helpCourage.
        /// </summary>
        float HelpCourage => helpCourage * ByLoyalty(FetchDetour, 0.4f);
        float DeadNoticed => deadNoticed * ByLoyalty(0.5f, 1.5f);
        int AttackersAllowed => maxAttackers + (_discipline < 0.3f ? 1 : 0);   // an undisciplined lot crowds in one more
        /// <summary>
        /// Full aggression lowers the nerve needed by 0.15, and none raises it by 0.15.
        /// </summary>
        float NerveToFight => nerveToFight - (Aggression - 0.5f) * 0.3f;
        bool Enraged()
        {
            // Both loyalty and courage must be fairly high: 0.5 and 0.5 give 0.25 and fall short.
            // Success also starts 10 seconds of fury.
            if (_loyalty * Courage < 0.3f) return false;
            _furyUntil = Time.time + 10f;
            return true;
        }
    }
}
