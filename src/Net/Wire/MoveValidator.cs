/*
 * Judges each client movement claim against the previous accepted one and decides whether to
 * accept it, clamp it into bounds, send the body back, or answer it as stale. Reset must seed a
 * server-chosen start before the one-argument Check is used. Each Check measures distance over a
 * clock-limited time step and feeds any excess into a burst meter. It then checks freeze
 * anchoring, walls and bounds, and on a failure builds a Correction through Corrective. While that
 * correction is outstanding, moves are matched by sequence and may be shifted by the correction
 * offset; repeated corrections inside a time window raise a report flag.
 */
using System;
using UnityEngine;

namespace Net.Wire
{
    public sealed class MoveValidator
    {
        /// How fast a body may say it went, against the speed it moves.
        public const float SpeedSlack = 1.35f;
        public const float SpeedFloor = 0.5f;
        /// <summary>
        /// StepSlack is extra burst tolerance over BurstCap. FrozenSlack is how far a held body may
        /// stray from its anchor before a Frozen correction.
        /// </summary>
        public const float StepSlack = 0.15f;
        public const float FrozenSlack = 0.05f;
        public IMoveWorld World;
        /// <summary>
        /// _drift is the burst meter: distance travelled beyond the allowance that has not yet
        /// drained. _cap is the last BurstCap seen, and Burst reads it.
        /// </summary>
        float _drift;
        float _cap;
        /// <summary>
        /// Seconds the client clock runs ahead of server time across moves, kept between
        /// MostBehindSeconds behind and MostAheadSeconds ahead.
        /// </summary>
        double _ahead;
        bool _started;
        bool _frozen;
        Vector2 _anchor;
        /// <summary>
        /// While this is set, a correction is outstanding: moves must be newer than _afterSeq, and
        /// _correctedAt starts the ResendAfterSeconds window.
        /// </summary>
        bool _correcting;
        ushort _afterSeq;
        double _correctedAt;
        Correction _pending;
        /// <summary>
        /// Offset from the claimed position to the corrected one. It is applied to carried moves
        /// only when _shifts holds, which Shifts grants to Speed and Bounds.
        /// </summary>
        Vector2 _shift;
        bool _shifts;
        int _correctionNext;
        public float MaxDtSeconds = 0.5f;
        public float MostAheadSeconds = 0.25f;
        public float MostBehindSeconds = 1f;
        public float ResendAfterSeconds = 1f;
        public int ReportCount = 5;
        public float ReportWindowSeconds = 10f;
        /// <summary>
        /// Ring of the last 8 counted correction times. Empty slots hold negative infinity, so they
        /// never fall inside the report window.
        /// </summary>
        readonly double[] _corrections = new double[8];
        /// <summary>
        /// Reports are muted until this time.
        /// </summary>
        double _reportedUntil = double.NegativeInfinity;

        public MoveValidator() {
            for (int i = 0; i < _corrections.Length; i++)
                _corrections[i] = double.NegativeInfinity;
        }

        public MoveInput LastGood { get; private set; }
        public bool HasLastGood { get { return _started; } }
        /// Where a frozen body is held: the place it stood when it went still.
        public Vector2 Anchor { get { return _anchor; } }
        public bool IsHeld { get { return _frozen; } }
        public bool Correcting { get { return _correcting; } }
        public Correction PendingCorrection { get { return _pending; } }
        public Vector2 Shift { get { return _shifts ? _shift : Vector2.zero; } }

        public static bool Shifts(CorrectionReason r) {
            return r == CorrectionReason.Speed || r == CorrectionReason.Bounds;
        }

        static bool ServerMove(CorrectionReason r) {
            return r == CorrectionReason.Teleport || r == CorrectionReason.Jail || r == CorrectionReason.Admin;
        }

        public float Burst { get { return Math.Max(0f, _cap - _drift); } }
        public double Ahead { get { return _ahead; } }

        /// <summary>
        /// Clears the meter, clock lead, hold and any outstanding correction; the report ring and
        /// mute time are kept.
        /// </summary>
        public void Reset(in MoveInput at) {
            LastGood = at;
            _started = true;
            _ahead = 0;
            _drift = 0f;
            _correcting = false;
            _shifts = false;
            _frozen = false;
        }

