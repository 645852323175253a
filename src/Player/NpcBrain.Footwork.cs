/*
 * Drives the combat decisions of an NPC fighter: when to start, cut short or hold back a swing,
 * how to move while chasing or circling a target, and which grip and strike of a melee weapon to
 * favour. TickChase and TickCircle are the per-frame handlers of the chase and circle states. They
 * run chains of checks in which the first helper that returns true claims the frame. EnterCircle
 * and EnterChase move the NPC between them. Every path into an attack resets the same shared
 * fields (_timer, _windup, _comboLeft, _feintPlanned, _delayLeft) right after EnterAttack, so
 * those fields must be written after that call. Stamina, squad attack slots and the stand-off ring
 * radius are shared state that gate most of these choices.
 */
using UnityEngine;

namespace Player
{
    public partial class NpcBrain : Character, ISimLodBody, INpcMind
    {
        /// <summary>
        /// Grows with skill and with StringCount, capped once StringCount reaches 4: skill 1 with
        /// StringCount 3 gives 0.22 * 2 = 0.44, and a StringCount of 1 gives 0.
        /// </summary>
        float ReadRhythm => Mathf.Clamp01(skill) * 0.22f * Mathf.Min(StringCount - 1, 3);

        /// <summary>
        /// Stays true until the time that CountHit stores in _bracedUntil.
        /// </summary>
        bool Braced => Time.time < _bracedUntil;

        /// <summary>
        /// Runs only when Health records a strike in the last 0.05 s. It keeps the hit times of the
        /// last 1.5 s, and once enough pile up it braces the NPC and may answer at once with a
        /// quick counter-swing.
        /// </summary>
        void CountHit()
        {
            if (Health == null || Time.time - Health.LastStruckAt > 0.05f) return;
            _hitTimes.RemoveAll(t => Time.time - t > 1.5f);
            _hitTimes.Add(Time.time);
            // The number of hits needed falls with skill: Lerp(4, 2, skill) rounded gives 4 at
            // skill 0, 3 at skill 0.5 and 2 at skill 1. Hits taken while already braced are
            // recorded but cannot start a new brace.
            if (Braced || _hitTimes.Count < Mathf.RoundToInt(Mathf.Lerp(4f, 2f, Mathf.Clamp01(skill)))) return;
            // Clearing the list means the next brace needs a full new run of hits.
            _hitTimes.Clear();
            _bracedUntil = Time.time + Mathf.Lerp(0.5f, 1.5f, Mathf.Clamp01(skill));
            // The counter is rolled with chance skill * 0.7, and only for an armed melee fighter
            // within 1.2 times its attack distance.
            if (Fighting && !Committed && !Ranged && IsArmed && Target != null &&
                Random.value < Mathf.Clamp01(skill) * 0.7f &&
                Vector2.Distance(transform.position, Target.transform.position) <= AttackDistance * 1.2f)
            {
                // A counter uses the shortest windup with no combo, feint or delay, so the swing
                // comes out as fast as possible.
                EnterAttack();
                _timer = _windup = MinWindup;
                _comboLeft = 0;
                _feintPlanned = false;
                _delayLeft = 0f;
            }
        }

        void InterruptedWindup()
        {
            // Applies only while this NPC's own melee swing is still winding up with more than
            // 0.05 s left and has not yet released.
            if (Current != State.Attack || _weapon == null || _weapon.IsAttacking || _weapon.Windup <= 0.05f || Ranged) return;
            if (Health == null || Time.time - Health.LastStruckAt > 0.05f) return;
            // The fraction of max health lost since _lastHealth: for example 80 to 65 out of 100
            // gives 0.15. Healing clamps to 0, and a MaxHealth of zero gives 0.
            float hurtFraction = Health.MaxHealth > 0f ? Mathf.Max(0f, _lastHealth - Health.Health) / Health.MaxHealth : 0f;
            // The windup breaks if the NPC is staggered, if the hit took at least windupBreakHurt
            // of its health, or otherwise with chance Nerves * windupBreakNerve.
            if (!IsStaggered && hurtFraction < windupBreakHurt && Random.value > Nerves * windupBreakNerve) return;
            // Zeroing the weapon's windup cancels the swing before the NPC backs off.
            _weapon.Windup = 0f;
            EnterBackOff();
        }
        /// <summary>
        /// Tries to swing into an opponent's melee windup so this NPC's fast blow lands before
        /// theirs releases.
        /// </summary>
        void TryStopHit()
        {
            if (Ranged || !IsArmed || Target == null || Committed || Current == State.Attack || !WillFight) return;
            if (!SeesWindup || WeaponOf(Target) is not MeleeWeapon) return;
            // _theirWindupAt marks each opponent windup, so the stop-hit is rolled at most once
            // per windup even though this runs every frame.
            if (_stopRolledFor == _theirWindupAt) return;
            _stopRolledFor = _theirWindupAt;
            float left = ExpectedRelease - Time.time;
            // There must be at least 0.85 of this NPC's own minimum windup left before their
            // release. An unknown release time shows up as infinity and is skipped.
            if (float.IsInfinity(left) || left < MinWindup * 0.85f || !CanAffordSwing()) return;
            if (Vector2.Distance(transform.position, Target.transform.position) > AttackDistance * 1.1f) return;
            // Chance = (0.08 + skill^1.5 * 0.5) * stopHitScale. At a scale of 1, skill 0 gives
            // 0.08, skill 0.5 gives about 0.26 and skill 1 gives 0.58.
            if (Random.value > (0.08f + Mathf.Pow(Mathf.Clamp01(skill), 1.5f) * 0.5f) * stopHitScale) return;

            // Dropping the defence plan commits the NPC to the swing instead of a parry.
            _plan = Defence.None;
            EnterAttack();
            _timer = _windup = MinWindup;
            _comboLeft = 0;
            _feintPlanned = false;
            _delayLeft = 0f;
        }
        /// <summary>
        /// At a stepOutScale of 1 the base chance is skill * 0.35, for example 0.35 at skill 1. It
        /// is scaled by FetchDetour against melee windups of at least 0.45 s, and by TakeFrom when
        /// StringCount is at least 2.
        /// </summary>
        float StepOutChance(ProceduralWeapon incoming)
        {
            bool slow = incoming is MeleeWeapon im && im.windupTime >= 0.45f;
            return Mathf.Clamp01(skill) * 0.35f *
                   (slow ? FetchDetour : 1f) *
                   (StringCount >= 2 ? TakeFrom : 1f) *
                   stepOutScale;
        }

