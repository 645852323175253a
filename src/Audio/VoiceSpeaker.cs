using System;
using UnityEngine;

namespace Audio
{
    /// <summary>
    /// A remote player's voice, decoded from voice packets into a buffer and played from where they stand, through
    /// <see cref="Acoustics"/> like any other sound. It also plays back your own voice, unplaced.
    /// </summary>
    public class VoiceSpeaker : MonoBehaviour
    {
        const float Every = 0.1f; // how often the acoustics are re-asked, in seconds
        const float Prime = 0.1f; // what's buffered before it's heard: enough that one late packet doesn't break the voice
        const float Most = 0.45f; // the most that's kept buffered; anything older is dropped so playback catches up
        const float Rest = 1.5f; // how sharply facing away dulls the voice
        const float Forget = 30f; // seconds after the speaker's body is gone before this is destroyed

        /// <summary>How loud this player's voice has been lately, 0 to 1: it rises with each packet and falls away between them.</summary>
        public float Loudness { get; private set; }

        float _level = 1f; // the sender's level for this voice
        readonly object _lock = new();
        bool _priming = true; // true until enough is buffered to start
        volatile float _boost = 1f; // gain applied on the audio thread
        /// <summary>
        /// At 96 kHz output this is 2: decoding runs at 48 kHz and every decoded sample fills two
        /// output samples.
        /// </summary>
        int _step = 1; // output samples written per decoded sample
        byte[] _pcm = new byte[24576]; // decoded 16-bit PCM
        /// <summary>
        /// A frame longer than this is dropped.
        /// </summary>
        readonly byte[] _one = new byte[1100]; // one compressed frame
        float _heardAt = -10f; // when a packet last arrived, in unscaled time

        AudioSource _source;
        AudioReverbFilter _reverb;
        AudioLowPassFilter _dull;
        Vector2 _face = Vector2.down;

        Player.Character _who;
        Net.Voice.Effort _effort;
        bool _self;
        float _next;
        static AudioClip _flat;
        static readonly System.Collections.Generic.List<Player.Visor> Visors = new();
        static AnimationCurve _flatCurve;

        /// <summary>True while a packet has arrived in the last 0.3 seconds.</summary>
        public bool Sounding => Time.unscaledTime - _heardAt < 0.3f;

        /// <summary>What's standing there — null for your own voice, which is not placed on a body.</summary>
        public Player.Character Who => _self ? null : _who;

        /// <summary>The peer this voice belongs to.</summary>
        public ulong Peer { get; set; }

        /// <summary>Plays one packet from a remote player: length-prefixed compressed frames in <c>frames[0..count]</c>.</summary>
        public void Hear(Player.Character who, Net.Voice.Effort effort, float level, byte[] frames, int count)
        {
            if (_source == null) Build();
            // A different body snaps into place rather than gliding over from the old one.
            if (who != _who) _placed = false;
            _who = who;
            _effort = effort;
            _level = level;
            // The effort and level are still taken, but no time is stamped. Update's idle timer
            // runs on, so a dead speaker is eventually destroyed.
            if (_who == null || !_who.IsAlive) return;

            _heardAt = Time.unscaledTime;
            var i = 0;
            // Each frame is a two-byte little-endian length and then that many bytes. A zero,
            // oversized or truncated length ends the packet, and whatever follows is dropped.
            while (i + 2 <= count)
            {
                var n = frames[i] | (frames[i + 1] << 8);
                i += 2;
                if (n <= 0 || n > _one.Length || i + n > count) break;
                Buffer.BlockCopy(frames, i, _one, 0, n);
                i += n;
                Open(n);
            }
            // Placed before Play, so a voice that starts again isn't heard from the old place.
            if (!_source.isPlaying)
            {
                Work();
                Settle(1f);
                _source.Play();
            }
        }

        /// <summary>
        /// Plays back your own voice: one compressed frame as it was sent, unplaced and without reverb or muffling, at your
        /// volume and mic gain.
        /// </summary>
        public void HearSelf(byte[] take, int count)
        {
            if (_source == null) Build();
            // Once a speaker plays your own voice, nothing here turns placement, reverb or
            // muffling back on.
            if (!_self)
            {
                _self = true;
                _source.spatialBlend = 0f;
                _source.volume = 1f;
                _reverb.enabled = false;
                _dull.enabled = false;
            }
            // An empty or oversized frame is dropped before it counts as heard.
            if (count <= 0 || count > _one.Length) return;

            _heardAt = Time.unscaledTime;
            _boost = Net.Voice.VoiceNet.Volume * Net.Voice.VoiceNet.MicGain;
            Buffer.BlockCopy(take, 0, _one, 0, count);
            Open(count);
            if (!_source.isPlaying) _source.Play();
        }

