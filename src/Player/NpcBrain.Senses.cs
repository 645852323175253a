/*
 * Drives an NPC's senses and its reactions to them: noises heard, shots landing nearby, calls from
 * allies, blades being drawn, and choosing, keeping or changing whom it fights. Hear and ShotAt
 * react at once, but ally calls are queued as timed notices that AcquireTarget drains first on
 * each pass, before it checks, keeps or drops Target. Many reactions share _idleFacing,
 * _lookingUntil and _edgyUntil, and record a last known spot in _memory, which later steers
 * investigating and searching. The second half keeps peaceful NPCs out of private areas and
 * compares weapon reach, letting a shorter-armed fighter rush into the foe's dead zone.
 */
using System.Collections.Generic;
using Core;
using static Core.Enums;
using UnityEngine;

namespace Player
{
    public partial class NpcBrain
    {
        //  ─── Evaluating things heard or seen, noises or other people ───────────

        /// <summary>
        /// A noise of <paramref name="strength"/> went up at <paramref name="at"/>. How much of it actually
        /// reached this one depends on how well it hears, and someone asleep hears a lot less of it.
        /// </summary>
        public void Hear(Vector2 at, NoiseKind kind, Character source, float strength)
        {
            // A Hearing of zero or less returns here, which also keeps the division on the next
            // line from dividing by zero.
            if (_paused || Downed || Hearing <= 0f || Net.Authority.IsPuppet(this)) return;

            // Hearing rescales what is left below full strength: at Hearing 0.5 a 0.8 noise
            // becomes 1 - 0.2/0.5 = 0.6, and at Hearing 2 it becomes 0.9, while a full-strength
            // 1.0 stays 1.0.
            strength = Mathf.Clamp01(1f - (1f - strength) / Hearing);
            // A sleeper loses everything up to 0.45 and the rest is stretched back over 0 to 1, so
            // 0.6 becomes about 0.27 and 1.0 stays 1.0.
            if (Asleep) strength = Mathf.Clamp01((strength - 0.45f) / 0.55f);
            if (strength <= 0f) return;
            // Heard its sound, knows whose it was.
            if (source != null) HeardLast = source;

            // inAnger needs a living source this one is able to harm; a null source makes every
            // sourced reaction below fall away.
            bool inAnger = (source != null && source.IsAlive && Core.Factions.CanHarm(this, source));
            // A lawful subject seen plainly and not in a quarrel makes no real noise, so steps and
            // voices from them draw at most a glance.
            bool actual = inAnger && (!Law.Justice.IsSubject(source) || !Sees(source) || Quarrel(source));

            // Bullets passing and hits landing are handled apart: from a foe they go to ShotAt,
            // otherwise only an Impact turns the head, and never during a fight or a fright.
            if (kind == NoiseKind.Whizz || kind == NoiseKind.Impact)
            {
                if (inAnger)
                {
                    ShotAt(at, source);
                    return;
                }

                if (kind == NoiseKind.Impact && !Fighting && !Frightened)
                    LookToward((at - (Vector2)transform.position).normalized);
                return;
            }

            // A call for help from an ally.
            if (kind == NoiseKind.Shout)
            {
                // The call is queued rather than acted on, carrying the caller's own target and
                // how badly the caller rates it, which Called later halves into Witness.
                if (source is NpcBrain caller && caller != this && Core.Factions.AreAllies(this, caller))
                    QueueNotice(NoticeKind.Called, at, caller.Target, caller.ReputationOf(caller.Target));
                return;
            }

            // Nobody's business once they're busy with their own affair.
            if (Fighting || Frightened || Current == State.SeekWeapon) return;

            // While caring for something, a noise other than a step only sets the facing to fall
            // back on, without pausing or turning.
            if (Current == State.Care)
            {
                if (kind != NoiseKind.Step) _idleFacing = (at - (Vector2)transform.position).normalized;
                return;
            }

            bool minor = kind == NoiseKind.Step || kind == NoiseKind.Voice || kind == NoiseKind.Music;
            // Steps, voices and music are throttled, but the next line restarts the wait after any
            // noise that gets this far, so a loud noise also mutes minor ones for hearingAttention
            // seconds.
            if (minor && Time.time < _nextHeard) return;
            _nextHeard = Time.time + hearingAttention;

            Vector2 toward = at - (Vector2)transform.position;
            // A noise right on top of them has no usable direction, so the current idle facing is
            // kept.
            Vector2 dir = toward.sqrMagnitude > 0.0001f ? toward.normalized : _idleFacing;

            switch (kind)
            {
                case NoiseKind.Step:
                    // A step needs a real source and 0.35 strength to turn the head; going to look
                    // needs over 0.7, or over 0.4 when edgy, and a soldier, a brave one or an edgy
                    // one.
                    if (!actual || strength < 0.35f) return;
                    LookToward(dir);
                    if (strength > (Edgy ? 0.4f : 0.7f)
                        && (faction == Faction.Soldier || Courage >= suspicionCourage || Edgy))
                        EnterInvestigate(at, true);
                    return;

                case NoiseKind.Voice:
                    // Voices turn the head even from harmless speakers; only a real source strong
                    // enough leads to investigating.
                    if (strength < QuarterAbove) return;
                    LookToward(dir);
                    if (actual && strength > (Edgy ? 0.35f : 0.6f)
                        && (faction == Faction.Soldier || Courage >= suspicionCourage || Edgy))
                        EnterInvestigate(at, true);
                    return;

                case NoiseKind.Music:
                    // Someone putting on a show - he stops a while to listen.
                    if (strength < 0.25f) return;
                    LookToward(dir);
                    // Setting _lookingUntil after LookToward replaces its 2 to 4 second glance
                    // with the 5 to 8 second listen, and an idle, unbusy NPC stretches its idle
                    // timer to match.
                    float listen = Random.Range(5f, 8f);
                    _lookingUntil = Time.time + listen;
                    if (Current == State.Idle && !OnErrand && !_goingBack) _timer = Mathf.Max(_timer, listen);
                    return;

                case NoiseKind.Work:
                    // Work noise has fixed thresholds: being edgy does not lower them as it does
                    // for steps and voices.
                    if (strength < 0.3f) return;
                    LookToward(dir);
                    if (actual && strength > 0.65f
                        && (faction == Faction.Soldier || Courage >= suspicionCourage))
                        EnterInvestigate(at, true);
                    return;

                default:
                    // Everything else falls here, with screams, deaths and pain counted as cries
                    // and clashes judged on their own.
                    bool cry = kind == NoiseKind.Scream || kind == NoiseKind.Death || kind == NoiseKind.Pain;
                    if (Courage < panicCourage)
                    {
                        // && binds before ||, so this is a cry over 0.25 or a clash over 0.45; the
                        // timid then dread the spot and react instead of looking.
                        if (cry && strength > 0.25f || kind == NoiseKind.Clash && strength > 0.45f)
                        {
                            Dread(at);
                            React();
                            return;
                        }
                    }

                    // Those willing to look get edgy for half the usual time; cries pass false to
                    // EnterInvestigate, other loud noises pass true.
                    if (faction == Faction.Soldier || Courage >= suspicionCourage || (inAnger && WillFight))
                    {
                        _edgyUntil = Mathf.Max(_edgyUntil, Time.time + edgyFor * 0.5f);
                        EnterInvestigate(at, !cry);
                        return;
                    }

                    LookToward(dir);
                    return;
            }
        }

