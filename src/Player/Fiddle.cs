/*
 * Turns a held melee weapon into a fiddle that the local player plays with the aim. The aim's
 * distance from the player picks one of ten notes, and how fast it turns round the player sets how
 * hard the bow is drawn. A turn back in direction starts a new stroke. Each change is packed into
 * an integer sound code. Play sounds that code here through Sound and sends it over LuteNet, so
 * other players' copies take the same Sound path. Stroke, Lift and Drone start AudioSources or
 * hand them off to LetGo, which fades them out each frame, and Hands moves the grips, the bow and
 * the lean from the same state.
 */
using System.Collections.Generic;
using Audio;
using Core;
using Net.Bodies;
using UnityEngine;

namespace Player
{
    [RequireComponent(typeof(MeleeWeapon))]
    public class Fiddle : MonoBehaviour, IHeldUse, IInstrument
    {
        [Tooltip("The mouse this close to the player, units, is the lowest note, and this far the highest - any way round.")]
        public float nearest = 0.6f;
        [Tooltip("The mouse this close to the player, units, is the lowest note, and this far the highest - any way round.")]
        public float farthest = 4f;
        [Tooltip("Degrees a second the mouse goes round the player for the loudest stroke.")]
        [Min(1f)] public float fullBow = 540f;
        [Tooltip("Degrees a second under which the bow is taken as stopped.")]
        [Min(0)] public float stillBow = 25f;
        [Tooltip("How far it is heard, units.")]
        [Min(1f)] public float carries = 16f;
        [Range(0, 2)] public float volume = 1f;

        [Header("Held to play")]
        [Tooltip("Degrees off the aim the hands rest, on their side.")]
        public float handAngle = 55f;
        [Tooltip("Degrees it is turned off the hand line.")]
        public float bladeAngle = -140f;
        [Tooltip("How far out from the shoulder it is held.")]
        [Min(0)] public float radius = 0.2f;
        [Tooltip("How far the bow hand travels along the bow, units, at the end of a full stroke.")]
        [Min(0)] public float bowLength = 0.22f;
        [Tooltip("How far the fingering hand slides down the neck, units, from the lowest note to the highest.")]
        [Min(0)] public float fingerReach = 0.16f;
        [Tooltip("Degrees the fiddle leans into a stroke, and the bow tilts across the strings from the lowest note to the highest.")]
        public float strokeLean = 4f;
        [Tooltip("Degrees the fiddle leans into a stroke, and the bow tilts across the strings from the lowest note to the highest.")]
        public float bowTilt = 12f;

        // The notes, as MIDI numbers, from the lowest up.
        public static readonly int[] Notes = { 62, 64, 66, 67, 69, 71, 72, 74, 76, 78 };

        /// <summary>
        /// MIDI number of the drone; ClipOf caches it under a negative key, so it never shares a
        /// cache slot with a note clip.
        /// </summary>
        public const int DroneNote = 55;

        // Sound codes sent between players: lift the bow, drone on, drone off, and from NoteCode up
        // a note with how hard it is bowed, four strengths to each note.
        public const int Stop = 2, DroneOn = 3, DroneOff = 4;
        /// <summary>
        /// Codes from here up are note strokes; with ten notes and four strengths they run from 16
        /// to 55.
        /// </summary>
        public const int NoteCode = 16;
        public const int PlayGrip = 0;
        /// <summary>
        /// Packs a note index and a strength: note 3 at strength 2 gives 16 + 12 + 2 = 30. Only the
        /// strength is clamped, so callers must pass a note index already inside Notes.
        /// </summary>
        public static int CodeOf(int note, int hard) { return NoteCode + note * 4 + Mathf.Clamp(hard, 0, 3); }
        /// <summary>
        /// True for the three control codes and for any code in the note range, so Sound ignores
        /// any other code.
        /// </summary>
        public bool Takes(int code) { return code == Stop || code == DroneOn || code == DroneOff || (code >= NoteCode && code < NoteCode + Notes.Length * 4); }

