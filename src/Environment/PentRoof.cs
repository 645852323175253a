using System;
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
	public static partial class PentRoof
	{
		/// <summary>
		/// One art pixel is 1/32 of a world unit; every world-to-pixel conversion divides by this,
		/// so changing it rescales all drawings and cache keys.
		/// </summary>
		const float Pixel = 0.03125f;

		/// <summary>
		/// Besides its own use, this also serves as the darkest shade factor for braces, deck beams
		/// and girders, so changing it recolours them.
		/// </summary>
		public const float SlitFrom = 0.6f;
		public const float SlitTo = 1.45f;

		#region What stays dry

		/// <summary>
		/// Fades each shelter's cover down while the local player stands under it, within its height band and past
		/// its front line, and back up again once they leave. Held shelters are left alone.
		/// </summary>
		public static void Sheltering(List<Shelter> shelters)
		{
			Player.PlayerMovement inside = Player.PlayerMovement.Local;
			// With no local player the position is unused, because the target below is then always
			// 1.
			Vector2 at = inside != null ? new Vector2(inside.transform.position.x, inside.GroundY) : Vector2.zero;
			foreach (Shelter shelter in shelters)
			{
				if (shelter.held) continue;
				// The cover fades to 0.3 only inside the band [standsFrom, standsTo), above
				// frontOf and within the outline. Otherwise it heads back to fully shown.
				float target = inside != null && inside.standingHeight >= shelter.standsFrom && inside.standingHeight < shelter.standsTo
					&& at.y > shelter.frontOf && shelter.Inside(at)
						? 0.3f : 1f;
				// Once settled, the renderer is no longer touched each frame.
				if (!Mathf.Approximately(shelter.open, target))
				{
					// Moves 3 units per second, so a fade from 1 to 0.3 takes about 0.23 s.
					shelter.open = Mathf.MoveTowards(shelter.open, target, Time.deltaTime * 3f);
					// Re-applies the current outer fade, so the drawn alpha becomes the lower of
					// open and shown.
					shelter.Show(shelter.shown);
				}
			}
		}

		/// <summary>A cover that fades while someone stands under it.</summary>
		public sealed class Shelter
		{
			public SpriteRenderer drawn;
			public Vector2[] covers;
			public float standsFrom;
			/// <summary>
			/// By default there is no upper bound and no front line, so only the outline decides.
			/// </summary>
			public float standsTo = float.MaxValue;
			public float frontOf = float.NegativeInfinity;
			public bool held;
			public float open = 1f;
			public float shown = 1f;

			public void Show(float over)
			{
				shown = over;
				if (drawn == null) return;
				Color colour = drawn.color;
				colour.a = Mathf.Min(open, shown);
				drawn.color = colour;
				// A nearly invisible cover is switched off rather than drawn at zero alpha.
				drawn.enabled = colour.a > 0.001f;
			}

			public bool Inside(Vector2 at)
			{
				if (covers == null) return false;
				bool inside = false;
				// Even-odd ray test. j trails i, so the first pass pairs the last point with the
				// first. Horizontal edges fail the first test, so the division never sees a zero
				// height.
				for (int i = 0, j = covers.Length - 1; i < covers.Length; j = i++)
				{
					Vector2 a = covers[i], b = covers[j];
					if (a.y > at.y != b.y > at.y && at.x < (b.x - a.x) * (at.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
				}
				return inside;
			}
		}

		#endregion

		#region The picture cache

		/// <summary>A key begun with the drawing's name, the code that draws it, and the kit picture.</summary>
		static GenCache.Key Begun(string what, Texture2D kit)
		{
			GenCache.Key key = GenCache.Key.Of(what);
			key.Add(GenCache.Code(new[] { "PentRoof.cs", "BuildingArt.cs", "RoofMoss.cs" }));
			key.Add(kit);
			return key;
		}

		/// <summary>Adds a run of points to the key, with its length.</summary>
		static void Span(ref GenCache.Key key, Vector2[] points, int from, int to)
		{
			// The count is keyed before the values, so runs split differently never give the same
			// key. The range is inclusive, so this is the point count minus one.
			key.Add(to - from);
			for (int i = from; i <= to; i++) key.Add(points[i]);
		}

		static void Span(ref GenCache.Key key, float[] values, int from, int to)
		{
			key.Add(to - from);
			for (int i = from; i <= to; i++) key.Add(values[i]);
		}

		static Sprite FromCache(ulong key, string name, out Vector2 stands)
		{
			stands = default;
			// A miss returns null and leaves stands at its default, and the caller draws afresh.
			if (!GenCache.ReadPicture(GenCache.Get(key), out Color32[] image, out int w, out int h,
					out Vector2 pivot, out Vector2 ownStands, out Color32[] bumps)) return null;
			stands = ownStands;
			return Fence.Made(image, w, h, pivot, name, bumps, true);
		}

		static Sprite Keep(ulong key, Color32[] image, int w, int h, Vector2 pivot, Vector2 stands, string name)
		{
			// Bump pixels are stored with the picture, so a cache hit does not recompute them.
			Color32[] bumps = Fence.BumpPixels(image, w, h);
			GenCache.Put(key, GenCache.Picture(image, w, h, pivot, stands, bumps));
			return Fence.Made(image, w, h, pivot, name, bumps, true);
		}

		#endregion

		#region Art / pixels / shading

		/// <summary>The roof kit of a given cover, with the eaves course that goes with it.</summary>
		public static (RectInt course, RectInt eave) Art(Building.Roofing roofing)
		{
			switch (roofing)
			{
				case Building.Roofing.Tiles: return (BuildingArt.Tiles, BuildingArt.TilesEave);
				case Building.Roofing.MossyTiles: return (BuildingArt.Olive, BuildingArt.TilesEave);
				case Building.Roofing.Shingles: return (BuildingArt.Shingle, BuildingArt.ShingleEave);
				case Building.Roofing.Thatch: return (BuildingArt.Thatch, BuildingArt.ThatchCap);
				case Building.Roofing.Bark: return (BuildingArt.Shingle, BuildingArt.ShingleEave);     // There is no bark course
				default: return (BuildingArt.Slate, BuildingArt.SlateEave);
			}
		}

		static readonly Dictionary<Texture2D, Color32[]> Read = new Dictionary<Texture2D, Color32[]>();

		static readonly Color32 Pane = new Color32(62, 54, 44, 255);
		static readonly Color32 PaneDark = new Color32(28, 23, 18, 255);

		static Color32[] Pixels(Texture2D kit)
		{
			// The kit is read again if its size no longer matches what was read before.
			if (!Read.TryGetValue(kit, out Color32[] pixels) || pixels == null || pixels.Length != kit.width * kit.height)
				Read[kit] = pixels = kit.GetPixels32();
			return pixels;
		}

		/// <summary>One pixel of a course of the kit art; the courses tile across, every other copy mirrored, and repeat down.</summary>
		public static Color32 Kit(Texture2D kit, RectInt piece, float u, float v)
		{
			Color32[] pixels = Pixels(kit);
			// NaN would give a meaningless int cast, and an empty piece has no pixel to return.
			if (float.IsNaN(u) || float.IsNaN(v) || piece.width < 1 || piece.height < 1) return default;
			int col = (int)Mathf.Repeat(Mathf.Floor(u), piece.width * 2);
			int row = (int)Mathf.Repeat(Mathf.Floor(v), piece.height);
			// The second copy is mirrored. With width 8, u = 10 gives col 10, then 15 − 10 = 5.
			if (col >= piece.width) col = piece.width * 2 - 1 - col;
			col = Mathf.Clamp(col, 0, piece.width - 1);
			row = Mathf.Clamp(row, 0, piece.height - 1);
			int at = (piece.y + row) * kit.width + piece.x + col;
			return at >= 0 && at < pixels.Length ? pixels[at] : default;
		}

		/// <summary>Colour times a shade, brighter ones clamped.</summary>
		public static Color32 Shade(Color32 colour, float by) => new Color32(
			(byte)Mathf.Min(255, colour.r * by), (byte)Mathf.Min(255, colour.g * by), (byte)Mathf.Min(255, colour.b * by), colour.a);

		/// <summary>Whether a point is inside a shape.</summary>
		static bool Inside(Vector2[] shape, Vector2 at)
		{
			bool inside = false;
			// Same even-odd test as Shelter.Inside, but a null shape is not guarded here.
			for (int i = 0, j = shape.Length - 1; i < shape.Length; j = i++)
			{
				Vector2 a = shape[i], b = shape[j];
				if (a.y > at.y != b.y > at.y && at.x < (b.x - a.x) * (at.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
			}
			return inside;
		}

		#endregion
	}
}
