/*
 * Drives a non-player fighter's combat and fear behaviour as a set of states: each Enter method
 * sets Current, rolls timers and clears per-state flags, and the matching Tick method runs once
 * per frame until it hands off to another state. The attack tick stacks movement rules in order,
 * so later assignments to MoveInput override earlier ones. It then runs a windup countdown in
 * _timer against the full length in _windup, and tests feints, lane switches, guard reads, miss
 * reads and squad staggering against that progress before releasing the blow. The same shared
 * _timer also paces back-off, startle, retreat and flee, and these states pass control to one
 * another through their Enter methods.
 */
using UnityEngine;
using Core;
using static Core.Enums;
using Firearms;

namespace Player
{
    public partial class NpcBrain
    {
/// <summary>
/// Per-frame melee or ranged attack tick; it always aims first and clears movement, so any frame
/// that returns early leaves the fighter standing still.
/// </summary>
private void TickAttack()
        {
            AimAt(Target);
            MoveInput = Vector2.zero;


            if (AwaitingSwing()) return;

            Vector2 to = (Vector2)Target.transform.position - (Vector2)transform.position;
            float distance = to.magnitude;

            bool runningOff = !Ranged && TargetRunningOff;
            // punishIt is true for melee during a riposte or run-down window, while arriving, or
            // when the target is running off. It widens the leash and allows a straight sprint in.
            bool punishIt = !Ranged && (Time.time < _riposteUntil || Time.time < _runDownUntil || _arriving) || runningOff;
            CrossbowWeapon crossbow = Weapon as CrossbowWeapon;
            float ourReach = crossbow != null && crossbow.Loaded ? pointBlank : rangedTooClose;
            // Leash check: with AttackDistance 1.5 and punishIt set, the fighter drops back to
            // chase beyond 4.2 units. Ranged fighters also chase, to open distance, when closer
            // than their reach floor.
            if (distance > AttackDistance * (punishIt ? 2.8f : FetchDetour) || (Ranged && distance < ourReach))
            {
                if (Ranged) EaseDraw();
                EnterChase();
                return;
            }

            // _afterPress is set just after PressForBlow, so AfterBlow runs exactly once, on the
            // frame after the press.
            if (_afterPress)
            {
                _afterPress = false;
                AfterBlow();
                return;
            }

            if (Ranged)
            {
                TickDraw(distance);
                return;
            }

            // A sparing fighter backs off as soon as the current swing ends, discarding any
            // remaining combo.
            if (Sparing && _weapon != null && !_weapon.IsAttacking)
            {
                _comboLeft = 0;
                EnterBackOff();
                return;
            }

            MeleeWeapon melee = _weapon as MeleeWeapon;

            // One roll per windup (_leaveRolled): if the target is outside 1.25× reach once the
            // windup is over a quarter done, the fighter may feint and chase. The chance is 0 at
            // skill 0.25 or below and reaches QuarterAbove at skill 0.8.
            if (!punishIt && !_leaveRolled && melee != null && !melee.IsAttacking && melee.Windup > 0.25f
                && distance > AttackDistance * 1.25f)
            {
                _leaveRolled = true;
                if (Random.value < Mathf.InverseLerp(0.25f, 0.8f, skill) * QuarterAbove && melee.Feint())
                {
                    _comboLeft = 0;
                    EnterChase();
                    return;
                }
            }

            // When punishing and outside the PressStep fraction of reach, the fighter runs
            // straight at the target and sprints only if it can still afford a swing.
            if (punishIt && distance > AttackDistance * PressStep && distance > 0.0001f)
            {
                MoveInput = (to / distance) * chaseSpeed;
                IsSprinting = (distance > AttackDistance * TakeFrom || runningOff) && CanAffordSwing();
            }
            else _arriving = false;

            if (!punishIt && distance > AttackDistance && distance > 0.0001f)
                MoveInput = (to / distance) * windupAdvance;

            // If the fighter's bearing from the target is more than 20° off its ring slot, a
            // sideways push perpendicular to the line to the target is added. Its side follows the
            // sign of the angular gap.
            if (distance > 0.0001f)
            {
                float our = MySlot(out float wanted);
                float step = Mathf.DeltaAngle(wanted, our);
                if (Mathf.Abs(step) > 20f)
                {
                    Vector2 around = new Vector2(to.y, -to.x) / distance * Mathf.Sign(step);
                    MoveInput += around * windupAdvance;
                }
            }

            // Minimum spacing. With radii 0.4 and 0.4 and reach 2, a fighter that is not
            // outreached keeps max(1.1, 1.2) = 1.2 units away. An outreached one keeps only 0.9,
            // hugging the target.
            float keepOff = (Outreached
                    ? Radius + Target.Radius + 0.1f
                    : Mathf.Max(Radius + Target.Radius + 0.3f, AttackDistance * 0.6f));
            if (distance < keepOff && distance > 0.0001f)
                MoveInput = (-to / distance) * windupAdvance;

            // The three backward moves overwrite whatever came before, so the last true condition
            // wins. The meet-charge half-speed retreat has top priority, and OnGround is applied
            // last to the final vector.
            if (Outreaches && distance < InsideDistance && distance > 0.0001f)
                MoveInput = (-to / distance) * Mathf.Max(windupAdvance, chaseSpeed * 0.6f * skill);

            if (Time.time < _meetChargeUntil && distance > 0.0001f)
                MoveInput = (-to / distance) * windupAdvance * 0.5f;
            MoveInput = OnGround(MoveInput, 0f);

            // While the weapon swings or is locked out, the windup does not advance: the frame
            // time is added back to _timer. A broken string cancels any pending combo and backs
            // off.
            if (_weapon != null && (_weapon.IsAttacking || _weapon.IsLockedOut))
            {
                if (melee != null && melee.StringBroken)
                {
                    if (_comboLeft > 0 || _stringNext)
                    {
                        _comboLeft = 0;
                        _stringNext = false;
                        EnterBackOff();
                        return;
                    }
                }

                if (melee != null && _stringNext && melee.IsAttacking && skill >= 0.4f && CanAffordSwing())
                    melee.QueueChain();
                _timer += Time.deltaTime;
                return;
            }

            // Starts the next combo blow: a chained follow-up uses the weapon's chained windup,
            // floored by QuickWindupFloor, instead of a fresh roll. _drawNoted is set so the squad
            // stagger check below is skipped for chained blows.
            if (_stringNext)
            {
                _stringNext = false;
                float windup = Mathf.Max(NpcNerve.WindupTime(skill, comboWindup, windupVariance), MinWindup);
                _timer = _windup = (melee != null && melee.ChainedOn ? Mathf.Max(melee.ChainedWindup, QuickWindupFloor) : windup) * HurtHands;
                _drawNoted = true;
                _windupStartedAt = Time.time;
                _readTheirGuard = _relaned = _leaveRolled = _missRolled = false;
            }

            // An active stagger delay holds the windup before it visibly begins (progress under
            // 0.05), adding back frame time so _timer does not run down.
            if (_delayLeft > 0f && _weapon != null && _weapon.Windup < 0.05f)
            {
                _delayLeft -= Time.deltaTime;
                _timer += Time.deltaTime;
                return;
            }

            // The first time a windup is seen starting, in a pack of two or more: if a squadmate
            // began winding up on the same target within FeetMoved seconds, this windup is pushed
            // back by a random GirthWidth–0.3 s.
            if (!_drawNoted && _weapon != null && _weapon.Windup < 0.05f && melee != null)
            {
                _drawNoted = true;
                if (Pack >= 2 && NpcSquad.SinceOtherWindup(Target, this) < FeetMoved)
                {
                    _delayLeft = Random.Range(GirthWidth, 0.3f);
                    _timer += Time.deltaTime;
                    return;
                }
                NpcSquad.NoteWindup(Target, this);
            }

            // Progress runs from 0 to 1 as _timer falls from _windup to 0. For example, _windup
            // 0.6 and _timer 0.15 give 0.75.
            if (_weapon != null && _windup > 0f)
                _weapon.Windup = 1f - Mathf.Clamp01(_timer / _windup);

            // A planned feint fires once progress reaches the point rolled in PlanFeint
            // (0.55–0.85). The frame ends whether or not the feint succeeds.
            if (_feintPlanned && melee != null && melee.Windup >= _feintPoint)
            {
                _feintPlanned = false;
                if (melee.Feint())
                    RestartWindup();
                return;
            }

            // One guard read per windup: if the target raised its guard after this windup began,
            // and progress lies between _guardReadFrom and PressStep, there is a ParryRead chance
            // to feint and restart.
            if (!_readTheirGuard && melee != null && SeesGuardUp
                && _theirGuardUpAt > _windupStartedAt && melee.Windup > _guardReadFrom && melee.Windup < PressStep)
            {
                _readTheirGuard = true;
                if (Random.value < ParryRead
                    && melee.Feint())
                {
                    RestartWindup();
                    return;
                }
            }

            // One lane switch per windup, at _relanePoint, if the target already guards the
            // intended lane. The chance is 0 below skill 0.6, e.g. 0.48 at skill 0.9, and is
            // raised by HidingBehindGuard and Adapting before relaneScale is applied.
            if (!_relaned && melee != null && melee.Windup >= _relanePoint && melee.WantLane != null
                && SeesGuardOn(melee.WantLane.Value))
            {
                _relaned = true;

                float expected = skill >= 0.6f ? (skill - 0.5f) * 1.2f : 0f;
                if (HidingBehindGuard) expected = Mathf.Max(expected, QuarterAbove + 0.4f * Mathf.Clamp01(skill));
                expected = Mathf.Max(expected, Adapting * 0.75f);

                if (Random.value < expected * relaneScale && !melee.Morphed && CanAffordSwing())
                {
                    int opposite = WrongLane(Target.Stance);
                    bool quick = Time.time < _riposteUntil || MasterStrikeReady;
                    if (melee.Relane(opposite))
                    {
                        // The switch costs morphDelay. A quick (riposte or master) strike also
                        // pays any MorphedQuickSeconds beyond the current windup. The same amount
                        // extends _timer, _windup and the riposte window, so none of them closes
                        // early.
                        float quicker = melee.morphDelay
                            + (quick ? Mathf.Max(0f, melee.MorphedQuickSeconds - _windup) : 0f);
                        Stance = opposite;
                        _timer        += quicker;
                        _windup        += quicker;
                        if (quick) _riposteUntil += quicker;
                    }
                }
            }

            if (_timer > 0f)
                return;

            // A fleeing target out of reach: wait while sprinting after it, and give up to chase
            // once _timer is more than 1 s overdue or sprinting stops.
            if (runningOff && distance > AttackDistance)
            {
                if (_timer < -1f || !IsSprinting)
                    EnterChase();
                return;
            }

            // A predicted miss is read once per windup, with the same 0.25–0.8 skill ramp as
            // above. A reading fighter holds the blow until _timer is overdue by 0.1–0.35 s (by
            // Practised), then drops its combo. It has a 25% chance to feint away instead of
            // swinging.
            if (melee != null && !melee.IsAttacking && WouldMiss(distance, melee, punishIt))
            {
                if (!_missRolled)
                {
                    _missRolled = true;
                    _readsMiss = Random.value < Mathf.InverseLerp(0.25f, 0.8f, skill);
                }
                if (_readsMiss)
                {
                    if (_timer > -Mathf.Lerp(0.1f, 0.35f, Practised))
                        return;
                    _comboLeft = 0;
                    if (Random.value < 0.25f && melee.Feint())
                    {
                        EnterChase();
                        return;
                    }
                }
            }
            // An ally in the line of the blow: the fighter feints and sidesteps up to twice. On
            // the third consecutive block, or if it cannot feint, it backs off. _friendHolds
            // resets only once the line is clear.
            if (FriendInTheWay(out Vector2 aside))
            {
                if (++_friendHolds > 2 || melee == null || !melee.Feint())
                {
                    EnterBackOff();
                    return;
                }
                MoveInput = OnGround(aside * circleSpeed, 0f);
                RestartWindup();
                return;
            }
            _friendHolds = 0;
            NpcSquad.NoteWindup(Target, this);
            // From behind in a line, the fighter prefers a thrust if the current grip has one as
            // its primary or alternate strike, otherwise a cut.
            if (BehindInLine && melee != null)
                melee.WantStrike = (melee.CurrentGrip.attack == Strike.Thrust || melee.CurrentGrip.alt == Strike.Thrust)
                    ? Strike.Thrust : Strike.Cut;
            PressForBlow();
            _afterPress = true;
        }

