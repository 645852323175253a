/*
 * Runs queued jobs on a small pool of background threads. The first Run creates the pool and
 * starts the threads. Each thread loops forever, waiting on a shared lock for work. Jobs sit in
 * two queues, and the Soon queue is drained before Later. Each job runs inside a profiler marker
 * cached by job name. A job that throws is logged, and its worker carries on with the next job.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Unity.Profiling;
using UnityEngine;

namespace Core
{
    public static class Work
    {
        /// <summary>
        /// Zero or less means the thread count is picked from the processor count.
        /// </summary>
        public static int Wanted;

        public static int Threads
        {
            get
            {
                // For example, 8 cores give 2 threads, 2 cores give 0, clamped up to 1, and 32
                // cores give 8, clamped down to 3. An explicit Wanted of 40 becomes 16.
                if (Wanted <= 0) return Mathf.Clamp(System.Environment.ProcessorCount / 4, 1, 3);
                return Mathf.Clamp(Wanted, 1, 16);
            }
        }

        /// <summary>
        /// The pool is sized once, when it's created, so changing Wanted afterwards has no effect
        /// on it.
        /// </summary>
        private static Thread[] _threads;

        public static void Run(string name, Action job, bool soon = false)
        {
            lock (Gate)
            {
                if (_threads == null)
                {
                    _threads = new Thread[Threads];

                    for (int i = 0; i < _threads.Length; i++)
                    {
                        // Copies the loop variable so each thread's lambda captures its own index.
                        int index = i;
                        _threads[i] = new Thread(() => Working(index))
                        {
                            IsBackground = true,
                            Priority = ThreadPriority.BelowNormal,
                            Name = "Work " + i,
                        };
                        _threads[i].Start();
                    }
                }

                // A marker is created once per distinct name and reused for later jobs with that
                // name.
                if (!Markers.TryGetValue(name, out ProfilerMarker marker))
                    Markers[name] = marker = new ProfilerMarker(name);

                (soon ? Soon : Later).Enqueue(new Job { run = job, marker = marker });
                // Wakes one waiting worker for the job just added.
                Monitor.Pulse(Gate);
            }
        }

        private static readonly Queue<Job> Soon = new Queue<Job>();
        private static readonly Queue<Job> Later = new Queue<Job>();
        private static readonly Dictionary<string, ProfilerMarker> Markers = new Dictionary<string, ProfilerMarker>();
        private static readonly object Gate = new object();

        private struct Job
        {
            public Action run;
            public ProfilerMarker marker;
        }

        private static void Working(int index)
        {
            while (true)
            {
                Job job;

                lock (Gate)
                {
                    // Re-checks after waking, because another worker may already have taken the
                    // job.
                    while (Soon.Count == 0 && Later.Count == 0)
                        Monitor.Wait(Gate);

                    job = Soon.Count > 0 ? Soon.Dequeue() : Later.Dequeue();
                }

                // The job runs outside the lock, so other workers can dequeue while it runs.
                try
                {
                    using (job.marker.Auto())
                        job.run();
                }
                catch (Exception problem)
                {
                    // Catching here keeps the worker thread alive after a job fails.
                    Debug.LogException(problem);
                }
            }
        }
    }
}
