/*
 * Decides whether this NPC should go for a weapon lying loose or thrown nearby, scoring each
 * weapon against the current distance to its target and checking that a path reaches it.
 * Reachability tries a straight line first, then one cached navigation query at a time; pickups
 * found unreachable are blacklisted for a while. Band orders from NpcBand (rout, engage, shoot,
 * follow) steer targets and movement to the band slot. Witnessing builds a per-NPC reputation
 * table that fades over time. Static hooks on Damagable events, installed after scene load, tell
 * nearby brains about violence and record fallen bodies that brains later notice.
 */
using System.Collections.Generic;
using Core;
using static Core.Enums;
using Environment;
using MyBox;
using Unity.Netcode;
using UnityEngine;

namespace Player {
    public partial class NpcBrain : Character, ISimLodBody, INpcMind {
        /// <summary>
        /// Returns null on any bail-out: already committed, unwilling to arm, no senses, already
        /// inside the target's reach, band busy, or EnemiesNear(3f) reporting any. A thrown weapon
        /// is judged only by ThrownWorthTaking. Any other weapon must be within fetchRange and not
        /// closer to the target. If WayTo answers Unknown, this returns null for now and asks again
        /// on a later call.
        /// </summary>
        private WeaponPickup FetchWorthIt() {
            if (Committed || !WillArm || !_senses || InTheirReach(DistanceToTarget)) return null;
            if (BandAtWork || EnemiesNear(3f) > 0) return null;

            var loose = _senses.LooseWeapon;
            if (loose && ThrownAtIt(loose)) return ThrownWorthTaking(loose) ? loose : null;
            if (!loose || !Near(loose, fetchRange) || TheyGetThereFirst(loose)) return null;

            var mine = Weapon;
            float distance = DistanceToTarget;
            // For the weapon this NPC lost, the bar is PressStep. For any other weapon it moves
            // from TakeReach at skill 0 to betterBy at skill 1, so skill 0.5 gives their midpoint.
            float edge = loose == _lost ? PressStep : Mathf.Lerp(TakeReach, betterBy, Mathf.Clamp01(skill));
            if (Worth(loose.Weapon, distance) <= Worth(mine, distance) * edge) return null;
            return WayTo(loose) == Way.Yes ? loose : null;
        }

        /// <summary>
        /// Refuses when an unarmed thrower stands within 6 units and is at least as close to the
        /// landing spot as this NPC.
        /// </summary>
        private bool ThrownWorthTaking(WeaponPickup loose) {
            var thrower = loose.ThrownBy;
            var at = (Vector2)loose.transform.position;
            if (thrower && Unarmed(thrower) && Vector2.Distance(thrower.transform.position, transform.position) < 6f
                && Vector2.Distance(at, transform.position) >= Vector2.Distance(at, thrower.transform.position)) return false;
            if (TheyGetThereFirst(loose)) return false;
            // _thrownJudged and _thrownTake keep one random answer per thrown pickup, so asking
            // every frame does not reroll. The chance runs from 0.35 to PressStep as Practised
            // goes from 0 to 1.
            if (loose != _thrownJudged) {
                _thrownJudged = loose;
                // the coin is kept for this throw and flipped again for the next one
                _thrownTake = UnityEngine.Random.value < Mathf.Lerp(0.35f, PressStep, Practised);
            }
            return _thrownTake && WayTo(loose) == Way.Yes;
        }

        /// <summary>
        /// A negative carried slot means BestCarried found nothing, so anything but a known No will
        /// do, and Unknown counts. Otherwise the path must be confirmed, uncontested and in range.
        /// The pickup must also be the lost weapon or beat the carried one by more than 10%.
        /// </summary>
        private bool RatherFetch(WeaponPickup loose, int carried) {
            var to = WayTo(loose);
            if (carried < 0) return to != Way.No;
            if (to != Way.Yes || TheyGetThereFirst(loose) || ThrownAtIt(loose)) return false;
            if (!Near(loose, fetchRange)) return false;
            float distance = DistanceToTarget;
            return loose == _lost || Worth(loose.Weapon, distance) > Worth(WeaponIn(carried), distance) * 1.1f;
        }

