using UnityEngine;

namespace Net.Wire
{
	/// <summary>
	/// The id namespaces, and what they look like on the wire.
	///
	/// <para>
	/// Every id is admitted against its namespace's cap: one in range is sent as id + 1, anything else
	/// as 0, which reads back as none. A value read past the cap comes back as the cap itself.
	/// </para>
	/// </summary>
	public static class ModCaps
	{
		public const int WeaponCap = 4096;
		public const int PieceCap = 4096;
		public const int ShieldBase = 4096; // shields follow the ids before them in a thing's id space
		public const int ShieldCap = 64;
		/// <summary>
		/// Thing ids run from 0 to 4159, with shield s at 4096 + s.
		/// </summary>
		public const int ThingCap = ShieldBase + ShieldCap;
		public const int SkinCap = 64;

		/// <summary>Eyes, the low three bits of a look.</summary>
		public const int EyeBits = 3;
		/// <summary>
		/// This must equal 1 &lt;&lt; EyeBits, because Look masks eyes with EyeCap − 1 and shifts
		/// skins by EyeBits.
		/// </summary>
		public const int EyeCap = 8;

		/// <summary>A look is an eye and a skin above it: three bits and six, so under 512.</summary>
		public const int LookCap = 512;

		/// <summary>One id and its decode: in range as id + 1, else 0; 0 reads as -1 and past the cap as the cap.</summary>
		public static void Number(BitWriter w, int n, int cap) { w.VarU((uint)((n >= 0 && n < cap) ? n + 1 : 0)); }
		public static int Number(ref BitReader r, int cap)
		{
			var zero = r.VarU();
			// Wire 0 is none, and 1..cap maps back to 0..cap−1. With cap 64, wire 6 reads 5 and
			// wire 900 reads 64.
			if (zero != 0u) return zero <= (uint)cap ? (int)zero - 1 : cap;
			return -1;
		}

		public static void Weapon(BitWriter w, int weapon) { Number(w, weapon, WeaponCap); }
		public static int Weapon(ref BitReader r) => Number(ref r, WeaponCap);
		public static void Piece(BitWriter w, int piece) { Number(w, piece, PieceCap); }
		public static int Piece(ref BitReader r) => Number(ref r, PieceCap);

		public static void Thing(BitWriter w, int thing) { Number(w, thing, ThingCap); }
		public static int Thing(ref BitReader r) => Number(ref r, ThingCap);

		/// <summary>A wire skin id.</summary>
		public static void Skin(BitWriter w, int skin) { Number(w, skin, SkinCap); }
		public static int Skin(ref BitReader r) => Number(ref r, SkinCap);

		/// <summary>
		/// Out-of-range parts clamp rather than becoming none. Eye 5 with skin 2 gives 5 | 2
		/// &lt;&lt; 3 = 21, and skin 99 is stored as 63.
		/// </summary>
		public static int Look(int eye, int skin) { return Clamp(eye, EyeCap) | Clamp(skin, SkinCap) << EyeBits; }
		public static (int Eye, int Skin) Unlook(int look) { return (look & (EyeCap - 1), Clamp(look >> EyeBits, SkinCap)); }

		/// <summary>A look as one varint; 0 when it is not a look in range.</summary>
		public static void WriteLook(BitWriter w, int look)
		{
			// Look 0 and any out-of-range look both go out as 0, so they read back alike.
			w.VarU((uint)(look > 0 && look < ModCaps.LookCap ? look : 0));
		}

		public static int ReadLook(ref BitReader r)
		{
			var u = r.VarU();
			// Unlike Number, an out-of-range look throws here instead of clamping.
			if (u >= ModCaps.LookCap) throw new WireException($"A body's look {u} past {ModCaps.LookCap - 1}");
			return (int)u;
		}

		static int Clamp(int v, int cap) { return (v >= 0) ? (v < cap ? v : cap - 1) : 0; }
	}
}
