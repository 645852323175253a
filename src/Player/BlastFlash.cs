/*
 * Builds a short explosion effect under this object when Begin is called: a shader-drawn fire
 * quad, sixteen ember sprites and a 2D point light, all sized from the reach argument. Update then
 * ages all three against the shared age: the fire's age goes into its property block, the light
 * fades out early, and embers move under gravity and drag until their own lifetimes end. Update
 * reads the ember array that Begin creates, so Begin comes first. The material and both white
 * sprites are cached in statics and built once.
 */
using UnityEngine;

namespace Player
{
	/// <summary>
	/// The flash where a bomb goes off.
	///
	/// Three things happen at once: a close light, a burst of flame drawn by a shader, and a shower of
	/// small bright bits that climb and fall back down.
	/// </summary>
	public sealed class BlastFlash : MonoBehaviour
	{
		static readonly int ColourId = Shader.PropertyToID("_Colour");
		static readonly int PixelsId = Shader.PropertyToID("_Pixels");
		static readonly int AgeId = Shader.PropertyToID("_Age");
		static readonly int SeedId = Shader.PropertyToID("_Seed");
		static readonly int SmokeId = Shader.PropertyToID("_Smoke");

		/// <summary>
		/// LightLasts is both the light's fade time in seconds and the factor for its inner radius.
		/// </summary>
		const float Life = 0.9f;
		const float LightLasts = 0.4f;

		SpriteRenderer _fire;
		MaterialPropertyBlock _block;

		struct Ember
		{
			public Transform Drawn;
			public SpriteRenderer Look;
			public Vector2 Velocity;
			public Vector2 At;
			public float Lasts;
		}

		Ember[] _embers;
		UnityEngine.Rendering.Universal.Light2D _light;

		static Material _material;
		static Sprite _square;
		static Sprite _dot;

		/// <summary>
		/// Clears the static caches when play starts, so objects left from an earlier play session
		/// are not reused.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			_material = null;
			_square = null;
			_dot = null;
		}

		float _reach, _age, _bright;
		Color _colour;

		/// <summary>
		/// `reach` is about how far the flame runs, and the embers and the light are sized to it.
		/// </summary>
		public void Begin(float reach, Color colour, float smoke)
		{
			// Floored so tiny reaches still show; a reach of 0.2 becomes 0.5, giving a fire 0.75
			// units wide.
			_reach = Mathf.Max(0.5f, reach);
			_colour = colour;

			// If the shader cannot be loaded there is no fire, but the embers and light still run.
			if (_material == null)
			{
				var shader = Resources.Load<Shader>("Shaders/Blast");
				if (shader != null) _material = new Material(shader) { name = "Blast" };
			}

			float size = _reach * 1.5f;
			if (_material != null)
			{
				var fire = new GameObject("Fire");
				fire.transform.SetParent(transform, false);
				fire.transform.localPosition = new Vector3(0f, 0.3f, 0f);
				fire.transform.localScale = new Vector3(size, size, 1f);
				_fire = fire.AddComponent<SpriteRenderer>();
				_fire.sprite = Square();
				_fire.sharedMaterial = _material;
				_fire.sortingLayerName = "Effects";
				_fire.sortingOrder = 32003;
				_block = new MaterialPropertyBlock();
				_fire.GetPropertyBlock(_block);
				_block.SetColor(ColourId, colour);
				// The shader gets a pixel count of 24 per unit, so reach 4 gives size 6 and 144
				// pixels.
				_block.SetFloat(PixelsId, Mathf.Round(size * 24f));
				_block.SetFloat(SeedId, Random.Range(0f, 50f));
				_block.SetFloat(SmokeId, smoke > 0f ? 1f : 0.5f);
				_block.SetFloat(AgeId, 0f);
				_fire.SetPropertyBlock(_block);
			}

			_embers = new Ember[16];
			for (int i = 0; i < _embers.Length; i++)
			{
				// Index plus jitter puts one ember in each of the 16 equal slices of the circle.
				float up = (i + Random.value) / _embers.Length * Mathf.PI * 2f;
				var e = new GameObject("Ember");
				e.transform.SetParent(transform, false);
				var look = e.AddComponent<SpriteRenderer>();
				look.sprite = Dot();
				look.sharedMaterial = Firearms.ShotLook.Unlit;
				look.sortingLayerName = "Effects";
				look.sortingOrder = 32004;
				// Speed scales with the square root of reach over 4: reach 4 gives factor 1, reach
				// 16 gives 2.
				_embers[i] = new Ember
				{
					Drawn = e.transform,
					Look = look,
					At = new Vector2(0f, 0.3f),
					// Scattered over the whole circle with a lift upwards.
					Velocity = new Vector2(Mathf.Cos(up), Mathf.Sin(up) * 0.7f + 0.5f)
						* Random.Range(2.5f, 7f) * Mathf.Sqrt(_reach / 4f),
					Lasts = Random.Range(0.35f, Life),
				};
			}

			var light = new GameObject("Blast light");
			light.transform.SetParent(transform, false);
			light.transform.localPosition = new Vector3(0f, 0.3f, 0f);
			_light = light.AddComponent<UnityEngine.Rendering.Universal.Light2D>();
			_light.lightType = UnityEngine.Rendering.Universal.Light2D.LightType.Point;
			_light.pointLightInnerRadius = _reach * LightLasts;
			_light.pointLightOuterRadius = _reach * 2.6f;
			_light.falloffIntensity = 0.5f;
			_light.color = Color.Lerp(colour, Color.white, 0.35f);
			_bright = 3.2f;
			_light.intensity = _bright;
			light.AddComponent<WorldLight.LightHeight>().size = 0.6f;

			// Places the embers and sets the light at once instead of waiting a frame; this also
			// adds one frame's time to the age.
			Update();
		}

