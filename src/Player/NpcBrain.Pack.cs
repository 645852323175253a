using System.Collections.Generic;
using UnityEngine;
using Core;

namespace Player
{
    public partial class NpcBrain : Character, ISimLodBody, INpcMind
    {
        // Someone is already standing on where we want to be: take the side that's still open
        private Vector2 LetThrough(Vector2 move)
        {
            // Standing still resets the door wait, so the 3 s starts over on the next move.
            if (move.sqrMagnitude < 1e-4f) { _doorWaitSince = -1f; return move; }

            Vector2 me = transform.position;
            Doorways.Near(me, TakeReach, DoorsAhead);
            // Only fetched when a doorway is near; the loop that reads it runs only then.
            IReadOnlyList<Character> around = DoorsAhead.Count > 0 ? Around(transform.position, SidearmAt) : null;
            foreach (Doorways.Way way in DoorsAhead)
            {
                Vector2 mid = way.Middle;
                Vector2 toward = mid - me;
                if (Vector2.Dot(move, toward) <= 0f) continue; // we're already past it
                float from = toward.magnitude;

                foreach (Character them in around)
                {
                    if (them == null || them == this || !them.IsAlive || them.rb == null) continue;
                    Vector2 p = them.transform.position;
                    float hold = Vector2.Distance(p, mid);
                    if (hold > way.Half + 0.4f) continue;          // not on this doorway
                    if (hold >= from) continue;                    // they're on our side, not theirs
                    if (Vector2.Dot(them.rb.linearVelocity, me - p) < QuarterAbove) continue; // they're not coming through

                    // Wait at most 3 s, then push through anyway
                    if (_doorWaitSince < 0f) _doorWaitSince = Time.time;
                    // The wait clock is only cleared when we stop or no blocker remains, so after
                    // 3 s we keep pushing on every frame.
                    if (Time.time - _doorWaitSince > 3f) return move;

                    // Step aside of the doorway instead of squeezing in through the gap
                    Vector2 along = (way.b - way.a).normalized;
                    // Take the end of the doorway we already stand nearer, so stepping aside never
                    // crosses its line.
                    float side = Vector2.Dot(me - mid, along) >= 0f ? 1f : -1f;
                    // Example: half-width 1 puts the spot 1.6 from the middle along the doorway,
                    // then PressStep out on our own side of it.
                    Vector2 about = mid + along * side * (way.Half + 0.6f)
                        + way.faces * Mathf.Sign(Vector2.Dot(me - mid, way.faces)) * PressStep;
                    // Within 0.2 of the spot, stand still.
                    return (about - me).sqrMagnitude > 0.04f
                        ? OnGround((about - me).normalized * walkSpeed * 0.6f)
                        : Vector2.zero;
                }
            }

            _doorWaitSince = -1f;
            return move;
        }

        private bool WorthRunning(float distance)
        {
            if (Outpaced && !PreyIsArcher) return false;

            bool cutting = TargetRunningOff;
            if (cutting && !StillChasing()) return false;

            // Only run when there is stamina left over for the fight at the end of it
            if (Stamina != null && !Stamina.infinite)
            {
                // Example: Reserve 10, chaseReserve 5, sprint 3 make 21 stamina needed before
                // setting off.
                float worthRunning = Reserve + chaseReserve + Stamina.sprint * 2f;
                if (cutting)
                    worthRunning = Reserve + (_weapon != null ? _weapon.staminaCost : 0f)
                        + chaseReserve * 0.5f + (Time.time >= _runningDownUntil && Target.IsSprinting ? Stamina.sprint * 2f : 0f);
                if (Stamina.Winded || Stamina.Current < worthRunning) return false;
            }

            float wantedHere = AttackDistance + (cutting ? 0f : 1.5f);
            if (distance <= wantedHere) return false;
            // Extended by 0.25 s on each committed cut; StillChasing reads a gap of over 1 s after
            // this as a new chase.
            if (cutting) _runningDownUntil = Time.time + 0.25f;

            return TargetGettingAway || distance > wantedHere + 3f;
        }

