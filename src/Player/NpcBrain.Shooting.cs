using System;
using MyBox;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Player
{
    // Their shooting: when a drawn bow is loosed, leading a target that is
    // moving by solving the arrow's own flight, which mark is worth an arrow,
    // giving ground when the other one is coming, and keeping the right
    // weapon in hand for the fight.
    public partial class NpcBrain
    {
        // Still drawing: decides whether to hold, loose, let down or step
        // aside for a cleaner line.
        void TickDraw(float distance)
        {
            // The crossbow has its own tick, and a firearm is not drawn here but chased with.
            if (Weapon is CrossbowWeapon crossbow) { TickCrossbow(crossbow, distance); return; }
            if (Weapon is Firearms.Firearm)
            {
                EnterChase();
                return;
            }

            var bow = Weapon as BowWeapon;
            if (bow != null)
            {
                // The timer only runs while the bow is not pulling back.
                if (!bow.IsPullingBack) _timer += Time.deltaTime;
                // A full string has no room for the extra arrows still owed.
                if (_extraArrows > 0 && !bow.Fetching && bow.NockedArrows >= Mathf.Max(1, bow.maxNockedArrows)) _extraArrows = 0;
                if (bow.ArrowReady)
                {
                    // Extra arrows owed are nocked one at a time, spaced
                    // by nockGap, before the draw goes on.
                    if (_extraArrows > 0 || bow.Fetching)
                    {
                        if (_extraArrows > 0 && bow.CanNockExtra && Time.time >= _nextNock)
                        {
                            SecondaryPressed = true;
                            // Each nock spends one owed arrow, and the next one waits nockGap
                            // seconds.
                            _extraArrows--;
                            _nextNock = Time.time + nockGap;
                        }
                        return;
                    }
                }
            }

            // The string is held before the timer check so the draw is not dropped while waiting.
            AttackHeld = true;
            // Any positive timer stops the draw here. The hold only starts counting once the timer
            // is zero or below.
            if (_timer > 0f) return;
            _drawHeld += Time.deltaTime;

            bool clear = ClearShot();
            bool blocked = ShieldInTheWay(distance);
            // Skill decides how long holding stays an answer: a green one
            // waits only briefly, a trained one will hold for most of the
            // draw for a clean window.
            bool shot = ShotMoment(Mathf.Lerp(QuarterAbove, FetchDetour, Mathf.Clamp01(skill)), blocked);
            if (clear && shot)
            {
                // The loose takes the lead on its way so the arrow lands
                // where the target went rather than where it stood.
                LeadShot(bow);
                // The aim point is set by the lead before the release is flagged.
                AttackReleased = true;
                AttackHeld = false;
                EnterBackOff();
            }
            else if (_drawHeld > 2f || (Stamina != null && !Stamina.infinite && Stamina.Winded))
            {
                // Overdrawn against a shot that is not coming, or about
                // to run out of wind.
                EaseDraw();
                EnterBackOff();
            }
            else if (!clear || blocked) SidestepForShot();
        }

        // Whether the hold has waited long enough and the sight picture is
        // good enough to loose on.
        bool ShotMoment(float holdsFor, bool shielded)
        {
            // A fighter below half skill looses as soon as the timer allows, and anyone looses
            // once the hold outlasts holdsFor.
            if (Mathf.Clamp01(skill) < 0.5f || _drawHeld > holdsFor) return true;
            if (TargetCommitted() && !shielded) return true;
            // A practised one also looses after holding past FeetMoved, as long as the target is
            // not jinking and no shield is on it.
            return Practised >= 0.5f && _drawHeld > FeetMoved && !Jinking && !shielded;
        }

        // Whether the target cannot step out of the way: standing still,
        // landing a roll, winding up, swinging or drawing, or bandaging
        bool TargetCommitted()
        {
            if (Target == null) return false;
            // A squared speed under 0.3 means a speed under about 0.55, which counts as standing
            // still.
            if (SeenVelocity.sqrMagnitude < 0.3f || TheirRollLanding || _theyWinding || _theySwinging || _theyDrawing)
                return true;
            return Target.Bandaging != null && Target.Bandaging.Active;
        }

        // Aims ahead of a mark that is moving so the arrow meets it: the
        // closing speed is folded into the flight time and the shot pointed
        // that far up its own course
        void LeadShot(BowWeapon bow)
        {
            if (bow != null) LeadShot(bow.ArrowSpeedAt(bow.Drawn), bow.arrowPrefab);
        }

        void LeadShot(float speed, Arrow round)
        {
            // A speed of zero or less has no flight time to solve, so there is no lead.
            if (Target == null || speed <= 0f) return;
            var at = (Vector2)transform.position;
            var their = new Vector2(Target.transform.position.x, Target.GroundY);
            // Without an arrow prefab, a drag of 0.4 is assumed.
            float drag = round != null ? round.drag : 0.4f;
            var velocity = SeenVelocity;
            // The lead error shrinks with practice, and a perfect one makes none.
            var leadError = perfect ? 0f : Mathf.Lerp(0.25f, 0.04f, Practised);
            // With skill 0.5, the base is Lerp(0.3, 1, 0.5) = 0.65. With Practised 0 the random
            // factor is 0.75 to 1.25, and jinking multiplies the result by 0.6.
            float closing = Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(skill)) * Random.Range(1f - leadError, 1f + leadError) * LeadBias
                * (Jinking ? 0.6f : 1f);
            // One solve for the time it takes to fly is not the answer when
            // the drag is real: the arrow has to be asked again from where
            // the lead puts it - a couple of iterations settle it.
            var lead = Vector2.zero;
            float flight = 0f;
            // The first pass starts from no lead. For example, a flight of 0.5 s, a velocity of
            // (4, 0) and a closing of 1 give a lead of (2, 0), and the next pass measures the
            // flight again to that led spot.
            for (int pass = 0; pass < 3; pass++)
            {
                flight = Arrow.FlightTime(Vector2.Distance(at, their + lead), speed, drag);
                lead = velocity * flight * closing;
            }
            // The lead is noted before the wobble is added, so the later judging measures the
            // aimed lead rather than the shake.
            NoteShot(velocity, lead, flight);
            // How far short of a marksman they are is how much wobble the
            // aim still carries.
            lead += Random.insideUnitCircle * (1f - Mathf.Clamp01(skill)) * 0.35f;
            // The aim target is cleared so the aim point set below is what gets aimed at.
            AimTarget = null;
            // The mark is chosen on the distance before any lead, and the lead is added on top.
            AimPoint = MarkOn(Target, Vector2.Distance(at, their)) + lead;
            AimGroundY = their.y + lead.y;
        }

        bool ShieldOnIt(Character target)
            => target != null && Shield.Big(target) && target.Guards(transform.position, false);

        // Where his arrow goes: close enough and practised enough, the leg
        // under a big guarding shield or the head when it is worth it;
        // otherwise the middle of the body.
        Vector2 MarkOn(Character target, float distance)
        {
            // Picking out a leg or the head needs both nearness and practice.
            if (distance < PickOutWithin && Practised >= 0.5f)
            {
                if (ShieldOnIt(target))
                {
                    var leg = Aiming.Find(target, Hurtbox.Region.Leg);
                    if (leg != null) return leg.Center;
                }

                // The head is only chosen on his current target.
                if (target == Target && Practised >= 0.6f && HeadWorth(WoundKind.Arrow) > TakeReach)
                {
                    var head = Aiming.Find(target, Hurtbox.Region.Head);
                    if (head != null) return head.Center;
                }
            }

            return Aiming.CenterMass(target);
        }

        // Whether his shot would land on steel instead of his mark
        bool ShieldInTheWay(float distance)
            => ShieldOnIt(Target) && (distance >= PickOutWithin || Practised < 0.5f);

        // Whether another visible foe is a better mark than the current one.
        // Practised only: a student has one mark and takes it.
        void ChooseMark()
        {
            if (!Ranged || _senses == null || Target == null || Practised < 0.3f
                || Current == State.Attack || Time.time < _nextMarkLook) return;
            // Mark reviews are spaced at random, from 1 s up to FetchDetour.
            _nextMarkLook = Time.time + Random.Range(1f, FetchDetour);

            Character best = Target;
            // Keeping the current mark has to be worth something, or a
            // coin-flip between two nearly equal ones keeps switching.
            float bestWorth = MarkWorth(Target) * 1.25f;
            var seen = _senses.Visible;
            for (int i = 0; i < seen.Count; i++)
            {
                var other = seen[i];
                if (other == null || other == Target || !other.IsAlive || other.IsDown || !Quarrel(other)) continue;
                float worth = MarkWorth(other);
                if (worth > bestWorth) { bestWorth = worth; best = other; }
            }

            Target = best;
        }

        // How badly a mark wants shooting: nothing out of reach or behind a
        // wall, more through thin armour, less behind a shield, more when
        // near, and more for one who shoots or is fighting him or his allies.
        float MarkWorth(Character other)
        {
            var at = (Vector2)transform.position;
            float distance = Vector2.Distance(at, other.transform.position);
            // A mark out of reach or with no arrow line is worth nothing.
            if (distance > MarkReach || !NpcTactics.ArrowLine(at, standingHeight, other.transform.position, other.standingHeight)) return 0f;
            float worth = QuarterAbove + Reckoned(ArmorPiece.Through(other, WoundKind.Arrow));
            if (ShieldOnIt(other)) worth *= 0.3f;
            else if (Shield.Big(other)) worth *= 0.7f;
            // The nearness factor runs from 1.2 at point blank down to 0.5 at MarkReach, so it is
            // 0.85 at half reach. Inside rangedTooClose it is further multiplied by 0.6.
            worth *= Mathf.Lerp(1.2f, 0.5f, distance / MarkReach) * (distance < rangedTooClose ? 0.6f : 1f);
            if (Shoots(ProceduralWeapon.Wielded(other))) worth *= Mathf.Lerp(1f, FetchDetour, Practised);
            NpcBrain nb = other as NpcBrain;
            if (nb != null && nb.Target != null)
            {
                // A mark that has him as its target counts 1.2 times, and one fighting an ally of
                // his counts 1.3 times.
                if (nb.Target == this) worth *= 1.2f;
                else if (nb.IsFighting && Core.Factions.AreAllies(this, nb.Target)) worth *= 1.3f;
            }
            return worth;
        }

        // His learned correction to the lead, kept only for the mover it was
        // learned on.
        float LeadBias
        {
            get
            {
                // The bias only applies to the mover it was learned on.
                if (_biasFor != Target) return 1f;

                return _leadBias;
            }
        }

        void NoteShot(Vector2 velocity, Vector2 lead, float flight)
        {
            _shotAt = Target;
            _shotFrom = (Vector2)Target.transform.position;
            _shotLead = lead;
            _shotVelocity = velocity;
            _shotLoosed = Time.time;
            _shotLands = Time.time + flight;
        }

        // Once the last shot at a mover has come down, compares where the
        // mover went with where the lead put it and nudges the bias for the
        // next aim at the same mover.
        void JudgeLastShot()
        {
            // The shot is not judged until the arrow's flight time has passed.
            if (_shotAt == null || Time.time < _shotLands) return;

            var mover = _shotAt;
            // The shot is cleared before any check, so each loose is judged at most once.
            _shotAt = null;
            // A switched target, an unseen one, a roll after the loose or jinking would spoil the
            // reading, so the shot is not judged.
            if (mover != Target || (_senses != null && !_senses.Sees(mover))
                || _theirRollAt > _shotLoosed || Jinking) return;

            float speed = _shotVelocity.magnitude;
            // Slow movers give no lead to learn from.
            if (speed < 0.6f) return;

            // This is where the mover is now, less where it stood at the loose and less the lead,
            // which is what the shot missed by.
            var projected = (Vector2)mover.transform.position - _shotFrom - _shotLead;
            // A miss inside the mover's radius plus FeetMoved counts as a hit and leaves the bias
            // alone.
            if (projected.magnitude < mover.Radius + FeetMoved) return;
            if (_biasFor != mover)
            {
                _biasFor = mover;
                _leadBias = 1f;
            }

            // Ahead of his course means the lead was too short.
            float along = Vector2.Dot(projected, _shotVelocity / speed);
            // The lead length is floored at 0.5 so a tiny lead cannot turn a small miss into a
            // huge step in the bias.
            float length = Mathf.Max(0.5f, _shotLead.magnitude);
            _leadBias = Mathf.Clamp(_leadBias + along / length * Mathf.Lerp(0.1f, 0.6f, Practised), 0.5f, TakeReach);
        }

        // Whether the straight line to the mark is clear enough to spend an
        // arrow on: no wall, no friend he could hurt in the corridor, and no
        // planted enemy shield across it. Notes which side to step to.
        bool ClearShot()
        {
            if (Target == null) return false;
            if (!WallsClear()) return false;

            // The search circle is centred on the midpoint of the line and reaches 1 past either
            // end, so the whole corridor falls inside it.
            var around = Around((Vector2)(transform.position + Target.transform.position) * 0.5f,
                Vector2.Distance(transform.position, Target.transform.position) * 0.5f + 1f);
            var from = (Vector2)transform.position;
            var to = (Vector2)Target.transform.position;
            var line = to - from;
            float length = line.magnitude;
            // With the two almost on top of each other there is no line left to block.
            if (length < 0.01f) return true;

            var dir = line / length;
            for (int i = 0; i < around.Count; i++)
            {
                var other = around[i];
                // Only allies his arrow could still hurt block the line. Everyone else is passed
                // over.
                if (other == null || other == this || other == Target || !other.IsAlive
                    || !Core.Factions.AreAllies(this, other) || WeaponDamage.Allied(this, other)) continue;
                var offset = (Vector2)other.transform.position - from;
                float along = Vector2.Dot(offset, dir);
                // Only someone from 0.3 in front of him to 0.3 beyond the target stands in the
                // corridor.
                if (along < 0.3f || along > length + 0.3f) continue;
                // This is the signed distance off the line, and its sign says which side the
                // blocker stands on.
                float across = offset.x * dir.y - offset.y * dir.x;
                if (Mathf.Abs(across) < other.Radius + 0.35f)
                {
                    // The sidestep multiplies this side into its step.
                    _shotSide = -Mathf.Sign(across);
                    return false;
                }
            }

            for (int i = 0; i < Shield.All.Count; i++)
            {
                var shield = Shield.All[i];
                if (shield == null || !shield.Planted || shield.PlantedBy == this || WeaponDamage.Allied(this, shield.PlantedBy)) continue;
                var offset = shield.PlantedAt - from;
                float along = Vector2.Dot(offset, dir);
                // A shield planted within QuarterAbove of the target is not counted here.
                // ShieldInTheWay weighs shields held on the mark.
                if (along < 0.3f || along > length - QuarterAbove) continue;
                float across = offset.x * dir.y - offset.y * dir.x;
                if (Mathf.Abs(across) < 0.45f)
                {
                    _shotSide = -Mathf.Sign(across);
                    return false;
                }
            }

            return !NpcTactics.Sheltered(from, to, false);
        }

        bool WallsClear()
            => Target == null || NpcTactics.ArrowLine(transform.position, standingHeight, Target.transform.position, Target.standingHeight);

        // Walks to a spot with a line on the mark, picked afresh every few
        // seconds; returns whether it owns the decision.
        bool GoToFiringSpot()
        {
            if (Target == null) return false;
            if (Time.time >= _firingUntil)
            {
                // The firing spot is picked afresh every 2.5 s.
                _firingUntil = Time.time + 2.5f;
                _hasFiringSpot = NpcTactics.FiringSpot(this, Target, rangedTooClose + 0.5f, AttackDistance, out _firingSpot, out _);
            }
            // On arrival, or with no spot found, the decision goes back to the caller.
            if (!_hasFiringSpot || Away(_firingSpot) <= arriveDistance) return false;

            MoveAlong(_firingSpot, chaseSpeed);
            AimAt(Target);
            return true;
        }

        // --- Giving ground, drawing in the open -----------------------------

        // Stepping across the line of the shot while drawing or holding one,
        // perpendicular to it and to the side the blocker is not on.
        void SidestepForShot()
        {
            if (Target == null) return;

            var away = ((Vector2)Target.transform.position - (Vector2)transform.position).normalized;
            // The step is perpendicular to the line to the target.
            var across = new Vector2(away.y, -away.x) * _shotSide;
            Walk(across, chaseSpeed * 0.7f);
        }

        // He stops drawing instead of standing against a shot he cannot have.
        void EaseDraw()
        {
            if (Weapon is BowWeapon bow && bow.IsPullingBack)
            {
                // Past half drawn with a clear line, the shot is loosed
                // rather than let down.
                if (bow.Drawn > 0.5f && ClearShot()) { LeadShot(bow); AttackReleased = true; AttackHeld = false; return; }
                bow.LetDown();
            }
        }

        // Changes to the best carried melee weapon, judged at his own range.
        bool DrawSidearm(float distance)
        {
            if (_inventory == null || Committed || _inventory.HandsBusy) return false;

            int best = -1;
            float bestWorth = 0f;
            // Only slots 0 to 4 are searched.
            for (int slot = 0; slot < 5; slot++)
            {
                var candidate = WeaponIn(slot);
                if (candidate == null || candidate.IsRanged || _inventory.IsOut(_inventory.InSlot(slot))) continue;

                float worth = Worth(candidate, distance);
                // The first eligible weapon is taken even when its worth is zero or less.
                if (best < 0 || worth > bestWorth) { best = slot; bestWorth = worth; }
            }

            if (best < 0) return false;

            // A drawn bow down first.
            EaseDraw();
            _inventory.DrawSlot(best, false);
            _armedCheck = 0f;
            return true;
        }

        // Backs away from a target that is too close, wider while it is
        // coming at him; stands his ground for a while when backing off has
        // not opened the distance.
        bool GiveGround(float distance)
        {
            var at = (Vector2)transform.position;

            var away = at - SeenPosition;
            // Approaching means closing on him faster than 1 along the line from them to him.
            bool approaching = away.sqrMagnitude > 0.0001f
                && Vector2.Dot(SeenVelocity, away.normalized) > 1f;

            // A target coming at him is given ground from 2.5 further out.
            if (distance >= rangedTooClose + (approaching ? 2.5f : 0f)) return false;
            if (Time.time < _standUntil) return false;

            // A gap of more than half a second starts a new retreat, noting the distance it began
            // at.
            if (Time.time - _giveLast > 0.5f) { _giveSince = Time.time; _giveFrom = distance; }
            _giveLast = Time.time;
            // If 2.5 s of backing off has not opened more than 1 beyond where it began, he stands
            // for 3 s. For example, starting at 4 and still under 5 after 2.5 s means he stands.
            if (Time.time - _giveSince > 2.5f && distance < _giveFrom + 1f) { _standUntil = Time.time + 3f; return false; }
            CrossbowWeapon crossbow = Weapon as CrossbowWeapon;
            // A loaded crossbow with a clear line holds its ground outside point blank.
            if (crossbow != null && crossbow.Loaded && distance >= pointBlank && ClearShot()) return false;

            if (distance < SidearmAt && DrawSidearm(distance)) return false;

            // He is going - not also drawing.
            EaseDraw();

            var away2 = AwayFromTarget();

            var friend = NearestFriend(10f);
            if (friend != null)
            {
                var toFriend = ((Vector2)friend.transform.position - at).normalized;
                // The retreat bends toward a nearby friend unless the friend lies mostly behind
                // the way he is going.
                if (Vector2.Dot(toFriend, away2) > -0.2f) away2 = (away2 + toFriend * 0.6f).normalized;
            }
            var waypoint = OnGround(away2 * chaseSpeed, 0f);
            // A zero waypoint leaves nowhere to step, so the decision is handed back.
            if (waypoint.sqrMagnitude < 0.0001f) return false;

            MoveInput = waypoint;
            // Sprinting is only allowed when approached, and with finite stamina only above
            // Reserve + 36.
            IsSprinting = approaching && (Stamina == null || Stamina.infinite || Stamina.Current > Reserve + 36f);
            return true;
        }

        // --- Arms ------------------------------------------------------------

        // Whether a weapon lying near was lately thrown at him by someone he may fight
        bool ThrownAtIt(WeaponPickup pickup)
            => pickup != null && !pickup.IsEquipped && pickup.ThrownBy != null && pickup.ThrownBy != this
                && Time.time - pickup.ThrownAt < 10f && Core.Factions.CanHarm(this, pickup.ThrownBy) && Near(pickup, fetchRange * 2.5f);

        static bool Unarmed(Character who)
            => who != null && ProceduralWeapon.Wielded(who) == null;

        // Too late to go fetching: armed, and an armed target already has him in reach
        bool FetchTooLate
            => IsArmed && Target != null && !Unarmed(Target) && InTheirReach(DistanceToTarget);

        // A thrown weapon he picked up is kept if it is no worse than what he
        // had before, and otherwise marked to be thrown back.
        void TookThrown(WeaponPickup taken)
        {
            if (!ThrownAtIt(taken) && taken.ThrownBy == null) return;

            float distance = Target != null ? DistanceToTarget : 0f;
            // The thrown weapon is kept when there was nothing before, it is the same weapon, the
            // old one is no longer equipped, or it is worth at least as much.
            bool keep = _hadBefore == null || _hadBefore == taken || !_hadBefore.IsEquipped
                || Worth(taken.Weapon, distance) >= Worth(_hadBefore.Weapon, distance);
            _thrownAtIt = keep ? null : taken;
            // Negative infinity makes ThrowBack's expiry test always clear a kept weapon.
            _throwBackUntil = keep ? float.NegativeInfinity : Time.time + 6f;
        }

        bool ThrowBack()
        {
            if (_thrownAtIt == null || Time.time > _throwBackUntil || Target == null || _inventory == null || Downed
                || _inventory.CurrentWeaponHeld != _thrownAtIt || _inventory.HandsBusy)
            {
                // Only an expired window or a weapon no longer in hand clears it. Other blockers
                // leave the throw pending.
                if (_thrownAtIt != null
                    && (Time.time > _throwBackUntil || _inventory == null || _inventory.CurrentWeaponHeld != _thrownAtIt))
                    _thrownAtIt = null;
                return false;
            }

            var held = Weapon;
            if (held == null || !held.throwable || held.HandlesSecondary)
            {
                _thrownAtIt = null;
                return false;
            }

            float distance = DistanceToTarget;
            // Out of throwing range the weapon stays marked and the throw waits.
            if (distance < throwRange.x || distance > throwRange.y) return false;

            // The mark is cleared before the press, so the weapon is thrown once.
            _thrownAtIt = null;
            SecondaryPressed = true;
            return true;
        }

        // How long empty hands wait before reaching for a carried weapon
        float ArmReact => perfect ? 0f : Mathf.Lerp(0.45f, FeetMoved, Mathf.Clamp01(skill));

        void MindArms()
        {
            if (_inventory == null || Downed) return;

            LetGoBroken();
            bool armed = IsArmed;
            if (armed)
            {
                _held = _inventory.CurrentWeaponHeld;
                WatchCrowding();
                KnifeMoment();
            }
            else if (_held != null && !_held.IsEquipped)
            {
                // A weapon he threw himself is not remembered as lost.
                _lost = _held.ThrownBy == this ? null : _held;
                _held = null;
            }

            // The upgrade is dropped once in hand, or when there is a target he is not fighting.
            if (_upgrade != null && (_upgrade.IsEquipped || (Target != null && !Fighting))) _upgrade = null;

            if (IsStaggered || _inventory.HandsBusy || Volleying || HeftingStone()
                || Current == State.SeekWeapon || Current == State.Attack || Current == State.Care) return;

            if (!armed && (Target != null || Dreading))
            {
                DrawWhenEmpty();
                return;
            }

            // Armed or with no call to arm, the empty timer is reset.
            _emptySince = -1f;
            if (Time.time < _nextArmsLook) return;
            // The next look is jittered by up to 20% either way.
            _nextArmsLook = Time.time + armsLook * Random.Range(0.8f, 1.2f);

            if (Target == null)
            {
                // Out of a fight, a weapon he lost nearby is worth going back for.
                _keepShortUntil = 0f;
                // Only a lost weapon within 8 with a clear way is worth going back for, and not
                // while dreading.
                _upgrade = !Dreading && _lost != null && !_lost.IsEquipped && Near(_lost, 8f) && WayTo(_lost) == Way.Yes
                    ? _lost : null;
                return;
            }

            if (!Fighting || !armed) return;

            _upgrade = FetchWorthIt();
            if (_upgrade == null) ChangeWeapons();
            ShieldUp();
        }

        // Drops a weapon that has broken in two, main hand or off hand
        void LetGoBroken()
        {
            // Only where the authority decides are weapons dropped.
            if (!Net.Authority.Decides) return;

            var main = _inventory.CurrentWeaponHeld;
            var off = _inventory.OffHandHeld;
            bool mainBroken = main != null && main.IsEquipped && main.Weapon != null && main.Weapon.BrokenInTwo;
            if (off != null && off.IsEquipped && off.Weapon != null && off.Weapon.BrokenInTwo)
            {
                _inventory.DropOffHand();
                _armedCheck = 0f;
            }

            if (!mainBroken) return;

            // The broken weapon is forgotten before the drop so it is never fetched back as lost.
            if (_held == main) _held = null;
            if (_lost == main) _lost = null;
            _inventory.DropMain();
            _armedCheck = 0f;
        }

        void DrawWhenEmpty()
        {
            // A weapon is in hand but not yet taken as his own, so it is adopted and checked again
            // in half a second.
            if (_inventory.CurrentWeaponHeld != null && ProceduralWeapon.Wielded(this) is ProceduralWeapon wielded)
            {
                _weapon = wielded;
                _armedCheck = Time.time + 0.5f;
                _emptySince = -1f;
                return;
            }

            if (_emptySince < 0f) _emptySince = Time.time;
            // The hands stay empty for ArmReact seconds before reaching for a weapon.
            if (Time.time - _emptySince < ArmReact) return;

            int best = BestCarried(Target != null ? DistanceToTarget : 0f, out _);
            if (best < 0) return;

            _inventory.DrawSlot(best, false);
            _armedCheck = 0f;
        }

        // Swaps to the best carried weapon when it beats the held one by
        // enough: a bow that is no longer worth using, or a much shorter
        // weapon while outside close quarters, always allows the swap.
        void ChangeWeapons()
        {
            var held = Weapon;
            if (held == null || Committed || Time.time < _keepShortUntil) return;

            float distance = DistanceToTarget;
            int best = BestCarried(distance, out float bestWorth);
            if (best < 0 || KeepsShort(held, best, distance)) return;

            // A ranged weapon worth under 1 counts as spent.
            bool spentBow = held.IsRanged && Worth(held, distance) < 1f;
            bool outreached = !held.IsRanged && WeaponIn(best) is ProceduralWeapon longer && !longer.IsRanged
                && held.Reach < longer.Reach * 0.75f;
            bool reachOut = outreached && distance > InsideDistance;
            // Inside their reach he only swaps for a spent bow or to reach out.
            if (!spentBow && !reachOut && InTheirReach(distance)) return;

            // Reaching out needs only an equal worth. Otherwise the margin runs from TakeReach
            // down to betterBy as skill rises.
            float margin = reachOut ? 1f : Mathf.Lerp(TakeReach, betterBy, Mathf.Clamp01(skill));
            if ((spentBow && bestWorth >= 1f) || bestWorth > Worth(held, distance) * margin)
            {
                _inventory.DrawSlot(best, false);
                _armedCheck = 0f;
                _keepShortUntil = 0f;
            }
        }

        // A short weapon drawn lately stays out while the longer one would
        // still be fighting at close quarters.
        bool KeepsShort(ProceduralWeapon held, int slot, float distance)
        {
            // A short weapon is only kept for 6 s after it was drawn.
            if (_keepShortUntil <= 0f || Time.time - _shortDrawnAt > 6f) return false;

            // For example, a longer weapon with reach 2 and radii of 0.5 each stays put out to a
            // distance of 4.5.
            if (!(WeaponIn(slot) is ProceduralWeapon longer) || longer.IsRanged || longer.Reach <= held.Reach
                || distance > longer.Reach + Target.Radius + Radius + 1.5f) return false;

            // Each time it blocks the swap, the keep is stretched by another 1.5 s.
            _keepShortUntil = Time.time + 1.5f;
            return true;
        }

        bool GoingInShort
            => Time.time < _keepShortUntil && Weapon is ProceduralWeapon held && !held.IsRanged;

        // Draws the best carried melee weapon well shorter than the held one
        bool DrawShorter()
        {
            var held = Weapon;
            if (_inventory == null || _inventory.HandsBusy || held == null || held.IsRanged || Committed
                || Time.time < _nextShorterLook) return false;
            _nextShorterLook = Time.time + 2f;

            int best = -1;
            float bestWorth = 0f;
            // For example, a held reach of 2 allows only candidates under 1.5.
            float shorterThan = held.Reach * 0.75f;
            float distance = DistanceToTarget;
            for (int slot = 0; slot < 5; slot++)
            {
                var candidate = WeaponIn(slot);
                if (candidate == null || candidate.IsRanged || _inventory.IsOut(_inventory.InSlot(slot))
                    || candidate.Reach >= shorterThan) continue;

                float worth = Worth(candidate, distance);
                // Starting from 0, only a candidate with positive worth is picked.
                if (worth > bestWorth) { bestWorth = worth; best = slot; }
            }

            if (best < 0) return false;

            _inventory.DrawSlot(best, false);
            _armedCheck = 0f;
            return true;
        }

        // With a long weapon and the target inside it for long enough, a
        // shorter one comes out.
        void WatchCrowding()
        {
            var held = _weapon;
            var theirs = Target != null ? WeaponOf(Target) : null;
            bool longHeld = Fighting && held != null && !held.IsRanged && held.Reach >= 2f;
            bool outreached = longHeld && theirs != null && !theirs.IsRanged && theirs.Reach < held.Reach * 0.7f
                && DistanceToTarget < InsideDistance + 0.4f;
            bool inside = longHeld && DistanceToTarget < InsideDistance;
            // Inside range the count builds at twice real time, when merely outreached at real
            // time, and otherwise it drains at half speed. It is held between 0 and 10.
            _onTopFor = Mathf.Clamp(_onTopFor
                + (inside ? 2f * Time.deltaTime : outreached ? Time.deltaTime : -0.5f * Time.deltaTime), 0f, 10f);
            if (_onTopFor < Mathf.Lerp(WadeReach, 1.2f, Practised) || _inventory.HandsBusy || Committed || held.IsAttacking) return;

            // The count resets even when the dice or the draw fail, so the next try waits the full
            // time again.
            _onTopFor = 0f;
            if (Random.value < Mathf.Lerp(0.3f, 1f, Practised) && DrawShorter())
            {
                _keepShortUntil = Time.time + Mathf.Lerp(3f, 5f, Practised);
                _shortDrawnAt = Time.time;
            }
        }

        // Draws a gap-finding blade when the held weapon gets little through
        // the target's armour up close, to finish a downed target, or when a
        // long weapon is crowded by several enemies.
        void KnifeMoment()
        {
            var held = _weapon;
            if (!Fighting || Target == null || held == null || held.IsRanged || Committed || held.IsAttacking
                || _inventory.HandsBusy || Time.time < _nextKnifeLook || Time.time < _keepShortUntil) return;
            _nextKnifeLook = Time.time + 1f;

            // A held weapon that already finds gaps needs no knife.
            if (held is MeleeWeapon melee && melee.gapChance > 0f) return;

            int knife = -1;
            // The first matching slot is taken.
            for (int slot = 0; slot < 5 && knife < 0; slot++)
            {
                if (WeaponIn(slot) is MeleeWeapon candidate && candidate != held && candidate.gapChance > 0f
                    && candidate.Reach < held.Reach * 0.75f && !_inventory.IsOut(_inventory.InSlot(slot)))
                    knife = slot;
            }

            if (knife < 0) return;

            float distance = DistanceToTarget;
            var blade = WeaponIn(knife);
            float through = ArmorPiece.Through(Target, blade.Mix, Player.Wounds.KindFor(blade.WoundType));
            // Finding a gap means the held weapon gets under FeetMoved through the armour and the
            // blade gets at least twice that.
            bool findsGap = _mineThrough < FeetMoved && distance < 2.5f && through >= _mineThrough * 2f;
            bool finishing = Target.IsDown && !Sparing && !_quarter && distance < 3f;
            bool crowded = held.Reach >= FetchDetour && EnemiesNear(1.2f) >= 3;
            // Even when called for, the knife comes out only 5% to 40% of the looks, rising with
            // practice.
            if (!(findsGap || finishing || crowded) || Random.value > Mathf.Lerp(0.05f, 0.4f, Practised)) return;

            _inventory.DrawSlot(knife, false);
            _armedCheck = 0f;
            _keepShortUntil = Time.time + Mathf.Lerp(3f, 5f, Practised);
            _shortDrawnAt = Time.time;
        }

        // A one-handed melee weapon and a free off hand take a carried
        // shield, while out of the target's reach.
        void ShieldUp()
        {
            var held = Weapon;
            if (held == null || held.IsRanged || !held.oneHanded || _inventory.OffHandHeld != null || Shield.On(this) != null) return;

            int slot = CarriedShield();
            // The shield is only taken up out of the target's reach.
            if (slot >= 0 && !InTheirReach(DistanceToTarget)) _inventory.DrawSlot(slot, false);
        }
    }
}
