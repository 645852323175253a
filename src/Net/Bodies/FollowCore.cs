using System;
using Net.Wire;
using UnityEngine;

namespace Net.Bodies
{
    /// <summary>
    /// Follow-only state for owner movement, separate from the move validator.
    /// </summary>
    public struct FollowSettings
    {
        public float MinDelaySeconds;
        public float MaxDelaySeconds;
        public float SlewPerSecond;
        public float JumpSeconds;
        public float RefReach;

        public float JitterScale;

        /// <summary>
        /// Longest carry on a hole past the newest packet.
        /// </summary>
        public float ExtrapolateSeconds;

        /// <summary>
        /// At 25 Hz, For gives a 0.05 s minimum delay; Tight gives 0.12 s of extrapolation.
        /// </summary>
        public static FollowSettings Default => For(25f);

        /// <summary>
        /// Enough clock room for about one at-rate packet spacing.
        /// </summary>
        public static FollowSettings For(float tickHz) => new FollowSettings
        {
            MinDelaySeconds = 1.25f / tickHz,
            MaxDelaySeconds = 0.25f,
            SlewPerSecond = 0.01f,
            JumpSeconds = 0.25f,
            RefReach = 16f,
            JitterScale = 2f,
            ExtrapolateSeconds = 0.15f,
        };

        /// <summary>
        /// For a locally owned body with no buffering of its own: one packet
        /// behind is already enough, and anything more is input lag.
        /// </summary>
        public static FollowSettings Tight(float tickHz) => new FollowSettings
        {
            MinDelaySeconds = 0f,
            MaxDelaySeconds = 1f / tickHz,
            SlewPerSecond = 0.05f,
            JumpSeconds = 0.25f,
            RefReach = 16f,
            JitterScale = 1f,
            ExtrapolateSeconds = Math.Max(0.05f, 3f / tickHz),
        };
    }

    /// <summary>
    /// Why a body may move somewhere fast: one short-lived window each.
    /// <para>
    /// Slack scales with round trip, since the edge of a knockback reaches
    /// this end one one-way later than the server started it.
    /// </para>
    /// </summary>
    public static class FollowLimits
    {
        public const float KnockSlackSeconds = 0.2f;
        public const float LoadSlackSeconds = 0.35f;

        /// <summary>
        /// Recovery 0.3 s and round trip 0.1 s give a 0.6 s window. Negative inputs count as zero.
        /// </summary>
        public static float KnockWindow(float knockbackRecovery, float roundTripSeconds)
            => Math.Max(0f, knockbackRecovery) + Math.Max(0f, roundTripSeconds) + KnockSlackSeconds;

        /// <summary>
        /// Round trip plus a fixed slack for a load change.
        /// </summary>
        public static float LoadWindow(float roundTripSeconds)
            => Math.Max(0f, roundTripSeconds) + LoadSlackSeconds;
    }

    /// <summary>
    /// Holds a gain in reported mass back until the window behind it has
    /// passed; a lighter report passes at once.
    /// </summary>
    public struct LoadEase
    {
        bool _has;
        float _last;
        float _light;
        double _until;

        public float Judged(float kg, double now, float windowSeconds)
        {
            // NaN or negative mass counts as zero.
            if (float.IsNaN(kg) || kg < 0f) kg = 0f;

            if (!_has)
            {
                _has = true;
                _last = _light = kg;
                // The first report passes unheld.
                _until = double.NegativeInfinity;
                return kg;
            }

            if (kg > _last)
            {
                // A gain inside an open window keeps the lightest mass from before the first gain.
                // For example, 10 then 20 at 0 s, then 30 at 0.5 s, with a 1 s window, reports 10
                // until 1.5 s.
                _light = now < _until ? Math.Min(_light, _last) : _last;
                _until = now + Math.Max(0f, windowSeconds);
            }

            _last = kg;
            // A report lighter than the held mass passes at once.
            return now < _until ? Math.Min(kg, _light) : kg;
        }

        public void Reset() => _has = false;
    }

    /// <summary>
    /// One remote character: buffer, clock fit, press replay and reconciler.
    /// </summary>
    public sealed class FollowCore
    {
        /// <summary>
        /// Null leaves references unchecked; id 0 always stands for none.
        /// </summary>
        public Func<uint, Vector2, bool> RefValid;

        public readonly MoveValidator Validator = new MoveValidator();

        readonly InterpBuffer _buffer;
        readonly PressReplay _presses;
        readonly FollowSettings _settings;
        readonly float _tickHz;

        bool _hasClock;
        ushort _lastMs;
        double _clientSeconds;