        // Keep on a target who legged it for a while, then let him go for 8 s
        private bool StillChasing()
        {
            if (_letGo == Target && Time.time < _letGoUntil) return false;
            // The chase clock restarts on a new target, or when more than 1 s has passed since the
            // last run-down refresh, so a broken chase starts a fresh budget.
            if (Target != _chasing || Time.time > _runningDownUntil + 1f) { _chasing = Target; _chaseFrom = Time.time; }

            // Hurt, an archer, or sent after him: no giving up
            bool mustLose = PreyIsArcher || Sent
                || (Target.Health != null && Target.Health.MaxHealth > 0f
                    && Target.Health.Health / Target.Health.MaxHealth < 0.35f);
            float burdened = Footing != null ? Footing.Burden : 0f;
            // Under 0.35 burden he is always chased; only a loaded runner can be let go.
            if (mustLose || burdened < 0.35f) return true;

            // How long you will give it: shorter the heavier he is carrying, longer the more aggressive and the less practised he is
            float runFor = Mathf.Lerp(4f, 1.5f, Mathf.Clamp01(burdened)) * Mathf.Lerp(1f, 2.5f, Aggression * (1f - Practised));

            if (Time.time - _chaseFrom < runFor) return true;
            // Letting go lasts 8 s for this target only; HoldsGround reads the same window.
            _letGo = Target; _letGoUntil = Time.time + 8f;
            return false;
        }

        // We let this target go: do not walk back in while he is still far away
        private bool HoldsGround(float distance)
            => Target != null && Target == _letGo && Time.time < _letGoUntil && distance > AttackDistance + 1.5f;

        // Press the light swing and keep it pressed for up to 0.35 s, until the swing starts
        private void PressForBlow()
        {
            AttackPressed = true; AttackHeld = true;
            // Remembers the attack id so a new attack or the swing starting ends the hold; -1
            // without a weapon.
            _pressedAt = _weapon != null ? _weapon.AttackId : -1;
            _pressUntil = Time.time + 0.35f;
            _awaitingSwing = true;
        }

        private bool AwaitingSwing()
        {
            if (!_awaitingSwing) return false;
            // Stop holding once the weapon changes, its attack moves on, or the swing has begun.
            if (_weapon == null || _weapon.AttackId != _pressedAt || _weapon.IsAttacking)
            {
                _awaitingSwing = false;
                return false;
            }
            if (Time.time >= _pressUntil)
            {
                _awaitingSwing = false;
                return false;
            }
            // Re-press every frame while waiting, or the press lapses before the swing takes.
            AttackPressed = true;
            AttackHeld = true;
            return true;
        }