        /// <summary>Decompresses the frame in <c>_one</c> and buffers it.</summary>
        void Open(int n)
        {
            // Grow the output buffer and try again if it was too small.
            var samples = Core.Steam.OpenVoice(_one, n, _pcm, _openRate, out var needed);
            // When nothing came out and more room was asked for, the buffer grows with 1024 bytes
            // spare. A second failure gives 0 and Push ignores it.
            if (samples == 0 && needed > _pcm.Length) { _pcm = new byte[needed + 1024]; samples = Core.Steam.OpenVoice(_one, n, _pcm, _openRate, out _); }
            // The count is halved: two bytes per 16-bit sample.
            Push(samples / 2);
        }

        /// <summary>Drops what's buffered, so playback primes afresh.</summary>
        public void Silence()
        {
            // The audio thread reads these, so they're reset under the lock.
            lock (_lock) { _count = 0; _read = _write = 0; _priming = true; }
        }

        float[] _ring;
        int _read, _write, _count;
        int _prime, _most;
        float _tail, _last;
        int _rate, _openRate;

        void Build()
        {
            _rate = AudioSettings.outputSampleRate;
            // At 48 kHz or 44.1 kHz the step is 1 and decoding runs at the output rate. At 192 kHz
            // it is 4 and decoding runs at 48 kHz.
            _step = Mathf.Max(1, Mathf.CeilToInt(_rate / 48000f)); // above 48 kHz, decode at a fraction of the output rate and stretch each sample
            _openRate = _rate / _step;
            // Two seconds of ring. At 48 kHz, priming waits for 4800 samples and the most kept is
            // 21600.
            _ring = new float[_rate * 2];
            _prime = Mathf.RoundToInt(_rate * Prime);
            _most = Mathf.RoundToInt(_rate * Most);

            // A looping clip of ones: OnAudioFilterRead multiplies the voice into it.
            if (_flat == null) { _flat = AudioClip.Create("Voice level", _rate, 1, _rate, false); var data = new float[_rate]; for (var i = 0; i < data.Length; i++) data[i] = 1f; _flat.SetData(data, 0); }

            _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _reverb = gameObject.AddComponent<AudioReverbFilter>();
            _reverb.reverbPreset = AudioReverbPreset.User;
            _dull = gameObject.AddComponent<AudioLowPassFilter>();
            AudioMix.Route(_source, AudioBus.Voice);
            _source.clip = _flat;
            // Looping, so the ones never run out while the voice plays.
            _source.loop = true;
            _source.dopplerLevel = 0f;
            _source.spatialBlend = 1f;
            // Voice keeps playing while the listener is paused.
            _source.ignoreListenerPause = true;

            // Distance falloff comes from Acoustics, so the rolloff curve is flat.
            _source.rolloffMode = AudioRolloffMode.Custom;
            _source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, _flatCurve ??= AnimationCurve.Constant(0f, 1f, 1f));
            _source.maxDistance = 1000f;
        }