		static Sprite Square()
		{
			if (_square != null) return _square;
			var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "Blast square" };
			var pixels = new Color32[16];
			for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 255);
			tex.SetPixels32(pixels);
			tex.Apply();
			// Four pixels at 4 per unit make a one-unit quad, so the fire's scale is its world
			// size.
			_square = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f, 0, SpriteMeshType.FullRect);
			return _square;
		}

		static Sprite Dot()
		{
			if (_dot != null) return _dot;
			var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
			tex.filterMode = FilterMode.Point;
			tex.name = "Blast ember";
			var white = new Color32(255, 255, 255, 255);
			tex.SetPixels32(new[] { white, white, white, white });
			tex.Apply();
			// Two pixels at 48 per unit are 1/24 unit, the same grid the embers snap to.
			_dot = Sprite.Create(tex, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f), 48f);
			return _dot;
		}

		void Update()
		{
			float dt = Time.deltaTime;
			_age += dt;
			float t = Mathf.Clamp01(_age / Life);
			// Destroying the root also removes the fire, embers and light, which are its children.
			if (t >= 1f) { Destroy(gameObject); return; }

			if (_fire != null)
			{
				_fire.GetPropertyBlock(_block);
				_block.SetFloat(AgeId, t);
				_fire.SetPropertyBlock(_block);
			}

			if (_light != null)
			{
				// Squared fade: at age 0.2, f is 0.5 and intensity is 3.2 × 0.25 = 0.8.
				float f = 1f - Mathf.Clamp01(_age / LightLasts);
				_light.intensity = _bright * f * f;
				_light.enabled = f > 0f;
			}

			for (int i = 0; i < _embers.Length; i++)
			{
				var e = _embers[i];
				float n = _age / e.Lasts;
				// Each ember ends at its own lifetime, before the whole effect does.
				if (n >= 1f) { if (e.Look.enabled) e.Look.enabled = false; continue; }

				// Gravity and a drag that lets them slow down, so they rise and come back down rather
				// than only spreading out.
				e.Velocity += Vector2.down * (9f * dt);
				// At 60 frames per second this takes about 3% of the speed each frame.
				e.Velocity *= 1f / (1f + 1.8f * dt);
				e.At += e.Velocity * dt;
				// Ember is a struct, so the changed copy is written back.
				_embers[i] = e;

				// Snapped to the pixel grid.
				e.Drawn.localPosition = new Vector3(
					Mathf.Round(e.At.x * 24f) / 24f,
					Mathf.Round(e.At.y * 24f) / 24f,
					0f);
				// White to the blast colour over the first 30% of life, then toward a dark red.
				e.Look.color = n < 0.3f
					? Color.Lerp(Color.white, _colour, n / 0.3f)
					: Color.Lerp(_colour, new Color(0.45f, 0.1f, 0.05f, 1f), (n - 0.3f) / 0.7f);
			}
		}
	}
}
