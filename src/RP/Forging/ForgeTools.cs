using System;
using RP.Boards;
using UI.Pixel;
using UnityEngine;

namespace RP.Forging {

	/// <summary>
	/// The two headed tools the smith works with, drawn as pixel art.
	///
	/// The hammer is modelled as a shape, shaded from a baked height and normal map and baked once per
	/// angle step so it can be swung about its grip; the tongs are a painted sprite.
	/// </summary>
	public static class ForgeTools {

		/// <summary>
		/// The materials in ramp order: <c>H</c> the head, <c>F</c> and <c>P</c> its polished face and peen,
		/// <c>W</c> the haft and <c>D</c> the grip, both of them wood.
		/// </summary>
		const string Materials = "HFPWD";
		/// <summary>
		/// Built on first use and kept, so every caller shares the same frames and the bake runs
		/// once.
		/// </summary>
		static Tool _hammer;
		static PixelPaint _tongs;

		/// <summary>One tone ramp per material, dark to light.</summary>
		static readonly Color32[][] Ramps = {
			BoardArt.Ramp(0x34323B, 0x45434D, 0x59575F, 0x706E76, 0x8C8A90, 0xB4B2B4), // head
			BoardArt.Ramp(0x4E4C54, 0x66656B, 0x8A8A8A, 0xAEADA8, 0xD3D1C8, 0xF1EFE6), // face
			BoardArt.Ramp(0x4E4C54, 0x66656B, 0x8A8A8A, 0xAEADA8, 0xD3D1C8, 0xF1EFE6), // peen
			BoardArt.Ramp(0x4A2E1E, 0x5C3824, 0x7E5132, 0xA8744A, 0xC4905E, 0xC4905E), // haft
			BoardArt.Ramp(0x3C2418, 0x4A2E1E, 0x5C3824, 0x7A4E30, 0x946240, 0x946240), // grip
		};

		/// <summary>
		/// Outline colours, chosen per outline pixel by the material of the neighbour it borders.
		/// </summary>
		static readonly Color32 SteelLine = BoardArt.C(0x1F1D25);
		static readonly Color32 WoodLine = BoardArt.C(0x2A211D);

		/// <summary>The direction the tools are lit from.</summary>
		static readonly Vector3 Light = new Vector3(-0.55f, -0.62f, 0.56f).normalized;

		/// <summary>The hammer, baked every two degrees from -20 to 110.</summary>
		public static Tool Hammer => _hammer ?? (_hammer = new Tool(HammerShape(), -20f, 110f, 2f));

		/// <summary>
		/// Each letter is looked up in the key string given with the sprite below, matching the
		/// colours in the order that follows it.
		/// </summary>
		static readonly string[] TongsMap = {
			".hhh..............................",
			"hmmmhhhhhhhhhhhhhhhhhhhhhhhhhhhhh.",
			"h...mmmmmmmmmmmmmmmmmmmmmmmmmmmmmh",
			".h..ccc...........................",
			"h...mmmmmmmmmmmmmmmmmmmmmmmmmmmmmh",
			"hmmmhhhhhhhhhhhhhhhhhhhhhhhhhhhhh.",
			".hhh..............................",
		};

		/// <summary>
		/// The shape of the hammer in artwork units: the head upright about x = 0 with the face at the top and
		/// the peen at the bottom, and the haft running out along x to the grip it turns about.
		/// </summary>
		static Shape HammerShape() => new Shape {
			X0 = -7f, Y0 = -17f, X1 = 46f, Y1 = 12.5f,
			Grip = new Vector2(34f, 1.2f),
			Face = new Vector2(0f, 11.4f), Peen = new Vector2(0f, -15.6f), FaceHalf = 4.5f,
			PeenY = -15.6f, FaceY = 11.4f,
			PolishFace = 9.4f, PolishPeen = -13.2f,
			HeadHalf = y => y > 10.2f ? 4.5f - (y - 10.2f) * 1.4f
				: y >= -7.0f ? 4.35f + 0.5f * Mathf.Max(0f, 1f - (y - 1.2f) * (y - 1.2f) / 18f)
				: y >= -13.8f ? Mathf.Lerp(4.35f, 2.1f, (-7.0f - y) / 6.8f)
				: 2.1f * Mathf.Sqrt(Mathf.Max(0f, 1f - ((-13.8f - y) / 1.8f) * ((-13.8f - y) / 1.8f))),
			HandleY = 1.2f, HandleFrom = 2f, HandleTo = 44.5f, GripFrom = 28f, GripTo = 40f,
			HandleHalf = x => {
				// The haft widens from 1.45 at x = 11 to 1.85 at x = 27; x = 19 gives 1.65.
				float h = x < 11f ? 1.45f : x < 27f ? Mathf.Lerp(1.45f, 1.85f, (x - 11f) / 16f) : 1.85f;
				if (x > 40.5f) h += (x - 40.5f) * 0.3f;             // the butt swells,
				// The root reaches zero at x = 44.5, which is HandleTo, so the butt closes exactly
				// where the handle ends.
				if (x > 43.4f) h *= Mathf.Sqrt(Mathf.Max(0f, 1f - (x - 43.4f) / 1.1f)); // then rounds off
				return h;
			},
		};

