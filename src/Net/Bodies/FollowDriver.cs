using System;
using System.Collections.Generic;
using Net.Combat;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Bodies
{
    /// <summary>
    /// Drives a character that is some other machine's character, or this machine's
    /// echo of its own. It reads the follower's last snapshot pair at the
    /// interpolation delay, writes the result back through the owner's own setters,
    /// and lets the rigidbody in the character's prefab finish the job.
    /// </summary>
    public sealed class FollowDriver : ICharacterDriver
    {
        /// <summary>The owner of this body, and its server-wide id.</summary>
        public ulong Owner { get; private set; }
        public NetId Id { get; private set; }
        public readonly FollowCore Core;
        public double GuardTick => Core.GuardTick;
        public double GuardChangedTick => Core.GuardChangedTick;
        public GuardSample NewestGuard { get; private set; }
        public bool HasGuard { get; private set; }
        /// <summary>
        /// When the owner pressed each button, on the server's scale. NaN until the
        /// owner has pressed one since this round began.
        /// </summary>
        public double AttackPressTick { get; private set; } = double.NaN;
        public double AttackReleaseTick { get; private set; } = double.NaN;
        public double OffPressTick { get; private set; } = double.NaN;
        /// <summary>
        /// When the body's stance last changed, on the server's scale. NaN until a
        /// change has been seen.
        /// </summary>
        public double StanceTick { get; private set; } = double.NaN;
        /// <summary>
        /// The owner's latest tick, placed on the server's scale. NaN until measured.
        /// </summary>
        public double OwnerTick { get; private set; } = double.NaN;
        public double FeintTick => Core.PressTick(5);
        public double RollTick => Core.PressTick(6);

        /// <summary>
        /// Something this driver said about the body it drives.
        /// </summary>
        public static event Action<Character, double, GuardSample> Guarded;
        public static event Action<Character, GuardStamp> GuardStamped;
        public static event Action<Character, PressFrame> Pressed;

        /// <summary>
        /// A body has been corrected too often within the report window.
        /// </summary>
        public static event Action<Character, ulong, CorrectionReason> Reported;

        private static readonly Dictionary<uint, FollowDriver> ById = new();

        private readonly PlayerFollow _follow = new();
        public FollowDriver(Character body, NetId id, ulong owner)
        {
            _body = body;
            Owner = owner;
            // The drive interval is a step on the replication clock, so it is read
            // from it and not restated here.
            int hz = ReplicationRuntime.TickHz;
            // A headless, server-judged process uses the tight follow settings; every other case
            // uses the ordinary ones for the tick rate.
            var settings = CombatNet.ServerJudged && global::Core.Headless.Active
                ? FollowSettings.Tight(hz) : FollowSettings.For(hz);
            Core = new FollowCore(settings, hz)
            {
                RefValid = RefValid
            };
            // The validator reads this wall test, whose Vaulting and Up flags are set on each
            // received snapshot before the validator runs.
            Core.Validator.World = _walls = new WallTest(body);
            Bind(id);
        }
        public static FollowDriver For(NetId id)
        {
            if (!ById.TryGetValue(id.Value, out var driver)) return null;
            return driver;
        }
        public Character Body => _body;
        public bool HasNewest => Core.HasNewest;
        public EntityState Newest => Core.Newest;
        public double NewestServerTick => Core.NewestServerTick;
        private readonly Character _body;
        /// <summary>The body's network mover, found on the first move.</summary>
        private NetBody _net;
        private InterpSample _sample;
        private bool _hasSample;
        /// <summary>
        /// Whether the owner was rolling on the previous received snapshot, and when
        /// he started. The velocity limit is widened for the roll, and only for a
        /// roll seen on this body's own clock.
        /// </summary>
        private bool _wasRolling;
        private double _rollSince = double.NegativeInfinity;
        private LoadEase _load;
        private readonly WallTest _walls;
        /// <summary>
        /// Whether the previous snapshot had the body vaulting or raised. The wall
        /// test takes either the present or the previous one, so the first snapshot
        /// after a vault is not read as a passage.
        /// </summary>
        private bool _wasVaulting;
        private bool _wasUp;
        /// <summary>
        /// The stance on the last snapshot, and whether one has been seen yet.
        /// </summary>
        private byte _stance;
        private bool _stanceKnown;

        /// <summary>
        /// A speed floor for a body that is carrying something, zero when it is not.
        /// Set from outside.
        /// </summary>
        public static Func<Character, float> Carried;
        /// <summary>Clears the static state for a new session.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Drivers, handlers and the carry hook are all static, so they are emptied here and
            // none of them outlives its session.
            ById.Clear();
            Guarded = null;
            GuardStamped = null;
            Pressed = null;
            Reported = null;
            Carried = null;
        }
        public readonly PuppetSteer Steer = new();

        public void Bind(NetId id)
        {
            // Only an entry that still points at this driver is removed, so a driver that has
            // since taken the same id keeps its place.
            if (!Id.IsNone && ById.TryGetValue(Id.Value, out var owned) && ReferenceEquals(owned, this))
                ById.Remove(Id.Value);

            Id = id;
            if (!id.IsNone) ById[id.Value] = this;
            OwnerInbox.Listen();
        }

        public void Unbind()
        {
            if (!Id.IsNone && ById.TryGetValue(Id.Value, out var owned) && ReferenceEquals(owned, this))
                ById.Remove(Id.Value);

            // A correction still pending for this owner is closed when the driver lets go of the
            // body.
            if (Core.Validator.Correcting) BodyNet.Impl?.CorrectionDone(Owner);
        }
        /// <summary>
        /// Settles the mirror on the body's creation point at the server's present, so
        /// it is driven from the first tick.
        /// </summary>
        public void Start(Vector2 at)
        {
            Core.Start(at, BodyNet.ServerTickNow);
        }

        /// <summary>
        /// The same body, answered by someone else. Its records are restated by the
        /// caller, since what arrives belongs to the numbering that wrote it.
        /// </summary>
        public void Rebind(ulong peer, Vector2 at)
        {
            // This must run before Owner is replaced, so the close goes to the peer the correction
            // was sent to.
            if (Core.Validator.Correcting) BodyNet.Impl?.CorrectionDone(Owner);

            Owner = peer;
            Core.Restart(at, BodyNet.ServerTickNow);
            Steer.Reset();
            // Everything below was learned from the previous owner's snapshots and presses, so it
            // is cleared along with the records.
            _hasSample = false;
            _wasRolling = false;
            _rollSince = double.NegativeInfinity;
            _wasVaulting = _wasUp = false;
            _load.Reset();
            AttackPressTick = AttackReleaseTick = OffPressTick = double.NaN;
            HasGuard = false;
            _stanceKnown = false;
            StanceTick = OwnerTick = double.NaN;
        }

        /// <summary>
        /// The server has put the body somewhere neither it nor the driver drove it to:
        /// a spawn point, or back to a stand the owner dislodged. The older records
        /// cannot say where it is now, so they go, and the follow settles again at the
        /// new place the same way it did the first time. Nothing here plays a spawn
        /// effect; the caller decides what the landing point means.
        /// </summary>
        public void Teleport(Vector2 at, CorrectionReason why)
        {
            Core.Teleport(at, why, BodyNet.ServerTickNow);
            // The teleport leaves a pending correction, and it is sent to the owner straight away.
            BodyNet.Impl?.Correct(Owner, Core.Validator.PendingCorrection);
            if (_body != null && _body.rb != null)
            {
                _body.rb.position = at;
                _body.transform.position = new Vector3(at.x, at.y, _body.transform.position.z);
            }
            // The puppet's running estimate is of where the body was, not where it is
            Steer.Reset();
        }
        public void Receive(in OwnerBody b, ushort seq, ushort clientTimeMs, double renderTick,
            double serverTick, double ownerTick, ushort correctionTaken)
        {
            if (_body == null || !Core.Started) return;
            // This is read before Core.Receive, so a correction that ends on this snapshot can be
            // reported as done below.
            bool wasCorrecting = Core.Validator.Correcting;
            var now = PlayerStates.Read(in b.State);
            // A standing height above 0.15 counts as raised.
            bool up = now.StandingHeight > 0.15f;
            // These flags must be set before Core.Receive, which runs the wall test. Each one is
            // the present or the previous snapshot's value, and the previous values are stored
            // only after that.
            _walls.Vaulting = now.Vaulting || _wasVaulting;
            _walls.Up = up || _wasUp;
            _wasVaulting = now.Vaulting;
            _wasUp = up;
            var timing = new OwnerTiming
            {
                Known = true,
                NowTick = ownerTick,
                CorrectionTaken = correctionTaken,
                OneWaySeconds = OwnerOneWay()
            };
            var verdict = Core.Receive(in b, seq, clientTimeMs, serverTick, Limits(in b.State), timing);
            // A snapshot that was not taken leaves the guard, stance and owner tick as they were.
            if (!verdict.Taken) return;
            if (verdict.Move.Outcome == MoveOutcome.Corrected)
                CheatWatch.Corrected(Owner, verdict.Move.Reason, serverTick / ReplicationRuntime.TickHz);
            if (verdict.Move.NeedsCorrection) BodyNet.Impl?.Correct(Owner, Core.Validator.PendingCorrection);
            else if (wasCorrecting && !Core.Validator.Correcting) BodyNet.Impl?.CorrectionDone(Owner);
            if (verdict.Move.Report)
            {
                Debug.LogWarning($"[Bodies] {_body.name} (peer {Owner}) corrected " +
                    $"5 times in 10 s, last for {verdict.Move.Reason}");
                Reported?.Invoke(_body, Owner, verdict.Move.Reason);
            }

            var s = b.State;
            var guard = b.Guard;
            NewestGuard = guard;
            HasGuard = true;
            double owned = Owned(ownerTick, serverTick, OwnerTick);
            // A NaN result leaves the last measured owner tick in place.
            if (!double.IsNaN(owned)) OwnerTick = owned;
            if (!_stanceKnown || s.Stance != _stance)
            {
                // The first stance seen is not a change, so StanceTick stays NaN until the stance
                // actually differs.
                StanceTick = _stanceKnown ? owned : double.NaN;
                _stance = s.Stance;
                _stanceKnown = true;
            }
            Guarded?.Invoke(_body, renderTick, guard);
            GuardStamped?.Invoke(_body, new GuardStamp
            {
                Guard = guard,
                Tick = Core.GuardTick,
                ChangedTick = Core.GuardChangedTick,
                RenderTick = renderTick
            });
        }

        public void Drive(Character body, ref BodyIntent intent)
        {
            double now = BodyNet.ServerTickNow;
            _hasSample = Core.Sample(now, out _sample);
            if (!_hasSample) return;
            Steer.Feed(in _sample, Time.timeAsDouble);

            // When there is one, the newest received snapshot supplies the discrete state, not the
            // interpolated sample.
            EntityState view = Core.HasNewest ? Core.Newest : _sample.Discrete;
            var pose = PlayerStates.Read(in view);

            intent.Move = pose.Move;
            intent.Sprint = pose.Sprint;
            intent.Crouch = pose.Crouch;
            intent.Block = pose.Block;
            // The owner's aim is kept as an offset from his own position and applied to this
            // body's position. For example, pose (10,0), aim (12,1) and body at (10.5,0) give an
            // aim point of (12.5,1).
            intent.AimPoint = (Vector2)body.transform.position + (pose.AimPoint - pose.Position);
            intent.AimTarget = Character(pose.AimTarget);
            intent.FaceLock = Character(pose.FaceLock);
            intent.Stance = pose.Lane;
            intent.CombatMode = pose.Combat;
            intent.Alt = pose.AltHeld;

            bool poll = Core.Presses.Take(now, out var presses);
            intent.AttackPressed = presses.AttackPressed;
            intent.AttackReleased = presses.AttackReleased;
            intent.AttackHeld = presses.AttackHeld(pose.AttackHeld);
            intent.OffPressed = presses.OffPressed;
            intent.OffHeld = presses.OffHeld(pose.OffHeld);
            intent.Secondary = presses.Secondary;
            intent.Feint = presses.Feint;
            intent.Special = presses.Special;
            // Each tick is replaced only when its press happened, so it keeps the last press
            // between frames.
            if (presses.AttackPressed) AttackPressTick = presses.PressedTick;
            if (presses.AttackReleased) AttackReleaseTick = presses.ReleasedTick;
            if (presses.OffPressed) OffPressTick = presses.OffPressedTick;
            if (poll) Pressed?.Invoke(body, presses);

            // The weapon whose press this frame carries, from the main or the off hand.
            var wielded = presses.AttackPressed ? Player.ProceduralWeapon.Wielded(body) as Player.MeleeWeapon
                        : presses.OffPressed ? CharacterInventory.Of(body)?.OffHandHeld?.Weapon as MeleeWeapon
                        : null;

            // The press is still held at its tick, so the hold it could have opened
            // has to have opened by then or the strike's judged tick shifts onto the
            // release and the hit lands late.
            if (CombatNet.ServerJudged && wielded != null && !wielded.IsAttacking && !wielded.IsWindingUp)
                body.CatchUpAtOnce(wielded.NetPressLead(Lead(presses.AttackPressed ? presses.PressedTick : presses.OffPressedTick, now, body)),
                    wielded.NetWindupFloor);

            // A client's own strike is judged when the press packet reaches the
            // server, not at the tick the owner pressed it. Advance by the estimated
            // one-way delay from where it was pressed so the blow lands where the
            // owner saw it. A windup already underway is what carries an earlier press.
            if (!CombatNet.ServerJudged && presses.AttackPressed && wielded != null && !wielded.IsAttacking && !wielded.IsWindingUp)
            {
                var slot = Roster.ByBody(body);
                body.CatchUp(CompetitiveTiming.DefenderLeadSeconds(slot?.RttMs ?? 0f));
            }

            if (presses.Roll)
            {
                // The roll is backdated by how long ago the owner pressed it, so the
                // stamina spent and the roll's start match his side.
                float lag = CombatNet.ServerJudged ? DuelRules.Age(now, RollTick, ReplicationRuntime.TickHz, 0.08f) : 0f;
                // This is read before Roll, so RollStartedAgo is applied only to a roll that
                // begins on this call.
                bool was = body.IsRolling;
                using (Player.Stamina.Back(body.Stamina, lag))
                {
                    // A roll direction shorter than 0.1 falls back to the way the body faces.
                    body.Roll(pose.RollWay.sqrMagnitude > 0.01f ? pose.RollWay : body.FacingVector, true);
                }
                // A roll that began here began that long ago on the owner's side.
                if (!was && body.IsRolling && lag > 0f) body.RollStartedAgo(lag);
            }

            _follow.Apply(body, pose);
            body.TellHeight(pose.StandingHeight);
            if (body.Vault != null) body.Vault.Told(pose.Vaulting, pose.VaultWay);
            if (body.Carrying != null) body.Carrying.Told(pose.Carried);
        }

        /// <summary>
        /// How far back the wind-up clock is set. With the owner's press tick this is
        /// the time between the press and this tick; without it, the lead from his
        /// own RTT estimate. Capped at 0.08 s and never negative.
        /// </summary>
        private static float Lead(double pressTick, double now, Player.Character body)
        {
            // With a press tick, the lead is its age in seconds. For example, at 60 Hz a press 3
            // ticks old gives 0.05 s, 13 ticks old gives 0.216 s (capped to 0.08 s), and a press
            // after now gives 0 s.
            double rtt = !double.IsNaN(pressTick)
                ? (now - pressTick) / ReplicationRuntime.TickHz
                : CompetitiveTiming.DefenderLeadSeconds(Roster.ByBody(body)?.RttMs ?? 0f);
            return (float)Math.Max(0, Math.Min(0.08f, rtt));
        }

        public bool Move(Character body, float fixedDt)
        {
            var rb = body != null ? body.rb : null;
            // True is returned even when nothing is driven, because a mounted body or one without
            // a rigidbody is moved elsewhere.
            if (rb == null || body.Mounted) return true;
            if (_net == null) _net = NetBody.Of(body);
            // Changed only when the mode itself changes.
            bool hunt = global::Core.Headless.Active && CombatNet.ServerJudged;
            // The current settings count as the exact ones when PlaceDistance is zero or less.
            // They are replaced only when that disagrees with the mode, so Steer keeps its
            // settings from frame to frame.
            if (hunt != Steer.Settings.PlaceDistance <= 0f)
                Steer.Settings = hunt ? SteerSettings.Exact : SteerSettings.Default;

            if (!body.IsAlive)
            {
                // A dead body is held still here and on its network mover alike.
                rb.linearVelocity = Vector2.zero;
                if (_net != null) _net.Command(Vector2.zero);
                return true;
            }

            var step = Steer.Step(rb.position, Time.fixedTimeAsDouble, fixedDt);
            if (step.Place)
            {
                // The rigidbody and the transform are placed together so they agree within this
                // frame.
                rb.position = step.PlaceAt;
                body.transform.position = new Vector3(step.PlaceAt.x, step.PlaceAt.y, body.transform.position.z);
            }
            rb.linearVelocity = step.Velocity;
            if (_net != null) _net.Command(step.Velocity);
            return true;
        }

        private MoveLimits Limits(in EntityState owner)
        {
            // Every figure the owner's side applies to its speed is read here, at the
            // moment the server is about to accept a displacement, and folded into the
            // cap that displacement is checked against. A running copy here, advanced
            // at the snapshot rate, would lag the owner's own body by one snapshot
            // interval and refuse what he legally did the moment a stat rose.
            var body = _body;
            // Unscaled time is used, so the load window and the roll window run at real speed
            // whatever the time scale.
            double now = UnityEngine.Time.unscaledTimeAsDouble;
            float load = body.Footing != null ? body.Footing.LoadKg : 0f;
            var burden = CarryLoad.Of(_load.Judged(load, now, FollowLimits.LoadWindow(OwnerRoundTrip())));
            // The movement's own composition, read whole, so nothing here can drift behind.
            float top = body.maxSpeed * body.SpeedMultiplier;
            float cap = burden.TopSpeed(top,
                UnityEngine.Mathf.Max(1f, body.sprintMultiplier),
                1f + UnityEngine.Mathf.Max(0f, body.pursuitBoost));
            // The roll's speed belongs to the roll and to nothing else: a roll seen
            // starting on this body's clock widens the cap for its own duration and
            // a margin past it.
            bool rolling = (owner.Flags & 128) != 0;
            // The roll's start is stamped on this side's clock at the first snapshot that carries
            // flag 128.
            if (rolling && !_wasRolling) _rollSince = now;
            _wasRolling = rolling;
            double since = now - _rollSince;
            // For example, a roll duration of 0.4 s keeps the wider cap for 0.4 × 1.5 + 0.2 = 0.8
            // s after that start.
            if (rolling && since <= body.rollDuration * 1.5f + 0.2f)
                cap = UnityEngine.Mathf.Max(cap, body.rollSpeed * burden.RollPace);
            // The knockback window's speed is a floor on the allowance rather than the
            // multiplier it is inside the movement, held for the window plus the
            // owner's round trip.
            if (UnityEngine.Time.time - body.PushedAt
                <= FollowLimits.KnockWindow(body.knockbackRecovery, OwnerRoundTrip()))
                cap = UnityEngine.Mathf.Max(cap, body.rollSpeed);
            // Carrying is a floor rather than a multiplier, like the knock.
            float carry = Carried != null ? Carried(body) : 0f;
            cap = UnityEngine.Mathf.Max(cap, carry);

            var limits = MoveLimits.Walking(cap);
            // A radius below 0.1 is raised to 0.1.
            limits.BodyRadius = UnityEngine.Mathf.Max(0.1f, body.Radius);
            limits.Carried = carry > 0f;
            // A frozen body is one that is dead, scripted, or held by CheatWatch for this owner.
            limits.Frozen = !body.IsAlive || body.IsScripted || CheatWatch.Holds(Owner);
            var bounds = Modes.GameModes.Current.SimBounds;
            if (bounds.HasValue)
            {
                limits.HasBounds = true;
                limits.Bounds = bounds.Value;
            }
            return limits;
        }

        /// <summary>
        /// The owner's own tick, placed on this side's scale instead of trusted to its
        /// own numbering: the server's present tick minus the ticks one way costs, capped
        /// at 0.1 s. NaN when there is nothing to measure it against.
        /// </summary>
        private double Owned(double ownerTick, double serverTick, double last)
        {
            // An owner tick of zero or less counts as unmeasured.
            if (ownerTick <= 0 || double.IsNaN(serverTick)) return double.NaN;
            double hz = ReplicationRuntime.TickHz;
            // Example: at 60 Hz with a 100 ms RTT, one way is 0.05 s, so back = 0.05 × 60 + 1 = 4
            // ticks. At server tick 1000 the owner tick is clamped into 996..1000, so 990 becomes
            // 996 and 1005 becomes 1000.
            double back = Math.Min(OwnerOneWay(), 0.1f) * hz + 1;
            double mapped = Math.Max(serverTick - back, Math.Min(serverTick, ownerTick));
            // Never before a decision this body already made, whatever the transit says
            return double.IsNaN(last) ? mapped : Math.Max(mapped, last);
        }

        /// <summary>
        /// The owner's round trip in seconds, from the roster's estimate, capped at one second.
        /// </summary>
        private float OwnerRoundTrip()
        {
            var p = Roster.ByPeer(Owner);
            // With no roster entry or no RTT measured yet, 0.3 s is assumed.
            if (p == null || p.RttMs <= 0f) return 0.3f;
            return Mathf.Min(1f, p.RttMs / 1000f);
        }

        private bool RefValid(uint id, Vector2 at)
        {
            var go = NetEntities.Find(new NetId(id));
            // The squares are compared, which gives the same answer as comparing the distance with
            // RefReach.
            return go != null && ((Vector2)go.transform.position - at).sqrMagnitude <=
                FollowSettings.Default.RefReach * FollowSettings.Default.RefReach;
        }

        private float OwnerOneWay()
        {
            var p = Roster.ByPeer(Owner);
            if (p == null || p.RttMs <= 0f) return 0f;
            // Dividing by 2000 both converts from milliseconds and halves the round trip. For
            // example, 120 ms gives 0.06 s.
            return p.RttMs / 2000f;
        }

        /// <summary>The living character behind a network id; zero is nobody.</summary>
        private static Character Character(uint id)
        {
            if (id == 0) return null;
            var go = NetEntities.Find(new NetId(id));
            var c = go != null ? go.GetComponentInParent<Character>() : null;
            // A dead character counts as nobody, the same as id zero.
            return c != null && c.IsAlive ? c : null;
        }
    }

    /// <summary>
    /// A counter that steps whenever the local player's body changes, so each reader
    /// can ask whether it changed since it last looked. It starts at one and steps
    /// past zero on the way round rather than landing there.
    /// </summary>
    public static class LocalBinding
    {
        public static int Generation { get; private set; } = 1;
        public static bool Changed(ref int seen)
        {
            if (seen == Generation) return false;
            seen = Generation;
            return true;
        }

        /// <summary>Advances the generation, skipping zero.</summary>
        public static void Bump()
        {
            Generation++;
            // Zero is kept free, so a reader whose counter starts at zero always sees a change on
            // its first look.
            if (Generation == 0) Generation = 1;
        }
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Subscribe()
        {
            // The handler is removed first, so a repeated run never adds it twice.
            Player.PlayerBodies.LocalChanged -= OnLocalChanged;
            Player.PlayerBodies.LocalChanged += OnLocalChanged;
            // The generation is stepped once at load, so any count a reader kept from before
            // differs from the new one.
            Bump();
        }
        static void OnLocalChanged(Player.PlayerMovement body) => Bump();
    }
}
