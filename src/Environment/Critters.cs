using System;
using System.Collections.Generic;
using Animals;
using Audio;
using Core;
using Player;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using World;
using WorldLight;

namespace Environment
{
	using Camera = UnityEngine.Camera;
	/// <summary>
	/// The animals that show up unbidden: butterflies in daytime, fireflies after dark, flies over
	/// bodies, swarms and middens, bees around hives, crows and small birds that land, call and take
	/// flight when disturbed. Each is scheduled against the light, the weather and the camera's view.
	/// Everything is pixel sprites, placed on whole pixels of 0.03125 units.
	/// </summary>
	public class Critters : MonoBehaviour
	{
		const float Pixel = 0.03125f;
		const int MostButterflies = 8;
		const int MostFireflies = 26;
		const int MostCrows = 3;
		const int MostSparrows = 4;
		const int MostDeadFlies = 24;
		const float PileRound = 2.5f;
		const float Think = 0.25f;
		static Critters _instance;

		readonly List<Critter> _live = new List<Critter>();
		readonly Stack<Critter> _spare = new Stack<Critter>();
		readonly Dictionary<string, Sprite[]> _sprites = new Dictionary<string, Sprite[]>();
		readonly Dictionary<Player.Character, float> _diedAt = new Dictionary<Player.Character, float>();
		readonly Dictionary<Player.Character, float> _crowsBack = new Dictionary<Player.Character, float>();
		readonly List<(Vector2 where, float until)> _flushed = new List<(Vector2, float)>();
		readonly List<(Vector2 at, float range)> _heard = new List<(Vector2, float)>();
		readonly List<Player.Character> _gone = new List<Player.Character>();
		readonly List<Player.Character> _dead = new List<Player.Character>();
		readonly List<Vector2> _clouds = new List<Vector2>();
		/// <summary>The buzz over a flyswarm, a hive or a body: one source apiece, kept up while
		/// insects are there, then left to die away rather than cut off.</summary>
		readonly Dictionary<UnityEngine.Object, (AudioSource source, int kept)> _hums = new Dictionary<UnityEngine.Object, (AudioSource, int)>();
		readonly List<UnityEngine.Object> _quiet = new List<UnityEngine.Object>();
		Material _glowing;
		Material _litDefault;
		Sprite _shadowSmall, _shadowMid, _shadowBig;
		float _nextThink;
		Rect _view;
		bool _bare;
		int _butterflies, _fireflies, _crows, _sparrows;

		const float FlyQuiet = 0.3f;

		/// <summary>
		/// Runs once after the first scene loads. A single instance then survives scene changes,
		/// and none is made when Headless.Active.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Begin()
		{
			if (Headless.Active) return;
			if (_instance != null) return;
			var go = new GameObject("Critters");
			DontDestroyOnLoad(go);
			_instance = go.AddComponent<Critters>();
		}

		void OnEnable()
		{
			Noise.Made += OnNoise;
			Damagable.AnyDied += OnDied;
		}

		void OnDisable()
		{
			Noise.Made -= OnNoise;
			Damagable.AnyDied -= OnDied;
		}

		void OnDied(Damagable body)
		{
			// A second death overwrites the time, restarting the fly and crow clocks.
			if (body != null && body.Owner != null) _diedAt[body.Owner] = Time.time;
		}

		/// <summary>Where a killed person is for birds and flies: their centre of mass.</summary>
		static Vector2 Lying(Player.Character body) => Aiming.CenterMass(body);

		void OnNoise(Vector2 at, float range, NoiseKind kind)
		{
			// footsteps never scare the birds; voices and music only when they carry far
			if (kind == NoiseKind.Step) return;
			// Quiet voices and music under 20 are never queued.
			if ((kind == NoiseKind.Voice || kind == NoiseKind.Music) && range < 20f) return;
			_heard.Add((at, range));
		}

		void Update()
		{
			if (BareGround.Skip(this, ref _bare)) return;
			var cam = Camera.main;
			if (cam == null || !cam.orthographic) return;
			// dt is capped at 0.05 s so a long frame can't fling critters across the view.
			var dt = Mathf.Min(Time.deltaTime, 0.05f);
			var half = cam.orthographicSize;
			var middle = (Vector2)cam.transform.position;
			// The view is in world units: its height is 2 × orthographicSize and its width is that
			// times aspect. Size 5 at 16:9 gives about 17.8 by 10. This is why a perspective
			// camera is skipped above.
			_view = new Rect(middle - new Vector2(half * cam.aspect, half), new Vector2(half * cam.aspect, half) * 2f);

			if (Time.time >= _nextThink)
			{
				// This matches Think. Every spawn chance below is a chance per quarter second, and
				// Flush scales its odds by Think.
				_nextThink = Time.time + 0.25f;
				Spawn();
			}

			// The loop runs backward so that RemoveAt doesn't skip the next critter.
			for (var i = _live.Count - 1; i >= 0; i--)
			{
				var c = _live[i];
				switch (c.kind)
				{
					case Kind.Butterfly: Butterfly(c, dt); break;
					case Kind.Firefly: Firefly(c, dt); break;
					case Kind.Fly: Fly(c, dt); break;
					case Kind.Crow: Crow(c, dt); break;
					case Kind.Sparrow: Sparrow(c, dt); break;
					case Kind.Bee: Bee(c, dt); break;
				}
				c.age += dt;
				if (!c.live)
				{
					_live.RemoveAt(i);
					// A killed critter's object is destroyed, not pooled. New builds a fresh one,
					// with a fresh Breakable, when one is needed.
					if (c.killed) Destroy(c.root.gameObject);
					else
					{
						c.hit.enabled = false;
						c.root.gameObject.SetActive(false);
						_spare.Push(c);
					}
				}
				else
				{
					Place(c);
					Armed(c);
				}
			}
			// noises only count for the frame they were made in
			_heard.Clear();
			// This runs after every critter has called Hum this frame, so the kept counts are
			// complete.
			Hums(dt);
		}

		static void Place(Critter critter)
		{
			// Positions snap to the 1/32 grid. For example, 1.30 / 0.03125 = 41.6, which rounds to
			// 42 and gives 1.3125.
			var ground = new Vector2(
				Mathf.Round(critter.ground.x / Pixel) * Pixel,
				Mathf.Round(critter.ground.y / Pixel) * Pixel);
			var lift = Mathf.Round(critter.lift / Pixel) * Pixel;
			// The root, and with it the sorting group, sits lift units below the ground point, and
			// the body is raised by the same lift. The sprite still shows at ground + height, but
			// it sorts from the base of the building it perches on.
			critter.root.position = new Vector3(ground.x, ground.y - lift, 0f);
			critter.body.transform.localPosition = new Vector3(0f,
				Mathf.Round(critter.height / Pixel) * Pixel + lift, 0f);
			if (critter.shadow != null)
			{
				// Shadow alpha falls from 1 on the ground to 0 at height 3; at 1.5 it is 0.5. It
				// is hidden at heights of 0.04 or less, and once alpha drops to 0.05 or below
				// (above about 2.85).
				var thin = Mathf.Clamp01(1f - critter.height / 3f);
				critter.shadow.enabled = critter.height > 0.04f && thin > 0.05f;
				critter.shadow.color = new Color(1f, 1f, 1f, thin);
			}
		}

		float Night => WorldClock.Instance != null ? WorldClock.Instance.Night01 : 0f;
		static float Rain => WeatherSystem.Instance != null ? Mathf.Max(WeatherSystem.Instance.Rain, WeatherSystem.Instance.Snow) : 0f;

		bool InView(Vector2 at, float margin) => at.x > _view.xMin - margin && at.x < _view.xMax + margin
																						&& at.y > _view.yMin - margin && at.y < _view.yMax + margin;

		Vector2 SomewhereInView() =>
			new Vector2(UnityEngine.Random.Range(_view.xMin, _view.xMax), UnityEngine.Random.Range(_view.yMin, _view.yMax));

		void Spawn()
		{
			// The counts are rebuilt each think and bumped as critters are made, so the caps hold
			// within one think.
			_butterflies = _fireflies = _crows = _sparrows = 0;
			foreach (var critter in _live)
				switch (critter.kind)
				{
					case Kind.Butterfly: _butterflies++; break;
					case Kind.Firefly: _fireflies++; break;
					case Kind.Crow: _crows++; break;
					case Kind.Sparrow: _sparrows++; break;
				}
			var night = Night;
			var rain = Rain;

			// butterflies: daytime, fair weather, on a flower
			if (night < FlyQuiet && rain < 0.15f && _butterflies < MostButterflies && UnityEngine.Random.value < 0.5f)
				if (Grass.FlowerNear(SomewhereInView(), 2.5f, out var where, out var stand))
				{
					var c = Make(Kind.Butterfly, $"butterfly{UnityEngine.Random.Range(0, ButterflyColours.Length)}", where);
					c.home = where;
					c.homeHigh = stand;
					c.height = stand;
					c.state = State.Flying;
					c.timer = UnityEngine.Random.Range(3f, 8f);
				}

			// fireflies: after dark, fair weather, over grass (bare dirt doesn't light up)
			if (night > 0.6f && rain < 0.1f)
				for (var i = 0; i < 3 && _fireflies < MostFireflies; i++)
				{
					var at = SomewhereInView();
					// Fireflies only over grass with fuel of at least 0.2; each think makes up to
					// three attempts.
					if (Grass.FuelAt(at) < 0.2f) continue;
					var c = Make(Kind.Firefly, "firefly", at);
					c.home = at;
					c.height = UnityEngine.Random.Range(0.15f, 0.7f);
					c.wantHigh = c.height;
					c.timer = UnityEngine.Random.Range(0f, 3f);
					// The unlit material keeps fireflies bright regardless of the 2D lights.
					c.body.sharedMaterial = Glowing();
					_fireflies++;
				}

			Dead(night, rain);
			Kept(night, rain);
			Hives(night, rain);
			Flocks(night, rain);
			Flush(night, rain);
		}

