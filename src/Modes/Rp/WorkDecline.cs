/*
 * Lets the player turn down a job offer from the character this object sits under: it is usable
 * only while JobsNet reports an offer pending from that body, and using it hands the body and the
 * actor to JobsNet.TurnDown.
 */
using Interaction;
using Player;
using UnityEngine;

namespace Modes.Rp
{
    /// <summary>Turns down the work being offered. Usable only while an offer stands.</summary>
    public sealed class WorkDecline : MonoBehaviour, IInteractable
    {
        /// <summary>The Transform name it is built under.</summary>
        public const string Child = "Work Decline";

        /// <summary>
        /// Found once in Awake; if no Character is above this object it stays null and Interactable
        /// stays false.
        /// </summary>
        private Character _body;

        private void Awake()
        {
            _body = GetComponentInParent<Character>();
        }

        /// <inheritdoc/>
        public bool Interactable
        {
            get => isActiveAndEnabled
                && _body != null
                && _body.IsAlive
                && JobsNet.PendingFrom(_body) != null
                && !UI.Pixel.PixelGameHost.IsOpen;
            // Writes are ignored, so availability comes only from the getter's checks.
            set { }
        }

        /// <inheritdoc/>
        public string InteractionText => "Turn it down";

        /// <inheritdoc/>
        public Vector3? PromptAt => transform.position + (Vector3.up * 1.6f);

        /// <inheritdoc/>
        public float ReachBehind => 0.2f;

        /// <inheritdoc/>
        public void OnInteractionBegin() { }

        /// <inheritdoc/>
        public void OnInteractionEnd() { }

        /// <inheritdoc/>
        public void OnInteracted() => Interact(Net.Roster.Local?.Body, -1);

        /// <inheritdoc/>
        public void Interact(Character actor, int option)
        {
            // Interactable is checked again here, so nothing is declined once the offer has lapsed
            // or the body has died.
            if (actor != null && Interactable) { JobsNet.TurnDown(_body, actor); }
        }
    }
}
