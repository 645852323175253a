/*
 * Passes while a living NPC is in one of the listed states, or, when orScripted is set, while a
 * script controls it.
 */
using System;
using System.Linq;
using Player;
using UnityEngine;

namespace Story
{
    /// <summary>Which part of an NPC's day it is in.</summary>
    [Serializable]
    [StoryMenu("NPC/NPC State")]
    public class NpcStateCondition : StoryCondition
    {
        public NpcBrain npc;

        [Tooltip("Passes while it is in any of these.")]
        public NpcBrain.State[] states = { NpcBrain.State.Idle, NpcBrain.State.Patrol };

        [Tooltip("Passes while a script is controlling it, whatever state it was left in.")]
        public bool orScripted;

        public override bool Check()
        {
            // A missing or dead NPC fails even when orScripted would otherwise let it pass.
            if (npc == null || !npc.IsAlive) return false;

            // With an empty states list and orScripted off, this can never pass.
            return (orScripted && npc.IsScripted) || Array.IndexOf(states, npc.Current) >= 0;
        }

        public override string Describe()
        {
            return (npc != null ? npc.name : "(none)") + " is " + string.Join("/", states);
        }
    }
}