		public static PixelPaint Tongs => _tongs ?? (_tongs = BoardArt.Sprite(TongsMap, "hmc",
			BoardArt.C(0x2A2830), BoardArt.C(0x5A5660), BoardArt.C(0x8A8490)));

		/// <summary>
		/// A headed tool baked at every angle step between two angles, each frame drawn about its grip.
		/// </summary>
		public sealed class Tool {
			public readonly PixelPaint[] Frames;

			public readonly Vector2Int[] Pivots;

			public readonly float Min;

			public readonly float Step;

			/// <summary>Where the tool is held, in artwork units; every frame turns about it.</summary>
			public readonly Vector2 Grip;

			/// <summary>The striking point of the head, in artwork units.</summary>
			public readonly Vector2 Face;

			/// <summary>The other end of the head.</summary>
			public readonly Vector2 Peen;

			/// <summary>Half the width of the face.</summary>
			public readonly float FaceHalf;

			internal Tool(Shape shape, float min, float max, float step) {
				Grip = shape.Grip;
				Face = shape.Face;
				Peen = shape.Peen;
				FaceHalf = shape.FaceHalf;
				Min = min; Step = step;
				// Rounding keeps a quotient just under a whole number from losing a frame; -20 to
				// 110 in steps of 2 gives 130 / 2 + 1 = 66 frames.
				int n = Mathf.RoundToInt((max - min) / step) + 1;
				Frames = new PixelPaint[n];
				Pivots = new Vector2Int[n];
				// Bake must come before the first Draw, which reads the baked material and
				// normals.
				shape.Bake();
				for (int i = 0; i < n; i++) Frames[i] = shape.Draw(min + i * step, out Pivots[i]);
			}

			/// <summary>
			/// Angles outside the range clamp to the end frames. Ties round to even: 45° gives
			/// 32.5, which picks frame 32.
			/// </summary>
			public int Index(float degrees) => Mathf.Clamp(Mathf.RoundToInt((degrees - Min) / Step), 0, Frames.Length - 1);

			/// <summary>Where the face lands, relative to the grip, if the tool is swung this many degrees about it.</summary>
			public Vector2 FaceFromGrip(float degrees) => FromGrip(Face, degrees);

			/// <summary>Where any point of the tool is, relative to the grip, swung this many degrees about it.</summary>
			public Vector2 FromGrip(Vector2 mapPoint, float degrees) => Turned(mapPoint - Grip, degrees);

			/// <summary>
			/// Counterclockwise for positive degrees with y up, the same turn Shape.Draw gives the
			/// map and its normals.
			/// </summary>
			public static Vector2 Turned(Vector2 v, float degrees) {
				float r = degrees * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
				return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
			}

			/// <summary>Draws the frame nearest the angle with the grip at this point, stippled below full alpha.</summary>
			public void Draw(PixelPaint p, float x, float y, float degrees, int alpha = 255) {
				int i = Index(degrees);
				// The pivot is the grip's pixel on the frame, so subtracting it puts the grip at
				// (x, y).
				int tx = Mathf.RoundToInt(x) - Pivots[i].x, ty = Mathf.RoundToInt(y) - Pivots[i].y;
				if (alpha >= 255) BoardArt.Stamp(p, Frames[i], tx, ty, false); else BoardArt.Stipple(p, Frames[i], tx, ty, alpha);
			}
		}