        /// <summary>
        /// Ring of the last 64 server-minus-client offsets, sorted into _sorted on each update.
        /// </summary>
        readonly double[] _offsets = new double[64];
        readonly double[] _sorted = new double[64];
        int _offsetCount;
        int _offsetNext;

        double _base;
        double _jitter;
        double _lag;
        bool _hasLag;
        double _lastNow;

        bool _hasSeq;
        ushort _lastSeq;

        /// <summary>
        /// Stamp for each press kind, on the clock the buffer plays on,
        /// mapped at arrival.
        /// </summary>
        readonly double[] _pressTicks = new double[8];
        readonly double[] _fedTicks = new double[8];

        /// <summary>
        /// The tick the owner's guard was last read at.
        /// </summary>
        double _guardTick = double.NaN;

        /// <summary>
        /// Last frame the replay saw the guard change.
        /// </summary>
        double _guardChangedTick = double.NaN;

        /// <summary>
        /// `_guardChangedTick` in the owner's timebase, so an update
        /// that reports the last-seen change again is
        /// recognised and not taken for a later one.
        /// </summary>
        double _guardChangedRaw = double.NaN;

        /// <summary>
        /// The newest snapshot, whether or not it buffers.
        /// </summary>
        EntityState _newest;
        double _newestClient;
        bool _newestPlaced;
        double _placedTick;

        bool _hasNewest;

        /// <summary>
        /// The server put the body here, so validate nothing
        /// until the next move arrives.
        /// </summary>
        bool _awaitingFirst;
        bool _seedCorrecting;
        CorrectionReason _seedReason;

        uint _playedTick;
        bool _hasPlayed;

        public FollowCore() : this(FollowSettings.Default)
        {
        }

        public FollowCore(FollowSettings settings, float tickHz = 25f)
        {
            _settings = settings;
            _tickHz = tickHz;
            _presses = new PressReplay(tickHz);
            _buffer = new InterpBuffer(32, new InterpSettings
            {
                TickHz = tickHz,
                ExtrapolateSeconds = settings.ExtrapolateSeconds > 0f
                    ? settings.ExtrapolateSeconds
                    : 0.15f,
                GapSeconds = 1f,
                SnapDistance = 3f,
            });
            ForgetStamps();
        }

        public PressReplay Presses => _presses;

        public bool HasNewest => _hasNewest;
        public EntityState Newest => _newest;

        /// <summary>
        /// A placed body reports the tick it was placed at. Otherwise its client time is mapped
        /// through the fitted base.
        /// </summary>
        public double NewestServerTick => _newestPlaced ? _placedTick : (_newestClient + _base) * _tickHz;

        /// <summary>
        /// The tick the replay anchored `kind` at, NaN where it has not.
        /// </summary>
        public double PressTick(int kind) => _fedTicks[kind];

        /// <summary>
        /// The owner tick the guard was last read at.
        /// </summary>
        public double GuardTick => _guardTick;

        /// <summary>
        /// The owner tick the guard was last seen to change; NaN if never.
        /// </summary>
        public double GuardChangedTick => _guardChangedTick;

        /// <summary>
        /// Delay before any offset is learned is the configured minimum.
        /// </summary>
        public double DelaySeconds => _hasLag ? _lag - _base : _settings.MinDelaySeconds;
        public double JitterSeconds => _jitter;

        public bool Started { get; private set; }

        public void Start(Vector2 at, double serverTick)
        {
            Validator.Reset(new MoveInput
            {
                Pos = at,
                Seq = _lastSeq,
                ClientSeconds = _clientSeconds,
                ServerSeconds = serverTick / _tickHz,
            });
            // The next move is checked from the placed position rather than from the old body.
            _awaitingFirst = true;
            _seedCorrecting = false;
            _buffer.Clear();
            _presses.Reset();
            ForgetStamps();
            _hasPlayed = false;
            // A default state, so no velocity or flags carry over from the previous body.
            Place(at, serverTick, default);
            Started = true;
        }

        void ForgetStamps()
        {
            for (int k = 0; k < 8; k++) _pressTicks[k] = _fedTicks[k] = double.NaN;
            _lastStamp = double.NegativeInfinity;
            _guardTick = _guardChangedTick = _guardChangedRaw = double.NaN;
        }