        /// <summary>
        /// Decodes a code: 30 becomes note (30 - 16) / 4 = 3 at 0.4 + 0.2 * 2 = 0.8, so the four
        /// strengths sound at 0.4, 0.6, 0.8 and 1.0.
        /// </summary>
        public void Sound(int code) { if (code == Stop) Lift(); else if (code == DroneOn || code == DroneOff) Drone(code == DroneOn); else if (Takes(code)) Stroke((code - NoteCode) / 4, 0.4f + 0.2f * ((code - NoteCode) % 4)); }

        MeleeWeapon _weapon;
        WeaponPickup _pickup;
        AudioSource _sounding, _drone;
        /// <summary>
        /// Shared by every fiddle; a failed load is cached as null too, so a missing clip is looked
        /// up once and after that is skipped by Stroke and Drone.
        /// </summary>
        static readonly Dictionary<int, AudioClip> Clips = new Dictionary<int, AudioClip>();
        // Each note is a clip in Resources named for its MIDI number; the drone has a clip of its own.
        static AudioClip ClipOf(int midi, string name = "Fiddle")
        {
            int key = name == "Fiddle" ? midi : -midi;
            // Notes load as "Fiddle" followed by the MIDI number; any other name loads that name
            // alone, and the number only forms the key.
            if (!Clips.TryGetValue(key, out var c)) Clips[key] = c = Resources.Load<AudioClip>("World/Fiddle/" + (name == "Fiddle" ? name + midi : name));
            return c;
        }
        float _soundingLoud, _droneLoud;
        /// <summary>
        /// Index into Notes now sounding, or -1; it also widens the sway, shifts HandAngle and lets
        /// the bow travel move on remote copies.
        /// </summary>
        int _note = -1;
        /// <summary>
        /// Sources fading out: the source, its loudness when let go, seconds since then, and the
        /// time constant of its fade.
        /// </summary>
        readonly List<(AudioSource src, float loud, float t, float fall)> _letGo = new List<(AudioSource, float, float, float)>();
        /// <summary>
        /// NaN means there is no earlier aim reading, so the next Bow counts no turn instead of a
        /// jump from a stale angle.
        /// </summary>
        float _lastAngle = float.NaN;
        /// <summary>
        /// Note index the local player is bowing, or -1; only the local copy's Update sets it to a
        /// note.
        /// </summary>
        int _bowing = -1;
        /// <summary>
        /// Flips with every stroke, giving the lean and the remote bow travel a way to go when no
        /// aim is read.
        /// </summary>
        int _toldWay = 1;
        /// <summary>
        /// Loudness scale of the sounding note: set from bow speed each frame on the local copy,
        /// and from the coded strength in Stroke.
        /// </summary>
        float _bowLoud = 1f;
        /// <summary>
        /// How fast the aim turns round the player, in degrees a second, smoothed.
        /// </summary>
        float _speed;
        /// <summary>
        /// Bow hand's place along the bow, from -1 to 1; a turn of fullBow degrees moves it the
        /// whole way.
        /// </summary>
        float _travel;
        LuteMarks _marks;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Clips.Clear(); }

        void Awake()
        {
            _weapon = GetComponent<MeleeWeapon>();
            // The pickup may sit above or below the weapon; with none, Using treats the fiddle as
            // equipped.
            _pickup = GetComponentInParent<WeaponPickup>(true) ?? GetComponentInChildren<WeaponPickup>(true);
            // The grips are read before MakeBow, which parents the bow to the off grip.
            _offGrip = _weapon.offGrip;
            _mainGrip = _weapon.mainGrip;
            // Rest positions are the base that Hands offsets from and puts back when the fiddle is
            // not in play.
            if (_offGrip != null) _offRest = _offGrip.localPosition;
            if (_mainGrip != null) _mainRest = _mainGrip.localPosition;
            MakeBow();
        }

