using System.Collections.Generic;
using Audio;
using Core;
using Net.Bodies;
using UnityEngine;
using static Player.Fujara;

namespace Player
{
    /// <summary>
    /// The fujara: an instrument held out in front of the player and blown rather than hit.
    /// How far the mouse (or the stick) reaches from the player picks the overtone, the guard and alt keys pick
    /// the fingering, and a note opened on nearly full lungs opens with a run. Each note is sounded here and
    /// sent to the others.
    /// </summary>
    [RequireComponent(typeof(MeleeWeapon))]
    public class Fujara : MonoBehaviour, IHeldUse, IInstrument
    {
        /// <summary>
        /// Every pitch is this plus a fingering and an overtone, in semitones.
        /// </summary>
        public const int Fundamental = 31;
        public const int Stop = 2;
        /// <summary>
        /// Codes run from 16 to 46 as 16 + fingering * 8 + overtone. Stop is 2 and names no pitch.
        /// </summary>
        public const int NoteCode = 16;
        /// <summary>
        /// A run is the same note moved up by 48, so codes 64 to 94.
        /// </summary>
        public const int RunCode = 64;
        /// <summary>
        /// Played only in this grip. The special key switches to the next one.
        /// </summary>
        public const int PlayGrip = 0;

        /// <summary>
        /// Overtone bands are even. The defaults span 3.2 units over 7 overtones, about 0.46 each.
        /// </summary>
        [Tooltip("The mouse this close to the player, units, blows the lowest overtone, and this far the highest - any way round.")]
        public float nearest = 0.6f;
        [Tooltip("The mouse this close to the player, units, blows the lowest overtone, and this far the highest - any way round.")]
        public float farthest = 3.8f;

        /// <summary>How far it is heard, units.</summary>
        [Tooltip("How far it is heard, units.")]
        [UnityEngine.Min(1f)]
        public float carries = 22f;

        [Range(0f, 2f)]
        public float volume = 1f;

        [Header("Breath")]
        /// <summary>Seconds one breath can blow a note for.</summary>
        [Tooltip("Seconds one breath can blow a note for.")]
        [UnityEngine.Min(0.5f)]
        public float breath = 5f;

        /// <summary>Seconds to fill the lungs again from empty, not blowing.</summary>
        [Tooltip("Seconds to fill the lungs again from empty, not blowing.")]
        [UnityEngine.Min(0.1f)]
        public float breatheIn = 1.8f;

        /// <summary>Blown out, this much of a breath has to be taken again before it sounds.</summary>
        [Tooltip("Blown out, this much of a breath has to be taken again before it sounds.")]
        [Range(0f, 1f)]
        public float catchBreath = 0.3f;

        /// <summary>The lungs at least this full, a note opens with the rozfuk.</summary>
        [Tooltip("The lungs at least this full, a note opens with the rozfuk.")]
        [Range(0f, 1f)]
        public float runFrom = 0.9f;

        [Header("Held to play")]
        [Tooltip("Degrees over the facing side, on the screen, the hands hold it at.")]
        public float handLift = 25f;

        [Tooltip("How far out from the shoulder it is held.")]
        [UnityEngine.Min(0f)]
        public float radius = 0.08f;

        MeleeWeapon _weapon;
        WeaponPickup _pickup;
        int _note = -1;
        /// <summary>
        /// Notes fading out: source, volume at release, seconds since release, and the fall's time
        /// constant.
        /// </summary>
        readonly List<(AudioSource source, float heard, float left, float fall)> _letGo = new();
        AudioSource _sounding;
        float _soundingLoud;
        float _lungs = 1f;
        bool _winded;
        /// <summary>
        /// The code the local player holds, or -1 for none. _note is what sounds here, whether
        /// local or received.
        /// </summary>
        int _blowing = -1;
        float _blewAt;
        LuteMarks _marks;
        float _sway;
        Transform _offGrip;
        Vector3 _offRest;

        /// <summary>
        /// Misses are held as null, so a missing clip is only looked up once.
        /// </summary>
        static readonly Dictionary<int, AudioClip> Clips = new Dictionary<int, AudioClip>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Cleared on entering play, so clips from a previous session are not kept when the
            // domain is not reloaded.
            Clips.Clear();
        }

