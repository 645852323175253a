/*
 * Defines the six fixed card packs as plain records and holds the gambling state that outlives a
 * single game. Each pack carries a name, a description, a back pattern, a paper stock, an art look
 * and a Marked flag. Gambler keeps two static dice lists, a persuasion value and the chosen deck,
 * and StartOver clears the lists and the deck when the game loads.
 */
using System.Collections.Generic;
using Core;
using Net.Tables;
using Net.Wire;
using UI.Pixel;
using UnityEngine;

namespace Games
{
	/// <summary>A pack of cards: its name, description, back pattern, paper stock and look.</summary>
	public sealed class CardDeck
	{
		public enum Paper { Fresh, Aged, Greasy }
		public enum Pattern { Lattice, Diamonds, Plain, Gilt, Stars }

		public string Name;
		public string About;
		public Pattern Back;
		public Paper Stock;
		public UI.Pixel.CardArt.Look Look;
		/// <summary>
		/// Only MarkedPack sets this; every other pack leaves it false, so it is the one flag that
		/// tells MarkedPack apart from Tavern, whose other fields are the same.
		/// </summary>
		public bool Marked;

		/// <summary>
		/// Each pack is one shared static instance with public, writable fields, so a change to one
		/// of them is seen by everything that holds a reference to it.
		/// </summary>
		public static readonly CardDeck Tavern = new CardDeck { Name = "Tavern pack", About = "Woad-backed, thumbed soft by a hundred evenings.", Back = Pattern.Lattice, Stock = Paper.Aged, Look = UI.Pixel.CardArt.Look.Split };
		public static readonly CardDeck Soldiers = new CardDeck { Name = "Soldier's pack", About = "Green-backed, the corners dog-eared on campaign.", Back = Pattern.Diamonds, Stock = Paper.Greasy, Look = UI.Pixel.CardArt.Look.Whole };
		public static readonly CardDeck Pilgrim = new CardDeck { Name = "Pilgrim's pack", About = "Plain brown, a cross on the back, as if that made the gaming holy.", Back = Pattern.Plain, Stock = Paper.Aged, Look = UI.Pixel.CardArt.Look.Whole };
		public static readonly CardDeck Noble = new CardDeck { Name = "Lord's pack", About = "Crimson and gilt, crisp, painted by hand.", Back = Pattern.Gilt, Stock = Paper.Fresh, Look = UI.Pixel.CardArt.Look.Split };
		public static readonly CardDeck Starry = new CardDeck { Name = "Star pack", About = "Night blue, gilt stars, from a Nuremberg printer.", Back = Pattern.Stars, Stock = Paper.Fresh, Look = UI.Pixel.CardArt.Look.Whole };
		public static readonly CardDeck MarkedPack = new CardDeck { Name = "Marked pack", About = "A woad-backed tavern pack like any other - but for the pin-pricks in its borders.", Back = Pattern.Lattice, Stock = Paper.Aged, Look = UI.Pixel.CardArt.Look.Split, Marked = true };

		/// <summary>
		/// Every pack declared above, in declaration order.
		/// </summary>
		public static readonly CardDeck[] All = { Tavern, Soldiers, Pilgrim, Noble, Starry, MarkedPack };
	}

	/// <summary>
	/// Persistent gambling state that survives between games; reset by StartOver.
	/// </summary>
	public static class Gambler
	{
		/// <summary>
		/// The lists are readonly, so StartOver empties them in place; anything holding a reference
		/// to them sees them emptied.
		/// </summary>
		public static readonly List<Die> Pouch = new List<Die>();
		public static readonly List<Die> Loose = new List<Die>();
		/// <summary>
		/// Starts at 0.55. StartOver does not touch it, so it keeps whatever value it was last
		/// given.
		/// </summary>
		public static float Persuasion = 0.55f;
		public static CardDeck Deck;

		/// <summary>Reset at the start of each full run of the game.</summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		public static void StartOver()
		{
			// Unity calls a SubsystemRegistration method at startup, before the first scene loads,
			// so every run begins with empty lists and no deck chosen.
			Pouch.Clear();
			Loose.Clear();
			Deck = null;
		}
	}
}