        // Owns this frame once it sits on horseback: steers the horse on the target and strikes from the saddle.
        private bool TickMounted()
        {
            Riding me = Riding;
            if (me == null || !me.Sat || me.Horse == null || IsScripted) return false;
            if (TryGetComponent<Lance>(out _)) return false;
            Animals.Horse mount = me.Horse;
            Character them = Target;

            if (them == null || !them.IsAlive || (!Fighting && !Frightened)) return false;

            Vector2 me_ = transform.position;
            Vector2 toThem = (Vector2)them.transform.position - me_;
            float distance = toThem.magnitude;
            Vector2 mountFwd = mount.WayToWorld(Vector2.right).normalized;

            if (Frightened)
            {
                mount.Drive(-toThem, mount.Paced(Riding.Paces[3])); // flight
                return true;
            }

            // On a ranged weapon, ride the ring instead of charging in
            if (IsArmed && _weapon.IsRanged) return TickHorseArcher(me, mount, them, toThem, distance);

            // Target behind us and close: ride on straight for a moment before turning back
            float targetDot = distance > 0.001f ? Vector2.Dot(mountFwd, toThem / distance) : 0f;
            float pace = mount.Paced(Riding.Paces[distance > 7f ? 3 : 2]);
            // Starts only when he is behind (dot under -0.3) within 7, and is not restarted until
            // the 1.1 to 2.2 s run ends.
            if (!_ridingOn && targetDot < -0.3f && distance < 7f)
            {
                _ridingOn = true;
                _rideOnUntil = Time.time + Random.Range(1.1f, 2.2f);
            }
            if (_ridingOn)
            {
                if (Time.time < _rideOnUntil) { mount.Drive(me.Steady(mountFwd), pace); return true; }
                _ridingOn = false;
            }

            AimPoint = Aiming.CenterMass(them);
            MountedHands hands = MountedHands.Of(this);
            bool spearTip = IsArmed && MountedHands.CanCouch(_weapon) && hands != null;
            // Perpendicular to the line to him; the horse is steered at a point beside him rather
            // than onto him.
            Vector2 toward = distance > 0.001f ? new Vector2(-toThem.y, toThem.x) / distance : Vector2.zero;
            // A couched spear aims nearly straight at him; otherwise stay a horse half-width in
            // world units plus 0.6 off, to pass alongside.
            float stayWide = spearTip ? 0.1f : mount.HalfWidth * mount.UnitSize + 0.6f;
            mount.Drive(me.Steady((Vector2)them.transform.position + toward * stayWide - me_), pace);

            // Couched and riding straight at him: let the lance arrive.
            if (spearTip && distance < 9f && targetDot > 0.3f) { hands.Couch(); return true; }

            // Reach counts from beyond the horse's own half-width
            float mounted = (_weapon != null ? _weapon.Reach : 0.8f) + mount.HalfWidth * mount.UnitSize + QuarterAbove;
            // The variable says couch, but this is a side swing: only in reach counted from the
            // horse's flank, with the target roughly beside the mount (|dot| under 0.75, not ahead
            // or behind), no swing running or awaited, and stamina to pay for it.
            bool couch = IsArmed && MountedHands.Rideable(_weapon) && distance < mounted && Mathf.Abs(targetDot) < 0.75f
                && !_weapon.IsAttacking && !AwaitingSwing() && CanAffordSwing();
            if (couch)
            {
                // Swing to the side the target is on
                float cross = mountFwd.x * toThem.y - mountFwd.y * toThem.x;
                Stance = cross < 0f ? 1 : -1;
                PressForBlow();
            }
            return true;
        }

        // Mounted archer: keep the ring around the target and shoot once the aim has settled
        private bool TickHorseArcher(Riding riding, Animals.Horse horse, Character them, Vector2 to, float far)
        {
            Vector2 inward = far > 0.001f ? to / far : Vector2.right;
            Vector2 along = new Vector2(-inward.y, inward.x);
            CrossbowWeapon crossbow = _weapon as CrossbowWeapon;
            Firearms.Firearm firearm = _weapon as Firearms.Firearm;
            // Only crossbows and firearms can be unloaded; every other weapon is never reloading
            // here.
            bool reloading = crossbow != null ? !crossbow.Loaded : firearm != null && !firearm.Loaded;

            if (reloading)
            {
                // Reloading implies one of the two is set, so firearm is not null when crossbow
                // is.
                bool loading = crossbow != null ? crossbow.IsReloading : firearm.IsReloading;
                bool far2 = far > RingFar;
                // Beyond RingFar circle with a slight outward drift at Paces[0]; inside it, ride
                // straight away at Paces[2].
                horse.Drive(far2 ? (along - inward * 0.3f) : -inward, horse.Paced(Riding.Paces[far2 ? 0 : 2]));
                if (far2 && !loading && MountedHands.CanLoad(this))
                    SecondaryPressed = true; // begin the reload out of range
                if (loading)
                    riding.LetGo();
                _mountedHold = 0f; // reloading does not count towards the aim
                return true;
            }

            // Ride the ring: drift inward when far, outward when close
            float inRange = Mathf.Clamp((far - 9f) / 3f, -1f, 1f);
            horse.Drive(along + inward * inRange, horse.Paced(Riding.Paces[2]));

            Vector2 wants = Aiming.CenterMass(them);
            AimPoint = MountedHands.KeepOffHorse(this, _weapon, wants);
            Vector2 nudge = AimPoint - wants;

            // On line only when KeepOffHorse left the aim within 0.1 of centre mass and he is
            // under 16 away.
            bool onLine = nudge.sqrMagnitude < 0.01f && far < 16f;
            // How long he holds the aim before loosing, shorter the more skilled he is
            float bornHold = Mathf.Lerp(0.5f, 1.1f, Mathf.Clamp01(skill));
            switch (_weapon)
            {
                case BowWeapon bw:
                    // A bow already drawing keeps its draw off line, but looses only back on line.
                    if (!onLine && !bw.IsPullingBack) break;
                    AttackHeld = true; riding.LetGo();
                    if (bw.IsPullingBack) _mountedHold += Time.deltaTime;
                    if (onLine && _mountedHold >= bornHold) { LeadShot(bw); AttackHeld = false; AttackReleased = true; _mountedHold = 0f; }
                    break;
                case CrossbowWeapon cb:
                    if (!onLine && !cb.IsAiming) break;
                    AttackHeld = true; riding.LetGo();
                    if (cb.IsAiming) _mountedHold += Time.deltaTime;
                    // The crossbow looses on letting go of the button after 0.6 of the hold.
                    if (onLine && _mountedHold >= bornHold * 0.6f) { LeadShot(cb.boltSpeed, cb.arrowPrefab); AttackHeld = false; _looseFrame = Time.frameCount; _mountedHold = 0f; }
                    break;
                default: // one press releases
                    if (!onLine) break;
                    riding.LetGo(); _mountedHold += Time.deltaTime;
                    // A weapon that fires on press waits half the hold, then presses once.
                    if (_mountedHold >= bornHold * 0.5f) { AttackPressed = true; AttackHeld = true; _mountedHold = 0f; }
                    break;
            }
            return true;
        }

