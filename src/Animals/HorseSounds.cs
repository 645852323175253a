/*
 * Picks, places and spaces out a horse's sounds: hoofbeats matched to the ground, gear and saddle
 * foley, breathing, grazing, calls, and the sounds of a fall. The horse's owner drives it by
 * calling Tick every frame and by calling Hoof, Shook, Frightened, Downed and the other public
 * cues when those events happen, then calling Stop when done. Each playback goes through Play,
 * which drops sounds outside the listener's range before choosing a clip, so inaudible horses cost
 * little. The static clip cache, the last-pick table and the list of live instances are shared by
 * every horse; the list lets a neigh schedule answers on nearby horses.
 */
using System.Collections.Generic;
using Audio;
using static Core.Enums;
using Environment;
using Modding;
using Player;
using UnityEngine;
using AudioManager = Audio.AudioManager;

namespace Animals
{
	/// <summary>Hoofbeats, breathing, calls, and grazing sounds for a horse.</summary>
	public sealed class HorseSounds
	{
		private const string Root = "Animals/Horse/";
		private const float Level = 0.2f;
		private const float HoofLevel = 0.4f;
		private const float GearLevel = 0.5f;

		/// <summary>
		/// Clip arrays cached per set name, including empty ones, so a set that loads nothing is
		/// not looked up again.
		/// </summary>
		private static readonly Dictionary<string, AudioClip[]> Sets = new Dictionary<string, AudioClip[]>();
		/// <summary>
		/// Index last played from each set, so Pick can avoid playing the same clip twice in a row.
		/// </summary>
		private static readonly Dictionary<string, int> Last = new Dictionary<string, int>();
		/// <summary>
		/// Live instances, added by the constructor and removed by Stop; Calling and Call scan it
		/// to find nearby horses.
		/// </summary>
		private static readonly List<HorseSounds> All = new List<HorseSounds>();
		/// <summary>The sets loaded ahead when a level warms up.</summary>
		private static readonly string[] Kept =
		{
			"Hoof/Stone", "Hoof/Gravel", "Hoof/Wood", "Hoof/Dirt", "Hoof/Mud", "Hoof/Water",
			"Hoof/Snow", "Hoof/Grass", "Breath", "Call", "Chew", "Cough", "Fall", "Neigh",
			"Nicker", "Scream", "Snort",
		};

		private static readonly float[] WalkBeats = { 0f, 0.24f, 0.50f, 0.74f };
		private static readonly float[] TrotBeats = { 0f, 0.50f };
		private static readonly float[] CanterBeats = { 0f, 0.25f, 0.50f };
		private static readonly float[] GallopBeats = { 0f, 0.15f, 0.27f, 0.46f };

		private static AudioListener _listener;

		private readonly Horse _horse;
		private AudioSource _chew;
		private float _chewing;
		private float _chewLoudness;
		private float _callAt;
		private float _coughAt;
		private float _nickerAt;
		/// <summary>
		/// Negative means no answer is pending; Tick's Calling plays the answering neigh once
		/// Time.time reaches it.
		/// </summary>
		private float _answerAt = -1f;
		/// <summary>
		/// Starts at MinValue so a new horse never counts as having called in the last 30 seconds.
		/// </summary>
		private float _calledAt = float.MinValue;
		private float _beat;
		private int _beatIndex;
		/// <summary>
		/// Starts true, so a player already standing close when the horse appears is not greeted
		/// until they first move more than 8 units away.
		/// </summary>
		private bool _near = true;
		private float _breathedAt = float.MinValue;
		private float _breathWas;
		/// <summary>
		/// Negative means no blow is scheduled; Breathing sets it and Tick plays the snort.
		/// </summary>
		private float _blowAt = -1f;
		private float _shuffledAt = float.MinValue;
		private HorseFall.Phase _phase;
		private float _noiseAt;
		private float _creakAt;

