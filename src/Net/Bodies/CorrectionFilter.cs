/*
 * Decides which incoming position corrections to apply. Take returns true and records a correction
 * it accepts, and counts the rest in Ignored. Teleport, jail and admin moves are dropped when they
 * repeat the last such move, unless they carry a newer sequence, or when they predate the newest
 * sequence seen. Any other correction must carry a sequence newer than the newest seen. If more
 * than ForgetAfterSeconds pass after the last accepted correction, all memory is cleared.
 */
using Net.Wire;

namespace Net.Bodies
{
    public sealed class CorrectionFilter
    {
        public double ForgetAfterSeconds = 5.0;

        public int Taken { get; private set; }
        public int Ignored { get; private set; }

        bool _has;
        Correction _last;
        double _lastAt;

        bool _hasSeq;
        ushort _seq;

        bool _hasMove;
        Correction _move;

        public static bool IsServerMove(CorrectionReason r)
        {
            return r == CorrectionReason.Teleport
                || r == CorrectionReason.Jail
                || r == CorrectionReason.Admin;
        }

        public bool Take(in Correction c, double now)
        {
            // Written as a negated <= so a NaN gap also resets.
            if (_has && !(now - _lastAt <= ForgetAfterSeconds)) Reset();

            if (_has && Same(c, _last)) return Ignore();

            if (IsServerMove(c.Reason))
            {
                bool saidAfter = c.AfterOwnerSeq > 0
                    && _move.AfterOwnerSeq > 0
                    && Seq.Newer(c.AfterOwnerSeq, _move.AfterOwnerSeq);

                if (_hasMove && c.X == _move.X && c.Y == _move.Y
                    && c.Reason == _move.Reason
                    && !saidAfter)
                    return Ignore();

                // A sequence of 0 means none was given, so this age check is skipped.
                if (c.AfterOwnerSeq > 0 && _hasSeq && Seq.Newer(_seq, c.AfterOwnerSeq))
                    return Ignore();

                _hasMove = true;
                _move = c;
            }
            else
            {
                // An equal sequence is ignored, not only an older one.
                if (_hasSeq && !Seq.Newer(c.AfterOwnerSeq, _seq)) return Ignore();
            }

            _has = true;
            _last = c;
            _lastAt = now;

            // The remembered sequence only moves forward.
            if (c.AfterOwnerSeq > 0 && (!_hasSeq || Seq.Newer(c.AfterOwnerSeq, _seq)))
            {
                _hasSeq = true;
                _seq = c.AfterOwnerSeq;
            }

            Taken++;
            return true;
        }

        public void Reset()
        {
            _has = false;
            _hasSeq = false;
            _hasMove = false;
            _last = default;
            _move = default;
        }

        bool Ignore()
        {
            Ignored++;
            return false;
        }

        static bool Same(in Correction a, in Correction b)
        {
            return a.X == b.X && a.Y == b.Y
                && a.AfterOwnerSeq == b.AfterOwnerSeq
                && a.Reason == b.Reason;
        }
    }
}
