using System;
using System.Collections.Generic;
using UnityEngine;

namespace Life
{
    /// <summary>A peddler's timetable: which stop he is at, or which road he walks, at any minute.</summary>
    public sealed class PeddlerPlan
    {
        public const float SetOut = 7f;           // earliest dawn departure
        public const float LastSetOut = 15.5f;    // no setting out after this
        public const float InBy = 18.5f;          // lodging must be made by nightfall
        public const float Dusk = 18f;

        // roads are not straight lines: lanes wind by about a quarter of that length again
        public const float RoadFactor = 1.25f;

        public enum Doing : byte { Selling, Walking, Lodging, Resting }

        public struct Stop
        {
            public string Key;      // tavern id or station name
            public Vector2 At;
            public bool Tavern;
        }

        public struct Where
        {
            public Doing Doing;
            public int From, To;     // stop indices; equal while somewhere
            public float Along;      // 0–1 fraction of the way along the walk
            public double Since, Until;
            public Vector2 At;
        }

        private readonly List<Stop> _stops;
        private readonly int[] _path;            // stop indices in the order of the round
        private readonly int _seed;
        private readonly float _pace;            // tiles a minute
        private readonly float[,] _lengths;      // walk between stops, in tiles

        public IReadOnlyList<Stop> Stops => _stops;
        public IReadOnlyList<int> Path => _path;
        private readonly List<(int stop, double since, double leave)> _visits = new List<(int, double, double)>();

        /// <param name="length">walking tiles between two stops by road; <c>null</c> falls back to straight-line times a road bend factor</param>
        public PeddlerPlan(IReadOnlyList<Stop> stops, int seed, float pace = 1.2f, Func<int, int, float> length = null)
        {
            _stops = new List<Stop>(stops ?? Array.Empty<Stop>());
            _seed = seed;
            // Floored so the division in Walk stays finite; a pace of 0 or below walks 0.05 tiles
            // a minute.
            _pace = Mathf.Max(0.05f, pace);
            _path = Order(_stops);

            int n = _stops.Count;
            _lengths = new float[n, n];
            for (int a = 0; a < n; a++)
            {
                for (int b = 0; b < n; b++)
                {
                    // A supplied length below zero counts as zero. Without one, stops 8 tiles
                    // apart give 8 × 1.25 = 10 tiles.
                    _lengths[a, b] = a == b ? 0f : length != null ? Mathf.Max(0f, length(a, b))
                        : (_stops[b].At - _stops[a].At).magnitude * RoadFactor;
                }
            }
        }

        /// <summary>Nearest neighbour from the first stop.</summary>
        private static int[] Order(List<Stop> stops)
        {
            int n = stops.Count;
            var order = new int[n];
            if (n == 0) return order;
            var taken = new bool[n];
            int at = 0;
            for (int i = 0; i < n; i++)
            {
                order[i] = at;
                taken[at] = true;

                int best = -1;
                float bestSqr = float.MaxValue;
                for (int j = 0; j < n; j++)
                {
                    if (taken[j]) continue;
                    float sqr = (stops[j].At - stops[at].At).sqrMagnitude;
                    // On a tie the lower index wins, so the same stops always give the same round.
                    if (sqr >= bestSqr) continue;
                    bestSqr = sqr; best = j;
                }
                // Every stop is taken, so the round is complete.
                if (best < 0) break;
                at = best;
            }
            return order;
        }

        /// <summary>Which stop the k-th visit is at: the round and then back along it, so there is no jump at the end of the list.</summary>
        public int StopOf(int k)
        {
            int n = _path.Length;
            // With one stop every visit is at it; with none there is no stop, and -1 is returned.
            if (n <= 1) return n == 1 ? _path[0] : -1;
            // One cycle out along the round and back, without repeating either end. With 4 stops
            // the cycle is 6 and visits go 0,1,2,3,2,1, then start again.
            int cycle = 2 * (n - 1);
            int r = k % cycle;
            return _path[r < n ? r : cycle - r];
        }

        /// <summary>
        /// Minutes, e.g. 10 tiles at 1.2 tiles a minute take about 8.3 minutes.
        /// </summary>
        public double Walk(int from, int to) => _lengths[from, to] / _pace;

        public static int DayOf(double minutes) => (int)Math.Floor(minutes / 1440d);
        /// <summary>
        /// The double remainder keeps negative days in 0–6, so day -1 is a Sunday too.
        /// </summary>
        public static bool IsSunday(int day) => ((day % 7) + 7) % 7 == 6;
        public static float HourOf(double minutes)
        {
            double m = minutes % 1440d;
            if (m < 0) m += 1440d;
            return (float)(m / 60d);
        }

