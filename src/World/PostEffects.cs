using Core;
using Net.Bodies;
using Camera;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace World
{
	/// Grading over the authored scene. Sits on the scene's global Volume, adds the
	/// ColorAdjustments, SplitToning, FilmGrain, Tonemapping, WhiteBalance, Vignette,
	/// ChromaticAberration, LensDistortion and ColorCurves it lacks, and drives them each
	/// frame from the player's state, the weather, the time of day and
	/// `WorldLight.WorldGrading`, which is layered on top.
	public class PostEffects : MonoBehaviour
	{
		[Header("Base Look")]
		[Tooltip("Contrast added on top of the scene's own, -100 to 100.")]
		[Range(-50f, 50f)] public float contrast = 12f;
		[Tooltip("Saturation added on top, -100 to 100.")]
		[Range(-50f, 50f)] public float saturation = -12f;
		[Tooltip("Colour drained out of the world as the player bleeds, at the point of fainting.")]
		[Range(0f, 100f)] public float bloodDrain = 75f;
		[Tooltip("Shadows lean this colour.")]
		public Color shadowTone = new Color(0.42f, 0.47f, 0.62f);
		[Tooltip("Highlights lean this colour.")]
		public Color highlightTone = new Color(1f, 0.9f, 0.74f);
		[Range(0f, 1f)] public float grain = 0.15f;
		[Tooltip("Neutral tonemapping - evens out the brights that the bloom pushes past white.")]
		public bool tonemap = true;

		[Header("Autumn")]
		[Tooltip("How far the picture is graded for the autumn: greens turned toward yellow and olive, yellows toward orange, the reds, oranges and yellows richer and the cold hues duller, gold highlights, warmer. 0 is as painted.")]
		[Range(0f, 1f)] public float autumn = 1f;
		[Tooltip("Warmth it adds at full, white balance.")]
		[Range(0f, 40f)] public float autumnWarmth = 10f;
		[Tooltip("Shadows lean this colour at full autumn, in place of the shadow tone.")]
		public Color autumnShadows = new Color(0.47f, 0.47f, 0.53f);
		[Tooltip("Highlights lean this colour at full autumn, in place of the highlight tone.")]
		public Color autumnHighlights = new Color(1f, 0.84f, 0.62f);
		float _curvesFor = -1f;

		// The autumn turn by hue: where on the wheel, the hue shift and the saturation
		// multiple at full autumn.
		static readonly (float at, float hue, float sat)[] Turn = new (float, float, float)[] {
			(0f,    0.000f, 1.12f),   // pink
			(0.07f, 0.000f, 1.25f),   // red
			(0.15f,-0.015f, 1.15f),   // orange
			(0.25f,-0.045f, 0.9f),    // yellow - toward gold
			(0.33f,-0.05f,  0.85f),   // green - toward olive
			(0.42f,-0.03f,  0.78f),   // teal
			(0.52f, 0f,     0.75f),   // blue
			(0.64f, 0f,     0.78f),   // purple
			(0.82f, 0f,     0.95f)    // magenta
		};
		Color _baseVignetteColour = Color.black;

		[Header("Combat")]
		[Tooltip("How red and how strong the vignette flashes when the player is hurt.")] public Color hurtColour = new Color(0.55f, 0f, 0f);
		[Range(0f, 1f)] public float hurtVignette = 0.14f;
		[Tooltip("Below this share of health, the colour drains and the heartbeat starts.")]
		[Range(0f, 1f)] public float lowHealth = 0.35f;
		[Tooltip("How much colour is gone at no health left.")]
		[Range(0f, 100f)] public float lowHealthDrain = 60f;
		[Tooltip("How far the colours split on a hit taken; a landed kill is half of it.")]
		[Range(0f, 1f)] public float hitAberration = 0.12f;

		[Header("Weather & Time")]
		[Tooltip("How much colour rain, fog and snow take out at their fullest.")]
		[Range(0f, 50f)] public float wetDrain = 18f;
		[Tooltip("How much cooler it goes in bad weather, white balance.")]
		[Range(0f, 50f)] public float wetCool = 12f;
		[Tooltip("How much warmer it goes around dawn and dusk.")]
		[Range(0f, 50f)] public float goldenWarmth = 22f;
		[Tooltip("How far a lightning flash brightens the exposure.")]
		[Range(0f, 3f)] public float lightningFlare = 1.2f;

		[Header("Visor")]
		[Tooltip("Colour drained with the visor down.")]
		[Range(0f, 100f)] public float visorDrain = 30f;
		[Tooltip("Fisheye through the visor - the world bulging in the slit. Negative pinches instead.")]
		[Range(-1f, 1f)] public float visorFisheye = 0.12f;
		[Tooltip("Colour fringing at the very edges.")]
		[Range(0f, 1f)] public float visorFringe = 0.12f;
		[Tooltip("Grain added - breath fogging the steel.")]
		[Range(0f, 1f)] public float visorGrain = 0.25f;
		[Tooltip("Vignette added with the visor down.")]
		[Range(0f, 1f)] public float visorVignette = 0.12f;
		[Tooltip("How much darker it is inside the helmet.")]
		public float visorDark = 0.2f;
		void Visor(float shut)
		{
			// With the visor up and no concussion, the lens sits back at the profile's own
			// values; a concussion rocks it either way.
			float seeing = Player.Concussion.PlayerLevel;
			// Two sines at unrelated rates, so the sway does not repeat visibly. Its peak is 0.55
			// times the concussion level.
			float rock = seeing > 0.001f
				? Mathf.Sin(Time.time * 1.3f) * 0.45f * seeing
				  + Mathf.Sin(Time.time * 3.1f) * 0.1f * seeing
				: 0f;
			float bulge = visorFisheye * Player.Visor.PlayerFeel.Bulge;
			_lens.intensity.Override(Mathf.Clamp(_baseLens + bulge * shut + rock, -1f, 1f));
			// The scale is kept above zero whatever the bulge and sway.
			_lens.scale.Override(Mathf.Max(0.01f, _baseLensScale
				- Mathf.Abs(bulge) * 0.15f * shut - Mathf.Abs(rock) * 0.2f));
		}
		LensDistortion _lens;
		float _baseLens, _baseLensScale;
		Damagable _playerHealth;

		/// How firmly the last hit landed, dying away over a moment.
		static float _flinchHard, _flinchAt = float.NegativeInfinity;
		public static void Flinch(float hard)
		{
			_flinchAt = Time.time;
			_flinchHard = Mathf.Clamp01(hard);
		}
		static float Flinched
		{
			get
			{
				float t = Time.time - _flinchAt;
				// Before any flinch, `_flinchAt` is negative infinity, so `t` is infinite and
				// nothing shows.
				if (t < 0f || t > 0.6f) return 0f;
				// A snap in, a longer fall away - not a blink.
				return _flinchHard * (t < 0.04f ? t / 0.04f : Mathf.Exp(-(t - 0.04f) / 0.11f));
			}
		}

		// ------------------------------------------------------------------
		// Installs itself at load.
		// ------------------------------------------------------------------

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Appear()
		{
			if (Headless.Active) return;
			// Every scene carries its own global volume, so set up per scene.
			SceneManager.sceneLoaded -= Loaded;
			SceneManager.sceneLoaded += Loaded;
			Ensure();
		}

		static void Loaded(Scene scene, LoadSceneMode mode) => Ensure();

		static void Ensure()
		{
			// Only one instance is kept among the loaded scenes; the check on each load stops a
			// second from being added.
			if (Object.FindAnyObjectByType<PostEffects>() != null) return;
			foreach (var volume in Object.FindObjectsByType<Volume>())
				if (volume.isGlobal)
				{
					// Right on the scene's own global volume, so the profile it ships carries
					// over; `Start` adds whatever the profile does not already have.
					volume.gameObject.AddComponent<PostEffects>();
					return;
				}
		}

		void Start()
		{
			_volume = GetComponent<Volume>();
			if (_volume == null) foreach (var volume in Object.FindObjectsByType<Volume>())
					if (volume.isGlobal) { _volume = volume; break; }
			if (_volume == null)
			{
				// Without a volume there is nothing to drive. `Update` also stays out, since
				// `_colour` is never set.
				enabled = false;
				return;
			}
			var profile = _volume.profile;
			_colour = Get<ColorAdjustments>(profile);
			_split = Get<SplitToning>(profile);
			_grain = Get<FilmGrain>(profile);
			_tonemapping = Get<Tonemapping>(profile);
			_balance = Get<WhiteBalance>(profile);
			_vignette = Get<Vignette>(profile);
			_aberration = Get<ChromaticAberration>(profile);
			_lens = Get<LensDistortion>(profile);
			_curves = Get<ColorCurves>(profile);
			// Bloom is never added, only switched: `Update` turns whatever the profile has
			// on and off with the effects detail.
			profile.TryGet(out _bloom);
			// Parameters the profile does not override take the component's neutral value as the
			// base the effects add to.
			_baseLens = _lens.intensity.overrideState ? _lens.intensity.value : 0f;
			_baseLensScale = _lens.scale.overrideState ? _lens.scale.value : 1f;
			_baseVignette = _vignette.intensity.overrideState ? _vignette.intensity.value : 0f;
			_baseVignetteColour = _vignette.color.overrideState ? _vignette.color.value : Color.black;
			_baseAberration = _aberration.intensity.overrideState ? _aberration.intensity.value : 0f;
			// Smoothness is at least 0.6, so the hurt and visor vignette stays soft however hard
			// the profile's own is.
			_baseSmoothness = Mathf.Max(_vignette.smoothness.overrideState ? _vignette.smoothness.value : 0.2f, 0.6f);
			_grain.type.Override(FilmGrainLookup.Thin1);
			// Read only here, so changing `tonemap` later has no effect.
			_tonemapping.mode.Override(tonemap ? TonemappingMode.Neutral : TonemappingMode.None);
			_split.shadows.Override(ShadowTone);
			_split.highlights.Override(HighlightTone);
			Autumn(_curves);

			// The picture answers hits to and from the player, and the kills that follow.
			Damagable.AnyDamaged += Damaged;
			WeaponDamage.PastGuard += PastGuard;
			Damagable.AnyDied += Died;
		}

		void OnDestroy()
		{
			Damagable.AnyDamaged -= Damaged;
			WeaponDamage.PastGuard -= PastGuard;
			Damagable.AnyDied -= Died;
			// The curves hold textures of their own, freed by hand.
			_hueShift?.Release();
			_hueSaturation?.Release();
		}

		Volume _volume;
		ColorAdjustments _colour;
		SplitToning _split;
		FilmGrain _grain;
		Tonemapping _tonemapping;
		WhiteBalance _balance;
		Vignette _vignette;
		ChromaticAberration _aberration;
		ColorCurves _curves;
		Bloom _bloom;
		float _baseVignette, _baseAberration;
		// The "hue versus hue" and "hue versus sat" curves: hue on x from 0 to 1, y the
		// shift (0.5 = unchanged) and the saturation multiple (0.5 = unchanged).
		UnityEngine.Rendering.TextureCurve _hueShift, _hueSaturation;

		Color ShadowTone => Color.Lerp(shadowTone, autumnShadows, autumn);
		Color HighlightTone => Color.Lerp(highlightTone, autumnHighlights, autumn);

		// Rebuilds the hue curves only when the autumn amount or the curves component changed.
		void Autumn(ColorCurves curves)
		{
			// Each rebuild makes new textures, so it is skipped unless something changed.
			// `_curvesFor` starts at -1, outside the 0 to 1 range, so the first call always
			// builds.
			if (curves == null || ((curves == _curvesOn) && Mathf.Approximately(_curvesFor, autumn))) return;
			_curvesFor = autumn;
			_curvesOn = curves;
			var shift = new Keyframe[Turn.Length];
			var sat = new Keyframe[Turn.Length];
			for (int i = 0; i < Turn.Length; i++)
			{
				// For green's -0.05 at full autumn the key is 0.45. At zero autumn every key is
				// 0.5, which leaves hue unchanged.
				shift[i] = new Keyframe(Turn[i].at, 0.5f + Turn[i].hue * autumn);
				// The saturation multiple is eased toward 1 as autumn falls. With red's 1.25 at
				// full autumn the key is 0.625, at half autumn 0.5 × 1.125 = 0.5625, and at zero
				// 0.5, which leaves it unchanged.
				sat[i] = new Keyframe(Turn[i].at, 0.5f * (1f + (Turn[i].sat - 1f) * autumn));
			}
			// The old textures are released before they are replaced, or each rebuild would keep
			// its predecessor's alive.
			_hueShift?.Release();
			_hueSaturation?.Release();
			// Looping, so the hue wheel wraps and magenta at 0.82 blends back into pink at 0.
			_hueShift = new UnityEngine.Rendering.TextureCurve(shift, 0.5f, true, new Vector2(0f, 1f));
			_hueSaturation = new UnityEngine.Rendering.TextureCurve(sat, 0.5f, true, new Vector2(0f, 1f));
			curves.hueVsHue.Override(_hueShift);
			curves.hueVsSat.Override(_hueSaturation);
		}
		ColorCurves _curvesOn;

		static T Get<T>(VolumeProfile profile) where T : VolumeComponent
		{
			// Added with no parameter overridden; a parameter only takes effect once `Override` is
			// called on it.
			if (!profile.TryGet(out T component)) component = profile.Add<T>(overrides: false);
			// On, whatever state the profile left it in.
			component.active = true;
			return component;
		}

		// ------------------------------------------------------------------
		// What the player carries: pain from being hit, a kick from hits taken and landed.
		// ------------------------------------------------------------------

		float _painTarget, _pain, _kickTarget, _kick, _beat;
		PlayerMovement _player;
		int _localSeen;

		void Damaged(Damagable victim, Character attacker, float damage)
		{
			FindPlayer();
			if (_player == null) return;
			// Damage of 30 or more counts as a full hit; 15 counts as 0.5.
			float part = Mathf.Clamp01(damage / 30f);
			// A hit taken always hurts and kicks. A hit landed only kicks above 0.6, meaning more
			// than 18 damage.
			if (victim != null && victim.Owner == _player)
			{
				// A 15-damage hit adds 0.25 + 0.5 × 0.35 = 0.425 of pain, capped at 1.
				_painTarget = Mathf.Clamp01(_painTarget + 0.25f + part * 0.35f);
				_kickTarget = Mathf.Max(_kickTarget, 0.3f + part * 0.4f);
			}
			else if (attacker == _player && part > 0.6f)
				_kickTarget = Mathf.Max(_kickTarget, part * 0.25f);
		}

		// A blow past the guard to the player kicks hard, whatever its damage.
		void PastGuard(Character victim, Character attacker)
		{
			FindPlayer();
			if (_player != null && victim == _player)
				_kickTarget = Mathf.Max(_kickTarget, 0.9f);
		}

		void Died(Damagable victim)
		{
			if (victim != null && victim.LastAttacker != null
				&& victim.LastAttacker == _player)
				_kickTarget = Mathf.Max(_kickTarget, 0.35f);
		}

		void FindPlayer()
		{
			// Searched again only when there is no player or the local binding has changed.
			if (_player != null && !LocalBinding.Changed(ref _localSeen)) return;
			_player = PlayerMovement.Find();
			_playerHealth = _player != null ? _player.GetComponentInChildren<Damagable>(includeInactive: true) : null;
		}

		void Update()
		{
			if (_colour == null) return;
			if (_bloom != null) _bloom.active = Detail.Effects;
			FindPlayer();
			float dt = Time.deltaTime;
			// The targets fade on their own: a full pain target empties in about 8.3 s, a full
			// kick target in 1.25 s. The shown levels rise toward them faster than they fall.
			_painTarget = Mathf.MoveTowards(_painTarget, 0f, dt * 0.12f);
			_pain = Mathf.MoveTowards(_pain, _painTarget, dt * (_pain < _painTarget ? 0.4f : 0.2f));
			_kickTarget = Mathf.MoveTowards(_kickTarget, 0f, dt * 0.8f);
			_kick = Mathf.MoveTowards(_kick, _kickTarget, dt * (_kick < _kickTarget ? 2f : 0.6f));

			float hp = _playerHealth != null && _playerHealth.MaxHealth > 0f
				? Mathf.Clamp01(_playerHealth.Health / _playerHealth.MaxHealth) : 1f;
			// 0 at or above `lowHealth`, rising to 1 at no health. With 0.35, health at 0.175
			// gives 0.5. The `lowHealth > 0` check avoids a division by zero.
			float hurt = lowHealth > 0f ? Mathf.Clamp01(1f - hp / lowHealth) : 0f;
			float hurting = Mathf.Max(_pain, hurt);

			// The heartbeat, quickening with the hurt. Past a quarter it shakes the camera
			// once a beat, and it pulses the vignette.
			float wasBeat = Mathf.Repeat(_beat, 1f);
			// From 0.7 to 1.2 beats a second, which is 42 to 72 a minute.
			_beat += dt * Mathf.Lerp(0.7f, 1.2f, hurting);
			float beat = Mathf.Repeat(_beat, 1f);
			// Fires once a beat, on the frame the phase crosses a quarter.
			if (hurting > 0.25f && beat >= 0.25f && wasBeat < 0.25f)
				CameraShaker.Shake(CameraShaker.Kind.Heartbeat, hurting);
			// A raised cosine, 0 at the start of the beat and 1 at the half. Squaring it sharpens
			// the peak.
			float lub = 0.5f - 0.5f * Mathf.Cos(beat * Mathf.PI * 2f);
			float beatLevel = lub * lub * hurting;

			var weather = WeatherSystem.Instance;
			float wet = weather != null
				? Mathf.Clamp01(Mathf.Max(weather.Rain, weather.Fog, weather.Snow)) : 0f;
			float flash = weather != null ? weather.Flash : 0f;
			float golden = Golden();

			// Bad weather flattens the contrast; `WorldGrading` layers its own on top and
			// leans the split toward its night shadows and golden highlights.
			WorldLight.WorldGrading.LayeredOnTop();
			_colour.contrast.Override(Mathf.Clamp(contrast - wet * 6f
				+ WorldLight.WorldGrading.Contrast, -100f, 100f));
			_split.shadows.Override(Color.Lerp(ShadowTone, WorldLight.WorldGrading.NightShadows,
				WorldLight.WorldGrading.NightShade));
			_split.highlights.Override(Color.Lerp(HighlightTone, WorldLight.WorldGrading.GoldenHighlights,
				WorldLight.WorldGrading.GoldenLight));
			Autumn(_curves);

			// The player's head injury, and how far the player's visor is shut.
			float headless = _player != null && _player.Impairment != null
				? _player.Impairment.Head : 0f;
			float shut = Player.Visor.PlayerShut; var feel = Player.Visor.PlayerFeel;
			Visor(shut);

			// A cut bleeds: colour drains out of the picture, the vignette swells and the
			// grain picks up.
			float blood = _player != null && _player.Wounds != null ? _player.Wounds.BloodLost : 0f;

			// Blood loss pulses slowly; a hurt head tolls in and out.
			float pain = blood > 0.01f ? blood * (0.75f + 0.25f * Mathf.Sin(Time.time * 0.8f)) : 0f;
			float toll = headless > 0.01f ? (Mathf.Sin(Time.time * 0.9f) * 0.5f + 0.5f) * headless : 0f;

			// Concussion: the picture darkens and fringes, swaying, and its flash blows it out.
			float stunned = Concussion.PlayerLevel;
			float flared = Concussion.PlayerFlash;
			float dizzy = stunned > 0.001f
				? stunned * (0.7f + 0.3f * Mathf.Sin(Time.time * 2.2f)) : 0f;

			// The Rush: the picture swells warm, bright and fringed as it builds.
			float rush = Rush.Level;
			float rushGlow = rush * (0.6f + 0.4f * Rush.Pulse);
			_colour.hueShift.Override(rush * 22f * Rush.Swell);

			// The square root makes early bleeding show: a quarter of the blood lost drains 0.5 ×
			// 75 = 37.5.
			float lost = Mathf.Sqrt(blood) * bloodDrain;
			// Everything that takes colour out, added up, never below -100.
			_colour.saturation.Override(Mathf.Max(-100f, rush * 55f + saturation - wet * wetDrain - hurt * lowHealthDrain - headless * 25f - stunned * 45f - lost - pain * 15f - shut * visorDrain * feel.Grey
				+ WorldLight.WorldGrading.Saturation));
			_colour.postExposure.Override(flash * lightningFlare - hurt * 0.35f - pain * 0.6f
				- shut * visorDark * feel.Dark + flared * 1.6f - dizzy * 0.35f + rushGlow * 0.35f);

			// Dawn and dusk warm the picture unless `WorldGrading` is in charge.
			float colourTurn = WorldLight.WorldGrading.Active ? 0f : golden * goldenWarmth;
			_balance.temperature.Override(Mathf.Clamp(autumn * autumnWarmth + colourTurn - wet * wetCool
				+ WorldLight.WorldGrading.Temperature, -100f, 100f));

			// Grain only at full detail.
			float grainOn = Core.Detail.Scale >= 0.99f ? 1f : 0f;
			_grain.intensity.Override(Mathf.Clamp01(grain + hurt * 0.2f + pain * 0.35f + shut * visorGrain * feel.Grain) * grainOn);
			float injury = Mathf.Clamp01(hurting * 0.7f + beatLevel * 0.3f);
			float flinch = Flinched;
			_vignette.intensity.Override(Mathf.Clamp01(_baseVignette + injury * hurtVignette
				+ hurt * 0.04f + pain * 0.3f + shut * visorVignette * feel.Dark + dizzy * 0.45f
				+ flinch * 0.15f));
			_vignette.smoothness.Override(_baseSmoothness);
			// At most 70% of the way to the hurt colour, since `injury` never exceeds 1.
			_vignette.color.Override(Color.Lerp(_baseVignetteColour, hurtColour, injury * 0.7f));
			// The colours split on a hit, a hurt head, the visor, a stun or a flinch - and
			// the Rush's fringe rides over it.
			_aberration.intensity.Override(Mathf.Clamp01(_baseAberration + _kick * hitAberration
				+ toll * 0.25f + shut * visorFringe * feel.Smear + stunned * 0.8f + flared * 0.5f + flinch * 0.15f
				+ rushGlow * 0.7f));
		}
		float _baseSmoothness;

		// How near it is to dawn or dusk, strongest at 6:30 and 19:00.
		static float Golden()
		{
			var clock = WorldClock.Instance;
			if (clock == null) return 0f;
			float h = clock.Hours;
			// A linear ramp over 1.5 hours either side. At 6:00 it is 1 - 0.5 / 1.5 ≈ 0.67, and
			// outside 5:00 to 8:00 it is 0.
			float dawn = Mathf.Clamp01(1f - Mathf.Abs(h - 6.5f) / 1.5f);
			float dusk = Mathf.Clamp01(1f - Mathf.Abs(h - 19f) / 1.5f);
			return Mathf.Max(dawn, dusk);
		}
	}
}