        /// <summary>
        /// Moves the body without counting toward reports. Because pos is also the claim, the
        /// stored shift is zero. The burst meter and clock lead are left unchanged.
        /// </summary>
        public MoveVerdict Teleport(Vector2 pos, ushort afterOwnerSeq, CorrectionReason reason, double serverSeconds) {
            var at = LastGood;
            at.Pos = pos;
            at.Seq = afterOwnerSeq;
            at.ServerSeconds = serverSeconds;
            LastGood = at;
            _started = true;
            _frozen = false;
            return Corrective(MoveOutcome.Corrected, pos, pos, reason, afterOwnerSeq, serverSeconds, countIt: false);
        }

        /// Judges the next move against what was just before it.
        public MoveVerdict Check(in MoveInput next, in MoveLimits limits) {
            if (!_started) throw new InvalidOperationException(
                "MoveValidator.Reset(start) first: the server picks where a body starts (spawn, respawn)");
            var prev = LastGood;
            return Check(in prev, in next, in limits);
        }

        public MoveVerdict Check(in MoveInput prev, in MoveInput next, in MoveLimits limits) {
            _cap = limits.BurstCap;

            // Out of order: the move it asks to follow is not the one already seen.
            if (!Seq.Newer(next.Seq, _correcting ? _afterSeq : prev.Seq))
                return Stale(prev.Pos);

            // A move settles the correction only if it says it took one, the correction was not a
            // server move, and it arrives within ResendAfterSeconds of the correction. A settling
            // move that names a different correction is carried: it is translated by _shift and
            // judged as if it had taken this one.
            var settle = _correcting && next.SaysTaken
                && !ServerMove(_pending.Reason) && next.ServerSeconds - _correctedAt < ResendAfterSeconds;
            var carried = settle && next.Taken != _afterSeq;
            if (carried && !_shifts)
                return Stale(prev.Pos);

            var judged = next;
            if (carried) judged.Pos = next.Pos + _shift;
            // The clock lead and the meter are worked on copies and written back only when the
            // move is not stale.
            var afterAhead = _ahead;
            var speed = _drift;
            double dt = Dt(in prev, in judged, ref afterAhead);

            Vector2 pos = judged.Pos;
            float travelled = (judged.Pos - prev.Pos).magnitude;

            var reason = CorrectionReason.None;

            // Going frozen pins the anchor to the last good position, and the anchor stays put
            // until the freeze lifts.
            if (!limits.Frozen) _frozen = false;
            else if (!_frozen) { _frozen = true; _anchor = prev.Pos; }

            if (float.IsNaN(travelled) || float.IsInfinity(travelled)) {
                reason = CorrectionReason.Speed;
            } else if (limits.Frozen) {
                if ((judged.Pos - _anchor).magnitude
                    > FrozenSlack) reason = CorrectionReason.Frozen;
                else pos = _anchor;
            } else {
                // The allowance is 1.35 times max speed plus 0.5, per second of dt. E.g. max speed
                // 4 and dt 0.1 give 0.59, so moving 0.8 adds 0.21 to the meter. A shorter step
                // drains the meter by the unused part plus BurstPerSecond*dt, never below 0.
                float allowed = (float)((Math.Max(0f, limits.MaxSpeed) * SpeedSlack + 0.5f) * dt);
                float over = travelled - allowed;
                if (over > 0f) speed += over;
                else speed = Math.Max(0f, speed + over - (float)(Math.Max(0f, limits.BurstPerSecond) * dt));

                // E.g. a BurstCap of 0.5 fails a move only once the meter passes 0.65.
                if (speed > Math.Max(0f, limits.BurstCap) + StepSlack)
                    reason = CorrectionReason.Speed;
            }

            // The wall test runs only on moves that have passed so far, are not frozen or carried,
            // and actually moved. The body radius is narrowed to 80% for it.
            if (reason == CorrectionReason.None && !limits.Frozen && !limits.Carried && World != null && travelled > 0.001f
                && World.Blocked(prev.Pos, judged.Pos, limits.BodyRadius * .8f)) reason = CorrectionReason.Wall;

            // A move that only leaves the bounds is clamped rather than sent back, and its clamped
            // position becomes last good.
            bool clamped = reason == CorrectionReason.None
                && limits.HasBounds && !Inside(limits.Bounds, pos);
            if (clamped) {
                pos = ClampTo(limits.Bounds, pos);
                reason = CorrectionReason.Bounds;
            }

            // While a correction is fresh, a failing carried move is answered stale instead of
            // stacking a second correction. So is a failing move that did not settle and falls
            // within the resend window.
            if (reason != CorrectionReason.None && _correcting
                && (carried || !settle && next.ServerSeconds - _correctedAt < ResendAfterSeconds)) {
                return Stale(prev.Pos);
            }

            // The new last-good is the place taken, never the place asked for.
            _ahead = afterAhead;
            var good = judged;
            if (reason == CorrectionReason.None) {
                _drift = speed;
                // An accepted move ends an outstanding correction unless it was carried, in which
                // case the correction stays outstanding.
                _correcting = carried;
                good.Pos = pos;
                LastGood = good;
                return new MoveVerdict { Outcome = MoveOutcome.Accepted, Position = pos };
            }

            if (clamped) {
                _drift = speed;
                good.Pos = pos;
                LastGood = good;
                return Corrective(MoveOutcome.Clamped, pos, judged.Pos, reason, next.Seq, next.ServerSeconds, countIt: true);
            }

            // A corrected move keeps the body at the previous position, and the meter keeps its
            // value from before this move.
            good.Pos = prev.Pos;
            LastGood = good;
            return Corrective(MoveOutcome.Corrected, prev.Pos, judged.Pos, reason, next.Seq, next.ServerSeconds, countIt: true);
        }