        public static event System.Action<NpcBrain, int, Vector2, Vector2?> Gestured;
        internal static void RaiseGesture(NpcBrain who, int kind, Vector2 at, Vector2? beckon) => Gestured?.Invoke(who, kind, at, beckon);
        public bool Occupied => _paused;

        public void NetMirror(State state, Character target, bool edgy)
        {
            if (Current != state) Current = state;
            Target = target;
            // Edgy lasts 1 s past each mirror, so it fades unless refreshed.
            _edgyUntil = edgy ? Time.time + 1f : 0f;
        }
        /// <summary>
        /// A near-zero look keeps the last direction.
        /// </summary>
        public void NetLook(Vector2 look) { if (look.sqrMagnitude > 1e-6f) LookDirection = look; }

        // Drop subscribers left over from a previous play session
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetGestures() => Gestured = null;

        // How many of our men are after this body, recounted every 0.4 s
        public int Pack
        {
            get
            {
                // Pack counts this NPC too, so it is 1 when alone or targetless.
                if (Time.time >= _nextPackCount) { _nextPackCount = Time.time + 0.4f; _pack = CountPack(); }
                return _pack;
            }
        }
        // 0 when alone, 1 at a full pack
        private float PackBoldness => packFull > 1 ? Mathf.Clamp01((Pack - 1) / (float)(packFull - 1)) : 0f;
        private float PackNerve => packNerve * PackBoldness;
        /// <summary>
        /// Example: packPerSlot 2 at Pack 5 gives 2 extra slots.
        /// </summary>
        private int PackExtraSlots => packPerSlot > 0 ? (Pack - 1) / packPerSlot : 0;
        private int CountPack()
        {
            if (Target == null) return 1;
            return 1 + NpcSquad.Willing(this, Target, packRange);
        }