        void Awake()
        {
            _weapon = GetComponent<MeleeWeapon>();
            // With no pickup, Using does not depend on being equipped.
            _pickup = GetComponentInParent<WeaponPickup>(true) ?? GetComponentInChildren<WeaponPickup>(true);
            _offGrip = _weapon.offGrip;
            if (_offGrip != null)
                _offRest = _offGrip.localPosition;
        }

        public bool Using => _weapon != null && (_pickup == null || _pickup.IsEquipped)
                             && _weapon.player is PlayerMovement
                             && _weapon.Grip == PlayGrip && !_weapon.IsSheathed && !_weapon.Mounted
                             && !_weapon.player.IsDown;

        /// <summary>
        /// Where the aim points, degrees.
        /// </summary>
        float AimAngle => Mathf.Atan2(_weapon.AimDirection.y, _weapon.AimDirection.x) * Mathf.Rad2Deg;

        /// <summary>
        /// Where the hands hold it: <see cref="handLift"/> degrees up, on the side the aim faces.
        /// </summary>
        float HandsAt => _weapon.AimDirection.x >= 0f ? handLift : 180f - handLift;

        /// <summary>Degrees from the cursor to the held place, across the facing side.</summary>
        public float HandAngle => _weapon.Side * Mathf.DeltaAngle(AimAngle, HandsAt);

        /// <summary>Degrees from the weapon's angle to straight down, plus the sway of a note, over the facing side.</summary>
        public float BladeAngle => _weapon.Side * (Mathf.DeltaAngle(_weapon.WeaponAngle, 270f) + _sway);

        /// <summary>How far out from the shoulder it is held.</summary>
        public float Radius => radius;

        /// <summary>How full the lungs are, 0 to 1. A note cannot be opened on an empty breath, though one already going holds on it out.</summary>
        public float Lungs => _lungs;

        /// <summary>
        /// How far over the fundamental each overtone lies, in semitones, lowest first.
        /// </summary>
        public static readonly int[] Overtones = { 12, 19, 24, 28, 31, 34, 36 };

        /// <summary>
        /// How far each fingering raises the note, in semitones.
        /// </summary>
        public static readonly int[] Holes = { 0, 2, 4, 5 };

        /// <summary>
        /// Fingering 1 and overtone 2 give 16 + 8 + 2 = 26, whose pitch is 31 + 2 + 24 = 57.
        /// </summary>
        public static int CodeOf(int holes, int overtone) => NoteCode + (holes * 8) + overtone;

        /// <summary>The pitch this code names, or -1 for one that names nothing (no hole where it is set, or not one this instrument has).</summary>
        public static int PitchOf(int code)
        {
            // A run code maps back to its note, so 90 becomes 42.
            if (code >= RunCode)
                code -= RunCode - NoteCode;
            int i = code - NoteCode;
            int hole = i / 8;
            int overtone = i % 8;
            // Slot 7 of each eight and fingerings past 3 name nothing. Codes under 16, Stop among
            // them, give a negative i.
            return i >= 0 && hole < Holes.Length && overtone < Overtones.Length
                ? Fundamental + Holes[hole] + Overtones[overtone]
                : -1;
        }

        public bool Takes(int code) => code == Stop || PitchOf(code) >= 0;

        public void Sound(int code)
        {
            if (code == Stop)
                Hush();
            else
                Blow(code);
        }

