using Games;
using Player;
using UI.Pixel;
using UnityEngine;

namespace Interaction {
	/// A gambling table you can sit at to play `Hazard`, `Karnoffel`, `Prší` or `Ambsace`.
	/// Interacting fills the player's dice pouch and opens a pixel-art view of the game,
	/// settling the player's winnings and losses as it goes.
	public class GamblingTable : MonoBehaviour, IInteractable {
		public enum Game { Hazard, Karnoffel, Prsi, Ambsace }
		/// The pack this table is dealt from: `Any` leaves the pick to the game, each deal.
		public enum Pack { Any, Tavern, Soldiers, Pilgrim, Noble, Stars }
		[Tooltip("What is played here.")]
		public Game game;
		[Tooltip("The table's own pack of cards. Any: one picked each time.")]
		public Pack pack;
		[Tooltip("Who sits round it - two for Hazard, three for Karnöffel, one to three for Prší and Ambsace.")]
		public string[] players = new[] { "Matej", "Bartos", "Ondrej" };
		[Tooltip("How fine the house is, 0 a dive to 1 a lord's hall - its own dice are picked from the world's to suit it, and dives keep shoddy ones.")]
		[Range(0f, 1f)] public float houseQuality = 0.2f;
		[Tooltip("The chance the house's dice are crooked - leaning toward the ace, against whoever throws them.")]
		[Range(0f, 1f)] public float crookedHouse = 0.15f;
		[Tooltip("Hazard and Ambsace: the dice the others throw, by name, two to each in the order of the players above - \"Fulham\", \"Clay die\". Left empty, whatever they carry.")]
		public string[] theirDice = System.Array.Empty<string>();
		[Tooltip("Ambsace: what each player puts in a game, in groschen.")]
		[Min(1)] public int ante = 3;
		[Tooltip("How hard the table is to talk round to playing with the player's own pack or dice, 0-1.")]
		[Range(0f, 1f)] public float stubbornness = 0.3f;

		public bool Interactable {
			get => isActiveAndEnabled && !PixelGameHost.IsOpen
			       && (Money.Total() >= 4); // at least a groschen to play with
			// Setting does nothing; availability is always worked out afresh.
			set {}
		}
		public string InteractionText => game switch {
			Game.Hazard => "Play Hazard",
			Game.Karnoffel => "Play Karnöffel",
			Game.Ambsace => "Play Ambsace",
			_ => "Play Prší",
		};
		public void OnInteractionBegin() {}
		public void OnInteractionEnd() {}

		public void OnInteracted() {
			// Checked again since the call can come while a game is already open or the purse has
			// dropped under a groschen.
			if (!Interactable) return;
			var seed = System.Environment.TickCount;
			var deck = pack switch {
				Pack.Tavern => CardDeck.Tavern,
				Pack.Soldiers => CardDeck.Soldiers,
				Pack.Pilgrim => CardDeck.Pilgrim,
				Pack.Noble => CardDeck.Noble,
				Pack.Stars => CardDeck.Starry,
				_ => null, // the game's own pick, each deal
			};
			// Put the player's dice in the pouch.
			DiceItems.FillPouch(CharacterInventory.Instance);
			// Integer division drops the remainder: 11 in the purse brings 2 groschen, and the 3
			// left over stay out.
			TableGame.Brought = Money.Total() / 4; // what the player brings, in groschen
			IPixelGame pixelGame = game switch {
				Game.Hazard => new HazardGame(players, seed, HouseDice(), Theirs()),
				Game.Karnoffel => new KarnoffelGame(players, seed, deck, stubbornness),
				Game.Ambsace => new AmbsaceGame(players, seed, ante, HouseDice(), Theirs()),
				_ => new PrsiGame(players, seed, deck, stubbornness),
			};
			// Only a TableGame reports coin; any other game opens without settling anything.
			if (pixelGame is TableGame t)
				t.PlayerCoin += Settle; // settle the player's winnings and losses
			PixelGameHost.Show(pixelGame);
		}

		// Pays the player's winnings, or takes their losses, given in groschen.
		private static void Settle(int groschen) {
			// Still 4 to the groschen: +2 gives 8, -3 pays 12, and 0 pays 0.
			if (groschen > 0) Money.Give(groschen * 4); else Money.Pay(-groschen * 4);
		}

		/// The dice the others throw - by name, two to each player.
		private Die[] Theirs() {
			if (theirDice == null || theirDice.Length == 0) return null;
			var dice = new Die[theirDice.Length];
			for (int i = 0; i < dice.Length; i++) dice[i] = Die.Named(theirDice[i]);
			return dice;
		}

		/// The table's own dice, position and name hashed into the draw, so the same dive
		/// throws the same dice each bout and another table different ones.
		private Die[] HouseDice() {
			var p = transform.position;
			// Rounding to sevenths keeps tiny position drift from changing the dice; z is left
			// out, and the products may wrap.
			var seed = Mathf.RoundToInt(p.x * 7f) * 73856093
				^ Mathf.RoundToInt(p.y * 7f) * 19349663;
			var name = gameObject.name;
			for (int i = 0; i < name.Length; i++) seed = seed * 31 + name[i];
			// Moving or renaming the table gives it different dice.
			return Die.House(new System.Random(seed), houseQuality, crookedHouse);
		}
	}
}
