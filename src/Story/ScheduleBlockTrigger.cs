/*
 * A story trigger that fires when an NPC schedule block starts. It listens to the static
 * NpcSchedule.BlockStarted event between OnBind and OnUnbind.
 */
using System;
using UnityEngine;
using Player;

namespace Story
{
    // An NPC starts one of their scheduled routines - "gets to the hardware wing", "arrives at
    // the shop".
    [Serializable]
    [StoryMenu("NPC/Schedule Block Starts")]
    public class ScheduleBlockTrigger : StoryTrigger
    {
        [Tooltip("Empty = anyone's schedule.")]
        public NpcSchedule schedule;
        [Tooltip("Empty = any block.")]
        [ScheduleBlockName]
        public string block;

        protected override void OnBind() => NpcSchedule.BlockStarted += OnStarted;
        /// <summary>
        /// Removing the handler matters because the static event would otherwise keep calling this
        /// trigger.
        /// </summary>
        protected override void OnUnbind() => NpcSchedule.BlockStarted -= OnStarted;

        void OnStarted(NpcSchedule who, NpcSchedule.Block started)
        {
            if (schedule != null && who != schedule) return;
            // An empty block matches any block. Otherwise the names are compared ignoring case, so
            // "Shop" matches "shop".
            if (string.IsNullOrEmpty(block) || string.Equals(started.name, block, StringComparison.OrdinalIgnoreCase))
                Fire();
        }

        public override string Describe()
        {
            string who = schedule != null ? schedule.name : "Anyone";
            return string.IsNullOrEmpty(block) ? who + " starts a block" : who + " gets to " + block;
        }
    }
}
