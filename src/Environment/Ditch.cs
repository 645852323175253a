/*
 * Bakes a ditch as a ribbon mesh along a 2D centreline and swaps between three generated materials
 * as the ground gets wetter. The line comes either from Lay, which marks the ditch as laid and
 * builds once, or from the first spline on the container with at least two knots, which is rebuilt
 * in Update after a spline edit or inspector change marks it stale. Build resamples and smooths
 * the line, puts two edge vertices at each point, tiles the UVs along the length and fades alpha
 * near both ends. Update then rechecks wetness every 2 to 2.7 seconds, and materials are made
 * lazily and shared by every ditch.
 */
using UnityEngine;
using UnityEngine.Splines;
using System.Collections.Generic;


namespace Environment
{

	/// <summary>
	/// A dug channel in the ground, drawn as one baked ribbon mesh.
	/// 
	/// Laid from data, it bakes the given line. Placed by hand, it traces the first usable spline on its
	/// <see cref="SplineContainer"/> and rebakes when that spline changes.
	/// 
	/// Its look follows how wet the ground is. <c>Hold water</c> lets the wettest look show standing water.
	/// </summary>
	[ExecuteAlways]
	public class Ditch : LandLaid
	{
		[Tooltip("How wide it is dug, lip to lip, in world units.")]
		[Range(0.5f, 3f)]
		public float width = 1f;
		[Tooltip("Holds standing water after rain.")]
		public bool holdsWater;
		/// <summary>
		/// Offsets the texture along the ditch and staggers when each ditch rechecks wetness.
		/// </summary>
		public int seed;

		/// <summary>
		/// Texture size in pixels; Along is also the period Wave repeats over.
		/// </summary>
		const int Along = 128;
		const int Across = 32;
		/// <summary>
		/// World units covered by one repeat of the texture along the ditch.
		/// </summary>
		const float Tile = 4f;
		/// <summary>
		/// Spacing between resampled points, in world units; it also sets how far the end fade
		/// reaches.
		/// </summary>
		const float Step = 0.75f;
		/// <summary>
		/// Shared by every ditch, indexed by look: 0 dry, 1 damp, 2 standing water.
		/// </summary>
		static Material[] _looks;
		static Shader _shader;
		Mesh _mesh;
		MeshRenderer _renderer;
		SplineContainer _spline;
		/// <summary>
		/// Once laid from data, spline tracing never runs again.
		/// </summary>
		bool _laid;
		/// <summary>
		/// Set from editor callbacks; Update does the rebuild on its next run.
		/// </summary>
		bool _stale;

		public override void Lay(in LandLaid.Data data)
		{
			var line = new List<Vector2>();
			// Points fills the list and returns its count; with fewer than two, the ditch stays
			// unlaid and unchanged.
			if (data.Points(line) < 2)
				return;
			_laid = true;
			holdsWater = data.v == 1;
			seed = data.s;
			width = data.w > 0f ? data.w : 1f;
			// With the object at the origin, the line's points serve directly as mesh positions.
			transform.position = Vector3.zero;
			Build(line);
		}

		void OnEnable()
		{
			_spline = GetComponent<SplineContainer>();
			if (_laid || _spline == null)
				return;
			// Spline.Changed fires for every spline, so OnSplineChanged keeps only this
			// container's.
			Spline.Changed += OnSplineChanged;
			Traced();
		}

		void OnDisable()
		{
			Spline.Changed -= OnSplineChanged;
		}

		void OnValidate()
		{
			_stale = true;
		}

		void OnSplineChanged(Spline spline, int knot, SplineModification modification)
		{
			if (_spline == null || _spline.Splines == null)
				return;
			foreach (Spline s in _spline.Splines)
				if (s == spline)
					_stale = true;
		}

