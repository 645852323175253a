/*
 * Drives an NPC's weapon behaviour: walking to fetch a loose weapon, tending a gate, choosing
 * which hostile to engage, and running a firearm gunfight. Gunfight is called every frame while
 * shooting. It resets its state whenever it was not called on the previous frame, then hands
 * control to FromCover (against targets that shoot) or StandOff (against others). FromCover steps
 * a Move, Down, Out, Aim cycle through _gunStep and falls back to Skirmish when no cover is found.
 * GunAim writes AimPoint and ShootAt reads it through OnMark or OnLastSeen, so aiming must run
 * before shooting each frame.
 */
using MyBox;
using UnityEngine;
using Firearms;

namespace Player
{
    public partial class NpcBrain
    {
        /// <summary>
        /// Called once per seek tick, because it also updates the stall tracker: moving more than
        /// 0.3 units (0.09 squared) from _seekFrom restarts the 1.2 second no-progress timer. Fails
        /// on the _seekUntil deadline or a stall. When _steering.Answered gives a point and the
        /// item is closer than HuntReach, it also fails if that point lies more than 1.4 units from
        /// the item.
        /// </summary>
        bool FetchFailed(Vector2 spot, float away)
        {
            Vector2 here = transform.position;
            if ((here - _seekFrom).sqrMagnitude > 0.09f) { _seekFrom = here; _seekMovedAt = Time.time; }
            if (Time.time > _seekUntil || Time.time - _seekMovedAt > 1.2f) return true;
            if (_steering.Answered(out Vector2 last) && away < HuntReach)
                return (last - spot).sqrMagnitude > 1.4f * 1.4f;
            return false;
        }

        /// <summary>
        /// Marks the item through MarkNoWay before clearing it. The fallback order is: already
        /// armed or no target, then carrying a weapon, then another loose weapon, then flee.
        /// </summary>
        void GiveUpFetch()
        {
            MarkNoWay(_wanted);
            _wanted = null;
            _steering.Clear();
            _armedCheck = 0f;
            // With no target, React runs whatever WillFight says. Only an armed NPC facing a
            // target it won't fight flees here.
            if (IsArmed || Target == null) { if (WillFight || Target == null) React(); else EnterFlee(); return; }
            if (CarriesAWeapon) { EnterRetreat(); return; }
            var other = _senses != null ? _senses.LooseWeaponNow() : null;
            if (other != null) { EnterSeekWeapon(other); return; }
            EnterFlee();
        }

        /// <summary>
        /// Pickup is not confirmed on the tick it is tried; a later tick sees IsEquipped on the
        /// item and checks IsArmed.
        /// </summary>
        void TickSeekWeapon()
        {
            if (_wanted != null && _wanted.IsEquipped)
            {
                _armedCheck = 0f;
                // The item is equipped and the NPC is armed, so the fetch counts as done.
                if (IsArmed) { TookThrown(_wanted); _wanted = null; if (WillFight || Target == null) React(); else EnterFlee(); return; }
            }
            // Reached when the item was lost, or was equipped without arming this NPC, such as by
            // someone else. The code below reads _wanted, so EnterSeekWeapon must leave it set.
            if (_wanted == null || _wanted.IsEquipped)
            {
                if (IsArmed || Target == null) { _wanted = null; React(); return; }
                var loose = _senses != null ? _senses.LooseWeapon : null;
                if (loose == null) { _wanted = null; EnterFlee(); return; }
                EnterSeekWeapon(loose);
            }
            Vector2 spot = _wanted.transform.position;
            float away = Vector2.Distance(transform.position, spot);
            // FetchFailed is only evaluated beyond three arrival distances, so its stall timer is
            // not refreshed while close.
            bool stuck = away > arriveDistance * 3f && FetchFailed(spot, away);
            // A stall farther than TakeFrom is abandoned; a stall within TakeFrom falls through to
            // a pickup attempt from where the NPC stands.
            if (stuck && away > TakeFrom) { GiveUpFetch(); return; }
            if (away <= arriveDistance * 3f || stuck)
            {
                // Even in reach, pickups still failing 1.5 seconds after the deadline give up
                // rather than retry forever.
                if (Time.time > _seekUntil + 1.5f) { GiveUpFetch(); return; }
                MoveInput = Vector2.zero;
                if (_inventory != null) _inventory.PickUp(_wanted);
                else Equip(_wanted);
                _pickedUpAt = Time.time;
                _armedCheck = 0f;
                return;
            }
            IsSprinting = true;
            MoveAlong(spot, fleeSpeed);
            ClearFacingOverride();
            // Facing follows the run direction only while there is real movement, so a stop keeps
            // the last heading.
            if (MoveInput.sqrMagnitude > 0.0001f) _idleFacing = MoveInput.normalized;
        }