        // With a pack on him, a target who looks or aims away from us is busy with someone else
        private bool TargetDistracted()
        {
            if (Target == null || Pack < 2) return false;
            Vector2 fromMe = transform.position - Target.transform.position;
            if (fromMe.sqrMagnitude < 1e-4f) return false;

            // Not facing us
            if (Vector2.Dot(Target.FacingVector.normalized, fromMe.normalized) < QuarterAbove) return true;
            ProceduralWeapon theirs = WeaponOf(Target);
            // Facing us and not mid-attack or winding up counts as not distracted.
            if (!(theirs is { IsAttacking: true } or MeleeWeapon { IsWindingUp: true })) return false;

            // Attacking, but aiming away from us
            Vector2 fromThem = Target.AimPoint - Target.Drawn;
            return fromThem.sqrMagnitude > 1e-4f && Vector2.Angle(fromThem, fromMe) > 50f;
        }

        /// <summary>
        /// A distracted target is pressed with no hesitation at all.
        /// </summary>
        private float PackHesitation => TargetDistracted() ? 0f : 1f - packPress * PackBoldness;

        private float PackRoom => 1f - packPress * PackBoldness;

        private float ShieldPace => Mathf.Lerp(shieldAdvance, 1f, PackBoldness);

        // Rolled every few seconds: whether this pack member rushes an archer
        private bool RushingArcher()
        {
            if (Time.time >= _nextRushRoll)
            {
                _nextRushRoll = Time.time + Random.Range(2.5f, 4f);
                float odds = packRush * PackBoldness * Mathf.Lerp(0.4f, 1f, Courage) * ByDiscipline(1.3f, 0.6f)
                    * ByAggression(0.7f, 1.3f) + skill * 0.1f;
                // The roll is kept between rerolls, but Pack is checked again on return in case
                // the pack thins meanwhile.
                _rushing = Pack >= 2 && Random.value < odds;
            }
            return _rushing && Pack >= 2;
        }

        private bool TargetHealing => Target != null && Target.Bandaging != null && Target.Bandaging.Active;

        // Go for a target who stops to bandage, after a reaction delay, when nobody else threatens us
        private bool RushTheHealer()
        {
            // Infinity marks not seen; the reaction delay is set once per bandaging.
            if (!TargetHealing || Ranged || Sparing) { _healSeenAt = float.PositiveInfinity; return false; }
            if (float.IsPositiveInfinity(_healSeenAt)) _healSeenAt = Time.time + Reaction();
            return Time.time >= _healSeenAt && AloneWithThem();
        }

        // How much this NPC wants to wade into a crowd that outnumbers us, rechecked every 0.25 s
        public float WadingIn
        {
            get
            {
                if (Time.time < _nextWadeLook) return _wadingIn;
                _nextWadeLook = Time.time + 0.25f;
                _wadingIn = WorkOutWadingIn();
                return _wadingIn;
            }
        }

        private float WorkOutWadingIn()
        {
            if (Ranged || Target == null || Downed || Stamina == null) return 0f;
            IReadOnlyList<Character> around = Around(transform.position, WadeReach);
            int friends = 0, foes = 0;
            for (int i = 0; i < around.Count; i++)
            {
                Character other = around[i];
                if (other == null || other == this || !other.IsAlive || other.IsDown) continue;
                if (Factions.AreAllies(this, other)) friends++;
                else if (Factions.CanHarm(this, other)) foes++;
            }
            // We count among the friends. Example: 4 foes against us and 2 friends leave 1 spare
            // foe.
            int outnumbered = foes - (friends + 1);
            if (outnumbered < 1) return 0f;

            // Zero at 35% stamina or less, full at 80% or more.
            float wind = Stamina.infinite ? 1f : Mathf.InverseLerp(0.35f, 0.8f, Stamina.Fraction);
            float nerve = Mathf.Clamp01(Steel * 0.8f + Practised * 0.5f + Courage * QuarterAbove - 0.3f);
            return Mathf.Clamp01(outnumbered / 2f) * wind * nerve;
        }

