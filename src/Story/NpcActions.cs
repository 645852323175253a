/*
 * Story actions and a dialogue command that change how NPCs fight and whose side they are on:
 * sending NpcBrains to attack or calm down, setting a character's faction or side id, and setting
 * patrol routes. Each action does its work once in Do. AttackAction first drops scripted control
 * and its cancel entry so combat can move the NPC. SideCommands registers a "side" dialogue
 * command before the first scene loads, checking the name against the conversation and the side
 * against Sides before changing anything.
 */
using System;
using Core;
using static Core.Enums;
using Player;
using UnityEngine;

namespace Story
{
    /// <summary>Makes NPCs go for a character - the player by default.</summary>
    [Serializable]
    [StoryMenu("NPC/Attack")]
    public class AttackAction : InstantAction
    {
        public NpcBrain[] npcs = new NpcBrain[0];
        [Tooltip("Who to go for. Empty = the player.")]
        public Character target;

        protected override void Do(StoryContext ctx)
        {
            // An empty target means the player.
            Character who = target != null ? target : StoryTargets.Player;
            foreach (NpcBrain npc in npcs)
            {
                if (npc == null) continue;
                // Taken off the script or it would not move: scripted control sits above combat.
                npc.ReleaseScriptControl();
                // Drops any cancel entry keyed on this NPC, so a later cancel does not hand it
                // back to the script mid-fight.
                ctx.ClearOnCancel(npc);
                npc.Attack(who);
            }
        }

        public override string Describe() => $"{StoryTargets.Names(npcs)} attack {(target != null ? target.name : "player")}";
    }

    [Serializable]
    [StoryMenu("NPC/Calm Down")]
    public class CalmAction : InstantAction
    {
        public NpcBrain[] npcs = new NpcBrain[0];
        protected override void Do(StoryContext ctx) { foreach (NpcBrain npc in npcs) if (npc != null) npc.Calm(); }
        public override string Describe() => "Calm " + StoryTargets.Names(npcs);
    }

    [Serializable]
    [StoryMenu("NPC/Set Faction")]
    public class SetFactionAction : InstantAction
    {
        public Character[] characters = new Character[0];
        /// <summary>
        /// Defaults to Bandit until set in the inspector.
        /// </summary>
        public Faction faction = Faction.Bandit;

        protected override void Do(StoryContext ctx)
        {
            foreach (Character character in characters)
                if (character != null) character.faction = faction;
        }

        public override string Describe() => $"{StoryTargets.Names(characters)} become {faction}";
    }

    /// <summary>Puts someone on a side, or takes them off every side.</summary>
    [Serializable]
    [StoryMenu("NPC/Set Side")]
    public class SetSideAction : InstantAction
    {
        public Character[] characters = new Character[0];
        [Tooltip("From Resources/Sides. Empty takes them off every side, back to their faction alone.")]
        [SideId]
        public string side = "";
        [Tooltip("The player too - joining a side in the story.")]
        public bool player;

        protected override void Do(StoryContext ctx)
        {
            foreach (Character character in characters)
                if (character != null) character.sideId = side;
            // Skipped without warning when there is no player.
            if (player && StoryTargets.Player != null) StoryTargets.Player.sideId = side;
        }

        public override string Describe() => StoryTargets.Names(characters) + (player ? " and the player" : "") + " join " + (string.IsNullOrEmpty(side) ? "no side" : side);
    }

    /// <summary>Adds dialogue commands for sides, which the stock set does not have.</summary>
    internal static class SideCommands
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // <<side player mercs>> / <<side guard_captain merchants>> / <<side player>>. Empty takes
            // them off every side back to their faction; a side that does not exist is only warned
            // about and changes nothing.
            Dialogue.DialogueManager.RegisterCommand("side", (conversation, command) =>
            {
                // The first argument defaults to "player"; outside a conversation the player is
                // used whatever it says.
                Player.Character who = conversation != null ? conversation.Find(command.Arg(0, "player")) : StoryTargets.Player;
                string side = command.Arg(1);
                if (who == null)
                {
                    Debug.LogWarning($"[Sides] <<side {command.Arg(0)}>>: nobody by that name here.");
                    return false;
                }
                // An empty side skips the lookup and clears the side; an unknown side leaves
                // sideId as it was.
                if (side != "" && Sides.IndexOf(side) < 0)
                {
                    Debug.LogWarning($"[Sides] <<side {command.Arg(0)} {side}>>: no such side in Resources/Sides.");
                    return false;
                }
                who.sideId = side;
                // Every branch returns false, success and warnings alike.
                return false;
            });
        }
    }

    /// <summary>Sets where an NPC patrols when there is nothing to fight.</summary>
    [Serializable]
    [StoryMenu("NPC/Set Patrol")]
    public class SetPatrolAction : InstantAction
    {
        public NpcBrain npc;
        [Tooltip("Walked in order, looping, whenever it is free and calm. Empty = wanders around its home.")]
        public Transform[] points = new Transform[0];
        [Tooltip("Also make where it stands now its home.")]
        public bool homeHere;

        protected override void Do(StoryContext ctx)
        {
            if (npc == null) return;
            // Home is set from where the NPC stands before the patrol is applied.
            if (homeHere) npc.SetHome(npc.transform.position);
            npc.SetPatrol(points);
        }

        public override string Describe() => $"{(npc != null ? npc.name : "(nobody)")} patrols {points.Length} points";

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.grey;
            for (int i = 0; i < points.Length; i++)
            {
                // The modulo joins the last point back to the first: with three points, i = 2
                // draws to points[0]; a segment with a null end is skipped.
                Transform a = points[i], b = points[(i + 1) % points.Length];
                if (a != null && b != null) Gizmos.DrawLine(a.position, b.position);
            }
        }
    }
}