        MoveVerdict Stale(Vector2 at) {
            // AfterOwnerSeq carries the sequence of the latest correction.
            return new MoveVerdict { Outcome = MoveOutcome.Stale, Position = at, AfterOwnerSeq = _afterSeq };
        }

        /// How long a step may count for.
        double Dt(in MoveInput prev, in MoveInput next, ref double ahead) {
            // Client time between moves, zero if it went backwards, is NaN or is infinite.
            double clientStep = next.ClientSeconds - prev.ClientSeconds;
            double gap = next.ServerSeconds - prev.ServerSeconds;
            if (double.IsNaN(clientStep) || double.IsInfinity(clientStep) || clientStep <= 0) clientStep = 0;
            if (double.IsNaN(gap))
                gap = 0;

            // The lead grows by client time minus server time, and past MostAheadSeconds the
            // excess is cut from this step. E.g. lead 0.2, step 0.15 and gap 0.05 give 0.3, so the
            // step shrinks to 0.1 and the lead drops to 0.25. Behind the limit only the lead is
            // raised; the step stays.
            ahead += clientStep - gap;
            if (ahead > MostAheadSeconds) {
                clientStep = Math.Max(0, clientStep - (ahead - MostAheadSeconds));
                ahead = MostAheadSeconds;
            } else if (ahead < -MostBehindSeconds) {
                ahead = -MostBehindSeconds;
            }

            // No step counts for more than MaxDtSeconds, so a long pause cannot bank a large
            // allowance.
            return Math.Min(clientStep, (double)MaxDtSeconds);
        }

        MoveVerdict Corrective(MoveOutcome outcome, Vector2 pos, Vector2 claimed, CorrectionReason reason,
            ushort afterSeq, double now, bool countIt) {
            _correcting = true;
            _afterSeq = afterSeq;
            _correctedAt = now;
            _shifts = Shifts(reason);
            _shift = pos - claimed;
            // The pending correction stores quantized coordinates alongside the sequence it
            // follows.
            _pending = new Correction {
                X = Quant.Pos(pos.x), Y = Quant.Pos(pos.y),
                AfterOwnerSeq = afterSeq, Reason = reason,
            };
            bool reported = false;
            if (countIt) {
                // Counts ring entries that are not in the future and lie within
                // ReportWindowSeconds of now, so at most 8 are ever counted. With ReportCount 5
                // and a 10 s window, the fifth correction inside 10 s reports, and further reports
                // are muted for another 10 s.
                _corrections[_correctionNext] = now;
                _correctionNext = (_correctionNext + 1) % _corrections.Length;
                int inWindow = 0;
                foreach (double t in _corrections)
                    if (t <= now && now - t <= ReportWindowSeconds)
                        inWindow++;
                reported = inWindow >= ReportCount && now >= _reportedUntil;
                if (reported) _reportedUntil = now + ReportWindowSeconds;
            }
            return new MoveVerdict {
                Outcome = outcome, Position = pos, Reason = reason,
                AfterOwnerSeq = afterSeq, Report = reported,
            };
        }

        /// <summary>
        /// Edges count as inside, and ClampTo moves a point to the nearest edge of the rectangle.
        /// </summary>
        static bool Inside(Rect r, Vector2 p) {
            return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
        }

        static Vector2 ClampTo(Rect r, Vector2 p) {
            return new Vector2(
                Math.Max(r.xMin, Math.Min(r.xMax, p.x)),
                Math.Max(r.yMin, Math.Min(r.yMax, p.y)));
        }
    }
}
