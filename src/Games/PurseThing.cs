/*
 * Holds one purse entry as plain public fields (kind, count, name, worth, die, seed, attached
 * item), and derives from its Trinket kind whether it is metal and its Rise value.
 */
namespace Games
{
	public sealed class PurseThing
	{
		public Trinket Look;

		public uint Amount = 1u;

		public string Name;

		public int Worth;

		public int Pieces;

		public int Tier;

		public Die Die;

		public int Seed;

		public object Item;

		public bool Metal => Look == Trinket.Coins || Look == Trinket.Ring || Look == Trinket.Key || Look == Trinket.Seal || Look == Trinket.FireSteel;

		/// <summary>
		/// Rise is fixed for each Trinket kind; any kind not listed gets 20, the same as Comb.
		/// </summary>
		public float Rise
		{
			get
			{
				return (Look switch
				{
					Trinket.Coins => 15, 
					Trinket.Ring => 24, 
					Trinket.Key => 18, 
					Trinket.Die => 22, 
					Trinket.Seal => 13, 
					Trinket.Comb => 20, 
					Trinket.FireSteel => 16, 
					_ => 20, 
				});
			}
		}
	}
}
