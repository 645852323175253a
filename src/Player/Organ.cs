/*
 * An instrument carried as a melee weapon. While the local player holds it drawn in the play grip,
 * Update turns the mouse or stick direction into one of eight keys through Dial, and Alt raises
 * the key an octave. Holding attack sounds the key through Play, which sounds the code here and
 * sends the same code through LuteNet; Sound is public and takes a code from any caller. Press
 * hands the previous voice to a fade list that LetGo decays each frame, and Hands pumps the
 * off-hand grip while a key is set.
 */
using Audio;
using Net.Bodies;
using System.Collections.Generic;
using UnityEngine;
namespace Player
{

    [RequireComponent(typeof(MeleeWeapon))]
    public class Organ : MonoBehaviour, IHeldUse, IInstrument
    {
        /// <summary>
        /// The code that ends the note; note codes start at NoteCode, so Stop is never a pitch.
        /// </summary>
        public const int Stop = 2;
        public const int NoteCode = 16;
        /// <summary>
        /// One key for each 45-degree sector of the dial; PitchOf adds 12 for the upper row, and
        /// the result names the clip to load.
        /// </summary>
        public static readonly int[] Keys = { 67, 69, 71, 72, 74, 76, 78, 79 };
        /// <summary>
        /// The grip index the instrument is played in; any other grip makes Using false.
        /// </summary>
        public const int PlayGrip = 0;
        [Tooltip("The mouse this close to the player, units, picks no key (it would jump round under the hand).")]
        [Min(0f)]
        public float deadZone = 0.35f;
        [Tooltip("How far it is heard, units.")]
        [Min(1f)]
        public float carries = 20f;
        [Range(0, 2)]
        public float volume = 1f;
        [Header("Held to play")]
        [Tooltip("Degrees under the facing side, on the screen, the hands hold it at.")]
        public float handDrop = 20f;
        [Tooltip("How far out from the shoulder it is held.")]
        [Min(0f)]
        public float radius = 0.14f;
        [Tooltip("How far the bellows hand goes in and out, units, while it sounds.")]
        [Min(0f)]
        public float pump = 0.05f;
        private MeleeWeapon _weapon;
        private WeaponPickup _pickup;
        private AudioSource _sounding;
        /// <summary>
        /// The loudness the current voice was spawned at, kept so its fade starts from it.
        /// </summary>
        private float _soundingLoud;
        /// <summary>
        /// The code now sounding, or -1; Hands pumps only while it is set.
        /// </summary>
        private int _key = -1;
        /// <summary>
        /// Voices dying away, each with its starting loudness, seconds since let go, and the time
        /// constant of its fall.
        /// </summary>
        private readonly List<(AudioSource source, float loud, float age, float tail)> _letGo = new List<(AudioSource, float, float, float)>();
        private float _pumpPhase;
        private LuteMarks _marks;
        private Transform _offGrip;
        private Vector3 _offRest;
        /// <summary>
        /// The code the local player's key holds, or -1; comparing against it each frame makes a
        /// held key play once.
        /// </summary>
        private int _holding = -1;
        private static readonly Dictionary<int, AudioClip> Clips = new Dictionary<int, AudioClip>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Static caches outlive a play session when domain reload is off, so the clip cache is
            // emptied on subsystem registration.
            Clips.Clear();
        }

        private void Awake()
        {
            _weapon = GetComponent<MeleeWeapon>();
            // With no pickup found, Using treats the instrument as equipped.
            _pickup = GetComponentInParent<WeaponPickup>(true) ?? GetComponentInChildren<WeaponPickup>(true);
            _offGrip = _weapon.offGrip;
            // The rest position is read once, so Hands and OnDisable can bring the hand back to
            // it.
            if (_offGrip != null) _offRest = _offGrip.localPosition;
        }

        public bool Using => _weapon != null && (_pickup == null || _pickup.IsEquipped)
            && _weapon.player is PlayerMovement && _weapon.Grip == PlayGrip && !_weapon.IsSheathed && !_weapon.Mounted && _weapon.player.IsDown == false;

