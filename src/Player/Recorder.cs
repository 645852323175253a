using System;
using System.Collections.Generic;
using Audio;
using Core;
using static Core.Enums;
using Net.Bodies;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A recorder held to the mouth and played with three buttons. The buttons held add up to a fingering that names one of
    /// seven notes. The aim reaching near or far picks the low or the high octave.
    /// </summary>
    /// <remarks>
    /// The local player's notes are sounded here and sent on through LuteNet. Other bodies' notes come in through Sound, the
    /// same way this one sounds its own.
    /// </remarks>
    [RequireComponent(typeof(MeleeWeapon))]
    public class Recorder : MonoBehaviour, IHeldUse, IInstrument
    {
        /// <summary>
        /// The notes of the low octave and of the high one. The aim reaching near picks the low octave and reaching far picks
        /// the high one.
        /// </summary>
        public static readonly int[] Low = {74, 76, 78, 79, 81, 83, 84};
        /// <summary>
        /// Each high note is its low note one octave (12) up, so index i names the same degree in
        /// both tables.
        /// </summary>
        public static readonly int[] High = {86, 88, 90, 91, 93, 95, 96};

        /// <summary>The code that hushes the pipe rather than sounding a note.</summary>
        public const int Stop = 2;

        /// <summary>The grip the pipe is played in.</summary>
        public const int PlayGrip = 0;

        /// <summary>Empties the clip cache on entering play mode.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Clips.Clear();

        /// <summary>Degrees the pipe is turned off the hand line - 0 points it straight out ahead from the mouth.</summary>
        [Tooltip("Degrees the pipe is turned off the hand line - 0 points it straight out ahead from the mouth.")]
        public float bladeAngle;

        /// <summary>Degrees the hands rest off the aim, on their side.</summary>
        [Header("Held to play")]
        [Tooltip("Degrees off the aim the hands rest, on their side.")]
        public float handAngle = 10f;

        /// <summary>How far out from the shoulder it is held.</summary>
        [Tooltip("How far out from the shoulder it is held.")]
        [Min(0f)] public float radius = 0.12f;

        /// <summary>The mouse between these, units from the player, any way round: the nearer half the low octave, the farther the high.</summary>
        [Tooltip("The mouse between these, units from the player, any way round: the nearer half the low octave, the farther the high.")]
        public float nearest = 0.6f, farthest = 3.8f;

        /// <summary>Seconds a new fingering has to hold before it sounds, so buttons pressed a hair apart make one note.</summary>
        [Tooltip("Seconds a new fingering has to hold before it sounds, so buttons pressed a hair apart make one note.")]
        [Min(0f)] public float settle = 0.04f;

        /// <summary>How far it is heard, units.</summary>
        [Tooltip("How far it is heard, units.")]
        [Min(1f)] public float carries = 14f;
        /// <summary>
        /// Scaled by the instruments mix volume in Blow; a product of 0.0001 or less sounds
        /// nothing.
        /// </summary>
        [Range(0f, 2f)] public float volume = 1f;

        /// <summary>
        /// Shared by every pipe. A clip that fails to load is cached as null, so it is not looked
        /// up again.
        /// </summary>
        static readonly Dictionary<int, AudioClip> Clips = new();

        MeleeWeapon _weapon;

        /// <summary>The pickup it belongs to, if any. While it has one, the pipe plays only when equipped.</summary>
        WeaponPickup _pickup;

        /// <summary>
        /// The note taken as sounding, or -1. It is set even when no clip plays, so the pose and
        /// the slur logic still follow.
        /// </summary>
        int _note = -1;
        /// <summary>The source of the note sounding now, faded out through _letGo when the note is let go.</summary>
        AudioSource _sounding;
        /// <summary>
        /// The loudness the note started at, which a fade in _letGo scales down from.
        /// </summary>
        float _soundingLoud;
        /// <summary>
        /// Notes fading out: age counts seconds since the release, and fall is the time constant of
        /// the decay.
        /// </summary>
        readonly List<(AudioSource source, float loud, float age, float fall)> _letGo = new();

        /// <summary>The note the local player is blowing, or -1.</summary>
        int _blowing = -1;

        /// <summary>When the note was first breathed after a rest, for the marks.</summary>
        float _blewAt;

        /// <summary>Which note of an octave a fingering of the three buttons (1 to 7) plays.</summary>
        public static int FingeredNote(int holes) => 7 - Mathf.Clamp(holes, 1, 7);

        /// <summary>
        /// The fingering seen last frame, and when it last changed. Any change, letting go
        /// included, restarts the settle wait.
        /// </summary>
        int _fingers;
        float _fingeredAt;

        /// <summary>
        /// Whether the buttons held now have already started a note. Only letting go of all of them and fingering anew starts
        /// the next one.
        /// </summary>
        bool _tongued;

        /// <summary>The marks that show how far the aim reaches, made the first time the pipe is played.</summary>
        LuteMarks _marks;

        /// <summary>How far a note has tipped the pipe and the hands. It dies away on its own.</summary>
        float _nod;
        /// <summary>
        /// Rest positions taken in Awake, so the grips can be put back when not playing.
        /// </summary>
        Transform _mainGrip, _offGrip;
        Vector3 _mainRest, _offRest;

        void Awake()
        {
            _weapon = GetComponent<MeleeWeapon>();
            // Looks up the hierarchy first, then down; both searches include inactive objects.
            _pickup = GetComponentInParent<WeaponPickup>(true) ?? GetComponentInChildren<WeaponPickup>(true);
            _mainGrip = _weapon.mainGrip;
            _offGrip = _weapon.offGrip;
            if (_mainGrip != null) _mainRest = _mainGrip.localPosition;
            if (_offGrip != null) _offRest = _offGrip.localPosition;
        }

        /// <summary>
        /// A pipe with no pickup counts as in hand. Any grip but PlayGrip stops play.
        /// </summary>
        public bool Using =>
            _weapon != null
            && (_pickup == null || _pickup.IsEquipped)
            && _weapon.player is PlayerMovement && _weapon.Grip == PlayGrip && !_weapon.IsSheathed && !_weapon.Mounted
            && !_weapon.player.IsDown;

        /// <summary>
        /// The hands tip 0.4 as far as the pipe does.
        /// </summary>
        public float HandAngle => handAngle + _nod * 0.4f;

        /// <summary>
        /// Idle sway of ±1.5°, over about 4.8 s (2π/1.3). It drops to ±0.6° while a note sounds.
        /// </summary>
        public float BladeAngle => bladeAngle + _nod + Mathf.Sin(Time.time * 1.3f) * 1.5f * (_note >= 0 ? 0.4f : 1f);

        public float Radius => radius;

        public static bool Plays(int note) => Array.IndexOf(Low, note) >= 0 || Array.IndexOf(High, note) >= 0;

        /// <summary>
        /// Stop (2) is in neither table, so it never clashes with a note.
        /// </summary>
        public bool Takes(int code) => code == Stop || Plays(code);

        public void Sound(int code)
        {
            if (code == Stop)
            {
                Hush();
                return;
            }
            Blow(code);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // Fades and the nod keep running even while the pipe is not being played.
            LetGo(dt);
            Move(dt);
            if (Using) _weapon.KeepDrawn();

            // Only the local player's input plays notes here. Notes from other bodies arrive
            // through Sound.
            if (!Using || !_weapon.IsDrawn || !(_weapon.player is PlayerMovement me) || me != PlayerMovement.Local || me.Driver != null)
            {
                // Stop is sent only by the local owner, so listeners are not left holding a note
                // after play stops.
                if (_blowing >= 0 && _weapon != null && _weapon.player is PlayerMovement owner && owner == PlayerMovement.Local)
                    Play(Stop);
                _blowing = -1;
                _marks?.Show(false);
                return;
            }

            if (me.SpecialKeyPressed)
            {
                if (_blowing >= 0) Play(Stop);
                _blowing = -1;
                _marks?.Show(false);
                var inventory = CharacterInventory.Of(me);
                // Throw the pipe if possible, or else switch it out of the play grip.
                if ((inventory == null || !inventory.ThrowWeapon()) && _weapon.GripCount > 1)
                    _weapon.SwitchGrip(1);
                return;
            }

            // The octave split is the midpoint of the range: (0.6 + 3.8) / 2 = 2.2 units by
            // default.
            bool far = Reach(me, out Vector2 way) > (nearest + farthest) * 0.5f;
            // A bit mask: attack 4, guard 2, alt 1. All three give 7, which is index 0 (74 low, 86
            // high). Alt alone gives 1, which is index 6.
            int fingers = (me.AttackHeld ? 4 : 0) + (me.GuardKeyHeld ? 2 : 0) + (me.AltHeld ? 1 : 0);
            int note = fingers == 0 ? -1 : (far ? High : Low)[FingeredNote(fingers)];
            if (fingers != _fingers)
            {
                _fingers = fingers;
                _fingeredAt = Time.time;
            }
            bool settled = Time.time - _fingeredAt >= settle;

            if (note < 0)
            {
                if (_blowing >= 0)
                {
                    _blowing = -1;
                    Play(Stop);
                }
                // Letting go of every button is the only thing that lets the next fingering start
                // a fresh note.
                _tongued = false;
            }
            else if (!_tongued && settled)
            {
                _tongued = true;
                _blowing = note;
                _blewAt = Time.time;
                Play(note);
            }
            else if (_blowing >= 0 && note != _blowing && settled)
            {
                _blowing = note;
                Play(note);
            }

            // Made the first time the pipe is played.
            _marks ??= new LuteMarks(2);
            _marks.Show(true);
            // The two marks sit at 1/4 and 3/4 of the range: 1.4 and 3.0 units by default.
            _marks.Place((Vector2)me.transform.position, way, i => Mathf.Lerp(nearest, farthest, (i + 0.5f) / 2f),
                far ? 1 : 0, _blowing >= 0 ? 0f : Time.time - _blewAt);
        }

        /// <summary>How far the aim reaches from the player, and which way.</summary>
        float Reach(PlayerMovement me, out Vector2 way)
        {
            if (me.StickAim)
            {
                // Stick deflection from 0 to 1 maps onto nearest..farthest. Below 0.1 deflection
                // the weapon's aim gives the direction.
                Vector2 look = Pad.Look;
                way = look.sqrMagnitude > 0.01f ? look.normalized : _weapon.AimDirection;
                return Mathf.Lerp(nearest, farthest, Mathf.Clamp01(look.magnitude));
            }
            Vector2 off = me.Cursor - (Vector2)me.transform.position;
            way = off.sqrMagnitude > 0.0001f ? off.normalized : _weapon.AimDirection;
            // The mouse distance is not clamped, so a far cursor still just means the high octave.
            return off.magnitude;
        }

        void Play(int code)
        {
            Sound(code);
            LuteNet.Send(code);
        }

        public void Blow(int note)
        {
            if (!Plays(note) || _weapon == null || _weapon.player == null) return;
            _weapon.KeepDrawn();
            Vector2 at = _weapon.player.transform.position;
            // Heard as noise over 0.6 of the carry: 8.4 units by default.
            Noise.Make(at, carries * 0.6f, NoiseKind.Music, _weapon.player);

            // A note still sounding means this one is slurred. The old note then fades faster and
            // the pipe tips half as far.
            bool slurred = _note >= 0;
            Release(slurred ? 0.025f : 0.04f);
            // The pipe tips 3° for a high note and 1.5° for a low one.
            _nod += (Array.IndexOf(High, note) >= 0 ? 3f : 1.5f) * (slurred ? 0.5f : 1f);

            float loud = volume * AudioMix.Get(MixVolume.Instruments);
            var clip = ClipOf(note);
            if (clip == null || loud <= 0.0001f)
            {
                _note = note;
                return;
            }
            _sounding = AudioManager.SpawnSound(clip, at, true, carries, loud, false, 0.9f, 1.1f, 1f, false, true,
                _weapon.player.transform, 1f, AudioBus.World, false, false);
            _soundingLoud = loud;
            _note = note;
        }

        public void Hush()
        {
            Release(0.06f);
            _note = -1;
        }

        /// <summary>
        /// Only a source that is still playing is handed over to fade. _sounding is cleared either
        /// way.
        /// </summary>
        void Release(float fall)
        {
            if (_sounding != null && _sounding.isPlaying)
                _letGo.Add((_sounding, _soundingLoud, 0f, fall));
            _sounding = null;
        }

        static AudioClip ClipOf(int note)
        {
            if (!Clips.TryGetValue(note, out var clip))
            {
                // For example, note 74 loads "World/Recorder/Recorder74".
                clip = Resources.Load<AudioClip>("World/Recorder/Recorder" + note);
                Clips[note] = clip;
            }
            return clip;
        }

        void LetGo(float dt)
        {
            // A note whose clip ends on its own counts as let go.
            if (_sounding != null && !_sounding.isPlaying)
            {
                _sounding = null;
                _note = -1;
            }
            // Walks backward so that RemoveAt does not skip an entry.
            for (int i = _letGo.Count - 1; i >= 0; i--)
            {
                var (source, loud, age, fall) = _letGo[i];
                if (source == null || !source.isPlaying)
                {
                    _letGo.RemoveAt(i);
                    continue;
                }
                age += dt;
                // After one fall time the note is at 37% (e^-1). It stops below 0.4%, about 5.5
                // fall times on: roughly 0.22 s for a 0.04 s fall.
                float left = Mathf.Exp(-age / fall);
                SoundPlace.Loudness(source, loud * left);
                if (left < 0.004f)
                {
                    source.Stop();
                    _letGo.RemoveAt(i);
                }
                else
                {
                    // The tuple is a copy, so the new age has to be written back.
                    _letGo[i] = (source, loud, age, fall);
                }
            }
        }

        void Move(float dt)
        {
            // The nod halves in about 0.09 s.
            _nod *= Mathf.Exp(-dt * 8f);
            if (!Using)
            {
                if (_mainGrip != null) _mainGrip.localPosition = _mainRest;
                if (_offGrip != null) _offGrip.localPosition = _offRest;
                return;
            }
            int low = Array.IndexOf(Low, _note), high = Array.IndexOf(High, _note);
            // The first note of either octave lifts the hands fully (1) and the last not at all
            // (0), with 6 steps between.
            float lift = _note < 0 ? 0f : 1f - (float)(low >= 0 ? low : high) / (Low.Length - 1);
            float rise = 0.02f * lift;
            // At most 0.02 units for the off hand and half that for the main hand.
            if (_mainGrip != null) _mainGrip.localPosition = new Vector3(_mainRest.x, _mainRest.y + rise * 0.5f, _mainRest.z);
            if (_offGrip != null) _offGrip.localPosition = new Vector3(_offRest.x, _offRest.y + rise, _offRest.z);
        }

        /// <summary>
        /// Resets to rest so that enabling the pipe again starts silent and untilted.
        /// </summary>
        void OnDisable()
        {
            _marks?.Show(false);
            Release(0.06f);
            foreach (var item in _letGo) if (item.source != null) item.source.Stop();
            _letGo.Clear();
            _note = -1;
            if (_blowing >= 0 && _weapon != null && _weapon.player is PlayerMovement owner && owner == PlayerMovement.Local) LuteNet.Send(Stop);
            _blowing = -1;
            _nod = 0f;
            if (_mainGrip != null) _mainGrip.localPosition = _mainRest;
            if (_offGrip != null) _offGrip.localPosition = _offRest;
        }

        void OnDestroy() => _marks?.Destroy();
    }
}