        /// <summary>
        /// True only if the NPC already stands no closer than stepClear inside the opponent's reach
        /// edge and RoomBehind reports space.
        /// </summary>
        bool CanStepClear() => Target != null &&
            Vector2.Distance(transform.position, Target.transform.position) >= TheirReachEdge - stepClear &&
            RoomBehind();

        /// <summary>
        /// Opens two windows. Footwork keeps backing away for 0.35 s, and WhiffPunish stays active
        /// for 1.2 s. With no target the NPC steps straight back from where it faces.
        /// </summary>
        void StepOut()
        {
            _stepOutUntil = Time.time + 0.35f;
            _expectWhiff = Time.time + 1.2f;
            Step(Target != null ? AwayFromTarget() : -FacingVector);
        }

        /// <summary>
        /// Nonzero only inside the expect-whiff window that StepOut opens, and it scales with
        /// skill.
        /// </summary>
        float WhiffPunish => Time.time < _expectWhiff
            ? Mathf.Clamp01(skill) * PressStep
            : 0f;

        /// <summary>
        /// While the NPC is getting its breath near the target, this may raise a plain guard so
        /// that it does not stand open.
        /// </summary>
        void GuardWhileBreathing()
        {
            if (Target == null || Ranged || !Fighting || Current == State.Attack || Committed) return;
            if (!GettingBreath || Time.time < _nextBreathGuard) return;
            // The 0.7 s cooldown is set before the distance and skill rolls, so a failed roll
            // still waits a full interval.
            _nextBreathGuard = Time.time + 0.7f;
            if (Vector2.Distance(transform.position, Target.transform.position) > TheirReachEdge + 0.3f ||
                Random.value > Mathf.Clamp01(skill)) return;
            _parryThis = false;
            // Sets a guard, not a parry, for at least 0.8 s. Max keeps any guard that already runs
            // longer.
            _guardUntil = Mathf.Max(_guardUntil, Time.time + 0.8f);
        }

        /// <summary>
        /// Against a target that looks tired it may add a combo hit (chance = skill) and it
        /// shortens the windup. For example, windup 0.6 at skill 1 becomes 0.48, never below
        /// MinWindup.
        /// </summary>
        void PressTired()
        {
            if (!TargetLooksTired || Ranged) return;
            if (Random.value < Mathf.Clamp01(skill)) _comboLeft++;
            _timer = _windup = Mathf.Max(_windup * Mathf.Lerp(1f, 0.8f, Mathf.Clamp01(skill)), MinWindup);
        }

        void PlanDelay()
        {
            // Eagerness rises against early rollers and with parry habit capped at 3: an early
            // roller with habit 3 gives 1 + 1.5 + 0.9 = 3.4.
            float eager = 1f + (EarlyRoller ? 1.5f : 0f) + Mathf.Min(_parryHabit, 3f) * 0.3f;
            float shy = Adapting;
            // The chance is skill * 0.3 * delayScale * eager + Adapting * 0.55 * delayScale. At
            // skill 1 and scale 1 with the 3.4 above, it is already above 1, so the swing is
            // always delayed. No delay follows a planned feint or a ranged weapon.
            _delayLeft = !_feintPlanned && !Ranged &&
                Random.value < Mathf.Clamp01(skill) * 0.3f * delayScale * eager + shy * 0.55f * delayScale
                ? Random.Range(FeetMoved, 0.35f + shy * 0.45f) : 0f;
        }

