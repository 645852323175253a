using UnityEngine;

namespace Audio
{
    /// <summary>
    /// A one-off voice line, played from where the speaker is and routed through <see cref="Acoustics"/> like any other
    /// sound. It destroys itself once the line and its echo tail have ended.
    /// </summary>
    public class VoicePlayer : MonoBehaviour
    {
        const float Every = 0.1f; // how often the acoustics are re-asked, in seconds
        float _hush = 1f; // fades to 0 once hushed, whatever they were saying

        Player.Character _who; // who's speaking, whilst they're here — so they bring their own voice with them
        Vector2 _at; // ...and where they are on the map, speaker or not
        AudioSource _source;
        AudioReverbFilter _reverb;
        AudioLowPassFilter _dull;
        float _volume;
        float _range;
        float _spoken; // how long it runs
        float _started;

        /// <summary>Whether the line is still being spoken.</summary>
        public bool Talking => !_hushing && Time.time - _started < _spoken;
        /// <summary>How long the line runs, in seconds.</summary>
        public float Length => _spoken;

        bool _hushing;
        float _next;

        /// <summary>Starts the line from the speaker, or from a point on the map when there's none.</summary>
        internal void Begin(Player.Character who, Vector2 at, AudioClip clip, float volume, float range, float pitch)
        {
            _who = who;
            _at = at;
            _volume = volume;
            _range = range;
            _started = Time.time;
            // Pitch stretches the line, so a 2 s clip at pitch 0.5 runs 4 s. The floor of 0.05
            // keeps a zero or negative pitch from dividing by zero.
            _spoken = clip.length / Mathf.Max(0.05f, pitch);

            _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _reverb = gameObject.AddComponent<AudioReverbFilter>();
            _reverb.reverbPreset = AudioReverbPreset.User;
            _dull = gameObject.AddComponent<AudioLowPassFilter>();
            AudioMix.Route(_source, AudioBus.Voice);
            _source.clip = Voices.WithTail(clip);
            _source.pitch = pitch;

            // No doppler: a moving speaker isn't an oscillator.
            _source.dopplerLevel = 0f;
            _source.spatialBlend = 1f;
            // Distance falloff comes from Acoustics, so the rolloff curve is flat.
            _source.rolloffMode = AudioRolloffMode.Custom;
            _source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, _flat ??= AnimationCurve.Constant(0f, 1f, 1f));
            _source.maxDistance = 1000f;

            // Acoustics are asked and applied at once before Play, so the first samples already
            // come from the right place with the right filtering.
            Work();
            Settle(1f);
            _source.Play();
        }

        /// <summary>The speaker shut up again, even though the line isn't quite finished.</summary>
        public void Hush() => _hushing = true;

        void Update()
        {
            // Without a source there's nothing to play out, so the object goes.
            if (_source == null) { Destroy(gameObject); return; }

            // Whilst they're standing here it comes from where they are on the map.
            if (_who != null) _at = _who.transform.position;

            // Acoustics are re-asked only every 0.1 s, but Settle eases towards the answer every
            // frame.
            if (Time.time >= _next) Work();
            // The rate doesn't depend on frame rate: at 60 fps k is about 0.14, and the gap closes
            // with a time constant of about 0.11 s.
            Settle(1f - Mathf.Exp(-Time.deltaTime * 9f));

            // A hush fades from full to silent in 0.12 s.
            if (_hushing) _hush = Mathf.MoveTowards(_hush, 0f, Time.deltaTime / 0.12f);

            // The line runs on past its end by the reverb tail, so the echo isn't cut off half-way.
            var ended = Time.time - _started > _spoken + Mathf.Min(_echo.decay, 3.4f) + 0.15f;
            // A source that stopped only because the listener is paused doesn't end the line.
            if (_hush <= 0f || ended || (!_source.isPlaying && !AudioListener.pause)) { Voices.Done(_who, this); Destroy(gameObject); }
        }

        void Work()
        {
            _next = Time.time + Every;

            // Where the speaker is right now — their body if they have one, else where the line was said.
            var from = _who != null ? Acoustics.Where(_who) : Acoustics.Where(_at);
            // The body's acoustics are kept, but the point is the one Update follows.
            from.at = _at;

            var player = Player.PlayerMovement.Find();

            var there = player != null ? Acoustics.Where(player) : Acoustics.Where(Ear());
            _want = Acoustics.Hear(from, there, _range);
        }

        Acoustics.Heard _want;

        // ...and these follow it; the echo at half the rate.
        Vector2 _from;
        float _gain, _cutoff, _wet;
        Acoustics.Echo _echo;
        bool _placed;

