using RP.Sharpening;

namespace Interaction {
	/// A grindstone you sharpen your held blade on: interacting hands the player's held
	/// weapon (`ProceduralWeapon`) to `Honing.Grind`. The prompt's hidden with no weapon
	/// held or one that can't be sharpened.
	public class Grindstone : UnityEngine.MonoBehaviour, IInteractable {
		public bool Interactable {
			get => isActiveAndEnabled && !UI.Pixel.PixelGameHost.IsOpen && Held() != null;
			set {}
		}
		public string InteractionText => "Sharpen";
		public void OnInteractionBegin() {}
		public void OnInteractionEnd() {}
		public void OnInteracted() => Honing.Grind(Held());

		/// <summary>
		/// Each step tests with Unity's != null, which also catches destroyed objects; inactive
		/// children are searched, and a blade that can't be sharpened counts as none.
		/// </summary>
		private static Player.ProceduralWeapon Held() {
			var movement = Player.PlayerMovement.Find();
			var inventory = movement != null ? movement.GetComponent<Player.CharacterInventory>() : null;
			var weapon = inventory != null ? inventory.CurrentWeaponHeld : null;
			var held = weapon != null ? weapon.GetComponentInChildren<Player.ProceduralWeapon>(true) : null;
			return held != null && held.CanSharpen ? held : null;
		}
	}
}