        // Decoded PCM16 into the ring, stretched by _step; the loudness comes from its RMS.
        void Push(int samples)
        {
            if (samples <= 0) return;
            var sum = 0f;
            // RMS ×6: an RMS of 0.1 reads as 0.6. It only raises Loudness here. Update lowers it
            // by 2.5 a second, so full falls to nothing in 0.4 s.
            for (var i = 0; i < samples; i++) { var s = (short)(_pcm[i * 2] | (_pcm[i * 2 + 1] << 8)) / 32768f; sum += s * s; }
            Loudness = Mathf.Max(Loudness, Mathf.Clamp01(Mathf.Sqrt(sum / samples) * 6f));
            lock (_lock)
            {
                for (var i = 0; i < samples; i++)
                {
                    var s = (short)(_pcm[i * 2] | (_pcm[i * 2 + 1] << 8)) / 32768f;

                    for (var k = 1; k <= _step; k++)
                    {
                        // Stretching steps from the previous sample up to this one. With step 2,
                        // going from 0.2 to 0.6 writes 0.4 and then 0.6.
                        _ring[_write] = _step == 1 ? s : Mathf.Lerp(_last, s, k / (float)_step);
                        _write = (_write + 1) % _ring.Length;
                        // A full ring overwrites the oldest sample by moving the read point on.
                        if (_count < _ring.Length) _count++; else _read = (_read + 1) % _ring.Length;
                    }
                    _last = s;

                }
                // Too far behind: drop the oldest so the voice catches up.
                var drop = _count - _most;
                // At 48 kHz, 25000 buffered drops 3400 samples, about 71 ms.
                if (drop > 0) { _read = (_read + drop) % _ring.Length; _count -= drop; }
            }
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            // Nothing to mix until Build has made the ring.
            if (_ring == null) return;
            // Read once, so a change on the main thread can't split a block between two gains.
            var gain = _boost;
            var frames = data.Length / channels;
            lock (_lock)
            {
                // A gap puts it back to priming, so after an underrun it waits for another 0.1 s
                // before playing again.
                if (_priming && _count >= _prime) _priming = false;
                for (var i = 0; i < frames; i++)
                {
                    float sample;
                    if (!_priming && _count > 0) { sample = _ring[_read]; _read = (_read + 1) % _ring.Length; _count--; _tail = sample; }
                    else { _priming = true; _tail *= 0.97f; sample = _tail; }
                    sample *= gain;

                    // Soft clip above 0.7.
                    if (sample > 0.7f) sample = 0.7f + 0.3f * Tanh((sample - 0.7f) / 0.3f);
                    else if (sample < -0.7f) sample = -0.7f - 0.3f * Tanh((-sample - 0.7f) / 0.3f);
                    // The ones from the clip become the voice, the same on every channel.
                    for (var c = 0; c < channels; c++) data[i * channels + c] *= sample;
                }
            }
        }

        void Update()
        {
            // Falls even before Build and while no source plays.
            Loudness = Mathf.MoveTowards(Loudness, 0f, Time.unscaledDeltaTime * 2.5f);
            if (_source == null) return;

            var idle = Time.unscaledTime - _heardAt;
            if (_self)
            {
                // Your own voice isn't placed: just stop once it's gone quiet.
                if (idle > 1.95f && _source.isPlaying) _source.Stop();
                return;
            }

            // Forget is counted from the last packet, not from when the body went.
            if (_who == null || !_who.IsAlive) { if (_source.isPlaying) _source.Stop(); Silence(); if (idle > Forget) Destroy(gameObject); return; }

            // Quiet for a while: stop until they speak again.
            if (idle > 1.95f) { if (_source.isPlaying) _source.Stop(); return; }
            if (Time.unscaledTime >= _next) Work();
            Settle(1f - Mathf.Exp(-Time.unscaledDeltaTime * 9f));
        }

        void Work()
        {
            _next = Time.unscaledTime + Every;

            var from = Acoustics.Where(_who);
            // In Zenrilin mode the voice is heard from the listener's place, not the local body.
            var player = Zenrilin.ZenrilinMode.Active ? null : Net.Roster.Local?.Body;
            var there = player != null ? Acoustics.Where(player) : Acoustics.Where(Ear());
            Heard(Acoustics.Hear(from, there, Net.Voice.VoiceWire.RangeOf(_effort)), from.at, there.at);
        }

        /// <summary>Shapes what's heard for the way the speaker faces and for anything covering their mouth.</summary>
        void Heard(Acoustics.Heard heard, Vector2 mouth, Vector2 ear)
        {
            var off = (heard.from - mouth).sqrMagnitude > 0.01f ? heard.from - mouth : ear - mouth; // the way the voice leaves the mouth: toward where it's heard from, else straight at the ear
            var distance = off.magnitude;

            // Facing eases halfway on each re-ask, that is every 0.1 s.
            _face = Vector2.Lerp(_face, _who.FacingVector, 0.5f).normalized;
            if (distance > 0.01f)
            {
                // Facing straight away from 3 or more off, gain is ×0.6 and the cutoff is 3800 Hz.
                // Within 0.5 the aim is halved, giving ×0.8 and about 15.6 kHz.
                var aim = (1f - Vector2.Dot(_face, off / distance)) * 0.5f; // how far they're facing away, 0 to 1
                aim *= Mathf.Lerp(0.5f, 1f, Mathf.InverseLerp(0.5f, 3f, distance));
                heard.gain *= Mathf.Lerp(1f, 0.6f, aim);
                heard.cutoff = Mathf.Min(heard.cutoff, Mathf.Lerp(22000f, 3800f, Mathf.Pow(aim, Rest)));
            }

            // A closed visor muffles the voice.
            var cover = MouthCover(_who);
            if (cover > 0f)
            {
                // A closed visor with no armour piece counts as 0.9: gain ×0.64 and the cutoff is
                // about 3640 Hz.
                heard.gain *= Mathf.Lerp(1f, 0.6f, cover);
                heard.cutoff = Mathf.Min(heard.cutoff, Mathf.Lerp(22000f, 1600f, cover));
            }

            _want = heard;
            // This gain is applied on the audio thread because the source volume is clamped to 1.
            // A shout at 1.35 would be lost to that clamp.
            _boost = EffortGain(_effort) * _level * Net.Voice.VoiceNet.Volume;
        }