        void Settle(float k)
        {
            // The first call snaps rather than eases. Otherwise everything glides in from zero,
            // and Log of a zero cutoff is minus infinity.
            if (!_placed)
            {
                _placed = true;
                _from = _want.from; _gain = _want.gain; _cutoff = _want.cutoff; _wet = _want.wet; _echo = _want.echo;
            }
            else
            {
                _from = Vector2.Lerp(_from, _want.from, k);
                _gain = Mathf.Lerp(_gain, _want.gain, k);
                _cutoff = Mathf.Exp(Mathf.Lerp(Mathf.Log(_cutoff), Mathf.Log(_want.cutoff), k)); // a ratio, so it's eased on a log scale
                _wet = Mathf.Lerp(_wet, _want.wet, k);
                _echo = Acoustics.Echo.Lerp(_echo, _want.echo, k * 0.5f);
            }

            var ear = Listener();
            // The image keeps the listener's z, so only the map offset counts as distance. A
            // listener at (10, 5, -10) hearing from (13, 9) puts the source at (13, 9, -10), 5
            // away.
            var heardFrom = ear != null ? (Vector2)ear.position : _from; // the ear is at the point the image is offset from
            var offset = _from - heardFrom;
            transform.position = ear != null
                ? new Vector3(ear.position.x + offset.x, ear.position.y + offset.y, ear.position.z)
                : (Vector3)_from;

            // Wide when the sound is near, narrow when it's far off.
            _source.spread = Mathf.Lerp(150f, 20f, Mathf.InverseLerp(0.5f, 6f, offset.magnitude));

            // Reverb carry is capped; past unity it lifts the overall level and the dry path is pulled down to match.
            const float MaximumCarry = 1.6f;
            // With wet 1.6, volume is ×1.6, dry is 1/1.6, about -408 mB, and room is 0 mB. With
            // wet 0.5, energy stays 1, dry is 0 mB and room is about -602 mB.
            var carry = Mathf.Min(_wet, MaximumCarry);
            var energy = Mathf.Max(1f, carry);
            _source.volume = _volume * _gain * energy * _hush;
            _reverb.dryLevel = Millibels(1f / energy);
            _reverb.room = Millibels(carry / energy);

            _reverb.roomHF = _echo.roomHF;
            _reverb.roomLF = 0f;
            _reverb.decayTime = Mathf.Clamp(_echo.decay, Every, 20f);
            _reverb.decayHFRatio = Mathf.Clamp(_echo.hfRatio, Every, 2f);
            _reverb.reflectionsLevel = Mathf.Clamp(_echo.reflections, -10000f, 1000f);
            _reverb.reflectionsDelay = Mathf.Clamp(_echo.reflectionsDelay, 0f, 0.3f);
            _reverb.reverbLevel = Mathf.Clamp(_echo.reverb, -10000f, 2000f);
            _reverb.reverbDelay = Mathf.Clamp(_echo.reverbDelay, 0f, Every);
            _reverb.diffusion = Mathf.Clamp(_echo.diffusion, 0f, 100f);
            _reverb.density = Mathf.Clamp(_echo.density, 0f, 100f);
            _reverb.hfReference = 5000f;
            _reverb.lfReference = 250f;
            _dull.cutoffFrequency = Mathf.Clamp(_cutoff, 200f, 22000f);
        }

        /// <summary>
        /// 2000·log10 turns an amplitude into millibels. Anything at or below 0.0001 is the -10000
        /// mB floor, and nothing goes above 0 mB.
        /// </summary>
        static float Millibels(float amplitude) => amplitude <= 0.0001f ? -10000f : Mathf.Clamp(2000f * Mathf.Log10(amplitude), -10000f, 0f);

        // The scene's listener, found once and cached; none when headless.
        static Transform Listener()
        {
            // A destroyed listener compares equal to null, so a new one is looked up.
            if (_listener == null && !Core.Headless.Active) _listener = FindAnyObjectByType<AudioListener>();
            return _listener != null ? _listener.transform : null;
        }

        // Where the listener stands, or the origin without one.
        static Vector2 Ear()
        {
            var l = Listener();
            return l != null ? (Vector2)l.position : Vector2.zero;
        }

        void OnDestroy() => Voices.Done(_who, this);

        /// <summary>
        /// Statics outlive a play session when domain reload is off, so the cached listener is
        /// dropped here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _listener = null;

        static AudioListener _listener;
        static AnimationCurve _flat;
    }
}