        /// <summary>
        /// The gate point is remembered so TendingGate and DoneTending can match it within 0.2
        /// units (0.04 squared).
        /// </summary>
        public void TendGate(Vector2 at)
        {
            _tendAt = at;
            Travel(at, 0.8f);
        }
        public bool TendingGate(Vector2 at) => _tendAt.HasValue && OnErrand && (_tendAt.Value - at).sqrMagnitude < 0.04f;
        public void DoneTending()
        {
            // Travel is cancelled only if the current errand still targets the gate point, so an
            // errand that replaced it keeps running.
            if (_tendAt.HasValue && _errand.HasValue && (_errand.Value - _tendAt.Value).sqrMagnitude < 0.04f)
                CancelTravel();
            _tendAt = null;
        }
        public bool SayAtGate(string situation) => Speak(situation, true);

        /// <summary>
        /// True means the NPC may leave this character alone. Targets, grudges, ordered foes and
        /// suspects never pass, and nobody passes unless the arms rule is in force. Under the rule,
        /// only those not carrying arms and not provoking pass.
        /// </summary>
        bool LetsPass(Character who)
        {
            if (who == null || who == Target || who == _grudge || who == _ordered) return false;
            if (who == _suspect || !Law.Arms.Rule) return false;
            return !Law.Arms.Carries(who) && !Provoking(who);
        }

        /// <summary>
        /// Provocation needs the NPC to see them: either their wielded weapon is mid-attack or the
        /// justice record says they struck within the last 6 seconds.
        /// </summary>
        bool Provoking(Character who)
        {
            if (!Sees(who)) return false;
            var weapon = ProceduralWeapon.Wielded(who);
            if (weapon != null && weapon.IsAttacking) return true;
            var record = Law.Justice.Find(who);
            return record != null && Time.time - record.struckAt < 6f;
        }

        /// <summary>
        /// If the sensed hostile fails the band or LetsBe checks the result is null with no scan.
        /// If it is let pass, the nearest visible character that factions say to fight and that is
        /// not let pass is taken instead. For example, an unarmed hostile under the arms rule is
        /// skipped for an armed one further off.
        /// </summary>
        Character HostileToTake()
        {
            Character hostile = _senses.Hostile;
            if (hostile == null || !hostile.IsAlive || !BandLets(hostile) || LetsBe(hostile)) return null;
            if (!LetsPass(hostile)) return hostile;

            Vector2 here = transform.position;
            Character nearest = null;
            float nearestSquared = float.MaxValue;
            foreach (var candidate in _senses.Visible)
            {
                if (candidate == null || candidate == hostile || !candidate.IsAlive) continue;
                if (!Core.Factions.StartsFightsWith(this, candidate)) continue;
                if (!BandLets(candidate) || LetsBe(candidate) || LetsPass(candidate)) continue;
                float squared = ((Vector2)candidate.transform.position - here).sqrMagnitude;
                if (squared < nearestSquared) { nearestSquared = squared; nearest = candidate; }
            }
            return nearest;
        }

        bool Scoped => _weapon is Firearm firearm && firearm.scoped;
        /// <summary>
        /// Scoped firearms use ScopeRange as the upper range; others use gunRange.
        /// </summary>
        float MostRange => Scoped ? ScopeRange : gunRange;

        /// <summary>
        /// Returns view extents used by callers as half-width and half-height. Without a camera it
        /// uses size 5.6 and a 16:9 aspect, giving about (9.96, 5.6), and it widens by ScopeReach
        /// when scoped.
        /// </summary>
        Vector2 PlayerView()
        {
            var mover = Camera.CameraMovement.Active;
            UnityEngine.Camera maths = mover != null ? mover.GetComponent<UnityEngine.Camera>() : null;
            float size = mover != null ? mover.BaseSize : 5.6f;
            float across = maths != null && maths.aspect > 0.1f ? maths.aspect : 16f / 9f;
            return new Vector2(size * across, size) * (Scoped ? ScopeReach : 1f);
        }
        /// <summary>
        /// Box test against the view shrunk by margin, combined with a circular MostRange limit;
        /// margin 0.92 on the default view accepts offsets up to about 9.16 by 5.15.
        /// </summary>
        bool InView(Vector2 offset, float margin)
        {
            Vector2 half = PlayerView() * margin;
            return Mathf.Abs(offset.x) <= half.x && Mathf.Abs(offset.y) <= half.y && offset.magnitude <= MostRange;
        }
        /// <summary>
        /// Distance from the centre to the view box edge along way, capped by MostRange. For way
        /// (1,1) on the default view: 9.96/0.707 ≈ 14.1 and 5.6/0.707 ≈ 7.9, so the reach is 7.9
        /// unless MostRange is smaller.
        /// </summary>
        float ViewReach(Vector2 way)
        {
            Vector2 half = PlayerView();
            float reach = MostRange;
            if (Mathf.Abs(way.x) > 0.0001f) reach = Mathf.Min(reach, half.x / Mathf.Abs(way.normalized.x));
            if (Mathf.Abs(way.y) > 0.0001f) reach = Mathf.Min(reach, half.y / Mathf.Abs(way.normalized.y));
            return reach;
        }
        /// <summary>
        /// Braver NPCs hold closer. Scoped, they keep 80% of the visible reach at Courage 0 down to
        /// 55% at 1. Otherwise they lerp from gunStandOff.y to gunStandOff.x and are capped at 80%
        /// of the visible reach.
        /// </summary>
        float WantedRange(Vector2 way)
        {
            float visible = ViewReach(way);
            if (Scoped) return visible * Mathf.Lerp(0.8f, 0.55f, Courage);
            return Mathf.Min(Mathf.Lerp(gunStandOff.y, gunStandOff.x, Courage), visible * 0.8f);
        }

