using Core;
using Environment;
using UnityEngine;
using World;

namespace Audio
{
	/// <summary>The birds that live around the village: a call from one of the ground AROUND you — the
	/// robin behind the wall, the blackbird across the orchard, the crows going over — and most of them
	/// only with the day. What makes a forest morning is not birdsong as such but that each call comes
	/// from somewhere and goes; the <see cref="InteriorZone"/> turns birds down under a roof.</summary>
	public class BirdCalls : MonoBehaviour
	{
		const float Look = 1f;

		sealed class Bird
		{
			public string set;
			public float dawn, day, dusk, night;      // chances per minute at each time of day
			public float wood, open, village, water;  // how well each kind of ground around the ear suits it
			public bool firs;                          // heard only in spruce
			public bool song;                          // hushed more by bad weather
			/// <summary>
			/// The range a call's distance from the ear is drawn from. A zero range never calls.
			/// </summary>
			public Vector2 far;
			public float volume = 1f;
		}

		static readonly Bird[] Birds =
		{
			// The songbirds of the hedgerows and gardens.
			new() { set = "Robin", dawn = 5f, day = 1.5f, dusk = 4f, wood = .8f, open = .2f, village = .6f,
			        water = .2f, song = true, far = new Vector2(6f, 25f), volume = .8f },
			new() { set = "Blackbird", dawn = 3f, day = .8f, dusk = 4f, wood = .8f, open = .2f, village = .7f,
			        water = .2f, song = true, far = new Vector2(6f, 25f), volume = .8f },
			new() { set = "Finch", dawn = 3f, day = 2f, dusk = 1f, wood = .5f, open = .6f, village = .4f,
			        song = true, far = new Vector2(5f, 20f), volume = .7f },
			new() { set = "Sparrow", dawn = 4f, day = 3f, dusk = 2.5f, village = 1f,
			        song = true, far = new Vector2(4f, 18f), volume = .7f },
			new() { set = "Lark", dawn = .5f, day = .5f, open = 1f, song = true, far = new Vector2(10f, 30f), volume = .7f },

			// The wood's own birds.
			new() { set = "Firecrest", dawn = 2f, day = 1.5f, dusk = .5f, wood = 1f, firs = true,
			        song = true, far = new Vector2(4f, 14f), volume = .6f },
			new() { set = "Nutcracker", dawn = 1.5f, day = 1.5f, dusk = .5f, wood = 1f, firs = true,
			        far = new Vector2(10f, 35f) },
			new() { set = "Woodpecker", dawn = 1f, day = 1.2f, dusk = .3f, wood = 1f, village = .1f,
			        far = new Vector2(8f, 30f), volume = .8f },

			// The ground between, and above.
			new() { set = "Crow", dawn = 1.5f, day = 1.2f, dusk = 1.5f, wood = .3f, open = 1f, village = .6f,
			        water = .3f, far = new Vector2(15f, 45f) },
			new() { set = "Rook", dawn = 2f, day = .8f, dusk = 2.5f, wood = .2f, open = .8f, village = .7f,
			        far = new Vector2(15f, 45f) },
			new() { set = "Starling", dawn = 1f, day = 1f, dusk = 2f, open = .6f, village = .5f,
			        far = new Vector2(10f, 35f), volume = .8f },
			new() { set = "Raven", dawn = .4f, day = .4f, dusk = .2f, wood = .7f, open = .3f,
			        far = new Vector2(25f, 60f) },
			new() { set = "Magpie", dawn = .7f, day = .7f, dusk = .4f, wood = .2f, open = .4f, village = .7f,
			        far = new Vector2(10f, 30f), volume = .8f },
			new() { set = "Kestrel", dawn = .1f, day = .4f, open = 1f, village = .2f,
			        far = new Vector2(15f, 40f), volume = .8f },

			// Owls, and the wetland.
			new() { set = "TawnyOwl", dawn = .5f, dusk = 1f, night = 2.5f, wood = 1f, open = .3f, village = .5f,
			        far = new Vector2(15f, 50f) },
			new() { set = "LongEaredOwl", night = .6f, wood = .7f, open = .3f,
			        far = new Vector2(12f, 35f), volume = .8f },
			new() { set = "EagleOwl", dusk = .3f, night = .3f, wood = .6f, open = .1f,
			        far = new Vector2(30f, 80f) },
			new() { set = "BarnOwl", night = .7f, open = .3f, village = 1f,
			        far = new Vector2(10f, 35f), volume = .8f },
			new() { set = "Duck", dawn = 1.5f, day = 1f, dusk = 1.5f, night = .3f, water = 1f,
			        far = new Vector2(8f, 30f), volume = .8f },
			new() { set = "Geese", dawn = .2f, day = .15f, dusk = .25f, night = .15f, wood = .5f,
			        open = 1f, village = .7f, water = 1f, far = new Vector2(25f, 60f) },
		};