        /// <summary>
        /// Lanes run from -1 to 1. When the NPC would repeat its last lane it switches, with chance
        /// skill * 0.7, to a lane that is neither the repeated one nor the guarded one.
        /// </summary>
        int VaryLane(int lane, int guarded)
        {
            if (lane == _lastLane && Random.value < Mathf.Clamp01(skill) * 0.7f)
            {
                int other = -1, count = 0;
                for (int l = -1; l <= 1; l++)
                    if (l != lane && l != guarded && Random.Range(0, ++count) == 0) other = l;
                if (count > 0) lane = other;
            }
            // Records the lane even when it is unchanged, so the next call compares against what
            // was actually chosen.
            _lastLane = lane;
            return lane;
        }

        /// <summary>
        /// Multiplies HesitationTime. It moves from 1 toward FetchDetour with skill in a duel where
        /// Edge is below 0.8 and the target shows no opening.
        /// </summary>
        float DuelPatience =>
            Dueling && Edge < 0.8f && !TargetOpen()
                ? Mathf.Lerp(1f, FetchDetour, Mathf.Clamp01(skill))
                : 1f;

        /// <summary>
        /// Returns true when it has claimed this frame's movement. Otherwise TickCircle goes on
        /// with normal ring movement.
        /// </summary>
        bool Probe(Vector2 toTarget)
        {
            if (!Dueling || Ranged) return false;
            // When the probe is due and the target does not swing on approach, a bold opening blow
            // is tried first.
            if (Time.time >= _nextProbe && !SwingsOnApproach && FirstBlow()) return true;
            if (Time.time < _probeUntil)
            {
                // A bait that draws the opponent's windup ends at once with a step out, which arms
                // WhiffPunish.
                if (_baiting && SeesWindup)
                {
                    _probeUntil = 0f;
                    _baiting = false;
                    StepOut();
                    return true;
                }
                Walk(toTarget, circleSpeed * FetchDetour);
                return true;
            }
            if (Time.time >= _nextProbe)
            {
                // Schedules the next probe between 1.5 s and SidearmAt, whether or not this one
                // goes ahead.
                _nextProbe = Time.time + Random.Range(1.5f, SidearmAt);
                // Baiting is only tried against targets that swing on approach, and only by NPCs
                // of skill 0.6 or higher.
                _baiting = SwingsOnApproach && skill >= 0.6f;
                if (Random.value < Mathf.Clamp01(skill) * (_baiting ? PressStep : 0.6f))
                {
                    // A bait step lasts 0.4 s and a plain probe 0.25 s. The walk itself starts on
                    // the following frame through the branch above.
                    _probeUntil = Time.time + (_baiting ? 0.4f : 0.25f);
                    SteppedIn();
                }
            }
            return false;
        }

        bool FirstBlow()
        {
            // Boldness below 0.5 never opens. Above it, the chance is boldness * 0.7.
            float boldness = Vor;
            if (boldness < 0.5f || Random.value > boldness * 0.7f || WaitsThemOut()) return false;
            // The probe timer is pushed back before the remaining checks, so a blocked opener
            // still waits 1.2–2.5 s before the next try.
            _nextProbe = Time.time + Random.Range(1.2f, 2.5f);
            if (_theyWinding || !HasAttackSlot(fresh: true) || !CanAffordSwing() ||
                DistanceToTarget > AttackDistance + 1.5f) return false;

            _committed = true;
            EnterAttack();
            // Uses 80% of the normal windup, floored at MinWindup, then scales it by HurtHands.
            // _committed and _arriving mark it as a blow made while closing in.
            _timer = _windup = Mathf.Max(MinWindup, WindupTime() * 0.8f) * HurtHands;
            _arriving = true;
            SteppedIn();
            return true;
        }