        // The enemy in reach who is easiest to finish: hurt, poorly armoured against our weapon, off balance, turned away, close
        private Character QuickestKill()
        {
            IReadOnlyList<Character> around = Around(transform.position, WadeReach);
            ProceduralWeapon mine = Weapon;
            Vector2 me = transform.position;
            Character best = null;
            // Returns null when nobody in reach passes the checks.
            float bestScore = float.MinValue;
            for (int i = 0; i < around.Count; i++)
            {
                Character them = around[i];
                if (them == null || them == this || !them.IsAlive || them.IsDown
                    || !Factions.CanHarm(this, them) || !Quarrel(them) || !BandLets(them)) continue;

                float health = them.Health != null && them.Health.MaxHealth > 0f ? them.Health.Health / them.Health.MaxHealth : 1f;
                float through = mine != null && !mine.IsRanged
                    ? ArmorPiece.Through(them, mine.Mix, Player.Wounds.KindFor(mine.WoundType)) : 1f;
                Vector2 fromThem = me - (Vector2)them.transform.position;
                bool turned = fromThem.sqrMagnitude > 0.01f && Vector2.Dot(them.FacingVector.normalized, fromThem.normalized) < 0.3f;
                // Example: half health adds 0.75, a stagger 0.8, standing 2 away takes off 0.7.
                float score = (1f - health) * 1.5f + Reckoned(through)
                    + (them.IsStaggered || them.GuardRecovering ? 0.8f : 0f)
                    + (turned ? 0.3f : 0f)
                    - fromThem.magnitude * 0.35f
                    + (them == Target ? 0.4f : 0f);
                if (score > bestScore) { bestScore = score; best = them; }
            }
            return best;
        }

        private bool Overwhelming => Target != null && Pack >= 3 && AloneWithThem();

        private bool Tanking => !Ranged && (chivalry > 0f || _theirsThrough < 0.5f) && Overwhelming;

        // No other hostile within 8 m besides the target
        private bool AloneWithThem()
        {
            IReadOnlyList<Character> around = Around(transform.position, 8f);
            Vector2 me = transform.position;
            for (int i = 0; i < around.Count; i++)
            {
                Character other = around[i];
                // Only one who can harm and be harmed both ways counts; 64 is 8 squared.
                if (other != null && other != Target && other != this && other.IsAlive && !other.IsDown
                    && Factions.CanHarm(this, other) && Factions.CanHarm(other, this)
                    && ((Vector2)other.transform.position - me).sqrMagnitude < 64f)
                    return false;
            }
            return true;
        }

        // A practised chaser runs for the spot ahead of a fleeing target instead of following him
        private bool CutOff(out Vector2 spot)
        {
            spot = _cutTo;
            // Needs practice of at least 0.45 and a line weight under 0.3.
            if (Ranged || Target == null || Practised < 0.45f || !TargetGettingAway || LineWeight >= 0.3f)
            {
                _cutter = false;
                return false;
            }
            if (Time.time >= _nextCutLook)
            {
                _nextCutLook = Time.time + 0.25f;
                Vector2 them = SeenPosition;
                Vector2 velocity = SeenVelocity;
                float speed = velocity.magnitude;
                // Under 1.5 speed no cut is made, which also keeps the divide away from zero.
                _cutter = speed >= 1.5f && PicksToCut(them, velocity / speed);
                if (_cutter) _cutTo = CutPoint(them, velocity, speed);
            }
            spot = _cutTo;
            return _cutter;
        }

        // Walk his run forward in quarter seconds until we could get there first
        private Vector2 CutPoint(Vector2 them, Vector2 velocity, float speed)
        {
            Vector2 me = transform.position;
            Vector2 heading = velocity / speed;
            // Floored at 1 so the time estimate never divides by nothing.
            float mySpeed = Mathf.Max(1f, maxSpeed * SprintPace * chaseSpeed);
            Vector2 pack = PackMiddle(them);
            Vector2 ahead = them;
            for (float t = 0.25f; t <= 4f; t += 0.25f)
            {
                float step = speed * 0.25f;
                // The probe reaches 0.6 past the step, and OpenFor takes that 0.6 back off, so a
                // step counts as open only with that margin clear beyond it.
                if (OpenFor(ahead, heading, step + 0.6f) < step)
                {
                    // Blocked ahead: he turns, away from the pack if he can
                    Vector2 side = new Vector2(-heading.y, heading.x);
                    Vector2 away = (ahead - pack).sqrMagnitude > 0.01f ? (ahead - pack).normalized : side;
                    Vector2 turn = Vector2.Dot(side, away) >= 0f ? side : -side;
                    if (OpenFor(ahead, turn, step + 0.6f) >= step) heading = turn;
                    else if (OpenFor(ahead, -turn, step + 0.6f) >= step) heading = -turn;
                    else return ahead;
                }
                ahead += heading * step;
                // Cut here once we reach the point in 85% of his time. Example: point 6 away,
                // mySpeed 5 gives 1.2 s, which first passes at t = 1.5 (1.5 × 0.85 = 1.275).
                if (Vector2.Distance(me, ahead) / mySpeed <= t * 0.85f) return ahead;
            }
            // Unreached after 4 s: run for the furthest point traced.
            return ahead;
        }

