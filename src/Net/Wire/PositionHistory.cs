/*
 * Keeps a fixed-size ring of positions by tick, dropping the oldest when full, and answers where a
 * body was at a fractional tick by linear interpolation. Add only appends ticks newer than the
 * newest: it overwrites on the same tick and ignores older ones. At then walks the samples from
 * the oldest.
 */
using System;
using UnityEngine;

namespace Net.Wire
{
    /// Position history over ticks, newest wins.
    public sealed class PositionHistory
    {
        readonly uint[] _ticks;
        readonly Vector2[] _pos;
        int _next;
        int _count;

        public PositionHistory(int capacity = 32)
        {
            // Two samples are the fewest that can bracket a tick.
            if (capacity < 2) throw new ArgumentOutOfRangeException("capacity");
            _ticks = new uint[capacity];
            _pos = new Vector2[capacity];
        }

        public int Count => _count;
        public int Capacity => _ticks.Length;

        public uint NewestTick => _count <= 0 ? 0 : _ticks[Index(_count - 1)];
        public uint OldestTick => _count <= 0 ? 0 : _ticks[Index(0)];

        public void Clear()
        {
            _next = 0;
            _count = 0;
        }

        public void Add(uint tick, Vector2 pos)
        {
            if (_count > 0)
            {
                uint newest = NewestTick;
                if (tick == newest)
                {
                    _pos[Index(_count - 1)] = pos;
                    return;
                }

                // Newer is judged by the signed difference, so ticks keep their order across uint
                // wraparound.
                if ((int)(tick - newest) < 0) return;
            }

            _ticks[_next] = tick;
            _pos[_next] = pos;
            _next = (_next + 1) % _ticks.Length;
            if (_count < _ticks.Length) _count++;
        }

        /// Between two whole ticks it interpolates. Before the oldest tick it
        /// gives the oldest position, past the newest the newest, and false.
        public bool At(double tick, out Vector2 pos)
        {
            if (_count == 0)
            {
                pos = default;
                return false;
            }

            uint anchor = OldestTick;
            // Stored ticks are measured from the oldest in uint arithmetic. E.g. samples (0,0) at
            // tick 10 and (2,0) at tick 12, queried at 11, blend 0.5 to (1,0).
            double query = tick - anchor;
            if (query < 0)
            {
                pos = _pos[Index(0)];
                return false;
            }

            for (int i = 1; i < _count; i++)
            {
                double end = _ticks[Index(i)] - anchor;
                if (query > end) continue;

                double start = _ticks[Index(i - 1)] - anchor;
                float blend = end > start ? (float)((query - start) / (end - start)) : 1f;
                Vector2 a = _pos[Index(i - 1)];
                Vector2 b = _pos[Index(i)];
                pos = a + (b - a) * blend;
                return true;
            }

            pos = _pos[Index(_count - 1)];
            // This line is reached only past every sample, so it returns false except with one
            // sample queried exactly at its tick.
            return query <= NewestTick - anchor;
        }

        /// <summary>
        /// Maps logical index 0, the oldest, to a slot. Adding twice the length keeps the sum
        /// non-negative before the modulo.
        /// </summary>
        int Index(int i) => (_next - _count + i + 2 * _ticks.Length) % _ticks.Length;
    }
}
