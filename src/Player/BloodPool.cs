using UnityEngine;

namespace Player
{
    /// <summary>
    /// Blood pooling on the ground under a body that bled out: after a moment it starts, and
    /// spreads out from under the torso until its texels are spent, on the ground's blood canvas.
    /// </summary>
    public class BloodPool : MonoBehaviour
    {
        /// <summary>Texels a second the pool spreads by.</summary>
        const float Rate = 40f;

        Transform _under;
        float _left;
        float _spent;
        float _startAt;
        Vector2 _centre;
        bool _started;

        /// <summary>
        /// A pool of this many ground texels under the torso, starting after this many seconds.
        /// </summary>
        public static void Under(Transform torso, float texels, float after)
        {
            if (torso == null || texels <= 0f || Blood.Amount <= 0f) return;
            var pool = new GameObject("Blood Pool").AddComponent<BloodPool>();
            pool._under = torso;
            pool._left = texels * Blood.Amount;
            pool._startAt = Time.time + after;
        }

        void Update()
        {
            if (Time.time < _startAt) return;
            if (!_started)
            {
                // The spot is taken once the body has settled, and kept even if it is moved.
                if (_under == null) { Destroy(gameObject); return; }
                _centre = _under.TryGetComponent(out Hurtbox part) ? new Vector2(_under.position.x, part.GroundY) : (Vector2)_under.position;
                _started = true;
            }

            var canvas = BloodCanvas.OnGround(_centre);
            if (canvas == null || _left <= 0f) { Destroy(gameObject); return; }
            float now = Mathf.Min(_left, Rate * Time.deltaTime);
            _left -= now;
            _spent += now;
            // The pool's radius is that of a disc of the texels spent, flattened for the ground.
            float radius = Mathf.Sqrt(_spent / Mathf.PI) * BloodCanvas.GroundPixel;
            for (float done = 0f; done < now; done += 5f)
            {
                Vector2 at = _centre + Vector2.Scale(Random.insideUnitCircle * radius, new Vector2(1f, 0.5f));
                canvas.Blot(at, 1, Blood.Deep);
            }
        }
    }
}
