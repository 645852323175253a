using System;
using UnityEngine;

namespace Net.Wire
{
    /// <summary>
    /// Per-attacker rate limit and first-hit table for claims. Without it a modified client turns
    /// an approved attack into many damage applications, or shrugs off the reach check by seeing
    /// only a stale copy of the target.
    /// </summary>
    public sealed class ClaimGate
    {
        /// <summary>
        /// Entries live in parallel arrays indexed by ring slot; `_next` is the slot the next new
        /// report overwrites.
        /// </summary>
        private readonly ulong[] _pairs;
        private readonly byte[] _seqs;
        private readonly bool[] _used;
        private readonly double[] _at;
        private int _next;
        private double _tokens;
        private double _last = double.NaN;

        public float PerSecond { get; }
        public float Burst { get; }

        public ClaimGate(float perSecond = 6f, float burst = 6f, int remember = 64)
        {
            PerSecond = perSecond;
            Burst = burst;
            _tokens = burst;
            // At least one slot, so the modulo that advances `_next` never divides by zero.
            int n = Math.Max(1, remember);
            _pairs = new ulong[n];
            _seqs = new byte[n];
            _used = new bool[n];
            _at = new double[n];
        }

        /// <summary>
        /// Whether this sender may make a claim at all right now; a granted claim spends one token.
        /// </summary>
        public bool Allow(double nowSeconds)
        {
            // Tokens are earned only when time moves forward. At 6 per second, 0.5 s adds 3
            // tokens, capped at Burst.
            if (!double.IsNaN(_last) && nowSeconds > _last)
                _tokens = Math.Min(Burst, _tokens + (nowSeconds - _last) * PerSecond);
            // `_last` never moves backward, so a late timestamp cannot earn the same interval
            // twice.
            if (double.IsNaN(_last) || nowSeconds > _last) _last = nowSeconds;
            if (_tokens < 1.0) return false;
            _tokens -= 1.0;
            return true;
        }

        /// <summary>
        /// Whether the report of `attackSeq` (taken with `attacker`'s wrap count) to `victim` is new.
        /// Only a connection may blow away older reports; different senders are different seq spaces.
        /// </summary>
        public bool FirstHit(NetId attacker, byte attackSeq, NetId victim)
            => FirstHit(attacker, attackSeq, victim, double.NaN, 0.0);

        /// <summary>
        /// First-hit memory where an entry can also expire by TIME, not only get pushed out by a
        /// busier sender. Seq comparison alone can exhaust: a tight-minted attacker against one
        /// stranger loads the first victim's entry for the whole 256-swing window, and nothing else
        /// clears it. Aging keeps one connection from spending the table shared by everyone else.
        /// </summary>
        public bool FirstHit(NetId attacker, byte attackSeq, NetId victim, double nowSeconds, double keepSeconds)
        {
            // Attacker sits in the high half and victim in the low half, so the same two ids with
            // roles swapped make a different key.
            ulong key = ((ulong)attacker.Value << 32) | victim.Value;
            for (int i = 0; i < _pairs.Length; i++)
                if (_used[i] && _pairs[i] == key && _seqs[i] == attackSeq)
                {
                    // An entry expires only when both stamps are real; the overload that passes
                    // NaN never ages anything, leaving eviction to the ring.
                    bool stale = !double.IsNaN(_at[i]) && !double.IsNaN(nowSeconds)
                                 && nowSeconds - _at[i] >= keepSeconds;
                    if (!stale) return false;
                    _used[i] = false; // was ours once; its window has closed, reach it again
                }
            // The ring overwrites its oldest slot whether or not it is still live, so at most
            // `remember` reports are held.
            _pairs[_next] = key;
            _seqs[_next] = attackSeq;
            _used[_next] = true;
            _at[_next] = nowSeconds;
            _next = (_next + 1) % _pairs.Length;
            return true;
        }
    }
}