        void ChooseMoveset()
        {
            // Re-plans at most once every 1.2–2.2 s, and only for melee fighters with a target.
            if (_weapon is not MeleeWeapon melee || Ranged || Target == null || !Fighting || Time.time < _nextMovesetLook) return;
            _nextMovesetLook = Time.time + Random.Range(1.2f, 2.2f);
            // Maps skill 0.25–0.85 onto 0–1, so skill 0.55 gives a planSkill of 0.5.
            float planSkill = Mathf.Clamp01((skill - 0.25f) / 0.6f);

            // If a thrust through gaps is still worth more than 0.08 after the target's armour and
            // the current grip can thrust, the NPC favours thrusting. The chance rises from 0.5 to
            // 1 with skill.
            if (melee.gapChance > 0f &&
                GapWorth(melee, Strike.Thrust) * (1f - ArmorPiece.Through(Target, WoundKind.Stab)) > 0.08f &&
                (melee.CurrentGrip.attack == Strike.Thrust || melee.CurrentGrip.alt == Strike.Thrust) &&
                Random.value < Mathf.Lerp(0.5f, 1f, skill))
            {
                // A preference of 0 keeps the primary strike when the thrust is primary. Otherwise
                // the alternate strike is favoured.
                melee.AltPreference = melee.CurrentGrip.attack == Strike.Thrust ? 0f : Mathf.Lerp(0.6f, PressStep, skill);
                // _gapIn narrows AttackDistance to the weapon's gap range.
                _gapIn = true;
                return;
            }
            _gapIn = false;

            // Outside a line, a less skilled NPC often skips planning (chance 1 - planSkill) and
            // clears any preference.
            if (!BehindInLine && Random.value > planSkill)
            {
                melee.AltPreference = null;
                return;
            }

            // Counts friends within 2.5 units of the target, and StrikeWorth uses that number to
            // favour thrusts in a crowd.
            int crowd = NpcSquad.Friends(this, Target, 2.5f);
            int bestGrip = melee.GripIndex;
            float best = float.MinValue;
            float bestAlt = 0f;
            for (int i = 0; i < melee.GripCount; i++)
            {
                if (!melee.CanTake(i)) continue;
                var g = melee.GripAt(i);
                float primaryScore = StrikeWorth(melee, g, g.attack, crowd), altScore = StrikeWorth(melee, g, g.alt, crowd);
                // The 12% bonus for the current grip keeps small score differences from causing
                // grip switches.
                float score = Mathf.Max(primaryScore, altScore) * (i == melee.GripIndex ? 1.12f : 1f);
                // On equal scores the earlier grip wins, since only a strictly higher score
                // replaces the best.
                if (score <= best) continue;
                best = score;
                bestGrip = i;
                // An alternate strike scoring over 10% above the primary is strongly favoured
                // (0.55–0.85 by planSkill). A merely usable alternate gets FeetMoved, and an
                // unusable one gets 0.
                bestAlt = altScore > primaryScore * 1.1f ? Mathf.Lerp(0.55f, 0.85f, planSkill) : altScore > 0f ? FeetMoved : 0f;
            }
            melee.AltPreference = bestAlt;
            // The grip change waits until the NPC is not attacking, but the alternate preference
            // applies at once.
            if (bestGrip != melee.GripIndex && Current != State.Attack) melee.SwitchGrip(bestGrip);
        }

        /// <summary>
        /// Scores a strike as expected damage per second of windup. Unusable strikes return -1, so
        /// they lose to any usable one.
        /// </summary>
        float StrikeWorth(MeleeWeapon melee, WeaponGrip grip, Strike strike, int crowd)
        {
            if (strike == Strike.None || strike == Strike.Throw) return -1f;
            if (strike == Strike.Hook)
            {
                if (Target == null || Target.IsDown) return -1f;
                // A hook is worth more against a shielded target (1.1 against 0.4) plus hookDisarm
                // per second of windup.
                return ((Shield.On(Target) != null ? 1.1f : 0.4f) + melee.hookDisarm / Mathf.Max(0.1f, grip.windup)) *
                       (HidingBehindGuard ? FetchDetour : 1f);
            }
            WoundKind kind = Player.Wounds.KindFor(melee.KindOf(grip, strike));
            float armour = ArmorPiece.Through(Target, melee.MixOf(grip, strike), kind);
            // The value from Through is treated as the share that passes the armour, and gaps
            // recover part of the blocked share. For example, power 10, through 0.5 and gap 0.4
            // give 10 * (0.5 + 0.5 * 0.4) = 7.
            float damage = melee.PowerOf(grip, strike) * (armour + (1f - armour) * GapWorth(melee, strike));
            if (strike == Strike.Bash || strike == Strike.Butt)
            {
                if (Target != null && Target.IsDown) return -1f;
                // A bash or butt counts for only 0.3 unless the target hides behind its guard. It
                // is worthless against a downed target.
                damage *= HidingBehindGuard ? Mathf.Lerp(0.3f, PressStep, Practised) : 0.3f;
            }
            damage *= kind == WoundKind.Blunt ? 1.3f : 1.15f;
            // The 0.1 floor avoids dividing by a zero windup. Continuing the example: 7 * 1.3 for
            // blunt = 9.1, and a 0.5 s windup gives 18.2.
            damage /= Mathf.Max(0.1f, grip.windup);
            // In a line, cuts drop to a quarter and thrusts are scaled by FetchDetour. In a crowd
            // of two or more friends, thrusts gain 35% and cuts lose 20%.
            if (BehindInLine)
                damage *= strike == Strike.Thrust ? FetchDetour : strike == Strike.Cut ? 0.25f : 1f;
            else if (crowd >= 2)
                damage *= strike == Strike.Thrust ? 1.35f : strike == Strike.Cut ? 0.8f : 1f;
            return damage;
        }

        float GapWorth(MeleeWeapon melee, Strike strike)
        {
            // Only thrusts exploit gaps. The chance is scaled by Lerp(0.6, TakeFrom, skill),
            // clamped to 0–1, then weighted by gapPierce.
            if (strike != Strike.Thrust || melee.gapChance <= 0f) return 0f;
            return Mathf.Clamp01(melee.gapChance * Mathf.Lerp(0.6f, TakeFrom, skill)) * melee.gapPierce;
        }

        void Footwork()
        {
            GuardWhileBreathing();
            // While the StepOut window is open, the NPC backs away at 1.1 times chase speed. If
            // BackAway returns false, the window closes early.
            if (Time.time < _stepOutUntil && Target != null && !BackAway(chaseSpeed * 1.1f))
                _stepOutUntil = 0f;
        }

        float BySkill(Vector2 range) => Mathf.Lerp(range.x, range.y, Mathf.Clamp01(skill));

