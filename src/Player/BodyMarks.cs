using MyBox;
using UnityEngine;

namespace Player
{
	/// <summary>
	/// Writes marks such as blood, bruises or wetness onto the sheets of whatever a body
	/// shows at a world point. With no hurtbox, or from <c>From.Skin</c>, only the bare
	/// sprite takes the mark. Otherwise the worn pieces over the hurtbox take it too,
	/// sorted by the side the mark comes from. A hard piece cuts the list short.
	/// </summary>
	public static class BodyMarks
	{
		/// <summary>
		/// Outside sorts the outermost piece first and stops at any hard piece. Inside sorts the
		/// skin first and stops only at plate. Skin ignores worn pieces.
		/// </summary>
		public enum From
		{
			Outside,
			Inside,
			Skin
		}

		// what one body wears, refreshed at most once a second; the sweep keeps the
		// cache from growing without bound.
		private sealed class Wearing
		{
			public float until;
			public readonly System.Collections.Generic.List<SpriteRenderer> pieces = new System.Collections.Generic.List<SpriteRenderer>();
			public readonly System.Collections.Generic.List<ArmorPiece> armour = new System.Collections.Generic.List<ArmorPiece>();
		}

		// keyed by the hurtbox's renderer.
		private static readonly System.Collections.Generic.Dictionary<SpriteRenderer, Wearing> Worn = new System.Collections.Generic.Dictionary<SpriteRenderer, Wearing>();
		// one list, but which end of it counts as outermost depends on the side, so
		// the comparer is picked per call rather than the list being sorted once.
		private static readonly System.Collections.Generic.List<(SpriteRenderer, Vector2Int, int, ArmorPiece)> Hits = new System.Collections.Generic.List<(SpriteRenderer, Vector2Int, int, ArmorPiece)>();
		/// <summary>
		/// buffer for the shared lookup; its contents are copied out at once, since the kept lists
		/// must outlive the next call.
		/// </summary>
		private static readonly System.Collections.Generic.List<SpriteRenderer> Scratch = new System.Collections.Generic.List<SpriteRenderer>();
		private static readonly System.Collections.Generic.List<Hurtbox> Parts = new System.Collections.Generic.List<Hurtbox>();
		private static readonly System.Collections.Generic.List<SpriteRenderer> Found = new System.Collections.Generic.List<SpriteRenderer>();
		/// <summary>
		/// ascending depth puts the bare sprite (-1) first and pieces without armour data (1000)
		/// last; Outward is the reverse.
		/// </summary>
		private static readonly System.Comparison<(SpriteRenderer, Vector2Int, int, ArmorPiece)> Inward = (a, b) => a.Item3.CompareTo(b.Item3);
		private static readonly System.Comparison<(SpriteRenderer, Vector2Int, int, ArmorPiece)> Outward = (a, b) => b.Item3.CompareTo(a.Item3);
		private static readonly System.Collections.Generic.List<SpriteRenderer> Gone = new System.Collections.Generic.List<SpriteRenderer>();

		/// <summary>
		/// the world size of one texel: 1/pixels-per-unit of the sprite, or 1/24 when
		/// there is no sprite.
		/// </summary>
		public static float PixelSize(SpriteRenderer surface)
		{
			// e.g. a sprite of 32 pixels per unit gives 0.03125.
			return surface == null || surface.sprite == null ? 1f / 24f : 1f / surface.sprite.pixelsPerUnit;
		}

		/// <summary>
		/// can a mark be written on this surface: it has a sprite whose texture fits
		/// the sheet layout.
		/// </summary>
		public static bool Takes(SpriteRenderer surface)
		{
			return surface != null && surface.sprite != null && SheetLayout.Fits(surface.sprite.texture);
		}

		/// <summary>
		/// would a stroke from outside land on anything at this point.
		/// </summary>
		public static bool Covers(SpriteRenderer surface, Vector2 world)
		{
			// this rebuilds the shared Hits list like every other call.
			return Gather(surface, world, From.Outside) > 0;
		}