        /// <summary>
        /// Hands impairment stretches windups by 50% per point; for example, Hands 2 doubles them.
        /// With no impairment the factor is 1.
        /// </summary>
        float HurtHands => 1f + 0.5f * (Impairment != null ? Impairment.Hands : 0);

        /// <summary>
        /// Short windup after a feint, scaled by the weapon's FeintFollowScale. The stagger note
        /// and miss roll are cleared so they run again, but the guard-read, lane-switch and leave
        /// rolls stay spent for this attack. A new lane is chosen.
        /// </summary>
        void RestartWindup()
        {
            _drawNoted = false;
            _missRolled = false;
            float follow = _weapon is MeleeWeapon melee ? melee.FeintFollowScale : 1f;
            _timer = _windup = MinWindup * HurtHands * follow;
            _windupStartedAt = Time.time;
            ChooseLane();
        }

        void AfterBlow()
        {
            NpcMinds.AfterBlow(this);
        }

        /// <summary>
        /// Combo follow-up chance is Clamp01((skill − 0.3)/0.5) × 0.8: zero at skill 0.3, 0.8 from
        /// skill 0.8. The step is dropped if its side lane matches the target's current stance.
        /// </summary>
        void FollowCombo(bool carryingOn)
        {
            if (!(_weapon is MeleeWeapon melee) || Random.value > Mathf.Clamp01((skill - 0.3f) / 0.5f) * 0.8f) return;
            if (!melee.NextComboStep(carryingOn, _comboLeft + 1, out Strike step, out int? beside)) return;

            if (beside != null && Target != null && beside.Value == Target.Stance) return;
            melee.WantStrike = step;
            if (beside != null)
            {
                Stance = beside.Value;
                melee.WantLane = beside;
            }
        }