        // pickups known to be out of reach, each for a few seconds
        internal bool NoWayTo(WeaponPickup pickup) {
            // Each entry pairs a pickup with its expiry time. Expired or destroyed entries are
            // pruned during the scan, which runs backwards so RemoveAt skips nothing.
            if (_noWay == null || !pickup) return false;
            for (int i = _noWay.Count - 1; i >= 0; i--) {
                if (!_noWay[i].Item1 || Time.time >= _noWay[i].Item2) _noWay.RemoveAt(i);
                else if (_noWay[i].Item1 == pickup) return true;
            }
            return false;
        }

        private void MarkNoWay(WeaponPickup pickup) {
            if (!pickup) return;
            (_noWay ??= new List<(WeaponPickup, float)>(2)).Add((pickup, Time.time + 6f));
            // Drops any cached Yes so it cannot outrank the new No.
            if (_wayOk == pickup) _wayOk = null;
        }

        // straight line first; otherwise one path query at a time, answered on a later frame
        private Way WayTo(WeaponPickup pickup) {
            // Order of checks: blacklist, then a Yes cached for 2 seconds, then a walkable
            // straight line, then the pending query.
            if (!pickup || NoWayTo(pickup)) return Way.No;
            var at = (Vector2)transform.position;
            var to = (Vector2)pickup.transform.position;
            if (pickup == _wayOk && Time.time < _wayOkUntil) return Way.Yes;
            if (Core.NavPath.IsWalkable(at, to)) return Way.Yes;
            // Only a job started for this same pickup is consumed. A failed result blacklists the
            // pickup, and a good one is cached for 2 seconds.
            if (_wayJob != null && _wayFor == pickup) {
                if (!_wayJob.Done) return Way.Unknown;
                var finished = _wayJob;
                _wayJob = null;
                _wayFor = null;
                if (!WalkableTo(finished, to)) { MarkNoWay(pickup); return Way.No; }
                _wayOk = pickup; _wayOkUntil = Time.time + 2f;
                return Way.Yes;
            }
            // A job still running for another pickup makes this one wait. A finished job for
            // another pickup is simply replaced below.
            if (_wayJob != null && !_wayJob.Done) return Way.Unknown;
            _wayJob = Core.NavGrid.Ask(at, to);
            // If Ask returns null, nothing is pending, and the next call asks again.
            _wayFor = _wayJob != null ? pickup : null;
            return Way.Unknown;
        }

        // the path must end at the weapon and not be a long detour
        private static bool WalkableTo(Core.NavGrid.Job job, Vector2 there) {
            var corners = job.corners;
            // With no corners the end falls back to the start point. That case fails anyway on the
            // corner count below.
            var end = corners.Count > 0 ? corners[corners.Count - 1] : job.from;
            if (!job.found || corners.Count < 2 || (end - there).sqrMagnitude > 1.4f * 1.4f) return false;
            // An end between 0.6 and 1.4 units from the weapon needs a walkable straight line to
            // bridge the gap.
            if ((end - there).sqrMagnitude > 0.6f * 0.6f && !Core.NavGrid.WalkLine(end, there)) return false;
            var length = 0f;
            for (int i = 1; i < corners.Count; i++) length += Vector2.Distance(corners[i - 1], corners[i]);
            var direct = Vector2.Distance(job.from, there);
            // Allowed length is the larger of direct × FetchDetour and direct + 2.5. A 4-unit
            // direct distance therefore always allows at least 6.5.
            return length <= Mathf.Max(direct * FetchDetour, direct + 2.5f);
        }