        bool Gunfight(Firearm gun)
        {
            if (Target == null || gun.Burst) return false;
            // State lives only across consecutive frames; missing one frame restarts the cover
            // cycle with fresh wobble and last-seen position.
            if (_gunFrame < Time.frameCount - 1)
            {
                _gunStep = GunStep.Move; _gunHasCover = false; _nextGunLook = 0f; _gunPeeks = 0;
                _bursting = false; _suppressing = false; _lostLineAt = -1f;
                _wobble = Random.insideUnitCircle * GunShake;
                _lastSawAt = Target.transform.position;
            }
            // _gunFrame also lets CoverTaken on other NPCs see this one as actively holding its
            // cover.
            _gunFrame = Time.frameCount;
            _tacticsFrame = Time.frameCount;
            _behind = null;
            _toCover = _inCover = false;
            if (gun.IsSheathed && !gun.IsDrawn) gun.Draw(false);

            Vector2 here = transform.position;
            Vector2 them = SeenPosition;
            float distance = Vector2.Distance(here, them);
            bool line = NpcTactics.ArrowLine(here, standingHeight, Target.transform.position, Target.standingHeight);
            NoteIncoming();
            // A clear line to a target outside 92% of the view is treated as blocked unless the
            // NPC is under fire, so it does not open fire from off-screen unprovoked.
            if (line && !TakingFire && !InView(them - here, 0.92f)) line = false;
            if (line) { _lastSawAt = Target.transform.position; _lostLineAt = -1f; }
            else if (_lostLineAt < 0f) _lostLineAt = Time.time;

            if (IsShooter(Target)) FromCover(gun, here, them, distance, line);
            else StandOff(gun, distance, line);
            return true;
        }

        bool TakingFire => Time.time < _underFireUntil;

        /// <summary>
        /// Counts as incoming only when the target aims at this NPC and is firing: a firearm shot
        /// within QuarterAbove seconds, otherwise ShotReady. The pinned clock restarts only once
        /// fire stops and the under-fire window has lapsed.
        /// </summary>
        void NoteIncoming()
        {
            var weapon = WeaponOf(Target);
            if (weapon == null || !AimingAt(Target, this)) return;

            bool firing = weapon is Firearm lead
                ? Time.time - lead.LastShotAt < QuarterAbove
                : ShotReady(weapon);
            if (!firing) { if (!TakingFire) _pinnedSince = -1f; return; }

            if (_pinnedSince < 0f) _pinnedSince = Time.time;
            // Max keeps the longer window. Braver NPCs get a shorter one, from TakeFrom at Courage
            // 0 to 0.5 seconds at 1.
            _underFireUntil = Mathf.Max(_underFireUntil, Time.time + Mathf.Lerp(TakeFrom, 0.5f, Courage));
        }