        /// <summary>
        /// Windup floor: the weapon's FreshWindup, or the skill-based floor if larger, unless
        /// perfect. It is 0 for non-melee weapons.
        /// </summary>
        float MinWindup => _weapon is MeleeWeapon melee ? Mathf.Max(melee.FreshWindup, perfect ? 0f : BySkill(windupFloor)) : 0f;

        float QuickWindupFloor => perfect ? 0f : BySkill(riposteFloor);

        /// <summary>
        /// Rolls all per-attack trigger points. The lane-switch point is 0.4–0.65, pushed up to 0.1
        /// later by skill.
        /// </summary>
        void PlanFeint()
        {
            _feintPlanned = !Ranged && _weapon is MeleeWeapon && CanAffordSwing() && Random.value < FeintChance;
            _feintPoint = Random.Range(0.55f, 0.85f);
            _relanePoint = Random.Range(0.4f, 0.65f) + 0.1f * Mathf.Clamp01(skill);
            _guardReadFrom = Random.Range(0.25f, 0.5f);
            PlanDelay();
        }

        /// <summary>
        /// Back-off checks run in order: regroup (melee only), firearms returning straight to
        /// chase, crossbow spanning, timer expiry, standing still when backOffDistance is zero. If
        /// BackAway fails, the fighter commits and chases.
        /// </summary>
        void TickBackOff()
        {
            AimAt(Target);

            if (!Ranged && ConsiderRegroup()) return;

            if (Weapon is Firearm)
            {
                EnterChase();
                return;
            }

            if (Ranged && SpanCrossbow(DistanceToTarget))
                return;

            if (_timer <= 0f)
            {
                EnterChase();
                return;
            }

            if (backOffDistance <= 0f)
            {
                MoveInput = Vector2.zero;
                return;
            }

            if (!BackAway(chaseSpeed))
            {
                _committed = true;
                EnterChase();
            }
        }

