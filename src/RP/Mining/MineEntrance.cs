using UnityEngine;
using RP.Boards;
using Saving;
using UI.Pixel;
using Interaction;
using Net;
using Player;

namespace RP.Mining
{
	/// <summary>The mine mouth. Using the prop opens the board for this `mineKey`'s
	/// mine; every entrance with the same key leads into the same mine. The kit comes
	/// off what the player holds and carries, the body's health sets the miner's
	/// starting hp, and on exit the run is settled back into the bag: health lost
	/// below, props and ladders brought back or left behind, tallow burnt, and the
	/// catch minted into the inventory after the urburer's toll. The live mines are
	/// kept static, keyed by `mineKey`, so they survive a scene change and are only
	/// dropped by `ForgetAll` or a fresh start.</summary>
	[AddComponentMenu("RP/Gamemodes/Mining/Mine Entrance")]
	public class MineEntrance : MonoBehaviour, IInteractable
	{
		/// <summary>
		/// Two entrances whose keys are empty and whose objects share a name also share one mine.
		/// </summary>
		[Tooltip("Which mine: every entrance with the same key leads into the same mine. Empty: this object's name.")]
		public string mineKey = "";

		[Tooltip("The Mining skill the miner digs with, 0-100, until skills exist in the RP world.")]
		[Range(0, 100)]
		public int miningSkill;

		static readonly System.Collections.Generic.Dictionary<string, MineSim> Mines = new();

		/// <summary>The urburer's tally: ore item -> total taken this session. Written
		/// where the catch is settled, in `Settle`.</summary>
		static readonly System.Collections.Generic.Dictionary<string, int> Tally = new();

		/// <summary>The local client's own miner index in the mine.</summary>
		const int LocalActor = 1;

		// The statics aren't persisted; a Playmode run starts from a clean slate.
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			// This runs before the first scene loads, so an entrance never finds a mine or tally
			// left over from an earlier Playmode run.
			Mines.Clear();
			Tally.Clear();
		}

		/// <summary>Every mine going now, keyed by `mineKey`.</summary>
		public static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, MineSim>> Kept => Mines;

		/// <summary>Keep (or replace) a mine in the pool under `key`.</summary>
		public static void Keep(string key, MineSim sim)
		{
			// An empty key or a null sim is ignored without any error.
			if (!string.IsNullOrEmpty(key) && sim != null) Mines[key] = sim;
		}

		/// <summary>The urburer's tally: ore item -> total taken this session.</summary>
		public static System.Collections.Generic.IDictionary<string, int> UrburaTally => Tally;

		/// <summary>Forget every keyed mine and the tally.</summary>
		public static void ForgetAll()
		{
			Mines.Clear();
			Tally.Clear();
		}

		public bool Interactable
		{
			// This is false while any pixel game is open, so a second board can't open over the
			// first. The setter ignores writes.
			get => isActiveAndEnabled && !PixelGameHost.IsOpen;
			set { }
		}

		public string InteractionText => "Go down the mine";

		public void OnInteractionBegin() { }
		public void OnInteractionEnd() { }

		string Key => !string.IsNullOrEmpty(mineKey) ? mineKey : name;

		/// <summary>The live mine this prop shows - created on first use and kept.
		/// Static so it survives a scene change; one run per `mineKey` per session.</summary>
		public MineSim Mine()
		{
			if (!Mines.TryGetValue(Key, out MineSim sim))
			{
				// The seed comes from the key alone, so a mine created for a key depends only on
				// that key and `RpData.Mine`.
				sim = MineSim.Create(Rng.Hash("mine/" + Key), RpData.Mine);
				Mines[Key] = sim;
			}
			return sim;
		}

		/// <summary>Walk-up use: the local player's body goes down.</summary>
		public void OnInteracted() => Interact(Net.Roster.Local?.Body, -1);

		/// <summary>Reads the kit off the actor's bag, turns the body's health into the
		/// miner's hp, opens the board and settles the run when it finishes.</summary>
		public void Interact(Player.Character actor, int option)
		{
			var bag = Player.CharacterInventory.Of(actor);
			// Without an inventory nothing happens: no mine is created and no board opens.
			if (bag == null) return;
			var sim = Mine();
			var kit = KitFrom(bag);
			var body = BodyOf(bag);
			if (body != null && body.MaxHealth > 0f)
				kit.Hp = Mathf.Clamp(Mathf.RoundToInt(100f * body.Health / body.MaxHealth), 1, 100);
			sim.Join(LocalActor, kit);
			// Events raised before the board opens, including this join's own, are dropped.
			sim.Events.Clear();

			var board = new MineBoard(sim, LocalActor, true) { Caps = LiveCaps.Now() };
			board.Cues.Play = (set, volume, pitch) => Audio.GameSounds.UI(set, volume, pitch);
			// The run is settled against the kit read here, not against the bag as it is when the
			// run ends.
			board.Finished += (b, exit) => Settle(bag, body, kit, exit);
			PixelGameHost.Show(board);
			// If the board didn't open, the miner leaves at once rather than staying joined with
			// no board.
			if (!PixelGameHost.IsOpen)
			{
				// No pixel-game UI is hosting the board - step straight out.
				var leave = MineCommand.Leave(LocalActor);
				sim.Apply(in leave);
				sim.TakeExit(LocalActor);
			}
		}

		static ItemData Item(string id) => Saving.Content.Item("item/" + id);