        /// <summary>
        /// The stamina held back after a swing is zero at skill 0 and grows with skill, scaled by
        /// ByAggression(1, 0.6).
        /// </summary>
        float Reserve => staminaReserve * Mathf.Clamp01(skill) * ByAggression(1f, 0.6f);

        /// <summary>
        /// Uses hysteresis. The NPC starts getting breath when winded or below the low mark, and
        /// stops only at or above max(low, breathBack). For example, with low 0.2 and breathBack
        /// 0.5 it starts at 0.15, is still resting at 0.3 and stops at 0.5.
        /// </summary>
        bool GettingBreath
        {
            get
            {
                if (Stamina == null || Stamina.infinite) return false;
                // The low mark shrinks for less skilled NPCs, with Steel, by aggression, and to
                // 60% when the target looks tired.
                float low = breathLow *
                            Mathf.Lerp(0.25f, 1f, Mathf.Clamp01(skill)) *
                            (1f - Steel * 0.5f) * ByAggression(PressStep, 0.5f) *
                            (TargetLooksTired ? 0.6f : 1f);
                if (Stamina.Winded || Stamina.Fraction < low) _gettingBreath = true;
                else if (Stamina.Fraction >= Mathf.Max(low, breathBack)) _gettingBreath = false;
                return _gettingBreath;
            }
        }

        bool CanAffordSwing()
        {
            // Without a stamina limit or a weapon, a swing is always affordable.
            if (Stamina == null || Stamina.infinite || _weapon == null) return true;
            float cost = _weapon is MeleeWeapon im ? im.NextCost : _weapon.staminaCost;
            // For example, Current 30, cost 12 and Reserve 20 leave 18 < 20, so the swing is
            // refused.
            return Stamina.Current - cost >= Reserve;
        }

        float AttackDistance
        {
            get
            {
                if (Ranged)
                {
                    // A crossbow uses PaviseRange when a pavise covers the target. The result is
                    // never shorter than BandShootRange.
                    float bow = Weapon is CrossbowWeapon
                        ? (PaviseCovers(Target) ? PaviseRange : crossbowRange)
                        : rangedDistance;
                    return Mathf.Max(bow, BandShootRange);
                }
                var w = Weapon;
                // For melee, the weapon reach is scaled by reachUsed, or by the larger of
                // reachUsed and tipReach when the NPC outreaches. The target's radius is then
                // added.
                float reach = w != null ? w.Reach * (Outreaches ? Mathf.Max(reachUsed, tipReach) : reachUsed) : unarmedRange;
                float radius = Target != null ? Target.Radius : 0f;
                // While going for gaps, the reach is capped at 70% of gapRange plus the NPC's own
                // radius.
                if (_gapIn && w is MeleeWeapon gm)
                    reach = Mathf.Min(reach, gm.gapRange * 0.7f + Radius);
                return reach + radius;
            }
        }

        /// <summary>
        /// A disciplined, non-reckless NPC in a pack of two or more holds off for 0.3 s after a
        /// squadmate starts a windup on the same target.
        /// </summary>
        bool WaitingOnTurn() =>
            !Reckless && _discipline >= 0.5f &&
            Pack >= 2 &&
            NpcSquad.SinceOtherWindup(Target, this) < 0.3f;