        /// <summary>
        /// `Start` with no memory of the previous body: the wire sequence
        /// belongs to the owner it was numbered for, and `Receive` here would
        /// skip anything below it.
        /// </summary>
        public void Restart(Vector2 at, double serverTick)
        {
            _hasSeq = false;
            _lastSeq = 0;
            _hasClock = false;
            _lastMs = 0;
            _clientSeconds = 0d;
            Array.Clear(_offsets, 0, _offsets.Length);
            _offsetCount = 0;
            _offsetNext = 0;
            _base = 0d;
            _jitter = 0d;
            _lag = 0d;
            _hasLag = false;
            _lastNow = 0d;
            Start(at, serverTick);
        }

        public MoveVerdict Teleport(Vector2 at, CorrectionReason reason, double serverTick)
        {
            double st = serverTick / _tickHz;
            MoveVerdict v;
            // With a live sequence the validator moves the body in place. Otherwise it is rebuilt,
            // and the pending reason is replayed onto the first move in Seed.
            if (_hasSeq && !_awaitingFirst)
            {
                v = Validator.Teleport(at, _lastSeq, reason, st);
            }
            else
            {
                Validator.Reset(new MoveInput
                {
                    Pos = at,
                    Seq = _lastSeq,
                    ClientSeconds = _clientSeconds,
                    ServerSeconds = st,
                });
                v = Validator.Teleport(at, 0, reason, st);
                _awaitingFirst = true;
                _seedCorrecting = true;
                _seedReason = reason;
            }
            _buffer.Clear();
            _hasPlayed = false;

            // Keeps the rest of the newest state but stops it, so playback does not carry the old
            // velocity past the teleport.
            var s = _newest;
            s.Velocity = Vector2.zero;
            Place(at, serverTick, s);
            Started = true;
            return v;
        }

        void Place(Vector2 at, double serverTick, EntityState s)
        {
            s.Position = at;
            // High flag bit marks a position the server placed. Received states clear it; a stale
            // echo keeps it.
            s.Flags = (ushort)(s.Flags | 0x8000);
            _newest = s;
            _hasNewest = true;
            _newestPlaced = true;
            _placedTick = serverTick;
        }

        void Seed(ushort seq, double client, double serverSeconds)
        {
            var good = Validator.LastGood;
            // Rewinds the last good point by the server time since, clamped to [0, MaxDtSeconds],
            // so the first move is judged as one step from there. A NaN gap counts as zero.
            double elapsed = serverSeconds - good.ServerSeconds;
            elapsed = double.IsNaN(elapsed)
                ? 0
                : Math.Max(0, Math.Min(elapsed, Validator.MaxDtSeconds));
            // Wraps, so seq 0 seeds from 65535 and the first move is newer by one.
            var back = (ushort)(seq - 1);
            Validator.Reset(new MoveInput
            {
                Pos = good.Pos,
                Seq = back,
                ClientSeconds = client - elapsed,
                ServerSeconds = serverSeconds - elapsed,
            });
            if (_seedCorrecting)
                Validator.Teleport(good.Pos, back, _seedReason, serverSeconds - elapsed);
            _awaitingFirst = false;
            _seedCorrecting = false;
        }

        public FollowVerdict Receive(in OwnerBody body, ushort seq, ushort clientTimeMs,
                                     double serverTick, in MoveLimits limits)
        {
            return Receive(body, seq, clientTimeMs, serverTick, limits, default);
        }

        public FollowVerdict Receive(in OwnerBody body, ushort seq, ushort clientTimeMs,
                                     double serverTick, in MoveLimits limits, in OwnerTiming timing)
        {
            if (!Started) throw new InvalidOperationException("FollowCore.Start(at) first: the server puts the body where it starts");

            double st = serverTick / _tickHz;
            double client = Unwrap(clientTimeMs);
            // A repeated or older sequence is turned away before it can touch the clock fit.
            if (_hasSeq && !Seq.Newer(seq, _lastSeq))
                return new FollowVerdict
                {
                    Taken = false,
                    Move = new MoveVerdict { Outcome = MoveOutcome.Stale, Position = Validator.LastGood.Pos },
                };

            // Learned before Seed and the validator, so every accepted packet feeds the fit.
            Learn(st - client);

            if (_awaitingFirst) Seed(seq, client, st);

            _hasSeq = true;
            _lastSeq = seq;

            var s = body.State;
            var verdict = Validator.Check(new MoveInput
            {
                Pos = s.Position,
                Seq = seq,
                ClientSeconds = client,
                ServerSeconds = st,
                SaysTaken = timing.Known,
                Taken = timing.CorrectionTaken,
            }, limits);

            // Must run before the presses are fed below, since Feed reads the stamps set here.
            TakeStamps(body, timing, serverTick);

            s.Flags = (ushort)(s.Flags & ~0x8000);

            // The validator rejected the position; presses and references still advance on the
            // last accepted position.
            if (verdict.Outcome == MoveOutcome.Stale)
            {
                // Keep the rejected report out of the gameplay view and echo
                // the accepted one.
                if (_hasNewest)
                {
                    s.X = _newest.X;
                    s.Y = _newest.Y;
                    s.VX = _newest.VX;
                    s.VY = _newest.VY;
                    s.Flags = (ushort)(s.Flags | (_newest.Flags & 0x8000));
                    s.Ref1 = Checked(s.Ref1, s.Position);
                    s.Ref2 = Checked(s.Ref2, s.Position);
                    _presses.Feed(s.Presses, _pressTicks, serverTick);
                    _newest = s;
                    return new FollowVerdict { Taken = true, Move = verdict };
                }
            }

            var at = verdict.Position;
            s.Position = at;
            // A corrected move is stopped, so the buffer does not extrapolate from a velocity that
            // led off the valid path.
            if (verdict.Outcome == MoveOutcome.Corrected) s.Velocity = Vector2.zero;
            s.Ref1 = Checked(s.Ref1, at);
            s.Ref2 = Checked(s.Ref2, at);
            // Buffered on the owner's clock in ticks, and played back through the fitted lag.
            _buffer.Add(client * _tickHz, seq, s);
            _presses.Feed(s.Presses, _pressTicks, serverTick);
            _newest = s;
            _newestClient = client;
            _newestPlaced = false;
            _hasNewest = true;
            return new FollowVerdict { Taken = true, Move = verdict };
        }

