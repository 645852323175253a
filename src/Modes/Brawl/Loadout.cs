/* ========================================================================
	WHAT YOU WERE CARRYING, WRITTEN DOWN
	====================================

	What a lad picked out: weapon, shield, what he carries, the pieces
	he wears, his build, face and hair, his banner, and the tints laid
	over all of it.
========================================================================== */

using System;
using System.Collections.Generic;
using Games;
using MyBox;
using UnityEngine;
using static Core.Enums;
using UI.Pixel;

namespace Modes.Brawl
{
	public sealed class Loadout
	{
		public string Name;

		/// <summary>
		/// Only Shield starts at -1, meaning none. Weapon starts at index 0.
		/// </summary>
		public int Weapon, Shield = -1;
		public Player.ShieldEdge Edge;

		public int ShieldMake = 0;  // which shape: BrawlKit.ShieldMake
		public Arms Arms = new Arms();
		public Arms BannerArms = new Arms();

		public string[] Hilt = new string[4];
		public byte[] WeaponTints = new byte[3];

		// What he is carrying, three shelves deep. Carried[i],
		// CarriedHilts[i] and CarriedTints[i] are three parallel
		// arrays because one index has to mean one thing.

		public int[]    Carried      = new int[3] { -1, -1, -1 };
		/// <summary>
		/// Each shelf needs its own inner array; sharing one would tie the shelves' hilts and tints
		/// together.
		/// </summary>
		public string[][] CarriedHilts = new string[][] { new string[4], new string[4], new string[4] };
		public byte[][]   CarriedTints = new byte[][] { new byte[3], new byte[3], new byte[3] };

		// The armour pieces he wears, as indices into BrawlKit.

		public readonly List<int> Pieces = new List<int>();

		public int Eyes = 0, Skin = 0;

		public byte[] ShieldTints = new byte[2];

		// Every tint a lad has put on anything, keyed by Key(piece,
		// part) — one map for the lot.

		public readonly Dictionary<string, byte> Dyes = new Dictionary<string, byte>();

		public int Girth = 0;  // how stout he is, 0..4

		public float GirthShare
		{
			get
			{
				// Girth 0..4 maps to 0..1, so 3 gives 0.75. Out-of-range values clamp.
				return Mathf.Clamp01(this.Girth / 4f);
			}
		}

		public int Hair = 0, Beard = 0, HairColour = 0;

		// Which banner he is holding: an index into BrawlKit.Banners,
		// not a saved sprite.

		public int Banner;

		public static string Key(int piece, int part)
		{
			// For example, Key(12, 3) is "12/3". Split reads it back.
			return piece.ToString() + "/" + part.ToString();
		}

		public static bool Split(string key, out int piece, out int part)
		{
			// On false, piece and part mean nothing, since a failed parse can leave 0 in them.
			piece = part = -1;
			string[] bits = key.Split('/');
			return bits.Length == 2 && int.TryParse(bits[0], out piece) && int.TryParse(bits[1], out part);
		}

		// The tints that belong to a piece he is actually wearing.

		public Dictionary<string, byte> WornDyes()
		{
			Dictionary<string, byte> worn = new Dictionary<string, byte>();

			// Dyes is never pruned here. Tints on pieces taken off stay in it and are only
			// filtered out, and malformed keys are dropped.
			foreach (KeyValuePair<string, byte> tint in this.Dyes)
			{
				int piece, part;

				if (Split(tint.Key, out piece, out part) && this.Pieces.Contains(piece))
				{
					worn[tint.Key] = tint.Value;
				}
			}

			return worn;
		}

		// The piece he wears on a layer, or -1.

		public int On(Player.ArmorLayer layer)
		{
			// If two pieces share a layer, the one earlier in Pieces wins.
			foreach (int piece in this.Pieces)
			{
				if (BrawlKit.LayerOf(piece) == layer)
				{
					return piece;
				}
			}

			return -1;
		}

		public Loadout Copy()
		{
			// Arrays are cloned and Arms copied so edits to the copy don't reach this loadout. The
			// jagged arrays need each inner array cloned too.
			Loadout copy = new Loadout
			{
				Name          = this.Name,

				Weapon       = this.Weapon,
				Shield       = this.Shield,
				Edge         = this.Edge,
				Arms         = this.Arms.Copy(),
				Girth        = this.Girth,
				Carried      = (int[]) this.Carried.Clone(),

				Hilt         = (string[]) this.Hilt.Clone(),
				WeaponTints  = (byte[]) this.WeaponTints.Clone(),
				Eyes         = this.Eyes,
				Skin         = this.Skin,
				ShieldMake   = this.ShieldMake,
				ShieldTints  = (byte[]) this.ShieldTints.Clone(),

				CarriedHilts = Array.ConvertAll(this.CarriedHilts, h => (string[]) h.Clone()),
				CarriedTints = Array.ConvertAll(this.CarriedTints, t => (byte[]) t.Clone()),

				Hair         = this.Hair,
				Beard        = this.Beard,
				HairColour   = this.HairColour,
				Banner       = this.Banner,
				BannerArms   = this.BannerArms.Copy()
			};

			// Pieces and Dyes are readonly, so they are filled after construction rather than set
			// in the initializer.
			copy.Pieces.AddRange(this.Pieces);

			foreach (KeyValuePair<string, byte> tint in this.Dyes)
			{
				copy.Dyes[tint.Key] = tint.Value;
			}

			return copy;
		}
	}
}