        /// <summary>
        /// The flank patience deadline is renewed only if the previous one expired more than 1.5 s
        /// ago, so rapid re-entries keep the old deadline.
        /// </summary>
        void EnterChase()
        {
            Current = State.Chase;
            _steering.Clear();
            _arriving = false;
            if (Time.time > _flankGiveUp + 1.5f)
                _flankGiveUp = Time.time + flankPatience;
        }

        float ApproachFrom => Pack < packFlankFrom ? surroundFrom : surroundFrom * packFlankReach;

        float RingRange => Mathf.Max(surroundFrom + 2f, surroundFrom * packFlankReach);

        /// <summary>
        /// Returns this fighter's smoothed ring slot in degrees around the target, and outputs its
        /// current bearing from the target. The squad is re-queried every 0.5–0.8 s or on a target
        /// change. A NaN answer clears the slot, and the current bearing is returned instead.
        /// </summary>
        float MySlot(out float now)
        {
            Vector2 away = (Vector2)(transform.position - Target.transform.position);
            now = Mathf.Atan2(away.y, away.x) * Mathf.Rad2Deg;
            if (!_slotSet || Time.time >= _nextSlot || _slotFor != Target)
            {
                float slot = NpcSquad.SurroundAngle(this, Target, RingRange, out _, out _ringCount);
                _nextSlot = Time.time + Random.Range(0.5f, 0.8f);
                if (float.IsNaN(slot)) { _slotSet = false; return now; }
                // On first assignment or a new target the slot snaps; otherwise it glides toward
                // _slotWant at slotTurnSpeed°/s.
                if (!_slotSet || _slotFor != Target) _slot = slot;
                _slotWant = slot;
                _slotSet = true;
                _slotFor = Target;
            }
            if (!_slotSet) return now;
            // The frame-count guard advances the glide at most once per frame however many callers
            // ask.
            if (_slotFrame != Time.frameCount)
            {
                _slotFrame = Time.frameCount;
                _slot = Mathf.MoveTowardsAngle(_slot, _slotWant, slotTurnSpeed * Time.deltaTime);
            }
            return _slot;
        }

