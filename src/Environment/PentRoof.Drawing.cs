using System;
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
	public static partial class PentRoof
	{
		/// <summary>
		/// A roof of one slope between a high line, highUp over the ground, and a low line, lowUp over it, from point
		/// from to point to: courses of the roofing's kit running along, its eaves course along the low edge where
		/// eaves are asked for and the roof does not run on past it there, mossed by moss. covers is the ground it
		/// stands over, for the shelter under it; at is where the picture goes.
		/// </summary>
		public static Sprite Roof(Texture2D kit, Building.Roofing roofing, Vector2[] high, Vector2[] low, float[] run,
			int from, int to, float highUp, float lowUp, float lift, out Vector2 at, out Vector2[] covers, bool eaves,
			Func<float, bool> runsOn, float moss, int seed)
		{
			// The ground under it: along the high line, and back along the low one.
			covers = new Vector2[(to - from + 1) * 2];
			for (int i = from; i <= to; i++)
			{
				covers[i - from] = high[i];
				covers[covers.Length - 1 - (i - from)] = low[i];
			}

			GenCache.Key key = Begun("Pent Roof", kit);
			Span(ref key, high, from, to); Span(ref key, low, from, to); Span(ref key, run, from, to);
			key.Add((int)roofing); key.Add(highUp); key.Add(lowUp); key.Add(lift); key.Add(eaves); key.Add(moss); key.Add(seed);
			for (int i = from; i <= to; i++) key.Add(runsOn != null && runsOn(run[i]));
			Sprite cached = FromCache(key.Value, "Pent Roof", out at);
			if (cached != null) return cached;

			(RectInt course, RectInt eave) = Art(roofing);
			int[] laps = RoofMoss.Laps(Pixels(kit), kit.width, course);
			bool thatch = roofing == Building.Roofing.Thatch;
			float intent = Mathf.Max(moss, roofing == Building.Roofing.MossyTiles ? 0.4f : 0f);

			Vector2 min = Vector2.positiveInfinity, max = Vector2.negativeInfinity;
			float sortMin = float.MaxValue;
			for (int i = from; i <= to; i++)
			{
				Vector2 a = high[i] + Vector2.up * (highUp + lift), b = low[i] + Vector2.up * (lowUp + lift);
				min = Vector2.Min(min, Vector2.Min(a, b)); max = Vector2.Max(max, Vector2.Max(a, b));
				sortMin = Mathf.Min(sortMin, Mathf.Min(high[i].y, low[i].y));
			}
			const int margin = 2;
			int x0 = Mathf.FloorToInt(min.x / Pixel) - margin, y0 = Mathf.FloorToInt(min.y / Pixel) - margin;
			int w = Mathf.CeilToInt(max.x / Pixel) + margin + 1 - x0, h = Mathf.CeilToInt(max.y / Pixel) + margin + 1 - y0;
			at = new Vector2(x0 * Pixel, sortMin);
			if (w < 1 || h < 1 || w > 2048 || h > 2048) return null;
			Color32[] image = new Color32[w * h];
			float[] near = new float[image.Length];
			for (int j = 0; j < near.Length; j++) near[j] = float.MaxValue;

			for (int span = from; span < to; span++)
			{
				float lane = Mathf.Max(0.001f, run[span + 1] - run[span]);
				float depth = Mathf.Max(Vector2.Distance(high[span], low[span]), Mathf.Abs(highUp - lowUp));
				int steps = Mathf.CeilToInt(lane / Pixel * 2) + 1, across = Mathf.CeilToInt(depth / Pixel * 2) + 1;
				for (int step = 0; step <= steps; step++)
				{
					float t = step / (float)steps, along = run[span] + lane * t, u = along / Pixel;
					Vector2 top = Vector2.Lerp(high[span], high[span + 1], t), bottom = Vector2.Lerp(low[span], low[span + 1], t);
					bool edged = eaves && !(runsOn != null && runsOn(along));
					for (int c = 0; c <= across; c++)
					{
						float s = c / (float)across, v = s * depth / Pixel;
						Vector2 ground = Vector2.Lerp(top, bottom, s);
						Vector2 screen = ground + Vector2.up * (Mathf.Lerp(highUp, lowUp, s) + lift);
						// The last rows down to the low edge are its eaves course.
						float fromEdge = (1f - s) * depth / Pixel;
						Color32 m = edged && fromEdge < eave.height
							? Kit(kit, eave, u, eave.height - 1 - fromEdge)
							: Kit(kit, course, u, v);
						if (m.a == 0) continue;
						if (intent > 0f)
						{
							float wet = RoofMoss.Wet(intent, s, 0f, u, v, seed);
							m = RoofMoss.Grow(m, laps, course.height, thatch, u, v, Mathf.Min(wet * 1.3f, 1.5f), s, seed);
						}
						// The slope is lit a little more toward its low edge, where the sky falls on it.
						m = Shade(m, Mathf.Lerp(0.9f, 1.05f, s));
						int x = Mathf.FloorToInt(screen.x / Pixel) - x0, y = Mathf.FloorToInt(screen.y / Pixel) - y0;
						if (x < 0 || y < 0 || x >= w || y >= h) continue;
						int k = y * w + x;
						// A lower ground y counts as nearer, as in Deck.
						if (ground.y >= near[k]) continue;
						near[k] = ground.y; image[k] = m;
					}
				}
			}
			return Keep(key.Value, image, w, h, new Vector2(0f, (at.y / Pixel - y0) / h), at, "Pent Roof");
		}

		/// <summary>
		/// The planked face of a roof wall along a line from point from to point to: from baseUp up to its top at
		/// each point (at least wallTop over baseUp), with a doorway at doorAt (none for NaN), arrow loops at slits,
		/// little windows at panes, and nothing where it falls within one of the shapes through. at is where the
		/// picture goes, at the foot of its front.
		/// </summary>
		public static Sprite Face(Texture2D kit, Vector2[] line, float[] along, int from, int to, float baseUp,
			float[] tops, float doorAt, float wallTop, out Vector2 at, List<float> slits, List<float> panes,
			List<Vector2[]> through)
		{
			GenCache.Key key = Begun("Pent Roof Face", kit);
			Span(ref key, line, from, to); Span(ref key, along, from, to); Span(ref key, tops, from, to);
			key.Add(baseUp); key.Add(doorAt); key.Add(wallTop);
			if (slits != null) key.Add(slits);
			key.Add(-1);
			if (panes != null) key.Add(panes);
			key.Add(-1);
			if (through != null) foreach (Vector2[] shape in through) key.Add(shape);
			Sprite cached = FromCache(key.Value, "Roof Wall Planks", out at);
			if (cached != null) return cached;

			Vector2 min = Vector2.positiveInfinity, max = Vector2.negativeInfinity;
			float sortMin = float.MaxValue;
			for (int i = from; i <= to; i++)
			{
				float top = Mathf.Max(tops[i], baseUp + wallTop);
				min = Vector2.Min(min, line[i] + Vector2.up * baseUp); max = Vector2.Max(max, line[i] + Vector2.up * top);
				sortMin = Mathf.Min(sortMin, line[i].y);
			}
			const int margin = 2;
			int x0 = Mathf.FloorToInt(min.x / Pixel) - margin, y0 = Mathf.FloorToInt(min.y / Pixel) - margin;
			int w = Mathf.CeilToInt(max.x / Pixel) + margin + 1 - x0, h = Mathf.CeilToInt(max.y / Pixel) + margin + 1 - y0;
			at = new Vector2(x0 * Pixel, sortMin);
			if (w < 1 || h < 1 || w > 2048 || h > 2048) return null;
			Color32[] image = new Color32[w * h];
			float[] near = new float[image.Length];
			for (int j = 0; j < near.Length; j++) near[j] = float.MaxValue;

			bool Near(List<float> marks, float d, float half)
			{
				if (marks == null) return false;
				foreach (float m in marks) if (Mathf.Abs(m - d) <= half) return true;
				return false;
			}
			bool Through(Vector2 ground)
			{
				if (through == null) return false;
				foreach (Vector2[] shape in through) if (shape != null && shape.Length > 2 && Inside(shape, ground)) return true;
				return false;
			}

			for (int span = from; span < to; span++)
			{
				float lane = Mathf.Max(0.001f, along[span + 1] - along[span]);
				int steps = Mathf.CeilToInt(lane / Pixel * 2) + 1;
				for (int step = 0; step <= steps; step++)
				{
					float t = step / (float)steps, d = along[span] + lane * t, u = d / Pixel;
					Vector2 foot = Vector2.Lerp(line[span], line[span + 1], t);
					if (Through(foot)) continue;
					float top = Mathf.Max(Mathf.Lerp(tops[span], tops[span + 1], t), baseUp + wallTop);
					int rows = Mathf.CeilToInt((top - baseUp) / Pixel);
					bool door = !float.IsNaN(doorAt) && Mathf.Abs(d - doorAt) <= 0.375f;
					bool slit = Near(slits, d, Pixel);
					bool pane = Near(panes, d, Pixel * 4);
					for (int r = 0; r <= rows; r++)
					{
						float up = r * Pixel;
						// The doorway is open from the floor to 1.55 over it.
						if (door && up < 1.55f) continue;
						Color32 m;
						if (slit && up >= SlitFrom && up <= SlitTo) m = PaneDark;
						else if (pane && up >= 0.9f && up <= 1.2f) m = Mathf.Abs(up - 1.05f) < Pixel ? Pane : PaneDark;
						else if (r < 3 || r > rows - 3) m = Shade(Kit(kit, BuildingArt.Beam, u, r < 3 ? r + 1 : rows - r + 1), r < 3 ? 0.8f : 1f);
						else m = Kit(kit, BuildingArt.Planks, u, r);
						if (m.a == 0) continue;
						Vector2 screen = foot + Vector2.up * (baseUp + up);
						int x = Mathf.FloorToInt(screen.x / Pixel) - x0, y = Mathf.FloorToInt(screen.y / Pixel) - y0;
						if (x < 0 || y < 0 || x >= w || y >= h) continue;
						int k = y * w + x;
						if (foot.y >= near[k]) continue;
						near[k] = foot.y; image[k] = m;
					}
				}
			}
			return Keep(key.Value, image, w, h, new Vector2(0f, (at.y / Pixel - y0) / h), at, "Roof Wall Planks");
		}
	}
}