		/// <summary>
		/// blood on each surface hit. where blood already is, the amount rises to 25
		/// over the stronger of the two and the age keeps the younger one.
		/// </summary>
		public static bool Bleed(SpriteRenderer surface, Vector2 world, int radius, byte amount, byte age, From from)
		{
			if (Gather(surface, world, from) == 0)
			{
				return false;
			}
			// Hits is one static list, so nothing in this loop may call Gather again.
			foreach ((SpriteRenderer look, Vector2Int texel, _, _) in Hits)
			{
				if (Sheet(look, out Marks marks, out MarkSheet sheet))
				{
					byte already = sheet.Get(Mark.Blood, texel.x, texel.y);
					// e.g. 100 already there and 60 coming gives 125; 240 and 10 gives 255,
					// capped.
					byte wash = already > 0 ? (byte)Mathf.Min(255, Mathf.Max(already, amount) + 25) : amount;
					// the lower age is kept: 10 over a stored 40 writes 10, and 50 over 40 writes
					// 40.
					byte fresh = already > 0 ? (byte)Mathf.Min(age, sheet.Get(Mark.BloodAge, texel.x, texel.y)) : age;
					Put(marks, sheet, texel, radius, Mark.Blood, wash, Mark.BloodAge, fresh, true);
				}
			}
			// true means something was hit, even where no sheet was found for it.
			return true;
		}

		/// <summary>
		/// writes one mark on each surface hit.
		/// </summary>
		public static bool Put(SpriteRenderer surface, Vector2 world, int radius, Mark mark, byte value, From from)
		{
			if (Gather(surface, world, from) == 0)
			{
				return false;
			}
			foreach ((SpriteRenderer look, Vector2Int texel, _, _) in Hits)
			{
				if (Sheet(look, out Marks marks, out MarkSheet sheet))
				{
					// with the second set flag false, only the one mark channel is touched.
					Put(marks, sheet, texel, radius, mark, value, Mark.Spare, 0, false);
				}
			}
			return true;
		}

		// through the Marks component where there is one (a stamp, or a clod for a
		// radius), else straight onto the sheet within the radius, never lowering a value.
		private static void Put(Marks marks, MarkSheet sheet, Vector2Int texel, int radius, Mark mark, byte value, Mark second, byte secondValue, bool secondSet)
		{
			if (marks != null)
			{
				if (radius <= 0)
				{
					marks.Stamp(sheet, texel, mark, value, second, secondValue, secondSet);
				}
				else
				{
					marks.Clod(sheet, texel, radius, mark, value, second, secondValue, secondSet);
				}
				return;
			}
			for (int dx = -radius; dx <= radius; dx++)
			{
				for (int dy = -radius; dy <= radius; dy++)
				{
					// radius 1 covers 5 texels, since a diagonal gives 2, over 1.3. Radius 2
					// covers 13. Radius 0 covers only the centre, and a negative radius covers
					// none.
					if (dx * dx + dy * dy > radius * radius + 0.3f)
					{
						continue;
					}
					Vector2Int spot = texel + new Vector2Int(dx, dy);
					// a weaker value never lowers a stronger one.
					if (sheet.Get(mark, spot.x, spot.y) < value)
					{
						sheet.Set(mark, spot.x, spot.y, value);
					}
					// the second channel is written on every texel of the disc, even where the
					// first was not raised.
					if (secondSet)
					{
						sheet.Set(second, spot.x, spot.y, secondValue);
					}
				}
			}
		}

		/// <summary>the marks of one sprite: its Marks component's sheet, or a loose one.</summary>
		private static bool Sheet(SpriteRenderer look, out Marks marks, out MarkSheet sheet)
		{
			marks = Marks.On(look);
			sheet = marks != null ? marks.For(look) : Marks.Loose(look);
			// false leaves this surface unmarked, and the others still take the mark.
			return sheet != null;
		}

		/// <summary>
		/// fills Hits with the surfaces drawn at the point: the bare sprite, and each
		/// worn piece over the hurtbox, sorted for the side. from outside a hard piece
		/// keeps itself and what lies before it; from inside a plate drops itself and
		/// what lies beyond it. returns how many surfaces there are.
		/// </summary>
		private static int Gather(SpriteRenderer surface, Vector2 world, From from)
		{
			// cleared first, so an early return leaves Hits empty rather than holding the last
			// call's surfaces.
			Hits.Clear();
			if (!Takes(surface))
			{
				return 0;
			}
			Hurtbox part = surface.GetComponent<Hurtbox>();
			if (part == null || from == From.Skin)
			{
				if (Drawn(surface, world, out Vector2Int plain))
				{
					Hits.Add((surface, plain, 0, null));
				}
				return Hits.Count;
			}
			if (Drawn(surface, world, out Vector2Int bare))
			{
				// -1 keeps the bare skin beneath every worn piece in either sort.
				Hits.Add((surface, bare, -1, null));
			}
			Wearing wearing = WornOn(part);
			for (int i = 0; i < wearing.pieces.Count; i++)
			{
				SpriteRenderer piece = wearing.pieces[i];
				if (piece != null && piece.enabled && piece.gameObject.activeInHierarchy && Takes(piece) && Drawn(piece, world, out Vector2Int texel))
				{
					// armour is filled index for index with pieces, so the same i names the same
					// piece.
					ArmorPiece armour = wearing.armour[i];
					Hits.Add((piece, texel, Depth(armour), armour));
				}
			}
			if (Hits.Count == 0)
			{
				return 0;
			}
			Hits.Sort(from == From.Inside ? Inward : Outward);
			for (int i = 0; i < Hits.Count; i++)
			{
				ArmorPiece armour = Hits[i].Item4;
				if (armour == null || !armour.Hard)
				{
					continue;
				}
				// e.g. outward order coat, hard mail, shirt, skin: the coat and the mail are
				// marked, the rest are not.
				if (from == From.Outside)
				{
					Hits.RemoveRange(i + 1, Hits.Count - i - 1);
					break;
				}
				// from inside, a hard piece that is not plate lets the mark through to what lies
				// beyond.
				if (armour.material == ArmorPiece.Kind.Plate)
				{
					Hits.RemoveRange(i, Hits.Count - i);
					break;
				}
			}
			return Hits.Count;
		}