        /// <summary>
        /// The order sets priority: wall and throw handling first, then ranged positioning,
        /// dead-zone rushes, regrouping and holding ground. Only after those do the in-range attack
        /// and approach logic run.
        /// </summary>
        void TickChase()
        {
            AimAt(Target);
            if (WallStone()) return;
            if (ThrowBack()) return;
            if (Volley()) return;
            if (Weapon is Firearms.Firearm firearm && Gunfight(firearm)) return;
            float distance = DistanceToTarget;
            if (Ranged && MindPavise(distance)) return;
            if (Ranged && SpanCrossbow(distance)) return;
            if (Ranged && (KeepBehindPavise() || KeepBandPlace(distance))) return;
            if (Ranged && GiveGround(distance)) return;
            if (KeepThemOut(distance)) return;
            if (!Ranged && DeadZoneRush(distance)) return;
            if (!Ranged && ConsiderRegroup()) return;
            if (!Ranged && HoldsGround(distance))
            {
                IsSprinting = false;
                MoveInput = Vector2.zero;
                return;
            }
            if (Sparing && !Ranged && distance <= StandOffDistance + 0.5f)
            {
                EnterCircle(waiting: true);
                return;
            }

            bool gathering = GettingBreath && !TargetLooksTired && !PreyIsArcher;
            if (distance <= AttackDistance)
            {
                // In range, a melee NPC circles instead of attacking when it is winded or sparing,
                // or when it is neither pinned, on a hook opening nor rushing a healer and lacks a
                // slot, is gathering breath or is waiting its turn.
                if (!Ranged &&
                    (Stamina != null && Stamina.Winded || Sparing ||
                     !Pinned && !OnHookOpening && !RushTheHealer() && (!HasAttackSlot(true) | gathering || WaitingOnTurn())))
                {
                    EnterCircle(waiting: true);
                    return;
                }
                if (!Ranged && WaitsThemOut()) { EnterCircle(waiting: true); return; }
                if (Ranged && !WallsClear() && !PaviseCovers(Target) && GoToFiringSpot()) return;
                if (Ranged && !ClearShot()) { SidestepForShot(); return; }

                if (!Ranged && FriendInTheWay(out var edge, wide: true))
                {
                    // _clearingSince is -1 when unset. A friend in the way is sidestepped along
                    // the edge for up to 1 s, and after that the NPC attacks anyway.
                    if (_clearingSince < 0f) _clearingSince = Time.time;
                    if (Time.time - _clearingSince < 1f)
                    {
                        MoveInput = OnGround(edge * circleSpeed);
                        return;
                    }
                }
                _clearingSince = -1f;
                EnterAttack();
                return;
            }

            if (!Ranged && ArriveWithBlow(distance, gathering)) return;

            // An uncommitted or breath-gathering melee NPC inside stand-off range goes to circling
            // unless it is reckless, rushing a healer or tanking.
            if ((!_committed || gathering) && !Ranged && !Reckless &&
                distance <= StandOffDistance && !RushTheHealer() && !Tanking)
            {
                EnterCircle();
                return;
            }

            if (PreyIsArcher && AgainstArcher(distance)) return;

            if (RushInside(distance)) return;

            // Sprints when a run is worthwhile, when a punish window is open with the target
            // beyond reach + 0.3 and stamina to spare, or when rushing a healer.
            if (!Ranged && (WorthRunning(distance) ||
                            Time.time < _punishUntil && distance > AttackDistance + 0.3f && CanAffordSwing() && !Outpaced ||
                            RushTheHealer() && distance > AttackDistance + 0.3f))
                IsSprinting = true;
            // Chasing a fleeing archer needs 36 stamina above Reserve before sprinting.
            if (!Ranged && PreyIsArcher && TargetGettingAway &&
                distance > AttackDistance + 0.3f &&
                (Stamina == null || Stamina.infinite || Stamina.Current > Reserve + 36f))
                IsSprinting = true;

            // Close in, the NPC heads for its ring slot at AttackDistance * PressStep instead of
            // straight at the target.
            if (!Ranged && distance < ApproachFrom && !TargetGettingAway)
            {
                MoveAlong(SurroundStep(AttackDistance * PressStep), chaseSpeed);
                return;
            }

            if (Ranged && GoToFiringSpot()) return;
            if (!Ranged && CutOff(out var cutTo))
            {
                MoveAlong(cutTo, chaseSpeed);
                // A cut-off sprints only while stamina is above 30% and the NPC is not winded.
                IsSprinting = Stamina == null || Stamina.infinite ||
                              !Stamina.Winded && Stamina.Fraction > 0.3f;
            }
            else
            {
                // Against a rolling target, NPCs of skill 0.4 or higher run to where the roll
                // lands.
                MoveAlong(Target.IsRolling && skill >= 0.4f ? RollLanding() : Intercept(InterceptLead), chaseSpeed);
            }
            if (!Ranged)
            {
                Weave();
                if (PreyIsArcher || (Band != null && Band.Formation == NpcBand.Shape.Skirmish)) Flank(distance);
            }
        }

        /// <summary>
        /// The target lead grows with skill from 0 to 0.5 when the target is not fleeing. When it
        /// flees, pack members other than the nearest, if disciplined, use FetchDetour; others use
        /// Lerp(QuarterAbove, 1, skill).
        /// </summary>
        float InterceptLead
        {
            get
            {
                if (!TargetGettingAway) return Mathf.Lerp(0f, 0.5f, Mathf.Clamp01(skill));
                if (Pack >= 2 && _discipline >= 0.4f && NpcSquad.Nearest(this, Target) != this)
                    return FetchDetour;
                return Mathf.Lerp(QuarterAbove, 1f, Mathf.Clamp01(skill));
            }
        }
        /// <summary>
        /// Starts a swing while still closing, timed so that the blow releases on arrival. It
        /// applies only to committed NPCs or during a punish window.
        /// </summary>
        bool ArriveWithBlow(float distance, bool breather)
        {
            if (skill < 0.4f || breather || Time.time < _arriveLookAt || _weapon is not MeleeWeapon || WaitsThemOut()) return false;
            if (!_committed && Time.time >= _punishUntil) return false;
            Vector2 myWay = (SeenPosition - (Vector2)transform.position).normalized;
            // The closing speed is the NPC's own speed toward the target minus the target's speed
            // along the same line. Below 1 unit/s no blow is timed.
            float closing = Vector2.Dot(rb.linearVelocity, myWay) - Vector2.Dot(SeenVelocity, myWay);
            if (closing < 1f) return false;

            float over = Mathf.Max(MinWindup, WindupTime());
            // For example, AttackDistance 2, closing 3 and windup 0.5 give 2 + 3 * 0.5 * 0.85 =
            // 3.275. A target 4 away is too far, and one 3 away qualifies.
            float inBlow = AttackDistance + closing * over * 0.85f;
            if (distance > inBlow || distance > AttackDistance + 3f) return false;

            // Once in that window, the check runs at most every 0.25 s even if a later condition
            // refuses.
            _arriveLookAt = Time.time + 0.25f;
            if (_theyWinding && distance <= TheirReachEdge + 0.5f) return false;
            if (!OnHookOpening && (!HasAttackSlot(true) || WaitingOnTurn()) ||
                Stamina != null && Stamina.Winded || !CanAffordSwing()) return false;

            EnterAttack();
            // The windup equals the time left to cover the gap down to AttackDistance * PressStep
            // at the current closing speed, floored at MinWindup and then scaled by HurtHands.
            _timer = _windup = Mathf.Max(MinWindup, (distance - AttackDistance * PressStep) / closing) * HurtHands;
            _arriving = true;
            _delayLeft = 0f;
            _feintPlanned = false;
            SteppedIn();
            return true;
        }

