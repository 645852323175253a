using UnityEngine;

namespace Player
{
    /// A piece of the shield that has not fully let go, and hangs by
    /// what is left of its hinge. While it hangs it is no longer part of the
    /// shield, and may be knocked off by a hit. It falls when its time runs
    /// out or the shield is dropped, and vanishes when the shield is repaired.
    [DefaultExecutionOrder(240)]
    public class HangingPiece : MonoBehaviour
    {
        Shield _shield;
        SpriteRenderer _look;
        Sprite _front, _back;
        Vector2 _hinge, _middle;
        bool _rim;

        float _angle, _spin;
        Vector2 _lastAt, _lastVelocity;
        float _until;
        bool _handedOver;

        public int Id { get; private set; }
        public float Until => _until;
        public bool Hanging => !_handedOver;

        /// How long a piece may hang, depending on whether it is rim or body.
        public static float Lasts(bool rim, float roll)
            => rim ? Mathf.Lerp(20, 60, roll) : Mathf.Lerp(6, 20, roll);

        // The rim swings less far than a body piece before it stops.
        float Limit => _rim ? 40 : 165;

        /// <summary>
        /// Pose(0) places and skins the piece at once without running the swing, so the first pose
        /// never divides by a zero frame time.
        /// </summary>
        public static HangingPiece Make(Shield shield, Transform face,
            Sprite front, Sprite back, Vector2 hinge, Vector2 middle,
            bool rim, float until, int id)
        {
            var go = new GameObject("Hanging Piece");
            go.transform.SetParent(face, false);
            var piece = go.AddComponent<HangingPiece>();

            piece._shield = shield;
            piece._look = go.AddComponent<SpriteRenderer>();
            piece._look.sharedMaterial = shield.Look.sharedMaterial;
            piece._front = front;
            piece._back = back;
            piece._hinge = hinge;
            piece._middle = middle;
            piece._rim = rim;
            piece._until = until;
            piece.Id = id;

            piece.Pose(0);
            piece._lastAt = go.transform.position;

            return piece;
        }

        /// A hit nearby: sets the piece spinning, and may knock it loose.
        public void Jolt(float strength, Vector2 away, float spin, float off,
            bool quiet = false)
        {
            if (_handedOver)
                return;

            // Maps spin from 0..1 to -1..1: spin 0.75 with strength 0.5 adds 0.5 * 400 * 0.5 = 100
            // degrees per second.
            _spin += (spin * 2 - 1) * 400 * strength;

            // A lower roll knocks it off: a body piece hit at strength 1 falls when off < 0.5, a
            // rim piece when off < 0.35.
            if (off < (_rim ? 0.15f : 0.3f) + strength * 0.2f)
            {
                if (quiet)
                    Vanish();
                else
                    Fall(away);
            }
        }

        /// Gone, without falling: for when the shield is repaired.
        public void Vanish()
        {
            if (_handedOver)
                return;

            _handedOver = true;
            Kill(_front);
            Kill(_back);
            Destroy(gameObject);
        }

        void LateUpdate()
        {
            // Checked before Pose, which reads _shield without a null test.
            if (_shield == null || _shield.Dropped)
            {
                Fall(Vector2.zero);
                return;
            }

            if (Time.time > _until)
            {
                Fall(Vector2.zero);
                return;
            }

            Pose(Time.deltaTime);
        }

        void Pose(float dt)
        {
            bool back = _shield.ShowingBack;
            bool side = _shield.ShowingSide;
            Transform face = transform.parent;

            if (dt > 0)
            {
                // The shield's motion, as it is felt by what is left
                // hanging from it.
                Vector2 velocity = ((Vector2)transform.position - _lastAt) / dt;
                // Gravity minus the shield's own acceleration, so shaking the shield swings the
                // piece against its motion.
                Vector2 push = Vector2.down * 9.8f - (velocity - _lastVelocity) / dt * 0.15f;
                _lastAt = transform.position;
                _lastVelocity = velocity;

                Vector2 effect = face.InverseTransformDirection(push);
                if (back)
                    effect.x = -effect.x;

                Vector2 toMiddle = Rotate(_middle, _angle);
                // 2D cross product of the lever to the piece's middle and the felt push.
                float torque = toMiddle.x * effect.y - toMiddle.y * effect.x;

                _spin += torque * 2600 * dt;
                // Per second the spin keeps e^-3, about 5%, on a body piece and e^-7 on the rim.
                _spin *= Mathf.Exp(-(_rim ? 7 : 3) * dt);
                _angle += _spin * dt;

                if (Mathf.Abs(_angle) > Limit)
                {
                    _angle = Mathf.Sign(_angle) * Limit;
                    // Bounces off the limit, reversed and keeping 30% of its spin.
                    _spin *= -0.3f;
                }
            }

            // The hinge point, one pixel lower for the rim, mirrored when the
            // back shows and squeezed when seen side-on; the piece sits just
            // in front of the shield's own sprite.
            float sit = _rim ? 1f / _front.pixelsPerUnit : 0;
            Vector2 hinge = new(back ? -_hinge.x : _hinge.x, _hinge.y - sit);
            if (side)
                hinge.x *= 0.15f;

            transform.localPosition = new Vector3(hinge.x, hinge.y, -0.0005f);
            transform.localRotation = Quaternion.Euler(0, 0, back ? -_angle : _angle);
            transform.localScale = new Vector3(side ? 0.2f : 1, 1, 1);

            _look.sprite = back ? _back : _front;
            _look.flipX = back;
            _look.sortingLayerID = _shield.Look.sortingLayerID;
            _look.sortingOrder = _shield.Look.sortingOrder + 1;
        }

        static Vector2 Rotate(Vector2 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        /// Lets go, and falls as a loose shield piece.
        public void Fall(Vector2 away)
        {
            if (_handedOver)
                return;

            // Set before any destroying, so later Jolt, Vanish or Fall calls return early and
            // OnDestroy leaves the sprites alone.
            _handedOver = true;

            bool back = _shield != null && _shield.ShowingBack;
            Sprite sprite = back ? _back : _front;
            // Without a shield, lands half a unit below where it hangs.
            float ground = _shield != null
                ? _shield.GroundUnder : transform.position.y - 0.5f;

            ShieldPiece.Make(sprite, transform.position, _look, back, ground,
                away * Random.Range(0.4f, 1.2f) + Random.insideUnitCircle * 0.4f,
                Random.Range(0.2f, 0.6f));

            // The shown sprite now belongs to the loose ShieldPiece; only the unused side is
            // destroyed here.
            Kill(back ? _front : _back);
            Destroy(gameObject);
        }

        static void Kill(Sprite sprite)
        {
            if (sprite == null)
                return;

            // Each sprite's texture is destroyed with it, so no two pieces may share a sprite or
            // texture.
            Destroy(sprite.texture);
            Destroy(sprite);
        }

        void OnDestroy()
        {
            // Fall and Vanish already dealt with the sprites; otherwise this piece still owns both
            // and frees them.
            if (_handedOver)
                return;

            Kill(_front);
            Kill(_back);
        }
    }
}
