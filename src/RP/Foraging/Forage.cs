using System;
using System.Collections.Generic;
using Core;
using Environment;
using Law;
using Player;
using UnityEngine;
using Work;

namespace RP.Foraging {

	/// <summary>One forage spot: its kind, where it stands, and whether it is windfall under a tree.</summary>
	public readonly struct ForageSpot : IEquatable<ForageSpot> {
		public readonly ForageKind Kind;

		/// <summary>Where it stands, in quarter cells.</summary>
		public readonly int Qx, Qy;

		/// <summary>Whether this is windfall under a tree rather than a spot in a ground cell.</summary>
		public readonly bool OnTree;

		public ForageSpot(ForageKind kind, int qx, int qy, bool onTree) { Kind = kind; Qx = qx; Qy = qy; OnTree = onTree; }

		/// <summary>
		/// Qx = 10 gives x = 2.5.
		/// </summary>
		public Vector2 Base => new Vector2(Qx, Qy) * Forage.Quarter;

		/// <summary>
		/// Windfall sits off the tree's own place, which Base keeps.
		/// </summary>
		public Vector2 Point => OnTree ? Base + Forage.Windfall(Qx, Qy) : Base;

		/// <summary>What the stocks are filed by: the place, with the tree flag in the low bit so a tree's windfall and a ground spot on the same place are kept apart.</summary>
		public ulong Key => (((ulong)(uint)Qx << 32 | (uint)Qy) * 2) + (OnTree ? 1UL : 0);

		/// <summary>
		/// Equality includes the kind, which Key leaves out.
		/// </summary>
		public bool Equals(ForageSpot o) => o.Kind == Kind && o.Qx == Qx && o.Qy == Qy && o.OnTree == OnTree;

		public override bool Equals(object o) => o is ForageSpot s && Equals(s);
		public override int GetHashCode() => Key.GetHashCode() ^ (byte)Kind;
		public override string ToString() => Kind + (OnTree ? " tree " : " ") + Base;
	}

	/// <summary>
	/// Wild food, and whose it is: windfall under orchard and village trees, honey fungus on dead snags,
	/// berries in bushes and mushrooms deep in the forest. Every spot is found again from its place rather
	/// than stored, and taking from somebody else's private ground is theft.
	/// </summary>
	public static partial class Forage {
		/// <summary>
		/// Spot positions are whole multiples of this.
		/// </summary>
		public const float Quarter = 0.25f;

		/// <summary>The side of a ground cell, which holds at most one spot.</summary>
		public const float Cell = 5f;
		public const float Reach = 2.75f;
		private const ChoreKind Kneel = ChoreKind.Pluck, Bend = ChoreKind.Bedding, Stoop = ChoreKind.TakeEgg;

		/// <summary>Procedural tree kinds: broadleaves up to <c>LastBroadleaf</c>, then the pear and the dead snag.</summary>
		private const int LastBroadleaf = 5, PearKind = 18, SnagKind = 22;

		/// <summary>On while hunger is, except in the campaign.</summary>
		public static bool Active => Hunger.Active && !(Modes.GameModes.Current is Modes.CampaignMode);

		/// <summary>
		/// Unknown kinds give an empty Sort with null words and no stock, so check Known first, as
		/// Offer does.
		/// </summary>
		public static Sort Of(ForageKind kind) => (byte)kind > 0 && (byte)kind < Sorts.Length ? Sorts[(byte)kind] : default;
		public static bool Known(ForageKind kind) => (byte)kind > 0 && (byte)kind < Sorts.Length;

		public static Vector2 Windfall(int qx, int qy) {
			uint h = Hash(qx, qy, 0x57494E44);
			// x lies 0.45 to 0.85 to either side and y 0.4 to 0.6 below the tree.
			return new Vector2(((h & 1) == 0 ? -1f : 1f) * (0.45f + 0.4f * U(h, 0)), -0.4f - 0.2f * U(h, 1));
		}

		public static ForageKind OfTree(ProceduralTree tree, VillageArea.Ring[] villages) {
			if (tree == null || tree.IsStump) return ForageKind.None;
			int kind = tree.Kind;
			if (kind < 0) return ForageKind.None;
			var at = (Vector2)tree.transform.position;
			// The roll comes from the tree's rounded place, so a tree standing in the same spot
			// always bears the same food.
			uint h = Hash(Mathf.RoundToInt(at.x / Quarter), Mathf.RoundToInt(at.y / Quarter), 0x54524545);
			if (kind == PearKind) return ForageKind.Pears;
			// 55% of snags carry honey fungus.
			if (kind == SnagKind) return U(h, 0) < 0.55f ? ForageKind.HoneyFungus : ForageKind.None;
			if (kind > LastBroadleaf) return ForageKind.None;
			// Broadleaves bear only when named as orchard trees or within 2 of a village.
			if (!tree.name.StartsWith("Orchard tree", StringComparison.Ordinal) && (villages == null || !VillageArea.Covers(at, villages, 2f))) return ForageKind.None;
			float roll = U(h, 1);
			// 62% apples, 26% pears, 12% walnuts.
			return roll < 0.62f ? ForageKind.Apples : roll < 0.88f ? ForageKind.Pears : ForageKind.Walnuts;
		}

