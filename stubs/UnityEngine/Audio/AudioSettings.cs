// Stand-in for Unity's AudioSettings: the audio clock and the output format.
namespace UnityEngine
{
    public static class AudioSettings
    {
        /// <summary>The audio clock, in seconds: it runs with unscaled time, whatever the time scale or a pause.</summary>
        public static double dspTime
        {
            get { return Time.unscaledTimeAsDouble; }
        }

        public static int outputSampleRate { get; set; } = 48000;
    }
}
