/*
 * Plays cricket chirps at random points around the listener. One persistent component, made after
 * scene load unless headless, samples the ground at the ear once a second into a single grass
 * factor. Every frame, that factor, the time of day, the weather and the indoor amount set a
 * chance of one chirp.
 */
using Core;
using Environment;
using UnityEngine;
using World;

namespace Audio
{
	/// <summary>Crickets in the grass, mostly at night. They live where there is grass, fewer in a wood
	/// or a town. <see cref="InteriorZone"/> turns them down indoors.</summary>
	public class Insects : MonoBehaviour
	{
		/// <summary>
		/// Seconds of game time between calls to Where.
		/// </summary>
		const float Look = 1f;
		/// <summary>
		/// Chirps per minute by time of day; at night with full grass and still weather, a 60 fps
		/// frame has 70 / 60 / 60 ≈ 0.019 chance.
		/// </summary>
		const float Night = 70f;
		const float Dusk = 55f;
		const float Day = 8f;
		const float Dawn = 4f;

		static Insects _instance;
		float _nextLook;
		float _grass;
		VillageArea.Ring[] _villages = new VillageArea.Ring[0];
		int _looks;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void Hook()
		{
			// Removing before adding keeps a repeated hook from subscribing Warm twice.
			SoundSets.LevelWarm -= Warm;
			SoundSets.LevelWarm += Warm;
		}

		static void Warm() { SoundSets.Has("Ambience/Cricket"); }

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Begin()
		{
			if (_instance != null || Headless.Active)
				return;

			var go = new GameObject("Insects");
			DontDestroyOnLoad(go);
			_instance = go.AddComponent<Insects>();
		}

		void Update()
		{
			var clock = WorldClock.Instance;
			var dt = Time.deltaTime;
			if (clock == null || dt <= 0f)
				return;

			var ear = SoundSets.Ear;
			if (ear.x == float.MaxValue)
				return;

			if (Time.time >= _nextLook)
			{
				_nextLook = Time.time + Look;
				Where(ear);
			}

			// No insects in heavy rain or snow, and fewer when wind drowns out anything this small.
			var weather = WeatherSystem.Instance;
			var rain = weather != null ? weather.Rain : 0f;
			var wind = weather != null ? weather.Wind : 0f;
			var fog = weather != null ? weather.Fog : 0f;
			var snow = weather != null ? weather.Snow : 0f;
			// Rain of 0.25 or more silences them fully, as does any snow above 0.05.
			var quiet = Mathf.Clamp01(1f - rain * 4f) * (1f - 0.7f * wind) * (1f - 0.4f * fog)
			            * (snow > 0.05f ? 0f : 1f);

			var rate = clock.Period switch
			{
				DayPeriod.Dawn => Dawn,
				DayPeriod.Day => Day,
				DayPeriod.Dusk => Dusk,
				_ => Night,
			};
			// Scaling by dt keeps the rate per second independent of frame rate while the chance
			// stays below 1.
			var chance = rate / 60f * dt * _grass * quiet * (1f - 0.75f * InteriorZone.Amount);
			if (chance > 0f && Random.value < chance)
				Chirp(ear);
		}

		static void Chirp(Vector2 ear)
		{
			var from = Random.Range(2.5f, 16f);
			var at = ear + Random.insideUnitCircle.normalized * from;
			// The audible range is 1.5 times the chirp's distance, so a farther chirp also carries
			// farther.
			SoundSets.Play("Ambience/Cricket", at, Random.Range(0.45f, 1f), from * 1.5f,
				Random.Range(0.9f, 1.12f), AudioBus.Ambience);
		}

		void Where(Vector2 ear)
		{
			// The village list is rebuilt every tenth look, or sooner when the village count
			// changes.
			if (++_looks % 10 == 0 || _villages.Length != VillageArea.All.Count)
				_villages = VillageArea.Round(null);

			var wood = ForestArea.Depth(ear, out _);
			var town = VillageArea.Covers(ear, _villages, 12f) ? 1f : 0f;

			// A thicket of 0 gives 0.4; 0.3 or more gives the full 1.
			var grass = Mathf.Clamp01(0.4f + Grass.Thicket(ear) / 0.5f);

			// For example, full grass deep in a wood outside any town gives 1 × 0.25 × 1 = 0.25.
			_grass = grass * (1f - 0.75f * wood) * (1f - 0.8f * town);
		}
	}
}
