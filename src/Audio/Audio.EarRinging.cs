using Core;
using UnityEngine;

namespace Audio
{
	/// <summary>High tinnitus after a close loud shot, kept in the character's head well after the shot itself is gone.</summary>
	public sealed class EarRinging : MonoBehaviour
	{
		public const string Pref = "Setting.EarRinging";
		const int Rate = 44100;
		const float Reach = 20f;

		static EarRinging _instance;

		/// <summary>Whether the ringing is switched on in the settings.</summary>
		public static bool On
		{
			get => PlayerPrefs.GetInt(Pref, 1) == 1;
			set => PlayerPrefs.SetInt(Pref, value ? 1 : 0);
		}

		/// <summary>How much the ring is on right now.</summary>
		public static float Level => _instance == null ? 0f : _instance._level;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics() => _instance = null;

		/// <summary>A shot went off at this point: <paramref name="loud"/> is how violent it was. Close and
		/// loud rings; far and quiet barely touches it.</summary>
		public static void Blast(Vector2 at, float loud)
		{
			if (Headless.Active || loud <= 0f || !On)
				return;

			// Distance is stretched by 1.2, so the effective reach is 20 / 1.2 ≈ 16.7.
			var dist = Vector2.Distance(SoundSets.Ear, at) * 1.2f;
			var near = 1f - Mathf.Clamp01(dist / Reach);
			if (near <= 0f)
				return;

			// A blast of loud 1 at 5 units gives near 0.7 and 0.7^1.6 ≈ 0.565, or 0.79 fully
			// indoors.
			var hard = Mathf.Clamp01(loud * Mathf.Pow(near, 1.6f) * Mathf.Lerp(1f, 1.4f, InteriorZone.Amount));
			if (hard < 0.05f)
				return;

			// The object exists only after the first blast strong enough to ring.
			if (_instance == null)
			{
				var go = new GameObject("Ear Ringing");
				DontDestroyOnLoad(go);
				_instance = go.AddComponent<EarRinging>();
			}

			_instance.Ring(hard);
		}

		AudioSource _source;
		float _level;
		float _hard, _hold, _seconds;
		float _attack, _dullAttack;

		/// <summary>A short hold, then a fade over 4 to 10 seconds, the harder the longer. While it rings
		/// <see cref="Audio.AudioMix.Dull"/> also muffles the whole mix in step with it.</summary>
		void Ring(float hard)
		{
			// Each new shot feeds in on top of the ring, so back to back calls keep it up.
			var booting = _level > 0.02f;
			// While ringing, a new shot adds 20% of itself on top of the stronger of old and new,
			// capped at 1.
			_hard = Mathf.Clamp01(Mathf.Max(_hard, hard) + (booting ? hard * 0.2f : 0f));
			// Hard 0.5 gives a 0.8 s hold and a 7 s fade rate. The rate is fixed here, so the fade
			// takes _hard × _seconds from its current level.
			_seconds = Mathf.Lerp(4f, 10f, _hard);
			_hold = 0.5f + _hard * 0.6f;

			// From silence, the attack starts over.
			if (!booting)
				_attack = _dullAttack = 0f;

			if (_source == null)
			{
				_source = gameObject.AddComponent<AudioSource>();
				_source.clip = Tone();
				_source.loop = true;
				_source.spatialBlend = 0f;
				_source.playOnAwake = false;
				_source.volume = 0f;
				AudioMix.Route(_source, AudioBus.Interface);
				// The "Effects" group replaces the routed group when the mixer has one.
				_source.outputAudioMixerGroup = AudioMix.Named("Effects") ?? _source.outputAudioMixerGroup;
				_source.ignoreListenerPause = false;   // hearing damage stops with the world, not over it
			}

			if (!_source.isPlaying)
				_source.Play();
		}

		void Update()
		{
			if (_source == null || !_source.isPlaying)
				return;

			// The attack and the fade run on real time.
			var dt = Time.unscaledDeltaTime;

			// A paused game doesn't age the ring.
			if (AudioListener.pause)
				return;

			// In over 0.25 s; the mix muffles in over 0.9 s.
			_attack = Mathf.Min(1f, _attack + dt / 0.25f);
			_dullAttack = Mathf.Min(1f, _dullAttack + dt / 0.9f);
			if (_hold > 0f)
				_hold -= dt;
			else
				_hard = Mathf.Max(0f, _hard - dt / _seconds);

			_level = _hard * Mathf.SmoothStep(0f, 1f, _attack);
			// Volume follows the square of the level: level 0.5 plays at 0.225.
			_source.volume = _level * _level * 0.9f;
			// Up to −16 on the mix at full hardness, reached over the slower dull attack.
			AudioMix.Dull(-16f * _hard * Mathf.SmoothStep(0f, 1f, _dullAttack));

			if (_hard <= 0f)
			{
				_source.Stop();
				_level = 0f;
				// The muffling is lifted the moment the ring ends.
				AudioMix.Dull(0f);
			}
		}

		/// <summary>
		/// Lifts the muffling if the object goes away mid-ring.
		/// </summary>
		void OnDisable() => AudioMix.Dull(0f);

		/// <summary>2 s of high tone, looped.</summary>
		static AudioClip Tone()
		{
			// 88,200 mono samples.
			var count = 2 * Rate;
			var data = new float[count];

			// Two sines 1.5 Hz apart — restless, not a pure tone — and a faint overtone above.
			const float tau = Mathf.PI * 2f;
			for (var i = 0; i < count; i++)
			{
				var s = i / (float)Rate;
				// Over 2 s each sine runs a whole number of cycles (8200, 8203, 12300), so the
				// loop seam has no click. The 1.5 Hz beat completes 3 cycles per loop.
				data[i] = 0.06f * Mathf.Sin(tau * 4100f * s)
				          + 0.04f * Mathf.Sin(tau * 4101.5f * s)
				          + 0.012f * Mathf.Sin(tau * 6150f * s);
			}

			var clip = AudioClip.Create("Ear Ringing", count, 1, Rate, false);
			clip.SetData(data, 0);
			return clip;
		}
	}
}