		void Traced()
		{
			_stale = false;
			if (_spline == null || _spline.Splines.Count == 0)
				return;
			var line = new List<Vector2>();
			foreach (Spline spline in _spline.Splines)
			{
				if (spline.Count < 2)
					continue;
				float knots = spline.GetLength();
				// For example, a length of 3 gives ceil(4) = 4 segments and 5 points; a tiny
				// spline still gets 2 segments.
				int per = Mathf.Max(2, Mathf.CeilToInt(knots / Step));
				for (int i = 0; i <= per; i++)
				{
					// Positions are in the container's local space, matching the mesh; the z part
					// is dropped.
					Vector3 p = SplineUtility.EvaluatePosition(spline, i / (float) per);
					line.Add(p);
				}
				// Only the first spline with two or more knots is traced.
				break;
			}
			if (line.Count >= 2)
				Build(line);
		}

		/// <summary>
		/// Bake a centreline into a ribbon mesh, faded out toward both ends.
		/// </summary>
		void Build(List<Vector2> line)
		{
			// For example, seed 70 gives 70 % 64 = 6 and 6 / 16 = 0.375 of a texture repeat.
			float phase = seed % 64 / 16f;
			var path = Resampled(line);
			int count = path.Count;
			var verts = new Vector3[count * 2];
			var uvs = new Vector2[count * 2];
			var colours = new Color32[count * 2];
			var tris = new int[(count - 1) * 6];
			float length = 0f;
			float total = 0f;
			for (int i = 1; i < count; i++)
				total += (path[i] - path[i - 1]).magnitude;
			for (int i = 0; i < count; i++)
			{
				// Central difference; the two end points use their single neighbour.
				Vector2 fore = (path[Mathf.Min(i + 1, count - 1)] - path[Mathf.Max(i - 1, 0)]).normalized;
				Vector2 side = new Vector2(-fore.y, fore.x);
				// Keeping the side pointing up puts UV row 0 on the lower edge whichever way the
				// line runs.
				if (side.y < 0f) side = -side;
				if (i > 0) length += (path[i] - path[i - 1]).magnitude;
				verts[i * 2] = path[i] - side * width * 0.5f;
				verts[i * 2 + 1] = path[i] + side * width * 0.5f;
				uvs[i * 2] = new Vector2(length / Tile + phase, 0f);
				uvs[i * 2 + 1] = new Vector2(length / Tile + phase, 1f);
				// Fade out toward both ends of the line.
				float fade = Mathf.Clamp01(Mathf.Min(length, total - length) / (Step * 2f));
				// Alpha reaches full at 1.5 units from either end; 0.75 units in gives fade 0.5
				// and alpha 127.
				byte wet = (byte) (255f * fade);
				colours[i * 2] = colours[i * 2 + 1] = new Color32(255, 255, 255, wet);
			}
			for (int i = 0; i + 1 < count; i++)
			{
				int t = i * 6;
				int v = i * 2;
				// Winding is chosen per quad so all triangles share one orientation, whichever way
				// the line turns.
				bool flip = Vector3.Cross(verts[v + 2] - verts[v], verts[v + 1] - verts[v]).z > 0f;
				tris[t] = v;
				tris[t + 1] = flip ? v + 2 : v + 1;
				tris[t + 2] = flip ? v + 1 : v + 2;
				tris[t + 3] = v + 1;
				tris[t + 4] = flip ? v + 2 : v + 3;
				tris[t + 5] = flip ? v + 3 : v + 2;
			}
			if (_mesh == null)
				_mesh = new Mesh { name = "Ditch", hideFlags = HideFlags.DontSave };
			else
				_mesh.Clear();
			_mesh.SetVertices(verts);
			_mesh.SetUVs(0, uvs);
			_mesh.SetColors(colours);
			_mesh.SetTriangles(tris, 0);
			_mesh.RecalculateBounds();
			if (!TryGetComponent(out MeshFilter filter))
				filter = gameObject.AddComponent<MeshFilter>();
			filter.sharedMesh = _mesh;
			if (!TryGetComponent(out _renderer))
				_renderer = gameObject.AddComponent<MeshRenderer>();
			_renderer.sortingLayerName = "GroundClutter";
			_renderer.sortingOrder = -9;
			_renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			_renderer.receiveShadows = false;
			// Clearing the remembered look makes Show(0) assign a material to a new renderer.
			_shown = -1;
			Show(0);
		}

