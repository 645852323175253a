using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Net.Session
{
    /// <summary>
    /// A host's shutdown with a grace period: keep pumping the ending's farewell for a beat, then call
    /// NGO's shutdown, and remove this component once the manager stops listening or the grace runs out.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NgoReaper : MonoBehaviour
    {
        // how long after the shutdown starts before the reaper gives up waiting
        public const float GraceSeconds = 6f;

        /// <summary>
        /// Runs when play starts without a domain reload, so reapers from a previous run do not
        /// stay on the list.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Pending.Clear();
        }

        /// <summary>Begin ending `manager`: the farewell goes out for `linger` seconds, then the manager shuts down, and the reaper waits at most `grace` seconds more. Calling it again re-times the same reaper.</summary>
        public static void Reap(NetworkManager manager, float linger = 0f, float grace = GraceSeconds)
        {
            if (manager == null) return;

            var reaper = manager.GetComponent<NgoReaper>();
            if (reaper == null) reaper = manager.gameObject.AddComponent<NgoReaper>();

            reaper._manager = manager;
            // Uses real time, so the linger is unaffected by Time.timeScale. A negative linger
            // counts as 0.
            reaper._shutdownAt = Time.realtimeSinceStartup + Mathf.Max(0f, linger);
            // For example, linger 0.5 and grace 6 give up at most 6.5 s after the call.
            reaper._until = reaper._shutdownAt + grace;

            // The list never holds the same reaper twice.
            if (!Pending.Contains(reaper)) Pending.Add(reaper);
            // With no linger, NGO's shutdown starts inside this call.
            if (linger <= 0f) reaper.ShutDown();
        }

        /// <summary>The quit-race backstop: take down every pending reap's manager now, synchronously, before the process ends.</summary>
        public static void FinishAll()
        {
            // Walks backwards because entries are removed as it goes.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                NgoReaper reaper = Pending[i];
                Pending.RemoveAt(i);
                // TakeDown discards the queue and destroys the holder, so nothing still queued is
                // sent.
                if (reaper != null) NgoSetup.TakeDown(reaper._manager);
            }
        }

        private void ShutDown()
        {
            _shutDown = true;
            if (_manager != null && _manager.IsListening && !_manager.ShutdownInProgress)
                _manager.Shutdown(false);
        }

        private NetworkManager _manager;

        private float _shutdownAt;

        private float _until;

        private bool _shutDown;

        private void Update()
        {
            if (_manager == null)
            {
                // The reaper sits on the manager's own GameObject, so destroying it removes the
                // holder as a whole.
                Destroy(gameObject);
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (!_shutDown)
            {
                // Shutdown waits out the linger only while the manager still listens. A manager
                // that stopped early is shut at once.
                if (_manager.IsListening && now < _shutdownAt) return;
                ShutDown();
                return;
            }

            // Done when the manager stops listening or the grace runs out, whichever comes first.
            if (!_manager.IsListening || now > _until) Destroy(gameObject);
        }

        // a destroyed reaper leaves the quit list
        private void OnDestroy()
        {
            Pending.Remove(this);
        }

        private static readonly List<NgoReaper> Pending = new List<NgoReaper>();
    }
}