        /// <summary>
        /// Read the owner's own record of when its presses and guard changed
        /// before this update's presses are fed, and hold each stamp no earlier
        /// than one one-way before the arrival, nor later than the arrival.
        /// </summary>
        void TakeStamps(in OwnerBody body, in OwnerTiming timing, double serverTick)
        {
            for (int k = 0; k < 8; k++) _pressTicks[k] = double.NaN;
            // The negated compare also turns away a NaN NowTick.
            if (!timing.Known || !(timing.NowTick > 0d))
            {
                // No usable timing this update: retract whatever the replay
                // anchored for the presses this update carries.
                for (int k = 0; k < 8; k++)
                    if (_presses.Started && Fresh(body.State.Presses, k)) _fedTicks[k] = double.NaN;
                return;
            }

            // One-way time capped at 0.1 s, plus one tick. At 25 Hz with 0.06 s one-way, stamps
            // may lie no earlier than 2.5 ticks before arrival.
            double earliest = Math.Min(Math.Max(0f, timing.OneWaySeconds), 0.1f) * _tickHz + 1d;
            double wireNow = serverTick - earliest;

            // PressTick may change the value it is called on, so each read works on a fresh copy
            // and the owner's state stays as received.
            var read = body;   // `PressTick` is not readonly; a copy, not a store
            double wireGuardNow = read.GuardChangedTick(timing.NowTick);
            bool guardWireFresh = !double.IsNaN(wireGuardNow)
                && !(Math.Abs(wireGuardNow - _guardChangedRaw) <= PropagationSlack);
            for (int k = 0; k < 8; k++)
            {
                if (!_presses.Started || !Fresh(body.State.Presses, k)) continue;
                read = body;
                if (double.IsNaN(read.PressTick(k, timing.NowTick)))
                    _fedTicks[k] = double.NaN;
            }

            // Older first, so the stamps stay in order.
            for (int guard = 0; guard <= 8; guard++)
            {
                int next = -1;
                double nextTick = guardWireFresh ? wireGuardNow : double.PositiveInfinity;
                for (int k = 0; k < 8; k++)
                {
                    if (!double.IsNaN(_pressTicks[k]) || !_presses.Started || !Fresh(body.State.Presses, k)) continue;
                    read = body;
                    double tick = read.PressTick(k, timing.NowTick);
                    // A NaN tick never compares lower, so such a press is not stamped.
                    if (tick < nextTick)
                    {
                        nextTick = tick;
                        next = k;
                    }
                }

                if (next >= 0)
                {
                    _pressTicks[next] = _fedTicks[next] = Held(nextTick, wireNow, serverTick);
                    continue;
                }

                // The guard is stamped only once no remaining press is earlier, which keeps the
                // order.
                if (!guardWireFresh) break;
                guardWireFresh = false;
                _guardChangedRaw = wireGuardNow;
                _guardChangedTick = Held(wireGuardNow, wireNow, serverTick);
            }

            _guardTick = Held(timing.NowTick, wireNow, serverTick);
        }