        /// <summary>
        /// Something flew past or struck close by. If the shooter is in sight it's a fight; otherwise
        /// they guess roughly where it came from and go looking, or run.
        /// </summary>
        private void ShotAt(Vector2 passedAt, Character shooter)
        {
            // A lawful subject who is not a fight-starter for them and not in a quarrel with them
            // is handled by ShotPast, not treated as an attack.
            if (Law.Justice.IsSubject(shooter) && !Core.Factions.StartsFightsWith(this, shooter) && !Quarrel(shooter))
            {
                ShotPast(passedAt, shooter);
                return;
            }

            Vector2 here = transform.position;
            // The guess follows the line from the impact back to the shooter, turned by up to a
            // few degrees and scaled by a random factor from 0.6 up to TakeFrom.
            Vector2 back = (Vector2)shooter.transform.position - passedAt;
            float length = back.magnitude;
            float spread = Random.Range(-1f, 1f) * Mathf.Lerp(PaviseFetch, 8f, _awareness);
            // With the impact at (0,0), the shooter at (10,0), no turn and a factor of 0.8, the
            // guess is (8,0); the spread grows toward 8 degrees as _awareness nears 1.
            Vector2 guess = passedAt + (Vector2)(Quaternion.Euler(0f, 0f, spread) * (Vector3)back.normalized) * length * Random.Range(0.6f, TakeFrom);
            _edgyUntil = Mathf.Max(_edgyUntil, Time.time + edgyFor);

            if (_senses != null && _senses.Sees(shooter))
            {
                // Seeing the shooter provokes them when they have no target, when they are not
                // fighting, or, 40% of the time, when the current target is neither the shooter
                // nor a shooter itself.
                if (Target == null || !Fighting || Target != shooter && !IsShooter(Target) && Random.value < 0.4f)
                {
                    // A shooter aiming at their current target does not pull them off it.
                    if (Target == null || !AimingAt(shooter, Target))
                    {
                        Provoke(shooter);
                        return;
                    }
                }
            }

            // Busy NPCs stop here, so nothing of the guess is remembered while they fight, flee or
            // seek a weapon.
            if (Fighting || Frightened || Current == State.SeekWeapon) return;

            _memory.Saw(guess, MemoryDuration);
            _sought = shooter;
            if (Courage < panicCourage)
            {
                Dread(guess);
                React();
                return;
            }

            EnterInvestigate(guess, false);
            // The facing is set after EnterInvestigate so it points at the guess whatever that
            // call did to it.
            _idleFacing = (guess - here).normalized;
        }

