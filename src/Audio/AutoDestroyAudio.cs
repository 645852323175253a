using UnityEngine;

namespace Audio
{
    public class AutoDestroyAudio : MonoBehaviour
    {
        private AudioSource _source;
        private bool _started;
        private float _waited;
        private float _giveUpAfter;

        internal AudioSource Source => _source;

        // Whether this object belongs to the pool. One that does is returned to it rather
        // than destroyed.
        internal bool Pooled;

        /// <summary>How many sounds are playing right now.</summary>
        internal static int Playing { get; private set; }

        /// <summary>
        /// Counts enabled components, including ones whose sound has not started yet.
        /// </summary>
        private void OnEnable() => Playing++;

        private void OnDisable() => Playing--;

        /// <summary>
        /// Reset at startup, so a count from an earlier play session in the editor does not carry
        /// over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Playing = 0;

        private void Awake()
        {
            _source = GetComponent<AudioSource>();
            Restart();
        }

        /// <summary>Ready to play again - used by the pool, not just when the object first awakes.</summary>
        internal void Restart()
        {
            _started = false;
            _waited = 0f;
            _fadeIn = 0f;
            _fadeOut = 0f;

            // How long to wait for it to start before giving up - its length, or a
            // second without one, plus a second more.
            float length = AudioManager.GetPlaybackLength(_source);
            // A 3 s clip gives up after 4 s, and one with no length after 2 s.
            _giveUpAfter = (length > 0f ? length : 1f) + 1f;
        }

        /// <summary>
        /// Fades in over this many seconds from silence, rather than starting at once - so a
        /// sound coming on, like the rain, does not land with a start.
        /// </summary>
        internal void FadeIn(float seconds)
        {
            if (_source == null || seconds <= 0f)
                return;

            // Fades up to the volume set before the call. Zero or negative seconds leave it at
            // that volume.
            _full = _source.volume;
            _fadeIn = seconds;
            _fadedFor = 0f;
            _source.volume = 0f;
        }

        private float _fadeIn;
        private float _fadedFor;
        private float _full;
        private float _fadeOut;

        /// <summary>
        /// Fades out over this many seconds and then ends, rather than being cut off - any
        /// fade in still running is dropped.
        /// </summary>
        internal void FadeOut(float seconds)
        {
            if (_source == null)
                return;

            _fadeIn = 0f;
            _full = _source.volume;
            // At least 0.001 s, so a zero-second fade still ends on the next Update and never
            // divides by zero.
            _fadeOut = Mathf.Max(0.001f, seconds);
            _fadedFor = 0f;
        }

        private void Update()
        {
            // A lost source ends the object, even a pooled one.
            if (_source == null)
            {
                Destroy(gameObject);
                return;
            }

            if (_fadeOut > 0f)
            {
                _fadedFor += Time.deltaTime;
                float through = Mathf.Clamp01(_fadedFor / _fadeOut);
                // Cosine out and sine in make an equal-power curve, at halfway 0.707 of full.
                _source.volume = _full * Mathf.Cos(through * Mathf.PI * 0.5f);

                if (through >= 1f)
                {
                    _fadeOut = 0f;
                    _source.Stop();
                    Finish();
                    return;
                }
            }

            if (_fadeIn > 0f)
            {
                _fadedFor += Time.deltaTime;
                float through = Mathf.Clamp01(_fadedFor / _fadeIn);
                _source.volume = _full * Mathf.Sin(through * Mathf.PI * 0.5f);

                if (through >= 1f)
                    _fadeIn = 0f;
            }

            if (_source.isPlaying)
            {
                _started = true;
                return;
            }

            // Once it has played and stopped, it is done; until it starts, wait a
            // while before giving up on it.
            if (_started)
            {
                Finish();
                return;
            }

            // Unscaled time, so with the game paused it still gives up. The fades above use scaled
            // time and freeze.
            _waited += Time.unscaledDeltaTime;

            if (_waited > _giveUpAfter)
                Finish();
        }

        private void Finish()
        {
            if (Pooled)
                AudioManager.Return(this);
            else
                Destroy(gameObject);
        }
    }
}
