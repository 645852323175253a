/*
 * Gives an NPC its in-fight judgement, its march behaviour and its handling of confrontations over
 * offences. The armour reads compare how much of a weapon's wound kind passes the NPC's own cover
 * (_ownCover) and its target's (_theirCover), both filled by LookAtHarness, and feed choices such
 * as trusting its harness, shrugging off a small loss or naming a weak lane. Initiative blends
 * aggression, fury, edge, nearby numbers, wounds and a winded state into a value it recomputes
 * only every QuarterAbove seconds. Marched runs a marching unit: it looks for prey, holds archers
 * in range, batters a barring gate near its path, or walks to its band slot or march point while
 * checking whether it is stuck. The confrontation methods keep one suspect and one case at a time:
 * Confront opens or raises the case, Open records the suspect and a way out, and Close clears that
 * state and reports the end to Justice.
 */
using System.Linq;
using Core;
using Dialogue;
using Environment;
using Life;
using Law;
using Net;
using Net.Npcs;
using Player;
using UnityEngine;

namespace Player
{
    public partial class NpcBrain : Character, ISimLodBody, INpcMind
    {
        /// <summary>
        /// Estimates what share of the opponent's coming blow passes this NPC's cover, using the
        /// wound kind of the opponent's current grip and strike.
        /// </summary>
        float LandsThrough(MeleeWeapon theirs)
        {
            var kind = Wounds.KindFor(theirs.KindOf(theirs.CurrentGrip, theirs.Current));
            // While the opponent is swinging, the lane of the live strike counts; otherwise the
            // lane it will use next. Lane 0 is weighted mostly to the head, any other lane mostly
            // to the torso.
            bool strike = theirs.IsAttacking ? theirs.StrikeLane == 0 : theirs.NextLane == 0;
            // Example: head 0.2 and torso 0.6 in lane 0 give 0.2*0.7 + 0.6*0.3 = 0.32.
            float through = strike ? _ownCover.At(Hurtbox.Region.Head, kind) * 0.7f +
                    _ownCover.At(Hurtbox.Region.Torso, kind) * 0.3f
                : _ownCover.At(Hurtbox.Region.Torso, kind) * 0.75f +
                    _ownCover.At(Hurtbox.Region.Arm, kind) * 0.25f;
            // A stab can find a gap, which adds a share of whatever did not pass: through 0.4,
            // gapChance 0.5 and gapPierce 0.8 give 0.4 + 0.6*0.4 = 0.64.
            if (kind == WoundKind.Stab && theirs.gapChance > 0f)
                through += (1f - through) * theirs.gapChance * theirs.gapPierce;
            return Reckoned(through);
        }

        /// <summary>
        /// Decides whether to take the opponent's blow on armour. It needs the expected harm
        /// through cover to be below trustHarm of max health and a random roll to pass.
        /// </summary>
        bool TrustsHarness(MeleeWeapon theirs)
        {
            // With no weapon, no health or zero max health, or against a hook strike, the answer
            // is always no.
            if (theirs == null || Health == null || Health.MaxHealth <= 0f || theirs.Current == Strike.Hook)
                return false;
            float through = LandsThrough(theirs);
            if (through > trustBelow) return false;
            // Two-handed weapons with a windup of half a second or more are never trusted.
            if (!theirs.oneHanded && theirs.windupTime >= 0.5f) return false;
            var wd = theirs.GetComponentInChildren<WeaponDamage>(true);
            // Without a WeaponDamage child the swing falls back to PaviseFetch, scaled by the grip
            // and strike power.
            float swing = (wd != null ? wd.damage : PaviseFetch)
                          * theirs.PowerOf(theirs.CurrentGrip, theirs.Current);
            // The roll passes 30% of the time at Practised 0 and 95% at Practised 1 or above,
            // since Lerp clamps.
            return swing * through < Health.MaxHealth * trustHarm
                   && Random.value < Mathf.Lerp(0.3f, 0.95f, Practised);
        }

        /// <summary>
        /// True when more than three quarters of the blow would get through.
        /// </summary>
        bool ComesAtAGap(MeleeWeapon theirs)
            => theirs != null && LandsThrough(theirs) > 0.75f;

