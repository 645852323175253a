// Stand-in for Unity's audio filters: components that hold their settings and filter nothing.
namespace UnityEngine
{
    public sealed class AudioLowPassFilter : Behaviour
    {
        private float _cutoffFrequency = 5000f;
        private float _lowpassResonanceQ = 1f;

        private AudioLowPassFilter()
        {
        }

        public float cutoffFrequency
        {
            get { return _cutoffFrequency; }
            set { _cutoffFrequency = Mathf.Clamp(value, 10f, 22000f); }
        }

        public float lowpassResonanceQ
        {
            get { return _lowpassResonanceQ; }
            set { _lowpassResonanceQ = Mathf.Clamp(value, 1f, 10f); }
        }
    }

    /// <summary>Room levels in millibels, times in seconds, as the game writes them.</summary>
    public sealed class AudioReverbFilter : Behaviour
    {
        private AudioReverbFilter()
        {
        }

        /// <summary>
        /// Setting a preset here changes none of the other reverb values, unlike Unity, where
        /// choosing a preset fills them in.
        /// </summary>
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;

        public float dryLevel { get; set; }

        public float room { get; set; }

        public float roomHF { get; set; }

        public float roomLF { get; set; }

        public float decayTime { get; set; } = 1f;

        public float decayHFRatio { get; set; } = 0.5f;

        public float reflectionsLevel { get; set; } = -10000f;

        public float reflectionsDelay { get; set; }

        public float reverbLevel { get; set; }

        public float reverbDelay { get; set; } = 0.04f;

        public float hfReference { get; set; } = 5000f;

        public float lfReference { get; set; } = 250f;

        public float diffusion { get; set; } = 100f;

        public float density { get; set; } = 100f;
    }

    /// <summary>
    /// Only some of Unity's presets are here; Unity also has others, such as PaddedCell (2) and
    /// Hangar (11).
    /// </summary>
    public enum AudioReverbPreset
    {
        Off = 0,
        Generic = 1,
        Room = 3,
        Cave = 9,
        Arena = 10,
        Forest = 16,
        City = 17,
        Mountains = 18,
        Quarry = 19,
        Plain = 20,
        Dizzy = 25,
        User = 27
    }
}
