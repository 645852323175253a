using System;
using System.Collections.Generic;

namespace Net.Items
{
    /// <summary>
    /// Holds a sleeping item Static. A Static collider is a filed broadphase entry nobody
    /// re-files, so a field of dropped items stops costing the solver until a prop wakes.
    /// </summary>
    public sealed class RestBook<T> where T : class
    {
        public const float SleepSeconds = 2f;
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly Dictionary<T, Entry> _of = new Dictionary<T, Entry>();
        /// <summary>
        /// This is where the next Step resumes in _entries.
        /// </summary>
        private int _next;

        private sealed class Entry
        {
            public T Item;
            public bool Resting;
            /// <summary>
            /// NaN means the item has not yet been seen still.
            /// </summary>
            public double AsleepSince = double.NaN;
        }

        public int Count => _entries.Count;

        public bool Has(T item) => item != null && _of.ContainsKey(item);

        public bool IsResting(T item) => item != null && _of.TryGetValue(item, out var e) && e.Resting;

        /// <summary>Counted when a body first arrives, so a prop resting from before can sleep at all.</summary>
        public void Add(T item)
        {
            if (item == null || _of.ContainsKey(item)) return;
            var e = new Entry { Item = item };
            _entries.Add(e);
            _of[item] = e;
        }

        /// <summary>Stops counting. The caller must leave a removed body's physics consistent itself.</summary>
        public bool Remove(T item)
        {
            if (item == null || !_of.TryGetValue(item, out var e)) return false;
            _of.Remove(item);
            var index = _entries.IndexOf(e);
            _entries.RemoveAt(index);
            // An entry removed before the cursor shifts the list left. Stepping back keeps the
            // same entry next in line.
            if (index < _next) _next--;
            // This reports whether the item was resting, so the caller knows to restore its
            // physics.
            return e.Resting;
        }

        /// <summary>Clears rest; the caller must still restore Dynamic where it was holding Static.</summary>
        public bool Wake(T item)
        {
            if (item == null || !_of.TryGetValue(item, out var e)) return false;
            var was = e.Resting;
            e.Resting = false;
            e.AsleepSince = double.NaN;
            return was;
        }

        /// <summary>
        /// One bounded slice, wrapping around the entries. Already-resting ones are only checked
        /// for being gone — a field of hundreds never re-tests hundreds of bodies in a single step.
        /// </summary>
        public void Step(double now, int slice, Func<T, bool> asleep, Func<T, bool> dead, List<T> toRest)
        {
            // Removed dead entries also use up the budget.
            var budget = Math.Min(slice, _entries.Count);
            // The list is rechecked here because removals can empty it partway through the slice.
            for (var n = 0; n < budget && _entries.Count > 0; n++)
            {
                if (_next >= _entries.Count) _next = 0;
                var e = _entries[_next];

                if (dead(e.Item))
                {
                    // A dead entry is dropped without moving the cursor, because the next entry
                    // slides into its place.
                    _of.Remove(e.Item);
                    _entries.RemoveAt(_next);
                    continue;
                }

                _next++;
                // Resting entries are only checked for being gone.
                if (e.Resting) continue;

                if (!asleep(e.Item))
                {
                    // Any movement restarts the two-second wait.
                    e.AsleepSince = double.NaN;
                    continue;
                }
                // The first still sighting only starts the clock. For example, an item seen still
                // at t=10 and again at t=12.1 rests on the second sighting.
                if (double.IsNaN(e.AsleepSince))
                {
                    e.AsleepSince = now;
                    continue;
                }
                if (now - e.AsleepSince >= SleepSeconds)
                {
                    e.Resting = true;
                    // Only newly resting items are added. The caller makes them Static.
                    toRest.Add(e.Item);
                }
            }
        }

        public void Resting(List<T> into)
        {
            // The list passed in is appended to, not cleared first.
            foreach (var e in _entries)
                if (e.Resting && e.Item != null) into.Add(e.Item);
        }

        public void Clear()
        {
            _entries.Clear();
            _of.Clear();
            _next = 0;
        }
    }
}