        public bool IsRangedFighter => Ranged;

        /// <summary>
        /// Picks the next ring position around the target, moving at most 50° from the current
        /// bearing toward the slot.
        /// </summary>
        Vector2 SurroundStep(float radius)
        {
            Vector2 keep = Target.transform.position;
            float our = MySlot(out float wanted);
            float step = Mathf.DeltaAngle(wanted, our);
            float flank = Mathf.Clamp(step, -50f, 50f);
            ProceduralWeapon ow = WeaponOf(Target);
            float longReach = ow != null ? ow.Reach + Radius + 0.4f : radius + 0.5f;
            float spacing = Vector2.Distance(transform.position, keep);
            // When more than 35° off the slot, the ring widens to stay outside the target's weapon
            // reach. For example, radius 2, reach 1.5, own Radius 0.4 and spacing 4 give longReach
            // 2.3, then max(2, 2.3, min(4, 3.3)) = 3.3.
            float ringDistance = Mathf.Abs(step) > 35f
                ? Mathf.Max(radius, longReach, Mathf.Min(spacing, longReach + 1))
                : radius;
            float angle = (wanted + flank) * Mathf.Deg2Rad;
            Vector2 spot = keep + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ringDistance;
            // The spot is snapped onto the nav mesh within 0.6 units when possible; otherwise the
            // raw spot is used.
            return Core.NavPath.TryPlaceOnMesh(spot, out Vector2 placed, 0.6f) ? placed : spot;
        }

        /// <summary>
        /// Ranged fighters roll a draw time; melee fighters roll a windup, shortened in a punish
        /// window and then floored and scaled by HurtHands. _windup copies the result so progress
        /// starts at 0.
        /// </summary>
        void EnterAttack()
        {        Current = State.Attack;
            MoveInput = Vector2.zero;
            _timer    = Ranged ? Random.Range(drawRange.x, drawRange.y) : WindupTime();
            if (!Ranged && Time.time < _punishUntil) _timer *= punishWindupScale;
            _punishUntil = 0f;
            _guardUntil  = 0f;
            _plan        = Defence.None;
            _arriving    = false;
            _afterPress  = _stringNext = _awaitingSwing = false;
            _readTheirGuard = _relaned = _leaveRolled = _missRolled = false;
            _friendHolds = 0;
            _windupStartedAt = Time.time;
            _drawHeld = 0f;
            if (!Ranged) _timer = Mathf.Max(_timer, MinWindup) * HurtHands;
            _windup = _timer;
            _comboLeft = Ranged ? 0 : RollCombo();
            _waitingSince = float.PositiveInfinity;
            _extraArrows = RollExtraArrows();
            _nextNock = 0f;



            if (!Ranged)
            {
                ChooseLane();
                if (_comboLeft > 0) FollowCombo(false);
                PlanFeint();
                PressTired();
                // Within a pack, a squadmate's windup on the same target in the last 0.35 s adds a
                // stagger of QuarterAbove–0.45 s.
                if (Pack >= 2 && NpcSquad.SinceOtherWindup(Target, this) < 0.35f)
                    _delayLeft = Mathf.Max(_delayLeft, Random.Range(QuarterAbove, 0.45f));
                _drawNoted = false;
            }
            }

        int RollCombo() => NpcMinds.Blows(this);

        /// <summary>
        /// One nocked arrow is the normal shot, so extra arrows are limited to maxNockedArrows − 1.
        /// Random.Range on ints excludes its upper bound: with maxMultishot 3 and four nocked
        /// arrows, the result is 1 or 2.
        /// </summary>
        int RollExtraArrows()
        {
            BowWeapon bow = Weapon as BowWeapon;
            int magazine = bow != null ? Mathf.Max(1, bow.maxNockedArrows) - 1 : 0;
            if (maxMultishot <= 1 || magazine <= 0) return 0;
            float chance = multishotChance * Mathf.Clamp01(skill);
            if (CrowdAround(Target) >= Mathf.Max(1, multishotCrowd))
                chance *= Mathf.Max(1f, multishotCrowdBonus);
            if (Random.value >= chance) return 0;
            return Mathf.Min(Random.Range(1, Mathf.Max(2, maxMultishot)), magazine);
        }

