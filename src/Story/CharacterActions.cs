using System;
using System.Collections;
using Player;
using UnityEngine;

namespace Story
{
    /// <summary>
    /// Takes a character or NPC off its own brain so the script can walk it around, and gives it back.
    /// NPC brains and player controllers are different things with the same underlying <see cref="Character"/>
    /// base, so a control action lists those bases directly.
    /// </summary>
    [Serializable]
    [StoryMenu("Character/Take or Release Control")]
    public class ControlAction : InstantAction
    {
        public enum Mode
        {
            [Tooltip("The script drives them: they stand still until told to move, and their own brain or the keyboard is ignored.")]
            Scripted,
            [Tooltip("Hands them back to their brain, or the player back to the keyboard.")]
            Free,
        }

        [Tooltip("NPCs or the player.")]
        public Character[] characters = new Character[0];
        [Tooltip("Also the player, without having to drag them in.")]
        public bool includePlayer;
        public Mode mode = Mode.Scripted;
        [Tooltip("When freeing an NPC, it treats where it is standing as its new home instead of wandering back.")]
        public bool stayHere;

        protected override void Do(StoryContext ctx)
        {
            // The player is applied after the list, so includePlayer works with an empty list.
            foreach (Character character in characters) Apply(character, ctx);
            if (includePlayer) Apply(StoryTargets.Player, ctx);
        }

        private void Apply(Character character, StoryContext ctx)
        {
            if (character == null) return;
            if (mode == Mode.Scripted)
            {
                character.TakeScriptControl();
                // The entry is keyed by the character, so a later Free on the same character
                // clears it. A skip releases with false, so their home stays where it was.
                ctx.OnCancel(character, delegate { if (character != null) character.ReleaseScriptControl(false); });
            }
            else
            {
                // stayHere only matters when freeing. Scripted ignores it.
                character.ReleaseScriptControl(stayHere);
                ctx.ClearOnCancel(character);
            }
        }

        public override string Describe()
        {
            string who = StoryTargets.Names(characters);
            // With an empty list this reads just "player", not " + player".
            if (includePlayer) who = characters.Length > 0 ? who + " + player" : "player";
            return $"{who}: {mode}";
        }
    }

    /// <summary>
    /// Walks a character to a point, around obstacles on the navmesh, and only carries on once there.
    /// Takes them off their own brain first so it is not fighting the script. If they can never get
    /// there - stuck behind something - it gives up after a while and puts them at the point, because
    /// a cutscene that stalls half way is much worse than one that cuts.
    /// </summary>
    [Serializable]
    [StoryMenu("Character/Move To")]
    public class MoveToAction : StoryAction
    {
        public Character character;
        [Tooltip("Where to walk to. Goes around obstacles on the navmesh.")]
        public Transform point;
        [Tooltip("Fraction of their top speed.")]
        [Range(0.1f, 1f)]
        public float speed = 0.5f;
        public bool run = false;
        [Tooltip("How close counts as there.")]
        [Min(0.02f)]
        public float arriveDistance = 0.15f;
        [Tooltip("Turn to match the point's facing (its right, +X) once there.")]
        public bool faceOnArrival;
        [Tooltip("Gives up and teleports there after this many seconds, so nothing can stall a cutscene. 0 = never.")]
        [Min(0f)]
        public float teleportAfter = 15f;

        public override IEnumerator Run(StoryContext ctx)
        {
            if (character == null || point == null) yield break;
            // ScriptMoveTo takes the character off its brain itself, so no separate control step
            // is needed.
            character.ScriptMoveTo(point.position, speed, run, arriveDistance);
            // The skip entry shares the character key with the control and look actions, so one
            // Free clears whichever of them set it.
            ctx.OnCancel(character, delegate { if (character != null) character.ReleaseScriptControl(); });

            float waited = 0f;
            while (!character.ScriptArrived && !ctx.Cancelled)
            {
                // Scaled time, so a pause does not count toward teleportAfter.
                waited += Time.deltaTime;
                if (teleportAfter > 0f && waited >= teleportAfter)
                {
                    // Place also sets the rigidbody, so physics does not drag them back.
                    // ScriptStop then ends the move, because ScriptArrived is not waited on after
                    // the break.
                    Teleport.Place(character.transform, (Vector2)point.position);
                    character.ScriptStop();
                    break;
                }
                yield return null;
            }

            // point.right is the point's +X. Rotate the point to pick the facing.
            if (faceOnArrival) character.ScriptLook((Vector2)point.right);
        }