		static BirdCalls _instance;
		float _nextLook;
		VillageArea.Ring[] _villages = System.Array.Empty<VillageArea.Ring>();
		float _wood, _open, _village, _water;
		bool _firs;
		int _looks;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void Hook()
		{
			// Removing before adding keeps a repeated registration from subscribing twice.
			SoundSets.LevelWarm -= Warm;
			SoundSets.LevelWarm += Warm;
		}

		static void Warm()
		{
			foreach (var bird in Birds)
				SoundSets.Has("Birds/" + bird.set);
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Begin()
		{
			// Only one instance ever runs, and none without a screen.
			if (Headless.Active || _instance != null)
				return;

			var go = new GameObject("Bird Calls");
			// Kept across scene loads so the birds carry on from level to level.
			DontDestroyOnLoad(go);
			_instance = go.AddComponent<BirdCalls>();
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
				// The ground is read once a second, not every frame. The weather and the time of
				// day are read every frame.
				_nextLook = Time.time + Look;
				Where(ear);
			}

			// What the weather does to the birds: song falls nearly silent in a downpour, less so in
			// wind, fog and snow; the other calls carry on more.
			var weather = WeatherSystem.Instance;
			var rain = weather != null ? weather.Rain : 0f;
			var wind = weather != null ? weather.Wind : 0f;
			var fog = weather != null ? weather.Fog : 0f;
			var snow = weather != null ? weather.Snow : 0f;
			// Song and other calls fall off differently. In full rain song keeps 5% and other
			// calls keep 30%.
			var shut = (1f - 0.95f * rain) * (1f - 0.6f * wind)
			           * (1f - 0.3f * fog) * (1f - 0.8f * snow);
			var stir = (1f - 0.7f * rain) * (1f - 0.4f * wind)
			           * (1f - 0.2f * fog) * (1f - 0.3f * snow);
			// Fully under a roof, 40% of the calls remain.
			var indoors = 1f - 0.6f * InteriorZone.Amount;

			foreach (var bird in Birds)
			{
				// Spruce birds are skipped unless the last look found spruce.
				if (bird.firs && !_firs)
					continue;

				var perMinute = clock.Period switch
				{
					DayPeriod.Dawn => bird.dawn,
					DayPeriod.Day => bird.day,
					DayPeriod.Dusk => bird.dusk,
					_ => bird.night,
				};

				// A bird takes the one ground that suits it best, not a sum, so standing where
				// wood meets water never doubles it.
				var ground = Mathf.Max(Mathf.Max(bird.wood * _wood, bird.open * _open),
					Mathf.Max(bird.village * _village, bird.water * _water));
				// For a robin at dawn in deep wood in clear weather outdoors, this is 5 / 60 × 0.8
				// ≈ 0.067 a second, about one call every 15 s.
				var chance = perMinute / 60f * dt * ground * (bird.song ? shut : stir) * indoors;
				if (chance > 0f && Random.value < chance)
					Call(bird, ear);
			}
		}

		static void Call(Bird bird, Vector2 ear)
		{
			var from = Random.Range(bird.far.x, bird.far.y);
			// The call always lands at exactly the drawn distance, in a random direction.
			var at = ear + Random.insideUnitCircle.normalized * from;
			// Its reach is 1.6 times its distance, so every call reaches the ear.
			SoundSets.Play("Birds/" + bird.set, at, bird.volume * Random.Range(0.6f, 1f), from * 1.6f,
				1f, AudioBus.Ambience);
		}

		void Where(Vector2 ear)
		{
			// Round the village once, and again when the map does.
			if (++_looks % 10 == 0 || _villages.Length != VillageArea.All.Count)
				_villages = VillageArea.Round(null);

			// Sets _firs as well, which gates the spruce birds until the next look.
			_wood = ForestArea.Depth(ear, out _firs);

			// Inside a village fully, on its outskirts a little.
			_village = VillageArea.Covers(ear, _villages, 12f) ? 1f
				: VillageArea.Covers(ear, _villages, 30f) ? 0.4f : 0f;

			// A ShoreAt of 0 gives 1 and −15 or lower gives 0; positive values clamp to 1. With no
			// water areas there is no water ground at all.
			_water = WaterArea.All.Count > 0 ? Mathf.Clamp01(1f + WaterArea.ShoreAt(ear) / 15f) : 0f;

			// Whatever is neither wood nor village is open ground.
			_open = Mathf.Clamp01(1f - Mathf.Max(_wood, _village));
		}
	}
}
