using System;
using UnityEngine;

namespace Story
{
    /// <summary>How many times an event has run - for the "second time through" case.</summary>
    [Serializable]
    [StoryMenu("Event Runs")]
    public class EventRunsCondition : StoryCondition
    {
        public StoryEvent storyEvent;
        public Compare compare = Compare.GreaterOrEqual;
        public int runs = 1;

        public override bool Check()
        {
            // A missing event fails every comparison, even one such as fewer than 1 run that a
            // never-run event would pass.
            return storyEvent != null && StoryFlags.Test(storyEvent.Runs, compare, runs);
        }

        public override string Describe()
        {
            return $"{(storyEvent != null ? storyEvent.name : "(none)")} ran {StoryFlags.Symbol(compare)} {runs}x";
        }
    }
}
