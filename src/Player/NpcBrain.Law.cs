using Core;
using Environment;
using Law;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Linq;
using System.Collections.Generic;

namespace Player
{
    public partial class NpcBrain : Character, ISimLodBody, INpcMind
    {
        /// <summary>
        /// Walks toward (or holds off from) the suspect at the distance and
        /// pace the current rung calls for, and draws the guard's weapon at
        /// the threaten rung.
        /// </summary>
        private void Approach(Vector2 to, float distance, bool sees, float now)
        {
            var rung = _case.Rung;
            // When the suspect stands almost exactly where this body is, the offset gives no
            // usable direction, so the current facing is kept. Clamping the divisor to 0.0001
            // keeps the division from reaching zero.
            var aim = to.sqrMagnitude > 0.0001f ? to / Mathf.Max(0.0001f, distance) : FacingVector;

            // How near is 'at' the suspect - a per-rung line, because the rung
            // is what is happening.
            float holdAt;
            var speed = walkSpeed;
            switch (rung)
            {
                // A townsperson who can see the suspect holds at 99, so at the notice rung it only
                // watches from where it stands. A guard, or anyone who has lost sight, closes to
                // 6.
                case Rung.Notice:   holdAt = _case.Lawman || !sees ? 6f : 99f; break;
                case Rung.Warn:     holdAt = 3.2f; break; // speaks up across the ground
                // The pace is raised by half but capped at 1. For example, a walk speed of 0.8
                // becomes 1.2 and is then held to 1.
                case Rung.Order:    holdAt = 2f; speed = Mathf.Min(1f, walkSpeed * 1.5f); break;
                case Rung.Threaten: holdAt = 2.4f; speed = chaseSpeed * 0.7f; break;  // steps up with the steel coming out
                case Rung.Arrest:
                case Rung.Attack:   holdAt = 1.2f; speed = chaseSpeed; break;
                default:            holdAt = 3f; break;
            }

            // A townsperson is not armed and does not act like it: it stands
            // well off, and backs away from something armed up close.
            if (!_case.Lawman)
            {
                // A townsperson never closes nearer than SidearmAt, whatever the rung asks for.
                holdAt = Mathf.Max(holdAt, SidearmAt);
                if (distance < 2f && sees && Drawn(_suspect))
                {
                    // This returns before the approach and before the draw step below, so a
                    // townsperson who is backing off does nothing else this pass.
                    MoveInput = -aim * walkSpeed;               // back off, facing it
                    SetFacingOverride(aim);
                    return;
                }
            }

            // The extra 0.3 is a dead band so the body does not start and stop on the line. For
            // example, at the warn rung (hold at 3.2) it walks until it is within 3.5, then stands
            // still.
            if (distance > holdAt + 0.3f)
            {
                // A guard ordering somebody off comes at them from the side of
                // the way out, so they are pushed toward it.
                Vector2 leg = _suspectAt;
                // The waypoint is set FetchDetour units behind the suspect, on the side away from
                // the way out, so the guard's approach pushes them toward it. This needs a known
                // way out, a guard, a range under 6, and a suspect at least 0.5 from the exit.
                if (rung == Rung.Order && _hasWayOut && _case.Lawman && distance < 6f)
                {
                    var headed = _wayOut - _suspectAt;
                    if (headed.sqrMagnitude > 0.25f)
                        leg = _suspectAt - headed.normalized * FetchDetour;
                }

                MoveAlong(leg, speed);
                // Sprinting is re-decided on every call, so it stops once the range drops to 5 or
                // below, or the rung falls below arrest.
                IsSprinting = rung >= Rung.Arrest && distance > 5f;
            }
            else
                MoveInput = Vector2.zero;

            SetFacingOverride(aim);

            // The guard draws its weapon once per case at the threaten rung.
            if (rung == Rung.Threaten && _case.Lawman && !_case.HandsOff)
            {
                var w = Weapon;
                if (w != null && !_drewForCase)
                {
                    // This is set even when the weapon is already out, so Draw is tried at most
                    // once per threaten rung. Stepped clears it again when the threaten rung is
                    // entered.
                    _drewForCase = true;
                    if (w.IsSheathed)
                        w.Draw(false);
                }

                // Up close with the weapon out, the guard holds its guard.
                if (sees && distance < SidearmAt)
                    _guardUntil = Mathf.Max(_guardUntil, now + 0.3f);
            }
        }

