// Stand-in for Unity's AudioSource: plays clips silently, keeping their time so a played sound really ends.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>
    /// Holds what the game sets and keeps each voice's place in time against the audio clock
    /// (<see cref="AudioSettings.dspTime"/>): a played clip is heard for its length divided by the
    /// pitch, then stops unless it loops. Pause, AudioListener.pause (unless ignored) and a delay
    /// hold the place still. The place moves on whenever it is asked for.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        /// <summary>Sources with a voice going, so a pause of the listener can bring them up to date first.</summary>
        private static readonly HashSet<AudioSource> _sounding = new HashSet<AudioSource>();

        private AudioResource _resource;
        private float _volume = 1f;
        private float _pitch = 1f;
        private float _spatialBlend;
        private int _priority = 128;
        private float _minDistance = 1f;
        private float _maxDistance = 500f;
        private float _dopplerLevel = 1f;
        private float _spread;
        private float _panStereo;
        private bool _ignoreListenerPause;
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        [NonSerialized] private bool _playing;
        [NonSerialized] private bool _paused;
        [NonSerialized] private double _delay;
        [NonSerialized] private double _position;
        [NonSerialized] private double _clockAt;
        [NonSerialized] private List<double> _oneShots;

        static AudioSource()
        {
            EngineHost.Resetting += () =>
            {
                lock (_sounding)
                {
                    _sounding.Clear();
                }
            };
        }

        private AudioSource()
        {
        }

        public AudioClip clip
        {
            get { return _resource as AudioClip; }
            set { _resource = value; }
        }

        public AudioResource resource
        {
            get { return _resource; }
            set { _resource = value; }
        }

        public float volume
        {
            get { return _volume; }
            set { _volume = Mathf.Clamp01(value); }
        }

        public float pitch
        {
            get { return _pitch; }
            set
            {
                Advance();
                _pitch = Mathf.Clamp(value, -3f, 3f);
            }
        }

        public bool loop { get; set; }

        public bool mute { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend
        {
            get { return _spatialBlend; }
            set { _spatialBlend = Mathf.Clamp01(value); }
        }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public int priority
        {
            get { return _priority; }
            set { _priority = Math.Clamp(value, 0, 256); }
        }

        public float minDistance
        {
            get { return _minDistance; }
            set { _minDistance = Math.Max(0f, value); }
        }

        public float maxDistance
        {
            get { return _maxDistance; }
            set { _maxDistance = Math.Max(_minDistance, value); }
        }

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public float dopplerLevel
        {
            get { return _dopplerLevel; }
            set { _dopplerLevel = Mathf.Clamp(value, 0f, 5f); }
        }

        public float spread
        {
            get { return _spread; }
            set { _spread = Mathf.Clamp(value, 0f, 360f); }
        }

        public float panStereo
        {
            get { return _panStereo; }
            set { _panStereo = Mathf.Clamp(value, -1f, 1f); }
        }

        public bool bypassReverbZones { get; set; }

        public bool ignoreListenerPause
        {
            get { return _ignoreListenerPause; }
            set
            {
                Advance();
                _ignoreListenerPause = value;
            }
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            // The curve is only stored and nothing here reads it, whereas in Unity it shapes the
            // rolloff or spread over distance.
            _curves[type] = curve;
        }

        // ---------------------------------------------------------------- playing

        /// <summary>A voice is going (a delayed one too), and the source is not paused.</summary>
        public bool isPlaying
        {
            get
            {
                Advance();
                return !_paused && (_playing || (_oneShots != null && _oneShots.Count > 0));
            }
        }

        /// <summary>Seconds into the clip.</summary>
        public float time
        {
            get
            {
                Advance();
                return (float)_position;
            }
            set
            {
                Advance();
                _position = Math.Clamp((double)value, 0.0, Math.Max(0.0, Length));
            }
        }

        /// <summary>Sample frames into the clip.</summary>
        public int timeSamples
        {
            get
            {
                AudioClip playing = clip;
                return playing is null ? 0 : (int)(time * (double)playing.frequency);
            }
            set
            {
                AudioClip playing = clip;
                if (playing is not null && playing.frequency > 0)
                {
                    time = (float)((double)value / playing.frequency);
                }
            }
        }

        public void Play()
        {
            Begin(0.0);
        }

        /// <summary>Plays after a delay given in samples of a 44.1 kHz clock.</summary>
        public void Play(ulong delay)
        {
            Begin(delay / 44100.0);
        }

        public void PlayDelayed(float delay)
        {
            Begin(Math.Max(0.0, delay));
        }

        /// <summary>Plays from the given time of the audio clock.</summary>
        public void PlayScheduled(double time)
        {
            Begin(Math.Max(0.0, time - AudioSettings.dspTime));
        }

        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip is null)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
                return;
            }
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            Advance();
            _oneShots ??= new List<double>();
            // The volumeScale argument is not used here, while in Unity it scales the one-shot's
            // volume.
            _oneShots.Add(clip.PlayLength);
            Sounding(true);
        }

        public void Stop()
        {
            _playing = false;
            _paused = false;
            _delay = 0.0;
            _position = 0.0;
            _oneShots?.Clear();
            Sounding(false);
        }

        public void Pause()
        {
            Advance();
            _paused = true;
        }

        public void UnPause()
        {
            Advance();
            _paused = false;
        }

        /// <summary>Makes a game object that plays the clip once at a place, then goes away.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
        {
            PlayClipAtPoint(clip, position, 1f);
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip is null)
            {
                return;
            }
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }

        // ---------------------------------------------------------------- the clock

        private double Length
        {
            get { return _resource is null ? 0.0 : _resource.PlayLength; }
        }

        private void Begin(double delay)
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            Advance();
            if (_resource is null)
            {
                return;
            }
            if (_playing || _paused)
            {
                _position = 0.0;
            }
            _playing = true;
            _paused = false;
            _delay = delay;
            Sounding(true);
            if (_delay <= 0.0 && Length <= 0.0)
            {
                // Nothing to hear: it is over as soon as it starts.
                _playing = false;
                _position = 0.0;
            }
        }

        private void Sounding(bool on)
        {
            _clockAt = AudioSettings.dspTime;
            lock (_sounding)
            {
                if (on)
                {
                    _sounding.Add(this);
                }
                else
                {
                    _sounding.Remove(this);
                }
            }
        }

        /// <summary>Moves each voice on by the audio time gone by since it was last asked.</summary>
        private void Advance()
        {
            double now = AudioSettings.dspTime;
            double gone = now - _clockAt;
            _clockAt = now;
            if (gone <= 0.0 || _paused || (AudioListener.pause && !_ignoreListenerPause))
            {
                return;
            }
            double rate = Math.Abs(_pitch);
            if (_playing)
            {
                double wait = Math.Min(gone, _delay);
                _delay -= wait;
                double heard = (gone - wait) * rate;
                double length = Length;
                _position += heard;
                if (_position >= length)
                {
                    if (loop && length > 0.0)
                    {
                        _position %= length;
                    }
                    else
                    {
                        _playing = false;
                        _position = 0.0;
                    }
                }
            }
            if (_oneShots != null)
            {
                for (int i = _oneShots.Count - 1; i >= 0; i--)
                {
                    _oneShots[i] -= gone * rate;
                    if (_oneShots[i] <= 0.0)
                    {
                        _oneShots.RemoveAt(i);
                    }
                }
            }
            if (!_playing && (_oneShots == null || _oneShots.Count == 0))
            {
                lock (_sounding)
                {
                    _sounding.Remove(this);
                }
            }
        }

        /// <summary>Brings every sounding source up to now, before the listener's pause changes.</summary>
        internal static void AdvanceAll()
        {
            AudioSource[] sounding;
            lock (_sounding)
            {
                sounding = new AudioSource[_sounding.Count];
                _sounding.CopyTo(sounding);
            }
            foreach (AudioSource source in sounding)
            {
                source.Advance();
            }
        }

        internal override void EngineEnable()
        {
            if (playOnAwake && _resource is not null)
            {
                Play();
            }
        }

        internal override void EngineDisable()
        {
            Stop();
        }

        internal override void EngineDestroyed()
        {
            Stop();
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    /// <summary>
    /// Only two of Unity's curve types are here; Unity also has SpatialBlend (1) and ReverbZoneMix
    /// (2).
    /// </summary>
    public enum AudioSourceCurveType
    {
        CustomRolloff = 0,
        Spread = 3
    }
}