        /// <summary>
        /// A loss under 4% of max health can be ignored only while the reckoned _theirsThrough is
        /// below 0.4. With a max of 100, a loss of 3 qualifies and a loss of 4 does not.
        /// </summary>
        bool ShrugsOff(float lost)
            => Health != null && lost < Health.MaxHealth * 0.04f && Reckoned(_theirsThrough) < 0.4f;

        /// <summary>
        /// Returns lane 0 when cuts pass the head's cover more than 0.25 more than the torso's;
        /// otherwise null. It also returns null below Practised 0.4.
        /// </summary>
        int? WeakLane()
        {
            if (Practised < 0.4f) return null;
            float head = _ownCover.At(Hurtbox.Region.Head, WoundKind.Cut);
            float body = _ownCover.At(Hurtbox.Region.Torso, WoundKind.Cut);
            if (head <= body + 0.25f) return null;
            return 0;
        }

        /// <summary>
        /// Ratio of how much passes the target's head cover against its torso cover. The torso
        /// value is floored at 0.05 so the division stays finite, and the result is clamped to
        /// 0.3..3. Example: head 0.6 and torso 0.3 give 2.
        /// </summary>
        float HeadWorth(WoundKind kind)
        {
            float head = Reckoned(_theirCover.At(Hurtbox.Region.Head, kind));
            float body = Reckoned(_theirCover.At(Hurtbox.Region.Torso, kind));
            return Mathf.Clamp(head / Mathf.Max(0.05f, body), 0.3f, 3f);
        }

        /// <summary>
        /// Refreshes both cover caches that the reads above use, one for this NPC and one for its
        /// target.
        /// </summary>
        void LookAtHarness()
        {
            _ownCover.Of(this);
            _theirCover.Of(Target);
        }

        float Initiative
        {
            get
            {
                // Until _nextInitiative the last value is returned unchanged.
                if (Time.time < _nextInitiative) return _initiative;
                _nextInitiative = Time.time + QuarterAbove;

                bool aroused = Time.time < _furyUntil;
                // The edge read is a quarter of log2(Edge), clamped to -0.25..0.3. Edge 2 gives
                // 0.25, Edge 0.5 gives -0.25 and Edge 4 is capped at 0.3. The floor of 0.05 keeps
                // the log finite.
                float read = Target != null
                    ? Mathf.Clamp(Mathf.Log(Mathf.Max(0.05f, Edge), 2f) * 0.25f, -0.25f, 0.3f)
                    : 0f;
                // Wounds count only while not in fury. At half health they subtract 0.15.
                float hurt = !aroused && Health != null && Health.MaxHealth > 0f
                    ? (1f - Health.Health / Health.MaxHealth) * 0.3f
                    : 0f;
                // A winded, non-infinite stamina subtracts QuarterAbove.
                float tiredness = Stamina != null && !Stamina.infinite && Stamina.Winded ? QuarterAbove : 0f;
                // All terms are summed and clamped to 0..1.
                _initiative = Mathf.Clamp01(_aggression + (aroused ? 0.35f : 0f) + read +
                    Vor * 0.25f + Numbers() + WadingIn * 0.3f - hurt - tiredness);
                return _initiative;
            }
        }

        /// <summary>
        /// Pack term for initiative. It counts fighting squad members within 3.5 units that
        /// Factions.CanHarm allows, plus a non-NpcBrain target within the same range.
        /// </summary>
        float Numbers()
        {
            if (Target == null) return 0f;
            int allies = 0;
            var spot = (Vector2)transform.position;
            // Squared so it can be compared with sqrMagnitude without a square root.
            const float near = 3.5f * 3.5f;
            foreach (var other in NpcSquad.After(this))
            {
                if (!other.IsFighting || !Core.Factions.CanHarm(this, other))
                    continue;
                if (((Vector2)other.transform.position - spot).sqrMagnitude < near)
                    allies++;
            }
            if (Target is not NpcBrain)
                if ((((Vector2)Target.transform.position) - spot).sqrMagnitude < near)
                    allies++;
            // The first counted body costs nothing and at most two more count, each costing 0.08,
            // softened by Steel. Three bodies give -0.16, or -0.04 at Steel 1, before adding
            // PackBoldness*0.1.
            return PackBoldness * 0.1f - Mathf.Min(2, Mathf.Max(0, allies - 1))
                   * 0.08f * (1f - Steel * 0.75f);
        }