        // The bow, laid along the bow hand and drawn just over the fiddle.
        void MakeBow()
        {
            var sprite = Resources.Load<Sprite>("World/Fiddle/FiddleBow");
            // Without the sprite or an off grip no bow is made, and _bow stays null, which Hands
            // checks.
            if (sprite == null || _offGrip == null) return;
            var g = new GameObject("Bow");
            g.transform.SetParent(_offGrip, false);
            g.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            // Moved back along the hand's x axis by 0.85 of the sprite's half-height, since the
            // sprite is turned 90 degrees.
            g.transform.localPosition = new Vector3(-sprite.bounds.extents.y * 0.85f, 0f, 0f);
            _bow = g.AddComponent<SpriteRenderer>();
            _bow.sprite = sprite;
            // Sorted one order above the weapon so it draws over the fiddle; Hands repeats this
            // while the fiddle is drawn.
            if (_weapon.weaponSprite != null) { _bow.sortingLayerID = _weapon.weaponSprite.sortingLayerID; _bow.sortingOrder = _weapon.weaponSprite.sortingOrder + 1; _bow.sharedMaterial = _weapon.weaponSprite.sharedMaterial; }
            // Hidden until Hands finds the fiddle in play.
            _bow.enabled = false;
        }

        /// <summary>
        /// Playing needs the fiddle equipped and held by a PlayerMovement in the play grip, drawn,
        /// not mounted, with its holder not down.
        /// </summary>
        public bool Using => _weapon != null && (_pickup == null || _pickup.IsEquipped) && _weapon.player is PlayerMovement && _weapon.Grip == PlayGrip && !_weapon.IsSheathed && !_weapon.Mounted && !_weapon.player.IsDown;
        public float HandAngle => handAngle + (_note >= 0 ? 3f : 0f);
        /// <summary>
        /// Adds the stroke lean and a slow sway, which is wider while a note sounds.
        /// </summary>
        public float BladeAngle => bladeAngle + _lean + Mathf.Sin(Time.time * 1.1f) * (_note >= 0 ? 2f : 0.5f);
        public float Radius => radius;

        void Update()
        {
            float dt = Time.deltaTime;
            // Fades run first on every copy, local or remote.
            LetGo(dt);
            // Reapplied each frame, so a change in _bowLoud, such as the bow speed on the local
            // copy, reaches a note that is already sounding.
            if (_sounding != null) SoundPlace.Loudness(_sounding, _soundingLoud * _bowLoud);
            if (Using) _weapon.KeepDrawn();
            Hands();
            // Only the local player's own copy reads input; other copies change only through
            // received codes.
            if (Using && _weapon.IsDrawn && _weapon.player is PlayerMovement me && me == PlayerMovement.Local && me.Driver == null)
            {
                // Stop and DroneOff are sent before the grip switch, so other players do not keep
                // hearing the note.
                if (_weapon.player is PlayerMovement m && m.SpecialKeyPressed && _weapon.GripCount > 1)
                {
                    if (_bowing >= 0) Play(Stop);
                    if (_droning) Play(DroneOff);
                    _bowing = -1; _droning = false; _marks?.Show(false);
                    _weapon.SwitchGrip(1);
                    return;
                }
                Bow(me, dt, out float reach, out Vector2 way, out int turned);
                int place = PlaceAt(reach);
                bool going = _speed > stillBow;
                if (me.AttackHeld && going)
                {
                    // A bow at 270 of the default 540 gives 0.5 and strength floor(2) = 2; the
                    // floor of 0.25 means this path sends only strengths 1 to 3.
                    _bowLoud = Mathf.Clamp(_speed / fullBow, 0.25f, 1f);
                    int hard = Mathf.Clamp(Mathf.FloorToInt(_bowLoud * 4f), 0, 3);
                    // A new stroke sounds when the bow starts, turns back, or moves onto another note.
                    if (_bowing < 0 || turned != 0 || place != _bowing) { _bowing = place; Play(CodeOf(place, hard)); }
                }
                else if (_bowing >= 0) { _bowing = -1; Play(Stop); }

                bool guard = me.GuardKeyHeld;
                // The drone follows the guard key and is sent only when the key's state changes.
                if (guard != _droning) { _droning = guard; Play(guard ? DroneOn : DroneOff); }

                // Made on first use, with one mark for each note.
                if (_marks == null) _marks = new LuteMarks(Notes.Length);
                _marks.Show(true);
                // Each mark sits at the middle of its band of reach: with the defaults, mark 0
                // sits at lerp(0.6, 4, 0.05) = 0.77 units.
                _marks.Place(me.transform.position, way, i => Mathf.Lerp(nearest, farthest, (i + 0.5f) / Notes.Length), place, _bowing >= 0 ? 0f : 1f);
            }
            else
            {
                // Only the local copy sends; a remote copy clearing its own state sends nothing.
                if (_weapon != null && _weapon.player is PlayerMovement locMe && locMe == PlayerMovement.Local)
                {
                    if (_bowing >= 0) Play(Stop);
                    if (_droning) Play(DroneOff);
                }
                _bowing = -1; _droning = false;
                // Forgets the angle so the first reading after a pause is not taken as a fast
                // turn.
                _lastAngle = float.NaN;
                _marks?.Show(false);
            }
        }

