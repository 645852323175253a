/*
 * Two story actions that move the world clock: one sets a time of day, jumping or racing there
 * over real seconds, the other adds a span at once; both do nothing when there is no clock or
 * QuestLog.Runs is false.
 */
using System;
using System.Collections;
using UnityEngine;
using World;

namespace Story
{
    [Serializable]
    [StoryMenu("Time/Set Time")]
    public class SetTimeAction : StoryAction
    {
        [Range(0, 23)] public int hour = 20;
        [Range(0, 59)] public int minute = 0;
        [Tooltip("Real seconds to race the clock there, the sky turning as it goes. 0 = jump straight there.")]
        [Min(0f)] public float fastForwardSeconds = 0f;

        public override IEnumerator Run(StoryContext ctx)
        {
            var clock = WorldClock.Instance;
            if (clock == null || !QuestLog.Runs) yield break;
            var raced = clock.FastForward(hour, minute, fastForwardSeconds);
            // Waits only when FastForward hands back something to wait on; a null ends the action
            // at once.
            if (raced != null) yield return raced;
        }

        public override string Describe()
            => fastForwardSeconds > 0f ? $"Race to {hour:00}:{minute:00} over {fastForwardSeconds}s" : $"Time to {hour:00}:{minute:00}";
    }

    [Serializable]
    [StoryMenu("Time/Advance Time")]
    public class AdvanceTimeAction : InstantAction
    {
        [Min(0f)] public int hours = 1;
        [Min(0f)] public int minutes = 0;
        protected override void Do(StoryContext ctx)
        {
            // Hours and minutes go in as one count of minutes, so 2h 30m gives 150.
            if (WorldClock.Instance != null && QuestLog.Runs)
                WorldClock.Instance.Advance(hours * 60 + minutes);
        }
        public override string Describe() => $"Advance {hours}h {minutes}m";
    }
}
