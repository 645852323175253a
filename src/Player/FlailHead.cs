using UnityEngine;

namespace Player
{
    /// <summary>
    /// The head of a flail: the art of the head marked on the weapon, hung from the tip of
    /// the haft as its own picture, and the only part that hurts.
    ///
    /// It trails out and falls in behind the shaft - a Verlet chain pulled along and pinned
    /// at the head's length from where it hinges - so it whips as the stick is swung and
    /// carries on a beat when the swing stops. The faster it moves, the harder it hits.
    /// Nothing here is animated - the drawn shape is the head itself, and the weapon's tip
    /// is the head's end, so the haft and the blade always meet where the head pulls them.
    /// </summary>
    [DefaultExecutionOrder(120)] // after the haft has posed, before the world draws
    public class FlailHead : MonoBehaviour
    {
        const float Fold = 160f; // the head rests just short of folding under the haft, this way
        const float Pull = 26f; // how fast the end comes round on where it wants to be
        const float Drag = .985f; // how much of the last step's motion it keeps on
        const float Steps = 4f; // simulated step by step inside a frame, so it stays true at any rate
        const float FullSpeed = 14f; // what counts as a full swing, for the hit
        const float Least = .35f, Most = 1.2f; // the hit, barely moving and at a full swing
        MeleeWeapon _weapon;
        SpriteRenderer _look; // the head's picture
        SpriteRenderer _haft; // the haft's own renderer, whose size and readiness the picture follows
        WeaponDamage _damage;
        Collider2D _hitbox; // the head's collider, moved out to the head's own place
        Vector2 _end, _last, _hinge; // the head's own position, where it was a step ago, and the hinge last frame
        bool _started;
        float _speed; // how fast the head is moving
        public float Speed => _speed;

        void Awake()
        {
            _weapon = GetComponent<MeleeWeapon>();
            _haft = _weapon.weaponSprite;
            _damage = GetComponentInChildren<WeaponDamage>(true);
            _hitbox = _damage != null ? _damage.GetComponent<Collider2D>() : null;
            // Its own child of the weapon, so everything downstream that is found on that
            // object lands on the haft - which is where it already was, and needs to stay.
            var look = new GameObject("Striker");
            look.transform.SetParent(transform, false);
            _look = look.AddComponent<SpriteRenderer>();
            _look.sprite = _weapon.flailHead;
            if (_haft != null) // same material and layer as the haft
            {
                _look.sharedMaterial = _haft.sharedMaterial;
                _look.sortingLayerID = _haft.sortingLayerID;
            }
        }

        void OnDisable()
        {
            // Cleared so the weapon stops taking its tip from a head that no longer moves, and
            // unstarted so the head snaps to rest when enabled again.
            if (_weapon != null) _weapon.TipOverride = null;
            _started = false;
        }

