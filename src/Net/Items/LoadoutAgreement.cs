/*
 * Tracks, per peer, whether a loadout the peer reported is accepted, waited on or corrected.
 * Notice and Retried settle an incoming notice into Accept, Defer or Correct. Granted opens a
 * window of ExpectFor in which a mismatch is tolerated. Tick, given the current time, decides each
 * round whether to do nothing, retry a deferred notice or correct. Having no entry is the resting
 * state, and then only a mismatch yields Correct.
 */
using System.Collections.Generic;

namespace Net.Items
{
    // Bookkeeping for the loadout agreement, one entry per peer.
    public sealed class LoadoutAgreement
    {
        // The longest a task may run before whatever changes with it stops waiting for it.
        public const double ExpectFor = 6;

        // How long to stay unsure about a notice whose copying has not finished.
        public const double DeferFor = 1;

        // Forget a peer who stopped asking.
        public void Forget(ulong peer)
        {
            _peers.Remove(peer);
        }

        public void Clear()
        {
            _peers.Clear();
        }

        private readonly Dictionary<ulong, Peer> _peers = new Dictionary<ulong, Peer>();

        /// <summary>
        /// A peer with no entry yields a fresh value with NaN times that is not stored. Because
        /// Peer is a struct, callers must write it back through _peers[peer] for a change to last.
        /// </summary>
        private Peer Of(ulong peer)
        {
            return _peers.TryGetValue(peer, out Peer got) ? got : new Peer { Expect = double.NaN, DeferUntil = double.NaN };
        }

        // Is a retry pending for this peer.
        public bool HasDeferred(ulong peer)
        {
            return _peers.TryGetValue(peer, out Peer got) && got.Deferred;
        }

        // Is this peer expected to flip on its own.
        public bool Expecting(ulong peer)
        {
            return _peers.TryGetValue(peer, out Peer got) && !double.IsNaN(got.Expect);
        }

        // A peer's notice is in.
        public NoticeOutcome Notice(ulong peer, double now, bool matched, bool copyThrowing)
        {
            Peer were = Of(peer);
            if (matched)
            {
                were.Expect = double.NaN;
                were.Deferred = false;
                _peers[peer] = were;
                return NoticeOutcome.Accept;
            }
            if (copyThrowing)
            {
                were.Deferred = true;
                were.DeferUntil = now + DeferFor;
                _peers[peer] = were;
                return NoticeOutcome.Defer;
            }
            _peers.Remove(peer);
            return NoticeOutcome.Correct;
        }

        // The peer came back to its notice after a deferral.
        public NoticeOutcome Retried(ulong peer, bool matched)
        {
            Peer were = Of(peer);
            were.Deferred = false;
            if (!matched)
            {
                _peers.Remove(peer);
                return NoticeOutcome.Correct;
            }
            were.Expect = double.NaN;
            _peers[peer] = were;
            return NoticeOutcome.Accept;
        }

        public void Granted(ulong peer, double now)
        {
            Peer were = Of(peer);
            // Example: granted at 20, Tick tolerates a mismatch until 26 and corrects from then
            // on.
            were.Expect = now + ExpectFor;
            _peers[peer] = were;
        }

        public void Corrected(ulong peer)
        {
            _peers.Remove(peer);
        }

        public AgreementStep Tick(ulong peer, double now, bool sameAsAgreed, bool copyThrowing)
        {
            if (!_peers.TryGetValue(peer, out Peer were))
            {
                return sameAsAgreed ? AgreementStep.None : AgreementStep.Correct;
            }
                // While an entry is deferred, Tick asks for a retry as soon as copying has
                // stopped. If copying is still going at DeferUntil or later, the peer is corrected
                // and forgotten. Example: deferred at 10, Tick answers None at 10.5 and Correct at
                // 11.
                if (were.Deferred)
                {
                    if (!copyThrowing)
                    {
                        return AgreementStep.RetryDeferred;
                    }
                    if (now < were.DeferUntil)
                    {
                        return AgreementStep.None;
                    }
                    _peers.Remove(peer);
                    return AgreementStep.Correct;
                }
                if (sameAsAgreed || (!double.IsNaN(were.Expect) && now < were.Expect))
                {
                    return AgreementStep.None;
                }
                _peers.Remove(peer);
                return AgreementStep.Correct;
        }

        private struct Peer
        {
            public double Expect;

            // A fixed moment rather than a running wait.
            public double DeferUntil;
            public bool Deferred;
        }
    }
}
