using System;
using System.Collections.Generic;
using UnityEngine;

namespace Net.Wire
{
    /// <summary>Fixed-size uniform grid over integer item ids.</summary>
    public sealed class InterestGrid
    {
        private readonly float _cell;
        /// <summary>
        /// Emptied cells stay in the dictionary for reuse, so CellsUsed counts every cell touched
        /// since construction.
        /// </summary>
        private readonly Dictionary<long, List<int>> _cells = new();
        /// <summary>
        /// Indexed by item id; _cellOf[i] is meaningful only while _placed[i] is true.
        /// </summary>
        private long[] _cellOf = new long[64];
        private bool[] _placed = new bool[64];
        private int _count;

        public InterestGrid(float cellSize = 16f)
        {
            if (!(cellSize > 0f)) throw new ArgumentOutOfRangeException(nameof(cellSize), "a cell must have a size");
            _cell = cellSize;
        }

        public float CellSize => _cell;
        public int Count => _count;
        public int CellsUsed => _cells.Count;

        /// <summary>The cell the grid assigns to a point.</summary>
        public int CellX(float x) => FloorDiv(x);
        public int CellY(float y) => FloorDiv(y);

        /// <summary>One long per cell, for keying anything with cell granularity.</summary>
        public long CellOf(Vector2 p) => Key(FloorDiv(p.x), FloorDiv(p.y));

        /// <summary>
        /// cx goes in the high 32 bits and cy in the low 32, cast through uint so a negative cy
        /// does not sign-extend over cx: Key(1, -1) = 0x00000001FFFFFFFF.
        /// </summary>
        public static long Key(int cx, int cy)
            => ((long)cx << 32) | (uint)cy;

        /// <summary>
        /// Negative or never-seen ids are simply absent rather than errors.
        /// </summary>
        public bool Contains(int item)
            => item >= 0 && item < _placed.Length && _placed[item];

        /// <summary>Put an item somewhere, removing it from where it was.</summary>
        public void Place(int item, Vector2 pos)
        {
            if (item < 0) throw new ArgumentOutOfRangeException(nameof(item));
            // Ids index arrays directly, so large ids cost memory in proportion to the id, not to
            // the count.
            Grow(item);

            long cell = CellOf(pos);
            if (_placed[item])
            {
                if (_cellOf[item] == cell) return; // the common case: it has not moved
                // Each placed item is in exactly one cell list, so Query never adds it twice.
                Take(_cellOf[item], item);
            }
            else
            {
                _placed[item] = true;
                _count++;
            }

            _cellOf[item] = cell;
            Cell(cell).Add(item);
        }

        public void Remove(int item)
        {
            if (!Contains(item)) return;
            Take(_cellOf[item], item);
            _placed[item] = false;
            _count--;
        }

        /// <summary>Forget everything, keeping the cells so their storage is reused.</summary>
        public void Clear()
        {
            // Stale _cellOf entries are left behind; clearing _placed is enough to make them
            // unread.
            foreach (var cell in _cells.Values) cell.Clear();
            Array.Clear(_placed, 0, _placed.Length);
            _count = 0;
        }

        /// <summary>
        /// Add every item within <paramref name="radius"/> of a point to
        /// <paramref name="into"/>. Returns how many were added.
        ///
        /// Approximate: cells are squares, so this can include anything within
        /// the square bounding the circle. That is harmless for interest, which
        /// is only allowed to be generous.
        /// </summary>
        public int Query(Vector2 center, float radius, List<int> into)
        {
            // The negated test also rejects a NaN radius.
            if (!(radius >= 0f)) return 0;

            int x0 = FloorDiv(center.x - radius), x1 = FloorDiv(center.x + radius);
            int y0 = FloorDiv(center.y - radius), y1 = FloorDiv(center.y + radius);

            int added = 0;

            // A very large radius covers more cells than exist. Iterating the
            // occupied cells instead costs what is there.
            if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > _cells.Count)
            {
                // Empty cells are still visited here, since they are never removed.
                foreach (var pair in _cells)
                {
                    // Undoes Key: the high half is cx, and the int cast of the low half restores
                    // cy's sign.
                    int cx = (int)(pair.Key >> 32);
                    int cy = (int)pair.Key;
                    if (cx < x0 || cx > x1 || cy < y0 || cy > y1) continue;
                    for (int i = 0; i < pair.Value.Count; i++) into.Add(pair.Value[i]);
                    added += pair.Value.Count;
                }
                return added;
            }

            for (int cx = x0; cx <= x1; cx++)
            for (int cy = y0; cy <= y1; cy++)
            {
                if (!_cells.TryGetValue(Key(cx, cy), out var cell)) continue;
                for (int i = 0; i < cell.Count; i++) into.Add(cell[i]);
                added += cell.Count;
            }
            return added;
        }

        /// <summary>
        /// Creates the cell on first use; lists start at eight slots.
        /// </summary>
        private List<int> Cell(long key)
        {
            if (!_cells.TryGetValue(key, out var list))
            {
                list = new List<int>(8);
                _cells.Add(key, list);
            }
            return list;
        }

        /// <summary>
        /// Swap with the last and remove, so order inside a cell is not kept. The item must be in
        /// this cell; the caller's _cellOf guarantees it.
        /// </summary>
        private void Take(long key, int item)
        {
            var list = _cells[key];
            int at = list.IndexOf(item);
            int last = list.Count - 1;
            list[at] = list[last];
            list.RemoveAt(last);
        }

        private void Grow(int item)
        {
            if (item < _placed.Length) return;
            // Doubles until the id fits: item 200 grows 64 to 128 to 256.
            int n = _placed.Length;
            while (n <= item) n *= 2;
            Array.Resize(ref _placed, n);
            Array.Resize(ref _cellOf, n);
        }

        /// <summary>Floor division by the cell size, saturating at half the int32 range.</summary>
        private int FloorDiv(float v)
        {
            double q = Math.Floor((double)v / _cell);
            // NaN coordinates land in cell 0 instead of failing the int cast.
            if (double.IsNaN(q)) return 0;
            // Infinite coordinates clamp to the edge cells.
            if (q > int.MaxValue >> 1) return int.MaxValue >> 1;
            if (q < int.MinValue >> 1) return int.MinValue >> 1;
            return (int)q;
        }
    }
}
