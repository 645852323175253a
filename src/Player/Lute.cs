/*
 * Lets a player play a held melee weapon as a lute and turns network codes back into sound. Each
 * frame, local input picks a note band from the distance between the player and the cursor or
 * stick. The note is then plucked, strummed or chorded, and its code goes out through LuteNet.
 * Sound (or Pluck, Chord and Jangle) replays codes from other clients through the same Ring path.
 * Ring keeps up to six voices in _ringing, and Damp hands voices over to _letGo, where LetGo fades
 * and stops them. Move eases the fretting and plucking grips using the rock, flick, sweep and fret
 * state set by each note.
 */
using Audio;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
	[RequireComponent(typeof(MeleeWeapon))]
	public class Lute : MonoBehaviour, IHeldUse, IInstrument
	{
		private void Awake()
		{
			_weapon = base.GetComponent<MeleeWeapon>();
			// The pickup is searched for upward first, then downward, including inactive objects;
			// without one, Using treats the lute as equipped.
			_pickup = base.GetComponentInParent<WeaponPickup>(true) ?? base.GetComponentInChildren<WeaponPickup>(true);
			_offGrip = _weapon.offGrip;
			if (_offGrip != null)
			{
				// Rest positions are captured once so that Move and OnDisable can put the grips
				// back after playing.
				_offRest = _offGrip.localPosition;
			}
			_mainGrip = _weapon.mainGrip;
			if (_mainGrip != null)
			{
				_mainRest = _mainGrip.localPosition;
			}
		}

		public bool Using
		{
			get
			{
				// Played only in grip 0, drawn, unmounted, held by a PlayerMovement that is not
				// down, and equipped when a pickup exists.
				return this._weapon != null && (this._pickup == null || this._pickup.IsEquipped) && this._weapon.player != null && this._weapon.player is PlayerMovement && this._weapon.Grip == Lute.PlayGrip && !this._weapon.IsSheathed && !this._weapon.Mounted && !this._weapon.player.IsDown;
			}
		}

		public float HandAngle
		{
			get
			{
				// The hand follows only about a third of the rock, so the body tilts more than the
				// hand.
				return this.handAngle + this._rock * 0.35f;
			}
		}

		public float BladeAngle
		{
			get
			{
				// Adds a slow idle sway of ±1.2 degrees, with a period of about 3.9 seconds, on
				// top of the rock.
				return this.bladeAngle + this._rock + Mathf.Sin(Time.time * 1.6f) * 1.2f;
			}
		}

		public float Radius
		{
			get
			{
				return this.radius;
			}
		}

		/// <summary>
		/// True only for raw pitches: the two open course strings, or one of the twelve Low notes.
		/// </summary>
		public static bool Plays(int note)
		{
			return note == Lute.TopString || note == Lute.SecondString || Array.IndexOf<int>(Lute.Low, note) >= 0;
		}

		/// <summary>
		/// Codes: below 128 raw pitch; 128+ chord band; 160+ full-chord band; 192+ index into Top;
		/// 208+ index into Second. Each range is as long as its table, so for example 192..199 are
		/// valid Top codes.
		/// </summary>
		public static bool Accepts(int code)
		{
			return Lute.Plays(code) || (code >= Lute.ChordCode && code < Lute.ChordCode + Lute.Low.Length) || (code >= Lute.FullCode && code < Lute.FullCode + Lute.Low.Length) || (code >= Lute.TopCode && code < Lute.TopCode + Lute.Top.Length) || (code >= Lute.SecondCode && code < Lute.SecondCode + Lute.Second.Length);
		}

		/// <summary>
		/// Resolves a code to a pitch and reports its course (0 low, 1 top, 2 second); it returns
		/// -1 for chord codes and for out-of-table course indices. Example: 210 gives course 2 and
		/// Second[2] = 67.
		/// </summary>
		private static int NoteOf(int code, out int course)
		{
			course = 0;
			if (code >= Lute.SecondCode)
			{
				course = 2;
				return (code - Lute.SecondCode < Lute.Second.Length) ? Lute.Second[code - Lute.SecondCode] : -1;
			}
			if (code >= Lute.TopCode)
			{
				course = 1;
				return (code - Lute.TopCode < Lute.Top.Length) ? Lute.Top[code - Lute.TopCode] : -1;
			}
			return (code >= Lute.ChordCode) ? -1 : code;
		}

		public bool Takes(int code)
		{
			return Lute.Accepts(code);
		}

		/// <summary>
		/// Replays a received code; 163 becomes Chord(3, true) and 200 goes to Pluck.
		/// </summary>
		public void Sound(int code)
		{
			if (code >= Lute.TopCode)
			{
				this.Pluck(code);
				return;
			}
			if (code >= Lute.FullCode)
			{
				this.Chord(code - Lute.FullCode, true);
				return;
			}
			if (code >= Lute.ChordCode)
			{
				this.Chord(code - Lute.ChordCode, false);
				return;
			}
			this.Pluck(code);
		}

		/// <summary>
		/// The band is clamped to 0..7. Every ringing voice is damped fast first, so a chord cuts
		/// everything before it. The sweep length is 1.5 times longer for a full chord.
		/// </summary>
		public void Chord(int band, bool full)
		{
			int clamped = Mathf.Clamp(band, 0, 7);
			for (int i = this._ringing.Count - 1; i >= 0; i--)
			{
				this.Damp(i, 0.05f);
			}
			this.Ring((full ? Lute.FullCode : Lute.ChordCode) + clamped, 1f, false);
			this._fretTo = (float)clamped;
			this._rock += (full ? 1.4f : 1f) * this.rockChord;
			this._sweepFrom = Time.time;
			this._sweepFor = this.sweepTime * (full ? 1.5f : 1f);
		}

		private void Update()
		{
			// Fades and pose easing run every frame, even when the lute is not being played, so
			// released notes still die away.
			this.LetGo(Time.deltaTime);
			this.Move(Time.deltaTime);
			if (this.Using)
			{
				this._weapon.KeepDrawn();
			}
			PlayerMovement playerMovement;
			// Only the local player, not being driven, reads input; otherwise the strum is
			// cancelled and the marks are hidden.
			if (!this.Using || !this._weapon.IsDrawn || (playerMovement = (this._weapon.player as PlayerMovement)) == null || playerMovement != PlayerMovement.Local || playerMovement.Driver != null)
			{
				this._heldBand = -1;
				LuteMarks marks = this._marks;
				if (marks == null)
				{
					return;
				}
				marks.Show(false);
				return;
			}
			else
			{
				// The special key switches to grip 1 and ends this frame's input; once that grip
				// is taken, Using is false.
				if (playerMovement.SpecialKeyPressed && this._weapon.GripCount > 1)
				{
					if (!this._weapon.SwitchGrip(1))
					{
						Debug.LogWarning(string.Format("[Lute] could not take it by the neck: attacking {0}, drawn {1}", this._weapon.IsAttacking, this._weapon.IsDrawn));
					}
					return;
				}
				Vector2 at = playerMovement.transform.position;
				Vector2 direction;
				float reach = this.Reach(playerMovement, out direction);
				int band = this.BandAt(reach);
				// The fret target sits half a band below the band index. With nearest 0.6 and
				// farthest 4.2, a reach of 2.4 gives t = 0.5, band 6 and a fret target of 5.5,
				// clamped to 0..11.
				this._fretTo = Mathf.Clamp(Mathf.InverseLerp(this.nearest, this.farthest, reach) * (float)Lute.Low.Length - 0.5f, 0f, (float)(Lute.Low.Length - 1));
				// Attack with guard gives a full chord, and attack with alt gives a plain one; a
				// chord does not start a strum.
				if (playerMovement.AttackPressed && (playerMovement.GuardKeyHeld || playerMovement.AltHeld))
				{
					this.PlayChord(band, playerMovement.GuardKeyHeld);
					this._heldBand = -1;
				}
				else if (playerMovement.AttackPressed)
				{
					this.Play(Lute.Low[band]);
					this._heldBand = band;
				}
				else if (playerMovement.AttackHeld && this._heldBand >= 0 && band != this._heldBand && Time.time - this._plucked >= this.strumGap)
				{
					int step = (band > this._heldBand) ? 1 : -1;
					this._heldBand += step;
					this.Play(Lute.Low[this._heldBand]);
				}
				else if (!playerMovement.AttackHeld)
				{
					this._heldBand = -1;
				}
				if (playerMovement.GuardKeyPressed)
				{
					int[] course = playerMovement.AltHeld ? Lute.Second : Lute.Top;
					// Guard picks a note from the top course, or from the second course with alt,
					// using the same reach fraction over eight entries.
					int note = Mathf.Clamp(Mathf.FloorToInt(Mathf.InverseLerp(this.nearest, this.farthest, reach) * (float)course.Length), 0, course.Length - 1);
					this.Play((playerMovement.AltHeld ? Lute.SecondCode : Lute.TopCode) + note);
				}
				LuteMarks marks;
				if ((marks = this._marks) == null)
				{
					// The marks are built lazily, one per Low band.
					marks = (this._marks = new LuteMarks(Lute.Low.Length));
				}
				marks.Show(true);
				// Each mark sits at the middle of its band: mark i is at (i + 0.5) / 12 of the way
				// from nearest to farthest.
				marks.Place(at, direction, (int i) => Mathf.Lerp(this.nearest, this.farthest, ((float)i + 0.5f) / (float)Lute.Low.Length), band, Time.time - this._plucked);
				return;
			}
		}

		private float Reach(PlayerMovement me, out Vector2 way)
		{
			Vector2 at = me.transform.position;
			// With a stick, reach comes from how far the stick is pushed, so full tilt means
			// farthest; below 0.1 magnitude the direction falls back to the weapon's aim.
			if (me.StickAim)
			{
				Vector2 look = Core.Pad.Look;
				way = ((look.sqrMagnitude > 0.01f) ? look.normalized : this._weapon.AimDirection);
				return Mathf.Lerp(this.nearest, this.farthest, Mathf.Clamp01(look.magnitude));
			}
			Vector2 toCursor = me.Cursor - at;
			way = ((toCursor.sqrMagnitude > 0.0001f) ? toCursor.normalized : this._weapon.AimDirection);
			// With a mouse, reach is the raw distance to the cursor; BandAt and the fret clamp it
			// to the range.
			return toCursor.magnitude;
		}

		private int BandAt(float distance)
		{
			return Mathf.Clamp(Mathf.FloorToInt(Mathf.InverseLerp(this.nearest, this.farthest, distance) * (float)Lute.Low.Length), 0, Lute.Low.Length - 1);
		}

		/// <summary>
		/// Local notes record their time for strumGap and for dimming the marks, sound here at
		/// once, and are sent as their code so that peers call Sound.
		/// </summary>
		private void Play(int note)
		{
			this._plucked = Time.time;
			this.Pluck(note);
			Net.Bodies.LuteNet.Send(note);
		}

		private void PlayChord(int band, bool full)
		{
			this._plucked = Time.time;
			this.Chord(band, full);
			Net.Bodies.LuteNet.Send((full ? Lute.FullCode : Lute.ChordCode) + band);
		}

		public void Pluck(int note)
		{
			this.Ring(note, 1f, true);
			int course;
			int pitch = Lute.NoteOf(note, out course);
			// A low-course note moves the fret hand to that note's index in Low.
			int fret = (course == 0) ? Array.IndexOf<int>(Lute.Low, pitch) : -1;
			if (fret >= 0)
			{
				this._fretTo = (float)fret;
			}
			else if (course > 0)
			{
				// A course note is placed by its semitones above the open string, with an octave
				// spread over the neck. Example: code 195 gives pitch 74, and (74 − 69) / 12 × 11
				// ≈ 4.58.
				this._fretTo = (float)(pitch - ((course == 1) ? Lute.TopString : Lute.SecondString)) / 12f * (float)(Lute.Low.Length - 1);
			}
			this._flick = this.flick;
			// The rock direction flips on every note, so successive plucks tilt the lute back and
			// forth.
			this._rockWay = -this._rockWay;
			this._rock += (float)this._rockWay * this.rockNote;
		}

		private void Move(float dt)
		{
			// Rock and flick decay exponentially at 7 and 12 per second, so they settle within a
			// fraction of a second.
			this._rock *= Mathf.Exp(-dt * 7f);
			this._flick *= Mathf.Exp(-dt * 12f);
			if (this._offGrip == null)
			{
				return;
			}
			// When not playing, any sweep is cancelled and the grips snap back to rest.
			if (!this.Using)
			{
				this._sweepFrom = -1f;
				this._offGrip.localPosition = this._offRest;
				if (this._mainGrip != null)
				{
					this._mainGrip.localPosition = this._mainRest;
				}
				return;
			}
			this._fret = Mathf.Lerp(this._fret, this._fretTo, 1f - Mathf.Exp(-dt * 16f));
			if (this._mainGrip != null)
			{
				// The fretting grip's height follows the smoothed fret, from fretLow at band 0 to
				// fretHigh at band 11.
				this._mainGrip.localPosition = new Vector3(this._mainGrip.localPosition.x, Mathf.Lerp(this.fretLow, this.fretHigh, this._fret / (float)(Lute.Low.Length - 1)), this._mainRest.z);
			}
			float swing = this._flick;
			if (this._sweepFrom >= 0f)
			{
				float progress = (Time.time - this._sweepFrom) / Mathf.Max(0.01f, this._sweepFor);
				if (progress >= 1f)
				{
					this._sweepFrom = -1f;
					// At the end of the sweep the hand is left at +half the width as a flick, so
					// it decays back from where the sweep ended.
					this._flick = this.sweepWidth * 0.5f;
					swing = this._flick;
				}
				else
				{
					swing = Mathf.Lerp(-0.5f, 0.5f, Mathf.SmoothStep(0f, 1f, progress)) * this.sweepWidth;
				}
			}
			// Side mirrors the plucking hand's swing for either facing.
			this._offGrip.localPosition = new Vector3(this._offRest.x + (float)this._weapon.Side * swing, this._offRest.y, this._offRest.z);
		}

		private void Ring(int note, float loud, bool single)
		{
			int course;
			int pitch = Lute.NoteOf(note, out course);
			// Raw notes must be in Every, and course codes must resolve to a pitch; chord codes
			// pass through to load their own clip.
			if ((note < Lute.ChordCode && Array.IndexOf<int>(Lute.Every, note) < 0) || (note >= Lute.TopCode && pitch < 0) || this._weapon == null || this._weapon.player == null)
			{
				return;
			}
			this._weapon.KeepDrawn();
			Vector2 at = this._weapon.player.transform.position;
			// Every accepted note makes a music noise at the player, even if no clip or volume
			// follows.
			Noise.Make(at, this.carries * 0.6f, NoiseKind.Music, this._weapon.player);
			// Voices whose source has ended or been destroyed are dropped first, so the count
			// below covers only live voices.
			this._ringing.RemoveAll((ValueTuple<int, AudioSource, float> r) => r.Item2 == null || !r.Item2.isPlaying);
			for (int i = this._ringing.Count - 1; i >= 0; i--)
			{
				int otherPitch;
				Lute.NoteOf(this._ringing[i].Item1, out otherPitch);
				if (this._ringing[i].Item1 == note || (pitch > 0 && otherPitch == pitch))
				{
					this.Damp(i, 0.04f);
				}
			}
			// Only single plucks of low strings take part; each new low note damps the previous
			// different one over a slower 0.35 s, so one low string sounds at a time.
			bool lowString = single && note < Lute.ChordCode && note != Lute.TopString && note != Lute.SecondString;
			if (lowString && this._lastLow >= 0 && this._lastLow != note)
			{
				for (int j = this._ringing.Count - 1; j >= 0; j--)
				{
					if (this._ringing[j].Item1 == this._lastLow)
					{
						this.Damp(j, 0.35f);
					}
				}
			}
			if (lowString)
			{
				this._lastLow = note;
			}
			// The oldest voices are damped until fewer than Courses remain, so at most six ring
			// once this note is added.
			while (this._ringing.Count >= Lute.Courses)
			{
				this.Damp(0, 0.08f);
			}
			AudioClip audioClip = Lute.ClipOf(note);
			if (audioClip == null)
			{
				return;
			}
			// The level is the inspector volume times the note's loudness times the instruments
			// mix; a near-silent level spawns nothing.
			float level = this.volume * loud * AudioMix.Get(MixVolume.Instruments);
			if (level <= 0.0001f)
			{
				return;
			}
			AudioSource audioSource = AudioManager.SpawnSound(audioClip, at, true, this.carries, level, false, 0.9f, 1.1f, 1f, false, true, this._weapon.player.transform, 1f, AudioBus.World, false, false);
			if (audioSource != null)
			{
				// The level is stored so that Damp can fade from the loudness this voice started
				// at.
				this._ringing.Add(new ValueTuple<int, AudioSource, float>(note, audioSource, level));
			}
		}

		/// <summary>
		/// It moves a voice from _ringing to _letGo with zero elapsed time and the given fall time
		/// constant; the index must be valid.
		/// </summary>
		private void Damp(int ringing, float fall)
		{
			ValueTuple<int, AudioSource, float> entry = this._ringing[ringing];
			AudioSource source = entry.Item2;
			float loudness = entry.Item3;
			this._ringing.RemoveAt(ringing);
			if (source != null && source.isPlaying)
			{
				this._letGo.Add(new ValueTuple<AudioSource, float, float, float>(source, loudness, 0f, fall));
			}
		}

		private static AudioClip ClipOf(int note)
		{
			AudioClip audioClip;
			// The result is cached per code, including a failed load, so a missing clip is looked
			// up only once.
			if (!Lute.Clips.TryGetValue(note, out audioClip))
			{
				int course;
				string name;
				if (note < Lute.TopCode)
				{
					if (note >= Lute.FullCode)
					{
						name = "LuteFull" + (note - Lute.FullCode).ToString();
					}
					else if (note >= Lute.ChordCode)
					{
						name = "LuteChord" + (note - Lute.ChordCode).ToString();
					}
					else
					{
						name = "Lute" + note.ToString();
					}
				}
				else
				{
					// Course codes load by pitch, so code 195 loads "Lute74".
					name = "Lute" + Lute.NoteOf(note, out course).ToString();
				}
				audioClip = Resources.Load<AudioClip>("World/Lute/" + name);
				Lute.Clips[note] = audioClip;
			}
			return audioClip;
		}

		private void LetGo(float dt)
		{
			// The loop runs backward so that RemoveAt does not skip entries.
			for (int i = this._letGo.Count - 1; i >= 0; i--)
			{
				ValueTuple<AudioSource, float, float, float> entry = this._letGo[i];
				AudioSource source = entry.Item1;
				float loudness = entry.Item2;
				float elapsed = entry.Item3;
				float fall = entry.Item4;
				if (source == null || !source.isPlaying)
				{
					this._letGo.RemoveAt(i);
				}
				else
				{
					elapsed += dt;
					// The fade is e^(−t/fall), and the voice stops once it drops below 0.004,
					// after about 5.5 × fall: around 0.28 s for fall 0.05 and 1.9 s for fall 0.35.
					float fade = Mathf.Exp(-elapsed / fall);
					SoundPlace.Loudness(source, loudness * fade);
					if (fade < 0.004f)
					{
						source.Stop();
						this._letGo.RemoveAt(i);
					}
					else
					{
						this._letGo[i] = new ValueTuple<AudioSource, float, float, float>(source, loudness, elapsed, fall);
					}
				}
			}
		}

		private void OnDisable()
		{
			LuteMarks marks = this._marks;
			if (marks != null)
			{
				marks.Show(false);
			}
			this._heldBand = -1;
			// Fading voices are stopped here; both lists and all motion state are reset so that
			// re-enabling starts clean.
			this._letGo.ForEach((ValueTuple<AudioSource, float, float, float> g) => { if (g.Item1 != null) g.Item1.Stop(); });
			this._ringing.Clear();
			this._letGo.Clear();
			this._rock = (this._flick = 0f);
			this._sweepFrom = -1f;
			if (this._offGrip != null)
			{
				this._offGrip.localPosition = this._offRest;
			}
			if (this._mainGrip != null)
			{
				this._mainGrip.localPosition = this._mainRest;
			}
			this._lastLow = -1;
		}

		private void OnDestroy()
		{
			LuteMarks marks = this._marks;
			if (marks == null)
			{
				return;
			}
			marks.Destroy();
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics()
		{
			Lute.Clips.Clear();
			// The unsubscribe before subscribing keeps exactly one handler if this runs more than
			// once.
			WeaponDamage.LandedOn -= new Action<WeaponDamage, Character, Character, Hurtbox>(Lute.Landed);
			WeaponDamage.LandedOn += new Action<WeaponDamage, Character, Character, Hurtbox>(Lute.Landed);
		}

		private static void Landed(WeaponDamage blow, Character attacker, Character victim, Hurtbox part)
		{
			Lute lute = (blow != null) ? blow.GetComponentInParent<Lute>() : null;
			// Only offline play or the deciding authority picks a jangle; the others receive the
			// seed.
			if (lute == null || lute._weapon == null || (Net.Authority.Online && !Net.Authority.Decides))
			{
				return;
			}
			// Part region 0 or an overhead blow gives a seed from 128 to 255, otherwise from 1 to
			// 127; Jangle reads the high half as the bigger jangle.
			byte seed = (byte)((part != null && (int)part.region == 0) || lute._weapon.IsOverhead ? UnityEngine.Random.Range(128, 256) : UnityEngine.Random.Range(1, 128));
			lute.Jangle(seed);
			// The same seed is sent so that peers replay identical notes.
			Net.Bodies.LuteNet.Jangled(lute._weapon.player, seed);
		}

		public void Jangle(byte seed)
		{
			if (this._weapon == null || this._weapon.player == null)
			{
				return;
			}
			// System.Random seeded from the byte makes the count and notes the same on every
			// client.
			System.Random random = new System.Random((int)seed);
			// High seeds ring between the jangle bounds, inclusive, in either order; low seeds
			// ring 2 to 4 notes.
			int count = (seed >= 128) ? random.Next(Mathf.Min(this.jangle.x, this.jangle.y), Mathf.Max(this.jangle.x, this.jangle.y) + 1) : random.Next(2, 5);
			for (int i = 0; i < count; i++)
			{
				int note = Lute.Every[random.Next(Lute.Every.Length)];
				// Each note is drawn from Every at a loudness of 0.6 to 1.1, as a non-single
				// voice.
				this.Ring(note, 0.6f + 0.5f * (float)random.NextDouble(), false);
			}
		}

		[Tooltip("The mouse this far from the player, units, is the lowest note.")]
		[Min(0f)]
		public float nearest = 0.6f;

		[Tooltip("And this far the highest.")]
		[Min(0.5f)]
		public float farthest = 4.2f;

		[Tooltip("How far it is heard, units.")]
		[Min(1f)]
		public float carries = 16f;

		[Range(0f, 2f)]
		public float volume = 1f;

		[Tooltip("Degrees off the aim the hand on the neck rests, on its side.")]
		[Header("Held to play")]
		public float handAngle = 60f;

		[Tooltip("Degrees the lute is turned off the hand line: -150 lays the body back across the front of the chest, the neck out on the hand's side.")]
		public float bladeAngle = -150f;

		[Tooltip("How far out from the shoulder it is held.")]
		[Min(0f)]
		public float radius = 0.25f;

		public const int TopString = 69;

		public const int SecondString = 64;

		public const int PlayGrip = 0;

		/// <summary>
		/// Twelve pitches, one per reach band from near to far; an index here is a band and a fret
		/// position.
		/// </summary>
		public static readonly int[] Low = new int[]
		{
			45,
			47,
			48,
			50,
			52,
			54,
			55,
			57,
			59,
			60,
			62,
			64
		};

		/// <summary>
		/// The course tables are indexed by code − TopCode or code − SecondCode.
		/// </summary>
		public static readonly int[] Top = new int[] { 69, 71, 72, 74, 76, 78, 79, 81 };

		public static readonly int[] Second = new int[] { 64, 66, 67, 69, 71, 72, 74, 76 };

		private static readonly Dictionary<int, AudioClip> Clips = new Dictionary<int, AudioClip>();

		/// <summary>
		/// Each entry holds the code, the source and the starting level of a sounding voice.
		/// </summary>
		private readonly List<ValueTuple<int, AudioSource, float>> _ringing = new List<ValueTuple<int, AudioSource, float>>();

		/// <summary>
		/// Each entry holds the source, the starting level, the elapsed time and the fall time
		/// constant of a fading voice.
		/// </summary>
		private readonly List<ValueTuple<AudioSource, float, float, float>> _letGo = new List<ValueTuple<AudioSource, float, float, float>>();

		/// <summary>
		/// The last low string plucked singly, or -1.
		/// </summary>
		private int _lastLow = -1;

		private MeleeWeapon _weapon;

		private WeaponPickup _pickup;

		private float _rock;

		private float _flick;

		/// <summary>
		/// Start time of the chord sweep, or -1 when no sweep runs.
		/// </summary>
		private float _sweepFrom = -1f;

		private float _sweepFor;

		private int _rockWay = 1;

		private Transform _offGrip;

		private Transform _mainGrip;

		private Vector3 _offRest;

		private Vector3 _mainRest;

		[Tooltip("Held down and swept over the notes, each one passed is plucked - but no quicker than this, seconds.")]
		[Header("Playing")]
		[Min(0.02f)]
		public float strumGap = 0.06f;

		[Tooltip("Degrees the lute rocks against the body on a note, and on a chord.")]
		[Header("Moving with it")]
		public float rockNote = 2.5f;

		[Tooltip("Degrees the lute rocks against the body on a note, and on a chord.")]
		[Header("Moving with it")]
		public float rockChord = 6f;

		[Tooltip("How far the plucking hand flicks over the strings on a note, and sweeps across them on a chord, units.")]
		public float flick = 0.035f;

		[Tooltip("How far the plucking hand flicks over the strings on a note, and sweeps across them on a chord, units.")]
		public float sweepWidth = 0.1f;

		[Tooltip("How long a chord's sweep takes, seconds (a full strum a little longer).")]
		[Min(0.02f)]
		public float sweepTime = 0.08f;

		[Tooltip("Where the fretting hand sits on the neck for the lowest note and for the highest, the grip's height on the lute - it follows the mouse along the neck while played.")]
		public float fretLow = -0.33f;

		[Tooltip("Where the fretting hand sits on the neck for the lowest note and for the highest, the grip's height on the lute - it follows the mouse along the neck while played.")]
		public float fretHigh = -0.07f;

		/// <summary>
		/// Target and smoothed fret position, in bands from 0 to 11.
		/// </summary>
		private float _fretTo;

		private float _fret;

		/// <summary>
		/// Band of the current held strum, or -1 when none.
		/// </summary>
		private int _heldBand = -1;

		/// <summary>
		/// Time of the last locally played note.
		/// </summary>
		private float _plucked;

		public const int Courses = 6;

		public const int ChordCode = 128;

		public const int FullCode = 160;

		public const int TopCode = 192;

		public const int SecondCode = 208;

		/// <summary>
		/// Pool that Jangle draws from and the raw notes Ring accepts: the Low notes plus 69.
		/// </summary>
		private static readonly int[] Every = new int[]
		{
			45,
			47,
			48,
			50,
			52,
			54,
			55,
			57,
			59,
			60,
			62,
			64,
			69
		};

		[Tooltip("How many strings ring out at random when it comes down on somebody's head, at least and at most.")]
		[Header("Smashed over a head")]
		public Vector2Int jangle = new Vector2Int(4, 7);

		private LuteMarks _marks;
	}
}
