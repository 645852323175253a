/*
 * Limits requests per peer with a token bucket. Each new peer starts full at the burst size and
 * refills at the per-second rate for the time elapsed. Each accepted call spends one token.
 */
using System;
using System.Collections.Generic;

namespace Net.Items
{
    /// <summary>A per-peer token bucket limiting how fast item requests are taken.</summary>
    public sealed class ActionBucket
    {
        private readonly double _rate, _burst;
        private readonly Dictionary<ulong, Bucket> _peers = new Dictionary<ulong, Bucket>();

        private struct Bucket { public double Tokens, At; }

        public ActionBucket(double perSecond = 8, double burst = 16)
        {
            _rate = perSecond;
            _burst = burst;
        }

        public bool Take(ulong peer, double now)
        {
            if (!_peers.TryGetValue(peer, out var b)) b = new Bucket { Tokens = _burst, At = now };
            // With the defaults, 4 tokens after 0.5 s becomes min(16, 4 + 0.5 × 8) = 8. A clock
            // that runs backwards adds nothing.
            b.Tokens = System.Math.Min(_burst, b.Tokens + System.Math.Max(0d, now - b.At) * _rate);
            b.At = now;

            var ok = b.Tokens >= 1;
            if (ok) b.Tokens -= 1;
            // Bucket is a struct, so the changed copy must be stored back.
            _peers[peer] = b;
            return ok;
        }

        public void Forget(ulong peer) => _peers.Remove(peer);

        public void Clear() => _peers.Clear();
    }
}