		static int Count(CharacterInventory bag, params string[] ids)
		{
			int n = 0;
			foreach (string id in ids)
			{
				var data = Item(id);
				// Ids missing from the catalog count as zero.
				if (data != null) n += (int)bag.AmountOf(data);
			}
			return n;
		}

		/// <summary>Reads the kit off what you hold and carry: a pickaxe in your hand
		/// (a held weapon whose name contains `Pickaxe`), the miner's tools in the bag,
		/// baskets, lamps, tallow, props, ladders. Without tools or a pickaxe the miner
		/// digs with bare hands.</summary>
		MinerKit KitFrom(CharacterInventory bag)
		{
			var hand = bag.CurrentWeaponHeld;
			// Any held item whose name contains "Pickaxe", in any case, counts as a pickaxe.
			bool pick = hand != null && hand.name.IndexOf("Pickaxe", System.StringComparison.OrdinalIgnoreCase) >= 0;
			return new MinerKit
			{
				Name = "",
				Mining = miningSkill,
				Tool = Count(bag, "MinersTools") > 0 ? MineTool.MinersTools
					: pick ? MineTool.Pickaxe : MineTool.Hands,
				Basket = Count(bag, "Basket", "Sack") > 0,
				Lamp = Count(bag, "MinersLamp") > 0 ? MineLamp.MinersLamp
					: Count(bag, "Lantern") > 0 ? MineLamp.Lantern : MineLamp.None,
				Tallow = Count(bag, "TallowCake"),
				Props = Count(bag, "MineProp", "SawnProp"),
				Ladders = Count(bag, "MineLadder"),
			};
		}

		/// <summary>The body's `Damagable` - the health the miner's hp comes from on the
		/// way down and what a hurt run chips on the way out.</summary>
		static Damagable BodyOf(CharacterInventory bag)
		{
			var body = bag != null ? bag.GetComponent<Player.Character>() : null;
			return body != null ? body.Health : null;
		}

		/// <summary>Settles a finished run into the bag: the hp lost below becomes true
		/// damage (never lethal), props and ladders are given back or taken, burnt tallow
		/// is taken, and the catch is minted after the urburer takes his toll.</summary>
		static void Settle(CharacterInventory bag, Damagable body, MinerKit kit, MineExit exit)
		{
			if (bag == null || exit == null) return;
			if (body != null && !body.IsDead && exit.Hp < kit.Hp)
			{
				// The lost share of hp becomes damage, capped so at least 1 health remains. For
				// example, kit 80 and exit 50 with MaxHealth 120 gives 36. At 1 health or less,
				// hurt is 0 or below and nothing is dealt.
				float hurt = Mathf.Min(body.Health - 1f, (kit.Hp - exit.Hp) / 100f * body.MaxHealth);
				if (hurt > 0f) body.Damage(hurt, Core.Enums.DamageType.True);
			}
			if (exit.ToolWear > 0)
				Debug.Log(string.Format("[RP mine] the tool wore {0:0.##} condition (tool wear is the tools package's to apply)", exit.ToolWear / 100f));
			if (exit.Injured)
				Debug.Log("[RP mine] injured in an accident below (x0.8 speed for 120 game minutes is the gamemode's status)");

			Settle(bag, kit.Props, exit.Props, "MineProp", "SawnProp");
			Settle(bag, kit.Ladders, exit.Ladders, "MineLadder");
			// If more tallow came back than went down, n is negative and nothing is taken.
			Take(bag, kit.Tallow - exit.Tallow, "TallowCake");

			// The haul is a copy, so nothing done to the list here changes `exit.Load`. Only what
			// remains of it after the toll is minted.
			var haul = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(exit.Load);
			var toll = Urbura.Take(haul, Tally, RpData.Mine);
			foreach (var ore in haul)
			{
				var data = Item(ore.Key);
				if (data != null) bag.AddItem(data, (uint)ore.Value);
				else Debug.LogWarning(string.Format("[RP mine] no item '{0}' in the catalog - {1} lost", ore.Key, ore.Value));
			}
			foreach (var taken in toll)
				Debug.Log(string.Format("[RP mine] the urburer takes {0} {1} for the king", taken.Value, taken.Key));
		}

		/// <summary>Gives back what was brought out beyond what went in (as the first
		/// id), or takes what was left below.</summary>
		static void Settle(CharacterInventory bag, int took, int brought, params string[] ids)
		{
			// A surplus is always given back as the first id, so extra props come back as
			// `MineProp` even if `SawnProp` went down.
			if (brought > took)
			{
				var data = Item(ids[0]);
				if (data != null)
				{
					bag.AddItem(data, (uint)(brought - took));
					return;
				}
				Debug.LogWarning(string.Format("[RP mine] no item '{0}' in the catalog - {1} lost", ids[0], brought - took));
				return;
			}
			// When equal counts went down and came back, n is 0 and nothing is removed.
			Take(bag, took - brought, ids);
		}

		/// <summary>Removes up to `n` items from the bag, going through `ids` in order.</summary>
		static void Take(CharacterInventory bag, int n, params string[] ids)
		{
			foreach (string id in ids)
			{
				// Ids are taken in order. For example, n = 5 with 3 MineProp and 4 SawnProp takes
				// 3 MineProp and then 2 SawnProp.
				if (n <= 0) return;
				var data = Item(id);
				if (data == null) continue;
				// Never more than the bag holds is removed. Any shortfall is dropped.
				int take = Mathf.Min((int)bag.AmountOf(data), n);
				if (take > 0) bag.RemoveItem(data, (uint)take);
				n -= take;
			}
		}
	}
}
