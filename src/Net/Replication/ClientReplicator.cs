using UnityEngine;

namespace Net.Replication
{
    /// <summary>The client's per-frame driver: feeds the monotonic clock to the core (which decides
    /// which pool slots are due) and executes what it returns over transform.position and
    /// GameClock.Tick — the only two things replication ever writes on the client. Runs early so every
    /// other script that reads either this frame sees values that were decoded on the wire.</summary>
    [DefaultExecutionOrder(-31900)]
    [DisallowMultipleComponent]
    public sealed class ClientReplicator : MonoBehaviour
    {
        private const double ReportEvery = 10.0;
        private bool _report;
        private double _nextReport;
        private long _snapshotsAt;

        private void Awake()
        {
            // Stats are reported only when the mode arguments carry netstats; without a mode there
            // is nothing to read and they stay off.
            _report = Modes.ModeArgs.Current != null && Modes.ModeArgs.Current.HasExtra("netstats");
        }

        private void Update()
        {
            var c = ReplicationRuntime.Client;
            // A process with no client replication (a server alone, or before start) has nothing
            // to drive.
            if (c == null)
            {
                return;
            }
            // Real time rather than scaled game time, so a paused or slowed timeScale does not
            // stall replication.
            double now = Time.realtimeSinceStartupAsDouble;
            c.Frame(now);
            if (_report && now >= _nextReport)
            {
                _nextReport = now + ReportEvery;
                Report(c);
            }
        }

        /// <summary>One line every ten seconds, attributed by what the numbers mean: the render delay is the
        /// one we chose; jitter is what the link has been doing and the buffer grows out of it; the snapshot
        /// rate should track the server's rate.</summary>
        private void Report(ClientReplication c)
        {
            var clock = c.Session.Clock;
            var r = c.Core;
            // Snapshots since the last report; divided by the ten-second period this gives a rate,
            // e.g. 300 over 10 s is 30.0 per second.
            long snapshots = c.Snapshots - _snapshotsAt;
            _snapshotsAt = c.Snapshots;
            Debug.Log(
                $"[netstats] render delay {r.DelayMs:0} ms (one way {r.LatenessMs:0} + buffer {r.BufferMs:0}, "
                + $"jitter95 {r.Jitter95Ms:0} ms), rtt {clock.RttMs:0} ms, clock +-{clock.UncertaintyMs / 2f:0.0} ms, "
                + $"{snapshots / ReportEvery:0.0} snapshots/s, shown {c.ShownCount}, queued {c.QueuedOps}, held events {c.HeldEvents}, "
                + $"dropped events {c.DroppedEvents}, corrupt {c.CorruptSnapshots}");
        }
    }
}
