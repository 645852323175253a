using UnityEngine;

using Modes;

namespace Net.Replication
{
    /// <summary>
    /// Hands the frame's world changes to the server's replication in LateUpdate, after the game's
    /// systems have run. With the 'netstats' extra it logs the server's report every ten seconds.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(31500)]
    public sealed class ServerReplicator : MonoBehaviour
    {
        const double ReportEvery = 10;
        bool _report;
        double _nextReport;

        void Awake() => _report = ModeArgs.Current is { } args && args.HasExtra("netstats");

        void LateUpdate()
        {
            var server = ReplicationRuntime.Server;
            if (server == null) return;
            // Real time since startup, so the report interval keeps running while Time.timeScale
            // is zero.
            var now = Time.realtimeSinceStartupAsDouble;
            using (Admin.PerfClock.Time(Admin.PerfClock.Slot.Repl))
                server.Late(now);
            // _nextReport starts at zero, so the first report comes on the first frame with a
            // server, then every ReportEvery seconds.
            if (_report && now >= _nextReport)
            {
                _nextReport = now + ReportEvery;
                Debug.Log("[netstats] " + server.Report(
                    peer => Roster.ByPeer(peer)?.Name));
            }
        }
    }
}