		/// <summary>
		/// A headed tool given as a silhouette in artwork units, baked at a whole angle into a pixel paint.
		/// </summary>
		internal sealed class Shape {
			public float X0, Y0, X1, Y1;
			public Vector2 Grip, Face, Peen;
			public float FaceHalf;
			public Func<float, float> HeadHalf;
			public float PeenY, FaceY, PolishFace, PolishPeen;
			public float HandleY, HandleFrom, HandleTo, GripFrom, GripTo;
			public Func<float, float> HandleHalf;

			/// <summary>Bake cells per artwork unit.</summary>
			const int S = 4;

			char[,] _mat;
			Vector3[,] _normal;
			int _bw, _bh;

			/// <summary>
			/// The band test comes first, so HeadHalf is only asked for heights inside the head.
			/// </summary>
			bool InHead(float x, float y) => y >= PeenY && y <= FaceY && Mathf.Abs(x) <= HeadHalf(y);
			bool InHandle(float x, float y) => x >= HandleFrom && x <= HandleTo && Mathf.Abs(y - HandleY) <= HandleHalf(x);

			/// <summary>
			/// The head is tested first, so the end of the haft inside it (from x = 2) reads as
			/// steel.
			/// </summary>
			char MatAt(float x, float y) {
				if (InHead(x, y)) {
					if (y >= PolishFace) return 'F';
					return y <= PolishPeen ? 'P' : 'H';
				}
				if (InHandle(x, y)) return (x >= GripFrom && x <= GripTo) ? 'D' : 'W';
				return ' ';
			}

			/// <summary>How far a point is from the nearest edge of its part, looked for in twelve directions
			/// and capped at <paramref name="most"/>.</summary>
			float Depth(float x, float y, bool head, float most) {
				float best = most;
				for (int d = 0; d < 12; d++) {
					float a = d * Mathf.PI / 6f, cos = Mathf.Cos(a), sin = Mathf.Sin(a);
					// Steps of 0.25, one bake cell at S = 4. Each edge found lowers best, which
					// bounds the later directions' searches.
					for (float t = 0.25f; t < best; t += 0.25f) {
						float tx = x + cos * t, ty = y + sin * t;
						if (head ? !InHead(tx, ty) : !InHandle(tx, ty)) { best = t; break; }
					}
				}
				return best;
			}

			public void Bake() {
				if (_mat != null) return;
				// For the hammer, (46 + 7) × 4 = 212 by (12.5 + 17) × 4 = 118 cells.
				_bw = Mathf.CeilToInt((X1 - X0) * S); _bh = Mathf.CeilToInt((Y1 - Y0) * S);
				_mat = new char[_bw, _bh];
				var height = new float[_bw, _bh];
				for (int j = 0; j < _bh; j++)
				for (int i = 0; i < _bw; i++) {
					float x = X0 + (i + 0.5f) / S, y = Y0 + (j + 0.5f) / S;
					var m = MatAt(x, y);
					_mat[i, j] = m;
					if (m == ' ') continue;
					bool head = IsHead(m);
					// The head rounds off within 1.7 units of its edge. The haft rounds across its
					// whole half-width, but never over less than 0.6.
					float most = head ? 1.7f : Mathf.Max(0.6f, HandleHalf(x));
					float f = Depth(x, y, head, most) / most;
					// A rounded profile: 0 at the edge, 1 once the depth reaches the cap. f = 0.5
					// gives √0.75 ≈ 0.87.
					height[i, j] = head ? Mathf.Sqrt(Mathf.Clamp01(f * (2f - f))) : Mathf.Sqrt(Mathf.Clamp01(1f - (1f - f) * (1f - f)));
				}
				_normal = new Vector3[_bw, _bh];
				for (int j = 0; j < _bh; j++)
				for (int i = 0; i < _bw; i++) {
					if (_mat[i, j] == ' ') continue;
					bool head = IsHead(_mat[i, j]);
					// Neighbours off the grid, empty or in the other part count as height 0, so
					// the seam between head and haft is shaded as an edge on both sides.
					float up(int a, int q) => (a >= 0 && q >= 0 && a < _bw && q < _bh && _mat[a, q] != ' '
						&& IsHead(_mat[a, q]) == head) ? height[a, q] : 0f;
					// A width of two pixels each way so the facets read as facets and not as a slope each.
					float dx = (up(i + 2, j) - up(i - 2, j)) * 1.6f, dy = (up(i, j + 2) - up(i, j - 2)) * 1.6f;
					// Flat ground gives (0, 0, 1).
					_normal[i, j] = new Vector3(-dx, -dy, 1f).normalized;
				}
			}

