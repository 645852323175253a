using Net.Items;
using Player;
using Core;
using UI;
using UnityEngine;

namespace Interaction
{
    /// <summary>A dead body's "Take off &lt;piece&gt;" prompt: one interaction takes off the outermost worn piece. Clients ask the
    /// host, and the host takes the piece off.</summary>
    public sealed class Strip : MonoBehaviour, IInteractable, IRequestsItself
    {
        Character _dead;

        /// <summary>
        /// The parent Character is cached and looked up again once the cached one is destroyed.
        /// </summary>
        Character Dead => _dead != null ? _dead : (_dead = GetComponentInParent<Character>());

        /// <summary>The outermost worn piece that is still attached and has content, or null.</summary>
        public ArmorPiece Outer
        {
            get
            {
                Outfit outfit = Dead != null ? Dead.GetComponent<Outfit>() : null;
                if (outfit == null) return null;
                var worn = outfit.Worn;
                // Higher slots count as further out, so the search runs from the last slot down.
                for (int slot = worn.Count - 1; slot >= 0; slot--)
                    if (worn[slot] != null && outfit.Has(worn[slot].transform) && !CharacterInventory.ContentOf(worn[slot]).IsNone) return worn[slot];
                return null;
            }
        }

        public bool Interactable
        {
            // Only a dead body with something left to take off can be interacted with.
            get => isActiveAndEnabled && Dead != null && !Dead.IsAlive && Outer != null;
            // Writes are ignored; the state is always derived.
            set { }
        }

        public float ReachBehind => 0.02f;

        /// <summary>
        /// With nothing left to take off, there is no prompt text.
        /// </summary>
        public string InteractionText => Outer != null ? Loc.F("Take off {0}", Loc.T(Outfit.Named(Outer))) : null;

        public void OnInteractionBegin() { }

        public void OnInteractionEnd() { }

        public void OnInteracted() => Interact(Net.Roster.Local?.Body, -1);

        public void Interact(Character actor, int option)
        {
            if (actor == null || Dead == null) return;
            // A client never strips the body itself; only the host changes the body's outfit.
            if (Net.Authority.IsClient) { Remove.Ask(this); return; }
            Off();
        }

        /// <summary>Takes the body's outermost piece off. The host's half of the strip; false when there is no piece or inventory,
        /// or the piece couldn't come off.</summary>
        public bool Off()
        {
            ArmorPiece piece = Outer;
            CharacterInventory bag = Dead != null ? CharacterInventory.Of(Dead) : null;
            // The piece comes off through the dead body's own inventory. Nothing is tried without
            // both a piece and an inventory.
            return piece != null && bag != null && bag.TakeOffNow(CharacterInventory.ContentOf(piece));
        }

        /// <summary>The client's side: asks the host to strip the body.</summary>
        static class Remove
        {
            public static void Ask(Strip strip) => StripNet.Ask(strip);
        }
    }
}
