using System;
using System.Collections.Generic;
using UnityEngine;

// Rolls for level design: the map script draws with its own stream, so the
// generator's draws are neither consumed nor shifted.
namespace Environment
{
    /// <summary>
    /// A given seed always replays the same draws, as long as calls happen in the same order.
    /// </summary>
    public sealed class GenRoll
    {
        readonly System.Random _r;
        public GenRoll(int seed) { _r = new System.Random(seed); }
        public float Range(float a, float b) => a + (float)_r.NextDouble() * (b - a);
        /// <summary>
        /// The upper bound is inclusive because Next excludes its own upper bound. Int(0, 3) yields
        /// 0 to 3.
        /// </summary>
        public int Int(int a, int bInclusive) => _r.Next(a, bInclusive + 1);
        public bool Chance(float p) => _r.NextDouble() < p;
        /// <summary>
        /// An empty list throws, because Next(0) gives 0 and that index does not exist.
        /// </summary>
        public T Pick<T>(params T[] from) => from[_r.Next(from.Length)];
        public T Pick<T>(IList<T> from) => from[_r.Next(from.Count)];
        public Vector2 Jitter(float r) => new Vector2(Range(-r, r), Range(-r, r));
        public int Next() => _r.Next();
    }
}