        private static bool AimingAt(Character archer, Character at)
        {
            // Both vectors must have length, so a shooter with no drawn aim or standing on the
            // target never counts as aiming.
            Vector2 aim = archer.AimPoint - archer.Drawn;
            Vector2 toThem = (Vector2)at.transform.position - (Vector2)archer.transform.position;
            return aim.sqrMagnitude > 0.0001f && toThem.sqrMagnitude > 0.0001f && Vector2.Angle(aim, toThem) < RingFar;
        }

        private void LookToward(Vector2 direction)
        {
            _idleFacing = direction;
            _lookingUntil = Time.time + Random.Range(2f, 4f);
            // The look time is always recorded, but only idle, patrolling or investigating NPCs
            // actually turn; those on an errand or heading back turn without stopping.
            if (Current == State.Idle || Current == State.Patrol || Current == State.Investigate)
            {
                if (!OnErrand && !_goingBack) Pause();
                SetFacingOverride(direction);
            }
        }

        public void Provoke(Character attacker)
        {
            // Self, null and anyone they cannot harm are ignored, so no grudge or shout comes from
            // allies.
            if (attacker == null || attacker == this || !Core.Factions.CanHarm(this, attacker)) return;

            _blowAt = Time.time;
            // Target must be set before Shout, which does nothing without one.
            Target = attacker;
            HoldGrudge(attacker);
            Shout();
            React();
        }

        public void Alert(Character threat)
        {
            // Alert only fills an empty Target, and unlike Provoke it holds no grudge and raises
            // no shout.
            if (threat == null || Target != null || _paused || !Core.Factions.CanHarm(this, threat)) return;

            Target = threat;
            React();
        }

        private void Shout()
        {
            if (Target == null) return;
            // This one is the noise's source, so allies within shoutRange reach the Shout case in
            // Hear and queue a Called notice.
            Noise.Make(transform.position, shoutRange, NoiseKind.Shout, this);
        }

        public void CalledIn(Vector2 from, Character threat)
        {
            // Called with zero badness, so the threat is never passed to Witness.
            QueueNotice(NoticeKind.Called, from, threat, 0f);
        }

        private void QueueNotice(NoticeKind kind, Vector2 at, Character about, float bad)
        {
            // Once more than eight notices wait, new ones are dropped.
            if (_notices.Count > 8) return;

            _notices.Add(new Notice
            {
                due = Time.time + Random.Range(QuarterAbove, 0.6f) * (Asleep ? 2.5f : 1f),
                kind = kind,
                at = at,
                about = about,
                bad = bad
            });
        }

        private void TakeInNotices()
        {
            // Walking backward lets RemoveAt take out due notices without skipping the next one.
            for (int i = _notices.Count - 1; i >= 0; i--)
            {
                Notice notice = _notices[i];
                if (Time.time < notice.due) continue;

                _notices.RemoveAt(i);
                // A sleeper's due notice only wakes it; the notice is already removed and its
                // content is lost.
                if (Asleep)
                {
                    LeaveSpot(true);
                    continue;
                }

                switch (notice.kind)
                {
                    case NoticeKind.Called:
                        Called(notice);
                        break;
                    case NoticeKind.Search:
                        // Search notices only take effect while they are free of fights, fright,
                        // caring and weapon seeking.
                        if (!Fighting && !Frightened && Current != State.Care && Current != State.SeekWeapon)
                            JoinSearch(notice.at);
                        break;
                }
            }
        }

