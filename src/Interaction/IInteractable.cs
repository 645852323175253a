using UnityEngine;

namespace Interaction {
	/// <summary>
	/// Default members here are reachable only through an IInteractable reference; a class
	/// declaring a matching public member replaces them, as InteractionText in GamblingTable and
	/// Grindstone does.
	/// </summary>
	public interface IInteractable {
		public bool Interactable { get; set; }
		/// The prompt shown for this interactable, or null for a generic one.
		public string InteractionText => null;
		/// Fixed world position for the prompt, if set; null by default.
		public System.Nullable<Vector3> PromptAt => null;
		/// Extra reach allowed past the overlay's own test; 0 by default.
		public float ReachBehind => 0f;
		/// How long the interaction has to be held before its prompt shows; 0 by default.
		public float HoldFor => 0f;
		public void OnInteractionBegin();
		public void OnInteractionEnd();
		public void OnInteracted();
		/// Whether `actor` can use this interactable right now. The default just defers
		/// to `Interactable`.
		public bool CanInteract(Player.Character actor) => Interactable;
		/// Uses this interactable with the chosen `option`. The default ignores `actor`
		/// and `option` and calls `OnInteracted`.
		public void Interact(Player.Character actor, int option) => OnInteracted();
	}
}
