/*
 * Runs jobs handed over from any thread on the main thread each frame, rewrites the crash marker
 * every ten seconds through GameReports.Mark, and uploads the report queue through
 * GameReports.SendAll, with one upload at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Reports
{
    /// <summary>Runs queued jobs on the main thread, drains the queue to the studio whenever it can, and notes that the run is still alive.</summary>
    public class ReportRunner : MonoBehaviour
    {
        private static readonly Queue<Action> Jobs = new Queue<Action>();
        internal static long Started;

        /// <summary>
        /// Jobs is locked here and when dequeued, because OnMain can be called off the main thread.
        /// </summary>
        internal static void OnMain(Action a) { lock (Jobs) Jobs.Enqueue(a); }

        private float _nextSend;
        private float _nextMark;
        private bool _sending;

        void Awake() { Started = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); _nextSend = 5f; _nextMark = 2f; }

        /// <summary>
        /// Min only brings an upload forward: at 30 s with the next due at 120 s, it becomes 31 s.
        /// </summary>
        internal void SendSoon() { _nextSend = Mathf.Min(_nextSend, Time.unscaledTime + 1f); }

        void Update()
        {
            while (true)
            {
                Action job;
                // The lock covers only the dequeue, so a running job may queue another without
                // deadlocking.
                lock (Jobs) { if (Jobs.Count == 0) break; job = Jobs.Dequeue(); }
                try { job(); } catch (Exception e) { Debug.LogWarning("[Reports] " + e.Message); }
            }

            float now = Time.unscaledTime;
            if (now >= _nextMark) { _nextMark = now + 10f; GameReports.Mark(); }
            if (now >= _nextSend && !_sending) { _nextSend = now + 120f; StartCoroutine(Send()); }
        }

        private IEnumerator Send()
        {
            _sending = true;
            yield return GameReports.SendAll();
            _sending = false;
        }
    }
}