        private void Called(Notice notice)
        {
            _edgyUntil = Mathf.Max(_edgyUntil, Time.time + edgyFor);

            // Calls about a lawful subject who is no fight-starter for them go to CalledAbout
            // instead.
            if (notice.about != null && Law.Justice.IsSubject(notice.about) && !Core.Factions.StartsFightsWith(this, notice.about))
            {
                CalledAbout(notice);
                return;
            }

            if (notice.about != null && notice.bad > 0f) Witness(notice.about, notice.bad * 0.5f);

            // They take the named threat straight on only when it is alive, they have no target,
            // can see and harm it, and LetsBe does not hold.
            if (notice.about != null && notice.about.IsAlive && Target == null && _senses != null && _senses.Sees(notice.about)
                && Core.Factions.CanHarm(this, notice.about) && !LetsBe(notice.about))
            {
                Target = notice.about;
                React();
                return;
            }

            if (Fighting || Frightened || Current == State.SeekWeapon || Current == State.Care) return;

            // Timid non-soldiers only glance toward the call.
            if (Courage < panicCourage && faction != Faction.Soldier)
            {
                LookToward((notice.at - (Vector2)transform.position).normalized);
                return;
            }

            _memory.Saw(notice.at, MemoryDuration);
            _lostHeading = Vector2.zero;
            // At least two search rounds are promised, and the cleared heading keeps a stale
            // direction out of the search.
            _searchLeft = Mathf.Max(_searchLeft, 2);
            EnterInvestigate(notice.at, true);
        }

        //  ─── Choosing whom to fight ───────────

        public Character Sought
        {
            get
            {
                // A grudge wins even when memory has gone cold; otherwise the last sought one
                // counts only while memory is warm and it lives.
                if (Grudging) return _grudge;
                if (!_memory.Warm || _sought == null || !_sought.IsAlive) return null;
                return _sought;
            }
        }

        private void AcquireTarget()
        {
            // Notices go first so an ally's call can set Target before the checks below keep or
            // drop it.
            TakeInNotices();

            Character before = Target;
            if (Target != null && !Target.IsAlive)
            {
                Target = null;
                // Dropping a dead target asks the senses to look again at once.
                if (_senses != null) _senses.LookNow();
            }

            if (_senses != null)
            {
                // A target beyond sense range is dropped unless they were Sent after it.
                if (Target != null && !_senses.StillInRange(Target) && !Sent) Target = null;
                NpcMinds.Whom(this);
            }

            if (Target != null)
            {
                // Last known position is refreshed only while the target is seen or they were
                // Sent, and a grudge keeps it for GrudgeTime instead of MemoryDuration.
                if (_senses == null || _senses.Sees(Target) || Sent)
                {
                    _memory.Saw((Vector2)Target.transform.position, Grudging ? GrudgeTime : MemoryDuration);
                    _lostHeading = SeenVelocity;
                }

                // A new target gets a full React; keeping the same one only needs Decide.
                if (Target != before)
                {
                    React();
                    return;
                }

                Decide(false);
                return;
            }

            if (before != null)
            {
                // These record when and how the target was lost; AfterItAll reads them within a
                // second to decide whether to chase the trail.
                _lostAt = Time.time;
                _lostDead = !before.IsAlive;
                _lostFighting = Fighting;
                _sought = before;
                if (Frightened || Current == State.SeekWeapon)
                    Dread(_memory.HasTrail ? _memory.LastKnown : (Vector2)before.transform.position);
                React();
                return;
            }

            // Only with no target now and none before does memory fade.
            _memory.Fade(MindDelta);
        }

        private void MindDrawnSteel(Character near)
        {
            // Checks run at most every half second and not while fighting, frightened or caring.
            if (near == null || !near.IsAlive || Time.time < _nextSteelLook || Fighting || Frightened || Current == State.Care) return;
            _nextSteelLook = Time.time + 0.5f;

            ProceduralWeapon weapon = WeaponOf(near);
            if (weapon == null || !weapon.IsWeapon || weapon.IsSheathed) return;

            float dist = Vector2.Distance(near.transform.position, transform.position);

            // A fight-starter drawing steel within 7 units becomes the target outright.
            if (Core.Factions.StartsFightsWith(near, this) && dist < 7f)
            {
                Target = near;
                return;
            }

            if (dist < 2.5f) LookToward(((Vector2)near.transform.position - (Vector2)transform.position).normalized);

            // Lawful subjects within SidearmAt get a spoken remark, no sooner than PaviseFetch
            // seconds after the last.
            if (dist < SidearmAt && Time.time >= _nextSteelWord && Law.Justice.IsSubject(near))
            {
                _nextSteelWord = Time.time + PaviseFetch;
                Speak("steel_drawn", false);
            }
        }

