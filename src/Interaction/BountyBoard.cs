using System.Collections.Generic;
using Player;
using UI.Pixel;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// A town's notice board. Reading it opens the bounty board screen.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BountyBoard : MonoBehaviour, IInteractable, IRequestsItself
    {
        public const string SpritePath = "Props/BountyBoard";

        /// <summary>How close someone has to be to count as near a board.</summary>
        public const float Reach = 3.5f;

        /// <summary>Every enabled board.</summary>
        public static readonly List<BountyBoard> All = new List<BountyBoard>();

        /// <summary>
        /// Empties the list on play start, so boards from an earlier play session never linger.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => All.Clear();

        /// <summary>
        /// The check keeps a board from being listed twice.
        /// </summary>
        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() => All.Remove(this);

        /// <summary>Is there a town notice board within reach of this person?</summary>
        public static bool Near(Character who)
        {
            if (who == null) return false;
            Vector2 here = who.transform.position;
            foreach (BountyBoard b in All)
                if (b != null && b.isActiveAndEnabled && (here - (Vector2)b.transform.position).sqrMagnitude
                    <= Reach * Reach) return true;
            return false;
        }

        /// <summary>
        /// Not offered while the game screen is already open.
        /// </summary>
        public bool Interactable { get => isActiveAndEnabled && !PixelGameHost.IsOpen; set { } }

        public string InteractionText => "Read the board";

        public bool CanInteract(Character actor) => isActiveAndEnabled && actor != null;

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        /// <summary>
        /// Acts as the local player's own body; option -1 is not looked at.
        /// </summary>
        public void OnInteracted() => Interact(Net.Roster.Local?.Body, -1);

        public void Interact(Character actor, int option)
        {
            Net.PlayerSlot mine = Net.Roster.Local;
            // Only the local player's own character opens the screen; anyone else is ignored.
            if (actor == null || mine == null || mine.Body != actor) return;
            BountyBoardScreen.Open(this);
        }
    }
}