		float _nextLook;

		void Update()
		{
			if (_stale && !_laid && _spline != null)
				Traced();
			if (_renderer == null || Time.time < _nextLook)
				return;
			_nextLook = Time.time + 2f + (seed & 7) * 0.1f;
			// In edit mode the ditch always shows the dry look.
			float wet = Application.isPlaying ? World.GroundWet.Level : 0f;
			// For example, 0.7 gives look 2 if it holds water, else 1; 0.4 gives 1; exactly 0.3
			// gives 0.
			Show(wet > 0.6f ? (holdsWater ? 2 : 1) : wet > 0.3f ? 1 : 0);
		}

		int _shown = -1;

		void Show(int look)
		{
			if (look == _shown || _renderer == null)
				return;
			_shown = look;
			Material m = Look(look);
			// With no shader found, the renderer keeps whatever material it had.
			if (m != null)
				_renderer.sharedMaterial = m;
		}

		void OnDestroy()
		{
			if (_mesh == null)
				return;
			if (Application.isPlaying)
				Destroy(_mesh);
			else
				DestroyImmediate(_mesh);
		}

		static List<Vector2> Resampled(List<Vector2> line)
		{
			var path = new List<Vector2> { line[0] };
			for (int i = 1; i < line.Count; i++)
			{
				Vector2 from = line[i - 1];
				Vector2 to = line[i];
				// For example, a segment 2 units long becomes ceil(2.67) = 3 pieces of about 0.67.
				int n = Mathf.Max(1, Mathf.CeilToInt((to - from).magnitude / Step));
				for (int k = 1; k <= n; k++)
					path.Add(Vector2.Lerp(from, to, k / (float) n));
			}
			// Two in-place 1-2-1 smoothing passes; the two end points are never moved.
			for (int k = 0; k < 2; k++)
				for (int i = 1; i + 1 < path.Count; i++)
					path[i] = (path[i - 1] + path[i] * 2f + path[i + 1]) * 0.25f;
			return path;
		}

		static Material Look(int look)
		{
			if (_looks == null)
			{
				_looks = new Material[3];
				// Looked up once; if it is missing, every later Look returns null.
				_shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Lit-Default");
			}
			if (_looks[look] != null || _shader == null)
				return _looks[look];
			var texture = Draw(look);
			_looks[look] = new Material(_shader)
			{
				name = "Ditch " + look,
				hideFlags = HideFlags.DontSave,
				mainTexture = texture
			};
			return _looks[look];
		}

		static uint Hash(int x, int y, int k)
		{
			unchecked
			{
				// Wraps on overflow inside unchecked, so any inputs give a hash.
				int h = x * 73856093 ^ y * 19349663 ^ k * 83492791;
				h = (h ^ (int) ((uint) h >> 13)) * 1540483477;
				return (uint) (h ^ (int) ((uint) h >> 15));
			}
		}

		static float Roll(int x, int y, int k)
		{
			// The low 16 bits scaled to 0 to 1.
			return (Hash(x, y, k) & 0xFFFF) / 65535f;
		}

		static float Wave(int x, float scale, int k)
		{
			float along = x / (float) Along * Mathf.PI * 2f;
			// Amplitudes sum to 0.5, so the result lies in 0 to 1; with whole-number scales each
			// sine repeats exactly over Along, so the texture tiles seamlessly.
			return 0.5f + 0.25f * Mathf.Sin(along * scale + k) + 0.15f * Mathf.Sin(along * (scale * 2f + 1f) + k * 2.3f) +
				0.1f * Mathf.Sin(along * (scale * 5f + 2f) + k);
		}