        private Character AttackerInSight()
        {
            Character nearest = null;
            // Only fighters closer than 6 units count; without senses nobody qualifies and null is
            // returned.
            float best = 6f;
            foreach (NpcBrain other in NpcSquad.After(this))
            {
                if (!other.IsFighting || !Core.Factions.CanHarm(this, other) || _senses == null || !_senses.Sees(other)) continue;

                float dist = Vector2.Distance(other.transform.position, transform.position);
                if (dist < best)
                {
                    best = dist;
                    nearest = other;
                }
            }
            return nearest;
        }

        private void Reconsider()
        {
            // While little of the line rests on them and they are wading in, they look every 0.6
            // seconds for the quickest kill and skip the slower retarget below.
            if (Time.time >= _nextQuickLook && LineWeight < 0.3f && WadingIn > 0.3f)
            {
                _nextQuickLook = Time.time + 0.6f;
                Character quickest = QuickestKill();
                if (quickest != null && quickest != Target) Target = quickest;
                return;
            }

            if (Time.time < _nextRetarget || _senses == null || retargetAdvantage <= 1f
                || (Band != null && Band.Assigned(this) != null) || LineWeight >= 0.3f) return;
            _nextRetarget = Time.time + Mathf.Max(0.1f, retargetInterval);

            Character cover = CoverToTakeFirst();
            // An enemy covering someone is taken first when they quarrel with it and their band
            // allows it.
            if (cover != null && Quarrel(cover) && BandLets(cover))
            {
                Target = cover;
                return;
            }

            Character threat = _senses.Threat;
            if (threat == null || threat == Target || !threat.IsAlive || !Quarrel(threat) || !BandLets(threat)) return;

            Vector2 here = transform.position;
            float current = Vector2.Distance(here, Target.transform.position);
            // The threat must be closer by the advantage factor: with 1.5 and the target at 6, a
            // threat at 3 gives 4.5 and wins, one at 4.5 gives 6.75 and does not.
            if (Vector2.Distance(here, threat.transform.position) * retargetAdvantage < current) Target = threat;
        }

        private bool WorthReactingTo(Character other)
        {
            if (other == null) return false;
            // Someone downed reacts only to quarrels; otherwise the other must be known violent
            // and not merely heard of.
            if (Downed) return Quarrel(other);
            return KnownViolent(other) && !OnlyHeardOf(other);
        }

        private void AfterItAll()
        {
            // Under any band order other than a rout, they just stop and await the band.
            if (Band != null && Band.OrderFor(this) != NpcBand.Order.Rout)
            {
                if (Current != State.Idle) Pause();
                return;
            }

            bool justLost = Time.time - _lostAt < 1f;
            if (justLost && !_lostDead && _memory.Warm && (WillSearch || _lostFighting))
            {
                // The search point leads the last sighting along the lost heading, clamped to 5
                // and scaled by 1.2: a heading of (10,0) puts it 6 units ahead.
                Vector2 ahead = _memory.LastKnown + Vector2.ClampMagnitude(_lostHeading, 5f) * 1.2f;
                Vector2 onMesh;
                // The point is snapped to the nav mesh within 1 unit, or falls back to the last
                // known spot.
                Vector2 spot = Core.NavPath.TryPlaceOnMesh(ahead, out onMesh, 1f) ? onMesh : _memory.LastKnown;
                LostThem(spot);
                return;
            }

            // A fresh loss or a recent dread keeps them edgy even without a search.
            if (justLost || Time.time - _dreadSince < fleeDuration + 3f)
                _edgyUntil = Mathf.Max(_edgyUntil, Time.time + edgyFor);

            if (Current == State.Idle || Current == State.Patrol || Current == State.Investigate) return;
            Pause();
        }

        private bool WillSearch
        {
            get { return Grudging || faction == Faction.Soldier || Courage >= suspicionCourage; }
        }

        //  ─── Keeping out of private places ───────────

        public bool KeepsOut
        {
            // Only peaceful NPCs with no target, not fighting, frightened or scripted respect
            // private areas.
            get { return !meansHarm && Target == null && !Fighting && !Frightened && !IsScripted; }
        }