        /// <summary>
        /// Rises as less passes the opponent's guard: 1 when the reckoned _theirsThrough is at or
        /// below 0.15, 0 at 0.6 or above, and 0.5 at 0.375. It is 0 for ranged NPCs or when there
        /// is no target.
        /// </summary>
        public float Steel
        {
            get
            {
                if (Ranged || Target == null) return 0f;
                return Mathf.Clamp01((0.6f - Reckoned(_theirsThrough)) / 0.45f);
            }
        }

        /// <summary>
        /// Zero unless Practised is above 0.5, with full strength from 1. It then scales by where
        /// Edge sits between 0.6 and PressStep. It is also zero for ranged NPCs, with no target, or
        /// while GettingBreath.
        /// </summary>
        float Vor
        {
            get
            {
                if (Ranged || Target == null || GettingBreath) return 0f;
                return Mathf.Clamp01((Practised - 0.5f) * 2f) *
                       Mathf.InverseLerp(0.6f, PressStep, Edge);
            }
        }

        public bool Marching => MarchOn.HasValue && IsAlive && (Target == null || !Target.IsAlive);

        /// <summary>
        /// Counts as reachable only when the two standing heights differ by at most one unit.
        /// </summary>
        bool Reachable(Character who)
            => who != null && Mathf.Abs(who.standingHeight - standingHeight) <= 1f;

        /// <summary>
        /// Ranged NPCs need a clear arrow line. Melee NPCs need a reachable height, no barring gate
        /// across the straight path, and no wall between them at under 4 units (16 squared).
        /// </summary>
        bool CanGetAt(Character who)
        {
            if (who == null) return false;
            var at = (Vector2)transform.position;
            var to = (Vector2)who.transform.position;
            return Ranged
                ? NpcTactics.ArrowLine(at, standingHeight, to, who.standingHeight)
                : Reachable(who) && !GateBetween(at, to) && !WalledClose(who);
        }

        bool WalledClose(Character who)
            => ((Vector2)who.transform.position - (Vector2)transform.position).sqrMagnitude < 16f &&
               WeaponDamage.Walled(this, who);