        private int Roll(int k, int salt)
        {
            unchecked
            {
                int h = _seed * 73856093 ^ k * 19349663 ^ salt * 83492791;
                h = (h ^ (h >> 13)) * 1540483477;
                // Masking off the sign bit keeps the result non-negative, so the remainders in
                // Stay and the jitter stay 0–69 and 0–39.
                h = (h ^ (h >> 15)) & int.MaxValue;
                return h;
            }
        }

        private double Stay(int k) => 100 + Roll(k, 1) % 70; // between 100 and 169 minutes

        /// <summary>When the walker leaves: when ready, or put off to the next working morning when it is Sunday, too early, too late to set out, or the walk would not end by InBy.  A walk that will never fit is set out on at once rather than put off forever.</summary>
        public static double Leaving(double ready, double walk, int jitter)
        {
            double t = ready;
            // A bounded number of tries; if none settles, the last time reached is returned.
            for (int spin = 0; spin < 16; spin++)
            {
                int day = DayOf(t);
                float hour = HourOf(t);
                double midnight = day * 1440d;
                if (IsSunday(day)) { t = midnight + 1440d + SetOut * 60 + jitter; continue; }
                if (hour < SetOut) { t = midnight + SetOut * 60 + jitter; continue; }
                // Late also when the walk would end after nightfall, e.g. 15:00 plus a 240-minute
                // walk is 19:00, past 18:30.
                bool late = hour > LastSetOut || hour + walk / 60 > InBy;
                // A walk over 11.5 hours fits no day. It is started at once if it is already that
                // morning's set-out time (0.01 h of slack), so it is never put off day after day.
                if (late && walk / 60 > InBy - SetOut && hour <= SetOut + jitter / 60d + 0.01f) return t;
                if (late) { t = midnight + 1440d + SetOut * 60 + jitter; continue; }
                return t;
            }
            return t;
        }

        // Extended only as far as asked: each step must know how long the last lasted.
        private void Extend(double until)
        {
            if (_path.Length == 0) return;
            if (_visits.Count == 0)
            {
                // The first visit starts on day 0 at 7:00. Its start is minus infinity, so any
                // earlier minute still falls in it.
                double start = SetOut * 60;
                // A single stop is never left.
                double leave = _path.Length > 1 ? Leaving(start + Stay(0), Walk(StopOf(0), StopOf(1)), (Roll(0, 2) % 40)) : double.MaxValue;
                _visits.Add((StopOf(0), double.NegativeInfinity, leave));
            }
            // Past this many visits the timetable stops growing.
            while (_visits.Count < 200000) // a cap on how far ahead the timetable is kept
            {
                var last = _visits[_visits.Count - 1];
                // Enough is known once the last visit is left after the asked minute.
                if (last.leave > until || _path.Length < 2) return;
                int k = _visits.Count;           // index of the visit about to be entered
                // The next visit starts when the walk from the last one ends.
                double since = last.leave + Walk(last.stop, StopOf(k));
                int to = StopOf(k + 1);
                double leave = Leaving(since + Stay(k), Walk(StopOf(k), to), Roll(k, 2) % 40);
                _visits.Add((StopOf(k), since, leave));
            }
        }

        public Where At(double minutes)
        {
            if (_path.Length == 0) return default;
            Extend(minutes);

            // The visit the minute falls in, else the one before (a gap between two, or before the first).
            int lo = 0, hi = _visits.Count - 1;
            while (lo < hi)
            {
                // The upper midpoint lets lo = mid always narrow the range.
                int mid = (lo + hi + 1) / 2;
                if (_visits[mid].since <= minutes) lo = mid; else hi = mid - 1;
            }
            var v = _visits[lo];

            if (minutes < v.leave)
            {
                // at a stop
                int day = DayOf(minutes);
                float hour = HourOf(minutes);
                // Before 6:30 or from 18:00 he lodges; otherwise he rests on Sunday and sells on
                // other days.
                Doing d = hour < SetOut - 0.5f || hour >= Dusk ? Doing.Lodging : IsSunday(day) ? Doing.Resting : Doing.Selling;
                return new Where { Doing = d, From = v.stop, To = v.stop, Since = v.since, Until = v.leave, At = _stops[v.stop].At };
            }

            // Makes sure the visit he is walking to has been made.
            Extend(v.leave + 1);
            var next = _visits[lo + 1];
            double span = next.since - v.leave;
            // A walk of no length counts as already arrived.
            float along = span > 0 ? (float)Math.Min(1, (minutes - v.leave) / span) : 1f;
            return new Where
            {
                Doing = Doing.Walking, From = v.stop, To = next.stop, Along = along, Since = v.leave, Until = next.since,
                At = Vector2.Lerp(_stops[v.stop].At, _stops[next.stop].At, along),
            };
        }
    }
}