        private void MindKeys()
        {
            if (!KeepsOut)
            {
                // Clearing the steering keys lets NPCs that do not keep out move anywhere.
                _steering.Keys = null;
                return;
            }

            if (Time.time >= _keysAt)
            {
                // Keys are refreshed every 2 to 2.5 seconds, the jitter keeping NPCs from
                // refreshing together.
                _keysAt = Time.time + 2f + Random.value * 0.5f;
                Environment.PrivateArea.KeysOf(this, _keys);
            }
            _steering.Keys = _keys;
        }

        public bool MayGo(Vector2 at)
        {
            return !KeepsOut || Environment.PrivateArea.Free(this, at);
        }

        private Vector2 WanderSpot()
        {
            // Six random tries within wanderRadius of home; if all fall in private places they
            // stay home.
            for (int i = 0; i < 6; i++)
            {
                Vector2 spot = _home + Random.insideUnitCircle * wanderRadius;
                if (MayGo(spot)) return spot;
            }
            return _home;
        }

        private Vector2 Politely(Vector2 spot)
        {
            // Soldiers go anywhere; others walk back from a forbidden spot toward themselves to
            // the first allowed point.
            if (faction == Faction.Soldier || MayGo(spot)) return spot;

            Vector2 here = transform.position;
            Vector2 back = here - spot;
            float length = back.magnitude;
            if (length < 0.01f) return spot;

            back /= length;
            // The forbidden spot is kept in _peekAt.
            _peekAt = spot;
            // In half-unit steps: a spot 3 away, forbidden up to 1.2 back, fails at 0.5 and 1.0
            // and stops at 1.5, then prefers 0.6 further if that is allowed too.
            for (float d = 0.5f; d < length; d += 0.5f)
            {
                Vector2 step = spot + back * d;
                if (!MayGo(step)) continue;
                return MayGo(step + back * 0.6f) ? step + back * 0.6f : step;
            }
            // With no allowed point between, they stay where they are.
            return here;
        }

        //  ─── Reach and the dead zone inside it ───────────

        private float TheirReach
        {
            get
            {
                if (Target == null) return 0f;

                // Their weapon is looked up again only for a new target or once a second.
                if (Target != _theirWeaponOf || Time.time >= _nextTheirLook)
                {
                    _theirWeaponOf = Target;
                    _nextTheirLook = Time.time + 1f;
                    CharacterInventory inventory = Target.GetComponentInChildren<CharacterInventory>();
                    _theirWeapon = inventory != null && inventory.CurrentWeaponHeld != null
                        ? inventory.CurrentWeaponHeld.Weapon
                        : ProceduralWeapon.Wielded(Target);
                }

                // A ranged, disabled or missing weapon counts as unarmed reach.
                if (_theirWeapon == null || !_theirWeapon.enabled || _theirWeapon.IsRanged) return unarmedRange;
                return _theirWeapon.Reach;
            }
        }

        private float MyReach
        {
            get { return Weapon != null ? Weapon.Reach : unarmedRange; }
        }

        private bool Outreaches
        {
            // Reach must differ by more than reachEdge: a reach of 2 against 1.2 with a reachEdge
            // of 0.5 outreaches by 0.8.
            get { return !Ranged && Target != null && MyReach - TheirReach > reachEdge; }
        }

        private bool Outreached
        {
            get { return !Ranged && Target != null && TheirReach - MyReach > reachEdge; }
        }

        private float InsideDistance
        {
            get
            {
                // Their radius and FeetMoved are added to the inner part of their own weapon's
                // reach; with no weapon only those two remain.
                return (Weapon != null ? Weapon.Reach * Weapon.InnerReach : 0f)
                    + (Target != null ? Target.Radius : 0f)
                    + FeetMoved;
            }
        }

        private float TheirReachEdge
        {
            // Their reach plus both bodies and 0.35.
            get { return TheirReach + (Target != null ? Target.Radius : 0f) + Radius + 0.35f; }
        }

        private bool KeepThemOut(float distance)
        {
            if (!Outreaches || distance >= InsideDistance) return false;

            // Whether to keep them out is rolled once a second, from 30% at skill 0 to certain at
            // skill 1.
            if (Time.time >= _nextKeepLook)
            {
                _nextKeepLook = Time.time + 1f;
                _keepsOut = Random.value < Mathf.Lerp(0.3f, 1f, skill);
            }
            if (!_keepsOut) return false;

            if (BackAway(chaseSpeed)) return true;
            // If they cannot back away, a shorter weapon is drawn and the caller goes on as usual.
            DrawShorter();
            return false;
        }

