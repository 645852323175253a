using UnityEngine;

namespace Player
{
    /// <summary>
    /// Scales the drawn body to the character's drawn width and breathing squash, and scales the
    /// held weapon ("WeaponHolder") back so it keeps the size it was drawn at whatever the body's
    /// scale is. Leaves the body's own scale alone while a pose owns it.
    /// </summary>
    [DefaultExecutionOrder(217)]
    public class DrawnTurn : MonoBehaviour
    {
        Player.Character _character;
        Transform _held;
        BodyLanguage _language;
        bool _looked;
        float _rest = 1f, _heldRest = 1f;

        // Heights at rest of the body and of the held thing, read once in Awake.
        float _restY = 1f, _heldRestY = 1f;

        void Awake()
        {
            _character = GetComponentInParent<Player.Character>();
            _held = transform.Find("WeaponHolder");
            // Kept without its sign; the facing comes from the current scale's sign each frame.
            _rest = Mathf.Abs(transform.localScale.x);
            _restY = transform.localScale.y;
            if (_held != null)
            {
                _heldRest = Mathf.Abs(_held.localScale.x);
                _heldRestY = _held.localScale.y;
            }
        }

        // A new parent may belong to another character: look it and its pose up again.
        void OnTransformParentChanged()
        {
            _character = GetComponentInParent<Player.Character>();
            _language = null;
            _looked = false;
        }

        /// <summary>Sets the body back to its rest width once and stops updating it.</summary>
        public void Straighten()
        {
            // With no character the body counts as undrawn and unposed, so this sets width and
            // squash to 1 even under a pose.
            _character = null;
            LateUpdate();
            enabled = false;
        }

        void LateUpdate()
        {
            var drawn = _character != null && _character.enabled;
            var bodyWidth = drawn
                ? _character.DrawnWidth
                : 1f;
            // Published whether or not a pose owns the scale.
            Width = bodyWidth;

            // A body a pose owns keeps the scale the pose gave it.
            if (Posed() is false)
            {
                // The squash is rounded so small changes don't rewrite the scale every frame.
                var squash = drawn &&
                             _character.Incline != null
                    ? Mathf.Round(_character.Incline.Squash * 500f) / 500f
                    : 1f;
                // The squash is kept to steps of 1/500, so 0.9973 becomes 0.998.
                var moved = transform.localScale;
                var scaledX = (moved.x < 0f ? -1f : 1f) * _rest * bodyWidth;
                var scaledY = _restY * squash;
                // Written only on a change, so an unchanged scale is left untouched.
                if (moved.x != scaledX || moved.y != scaledY)
                {
                    moved.x = scaledX;
                    moved.y = scaledY;
                    transform.localScale = moved;
                }
            }

            if (!_held)
                return;

            // The held thing's width undoes the body's scale, keeping its own facing sign.
            var own = transform.localScale;
            var held = _held.localScale;
            // With rest scales of 1 and a body width of 1.2, the held width becomes 1 / 1.2 ≈
            // 0.83, so it draws at its own size. The floor of 0.01 keeps a flattened body from
            // dividing by zero.
            float carrierX = (held.x < 0f ? -1f : 1f) * _heldRest * _rest / Mathf.Max(0.01f, Mathf.Abs(own.x));

            // Its height undoes the body's current height the same way.
            var carrierY = _heldRestY * _restY / (Mathf.Abs(own.y) > 0.01f ? own.y : 0.01f);
            if (held.x != carrierX || held.y != carrierY)
            {
                held.x = carrierX;
                held.y = carrierY;
                _held.localScale = held;
            }
        }

        // True while an active BodyLanguage on the character uses this object as its torso.
        bool Posed()
        {
            if (_character == null)
                return false;
            if (!_looked)
            {
                // Looked up once per parent, so a BodyLanguage added later is not seen until the
                // parent changes.
                _language = _character.GetComponentInChildren<BodyLanguage>();
                _looked = true;
            }
            // A pose that was switched off is no pose at all.
            return _language != null && _language.isActiveAndEnabled && _language.Torso == transform;
        }

        /// <summary>The drawn body's own squash of the x axis, in effect now - the factor a child's
        /// fixed size has to be multiplied by to keep the width it was drawn at.</summary>
        public float Width { get; private set; } = 1f;
    }
}
