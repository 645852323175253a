using UnityEngine;

namespace Player
{
    /// <summary>
    /// Waits out a delay, then fades a whole corpse out over a few seconds and is destroyed.
    ///
    /// The sprites' alphas are read when the fade starts, and each is faded from its own value.
    /// </summary>
    public class DespawnFade : MonoBehaviour
    {
        float _delay;
        float _duration;
        float _elapsed;
        SpriteRenderer[] _renderers;
        float[] _alphas;

        /// <summary>
        /// Put a body on its way out of the world. Asking for it again reuses the component and
        /// starts the delay over with the new values.
        /// </summary>
        public static void Schedule(GameObject target, float delay, float duration)
        {
            // A delay of zero or less schedules nothing, and leaves any fade already set up as it
            // was.
            if (target == null || delay <= 0f)
                return;

            if (!target.TryGetComponent(out DespawnFade fade))
                fade = target.AddComponent<DespawnFade>();

            fade._delay = delay;
            fade._duration = Mathf.Max(0f, duration);
            // Renderers and alphas already read are kept, so a fade that is started over runs from
            // the alphas first read.
            fade._elapsed = 0f;
        }

        /// <summary>Seconds until the fade starts. Zero once it has started.</summary>
        public float Left => Mathf.Max(0f, _delay - _elapsed);

        void Update()
        {
            _elapsed += Time.deltaTime;
            if (_elapsed < _delay)
                return;

            if (_renderers == null)
            {
                // Read once, inactive ones included. Renderers added after this point are not
                // faded.
                _renderers = GetComponentsInChildren<SpriteRenderer>(true);
                _alphas = new float[_renderers.Length];
                for (var i = 0; i < _renderers.Length; i++)
                    _alphas[i] = _renderers[i].color.a;
            }

            // A duration of 0 fades straight to gone in the same frame.
            var remaining = _duration > 0f
                ? 1f - Mathf.Clamp01((_elapsed - _delay) / _duration)
                : 0f;
            // With delay 5 and duration 2, at 6 s every sprite is at half its starting alpha.
            for (var i = 0; i < _renderers.Length; i++)
            {
                if (_renderers[i] == null) // one of its bits was destroyed; the rest still go
                    continue;

                var colour = _renderers[i].color;
                colour.a = _alphas[i] * remaining;
                _renderers[i].color = colour;
            }

            if (remaining <= 0f)
                Destroy(gameObject);
        }
    }
}
