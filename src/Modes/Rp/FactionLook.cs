using System;
using Modes.Brawl;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modes.Rp
{
	/// <summary>
	/// A faction's arms: the two houses it begins with, the tinctures a faction may use, checks on
	/// arms, the names and colours a screen shows, and the JSON shape arms are kept in.
	/// </summary>
	public static class FactionLook
	{
		/// <summary>Dye ids of the starting houses' tinctures.</summary>
		public const byte Woad = 3, Gilt = 23, White = 10, Madder = 4;

		/// <summary>The emblem id of three mullets.</summary>
		public const byte ThreeMullets = 14;

		/// <summary>The dyes a faction's arms may use.</summary>
		public static readonly byte[] Tinctures = { 10, 22, 5, 23, 4, 8, 3, 17, 16, 6, 7, 12, 2 };

		/// <summary>
		/// The Sasov house: a plain woad field with three gilt mullets.
		/// </summary>
		public static Arms Sasov()
		{
			var a = new Arms { Field = Field.Plain, Emblem = ThreeMullets, EmblemDye = Gilt };
			a.Tinctures[0] = Woad;
			return a;
		}

		/// <summary>The other house of the two: white over madder, a dividing line between.</summary>
		public static Arms Fresh()
		{
			var a = new Arms { Field = Field.PerPale };
			a.Tinctures[0] = White;
			a.Tinctures[1] = Madder;
			return a;
		}

		/// <summary>
		/// How many of `Arms.Tinctures` a field reads; one where there are no arms.
		/// </summary>
		public static int Slots(Arms a) => a == null ? 1 : Heraldry.KindOf(a.Field).Slots;

		/// <summary>Whether a dye is one a faction may use.</summary>
		public static bool Allowed(byte dye) => Array.IndexOf(Tinctures, dye) >= 0;

		/// <summary>
		/// Whether arms are sound: a field the heraldry knows, an allowed tincture for every slot that
		/// field reads, and no emblem or one the heraldry knows in an allowed dye.
		/// </summary>
		public static bool Valid(Arms a)
		{
			// An unknown field is caught because KindOf returns a kind whose Id differs from it.
			if (a == null || Heraldry.KindOf(a.Field).Id != a.Field) return false;
			// Only the slots the field reads are checked; the others may hold anything until Tidy
			// clears them.
			for (var i = 0; i < Slots(a); i++) if (!Allowed(a.Tinctures[i])) return false;
			// && binds tighter than ||, so no emblem passes whatever EmblemDye holds.
			return a.Emblem == 0 || Heraldry.EmblemOf(a.Emblem) != null && Allowed(a.EmblemDye);
		}

		/// <summary>
		/// A copy of the arms with the tincture slots the field does not read cleared, and the emblem
		/// dye cleared where there is no emblem.
		/// </summary>
		public static Arms Tidy(Arms a)
		{
			var copy = a.Copy();
			// Arms have three tincture slots; those from Slots upward are zeroed.
			for (var i = Slots(copy); i < 3; i++) copy.Tinctures[i] = 0;
			if (copy.Emblem == 0) copy.EmblemDye = 0;
			return copy;
		}


		/// <summary>A field's own name ("Plain", "Per pale"...), the way the game's own UI writes it.</summary>
		public static string FieldName(Arms a) => Heraldry.KindOf(a.Field).Name;

		/// <summary>A dye's own name, or empty for one this book carries no word for; the swatch is what a screen reads.</summary>
		public static string DyeName(byte dye) => Loadouts.DyeOf(dye)?.Name ?? "";

		/// <summary>A charge's own name, or "None" for no emblem or an id the heraldry does not know.</summary>
		public static string ChargeName(Arms a)
			=> a.Emblem == 0 ? "None" : Heraldry.EmblemOf(a.Emblem)?.Name ?? "None";

		/// <summary>A dye's colour, or a plain grey for one this book carries no swatch for.</summary>
		public static Color32 Colour(byte dye)
			=> Loadouts.DyeOf(dye) is Dye d ? d.Colour : new Color32(0xC8, 0xBE, 0xAA, 0xFF);

		/// <summary>
		/// The dye `way` steps along `from` from `now`, wrapping round; a dye not in `from` gives
		/// `from`'s first.
		/// </summary>
		public static byte Step(byte[] from, byte now, int way)
		{
			// from must not be empty, because even a miss indexes from[0].
			var at = Array.IndexOf(from, now);
			// Adding Length keeps a step back from index 0 in range: with 13 dyes and way -1, (0 -
			// 1 + 13) % 13 = 12, the last. A way below -from.Length would make the index negative.
			at = at < 0 ? 0 : (at + way + from.Length) % from.Length;
			return from[at];
		}

		//
		//  THE JSON SHAPE. One reader, one writer.
		//

		/// <summary>
		/// `[field, t0, t1, t2, emblem, dye]`.
		/// </summary>
		public static JArray ToJson(Arms a) => a == null ? null : new JArray((int)a.Field,
			a.Tinctures[0], a.Tinctures[1], a.Tinctures[2], a.Emblem, a.EmblemDye);

		/// <summary>
		/// One record back - and ONLY its shape: whether the arms are sound is for `Valid` to say.
		/// </summary>
		public static Arms FromJson(JToken t)
		{
			// Not an array, or fewer than six entries, gives null; entries after the sixth are
			// ignored.
			if (t is not JArray a || a.Count < 6) return null;
			// Each byte cast keeps only the low byte, so 300 reads as 44, and a non-integer entry
			// throws. Whether the result is sound is Valid's job.
			var arms = new Arms { Field = (Field)(byte)(int)a[0], Emblem = (byte)(int)a[4], EmblemDye = (byte)(int)a[5] };
			for (var i = 0; i < 3; i++) arms.Tinctures[i] = (byte)(int)a[1 + i];
			return arms;
		}
	}
}