        private bool RushInside(float distance)
        {
            // They rush only when outreached, within the foe's reach edge but still beyond their
            // own attack distance.
            if (!Outreached || distance > TheirReachEdge || distance <= AttackDistance)
            {
                _rushingIn = false;
                return false;
            }

            if (this.Stamina != null && !this.Stamina.infinite)
            {
                // A rush stops below GirthWidth or when winded, and starts only at 0.45 stamina,
                // or 0.25 when GoingInShort, and not while getting breath; infinite stamina skips
                // this.
                if (this.Stamina.Winded || this.Stamina.Fraction < GirthWidth)
                    _rushingIn = false;
                else if (!_rushingIn && !GettingBreath && this.Stamina.Fraction >= (GoingInShort ? 0.25f : 0.45f))
                    _rushingIn = true;

                if (!_rushingIn) return false;
            }

            IsSprinting = true;
            MoveAlong((Vector2)Target.transform.position, chaseSpeed);
            return true;
        }

        private float TheirDeadEdge
        {
            get
            {
                // Reading TheirReach first refreshes the cached _theirWeapon used below.
                float reach = TheirReach;
                if (_theirWeapon == null || !_theirWeapon.enabled || _theirWeapon.IsRanged) return 0f;
                return reach * _theirWeapon.InnerReach + Radius + 0.05f;
            }
        }

        private float Closest
        {
            get { return Radius + (Target != null ? Target.Radius : 0f) + 0.1f; }
        }

        private bool DeadZoneDeep
        {
            // The dead zone must be at least 0.3 deeper than the closest they can stand to be
            // worth entering.
            get { return Target != null && TheirDeadEdge - Closest >= 0.3f; }
        }

        /// <summary>
        /// Which weapon lets them stand inside the foe's dead zone: -2 for the one in hand, a slot
        /// number for one carried, or -1 for none.
        /// </summary>
        private int FitsInside(out float stand)
        {
            stand = 0f;
            float edge = TheirDeadEdge;
            float body = Target.Radius;

            ProceduralWeapon held = Weapon;
            // The weapon in hand wins at once if it fits, without comparing the others.
            if (held != null && !held.IsRanged && Fits(held, out stand, edge, body)) return -2;
            if (_inventory == null) return -1;

            int best = -1;
            float bestWorth = 0f;
            // Slots 0 to 4 are tried; a weapon is chosen only with a Worth above zero, and stand
            // takes its standing distance.
            for (int slot = 0; slot < 5; slot++)
            {
                ProceduralWeapon weapon = WeaponIn(slot);
                if (weapon == null || weapon == held || weapon.IsRanged || _inventory.IsOut(_inventory.InSlot(slot))) continue;
                if (!Fits(weapon, out float reachStand, edge, body)) continue;

                float worth = Worth(weapon, reachStand);
                if (worth > bestWorth)
                {
                    bestWorth = worth;
                    best = slot;
                    stand = reachStand;
                }
            }
            return best;
        }

        private Character CoverOf(Character who)
        {
            if (who == null) return null;

            Vector2 at = who.transform.position;
            IReadOnlyList<Character> around = Around(at, 3f);
            for (int i = 0; i < around.Count; i++)
            {
                Character other = around[i];
                if (other == null || other == who || other == this || !other.IsAlive) continue;
                // Cover is someone they can harm whom the covered one cannot, armed and within 3
                // units; the first found is returned.
                if (!Core.Factions.CanHarm(this, other) || Core.Factions.CanHarm(who, other)) continue;
                if (Vector2.Distance(at, other.transform.position) > 3f || ProceduralWeapon.Wielded(other) == null) continue;
                return other;
            }
            return null;
        }

        private bool RushWorthIt(float distance)
        {
            // Ranged, downed or sparing fighters, a shallow dead zone or already being inside it
            // rule out a rush.
            if (Ranged || Target == null || Downed || Sparing || !DeadZoneDeep || distance <= TheirDeadEdge) return false;

            if (this.Stamina != null && !this.Stamina.infinite)
            {
                if (this.Stamina.Winded || this.Stamina.Fraction < 0.3f) return false;
            }

            if (Time.time >= _nextRushLook)
            {
                // Willingness is rolled every 1.5 seconds: no cover near the target, some weapon
                // that fits, and a chance rising with skill and scaled from 0.6 to 1.2 by Courage.
                _nextRushLook = Time.time + 1.5f;
                _rushWilling = CoverOf(Target) == null
                    && FitsInside(out _) != -1
                    && Random.value < Mathf.Lerp(FeetMoved, 0.95f, Mathf.Clamp01(skill)) * Mathf.Lerp(0.6f, 1.2f, Courage);
            }
            return _rushWilling;
        }