		/// <summary>Flies and crows over people who have died: flies after a minute, more the longer
		/// the body lies there; crows after fifteen seconds when nobody is near.</summary>
		void Dead(float night, float rain)
		{
			// dropped out of the list once they're alive again or have been destroyed
			_gone.Clear();
			foreach (var pair in _diedAt)
				if (pair.Key == null || pair.Key.IsAlive) _gone.Add(pair.Key);
			foreach (var body in _gone)
			{
				_diedAt.Remove(body);
				_crowsBack.Remove(body);
			}
			_dead.Clear();
			_dead.AddRange(_diedAt.Keys);
			_clouds.Clear();

			var flies = 0;
			foreach (var l in _live)
				if (l.kind == Kind.Fly && l.corpse != null) flies++;

			foreach (var body in _dead)
			{
				var since = _diedAt[body];
				var at = Lying(body);
				if (!InView(at, 2f)) continue;
				var lying = Time.time - since;
				// Flies over a body ramp from 1 at 60 s to 8 at 300 s. Night scales that by down
				// to 0.3, and rain by down to 0.3. At 180 s, by day and dry, the result is 4.5,
				// and RoundToInt rounds half to even, giving 4. At full night, 4.5 × 0.3 = 1.35
				// becomes 1.
				var wanted = Mathf.RoundToInt(Mathf.Lerp(1f, 8f, Mathf.Clamp01((lying - 60f) / 240f))
					* Mathf.Lerp(1f, 0.3f, night) * (1f - rain * 0.7f));
				// Bodies within 2.5 units of a body already counted this think share its flies. In
				// a heap, only the first body listed over 60 s draws flies.
				var cloud = InCloud(at);
				if (lying > 60f && !cloud) _clouds.Add(at);
				if (lying > 60f && !cloud && flies < MostDeadFlies && Around(body, Kind.Fly) < wanted)
				{
					flies++;
					var c = Make(Kind.Fly, "fly", at + UnityEngine.Random.insideUnitCircle * 0.3f);
					c.corpse = body;
					c.height = UnityEngine.Random.Range(0.05f, 0.3f);
					c.timer = UnityEngine.Random.Range(0.2f, 1f);
				}
				// At 5% per think, a crow comes for a body about once every 5 s on average. It
				// won't come before a time set in _crowsBack after crows were scared off, and it
				// lands 0.35–0.9 from the body.
				if (night <= 0.5f && rain <= 0.4f && lying >= 15f && _crows < MostCrows
					&& (!_crowsBack.TryGetValue(body, out var back) || Time.time >= back)
					&& Around(body, Kind.Crow) < 2 && !Threat(at, 4f, out _) && UnityEngine.Random.value <= 0.05f)
					Arrive(at + UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(0.35f, 0.9f), body);
			}

			// a crow turning up on its own, landing on a roof or a wall top
			if (night < 0.45f && rain < 0.4f && _crows < MostCrows && UnityEngine.Random.value < 0.015f)
				if (FindPerch(_view.center, 30f, null, out var spot, out var top, out var lift, out var roof))
				{
					if (!Threat(spot, 1.6f, out _))
					{
						// It starts 9–12 units out, so it usually flies in from beyond the view.
						var from = spot + UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(9f, 12f);
						var c = Make(Kind.Crow, "crow", from);
						c.height = UnityEngine.Random.Range(2.5f, 3.5f) + top;
						c.phase = UnityEngine.Random.value;
						PerchOn(c, spot, top, lift, roof);
						_crows++;
					}
				}

			// without dead bodies a crow or two will still land in low grass
			if (night < 0.4f && rain < 0.3f && _crows < 2 && UnityEngine.Random.value < 0.005f)
			{
				var at = SomewhereInView();
				if (Grass.GrowsAt(at) && Grass.Thicket(at) < 0.15f && !Threat(at, 4f, out _))
					for (int i = 0, n = UnityEngine.Random.Range(1, 3); i < n; i++)
						Arrive(at + UnityEngine.Random.insideUnitCircle * 0.8f, null);
			}
		}

		bool InCloud(Vector2 at)
		{
			foreach (var spot in _clouds)
				if ((spot - at).sqrMagnitude < 2.5f * 2.5f) return true;
			return false;
		}

		/// <summary>Flies kept over fly swarms and middens, topped up by one each think.</summary>
		void Kept(float night, float rain)
		{
			foreach (var swarm in FlySwarm.All)
			{
				if (swarm == null || !swarm.Active) continue;
				var at = (Vector2)swarm.transform.position;
				if (!InView(at, 2f)) continue;
				// For example, a swarm count of 10 at night 0.5 and dry gives 10 × 0.65 = 6.5,
				// which rounds to 6.
				var wanted = Mathf.RoundToInt(swarm.count * Mathf.Lerp(1f, 0.3f, night) * (1f - rain * 0.8f));
				Keep(swarm, at, swarm.radius, wanted);
			}
			foreach (var area in GroundArea.All)
			{
				if (area == null || area.kind != GroundArea.Kind.Midden) continue;
				var at = (Vector2)area.transform.position;
				if (!InView(at, 2f)) continue;
				// A midden fills to 8 flies per unit of amount.
				var wanted = Mathf.RoundToInt(8f * area.amount * Mathf.Lerp(1f, 0.3f, night) * (1f - rain * 0.8f));
				// a midden is a patch, not a circle, so the flies keep within its narrower side
				Keep(area, at, Mathf.Min(area.size.x, area.size.y) * 0.3f, wanted);
			}
		}

		void Keep(UnityEngine.Object keeper, Vector2 at, float round, int wanted)
		{
			var counted = 0;
			foreach (var l in _live)
				if (l.kind == Kind.Fly && l.keeper == keeper) counted++;
			if (counted >= wanted) return;
			// At most one fly is added per keeper per think, so a swarm fills up gradually.
			var c = Make(Kind.Fly, "fly", at + UnityEngine.Random.insideUnitCircle * round);
			c.keeper = keeper;
			c.keptAt = at;
			c.keptRound = round;
			c.height = UnityEngine.Random.Range(0.05f, 0.3f);
			c.timer = UnityEngine.Random.Range(0.2f, 1f);
		}

		/// <summary>Bees around every active hive in view: as many as the hive's count times how busy
		/// <see cref="BeeHive.Busy"/> says the hour and weather make them, some setting out from a
		/// mouth and some returning to it.</summary>
		void Hives(float night, float rain)
		{
			// With no busy factor, no bees spawn at all; the existing ones finish their own paths.
			var busy = BeeHive.Busy(night, rain);
			if (busy <= 0f) return;
			foreach (var hive in BeeHive.All)
			{
				if (hive == null || !hive.Active) continue;
				var at = (Vector2)hive.transform.position;
				if (!InView(at, 2f)) continue;
				var wanted = Mathf.RoundToInt(hive.count * busy);
				var counted = 0;
				foreach (var l in _live)
					if (l.kind == Kind.Bee && l.keeper == hive) counted++;
				if (counted >= wanted) continue;
				var mouth = hive.Mouth(UnityEngine.Random.Range(0, hive.mouths.Length));
				var under = (Vector2)mouth;
				// 40% of bees start out at 0.5–1 forage range, heading home. The rest leave the
				// mouth flying.
				var returning = UnityEngine.Random.value < 0.4f;
				var heading = UnityEngine.Random.insideUnitCircle.normalized;
				var c = Make(Kind.Bee, "bee",
					returning ? under + heading * UnityEngine.Random.Range(0.5f, 1f) * hive.forage : under);
				c.keeper = hive;
				c.keptAt = under;
				c.keptRound = hive.radius;
				// The mouth's z is its height above ground.
				c.homeHigh = mouth.z;
				c.height = returning ? UnityEngine.Random.Range(0.8f, 1.6f) : mouth.z;
				c.state = returning ? State.Arriving : State.Flying;
				c.heading = heading;
				c.timer = UnityEngine.Random.Range(1.5f, 5f);
				c.phase = UnityEngine.Random.value * 10f;
			}
		}

		/// <summary>A looping hum over a hive, a flyswarm or a body with flies on it, spatial at its
		/// position. Counted up each time one of its insects is seen; faded in and out by
		/// <see cref="Hums"/>.</summary>
		void Hum(UnityEngine.Object over, Vector2 at)
		{
			if (over == null) return;
			if (_hums.TryGetValue(over, out var have))
			{
				// Hum is called once per insect per frame, so kept ends up as the number of
				// insects seen this frame.
				_hums[over] = (have.source, have.kept + 1);
				if (have.source != null) have.source.transform.position = at;
				return;
			}
			var sounds = CritterSounds.Get();
			AudioResource loop;
			switch (over)
			{
				case BeeHive hive: loop = hive.Hum; break;
				case FlySwarm swarm: loop = swarm.sound != null ? swarm.sound : sounds != null ? sounds.buzz : null; break;
				default: loop = sounds != null ? sounds.buzz : null; break;
			}
			// Hum reach is the swarm's or hive's range, and 5 for a body. A hive's close distance
			// is kept below 90% of its reach.
			var volumeReach = over is FlySwarm swarmReach ? swarmReach.range : over is BeeHive hiveReach ? hiveReach.range : 5f;
			var volumeClose = over is BeeHive hiveNear ? Mathf.Min(hiveNear.near, volumeReach * 0.9f) : 1f;
			var source = loop != null
				? AudioManager.SpawnSound(loop, at, true, volumeReach, 0f, false, 0.9f, 1.1f, 1f, true,
					false, null, volumeClose, AudioBus.Ambience, false, false)
				: null;
			_hums[over] = (source, 1);
		}

