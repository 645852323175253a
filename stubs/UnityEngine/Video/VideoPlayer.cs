// Stand-in for Unity's VideoPlayer: plays a clip's time through without showing anything, and raises its events as the time runs.
using System;
using System.Collections.Generic;

namespace UnityEngine.Video
{
    /// <summary>
    /// Playing moves the time on each frame by unscaled time times the playback speed. Prepare
    /// finishes on the next frame (prepareCompleted), Play starts then (started), and when the
    /// time reaches the clip's length loopPointReached is raised and the player either goes round
    /// again (isLooping) or stops at the end. A url names a video that is not read: it plays with
    /// no length and so never ends.
    /// </summary>
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        private static readonly List<VideoPlayer> _live = new List<VideoPlayer>();

        private VideoClip _clip;
        private string _url = string.Empty;
        /// <summary>
        /// Never changed, as this stub has no playbackSpeed property, so time always runs at
        /// exactly the unscaled frame time, unlike Unity, where playbackSpeed can be set.
        /// </summary>
        private float _playbackSpeed = 1f;

        [NonSerialized] private bool _preparing;
        [NonSerialized] private bool _prepared;
        [NonSerialized] private bool _playing;
        [NonSerialized] private bool _paused;
        [NonSerialized] private bool _startWhenPrepared;
        [NonSerialized] private double _time;

        static VideoPlayer()
        {
            EngineHost.InputUpdate += TickAll;
            EngineHost.Resetting += () =>
            {
                lock (_live)
                {
                    _live.Clear();
                }
            };
        }

        private VideoPlayer()
        {
        }

        public event EventHandler prepareCompleted;

        public event EventHandler started;

        public event EventHandler loopPointReached;

        public event ErrorEventHandler errorReceived;

        public VideoSource source { get; set; } = VideoSource.VideoClip;

        public VideoClip clip
        {
            get { return _clip; }
            set
            {
                if (ReferenceEquals(_clip, value))
                {
                    return;
                }
                _clip = value;
                source = VideoSource.VideoClip;
                Unprepare();
            }
        }

        public string url
        {
            get { return _url; }
            set
            {
                _url = value ?? string.Empty;
                source = VideoSource.Url;
                Unprepare();
            }
        }

        /// <summary>
        /// Only stored: this stub draws nothing, while Unity renders frames to the camera or
        /// targetTexture that this mode picks.
        /// </summary>
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.CameraFarPlane;

        public RenderTexture targetTexture { get; set; }

        public Camera targetCamera { get; set; }

        /// <summary>
        /// Only stored: no sound is played here, unlike Unity, which sends the video's audio out
        /// this way.
        /// </summary>
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.AudioSource;

        public bool playOnAwake { get; set; } = true;

        public bool isLooping { get; set; }

        public bool isPlaying
        {
            get { return _playing && !_paused; }
        }

        public bool isPaused
        {
            get { return _paused; }
        }

        /// <summary>Seconds of the clip; 0 for a url.</summary>
        public double length
        {
            get { return source == VideoSource.VideoClip && _clip is not null ? _clip.length : 0.0; }
        }

        public ulong frameCount
        {
            get { return source == VideoSource.VideoClip && _clip is not null ? _clip.frameCount : 0UL; }
        }

        public float frameRate
        {
            get { return source == VideoSource.VideoClip && _clip is not null ? (float)_clip.frameRate : 0f; }
        }

        public uint width
        {
            // A url leaves width and height at 0 even once prepared, unlike Unity, which reports
            // the url video's size after preparation.
            get { return _prepared && _clip is not null ? _clip.width : 0U; }
        }

        public uint height
        {
            get { return _prepared && _clip is not null ? _clip.height : 0U; }
        }

        public double time
        {
            get { return _time; }
            set
            {
                _time = Math.Clamp(value, 0.0, length > 0.0 ? length : double.MaxValue);
            }
        }