        /// <summary>
        /// Counts living characters this one can harm within multishotSpread of the given
        /// character, including that character itself.
        /// </summary>
        int CrowdAround(Character around)
        {
            if (around == null) return 0;
            int count = 0;
            Vector2 at = around.transform.position;
            for (int i = 0; i < Character.All.Count; i++)
            {
                Character other = Character.All[i];
                if (other == null || other == this || !other.IsAlive) continue;
                if (!Factions.CanHarm(this, other)) continue;
                if (Vector2.Distance(at, other.transform.position) <= multishotSpread) count++;
            }
            return count;
        }

        float WindupTime()
        {
            return NpcNerve.WindupTime(Practised, windupRange, windupVariance)
                 * (PreyIsArcher ? 0.7f : 1f)
                 * WindupScale;
        }

        /// <summary>
        /// Clears visible windup progress. Rolls whether the fighter commits to re-engage, and a
        /// back-off time shortened by vigour, WadingIn and archer prey.
        /// </summary>
        void EnterBackOff()
        {
            if (_weapon != null) _weapon.Windup = 0f;
            Current   = State.BackOff;
            _plan     = Defence.None;
            _arriving = false;
            float vigour = Vor;
            _committed = PreyIsArcher || TargetLooksTired || Random.value
                < ByAggression(0.1f, 0.45f) + vigour * 0.4f + Steel * 0.3f + WadingIn * 0.4f;
            _timer = Random.Range(backOffRange.x, backOffRange.y) * (PreyIsArcher ? 0.35f : 1f) * ByAggression(TakeFrom, 0.6f)
                   * (1f - vigour * 0.5f) * (1f - WadingIn * 0.6f);
        }

        /// <summary>
        /// Smooths the aim direction at 220–420°/s by Practised, and at 60% of that with LongReach.
        /// The first call snaps straight to the target. The aim point keeps the true distance,
        /// while facing still turns straight to the target.
        /// </summary>
        void AimAt(Character other)
        {
            if (other == null) return;

            // Head aiming applies only while attacking with _aimHead set; otherwise the aim is
            // centre mass.
            Hurtbox head = _aimHead && Current == State.Attack
                ? Aiming.Find(other, Hurtbox.Region.Head) : null;
            Vector2 aimAt = head != null ? head.Center : Aiming.CenterMass(other);
            Vector2 drawn = base.Drawn;
            Vector2 want = aimAt - drawn;
            if (want.sqrMagnitude > 0.0001f)
            {
                float turn = Mathf.Lerp(220f, 420f, Practised) * (LongReach ? 0.6f : 1f) * Time.deltaTime;
                _aimWay = _aimSet
                    ? (Vector2)Vector3.RotateTowards(_aimWay, want.normalized, turn * Mathf.Deg2Rad, 0f)
                    : want.normalized;
                _aimSet = true;
                aimAt = drawn + _aimWay * want.magnitude;
            }

            AimPoint  = aimAt;
            AimTarget = other;
            SetFacingOverride((Vector2)other.transform.position - (Vector2)transform.position);
        }

        /// <summary>
        /// Throttled to once per panicInterval, never more often than every 0.1 s. Allies within
        /// panicRadius who can see this fighter are told where it is and what it flees.
        /// </summary>
        void SpreadPanic()
        {
            if (Time.time < _nextPanic) return;
            _nextPanic = Time.time + Mathf.Max(0.1f, panicInterval);

            Vector2 at = transform.position;
            Vector2 threat = ThreatPoint;
            foreach (Character other in Around(transform.position, panicRadius))
            {
                if (other == null || other == this || !other.IsAlive) continue;
                if (!Factions.AreAllies(this, other)) continue;
                if (Vector2.Distance(at, other.transform.position) > panicRadius) continue;

                if (other is NpcBrain npc && npc._senses != null && npc._senses.CanSeePoint(at))
                    npc.SeePanic(at, threat);
            }
        }

