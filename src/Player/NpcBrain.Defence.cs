using System;
using Unity.Netcode;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// The same body as a player, steered by a brain instead of by hand
    /// </summary>
    public partial class NpcBrain : Character, ISimLodBody, INpcMind
    {
        /// <summary>
        /// Offers the character standing in cover of the target, only for a melee NPC that is
        /// outreached and deep in the dead zone. The chance of looking for cover runs from
        /// QuarterAbove at skill 0 to PressStep at skill 1. A covering character is returned only
        /// if it wields a melee weapon whose reach beats this NPC's reach by no more than
        /// reachEdge.
        /// </summary>
        private Character CoverToTakeFirst()
        {
            if (Ranged || Target == null || !Outreached || !DeadZoneDeep)
                return null;

            if (UnityEngine.Random.value > Mathf.Lerp(QuarterAbove, PressStep, Mathf.Clamp01(skill)))
                return null;

            Character cover = CoverOf(Target);
            ProceduralWeapon shield = cover != null ? ProceduralWeapon.Wielded(cover) : null;

            if (shield == null || shield.IsRanged || shield.Reach - MyReach > reachEdge)
                return null;

            return cover;
        }

        /// <summary>
        /// How much of a blow-exchange they've got going with this particular
        /// enemy right now
        /// </summary>
        public float Pressure =>
            Mathf.Clamp01(_theirSwings.Count / Mathf.Max(1f, pressureSwings));

        /// <summary>
        /// What they're doing about it
        /// </summary>
        public Answer Answering => _answer;

        /// <summary>
        /// How much they're feeling it. A perfect one never feels anything
        /// </summary>
        private float Nerves
        {
            get
            {
                if (perfect)
                    return 0f;

                // Worked example: skill 0.5, courage 0.5 and nothing else gives 0.3 + 0.2 = 0.5.
                // Pack boldness and discipline subtract, and the clamp stops them from going below
                // zero.
                return Mathf.Clamp01(
                    (1f - skill) * 0.6f +
                    (1f - Courage) * 0.4f +
                    _shaken * 0.3f -
                    PackBoldness * 0.25f -
                    _discipline * FeetMoved
                );
            }
        }

        private bool Exploiting =>
            _answer == Answer.Guard && TargetLooksTired;

        // ---------------------------------------------------------------
        // Reading their style
        // ---------------------------------------------------------------

        private void WatchTheirStyle()
        {
            float now = Time.time;

            // A new target starts a fresh read, so swings from the last enemy never count as
            // pressure from this one.
            if (Target != _readingThem)
            {
                _readingThem = Target;
                _theirSwings.Clear();
                _theyWereSwinging = false;
                _answer = Answer.None;
            }

            // Swings are queued in time order, so trimming from the front drops exactly those
            // older than pressureWindow.
            while (_theirSwings.Count > 0 && now - _theirSwings.Peek() > pressureWindow)
                _theirSwings.Dequeue();

            if (Target == null)
                return;

            ProceduralWeapon theirs = WeaponOf(Target);
            // Only the start of a swing counts. _theyWereSwinging turns one long swing into a
            // single entry.
            bool swinging = theirs != null && !theirs.IsRanged && theirs.IsAttacking;

            // Count each new swing they start close enough to matter
            if (swinging && !_theyWereSwinging &&
                Vector2.Distance(Target.transform.position, transform.position) <
                    theirs.Reach + Radius + 2.5f)
            {
                _theirSwings.Enqueue(now);
            }

            // Updated even when the swing was too far away to count, so a swing that closes in
            // mid-way is not counted late.
            _theyWereSwinging = swinging;

            // A trade that keeps getting hit while losing ends early
            if (_answer == Answer.Trade && _hitsSinceAnswer >= 2 &&
                TradeEdge < 1.2f)
            {
                _answerUntil = 0f;
            }

            if (now < _answerUntil)
                return;

            // Under pressure - keep an answer that hasn't been hit through,
            // otherwise pick another one
            if (Pressure >= 0.5f)
            {
                // The answer is kept while it has taken fewer than 3 hits, or fewer than 2 for a
                // trade. The hit count is not reset here, so hits pile up across renewals.
                if (_answer != Answer.None && _hitsSinceAnswer < 3 && (_answer != Answer.Trade || _hitsSinceAnswer < 2))
                {
                    _answerUntil = now + UnityEngine.Random.Range(6f, 10f);
                    return;
                }

                // ChangeAnswer needs the hit count from before the reset.
                _answer = ChangeAnswer(_answer, _hitsSinceAnswer);
                _answerUntil = now + UnityEngine.Random.Range(6f, 10f);
                _hitsSinceAnswer = 0;
            }
            else if (Pressure < 0.25f)
            {
                _answer = Answer.None;
                _hitsSinceAnswer = 0;
            }
        }

        /// <summary>
        /// What to answer pressure with once the answer they were giving has been
        /// hit through. A failed trade turns to guarding or crumbling by skill; a
        /// guard hit often enough may turn to trading by courage
        /// </summary>
        private Answer ChangeAnswer(Answer was, int hits)
        {
            // With no answer yet, or fewer than 2 hits, nothing has failed, so pick from scratch.
            // A guard that has taken exactly 2 hits also ends up at the last return.
            if (was == Answer.None || hits < 2)
                return ChooseAnswer();

            if (was == Answer.Trade)
            {
                // A beaten trade turns to guarding 35% of the time at skill 0 and always at skill
                // 1. Otherwise they crumble.
                return UnityEngine.Random.value < Mathf.Lerp(
                        0.35f, 1f, Mathf.Clamp01(skill)
                    ) ? Answer.Guard : Answer.Crumble;
            }

            if (was == Answer.Guard && hits >= 3)
            {
                // Switching to trading needs both courage and trades going at least evenly. With
                // Courage 0.6 and TradeEdge 1 or more, the chance is 60%.
                if (UnityEngine.Random.value < Courage * Mathf.Clamp01(TradeEdge))
                    return Answer.Trade;

                return UnityEngine.Random.value < Mathf.Lerp(
                    0.35f, 1f, Mathf.Clamp01(skill)
                ) ? Answer.Guard : Answer.Crumble;
            }

            return ChooseAnswer();
        }

        /// <summary>
        /// Who quits, who'll keep swinging back, and who hangs back for the opening
        /// </summary>
        private Answer ChooseAnswer()
        {
            AnswerOdds(skill, Courage, out float crumble, out float trade, out float guard);

            // How well trading goes weighs on trading and guarding
            float swapping = Mathf.Clamp(TradeEdge, 0.1f, 1.5f);
            trade *= swapping;
            guard *= swapping < 0.8f ? FetchDetour : 1f;

            // The scaled weights no longer add up to 1, so the roll spans their actual total.
            float roll = UnityEngine.Random.value * (crumble + trade + guard);

            if (roll < crumble) return Answer.Crumble;
            if (roll < crumble + trade) return Answer.Trade;
            return Answer.Guard;
        }

        /// <summary>
        /// Odds of crumbling, trading and guarding, normalised to add up to 1
        /// </summary>
        public static void AnswerOdds(float skill, float courage,
            out float crumble, out float trade, out float guard)
        {
            float s = Mathf.Clamp01(skill);

            // At skill 0 crumble is 1.3 with no courage and 0.3 with full courage. At skill 1 it
            // is 0.
            crumble = (1f - s) * (1f - s) * (1.3f - Mathf.Clamp01(courage));
            // Trading peaks at middling skill. The 0.05 floor keeps the total non-zero at skill 0
            // and 1, where guard or crumble drops to 0.
            trade = Mathf.Max(0.05f, 1f - Mathf.Abs(s - 0.5f) * FetchDetour);
            guard = s * s * FetchDetour;

            float total = crumble + trade + guard;
            crumble /= total;
            trade /= total;
            guard /= total;
        }

        // ---------------------------------------------------------------
        // What the answer means physically
        // ---------------------------------------------------------------

        /// <summary>
        /// How readily they raise a guard under the current answer
        /// </summary>
        private float GuardScale =>
            _answer switch
            {
                Answer.Guard => Exploiting ? 1f : FetchDetour,
                Answer.Trade => 0.4f,
                Answer.Crumble => 0.7f,
                _ => 1f,
            };

        /// <summary>
        /// While trading, swings straight back if a slot and stamina allow it
        /// </summary>
        private bool TradeBack()
        {
            if (_answer != Answer.Trade || Current == State.Attack ||
                !HasAttackSlot(false) || !CanAffordSwing() ||
                UnityEngine.Random.value > tradeChance)
            {
                return false;
            }

            // Committing and opening a 0.6s punish window makes the return swing behave like a
            // punish.
            _committed = true;
            _punishUntil = Time.time + 0.6f;
            EnterAttack();
            // No pause or feint before the return swing.
            _delayLeft = 0f;
            _feintPlanned = false;
            return true;
        }

        /// <summary>
        /// How eagerly they jump on an opening under the current answer
        /// </summary>
        private float PunishScale =>
            _answer switch
            {
                Answer.Trade => 1.3f,
                Answer.Guard => TakeReach,
                _ => 1f,
            };

        /// <summary>
        /// How long their windups take under the current answer
        /// </summary>
        private float WindupScale
        {
            get
            {
                // Trade and Exploiting never overlap, because Exploiting needs the Guard answer.
                if (_answer == Answer.Trade) return 0.75f;
                return Exploiting ? 0.7f : 1f;
            }
        }

        /// <summary>
        /// Extra chance of a follow-up swing under the current answer
        /// </summary>
        private float ComboBonus =>
            _answer switch
            {
                Answer.Trade => QuarterAbove,
                _ => Exploiting ? 0.35f : 0f,
            };

        /// <summary>
        /// How much more they keep their distance under the current answer
        /// </summary>
        private float StandOffBonus =>
            _answer switch
            {
                Answer.Crumble => 1.2f,
                Answer.Guard => Exploiting ? 0f : 0.8f,
                _ => 0f,
            };

        /// <summary>
        /// How much they hold off between swings under the current answer
        /// </summary>
        private float HesitationScale =>
            _answer switch
            {
                Answer.Crumble => FetchDetour,
                Answer.Trade => 0f,
                Answer.Guard => Exploiting ? 0f : 1.3f,
                _ => 1f,
            };

        // ---------------------------------------------------------------
        // Faltering
        // ---------------------------------------------------------------

        /// <summary>
        /// True for as long as this NPC is in a shaky spell
        /// </summary>
        private bool Faltering =>
            _falter != Falter.None && Time.time < _falterUntil;

        /// <summary>
        /// Roll for a shaky spell this frame
        /// </summary>
        private void MaybeFalter()
        {
            // No spells while committed or mid-attack-state decisions, and at most one roll every
            // PressStep to 1.5 seconds.
            if (Faltering || !Fighting || Ranged || Committed || Time.time < _nextFalterRoll)
                return;

            // The next roll is scheduled before the swing check, so a frame spent swinging still
            // uses up the roll.
            _nextFalterRoll = Time.time + UnityEngine.Random.Range(PressStep, 1.5f);

            if (_weapon != null && _weapon.IsAttacking)
                return;

            // Squared nerves keep calm fighters almost steady. Example: falterChance 0.2, Nerves
            // 0.5, full pressure and no wounds gives 0.2 × 0.25 × 2 = 0.1.
            float chance = falterChance * Nerves * Nerves * (1f + Pressure) *
                (_answer == Answer.Crumble ? TakeReach : 1f) * (1f + _wounds);

            if (UnityEngine.Random.value > chance)
                return;

            float pick = UnityEngine.Random.value;

            // 40% freeze, 35% glance, 25% circle away.
            StartFalter(pick < 0.4f ? Falter.Freeze : pick < 0.75f ? Falter.Glance : Falter.Circle);
        }

        /// <summary>
        /// Starts a shaky spell of the given kind, dropping any windup
        /// </summary>
        private void StartFalter(Falter kind)
        {
            // Only a windup that has not released is abandoned. A swing already out is left to
            // finish.
            if (Current == State.Attack && (_weapon == null || !_weapon.IsAttacking))
                EnterBackOff();

            if (_weapon != null)
                _weapon.Windup = 0f;

            _comboLeft = 0;
            _falter = kind;

            float now = Time.time;
            // Flinch falls into the default along with Circle, lasting 0.3 to 0.6 seconds.
            float length = kind switch
            {
                Falter.Freeze => UnityEngine.Random.Range(0.35f, PressStep),
                Falter.Glance => UnityEngine.Random.Range(0.4f, 1f),
                _ => UnityEngine.Random.Range(0.3f, 0.6f),
            };

            _falterUntil = now + length;

            // Breaking their own eye contact with their Target
            Vector2 toTarget = Target != null ? (Vector2)(Target.transform.position - transform.position) : Vector2.right;
            // Looks away by HuntReach to 130 degrees, to a random side.
            _falterLook = (Vector2)(Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(HuntReach, 130f) * (UnityEngine.Random.value < 0.5f ? 1f : -1f)) * toTarget);
        }

        /// <summary>
        /// Plays out the shaky spell for this frame, and cancels it once it's over or
        /// the fight or target is gone
        /// </summary>
        private bool TickFalter()
        {
            // Clears the kind once time is up, so the next spell starts from None.
            if (!Faltering)
            {
                _falter = Falter.None;
                return false;
            }

            if (!Fighting || Target == null)
            {
                _falter = Falter.None;
                return false;
            }

            switch (_falter)
            {
                case Falter.Freeze:
                    AimAt(Target);
                    MoveInput = Vector2.zero;
                    break;
                case Falter.Glance:
                    MoveInput = Vector2.zero;
                    SetFacingOverride(_falterLook);
                    break;
                // Circle and Flinch both back off at 0.8 of chase speed while still facing the
                // target.
                default:
                    AimAt(Target);
                    MoveInput = AwayFromTarget() * chaseSpeed * 0.8f;
                    break;
            }

            // Held at zero every frame, so no windup builds during the spell.
            if (_weapon != null)
                _weapon.Windup = 0f;

            return true;
        }

        // ---------------------------------------------------------------
        // Flinching
        // ---------------------------------------------------------------

        /// <summary>
        /// Roll for a flinch from a hit they just took. A badly rattled one can be
        /// shaken further and react to it as well.
        /// </summary>
        private bool FlinchFromHit()
        {
            // Braced fighters, committed fighters and those on flinch cooldown never flinch.
            if (!Fighting || Ranged || Committed || Braced || Time.time < _noFlinchUntil)
                return false;

            float chance = flinchOnHit * Nerves * Nerves * (1f + Pressure) *
                (_answer == Answer.Crumble ? FetchDetour : 1f);

            if (UnityEngine.Random.value > chance)
                return false;

            // The cooldown only starts when a flinch actually happens. A failed roll leaves the
            // next hit free to try again.
            _noFlinchUntil = Time.time + flinchCooldown;
            _comboLeft = 0;

            // Rattled ones get more shaken, which raises Nerves and so future flinches. maxShaken
            // and the Nerves clamp bound this loop.
            if (Nerves > 0.55f && UnityEngine.Random.value < 0.35f)
            {
                _shaken = Mathf.Min(maxShaken, _shaken + GirthWidth);
                StartFalter(Falter.Flinch);
                React();

                return true;
            }

            StartFalter(Falter.Flinch);

            return true;
        }

        // ---------------------------------------------------------------
        // Defence
        // ---------------------------------------------------------------

        /// <summary>
        /// How this NPC fights at a given skill level, as readable text
        /// </summary>
        public string SkillSummary(float s)
        {
            s = Mathf.Clamp01(s);

            // Tiers are Green below 0.25, Militia below 0.5, Trained below 0.75, and Veteran from
            // 0.75.
            string tier = s < 0.25f ? "Green" : s < 0.5f ? "Militia" : s < 0.75f ? "Trained" : "Veteran";
            float swing = Mathf.Lerp(windupRange.x, windupRange.y, Mathf.Pow(s, practiseCurve));
            float block = NpcNerve.DodgeChance(blockChance, s, dodgeSkillScale);
            float dodge = NpcNerve.DodgeChance(dodgeChance, s, dodgeSkillScale);
            float punish = punishChance * Mathf.Lerp(0.25f, 1f, s);
            float combo = comboChance * s;
            float reserve = staminaReserve * s;

            // How easily this level gets rattled
            float nerves = Mathf.Clamp01((1f - s) * 0.6f + QuarterAbove);
            float rattled = falterChance * nerves * nerves;

            // Answer odds here assume middling courage, with no wounds, pressure or trade history.
            AnswerOdds(s, 0.5f, out float crumble, out float trade, out float guard);

            return $"{tier} ({s:0.00})\n" +
                   $"Windup {swing:0.00}s · blocks {block:P0} · dodges {dodge:P0} of blows it sees\n" +
                   $"Jumps on openings {punish:P0} · follow-up swing {combo:P0} · keeps {reserve:0} stamina back\n" +
                   $"Falters ~{rattled:P0} a second in a fight, more when pressed\n" +
                   $"Against a player who keeps swinging: crumbles {crumble:P0} · trades hits {trade:P0} · " +
                   $"turtles and punishes low stamina {guard:P0}";
        }

        /// <summary>
        /// Parries only when this guard was meant as a parry and both shield and
        /// weapon allow it
        /// </summary>
        protected override bool CanParry => _parryThis && ShieldParries && WeaponParries;

        /// <summary>
        /// A missed parry can be punished
        /// </summary>
        protected override bool PunishMissedParry => true;

        /// <summary>
        /// A fumbled parry doesn't hold
        /// </summary>
        protected override bool ParryHolds => !_parryFumbled;

        /// <summary>
        /// How likely they are to feint - skill, habit and how much they've adapted,
        /// capped at 10%
        /// </summary>
        private float FeintChance => Mathf.Min(0.1f, (Mathf.Pow(Mathf.Clamp01(skill), 2f) * 0.035f *
            (Target != null && Target.IsGuarding ? 1.3f : 0.6f) * FeintHabit *
            (Dueling ? 1.15f : 1f) + Adapting * 0.06f) * feintScale);

        /// <summary>
        /// Notices a feint the target just made; a planned parry is dropped, and
        /// they may still be baited into a fumbled parry
        /// </summary>
        private void ReadFeint()
        {
            if (Current == State.Attack || Committed)
                return;

            if (Target == null || !Fighting)
                return;

            MeleeWeapon theirs = WeaponOf(Target) as MeleeWeapon;

            // Each feint is read once, and only within FeetMoved seconds of it being made.
            if (theirs == null || theirs.FeintedAt <= _feintSeen || Time.time - theirs.FeintedAt > FeetMoved)
                return;

            // Marked as seen before any roll, so a failed read is never rolled again.
            _feintSeen = theirs.FeintedAt;

            // Read before the plan is cleared below, since it decides how easily they are baited.
            bool parrying = _plan == Defence.Parry;

            _plan = Defence.None;

            // Already holding the parry up - dropping it outright beats eating the
            // real swing a held parry would have deflected
            if (IsParrying)
            {
                if (perfect || UnityEngine.Random.value < Mathf.Clamp01(skill) * 0.35f)
                    DropParry();

                return;
            }

            // A perfect one is never baited. A planned parry falls for the feint 80% of the time
            // at skill 0 and 30% at skill 1. Otherwise feintBait is scaled from 1.3 down to 0.7.
            float fall = perfect ? 0f : parrying
                ? Mathf.Lerp(0.8f, 0.3f, Mathf.Clamp01(skill))
                : feintBait * Mathf.Lerp(1.3f, 0.7f, Mathf.Clamp01(skill));

            if (Vector2.Distance(transform.position, Target.transform.position) >
                    theirs.Reach + Radius + 0.3f || UnityEngine.Random.value > fall)
            {
                return;
            }

            // The bite is a parry that is raised but marked fumbled, so ParryHolds is false for
            // it.
            _parryThis = true;
            _parryFumbled = true;

            _guardUntil = Time.time + UnityEngine.Random.Range(blockHold.x, blockHold.y);
            // Pushes back the next pre-emptive guard roll, so the baited guard isn't overwritten
            // straight away.
            _nextBlockRoll = Time.time + 0.8f;
        }

        /// <summary>
        /// How much slower their replies get with a head injury
        /// </summary>
        private float Dazed => 1f + (Impairment != null ? Impairment.Head : 0f) * 1.5f;

        /// <summary>
        /// How often a parry lands at all - skill alone, generous at the top end
        /// </summary>
        private float ParryChance
        {
            get
            {
                if (perfect)
                    return 1f;

                // With parryScale 1: skill 1 gives 0.9, skill 0.5 gives about 0.12, and below
                // about 0.31 parries never land.
                return Mathf.Clamp01((Mathf.Pow(Mathf.Clamp01(skill), 2.5f) * 0.95f - 0.05f) * parryScale);
            }
        }

        /// <summary>
        /// How well they read which way a parry has to go, by skill or by having
        /// adapted to this opponent
        /// </summary>
        private float ParryRead
        {
            get
            {
                return Mathf.Clamp01(Mathf.Max(skill * skill * QuarterAbove, Adapting * 0.3f) * parryReadScale);
            }
        }

        /// <summary>
        /// How well they read the lane a swing comes in on
        /// </summary>
        private float LaneRead
        {
            get
            {
                // From 0.45 at skill 0 to 0.95 at skill 1.
                return perfect ? 1f : 0.45f + 0.5f * Mathf.Clamp01(skill);
            }
        }

        /// <summary>
        /// How often they raise a guard against a swing, scaled by their answer and
        /// by a big shield
        /// </summary>
        private float BlockChance
        {
            get
            {
                if (perfect) return 1f;
                return Mathf.Clamp01(NpcNerve.DodgeChance(blockChance, skill, dodgeSkillScale) * GuardScale *
                    (Shield.Big(this) ? shieldBlockScale : 1f));
            }
        }

        /// <summary>
        /// Whether a perfect, armed one can parry everything with this shield and weapon
        /// </summary>
        private bool ParriesAll(bool armed) => perfect && armed && ShieldParries && WeaponParries;

        /// <summary>
        /// Guards against the target's weapon - holding, dropping or raising a guard,
        /// planning a defence against a seen windup and answering a swing in the air
        /// </summary>
        private void TryBlock()
        {
            // While committed to their own swing, they defend only if the target's blow will land
            // first.
            if (Downed || Target == null || IsRolling || (Committed && !BeatenToIt()))
                return;

            ProceduralWeapon theirsAny = WeaponOf(Target);

            if (theirsAny == null)
                return;

            if (Shoots(theirsAny))
            {
                GuardAgainstBow();
                return;
            }

            if (!(theirsAny is MeleeWeapon theirs))
                return;

            float dist = Vector2.Distance(transform.position, Target.transform.position);
            bool armed = IsArmed && !Ranged;
            // The 1.2 margin is wider than the 0.8 used to carry out a plan and the bare reach
            // used for late defence. Planning starts early, acting needs them closer.
            bool inReach = dist <= theirs.Reach + Radius + 1.2f && ComingAtMe(theirs);
            bool holding = Time.time < _guardUntil;

            // Keep a held guard up while they wind up or swing
            if (holding && armed && inReach)
            {
                // Holding always extends to at least blockHold.x from now, so the guard can't
                // lapse mid-swing.
                if (_theyWinding || _theySwinging)
                    _guardUntil = Mathf.Max(_guardUntil, Time.time + blockHold.x);
            }

            bool aggressive = Shield.Big(this) || (_answer == Answer.Guard && !Exploiting);
            Vector2 fromThem = (Vector2)transform.position - (Vector2)Target.transform.position;
            // The length check keeps normalized from running on a zero vector when the two stand
            // on the same spot.
            bool theyHaveMomentum = fromThem.sqrMagnitude > 0.0001f &&
                Vector2.Dot(SeenVelocity, fromThem.normalized) > 0.5f;

            bool theyLeaving = TargetGettingAway ||
                (dist > theirs.Reach + Radius + 0.4f && !theyHaveMomentum);

            bool safe = !GettingBreath ||
                dist > TheirReachEdge + 0.3f;

            // A held guard is dropped only when they are clearly disengaging, nothing is coming,
            // the lane barely matters and catching breath is not at risk.
            if (holding && aggressive && theyLeaving && armed &&
                !theirs.IsAttacking && !theirs.IsWindingUp && Current != State.Care &&
                LineWeight < 0.3f && safe)
            {
                _guardUntil = 0f;
                holding = false;
            }

            if (armed && Fighting && aggressive && !theyLeaving && !holding &&
                !theirs.IsAttacking && !theirs.IsWindingUp && Current != State.Attack &&
                Time.time >= _nextBlockRoll)
            {
                // Throttles the pre-emptive guard to one roll every half second.
                _nextBlockRoll = Time.time + 0.5f;

                float odds = Shield.Big(this)
                    ? shieldReady * Mathf.Lerp(0.5f, 1.2f, Mathf.Clamp01(skill))
                    : Mathf.Lerp(0.35f, PressStep, Mathf.Clamp01(skill));

                if (UnityEngine.Random.value < odds * GuardScale)
                {
                    _parryThis = false;
                    // Without a big shield the guard is held 1.5 times longer.
                    _guardUntil = Time.time + UnityEngine.Random.Range(blockHold.x, blockHold.y) * (Shield.Big(this) ? 1f : 1.5f);
                }
            }

            // Plans once per windup, keyed by when that windup began.
            bool newWindup = SeesWindup && _planFor != _theirWindupAt;

            if (newWindup && inReach)
            {
                float release = ExpectedRelease;

                // An infinite release means there is no timing estimate yet. _planFor stays unset,
                // so the next frame tries again.
                if (!float.IsPositiveInfinity(release))
                {
                    _planFor = _theirWindupAt;

                    // Registers the swing this windup will become, so the late-defence check below
                    // skips it.
                    Rolled(theirs, theirs.AttackId + 1);
                    PlanDefence(theirs, release, armed);
                }
            }

            // A perfect one keeps its planned timing in step with the windup
            if (perfect && _plan != Defence.None && _theyWinding)
            {
                float release = ExpectedRelease;
                if (!float.IsPositiveInfinity(release))
                {
                    // Shifts the planned moment by however much the release estimate moved,
                    // keeping the same lead on it.
                    _defendAt += release - _planRelease;
                    _planRelease = release;
                }
            }

            // A feint made after this windup began voids the plan.
            if (_plan != Defence.None && _theirFeintAt > _planFor)
                _plan = Defence.None;

            if (_plan != Defence.None && Time.time >= _defendAt)
            {
                Defence plan = _plan;
                // The plan is used up even when they are now out of range, so it never fires later
                // against a stale swing.
                _plan = Defence.None;

                if (dist <= theirs.Reach + Radius + 0.8f)
                    CarryOut(plan, theirs);
            }

            // A swing already in the air that hasn't been answered yet
            if (theirs.IsAttacking && SeesSwing && !AlreadyRolled(theirs) && dist <= theirs.Reach + Radius && ComingAtMe(theirs))
            {
                Rolled(theirs, theirs.AttackId);
                LateDefence(theirs, armed);
            }
        }

        /// <summary>
        /// Whether their swing is aimed at this NPC. Any swing counts until the lane
        /// is weighed at all.
        /// </summary>
        private bool ComingAtMe(MeleeWeapon theirs)
        {
            if (LineWeight < 0.3f || Target == null)
                return true;

            Vector2 toMe = (Vector2)transform.position - (Vector2)Target.transform.position;

            // A dot product above 0.8 means aimed within about 37 degrees. Standing on the same
            // spot counts as aimed at.
            return toMe.sqrMagnitude < 0.0001f || Vector2.Dot(theirs.AimDirection, toMe.normalized) > 0.8f;
        }

        /// <summary>
        /// Whether the target's swing will land before this NPC's own windup releases
        /// </summary>
        private bool BeatenToIt()
        {
            if (_weapon == null || _weapon.IsAttacking || Time.time < _riposteUntil ||
                WeaponOf(Target) is not MeleeWeapon theirs)
            {
                return false;
            }

            // Own release time. A negative timer means release is now.
            float release = Time.time + Mathf.Max(0f, _timer);

            if (theirs.IsAttacking)
                return SeesSwing && release > Time.time + 0.05f;

            return SeesWindup && ExpectedRelease < release - 0.05f;
        }

        /// <summary>
        /// Hands the plan for a windup they've seen coming to the shared NPC minds
        /// </summary>
        private void PlanDefence(MeleeWeapon theirs, float release, bool armed)
        {
            // Starts cleared, so the plan stays None unless NpcMinds.Guard schedules one.
            _plan = Defence.None;
            _planRelease = release;
            _guardTheirs = theirs;
            _guardArmed = armed;

            NpcMinds.Guard(this);

            // _guardTheirs holds the weapon only for the duration of the NpcMinds.Guard call.
            _guardTheirs = null;
        }

        /// <summary>
        /// Schedules a defence for a given moment.
        /// </summary>
        private void Plan(Defence defence, float at)
        {
            _plan = defence;
            _defendAt = at;
        }

        private void CarryOut(Defence plan, MeleeWeapon theirs)
        {
            switch (plan)
            {
                case Defence.Guard:
                case Defence.Parry:
                    RaiseGuard(theirs, plan == Defence.Parry);
                    break;
                case Defence.StepOut:
                    if (Current == State.Attack)
                        EnterBackOff();

                    StepOut();
                    break;
                case Defence.Dodge:
                    if (Current == State.Attack)
                        EnterBackOff();

                    if (Time.time >= _nextDodge)
                    {
                        _nextDodge = Time.time + dodgeCooldown;

                        Vector2 toTarget = (Vector2)Target.transform.position - (Vector2)transform.position;
                        Vector2 away = NpcNerve.DodgeDirection(toTarget, _idleFacing, dodgeSideways);

                        if (RollsOut(theirs))
                            Roll(away, false);
                        else
                            Step(away);
                    }
                    break;
            }
        }

        /// <summary>
        /// Whether a dodge becomes a roll rather than a step - more likely with
        /// practice, against long reach or when crowded, never when tired.
        /// </summary>
        private bool RollsOut(MeleeWeapon theirs)
        {
            // Winded fighters, or those under 35% stamina, never roll. Infinite stamina is exempt.
            if (Stamina != null && !Stamina.infinite && (Stamina.Winded || Stamina.Fraction < 0.35f))
                return false;

            // Practised 0.45 gives 0, 0.85 and above gives 0.5, and 0.65 gives 0.25.
            float chance = Mathf.InverseLerp(0.45f, 0.85f, Practised) * 0.5f;

            if ((theirs != null && theirs.Reach >= 2f) || Pinned || EnemiesNear(2.5f) >= 2)
                chance *= FetchDetour;

            return UnityEngine.Random.value < chance;
        }

        /// <summary>
        /// How they answer a swing they only caught once it was in the air - keep a
        /// held guard, step away, or raise a guard late.
        /// </summary>
        private void LateDefence(MeleeWeapon theirs, bool armed)
        {
            bool shielded = Time.time < _guardUntil;

            // Trusting their harness, they just take it
            if (!shielded && armed && Fighting && !ParriesAll(armed) && TrustsHarness(theirs))
                return;

            if (shielded)
            {
                // Keep the shield through the real thing landing too, not just the telegraph
                if (armed) _guardUntil = Mathf.Max(_guardUntil, Time.time + UnityEngine.Random.Range(blockHold.x, blockHold.y));
                return;
            }

            // Perfect armed fighters never sidestep late. Late dodges are half-chance steps, never
            // rolls.
            if (!(perfect && armed))
            {
                if ((Fighting || Frightened) && Time.time >= _nextDodge && UnityEngine.Random.value < DodgeChance * 0.5f)
                {
                    _nextDodge = Time.time + dodgeCooldown;

                    Vector2 toTarget = (Vector2)Target.transform.position - (Vector2)transform.position;
                    Step(NpcNerve.DodgeDirection(toTarget, _idleFacing, dodgeSideways));

                    return;
                }
            }

            float chance = BlockChance * UnderFire;

            // If their own windup would lose the race, guard chance is floored at 85% of LaneRead.
            if (Current == State.Attack && BeatenToIt())
                chance = Mathf.Max(chance, LaneRead * 0.85f);

            if (armed && (Fighting || Current == State.Care) && UnityEngine.Random.value < chance)
                RaiseGuard(theirs, false);
        }

        /// <summary>
        /// Answers a drawn bow by raising a shield, on seeing the draw
        /// </summary>
        private void GuardAgainstBow()
        {
            if (!Fighting || Time.time < _nextBlockRoll || !SeesDraw || Current == State.Attack ||
                Shield.On(this) == null)
            {
                return;
            }

            _nextBlockRoll = Time.time + 1f;

            // More ready to guard when the head is the weaker spot
            bool head = Reckoned(_ownCover.At(Hurtbox.Region.Head, WoundKind.Arrow)) >
                        Reckoned(_ownCover.At(Hurtbox.Region.Torso, WoundKind.Arrow)) + 0.25f;

            if (perfect || UnityEngine.Random.value < arrowGuardChance * Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(skill)) *
                    (head ? 1.5f : 1f))
            {
                _guardUntil = Time.time + UnityEngine.Random.Range(arrowGuardHold.x, arrowGuardHold.y);
            }
        }

        private void RaiseGuard(ProceduralWeapon incoming, bool parry)
        {
            // Read before the guard is extended below.
            bool holding = Time.time < _guardUntil;
            _guardUntil = Mathf.Max(_guardUntil, Time.time + UnityEngine.Random.Range(blockHold.x, blockHold.y));
            _comboLeft = 0;

            // A parry may be fumbled, less often the more skilled they are
            _parryThis = parry;
            // Fumble chance runs from 35% at skill 0 down to 6% at skill 1, and never for a
            // perfect one.
            _parryFumbled =
                parry && !perfect && UnityEngine.Random.value < Mathf.Lerp(0.35f, 0.06f, Mathf.Clamp01(skill));

            // The swing this guard is meant for
            int wall = incoming.IsAttacking ? incoming.AttackId : incoming.AttackId + 1;

            // Moving a held parry onto a different swing costs a regrip.
            if (holding && parry && wall != _metSwing)
                _regripFrame = Time.frameCount;

            // Non-melee weapons leave the stance at lane 0.
            int line = incoming is MeleeWeapon edge ? edge.IsAttacking ? edge.StrikeLane : edge.NextLane : 0;

            if (Stance != line && (perfect || UnityEngine.Random.value < 0.25f * Mathf.Clamp01(skill)))
                Stance = line;

            if (Current == State.Attack)
                EnterBackOff();
        }

        private void OnWounded()
        {
            if (Health == null)
                return;

            CountHit();

            InterruptedWindup();

            // A rise in health gives no negative loss. _lastHealth is updated either way.
            float lost = Mathf.Max(0f, _lastHealth - Health.Health);

            _lastHealth = Health.Health;

            // Example: losing 25 of 100 health with woundShake 2 adds 0.5 to wounds, capped at 1.
            if (!Health.IsInvincible && Health.MaxHealth > 0f)
                _wounds = Mathf.Min(1f, _wounds + (lost / Health.MaxHealth) * woundShake);

            // Counted even when invincible, so an answer that is being hit through still gets
            // changed.
            _hitsSinceAnswer++;

            if (!IsAlive || Target == null || Downed)
                return;

            // A hit that is shrugged off never causes a flinch.
            if (!ShrugsOff(lost) && FlinchFromHit())
                return;

            if (Fighting && !WillFight)
            {
                _comboLeft = 0;
                React();
            }
            else if (Current == State.Circle && WillFight)
            {
                _committed = true;
                EnterChase();
            }
        }

        private void OnStaggered()
        {
            _comboLeft = 0;
            _plan = Defence.None;

            if (Current == State.Attack)
                EnterBackOff();
        }

        private bool TargetOpen()
        {
            if (Target == null)
                return false;

            if (Target.IsStaggered || Target.GuardRecovering || TheirRollLanding || TargetHealing)
                return true;

            ProceduralWeapon theirs = WeaponOf(Target);

            if (theirs == null || theirs.IsRanged || theirs.IsAttacking)
                return false;

            // Within half the reaction time after their swing, it is too soon to treat the opening
            // as real.
            if (SinceTheirSwing < _theirSwingReact * 0.5f)
                return false;

            return theirs.IsLockedOut || SinceTheirSwing < whiffWindow;
        }

        private float PunishChance
        {
            get
            {
                if (perfect)
                    return 1f;

                return Mathf.Clamp01(punishChance * Mathf.Lerp(0.25f, 1f, Mathf.Clamp01(skill)) * PunishScale *
                    ByAggression(0.7f, 1.3f));
            }
        }

        /// <summary>
        /// Reads a clean opening as a punish window, and closes it down on a roll of
        /// the dice biased by this NPC's skill, answer and aggression - a green
        /// hand mostly lets it pass.
        /// </summary>
        private void TryPunish()
        {
            // Holding a guard blocks punishing unless the shield is big.
            if (Ranged || !WillFight || Time.time < _nextPunishRoll || (Time.time < _guardUntil && !Shield.Big(this)))
                return;

            if (Current != State.Chase && Current != State.Circle && Current != State.BackOff)
                return;

            if (!TargetOpen())
                return;

            // The roll is throttled only once an opening exists, so an opening that appears later
            // is seen straight away.
            _nextPunishRoll = Time.time + 0.6f;

            // WhiffPunish floors the chance, so a low skill or answer scale can't bury it.
            if (UnityEngine.Random.value >= Mathf.Max(PunishChance, WhiffPunish))
                return;

            _committed = true;
            _punishUntil = Time.time + 0.6f;
            EnterChase();
        }

        private void TryDodge()
        {
            if (Downed || Target == null || Time.time < _nextDodge || !CanStep || Committed)
                return;

            ProceduralWeapon theirs = WeaponOf(Target);

            // Only arrows are dodged here, and never behind a big shield.
            if (Shoots(theirs) && !Shield.Big(this))
                DodgeArrow(theirs);
        }

        private float DodgeChance
        {
            get
            {
                if (perfect)
                    return 1f;

                return Mathf.Clamp01(
                    NpcNerve.DodgeChance(dodgeChance, skill, dodgeSkillScale) *
                    GuardScale
                );
            }
        }
    }
}
