/*
 * Shapes each placed AudioSource to where the listener stands. Place attaches or reuses this
 * component, and Begin flattens the engine's rolloff, adds a low-pass and a reverb filter, and
 * asks Acoustics for a target hearing that is applied at once. Sounds that are carried, looped, or
 * at least Long seconds at their pitch stay enabled: Update re-works the target every jittered
 * Every seconds and eases the applied values toward it each frame. Static state is shared by all
 * instances: the per-frame ear, the count of enabled reverbs, the Together cache and the
 * ringing-clip cache. Shaped and Together must be set before Place, because Begin reads them
 * there.
 */
using System;
using System.Collections.Generic;
using Player;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Audio
{
    /// <summary>
    /// What a sound heard SOMEWHERE becomes, added to its AudioSource when it is
    /// placed: where it seems to come from, how loud it arrives, how muffled it is
    /// by what stands between it and the listener, and how much the place it's in
    /// rings. Re-worked a few times a second while it lasts; short sounds are
    /// worked once and left.
    /// <para>
    /// Distance is this component's business rather than the engine's: the source's
    /// own rolloff is flattened, and the loudness comes from the acoustics.
    /// </para>
    /// <para>
    /// A sound with an echo gets a ringing tail appended to its clip, so the reverb
    /// isn't cut off when the clip ends. Those tails are kept, a limited number,
    /// and forgotten when unused.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    public class SoundPlace : MonoBehaviour
    {
        /// <summary>
        /// Work schedules the next re-work at Every times 0.8 to 1.2, which is 0.12 to 0.18 s, so
        /// sounds placed in the same frame do not all re-work in the same frame.
        /// </summary>
        private const float Every = 0.15f;       // seconds between re-working, jittered
        /// <summary>
        /// Compared with the clip's length divided by the absolute pitch, with pitch floored at
        /// 0.05. A 1 s clip at pitch 0.5 lasts 2 s, so it is followed.
        /// </summary>
        private const float Long = 1.2f;         // seconds: longer sounds keep being worked
        /// <summary>
        /// Echoing refuses to turn a reverb on past this count. A sound over the cap plays dry and
        /// gets no wet boost.
        /// </summary>
        private const int MostEchoing = 12;      // reverb filters allowed on at once
        /// <summary>
        /// Reverb turns on only when wet, capped at 1.6, reaches this value and the echo decay is
        /// over 0.25 s.
        /// </summary>
        private const float WetFrom = 0.12f;
        private const float MostTail = 1.6f;     // seconds of ring added at most
        /// <summary>
        /// Once the cache holds this many, WithTail must Forget an entry before it makes a new
        /// clip, or it returns the plain clip.
        /// </summary>
        private const int MostTails = 96;        // ringing clips kept at once

        /// <summary>
        /// The number of instances with _echoOn set. Echoing keeps it in step, and Stop and
        /// OnDestroy give a slot back.
        /// </summary>
        private static int _echoing;
        private static AnimationCurve _flat;
        private static bool _hasEar;
        /// <summary>
        /// The frame the ear was last asked for; -1 makes the first ask always run.
        /// </summary>
        private static int _earFrame = -1;
        private static Acoustics.Place _ear;

        // Sounds placed together from the same spot share one hearing.
        private static bool _together;
        /// <summary>
        /// True only while the cached hearing below may be reused by the next sound placed in the
        /// same group.
        /// </summary>
        private static bool _togetherHas;
        private static Vector2 _togetherAt;
        private static Vector2 _togetherEar;
        private static float _togetherRange;
        private static Acoustics.Heard _togetherHeard;

        /// <summary>
        /// Begin copies this into each new sound, and it stays in force for every later Place until
        /// Shaped is called again.
        /// </summary>
        private static Func<float, float> _shapeNext;

        /// <summary>
        /// Keyed by source clip and ring length in half-seconds, so asks for 1.3 s and 1.5 s both
        /// map to 3 halves and share one clip. The used time drives Forget.
        /// </summary>
        private static readonly Dictionary<(AudioClip clip, int halves), (AudioClip tail, float used)> Tails = new();
        /// <summary>
        /// Lets LengthOf report the unringing length, and stops WithTail from adding a ring to a
        /// clip that already has one.
        /// </summary>
        private static readonly Dictionary<AudioClip, float> Spoken = new();   // ringing clip -> length of what it was made from
        /// <summary>
        /// A scratch list reused by Forget to avoid allocating.
        /// </summary>
        private static readonly List<(AudioClip clip, int halves)> Stale = new();

        private AudioSource _source;
        private AudioLowPassFilter _dull;
        private AudioReverbFilter _reverb;
        private Vector2 _at;
        private float _volume;
        private float _range;
        private float _next;
        private bool _carried;
        private bool _follow;
        private bool _echoOn;
        /// <summary>
        /// Begin clears this so the first Settle snaps to the target instead of easing in from the
        /// previous sound's values.
        /// </summary>
        private bool _placed;
        private Func<float, float> _shape;

        /// <summary>
        /// The applied values. _want is the target they ease toward.
        /// </summary>
        private Vector2 _from;
        private float _gain = 1f;
        private float _cutoff = 22000f;
        private float _wet;
        private Acoustics.Echo _echo;
        private Acoustics.Heard _want;

        /// <summary>
        /// Clears the shared state when play starts over. Stale is not cleared here because Forget
        /// clears it before each use.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _echoing = 0;
            _earFrame = -1;
            _together = _togetherHas = false;
            _shapeNext = null;
            Tails.Clear();
            Spoken.Clear();
        }

        /// <summary>
        /// Places a sound that has just been given to its source. Carried sounds follow
        /// the source's own transform; the rest stay where they were made.
        /// </summary>
        public static void Place(AudioSource source, Vector2 at, float volume, float range, bool carried, bool loop)
        {
            if (source == null) return;
            // Reusing an existing component keeps the filters it already added on a pooled source.
            var place = source.GetComponent<SoundPlace>();
            if (place == null)
                place = source.gameObject.AddComponent<SoundPlace>();
            place.Begin(source, at, volume, range, carried, loop);
        }

        /// <summary>Sets how loud a sound is before the place has its say.</summary>
        public static void Loudness(AudioSource source, float volume)
        {
            if (source == null) return;
            // Only when this source's own place owns it. _volume is multiplied by gain in every
            // Apply, so writing source.volume directly would be overwritten at the next Apply.
            if (source.TryGetComponent<SoundPlace>(out var place) && place._source == source)
            {
                place._volume = volume;
                return;
            }
            source.volume = volume;
        }

        internal static void Together(bool on)
        {
            _together = on;
            // Either switch drops the cached hearing, so the first sound of a group always
            // computes its own.
            _togetherHas = false;
        }

        /// <summary>A loudness by distance in metres for the sounds placed from now on.</summary>
        public static void Shaped(Func<float, float> byMetres) => _shapeNext = byMetres;

        public static void Release(AudioSource source)
        {
            // Stop frees the reverb slot and disables updates; the component stays on for a later
            // Place.
            if (source != null && source.TryGetComponent<SoundPlace>(out var place))
                place.Stop();
        }

        private void Begin(AudioSource source, Vector2 at, float volume, float range, bool carried, bool loop)
        {
            _source = source;
            _at = at;
            _volume = volume;
            // Range is floored at 1, so Work's squared-distance test never uses a range below one
            // metre.
            _range = Mathf.Max(1f, range);
            _carried = carried;
            // Captured now; a later Shaped call does not change sounds already placed.
            _shape = _shapeNext;
            _placed = false;
            _next = 0f;

            if (_flat == null)
                _flat = AnimationCurve.Constant(0f, 1f, 1f);
            _source.rolloffMode = AudioRolloffMode.Custom;
            _source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, _flat);
            _source.minDistance = 1f;
            _source.maxDistance = 1000f;
            _source.dopplerLevel = 0f;

            if (_reverb == null)
            {
                // The reverb starts disabled with the User preset, so Apply's own settings hold;
                // only Echoing turns it on.
                _reverb = GetComponent<AudioReverbFilter>();
                if (_reverb == null)
                    _reverb = gameObject.AddComponent<AudioReverbFilter>();
                _reverb.reverbPreset = AudioReverbPreset.User;
                _reverb.enabled = false;
            }
            if (_dull == null && !TryGetComponent(out _dull))
                _dull = gameObject.AddComponent<AudioLowPassFilter>();
            _dull.enabled = true;

            // Work sets the target and Settle(1), with _placed false, snaps to it, so the first
            // audible frame is already in its place.
            Work();
            Settle(1f);

            // The ring is added only when Apply has just turned echo on and the sound does not
            // loop. Its length is the decay capped at MostTail.
            if (_echoOn && !loop && _source.clip != null)
                _source.clip = WithTail(_source.clip, Mathf.Min(_echo.decay, MostTail));

            // LengthOf gives the length without an added ring, so a tail alone cannot make a short
            // sound count as long.
            var length = LengthOf(_source.clip);
            // A 0.4 s clip at pitch 1, neither carried nor looped, gives 0.4, which is below 1.2,
            // so it stays disabled after Begin and keeps its first values.
            _follow = carried || loop || length / Mathf.Max(0.05f, Mathf.Abs(_source.pitch)) >= Long;
            enabled = _follow;
        }

        private void Stop()
        {
            Echoing(false);
            enabled = false;
        }

        private void OnDestroy() => Echoing(false);

        private void Update()
        {
            if (_source == null) return;
            if (_carried)
                _at = transform.position;
            if (Time.time >= _next)
                Work();
            // With k = 1 - exp(-9·dt), two frames of dt ease as far as one frame of 2·dt. At 60
            // fps k is about 0.14.
            Settle(1f - Mathf.Exp(-Time.deltaTime * 9f));
        }

        private void Work()
        {
            _next = Time.time + Every * Random.Range(0.8f, 1.2f);

            // With no player to hear from, the sound plays at full gain, unmuffled and dry, with
            // an open-air echo.
            if (!Ear(out var ear))
            {
                _togetherHas = false;
                _want = new Acoustics.Heard { from = _at, gain = 1f, cutoff = 22000f, wet = 0f, echo = Acoustics.OpenAir(_at) };
                return;
            }
            if ((ear.at - _at).sqrMagnitude > _range * _range)
            {
                // Beyond range the gain drops to 0 but the previous echo is kept, so the reverb
                // settings do not jump.
                _want = new Acoustics.Heard { from = _at, gain = 0f, cutoff = 22000f, wet = 0f, echo = _want.echo };
                return;
            }
            // Exact float equality: only sounds placed at the very same spot with the same range
            // and the same ear position reuse the cached result.
            if (_together && _togetherHas
                && _togetherAt.x == _at.x && _togetherAt.y == _at.y
                && _togetherRange == _range
                && _togetherEar.x == ear.at.x && _togetherEar.y == ear.at.y)
            {
                _want = _togetherHeard;
                // Reshape still runs because each sound has its own shape.
                Reshape();
                return;
            }

            var here = Acoustics.Where(_at);
            here.at = _at;
            _want = Acoustics.Hear(here, ear, _range);
            if (_together)
            {
                _togetherAt = _at;
                _togetherRange = _range;
                _togetherEar = ear.at;
                _togetherHeard = _want;
                // The result may be reused when either end is indoors, or when both are outdoors
                // in the same place. Otherwise each sound computes its own.
                _togetherHas = !here.Outside || !ear.Outside || SamePlace(in here, in ear);
            }
            Reshape();
        }

        private void Reshape()
        {
            if (_shape == null) return;
            // Divides out Acoustics' distance falloff and applies the sound's own curve at
            // path·1.2. With gain 0.3 and falloff 0.5 this gives min(1, 0.6)·shape. A falloff at
            // or below 0.0001 gives 0.
            var falloff = Acoustics.Falloff(_want.path, _range);
            _want.gain = falloff > 0.0001f
                ? Mathf.Min(1f, _want.gain / falloff) * _shape(_want.path * 1.2f)
                : 0f;
        }

        private static bool SamePlace(in Acoustics.Place a, in Acoustics.Place b)
            => a.building == b.building && a.level == b.level && a.room == b.room && a.zone == b.zone;

        private void Settle(float k)
        {
            // The first Settle after Begin copies the target outright. Later calls ease every
            // value by k.
            if (!_placed)
            {
                _placed = true;
                _from = _want.from;
                _gain = _want.gain;
                _cutoff = _want.cutoff;
                _wet = _want.wet;
                _echo = _want.echo;
            }
            else
            {
                _from = Vector2.Lerp(_from, _want.from, k);
                _gain = Mathf.Lerp(_gain, _want.gain, k);
                // Cutoff eases in log space, with the target floored at 10 Hz so the log is
                // defined. Halfway from 22000 to 220 gives 2200, not 11110.
                _cutoff = Mathf.Exp(Mathf.Lerp(Mathf.Log(_cutoff), Mathf.Log(Mathf.Max(10f, _want.cutoff)), k));
                _wet = Mathf.Lerp(_wet, _want.wet, k);
                // The echo eases at half the rate of the other values.
                _echo = Acoustics.Echo.Lerp(_echo, _want.echo, k * 0.5f);
            }
            Apply();
        }

        private void Apply()
        {
            if (!_carried)
                transform.position = new Vector3(_from.x, _from.y, transform.position.z);

            var wet = Mathf.Min(_wet, 1.6f);
            // If the reverb cap is reached, _echoOn stays false and the else branch plays the
            // sound dry.
            Echoing(wet >= WetFrom && _echo.decay > 0.25f);
            if (_echoOn)
            {
                // When wet is over 1, volume rises by wet while the dry level drops by 1/boost. At
                // wet 1.4 the volume is ×1.4, dry is about -292 mB, room is 0 mB, and the dry part
                // stays at _volume·_gain.
                var boost = Mathf.Max(1f, wet);
                _source.volume = _volume * _gain * boost;
                _reverb.dryLevel = Millibels(1f / boost);
                _reverb.room = Millibels(wet / boost);
                _reverb.roomHF = _echo.roomHF;
                _reverb.roomLF = 0f;
                _reverb.decayTime = Mathf.Clamp(_echo.decay, 0.1f, 20f);
                _reverb.decayHFRatio = Mathf.Clamp(_echo.hfRatio, 0.1f, 2f);
                _reverb.reflectionsLevel = Mathf.Clamp(_echo.reflections, -10000f, 1000f);
                _reverb.reflectionsDelay = Mathf.Clamp(_echo.reflectionsDelay, 0f, 0.3f);
                _reverb.reverbLevel = Mathf.Clamp(_echo.reverb, -10000f, 2000f);
                _reverb.reverbDelay = Mathf.Clamp(_echo.reverbDelay, 0f, 0.1f);
                _reverb.diffusion = Mathf.Clamp(_echo.diffusion, 0f, 100f);
                _reverb.density = Mathf.Clamp(_echo.density, 0f, 100f);
                _reverb.hfReference = 5000f;
                _reverb.lfReference = 250f;
            }
            else
            {
                _source.volume = _volume * _gain;
            }

            // The filter is clamped to 200–22000 Hz and switched off once the eased cutoff reaches
            // 21000 Hz.
            _dull.cutoffFrequency = Mathf.Clamp(_cutoff, 200f, 22000f);
            _dull.enabled = _cutoff < 21000f;
        }

        private void Echoing(bool on)
        {
            if (on == _echoOn) return;
            // A request to turn on while the count is full is ignored, and the count is left
            // unchanged.
            if (on && _echoing >= MostEchoing) return;
            _echoOn = on;
            _echoing += on ? 1 : -1;
            if (_reverb != null)
                _reverb.enabled = on;
        }

        /// <summary>
        /// Amplitude to millibels as 2000·log10, clamped to -10000..0: 0.5 gives about -602, and
        /// 0.0001 or less gives -10000.
        /// </summary>
        private static float Millibels(float amplitude)
            => amplitude <= 0.0001f ? -10000f : Mathf.Clamp(2000f * Mathf.Log10(amplitude), -10000f, 0f);

        /// <summary>Where the player hears from, asked once a frame.</summary>
        private static bool Ear(out Acoustics.Place ear)
        {
            // All sounds in one frame share a single player lookup.
            if (_earFrame != Time.frameCount)
            {
                _earFrame = Time.frameCount;
                var player = PlayerMovement.Find();
                _hasEar = player != null;
                if (_hasEar)
                    _ear = Acoustics.Where((Character)player);
            }
            ear = _ear;
            return _hasEar;
        }

        /// <summary>How long a clip speaks for - without the ring, if one was added.</summary>
        public static float LengthOf(AudioClip clip)
        {
            if (clip == null) return 0f;
            // Ringing clips report the length of the clip they were made from.
            return Spoken.TryGetValue(clip, out var length) ? length : clip.length;
        }

        private static AudioClip WithTail(AudioClip clip, float seconds)
        {
            // A ring shorter than 0.2 s is not worth a clip, and a clip found in Spoken is already
            // a ringing clip.
            if (clip == null || seconds < 0.2f || Spoken.ContainsKey(clip))
                return clip;

            // 1.3 s becomes 3 halves, so 1.5 s of ring is added.
            var halves = Mathf.CeilToInt(seconds * 2f);
            var key = (clip, halves);
            if (Tails.TryGetValue(key, out var known) && known.tail != null)
            {
                // A hit refreshes the used time, so Forget keeps clips that are still in use.
                Tails[key] = (known.tail, Time.time);
                return known.tail;
            }

            // Samples are read only from DecompressOnLoad clips that are fully loaded. Otherwise
            // the plain clip is returned and nothing is cached.
            if (clip.loadType != AudioClipLoadType.DecompressOnLoad || clip.channels <= 0 || clip.samples <= 0)
                return clip;
            if (clip.loadState == AudioDataLoadState.Unloaded)
                clip.LoadAudioData();
            if (clip.loadState != AudioDataLoadState.Loaded)
                return clip;

            var data = new float[clip.samples * clip.channels];
            if (!clip.GetData(data, 0))
                return clip;
            // A full cache where nothing can be forgotten gives the plain clip.
            if (Tails.Count >= MostTails && !Forget())
                return clip;

            // At 44100 Hz, 3 halves add 66150 sample frames. The original data is written at the
            // start and the added frames are left as created.
            var extra = Mathf.RoundToInt(halves * 0.5f * clip.frequency);
            var tail = AudioClip.Create(clip.name + " (ring)", clip.samples + extra, clip.channels, clip.frequency, false);
            tail.SetData(data, 0);
            Tails[key] = (tail, Time.time);
            Spoken[tail] = clip.length;
            return tail;
        }

        /// <summary>
        /// Drops the ringing clips unused for a while, or else the least recently used
        /// one if even that has rested a moment. False when nothing could go.
        /// </summary>
        private static bool Forget()
        {
            // Entries unused for over 20 s all go. If none qualify, the least recently used entry
            // goes, but only once it is over 4.6 s old; otherwise Forget returns false.
            Stale.Clear();
            (AudioClip clip, int halves) oldest = default;
            var oldestUsed = float.MaxValue;
            foreach (var pair in Tails)
            {
                if (Time.time - pair.Value.used > 20f)
                {
                    Stale.Add(pair.Key);
                }
                else if (pair.Value.used < oldestUsed)
                {
                    oldestUsed = pair.Value.used;
                    oldest = pair.Key;
                }
            }
            if (Stale.Count == 0 && Time.time - oldestUsed > 4.6f)
                Stale.Add(oldest);

            foreach (var key in Stale)
            {
                var tail = Tails[key].tail;
                Tails.Remove(key);
                if (tail != null)
                {
                    // Dropping the tail from Spoken keeps LengthOf and WithTail from seeing a
                    // destroyed clip.
                    Spoken.Remove(tail);
                    Destroy(tail);
                }
            }
            return Stale.Count > 0;
        }
    }
}