        /// <summary>
        /// This only stops the walk. Handing back control is left to the skip entry.
        /// </summary>
        public override void Cancel(StoryContext ctx)
        {
            if (character != null) character.ScriptStop();
        }

        public override string Describe() => $"{(character != null ? character.name : "(nobody)")} {(run ? "runs" : "walks")} to {(point != null ? point.name : "(nowhere)")}";

        public override void DrawGizmos(Vector3 owner)
        {
            if (point == null) return;
            Gizmos.color = Color.cyan;
            if (character != null) Gizmos.DrawLine(character.transform.position, point.position);
            Gizmos.DrawWireSphere(point.position, arriveDistance);
        }
    }

    /// <summary>
    /// Walks a character round a loop of waypoints in order, and either stops at the end or goes round
    /// again. Taking the last waypoint back to the first makes it a patrol.
    /// </summary>
    [Serializable]
    [StoryMenu("Character/Follow Path")]
    public class FollowPathAction : StoryAction
    {
        public Character character;
        [Tooltip("Walked in order.")]
        public Transform[] waypoints = new Transform[0];
        [Range(0.1f, 1f)]
        public float speed = 0.5f;
        public bool run = false;
        [Min(0.02f)]
        public float arriveDistance = 0.2f;
        [Tooltip("Seconds standing at each waypoint.")]
        [Min(0f)]
        public float pauseAtEach;
        [Tooltip("Goes round forever. Never finishes, so set Don't Wait on it or stop it with another event.")]
        public bool loop;

        public override IEnumerator Run(StoryContext ctx)
        {
            if (character == null || waypoints.Length == 0) yield break;
            // Registered before the first move, so a skip during any leg hands them back to their
            // brain.
            ctx.OnCancel(character, delegate { if (character != null) character.ReleaseScriptControl(); });

            do
            {
                foreach (Transform waypoint in waypoints)
                {
                    if (waypoint == null) continue;
                    character.ScriptMoveTo(waypoint.position, speed, run, arriveDistance);
                    while (!character.ScriptArrived)
                    {
                        // A dead character ends the action as well as a skip, so a patrol cannot
                        // hang on a corpse.
                        if (ctx.Cancelled || !character.IsAlive) yield break;
                        yield return null;
                    }
                    if (pauseAtEach > 0f) yield return new WaitForSeconds(pauseAtEach);
                    if (ctx.Cancelled) yield break;
                }
                // One frame per lap. Without it, a loop whose waypoints are all null or reached at
                // once would spin forever inside one frame.
                if (loop) yield return null;
            } while (loop && !ctx.Cancelled);
        }

        public override void Cancel(StoryContext ctx)
        {
            if (character != null) character.ScriptStop();
        }

        public override string Describe() => $"{(character != null ? character.name : "(nobody)")} walks {waypoints.Length} waypoints{(loop ? " (loop)" : "")}";

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.cyan;
            // The path is drawn from the character's current position, then through each waypoint.
            Vector3? prev = character != null ? character.transform.position : (Vector3?)null;
            foreach (Transform waypoint in waypoints)
            {
                if (waypoint == null) continue;
                if (prev != null) Gizmos.DrawLine(prev.Value, waypoint.position);
                Gizmos.DrawWireSphere(waypoint.position, arriveDistance);
                prev = waypoint.position;
            }
            // The closing line is only drawn for a loop of two or more points.
            if (loop && waypoints.Length > 1 && waypoints[0] != null && prev != null)
                Gizmos.DrawLine(prev.Value, waypoints[0].position);
        }
    }

    /// <summary>Makes a character turn toward something, or stop and face where it is going.</summary>
    [Serializable]
    [StoryMenu("Character/Look At")]
    public class LookAtAction : InstantAction
    {
        public Character character;
        [Tooltip("Keeps turned toward this. Empty = stop looking and face where they walk.")]
        public Transform target;
        [Tooltip("Turn toward the player instead.")]
        public bool atPlayer;

        protected override void Do(StoryContext ctx)
        {
            if (character == null) return;
            // With no player, atPlayer falls back to target. A null toward means stop looking and
            // face the way they walk.
            Transform toward = atPlayer && StoryTargets.Player != null ? StoryTargets.Player.transform : target;
            // Control is taken so their own brain does not turn them away again.
            character.TakeScriptControl();
            ctx.OnCancel(character, delegate { if (character != null) character.ReleaseScriptControl(); });
            character.ScriptLookAt(toward);
        }

        public override string Describe()
        {
            string to = atPlayer ? "player" : (target != null ? target.name : "nothing");
            return $"{(character != null ? character.name : "(nobody)")} looks at {to}";
        }
    }
}