        void Update()
        {
            float dt = Time.deltaTime;

            // A clip that ended on its own clears the note first, so the lungs refill on the same
            // frame.
            LetGo(dt);

            // Sway decays with a half-life of about 0.46 seconds.
            _sway *= Mathf.Exp(-dt * 1.5f);

            // Any sounding note drains the lungs, received ones included. The defaults empty full
            // lungs in 5 seconds and fill them in 1.8.
            if (_note >= 0)
                _lungs = Mathf.Max(0f, _lungs - dt / breath);
            else
                _lungs = Mathf.Min(1f, _lungs + dt / breatheIn);
            // From empty, 0.3 * 1.8 = 0.54 seconds of rest pass before a note can open again.
            if (_winded && _lungs >= catchBreath)
                _winded = false;

            if (Using)
                _weapon.KeepDrawn();
            Hands();

            // Only the local player blows it, and not while riding: otherwise a held note stops.
            if (!(Using && _weapon.IsDrawn && _weapon.player is PlayerMovement local
                  && local == PlayerMovement.Local && local.Driver == null))
            {
                // Stop is sent only from the local player, since Play also sends to the others.
                if (_blowing >= 0 && _weapon != null && _weapon.player is PlayerMovement hush && hush == PlayerMovement.Local)
                    Play(Stop);
                _blowing = -1;
                _marks?.Show(false);
                return;
            }

            var me = _weapon.player as PlayerMovement;

            // The special key switches to the other grip, stopping any note.
            if (me.SpecialKeyPressed && _weapon.GripCount > 1)
            {
                if (_blowing >= 0)
                    Play(Stop);
                _blowing = -1;
                _marks?.Show(false);
                _weapon.SwitchGrip(PlayGrip + 1);
                return;
            }

            Vector2 way;
            float reach = Reach(me, out way);
            // With the defaults, a reach of 2.2 gives InverseLerp 0.5, times 7 is 3.5, so overtone
            // 3. Under nearest gives 0, and past farthest gives 6.
            int overtone = PlaceAt(reach);
            // Guard gives fingering 1, alt gives 2, and both give 3.
            int chosen = CodeOf((me.GuardKeyHeld ? 1 : 0) + (me.AltHeld ? 2 : 0), overtone);

            // Out of breath, the note stops, and none opens until the lungs reach catchBreath.
            if (_blowing >= 0 && _lungs <= 0f)
            {
                _winded = true;
                _blowing = -1;
                Play(Stop);
            }

            if (me.AttackPressed && !_winded)
            {
                // A note opened on lungs at least 90% full is sent as its run code.
                bool run = _lungs >= runFrom;
                _blowing = chosen;
                _blewAt = Time.time;
                Play(run ? chosen + (RunCode - NoteCode) : chosen);
            }
            else if (me.AttackHeld && _blowing >= 0 && chosen != _blowing)
            {
                // Still held, so the note slides.
                _blowing = chosen;
                // A slide is never sent as a run.
                Play(chosen);
            }
            else if (!me.AttackHeld && _blowing >= 0)
            {
                _blowing = -1;
                Play(Stop);
            }

            if (_marks == null)
                _marks = new LuteMarks(Overtones.Length);
            _marks.Show(true);
            // Each mark sits mid-band, the lowest at 0.6 + 3.2 * 0.5 / 7 ≈ 0.83 units. The last
            // value is 0 while blowing, otherwise seconds since a note last opened.
            _marks.Place(me.transform.position, way,
                i => Mathf.Lerp(nearest, farthest, (i + 0.5f) / Overtones.Length),
                overtone,
                _blowing >= 0 ? 0f : Time.time - _blewAt);
        }

        /// <summary>
        /// How far the player has asked for the sound to reach, and the direction that is along. The mouse asks by
        /// its distance from the player, and the stick by how far it is pushed.
        /// </summary>
        float Reach(PlayerMovement me, out Vector2 way)
        {
            if (me.StickAim)
            {
                Vector2 look = Pad.Look;
                // A push under 0.1 keeps the direction of aim.
                way = look.sqrMagnitude > 0.01f ? look.normalized : _weapon.AimDirection;
                return Mathf.Lerp(nearest, farthest, Mathf.Clamp01(look.magnitude));
            }

            Vector2 pluck = me.Cursor - (Vector2)me.transform.position;
            // The raw distance is returned, and PlaceAt clamps it into the bands.
            way = pluck.sqrMagnitude > 0.0001f ? pluck.normalized : _weapon.AimDirection;
            return pluck.magnitude;
        }

        /// <summary>Which overtone a reach calls for, spread evenly from <see cref="nearest"/> to <see cref="farthest"/>.</summary>
        int PlaceAt(float reach) =>
            Mathf.Clamp(Mathf.FloorToInt(Mathf.InverseLerp(nearest, farthest, reach) * Overtones.Length), 0, Overtones.Length - 1);

        /// <summary>
        /// Sounds a code here and sends it to the others.
        /// </summary>
        void Play(int code)
        {
            // Sounded here first, then sent.
            Sound(code);
            LuteNet.Send(code);
        }