        private Vector2 PackMiddle(Vector2 them)
        {
            Vector2 sum = Vector2.zero;
            int count = 0;
            foreach (NpcBrain mate in NpcSquad.After(Target))
            {
                if (mate.Downed || !Factions.AreAllies(this, mate)) continue;
                sum += (Vector2)mate.transform.position;
                count++;
            }
            // With no mates the pack middle is the runner himself, and he turns to the side.
            return count > 0 ? sum / count : them;
        }

        // Only a few of the pack cut off, and never the nearest chaser
        private bool PicksToCut(Vector2 them, Vector2 run)
        {
            NpcBrain nearest = NpcSquad.Nearest(this, Target);
            // The nearest chaser keeps following, so the runner is never left without someone on
            // his heels.
            if (nearest == null || nearest == this) return false;

            float mine = Vector2.Dot(((Vector2)transform.position - them).normalized, run);
            int chasers = 0, aheadOfMe = 0;
            foreach (NpcBrain mate in NpcSquad.After(Target))
            {
                if (mate.Downed || !mate.IsFighting || mate.IsRangedFighter || !Factions.AreAllies(this, mate)) continue;
                chasers++;
                if (mate != this && mate != nearest
                    && Vector2.Dot(((Vector2)mate.transform.position - them).normalized, run) > mine)
                    aheadOfMe++;
            }
            // Needs two chasers, and fewer mates further along his run than max(1, (chasers-1)/3).
            // Example: 7 chasers allow one ahead of us, 10 allow two.
            return chasers >= 2 && aheadOfMe < Mathf.Max(1, (chasers - 1) / 3);
        }

        // How far one can walk from a point in a direction before the ground stops
        private static float OpenFor(Vector2 from, Vector2 way, float reach)
        {
            for (float d = 0.25f; d <= reach; d += 0.25f)
            {
                // Returns the last open sample less the 0.6 margin, floored at 0. Example: blocked
                // at 1.0 gives 0.15.
                if (!NavGrid.Walkable(from + way * d)) return Mathf.Max(0f, d - 0.25f - 0.6f);
            }
            return reach;
        }

        private bool OnHookOpening => Time.time < _hookOpenUntil && Target != null && Target == _hookSeenOn;

