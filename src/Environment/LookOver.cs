using System;
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// One Update for the world's many small lookers: each hands a step in, and every step is run
    /// every frame. A step over a group does only its share of it (Share, Next), so the whole group
    /// is gone round in Rounds frames.
    /// </summary>
    public static class LookOver
    {
        /// <summary>
        /// Share rounds up: a group of 100 takes 7 each frame, so 16 frames cover 112 and miss
        /// none. An empty group takes 0.
        /// </summary>
        public const int Rounds = 16;

        /// <summary>
        /// The steps run each frame.
        /// </summary>
        static readonly List<Action> Steps = new();

        static Runner _runner;

        /// <summary>
        /// The share of a group of this size one step is handed, so the group is gone round in Rounds steps.
        /// </summary>
        public static int Share(int count) => count > 0 ? (count + Rounds - 1) / Rounds : 0;

        /// <summary>
        /// Where the next step starts, in a group of this size.
        /// </summary>
        public static int Next(int at, int count) => count > 0 ? (at + 1) % count : 0;

        /// <summary>
        /// Hands `step` to the pass, starting it if it isn't running.
        /// </summary>
        public static void Add(Action step)
        {
            // Ignored outside play mode. A delegate already held (same method and target) isn't
            // added twice, and one whose target object is destroyed is taken out by the runner.
            if (step == null || !Application.isPlaying) return;
            if (!Steps.Contains(step)) Steps.Add(step);
            if (_runner) return;
            // HideAndDontSave and DontDestroyOnLoad keep the runner out of the hierarchy and
            // across scene loads.
            GameObject g = new("Look Over") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(g);
            _runner = g.AddComponent<Runner>();
        }

        /// <summary>
        /// Clears the statics at start-up, for runs where the domain isn't reloaded between plays.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Steps.Clear();
            _runner = null;
        }

        sealed class Runner : MonoBehaviour
        {
            void Update()
            {
                // Count is read each time round, so a step added during the pass runs this same
                // frame. One step's exception is logged and the rest still run.
                for (int i = 0; i < Steps.Count; i++)
                {
                    if (Steps[i].Target is UnityEngine.Object o && !o)
                    {
                        Steps.RemoveAt(i--);
                        continue;
                    }
                    try
                    {
                        Steps[i]();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