        // Reads the aim: its distance picks the note, and its turning round the player gives the bow's speed and way.
        void Bow(PlayerMovement me, float dt, out float reach, out Vector2 way, out int turned)
        {
            Vector2 from;
            if (me.StickAim)
            {
                var look = Pad.Look;
                // A stick near centre falls back to the aim direction, scaled small.
                from = look.sqrMagnitude > 0.01f ? look : _weapon.AimDirection * 0.01f;
                // With a stick, how far it is pushed sets the reach, not a distance in the world.
                reach = Mathf.Lerp(nearest, farthest, Mathf.Clamp01(look.magnitude));
            }
            else { from = me.Cursor - (Vector2)me.transform.position; reach = from.magnitude; }
            way = from.sqrMagnitude > 0.0001f ? from.normalized : _weapon.AimDirection;
            float angle = Mathf.Atan2(way.y, way.x) * Mathf.Rad2Deg;
            // DeltaAngle gives the signed shortest turn, so going from 179 to -179 degrees counts
            // as 2, not -358.
            float turn = float.IsNaN(_lastAngle) ? 0 : Mathf.DeltaAngle(_lastAngle, angle);
            _lastAngle = angle;
            // Exponential smoothing at a rate of 18 a second: at 60 frames a second, each frame
            // moves about a quarter of the way to the new speed.
            _speed = Mathf.Lerp(_speed, Mathf.Abs(turn) / Mathf.Max(dt, 0.0001f), 1f - Mathf.Exp(-dt * 18f));
            // The way of this frame's turn, or 0 when it is slower than stillBow.
            int way1 = Mathf.Abs(turn) / Mathf.Max(dt, 0.0001f) > stillBow ? (turn > 0 ? 1 : -1) : 0;
            // A turn back is judged only against the last moving way, which is kept through
            // pauses, so stopping and going on the same way is not a new stroke.
            turned = way1 != 0 && _bowWay != 0 && way1 != _bowWay ? 1 : 0;
            if (way1 != 0) _bowWay = way1;
            _travel = Mathf.Clamp(_travel + turn / fullBow, -1f, 1f);
        }

        /// <summary>
        /// With the defaults, reach 2.3 gives (2.3 - 0.6) / 3.4 = 0.5, times 10 is note 5; the
        /// clamp keeps a reach at farthest, which would give 10, on note 9.
        /// </summary>
        int PlaceAt(float reach) { return Mathf.Clamp(Mathf.FloorToInt(Mathf.InverseLerp(nearest, farthest, reach) * Notes.Length), 0, Notes.Length - 1); }