			static bool IsHead(char c) => c == 'H' || c == 'F' || c == 'P';

			/// <summary>The silhouette at a whole angle, on its own canvas, with the grip's place on it as the pivot.</summary>
			public PixelPaint Draw(float degrees, out Vector2Int pivot) {
				float r = degrees * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
				// The map is turned about the grip; the canvas is sized to hold every corner of the turned map.
				float minx = 0, miny = 0, maxx = 0, maxy = 0;
				for (int k = 0; k < 4; k++) {
					float ox = (((k & 1) == 0) ? X0 : X1) - Grip.x, oy = (((k & 2) == 0) ? Y0 : Y1) - Grip.y;
					float tx = ox * c - oy * s, ty = ox * s + oy * c;
					minx = Mathf.Min(minx, tx); maxx = Mathf.Max(maxx, tx);
					miny = Mathf.Min(miny, ty); maxy = Mathf.Max(maxy, ty);
				}
				// Canvas pixels are one artwork unit each. The margins leave empty pixels around
				// the turned map for the outline, which is drawn only on empty pixels.
				int ox0 = Mathf.CeilToInt(-minx) + 2, oy0 = Mathf.CeilToInt(-miny) + 2;
				int w = ox0 + Mathf.CeilToInt(maxx) + 3, h = oy0 + Mathf.CeilToInt(maxy) + 3;
				pivot = new Vector2Int(ox0, oy0);
				var m = new char[w, h];
				var nrm = new Vector3[w, h];
				const string mats = Materials;
				var votes = new int[mats.Length];
				for (int j = 0; j < h; j++)
				for (int i = 0; i < w; i++) {
					System.Array.Clear(votes, 0, votes.Length);
					int total = 0;
					for (int v = 0; v < S; v++)
					for (int u = 0; u < S; u++) {
						// Artwork units about the pivot, then back onto the grid.
						float lx = i + (u + 0.5f) / S - ox0, ly = j + (v + 0.5f) / S - oy0;
						// The inverse turn, by -degrees, carries a canvas sample back onto the
						// unturned bake.
						float ax = lx * c + ly * s + Grip.x, ay = -lx * s + ly * c + Grip.y;
						var mat = BakedMat(ax, ay, out _);
						// Empty space gives -1 and does not vote.
						int k = mats.IndexOf(mat);
						if (k >= 0) { votes[k]++; total++; }
					}
					m[i, j] = ' ';
					// A pixel is solid only if at least 8 of its 16 samples land on the tool.
					if (total * 2 < S * S) continue;
					int winner = 0;
					// Ties go to the material earlier in Materials.
					for (int k = 1; k < votes.Length; k++) if (votes[k] > votes[winner]) winner = k;
					m[i, j] = mats[winner];
					// The normal is sampled at the centre of the cell rather than averaged.
					float cx = i + 0.5f - ox0, cy = j + 0.5f - oy0;
					BakedMat(cx * c + cy * s + Grip.x, -cx * s + cy * c + Grip.y, out var n);
					// The centre sample can miss the tool even where most samples hit it; such
					// pixels are lit as flat.
					if (n == default(Vector3)) n = new Vector3(0, 0, 1);
					// The normal turns with the map, so the light stays fixed while the tool
					// swings.
					nrm[i, j] = new Vector3(n.x * c - n.y * s, n.x * s + n.y * c, n.z);
				}
				Clean(m, w, h);
				return Paint(m, nrm, w, h);
			}

			/// <summary>The baked material at an artwork point, with its baked normal.</summary>
			char BakedMat(float x, float y, out Vector3 n) {
				int i = Mathf.FloorToInt((x - X0) * S), j = Mathf.FloorToInt((y - Y0) * S);
				if (i < 0 || j < 0 || i >= _bw || j >= _bh) { n = default; return ' '; }
				n = _normal[i, j];
				return _mat[i, j];
			}