        static float Tanh(float x) => (float)Math.Tanh(x);

        // Whispers are quieter, shouts louder.
        static float EffortGain(Net.Voice.Effort e) => e switch { Net.Voice.Effort.Whisper => 0.5f, Net.Voice.Effort.Shout => 1.35f, _ => 1f };

        // How much of the mouth the most covering closed visor they wear hides.
        static float MouthCover(Player.Character who)
        {
            // The shared list is cleared and refilled, so this runs on the main thread only.
            who.GetComponentsInChildren(Visors);
            var cover = 0f;
            foreach (var v in Visors)
                if (v.isActiveAndEnabled && v.closed)
                { var a = v.GetComponent<Player.ArmorPiece>(); cover = Mathf.Max(cover, a != null ? Mathf.Clamp01(a.front) : 0.9f); }
            return cover;
        }

        Acoustics.Heard _want;
        Vector2 _from;
        float _gain, _cutoff, _wet;
        Acoustics.Echo _echo;
        bool _placed;

        void Settle(float k)
        {
            // The first call snaps. Easing from zero would glide in, and Log of a zero cutoff is
            // minus infinity.
            if (!_placed)
            {
                _placed = true;
                _from = _want.from; _gain = _want.gain; _cutoff = _want.cutoff; _wet = _want.wet; _echo = _want.echo;
            }
            else
            {
                _from = Vector2.Lerp(_from, _want.from, k);
                _gain = Mathf.Lerp(_gain, _want.gain, k);
                _cutoff = Mathf.Exp(Mathf.Lerp(Mathf.Log(_cutoff), Mathf.Log(_want.cutoff), k));
                _wet = Mathf.Lerp(_wet, _want.wet, k);
                _echo = Acoustics.Echo.Lerp(_echo, _want.echo, k * 0.5f);
            }

            var ear = Listener();
            var heardFrom = ear != null ? (Vector2)ear.position : _from;
            var offset = _from - heardFrom;
            transform.position = ear != null
                ? new Vector3(ear.position.x + offset.x, ear.position.y + offset.y, ear.position.z)
                : (Vector3)_from;

            // Wide when the voice is near, narrow when it's far off.
            _source.spread = Mathf.Lerp(150f, 20f, Mathf.InverseLerp(0.5f, 6f, offset.magnitude));

            // Reverb carry is capped; past unity it lifts the overall level and the dry path is pulled down to match.
            const float MaximumCarry = 1.6f;
            var carry = Mathf.Min(_wet, MaximumCarry);
            var energy = Mathf.Max(1f, carry);
            _source.volume = Mathf.Clamp01(_gain * energy);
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

        static float Millibels(float amplitude) => amplitude <= 0.0001f ? -10000f : Mathf.Clamp(2000f * Mathf.Log10(amplitude), -10000f, 0f);

        // The scene's listener, found once and cached; none when headless.
        static Transform Listener()
        {
            if (_listener == null && !Core.Headless.Active) _listener = FindAnyObjectByType<AudioListener>();
            return _listener != null ? _listener.transform : null;
        }

        static Vector2 Ear()
        {
            var l = Listener();
            return l != null ? (Vector2)l.position : Vector2.zero;
        }

        /// <summary>
        /// Statics outlive a play session when domain reload is off. The clip is also made again at
        /// the current output rate.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _flat = null; _listener = null; }
        static AudioListener _listener;
    }
}