        // Sound it here and send it to the others.
        void Play(int code) { Sound(code); LuteNet.Send(code); }

        // Sounds a note where the wielder stands, letting the one before fall away, and moves the hands to it.
        public void Stroke(int note, float hard)
        {
            // Codes for notes outside the array, or a fiddle with no holder, are dropped.
            if (note < 0 || note >= Notes.Length || _weapon == null || _weapon.player == null) return;
            _weapon.KeepDrawn();
            var at = (Vector2)_weapon.player.transform.position;
            // The music noise reaches 0.6 of the distance at which the note is heard.
            Noise.Make(at, carries * 0.6f, NoiseKind.Music, _weapon.player);
            // When the same note is bowed again, the one before fades a little more slowly.
            Release(note == _note ? 0.15f : 0.12f);
            float loud = volume * AudioMix.Get(MixVolume.Instruments);
            // The coded strength sets the loudness until the next frame's Update on the local
            // copy, and keeps setting it on remote copies.
            _bowLoud = hard; _note = note;
            // 0 for the lowest note and 1 for the highest; Hands slides the fingering hand toward
            // this value.
            _fingerTo = (float)note / (Notes.Length - 1);
            _toldWay = -_toldWay;
            // Uses the measured bow way when one is known, else the alternating way; with the
            // default, a stroke at 0.8 leans 4 * 0.9 = 3.6 degrees.
            _lean = strokeLean * (_bowWay != 0 ? _bowWay : _toldWay) * (0.5f + hard * 0.5f);
            var clip = ClipOf(Notes[note]);
            // The hands and the lean are already set, even when no sound is made.
            if (clip == null || loud <= 0.0001f) return;
            // Spawned at loudness times strength; _soundingLoud keeps the loudness without the
            // strength, because Update multiplies it by _bowLoud.
            _sounding = AudioManager.SpawnSound(clip, at, true, carries, loud * hard, false, 0.9f, 1.1f, 1f, false, true, _weapon.player.transform);
            _soundingLoud = loud;
        }
        /// <summary>
        /// Lifting lets the note ring down much longer than a new stroke does.
        /// </summary>
        public void Lift() { Release(0.7f); _note = -1; }

        // The drone held under the notes; switched off, it falls away.
        public void Drone(bool on)
        {
            // Turning the drone off hands it to the fades and forgets it, so a later DroneOn makes
            // a fresh source.
            if (!on) { if (_drone != null && _drone.isPlaying) _letGo.Add((_drone, _droneLoud, 0f, 0.15f)); _drone = null; return; }
            // A drone that is already sounding is kept, so a repeated DroneOn makes no second
            // source.
            if (_drone != null || _weapon == null || _weapon.player == null) return;
            float loud = volume * 0.55f * AudioMix.Get(MixVolume.Instruments);
            var clip = ClipOf(DroneNote, "FiddleDrone");
            _droneLoud = loud;
            if (clip != null && loud > 0.0001f) _drone = AudioManager.SpawnSound(clip, _weapon.player.transform.position, true, carries, loud, false, 0.9f, 1.1f, 1f, false, true, _weapon.player.transform);
        }

        /// <summary>
        /// The fade starts from the note's present loudness, so the volume does not jump.
        /// </summary>
        void Release(float fall) { if (_sounding != null && _sounding.isPlaying) _letGo.Add((_sounding, _soundingLoud * _bowLoud, 0f, fall)); _sounding = null; }