		void Hums(float dt)
		{
			var sounds = CritterSounds.Get();
			var buzz = sounds != null ? sounds.buzzVolume : 0.22f;
			_quiet.Clear();
			foreach (var pair in _hums)
			{
				var source = pair.Value.source;
				var target = pair.Key is FlySwarm swarm ? swarm.volume : buzz;
				var glide = dt * 0.8f;
				if (pair.Key is BeeHive full)
				{
					// A hive's hum goes to zero once no bee is seen, and it fades at a rate
					// proportional to the hive's volume. Flies instead scale with their count,
					// reaching full at 6. For example, 3 flies with a buzz of 0.22 give 0.22 × 0.5
					// × 0.3 = 0.033.
					target = full.volume * Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(BeeHive.Busy(Night, Rain) / 0.6f)) * (pair.Value.kept > 0 ? 1f : 0f);
					glide = dt * full.volume / 2f;
				}
				else target *= Mathf.Clamp01(pair.Value.kept / 6f) * 0.3f;
				if (source != null) source.volume = Mathf.MoveTowards(source.volume, target, glide);
				// A source is only removed once nothing kept it this frame and it has faded to
				// near silence.
				if (pair.Value.kept == 0 && (source == null || source.volume <= 0.001f)) _quiet.Add(pair.Key);
			}
			foreach (var key in _quiet)
			{
				if (_hums[key].source != null) Destroy(_hums[key].source.gameObject);
				_hums.Remove(key);
			}
			// counts start again from nothing for the next frame
			_quiet.Clear();
			// The keys are copied first because the dictionary can't be written to while it is
			// enumerated.
			_quiet.AddRange(_hums.Keys);
			foreach (var key in _quiet) _hums[key] = (_hums[key].source, 0);
		}

		void Flocks(float night, float rain)
		{
			foreach (var flock in BirdFlock.All)
			{
				if (flock == null) continue;
				var at = (Vector2)flock.transform.position;
				var wanted = flock.Wanted(night) && rain < 0.6f;
				// sent off once they're no longer wanted
				if (flock.Present && !wanted) flock.Frighten();
				var cover = flock.kind == BirdFlock.Kind.Rooks || flock.kind == BirdFlock.Kind.Starlings
					|| flock.kind == BirdFlock.Kind.Finches;
				if (!flock.Present && wanted && InView(at, cover ? 12f : 6f))
				{
					flock.Settled();
					flock.Arrived();
					flock.Present = true;
					var voice = flock.kind == BirdFlock.Kind.Sparrows ? "sparrow"
						: flock.kind == BirdFlock.Kind.Larks ? "lark"
						: flock.kind == BirdFlock.Kind.Rooks ? "rook"
						: flock.kind == BirdFlock.Kind.Starlings ? "starling"
						: flock.kind == BirdFlock.Kind.Finches ? "finch" : "crow";
					// Cover flocks come into being from 12 units outside the view. If the whole
					// flock area is still out of sight, they are placed down at once rather than
					// flown in.
					if (cover)
					{
						// out of sight already: the birds are put straight down in their places
						var skipSettle = !InView(at, flock.radius + flock.hedge.magnitude + 1f);
						// Non-rook cover flocks are small birds: faster, with a mid-sized shadow
						// instead of the crow one Make gave.
						var risen = flock.kind != BirdFlock.Kind.Rooks;
						for (var i = 0; i < flock.count; i++)
						{
							var spot = flock.Place();
							var from = skipSettle ? spot : spot + UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(9f, 12f);
							var c = Make(Kind.Crow, voice, from);
							c.flock = flock;
							c.phase = UnityEngine.Random.value;
							c.speed = risen ? 1.7f : 1.25f;
							c.lifts = flock.Lifts;
							if (risen) c.shadow.sprite = _shadowMid;
							Settle(c, spot, skipSettle);
						}
						continue;
					}
					for (var i = 0; i < flock.count; i++)
					{
						var centre = at + UnityEngine.Random.insideUnitCircle * flock.radius;
						var from = centre + UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(9f, 12f);
						var c = Make(Kind.Crow, voice, from);
						c.flock = flock;
						c.phase = UnityEngine.Random.value;
						// roof-going flocks land on a nearby roof when there is one
						if (flock.onRoofs && FindPerch(at, flock.radius + 4f, null, out var spot, out var top, out var lift, out var roof))
						{
							c.height = UnityEngine.Random.Range(2.5f, 3.5f) + top;
							PerchOn(c, spot, top, lift, roof);
							continue;
						}
						c.home = centre;
						c.height = UnityEngine.Random.Range(2.5f, 3.5f);
						c.homeHigh = c.height;
						c.state = State.Arriving;
					}
				}
			}
		}

		/// <summary>Sends a flock bird to its spot: perched in the hedge when the flock has one, on
		/// the ground otherwise, either flying in or, when <paramref name="there"/>, already down.</summary>
		static void Settle(Critter c, Vector2 spot, bool there)
		{
			c.home = spot;
			var keptRook = c.flock != null && c.flock.hedge.sqrMagnitude > 0.01f;
			// A perch of -1 means on the ground. A hedge perch is 0.45–1.1 high.
			c.perch = keptRook ? UnityEngine.Random.Range(0.45f, 1.1f) : -1f;
			c.perchLift = 0f; // a hedge's own height, not a building's roof lift
			c.perchRoof = false;
			Sort(c, keptRook);
			c.homeHigh = UnityEngine.Random.Range(2.2f, 3.4f);
			c.age = 0f;
			if (there)
			{
				c.ground = spot;
				c.height = Mathf.Max(c.perch, 0f);
				c.state = State.Ground;
				c.timer = UnityEngine.Random.Range(0.2f, 1.5f);
				return;
			}
			// A bird that is already higher keeps its height and glides down from there.
			c.height = Mathf.Max(c.height, UnityEngine.Random.Range(0.6f, 1.2f));
			c.state = State.Arriving;
		}

		/// <summary>A bird whose flock has lifted and moved flies to its new spot.</summary>
		static void Follow(Critter c)
		{
			c.lifts = c.flock.Lifts; // recorded at once, or this runs again every frame
			c.look = 0f;
			Settle(c, c.flock.Place(), false);
		}

		/// <summary>Whether this bird should take fright: a lone bird by <see cref="Threat"/>, a flock
		/// bird by what its flock is scared by. A flock that lifts and resettles takes this bird
		/// along instead of scaring it off.</summary>
		bool Scared(Critter c, Vector2 at, float wary, out Vector2 from)
		{
			from = at;
			if (c.flock == null) return Threat(at, wary, out from);
			if (c.flock.Scared) return true;
			var heard = c.flock.scaredBy == BirdFlock.Scare.Never ? false
				: c.flock.scaredBy == BirdFlock.Scare.Loud ? Heard(at, out from)
				: c.flock.scaredBy == BirdFlock.Scare.Near ? Near(at, c.flock.scareRadius, out from)
				// someone near or a loud noise, whichever first
				: Near(at, c.flock.scareRadius, out from) || Heard(at, out from);
			if (heard)
			{
				var lifts = c.flock.Lifts;
				c.flock.Frighten(from);
				// Lifts is read before Frighten. If Frighten moved the flock, the bird follows it
				// to the new spot and doesn't count as scared.
				if (c.flock.Lifts != lifts) { Follow(c); return false; }
			}
			return heard;
		}

		/// <summary>Somebody alive within <paramref name="wary"/>m of the spot, further for someone
		/// moving fast, less for someone crouched and still.</summary>
		bool Near(Vector2 at, float wary, out Vector2 from)
		{
			from = at;
			foreach (var body in Player.Character.All)
			{
				if (body == null || !body.IsAlive) continue;
				var pos = (Vector2)body.transform.position;
				var speed = body.rb != null ? body.rb.linearVelocity.magnitude : 0f;
				// Reach shrinks to 45% for a crouched, near-still person and grows by up to 60% at
				// speed 3 or more. With wary 2.5, that is 1.125 crouched and 4 running.
				var dist = wary * (body.IsCrouching && speed < 1f ? 0.45f : 1f) * (1f + Mathf.Clamp01(speed / 3f) * 0.6f);
				if ((pos - at).sqrMagnitude < dist * dist) { from = pos; return true; }
			}
			return false;
		}

		/// <summary>A noise made this frame that carries to the spot.</summary>
		bool Heard(Vector2 at, out Vector2 from)
		{
			from = at;
			// The noise's reach is √0.8 of its range, about 89%; a range of 20 carries about 17.9.
			foreach (var (noise, range) in _heard)
				if ((noise - at).sqrMagnitude < range * range * 0.8f) { from = noise; return true; }
			return false;
		}

		/// <summary>How many critters of this kind are at this body and not leaving it.</summary>
		int Around(Player.Character body, Kind kind)
		{
			var count = 0;
			foreach (var l in _live)
				if (l.kind == kind && l.corpse == body && l.state != State.Leaving) count++;
			return count;
		}

		/// <summary>One crow flying in from a random direction to land at <paramref name="land"/>.</summary>
		void Arrive(Vector2 land, Player.Character corpse)
		{
			var from = land + UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(9f, 12f);
			var c = Make(Kind.Crow, "crow", from);
			c.home = land;
			c.corpse = corpse;
			c.height = UnityEngine.Random.Range(2.5f, 3.5f);
			c.homeHigh = c.height;
			c.state = State.Arriving;
			c.phase = UnityEngine.Random.value;
			_crows++;
		}