		/// <summary>
		/// The wild food in one ground cell, or nothing. It is deterministic in the cell: the spot is placed
		/// inside the cell by hashing it, and its kind is read off the ground there.
		/// </summary>
		public static bool InCell(int cx, int cy, out ForageSpot spot) {
			uint h = Hash(cx, cy, 0x46524147);
			// The spot sits 0.15 to 0.85 across the cell, at least 0.75 from its edges. Rounding
			// to a quarter moves it at most 0.125, so flooring Base by Cell in Real finds the same
			// cell. cx = 2 with U = 0.5 gives 50 quarters, 12.5 units.
			int qx = Mathf.RoundToInt((cx + 0.15f + 0.7f * U(h, 0)) * Cell / Quarter), qy = Mathf.RoundToInt((cy + 0.15f + 0.7f * U(h, 1)) * Cell / Quarter);
			var kind = KindAt(new Vector2(qx, qy) * Quarter, U(h, 2), U(h, 3));
			spot = new ForageSpot(kind, qx, qy, false);
			return kind != ForageKind.None;
		}

		/// <summary>What grows at a ground point, or nothing: none on crops, roads, dirt or water; bushes in
		/// thickets, scattered bushes and the forest's edge; mushrooms deep in the forest.
		/// </summary>
		private static ForageKind KindAt(Vector2 at, float roll, float pick) {
			FoliageArea view = FoliageArea.At(at);
			// Cropped ground grows nothing, whatever else is on it.
			if (view != null && view.crop != default) return ForageKind.None;
			if (Road.EdgeDistance(at) < 0.6f || DirtArea.On(at, out _) || WaterArea.DepthAt(at) > 0.01f) return ForageKind.None;
			var species = view != null ? view.species : default(FoliageArea.Species);
			// Thickets hold food in 70% of cells, scattered bushes in 20%.
			if (view != null && ((view.bushes == FoliageArea.BushKind.Thicket && roll < 0.7f) || (view.bushes == FoliageArea.BushKind.Scattered && roll < 0.2f))) return Bush(species, pick);
			float depth = ForestArea.Depth(at, out bool on);
			if (depth > 0.2f && depth < 0.5f && roll < 0.3f) return Bush(species, pick);
			// 22% of deep-forest cells grow mushrooms. Chanterelles are half of them where on is
			// set, a fifth elsewhere.
			if (depth >= 0.6f && roll < 0.22f) return pick < (on ? 0.5f : 0.2f) ? ForageKind.Chanterelles : ForageKind.Mushrooms;
			return ForageKind.None;
		}

		/// <summary>Every spot near a point: ground spots within the radius, and the windfall of trees near it.</summary>
		public static void Near(Vector2 at, float radius, List<ForageSpot> into) {
			into.Clear();
			float squared = radius * radius;
			// This covers every cell overlapping the square around the radius; the distance test
			// below trims it to the circle.
			int minX = Mathf.FloorToInt((at.x - radius) / Cell), maxX = Mathf.FloorToInt((at.x + radius) / Cell);
			int minY = Mathf.FloorToInt((at.y - radius) / Cell), maxY = Mathf.FloorToInt((at.y + radius) / Cell);
			for (int cy = minY; cy <= maxY; cy++)
			for (int cx = minX; cx <= maxX; cx++) {
				if (InCell(cx, cy, out var spot) && (spot.Point - at).sqrMagnitude <= squared) into.Add(spot);
			}
			VillageArea.Ring[] rings = null;
			var trees = ProceduralTree.All; float halo = (radius + 1f) * (radius + 1f);
			for (int i = 0; i < trees.Count; i++) {
				var tree = trees[i]; if (tree == null) continue;
				// Windfall lies within a unit of its tree, so trees a little past the radius count too.
				if (((Vector2)tree.transform.position - at).sqrMagnitude > halo) continue;
				// Fetched once, and only when some tree is close enough to need it.
				rings ??= VillageArea.Round(null);
				var kind = OfTree(tree, rings);
				if (kind == ForageKind.None) continue;
				var p = (Vector2)tree.transform.position;
				// Tree spots keep the tree's own place; Point adds the windfall offset.
				into.Add(new ForageSpot(kind, Mathf.RoundToInt(p.x / Quarter), Mathf.RoundToInt(p.y / Quarter), true));
			}
		}

