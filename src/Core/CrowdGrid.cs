using System;
using System.Collections.Generic;
using UnityEngine;

namespace Core
{
    /// <summary>Walkers and the things that harm them, binned by where their feet are.
    ///
    /// Anything that asks "who is within r of here" looks only at the few bins the question can
    /// possibly touch and works out the distances itself, instead of walking everyone added.</summary>
    public sealed class CrowdGrid
    {
        public float CellSize { get; }
        public int Count { get; private set; }
        public float MaxRadius { get; private set; }

        public Vector2 Position(int i) => at[i];
        public float Radius(int i) => radius[i];

        /// <param name="cellSize">About the largest reach anything asks about: every ask covers the
        /// bins its radius touches, so a wider reach is still right, it just walks more bins.</param>
        public CrowdGrid(float cellSize = 4f)
        {
            // NaN fails the greater-than test, so zero, negative, NaN and infinite sizes all
            // throw.
            CellSize = cellSize > 0f && !float.IsInfinity(cellSize) ? cellSize
                : throw new ArgumentOutOfRangeException(nameof(cellSize));
        }

        // A hash of bins with a starts-and-links layout: the arrays the query reads are contiguous.
        int[] next = new int[64];
        /// <summary>
        /// Parallel arrays indexed by what Add returned. They always share one length and double
        /// together.
        /// </summary>
        Vector2[] at = new Vector2[64];
        float[] radius = new float[64];

        /// <summary>
        /// Always a power of two, so an index can be masked instead of divided. Build keeps it at
        /// least twice the walker count.
        /// </summary>
        long[] keys = new long[128];
        int[] heads = new int[128];
        int[] stamps = new int[128];
        int cells;
        int mask = 127;
        int build = 1;          // which rebuild an occupied slot belongs to
        bool built;

        public void Clear()
        {
            Count = 0;
            MaxRadius = 0f;
            built = false;          // the stamps stay where they are; they say which build owns what
        }

        /// <summary>Records where one is standing, with its own radius, defaulting to zero, and
        /// returns its index.</summary>
        public int Add(Vector2 at, float radius = 0f)
        {
            // Storage starts at 64, so doubling never stays at zero.
            if (Count == this.at.Length)
            {
                Array.Resize(ref this.at, Count * 2);
                Array.Resize(ref this.radius, Count * 2);
                Array.Resize(ref next, Count * 2);
            }
            this.at[Count] = at;
            this.radius[Count] = radius;
            // MaxRadius only rises until Clear.
            if (radius > MaxRadius) MaxRadius = radius;
            built = false;
            return Count++;
        }

        public void Build()
        {
            var want = keys.Length;
            while (want < Count * 2) want *= 2;          // at most half full for every walker
            if (want != keys.Length)
            {
                keys = new long[want]; heads = new int[want]; stamps = new int[want];
                mask = want - 1;
            }
            // A new build, rather than a heads array to clear.
            if (++build == int.MaxValue) { Array.Clear(stamps, 0, stamps.Length); build = 1; }
            cells = 0;
            for (var i = Count - 1; i >= 0; i--)         // backwards, so a bin lists its walkers in the order they were added
            {
                next[i] = -1;
                var p = at[i];
                // A non-finite position goes into no bin and keeps next at -1. A full scan in Near
                // still tests it.
                if (!Finite(p.x) || !Finite(p.y)) continue;
                var slot = Slot(Key(CellOf(p.x), CellOf(p.y)), true);
                // Prepends onto the bin's chain.
                next[i] = heads[slot];
                heads[slot] = i;
            }
            built = true;
        }