        /// <summary>
        /// True if the straight segment crosses the span of any barring gate.
        /// </summary>
        static bool GateBetween(Vector2 from, Vector2 to)
        {
            foreach (var gate in SwingingGate.All)
            {
                if (gate == null || !gate.Barring) continue;
                var span = gate.Gateway;
                if (Crosses(from, to, new Vector2(span.x, span.y), new Vector2(span.z, span.w)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Proper segment intersection: each segment's ends must lie strictly on opposite sides of
        /// the other. Touching or collinear segments return false because the products must be
        /// negative.
        /// </summary>
        static bool Crosses(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float Side(Vector2 p, Vector2 q, Vector2 r)
                => (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);
            return Side(a, b, c) * Side(a, b, d) < 0f && Side(c, d, a) * Side(c, d, b) < 0f;
        }

        /// <summary>
        /// Adds a non-allied, living candidate to PreyNear with its squared distance when inside
        /// the squared reach.
        /// </summary>
        void Near(Character p, Vector2 here, float most)
        {
            if (p == null || p == this || !p.IsAlive || Core.Factions.AreAllies(this, p)) return;
            float d = ((Vector2)p.transform.position - here).sqrMagnitude;
            if (d < most) PreyNear.Add((d, p));
        }

        /// <summary>
        /// Returns the nearest reachable and seen target among players and MarchPrey within reach.
        /// Only the three nearest are tested.
        /// </summary>
        Character Prey(float reach)
        {
            var o = (Vector2)transform.position;
            float most = reach * reach;

            var ps = PlayerBodies.All;
            // PreyNear is reused between calls, so it is emptied first.
            PreyNear.Clear();
            for (int i = 0; i < ps.Count; i++) Near(ps[i], o, most);
            if (MarchPrey != null)
                for (int i = 0; i < MarchPrey.Count; i++) Near(MarchPrey[i], o, most);
            if (PreyNear.Count > 1)
                PreyNear.Sort(static (a, b) => a.d.CompareTo(b.d));
            for (int i = 0; i < PreyNear.Count && i < 3; i++)
            {
                var p = PreyNear[i].c;
                if (!CanGetAt(p)) continue;
                // An unseen candidate still counts if the stealth line from eye height to 1.1
                // above its standing height is open.
                if (!Sees(p) && !Stealth.Open(o, Stealth.EyeHeight(this),
                                              (Vector2)p.transform.position, p.standingHeight + 1.1f))
                    continue;
                return p;
            }
            return null;
        }

        /// <summary>
        /// Picks a barring gate within GateSeek whose detour through its midpoint is shortest. The
        /// detour may be at most 1.5 times the direct distance plus 6; a direct distance of 10
        /// allows up to 21.
        /// </summary>
        SwingingGate GateOnTheWay()
        {
            if (MarchGoal == null) return null;
            var here = (Vector2)transform.position;
            var goal = MarchGoal.Value;
            float direct = Vector2.Distance(here, goal);
            float best = float.MaxValue;
            SwingingGate pick = null;
            foreach (var g in SwingingGate.All)
            {
                if (g == null || !g.Barring) continue;
                var span = g.Gateway;
                var mid = new Vector2(span.x + span.z, span.y + span.w) * 0.5f;
                float legIn = Vector2.Distance(here, mid);
                if (legIn > GateSeek) continue;
                float legOut = legIn + Vector2.Distance(mid, goal);
                if (legOut > direct * 1.5f + 6f || legOut >= best) continue;
                best = legOut;
                pick = g;
            }
            return pick;
        }

        /// <summary>
        /// Counts living NpcBrains under a march order within 2.7 units of the gate's span, the
        /// caller included.
        /// </summary>
        static int Pressing(SwingingGate gate)
        {
            var span = gate.Gateway;
            const float near = 2.7f * 2.7f;
            int count = 0;
            var all = Character.All;
            for (int i = 0; i < all.Count; i++)
            {
                var who = all[i];
                if (!(who is NpcBrain mate) || !mate.IsAlive || !mate.MarchOn.HasValue)
                    continue;
                if (((Vector2)who.transform.position - OnSpan(span, (Vector2)who.transform.position)).sqrMagnitude <= near)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Point off the gate's midpoint along its normal, on the caller's side. A gate with zero
        /// length uses down as its normal.
        /// </summary>
        static Vector2 FrontOf(SwingingGate gate, Vector2 here, float off = 0.7f)
        {
            var span = gate.Gateway;
            var a = new Vector2(span.x, span.y);
            var b = new Vector2(span.z, span.w);
            var mid = (a + b) * 0.5f;
            var dir = b - a;
            var front = dir.sqrMagnitude > 1e-6f
                ? new Vector2(-dir.y, dir.x).normalized
                : Vector2.down;
            if (Vector2.Dot(here - mid, front) < 0f) front = -front;
            return mid + front * off;
        }

        /// <summary>
        /// Nearest barring gate whose span is within 2.2 units (4.84 is that squared).
        /// </summary>
        SwingingGate GateInWay()
        {
            var here = (Vector2)transform.position;
            SwingingGate pick = null;
            float best = 4.84f;
            foreach (var g in SwingingGate.All)
            {
                if (g == null || !g.Barring) continue;
                float d = (OnSpan(g.Span, here) - here).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                pick = g;
            }
            return pick;
        }

        /// <summary>
        /// Closest point on the segment to the given point, with t clamped to the ends. A
        /// zero-length span returns its first end.
        /// </summary>
        static Vector2 OnSpan(Vector4 span, Vector2 at)
        {
            var a = new Vector2(span.x, span.y);
            var b = new Vector2(span.z, span.w);
            var ab = b - a;
            float t = ab.sqrMagnitude > 1e-6f
                ? Mathf.Clamp01(Vector2.Dot(at - a, ab) / ab.sqrMagnitude)
                : 0f;
            return a + ab * t;
        }

        /// <summary>
        /// Beyond 2.7 units it walks to the gate front and stops within one unit; crowded gates use
        /// SidearmAt as the offset. Closer in, it steps toward the nearest span point until within
        /// 85% of AttackDistance, aims there, and swings at random gaps of 0.5 to PressStep
        /// seconds.
        /// </summary>
        void Batter(SwingingGate gate)
        {
            var here = (Vector2)transform.position;
            var hit = OnSpan(gate.Span, here);
            var toHit = hit - here;
            float reach = AttackDistance * 0.85f;

            if (toHit.magnitude > 2.7f)
            {
                IsSprinting = false;
                var front = FrontOf(gate, here, _crowded ? SidearmAt : 0.7f);
                MoveInput = (front - here).sqrMagnitude < 1f
                    ? Vector2.zero
                    : _steering.Along(here, front) * chaseSpeed;
                GiveWay();
                LookDirection = rb.linearVelocity.sqrMagnitude > 0.25f
                    ? rb.linearVelocity
                    : FacingVector;
                return;
            }

            MoveInput = toHit.magnitude > reach && toHit.sqrMagnitude > 1e-6f
                ? OnGround(toHit.normalized * chaseSpeed)
                : Vector2.zero;
            // The aim rises by half the gate's height, but never by more than 0.6.
            AimPoint = hit + Vector2.up * Mathf.Min(0.6f, gate.Tall * 0.5f);
            AimTarget = null;

            if (toHit.sqrMagnitude > 1e-6f)
            {
                SetFacingOverride(toHit);
                LookDirection = toHit;
            }
            if (_weapon != null) _weapon.KeepDrawn();

            // It swings only when in reach and off cooldown, with no swing queued and the weapon
            // not already attacking.
            if (toHit.magnitude <= reach && Time.time >= _nextBatterBlow && !AwaitingSwing()
                && (_weapon == null || !_weapon.IsAttacking))
            {
                _nextBatterBlow = Time.time + Random.Range(0.5f, PressStep);
                PressForBlow();
            }
        }

        public bool Stuck { get; private set; }
        public bool Battering => _batter != null && _batter.Barring;

        /// <summary>
        /// Returns true when march movement drove this frame and false when other behaviour should
        /// run, such as a fight, a rout order or no march order.
        /// </summary>
        bool Marched()
        {
            if (!MarchOn.HasValue || !IsAlive) return false;
            if (Band != null)
            {
                NpcBand.TickAll();
                if (Band != null && Band.OrderFor(this) == NpcBand.Order.Rout)
                    return false;
            }
            bool fighting = Target != null && Target.IsAlive;

            // Prey is rechecked every 0.3 to 0.5 seconds rather than each frame.
            if (Time.time >= _nextPrey)
            {
                _nextPrey = Time.time + Random.Range(0.3f, 0.5f);
                if (fighting) { _getsAt = CanGetAt(Target); _getsAtOf = Target; }
                if (!fighting || !_getsAt)
                {
                    const float away = 6f * 6f, huntOut = 9f * 9f;
                    // Within 6 units of the march goal, or while stuck, the wider HuntReach is
                    // used. A failed hunt waits 1 to 1.5 seconds before the next check.
                    bool hunting = (MarchGoal != null && ((Vector2)transform.position - MarchGoal.Value).sqrMagnitude < away)
                                   || Stuck;
                    var found = Prey(hunting ? HuntReach : MarchNotice);
                    if (hunting && found == null) _nextPrey = Time.time + Random.Range(1f, 1.5f);
                    // Away from the goal, the band is told of prey within 9 units and may veto the
                    // attack.
                    if (found != null && Band != null && !hunting)
                    {
                        if (((Vector2)found.transform.position - (Vector2)transform.position).sqrMagnitude <= huntOut)
                            Band.Sighted(found);
                        if (!Band.Lets(this, found)) found = null;
                    }
                    if (found != null && found != Target)
                    {
                        Attack(found);
                        _getsAt = true;
                        _getsAtOf = found;
                        return false;
                    }
                }
            }

            // The fight keeps priority unless the cached reach check is for the current target and
            // found it out of reach.
            if (fighting && (_getsAtOf != Target || _getsAt)) return false;

            // An archer with a target within MarchNotice+4 halts and faces it instead of marching.
            if (fighting && Ranged && ((Vector2)Target.transform.position - (Vector2)transform.position).sqrMagnitude <=
                (MarchNotice + 4f) * (MarchNotice + 4f))
            {
                if (Current != State.Idle) Current = State.Idle;
                MoveInput = Vector2.zero;
                IsSprinting = false;
                LookDirection = (Vector2)Target.transform.position - (Vector2)transform.position;
                GiveWay();
                return true;
            }

            if (Time.time >= _nextGateLook)
            {
                _nextGateLook = Time.time + Random.Range(0.4f, 0.6f);
                // Gate choice is refreshed every 0.4 to 0.6 seconds. Ranged units never batter,
                // and a gate in the way wins over one on the route. Eight or more marchers at the
                // gate mark it crowded.
                _batter = Ranged ? null : GateInWay() ?? GateOnTheWay();
                _crowded = _batter != null && Pressing(_batter) >= 8;
            }
            if (_batter != null && _batter.Barring)
            {
                if (Current != State.Idle) Current = State.Idle;
                Batter(_batter);
                return true;
            }

            if (Current != State.Idle) Current = State.Idle;
            IsSprinting = false;
            var here = (Vector2)transform.position;
            var goal = Band != null ? Band.Slot(this) : MarchOn.Value;
            var toGoal = goal - here;
            // In a band, arrival is within 0.3 units of the slot; otherwise within one unit.
            bool there = toGoal.sqrMagnitude < (Band != null ? 0.3f * 0.3f : 1f);

            if (Time.time >= _nextStuckLook)
            {
                // Every 3 seconds, moving less than 0.5 units while not yet there sets Stuck. That
                // clears steering and starts a sidestep of 0.6 to 1.2 seconds to a random side.
                Stuck = !there && (here - _stuckFrom).sqrMagnitude < 0.25f;
                _stuckFrom = here;
                _nextStuckLook = Time.time + 3f;
                if (Stuck)
                {
                    _steering.Clear();
                    _sideUntil = Time.time + Random.Range(0.6f, 1.2f);
                    _side = Random.value < 0.5f ? -1f : 1f;
                }
            }

            // In a band, pace ramps from walk to chase speed over the last 0.8 units to the slot.
            float pace = Band != null
                ? Mathf.Lerp(walkSpeed, chaseSpeed, Mathf.Clamp01(toGoal.magnitude / 0.8f))
                : chaseSpeed;
            var aim = goal;
            // Level routing is tried first, and steering is the fallback.
            if (Environment.Levels.LevelOf(this) != null &&
                Environment.Levels.Route(this, ref aim, null, out var leg))
                MoveInput = there ? Vector2.zero : leg * pace;
            else
                MoveInput = there
                    ? Vector2.zero
                    : _steering.Along(here, aim) * pace;
            if (!there && Time.time < _sideUntil && toGoal.sqrMagnitude > 1e-4f)
                MoveInput = OnGround(new Vector2(-toGoal.y, toGoal.x).normalized * (_side * chaseSpeed));
            GiveWay();
            // An almost still band member takes the band's facing; otherwise it faces its velocity
            // or keeps its facing.
            LookDirection = Band != null && rb.linearVelocity.sqrMagnitude < 0.25f
                ? Band.Facing
                : rb.linearVelocity.sqrMagnitude > 0.25f
                    ? rb.linearVelocity
                    : FacingVector;
            return true;
        }

        /// <summary>
        /// Registers an acquaintance and grants a 300 welcome in each owned area: the one at home,
        /// a different one it stands in, and the private mark at home. A pending place-charge case
        /// below Attack against this guest is closed.
        /// </summary>
        public void Welcome(Character guest)
        {
            if (guest == null || guest == this) return;
            if (Refuses(guest)) return;
            Acquaintance.Met(this, guest);
            var area = PrivateArea.At(Home);
            if (area != null && area.Owns(this))
                Justice.Welcome(guest, area, 300f);
            var here = PrivateArea.At(transform.position);
            if (here != null && here != area && here.Owns(this))
                Justice.Welcome(guest, here, 300f);
            var mark = NavMark.PrivateAt(Home);
            if (mark != null)
                Justice.Welcome(guest, mark, 300f);
            if (_suspect == guest && _case.Charge.OfPlace() && _case.Rung < Rung.Attack)
                Close();
        }

        /// <summary>
        /// Subscribes after scene load; removing the handler first keeps it from being added twice.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void HearConversations()
        {
            DialogueManager.LineShown -= SpokeWith;
            DialogueManager.LineShown += SpokeWith;
        }

        /// <summary>
        /// Ignores barks and speakers that are not NpcBrains. The guest is the conversation's
        /// "player" entry, falling back to the local player.
        /// </summary>
        static void SpokeWith(Conversation conversation, DialogueLine line)
        {
            if (conversation == null || conversation.IsBark || conversation.Speaking is not NpcBrain npc)
                return;
            var who = conversation.Find("player");
            if (who == null) who = PlayerMovement.Local;
            if (who != null && who != npc)
                npc.Welcome(who);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is a local conversation that is not an aside,
        /// or online network talk.
        /// </summary>
        static bool Talking(Character who)
            => PlayerMovement.Mine(who) && DialogueManager.InConversation && !DialogueManager.Aside
               || Authority.Online && TalkNet.Talks(who);

        public bool IsLawman => keepsLaw && faction == Enums.Faction.Soldier;
        public Character Confronting => _suspect;
        public Rung ConfrontRung => _suspect != null ? _case.Rung : Rung.None;
        public Offence ConfrontCharge => _suspect != null ? _case.Charge : Offence.None;

        public bool Enforcing(Character who)
            => who != null && _suspect == who && _case.Rung == Rung.Attack;

        /// <summary>
        /// The NpcSchedule lookup runs once; a missing component stays cached as null.
        /// </summary>
        public bool OnGuardDuty
        {
            get
            {
                if (!_scheduleLooked)
                {
                    _scheduleLooked = true;
                    _schedule = GetComponent<NpcSchedule>();
                }
                return _schedule != null && _schedule.Current != null
                       && _schedule.Current.activity is GuardActivity;
            }
        }

        /// <summary>
        /// A soldier role reads as "guard" while on guard duty or while pressing a lawman's case.
        /// </summary>
        public string BarkRole
        {
            get
            {
                string role = !string.IsNullOrEmpty(barkRole) ? barkRole : Barks.Role(faction);
                return string.Equals(role, "soldier", System.StringComparison.OrdinalIgnoreCase)
                       && (OnGuardDuty || _suspect != null && _case.Lawman)
                    ? "guard" : role;
            }
        }

        /// <summary>
        /// Returns true when a case is opened or raised against this suspect. A different suspect
        /// replaces a living one only for a more severe charge, and never while busy fighting,
        /// frightened, caring, fetching a weapon or clutching.
        /// </summary>
        public bool Confront(Character who, Offence charge,
                             Rung from = Rung.None, bool noticeFirst = true)
        {
            if (who == null || who == this || !who.IsAlive || !IsAlive || Downed || IsScripted)
                return false;
            if (charge == Offence.None) return false;
            if (Core.Factions.StartsFightsWith(this, who)) return false;
            if (_suspect != who && LetsBe(who)) return false;

            float now = Time.time;
            bool law = IsLawman;
            // An explicit starting rung overrides the computed one.
            var opening = from != Rung.None ? from : OpeningFor(who, charge, law);

            if (_suspect == who)
            {
                if (_case.Raise(charge, opening, now, Justice.Tuning)) Stepped();
                return true;
            }

            if (_suspect != null && _suspect.IsAlive
                && Offences.Severity(_case.Charge) >= Offences.Severity(charge)) return false;

            if (Target != null || Fighting || Frightened || Current == State.Care
                || Current == State.SeekWeapon || Clutching) return false;

            Open(who, charge, opening, noticeFirst);
            return true;
        }

        /// <summary>
        /// Any earlier case is closed first, so Justice hears its end before the new one starts.
        /// </summary>
        void Open(Character who, Offence charge, Rung opening, bool noticeFirst)
        {
            float now = Time.time;
            if (_suspect != null) Close();
            _suspect = who;
            _case = Confrontation.Begin(charge, opening, IsLawman,
                                        Core.Factions.AreAllies(this, who),
                                        now, Justice.Tuning, noticeFirst);
            _suspectAt = who.transform.position;
            _suspectSeenAt = now;
            _lastDistance = Vector2.Distance(transform.position, _suspectAt);
            var record = Justice.Find(who);
            // With no justice record, the struck time is negative infinity.
            _caseStruck = record != null ? record.struckAt : float.NegativeInfinity;
            _drewForCase = false;
            _escortRadius = 0f;
            _nextCaseLook = now;
            WayOut(who, charge);
            if (_senses != null) _senses.Track(who);
            Stepped();
            React();
        }

        /// <summary>
        /// Finds where the suspect should go for place offences. For curfew it picks the nearest
        /// area the suspect owns; with none, or one farther than 60 units, it picks a point 3 units
        /// past the nearest town gate. Otherwise it uses a closed area's exit, or 4 units away from
        /// a private mark.
        /// </summary>
        void WayOut(Character who, Offence charge)
        {
            _caseArea = null;
            _caseYard = null;
            _hasWayOut = false;
            if (!charge.OfPlace()) return;
            Vector2 sole = who.transform.position;
            float hour = Justice.Hour;
            if (charge == Offence.Curfew)
            {
                float bestToo = float.MaxValue;
                foreach (var area in PrivateArea.All)
                {
                    if (area == null || !area.Owns(who)) continue;
                    float d = (area.Bounds.center - sole).sqrMagnitude;
                    if (d >= bestToo) continue;
                    bestToo = d;
                    _wayOut = area.Bounds.center;
                    _hasWayOut = true;
                }
                var near = Curfew.TownAt(sole);
                if ((!_hasWayOut || bestToo > 60f * 60f) && near != null)
                {
                    var gate = (Vector2)near.transform.position;
                    _wayOut = gate + (gate - sole).normalized * 3f;
                    _hasWayOut = true;
                }
                return;
            }
            var area2 = PrivateArea.At(sole);
            if (area2 != null && area2.ClosedTo(who, hour))
            {
                _caseArea = area2;
                _wayOut = area2.WayOut(sole);
                _hasWayOut = true;
                return;
            }
            var mark = NavMark.PrivateAt(sole);
            if (mark != null)
            {
                _caseYard = mark;
                var away = sole - (Vector2)mark.transform.position;
                _wayOut = sole + (away.sqrMagnitude > 0.01f ? away.normalized : Vector2.down) * 4f;
                _hasWayOut = true;
            }
        }

        public void EndConfront() => Close();

        /// <summary>
        /// Ends the case for this suspect, drops it as a target and grudge, then re-reacts.
        /// </summary>
        public void Answered(Character who)
        {
            if (who == null || _suspect != who) return;
            if (Target == who)
            {
                Target = null;
                _memory.Forget();
            }
            ClearGrudge(who);
            Close();
            React();
        }

        /// <summary>
        /// Clears all case state, holds _lastCase with a 4-second _caseAgainAt, and reports
        /// Rung.None to Justice. Only an NPC in the Confront state is paused.
        /// </summary>
        void Close()
        {
            if (_suspect == null) return;
            var who = _suspect;
            var charge = _case.Charge;
            _lastCase = who;
            _caseAgainAt = Time.time + 4f;
            _suspect = null;
            _case = default;
            _caseArea = null;
            _caseYard = null;
            _castleCase = null;
            _hasWayOut = false;
            _escortRadius = 0f;
            Justice.Step(this, who, charge, Rung.None);
            if (Current == State.Confront)
            {
                ClearFacingOverride();
                Pause();
            }
        }
    }
}
