using System.Collections.Generic;
using Net.Wire;

namespace Net.Bodies
{
    /// <summary>
    /// What the server lets through of the clients' uplink.
    ///
    /// A client that sends faster than its share is not heard faster: the rest are dropped here, one token
    /// bucket per sender. The rate is the cap, not a target.
    ///
    /// Pure and seconds-in, so it is testable without a transport.
    /// </summary>
    public sealed class UplinkGate
    {
        /// <summary>Tokens per second a client may send.</summary>
        public float RatePerSecond = 60f;
        /// <summary>A short grace, which the clumps <see cref="UplinkClock"/> makes need.</summary>
        public float Burst = 10f;
        /// <summary>How often a sender's drops are reported, per sender: once an interval rather than once a
        /// drop, because a sender that overran once is the one that keeps overrunning.</summary>
        public double WarnEverySeconds = 10;

        /// <summary>
        /// Peer is a struct, so the dictionary holds copies; Admit works on one and writes it back.
        /// </summary>
        private readonly Dictionary<ulong, Peer> _peers = new();

        public int Dropped { get; private set; }
        public int Peers => _peers.Count;

        /// <summary>Whether this message from <paramref name="peer"/> may be heard. <paramref name="warn"/> is
        /// set when a drop is due to be reported, and <paramref name="dropped"/> is the peer's drop count.</summary>
        public bool Admit(ulong peer, double now, out bool warn, out int dropped)
        {
            warn = false;
            if (!_peers.TryGetValue(peer, out Peer state))
                state = new Peer { Bucket = new TokenBucket(RatePerSecond, Burst), At = now,
                                   WarnedAt = double.NegativeInfinity };

            // A clock going backwards adds nothing and keeps the old stamp.
            if (now > state.At)
            {
                state.Bucket.Refill((float)(now - state.At));
                state.At = now;
            }

            bool heard = state.Bucket.Tokens >= 1f;
            if (heard) state.Bucket.Spend(1f);
            else
            {
                state.Dropped++;
                Dropped++;
                // WarnedAt starts at negative infinity, so a peer's first drop always warns; after
                // that, at most once every WarnEverySeconds.
                if (now - state.WarnedAt >= WarnEverySeconds) { warn = true; state.WarnedAt = now; }
            }

            dropped = state.Dropped;
            // Without this write-back the spend and counts on the copy would be lost. A new peer
            // also enters the dictionary only here.
            _peers[peer] = state;
            return heard;
        }

        /// <summary>
        /// A forgotten peer that sends again starts with a new bucket and a drop count of zero.
        /// </summary>
        public void Forget(ulong peer) => _peers.Remove(peer);
        public void Clear() { _peers.Clear(); Dropped = 0; }

        private struct Peer
        {
            public TokenBucket Bucket;
            public double At;
            public double WarnedAt;
            public int Dropped;
        }
    }
}