		/// <summary>Whether a spot would still be there if he walked to it now.</summary>
		public static bool Real(ForageSpot spot) {
			if (!Known(spot.Kind)) return false;
			if (!spot.OnTree) {
				var at = spot.Base;
				// The cell is worked out again from the spot's place. Equals compares the kind
				// too, so ground that now grows something else makes the spot unreal.
				return InCell(Mathf.FloorToInt(at.x / Cell), Mathf.FloorToInt(at.y / Cell), out var back) && back.Equals(spot);
			}
			var trees = ProceduralTree.All;
			for (int i = 0; i < trees.Count; i++) {
				var tree = trees[i]; if (tree == null) continue;
				var p = (Vector2)tree.transform.position;
				// A quarter of slack each way tolerates a tree place that rounds to a neighbouring
				// quarter.
				if (Mathf.Abs(Mathf.RoundToInt(p.x / Quarter) - spot.Qx) <= 1 && Mathf.Abs(Mathf.RoundToInt(p.y / Quarter) - spot.Qy) <= 1
					&& OfTree(tree, VillageArea.Round(null)) == spot.Kind) return true;
			}
			return false;
		}

		/// <summary>The chore of gathering a spot, or none once it has nothing left, worded as theft where it is.</summary>
		public static ChoreOffer Offer(ForageSpot spot, int left, bool theft) {
			if (left <= 0 || !Known(spot.Kind)) return null;
			var sort = Of(spot.Kind);
			return new ChoreOffer {
				Kind = sort.Look, Item = sort.Item, Seconds = sort.Seconds, Theft = theft,
				Label = Loc.T(theft ? sort.Steal : sort.Gather)
			};
		}

		/// <summary>Whether taking from here is stealing: private ground that this person neither owns nor is a guest on.</summary>
		public static bool Theft(Character who, Vector2 at) {
			var private_ = PrivateArea.At(at);
			// Nobody, or ground with no owner, is never theft.
			return private_ != null && who != null && !private_.Owns(who) && !Justice.IsGuest(who, private_);
		}

		private static uint Hash(int x, int y, uint salt) {
			unchecked {
				// Overflow wraps, so the same inputs always give the same bits.
				int h = x * unchecked((int)0x8DA6B343) ^ y * unchecked((int)0xD8163841) ^ unchecked((int)salt * (int)0xCB1AB31F);
				h = (int)(((uint)h ^ (uint)h >> 13) * 0x5BD1E995u);
				h = (int)(((uint)h ^ (uint)h >> 15) * 0x27D4EB2Du);
				return (uint)(h ^ (int)((uint)h >> 16));
			}
		}

		/// <summary>
		/// The low 24 bits over 2^24 give [0, 1), never 1. Each i draws a separate value from the
		/// one hash.
		/// </summary>
		private static float U(uint h, int i) { unchecked { return (Hash((int)h, i, 0x9E3779B9u) & 0xFFFFFF) / (float)0x1000000; } }

		/// <summary>Every kind, indexed by its <c>byte</c> value; the first entry is the empty one for none.</summary>
		private static readonly Sort[] Sorts = {
			default,
			new Sort("Pears", 3, 8f, 4f, ChoreKind.TakeEgg, 0.05f, "Wild pear", "Pick up windfall pears", "Steal windfall pears"),
			new Sort("CrabApples", 3, 8f, 4f, ChoreKind.TakeEgg, 0.05f, "Apple tree", "Pick up windfall apples", "Steal windfall apples"),
			new Sort("Walnuts", 2, 12f, 5f, ChoreKind.TakeEgg, 0.05f, "Walnut tree", "Pick up walnuts", "Steal walnuts"),
			new Sort("Hazelnuts", 2, 12f, 6f, Kneel, 0.05f, "Hazel", "Gather hazelnuts", "Steal hazelnuts"),
			new Sort("Sloes", 3, 8f, 5f, Bend, 0.3f, "Blackthorn", "Pick sloes", "Steal sloes"),
			new Sort("RoseHips", 3, 8f, 5f, Bend, 0.3f, "Dog rose", "Pick rose hips", "Steal rose hips"),
			new Sort("HawthornBerries", 3, 8f, 5f, Bend, 0.3f, "Hawthorn", "Pick haws", "Steal haws"),
			new Sort("HoneyFungus", 2, 24f, 4f, Kneel, 0.1f, "Honey fungus", "Break off honey fungus", "Steal honey fungus"),
			new Sort("Mushrooms", 1, 24f, 4f, Kneel, 0.05f, "Mushrooms", "Gather mushrooms", "Steal mushrooms"),
			new Sort("Chanterelles", 1, 24f, 4f, Kneel, 0.05f, "Chanterelles", "Gather chanterelles", "Steal chanterelles"),
		};

		/// <summary>Everything one kind of spot is: the item it gives, how many, how fast it regrows, how long
		/// gathering takes, the pose and height it is gathered at, and its words.</summary>
		public readonly struct Sort {
			public readonly string Item, Place, Gather, Steal;
			public readonly int Stock;
			public readonly float RegrowHours, Seconds, Height;
			public readonly ChoreKind Look;

			public Sort(string item, int stock, float regrowHours, float seconds, ChoreKind look, float height, string place, string gather, string steal) {
				Item = item; Stock = stock; RegrowHours = regrowHours; Seconds = seconds; Look = look; Height = height; Place = place; Gather = gather; Steal = steal;
			}
		}
	}
}
