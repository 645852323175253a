/*
 * Flow actions that hold a story sequence: a fixed wait in scaled or real time, a wait polled each
 * frame on a StoryCondition, and a wait for a StoryTrigger's event. Both open-ended waits end on
 * cancel or, when timeout is above zero, once that many seconds pass; a timeout ends them quietly,
 * so the sequence simply goes on.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Story
{
    [Serializable]
    [StoryMenu("Flow/Wait")]
    public class WaitAction : StoryAction
    {
        [Min(0f)]
        public float seconds = 1f;
        [Tooltip("Keeps counting while the game is paused.")]
        public bool realtime;

        public override IEnumerator Run(StoryContext ctx)
        {
            // WaitForSecondsRealtime ignores Time.timeScale, so it keeps counting while paused.
            if (realtime) yield return new WaitForSecondsRealtime(seconds);
            else yield return new WaitForSeconds(seconds);
        }

        public override string Describe() => $"Wait {seconds}s";
    }

    [Serializable]
    [StoryMenu("Flow/Wait Until")]
    public class WaitUntilAction : StoryAction
    {
        [Pick]
        [SerializeReference]
        public StoryCondition condition;
        [Tooltip("Gives up after this many seconds. 0 = waits forever.")]
        [Min(0f)]
        public float timeout;

        public override IEnumerator Run(StoryContext ctx)
        {
            float waited = 0f;
            // Checked before the first yield, so a condition that already holds ends the wait in
            // the same frame.
            while (!StoryCondition.Passes(condition) && !ctx.Cancelled)
            {
                waited += Time.deltaTime;
                // Scaled time: timeout 2 at 60 frames a second ends after about 120 frames.
                if (timeout > 0f && waited >= timeout) yield break;
                yield return null;
            }
        }

        /// <summary>
        /// A null Describe falls back to the condition's type name.
        /// </summary>
        public override string Describe() => "Wait until " + (condition == null ? "(nothing)" : condition.Describe() ?? condition.GetType().Name);
        public override void DrawGizmos(Vector3 owner) => condition?.DrawGizmos(owner);
    }

    [Serializable]
    [StoryMenu("Flow/Wait For Trigger")]
    public class WaitForTriggerAction : StoryAction
    {
        [Pick]
        [SerializeReference]
        public StoryTrigger trigger;
        [Tooltip("Gives up after this many seconds. 0 = waits forever.")]
        [Min(0f)]
        public float timeout;

        public override IEnumerator Run(StoryContext ctx)
        {
            if (trigger == null) yield break;

            bool fired = false;
            // The delegate sets a captured local, which the loop below reads each frame.
            ctx.Event.Listen(trigger, delegate { fired = true; });

            float waited = 0f;
            // A timeout of 0 or less means no limit.
            while (!fired && !ctx.Cancelled && (timeout <= 0f || waited < timeout))
            {
                waited += Time.deltaTime;
                yield return null;
            }

            // Stops listening on every loop exit; Cancel does the same when the action is
            // cancelled instead.
            ctx.Event.StopListening(trigger);
        }

        public override void Cancel(StoryContext ctx)
        {
            ctx.Event.StopListening(trigger);
        }

        public override string Describe() => "Wait for: " + (trigger == null ? "(nothing)" : trigger.Describe() ?? trigger.GetType().Name);
        public override void DrawGizmos(Vector3 owner) => trigger?.DrawGizmos(owner);
    }
}