        /// <summary>
        /// Busy, frightened or paused NPCs ignore the panic, and carers only turn toward it.
        /// Otherwise low courage flees, soldiers or brave NPCs investigate while edgy, and the rest
        /// turn and pause.
        /// </summary>
        public void SeePanic(Vector2 runner, Vector2 runningFrom)
        {
            if (Fighting || Frightened || Current == State.SeekWeapon || Current == State.Investigate || _paused) return;

            if (Current == State.Care)
            {
                _idleFacing = (runner - (Vector2)transform.position).normalized;
                return;
            }
            if (Courage < panicCourage)
            {
                Dread(runningFrom);
                React();
            }
            else if (faction == Core.Enums.Faction.Soldier ||Courage >= suspicionCourage)
            {
                _edgyUntil = Mathf.Max(_edgyUntil, Time.time + edgyFor * 0.5f);
                EnterInvestigate(runningFrom, true);
            }
            else
            {
                _idleFacing = (runner - (Vector2)transform.position).normalized;
                Pause();
            }
        }

        void Dread(Vector2 from)
        {
            _dreadFrom  = from;
            _dreadSince = Time.time;
            _dreadUntil = Time.time + fleeDuration;
        }

        bool Dreading => Time.time < _dreadUntil;

        Vector2 ThreatPoint => Target != null ? SeenPosition : _dreadFrom;

        /// <summary>
        /// Stands still and may throw. After the startle timer, a cornered NPC makes a stand, a
        /// fearless one restarts the timer, and others retreat.
        /// </summary>
        void TickStartled()
        {
            if (Target == null)
            {
                EnterFlee();
                return;
            }

            MoveInput = Vector2.zero;
            AimAt(Target);
            if (TryThrowAtTarget()) return;

            if (_timer > 0f) return;

            if (Cornered())
            {
                MakeStand();
                return;
            }

            if (fearless)
            {
                _timer = Random.Range(0.8f, FetchDetour);
                return;
            }
            EnterRetreat();
        }

        void TickRetreat()
        {
            if (Target == null)
            {
                EnterFlee();
                return;
            }

            AimAt(Target);
            if (TryThrowAtTarget()) return;

            if (Cornered())
            {
                MakeStand();
                return;
            }

            if (_timer <= 0f)
            {
                EnterFlee();
                return;
            }

            BackAway(retreatSpeed);
        }

        /// <summary>
        /// Keeps dread aimed at the target's last seen position. Cornered may switch state, hence
        /// the check that the state is still Flee before moving.
        /// </summary>
        void TickFlee()
        {
            if (sprintWhenFleeing) IsSprinting = true;
            if (Target != null) Dread(SeenPosition);

            if (Cornered()) MakeStand();
            if (Current != State.Flee) return;

            if (!IsArmed && !CarriesAWeapon && WillArm && _senses != null && _senses.LooseWeapon != null)
            {
                EnterSeekWeapon(_senses.LooseWeapon);
                return;
            }

            // A new flee spot is chosen on arrival, every 0.5 s, or when the route leads back
            // toward the threat.
            if (Vector2.Distance(transform.position, _fleeTo) <= arriveDistance || Time.time >= _nextFleeLook
                || FleeLeadsToThreat())
                PickFleeSpot();

            MoveAlong(_fleeTo, fleeSpeed);

            ClearFacingOverride();
            if (MoveInput.sqrMagnitude > 0.0001f) _idleFacing = MoveInput.normalized;
        }

        /// <summary>
        /// True when the flee direction is within HuntReach degrees of the threat and the threat is
        /// no more than 2 units beyond the destination.
        /// </summary>
        bool FleeLeadsToThreat()
        {
            Vector2 from = transform.position;
            Vector2 away = _fleeTo - from;
            Vector2 toward = ThreatPoint - from;
            return away.sqrMagnitude > 0.01f && toward.sqrMagnitude > 0.01f
                && Vector2.Angle(away, toward) < HuntReach && toward.magnitude < away.magnitude + 2f;
        }

        bool Cornered()
        {
            if (Target == null) return false;
            float distance = Vector2.Distance(transform.position, Target.transform.position);
            return distance <= corneredDistance
                || (Pinned && distance <= Mathf.Max(corneredDistance, TheirReachEdge) + 1f);
        }

        /// <summary>
        /// A downed NPC always flees. An unarmed one without a carried weapon goes for a loose one
        /// or flees, refreshing its flee spot slightly early if already fleeing.
        /// </summary>
        void MakeStand()
        {
            if (Downed)
            {
                if (Current != State.Flee) EnterFlee();
                return;
            }

            if (IsArmed) React();
            else if (CarriesAWeapon)
            {
            }
            else if (_senses != null && _senses.LooseWeapon != null)
                EnterSeekWeapon(_senses.LooseWeapon);
            else if (Current != State.Flee) EnterFlee();
            else if (Time.time >= _nextFleeLook - QuarterAbove) PickFleeSpot();
        }

