using System;
using System.Collections.Generic;
using System.Threading;

namespace Net.Persist
{
    /// <summary>
    /// The store's writes, off the game's thread: jobs run one at a time in the order queued, so a
    /// backup queued after saves copies them. A failed job is counted and logged, and the rest
    /// still run.
    /// </summary>
    public sealed class StoreWriter
    {
        private readonly Action<Action> _start;
        private readonly Queue<(string Path, Action Job)> _jobs = new Queue<(string, Action)>();
        private readonly object _gate = new object();
        private bool _running;
        private int _failures;

        /// <param name="start">Runs the writer's drain somewhere other than the caller's thread.</param>
        public StoreWriter(Action<Action> start)
        {
            _start = start ?? (job => job());
        }

        /// <summary>Jobs queued or running.</summary>
        public int Pending { get; private set; }

        public int Failures => Volatile.Read(ref _failures);

        /// <summary>The last failure, with the path it was writing.</summary>
        public string LastError { get; private set; }

        public void Enqueue(string path, Action job)
        {
            if (job == null) return;
            bool start;
            lock (_gate)
            {
                _jobs.Enqueue((path, job));
                Pending++;
                start = !_running;
                _running = true;
            }
            if (start) _start(Drain);
        }

        /// <summary>Waits until every job queued so far has run; false when the time ran out first.</summary>
        public bool Flush(int timeoutMs)
        {
            var until = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMs));
            lock (_gate)
            {
                while (Pending > 0)
                {
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return false;
                    Monitor.Wait(_gate, left);
                }
            }
            return true;
        }

        private void Drain()
        {
            while (true)
            {
                (string Path, Action Job) next;
                lock (_gate)
                {
                    if (_jobs.Count == 0) { _running = false; return; }
                    next = _jobs.Dequeue();
                }
                try { next.Job(); }
                catch (Exception e)
                {
                    Interlocked.Increment(ref _failures);
                    LastError = next.Path + ": " + e.Message;
                    UnityEngine.Debug.LogError("[save] writing " + next.Path + " failed: " + e);
                }
                lock (_gate)
                {
                    Pending--;
                    Monitor.PulseAll(_gate);
                }
            }
        }
    }
}
