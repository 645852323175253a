// Stand-in for Unity's AudioClip: a sound's samples, held as a plain array; nothing is ever heard.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>Interleaved float samples, one frame per sample of each channel, at a frequency.</summary>
    public sealed class AudioClip : AudioResource
    {
        private float[] _data = Array.Empty<float>();
        private int _samples;
        private int _channels = 1;
        private int _frequency = 44100;
        private AudioDataLoadState _loadState = AudioDataLoadState.Loaded;

        private AudioClip()
        {
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                Debug.LogError("AudioClip.Create: length, channels and frequency must all be larger than 0.");
                return null;
            }
            var clip = new AudioClip
            {
                _samples = lengthSamples,
                _channels = channels,
                _frequency = frequency,
                _data = new float[(long)lengthSamples * channels],
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad
            };
            clip.name = name;
            return clip;
        }

        /// <summary>Seconds.</summary>
        public float length
        {
            get { return _frequency > 0 ? (float)((double)_samples / _frequency) : 0f; }
        }

        internal override double PlayLength
        {
            get { return _frequency > 0 ? (double)_samples / _frequency : 0.0; }
        }

        /// <summary>Sample frames (a frame holds one sample per channel).</summary>
        public int samples
        {
            get { return _samples; }
        }

        public int channels
        {
            get { return _channels; }
        }

        public int frequency
        {
            get { return _frequency; }
        }

        public AudioClipLoadType loadType { get; internal set; } = AudioClipLoadType.DecompressOnLoad;

        /// <summary>Whether the samples load with the clip; the asset loader says so for clips it reads.</summary>
        public bool preloadAudioData { get; internal set; } = true;

        /// <summary>Whether LoadAudioData would load in the background.</summary>
        public bool loadInBackground { get; internal set; }

        public AudioDataLoadState loadState
        {
            get { return _loadState; }
        }

        public bool LoadAudioData()
        {
            _loadState = AudioDataLoadState.Loaded;
            return true;
        }

        public bool UnloadAudioData()
        {
            _loadState = AudioDataLoadState.Unloaded;
            return true;
        }

        /// <summary>Copies samples out from frame <paramref name="offsetSamples"/>, wrapping round to the start.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _loadState != AudioDataLoadState.Loaded || _data.Length == 0)
            {
                return false;
            }
            int at = Wrap((long)offsetSamples * _channels);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = _data[at];
                at = at + 1 == _data.Length ? 0 : at + 1;
            }
            return true;
        }

        /// <summary>Writes samples in from frame <paramref name="offsetSamples"/>, wrapping round to the start.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0)
            {
                return false;
            }
            if (offsetSamples < 0 || offsetSamples >= _samples)
            {
                Debug.LogError("AudioClip.SetData: the offset is outside the clip.");
                return false;
            }
            int at = Wrap((long)offsetSamples * _channels);
            for (int i = 0; i < data.Length; i++)
            {
                _data[at] = data[i];
                at = at + 1 == _data.Length ? 0 : at + 1;
            }
            return true;
        }

        private int Wrap(long index)
        {
            long n = _data.Length;
            return (int)(((index % n) + n) % n);
        }
    }

    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3
    }

    public enum AudioClipLoadType
    {
        DecompressOnLoad = 0,
        Streaming = 2
    }
}