        float StandOffDistance
        {
            get
            {
                bool free = HasAttackSlot();
                // The ring distance adds to the attack distance a courage-, pack- and
                // aggression-scaled gap (at least minStandOff), extra room while waiting for a
                // slot, room while getting breath, room while sparing, and StandOffBonus.
                float d = AttackDistance +
                          Mathf.Max(minStandOff,
                              standOff * (1f - Courage) * PackRoom *
                              ByAggression(TakeFrom, 0.6f) * (1f - WadingIn)) +
                          (free ? 0f : Mathf.Max(0f, waitingRoom)) +
                          (_gettingBreath ? breathRoom : 0f) +
                          (Sparing ? 1.2f : 0f) +
                          StandOffBonus;
                if (Hugging)
                    d = Mathf.Min(d, Mathf.Max(Closest, _rushStand));
                else if (Outreached && Edge < 1.5f && !GoingInShort)
                    d = Mathf.Max(d, TheirReachEdge);
                else if (Dueling && !GoingInShort)
                    d = Mathf.Max(d, TheirReachEdge - 0.25f);
                // While getting breath, a melee NPC that is not hugging keeps 0.6 outside the
                // opponent's reach.
                if (_gettingBreath && !Hugging && !Ranged) d = Mathf.Max(d, TheirReachEdge + 0.6f);
                // Without a slot the ring is made large enough for its members: its circumference
                // is _ringCount * elbowRoom. Six members at 1.2 each give 7.2 / 2π ≈ 1.15.
                if (!free) return Mathf.Max(d, _ringCount * elbowRoom / (2f * Mathf.PI));
                return d;
            }
        }

        float EasedStandOff()
        {
            // Eases at most once per frame, even if it is called several times, moving toward
            // StandOffDistance at ringEase units per second.
            if (_ringRadiusFrame != Time.frameCount)
            {
                _ringRadiusFrame = Time.frameCount;
                _ringRadius = Mathf.MoveTowards(_ringRadius, StandOffDistance, ringEase * Time.deltaTime);
            }
            return _ringRadius;
        }

        /// <summary>
        /// Answers whether the squad lets this NPC swing now. The squad query is cached for 0.3–0.5
        /// s unless fresh is true.
        /// </summary>
        bool HasAttackSlot(bool fresh = false)
        {
            if (Sparing && Current != State.Attack) return false;
            if (Reckless) return true;
            // No cap applies with no target, no configured limit, an archer or player target, or a
            // strong line weight.
            if (Target == null || AttackersAllowed <= 0 ||
                PreyIsArcher || Target is PlayerMovement || LineWeight >= 0.5f)
                return true;
            if (Current == State.Attack) return true;
            if (fresh || Time.time >= _nextSlotLook)
            {
                _nextSlotLook = Time.time + Random.Range(0.3f, 0.5f);
                // The limit is the base count plus extras, capped at max(AttackersAllowed,
                // maxPackAttackers). For example, 2 + 1 + 1 for a distracted target = 4, capped at
                // 3 when maxPackAttackers is 3.
                int allowed = Mathf.Min(
                    AttackersAllowed + PackExtraSlots + (TargetDistracted() ? 1 : 0),
                    Mathf.Max(AttackersAllowed, maxPackAttackers));
                _slotFree = NpcSquad.Swinging(Target, this) < allowed &&
                            !NpcSquad.SwingingBeside(this, Target, attackSpread) &&
                            !NpcSquad.WaitedLonger(this, Target, _waitingSince);
            }
            return _slotFree;
        }

        /// <summary>
        /// Reports infinity while the NPC is getting its breath. EnterCircle treats the same value
        /// as not yet waiting.
        /// </summary>
        public float WaitingSince => GettingBreath ? float.PositiveInfinity : _waitingSince;

        float HesitationTime
        {
            get
            {
                if (PreyIsArcher || Reckless) return 0f;
                // Runs from hesitation.y at courage 0 to hesitation.x at courage 1, then is scaled
                // by pack, aggression, duel, Vor, overwhelming and WadingIn factors. It is zero
                // against archers or when reckless.
                return Mathf.Lerp(hesitation.y, hesitation.x, Courage) * HesitationScale *
                       PackHesitation * ByAggression(1.7f, 0.3f) * DuelPatience * (1f - Vor * 0.6f) *
                       (Overwhelming ? 0.35f : 1f) * (1f - WadingIn * 0.7f) * (Dueling ? 0.7f : 1f);
            }
        }