        /// <summary>The frame shown: -1 until the video is ready.</summary>
        public long frame
        {
            get { return _prepared ? (long)Math.Floor(_time * frameRate) : -1L; }
            set
            {
                double rate = frameRate;
                time = rate > 0.0 ? value / rate : 0.0;
            }
        }

        public void Prepare()
        {
            if (_prepared || _preparing)
            {
                return;
            }
            if (!HasSource())
            {
                errorReceived?.Invoke(this, "VideoPlayer has nothing to play: no clip and no url.");
                return;
            }
            _preparing = true;
            Track(true);
        }

        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Cannot Play a disabled VideoPlayer.");
                return;
            }
            if (_playing)
            {
                _paused = false;
                return;
            }
            if (_prepared)
            {
                Begin();
                return;
            }
            _startWhenPrepared = true;
            Prepare();
        }

        public void Pause()
        {
            if (!_prepared && !_preparing)
            {
                Prepare();
            }
            if (_playing)
            {
                _paused = true;
            }
            _startWhenPrepared = false;
        }

        /// <summary>Stops, goes back to the start and lets the prepared video go.</summary>
        public void Stop()
        {
            _playing = false;
            _paused = false;
            _startWhenPrepared = false;
            _time = 0.0;
            Unprepare();
        }

        // ---------------------------------------------------------------- the frame's tick

        private bool HasSource()
        {
            return source == VideoSource.VideoClip ? _clip is not null : !string.IsNullOrEmpty(_url);
        }

        private void Unprepare()
        {
            _prepared = false;
            _preparing = false;
            if (_playing)
            {
                // A new source starts over from its beginning.
                _playing = false;
                _startWhenPrepared = true;
                _time = 0.0;
                Prepare();
            }
        }

        private void Begin()
        {
            _playing = true;
            _paused = false;
            Track(true);
            started?.Invoke(this);
        }

        private void Track(bool on)
        {
            lock (_live)
            {
                if (on && !_live.Contains(this))
                {
                    _live.Add(this);
                }
                else if (!on)
                {
                    _live.Remove(this);
                }
            }
        }

        private static void TickAll()
        {
            VideoPlayer[] players;
            lock (_live)
            {
                players = _live.ToArray();
            }
            foreach (VideoPlayer player in players)
            {
                try
                {
                    player.Tick(Time.unscaledDeltaTime);
                }
                catch (Exception e)
                {
                    Debug.LogException(e, player);
                }
            }
        }

        private void Tick(float delta)
        {
            if (_destroyed || !isActiveAndEnabled)
            {
                Track(false);
                return;
            }
            if (_preparing)
            {
                _preparing = false;
                _prepared = true;
                prepareCompleted?.Invoke(this);
                if (_startWhenPrepared)
                {
                    _startWhenPrepared = false;
                    Begin();
                }
                return;
            }
            if (!_playing)
            {
                Track(false);
                return;
            }
            if (_paused)
            {
                return;
            }
            _time += delta * (double)_playbackSpeed;
            double end = length;
            if (end > 0.0 && _time >= end)
            {
                loopPointReached?.Invoke(this);
                if (isLooping)
                {
                    _time %= end;
                }
                else
                {
                    _time = end;
                    _playing = false;
                    Track(false);
                }
            }
        }

        internal override void EngineEnable()
        {
            if (playOnAwake && HasSource())
            {
                Play();
            }
        }

        internal override void EngineDisable()
        {
            Stop();
            Track(false);
        }

        internal override void EngineDestroyed()
        {
            Track(false);
        }
    }

    /// <summary>
    /// Holds only two of Unity's render modes; CameraNearPlane, MaterialOverride and APIOnly are
    /// absent.
    /// </summary>
    public enum VideoRenderMode
    {
        CameraFarPlane = 0,
        RenderTexture = 2
    }

    public enum VideoAudioOutputMode
    {
        None = 0,
        AudioSource = 1,
        Direct = 2
    }

    public enum VideoSource
    {
        VideoClip = 0,
        Url = 1
    }
}