        void FromCover(Firearm gun, Vector2 here, Vector2 them, float distance, bool line)
        {
            // Every 0.4 seconds cover is dropped if it no longer shelters, is under 3 units from
            // the target, or leaves 95% of the view.
            if (_gunHasCover && Time.time >= _nextCoverCheck)
            {
                _nextCoverCheck = Time.time + 0.4f;
                float got = Vector2.Distance(_gunCover, them);
                if (!NpcTactics.Sheltered(them, _gunCover, true) || got < 3f || !InView(_gunCover - them, 0.95f))
                { _gunHasCover = false; _nextGunLook = 0f; }
            }
            // Cover searches are throttled to one per 1.2 seconds; Relocate and the check above
            // zero the timer to force an immediate search.
            if (!_gunHasCover && Time.time >= _nextGunLook)
            {
                _nextGunLook = Time.time + 1.2f;
                _gunHasCover = FindGunCover(here, them, out _gunCover, out _gunPeek);
                if (_gunHasCover) _gunStep = GunStep.Move;
            }
            if (!_gunHasCover) { Skirmish(gun, distance, line); return; }

            float now = Time.time;
            switch (_gunStep)
            {
                case GunStep.Move:
                    if (Away(_gunCover) > 0.3f)
                    {
                        MoveAlong(_gunCover, chaseSpeed);
                        IsSprinting = TakingFire || Away(_gunCover) > 2.5f;
                        // Only practised shooters, not under fire and in range, fire while running
                        // to cover, and never with a muzzle loader.
                        bool lineForming = line && !TakingFire && Practised >= 0.6f && distance < RingFar && !gun.muzzleLoader;
                        GunAim(gun, distance, line, true);
                        if (lineForming) ShootAt(gun, distance, true);
                        else _bursting = false;
                    }
                    else Duck(Random.Range(0.3f, 0.8f));
                    break;

                case GunStep.Down:
                    _inCover = true;
                    if (Away(_gunCover) > FeetMoved) MoveAlong(_gunCover, chaseSpeed * 0.6f);
                    else MoveInput = Vector2.zero;
                    GunAim(gun, distance, false, false);
                    _bursting = false;
                    // Reload threshold: empty for a muzzle loader, otherwise below a third of the
                    // magazine with a floor of 1. A 30-round magazine reloads under 10 rounds, a
                    // 2-round magazine only when empty.
                    if ((gun.muzzleLoader ? !gun.Loaded : !gun.Loaded || gun.Rounds < Mathf.Max(1, gun.magazineSize / 3))
                        && !gun.Topped && !gun.IsReloading && !gun.BoltOwed)
                        SecondaryPressed = true;
                    if (gun.IsReloading || gun.BoltOwed || !gun.Loaded) break;

                    // Pressed means fire is arriving and the NPC has been pinned for less than 5
                    // seconds (Courage 0) down to 1.5 seconds (Courage 1).
                    bool pressed = TakingFire && now - _pinnedSince < Mathf.Lerp(5f, 1.5f, Courage);
                    // Suppression needs Courage above 0.25, an expired cooldown, and pinning that
                    // has lasted long enough; the next cooldown is randomised by 0.8 to 1.25.
                    if (pressed && Courage > 0.25f && now >= _nextSuppress
                        && now - _pinnedSince > Mathf.Lerp(FetchDetour, 0.4f, Courage))
                    {
                        _nextSuppress = now + Mathf.Lerp(SidearmAt, TakeFrom, Courage) * Random.Range(0.8f, 1.25f);
                        if (PeekSpot(_gunCover, them, out _gunPeek))
                        {
                            _suppressing = true;
                            _gunStep = GunStep.Out;
                            _gunStepAt = now;
                            break;
                        }
                    }
                    // While pressed and not suppressing, the NPC stays down past its timer.
                    if (now < _gunUntil || pressed) break;
                    // With no spot to shoot from, this cover is abandoned.
                    if (!PeekSpot(_gunCover, them, out _gunPeek)) { Relocate(); break; }
                    _gunStep = GunStep.Out; _gunStepAt = now;
                    break;

                case GunStep.Out:
                    GunAim(gun, distance, line, true);
                    // The NPC gives up reaching the peek spot after 1.2 seconds and aims from
                    // wherever it stands.
                    if (Away(_gunPeek) > QuarterAbove && now - _gunStepAt < 1.2f) MoveAlong(_gunPeek, chaseSpeed);
                    else
                    {
                        MoveInput = Vector2.zero;
                        _gunStep = GunStep.Aim; _gunStepAt = now;
                        // Suppressive peeks are shorter (0.6 to 1.3 seconds) than aimed ones (1.3
                        // to 2.8), both scaled by Courage and a random 0.8 to 1.2.
                        _gunUntil = now + (_suppressing ? Mathf.Lerp(0.6f, 1.3f, Courage) : Mathf.Lerp(1.3f, 2.8f, Courage)) * Random.Range(0.8f, 1.2f);
                        // Fresh wobble grows with distance beyond 8 units; at 16 units it is twice
                        // GunShake.
                        _wobble = Random.insideUnitCircle * GunShake * Mathf.Max(1f, distance / 8f);
                    }
                    break;

                case GunStep.Aim:
                    if (Away(_gunPeek) > 0.25f) MoveAlong(_gunPeek, chaseSpeed * 0.5f);
                    else MoveInput = Vector2.zero;
                    GunAim(gun, distance, line, false);
                    // While Fusing is true the peek is extended so the NPC does not duck mid-shot.
                    if (gun.Fusing) { _gunUntil = Mathf.Max(_gunUntil, now + QuarterAbove); break; }
                    if (!line)
                    {
                        if (_suppressing)
                        {
                            if (now - _gunStepAt > QuarterAbove) ShootAt(gun, distance, false, true);
                            if (!_bursting && (!gun.Loaded || now > _gunUntil)) Duck(Random.Range(0.5f, 1.1f));
                            break;
                        }
                        _bursting = false;
                        // Without suppression, the NPC ducks once the line has been lost for
                        // longer than 0.5 seconds up to TakeReach, scaled by Practised.
                        if (now - _lostLineAt > Mathf.Lerp(0.5f, TakeReach, Practised)) Duck(Random.Range(0.4f, 1f));
                        break;
                    }
                    // Reaction delay before firing drops from 0.7 seconds at skill 0 to 0.18 at
                    // skill 1.
                    if (now - _gunStepAt > Mathf.Lerp(0.7f, 0.18f, Mathf.Clamp01(skill))) ShootAt(gun, distance, false);
                    if (_bursting) break;
                    // Practised NPCs under fire duck early after 0.35 seconds instead of finishing
                    // the peek.
                    bool jumpy = TakingFire && !_suppressing && Practised >= 0.4f && now - _gunStepAt > 0.35f;
                    if ((!gun.Loaded || now > _gunUntil) || jumpy)
                        Duck(Random.Range(0.5f, 1.3f) * Mathf.Lerp(FetchDetour, 0.7f, Courage));
                    break;
            }
        }

