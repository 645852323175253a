using System;
using System.Collections.Generic;

namespace Net.Combat
{
    /// <summary>
    /// Reports held back while one or more windows are open, released in order once the last one closes.
    /// </summary>
    public sealed class HeldReports<T>
    {
        private readonly List<T> _held = new List<T>();
        // Each result placed while holding: the held count just before it, and where it went.
        private readonly List<(int Stamp, int At)> _placed = new List<(int Stamp, int At)>();
        private int _open;

        public bool Holding => _open > 0;
        public int Count => _held.Count;

        /// <summary>Opens a window; the mark returned is where its result belongs among what is held.</summary>
        public int Open()
        {
            _open++;
            // The mark is the held count at opening, so a window's result lands after what was
            // held before it and ahead of anything held later.
            return _held.Count;
        }

        public void Hold(T report) => _held.Add(report);

        public void Close(int mark, T result, bool hasResult, List<T> release)
        {
            // A mark beyond the current count is clamped to the end.
            if (hasResult)
            {
                // Results placed after this window opened, at or before its mark, move the mark on.
                int at = mark;
                foreach (var p in _placed)
                    if (p.Stamp >= mark && p.At <= at) at++;
                at = Math.Max(0, Math.Min(at, _held.Count));
                _placed.Add((_held.Count, at));
                _held.Insert(at, result);
            }
            _open = Math.Max(0, _open - 1);
            // Only the last window to close releases everything, in held order.
            if (_open > 0) return;
            release.AddRange(_held);
            _held.Clear();
            _placed.Clear();
        }

        public void Drain(List<T> dropped)
        {
            dropped.AddRange(_held);
            _held.Clear();
            _placed.Clear();
            // Open windows are forgotten too. A later Close finds none open and releases straight
            // away.
            _open = 0;
        }
    }
}