        /// <summary>
        /// A crime this brain has witnessed. Guards confront the offender;
        /// townsfolk may confront a wrong against themselves or their own
        /// place, otherwise they say what they saw and call the guard.
        /// </summary>
        public bool Witnessed(in Law.Justice.Crime crime, bool guarded)
        {
            var offender = crime.offender;
            if (offender == null || offender == this || !IsAlive || Downed)
                return false;
            // Waking comes before the read, keeping the spot they were at.
            if (Asleep)
                LeaveSpot();

            var toMe = crime.victim == this;
            // Being hit is answered by the guard alone; everyone else answers
            // a blow through distance.
            if (toMe && Offences.Violent(crime.offence))
                return IsLawman;

            bool said;
            if (IsLawman)
            {
                // A brawl against the guard itself opens no lower than a threat.
                var first = Justice.Opening(offender, crime.offence, true);
                if (toMe && crime.offence == Offence.Brawl && first < Rung.Threaten)
                    first = Rung.Threaten;
                said = Confront(offender, crime.offence, first, false);
                return said || _suspect == offender;
            }

            // What a townsperson may stop is a wrong against itself or a theft
            // from somewhere of theirs.
            var onMe = toMe || (crime.offence == Offence.Theft
                                && PrivateArea.Theirs(this, crime.at));
            said = _suspect == null && onMe
                && Confront(offender, crime.offence, Rung.None, false);

            // Otherwise they say what they saw.
            if (!said)
                said = Speak(SaidOf(crime.offence));

            // Anything with weight is reported to the nearest guard, and the
            // call is said after the line that was spoken.
            if (Offences.Severity(crime.offence) >= 1 && !guarded
                && Justice.CallGuard(offender, crime.offence, crime.at, this) != null)
                SayAfter(said, "call_guard");

            // Violence nearby: the faint-hearted flee, the rest look over.
            if (Offences.Violent(crime.offence) && !toMe)
            {
                var frightened = (Vector2)offender.transform.position;
                if (Courage < panicCourage && !Fighting)
                {
                    Dread(frightened);
                    React();
                }
                else if (!Fighting && !Frightened)
                    LookToward((frightened - (Vector2)transform.position).normalized);
            }
            return false;
        }

        /// <summary>Which witness line a bystander's own seeing of an act
        /// of a given kind is spoken as.</summary>
        private static string SaidOf(Offence offence)
        {
            switch (offence)
            {
                case Offence.SteelDrawn:    return "steel_drawn";
                case Offence.RecklessShot:  return "reckless_shot";
                case Offence.Brawl:         return "brawl_warn";
                case Offence.Lockpicking:   return "lockpick_seen";
                case Offence.Theft:
                case Offence.Pickpocket:    return "theft_seen";
                case Offence.Trespass:
                case Offence.Restricted:    return "trespass";
                case Offence.Curfew:        return "curfew";
                default:                    return "witness";
            }
        }

        /// <summary>
        /// Somebody has asked this man to go and settle something. A call is
        /// not a sighting: there is no perception check here, and whether
        /// they go and what they do when they arrive is Confront's job.
        /// </summary>
        public void AnswerCall(Character offender, Offence charge, Vector2 at)
        {
            if (offender == null)
                return;

            // Drop destroyed entries once the set grows.
            if (_toldOf.Count > 16)
                _toldOf.RemoveWhere(w => w == null);

            _toldOf.Add(offender);
            // This is read before Confront, which may take this offender up as the suspect and so
            // hide whether the case was already running.
            var resumed = _suspect == offender;
            // A call opens no higher than a threat, except a killing, which
            // is answered with force.
            var first = Justice.Opening(offender, charge, true);
            // A murder always opens at attack, even when Justice.Opening gives lower. Any other
            // charge is capped at threaten.
            if (first > Rung.Threaten && !Bloody(charge))
                first = Rung.Threaten;
            else if (Bloody(charge))
                first = Rung.Attack;
            if (!Confront(offender, charge, first, true))
                return;

            // Only a fresh case uses the reported position as its sight of the
            // suspect, with time allowed to walk there; a running case keeps
            // its own.
            if (!resumed)
            {
                _suspectAt = at;
                // A fresh case marks the suspect as seen in the future, by about the time it takes
                // to walk there, so Look does not count the time spent on the way toward
                // tuning.lostAfter. For example, 30 units away at a maxSpeed of 5 gives 30 / 3 =
                // 10 s. The result is clamped to 2–15 s, and the speed used is never below 0.5.
                _suspectSeenAt = Time.time
                    + Mathf.Clamp(Vector2.Distance(transform.position, at)
                        / Mathf.Max(0.5f, maxSpeed * 0.6f), 2f, 15f);
            }

            Speak("answer_call");
        }

