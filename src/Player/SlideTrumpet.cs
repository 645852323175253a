using System;
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A slide trumpet held like a melee weapon: the mouse's distance from the player picks the slide's place and so the note,
    /// holding attack blows it, and each note is sent on so the other players hear it too.
    /// </summary>
    [RequireComponent(typeof(MeleeWeapon))]
    public class SlideTrumpet : MonoBehaviour, IHeldUse, IInstrument
    {
        /// <summary>The code that stops the note.</summary>
        public const int Stop = 2;

        /// <summary>The grip it is played in.</summary>
        public const int PlayGrip = 0;

        [Tooltip("The mouse between these, units from the player, any way round: the body in at the nearest, drawn all the way out at the farthest.")]
        public float nearest = 0.6f;
        public float farthest = 4.2f;
        [Tooltip("Degrees the pipe is turned off the hand line - 0 points it straight out ahead from the mouth.")]
        public float bladeAngle;
        [Tooltip("Seconds the pitch takes to follow the slide.")]
        [Min(0.005f)] public float glide = 0.035f;
        [Tooltip("Seconds the slide has to rest on a note before its own recording takes over from the glided one.")]
        [Min(0f)] public float rest = 0.06f;
        [Tooltip("How far it is heard, units.")]
        [Min(1f)] public float carries = 22f;
        [Range(0f, 2f)] public float volume = 1f;

        [Header("Held to play"), Tooltip("Degrees off the aim the hands rest, on their side.")]
        public float handAngle = 8f;
        [Tooltip("How far out from the shoulder it is held."), Min(0f)]
        public float radius = 0.1f;
        [Tooltip("How far the body is drawn out along the mouthpipe at the last position, units."), Min(0f)] public float slideReach = 0.3f;
        [Tooltip("The folded body's picture, drawn on the same canvas as the mouthpipe's, pushed all the way in."), Header("The slide")] public Sprite slide;

        /// <summary>
        /// The recordings' pitches, top to bottom - eight notes, 55 down to 43. Place 0 is the top note at the nearest mark.
        /// </summary>
        public static readonly int[] Slide = new[] { 55, 54, 52, 50, 48, 47, 45, 43 };

        // the recording under each note, cached so a slide gliding between notes doesn't reload one every pitch change
        private static readonly Dictionary<int, AudioClip> Clips = new();

        /// <summary>
        /// Runs before each play session so cached clips never outlive it when the domain isn't
        /// reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Clips.Clear();

        // how far the sounding recording has faded in
        private float _fadeIn = 1f;

        // the note whose recording is sounding, the note being played, and the pitch ratio gliding between them
        private int _take = -1;
        private int _note = -1;
        private float _ratio = 1f;

        // sounds left running when the slide moved, falling away on their own rather than cutting
        private readonly List<(AudioSource source, float from, float age, float fall)> _letGo = new();

        // the note held down, and a changed note still waiting to be sent
        private int _blowing = -1;

        /// <summary>
        /// Starting at -1 lets the first changed note go out at once, because Time.time + 1 already
        /// exceeds MinBlow.
        /// </summary>
        private float _sentAt = -1f;
        private int _unsent = -1;

        private MeleeWeapon _weapon;
        private WeaponPickup _pickup;
        private AudioSource _sounding;
        private float _soundingLoud;
        private float _restedFor;
        private float _blewAt;
        private LuteMarks _marks;
        private SpriteRenderer _body;
        private SpriteRenderer _slide;
        private float _out; // drawn-out 0..1 the body is sliding to
        private Transform _offGrip;
        private Vector3 _offRest;

        private void Awake()
        {
            _weapon = GetComponent<MeleeWeapon>();
            // Looks in parents, then children, including inactive ones. With no pickup found,
            // Using treats the trumpet as always in hand.
            _pickup = GetComponentInParent<WeaponPickup>(true) ?? GetComponentInChildren<WeaponPickup>(true);
            _offGrip = _weapon.offGrip;
            if (_offGrip != null) _offRest = _offGrip.localPosition;
            _body = GetComponentInChildren<SpriteRenderer>(true);
            // The slide child exists only with both a body renderer and a sprite. Without it, Move
            // still drives the off hand.
            if (_body != null && slide)
            {
                var child = new GameObject("Body");
                child.transform.SetParent(_body.transform, false);
                _slide = child.AddComponent<SpriteRenderer>();
                _slide.sprite = slide;
                _slide.sharedMaterial = _body.sharedMaterial;
            }
        }

        public bool Using =>
            _weapon && (_pickup == null || _pickup.IsEquipped) // the one in hand only - leant against a wall or racked at a stand, it is just the mesh it is
            && _weapon.player is PlayerMovement me && _weapon.Grip == PlayGrip && !_weapon.IsSheathed && !_weapon.Mounted &&
            !_weapon.player.IsDown;

        public float HandAngle => handAngle;
        /// <summary>
        /// The pipe sways on a period of about 5.7 seconds, by 0.6 degrees while a note sounds and
        /// by 1.5 while idle.
        /// </summary>
        public float BladeAngle => bladeAngle + Mathf.Sin(Time.time * 1.1f) * (_note >= 0 ? 0.6f : 1.5f);
        public float Radius => radius;

        /// <summary>
        /// Which place on the slide a note is played from - the note itself, or failing that the one an octave below; -1 if neither is on the slide.
        /// </summary>
        private static int PlaceOf(int note)
        {
            var at = Array.IndexOf(Slide, note);
            // For example, 67 isn't on the slide but 55 is, so 67 plays from place 0. 56 and 44
            // both give -1.
            return at >= 0 ? at : Array.IndexOf(Slide, note - 12);
        }

        /// <summary>Whether a note on the wire is one the slide plays, in its own octave or the one above.</summary>
        public static bool Plays(int note) => PlaceOf(note) >= 0;

        /// <summary>Whether a code from a remote player is one this instrument answers: the stop, or a note it plays.</summary>
        public bool Takes(int code) => code == Stop || Plays(code);

        /// <summary>
        /// Plays a code from a remote player: the stop hushes it, a note glides from the one sounding or is blown fresh.
        /// </summary>
        public void Sound(int code)
        {
            if (code == Stop) { Hush(); return; }
            // Gliding needs a live source. After a missing clip or a finished sound, _sounding is
            // null and the note is blown fresh.
            if (_sounding != null && _note >= 0) Glide(code); else Blow(code);
        }

        private void Update()
        {
            var dt = Time.deltaTime;
            // LetGo first clears a sound that has stopped, so Follow never pitches it. Move then
            // reads the pitch Follow has just set.
            LetGo(dt);
            Follow(dt);
            Move(dt);
            if (Using) _weapon.KeepDrawn();

            // Only the local holder plays from input. Other players' trumpets still run the three
            // steps above, driven by Sound from the wire.
            if (!Using || !_weapon.IsDrawn || _weapon.player is not PlayerMovement me || me != PlayerMovement.Local || me.Driver != null)
            {
                // the held note ends when the trumpet is put away; a blow already sent still rings - it was heard.
                if (_blowing >= 0 && _weapon && _weapon.player is PlayerMovement held && held == PlayerMovement.Local) Play(Stop);
                _blowing = _unsent = -1;
                _marks?.Show(false);
                return;
            }

            if (me.SpecialKeyPressed && _weapon.GripCount > 1) // the special key switches to the other grip
            {
                if (_blowing >= 0) Play(Stop); // nothing idles through the switch
                _blowing = _unsent = -1;
                _marks?.Show(false);
                _weapon.SwitchGrip(1);
                return;
            }

            var place = Position(me, out var way);
            // Place picks the slide note, and Plays accepts both it and its octave above.
            var code = Slide[place] + (me.AltHeld ? 12 : 0); // the key raises it an octave

            if (!me.AttackHeld)
            {
                // Letting go sends the stop at once, outside the send throttle.
                if (_blowing >= 0) { _blowing = _unsent = -1; Play(Stop); }
            }
            else if (_blowing < 0)
            {
                _blowing = code;
                _blewAt = Time.time;
                Play(code);
            }
            else if (code != _blowing) // over the hold - glide to the new one
            {
                // A glide sounds locally at once but goes out through the throttle. Several
                // changes inside MinBlow collapse into the latest.
                _blowing = code;
                Sound(code);
                _unsent = code; // sent once enough time has passed since the last send
            }

            // With MinBlow at 0.045, this gives at most about 22 changed-note sends a second.
            if (_unsent >= 0 && Time.time - _sentAt >= MinBlow) { Net.Bodies.LuteNet.Send(_unsent); _sentAt = Time.time; _unsent = -1; }

            _marks ??= new LuteMarks(Slide.Length);
            _marks.Show(true);
            // Each mark sits mid-band. With 0.6 to 4.2 over eight places, place 0 is at 0.825. The
            // last argument is the time since the last blow, held at 0 while blowing.
            _marks.Place(me.transform.position, way, i => Mathf.Lerp(nearest, farthest, (i + 0.5f) / Slide.Length), place,
                _blowing >= 0 ? 0f : Time.time - _blewAt);
        }

        // the place the mouse reads as - by stick aim or by the cursor from the player - and the direction it lies in
        private int Position(PlayerMovement me, out Vector2 way)
        {
            float distance;
            if (me.StickAim)
            {
                var look = Core.Pad.Look;
                // The dead zone is a tilt of 0.1. Below it, the way falls back to the weapon's
                // aim, and full tilt reads as farthest.
                way = look.sqrMagnitude > 0.01f ? look.normalized : _weapon.AimDirection;
                distance = Mathf.Lerp(nearest, farthest, Mathf.Clamp01(look.magnitude));
            }
            else
            {
                var to = me.Cursor - (Vector2) me.transform.position;
                // A cursor right on the player has no direction, so the aim stands in.
                way = to.sqrMagnitude > 0.0001f ? to.normalized : _weapon.AimDirection;
                distance = to.magnitude;
            }

            // For example, a distance of 2.4 reads 0.5 of the range, times 8 gives place 4 (note
            // 48). At farthest it reads 8, which is clamped to 7.
            return Mathf.Clamp(Mathf.FloorToInt(Mathf.InverseLerp(nearest, farthest, distance) * Slide.Length), 0, Slide.Length - 1);
        }

        /// <summary>The shortest time between two sends of a note changed while held.</summary>
        private const float MinBlow = 0.045f;

        // sounds it and sends it, so every player in the room hears what the one playing did
        private void Play(int code)
        {
            Sound(code);
            Net.Bodies.LuteNet.Send(code);
            _sentAt = Time.time;
            _unsent = -1;
        }

        /// <summary>Lets go whatever it is sounding, then plays this one fresh.</summary>
        public void Blow(int note)
        {
            // Unplayable notes, or a weapon with no player, are dropped without sound or state
            // change.
            if (!Plays(note) || _weapon == null || _weapon.player == null) return;
            Release(0.04f);
            Sound(note, 0f, 1f);
        }

        /// <summary>Glides the sounding recording's pitch to a new note.</summary>
        public void Glide(int note)
        {
            // Only the target changes here. Follow glides the sounding recording's pitch toward
            // it.
            if (!Plays(note)) return;
            _note = note;
            _restedFor = 0f;
            Noise.Make(_weapon.player.transform.position, carries * 0.6f, NoiseKind.Music, _weapon.player);
        }

        /// <summary>Starts a note's own recording at the player, from the given time and fade.</summary>
        private void Sound(int note, float from, float fadeIn)
        {
            _weapon.KeepDrawn();
            var at = (Vector2) _weapon.player.transform.position;
            Noise.Make(at, carries * 0.6f, NoiseKind.Music, _weapon.player);
            _note = _take = note;
            _ratio = 1f;
            _restedFor = 0f;

            var loud = volume * Audio.AudioMix.Get(Audio.MixVolume.Instruments);
            var clip = ClipOf(note);
            // With no clip or no volume, _note and _take are still set but nothing sounds, so the
            // next code is blown fresh.
            if (clip == null || loud <= 0.0001f) return;

            _sounding = Audio.AudioManager.SpawnSound(clip, at, true, carries, loud * fadeIn, false, 0.9f, 1.1f, 1f, false, true,
                _weapon.player.transform, 1f, Audio.AudioBus.World, false, false);
            _soundingLoud = loud;
            _fadeIn = fadeIn;
            // The start offset is honoured only when it lies inside the clip.
            if (_sounding != null && from > 0f && from < clip.length) _sounding.time = from;
        }

        /// <summary>Lets go of whatever is sounding off the slide.</summary>
        public void Hush() { Release(0.07f); _note = _take = -1; }

        /// <summary>A released sound carries on, fading on its own.</summary>
        private void Release(float fall)
        {
            // The sound falls away from its current loudness, including a fade-in still part way
            // up.
            if (_sounding != null && _sounding.isPlaying) _letGo.Add((_sounding, _soundingLoud * _fadeIn, 0f, fall));
            _sounding = null;
        }

        /// <summary>The pitch glides to the note being played; once it has rested there, that note's own recording takes over.</summary>
        private void Follow(float dt)
        {
            if (_sounding == null || _note < 0 || _take < 0) return;

            // For example, _take 55 and _note 52 give 2^(-3/12), about 0.841.
            var wanted = Mathf.Pow(2f, (_note - _take) / 12f);
            // Frame-rate independent easing with time constant glide. After 0.035 seconds it is
            // about 63 percent of the way there.
            _ratio = Mathf.Lerp(_ratio, wanted, 1f - Mathf.Exp(-dt / glide));
            // Within 0.3 percent it snaps to the target and starts counting rest time.
            if (Mathf.Abs(_ratio / wanted - 1f) < 0.003f) { _ratio = wanted; _restedFor += dt; }
            _sounding.pitch = _ratio;
            // A fade that starts at 0 reaches full in 0.06 seconds.
            if (_fadeIn < 1f) { _fadeIn = Mathf.Min(1f, _fadeIn + dt / 0.06f); Audio.SoundPlace.Loudness(_sounding, _soundingLoud * _fadeIn); }

            // After resting for `rest`, the glided sound is released. The note's own recording
            // then starts 0.3 seconds in, from silence, so the two crossfade.
            if (_take != _note && _restedFor >= rest)
            {
                Release(0.06f);
                Sound(_note, 0.3f, 0f);
            }
        }

        private static AudioClip ClipOf(int note)
        {
            // A missing recording is cached as null too, so it is looked up only once.
            if (!Clips.TryGetValue(note, out var clip))
                Clips[note] = clip = Resources.Load<AudioClip>("World/SlideTrumpet/SlideTrumpet" + note);
            return clip;
        }

        /// <summary>Fades out the released sounds - while they last.</summary>
        private void LetGo(float dt)
        {
            // A sound that has stopped on its own ends the note.
            if (_sounding != null && !_sounding.isPlaying) { _sounding = null; _note = _take = -1; }

            for (int i = _letGo.Count - 1; i >= 0; i--)
            {
                var (src, from, age, to) = _letGo[i];
                if (src == null || !src.isPlaying) { _letGo.RemoveAt(i); continue; }
                age += dt;
                // The sound stops below 0.004, about 5.5 time constants: near 0.39 seconds for a
                // fall of 0.07.
                var falling = Mathf.Exp(-age / to);
                Audio.SoundPlace.Loudness(src, from * falling);
                if (falling < 0.004f) { src.Stop(); _letGo.RemoveAt(i); continue; }
                _letGo[i] = (src, from, age, to);
            }
        }

        // the body slides out along the mouthpipe with the note: the top note all the way in, the bottom one fully drawn out
        private void Move(float dt)
        {
            var position = 0f;
            if (Using && _note >= 0)
            {
                // follow the gliding pitch; a note in the octave above sits where its octave below does
                var target = _take >= 0 ? _take + 12f * Mathf.Log(Mathf.Max(0.01f, _ratio), 2f) : _note;
                // Anything above 55.5 is the upper octave, so 67 sits where 55 does.
                var place = target >= Slide[0] + 0.5f ? target - 12f : target;
                // The position spans the 12 semitones from 55 to 43: 55 gives 0, 49 gives 0.5, 43
                // gives 1.
                position = Mathf.Clamp01((Slide[0] - place) / (Slide[0] - Slide[^1]));
            }
            else if (Using && _out > 0f) position = _out; // stays where it was last played while held

            // Eases at a rate of 30 a second, so it closes about 63 percent of the gap in a
            // thirtieth of a second.
            _out = Mathf.Lerp(_out, position, 1f - Mathf.Exp(-dt * 30f));
            var offset = _out * slideReach;

            // the body is a child of the weapon mesh, so it scales and turns with it - an offset along what is locally up stays worth slideReach in world units whatever the scale
            if (_slide != null && _body != null)
            {
                // The 1e-4 floor keeps a zero-scaled body from dividing by zero.
                _slide.transform.localPosition = new Vector3(0f, offset / Mathf.Max(1e-4f, _body.transform.lossyScale.y) * Mathf.Abs(transform.lossyScale.y), 0f);
                _slide.enabled = _body.enabled;
                _slide.sortingLayerID = _body.sortingLayerID;
                _slide.sortingOrder = _body.sortingOrder + 1; // drawn over the mouthpipe
                _slide.color = _body.color;
                _slide.flipX = _body.flipX;
                _slide.flipY = _body.flipY;
            }

            // the off hand moves with the slide
            if (_offGrip != null) _offGrip.localPosition = new Vector3(_offRest.x, _offRest.y + (Using ? offset : 0f), _offRest.z);
        }

        /// <summary>
        /// Resets to silence with the slide in, so a re-enabled trumpet starts from rest.
        /// </summary>
        private void OnDisable()
        {
            _marks?.Show(false);
            Release(0.06f);
            foreach (var item in _letGo) if (item.source != null) item.source.Stop();
            _letGo.Clear();
            _note = _take = -1;
            if (_blowing >= 0 && _weapon && _weapon.player is PlayerMovement held && held == PlayerMovement.Local) Net.Bodies.LuteNet.Send(Stop);
            _blowing = _unsent = -1;
            _out = 0f;
            if (_slide != null) _slide.transform.localPosition = Vector3.zero;
            if (_offGrip != null) _offGrip.localPosition = _offRest;
        }

        private void OnDestroy() => _marks?.Destroy();
    }
}