        // how much a weapon is worth to this one at the given distance
        private float Worth(ProceduralWeapon weapon, float distance) {
            // Ranged weapons get near-binary scores: 1000 when usable at this distance, 0.01 when
            // not.
            if (!weapon || !weapon.IsWeapon) return 0f;
            if (weapon is CrossbowWeapon bow) {
                if (bow.Loaded) return distance >= pointBlank ? 1000f : 0.01f;
                if (SpanTooLate(bow, distance)) return 0.01f;
            }
            if (weapon is Firearms.Firearm gun) {
                // Burst guns score 0, the same as having no weapon, so BestCarried never picks
                // them.
                if (gun.Burst) return 0f;
                return (gun.Loaded || !gun.muzzleLoader || distance >= 6f) ? 1000f : 0.01f;
            }
            if (weapon.IsRanged) {
                // The weapon already held is judged against bowRange.y. Any other is judged
                // against bowRange.x.
                return distance >= (weapon == _weapon ? bowRange.y : bowRange.x) ? 1000f : 0.01f;
            }
            var blow = weapon.GetComponentInChildren<WeaponDamage>(true);
            // Melee score is damage plus 0.35 of poise damage. Without a WeaponDamage component,
            // PaviseFetch is used.
            float hurt = blow ? blow.damage + blow.poiseDamage * 0.35f : PaviseFetch;
            float myDamage = Target ? ArmorPiece.Through(Target, weapon.Mix, Wounds.KindFor(weapon.WoundType)) : 1f;
            // Skill decides how much armour counts. At skill 0 the factor is 1. From skill 2/3 up,
            // the full square root applies. If Through gives 0.25 and skill is 1/3, the factor is
            // Lerp(1, 0.5, 0.5) = 0.75.
            myDamage = Mathf.Lerp(1f, Mathf.Sqrt(myDamage), Mathf.Clamp01(skill * 1.5f));
            // Reach 1.3 scores 1, as long as TakeFrom is at least 1. Very short reaches floor at
            // 0.6.
            float reach = Mathf.Clamp(weapon.Reach / 1.3f, 0.6f, TakeFrom);
            float size = weapon.Size switch {
                WeaponSize.Small => 0.8f, WeaponSize.Large => 1.15f, _ => 1f
            };
            // One-handed weapons get shieldWorth when a shield is worn or stowed.
            float defence = weapon.oneHanded && (Shield.On(this) || CarriedShield() >= 0) ? shieldWorth : 1f;
            return hurt * myDamage * reach * size * defence;
        }