		void Flush(float night, float rain)
		{
			// small birds hiding in thick grass flush ahead of someone walking through it,
			// one or two larks or sparrows, then gone
			_flushed.RemoveAll(spot => Time.time > spot.until);
			if (night > 0.7f || rain > 0.5f || _sparrows >= MostSparrows) return;
			foreach (var body in Player.Character.All)
			{
				if (body == null || !body.IsAlive || body.rb == null || body.Footing == null) continue;
				var at = (Vector2)body.transform.position;
				var speed = body.rb.linearVelocity.magnitude;
				// The chance per think is Think × speed × 0.03, so 2.25% at speed 3. No flush
				// happens within 3 units of a spot flushed in the last 90 s.
				if (speed < 0.6f || body.Footing.Thicket < 0.35f 
					|| !InView(at, 1f) || UnityEngine.Random.value > Think * speed * 0.03f || Flushed(at)) continue;
				// Speed is at least 0.6 here, so this division is never by zero.
				var n = body.rb.linearVelocity / speed;
				var spot = at + n * UnityEngine.Random.Range(0.4f, 1.2f) + UnityEngine.Random.insideUnitCircle * 0.4f;
				if (Grass.Thicket(spot) < 0.25f) continue; // it needs cover thick enough to hide in
				_flushed.Add((spot, Time.time + 90f));
				var lark = UnityEngine.Random.value < 0.4f;
				Audio.GameSounds.At("Birds/Wings/Small", spot, 1f, 12f, AudioBus.Ambience);
				if (UnityEngine.Random.value < 0.7f)
					Audio.GameSounds.At(lark ? "Birds/Lark" : "Birds/Sparrow", spot, 0.8f, 18f, AudioBus.Ambience);
				var count = UnityEngine.Random.Range(1, 3);
				for (var i = 0; i < count && _sparrows < MostSparrows; i++)
				{
					// Birds fly on away from the walker, spread by ±50°.
					var flown = spot - at;                                   
					var direction = flown.normalized;
					direction = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-50f, 50f)) * direction;
					var c = Make(Kind.Sparrow, lark ? "lark" : "sparrow",
						spot + UnityEngine.Random.insideUnitCircle * 0.25f);
					c.height = 0.1f;
					c.heading = c.velocity = direction;
					c.wantHigh = UnityEngine.Random.Range(1.8f, 3f);
					c.timer = UnityEngine.Random.Range(1.2f, 2.6f);
					c.phase = UnityEngine.Random.value;
					c.state = State.Flying;
					_sparrows++;
				}
			}
		}

		bool Flushed(Vector2 at)
		{
			foreach (var (spot, _) in _flushed)
				if ((spot - at).sqrMagnitude < 9f) return true;
			return false;
		}

		/// <summary>Somebody alive within <paramref name="wary"/>m of the spot, or a noise this frame
		/// that carries to it.</summary>
		bool Threat(Vector2 at, float wary, out Vector2 from)
		{
			from = at;
			foreach (var body in Player.Character.All)
			{
				if (body == null || !body.IsAlive) continue;
				var pos = (Vector2)body.transform.position;
				var speed = body.rb != null ? body.rb.linearVelocity.magnitude : 0f;
				var dist = wary * (body.IsCrouching && speed < 1f ? 0.45f : 1f)
					* (1f + Mathf.Clamp01(speed / 3f) * 0.6f);
				if ((pos - at).sqrMagnitude < dist * dist) { from = pos; return true; }
			}
			foreach (var (noise, range) in _heard)
				if ((noise - at).sqrMagnitude < range * range * 0.8f) { from = noise; return true; }
			return false;
		}

		// butterfly

		void Butterfly(Critter b, float dt)
		{
			var threat = Threat(b.ground, 0.9f, out var threatAt);
			if (b.state == State.Leaving || Night > 0.4f || Rain > 0.2f || !InView(b.ground, 4f))
			{
				b.state = State.Leaving;
				b.wantHigh = 3f;
			}
			b.timer -= dt;
			b.phase += dt;

			if (b.state == State.Resting)
			{
				b.height = b.homeHigh;
				b.look -= dt;
				if (b.look <= 0f) b.look = UnityEngine.Random.Range(0.4f, 1.4f);
				// wings closed for a while, then opened
				b.body.sprite = b.frames[b.look > 0.7f ? 0 : 2];
				if (threat || b.timer <= 0f)
				{
					b.state = State.Flying;
					b.timer = UnityEngine.Random.Range(3f, 9f);
					b.velocity = (threat ? (b.ground - threatAt).normalized : UnityEngine.Random.insideUnitCircle.normalized) * 1.2f;
					b.wantHigh = b.homeHigh + UnityEngine.Random.Range(0.3f, 0.8f);
				}
				return;
			}

			b.look -= dt;
			if (b.look <= 0f && b.state != State.Arriving)
			{
				b.look = UnityEngine.Random.Range(0.15f, 0.45f);
				var pull = UnityEngine.Random.insideUnitCircle.normalized;
				var to = b.home - b.ground;
				if (to.magnitude > 1.5f && b.state != State.Leaving) pull = (pull + to.normalized * 1.5f).normalized;
				// a threatened butterfly flies straight away from it
				if (threat) pull = (b.ground - threatAt).normalized;
				b.heading = pull * UnityEngine.Random.Range(0.5f, 1.1f) * (threat ? 2f : 1f);
				if (b.state != State.Leaving)
					b.wantHigh = Mathf.Max(b.homeHigh * 0.8f, 0.2f) + UnityEngine.Random.Range(0.1f, 0.8f);
			}
			// This is exponential smoothing that is independent of frame rate, with a time
			// constant of 0.25 s.
			b.velocity = Vector2.Lerp(b.velocity, b.heading, 1f - Mathf.Exp(-4f * dt));
			b.ground += b.velocity * dt;
			b.height = Mathf.MoveTowards(b.height, b.wantHigh, dt * 0.8f) + Mathf.Sin(b.phase * 18f) * 0.006f;
			b.body.sprite = b.frames[Flap(b.phase, 2.75f)];
			b.body.flipX = b.velocity.x < 0f;

			if (b.state == State.Leaving)
			{
				if (b.height > 2.5f || b.age > 60f) b.live = false;
				return;
			}
			if (b.state == State.Arriving && threat) { b.state = State.Flying; b.look = 0f; b.timer = UnityEngine.Random.Range(3f, 8f); return; }
			if (b.state == State.Arriving)
			{
				var worst = b.home - b.ground;
				b.heading = worst.normalized * Mathf.Clamp(worst.magnitude * 3f, 0.2f, 0.8f);
				b.wantHigh = b.homeHigh;
				// 0.0009 is 0.03², so the butterfly must be within 3 cm, about one pixel, of its
				// flower.
				if (worst.sqrMagnitude < 0.0009f
					&& Mathf.Abs(b.height - b.homeHigh) < 0.03f)
				{
					b.state = State.Resting;
					b.ground = b.home;
					b.velocity = Vector2.zero;
					b.timer = UnityEngine.Random.Range(2f, 6f);
					return;
				}
				// took too long to land: give up on this flower and wander again
				if (b.timer <= -4f)
				{
					b.state = State.Flying;
					b.timer = UnityEngine.Random.Range(3f, 8f);
				}
				return;
			}
			if (b.timer <= 0f)
			{
				// look for a flower nearby to land on
				if (Grass.FlowerNear(b.ground, 1f, out var next, out var high))
				{
					b.home = next;
					b.homeHigh = high;
					b.state = State.Arriving;
					// The timer starts at 0 and keeps counting down while arriving. The flight is
					// abandoned at -4, after 4 s.
					b.timer = 0f;
					return;
				}
				b.timer = UnityEngine.Random.Range(2f, 5f);
			}
		}

		// firefly

		void Firefly(Critter f, float dt)
		{
			if (Night < 0.5f || Rain > 0.15f || !InView(f.ground, 3f)) f.state = State.Leaving;
			f.look -= dt;
			if (f.look <= 0f)
			{
				f.look = UnityEngine.Random.Range(0.8f, 2.5f);
				var pull = UnityEngine.Random.insideUnitCircle.normalized;
				var to = f.home - f.ground;
				f.heading = (pull + (to.magnitude > 1f ? to.normalized : Vector2.zero)) * UnityEngine.Random.Range(0.1f, 0.3f);
				f.wantHigh = UnityEngine.Random.Range(0.15f, 0.8f);
			}
			// This smoothing is slower than a butterfly's, with a time constant of about 0.67 s.
			f.velocity = Vector2.Lerp(f.velocity, f.heading, 1f - Mathf.Exp(-1.5f * dt));
			f.ground += f.velocity * dt;
			f.height = Mathf.MoveTowards(f.height, f.wantHigh, dt * 0.15f);

			// blinks on a timer of its own
			f.timer -= dt;
			if (f.timer <= 0f) 
				f.timer = UnityEngine.Random.Range(1.5f, 4.5f);
			// The blink lasts the last 0.9 s of each 1.5–4.5 s cycle, as one sine hump. At timer
			// 0.45 the pulse peaks at 1; outside the window it is 0.
			var pulse = f.timer < 0.9f ? Mathf.Sin(f.timer / 0.9f * Mathf.PI) : 0f;
			if (f.state == State.Leaving)
			{
				f.glow = Mathf.MoveTowards(f.glow, 0f, dt);
				// A leaving firefly is only dropped once its glow is gone and it isn't mid-blink,
				// so it never vanishes at full brightness.
				if (f.glow <= 0f && pulse <= 0f) f.live = false;
			}
			else f.glow = Mathf.MoveTowards(f.glow, 1f, dt * 0.5f);
			f.body.color = new Color(1f, 1f, 1f, pulse * f.glow);
		}

		// fly

		void Fly(Critter f, float dt)
		{
			// kept by a swarm that is still active, or by a body that is still dead
			var alive = f.keeper != null && (!(f.keeper is FlySwarm swarm) || swarm.Active);
			var dead = f.corpse != null && !f.corpse.IsAlive;
			// Swarm keepers need to be Active; a midden keeper only needs to exist. The whole test
			// is (neither kept nor dead) or out of view.
			if (!alive && !dead || !InView(f.ground, 3f))
			{
				f.live = false;
				return;
			}
			var around = dead ? Lying(f.corpse) : f.keptAt;
			Hum(dead ? f.corpse : f.keeper, around);
			// The threat check runs every 0.15–0.25 s of age rather than every frame.
			if (f.age >= f.look)
			{
				f.look = f.age + UnityEngine.Random.Range(0.15f, 0.25f);
				f.shooed = Threat(f.ground, 0.7f, out _);
			}
			var shooed = f.shooed;
			f.timer -= dt;
			f.phase += dt;

			if (f.state == State.Resting)
			{
				f.height = Mathf.MoveTowards(f.height, 0.03f, dt);
				f.body.sprite = f.frames[0];
				if (shooed || f.timer <= 0f)
				{
					f.state = State.Flying;
					f.timer = UnityEngine.Random.Range(0.5f, 2f);
				}
				return;
			}

			// buzzes around inside its round, pulled back hard once outside it
			var round = shooed ? 1f : f.keeper != null ? f.keptRound : 0.35f;
			// The round is 1 when shooed, the keeper's round for kept flies, and 0.35 over a body.
			// The flies aim 0.1 above the centre.
			var to = around + Vector2.up * 0.1f - f.ground;
			// Strong random jitter is combined with a pull that is five times stronger once the
			// fly is outside its round.
			f.velocity += (UnityEngine.Random.insideUnitCircle * 14f + to * (to.magnitude > round ? 10f : 2f)) * dt;
			f.velocity = Vector2.ClampMagnitude(f.velocity, shooed ? 2.5f : 1.2f);
			f.ground += f.velocity * dt;
			f.height = Mathf.Clamp(f.height + UnityEngine.Random.Range(-1f, 1f) * dt * 1.5f, 0.04f, shooed ? 0.7f : 0.4f);
			f.body.sprite = f.frames[(int)(f.phase * 30f) % 2];

			if (f.timer <= 0f && !shooed)
			{
				f.state = State.Resting;
				f.timer = UnityEngine.Random.Range(0.4f, 2.5f);
				f.velocity = Vector2.zero;
			}
		}

		// bee: flies in to the hive's mouth, rests there a moment, wanders around the hive,
		// or sets off out of view
		void Bee(Critter b, float dt)
		{
			// The `is` pattern only sees a true null. The explicit == null also catches a hive
			// that has been destroyed but is still referenced.
			if (b.keeper is not BeeHive hive || hive == null || !hive.Active || b.age > 20f) { b.live = false; return; }
			b.phase += dt;
			b.timer -= dt;
			var at = b.keptAt;
			var to = at - b.ground;
			var distance = to.magnitude;
			switch (b.state)
			{
				case State.Arriving:
				{
					// Bees slow from 3.2 down to 0.6 over the last 1.5 units to the mouth.
					var speed = Mathf.Lerp(0.6f, 3.2f, Mathf.Clamp01(distance / 1.5f));
					b.velocity = Vector2.MoveTowards(b.velocity, to / Mathf.Max(distance, 0.001f) * speed, dt * 14f);
					b.ground += b.velocity * dt;
					// Bees fly up to 0.6 above the mouth while far and come down to it as they
					// close.
					b.height = Mathf.MoveTowards(b.height, b.homeHigh + Mathf.Clamp01(distance * 0.4f) * 0.6f, dt * 1.2f);
					if (distance < 0.06f)
					{
						// 60% of arriving bees rest and then go in (removed); the rest circle the
						// hive.
						b.state = UnityEngine.Random.value < 0.6f ? State.Resting : State.Flying;
						b.timer = b.state == State.Resting ? UnityEngine.Random.Range(0.3f, 1.2f) : UnityEngine.Random.Range(0.8f, 2f);
						b.velocity = Vector2.zero;
					}
					break;
				}
				case State.Leaving:
				{
					// straight out, weaving a little, until past its forage range or out of view
					var wobble = new Vector2(-b.heading.y, b.heading.x) * Mathf.Sin(b.phase * 9f) * 0.6f;
					b.velocity = Vector2.MoveTowards(b.velocity, b.heading * 3.2f + wobble, dt * 8f);
					b.ground += b.velocity * dt;
					b.height = Mathf.MoveTowards(b.height, 1.4f, dt * 0.9f);
					if (distance > hive.forage || !InView(b.ground, 0.5f)) b.live = false;
					break;
				}
				case State.Resting:
				{
					// a moment at the mouth before going back in
					b.ground = at;
					b.height = b.homeHigh;
					b.body.sprite = b.frames[0];
					Hum(hive, at);
					if (b.timer <= 0f) b.live = false;
					return;
				}
				default:
				{
					var target = at + Vector2.down * b.keptRound * 0.6f;
					var seek = target - b.ground;
					var near = seek.magnitude;
					// The circling direction flips with sin(0.7 × phase), about every 4.5 s.
					var side = new Vector2(-seek.y, seek.x) * (Mathf.Sin(b.phase * 0.7f) > 0f ? 1f : -1f);
					// A sudden jink happens about three times a second.
					var jink = UnityEngine.Random.value < dt * 3f ? UnityEngine.Random.insideUnitCircle * 6f : Vector2.zero;
					b.velocity += (UnityEngine.Random.insideUnitCircle * 9f + side * 3f + seek * (near > b.keptRound ? 9f : 1.5f)) * dt + jink;
					b.velocity = Vector2.ClampMagnitude(b.velocity, 1.8f);
					b.ground += b.velocity * dt;
					var wantHigh = b.homeHigh + 0.08f + Mathf.Sin(b.phase * 2.3f) * 0.18f + near * 0.3f;
					b.height = Mathf.MoveTowards(b.height, Mathf.Max(0.05f, wantHigh), dt * 1.5f);
					Hum(hive, at);
					if (!InView(b.ground, 2f)) b.live = false;
					if (b.timer <= 0f)
					{
						var pick = UnityEngine.Random.value;
						// 55% of bees leave, 25% return to the mouth, and 20% keep circling.
						b.state = pick < 0.55f ? State.Leaving : pick < 0.8f ? State.Arriving : State.Flying;
						b.timer = UnityEngine.Random.Range(1.5f, 4f);
						b.heading = UnityEngine.Random.insideUnitCircle.normalized;
					}
					break;
				}
			}
			b.body.sprite = b.frames[(int)(b.phase * 40f) % 2];
		}

		// crow and flock birds: fly in, land, peck and call, then fly off
		void Crow(Critter c, float dt)
		{
			c.phase += dt;
			switch (c.state)
			{
				case State.Arriving:
				{
					if (c.flock != null && c.lifts != c.flock.Lifts) Follow(c);
					var to = c.home - c.ground;
					var distance = to.magnitude;
					// The step is capped at the remaining distance so the bird never overshoots
					// home. The speed is 3.2 × speed units per second.
					var gain = Mathf.Min(distance, 3.2f * c.speed * dt);
					c.ground += distance > 0.001f ? to / distance * gain : Vector2.zero;
					var perch = Mathf.Max(c.perch, 0f);
					// Cruise height at 6 or more units out eases down to perch height on arrival.
					var level = Mathf.Lerp(perch, c.homeHigh, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(distance / 6f)));
					c.height = Mathf.MoveTowards(c.height, level, 3f * dt);
					c.body.flipX = to.x < 0f;
					// Within 1.5 of home, the bird glides on the level-wing frame.
					c.body.sprite = distance < 1.5f ? c.frames[3] : c.frames[2 + Flap(c.phase, 5f)];
					// close to its perch: drawn on the perch's layer from here
					if (c.Perched && distance < 1.2f) Sort(c, true);
					// A perched bird tolerates people closer (1.6) than a bird on the ground
					// (2.5).
					if (Scared(c, c.home, c.Perched ? 1.6f : 2.5f, out var danger)) { Leave(c, danger); return; }
					// landed
					if (distance < 0.01f && Mathf.Abs(c.height - perch) < 0.02f)
					{
						Wings(c, 0.5f);
						c.state = State.Ground;
						c.height = perch;
						c.timer = UnityEngine.Random.Range(0.4f, 1.2f);
						return;
					}
					break;
				}
				case State.Ground:
				{
					if (c.flock != null && c.lifts != c.flock.Lifts) { Rise(c); Follow(c); return; }
					if (Scared(c, c.ground, c.Perched ? 1.6f : 2.4f, out var danger)
						|| (c.corpse != null && c.corpse.IsAlive))
					{
						Rise(c);
						if (c.corpse != null) _crowsBack[c.corpse] = Time.time + UnityEngine.Random.Range(20f, 45f);
						// a lone crow on the ground sometimes flies up onto a roof instead of away
						if (c.flock == null && !c.Perched && UnityEngine.Random.value < 0.5f && FindPerch(c.ground, 8f, danger, out var spot, out var top, out var lift, out var roof))
							PerchOn(c, spot, top, lift, roof);
						else Leave(c, danger);
						return;
					}
					if (c.Perched)
					{
						c.height = c.perch;
						c.timer -= dt;
						if (c.timer <= 0f)
						{
							if (UnityEngine.Random.value < 0.4f) c.body.flipX = !c.body.flipX;
							c.body.sprite = UnityEngine.Random.value < 0.25f ? c.frames[1] : c.frames[0];
							c.timer = UnityEngine.Random.Range(0.5f, 2.5f);
							Chatter(c);
						}
						// a lone bird eventually leaves its perch
						if (c.flock == null && c.age > 30f && UnityEngine.Random.value < dt * 0.02f)
						{
							Leave(c, c.ground - UnityEngine.Random.insideUnitCircle);
							return;
						}
					}
					else
					{
						c.timer -= dt;
						// a short hop while glow is set
						c.look -= dt;
						// On the ground, look and glow are reused as the hop timer and the hop
						// flag.
						if (c.look > 0f && c.glow > 0f)
						{
							var progress = 1f - c.look / 0.25f;
							c.ground += c.velocity * dt;
							c.height = Mathf.Sin(progress * Mathf.PI) * 0.07f;
							c.body.sprite = c.frames[0];
							return;
						}
						c.height = 0f;
						c.glow = 0f;
						if (c.timer <= 0f)
						{
							var pick = UnityEngine.Random.value;
							Chatter(c);
							if (pick < 0.45f) // a peck
							{
								c.body.sprite = c.body.sprite == c.frames[1] ? c.frames[0] : c.frames[1];
								c.timer = UnityEngine.Random.Range(0.12f, 0.3f);
							}
							else if (pick < 0.75f) // a hop, toward the body it came for
							{
								var again = c.corpse != null ? Lying(c.corpse) - c.ground : UnityEngine.Random.insideUnitCircle;
								// A crow hops toward its body until it is within 0.35, then hops
								// away. This keeps it pacing around that distance rather than
								// standing on the body.
								again = again.magnitude > 0.35f || c.corpse == null ? again.normalized : -again.normalized;
								c.velocity = again * 0.6f;
								c.body.flipX = again.x < 0f;
								c.look = 0.25f;
								c.glow = 1f;
								c.timer = UnityEngine.Random.Range(0.3f, 0.9f);
							}
							else // turn around
							{
								c.body.sprite = c.frames[0];
								c.body.flipX = !c.body.flipX;
								c.timer = UnityEngine.Random.Range(0.6f, 2f);
							}
							// a lone bird eventually flies off; flock birds stay
							if (c.flock == null && c.age > UnityEngine.Random.Range(40f, 90f) && UnityEngine.Random.value < 0.05f)
							{
								Leave(c, c.ground - UnityEngine.Random.insideUnitCircle);
								return;
							}
						}
					}
					break;
				}
				default: // Leaving
				{
					// straight off, speeding up and climbing until out of view
					var speed = Mathf.Min(10f, 0.8f + 4.5f * c.age * c.age);
					c.ground += c.heading * (speed * dt);
					c.height = Mathf.MoveTowards(c.height, Mathf.Max(3.5f, c.perch + 2f), dt * Mathf.Min(3f, 0.6f + 2f * c.age));
					c.velocity = c.heading * speed;
					c.body.sprite = c.frames[2 + Flap(c.phase, 7f)];
					c.body.flipX = c.velocity.x < 0f;
					if (UnityEngine.Random.value < dt * 0.5f) Chatter(c);
					// The check uses the drawn position, height above ground, so a high bird
					// leaves when it is visually off screen.
					if (!InView(c.ground + Vector2.up * c.height, 2f) || c.age > 40f) c.live = false;
					break;
				}
			}
		}

		/// <summary>Off away from <paramref name="from"/>, within a 70-degree spread.</summary>
		static void Leave(Critter c, Vector2 from)
		{
			var away = c.ground - from;
			away = away.sqrMagnitude > 0.0001f ? away.normalized : UnityEngine.Random.insideUnitCircle.normalized;
			// The spread is ±35°; a zero offset falls back to a random direction.
			away = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-35f, 35f)) * away;
			c.heading = away;
			c.velocity = away;
			c.state = State.Leaving;
			c.age = 0f;
		}

		/// <summary>Sends a bird flying to land on a perch at <paramref name="spot"/>.</summary>
		static void PerchOn(Critter c, Vector2 spot, float top, float lift, bool roof)
		{
			c.home = spot;
			c.perch = top;
			c.perchLift = lift;
			c.perchRoof = roof;
			c.homeHigh = Mathf.Max(c.height, top + 1.2f); // never below where it already was
			c.state = State.Arriving;
			// The bird is detached from its body so Around stops counting it there.
			c.corpse = null;
			c.age = 0f;
		}

		/// <summary>Puts the bird on the roof layer with its perch's lift, or back on the ground.</summary>
		static void Sort(Critter c, bool perched)
		{
			// Nothing goes on the perch layer unless the bird actually has a perch.
			perched &= c.Perched;
			c.lift = perched ? c.perchLift : 0f;
			c.group.sortingLayerName = perched && c.perchRoof ? "Roof" : "Default";
			c.group.sortingOrder = perched && c.perchRoof ? 500 : 0;
		}

		/// <summary>A roof ridge or wall top in view within <paramref name="within"/>m of
		/// <paramref name="near"/> that a bird can land on, picked at random among those that fit,
		/// and not within 4m of <paramref name="away"/>.</summary>
		bool FindPerch(Vector2 near, float within, Vector2? away, out Vector2 spot, out float top, out float lift, out bool roof)
		{
			spot = near; top = lift = 0f; roof = false;
			var chosen = 0;
			var roofs = SortingLayer.NameToID("Roof");
			foreach (var volume in HeightVolume.All)
			{
				// Spheres, moving volumes and inactive ones are never perches.
				if (volume == null || volume.shape == HeightVolume.Shape.Sphere || volume.mover || !volume.isActiveAndEnabled) continue;
				var at = (Vector2)volume.transform.position;
				if (!InView(at, 1f)) continue;
				var offset = at - near;
				if (offset.sqrMagnitude > within * within) continue;
				var bounds = volume.LocalBounds();
				if (bounds.width < 0.1f) continue;
				var peak = volume.RoofPeakPoint();
				// The landing point is kept off the outer 15% at each end.
				var along = UnityEngine.Random.Range(0.15f, 0.85f);
				Vector2 cell;
				float level;
				if (volume.HasRoof)
				{
					// anywhere along the ridge, not just its middle
					switch (volume.roof)
					{
						case HeightVolume.RoofShape.RidgeX: cell = new Vector2(Mathf.Lerp(bounds.xMin, bounds.xMax, along), peak.y); break;
						case HeightVolume.RoofShape.RidgeY: cell = new Vector2(peak.x, Mathf.Lerp(bounds.yMin, bounds.yMax, along)); break;
						// A shed roof's high edge is taken at the bounds' top.
						case HeightVolume.RoofShape.Shed: cell = new Vector2(Mathf.Lerp(bounds.xMin, bounds.xMax, along), bounds.yMax); break;
						default: cell = peak; break;
					}
					level = volume.height + volume.roofRise * volume.RoofProfile(cell);
				}
				else
				{
					// no roof: somewhere along the top of the wall instead
					cell = volume.shape == HeightVolume.Shape.Barrel ? Vector2.zero
						: new Vector2(Mathf.Lerp(bounds.xMin, bounds.xMax, along), bounds.yMin + Mathf.Min(0.1f, bounds.height * 0.5f));
					level = volume.WallTopAt(cell);
				}
				// Perches lower than 0.7 or higher than 8 are skipped.
				if (level < 0.7f || level > 8f) continue;
				var landing = (Vector2)volume.transform.TransformPoint(cell);
				// 16 is 4², so no perch lands within 4 units of the danger.
				if (away != null && (landing - away.Value).sqrMagnitude < 16f) continue;
				// each fitting perch has an even chance of being the one kept
				if (UnityEngine.Random.Range(0, ++chosen) != 0) continue;
				// Outline is a shared static list, refilled by each call.
				volume.WorldPoints(Outline);
				var bottom = landing.y;
				foreach (var point in Outline) bottom = Mathf.Min(bottom, point.y);
				var onRoof = false;
				if (volume.HasRoof)
					foreach (var renderer in volume.SeenSprites()) onRoof |= renderer != null && renderer.sortingLayerID == roofs;
				spot = landing;
				top = level;
				// The lift is measured from the landing point down to the lowest point of the
				// volume's outline, plus 0.01. Place uses it to move the sorting root to the
				// building's base.
				lift = Mathf.Max(0f, landing.y - bottom + 0.01f);
				roof = onRoof;
			}
			return chosen > 0;
		}

		/// <summary>The wing-beat frame for a bird flapping this many beats a second: frames
		/// 0, 1, 2, 1 in turn.</summary>
		static int Flap(float phase, float beats)
		{
			// There are four frames per wing beat. At 5 beats a second and phase 0.1, (int)(0.1 ×
			// 5 × 4) = 2 gives frame 2.
			switch ((int)(phase * beats * 4f) % 4)
			{
				case 0: return 0;
				case 1: return 1;
				case 2: return 2;
				default: return 1;
			}
		}

		// sparrow

		void Sparrow(Critter s, float dt)
		{
			s.phase += dt;
			s.timer -= dt;
			s.ground += s.velocity * dt;
			s.body.flipX = s.velocity.x < 0f;

			if (s.state == State.Resting)
			{
				// gliding down into the grass and gone
				s.velocity *= 1f - 2f * dt;
				s.height = Mathf.MoveTowards(s.height, 0f, dt * 1.4f);
				s.body.sprite = s.frames[3];
				if (s.height <= 0.02f) s.live = false;
				return;
			}

			// Sparrows reach their 11 speed cap after about 1.13 s of age.
			var speed = Mathf.Min(11f, 1f + 7f * s.age * s.age);
			s.velocity = s.heading * speed;
			s.height = Mathf.MoveTowards(s.height, s.wantHigh, dt * Mathf.Min(3.5f, 0.8f + 3f * s.age));
			s.body.sprite = s.frames[2 + Flap(s.phase, 13f)];
			if (!InView(s.ground + Vector2.up * s.height, 1.5f) || s.age > 12f) s.live = false;
		}

		/// <summary>The call a bird of this look makes, or none.</summary>
		static string Voice(string look) => look switch
		{
			"crow" => "Birds/Crow",
			"rook" => "Birds/Rook",
			"starling" => "Birds/Starling",
			"finch" => "Birds/Finch",
			"sparrow" => "Birds/Sparrow",
			"lark" => "Birds/Lark",
			_ => null,
		};

		static bool Big(Critter c) => c.voice == "Birds/Crow" || c.voice == "Birds/Rook";

		/// <summary>A flock bird calls on the flock's shared timer <see cref="BirdFlock.callAt"/>,
		/// so the flock calls now and then rather than every bird at once. A lone bird just rolls
		/// its own chance.</summary>
		static void Chatter(Critter c)
		{
			if (c.voice == null) return;
			if (c.flock != null)
			{
				if (Time.time < c.flock.callAt) return;
				// The next flock call is scheduled by voice. Only the bird that finds it due
				// calls, so the flock calls one at a time.
				c.flock.callAt = Time.time + (c.voice == "Birds/Rook" ? UnityEngine.Random.Range(0.8f, 3.5f)
					: c.voice == "Birds/Starling" ? UnityEngine.Random.Range(0.5f, 2f)
					: c.voice == "Birds/Crow" ? UnityEngine.Random.Range(3f, 9f)
					: c.voice == "Birds/Lark" ? UnityEngine.Random.Range(3f, 8f)
						: UnityEngine.Random.Range(0.8f, 3f));
			}
			else if (UnityEngine.Random.value > 0.08f) return;
			// A finch call is swapped for a sparrow call 40% of the time.
			Audio.GameSounds.At(c.voice == "Birds/Finch" && UnityEngine.Random.value < 0.4f ? "Birds/Sparrow" : c.voice,
				c.ground + Vector2.up * c.height, UnityEngine.Random.Range(0.6f, 1f),
				Big(c) ? 30f : 16f, AudioBus.Ambience);
		}

		static void Rise(Critter c)
		{
			if (c.voice == null) return;
			var at = c.ground + Vector2.up * c.height;
			if (c.flock != null)
			{
				// a flock taking off makes one flapping sound for all of it
				if (Time.time - c.flock.roseAt > 1.5f)
				{
					c.flock.roseAt = Time.time;
					// One take-off sound per flock per 1.5 s; a flock of more than 5 uses the
					// flush sound.
					GameSounds.At(c.flock.count > 5 ? "Birds/Wings/Flush" : Big(c) ? "Birds/Wings/Flap" : "Birds/Wings/Small",
						at, 1f, Big(c) ? 25f : 16f, AudioBus.Ambience);
					// A zero callAt makes the next Chatter of any bird in the flock sound at once.
					c.flock.callAt = 0f; // call now
				}
				if (UnityEngine.Random.value < 0.2f) Chatter(c);
				return;
			}
			Wings(c, 1f);
			if (UnityEngine.Random.value < 0.5f) Audio.GameSounds.At(c.voice, at, 0.8f, Big(c) ? 30f : 16f, AudioBus.Ambience);
		}

		/// <summary>The flap of wings at take-off or landing, louder and further-reaching for big
		/// birds; a flock's birds share it, at most one every 0.6 seconds.</summary>
		static void Wings(Critter c, float volume)
		{
			if (c.voice == null || c.flock != null && Time.time - c.flock.roseAt < 0.6f) return;
			// This backdates roseAt by 0.9 s. A flock's Rise take-off sound, which needs more than
			// 1.5 s since roseAt, can then play 0.6 s after this flap.
			if (c.flock != null) c.flock.roseAt = Time.time - 0.9f;
			Audio.GameSounds.At(Big(c) ? "Birds/Wings/Flap" : "Birds/Wings/Small", c.ground + Vector2.up * c.height,
				volume, Big(c) ? 14f : 9f, AudioBus.Ambience);
		}

		/// <summary>
		/// Critters are pooled, so every field a behaviour reads must be reset here, or a reused
		/// critter inherits its last life.
		/// </summary>
		Critter Make(Kind kind, string look, Vector2 at)
		{
			var c = _spare.Count > 0 ? _spare.Pop() : New();
			c.kind = kind;
			c.state = State.Flying;
			c.frames = Frames(look);
			c.ground = at;
			c.velocity = c.heading = Vector2.zero;
			c.height = c.wantHigh = c.homeHigh = 0f;
			c.timer = c.phase = c.age = c.glow = c.look = 0f;
			c.shooed = false;
			c.corpse = null;
			c.keeper = null;
			c.flock = null;
			c.species = look;
			c.killed = false;
			c.voice = Voice(look);
			c.lifts = 0;
			c.speed = 1f;
			c.live = true;
			c.perch = -1f;
			c.perchLift = c.lift = 0f; c.perchRoof = false;
			Sort(c, false); // a pooled critter may have been sitting on a roof
			c.body.sprite = c.frames[0];
			c.body.flipX = UnityEngine.Random.value < 0.5f;
			c.body.color = Color.white;
			// a firefly's glowing material must not carry over to the next life
			c.body.sharedMaterial = _litDefault;
			// shadows for butterflies and birds only
			var shaded = kind == Kind.Butterfly || kind == Kind.Crow || kind == Kind.Sparrow;
			c.shadow.sprite = kind == Kind.Sparrow ? _shadowMid : kind == Kind.Crow ? _shadowBig : _shadowSmall;
			c.shadow.enabled = shaded;
			c.shadow.gameObject.SetActive(shaded);
			c.root.gameObject.SetActive(true);
			_live.Add(c);
			Place(c);
			return c;
		}

		Critter New()
		{
			if (_shadowSmall == null) _shadowSmall = Build(new[] { "sss" }, 0.5f)[0];
			if (_shadowBig == null) _shadowBig = Build(new[] { "..sssss..", "sssssssss", "..sssss.." }, 0.5f)[0];
			if (_shadowMid == null) _shadowMid = Build(new[] { ".ssss.", "ssssss" }, 0.5f)[0];

			var root = new GameObject("Critter");
			root.transform.SetParent(transform, false);
			var group = root.AddComponent<SortingGroup>();
			group.sortingLayerName = "Default";

			var body = new GameObject("Body");
			body.transform.SetParent(root.transform, false);
			var renderer = body.AddComponent<SpriteRenderer>();
			// Captured from the first renderer before any firefly material is set, then restored
			// by Make on every reuse.
			if (_litDefault == null) _litDefault = renderer.sharedMaterial;

			// its own child, so it stays on the ground while the body rises
			var shadow = new GameObject("Shadow");
			shadow.transform.SetParent(root.transform, false);
			var shade = shadow.AddComponent<SpriteRenderer>();
			shade.sortingOrder = -1;

			var c = new Critter
			{
				root = root.transform, group = group, body = renderer, shadow = shade,
				hit = root.AddComponent<BoxCollider2D>()
			};
			c.hit.isTrigger = true;
			c.hit.size = new Vector2(0.3f, 0.2f);
			c.hit.offset = new Vector2(0f, 0.1f);
			c.hit.enabled = false;
			c.breaks = root.AddComponent<Breakable>();
			c.breaks.health = 1f;
			c.breaks.material = Core.Enums.HitMaterial.Flesh;
			c.breaks.tall = 0.25f;
			c.breaks.Broke += (_, way) => Killed(c, way);
			return c;
		}

		/// <summary>Killable only while it's a crow standing on the ground, not flying or perched.</summary>
		static void Armed(Critter c)
		{
			// Perched or airborne crows can't be hit.
			var armed = c.kind == Kind.Crow && c.state == State.Ground && !c.Perched && c.height < 0.1f;
			if (c.hit.enabled != armed) c.hit.enabled = armed;
			// Kept in step with the root while the crow walks.
			if (armed) c.breaks.ground = c.root.position;
		}

		/// <summary>A puff of feathers, the drops for its species, a flap of wings, and the rest of
		/// its flock frightened off.</summary>
		void Killed(Critter c, Vector2 way)
		{
			// This guards against the Broke callback running twice or arriving after the critter
			// has already left.
			if (!c.live || c.killed) return;
			var at = (Vector2)c.root.position;
			FowlFeathers.Puff(at, 0.08f, Plumage(c), way, Big(c) ? 18 : 8);
			// The look is capitalised for the drop body, so "crow" becomes "Crow".
			Drops.Fall(new Drops.Body($"{char.ToUpperInvariant(c.species[0])}{c.species.Substring(1)}", false, false, false, false),
				at, way, DropTable.When.Killed, 0.15f);
			Wings(c, 1f);
			if (c.flock != null) c.flock.Frighten(at);
			c.killed = true;
			c.live = false;
		}

		/// <summary>The distinct opaque colours of its first sprite, for the feather puff.</summary>
		static List<Color32> Plumage(Critter c)
		{
			var all = new List<Color32>();
			var sprite = c.frames != null && c.frames.Length > 0 ? c.frames[0] : null;
			// Textures from Build stay readable, since Apply(false) keeps the CPU copy.
			if (sprite == null || !sprite.texture.isReadable) return all;
			foreach (var pixel in sprite.texture.GetPixels32())
				if (pixel.a > 200 && !all.Contains(pixel)) all.Add(pixel);
			return all;
		}

		Material Glowing()
		{
			if (_glowing == null)
			{
				var shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
				// Falls back to the lit default material if the unlit shader isn't found.
				_glowing = shader != null ? new Material(shader) { name = "Firefly", hideFlags = HideFlags.DontSave } : _litDefault;
			}
			return _glowing;
		}

		Sprite[] Frames(string look)
		{
			if (_sprites.TryGetValue(look, out var cached)) return cached;
			// Colours is shared and static, so each look starts from an empty table. Glyphs not in
			// the table stay fully transparent.
			Colours.Clear();
			Sprite[] frames;
			switch (look)
			{
				case "crow":
					Colours['K'] = new Color32(22, 21, 27, 255);
					Colours['S'] = new Color32(48, 50, 66, 255);
					Colours['G'] = new Color32(62, 60, 64, 255);
					Colours['L'] = new Color32(40, 36, 36, 255);
					Colours['E'] = new Color32(120, 118, 130, 255);
					frames = Build(CrowFrames, 0.5f);
					break;
				case "rook":
					Colours['K'] = new Color32(20, 18, 28, 255);
					Colours['S'] = new Color32(58, 54, 92, 255);
					Colours['G'] = new Color32(150, 146, 140, 255); // pale beak: what tells a rook from a crow
					Colours['L'] = new Color32(34, 30, 32, 255);
					Colours['E'] = new Color32(176, 172, 166, 255);
					frames = Build(CrowFrames, 0.5f);
					break;
				case "starling":
				case "finch":
					var starling = look == "starling";
					Colours['B'] = starling ? new Color32(40, 38, 48, 255) : new Color32(152, 98, 76, 255);
					Colours['D'] = starling ? new Color32(24, 22, 30, 255) : new Color32(78, 90, 106, 255);
					Colours['W'] = starling ? new Color32(176, 172, 160, 255) : new Color32(222, 214, 196, 255);
					Colours['G'] = starling ? new Color32(64, 58, 48, 255) : new Color32(132, 122, 100, 255);
					Colours['E'] = new Color32(16, 14, 14, 255);
					Colours['L'] = new Color32(118, 82, 70, 255);
					frames = Build(SparrowFrames, 0.5f);
					break;
				case "lark":
				case "sparrow":
					var lark = look == "lark";
					Colours['B'] = lark ? new Color32(150, 120, 84, 255) : new Color32(118, 86, 56, 255);
					Colours['D'] = lark ? new Color32(96, 74, 50, 255) : new Color32(70, 50, 34, 255);
					Colours['W'] = lark ? new Color32(214, 198, 160, 255) : new Color32(200, 180, 146, 255);
					Colours['G'] = new Color32(54, 46, 38, 255);
					Colours['E'] = new Color32(24, 20, 18, 255);
					Colours['L'] = new Color32(70, 52, 36, 255);
					frames = Build(SparrowFrames, 0.5f);
					break;
				case "fly":
					Colours['F'] = new Color32(18, 18, 22, 255);
					Colours['w'] = new Color32(170, 176, 190, 150); // translucent wing
					frames = Build(FlyFrames, 0.5f);
					break;
				case "bee":
					Colours['D'] = new Color32(66, 46, 18, 255);
					Colours['G'] = new Color32(224, 178, 64, 255); // the amber abdomen
					Colours['w'] = new Color32(214, 218, 224, 140); // translucent wing
					frames = Build(BeeFrames, 0.5f);
					break;
				case "firefly":
					Colours['F'] = new Color32(236, 255, 150, 255);
					Colours['h'] = new Color32(200, 255, 110, 90); // the faint halo
					frames = Build(FireflyFrames, 0.5f);
					break;
				default: // a butterfly: its number picks the wing colours
					// "butterfly3" gives index 3. The spawn's index comes from an exclusive Range
					// over ButterflyColours.
					var wings = ButterflyColours[int.Parse(look["butterfly".Length..])];
					Colours['P'] = wings.upper;
					Colours['E'] = wings.lower;
					Colours['K'] = new Color32(40, 34, 30, 255);
					frames = Build(ButterflyFrames, 0.5f);
					break;
			}
			_sprites[look] = frames;
			return frames;
		}

		/// <summary>One sprite per drawing, coloured from <see cref="Colours"/>.</summary>
		static Sprite[] Build(string[][] drawn, float across)
		{
			var sprites = new Sprite[drawn.Length];
			for (var i = 0; i < drawn.Length; i++) sprites[i] = Build(drawn[i], across)[0];
			return sprites;
		}

		static Sprite[] Build(string[] rows, float across)
		{
			var height = rows.Length;
			var width = rows[0].Length;
			var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
			{
				filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave
			};
			var pixels = new Color32[width * height];
			for (var row = 0; row < height; row++)
				for (var column = 0; column < width; column++)
				{
					// Texture row 0 is the bottom row, so the first string of a drawing is read as
					// its top row.
					var glyph = rows[height - 1 - row][column];
					if (glyph == 's')
					{
						// The shadow glyph is fixed, dark and translucent, and doesn't depend on
						// Colours.
						pixels[row * width + column] = new Color32(0, 0, 0, 70);
						continue;
					}
					if (Colours.TryGetValue(glyph, out var colour)) pixels[row * width + column] = colour;
				}
			texture.SetPixelData(pixels, 0);
			texture.Apply(false);
			// The pivot is at the bottom, with x floored to a whole pixel. A 5-wide drawing gets
			// floor(2.5) = 2, giving a pivot of 0.4. An 18-wide drawing gets 9/18 = 0.5.
			var pivot = new Vector2(Mathf.Floor(width * across) / width, 0f);
			// 32 pixels per unit makes one texel exactly Pixel (0.03125) across, which matches the
			// snapping in Place.
			return new[] { Sprite.Create(texture, new Rect(0, 0, width, height), pivot, 32f) };
		}

		static readonly List<Vector2> Outline = new List<Vector2>();
		static readonly (Color32 upper, Color32 lower)[] ButterflyColours =
		{
			(new Color32(238, 236, 224, 255), new Color32(150, 150, 140, 255)), // cabbage white
			(new Color32(242, 214, 84, 255), new Color32(190, 160, 50, 255)), // clouded yellow
			(new Color32(226, 112, 38, 255), new Color32(70, 40, 26, 255)), // tortoiseshell
			(new Color32(128, 160, 236, 255), new Color32(86, 104, 190, 255)), // blue
			(new Color32(190, 56, 44, 255), new Color32(236, 196, 90, 255)), // red admiral
		};
		readonly static Dictionary<char, Color32> Colours = new Dictionary<char, Color32>();
		// standing, pecking, then three wing-beat frames
		static readonly string[][] CrowFrames =
		{
			new[] // standing
			{
				"..........KKK.....",
				".........KKKKK....",
				".........KKEKKGG..",
				".......KKKKKKKG...",
				"...KKKKKSSKKKK....",
				".KKKKKSSSSKKKK....",
				"KKKKKKSSSKKKK.....",
				"KK..KKKKKKKK......",
				".....KKKKK........",
				"......L..L........",
				".....LL.LL........"
			},
			new[] // head down, pecking
			{
				"..................",
				"..................",
				"..................",
				"....KKKKSSKK......",
				"..KKKKSSSSKKKK....",
				"KKKKKKSSSKKKKKK...",
				"KK..KKKKKKKKKEKK..",
				".....KKKKK..KKGG..",
				"......L..L....G...",
				"......L..L........",
				".....LL.LL........"
			},
			new[] // wing up
			{
				"......KK..........",
				"......KKK.........",
				".......KSK........",
				".......KSSK.......",
				"........KSSK......",
				"..KKKKKKKKKKKKKK..",
				"KKKKKKKSSSKKKKEKGG",
				"KK...KKKKKKKKKK...",
				"..................",
				"..................",
				".................."
			},
			new[] // wing level
			{
				"..................",
				"..................",
				"..................",
				".......KSSSKK.....",
				"..KKKKKKKKKKKKKK..",
				"KKKKKKKSSSKKKKEKGG",
				"KK...KKKKKKKKKK...",
				"......KSSSK.......",
				".....KKKK.........",
				"..................",
				".................."
			},
			new[] // wing down
			{
				"..................",
				"..................",
				"..................",
				"..................",
				"..KKKKKKKKKKKKKK..",
				"KKKKKKKSSSKKKKEKGG",
				"KK...KKKKKKKKKK...",
				".......KSSK.......",
				".......KSK........",
				"......KKK.........",
				"......KK.........."
			}
		};
		// standing, pecking, then three wing-beat frames
		static readonly string[][] SparrowFrames =
		{
			new[] // standing
			{
				"...........",
				"......BBG..",
				".....BBEBG.",
				"..DBBBBBB..",
				"DDBWWWBB...",
				"....L.L....",
				"....L.L...."
			},
			new[] // head down, pecking
			{
				"...........",
				"...........",
				"...DBBBB...",
				"DDBWWWBBBE.",
				"......BBBG.",
				"....L.L..G.",
				"....L.L...."
			},
			new[] // wing up
			{
				"....D......",
				"....DD.....",
				".....DD....",
				"..BBBBBBBB.",
				"DDBBWWBBEBG",
				"DD..WWWW...",
				"..........."
			},
			new[] // wing level
			{
				"...........",
				"...........",
				"....DDDD...",
				"..BBBBBBBB.",
				"DDBBWWBBEBG",
				"DD..WWWW...",
				".....DDD..."
			},
			new[] // wing down
			{
				"...........",
				"...........",
				"...........",
				"..BBBBBBBB.",
				"DDBBWWBBEBG",
				"DD..WWWWD..",
				".....DDD..."
			}
		};
		static readonly string[][] ButterflyFrames =
		{
			new[] // wings open
			{
				"PP.PP",
				"PPKPP",
				".EKE."
			},
			new[] // wings half up
			{
				".P.P.",
				".PKP.",
				"..K.."
			},
			new[] // wings closed
			{
				"..P..",
				"..P..",
				"..K.."
			}
		};
		static readonly string[][] FlyFrames =
		{
			new[] // wings down
			{
				"F"
			},
			new[] // wing up
			{
				"w",
				"F"
			}
		};
		static readonly string[][] BeeFrames =
		{
			new[] // wing over the abdomen
			{
				"w.",
				"GD"
			},
			new[] // wing over the head
			{
				".w",
				"GD"
			}
		};
		static readonly string[][] FireflyFrames =
		{
			new[] // the light and its halo
			{
				".h.",
				"hFh",
				".h."
			}
		};

		/// <summary>
		/// One pooled critter. Make resets every field, and ground plus height give its drawn
		/// position.
		/// </summary>
		sealed class Critter
		{
			public Kind kind;
			public State state;
			public Transform root;
			public SortingGroup @group;
			public SpriteRenderer body, shadow;
			public Sprite[] frames;
			public Vector2 ground, velocity, home, heading;
			public float height, wantHigh, homeHigh, timer, phase, age, speed = 1f;
			public float glow, look;
			public bool shooed;
			public Player.Character corpse;
			public UnityEngine.Object keeper; // the swarm, midden or hive these insects belong to
			public Vector2 keptAt;
			public float keptRound;
			public BirdFlock flock;
			public string voice, species;
			public int lifts;
			public BoxCollider2D hit;
			public Breakable breaks;
			public bool killed, live;
			public bool Perched => perch >= 0f;
			/// <summary>
			/// perch is -1 when not perched. lift is the sorting offset now in use; perchLift is
			/// the one to use once perched.
			/// </summary>
			public float perch = -1f, perchLift, lift;
			public bool perchRoof;
		}

		enum Kind { Butterfly, Firefly, Fly, Crow, Sparrow, Bee }
		enum State { Arriving, Flying, Resting, Ground, Leaving }
	}
}
