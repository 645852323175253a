namespace RP.Foraging
{
	/// <summary>What a spot of wild food bears; the number indexes Forage's table of sorts, 0 for none.</summary>
	public enum ForageKind : byte
	{
		None = 0,
		Pears = 1,
		Apples = 2,
		Walnuts = 3,
		Hazelnuts = 4,
		Sloes = 5,
		RoseHips = 6,
		Haws = 7,
		HoneyFungus = 8,
		Mushrooms = 9,
		Chanterelles = 10,
	}
}