        private bool DeadZoneOpening(float distance)
        {
            if (!RushWorthIt(distance) || distance > TheirReachEdge + 2.5f)
            {
                // Falling out of range resets the waiting clock.
                _edgeSince = -1f;
                return false;
            }

            if (_edgeSince < 0f) _edgeSince = Time.time;
            // Patience runs from rushPatience.x at full Courage to rushPatience.y at none.
            bool waitedOut = Time.time - _edgeSince >= Mathf.Lerp(rushPatience.x, rushPatience.y, 1f - Courage);

            // While the foe winds up, a skilled fighter waits; an unskilled one waits only until
            // patience runs out.
            if (_theyWinding && (skill >= 0.4f || !waitedOut)) return false;
            if (waitedOut) return true;
            if (Time.time < _nextOpeningLook) return false;
            // Before patience runs out, openings are looked for every FeetMoved seconds.
            _nextOpeningLook = Time.time + FeetMoved;

            Vector2 them = Target.transform.position;
            Vector2 toMe = (Vector2)transform.position - them;
            Vector2 theirAim = Target.AimPoint - them;
            // An opening is a foe within 0.45 seconds after a swing, looking more than HueReach
            // degrees away, tired, or rolling; skill then sets the chance to take it.
            bool recovering = !_theySwinging && Time.time - _theirSwingEndAt < 0.45f;
            bool lookingAway = theirAim.sqrMagnitude > 0.01f && Vector2.Angle(theirAim, toMe) > HueReach;
            bool tired = Target.Stamina != null && Target.Stamina.Fraction < FeetMoved;
            return (recovering || lookingAway || tired || Target.IsRolling)
                && Random.value < Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(skill));
        }

        private void StartDeadRush()
        {
            int slot = FitsInside(out _rushStand);
            _rushUntil = Time.time + 2.5f;
            _hugUntil = Time.time + 3f;
            _edgeSince = -1f;

            Vector2 them = Target.transform.position;
            Vector2 toMe = (Vector2)transform.position - them;
            Vector2 theirAim = Target.AimPoint - them;
            // The sign of this cross product tells which side of the foe's aim they stand on, and
            // the rush curves toward that side.
            float cross = theirAim.x * toMe.y - theirAim.y * toMe.x;
            _rushSide = cross >= 0f ? 1f : -1f;

            // A fitting carried weapon is drawn with a chance rising with Practised, then kept for
            // 4 to 8 seconds.
            if (slot >= 0 && _inventory != null && !_inventory.HandsBusy && !Committed && Random.value < Mathf.Lerp(0.3f, 1f, Practised))
            {
                _inventory.DrawSlot(slot, false);
                _armedCheck = 0f;
                _keepShortUntil = Time.time + Mathf.Lerp(4f, 8f, Practised);
            }
        }

        private bool DeadZoneRush(float distance)
        {
            if (Time.time >= _rushUntil || Target == null) return false;

            // Reaching the standing distance ends the rush for good, not just this frame.
            if (distance <= _rushStand + 0.05f)
            {
                _rushUntil = float.NegativeInfinity;
                return false;
            }

            Vector2 them = Target.transform.position;
            Vector2 away = (Vector2)transform.position - them;
            Vector2 side = away.sqrMagnitude > 0.0001f ? away.normalized : Vector2.right;
            // The stand point lies _rushStand from the foe, turned 35 degrees toward the chosen
            // side.
            Vector2 stand = them + (Vector2)(Quaternion.Euler(0f, 0f, 35f * _rushSide) * (Vector3)side) * _rushStand;

            // A big shield holds guard and walks rather than sprinting in.
            if (Shield.Big(this))
            {
                IsSprinting = false;
                _guardUntil = Time.time + QuarterAbove;
            }
            else
            {
                IsSprinting = true;
            }

            MoveAlong(stand, chaseSpeed);
            return true;
        }

        private bool Hugging
        {
            get
            {
                if (Target == null || !DeadZoneDeep) return false;
                if (Time.time < _hugUntil) return true;

                // After the first window, someone who has hugged before and stays within 0.6 of
                // the dead edge may keep hugging for another second, more likely when Practised.
                if (_hugUntil > 0f && DistanceToTarget <= TheirDeadEdge + 0.6f && Random.value < Mathf.Lerp(0.4f, 1f, Practised))
                {
                    _hugUntil = Time.time + 1f;
                    return true;
                }
                return false;
            }
        }
    }
}