        /// <summary>
        /// Blows a note: a one-shot clip per note, a run when the code says so, letting the note before it fade.
        /// </summary>
        public void Blow(int code)
        {
            if (PitchOf(code) < 0 || _weapon == null || _weapon.player == null)
                return;
            _weapon.KeepDrawn();
            Vector2 from = _weapon.player.transform.position;
            // Heard by listeners at 60% of the carry, 13.2 units by default.
            Noise.Make(from, carries * 0.6f, NoiseKind.Music, _weapon.player);

            // The note before is let go rather than cut off.
            bool slid = _note >= 0;
            // A slide lets the old note go faster, over 0.03 s against 0.05.
            Release(slid ? 0.03f : 0.05f);
            // A kick in degrees to a random side: 4 for a run, 0.8 for a slide, 2 otherwise.
            _sway += (code >= RunCode ? 4f : slid ? 0.8f : 2f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            float vol = volume * AudioMix.Get(MixVolume.Instruments);
            AudioClip clip = ClipOf(code);
            // _note holds the plain code whether or not it was a run, so the hands read the same
            // fingering.
            int note = code >= RunCode ? code - (RunCode - NoteCode) : code;
            // With no clip or no volume the note still counts, so breath drains and the hands
            // move.
            if (clip == null || vol <= 0.0001f)
            {
                _note = note;
                return;
            }
            _sounding = AudioManager.SpawnSound(clip, from, parent: _weapon.player.transform,
                minDistance: carries, volume: vol,
                pitchMin: 0.9f, pitchMax: 1.1f);
            // Kept so the release fades from the volume the note was spawned at.
            _soundingLoud = vol;
            _note = note;
        }

        public void Hush()
        {
            Release(0.08f);
            _note = -1;
        }

        /// <summary>
        /// Lets the sounding note fade out over <paramref name="fall"/> seconds (<see cref="LetGo"/>) rather than cutting it off.
        /// </summary>
        void Release(float fall)
        {
            // The fall is only what is yet to come of it, so a note opened while another is still dying starts at
            // its own volume and the two pass through each other rather than the one cutting the other off.
            if (_sounding != null && _sounding.isPlaying)
                _letGo.Add((_sounding, _soundingLoud, 0f, fall));
            _sounding = null;
        }

        static AudioClip ClipOf(int code)
        {
            if (!Clips.TryGetValue(code, out AudioClip clip))
            {
                bool run = code >= RunCode;
                int i = (run ? code - (RunCode - NoteCode) : code) - NoteCode;
                // Code 26 loads Fujara1_2, and 90 loads FujaraRun1_2.
                clip = Resources.Load<AudioClip>($"World/Fujara/Fujara{(run ? "Run" : "")}{i / 8}_{i % 8}");
                Clips[code] = clip;
            }
            return clip;
        }

        void LetGo(float dt)
        {
            if (_sounding != null && !_sounding.isPlaying)
            {
                _sounding = null;
                _note = -1;
            }
            // Walked backwards so RemoveAt leaves the unvisited entries in place.
            for (int i = _letGo.Count - 1; i >= 0; i--)
            {
                (AudioSource source, float heard, float left, float fall) = _letGo[i];
                if (source == null || !source.isPlaying)
                {
                    _letGo.RemoveAt(i);
                    continue;
                }
                left += dt;
                // After one time constant, 37% is left. It falls below 0.004 at about 5.5 of them,
                // 0.44 s for a hush.
                float factor = Mathf.Exp(-left / fall);
                SoundPlace.Loudness(source, heard * factor);
                if (factor < 0.004f)
                {
                    // It cannot rise back from silence, so it is stopped.
                    source.Stop();
                    _letGo.RemoveAt(i);
                    continue;
                }
                // The tuple is a copy, so the new time is written back.
                _letGo[i] = (source, heard, left, fall);
            }
        }

        /// <summary>Slides the other hand along the tube to the fingering of the note being blown.</summary>
        void Hands()
        {
            if (_offGrip == null)
                return;
            if (!Using || _note < 0)
            {
                _offGrip.localPosition = _offRest;
                return;
            }
            int hole = (_note - NoteCode) / 8;
            // Each fingering slides the hand 0.012 along local x, so fingering 3 sits 0.036 out.
            _offGrip.localPosition = new Vector3(_offRest.x + 0.012f * hole, _offRest.y, _offRest.z);
        }

        void OnDisable()
        {
            _marks?.Show(false);
            Release(0.08f);
            foreach (var item in _letGo) if (item.source != null) item.source.Stop();
            _letGo.Clear();
            // Reset so the next enable starts silent with no note held.
            _note = -1;
            if (_blowing >= 0 && _weapon != null && _weapon.player is PlayerMovement hush && hush == PlayerMovement.Local) LuteNet.Send(Stop);
            _blowing = -1;
            _sway = 0f;
            if (_offGrip != null)
                _offGrip.localPosition = _offRest;
        }

        void OnDestroy() => _marks?.Destroy();
    }
}
