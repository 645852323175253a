/*
 * Turns a ladder into two interaction points. Made adds a foot and a head child to a Steps object,
 * each with a small trigger and a LadderEnd pointing back at it. When a character interacts with
 * an end, Usable checks that the ladder is live, the character is alive and not already on steps,
 * and that they stand on the matching level. Only then does Levels.Mount put them on the ladder.
 */
using Interaction;
using Net;
using Player;
using UnityEngine;

namespace Environment
{
    /// One end of a ladder: an invisible trigger at the foot or the head of a set of steps that
    /// lets a character standing on the right level mount the ladder.
    public class LadderEnd : MonoBehaviour, IInteractable
    {
        public Steps ladder;
        public bool head;

        /// <summary>
        /// The setter does nothing, so whether the end can be used always follows the ladder's
        /// state.
        /// </summary>
        public bool Interactable { get => ladder != null && ladder.isActiveAndEnabled; set { } }
        public string InteractionText => head ? "Climb Down" : "Climb Up";

        public static void Made(Steps ladder)
        {
            for (var end = 0; end < 2; end++)
            {
                var part = new GameObject(end == 0 ? "Ladder Foot" : "Ladder Head")
                {
                    hideFlags = HideFlags.DontSave, layer = 2 // Ignore Raycast
                };
                part.transform.SetParent(ladder.transform, false);
                // Each end's object is raised by the ladder's Low or High, but the trigger offset
                // below moves the collider back down by the same rise. It is converted into local
                // space, so it still lands at the ground end point under any parent scale or
                // rotation.
                var rise = end == 0 ? ladder.Low : ladder.High;
                part.transform.position = (end == 0 ? ladder.bottom : ladder.top) + new Vector2(0f, rise);

                var trigger = part.AddComponent<CircleCollider2D>();
                trigger.isTrigger = true;
                trigger.radius = 0.2f;
                trigger.offset = part.transform.InverseTransformVector(new Vector3(0f, -rise, 0f));

                var mount = part.AddComponent<LadderEnd>();
                mount.ladder = ladder;
                mount.head = end == 1;
            }
        }

        bool Usable(Character who)
        {
            if (ladder == null || !ladder.isActiveAndEnabled || who == null || !who.IsAlive
                || Levels.StepsOf(who) != null)
                return false;
            var on = Levels.On(who);
            // The head serves characters on the upper platform and the foot serves those on the
            // lower level.
            return on == (head ? ladder.platform : ladder.lower);
        }

        public void OnInteractionBegin()
        {
        }

        public void OnInteractionEnd()
        {
        }

        public void OnInteracted()
        {
            // Uses the local player's body with option -1; a null body fails Usable, so nothing
            // happens.
            Interact(Roster.Local?.Body, -1);
        }

        public bool CanInteract(Character actor) => Usable(actor);

        public void Interact(Character actor, int option)
        {
            if (Usable(actor))
                Levels.Mount(actor, ladder, head);
        }
    }
}
