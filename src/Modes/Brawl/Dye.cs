/* ========================================================================
	WHAT A SOLDAT'S JACKET CAN BE, SAID HONESTLY
	============================================

	The colours a soldat can be dyed, with what each one is.
========================================================================== */

using System.Collections.Generic;
using MyBox;
using Newtonsoft.Json;
using UnityEngine;

namespace Modes.Brawl
{
	/// <summary>
	/// One palette entry. Id is a byte, the same width as the tints Loadout stores.
	/// </summary>
	public sealed class Dye
	{
		public byte   Id;
		public string Name;
		public Color32 Colour;

		// What marks a dye this domain may not wear. Zero is a colour
		// any lad may have; higher is rarer. One rule, in Grants.LevelOf.

		public int  Level;
		public bool Metal;

		// A colour nobody is given.

		public bool DevOnly;

		// The level a domain wears this dye at, after what it has been
		// granted.

		public int LevelFor (ICollection<string> grants)
		{
			// Name is passed, not Id, so the grant rule goes by the dye's name.
			return Grants.LevelOf(this.Name, this.Level, grants);
		}
	}
}