		/// <summary>
		/// Runs before the first scene loads, so the caches and the event handler are reset even
		/// when statics survive between play sessions; removing the handler before adding it keeps
		/// it subscribed exactly once.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics()
		{
			Sets.Clear();
			Last.Clear();
			All.Clear();
			_listener = null;
			SoundSets.LevelWarm -= Warm;
			SoundSets.LevelWarm += Warm;
		}

		private static void Warm()
		{
			// Besides loading clip data, the Clips call fills the set cache, so later playback
			// does not load anything.
			foreach (string set in Kept)
				foreach (AudioClip clip in Clips(set))
					if (clip != null && clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
		}

		public HorseSounds(Horse horse)
		{
			_horse = horse;
			// The first call and the first cough are staggered randomly, so horses spawned
			// together do not call together.
			_callAt = Time.time + Random.Range(40f, 200f);
			_coughAt = Time.time + Random.Range(300f, 1200f);
			All.Add(this);
		}

		public void Stop()
		{
			All.Remove(this);
			StopChew(true);
		}

		private static AudioClip[] Clips(string set)
		{
			if (!Sets.TryGetValue(set, out AudioClip[] clips))
			{
				clips = ModResources.LoadAll<AudioClip>(Root + set);
				Sets[set] = clips;
			}
			return clips;
		}

		/// <summary>
		/// Picks a random clip from the set. On a repeat it adds an offset from 1 to Length-1,
		/// which always lands on a different index: with 4 clips and a repeat of 2, the offsets 1,
		/// 2 and 3 give 3, 0 or 1. Before a set has any pick, last reads as 0.
		/// </summary>
		private static AudioClip Pick(string set)
		{
			AudioClip[] all = Clips(set);
			if (all.Length == 0) return null;
			Last.TryGetValue(set, out int last);
			int pick = Random.Range(0, all.Length);
			if (all.Length > 1 && pick == last) pick = (pick + 1 + Random.Range(0, all.Length - 1)) % all.Length;
			Last[set] = pick;
			return all[pick];
		}

		private static Vector2 Ear
		{
			get
			{
				// Looks up the listener only while the cache is empty and not running headless.
				if (_listener == null && !Core.Headless.Active) _listener = Object.FindAnyObjectByType<AudioListener>();
				// With no listener the ear sits at float.MaxValue, so every range check in Play
				// and Strike fails and nothing plays.
				return _listener != null ? (Vector2)_listener.transform.position : new Vector2(float.MaxValue, float.MaxValue);
			}
		}

		private static AudioSource Play(string set, Vector2 at, float volume, float range, float pitch, AudioBus bus = AudioBus.World)
		{
			// The range check comes before Pick, so a culled sound does not change the set's last
			// pick.
			if ((Ear - at).sqrMagnitude > range * range) return null;
			AudioClip clip = Pick(set);
			if (clip == null) return null;
			// The caller's volume is scaled by Level (0.2), and the pitch gets a further random
			// change of up to 4%.
			return AudioManager.SpawnSound(clip, at, true, range, volume * Level, false, 0.9f, 1.1f,
				pitch * Random.Range(0.96f, 1.04f), false, true, null, 1f, bus, Close(at), false);
		}

		private static bool Close(Vector2 at)
		{
			PlayerMovement local = PlayerMovement.Local;
			return local != null && ((Vector2)local.transform.position - at).sqrMagnitude < 2.5f * 2.5f;
		}

		/// <summary>Pitch scale by the horse's size.</summary>
		private float Voice => 1f / Mathf.Sqrt(Mathf.Max(0.4f, _horse.look.size / 0.8f));
		private Vector2 Head => _horse.ToWorld(new Vector2(0.75f, 0));

		/* ------------------------------------------------------------------ hooves and gear */

		public void Hoof(int leg, float strength)
		{
			// a standing horse shifting its feet is heard softly and not for every foot
			if (_horse.Speed < 1f && strength < 0.35f)
			{
				// While standing, soft steps are limited to one every 0.3 seconds and played at
				// 45% strength.
				if (Time.time - _shuffledAt < 0.3f) return;
				_shuffledAt = Time.time;
				strength *= 0.45f;
			}
			Strike(_horse.HoofAt(leg), strength, leg, _horse.Speed >= 1f && Jolt(leg));
		}

		private void Strike(Vector2 at, float strength, int leg, bool jolt)
		{
			float s = Mathf.Clamp01(strength);
			// Range grows from 12 to 34 units with strength, and pitch falls from 1.06 to 0.94
			// before the size scaling.
			float range = 12f + 22f * s;
			float pitch = Mathf.Lerp(1.06f, 0.94f, s) * Voice;
			float material = 0f;
			Player.Character rider = _horse.RiddenBy;
			// The ground is only looked up when the horse is ridden or the hoof is within range of
			// the ear; the breath, gear and noise steps below run in either case.
			bool mine = rider != null || (Ear - at).sqrMagnitude <= range * range;
			if (mine)
			{
				LayerMask terrain = Player.Hurtbox.Layer >= 0 ? ~(1 << Player.Hurtbox.Layer) : ~0;
				FootstepSoundMaterial under = World.GroundWet.Under(at, terrain);
				GroundMaterial? ground = under != null ? under.material : (GroundMaterial?)null;
				float water = Mathf.Max(WaterArea.DepthAt(at), GroundState.WaterAt(at) * 0.1f);
				// Deep water or a soaked surface both count as swimming, and swimming also turns
				// the mud layer off.
				bool swims = water > 0.03f || GroundState.WaterAt(at) > 0.15f;
				float mud = swims ? 0 : Mathf.Max(World.GroundWet.Mud(at, ground),
					WaterArea.MarshAt(at) * 0.5f);
				string set;
				if (swims) { set = "Hoof/Water"; material = 0.9f; }
				else
				{
					switch (ground)
					{
						case GroundMaterial.Floor:
						case GroundMaterial.Tiles: set = "Hoof/Stone"; material = 1f; break;
						case GroundMaterial.Gravel: set = "Hoof/Gravel"; material = 0.95f; break;
						case GroundMaterial.Wood: set = "Hoof/Wood"; material = 1.05f; break;
						case GroundMaterial.Dirt: set = "Hoof/Dirt"; material = 0.85f; break;
						case GroundMaterial.Mud: set = "Hoof/Mud"; material = 0.8f; break;
						case GroundMaterial.Water: set = "Hoof/Water"; material = 0.9f; break;
						case GroundMaterial.Snow: set = "Hoof/Snow"; material = 0.6f; break;
						default: set = "Hoof/Grass"; material = 0.65f; break;
					}
				}
				// Example at strength 0.5 on grass: (0.3 + 0.35) × 0.4 × 0.65 ≈ 0.17 before Play's
				// 0.2 scale. In water the volume rises by up to 1.5 times at a depth of 0.4.
				float volume = (0.3f + 0.7f * s) * HoofLevel * material * (swims ? 1f + Mathf.Clamp01(water / 0.4f) * 0.5f : 1f);
				Play(set, at, volume, range, pitch, AudioBus.Footsteps);
				// going through mud has a set of its own laid over the foot
				if (mud > 0.15f && set != "Hoof/Mud")
					Play("Hoof/Mud", at, volume * Mathf.Lerp(0.4f, 0.9f, mud), range, pitch * 0.95f, AudioBus.Footsteps);
			}
			// Only the hoof passed as the lead leg at a canter or gallop sets off the breath, so
			// there is at most one breath per stride.
			if (leg >= 0 && _horse.Gait >= Gait.Canter && leg == (_horse.LeftLead ? 1 : 0))
			{
				float between = _horse.Gait == Gait.Gallop ? 1.6f : 2.2f;
				if (Time.time - _breathedAt > between)
				{
					// Shared with Breathing, so stride breaths and spent breaths keep their
					// spacing from each other; the random 0–0.6 s puts the mark in the future so
					// the gaps vary.
					_breathedAt = Time.time + Random.Range(0f, 0.6f);
					Play("Breath", Head, 0.15f + 0.25f * s, 14f, Voice * (_horse.Gait == Gait.Gallop ? 1.05f : 1f));
				}
			}
			if (jolt) Gear(_horse.Gait, s);
			if (rider != null && Time.time >= _noiseAt)
			{
				// Noise is reported at most once every 0.2 seconds.
				_noiseAt = Time.time + Level;
				// The factor runs from 0.8 on grass (0.65) to 1.0 on wood (1.05); Lerp clamps, so
				// snow at 0.6 also gives 0.8.
				Player.Noise.Make(at, (2.5f + 7f * s) * Mathf.Lerp(0.8f, 1.3f, material - 0.65f),
					Player.NoiseKind.Step, rider);
			}
		}

		/// <summary>At the walk and trot a front hoof gives the jolt; at the canter and gallop it is
		/// the hind hoof on the lead's side.</summary>
		private bool Jolt(int leg)
		{
			return _horse.Gait > Gait.Trot ? leg == (_horse.LeftLead ? 2 : 3) : leg <= 1;
		}

		/// <summary>Armour, leather and saddle noise on a jolting stride, and the rider's own gear.</summary>
		private void Gear(Gait gait, float s)
		{
			// At a walk, 15% of jolts make no gear sound.
			if (!MoveSounds.Ready || gait == Gait.Walk && Random.value < 0.15f) return;
			float quiet = gait == Gait.Walk ? 0.55f : gait == Gait.Trot ? 1f : gait == Gait.Canter ? 0.9f : 0.8f;
			string pace = gait == Gait.Trot ? "Run" : gait == Gait.Walk ? "Walk" : "Sprint";
			Vector2 at = _horse.transform.position;
			float volume = (0.55f + 0.45f * s) * quiet * GearLevel;
			// each armour material adds its own foley
			HorseLook look = _horse.look;
			float plate = 0, mail = 0, leathered = 0;
			if (look.armour)
				switch (look.armourSkin)
				{
					case ArmourSkin.Chanfron: plate = 0.35f; leathered = 0.2f; break;
					case ArmourSkin.Mail: plate = 0.45f; mail = 0.7f; leathered = 0.2f; break;
					case ArmourSkin.Plate: plate = 1f; mail = 0.3f; leathered = 0.2f; break;
					case ArmourSkin.Leather: leathered = 0.7f; break;
					default: leathered = 0.4f; break;
				}
			// Each material plays in proportion to its weight for the armour skin, so mail barding
			// plays plate, mail and leather layers together.
			if (plate > 0) SoundSets.Play("Foley/Plate/" + pace, at, volume * plate, 14f, 1f, AudioBus.Footsteps);
			if (mail > 0) SoundSets.Play("Foley/Mail/" + pace, at, volume * mail, 14f, 1f, AudioBus.Footsteps);
			// Leather plays on only half the jolts.
			if (leathered > 0 && Random.value < 0.5f)
				SoundSets.Play("Foley/Leather/" + (gait == Gait.Walk ? "Walk" : "Run"), at, volume * leathered, 10f, 1f, AudioBus.Footsteps);
			Player.Character rider = _horse.RiddenBy;
			if (rider == null) return;
			ProceduralLegs legs = rider.GetComponentInChildren<ProceduralLegs>(true);
			if (legs != null)
				legs.Sounds.Gear(rider.transform.position,
					gait == Gait.Trot ? MoveSounds.Pace.Run : gait == Gait.Walk ? MoveSounds.Pace.Walk : MoveSounds.Pace.Sprint, volume);
			if (Time.time >= _creakAt)
			{
				// Saddle creaks come every 2.5–6 seconds, or 3.5–8.4 at a walk.
				_creakAt = Time.time + Random.Range(2.5f, 6f) * (gait == Gait.Walk ? 1.4f : 1f);
				SoundSets.Play("World/Saddle/Strain", at, 0.5f * volume, 10f, Random.Range(0.95f, 1.05f), AudioBus.Footsteps);
			}
		}

		public void Nicker(float loud = 0.55f)
		{
			Play("Nicker", Head, loud, 12f, Voice);
		}
		public void Answer() => Play("Call", Head, 0.6f, 30f, Voice);
		public void Snort(float loud = 0.7f) => Play("Snort", Head, loud, 16f, Voice);

		/// <summary>The shake is most often silent.</summary>
		public void Shook()
		{
			if (Random.value < 0.35f) Play("Snort", Head, HoofLevel, 12f, Voice * 1.05f);
		}

		/// <summary>A bad fright makes the horse scream.</summary>
		public void Frightened(float fright)
		{
			if (fright >= 0.5f) Scream(0.85f);
		}

		/// <summary>A killed horse always screams; a downed one may, the likelier the harder it was hit.</summary>
		public void Downed(bool dead, float strength)
		{
			// Chance is 0.4 + 0.5 × strength: strength 0.4 gives 0.6, and strength 1.2 or more
			// always screams.
			if (dead || Random.value < HoofLevel + 0.5f * strength) Scream(dead ? 1f : 0.75f);
		}

		private void Scream(float loud)
		{
			Play("Scream", Head, loud, 40f, Voice);
		}

		public void Gasped() => Play("Breath", Head, 0.45f, 10f, Voice * 0.78f);

		/* ------------------------------------------------------------------ every client */

		public void Tick(float dt, bool seen)
		{
			float t = Time.time;
			Vector2 at = _horse.transform.position;
			// Fall phases are checked before the down test, so a fall still plays its sounds while
			// the horse is down.
			Falling();
			if (_horse.IsDown)
			{
				StopChew(true);
				return;
			}
			// When seen is true the hoof sounds come through Hoof calls instead, and the beat
			// phase is reset so it restarts at zero later.
			if (!seen) Hoofbeats(dt);
			else _beat = 0f;
			Breathing(dt);
			Grazing(dt);
			Calling(t, at);
			if (t > _coughAt)
			{
				// The next cough is scheduled whether or not this one plays; a moving horse skips
				// its cough.
				_coughAt = t + Random.Range(300f, 1500f);
				if (_horse.Speed < 1f) Play("Cough", Head, 0.55f, 14f, Voice);
			}
			if (_blowAt >= 0 && t >= _blowAt)
			{
				_blowAt = -1;
				Snort(0.55f);
			}
		}

		/// <summary>
		/// _beat is the position within one stride, and rate is strides per second. A beat fires
		/// when the position passes an offset, or that offset plus one in the frame that runs past
		/// 1 before Repeat wraps it. Example at a walk: going from 0.98 to 1.075 crosses 1.0, so
		/// beat 0 plays.
		/// </summary>
		private void Hoofbeats(float dt)
		{
			float speed = _horse.Speed;
			if (speed < 0.4f) { _beat = 0; return; }
			HorseGait steps = _horse.Steps;
			// the bands are the horse's own
			float[] beats;
			float rate;
			float strength;
			Gait gait;
			// The gait bands come from the horse's own step settings; each band sets its beat
			// pattern, stride rate and hoof strength.
			if (speed < steps.TrotsAt) { gait = Gait.Walk; beats = WalkBeats; rate = 0.95f; strength = 0.3f; }
			else if (speed < steps.CantersAt) { gait = Gait.Trot; beats = TrotBeats; rate = 1.4f; strength = 0.5f; }
			else if (speed < steps.GallopsAt) { gait = Gait.Canter; beats = CanterBeats; rate = 1.7f; strength = 0.7f; }
			else { gait = Gait.Gallop; beats = GallopBeats; rate = 2.2f; strength = 0.9f; }
			float before = _beat;
			_beat += dt * rate;
			for (int i = 0; i < beats.Length; i++)
			{
				float beat = beats[i];
				if ((before < beat && _beat >= beat) || (before < beat + 1 && _beat >= beat + 1))
				{
					_beatIndex = (_beatIndex + 1) % 4;
					// Marks which beats count as a jolt for Gear: every trot beat, the odd beats
					// of the walk, and the first beat at a canter or gallop.
					bool together = gait == Gait.Trot ? true : gait == Gait.Walk ? i % 2 == 1 : i == 0;
					// Beats 0 and 1 are front hooves (+0.45), beats 2 and 3 hind; even beats sit
					// at -0.12 sideways and odd ones at +0.12.
					Vector2 where = _horse.ToWorld(new Vector2(i < 2 ? 0.45f : -0.45f, i % 2 == 0 ? -0.12f : 0.12f));
					// Only the last beat of a canter or gallop passes the lead leg; every other
					// beat passes -1, which Strike never treats as the lead leg.
					Strike(where, strength, gait >= Gait.Canter && i == beats.Length - 1 ? (_horse.LeftLead ? 1 : 0) : -1, together);
				}
			}
			_beat = Mathf.Repeat(_beat, 1f);
		}

		/// <summary>A breath now and then while the horse is spent, louder the more spent it is, and
		/// only below a canter.</summary>
		private void Breathing(float dt)
		{
			float spent = _horse.Spent;
			float breaths = _horse.Breaths;
			// A breath plays when the Breaths counter crosses a whole number, and at least 4
			// seconds (spent near 0) down to 2.2 seconds (fully spent) after the last one.
			if (spent > 0.25f && _horse.Speed < _horse.Paced(3f)
				&& Mathf.Floor(breaths) > Mathf.Floor(_breathWas)
				&& Time.time - _breathedAt > Mathf.Lerp(4f, 2.2f, spent))
			{
				_breathedAt = Time.time + Random.Range(0f, 0.8f);
				Play("Breath", Head, 0.15f + 0.45f * spent, 10f, Voice * Mathf.Lerp(0.9f, 1f, spent));
			}
			// a blown horse standing still now and then blows out
			if (_horse.Speed < 1f && spent > 0.35f && _blowAt < 0 && Random.value < dt * 0.15f)
				_blowAt = Time.time + Random.Range(0.5f, 2f);
			_breathWas = breaths;
		}

		/// <summary>A chewing loop while the horse grazes, faded in and out.</summary>
		private void Grazing(float dt)
		{
			bool eating = _horse.Grazing;
			// Fades in over 1.5 s of grazing and out over 0.8 s after it stops.
			_chewing = Mathf.MoveTowards(_chewing, eating ? 1f : 0f, dt / (eating ? 1.5f : 0.8f));
			if (_chewing <= 0f) { StopChew(true); return; }
			if (_chew == null)
			{
				Vector2 at = _horse.ToWorld(new Vector2(0.85f, 0));
				// The loop only starts within 9 units of the ear; until then the fade keeps
				// running with no source.
				if ((Ear - at).sqrMagnitude > 9f * 9f) return;
				AudioClip clip = Pick("Chew");
				if (clip == null) return;
				_chew = AudioManager.SpawnSound(clip, at, true, 8f, 0, false, 0.9f, 1.1f, Voice, true, false,
					_horse.transform, 1f, AudioBus.World, false, false);
				// Starts at a random point in the clip, so nearby grazers do not chew in step.
				if (_chew != null) _chew.time = Random.Range(0f, clip.length);
				_chewLoudness = 0f;
			}
			float loudness = 0.1f * _chewing;
			// Loudness is only pushed to the source when it changes, so a steady graze costs
			// nothing each frame.
			if (_chew != null && loudness != _chewLoudness)
			{
				_chewLoudness = loudness;
				SoundPlace.Loudness(_chew, loudness);
			}
		}

		private void StopChew(bool now)
		{
			// With now false, a source whose chewing fade is still above zero is kept.
			if (_chew == null || (!now && _chewing > 0)) return;
			AudioManager.StopSound(_chew);
			_chew = null;
		}

		/// <summary>Calls now and then, less often when other horses stand close, answers a neigh it
		/// heard, and greets the local player walking up to it.</summary>
		private void Calling(float t, Vector2 at)
		{
			if (_answerAt >= 0 && t >= _answerAt)
			{
				_answerAt = -1;
				Call(true);
			}
			if (t >= _callAt)
			{
				// Ridden horses wait three times as long between calls.
				_callAt = t + Random.Range(90f, 360f) * (_horse.RiddenBy != null ? 3 : 1);
				bool first = true;
				foreach (HorseSounds other in All)
				{
					if (other == this || other._horse == null || other._horse.IsDown) continue;
					if (((Vector2)other._horse.transform.position - at).sqrMagnitude < 12f * 12f) { first = false; break; }
				}
				// A horse alone within 12 units neighs loudly and may get answers; with company it
				// makes only a soft call, 25% of the time.
				if (first || Random.value < 0.25f) Call(first);
			}
			// the local player on foot coming up to the horse
			PlayerMovement local = PlayerMovement.Local;
			if (local == null || _horse.RiddenBy != null) return;
			float d = ((Vector2)local.transform.position - at).sqrMagnitude;
			if (d > 8f * 8f) { _near = false; return; }
			if (d < 2.5f * 2.5f && !_near)
			{
				_near = true;
				// The greeting is limited to once every 60 seconds and comes half the time.
				if (t > _nickerAt && Random.value < 0.5f)
				{
					_nickerAt = t + 60f;
					Play(Random.value < 0.6f ? "Nicker" : "Call", Head, 0.5f, 12f, Voice);
				}
			}
		}

		private void Call(bool loud)
		{
			_calledAt = Time.time;
			Vector2 at = _horse.transform.position;
			Play(loud ? "Neigh" : "Call", Head, loud ? 1f : 0.65f, loud ? 60f : 30f, Voice);
			if (!loud) return;
			// a neigh is answered by horses in earshot that have not called lately
			foreach (HorseSounds other in All)
			{
				if (other == this || other._horse == null || other._horse.IsDown || other._answerAt >= 0) continue;
				// The caller's own _calledAt was just set, so an answering neigh does not make the
				// first horse answer back. Horses further out can still answer the answer.
				if (Time.time - other._calledAt < 30f) continue;
				float heard = ((Vector2)other._horse.transform.position - at).magnitude;
				// Answer chance falls from 0.7 beside the caller to 0.2 at 60 units; at 30 units
				// it is 0.45.
				if (heard >= 60f || Random.value >= Mathf.Lerp(0.7f, Level, heard / 60f)) continue;
				// The delay grows by 0.02 s per unit of distance, so far horses answer later.
				other._answerAt = Time.time + Random.Range(0.8f, 2.5f) + heard * 0.02f;
			}
		}

		/// <summary>Sounds for the phases of a fall, played as the horse passes into each.</summary>
		private void Falling()
		{
			HorseFall fall = _horse.Fallen;
			// With no fall the phase is the enum default, so ending a fall counts as a phase
			// change too.
			HorseFall.Phase now = fall != null ? fall.phase : default(HorseFall.Phase);
			if (now == _phase) return;
			HorseFall.Phase was = _phase;
			_phase = now;
			Vector2 at = _horse.transform.position;
			// Leaving the Falling phase plays the impact at the body, in addition to any sound for
			// the new phase.
			if (was == HorseFall.Phase.Falling) Play("Fall", at, 1f, 25f, Voice);
			switch (now)
			{
				case HorseFall.Phase.Rolling:
				case HorseFall.Phase.Heave: Play("Breath", Head, 0.7f, 14f, Voice * 0.85f); break;
				case HorseFall.Phase.Sitting: Play("Snort", Head, 0.5f, 12f, Voice * 0.9f); break;
				case HorseFall.Phase.Shake: Play("Snort", Head, 0.7f, 16f, Voice); break;
			}
		}
	}

	/// <summary>Which pieces of tack are in use and where they sit.</summary>
	[System.Serializable]
	public struct TackCut
	{
		public bool stirrups;
		public bool reins;
		public bool curb;
		public Vector3 bar;
		public float leather;
		public Stirrup iron;
		public Vector3 hook;
		public float rein;
		public float lead;
		public float maneFrom;
		public float top;
		public Vector3 seat;
		public Vector3 hands;
		/// <summary>
		/// True only when both stirrups and reins are in use.
		/// </summary>
		public bool Ridden => stirrups && reins;
	}
}