        void LetGo(float dt)
        {
            // A clip that ended by itself clears _note, which stops the remote bow travel and
            // narrows the sway.
            if (_sounding != null && !_sounding.isPlaying) { _sounding = null; _note = -1; }
            // Walked backwards so that RemoveAt does not skip an entry.
            for (int i = _letGo.Count - 1; i >= 0; i--)
            {
                var (src, start, t, fall) = _letGo[i];
                if (src == null || !src.isPlaying) { _letGo.RemoveAt(i); continue; }
                t += dt;
                // An entry stops once k falls under 0.004, about 5.5 time constants: a 0.7 lift
                // ends after about 3.9 s, and a 0.15 fade after about 0.8 s.
                float k = Mathf.Exp(-t / fall);
                SoundPlace.Loudness(src, start * k);
                if (k < 0.004f) { src.Stop(); _letGo.RemoveAt(i); }
                else _letGo[i] = (src, start, t, fall);
            }
        }

        // The bow hand moves along the bow, the other slides along the neck with the note.
        Transform _offGrip, _mainGrip;
        Vector3 _offRest, _mainRest;
        float _finger, _fingerTo;
        /// <summary>
        /// Degrees of stroke lean, set in Stroke and decaying in Hands.
        /// </summary>
        float _lean;
        /// <summary>
        /// Last moving way of the local aim, 1 or -1, or 0 before any turn; only Bow sets it.
        /// </summary>
        int _bowWay;
        bool _droning;
        SpriteRenderer _bow;

        void Hands()
        {
            if (_bow != null)
            {
                _bow.enabled = Using && _weapon.IsDrawn;
                if (_bow.enabled && _weapon.weaponSprite != null) { _bow.sortingLayerID = _weapon.weaponSprite.sortingLayerID; _bow.sortingOrder = _weapon.weaponSprite.sortingOrder + 1; }
            }
            float dt = Time.deltaTime;
            // The lean halves in about 0.17 s.
            _lean *= Mathf.Exp(-dt * 4f);
            if (!Using)
            {
                if (_offGrip != null) _offGrip.localPosition = _offRest;
                if (_mainGrip != null) _mainGrip.localPosition = _mainRest;
                return;
            }
            // For other players, whose aim is not read here, the bow travel follows the strokes instead.
            if (!(_weapon.player is PlayerMovement sm && sm == PlayerMovement.Local) && _note >= 0)
                _travel = Mathf.Clamp(_travel + _toldWay * dt * (0.8f + _bowLoud), -1f, 1f);
            // Moved toward the note's place at a rate of 16 a second.
            _finger = Mathf.Lerp(_finger, _fingerTo, 1f - Mathf.Exp(-dt * 16f));
            // The fingering hand runs from fingerReach / 2 below its rest to fingerReach / 2 above
            // it, 0.08 units either way by default.
            if (_mainGrip != null) _mainGrip.localPosition = new Vector3(_mainRest.x, _mainRest.y - fingerReach * 0.5f + _finger * fingerReach, _mainRest.z);
            if (_offGrip != null) _offGrip.localPosition = new Vector3(_offRest.x + _travel * bowLength, _offRest.y, _offRest.z);
            // With the default bowTilt, the bow tilts from -6 to 6 degrees off upright across the
            // notes.
            if (_bow != null) _bow.transform.localRotation = Quaternion.Euler(0f, 0f, 90f + (_finger - 0.5f) * bowTilt);
        }

        /// <summary>
        /// Cuts every sound at once instead of fading it, since Update no longer runs; nothing is
        /// sent to other players.
        /// </summary>
        void OnDisable()
        {
            _marks?.Show(false);
            Release(0.1f);
            Drone(false);
            foreach (var g in _letGo) if (g.src != null) g.src.Stop();
            _letGo.Clear(); _note = -1; _bowing = -1; _droning = false; _lastAngle = float.NaN;
            _lean = 0f;
            if (_offGrip != null) _offGrip.localPosition = _offRest;
            if (_mainGrip != null) _mainGrip.localPosition = _mainRest;
        }
        void OnDestroy() { _marks?.Destroy(); }
    }
}
