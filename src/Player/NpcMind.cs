/*
 * Holds the data for a scripted NPC mind. A plan sets the tick interval, stickiness and hook
 * delegates, along with a list of activities, each with optional score, running, begin and end
 * callbacks. NpcMindOwn holds one side's overrides, which Weigh applies to an activity's score.
 */
using System;
using System.Collections.Generic;

namespace Player
{
    public sealed class NpcMindActivity
    {
        public string Name;
        public string Title;
        public Func<INpcMind, bool, float> Score;
        public Func<INpcMind, bool> Running;
        public Action<INpcMind> Begin, End;
        /// <summary>
        /// True for an activity that only refers to a built-in one (Ours at 0 or above) and
        /// supplies none of its own callbacks.
        /// </summary>
        public bool Plain => Ours >= 0 && Score == null && Running == null && Begin == null && End == null;
        public int Ours = -1;
    }
    public sealed class NpcMindPlan
    {
        public float Every = 0.2f;
        public Func<INpcMind, float> Self;
        public float Stickiness = 0.05f;
        public Action<INpcMind> Decide;
        public bool HasOwn;
        public NpcMindActivity[] Activities;
        public Func<INpcMind, float> Withdraw;
        public Func<INpcMind, float> Help;
        public string Source;
        public Func<INpcMind, float, int> Day;
        public Action<INpcMind> Whom;
        public Action<INpcMind> AfterBlow;
        public Func<INpcMind, int> Blows;
        public Action<INpcMind> Guard;
        public Func<INpcMind, bool> FallBack;
        public Func<INpcMind, string, string> Bark;
    }
    public sealed class NpcMindOwn
    {
        public readonly Dictionary<string, float> Kind = new Dictionary<string, float>(StringComparer.Ordinal);
        public readonly Dictionary<string, (float Scale, float Shift)> Weights = new Dictionary<string, (float, float)>(StringComparer.Ordinal);
        public readonly HashSet<string> Off = new HashSet<string>(StringComparer.Ordinal);
        public bool Empty => Kind.Count == 0 && Weights.Count == 0 && Off.Count == 0 && Brain == null;
        /// <summary>An activity's score with this side's weighting applied, clamped to [0,1]; switched-off activities score 0.</summary>
        public float Weigh(string activity, float score)
        {
            if (Off.Count > 0 && Off.Contains(activity)) return 0f;
            // Scores at or below 0 and activities without a weight pass through unchanged.
            // Example: score 0.6 with Scale 1.5 and Shift -0.2 gives 0.7, while Scale 2 gives 1.2,
            // which is clamped to 1.
            if (score <= 0f || Weights.Count == 0 || !Weights.TryGetValue(activity, out var w)) return score;
            float v = score * w.Scale + w.Shift;
            return float.IsNaN(v) ? 0f : System.Math.Max(0f, System.Math.Min(1f, v));
        }
        public string Brain;
    }
}