		/// <summary>
		/// a piece without armour data, or on the bare layer, counts as outermost
		/// (1000); the rest take their outfit order.
		/// </summary>
		private static int Depth(ArmorPiece piece)
		{
			return piece == null || piece.layer == ArmorLayer.None ? 1000 : Outfit.Order(piece.layer);
		}

		/// <summary>
		/// is the point inside the sprite's bounds and on a solid texel of its texture,
		/// and which texel it is.
		/// </summary>
		private static bool Drawn(SpriteRenderer look, Vector2 world, out Vector2Int texel)
		{
			texel = default;
			// the bounds test rejects cheaply before any texel lookup.
			Bounds frame = look.bounds;
			if (world.x < frame.min.x || world.x > frame.max.x
				|| world.y < frame.min.y || world.y > frame.max.y)
			{
				return false;
			}
			return Marks.Texel(look, world, out texel)
				&& SheetLayout.Solid(SheetLayout.Alpha(look.sprite.texture), texel);
		}

		/// <summary>
		/// the pieces worn over this hurtbox, refreshed at most once a second; a fallen
		/// or ownerless body is looked up once and then kept.
		/// </summary>
		private static Wearing WornOn(Hurtbox part)
		{
			SpriteRenderer look = part.Renderer;
			if (!Worn.TryGetValue(look, out Wearing wearing))
			{
				// the sweep runs only when a new body is added while more than 256 are kept.
				if (Worn.Count > 256)
				{
					Sweep();
				}
				wearing = new Wearing();
				Worn[look] = wearing;
			}
			bool walking = part.Owner != null && !part.Fallen;
			// a body that is not walking and was filled once keeps those lists from then on.
			if (Time.time < wearing.until || (!walking && wearing.until > 0f))
			{
				return wearing;
			}
			// set before gathering, so an empty result is also kept for a second.
			wearing.until = Time.time + 1f;
			if (walking)
			{
				BloodCanvas.WornOnShared(look, Scratch);
				wearing.pieces.Clear();
				wearing.pieces.AddRange(Scratch);
				return Armour(wearing);
			}
			// a corpse: its own hierarchy says which renderers are worn over this hurtbox.
			Component body = look.transform.root;
			// the true flag includes inactive children, so hidden worn pieces are still found.
			body.GetComponentsInChildren(true, Parts);
			body.GetComponentsInChildren(true, Found);
			wearing.pieces.Clear();
			foreach (SpriteRenderer piece in Found)
			{
				if (BloodCanvas.WearerOf(piece, Parts) == part)
				{
					wearing.pieces.Add(piece);
				}
			}
			return Armour(wearing);
		}

		/// <summary>the ArmorPiece of each worn piece, null where there is none.</summary>
		private static Wearing Armour(Wearing wearing)
		{
			wearing.armour.Clear();
			foreach (SpriteRenderer piece in wearing.pieces)
			{
				// null is added rather than skipped, so armour stays aligned with pieces.
				wearing.armour.Add(piece != null ? piece.GetComponent<ArmorPiece>() : null);
			}
			return wearing;
		}

		/// <summary>drops the looks that have been destroyed.</summary>
		private static void Sweep()
		{
			Gone.Clear();
			// a destroyed renderer compares equal to null yet still works as a key. The keys are
			// collected first because a dictionary can't be changed while it is enumerated.
			foreach (SpriteRenderer look in Worn.Keys)
			{
				if (look == null)
				{
					Gone.Add(look);
				}
			}
			foreach (SpriteRenderer look in Gone)
			{
				Worn.Remove(look);
			}
		}
	}
}
