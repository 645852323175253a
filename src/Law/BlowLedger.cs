using System;
using System.Collections.Generic;

namespace Law
{
    // Who has swung at whom, and who was there FIRST. Fixed size: when full, the stalest line
    // is reused.
    public sealed class BlowLedger<TKey> where TKey : class
    {
        private struct Line
        {
            public TKey by;
            public TKey on;
            public float first;
            public float last;           // the latest blow
            public float charged;
        }

        private readonly Line[] _lines;

        public BlowLedger(int size = 64)
        {
            // The ledger never has fewer than four lines.
            _lines = new Line[Math.Max(4, size)];
        }

        public void Note(TKey by, TKey on, float now, float window) => LineOf(by, on, now, window);

        private static readonly EqualityComparer<TKey> Same = EqualityComparer<TKey>.Default;

        private int LineOf(TKey by, TKey on, float now, float window)
        {
            // Self-blows and null parties are never recorded; -1 marks the pair as unnoted.
            if (by == null || on == null || Same.Equals(by, on)) return -1;
            int free = -1;
            float freeSince = float.PositiveInfinity;
            for (int i = 0; i < _lines.Length; i++)
            {
                if (Same.Equals(_lines[i].by, by) && Same.Equals(_lines[i].on, on))
                {
                    // A pair silent for longer than window starts a new quarrel. first moves to
                    // now and the charge is cleared, so the quarrel can be charged again.
                    if (now - _lines[i].last > window)
                    {
                        _lines[i].first = now;
                        _lines[i].charged = float.NegativeInfinity;
                    }
                    _lines[i].last = now;
                    return i;
                }
                // Empty or lapsed lines rank lowest and are reused first. Otherwise the line with
                // the oldest latest blow is overwritten.
                float since = (_lines[i].by == null || now - _lines[i].last > window)
                    ? float.NegativeInfinity : _lines[i].last;
                if (since < freeSince) { freeSince = since; free = i; }
            }
            _lines[free] = new Line { by = by, on = on, first = now, last = now, charged = float.NegativeInfinity };
            return free;
        }

        // Claim the one charge this quarrel stands for, and say whether the claim was new. A pair
        // that cannot be noted is charged every time.
        public bool ChargeOnce(TKey by, TKey on, float now, float window)
        {
            int line = LineOf(by, on, now, window);
            if (line < 0) return true;
            // A charge at or after first means this quarrel was already charged.
            if (_lines[line].charged >= _lines[line].first) return false;
            _lines[line].charged = now;
            return true;
        }

        // When this quarrel began, or infinity if there is none inside the window.
        public float FirstBlow(TKey by, TKey on, float now, float window)
        {
            for (int i = 0; i < _lines.Length; i++)
                if (Same.Equals(_lines[i].by, by) && Same.Equals(_lines[i].on, on) && now - _lines[i].last <= window)
                    return _lines[i].first;
            return float.PositiveInfinity;
        }

        // Whether `a` struck `b` before `b` struck `a`.
        public bool StartedBy(TKey a, TKey b, float now, float window)
        {
            float mine = FirstBlow(a, b, now, window);
            // `a` needs a live quarrel. If `b` has none, its side reads infinity and `a` started
            // it. Equal first times count as neither.
            return !float.IsPositiveInfinity(mine) && mine < FirstBlow(b, a, now, window);
        }

        // Drop every line this character takes part in.
        public void Forget(TKey who)
        {
            for (int i = 0; i < _lines.Length; i++)
                if (Same.Equals(_lines[i].by, who) || Same.Equals(_lines[i].on, who))
                    _lines[i] = default(Line);
        }

        public void Clear()
        {
            Array.Clear(_lines, 0, _lines.Length);
        }
    }
}