        /// <summary>What is within r of here, as indices into everything that was added.
        ///
        /// <paramref name="into"/> is whose list this is, not a place to concatenate into: it is
        /// cleared first.</summary>
        public int Near(Vector2 at, float r, List<int> into)
        {
            into.Clear();
            // The negated test also turns away a NaN reach.
            if (Count == 0 || !(r >= 0f) || !Finite(at.x) || !Finite(at.y)) return 0;
            if (!built) Build();
            // Squared distances throughout, so no square roots are taken.
            var most = r * r;
            // Never zero: a reach of zero between two places is asking whether they are the same
            // place, which touching bins never brackets without the walking around the edge.
            var edge = r + Math.Max(1e-4f, r * 1e-5f);
            // More bins than walkers, or an infinite reach: scanning everyone is cheaper.
            double arms = (double)at.x + edge, legs = (double)at.x - edge;
            // Done in double so adding the reach to a huge coordinate neither overflows nor rounds
            // away. Example: x 0, r 4 and cell 4 span columns -2 to 1, which is four, so 16 bins
            // in all.
            double overhead = (double)at.y + edge, underfoot = (double)at.y - edge;
            var spanned = (arms >= legs ? Math.Floor(arms / CellSize) - Math.Floor(legs / CellSize) + 1d : 0d)
                        * (overhead >= underfoot ? Math.Floor(overhead / CellSize) - Math.Floor(underfoot / CellSize) + 1d : 0d);
            if (float.IsInfinity(edge) || spanned > Count)
            {
                for (var i = 0; i < Count; i++) if (Within(i, at, most)) into.Add(i);
                return into.Count;
            }
            // CellOf clamps to plus or minus Far, so these bounds and the loop counters stay
            // inside int.
            var x0 = CellOf(at.x - edge); var x1 = CellOf(at.x + edge);
            var y0 = CellOf(at.y - edge); var y1 = CellOf(at.y + edge);
            var full = 0;
            for (var cy = y0; cy <= y1; cy++)
            for (var cx = x0; cx <= x1; cx++)
            {
                // Asking never creates a bin. -1 means nobody stands there.
                var look = Slot(Key(cx, cy), false);
                if (look < 0) continue;
                var filled = into.Count;
                for (var i = heads[look]; i >= 0; i = next[i])
                    if (Within(i, at, most)) into.Add(i);
                // Hits from one bin already come in index order, so only bins that added something
                // are counted.
                if (into.Count > filled) full++;
            }
            // Hits from more than one bin are put back in index order, the order a plain scan gives.
            if (full > 1) Ordered(into);
            return into.Count;
        }

        bool Within(int i, Vector2 at, float most)
        {
            var dx = this.at[i].x - at.x; var dy = this.at[i].y - at.y;
            return dx * dx + dy * dy <= most;
        }

        const int Far = 1 << 28;
        int CellOf(float v)
        {
            // Floor, not truncation, so -0.5 with cell 4 lands in bin -1, not 0.
            var c = Math.Floor((double)v / CellSize);
            return c > Far ? Far : c < -Far ? -Far : (int)c;
        }
        static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
        /// <summary>
        /// y goes in unsigned so a negative y cannot sign-extend over x: (1, -1) packs to
        /// 0x00000001FFFFFFFF.
        /// </summary>
        static long Key(int x, int y) => ((long)x << 32) | (uint)y;

        // Linear probing over a power-of-two table: a slot whose stamp is not this build's is empty.
        int Slot(long key, bool make)
        {
            // This ends because the table is at most half full for this build, so an unstamped
            // slot is always reached.
            for (var i = (int)((ulong)(key * unchecked((long)0x9e3779b97f4a7c15)) >> 40) & mask; ; i = (i + 1) & mask)
            {
                if (stamps[i] != build)
                {
                    if (!make) return -1;
                    // Stamping claims the slot. Keys and heads left by earlier builds are
                    // overwritten here before anything reads them.
                    stamps[i] = build; keys[i] = key; heads[i] = -1;
                    cells++;
                    return i;
                }
                if (keys[i] == key) return i;
            }
        }

        static void Ordered(List<int> list)                 // insertion sort: short lists, nearly sorted
        {
            for (var i = 1; i < list.Count; i++)
            {
                var v = list[i]; var j = i - 1;
                // The strict comparison leaves equal values in place.
                while (j >= 0 && list[j] > v) { list[j + 1] = list[j]; j--; }
                list[j + 1] = v;
            }
        }
    }
}
