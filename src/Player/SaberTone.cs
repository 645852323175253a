using Audio;
using Net.Combat;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A two-pole low-pass on the audio it sits on, dulling a saber's tone's high end.
    /// </summary>
    public class SaberTone : MonoBehaviour
    {
        /// <summary>The low-pass cutoff, in Hz.</summary>
        public volatile float cutoff = 22000f;

        private int _rate = 48000;
        private float[] _a = new float[8], _b = new float[8];

        private void Awake() => _rate = AudioSettings.outputSampleRate;

        private void OnAudioFilterRead(float[] data, int channels)
        {
            // Audio with more channels than the state arrays hold passes through unfiltered.
            if (channels > _a.Length) return;
            // The cutoff is held to 45% of the sample rate, below Nyquist. For example, 1000 Hz at
            // 48000 gives a ≈ 0.123.
            float a = 1f - Mathf.Exp(-2f * Mathf.PI * Mathf.Min(cutoff, _rate * 0.45f) / _rate);
            for (int i = 0; i < data.Length; i += channels)
            for (int ch = 0; ch < channels; ch++)
            {
                // Two one-pole stages in series.
                _a[ch] += a * (data[i + ch] - _a[ch]);
                _b[ch] += a * (_a[ch] - _b[ch]);
                data[i + ch] = _b[ch];
            }
        }
    }
}