        // the most valuable weapon slot that is carried and not out
        private int BestCarried(float distance, out float worth) {
            // Scans slots 0–4, skipping empty slots and the one currently out. Ties keep the
            // earlier slot. Returns -1 with worth 0 when no weapon scores above 0.
            worth = 0f;
            int best = -1;
            for (int i = 0; i < 5; i++) {
                var weapon = WeaponIn(i);
                if (weapon == null || _inventory.IsOut(_inventory.InSlot(i))) continue;
                float w = Worth(weapon, distance);
                if (w > worth) { worth = w; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Yields only equipped, enabled pickups that really are weapons; otherwise null.
        /// </summary>
        private ProceduralWeapon WeaponIn(int slot) =>
            _inventory != null && _inventory.InSlot(slot) is WeaponPickup w && w.IsEquipped && w.Weapon && w.Weapon.enabled && w.Weapon.IsWeapon
                ? w.Weapon : null;

        /// <summary>
        /// First slot holding a stowed shield owned by this NPC, or -1.
        /// </summary>
        private int CarriedShield() {
            for (int i = 0; i < 5; i++)
                if (_inventory != null && _inventory.InSlot(i) is Shield z && z.Stowed && z.Owner == this) return i;
            return -1;
        }

        /// <summary>
        /// Without a target the distance is 0, so ranged weapons are scored as at point blank; any
        /// positive score still counts.
        /// </summary>
        private bool CarriesAWeapon => _inventory != null && BestCarried(Target ? DistanceToTarget : 0f, out _) >= 0;

        private bool InTheirReach(float distance) {
            var weapon = WeaponOf(Target);
            // The zone is the target's melee reach plus 1.2. If the target is unarmed or ranged,
            // it is 2 units.
            return distance < (weapon && !weapon.IsRanged ? weapon.Reach : 0.8f) + 1.2f;
        }

        private bool Near(WeaponPickup pickup, float range) =>
            pickup && Vector2.Distance(transform.position, pickup.transform.position) <= range;

        /// <summary>
        /// Uses SeenPosition rather than the target's transform. The target counts as first even
        /// when up to 0.5 units farther away.
        /// </summary>
        private bool TheyGetThereFirst(WeaponPickup pickup) {
            if (!Target) return false;
            float mine = Vector2.Distance(transform.position, pickup.transform.position);
            return Vector2.Distance(SeenPosition, pickup.transform.position) < mine + 0.5f;
        }
        public NpcBand Band { get; internal set; }
        public bool ArmedToShoot => Ranged;
        public bool LongReach { get { var w = Weapon; return w is not null && !w.IsRanged && w.Reach >= 2f; } }
        internal IReadOnlyList<Character> InSight => _senses ? _senses.Visible : null;
        internal void Call(string bark) => Speak(bark, true);

        private bool BandLets(Character enemy) => Band == null || Band.Lets(this, enemy);
        /// <summary>
        /// Morale 0.6 gives 0, morale 1 gives 0.2, and morale 0 gives -0.3.
        /// </summary>
        private float BandNerve => Band == null ? 0f : (Band.Morale - 0.6f) * 0.5f;
        private bool InLine => Band != null && Band.Formation == NpcBand.Shape.Line;
        private bool BandResting => Band != null && Target == null && !Frightened;
        public bool BandRear => BandResting && !Band.AtFront(this);
        private bool BandAtWork => Band is { Given: NpcBand.Order.Advance or NpcBand.Order.Engage or NpcBand.Order.Shoot };
        /// <summary>
        /// TickAll can clear Band, so Band is checked again after it.
        /// </summary>
        private void MindBandOrders() {
            if (Band == null) return;
            NpcBand.TickAll();
            if (Band == null) return;

            var order = Band.OrderFor(this);
            // While routing, once a second FeetMoved is added to _shaken, capped at maxShaken, and
            // the band's enemy middle is dreaded. Nothing else is decided.
            if (order == NpcBand.Order.Rout) {
                if (Time.time >= _nextRoutLook) {
                    _nextRoutLook = Time.time + 1f;
                    _shaken = Mathf.Min(maxShaken, _shaken + FeetMoved);
                    Dread(Band.EnemyMiddle);
                    React();
                }
                return;
            }
            // Melee fighters with enough LineWeight in a fighting band use line targeting and skip
            // the rest.
            if (order == NpcBand.Order.Engage && Band.Fights && !ArmedToShoot && LineWeight >= 0.3f) {
                MindLineTarget();
                MindIntention();
                return;
            }
            // Under Engage the band leader chooses its own intention; everyone else follows.
            var wanted = order == NpcBand.Order.Engage && Band.Leads(this) ? Leading() : Intention.Follow;
            if (Doing != wanted) Become(wanted);
            if (order == NpcBand.Order.Engage) {
                var mine = Band.Assigned(this);
                if (mine is not null && mine != Target && !Committed && Current != State.Attack && !LetsBe(mine) && !LetsPass(mine)) { Target = mine; React(); }
            }
            // Idle ranged members under Shoot take the nearest known enemy within 20 units.
            if (order == NpcBand.Order.Shoot && ArmedToShoot && Target == null && !Frightened) {
                var near = Band.NearestKnown(transform.position, 20f);
                if (near is not null && !LetsBe(near) && !LetsPass(near))  { Target = near; React(); }
            }
            // A target the band disallows is dropped unless this NPC is committed, attacking, or
            // holding a grudge against it.
            if (Target != null && !Committed && Current != State.Attack && !Band.Lets(this, Target) && Target != _grudge) { Target = null; React(); }
        }
        private bool KeepBandPlace(float distance) {
            // Applies only under Shoot, with the target outside rangedTooClose. Returning true
            // means movement was handled here while aiming at the target.
            if (Band == null || Band.OrderFor(this) != NpcBand.Order.Shoot || distance < rangedTooClose) return false;
            var spot = Band.Slot(this);
            if (Away(spot) <= 1.2f) return false;
            MoveAlong(spot, chaseSpeed);
            AimAt(Target);
            return true;
        }
        private float BandShootRange => Band is { } b && b.OrderFor(this) == NpcBand.Order.Shoot ? 20f : 0f;

        /// <summary>
        /// Stands still within 0.25 of the slot. Under 6 units with a clear straight line it walks
        /// directly, running beyond 1.5. Otherwise it follows a path. Returns true whenever there
        /// is a band.
        /// </summary>
        private bool MindBand() {
            if (Band == null) return false;
            var spot = Band.Slot(this);
            var mine = (Vector2)transform.position;
            float gap = Vector2.Distance(mine, spot);
            if (gap <= 0.25f) MoveInput = Vector2.zero;
            else if (gap < 6f && Core.NavPath.IsWalkable(mine, spot)) Walk(spot - mine, gap > 1.5f ? chaseSpeed : walkSpeed);
            else MoveAlong(spot, chaseSpeed);
            // face where he's going while walking to the slot, the band's way once there
            SetFacingOverride(gap > 1.5f && MoveInput.sqrMagnitude > 0.01f ? MoveInput : Band.Facing);
            return true;
        }
        /// <summary>
        /// Adds 4 when the place is on another level. A spot 3 units off on a different platform
        /// reads as 7.
        /// </summary>
        public float Away(Vector2 place) => Vector2.Distance(transform.position, place) + (Levels.On(this) != Platform.At(place) ? 4f : 0f);
        /// <summary>
        /// Infinity without a target, so every range check against it fails.
        /// </summary>
        private float DistanceToTarget => Target ? Vector2.Distance(transform.position, Target.transform.position) + (Levels.Apart(this, Target) ? 4f : 0f) : float.PositiveInfinity;

        /// <summary>
        /// Reasons are checked in order: factions that start fights, a live grudge, an NPC already
        /// fighting this one or its allies, then a violent reputation.
        /// </summary>
        private bool Quarrel(Character other) {
            if (!other || other == this || !other.IsAlive || !Factions.CanHarm(this, other)) return false;
            if (Factions.StartsFightsWith(this, other) && !LetsPass(other)) return true;
            if (other == _grudge && Grudging) return true;
            if (other is NpcBrain busy && busy.Target && (busy.IsFighting || busy.Current == State.Attack)
                && (busy.Target == this || Factions.AreAllies(this, busy.Target))) return true;
            return KnownViolent(other);
        }

        /// <summary>
        /// Picks the nearest of the target, squadmates from NpcSquad.After, a visible grudge and
        /// the sensed hostile. To count, it must be strictly closer than within.
        /// </summary>
        private Character ThreatNear(float within) {
            var here = (Vector2)transform.position;
            Character nearest = null;
            float best = within;
            void Consider(Character who) {
                if (!who || who == this || !who.IsAlive || !Factions.CanHarm(this, who)) return;
                float d = Vector2.Distance(here, who.transform.position);
                if (d < best) { best = d; nearest = who; }
            }
            Consider(Target);
            foreach (var squadmate in NpcSquad.After(this)) Consider(squadmate);
            if (Grudging && _senses && _senses.Sees(_grudge)) Consider(_grudge);
            if (_senses) Consider(_senses.Hostile);
            return nearest;
        }

        private Character ThreatNearPoint(Vector2 at, float within) {
            Character found = null;
            float best = within;
            // Scans every character, counting only the current target or anyone this NPC would
            // quarrel with.
            for (int c = 0; c < Character.All.Count; c++) {
                var who = Character.All[c];
                if (!who || who == this || !who.IsAlive) continue;
                if (who != Target && !Quarrel(who)) continue;
                float d = Vector2.Distance(at, who.transform.position);
                if (d < best) { best = d; found = who; }
            }
            return found;
        }

        private bool EnemyAbout(float within) => Target && Target.IsAlive && DistanceToTarget < within && _memory.Warm;

        private bool KnownViolent(Character other) {
            // A wantedToFear of 0 or less turns this off. Otherwise reputation at the threshold,
            // or HeardViolent, marks a character.
            return wantedToFear > 0f && other && (_reputation.TryGetValue(other, out float looks) && looks >= wantedToFear || HeardViolent(other));
        }

        public float ReputationOf(Character other) => other && _reputation.TryGetValue(other, out var looks) ? looks : 0f;
        public void Witness(Character doer, float amount) {
            // Ignores non-positive amounts and characters this NPC cannot harm. Totals cap at 10.
            if (!doer || doer == this || amount <= 0f || !Factions.CanHarm(this, doer)) return;
            _reputation.TryGetValue(doer, out var had);
            _reputation[doer] = Mathf.Min(had + amount, 10f);
        }

        private void FadeReputation() {
            // Runs at most once a second and scales the fade by elapsed time. Reputation 3 with
            // fade 0.5 over 1.2 s leaves 2.4. Keys are copied into FadeBuffer first because the
            // dictionary is changed inside the loop.
            if (_reputation.Count == 0 || Time.time - _lastReputationFade < 1f) return;
            float elapsed = Time.time - _lastReputationFade;
            _lastReputationFade = Time.time;
            FadeBuffer.Clear();
            FadeBuffer.AddRange(_reputation.Keys);
            foreach (var who in FadeBuffer) {
                // Destroyed or dead characters fade straight to 0 and are removed.
                float left = who && who.IsAlive ? _reputation[who] - reputationFade * elapsed : 0f;
                if (left <= 0f) _reputation.Remove(who);
                else _reputation[who] = left;
            }
        }

        public static void SawHarm(Character doer, Character victim) {
            if (!doer || !victim || doer == victim) return;
            var at = (Vector2)victim.transform.position;
            for (int i = 0; i < Character.All.Count; i++) {
                // Credits every living NPC with senses, other than the doer, that can see the
                // spot. It must be the victim, an ally of the victim, or the victim must be a
                // civilian.
                if (Character.All[i] is not NpcBrain other || other == doer || !other.IsAlive || other._senses == null) continue;
                if ((other == victim || Factions.AreAllies(other, victim) || victim.faction == Faction.Civilian) && other._senses.CanSeePoint(at))
                    other.Witness(doer, other.witnessedHarm);
            }
        }

        /// <summary>
        /// Clears the static list at startup so it begins empty each run, even when domain reload
        /// is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetFallen() => Bodies.Clear();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void HookBystanders() {
            // -= first, so running this again doesn't subscribe the handlers twice
            Damagable.AnyDamaged -= ViolenceSeen;
            Damagable.AnyDamaged += ViolenceSeen;
            Damagable.AnyDied -= Fell;
            Damagable.AnyDied += Fell;
        }

        /// <summary>
        /// Keeps the most recent deaths, trimmed to 64 by the handler below.
        /// </summary>
        public static readonly List<Fallen> Dead = new();

        // who fell and when
        public struct Fallen { public Character who; public float at; }

        static NpcBrain() {
            Damagable.AnyDied += dead => {
                if (!dead || !dead.Owner) return;
                Dead.Add(new Fallen { who = dead.Owner, at = Time.time });
                if (Dead.Count > 64) Dead.RemoveAt(0);
            };
        }

        private static void Fell(Damagable dead) {
            if (!dead || dead.Owner is not { } gone) return;
            // Drops destroyed entries, then evicts the oldest at 48 entries.
            Bodies.RemoveAll(f => f == null);
            if (Bodies.Count >= 48) Bodies.RemoveAt(0);
            Bodies.Add(gone);
        }

        // the server tells every brain that can see the victim
        private static void ViolenceSeen(Damagable hurt, Character attacker, float damage) {
            // Does nothing on clients. Reputation is updated for every witness. Only brains within
            // 14 units with sight of the victim also react, and downed, paused or puppet brains
            // are skipped.
            if (Net.Authority.IsClient || !hurt || !attacker || damage <= 0f || hurt.Owner is not { } victim || victim == attacker) return;
            SawHarm(attacker, victim);
            var at = (Vector2)victim.transform.position;
            for (int i = 0; i < Character.All.Count; i++) {
                if (Character.All[i] is not NpcBrain other || other == victim || other == attacker || !other.IsAlive || other.Downed
                    || other._paused || !other._senses || Net.Authority.IsPuppet(other)) continue;
                if (((Vector2)other.transform.position - at).sqrMagnitude > 14f * 14f || !other._senses.CanSeePoint(at)) continue;
                other.SawViolence(attacker, victim, at);
            }
        }

        private void SawViolence(Character attacker, Character victim, Vector2 at) {
            // Soldiers confront attackers of their own side when they can harm them; otherwise
            // they investigate the spot.
            if (Fighting) return;
            bool ours = Factions.AreAllies(this, victim) || victim.faction == Faction.Civilian;
            float distance = Vector2.Distance(transform.position, at);
            if (faction == Faction.Soldier) {
                if (ours && Factions.CanHarm(this, attacker)) { Provoke(attacker); return; }
                if (Current != State.Investigate) {
                    _edgyUntil = Mathf.Max(_edgyUntil, Time.time + edgyFor);
                    EnterInvestigate(at, false);
                }
                return;
            }
            if (Frightened) return;
            // Others flee from an attack on their side, from violence within 6 units, or when
            // their courage is below suspicionCourage. Otherwise they glance over, stay edgy for
            // half of edgyFor, and bark.
            if (ours || distance < 6f || Courage < suspicionCourage) {
                Dread((Vector2)attacker.transform.position);
                React();
                return;
            }
            LookToward(((Vector2)attacker.transform.position - (Vector2)transform.position).normalized);
            _edgyUntil = Mathf.Max(_edgyUntil, Time.time + edgyFor * 0.5f);
            BarkCaller.Remark(this, "startled", false);
        }

        private bool NoticeBodies() {
            // Looks again after a random 0.8–TakeFrom seconds. Past 32 entries the seen set
            // resets, so old bodies can be noticed again.
            if (Time.time < _nextBodyLook || !_senses) return false;
            _nextBodyLook = Time.time + UnityEngine.Random.Range(0.8f, TakeFrom);
            if (_bodiesSeen.Count > 32) _bodiesSeen.Clear();
            foreach (var body in Bodies) {
                if (!body || body.IsAlive || _bodiesSeen.Contains(body)) continue;
                var at = (Vector2)body.transform.position;
                // Only bodies within 7 units and in sight count. At most one body is handled per
                // call, because every branch returns.
                if (((Vector2)transform.position - at).sqrMagnitude > 7f * 7f || !_senses.CanSeePoint(at)) continue;
                _bodiesSeen.Add(body);
                bool friend = Factions.AreAllies(this, body);
                if (faction == Faction.Soldier) {
                    BarkCaller.Remark(this, friend ? "friend_dead" : "found_body", true);
                    _edgyUntil = Mathf.Max(_edgyUntil, Time.time + edgyFor);
                    EnterInvestigate(at, false);
                    return true;
                }
                BarkCaller.Remark(this, friend ? "friend_dead" : "gore", true);
                TellTheWatch(body, at);
                if (Courage < suspicionCourage) {
                    Dread(at);
                    React();
                    return true;
                }
                LookToward((at - (Vector2)transform.position).normalized);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns the torso only while the character is ragdolled, otherwise null.
        /// </summary>
        private static Transform TorsoOf(Character who) {
            if (!who) return null;
            var ragdoll = who.GetComponent<Ragdoll>();
            return ragdoll && ragdoll.IsRagdolled ? ragdoll.Torso : null;
        }

        public bool Edgy => Time.time < _edgyUntil;

        public Character Grudge => Grudging ? _grudge : null;
        /// <summary>
        /// A grudge ends when its time runs out or the attacker dies.
        /// </summary>
        private bool Grudging => _grudge && _grudge.IsAlive && Time.time < _grudgeUntil;

        private Character GrudgeInSight() => Grudging && _senses && _senses.Sees(_grudge) ? _grudge : null;

        /// <summary>
        /// Sets the grudge timer and the edgy timer afresh from now.
        /// </summary>
        private void HoldGrudge(Character attacker) {
            if (!attacker || attacker == this) return;
            _grudge = attacker;
            _grudgeUntil = Time.time + GrudgeTime;
            _edgyUntil = Time.time + edgyFor;
        }
    }
}