        private static bool Bloody(Offence o) => o == Offence.Murder;

        /// <summary>
        /// A killing in the open: every guard close enough answers it at
        /// once, rather than each one having to witness it themselves.
        /// </summary>
        public static void HueAndCry(Character killer, Vector2 at)
        {
            if (killer == null || !killer.IsAlive)
                return;

            const float reach = 40f;
            foreach (var member in Character.All)
            {
                if (!(member is NpcBrain townsman) || !townsman.IsAlive
                    || !townsman.IsLawman || townsman.Downed)
                    continue;

                // The distance is compared squared, so 40 units becomes 1600. Each guard then
                // takes this up as a murder call, which opens at the attack rung.
                if (((Vector2)townsman.transform.position - at).sqrMagnitude <= reach * reach)
                    townsman.AnswerCall(killer, Offence.Murder, at);
            }
        }

        /// <summary>
        /// The suspect of a case at the attack rung has yielded: stop
        /// fighting them and take them in at the arrest rung.
        /// </summary>
        public void OnYielded(Character who)
        {
            if (who == null || who != _suspect)
                return;

            // A yield is acted on only at the attack rung. At any other rung the case is left as
            // it is.
            if (_case.Rung != Rung.Attack)
                return;

            if (Target == who)
            {
                Target = null;
                _memory.Forget();
            }
            ClearGrudge(who);

            // Blows already on record are counted as part of this case.
            var lr = Justice.Find(who);
            // After this, blows already on record no longer exceed _caseStruck. Look therefore
            // does not read them as a fresh strike and turn the arrest back into a fight.
            if (lr != null && lr.struckAt > _caseStruck)
                _caseStruck = lr.struckAt;

            _case.To(Rung.Arrest, Time.time, Justice.Tuning);
            Speak("yield_taken");
            Justice.Step(this, who, _case.Charge, _case.Rung);
            React();
        }

        /// <summary>
        /// Stand down from what this brain held against this person: the
        /// grudge and the regard.
        /// </summary>
        public void Forgive(Character who)
        {
            if (who == null)
                return;
            ClearGrudge(who);
            _reputation.Remove(who);
        }

        /// <summary>
        /// Drop the grudge if it is held against this person (or against
        /// anybody, when none is named).
        /// </summary>
        void ClearGrudge(Character who)
        {
            if (who != null && _grudge != who)
                return;
            _grudge = null;
            _grudgeUntil = 0f;
        }

        /// <summary>
        /// A guard takes up a fight with somebody subject to the law, opening
        /// or raising the case straight to the attack rung.
        /// </summary>
        void TakeUpFight(Character who, Offence charge)
        {
            if (!IsLawman || who == null || !Justice.IsSubject(who)
                // A guard does not take up a fight against an ally.
                || Factions.AreAllies(this, who))
                return;

            var lr = Justice.Find(who);
            // With no record, negative infinity means any blow recorded later counts as struck in
            // this case.
            var struck = lr != null ? lr.struckAt : float.NegativeInfinity;

            if (_suspect != who)
            {
                // A second suspect closes the first case rather than silently
                // replacing it.
                if (_suspect != null)
                    Close();

                _suspect = who;
                // A new case opens directly at the attack rung, with firstUp false.
                _case = Confrontation.Begin(charge, Rung.Attack, lawman: true, handsOff: false, Time.time, Justice.Tuning, noticeFirst: false);
                _suspectAt = who.transform.position;
                _suspectSeenAt = Time.time;
                _caseStruck = struck;
            }
            else if (_case.Rung != Rung.Attack)
            {
                // The man the guard is already after, but not yet at the
                // attack rung.
                _case.To(Rung.Attack, Time.time, Justice.Tuning);
                // A blow on record is only ever moved forward here, never back.
                if (struck > _caseStruck) _caseStruck = struck;
            }

            Justice.Step(this, who, _case.Charge, Rung.Attack);
        }

        void EnterConfront()
        {
            Current = State.Confront;
            _steering.Clear();

            // Due now, not a window from now.
            _nextCaseLook = Time.time;
        }