        private float AimAngle => Mathf.Atan2(_weapon.AimDirection.y, _weapon.AimDirection.x) * Mathf.Rad2Deg;
        /// <summary>
        /// Aiming right the hands sit at -20 degrees, aiming left at 200, with the default
        /// handDrop.
        /// </summary>
        private float HandsAt => _weapon.AimDirection.x >= 0f ? -handDrop : 180f + handDrop;
        public float HandAngle => _weapon.Side * Mathf.DeltaAngle(AimAngle, HandsAt);
        public float BladeAngle => _weapon.Side * Mathf.DeltaAngle(_weapon.WeaponAngle, 90f);
        public float Radius => radius;

        /// <summary>
        /// Code 16 gives Keys[0] = 67, code 24 gives 67 + 12 = 79, and code 32 or Stop gives -1.
        /// </summary>
        public static int PitchOf(int code)
        {
            var i = code - NoteCode;
            if (i < 0 || i >= Keys.Length * 2) return -1;
            return Keys[i % Keys.Length] + (i >= Keys.Length ? 12 : 0);
        }

        public bool Takes(int code) => code == Stop || PitchOf(code) >= 0;

        public void Sound(int code)
        {
            if (code == Stop) Release();
            else Press(code);
        }

        private void Update()
        {
            var dt = Time.deltaTime;
            LetGo(dt);
            // Keeping it drawn every frame stops the weapon from putting itself away while it is
            // played.
            if (Using) _weapon.KeepDrawn();
            Hands(dt);
            if (Using && _weapon.IsDrawn && _weapon.player is PlayerMovement me && me == PlayerMovement.Local && me.Driver == null)
            {
                if (me.SpecialKeyPressed && _weapon.GripCount > 1)
                {
                    if (_holding >= 0) Play(Stop);              // changing grips cuts the note even if the key is still down
                    _holding = -1;
                    _marks?.Show(false);
                    // With two grips this goes from 0 to 1, which leaves play until the grip comes
                    // back round.
                    _weapon.SwitchGrip((PlayGrip + 1) % _weapon.GripCount);
                    return;
                }
                var i = Dial(me, out var way);
                // Key 3 with Alt held gives 16 + 3 + 8 = 27.
                var code = i < 0 ? -1 : NoteCode + i + (me.AltHeld ? Keys.Length : 0);
                if (me.AttackHeld && code >= 0)
                {
                    if (code != _holding) { _holding = code; Play(code); }   // a note holds; a fresh strike is what sounds it again
                }
                else if (_holding >= 0)
                {
                    _holding = -1;
                    Play(Stop);                                 // letting go of the key ends it
                }
                if (_marks == null) _marks = new LuteMarks(Keys.Length);
                _marks.Show(true);
                _marks.PlaceRound((Vector2)me.transform.position, 1.1f, i => DirectionOf(i), i, _holding >= 0 ? 0f : 1f);
            }
            else
            {
                // Only the local holder sends Stop, so the other copies of the instrument stay
                // quiet.
                if (_weapon != null && _weapon.player is PlayerMovement who && who == PlayerMovement.Local && _holding >= 0) Play(Stop);
                _holding = -1;
                _marks?.Show(false);
            }
        }

