/*
 * Draws the wooden parts of a pent roof (braces, deck, railing and posts) into pixel images, and
 * places finished pieces in the scene as sprites. Braces, Deck and Railing share one pattern:
 * build a cache key from every input, return the cached picture if one exists, otherwise size an
 * image from the world bounds at 32 pixels per unit, plot the kit's courses into it, and store it
 * through Keep. Their returned stands value is the world point the sprite's pivot maps to, so
 * passing it to Placed lines the picture up with the world. Post is drawn directly without the
 * cache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
	public static partial class PentRoof
	{
		/// <summary>
		/// The braces under the far end: at each given distance along the face, an upright out to the reach and a
		/// strut below it, drawn as one picture.
		/// </summary>
		public static Sprite Braces(Texture2D kit, Vector2[] face, Vector2[] outward, float[] run, List<float> at,
			float floorUp, float reach, float drop, float sortAt, out Vector2 stands)
		{
			// Every argument that changes the drawing goes into the key, so any change in geometry
			// or kit yields a different cached picture.
			GenCache.Key key = Begun("Hoarding Braces", kit);
			key.Add(face); key.Add(outward); key.Add(run); key.Add(at);
			key.Add(floorUp); key.Add(reach); key.Add(drop); key.Add(sortAt);
			Sprite cached = FromCache(key.Value, "Hoarding Braces", out stands);
			if (cached != null) return cached;

			List<(Vector2 from, float up, Vector2 to, float over, float sort)> sticks = new List<(Vector2, float, Vector2, float, float)>();
			Vector2 min = Vector2.positiveInfinity, max = Vector2.negativeInfinity;
			float sortMin = float.MaxValue;
			foreach (float along in at)
			{
				int span = 0;
				while (span + 2 < run.Length && run[span + 1] < along) span++;
				float t = Mathf.InverseLerp(run[span], run[span + 1], along);
				Vector2 foot = Vector2.Lerp(face[span], face[span + 1], t);
				Vector2 outwards = Vector2.Lerp(outward[span], outward[span + 1], t).normalized;
				Vector2 head = foot + outwards * reach;
				// Two sticks per brace: an arm from foot to head 2 pixels below the floor, and a
				// strut rising from the drop below the foot to 2 pixels short of the head and 4
				// pixels below the floor.
				sticks.Add((foot, floorUp - PentRoof.Pixel * 2, head, floorUp - PentRoof.Pixel * 2, Mathf.Min(foot.y, head.y)));
				sticks.Add((foot, floorUp - drop, head - outwards * PentRoof.Pixel * 2, floorUp - PentRoof.Pixel * 4, Mathf.Min(foot.y, head.y)));
				// Only the strut's low end and the arm's high end widen the bounds; the margin
				// covers the rod thickness below them.
				foreach (Vector2 point in new[] { foot + Vector2.up * (floorUp - drop), head + Vector2.up * floorUp })
				{
					min = Vector2.Min(min, point); max = Vector2.Max(max, point);
				}
				sortMin = Mathf.Min(sortMin, Mathf.Min(foot.y, head.y));
			}
			if (sticks.Count == 0) return null;

			const int margin = 4;
			int x0 = Mathf.FloorToInt(min.x / PentRoof.Pixel) - margin, y0 = Mathf.FloorToInt(min.y / PentRoof.Pixel) - margin;
			int w = Mathf.CeilToInt(max.x / PentRoof.Pixel) + margin + 1 - x0, h = Mathf.CeilToInt(max.y / PentRoof.Pixel) + margin + 1 - y0;
			// An empty or oversized image gives no sprite, capping memory at 2048 pixels on a
			// side.
			if (w < 1 || h < 1 || w > 2048 || h > 2048) return null;
			Color32[] image = new Color32[w * h];

			// Each stick is three pixels thick, lit on top and darkest underneath.
			foreach ((Vector2 from, float up, Vector2 to, float over, float sort) in sticks)
			{
				Vector2 foot = (from + Vector2.up * up) / PentRoof.Pixel, head = (to + Vector2.up * over) / PentRoof.Pixel;
				// Sampling twice per pixel of length keeps diagonal sticks free of gaps; later
				// sticks simply overwrite earlier ones.
				int steps = Mathf.CeilToInt(Vector2.Distance(foot, head) * 2) + 1;
				for (int step = 0; step <= steps; step++)
				{
					Vector2 plot = Vector2.Lerp(foot, head, step / (float)steps);
					for (int rod = 0; rod < 3; rod++)
					{
						int x = Mathf.FloorToInt(plot.x) - x0, y = Mathf.FloorToInt(plot.y) - y0 - rod;
						if (x < 0 || y < 0 || x >= w || y >= h) continue;
						// The rods take rows 3, 2 and 1 of the beam art, running along x, so the
						// grain follows the screen rather than the stick.
						Color32 m = Kit(kit, BuildingArt.Beam, plot.x, 3 - rod);
						image[y * w + x] = Shade(m, rod == 2 ? PentRoof.SlitFrom : rod == 0 ? 1.1f : 0.85f);
					}
				}
			}
			stands = new Vector2(x0 * PentRoof.Pixel, sortAt);
			// The pivot sits at the left edge and at sortAt's height in the image; for example
			// sortAt 1.0 is 32 pixels, and with y0 = 20 and h = 40 the pivot y is 12 / 40 = 0.3.
			return Keep(key.Value, image, w, h, new Vector2(0f, (stands.y / PentRoof.Pixel - y0) / h), stands, "Hoarding Braces");
		}

		/// <summary>
		/// The deck between an outer edge <paramref name="a"/> and an inner edge <paramref name="b"/>, raised by
		/// <paramref name="up"/>: planks along the run, with a beam under the lower edge.
		/// </summary>
		public static Sprite Deck(Texture2D kit, Vector2[] a, Vector2[] b, float[] run, int from, int to, float up, out Vector2 stands)
		{
			GenCache.Key key = Begun("Pent Roof Deck", kit);
			Span(ref key, a, from, to); Span(ref key, b, from, to); Span(ref key, run, from, to);
			key.Add(up);
			Sprite cached = FromCache(key.Value, "Deck", out stands);
			if (cached != null) return cached;

			Vector2 min = Vector2.positiveInfinity, max = Vector2.negativeInfinity;
			float sortMax = float.MinValue;
			for (int j = from; j <= to; j++)
			{
				min = Vector2.Min(min, Vector2.Min(a[j], b[j])); max = Vector2.Max(max, Vector2.Max(a[j], b[j]));
				sortMax = Mathf.Max(sortMax, Mathf.Max(a[j].y, b[j].y));
			}
			// Room for the three beam rows drawn up to 4 pixels under the raised deck.
			min.y += up - PentRoof.Pixel * 4; max.y += up;     // The girders under it
			const int margin = 2;
			int x0 = Mathf.FloorToInt(min.x / PentRoof.Pixel) - margin, y0 = Mathf.FloorToInt(min.y / PentRoof.Pixel) - margin;
			int w = Mathf.CeilToInt(max.x / PentRoof.Pixel) + margin + 1 - x0, h = Mathf.CeilToInt(max.y / PentRoof.Pixel) + margin + 1 - y0;
			if (w < 1 || h < 1 || w > 2048 || h > 2048) return null;
			Color32[] image = new Color32[w * h];
			float[] near = new float[image.Length];

			// Plots one world point with a depth test on its ground height: a lower ground y
			// counts as nearer, and ties keep the first colour written. Transparent kit pixels
			// never write.
			void Put(Vector2 screen, float ground, Color32 colour)
			{
				int x = Mathf.FloorToInt(screen.x / PentRoof.Pixel) - x0, y = Mathf.FloorToInt(screen.y / PentRoof.Pixel) - y0;
				if (x < 0 || y < 0 || x >= w || y >= h || colour.a == 0) return;
				int at = y * w + x;
				if (ground >= near[at]) return;
				near[at] = ground; image[at] = colour;
			}
			for (int j = 0; j < near.Length; j++) near[j] = float.MaxValue;

			for (int span = from; span < to; span++)
			{
				// Guards against a zero-length span, which would make the step count and kit
				// coordinates meaningless.
				float lane = Mathf.Max(0.001f, run[span + 1] - run[span]);
				float width = Vector2.Distance(a[span], b[span]);
				int steps = Mathf.CeilToInt(lane / PentRoof.Pixel * 2) + 1, across = Mathf.CeilToInt(width / PentRoof.Pixel * 2) + 1;
				// True when edge a lies lower on screen than edge b on average; the beam then
				// hangs under a.
				bool outerSide = a[span].y + a[span + 1].y < b[span].y + b[span + 1].y;
				for (int step = 0; step <= steps; step++)
				{
					// The distance along the run in pixels is the kit's u, so plank texture stays
					// continuous from one span to the next.
					float t = step / (float)steps, across2 = (run[span] + lane * t) / PentRoof.Pixel;
					Vector2 outer = Vector2.Lerp(a[span], a[span + 1], t), inner = Vector2.Lerp(b[span], b[span + 1], t);
					for (int c = 0; c <= across; c++)
					{
						float u = c / (float)across;
						Vector2 plot = Vector2.Lerp(outer, inner, u);
						Color32 m = Kit(kit, BuildingArt.FloorPlanks, across2, u * width / PentRoof.Pixel);
						// The plank along the lower edge is lit a little brighter.
						if ((u < 0.04f && !outerSide) || (u > 0.96f && outerSide)) m = Shade(m, 1.12f);
						Put(plot + Vector2.up * up, plot.y, m);
					}
					// The beam under the lower edge.
					Vector2 girder = outerSide ? outer : inner;
					// The beam's ground is nudged just below the edge's own so it wins the depth
					// test over planks plotted at the same point.
					for (int l = 1; l <= 3; l++)
						Put(girder + Vector2.up * (up - l * PentRoof.Pixel), girder.y - 0.005f, Shade(Kit(kit, BuildingArt.Beam, across2, l), l == 1 ? 0.8f : PentRoof.SlitFrom));
				}
			}
			// Sorting at the highest ground point of the deck places it behind anything standing
			// on it.
			stands = new Vector2(x0 * PentRoof.Pixel, sortMax);
			return Keep(key.Value, image, w, h, new Vector2(0f, (stands.y / PentRoof.Pixel - y0) / h), stands, "Deck");
		}

		/// <summary>
		/// The deck's railing along a run: posts at both ends and at regular spacing, a middle rail and a top rail.
		/// </summary>
		public static Sprite Railing(Texture2D kit, Vector2[] ground, float[] run, int from, int to, float baseUp, out Vector2 stands)
		{
			GenCache.Key key = Begun("Railing", kit);
			Span(ref key, ground, from, to); Span(ref key, run, from, to);
			key.Add(baseUp);
			Sprite cached = FromCache(key.Value, "Railing", out stands);
			if (cached != null) return cached;

			Vector2 min = Vector2.positiveInfinity, max = Vector2.negativeInfinity;
			float groundMin = float.MaxValue;
			for (int i = from; i <= to; i++)
			{
				min = Vector2.Min(min, ground[i] + Vector2.up * baseUp);
				// The railing stands 22 pixels tall above baseUp.
				max = Vector2.Max(max, ground[i] + Vector2.up * (baseUp + PentRoof.Pixel * 22));
				groundMin = Mathf.Min(groundMin, ground[i].y);
			}
			const int margin = 2;
			int x0 = Mathf.FloorToInt(min.x / PentRoof.Pixel) - margin, y0 = Mathf.FloorToInt(min.y / PentRoof.Pixel) - margin;
			int w = Mathf.CeilToInt(max.x / PentRoof.Pixel) + margin + 1 - x0, h = Mathf.CeilToInt(max.y / PentRoof.Pixel) + margin + 1 - y0;
			if (w < 1 || h < 1 || w > 2048 || h > 2048) return null;
			Color32[] image = new Color32[w * h];
			float[] near = new float[image.Length];
			for (int j = 0; j < near.Length; j++) near[j] = float.MaxValue;

			for (int span = from; span < to; span++)
			{
				float width = Mathf.Max(0.001f, run[span + 1] - run[span]);
				int steps = Mathf.CeilToInt(width / PentRoof.Pixel * 2) + 1;
				for (int step = 0; step <= steps; step++)
				{
					float t = step / (float)steps, at = run[span] + width * t, across = at / PentRoof.Pixel;
					Vector2 foot = Vector2.Lerp(ground[span], ground[span + 1], t);
					float posted = (at - run[from]) / PentRoof.Pixel, toEnd = (run[to] - at) / PentRoof.Pixel;
					// A post is 2 pixels wide, recurring every 22 pixels of run distance, plus one
					// within 2 pixels of each end of the drawn range.
					bool post = Mathf.Repeat(across, 22) < 2 || posted < 2 || toEnd < 2;
					for (int v = 0; v <= 22; v++)
					{
						// Rows 20 to 22 form the top rail and rows 10 to 11 the middle rail; other
						// rows draw only where a post stands.
						bool top = v >= 20, rule = v >= 10 && v <= 11;
						if (!post && !top && !rule) continue;
						Color32 m = post ? Shade(Kit(kit, BuildingArt.Post, Mathf.Repeat(across, 22) * 3, v), 0.85f)
							: Shade(Kit(kit, BuildingArt.Beam, across, v), v == 22 || v == 11 ? 1.15f : 0.75f);
						Vector2 screen = foot + Vector2.up * (baseUp + v * PentRoof.Pixel);
						int x = Mathf.FloorToInt(screen.x / PentRoof.Pixel) - x0, y = Mathf.FloorToInt(screen.y / PentRoof.Pixel) - y0;
						if (x < 0 || y < 0 || x >= w || y >= h || m.a == 0) continue;
						if (foot.y >= near[y * w + x]) continue;
						near[y * w + x] = foot.y; image[y * w + x] = m;
					}
				}
			}
			// Unlike the deck, the railing sorts at its lowest ground point.
			stands = new Vector2(x0 * PentRoof.Pixel, groundMin);
			return Keep(key.Value, image, w, h, new Vector2(0f, (stands.y / PentRoof.Pixel - y0) / h), stands, "Railing");
		}

		/// <summary>
		/// One post of the given height, its foot raised by <paramref name="raised"/> above its pivot.
		/// </summary>
		public static Sprite Post(Texture2D kit, float tall, float raised)
		{
			RectInt column = BuildingArt.Post;
			// At least 4 rows tall; for example tall 2.0 gives 64 rows.
			int visible = Mathf.Max(4, Mathf.RoundToInt(tall / PentRoof.Pixel)), cols = column.width;
			Color32[] image = new Color32[cols * visible];
			for (int row = 0; row < visible; row++)
				for (int col = 0; col < cols; col++) image[row * cols + col] = Kit(kit, column, col, row);
			// A negative pivot y puts the post's foot above its pivot; raised 0.25 is 8 pixels, so
			// with 64 rows the pivot y is -0.125.
			return Fence.Made(image, cols, visible, new Vector2(0.5f, -raised / PentRoof.Pixel / visible), "Pent Roof Post", null, true);
		}

		/// <summary>Puts a piece in the world as a sprite of its own, sorting by its pivot.</summary>
		public static SpriteRenderer Placed(Sprite sprite, string name, Vector2 at, Transform under, List<GameObject> pieces, List<UnityEngine.Object> made)
		{
			// The texture, bump map and sprite are collected in made for whoever owns this roof to
			// release.
			made.Add(sprite.texture); made.Add(Fence.BumpsOf(sprite)); made.Add(sprite);
			// DontSave keeps the generated object out of saved scenes.
			GameObject piece = new GameObject(name) { hideFlags = HideFlags.DontSave };
			piece.transform.SetParent(under, false);
			piece.transform.position = new Vector3(at.x, at.y, 0);
			piece.transform.rotation = Quaternion.identity;
			Vector3 s = under.lossyScale;
			// Dividing by the parent's world scale keeps the sprite at one pixel per kit pixel
			// whatever the parent's size; the absolute value and the 0.0001 floor avoid division
			// by zero, so a mirrored parent still mirrors it.
			piece.transform.localScale = new Vector3(1f / Mathf.Max(0.0001f, Mathf.Abs(s.x)), 1f / Mathf.Max(0.0001f, Mathf.Abs(s.y)), 1f);
			pieces.Add(piece);
			SpriteRenderer renderer = piece.AddComponent<SpriteRenderer>();
			renderer.sprite = sprite;
			renderer.sortingLayerName = "Default";
			// Sorting by pivot makes the stands point chosen by the drawing methods decide draw
			// order.
			renderer.spriteSortPoint = SpriteSortPoint.Pivot;
			return renderer;
		}
	}
}