        void TickConfront()
        {
            if (_suspect == null || !_suspect.IsAlive)
            {
                Close();
                return;
            }

            var now = Time.time;
            var me = (Vector2)transform.position;

            // 'Sees' is the body's real perception, not raw distance.
            var sees = Sees(_suspect);
            if (sees)
            {
                _suspectAt = _suspect.transform.position;
                _suspectSeenAt = now;
            }

            var to = _suspectAt - me;
            var distance = to.magnitude;

            // A townsperson at the notice rung is never out of reach, because it only watches from
            // a distance.
            var outOfReach = distance > 7f && (_case.Lawman || _case.Rung != Rung.Notice);
            if (!sees || outOfReach || Talking(_suspect))
            {
                // Unseen, out of reach or talking: the lower rungs shift
                // instead of climbing.
                if (_case.Rung != Rung.None && _case.Rung <= Rung.Threaten)
                    _case.Shift(Time.deltaTime);
            }

            if (now >= _nextCaseLook)
            {
                _nextCaseLook = now + QuarterAbove;
                Look(now, sees, distance);
                // Look can end the case or change the state. Returning here keeps Approach from
                // running against a case that is no longer there.
                if (_suspect == null || Current != State.Confront)
                    return;
            }

            Approach(to, distance, sees, now);
        }

        /// <summary>
        /// Read the confrontation as it stands, and step it, judged on what
        /// the suspect is actually doing.
        /// </summary>
        void Look(float now, bool sees, float distance)
        {
            var tuning = Justice.Tuning;
            var lr = Justice.Find(_suspect);

            // What this man is doing with their hands this instant, and how
            // fast they are moving.
            var drawn = Drawn(_suspect);
            var moving = _suspect.rb != null ? _suspect.rb.linearVelocity.magnitude : 0f;

            // At the attack rung, in sight and with nobody targeted yet, the
            // guard attacks unless the suspect has yielded.
            if (_case.Rung == Rung.Attack && sees && Target == null
                && (lr == null || !lr.Yielded(now, tuning)))
            {
                Attack(_suspect);
                return;
            }

            var c = new Conduct
            {
                Yielded = lr != null && lr.Yielded(now, tuning),
                InReach = sees && distance <= TakeReach,
                Lost = (!sees && now - _suspectSeenAt > tuning.lostAfter) || distance > GateSeek,
            };

            // Struck since this case began, or being swung at this instant.
            c.Struck = (lr != null && lr.struckAt > _caseStruck && !c.Yielded)
                    || StrikingAt(distance);

            // Only once past reach does getting further away read as fleeing.
            const float reach = 3f;
            const float gap = 0.05f;
            // Fleeing needs all three conditions. The suspect must be past 3 units, the gap must
            // have grown by more than 0.05 since the last look, and they must be moving faster
            // than 1.2× their own maxSpeed.
            c.Fleeing = sees && distance > reach
                && distance > _lastDistance + gap
                && moving > _suspect.maxSpeed * 1.2f;

            c.Submitting = c.InReach && moving < 0.5f && !drawn;
            c.Complying = Complying(sees, distance, drawn);

            // This must stay after the fleeing test, which compares against the previous look's
            // distance.
            _lastDistance = distance;

            // Once counted as Struck above, the blow is folded into the case, so the same blow
            // never counts twice.
            if (lr != null && lr.struckAt > _caseStruck)
                _caseStruck = lr.struckAt;

            var was = _case.Rung;
            var turn = _case.Tick(now, c, tuning);

            // An escorted man who reaches the arrest rung is resisting, and
            // is fought.
            if (turn == CaseTurn.Stepped && _escortRadius > 0f && _case.Rung == Rung.Arrest)
            {
                _case.Charge = Offence.Resisting;
                _case.To(Rung.Attack, now, tuning);
                turn = CaseTurn.Fight;
            }

            Act(turn, was, c, now);
        }

        /// <summary>
        /// Whether the suspect is swinging at this guard right now: aiming
        /// at it, or facing it while attacking, at close range.
        /// </summary>
        bool StrikingAt(float distance)
        {
            if (distance > 3f || _case.Rung < Rung.Order)
                return false;

            var w = WeaponOf(_suspect);
            if (w == null || !w.IsAttacking)
                return false;

            var toMe = (Vector2)transform.position - (Vector2)_suspect.transform.position;
            // A dot product above 0.6 means the suspect faces within about 53° of this body.
            return _suspect.AimTarget == this || (toMe.sqrMagnitude > 0.0001f
                && Vector2.Dot(_suspect.FacingVector, toMe.normalized) > 0.6f);
        }

        /// <summary>Whether a man has a bare weapon in his hand - wielded,
        /// a weapon, and not sheathed.</summary>
        static bool SteelOut(Character who)
        {
            var w = ProceduralWeapon.Wielded(who);
            return w != null && w.IsWeapon && !w.IsSheathed;
        }

