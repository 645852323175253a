using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Gives a fresh corpse a few seconds of twitching limbs and a few shallow breaths before it settles.
    /// Purely cosmetic and local to every machine; nothing here is sent.
    /// </summary>
    public class CorpseTwitch : MonoBehaviour
    {
        private readonly List<Rigidbody2D> _limbs = new();
        private Rigidbody2D _torso;
        private float _started;
        private float _lasts;
        private float _nextTwitch;
        private int _breaths;
        private float _nextBreath;
        private float _breathStart = -1f;
        private float _breathDepth;
        private Vector3 _restScale;

        /// <summary>Starts twitching the given limbs and breathing through the torso for a few seconds.</summary>
        public static void Begin(Rigidbody2D torso, IEnumerable<Rigidbody2D> limbs)
        {
            if (torso == null)
            {
                return;
            }

            // Each call adds another component. Limbs must not be null, or AddRange throws.
            var twitch = torso.gameObject.AddComponent<CorpseTwitch>();
            twitch._torso = torso;
            twitch._limbs.AddRange(limbs);
            twitch._started = Time.time;
            // Twitching lasts 3.5 to 7 s; the breaths are counted apart and may outlast it.
            twitch._lasts = Random.Range(3.5f, 7f);
            twitch._nextTwitch = Time.time + Random.Range(0.15f, 0.5f);
            // The integer range excludes its top, so 1 to 3 breaths.
            twitch._breaths = Random.Range(1, 4);
            twitch._nextBreath = Time.time + Random.Range(0.6f, 1.4f);
            // Breathing stretches the torso, so its scale is kept to be put back afterwards.
            twitch._restScale = torso.transform.localScale;
        }

        private void Update()
        {
            // Runs from 1 at the start down to 0 at the end: with 5 s to last, 2 s in gives 0.6.
            var life = 1f - Mathf.Clamp01((Time.time - _started) / _lasts);
            Twitch(life);
            Breathe();

            // When both are done and no breath is under way.
            if (life <= 0f && _breaths <= 0 && _breathStart < 0f)
            {
                // Only this component goes, and its OnDestroy puts the torso's scale back.
                Destroy(this);
            }
        }

        private void Twitch(float life)
        {
            if (life <= 0f || Time.time < _nextTwitch)
            {
                return;
            }

            // More often while more is left, so they thin out rather than stopping all at once.
            _nextTwitch = Time.time + Mathf.Lerp(1.4f, 0.25f, life) * Random.Range(0.6f, 1.4f);

            var limb = Pick();
            if (limb == null)
            {
                return;
            }

            // A spin of 150 to 420 degrees a second, weaker as life runs out. The gap before the
            // next twitch goes from 0.25 s at full life to 1.4 s at the end, each stretched by 0.6
            // to 1.4.
            var knock = Random.Range(150f, 420f) * life;
            limb.angularVelocity += Random.value < 0.5f ? knock : -knock;

            // The impulse is scaled by mass, so every limb gets the same change in speed, at most
            // 1.2 × life units a second.
            if (Random.value < 0.25f * life)
            {
                // Now and then a push as well, since a limb that only rotates in place looks turned by hand.
                limb.AddForce(Random.insideUnitCircle * (limb.mass * 1.2f * life), ForceMode2D.Impulse);
            }

            // The chest moves as well now and then, or a whole body turning without it is just two halves on a
            // shared axis.
            if (_torso != null && _torso.simulated && Random.value < 0.15f * life)
            {
                _torso.angularVelocity += Random.Range(-60f, 60f) * life;
            }
        }

        private Rigidbody2D Pick()
        {
            // At most four picks per call, so a list of lost limbs is pruned over a few twitches
            // rather than in one pass.
            for (var attempt = 0; attempt < 4 && _limbs.Count > 0; attempt++)
            {
                var index = Random.Range(0, _limbs.Count);
                var limb = _limbs[index];

                // Something that has been taken off the body (a limb lost to the blow that ended it, or one swept
                // up with the rest) is no longer ours to move.
                if (limb == null || !limb.simulated)
                {
                    _limbs.RemoveAt(index);
                    continue;
                }

                return limb;
            }

            return null;
        }

        /// <summary>
        /// Chest and shoulders rising and falling a few times. It does not fade with the twitching; each breath is
        /// shallower than the one before.
        /// </summary>
        private void Breathe()
        {
            if (_torso == null)
            {
                return;
            }

            if (_breathStart < 0f)
            {
                if (_breaths <= 0 || Time.time < _nextBreath)
                {
                    return;
                }

                _breathStart = Time.time;
                // Depth comes from the breaths still left: with three, 0.09, then 0.07, then 0.05.
                _breathDepth = 0.03f + 0.02f * _breaths;
                _breaths--;
            }

            // Each breath takes 0.9 s: in over the first 0.27 s, out over the remaining 0.63 s.
            var t = (Time.time - _breathStart) / 0.9f;
            if (t >= 1f)
            {
                // Set back exactly, so no stretch is left between breaths.
                _torso.transform.localScale = _restScale;
                _breathStart = -1f;
                _nextBreath = Time.time + Random.Range(1.2f, 2.4f);
                return;
            }

            // A quick breath in, a slower breath out.
            var curve = t < 0.3f
                ? Mathf.SmoothStep(0f, 1f, t / 0.3f)
                : Mathf.SmoothStep(1f, 0f, (t - 0.3f) / 0.7f);

            // Width swells by 40% of the depth: at 0.09 the torso peaks at 1.09 tall and 1.036
            // wide.
            var height = 1f + _breathDepth * curve;
            _torso.transform.localScale = new Vector3(
                _restScale.x * (1f + _breathDepth * 0.4f * curve),
                _restScale.y * height,
                _restScale.z);
        }

        private void OnDestroy()
        {
            // Back to how it was whether it got to the end or was put away early.
            if (_torso != null)
            {
                _torso.transform.localScale = _restScale;
            }
        }
    }
}
