/*
 * Makes a flown arrow collectable: On attaches a child trigger object carrying this component, and
 * an interaction hands the arrow's bolt flag and kind to Quiver.Gather, then plays a pickup sound
 * and destroys the arrow.
 */
using Interaction;
using Net;
using UnityEngine;

namespace Player
{
    public class ArrowPickup : MonoBehaviour, IInteractable
    {
        public bool Interactable { get; set; } = true;
	public Arrow arrow;
        public string InteractionText => arrow != null && arrow.IsBolt ? "Take bolt" : "Take arrow";
        public float ReachBehind => 0.3f;

        public void OnInteractionBegin() {}
        public void OnInteractionEnd() {}
        /// <summary>
        /// Uses the local player's body, which may be null; Interact ignores the option value.
        /// </summary>
        public void OnInteracted() => Interact(Roster.Local?.Body, -1);
        /// <summary>
        /// A null actor passes this check, but Interact still rejects it.
        /// </summary>
        public bool CanInteract(Character actor) => Interactable && arrow != null && arrow.Pickable && (actor == null || !actor.IsDown);
        public void Interact(Character actor, int option)
        {
            if (arrow == null || actor == null || !arrow.Pickable) return;
            // If gathering fails, the arrow stays put and no sound plays.
            if (!Quiver.Gather(actor, arrow.IsBolt, arrow.Kind)) return;
            Audio.GameSounds.At("World/Item/Pick", arrow.transform.position, 0.6f, 5f, Audio.AudioBus.World);
            // Destroying the arrow also removes the parented pickup object.
            Destroy(arrow.gameObject);
        }

        public static void On(Arrow arrow)
        {
            // DontSave keeps this helper object out of saved scenes.
            var pick = new GameObject("Pick") { hideFlags = HideFlags.DontSave, layer = 2 };
            pick.transform.SetParent(arrow.transform, false);
            var prompt = pick.AddComponent<CircleCollider2D>();
            prompt.isTrigger = true;
            prompt.radius = 0.18f;
            pick.AddComponent<ArrowPickup>().arrow = arrow;
        }
    }
}