        /// <summary>
        /// Only leaving Aim counts as a peek and flips _peekSide, so the next peek tries the other
        /// side first.
        /// </summary>
        void Duck(float forSeconds)
        {
            if (_gunStep == GunStep.Aim) { _gunPeeks++; _peekSide = -_peekSide; }
            _bursting = false;
            _suppressing = false;
            _gunStep = GunStep.Down;
            _gunUntil = Time.time + forSeconds;
            if (_gunPeeks >= _peeksBeforeMove) Relocate();
        }

        /// <summary>
        /// Keeping the old cover lets FindGunCover penalise spots near it. The peek allowance is 2
        /// to 4, since the integer Random.Range excludes 5.
        /// </summary>
        void Relocate()
        {
            _oldCover = _gunCover;
            _gunHasCover = false;
            _nextGunLook = 0f;
            _gunPeeks = 0;
            _peeksBeforeMove = Random.Range(2, 5);
        }

        /// <summary>
        /// Samples the standing spot plus three rings of 12 spokes (37 candidates) at a third, two
        /// thirds and all of gunCoverRadius; odd rings are rotated by half a spoke step. A
        /// candidate must snap to the mesh, lie at least SidearmAt from the target and inside 88%
        /// of the view, be sheltered, reachable, untaken and have a peek spot. Failure leaves both
        /// outputs at here.
        /// </summary>
        bool FindGunCover(Vector2 here, Vector2 them, out Vector2 cover, out Vector2 peek)
        {
            cover = here;
            peek = here;
            float bestCost = float.MaxValue;
            Core.NavGrid.Reach reach = Core.NavGrid.Spread(here, gunCoverRadius * FetchDetour, false);

            for (int ring = 0; ring <= 3; ring++)
            {
                int spokes = ring == 0 ? 1 : 12;
                float distance = gunCoverRadius * ring / 3f;
                for (int spoke = 0; spoke < spokes; spoke++)
                {
                    float angle = (spoke + ring * 0.5f) * GateSeek * Mathf.Deg2Rad;
                    Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    if (!Core.NavPath.TryPlaceOnMesh(here + direction * distance, out Vector2 spot, 0.4f)) continue;

                    float toHim = Vector2.Distance(spot, them);
                    if (toHim < SidearmAt || !InView(spot - them, 0.88f)) continue;
                    if (!NpcTactics.Sheltered(them, spot, true)) continue;

                    float walk = 0f;
                    // The centre spot skips the path check with a walk cost of zero.
                    if (ring > 0 && reach != null && !reach.To(spot, out walk)) continue;
                    if (CoverTaken(spot) || !PeekSpot(spot, them, out Vector2 doorway)) continue;

                    // Walking is weighted double under fire (1.2 against 0.6), plus 0.4 per unit
                    // off the wanted range; spots within 1.5 of the last cover add 6.
                    float cost = walk * (TakingFire ? 1.2f : 0.6f)
                               + Mathf.Abs(toHim - WantedRange(spot - them)) * 0.4f;
                    if (Vector2.Distance(spot, _oldCover) < 1.5f) cost += 6f;
                    if (cost < bestCost) { bestCost = cost; cover = spot; peek = doorway; }
                }
            }
            return bestCost < float.MaxValue;
        }