        // The hinge's place, and the way along the shaft from it to the head - the way the
        // sprite says the weapon points, under whatever the pose has turned it to.
        Vector2 Hinge(out Vector2 along)
        {
            var part = _haft != null ? _haft.transform : transform;
            float a = _weapon.spriteBladeAngle * Mathf.Deg2Rad;
            along = ((Vector2)transform.TransformVector(new Vector2(Mathf.Cos(a), Mathf.Sin(a)))).normalized;
            if (along.sqrMagnitude < .0001f) along = Vector2.up;
            if (_haft == null || _haft.sprite == null)
                return (Vector2)transform.position + along * .5f; // nothing to size it by - half a metre out
            var b = _haft.sprite.bounds;
            return (Vector2)part.TransformPoint(new Vector3(0, b.max.y, 0)); // the top of the haft, where the head hangs from
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            var hinge = Hinge(out var along);
            var shape = _look.sprite;
            // The head's length in world units is the sprite's height over its pixels per unit,
            // times the haft's vertical scale, kept positive when the haft is flipped.
            float length = shape.rect.height / shape.pixelsPerUnit
                * Mathf.Abs(_haft != null ? _haft.transform.lossyScale.y : transform.lossyScale.y);

            // Where it wants to be: hanging off the tip, swung out to its own side.
            var want = hinge + (Vector2)(Quaternion.Euler(0, 0, Fold * (_weapon.Side >= 0 ? 1 : -1))
                * along) * length;
            bool swung = _weapon.player != null && _weapon.IsDrawn;
            // Reset, not stepped, while sheathed or while time stands still. A zero dt would also
            // make h zero, and the speed below would divide by it.
            if (!_started || !swung || dt <= 0)
            {
                _end = _last = want; // neither moving yet, or put back whole
                _hinge = hinge;
                _started = true;
                _speed = 0;
            }
            else
            {
                float h = dt / Steps;
                for (int s = 1; s <= Steps; s++)
                {
                    // The hinge is walked from last frame's place to this one across the steps, so
                    // a fast swing drags the head along the way instead of all at the first step.
                    var pin = Vector2.Lerp(_hinge, hinge, s / Steps);
                    var target = pin + (want - hinge); // moves as one with the shaft, at each step
                    // Verlet: the last step's motion kept by Drag, plus a spring toward the
                    // target. At 60 frames a second h is about .0042, so Pull*h*h is near .00045
                    // and the spring barely tugs. The length held below does most of the
                    // following.
                    var next = _end + (_end - _last) * Drag + (target - _end) * (Pull * h * h);
                    var off = next - pin; // and stays a head's length from the place it hangs off now
                    // With the end sitting on the pin there is no way out, so it goes back along
                    // the shaft.
                    next = pin + (off.sqrMagnitude > 1e-6f ? off.normalized : -along) * length;
                    _last = _end;
                    _end = next;
                }
                // The last step's distance over its time, in units a second: .05 in h = .0042 is
                // about 12, close to a full swing.
                _speed = Vector2.Distance(_end, _last) / h;
                _hinge = hinge;
            }

            var dir = _end - hinge;
            if (dir.sqrMagnitude < 1e-6f) dir = along; // not yet settled - don't point it at nothing
            dir = dir.normalized;
            float drawn = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

            // The picture: at its place, turned the way it is swung, sized to the shaft, over it.
            var look = _look.transform;
            var local = (Vector2)transform.InverseTransformVector(dir);
            look.position = new Vector3(hinge.x, hinge.y, transform.position.z);
            // Adding 90 lays the picture's own downward axis along dir, so it hangs from the hinge
            // out toward the end.
            look.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(local.y, local.x) * Mathf.Rad2Deg + 90);
            var scale = transform.lossyScale;
            var haftScale = _haft != null ? _haft.transform.lossyScale : scale;
            // The haft's world scale over the weapon's gives the local scale that draws the head
            // at the haft's size, with a zero scale kept off the divisor.
            look.localScale = new Vector3(Mathf.Abs(haftScale.x / Mathf.Max(1e-4f, Mathf.Abs(scale.x))),
                Mathf.Abs(haftScale.y / Mathf.Max(1e-4f, Mathf.Abs(scale.y))), 1);
            if (_haft != null)
            {
                _look.enabled = _haft.enabled && !_haft.forceRenderingOff; // hidden when the haft is
                _look.sortingLayerID = _haft.sortingLayerID;
                _look.sortingOrder = _haft.sortingOrder;
                _look.color = _haft.color;
            }

            if (!swung) { _weapon.TipOverride = null; return; }
            // The blade follows the head, so the strike lands along the head's own direction.
            if (_hitbox != null)
            {
                var box = _hitbox.transform;
                // Less spriteBladeAngle, so the hitbox's blade direction, not its x axis, lies
                // along dir.
                var rot = Quaternion.Euler(0, 0, drawn - _weapon.spriteBladeAngle);
                var point = hinge + dir * (length * .6f); // the centre of the head, a little along
                var off = Vector3.Scale(_hitbox.offset, box.lossyScale);
                // The offset is taken back off so the collider's centre, not its transform, lands
                // on the point.
                box.SetPositionAndRotation(new Vector3(point.x - (rot * off).x, point.y - (rot * off).y,
                    box.position.z), rot);
            }

            // and the weapon's tip is the head's end, for the blocks that met there to count against.
            _weapon.TipOverride = _end;
            // At speed 7 that is half a full swing, Lerp(.35, 1.2, .5) = .775. At 14 or faster it
            // hits at 1.2.
            if (_damage != null) _damage.ScaleBySpeed(Mathf.Lerp(Least, Most, Mathf.Clamp01(_speed / FullSpeed)));
        }
    }
}
