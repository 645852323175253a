/*
 * Waits for world-building subsystems to go idle. A list of named busy probes is kept, and Busy is
 * true while any probe reports work. Run is a coroutine. It sets BuildQueue.Rush, then feeds the
 * busy state and real time into a SettleWatch each frame until the watch reports done. That watch
 * is given the Quiet period and the Most limit. While waiting, Run reports progress, logs the
 * still-busy probes every five seconds, and records whether it timed out. Rush is cleared again in
 * a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Environment;
using UnityEngine;

namespace Core
{
    public static class WorldSettle
    {
        public const float Quiet = 1f;
        public const float Longest = 120f;
        public const float LongestServer = 300f;

        /// <summary>
        /// Headless servers get 300 seconds; otherwise the limit is 120.
        /// </summary>
        public static float Most => Headless.Active ? LongestServer : Longest;

        private static readonly List<(string name, Func<bool> busy)> Builders = new List<(string, Func<bool>)>
        {
            ("builds", () => BuildQueue.Busy),
            ("nav", () => NavGrid.Busy),
            ("water", () => WaterArea.Busy),
            ("valley", () => ValleyRelief.Busy),
            ("villages", () => VillageStream.Busy),
            ("places", () => PlaceGenerator.Busy),
        };

        public static void AddBuilder(string name, Func<bool> busy)
        {
            // A null or empty name or a null probe is ignored. Adding an existing name replaces
            // that entry and moves it to the end of the list.
            if (string.IsNullOrEmpty(name) || busy == null) return;

            Builders.RemoveAll(b => b.name == name);
            Builders.Add((name, busy));
        }

        public static bool Busy
        {
            get
            {
                // Stops at the first busy probe.
                foreach (var builder in Builders)
                    if (Ask(builder.busy)) return true;
                return false;
            }
        }

        public static string Waiting
        {
            get
            {
                string list = "";
                foreach (var builder in Builders)
                {
                    string name = builder.name;
                    // Builds a space-separated list of the busy names, for example "nav water".
                    if (Ask(builder.busy)) list += (list.Length > 0 ? " " : "") + name;
                }
                return list.Length > 0 ? list : "nothing";
            }
        }

        public static bool TimedOut { get; private set; }

        public static IEnumerator Run(Action<float> progress = null)
        {
            BuildQueue.Rush = true;

            var watch = new SettleWatch(Time.realtimeSinceStartup, Quiet, Most);
            // Held to at least 1 so the progress division below never divides by zero.
            int first = Mathf.Max(1, BuildQueue.Left);
            // The first progress log comes five seconds after the start.
            float told = Time.realtimeSinceStartup + 5f;
            TimedOut = false;

            try
            {
                // Two frames pass before the first sample is taken.
                yield return null;
                yield return null;

                while (!watch.Done)
                {
                    float now = Time.realtimeSinceStartup;
                    watch.Step(Busy, now);

                    if (now >= told && !watch.Done)
                    {
                        told = now + 5f;
                        Debug.Log($"[WorldSettle] still building after {watch.Waited:0}s: {Waiting}");
                    }

                    // The drained share of the build queue supplies 97% of progress, and the
                    // watch's quiet share supplies 3%. With first 200 and 50 left, the queue part
                    // is 0.75 × 0.97 = 0.7275. A queue larger than at the start clamps that part
                    // to 0.
                    progress?.Invoke(Mathf.Clamp01(1f - BuildQueue.Left / (float)first) * 0.97f + watch.QuietShare * 0.03f);
                    // Skipping the yield once the watch is done lets the loop end in the same
                    // frame.
                    if (!watch.Done) yield return null;
                }

                TimedOut = watch.State == SettleState.TimedOut;

                if (TimedOut)
                    Debug.LogWarning($"[WorldSettle] still building after {Most}s - going on anyway: {Waiting}");
                else
                    Debug.Log($"[WorldSettle] built in {watch.Waited:0.0}s");
            }
            finally
            {
                // Clears Rush whether the loop finishes or throws.
                BuildQueue.Rush = false;
            }
        }

        private static bool Ask(Func<bool> busy)
        {
            // A probe that throws is logged and counted as idle, so it can neither abort nor stall
            // settling.
            try { return busy(); }
            catch (Exception problem) { Debug.LogException(problem); return false; }
        }
    }
}