        // The dial: the mouse from the player, or the stick, picks one of the keys every 45 degrees.
        private int Dial(PlayerMovement me, out Vector2 way)
        {
            if (me.StickAim)
            {
                var pad = Core.Pad.Look;
                // A stick pushed less than half way picks no key.
                if (pad.sqrMagnitude < 0.25f) { way = _weapon.AimDirection; return -1; }
                way = pad.normalized;
                // Left gives 22.5 / 45, so key 0; up gives 112.5, so key 2; right gives key 4;
                // down gives key 6, running clockwise from the left.
                return Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(180f - Mathf.Atan2(way.y, way.x) * Mathf.Rad2Deg + 22.5f, 360f) / 45f), 0, Keys.Length - 1);
            }
            var d = me.Cursor - (Vector2)me.transform.position;
            if (d.magnitude < deadZone) { way = _weapon.AimDirection; return -1; }
            way = d.normalized;
            return Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(180f - Mathf.Atan2(way.y, way.x) * Mathf.Rad2Deg + 22.5f, 360f) / 45f), 0, Keys.Length - 1);
        }

        /// <summary>
        /// This is the inverse of Dial, so key 0 points left and key 2 points up.
        /// </summary>
        public static Vector2 DirectionOf(int i)
        { var a = (180f - i * 45f) * Mathf.Deg2Rad; return new Vector2(Mathf.Cos(a), Mathf.Sin(a)); }

        // Sounding locally and telling the room are one act: a note that is not broadcast is a note only its owner hears.
        private void Play(int code) { Sound(code); LuteNet.Send(code); }

        public void Press(int code)
        {
            var hz = PitchOf(code);
            // Stop and other out-of-range codes are ignored here; Sound routes Stop to Release.
            if (hz < 0 || _weapon == null || _weapon.player == null) return;
            _weapon.KeepDrawn();
            var voice = (Vector2)_weapon.player.transform.position;
            Noise.Make(voice, carries * 0.6f, NoiseKind.Music, _weapon.player);
            Let(_sounding, _soundingLoud, 0.03f);            // the previous note rings out fast
            _sounding = null;
            _key = code;
            var loud = volume * AudioMix.Get(MixVolume.Instruments);
            var clip = ClipOf("Organ" + hz);
            // With no clip, or at zero volume, _key stays set and _sounding stays null, so the
            // hand still pumps with no voice.
            if (clip == null || loud <= 0.0001f) return;
            _sounding = AudioManager.SpawnSound(clip, voice, true, carries, loud, false, .9f, 1.1f, 1, false, true,
                _weapon.player.transform, 1, AudioBus.World, false, false);
            _soundingLoud = loud;
        }

        // Letting go does not cut the note dead: it is allowed to die away.
        public void Release()
        {
            Let(_sounding, _soundingLoud, 0.06f);
            _sounding = null;
            _key = -1;
        }

        private void Let(AudioSource source, float loud, float fall)
        {
            // Only a voice that is still playing is faded; a finished or missing one is dropped.
            if (source != null && source.isPlaying) _letGo.Add((source, loud, 0f, fall));
        }

        private static AudioClip ClipOf(string name)
        {
            var key = name.GetHashCode();
            if (!Clips.TryGetValue(key, out var its)) Clips[key] = its = Resources.Load<AudioClip>("World/Organ/" + name);
            return its;
        }

        private void LetGo(float dt)
        {
            if (_sounding != null && !_sounding.isPlaying) { _sounding = null; _key = -1; }     // a note that has rung itself out
            // Going backwards keeps RemoveAt from skipping the next entry.
            for (int i = _letGo.Count - 1; i >= 0; i--)
            {
                var (source, loud, age, tail) = _letGo[i];
                if (source == null || !source.isPlaying) { _letGo.RemoveAt(i); continue; }
                age += dt;
                // With a 0.06 tail the loudness is 37% after 0.06 s. It falls under 0.004 after
                // about 5.5 tails: roughly 0.33 s for Release and 0.17 s for a replaced note.
                var now = Mathf.Exp(-age / tail);
                SoundPlace.Loudness(source, loud * now);
                if (now < 0.004f) { source.Stop(); _letGo.RemoveAt(i); }
                else _letGo[i] = (source, loud, age, tail);
            }
        }

        // While a note sounds, the off hand pumps the bellows.
        private void Hands(float dt)
        {
            if (_offGrip == null) return;
            if (!Using || _key < 0)                         // carried, or let go: the hand comes home to its place on the instrument
            {
                // A frame-rate independent ease toward rest, at rate 8 per second.
                _offGrip.localPosition = Vector3.Lerp(_offGrip.localPosition, _offRest, 1f - Mathf.Exp(-dt * 8f));
                return;
            }
            // 2.4 strokes a second, moving the hand pump units along its local x.
            _pumpPhase += dt * 2.4f;
            _offGrip.localPosition = new Vector3(_offRest.x + Mathf.Sin(_pumpPhase * Mathf.PI * 2f) * pump, _offRest.y, _offRest.z);
        }

        private void OnDisable()
        {
            _marks?.Show(false);
            Release();
            // Voices still fading are cut at once, because LetGo no longer runs once the component
            // is disabled.
            foreach (var item in _letGo) if (item.source != null) item.source.Stop();
            _letGo.Clear();
            // The note is broadcast as stopped only if the local player was holding a key.
            if (_weapon != null && _weapon.player is PlayerMovement who && who == PlayerMovement.Local && _holding >= 0) LuteNet.Send(Stop);
            _holding = -1;
            if (_offGrip != null) _offGrip.localPosition = _offRest;
        }

        /// <summary>
        /// The key marks are destroyed with the instrument.
        /// </summary>
        private void OnDestroy() => _marks?.Destroy();
    }

}