        /// <summary>Whether a man has a weapon drawn: read from the presence
        /// list when he is on it, otherwise from his hand.</summary>
        static bool Drawn(Character who)
        {
            var at = Justice.PresenceOf(who);
            // A negative index means the person is not on the presence list.
            return at < 0 ? SteelOut(who) : Justice.Present()[at].drawn;
        }

        /// <summary>
        /// Whether what the guard has asked of this man is what this man is
        /// actually doing, answered per charge.
        /// </summary>
        bool Complying(bool sees, float distance, bool drawn)
        {
            var at = (Vector2)_suspect.transform.position;

            // Under escort, complying is being taken far enough away.
            if (_escortRadius > 0f)
                return (at - _escortFrom).sqrMagnitude > _escortRadius * _escortRadius;

            switch (_case.Charge)
            {
                case Offence.Trespass:
                case Offence.Restricted:
                    // Out of the area, or allowed in it.
                    if (_caseArea != null)
                        return !_caseArea.Inside(at)
                            || !_caseArea.ClosedTo(_suspect, Justice.Hour)
                            || (!_caseArea.restricted
                                && Justice.IsGuest(_suspect, _caseArea));
                    // A yard, when that is what there is instead of an area.
                    return _caseYard == null || !_caseYard.Holds(at)
                        || Justice.IsGuest(_suspect, _caseYard);

                case Offence.Curfew:
                    // Out while the curfew holds, and not at a place of their
                    // own: complying only once gone from sight.
                    if (Curfew.InForce(at, Justice.Hour)
                        && !PrivateArea.Theirs(_suspect, at))
                    {
                        var home = PrivateArea.At(at);
                        // Having no place here, or a place that is closed to them, leaves only
                        // going out of sight and past 6 units as complying.
                        if (home == null || home.ClosedTo(_suspect, Justice.Hour))
                            return !sees && distance > 6f;
                    }
                    return true;

                case Offence.SteelDrawn:
                case Offence.Brawl:
                    return !drawn;

                case Offence.RecklessShot:
                    return true;

                // Any charge not listed is never complied with by behaviour, and is settled by the
                // case's own rules.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Put a judged turn into the world.
        ///
        /// `was` is the rung as of the START of the pass, so an act can
        /// still tell what it is leaving.
        /// </summary>
        void Act(CaseTurn turn, Rung was, in Conduct c, float now)
        {
            switch (turn)
            {
                case CaseTurn.Stepped:
                    Stepped();
                    break;

                case CaseTurn.Resolved:
                    if (was >= Rung.Warn && _case.Charge != Offence.RecklessShot)
                        Speak("comply", false);
                    // Stays on edge for ten seconds afterwards.
                    _edgyUntil = Mathf.Max(_edgyUntil, now + 10f);
                    Close();
                    break;

                case CaseTurn.Taken:
                    Taken();
                    break;

                case CaseTurn.CallForHelp:
                    // The suspect and charge are kept in locals before Close is called below.
                    var forWho = _suspect;
                    var what = _case.Charge;
                    Speak("call_guard");
                    Justice.CallGuard(forWho, what, _suspectAt, this);
                    Justice.Step(this, forWho, what, _case.Rung);
                    if (c.Struck)
                    {
                        // Struck while calling for help: give up and flee.
                        Close();
                        Dread(forWho.transform.position);
                        React();
                    }
                    break;

                case CaseTurn.Fight:
                    var against = _suspect;
                    // Resisting an arrest or an escort without having struck
                    // is answered as resistance; otherwise as provocation.
                    var resisting = (was == Rung.Arrest || _escortRadius > 0f) && !c.Struck;
                    Speak(resisting ? "resist" : "provoked");
                    // Resisting is charged outright. A blow is charged only when no record is
                    // already marked as in the act, so the same fight is not charged twice.
                    if (resisting
                        || (c.Struck
                            && (Justice.Find(against) is not LawRecord took
                                || !took.InTheAct(now, Justice.Tuning))))
                        Justice.Charge(against, Offence.Resisting);
                    // Worse keeps the heavier of the two charges, so resisting never lowers a
                    // case.
                    _case.Charge = Offences.Worse(_case.Charge, Offence.Resisting);
                    Justice.Step(this, against, _case.Charge, Rung.Attack);
                    Attack(against);
                    break;

                case CaseTurn.Escaped:
                    // A lost suspect is said to be lost, charged with
                    // resisting, and searched for where last seen.
                    var fled = _suspect;
                    Speak("lost_sight", false);
                    Justice.Charge(fled, Offence.Resisting);
                    // The last sighting is kept before Close, so the search starts from it.
                    var leftAt = _suspectAt;
                    Close();
                    LostThem(leftAt);
                    break;

                case CaseTurn.GaveUp:
                    if (was >= Rung.Threaten)
                        Speak("on_edge", false);
                    // After a threat the edgy spell lasts edgyFor. After anything lower it lasts
                    // 10 s.
                    _edgyUntil = Mathf.Max(_edgyUntil, now + (was >= Rung.Threaten ? edgyFor : 10f));
                    Close();
                    // The same man is not taken up again for a while.
                    _caseAgainAt = now + PaviseFetch;
                    break;
            }
        }

        /// <summary>
        /// Say and do what this offence calls for at the rung just turned.
        /// </summary>
        void Stepped()
        {
            var against = _suspect;
            if (against == null) return;

            var rung = _case.Rung;
            var charge = _case.Charge;
            // The step is recorded with the law before any line is spoken.
            Justice.Step(this, against, charge, rung);

            switch (rung)
            {
                case Rung.Notice:
                    Suspect(against.transform.position);
                    // A guard who already knows this man is wanted says so at
                    // once.
                    if (_case.Lawman && KnowsWanted(against))
                        if (!(Bloody(against) && Speak("spot_wanted"))
                            && !Speak("spot_owing"))
                            Speak("arrest");
                    break;

                case Rung.Warn:
                    WarnedOnce(against);
                    // The friendly-fire line is a fallback, used only for a brawl whose warning
                    // line was not spoken.
                    if (!Speak(WarnedWith(charge))
                        && charge == Offence.Brawl)
                        Speak("friendly_fire");
                    PointTheWay();
                    break;

                case Rung.Order:
                    WarnedOnce(against); // and a warning a turn skips still earns a standing pardon
                    if (_escortRadius > 0f)
                        Speak("escort");
                    else if (Offences.OfPlace(charge))
                        Speak("order_leave");
                    else if (charge == Offence.SteelDrawn || charge == Offence.Brawl)
                    {
                        if (!Speak("order_sheathe"))
                            Speak("steel_drawn");
                    }
                    else
                        Speak(SaidOf(charge));
                    PointTheWay();
                    break;

                case Rung.Threaten:
                    // The charge has to exist before the case goes further.
                    if (!Offences.Done(charge) && !Offences.Violent(charge)
                        && _escortRadius <= 0f)
                        Justice.Charge(against, charge);
                    if (!Speak("last_warning"))
                        Speak("steel_drawn");
                    // Lets Approach draw the weapon again for this rung.
                    _drewForCase = false;
                    break;

                case Rung.Arrest:
                    // For lockpicking, a spoken lockpick line takes the place of the arrest line.
                    if (charge == Offence.Lockpicking && _case.Lawman && Speak("lockpick_seen"))
                        break;
                    Speak("arrest");
                    break;

                case Rung.Attack:
                    if (!_case.HandsOff && Target != against)
                    {
                        // The wanted line is used for a bloody man, and "provoked" is the fallback
                        // when that line is not spoken.
                        if (!(Bloody(against) && Speak("spot_wanted")))
                            Speak("provoked");
                        Attack(against);
                    }
                    break;
            }
        }

        /// <summary>
        /// Note the guard's warning once per confrontation and record it
        /// with the law.
        /// </summary>
        void WarnedOnce(Character who)
        {
            // An escort never adds to the warnings on record.
            if (!_case.Lawman || _case.Warned || _escortRadius > 0f)
                return;
            _case.Warned = true;
            Justice.Warned(who);
        }

        /// <summary>Whether a man is known for bloodshed: murder or assault,
        /// or resisting with a blow on record.</summary>
        static bool Bloody(Character who)
        {
            var known = Justice.KnownFor(who);
            // Resisting counts as bloody only when a blow is on record, meaning struckAt is not
            // negative infinity.
            if (known == Offence.Murder || known == Offence.Assault)
                return true;
            if (known == Offence.Resisting)
            {
                var rec = Justice.Find(who);
                if (rec != null)
                    return !float.IsNegativeInfinity(rec.struckAt);
            }
            return false;
        }

        /// <summary>
        /// The line the warning rung is spoken with, per charge.
        /// </summary>
        static string WarnedWith(Offence charge)
        {
            switch (charge)
            {
                case Offence.Trespass:
                case Offence.Restricted:
                    return "trespass";
                case Offence.Curfew:
                    return "curfew";
                case Offence.SteelDrawn:
                    return "steel_drawn";
                case Offence.RecklessShot:
                    return "reckless_shot";
                case Offence.Brawl:
                    return "brawl_warn";
                case Offence.Lockpicking:
                    return "lockpick_seen";
                case Offence.Theft:
                case Offence.Pickpocket:
                    return "theft_seen";
                default:
                    return "witness";
            }
        }

        /// <summary>
        /// Where the way out is, when there is one worth pointing at.
        /// </summary>
        void PointTheWay()
        {
            if (_hasWayOut)
                Body?.Signal(_wayOut, null);
        }

        /// <summary>
        /// The case has reached the point of taking the suspect: pass
        /// sentence and act on it.
        /// </summary>
        void Taken()
        {
            var against = _suspect;
            var was = _case.Charge;
            var now = Time.time;

            var sentence = Justice.PassSentence(against, this, was);
            switch (sentence)
            {
                case Sentence.Released:
                case Sentence.Fined:
                    Speak("fine_paid");
                    _edgyUntil = Mathf.Max(_edgyUntil, now + 10f);
                    Close();
                    break;

                case Sentence.Jailed:
                    Speak("arrest");
                    Close();
                    break;

                case Sentence.Refused:
                    // Refusing the sentence is resisting, and is fought.
                    Speak("provoked");
                    _case.Charge = Offence.Resisting;
                    _case.To(Rung.Attack, now, Justice.Tuning);
                    Justice.Step(this, against, _case.Charge, Rung.Attack);
                    Attack(against);
                    break;

                default:
                    // Nobody to take him to: lead him away instead, out past
                    // the escort radius on the side away from home.
                    var at = (Vector2)against.transform.position;
                    // The escort is measured from where the guard stands. The way out is set 4
                    // units past the escort radius, pointing away from home. If the suspect stands
                    // at home, it points away from the guard, and failing that, straight down.
                    _escortFrom = transform.position;
                    _escortRadius = PileReach;
                    var away = at - _home;
                    if (away.sqrMagnitude < 0.01f)
                        away = at - _escortFrom;
                    _wayOut = _escortFrom
                        + (away.sqrMagnitude > 0.01f ? away.normalized : Vector2.down) * (_escortRadius + 4f);
                    _hasWayOut = true;
                    _caseArea = null;
                    _caseYard = null;
                    // The escort replaces the case with trespass at the order rung, running for
                    // three order times.
                    _case = Confrontation.Begin(Offence.Trespass, Rung.Order, true, Factions.AreAllies(this, against), now, Justice.Tuning, false);
                    _case.Until = now + Justice.Tuning.orderTime * 3f;
                    // Because the escort radius is now set, this speaks the escort line and
                    // records no warning.
                    Stepped();
                    break;
            }
        }

        /// <summary>
        /// The standing look around for trouble: speaks a delayed line when it
        /// is due, then every so often checks who is present for trespass,
        /// curfew, gate strangers, drawn weapons and wanted men.
        /// </summary>
        void MindLaw()
        {
            var now = Time.time;
            // A queued line is dropped unspoken if the speaker is downed or asleep when it comes
            // due.
            if (_sayNext != null && now >= _sayNextAt)
            {
                var line = _sayNext;
                _sayNext = null;
                if (!Downed && !Asleep)
                    Speak(line);
            }

            if (now < _nextLawLook)
                return;
            // The random part staggers when brains look, so they do not all look on the same
            // frame.
            _nextLawLook = now + 0.35f + Random.value * FeetMoved;

            if (_suspect != null || _paused || IsScripted || Downed || Asleep || Target != null
                || Fighting || Frightened || Current == State.Care || Current == State.SeekWeapon
                || _senses == null)
                return;

            if (!AnyoneNear())
                return;

            var present = Justice.Present();
            var lawman = IsLawman;
            var me = (Vector2)transform.position;
            for (int i = 0; i < present.Count; i++)
            {
                var p = present[i];
                var who = p.who;
                if (who == null || who == this)
                    continue;

                var sqr = (p.at - me).sqrMagnitude;
                // This skips anyone beyond 14 units (196 is 14²) or not seen, and anyone this
                // faction already fights.
                if (sqr > 196f || !_senses.Sees(who) || Factions.StartsFightsWith(this, who))
                    continue;
                // The same man is left alone for a while after a case, unless
                // a guard knows him to be wanted.
                if (who == _lastCase && now < _caseAgainAt && !(lawman && KnowsWanted(who)))
                    continue;
                if (Talking(who))
                    continue;

                // MindRumour can open a case or a fight, and the scan stops if it does.
                MindRumour(who, p.at);
                if (_suspect != null || Target != null)
                    return;

                if (lawman && KnowsWanted(who))
                {
                    var known = Justice.KnownFor(who);
                    // Someone known as wanted with no recorded offence is treated as a thief.
                    if (known == default(Offence))
                        known = Offence.Theft;
                    var opening = Justice.Opening(who, known, true);
                    // A man known for murder is met at the attack rung. Anyone else is capped at
                    // threaten.
                    Confront(who, known, Bloody(known) ? Rung.Attack : opening > Rung.Threaten ? Rung.Threaten : opening, true);
                    return;
                }

                var guest = (p.area != null && Justice.IsGuest(who, p.area))
                    || (p.yard != null && Justice.IsGuest(who, p.yard));
                var mine = p.area != null && p.closed && p.area.Owns(this) && !guest;
                var guarded = lawman && p.area != null && p.closed
                    && (p.area.restricted || (p.area.factions.Contains(faction) && !guest));
                var myYard = p.area == null && p.yard != null && !guest && p.yard.Holds(Home);
                var record = Justice.Find(who);
                var warnedOff = lawman && p.area != null && p.closed && !guest && record != null
                    && KnowsRecord(who)
                    && record.WarningsNow(now, Justice.Tuning) >= Justice.Tuning.warningsToOrder;
                // Area cases are opened within 11 units (121 is 11²), curfew within 10, and drawn
                // weapons within 7.
                if ((mine || guarded || myYard || warnedOff) && sqr < 121f)
                {
                    Confront(who, p.area != null && p.area.restricted ? Offence.Restricted : Offence.Trespass, Rung.None, true);
                    return;
                }

                if (lawman && p.curfew && sqr < 100f)
                {
                    Confront(who, Offence.Curfew, Rung.None, true);
                    return;
                }

                if (lawman && sqr < 121f && GateWarden.Stranger(who, p.at, out var gate)
                    && GateWarden.Watches(this, gate)
                    && Confront(who, Offence.Restricted, Rung.Attack, true))
                {
                    _castleCase = gate;
                    return;
                }

                var armed = p.drawn && (!Arms.Rule || Arms.IsWar(p.weapon));
                var inBailey = GateWarden.InBailey(p.at, out var bailey);
                var belongs = inBailey && GateWarden.Belongs(who, bailey);
                // The weapon must have been out for more than 1.5 s, and a suspect already
                // threatened is left alone.
                if (lawman && armed && !belongs && !p.threatened && now - p.drawnSince > 1.5f && sqr < 49f)
                {
                    // Out of town and the bailey, only near the guard's home.
                    if (!p.inTown && !inBailey && (me - _home).sqrMagnitude >= 400f)
                        continue;
                    Confront(who, Offence.SteelDrawn, Rung.None, true);
                    return;
                }
            }
        }

        /// <summary>Whether anybody subject to the law is within fifteen
        /// units.</summary>
        bool AnyoneNear()
        {
            var me = (Vector2)transform.position;
            var subjects = Justice.Subjects();
            for (int i = 0; i < subjects.Count; i++)
            {
                var who = subjects[i];
                // 225 is 15², compared squared.
                if (who != null && who != this
                    && ((Vector2)who.transform.position - me).sqrMagnitude < 225f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Records the facts of a blow being dealt this frame, so the hit can
        /// read the verdict on it.
        /// </summary>
        public static void Weigh(Character victim, Character attacker, float damage)
        {
            // The frame is reset first, so a rejected blow leaves no stale verdict for Weighed to
            // return.
            _weighedFrame = -1;
            if (victim == null || attacker == null || victim == attacker || !victim.IsAlive)
                return;

            _weighedFacts = Facts(victim, attacker, true, damage, null);
            _weighedOn = victim;
            _weighedBy = attacker;
            _weighedFrame = Time.frameCount;
        }

        /// <summary>
        /// The verdict on a blow weighed this frame between these two, if
        /// there is one.
        /// </summary>
        public static bool Weighed(Character victim, Character attacker, out BlowVerdict verdict)
        {
            // A verdict is given only for the same pair on the same frame. In every other case the
            // verdict is Legacy and the result is false.
            var fresh = _weighedFrame == Time.frameCount && _weighedOn == victim
                && _weighedBy == attacker && victim != null;
            verdict = fresh ? Blows.Judge(in _weighedFacts, Justice.Tuning) : BlowVerdict.Legacy;
            return fresh;
        }

        static NpcBrain BrainOf(Character who)
        {
            // A direct cast is tried first. If it fails, the brain is looked up as a component.
            var brain = who as NpcBrain;
            if (brain == null && who != null)
                who.TryGetComponent(out brain);
            return brain;
        }
    }
}