        /// <summary>
        /// Cover is taken by another living NpcBrain holding cover within 1.1 units whose gunfight
        /// ran within the last two frames.
        /// </summary>
        bool CoverTaken(Vector2 spot)
        {
            for (int i = 0; i < All.Count; i++)
                if (All[i] is NpcBrain other && other != this && other.IsAlive && other._gunHasCover
                    && other._gunFrame >= Time.frameCount - 2 && Vector2.Distance(other._gunCover, spot) < 1.1f)
                    return true;
            return false;
        }

        /// <summary>
        /// The peek spot is the cover itself if it already has a line. Otherwise it tries sideways
        /// offsets of 0.65, 1.0 and 1.35 units, each first on _peekSide, stepped FeetMoved toward
        /// the target. It must be walkable from the cover and have a line.
        /// </summary>
        bool PeekSpot(Vector2 cover, Vector2 them, out Vector2 peek)
        {
            peek = cover;
            // With no target the target height is taken as zero.
            float theirHeight = Target ? Target.standingHeight : 0f;
            if (NpcTactics.ArrowLine(cover, 0f, them, theirHeight)) return true;

            Vector2 sideways = them - cover;
            if (sideways.sqrMagnitude < 0.0001f) return false;
            sideways.Normalize();
            Vector2 across = new Vector2(-sideways.y, sideways.x);

            for (int step = 1; step <= 3; step++)
                for (int sign = 0; sign < 2; sign++)
                {
                    float side = sign == 0 ? _peekSide : -_peekSide;
                    Vector2 over = cover + across * (side * (0.3f + step * 0.35f)) + sideways * FeetMoved;
                    if (!Core.NavPath.IsWalkable(cover, over)) continue;
                    if (!NpcTactics.ArrowLine(over, 0f, them, theirHeight)) continue;
                    peek = over;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Used when no cover is found. With no line but incoming fire it stands and suppresses;
        /// with the line lost over 0.6 seconds it advances. Otherwise it alternates planted and
        /// strafing phases.
        /// </summary>
        void Skirmish(Firearm gun, float distance, bool line)
        {
            float now = Time.time;
            if (!gun.Loaded && !gun.IsReloading && !gun.BoltOwed && !gun.Topped) SecondaryPressed = true;

            if (!line && TakingFire && gun.Loaded && !gun.IsReloading)
            {
                MoveInput = Vector2.zero;
                GunAim(gun, distance, false, false);
                ShootAt(gun, distance, false, true);
                return;
            }

            if (!line && now - _lostLineAt > 0.6f)
            {
                _bursting = false;
                GunAim(gun, distance, false, true);
                if (!GoToFiringSpot()) MoveAlong(SeenPosition, chaseSpeed);
                return;
            }

            if (now >= _strafeUntil)
            {
                _planted = !_planted;
                // Planted phases last 0.8 seconds to FetchDetour, strafing phases 0.5 to 1.2. Each
                // strafe reverses direction with 70% chance, and each plant reseeds the wobble.
                _strafeUntil = now + (_planted ? Random.Range(0.8f, FetchDetour) : Random.Range(0.5f, 1.2f));
                if (!_planted)
                {
                    _strafeSide = Random.value < 0.7f ? -_strafeSide : _strafeSide;
                    _bursting = false;
                }
                else _wobble = Random.insideUnitCircle * GunShake * Mathf.Max(1f, distance / 8f);
            }

            Vector2 toThem = (SeenPosition - (Vector2)transform.position).normalized;
            float standOff = WantedRange(toThem);
            // The closing term is clamped to one unit either way. At distance 12 with a stand-off
            // of 9 it pushes fully inward, scaled by 0.6 on top of the sideways strafe.
            Vector2 closeIn = toThem * Mathf.Clamp(distance - standOff, -1f, 1f);
            // Reloading keeps the NPC moving even in a planted phase.
            bool walking = !_planted || gun.IsReloading;
            if (walking) Walk(new Vector2(-toThem.y, toThem.x) * _strafeSide + closeIn * 0.6f, chaseSpeed * 0.8f);
            else MoveInput = Vector2.zero;

            GunAim(gun, distance, line, walking);
            if (line && (!walking || Practised >= 0.6f)) ShootAt(gun, distance, walking);
        }

        /// <summary>
        /// Used against targets that do not shoot back. It backs off inside gunBackOff, or inside
        /// twice that while reloading if the target is closing faster than 0.8 units per second. It
        /// approaches when the target is outside 85% of the view and otherwise stands and fires.
        /// </summary>
        void StandOff(Firearm gun, float distance, bool line)
        {
            Vector2 back = (Vector2)transform.position - SeenPosition;
            bool closing = back.sqrMagnitude > 0.0001f && Vector2.Dot(SeenVelocity, back.normalized) > 0.8f;
            if (!gun.Loaded && !gun.IsReloading && !gun.BoltOwed && !gun.Topped) SecondaryPressed = true;

            if (!line)
            {
                _bursting = false;
                GunAim(gun, distance, false, true);
                if (!GoToFiringSpot()) MoveAlong(SeenPosition, chaseSpeed);
                return;
            }

            bool steady = true;
            if (distance < gunBackOff || (gun.IsReloading && closing && distance < gunBackOff * 2f))
            {
                Vector2 away = AwayFromTarget();
                Character everyone = NearestFriend(10f);
                if (everyone != null)
                {
                    Vector2 towardThem = ((Vector2)everyone.transform.position - (Vector2)transform.position).normalized;
                    // Retreat bends toward the nearest friend within 10 units unless that friend
                    // lies mostly behind the target side (dot at or below -0.2).
                    if (Vector2.Dot(towardThem, away) > -0.2f) away = (away + towardThem * 0.6f).normalized;
                }
                Walk(away, chaseSpeed);
                // Despite its name, steady ends up true when the NPC moves and is passed as the
                // moving flag, which widens aim and settle time.
                steady = MoveInput.sqrMagnitude > 0.0001f;
            }
            else if (!InView(back, 0.85f)) MoveAlong(SeenPosition, chaseSpeed);
            else { MoveInput = Vector2.zero; steady = false; }

            GunAim(gun, distance, line, steady);
            ShootAt(gun, distance, steady);
        }

        /// <summary>
        /// Aim shake is zero for perfect NPCs and otherwise goes from PressStep at skill 0 to
        /// FeetMoved at skill 1.
        /// </summary>
        float GunShake => perfect ? 0f : Mathf.Lerp(PressStep, FeetMoved, Mathf.Clamp01(skill));

        void GunAim(Firearm gun, float distance, bool line, bool moving)
        {
            if (Target == null) return;

            Vector2 aimAt;
            if (line)
            {
                // Lead uses flight time distance over muzzle speed, with the speed floored at 1.
                // At 20 units and speed 40 that is 0.5 seconds; a target moving 4 units per second
                // at skill 1 is led by 2 units.
                float travel = distance / Mathf.Max(1f, gun.muzzleSpeed);
                aimAt = MarkOn(Target, distance) + SeenVelocity * travel * Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(skill));
            }
            else aimAt = _lastSawAt + (Aiming.CenterMass(Target) - (Vector2)Target.transform.position);

            float damp = Mathf.Lerp(2f, 6f, Practised);
            // Wobble decays exponentially; with damp 4, half a second leaves about 13.5% of it.
            _wobble *= Mathf.Exp(-damp * Time.deltaTime);
            // Weave radius runs from 0.3 at skill 0 to 0.05 at skill 1, is 2.2 times larger while
            // moving, and grows past 8 units of distance.
            float radius = perfect ? 0f : Mathf.Lerp(0.3f, 0.05f, Mathf.Clamp01(skill)) * (moving ? 2.2f : 1f)
                         * Mathf.Max(1f, distance / 8f);
            float clock = Time.time * 1.3f;
            Vector2 weave = new Vector2(Mathf.PerlinNoise(clock, _weaveSeed) - 0.5f, Mathf.PerlinNoise(_weaveSeed, clock) - 0.5f) * (2f * radius);
            Vector2 spot = aimAt + _wobble + weave;

            Vector2 barrel = base.Drawn;
            Vector2 towards = spot - barrel;
            if (towards.sqrMagnitude > 0.0001f)
            {
                // The aim turns at most 200 to 480 degrees per second. The first call snaps
                // straight on, and the aim point keeps the true distance along the rate-limited
                // direction.
                float turn = Mathf.Lerp(200f, 480f, Practised) * Time.deltaTime;
                _aimWay = _aimSet
                    ? (Vector2)Vector3.RotateTowards(_aimWay, towards.normalized, turn * Mathf.Deg2Rad, 0f)
                    : towards.normalized;
                _aimSet = true;
                spot = barrel + _aimWay * towards.magnitude;
            }

            AimPoint = spot;
            AimTarget = null;
            AimGroundY = Target.GroundY;
            SetFacingOverride(spot - (Vector2)transform.position);
        }

        bool OnMark()
        {
            if (Target == null) return false;
            Vector2 muzzle = base.Drawn;
            Vector2 themDirection = Aiming.CenterMass(Target) - muzzle;
            Vector2 aimedDirection = AimPoint - muzzle;

            // The cone half-angle is atan of (0.6 + target radius) over the distance, floored at
            // 0.5. A 0.4 radius at 10 units gives about 5.7 degrees.
            float cone = Mathf.Atan2(0.6f + Target.Radius, Mathf.Max(0.5f, themDirection.magnitude)) * Mathf.Rad2Deg;
            return Vector2.Angle(aimedDirection, themDirection) < cone;
        }

        bool OnLastSeen()
        {
            if (Target == null) return false;
            Vector2 muzzle = base.Drawn;
            Vector2 direction = _lastSawAt + (Aiming.CenterMass(Target) - (Vector2)Target.transform.position) - muzzle;
            // Suppressive fire only needs to be within 6 degrees of the last-seen position.
            return Vector2.Angle(AimPoint - muzzle, direction) < 6f;
        }

        void ShootAt(Firearm gun, float distance, bool moving, bool suppress = false)
        {
            float now = Time.time;
            if (!gun.IsDrawn) return;

            // Suppressive fire skips ClearShot; every shot also needs BoltClear.
            bool shoot = (suppress ? OnLastSeen() : OnMark() && ClearShot()) && BoltClear();
            // A running burst stops as soon as the shot condition fails or the gun empties or
            // reloads.
            if (_bursting)
            {
                if (!shoot || !gun.Loaded || gun.IsReloading) { _bursting = false; return; }
                if (gun.mode == Firearm.FireMode.Automatic && !gun.muzzleLoader && !gun.boltAction)
                {
                    if (now < _burstUntil) { AttackHeld = true; return; }
                    _bursting = false;
                    return;
                }
                if (now >= _nextTap)
                {
                    AttackPressed = true;
                    AttackHeld = true;
                    // Semi-automatic taps are spaced by the larger of the gun's rate limit and a
                    // skill delay from 0.5 seconds down to QuarterAbove.
                    _nextTap = now + Mathf.Max(HuntReach / Mathf.Max(1f, gun.singleRate), Mathf.Lerp(0.5f, QuarterAbove, Mathf.Clamp01(skill)));
                    if (--_tapsLeft <= 0) _bursting = false;
                }
                return;
            }

            if (!shoot || !gun.Loaded || gun.IsReloading || gun.Fusing || now < _nextBurst) return;
            _bursting = true;
            float settle = Mathf.Lerp(PressStep, 0.35f, Mathf.Clamp01(skill)) + (moving ? 0.3f : 0f);

            if (gun.muzzleLoader || gun.boltAction)
            {
                _tapsLeft = 1;
                _nextTap = now;
            }
            else if (gun.mode == Firearm.FireMode.Automatic)
            {
                // Intended rounds go from 6 at skill 0 to 2 at skill 1, randomised by 0.7 to 1.3,
                // multiplied by TakeReach when suppressing, plus 3 within 5 units. The trigger is
                // held for that many rounds times HuntReach over roundsPerMinute, plus 0.02
                // seconds.
                float intended = Mathf.Lerp(6f, 2f, Mathf.Clamp01(skill)) * Random.Range(0.7f, 1.3f) * (suppress ? TakeReach : 1f) + (distance < 5f ? 3f : 0f);
                _burstUntil = now + Mathf.Max(1f, Mathf.Round(intended)) * HuntReach / Mathf.Max(1f, gun.roundsPerMinute) + 0.02f;
                AttackPressed = true;
                AttackHeld = true;
            }
            else
            {
                // Semi-automatic bursts are 1 to 4 taps within 6 units and 1 to 3 beyond, as the
                // integer Random.Range excludes its maximum.
                _tapsLeft = Random.Range(1, distance < 6f ? 5 : 4);
                _nextTap = now;
            }
            // The next burst waits for settle time after an automatic burst ends, or after now for
            // tap bursts, which the bursting flag already blocks until done.
            _nextBurst = _burstUntil > now ? _burstUntil + settle : now + settle;
        }

        /// <summary>
        /// Outside fights and fright, a drawn firearm that is not topped up presses the same
        /// secondary input the gunfight code uses to reload, unless the hands are busy.
        /// </summary>
        void MindGun()
        {
            if (!(_weapon is Firearm gun) || Fighting || Frightened || !gun.IsDrawn
                || gun.Topped || gun.IsReloading || gun.BoltOwed || gun.Burst
                || (_inventory != null && _inventory.HandsBusy)) return;
            SecondaryPressed = true;
        }

        /// <summary>
        /// Reaches full value at Practised about 0.67.
        /// </summary>
        float ArmourEye => Mathf.Clamp01(Practised * 1.5f);
        /// <summary>
        /// Unpractised NPCs judge any value as 0.6; fully practised ones use the given value.
        /// </summary>
        float Reckoned(float through) => Mathf.Lerp(0.6f, through, ArmourEye);
        float Edge => Mathf.Lerp(1f, TradeEdge, ArmourEye);
    }
}