		static Texture2D Draw(int look)
		{
			var pixels = new Color32[Along * Across];
			var soil1 = new Color32(112, 116, 56, 255);
			var soil2 = new Color32(84, 92, 44, 255);
			var soil3 = new Color32(146, 132, 70, 255);
			var floor1 = new Color32(44, 34, 24, 255);
			var floor2 = new Color32(78, 58, 38, 255);
			var floor3 = new Color32(122, 92, 58, 255);
			var wet = look == 0 ? new Color32(70, 54, 38, 255) : new Color32(52, 40, 30, 255);
			var water = new Color32(66, 82, 88, 255);
			var water2 = new Color32(140, 156, 160, 255);
			for (int x = 0; x < Along; x++)
			{
				// The rims and the bed wander along the length.
				float out1 = 3f + Wave(x, 3f, 1) * 3f;
				// Rows run: soil to out1, the near lip to lip1, the wet floor to out2, the far
				// slope to lip2, then soil.
				float lip1 = out1 + 2f + Wave(x, 4f, 2) * 2f;
				float out2 = 19f + Wave(x, 3f, 3) * 3f;
				float lip2 = 27f + Wave(x, 5f, 4) * 2f;
				float below = Wave(x, 2f, 5);
				for (int y = 0; y < Across; y++)
				{
					Color32 px;
					float r = Roll(x, y, look);
					if (y < out1)
					{
						px = r < 0.5f ? soil1 : r < 0.8f ? soil2 : soil3;
						// The outermost rows are ragged, either clear or partly see-through.
						px.a = (byte) (y < 1.5f ? (r < 0.5f ? 0 : 140) : 255);
					}
					else if (y < lip1)
					{
						px = r < 0.25f ? soil2 : floor1;
					}
					else if (y < out2)
					{
						float t = (y - lip1) / Mathf.Max(1f, out2 - lip1);
						px = Color32.Lerp(floor1, wet, Mathf.Clamp01(t * 2.5f));
						if (r < 0.2f)
							px = Color32.Lerp(px, floor2, 0.5f);
						if (look == 2 && t > 0.2f && t < Step && below > 0.38f)
							px = (Roll(x, y, 11) < 0.08f) || (y == Mathf.RoundToInt(lip1) + 4 && x % 7 < 3) ? water2 : water;
						else if (look == 1 && t > 0.35f && t < 0.6f && below > 0.62f)
							px = water;
					}
					else if (y < lip2)
					{
						float t = (y - out2) / Mathf.Max(1f, lip2 - out2);
						px = Color32.Lerp(floor2, floor3, t);
						if (r < 0.06f)
							px = new Color32(140, 132, 118, 255); // exposed chalk in the sloughed bits
						else if (r < 0.12f)
							px = floor1;
						else if (t > 0.65f && r < 0.5f)
							px = soil2;
					}
					else
					{
						px = r < 0.45f ? soil1 : r < Step ? soil3 : soil2;
						px.a = (byte) (y > 29.5f ? (r < 0.5f ? 0 : 140) : 255);
					}
					// Damp and wet looks darken the whole channel slightly.
					if (look > 0 && y >= lip1 && y < lip2)
						px = Color32.Lerp(px, floor1, 0.18f);
					pixels[y * Along + x] = px;
				}
			}
			// The texture repeats along the ditch but clamps across it, so rim rows do not bleed
			// into each other.
			var texture = new Texture2D(Along, Across, TextureFormat.RGBA32, false)
			{
				name = "Ditch",
				filterMode = FilterMode.Point,
				wrapMode = TextureWrapMode.Repeat,
				hideFlags = HideFlags.DontSave,
				wrapModeV = TextureWrapMode.Clamp
			};
			texture.SetPixels32(pixels);
			// No mipmaps; marking it no longer readable drops the CPU copy of the pixels.
			texture.Apply(false, true);
			return texture;
		}
	}
}
