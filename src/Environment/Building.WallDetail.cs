/*
 * Colours single wall pixels and samples building footprints. Detailed runs a wall pixel through a
 * fixed order of features and returns the first that claims it, otherwise the base colour,
 * possibly stained: machicolations, string courses, quoins, arrow slits, spouts, putlog holes,
 * then streaks. The other colour helpers add surface finishes (render coat, grime, moss, lichen,
 * hay), timber framing, galleries, open posts, ruin drops, and rim, inner and shaft faces. Helpers
 * such as Quoined and OnPosts return default(Color32), with alpha 0, to mean "nothing here", so
 * the caller falls through. Footing turns the HeightVolume outline into a sampled ring with sink
 * depths and an optional skyline, and SolidAt tests points against passages and holes.
 */
using System.Collections.Generic;
using UnityEngine;
using WorldLight;
namespace Environment {
	public partial class Building : MonoBehaviour {
		/// <summary>
		/// Finds the slit column nearest u and the middle row of the band holding v; centre and
		/// middle are zeroed first so every early return leaves them defined.
		/// </summary>
		private bool SlitNear(Shell shell, float u, int v, int high, bool corbelled, out float centre, out int middle) {
			centre = 0f;
			middle = 0;
			if (!arrowSlits || walkedOn || !interior) {
				return false;
			}
			int bottom = _raise;
			int top = Topped(shell, corbelled) ? high - 16 : high - 6;
			int band = 0;
			// Bottom becomes the last course at or below v, and top sits 3 rows under the first
			// course above it. Because the loop breaks at that first higher course, _courses must
			// be in ascending order.
			foreach (int course in _courses) {
				if (course <= v) {
					bottom = course;
					band++;
				} else {
					top = Mathf.Min(top, course - 3);
					break;
				}
			}
			// Bands shorter than PoleTall get no slit.
			if (top - bottom < PoleTall) {
				return false;
			}
			middle = (bottom + top) / 2;
			float spacing = 44f;
			// Slit columns are 44 apart and shift by 22 on odd bands. At u = 50, band 0 has offset
			// 11 and gives centre 55, while band 1 has offset 33 and gives centre 33.
			float offset = (band & 1) * 22f + 11f;
			centre = Mathf.Round((u - offset) / spacing) * spacing + offset;
			// Slits within 16 units of a corner are dropped.
			return FromCorner(shell, centre) > 16f;
		}
		private Color32 Quoined(Shell shell, Color32 colour, Color32 stone, float u, int v, int high, int from, float corner, bool before, int which) {
			// QuoinEnd gives this row's block depth and block index (negative when there is none),
			// the row within the block, and the row count.
			float depth = QuoinEnd(v, from, which, before, out int block, out int row, out int rows);
			if (block >= 0 && corner < depth) {
				// An unrendered wall keeps its own colour. Otherwise stone is used, grimed when
				// grime is set.
				Color32 face = render <= 0.001f ? colour : grime > 0.001f ? Grimed(stone, u, v, high) : stone;
				if (row == 0) {
					return Mix(face, Bed, 0.7f);
				}
				// Each block gets its own tone of 1 + (roll − 0.5)·0.16, so a roll of 0.75 gives
				// 1.04.
				float tone = 1f + (Roll(which, block, 141) - 0.5f) * 0.16f;
				Color32 ashlar = Shade(Roll(which, block, 143) < 0.5f ? Ashlar : AshlarGrey, tone);
				if (grime > 0.001f) {
					ashlar = Grimed(ashlar, u, v, high);
				}
				int column = Mathf.FloorToInt(u);
				// Some blocks carry one chipped row, placed 2 + floor(roll·(rows − 4)) rows in and
				// kept off both block ends, with some columns skipped. Scattered single chips come
				// from the second roll below.
				bool chipRow = Roll(which, block, 145) < 0.3f && row == 2 + Mathf.FloorToInt(Roll(which, block, 147) * (rows - 4)) && corner > 2f && corner < depth - 3f && Roll(column, block, 149) < 0.8f;
				if (chipRow || Roll(column, v, 151) < 0.04f) {
					ashlar = Shade(ashlar, 0.74f);
				}
				// The shading order matters: the inner end of the block is darkest, then the last
				// row, row 1 and the outer unit column get their own shading.
				if (corner >= depth - 1f) {
					return Shade(ashlar, 0.68f);
				}
				if (row == rows - 1) {
					return Shade(ashlar, 1.15f);
				}
				if (row == 1) {
					return Shade(ashlar, 0.82f);
				}
				return corner < 1f ? Shade(ashlar, 1.07f) : ashlar;
			}
			float depthAbove = QuoinEnd(v + 1, from, which, before, out int blockAbove, out _, out _);
			float depthBelow = QuoinEnd(v - 1, from, which, before, out int blockBelow, out _, out _);
			bool coated = render > 0.001f && Coat(u, v - shell.v0) > 0f;
			// && binds tighter than ||. Up to one unit past a block, or under a block on the row
			// above, gets a 0.62 shadow line.
			if (block >= 0 && corner < depth + 1f || blockAbove >= 0 && corner < depthAbove) {
				return Shade(colour, 0.62f);
			}
			// Rendered wall just above a block gets a slight highlight.
			if (coated && blockBelow >= 0 && corner < depthBelow) {
				return Shade(colour, 1.08f);
			}
			return default(Color32);
		}
		private Color32 Detailed(Shell shell, Color32 colour, Color32 stone, float u, int v, int high, bool corbelled) {
			bool topped = Topped(shell, corbelled);
			// Any entry in _near suppresses slits and putlogs.
			bool crowded = _near.Count > 0;
			float corner = Quoin(shell, u, out bool before, out int which);
			if (machicolations && topped && v >= high - Inner) {
				int down = high - 1 - v;
				// Corbels repeat every 12 units. Their width steps 5, 4, 3, then 0 going down, so
				// at down = 5, x = 7 lies beside the corbel and is shaded by Lerp(0.6, 0.88, 0.2)
				// = 0.656.
				float x = Mathf.Repeat(u, 12f);
				float width = down <= 3 ? 5f : down <= 6 ? 4f : down <= 8 ? 3f : 0f;
				if (x < width) {
					// These are the rows where the corbel narrows, drawn as ledges.
					bool ledge = down == 3 && x >= 4f || down == 6 && x >= 3f || down == 8;
					return Shade(colour, ledge ? 0.62f : x < 1f ? 1.18f : x >= width - 1f ? 0.82f : 1.04f);
				}
				if (down <= 3) {
					return Mouth;
				}
				float dark = x < width + 1f ? 0.55f : Mathf.Lerp(0.6f, 0.88f, (down - 4) / 5f);
				return Shade(colour, dark);
			}
			if (stringCourses) {
				// Each course is 3 rows thick: row 0 is shadow, row 1 floor tile and row 2
				// highlight. Topped walls add one at high − 13, and a later course overwrites an
				// earlier one when they overlap.
				int row = int.MinValue;
				if (topped && v >= high - 13 && v <= high - 11) {
					row = v - (high - 13);
				}
				foreach (int course in _courses) {
					if (v >= course - 1 && v <= course + 1) {
						row = v - (course - 1);
					}
				}
				if (row != int.MinValue) {
					if (row == 2) {
						return Shade(colour, 1.3f);
					}
					if (row == 1) {
						return Shade(Tile(Take(BuildingArt.Floor), u, v, true), 1.08f);
					}
					return Shade(colour, 0.5f);
				}
			}
			int quoinFrom = _raise + Mathf.Max(19, _batterTop);
			// The v check lets the two rows just below the quoin start reach Quoined, and an alpha
			// of 0 falls through.
			if (corner < PeekNear && v >= quoinFrom - 2) {
				Color32 quoin = Quoined(shell, colour, stone, u, v, high, quoinFrom, corner, before, which);
				if (quoin.a > 0) {
					return quoin;
				}
			}
			float slitAt = 0f;
			int slitMid = 0;
			bool slit = !crowded && SlitNear(shell, u, v, high, corbelled, out slitAt, out slitMid);
			if (slit) {
				float dx = Mathf.Abs(u - slitAt);
				int dy = v - slitMid;
				// The slit is 2 units wide and 15 rows tall (dy from −7 to 7). It flares to 4 wide
				// on its two lowest rows, and is framed inside a 5 × 17 surround whose dy = 8 row
				// is lit.
				if (dx < 2.5f && dy >= -8 && dy <= 8) {
					if (dx < 1f && dy >= -7 && dy <= 7) {
						return Slit;
					}
					if (dx < 2f && dy >= -7 && dy <= -6) {
						return Slit;
					}
					return Shade(colour, dy == 8 ? 1.15f : 0.78f);
				}
			}
			// Spouts sit 17 rows under the top, one per 128-unit interval of u (see SpoutAt).
			bool spouted = spouts && walkedOn && corbelled;
			if (spouted) {
				float dx = u - SpoutAt(u);
				int dy = v - (high - 17);
				if (Mathf.Abs(dx) <= 2f && dy >= -1 && dy <= 2) {
					if (dy == 2) {
						return Shade(colour, 1.2f);
					}
					if (dy == 0 && Mathf.Abs(dx) <= 1f) {
						return Mouth;
					}
					return Shade(colour, dy == -1 ? 0.55f : 0.85f);
				}
			}
			if (putlogs && !crowded && corner > 16f && v >= _raise + 24 && v < high - 16) {
				// Putlog levels are 40 rows apart from _raise + Merlon. Odd levels shift by 28,
				// and holes repeat every PeekFar along the wall.
				int level = Mathf.FloorToInt((v - _raise - Merlon) / 40f);
				int holeV = _raise + Merlon + level * 40;
				int rise = v - holeV;
				float shift = (level & 1) * 28f;
				float holeU = Mathf.Round((u - shift) / PeekFar) * PeekFar + shift;
				float off = u - holeU;
				// A hole is skipped when a slit lies within 10 units across and 14 rows of it.
				bool clear = !arrowSlits || !SlitNear(shell, holeU, holeV, high, corbelled, out float nearU, out int nearV) || Mathf.Abs(nearU - holeU) >= 10f || Mathf.Abs(nearV - holeV) >= 14;
				if (clear && off >= -1.5f && off < 1.5f && rise >= 0 && rise < 2) {
					return new Color32((byte)PoleTall, (byte)Merlon, 22, 255);
				}
				// The row above a hole is highlighted and the unit to its right is shadowed.
				if (clear && Mathf.Abs(off) < 1.5f && rise == -1) {
					return Shade(colour, 1.15f);
				}
				if (clear && off >= 1.5f && off < 2.5f && rise >= 0 && rise < 2) {
					return Shade(colour, 0.7f);
				}
			}
			if (streaks > 0.001f) {
				// Stain is the strongest of three sources. Wander bends each streak with a noise
				// value that depends on v.
				float stain = 0f;
				float wander = (Smooth(0.5f, v / 6f, 81) - 0.5f) * 1.6f;
				if (slit && v < slitMid - 8) {
					// A slit streak runs 10 plus up to 24·roll rows and fades linearly, so halfway
					// down its strength is 0.2.
					float length = 10f + Roll(Mathf.RoundToInt(slitAt), 83) * 24f;
					float below = slitMid - 8 - v;
					if (Mathf.Abs(u + wander - slitAt) < 1.2f && below < length) {
						stain = Mathf.Max(stain, (1f - below / length) * 0.4f);
					}
				}
				if (spouted) {
					float spout = SpoutAt(u);
					float length = 30f + Roll(Mathf.RoundToInt(spout), 85) * 50f;
					float below = high - 19 - v;
					if (below > 0f && below < length && Mathf.Abs(u + wander - spout) < 1.5f + below / 40f) {
						stain = Mathf.Max(stain, (1f - below / length) * 0.5f);
					}
				}
				if (topped && walkedOn) {
					// Gap centres sit at phase + k·period. With the default period of 32 the phase
					// is 26, giving 26, 58, 90 and so on.
					float period = merlonPeriod > 1f ? merlonPeriod : 32f;
					float phase = (20f + period) * 0.5f;
					float gap = Mathf.Round((u - phase) / period) * period + phase;
					float length = LadderReach + Roll(Mathf.RoundToInt(gap), 87) * 30f;
					float below = high - 14 - v;
					if (below > 0f && below < length && Mathf.Abs(u + wander - gap) < 2.5f) {
						stain = Mathf.Max(stain, (1f - below / length) * 0.3f);
					}
				}
				if (stain > 0f) {
					// Streaks scales all three sources at once.
					colour = Mix(colour, Dirt, stain * streaks);
				}
			}
			return colour;
		}
		private static float SpoutAt(float u) {
			// Snaps u to the nearest 64 + 128k: u = 150 gives 192 and u = 100 gives 64.
			return Mathf.Round((u - 64f) / 128f) * 128f + 64f;
		}
		private Color32 Lichened(Color32 colour, int x, int gy) {
			if (topLife <= 0.001f) {
				return colour;
			}
			// The threshold is 1 − topLife·0.5, so with topLife 0.6 lichen covers pixels whose
			// mixed noise exceeds 0.7.
			if (Smooth(x / 4f, gy / 3f, 89) * 0.7f + Roll(x, gy, 91) * 0.3f > 1f - topLife * 0.5f) {
				return Mix(colour, Roll(x, gy, 93) < 0.6f ? Lichen : LichenPale, 0.55f);
			}
			return colour;
		}
		private int Tuft(int x, int gy, bool gap) {
			if (topLife <= 0.001f) {
				return 0;
			}
			// Gaps use a lower threshold and taller tufts, 1 + floor(roll·3) against roll·2
			// elsewhere. A return of 0 means no tuft.
			if (Smooth(x / 3f, gy / 2.5f, 95) * 0.6f + Roll(x, gy, 97) * 0.4f < 1f - topLife * (gap ? 0.65f : 0.3f)) {
				return 0;
			}
			return 1 + Mathf.FloorToInt(Roll(x, gy, 99) * (gap ? 3f : 2f));
		}
		private float Coat(float u, float v) {
			float cellU = Mathf.Floor(u);
			float cellV = Mathf.Floor(v);
			// The noise is sampled per whole cell, so coat edges follow the grid.
			float patch = Smooth(cellU / PeekNear, cellV / 14f, 61) * 0.6f + Smooth(cellU / 7f, cellV / 6f, 67) * 0.3f + Roll((int)cellU, (int)cellV, 69) * 0.1f;
			// Within 28 rows of the ground (counting _sunk), cover drops by up to 0.35. With
			// render 0.8 at ground level, cover is 0.45, so the patch must exceed 0.55.
			float cover = render - Mathf.Clamp01(1f - (v + _sunk) / 28f) * 0.35f;
			return patch - (1f - cover);
		}
		private Color32 Rendered(Color32 stone, float u, float v) {
			float coat = Coat(u, v);
			if (coat <= 0f) {
				// Bare stone within 0.03 of the coat edge is shadowed.
				return coat > -0.03f ? Shade(stone, 0.8f) : stone;
			}
			Color32 plaster = renderColour;
			plaster = Shade(plaster, 0.94f + Roll(Mathf.FloorToInt(u), Mathf.FloorToInt(v), 71) * 0.08f + Smooth(u / 14f, v / 10f, 73) * 0.06f);
			// A bare cell at v − 1 or to either side gives a scarred border, and a bare cell at v
			// + 1 gives a lit lip.
			if (Coat(u, v - 1f) <= 0f || Coat(u - 1f, v) <= 0f || Coat(u + 1f, v) <= 0f) {
				return Mix(plaster, Scar, 0.45f);
			}
			if (Coat(u, v + 1f) <= 0f) {
				return Shade(plaster, 1.06f);
			}
			return plaster;
		}
		private Color32 Grimed(Color32 colour, float u, int v, int high) {
			float fromTop = high - v;
			float drip = Mathf.Pow(Smooth(u / 2.5f, 0.5f, 75), 2.2f);
			// Drips reach 6 + ViewKeep·grime·noise rows from the top and fade linearly over that
			// reach.
			float reach = 6f + ViewKeep * grime * Smooth(u / 9f, 1.5f, 77);
			float amount = grime * drip * Mathf.Clamp01(1f - fromTop / reach);
			// The top 5 rows also get a uniform band, so with grime 1 the top row mixes in at
			// least 0.35·0.65 of Dirt.
			amount = Mathf.Max(amount, grime * 0.35f * Mathf.Clamp01(1f - fromTop / 5f));
			return amount > 0.01f ? Mix(colour, Dirt, amount * 0.65f) : colour;
		}
		private Color32 Mossy(Color32 colour, float u, int v, int high, float damp, Wall kind) {
			float growth = Mathf.Max(moss, _lush);
			// Heights are measured from the sunken base.
			v += _sunk;
			high += _sunk;
			// The moss line is a 0.14–0.42 fraction of the height, capped at 160, scaled by damp
			// and lushness. With noise giving 0.28, high 100, damp 0.5 and no lushness, that is
			// 0.28·100·0.9 = 25.2.
			float line = Mathf.Lerp(0.14f, 0.42f, Mathf.PerlinNoise(u * 0.03f + seed * 3.1f, 3.3f)) * Mathf.Min(high, 160) * (0.6f + damp * 0.6f) * (1f + _lush * 0.8f);
			if (v >= line) {
				return colour;
			}
			int column = Mathf.FloorToInt(u);
			// The bottom 1–4 rows of each column are muddy.
			if (v < 1f + Roll(column, 7) * 3f) {
				return Mix(colour, Mud, 0.55f);
			}
			float depth = 1f - v / line;
			// Dark walls lower the threshold, so moss grows more readily on them.
			float darkBias = Light(colour) < ViewKeep ? 0.12f : 0f;
			float threshold = 1f - growth * depth * (Stone(kind) ? 1.15f : 0.8f) * (0.6f + damp * 0.8f) - darkBias;
			if (Clump(u, v) > threshold) {
				// A clump edge toward v + 1 is lit, and one toward v − 1 is dark.
				if (Clump(u, v + 1) <= threshold) {
					return MossLit;
				}
				if (Clump(u, v - 1) <= threshold || Roll(column, v, 3) < 0.12f) {
					return MossDark;
				}
				return Roll(column, v, 4) < 0.85f ? MossMid : MossLit;
			}
			// Below the line but outside clumps, a damp tint strengthens toward the ground.
			return Mix(colour, Damp, Mathf.Pow(depth, 1.4f) * 0.36f * growth * 1.6f);
		}
		private float SinkAt(float px, float py) {
			int count = sink.Count;
			if (count == 0 || _base == null || _base.Perimeter <= 0f) {
				return 0f;
			}
			_base.Nearest(px, py, out _, out float along, out _);
			// Sink entries are spaced evenly around the _base perimeter and wrap from last to
			// first. With 4 entries at 0.6 of the perimeter, position 2.4 blends entries 2 and 3
			// by SmoothStep(0.4) = 0.352. The result never drops below 0.
			float position = along / _base.Perimeter * count;
			int first = Mathf.FloorToInt(position) % count;
			int second = (first + 1) % count;
			float blend = position - Mathf.Floor(position);
			return Mathf.Max(0f, Mathf.Lerp(sink[first], sink[second], Mathf.SmoothStep(0f, 1f, blend)));
		}
		public bool Footing(List<Vector2> ring, List<float> sunk, List<Vector2> skyline = null) {
			ring.Clear();
			sunk.Clear();
			skyline?.Clear();
			// HeightVolume is fetched once and cached. It returns false, with the cleared outputs
			// left empty, when there is no volume or fewer than 3 outline points.
			if (_volume == null) {
				_volume = GetComponent<HeightVolume>();
			}
			if (_volume == null) {
				return false;
			}
			_volume.WorldPoints(Outline);
			if (Outline.Count < 3) {
				return false;
			}
			Vector2 min = Outline[0];
			Vector2 max = Outline[0];
			foreach (Vector2 corner in Outline) {
				min = Vector2.Min(min, corner);
				max = Vector2.Max(max, corner);
			}
			if (skyline != null) {
				// Scans the bounding box on a 1/16 grid with clamped probes, so the far edge is
				// sampled. Each column keeps the highest top among inside probes, and columns with
				// none are left out.
				for (float x = min.x; x <= max.x + Pixel; x += 0.0625f) {
					float top = float.MinValue;
					float scaleY = Mathf.Abs(transform.lossyScale.y);
					float raised = _volume.Raised;
					for (float y = min.y; y <= max.y + Pixel; y += 0.0625f) {
						Vector2 probe = new Vector2(Mathf.Min(x, max.x), Mathf.Min(y, max.y));
						if (InRing(Outline, probe)) {
							Vector2 local = transform.InverseTransformPoint(probe + Vector2.up * raised);
							top = Mathf.Max(top, probe.y + _volume.TopAt(local) * scaleY);
						}
					}
					if (top > float.MinValue) {
						skyline.Add(new Vector2(x, top));
					}
				}
			}
			for (int i = 0; i < Outline.Count; i++) {
				Vector2 start = Outline[i];
				Vector2 end = Outline[(i + 1) % Outline.Count];
				// Each edge is split into steps of at most 0.125, adding its start but not its
				// end, since the next edge adds that point.
				int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(start, end) / 0.125f));
				for (int step = 0; step < steps; step++) {
					Vector2 point = Vector2.Lerp(start, end, (float)step / steps);
					ring.Add(point);
					// Sink is looked up in Pixel units to match _base.
					sunk.Add(_base != null ? SinkAt(point.x / Pixel, point.y / Pixel) : 0f);
				}
			}
			return true;
		}
		private static bool InRing(List<Vector2> ring, Vector2 at) {
			bool inside = false;
			for (int i = 0, previous = ring.Count - 1; i < ring.Count; previous = i++) {
				Vector2 here = ring[i];
				Vector2 there = ring[previous];
				// Even-odd crossing test. Horizontal edges fail the straddle check, so the
				// division never sees a zero denominator.
				if (here.y > at.y != there.y > at.y && at.x < (there.x - here.x) * (at.y - here.y) / (there.y - here.y) + here.x) {
					inside = !inside;
				}
			}
			return inside;
		}
		private float Deepest() {
			// Starts at 0, so an empty or all-negative sink gives 0.
			float deepest = 0f;
			foreach (float depth in sink) {
				deepest = Mathf.Max(deepest, depth);
			}
			return deepest;
		}
		public bool SolidAt(Vector2 foot, float up) {
			// Converts world units to pixel units.
			Vector2 at = foot / Pixel;
			float height = up / Pixel;
			if (Passaged && InPassage(at.x, at.y)) {
				return false;
			}
			foreach (Hole hole in _holes) {
				Vector2 offset = at - hole.at;
				// The hole box is padded by 3 on each side along the wall, 10 through it, 3 below
				// and 4 above.
				if (Mathf.Abs(Vector2.Dot(offset, hole.along)) < hole.wide * 0.5f + 3f && Mathf.Abs(Vector2.Dot(offset, hole.faces)) < 10f && height > hole.bottom - 3f && height < hole.bottom + hole.tall + 4f) {
					return false;
				}
			}
			return true;
		}
		private float Clump(float u, float v) {
			return Smooth(u / 5f, v / 4f, 5) * 0.6f + Smooth(u / 11f, v / 9f, 9) * 0.4f;
		}
		private bool Timbered(Shell shell) {
			if (timbers == Timbering.None) {
				return false;
			}
			// Wall finishes whose integer value is 3 to 6 are never timbered.
			int finish = (int)shell.wall;
			if (finish >= 3 && finish <= 6) {
				return false;
			}
			if (shell.kind == Storey.Foot || shell.kind == Storey.Hoard || shell.kind == Storey.Plinth) {
				return false;
			}
			// Storeys other than Upper are timbered only when upperFrom is about 0.
			return shell.kind == Storey.Upper || upperFrom <= 0.01f;
		}
		private Color32 Timber(Shell shell, float u, int vl, int storey, Color32 colour) {
			Cut beam = Take(BuildingArt.Beam);
			Cut post = Take(BuildingArt.Post);
			bool raisedSill = shell.wall == Wall.RoughStone && shell.kind == Storey.Lower;
			// The sill is the bottom 4 rows, or rows 19–22 on rough-stone lower storeys.
			if (raisedSill ? vl >= 19 && vl < 23 : vl < 4) {
				return Tile(beam, u, vl % 4 + 1, false);
			}
			if (vl >= storey - 4 && vl < storey) {
				return Tile(beam, u, vl - (storey - 4) + 1, false);
			}
			// Styles 2 and 3 add a 3-row rail at 42% of the storey, so a 40-row storey has its
			// rail at row 16.
			int rail = Mathf.FloorToInt(storey * 0.42f);
			int style = (int)timbers;
			bool railed = style >= 2 && style <= 3 && storey >= PoleTall;
			if (railed && vl >= rail && vl < rail + 3) {
				return Tile(beam, u, vl - rail + 2, false);
			}
			foreach (float at in shell.posts) {
				if (u >= at - 2f && u < at + 2f) {
					return Tile(post, u - at + 3f, vl, false);
				}
			}
			Bay(shell, u, out float left, out float right);
			float span = right - left - 4f;
			float across = u - left - 2f;
			int underHead = storey - 4 - vl;
			// Knee braces run diagonally down from the head beam for 7 rows in bays wider than 14.
			if (underHead >= 0 && underHead < 7 && span > 14f) {
				if (Mathf.Abs(across - underHead) < 1.5f || Mathf.Abs(span - across - underHead) < 1.5f) {
					return Shade(Tile(beam, across + underHead, 3f, false), 0.95f);
				}
			}
			if (railed && vl < rail && span > 12f) {
				int sill = raisedSill ? 23 : 4;
				float rise = Mathf.Max(1f, rail - sill);
				float t = (vl - sill) / rise;
				if (t < 0f) {
					return colour;
				}
				// Framed braces stop at half the span or 0.8 of the rise. Other styles run across
				// the full span.
				float reach = timbers == Timbering.Framed ? Mathf.Min(span * 0.5f, rise * 0.8f) * t : span * t;
				if (Mathf.Abs(across - reach) < 1.5f || Mathf.Abs(span - across - reach) < 1.5f) {
					return Shade(Tile(beam, across + vl, 3f, false), 0.92f);
				}
			}
			return colour;
		}
		private Color32 Gallery(Shell shell, float u, int vl, int storey) {
			Cut beam = Take(BuildingArt.Beam);
			Cut planks = Take(BuildingArt.Planks);
			// The bottom 4 rows and top 3 rows are beams, and posts are 3 wide.
			if (vl < 4) {
				return Tile(beam, u, vl + 1, false);
			}
			if (vl >= storey - 3) {
				return Tile(beam, u, vl - (storey - 3) + 2, false);
			}
			foreach (float at in shell.posts) {
				if (u >= at - 1.5f && u < at + 1.5f) {
					return Tile(Take(BuildingArt.Post), u - at + 3f, vl, false);
				}
			}
			Bay(shell, u, out float left, out float right);
			float x = u - ((left + right) * 0.5f - 4.5f);
			int y = vl - Mathf.FloorToInt(storey * 0.38f);
			// Bays wider than 16 get a 9-unit opening centred in the bay with a one-unit dark
			// frame. It starts at 38% of the storey.
			if (right - left > 16f && x >= -1f && x < 10f && y >= -1 && y < 11) {
				if (x < 0f || x >= 9f || y < 0 || y >= Inner) {
					return DarkWood;
				}
				int column = Mathf.FloorToInt(x);
				// Bays whose roll falls under 0.3 are shuttered with planks and show a gap at
				// column 4.
				if (Roll(Mathf.FloorToInt(left), 31) < 0.3f) {
					return column == 4 ? Gap : Shade(Tile(planks, u, vl, true), 0.8f);
				}
				if (y >= 8 || column < 1) {
					return Shade(Within, 0.7f);
				}
				// The lattice is diagonal. Adding 4 before the second % fixes C#'s negative
				// remainder.
				if ((column + y) % 4 != 0 && ((column - y) % 4 + 4) % 4 != 0) {
					return Shade(Within, 1f + y * 0.03f);
				}
				return Shade(LitWood, 0.8f);
			}
			return Shade(Tile(planks, u, vl, true), 0.96f);
		}
		private Color32 OnPosts(Shell shell, float u, int vl, int storey) {
			Cut beam = Take(BuildingArt.Beam);
			if (vl >= storey - 4 && vl < storey) {
				return Tile(beam, u, vl - (storey - 4) + 1, false);
			}
			float perimeter = shell.poly.Perimeter;
			foreach (float at in shell.posts) {
				// Distances wrap around the perimeter, so posts near the seam still match.
				float offset = Mathf.Repeat(u - at + perimeter * 0.5f, perimeter) - perimeter * 0.5f;
				float half = 2f;
				foreach (float corner in shell.corners) {
					// Posts on a corner are 8 wide instead of 4.
					if (Mathf.Abs(Mathf.Repeat(corner - at + perimeter * 0.5f, perimeter) - perimeter * 0.5f) < 0.5f) {
						half = 4f;
					}
				}
				if (offset >= -half && offset < half) {
					return Tile(Take(BuildingArt.Post), (offset + half) * 3f / half, vl, false);
				}
				// The bottom two rows get a pad one unit wider than the post.
				if (vl < 2 && offset >= -half - 1f && offset < half + 1f) {
					return Shade(Tile(Take(BuildingArt.Plinth), u, vl + 9, false), vl == 1 ? 1.1f : 0.85f);
				}
			}
			Bay(shell, u, out float left, out float right);
			float span = right - left - 4f;
			float across = u - left - 2f;
			int underHead = storey - 4 - vl;
			if (underHead >= 0 && underHead < 8 && span > 14f) {
				if (Mathf.Abs(across - underHead) < 1.5f || Mathf.Abs(span - across - underHead) < 1.5f) {
					return Shade(Tile(beam, across + underHead, 3f, false), 0.95f);
				}
			}
			// Alpha 0 means open space, so callers draw hay or nothing.
			return default(Color32);
		}
		private int Stacked(Shell shell, int x, int wallTop) {
			if (hay <= 0.001f) {
				return 0;
			}
			// Hay fills a hay fraction of the height, and some columns get one extra row.
			return Mathf.RoundToInt(hay * (wallTop - shell.v0)) + (Roll(x, 165) < 0.3f ? 1 : 0);
		}
		private Color32 HayAt(float u, int v, int stack) {
			int column = Mathf.FloorToInt(u);
			float noise = Smooth(u / 1.5f, v / 14f, 161) * 0.55f + Roll(column, v / 5, 163) * 0.2f + Smooth(u / 17f, v / 13f, 167) * 0.3f;
			// Noise maps to tones 0–3. The top 2 rows of a stack are one tone brighter and the
			// bottom 3 rows one darker.
			int tone = noise < 0.36f ? 0 : noise < 0.58f ? 1 : noise < 0.8f ? 2 : 3;
			if (stack - v <= 2) {
				tone = Mathf.Min(3, tone + 1);
			}
			if (v < 3) {
				tone = Mathf.Max(0, tone - 1);
			}
			return Hays[tone];
		}
		private Color32 HayTop(int x, int gy) {
			float noise = Smooth(x / 3f, gy / 2f, 169) * 0.6f + Roll(x, gy, 171) * 0.4f;
			return Hays[noise < 0.35f ? 1 : noise < 0.8f ? 2 : 3];
		}
		private void PostsFace(Picture picture, int index, int x, int gy, float along, Vector2 faces, int wallTop, int eaves, Kind prevKind) {
			Shell shell = _shells[index];
			int storey = wallTop - shell.v0;
			int stack = Stacked(shell, x, Mathf.Min(wallTop, eaves));
			// Faces with negative x brighten by up to 10%, and positive x darkens by up to 22%: x
			// = 1 gives 0.78.
			float facing = 1f - faces.x * (faces.x < 0f ? 0.1f : 0.22f);
			for (int v = shell.v0; v < wallTop; v++) {
				float shadow = Shadowed(index, x, v, wallTop, prevKind);
				Color32 colour;
				if (shell.Last && _field != null && v >= eaves) {
					colour = GableAt(x, gy, along, v - eaves, faces);
				} else {
					colour = OnPosts(shell, along, v - shell.v0, storey);
					if (colour.a == 0) {
						// Open rows above the hay stack are left unpainted.
						if (v - shell.v0 >= stack) {
							continue;
						}
						colour = HayAt(along, v - shell.v0, stack);
					}
					colour = Shade(colour, facing);
				}
				picture.Put(x, gy + v, Charred(Shade(colour, shadow), along, v, wallTop, Wall.Posts), gy, Is.Frame, -1, 0f, 0);
			}
		}
		private void PostsBack(Picture picture, int index, int x, int gy) {
			Shell shell = _shells[index];
			float px = x + 0.5f;
			float py = gy + 0.5f;
			shell.poly.Nearest(px, py, out _, out float along, out _);
			// Inner shells end at v1. The last shell ends at the roof top when roofed, otherwise
			// at the eaves.
			int top = !shell.Last ? shell.v1 : _roofed ? Mathf.RoundToInt(TopHigh(x, gy)) : Mathf.RoundToInt(EavesAt(px, py));
			for (int v = shell.v0; v < top; v++) {
				Color32 colour = OnPosts(shell, along, v - shell.v0, top - shell.v0);
				// Only posts and beams are drawn, at 0.6 shade, with no hay.
				if (colour.a != 0) {
					picture.Put(x, gy + v, Charred(Shade(colour, 0.6f), along, v, top, Wall.Posts), gy, Is.Frame, -1, 0f, 0);
				}
			}
		}
		private float RimOf {
			get {
				// Never thinner than 3.
				return Mathf.Max(3f, _volume.wallThickness * _scale);
			}
		}
		private float Broken(float along) {
			if (ruined <= 0.001f) {
				return 0f;
			}
			Shell lower = null;
			foreach (Shell shell in _shells) {
				if (shell.kind == Storey.Lower) {
					lower = shell;
					break;
				}
			}
			// Planks are sampled per 6 units so each board breaks as a whole.
			float at = wall == Wall.Planks ? Mathf.Floor(along / 6f) * 6f : along;
			// The noise is shifted by −0.25, scaled by 1.6, clamped, then multiplied by
			// ruined·0.85 and the wall height.
			float drop = Mathf.Clamp01((Smooth(at / 23f, 0.5f, 141) * 0.65f + Smooth(at / 7f, 1.5f, 143) * 0.35f - 0.25f) * 1.6f) * ruined * 0.85f * (_wallTop - _raise);
			if (lower != null && lower.corners.Count > 0) {
				// Corners keep more: 25% of the drop within 4 units, rising to the full drop at 18
				// units.
				drop *= Mathf.Lerp(0.25f, 1f, Mathf.Clamp01((FromCorner(lower, along) - 4f) / 14f));
			}
			int step = wall == Wall.Logs ? Inner : wall == Wall.Planks ? 2 : 5;
			// Drops are rounded down to a whole step, so with step 5 a drop of 13 becomes 10.
			return Mathf.Floor(drop / step) * step;
		}
		private Color32 RimTop(int x, int gy, float along, int high) {
			Color32 top = Stone(wall) ? Shade(Tile(Take(BuildingArt.Floor), x, gy, true), 1.08f) : Shade(Tile(Of(wall), x + gy, gy * 3, true), 1.15f);
			return Charred(top, along + gy, high, high, wall);
		}
		private Color32 InnerFace(float along, int v, int high) {
			Color32 face = wall == Wall.RoughStone ? Tile(Of(wall), along + v / MostWalkBands * 37, v, true) : Tile(Of(wall), along, v, true);
			// The inner face lightens from 0.58 at the bottom to 0.78 at the top, or from 0.3 to
			// 0.55 with soot in a shaft.
			float rise = Mathf.Clamp01(v / Mathf.Max(1f, high));
			if (shaft) {
				return Mix(Shade(face, 0.3f + 0.25f * rise), Soot, 0.35f);
			}
			face = Shade(face, 0.58f + 0.2f * rise);
			return Charred(face, along, v, high, wall);
		}
		private Color32 ShaftAt(int x, int gy, float away) {
			// Depth goes from 0 at the rim to 1 at 14 units past it, darkening the tile from 0.5
			// to 0.1.
			float depth = Mathf.Clamp01((away - RimOf) / 14f);
			return Mix(Shade(Tile(Of(wall), x, gy * 2, true), Mathf.Lerp(0.5f, 0.1f, depth)), Soot, charred * 0.5f + depth * 0.3f);
		}
	}
}