			/// <summary>
			/// Two passes drop pixels with at most one solid side and fill gaps with three or more.
			/// It works in place, so later pixels in a pass see earlier changes.
			/// </summary>
			static void Clean(char[,] m, int w, int h) {
				bool Solid(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && m[x, y] != ' ';
				for (int pass = 0; pass < 2; pass++)
				for (int j = 0; j < h; j++)
				for (int i = 0; i < w; i++) {
					int k = (Solid(i - 1, j) ? 1 : 0) + (Solid(i + 1, j) ? 1 : 0) + (Solid(i, j - 1) ? 1 : 0) + (Solid(i, j + 1) ? 1 : 0);
					if (m[i, j] != ' ' && k <= 1) m[i, j] = ' ';
					else if (m[i, j] == ' ' && k >= 3) m[i, j] = Solid(i - 1, j) ? m[i - 1, j] : Solid(i + 1, j) ? m[i + 1, j] : m[i, j - 1];
				}
			}

			static PixelPaint Paint(char[,] m, Vector3[,] nrm, int w, int h) {
				var px = new PixelPaint(w, h);
				bool specklePlaced = false;
				bool peenPlaced = false;
				for (int j = 0; j < h; j++) {
					for (int i = 0; i < w; i++) {
						char ch = m[i, j];
						// Materials order matches the rows of Ramps.
						int set = Materials.IndexOf(ch); if (set < 0) continue;
						var ramp = Ramps[set];
						float lit = Vector3.Dot(nrm[i, j], Light);
						// Five bands, from facets turned away from the light to those facing it.
						int band = lit < 0.18f ? 0 : lit < 0.48f ? 1 : lit < 0.66f ? 2 : lit < 0.86f ? 3 : 4;
						// Wood touching the head sits one band darker, in its shadow.
						if (ch == 'W' || ch == 'D'
							? (Head(m, i + 1, j) || Head(m, i, j - 1) || Head(m, i - 1, j) || Head(m, i, j + 1))
							: false) band = Mathf.Max(0, band - 1);
						bool placed = false;
						// One gleam on the face and one on the peen, at the first fully lit pixel of each.
						if ((ch == 'F' && !specklePlaced && band == 4)) { placed = specklePlaced = true; }
						else if ((ch == 'P' && !peenPlaced && band == 4)) { placed = peenPlaced = true; }
						// Ordinary pixels use at most index 4. The lightest entry is left for the
						// two gleams.
						px.Set(i, j, placed ? ramp[ramp.Length - 1] : ramp[Mathf.Clamp(band, 0, ramp.Length - 2)]);
					}
				}
				// The outline outside the silhouette, wood-coloured beside wood and steel-coloured elsewhere.
				for (int j = 0; j < h; j++)
				for (int i = 0; i < w; i++) {
					if (m[i, j] != ' ') continue;
					// wd is the west neighbour.
					bool e = Solid(m, i + 1, j, w, h), s = Solid(m, i, j + 1, w, h), wd = Solid(m, i - 1, j, w, h), n = Solid(m, i, j - 1, w, h);
					if (!(e || s || wd || n)) continue;
					// The neighbour to colour by is taken east first, then south, west, north.
					int nx = e ? i + 1 : s ? i : wd ? i - 1 : i, ny = e ? j : s ? j + 1 : wd ? j : j - 1;
					var line = (m[nx, ny] == 'W' || m[nx, ny] == 'D') ? WoodLine : SteelLine;
					// Where the tool lies only to the right or below, the line is softened toward its colour.
					bool corner = (e || s) && !(wd || n);
					// Px is row-major, and its neighbour pixels were already painted above.
					px.Set(i, j, corner ? Color32.Lerp(line, px.Px[ny * w + nx], 0.3f) : line);
				}
				return px;
			}

			/// <summary>
			/// Pixels off the canvas count as not head.
			/// </summary>
			static bool Head(char[,] m, int x, int y) => x >= 0 && y >= 0 && x < m.GetLength(0) && y < m.GetLength(1)
				&& (m[x, y] == 'H' || m[x, y] == 'F' || m[x, y] == 'P');
			static bool Solid(char[,] m, int x, int y, int w, int h) => x >= 0 && y >= 0 && x < w && y < h && m[x, y] != ' ';
		}
	}
}