        void EnterCircle(bool waiting = false)
        {
            float wait = waiting ? Mathf.Max(HesitationTime, waitingHesitation * PackHesitation) : HesitationTime;
            // A tired target with a free slot removes all hesitation, unless this NPC is itself
            // getting its breath.
            if (TargetLooksTired && !GettingBreath && HasAttackSlot())
                wait = 0f;
            // The waiting start time is stamped only once, so repeated calls keep the NPC's place
            // in the squad's wait order.
            if (waiting && float.IsPositiveInfinity(_waitingSince)) _waitingSince = Time.time;
            if (waiting || GettingBreath || Stamina != null && Stamina.Winded) wait = Mathf.Max(wait, 0.3f);
            // No real wait, or being pinned in melee while not sparing or winded, skips circling
            // and commits straight to the chase.
            if (wait <= 0.01f || Pinned && !Ranged && !Sparing && !(Stamina != null && Stamina.Winded))
            {
                _committed = true;
                EnterChase();
                return;
            }
            Current = State.Circle;
            _timer = wait;
            _circleSide = Random.value < 0.5f ? 1f : -1f;
            _steering.Clear();
            if (Target != null)
                _ringRadius = Vector2.Distance(transform.position, Target.transform.position);
        }

        void ShiftGuard()
        {
            if (Ranged || Time.time < _nextGuardShift) return;
            // The interval is a random factor from 0.6 to TakeFrom, scaled from 2.5 toward
            // PressStep by Practised.
            _nextGuardShift = Time.time + Random.Range(0.6f, TakeFrom) * Mathf.Lerp(2.5f, PressStep, Practised);
            if (Random.value < Mathf.Lerp(QuarterAbove, 0.8f, Practised))
            {
                // The integer Random.Range(-1, 1) returns -1 or 0, and shifting values at or above
                // Stance picks one of the other two stances with equal chance. For example, from
                // stance 0, -1 stays -1 and 0 becomes 1.
                int next = Random.Range(-1, 1);
                Stance = next >= Stance ? next + 1 : next;
            }
        }

        void TickCircle()
        {
            AimAt(Target);
            ShiftGuard();
            if (ThrowBack()) return;
            if (!Ranged && ConsiderRegroup()) return;
            if (!Ranged && (RushTheHealer() || Tanking)) { _committed = true; EnterChase(); return; }
            if (!Ranged && DeadZoneOpening(DistanceToTarget)) { _committed = true; StartDeadRush(); EnterChase(); return; }
            // When the timer runs out while getting breath, circling is extended by 0.25 s until
            // breath returns or the target looks tired.
            if (_timer <= 0f && GettingBreath && !TargetLooksTired && !PreyIsArcher) _timer = 0.25f;
            // With no free slot, or while a squadmate has just wound up, the wait restarts at no
            // less than 0.3 s.
            if (_timer <= 0f && !Ranged && !OnHookOpening && (!HasAttackSlot(true) || WaitingOnTurn()))
                _timer = Mathf.Max(0.3f, waitingHesitation * PackHesitation);
            if (_timer <= 0f)
            {
                _committed = true;
                EnterChase();
                return;
            }
            if (Target == null) return;

            Vector2 toTarget = (Vector2)Target.transform.position - (Vector2)transform.position;
            float distance = toTarget.magnitude;
            // A zero distance would divide by zero when normalising, so the NPC stands still.
            if (distance < 0.0001f)
            {
                MoveInput = Vector2.zero;
                return;
            }
            toTarget /= distance;

            if (!Ranged)
            {
                if (KeepThemOut(distance) || Probe(toTarget)) return;
                // Melee NPCs head for their slot on the eased ring. The speed scales with the
                // distance to the slot and reaches full circle speed at 0.5 units.
                Vector2 lane = SurroundStep(EasedStandOff()) - (Vector2)transform.position;
                MoveInput = lane.sqrMagnitude > 0.01f
                    ? OnGround(lane.normalized * circleSpeed * Mathf.Clamp01(lane.magnitude * 2f))
                    : Vector2.zero;
                return;
            }

            // Ranged NPCs orbit: the perpendicular in the _circleSide direction plus a radial
            // pull, clamped to ±1, toward the stand-off distance.
            Vector2 tangent = new Vector2(-toTarget.y, toTarget.x) * _circleSide;
            Vector2 toward = toTarget * Mathf.Clamp(distance - StandOffDistance, -1f, 1f);
            MoveInput = OnGround((tangent + toward).normalized * circleSpeed);
        }

        /// <summary>
        /// A miss is expected beyond the attack distance plus 0.8 when pressing or 0.35 otherwise,
        /// or when an outreaching weapon is inside InsideDistance without close-range use.
        /// </summary>
        bool WouldMiss(float distance, MeleeWeapon melee, bool pressing)
        {
            return distance > AttackDistance + (pressing ? 0.8f : 0.35f) ||
                   Outreaches && distance < InsideDistance && !melee.InCloseRange;
        }
    }
}