        /// <summary>
        /// Whether a press of `kind` is new to the replay and within the
        /// last seven edges.
        /// </summary>
        bool Fresh(uint counters, int kind)
        {
            int d = PressCounters.Since(counters, _presses.Acted, kind);
            return d > 0 && d <= 7;
        }

        /// <summary>
        /// Keeps the replay clock from stepping back. Forgotten on
        /// <see cref="Start"/>/<see cref="Restart"/>.
        /// </summary>
        double _lastStamp = double.NegativeInfinity;

        /// <summary>
        /// How far apart two reads of the guard change may lie and still be the same change.
        /// </summary>
        const double PropagationSlack = 3d / 32d;

        double Held(double ownerTick, double earliest, double serverTick)
        {
            // Clamped to [earliest, serverTick], then never below the previous stamp. For example,
            // owner tick 95 with bounds 97.5 and 100 gives 97.5; a previous stamp of 98 gives 98.
            double t = Math.Max(earliest, Math.Min(serverTick, ownerTick));
            t = Math.Max(t, _lastStamp);
            _lastStamp = t;
            return t;
        }

        public bool Sample(double serverTick, out InterpSample s)
        {
            double now = serverTick / _tickHz;
            Slew(now);

            // Plays at now minus the fitted lag. With nothing to sample, the newest snapshot is
            // held as it is.
            if (!_buffer.Sample((now - _lag) * _tickHz, out s))
            {
                s = default;
                if (!_hasNewest) return false;
                s.Pos = _newest.Position;
                s.Discrete = _newest;
                return true;
            }

            if (!_hasPlayed || s.Tick != _playedTick)
            {
                _playedTick = s.Tick;
                _hasPlayed = true;
            }

            // Drops only what lies behind the playback point.
            _buffer.Trim((now - _lag) * _tickHz);
            return true;
        }

        double Unwrap(ushort ms)
        {
            if (!_hasClock)
            {
                _hasClock = true;
                _lastMs = ms;
                _clientSeconds = ms / 1000.0;
                return _clientSeconds;
            }

            // 16 bits of milliseconds wraps in about a minute; read each step
            // as the signed distance it is, like the sequence.
            short dt = unchecked((short)(ushort)(ms - _lastMs));
            double c = _clientSeconds + dt / 1000.0;
            // Only a forward step moves the clock. A late packet gets its earlier time, but later
            // ones are not measured from it.
            if (dt > 0)
            {
                _lastMs = ms;
                _clientSeconds = c;
            }
            return c;
        }

        uint Checked(uint id, Vector2 at)
        {
            if (id == 0 || RefValid == null) return id;
            return RefValid(id, at) ? id : 0;
        }

        void Learn(double offset)
        {
            // A non-finite offset is ignored.
            if (double.IsNaN(offset) || double.IsInfinity(offset)) return;
            _offsets[_offsetNext] = offset;
            _offsetNext = (_offsetNext + 1) % _offsets.Length;
            if (_offsetCount < _offsets.Length) _offsetCount++;

            Array.Copy(_offsets, _sorted, _offsetCount);
            Array.Sort(_sorted, 0, _offsetCount);

            // Base is the quickest packet. Jitter is the 95th percentile above it: with 20
            // samples, index 18.
            int idx = Math.Min(_offsetCount - 1, (int)Math.Ceiling(_offsetCount * 0.95) - 1);
            _base = _sorted[0];
            _jitter = Math.Max(0, _sorted[idx] - _sorted[0]);
        }

        /// <summary>
        /// Base plus the minimum delay plus JitterScale times jitter, capped at the maximum. A
        /// scale of zero or less uses 2. At 25 Hz, jitter 0.04 gives base + 0.13 s.
        /// </summary>
        double Wanted => _base + Math.Max(_settings.MinDelaySeconds,
            Math.Min(_settings.MaxDelaySeconds,
                _settings.MinDelaySeconds + (_settings.JitterScale > 0f ? _settings.JitterScale : 2.0) * _jitter));

        void Slew(double now)
        {
            double want = Wanted;
            // A jump larger than JumpSeconds snaps at once. Until an offset is learned, every call
            // snaps.
            if (!_hasLag || Math.Abs(want - _lag) > _settings.JumpSeconds)
            {
                _lag = want;
                _hasLag = _offsetCount > 0;
            }
            else if (now > _lastNow)
            {
                // With the default 0.01 per second, the lag moves at most 10 ms per second of
                // play. A clock that stands still or steps back gives no step.
                double step = (now - _lastNow) * _settings.SlewPerSecond;
                _lag += Math.Max(-step, Math.Min(step, want - _lag));
            }
            _lastNow = now;
        }
    }
}