        void EnterStartled()
        {
            Current   = State.Startled;
            MoveInput = Vector2.zero;
            _timer    = Random.Range(startleRange.x, startleRange.y);
            _steering.Clear();
            _willThrow = Random.value < ThrowUrge;
        }

        /// <summary>
        /// Ramps linearly from throwChance at courage 0 to 0 at throwCourage. For example, courage
        /// 0.25 with throwCourage 0.5 gives half of throwChance.
        /// </summary>
        float ThrowUrge => Courage >= throwCourage ? 0f
            : throwChance * Mathf.InverseLerp(throwCourage, 0f, Courage);

        /// <summary>
        /// A one-shot throw of a throwable held weapon, while the target lies within throwRange. It
        /// is triggered by pressing the secondary action.
        /// </summary>
        bool TryThrowAtTarget()
        {
            if (!_willThrow || Target == null || _inventory == null || Downed) return false;
            ProceduralWeapon held = Weapon;
            if (held == null || !held.throwable || held.HandlesSecondary) return false;

            float distance = Vector2.Distance(transform.position, Target.transform.position);
            if (distance < throwRange.x || distance > throwRange.y) return false;

            _willThrow = false;
            SecondaryPressed = true;
            return true;
        }

        /// <summary>
        /// Reacts only to allies dying within allyDeathRadius and in sight. Shaken builds up to
        /// maxShaken unless the NPC is enraged.
        /// </summary>
        void SeeDeath(Damagable dead)
        {
            if (dead == null || !IsAlive || Downed || allyDeathShake <= 0f) return;

            Character gone = dead.Owner;
            if (gone == null || gone == this || !Factions.AreAllies(this, gone)) return;
            if (Vector2.Distance(transform.position, dead.transform.position) > allyDeathRadius) return;
            if (_senses == null || !_senses.CanSeePoint(dead.transform.position)) return;

            ShowIntent(0.8f);
            if (!Enraged()) _shaken = Mathf.Min(maxShaken, _shaken + allyDeathShake);
            React();
        }

        void EnterRetreat()
        {
            Current = State.Retreat;
            _timer  = Random.Range(retreatRange.x, retreatRange.y);
        }

        /// <summary>
        /// Fearless NPCs with a target are startled instead of fleeing. Others armed for more than
        /// 2 s who are not willing to fight may drop their weapon with chance panicDrop × (1 −
        /// Courage).
        /// </summary>
        void EnterFlee()
        {
            if (fearless && Target != null)
            {
                Current = State.Startled;
                _timer  = Random.Range(0.8f, FetchDetour);
                _steering.Clear();
                return;
            }

            if (Current != State.Flee && Current != State.SeekWeapon && Time.time - _pickedUpAt > 2f
                && IsArmed && !WillFight && Random.value < panicDrop * (1f - Courage))
                GetComponentInChildren<ActiveRagdoll>()?.Disarm();

            if (Target != null) Dread(SeenPosition);

            Current = State.Flee;
            _timer  = fleeDuration;
            _steering.Clear();
            PickFleeSpot();
        }

        Vector2 AwayFromTarget()
        {
            return NpcSteering.AwayFrom(transform.position, Target, _idleFacing);
        }

        void PickFleeSpot()
        {
            _nextFleeLook = Time.time + 0.5f;
            _fleeTo = NpcSteering.FleeSpot(this, ThreatPoint, fleeDistance, _home);
            _steering.Clear();
        }

        /// <summary>
        /// After a brawl, a brave enough unarmed NPC goes for a visible loose weapon; otherwise it
        /// re-evaluates through React.
        /// </summary>
        public void AfterBrawl()
        {
            _armedCheck = 0f;

            WeaponPickup loose = _senses != null ? _senses.LooseWeapon : null;
            if (loose != null && !IsArmed && !CarriesAWeapon && Courage >= nerveToArm)
            {
                EnterSeekWeapon(loose);
                return;
            }

            React();
        }

        /// <summary>
        /// Remembers the previously held weapon. The search deadline is 2 s plus 0.6 × the value
        /// Away gives for the pickup's position.
        /// </summary>
        void EnterSeekWeapon(WeaponPickup weapon)
        {
            Current  = State.SeekWeapon;
            _wanted  = weapon;
            _hadBefore = _inventory != null ? _inventory.CurrentWeaponHeld : null;
            _steering.Clear();

            float could = weapon != null ? Away(weapon.transform.position) : 0f;
            _seekUntil   = Time.time + 2f + could * 0.6f;
            _seekFrom    = transform.position;
            _seekMovedAt = Time.time;
        }
    }
}
