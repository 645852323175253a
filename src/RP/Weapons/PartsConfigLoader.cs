using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Saving;

namespace RP.Weapons
{
	public readonly struct Placement
	{
		public readonly string Sprite;          // null: none
		public readonly int X, Y;               // where it sits, in the frame's pixels
		public Placement(string sprite, int x, int y) { Sprite = sprite; X = x; Y = y; }
		public bool IsSet => Sprite != null;
	}

	public sealed class PartSprite
	{
		public string Name;
		public int W, H;
		public double AnchorX, AnchorY;          // the point it fits at, in its own pixels
		public string[] Mask;
	}

	/// <summary>A blade of the config: its held frame, its placements, its numbers.</summary>
	public sealed class BladeFrame
	{
		public string Id, Prefab, PrefabSprite;
		public string Tier;
		public int W, H;
		public double AxisX;

		public Placement Blade, Scabbard;
		/// <summary>
		/// Part ids are matched ordinally, so case counts.
		/// </summary>
		public readonly Dictionary<string, Placement> Guards = new Dictionary<string, Placement>(System.StringComparer.Ordinal);
		public readonly Dictionary<string, Placement> Grips = new Dictionary<string, Placement>(System.StringComparer.Ordinal);
		public readonly Dictionary<string, Placement> Pommels = new Dictionary<string, Placement>(System.StringComparer.Ordinal);
		public string[] Default = new string[3];    // per slot: guard, grip, pommel

		/// <summary>What this slot takes - null for any other slot.</summary>
		public IReadOnlyDictionary<string, Placement> Allowed(PartSlot slot)
			=> slot == PartSlot.Guard ? Guards : slot == PartSlot.Grip ? Grips : slot == PartSlot.Pommel ? Pommels : null;

		public int Hands;
		public double Dmg, Poise, Windup, Recovery, Swing, Ap;
		public bool SingleEdged;
		public bool BaseCorrected;
		/// <summary>
		/// Edge is empty by default, never null.
		/// </summary>
		public sbyte[] Edge = System.Array.Empty<sbyte>();

		public string Name, Tang;
		public double BalanceCm;
	}

	/// <summary>A part of a blade - what makes this one fit and what it does to the hilt.</summary>
	public sealed class HiltPart
	{
		public string Id;
		public PartSlot Slot;
		public string Tang;

		public double HandGuard = -1;
		/// <summary>
		/// A factor of 1 leaves the blade's value unchanged.
		/// </summary>
		public double Windup = 1, Recovery = 1, Dmg = 1, Poise = 1;
		public double BalanceCm;
		public bool Nagel;
	}

	public sealed class HeadDef
	{
		public string Id, Socket, Kind;
		public bool Light, Tool;
	}

	public sealed class HaftDef
	{
		public string Id, For;
		public bool Long;
	}

	/// <summary>A head on a haft and the prefab they make.</summary>
	public sealed class Hafting
	{
		public string Head, Haft, Prefab;
	}

	/// <summary>What a material does to a blade: its damage, how fast it dulls, its quality cap.</summary>
	public sealed class MaterialRule
	{
		/// <summary>
		/// With these defaults a material changes nothing, and its quality cap is the full 100.
		/// </summary>
		public double Dmg = 1, DullRate = 1;
		public int QCap = 100;
	}

	/// <summary>How a quality of 0 to 100 scales a blade's numbers.</summary>
	public sealed class QualityRules
	{
		/// <summary>
		/// At the Reference of 50, damage, price and tool speed are all 1.0. Damage runs from 0.85
		/// at q=0 to 1.15 at q=100.
		/// </summary>
		public double DmgA = 0.85, DmgB = 0.003;
		/// <summary>
		/// KeenCap reaches exactly 1.0 at q=100 and is capped there.
		/// </summary>
		public double KeenA = 0.6, KeenB = 0.004;
		public double ToughA = 0.8, ToughB = 0.004;
		/// <summary>
		/// Price runs from 0.6 at q=0 to 1.4 at q=100.
		/// </summary>
		public double PriceA = 0.6, PriceB = 0.008;
		public double ToolA = 0.9, ToolB = 0.002;
		public double ApBonus = 0.03;
		/// <summary>
		/// The AP bonus needs a quality strictly above this, so q=80 gets none.
		/// </summary>
		public int ApBonusAbove = 80;
		public int Reference = 50;

		public double Damage(int q) => DmgA + DmgB * Clamp(q);
		public double KeenCap(int q) => System.Math.Min(1, KeenA + KeenB * Clamp(q));
		public double Toughness(int q) => ToughA + ToughB * Clamp(q);
		public double Price(int q) => PriceA + PriceB * Clamp(q);
		public double ToolSpeed(int q) => ToolA + ToolB * Clamp(q);
		public double ApAdd(int q) => Clamp(q) > ApBonusAbove ? ApBonus : 0;

		/// <summary>
		/// Qualities outside 0..100 are held to the nearest end.
		/// </summary>
		static int Clamp(int q) => System.Math.Max(0, System.Math.Min(100, q));
	}

	/// <summary>The floor and the ceiling a direction is held within, each a multiple of its own
	/// prefab value at the one point, so one rule holds for every blade.</summary>
	public struct Bound
	{
		/// <summary>
		/// Example: with prefab 10, Lo 0.8 and Hi 1.2, Of gives 12 for a value of 15 and 8 for a
		/// value of 5.
		/// </summary>
		public double Lo, Hi;
		public Bound(double lo, double hi) { Lo = lo; Hi = hi; }

		/// <summary>A direction's value at a point, held between its bounds.</summary>
		public double Of(double value, double prefab)
			=> System.Math.Max(prefab * Lo, System.Math.Min(prefab * Hi, value));

		/// <summary>A value held between its bounds, where there is no prefab value.</summary>
		public double Abs(double value) => System.Math.Max(Lo, System.Math.Min(Hi, value));
	}
}