        // Join in when a squad mate has opened someone up
        private void JoinHook()
        {
            if (Ranged || Committed || Current == State.Attack || IsStaggered || Sparing) return;

            float reach = (Weapon != null ? Weapon.Reach : unarmedRange)
                + Mathf.Lerp(0.8f, 2.5f, Practised) * (1f - LineWeight) + 0.3f;
            Character opening = NpcSquad.HookOpen(this, reach + 1f, out float seenAt, out float openUntil);
            if (opening == null) return;

            // Roll once for each new opening, by target or by time seen.
            if (opening != _hookSeenOn || seenAt != _hookSeenAt)
            {
                _hookSeenOn = opening;
                _hookSeenAt = seenAt;
                _hookGoAt = seenAt + Reaction() * 0.8f;
                float odds = Mathf.Lerp(0.25f, 0.95f, Practised) * Mathf.Lerp(0.6f, 1.1f, Courage) * ByAggression(0.8f, 1.2f);
                _hookGoing = Random.value < odds;
            }
            // An opening that has closed, or a lost roll, is let pass.
            if (!_hookGoing || Time.time < _hookGoAt || Time.time >= openUntil || !WillFight || !CanAffordSwing()) return;

            // Searched at reach plus 1, but joins only once inside reach.
            if (Vector2.Distance(transform.position, opening.transform.position) > reach) return;
            _hookGoing = false;

            Target = opening;
            _committed = true;
            _punishUntil = openUntil;
            _hookOpenUntil = openUntil;
            if (DistanceToTarget <= AttackDistance + 0.3f && (Stamina == null || !Stamina.Winded))
            {
                EnterAttack();
                // Example: practised 1 gives 0.6 of the usual windup, never below MinWindup, then
                // scaled by HurtHands.
                _timer = _windup = Mathf.Max(MinWindup, WindupTime() * Mathf.Lerp(PressStep, 0.6f, Practised)) * HurtHands;
                _delayLeft = 0f;
                _feintPlanned = false;
                SteppedIn();
                return;
            }
            EnterChase();
            IsSprinting = true;
        }

        private Shield OwnPavise => _pavise != null && _pavise.Planted && _pavise.PlantedBy == this ? _pavise : null;

        // Our planted pavise stands between us and them
        private bool PaviseCovers(Character them)
        {
            Shield pavise = OwnPavise;
            // Covers only within 7 of the pavise, with them over 1 from it and inside PaviseArc of
            // its face.
            if (pavise == null || them == null || Vector2.Distance(transform.position, pavise.PlantedAt) > 7f) return false;
            Vector2 fromIt = (Vector2)them.transform.position - pavise.PlantedAt;
            return fromIt.sqrMagnitude > 1f && Vector2.Angle(pavise.Outward, fromIt) < PaviseArc;
        }

        /// <summary>
        /// 0.45 behind the face; our own spot when no pavise stands.
        /// </summary>
        private Vector2 PaviseLee => OwnPavise != null
            ? OwnPavise.PlantedAt - OwnPavise.Outward * 0.45f
            : (Vector2)transform.position;

        // A crossbowman plants a pavise facing his target, or picks up one that no longer covers him
        private bool MindPavise(float distance)
        {
            // The 1 s timer is set only once these checks pass.
            if (!(Weapon is CrossbowWeapon) || _inventory == null || Target == null || Time.time < _nextPaviseLook
                || distance < rangedTooClose + 2f || distance > PaviseRange || PaviseCovers(Target)) return false;

            _nextPaviseLook = Time.time + 1f;
            Shield planted = OwnPavise;
            // Taken up only close by and with nothing else to plant.
            if (planted != null && Vector2.Distance(transform.position, planted.PlantedAt) < TakeFrom && _inventory.Plantable() == null)
            {
                planted.TakeUp(this);
                return true;
            }

            Vector2 facing = (Vector2)Target.transform.position - (Vector2)transform.position;
            Shield pavise = _inventory.PlantNow(facing);
            if (pavise == null) return false;
            _pavise = pavise;
            return true;
        }

        private bool KeepBehindPavise()
        {
            if (!PaviseCovers(Target) || Away(PaviseLee) <= 0.35f) return false;
            MoveAlong(PaviseLee, chaseSpeed);
            AimAt(Target);
            return true;
        }

        // Out of the fight: walk back and take the pavise up again, or forget it when it is too far
        private bool FetchPavise()
        {
            Shield pavise = OwnPavise;
            if (pavise == null || Target != null || Dreading) return false;

            float away = Away(pavise.PlantedAt);
            // Beyond PaviseFetch it is forgotten; within 1.1 it is taken up.
            if (away > PaviseFetch)
            {
                _pavise = null;
                return false;
            }
            if (away > 1.1f)
            {
                MoveAlong(pavise.PlantedAt, walkSpeed);
                return true;
            }
            MoveInput = Vector2.zero;
            pavise.TakeUp(this);
            _pavise = null;
            return true;
        }

        public Character HeardLast { get; private set; }

        public NpcSenses Senses => _senses;
    }
}
