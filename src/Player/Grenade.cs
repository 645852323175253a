using Core;
using Net;
using Net.Items;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A throwable bomb: lit when a throw leaves the hand, blinking faster as its fuse runs down, then blasting where it lies and gone.
    /// </summary>
    public sealed class Grenade : MonoBehaviour
    {
        [Tooltip("Seconds from leaving the hand to the blast.")]
        public float fuse = 3f;
        [Tooltip("How far the blast reaches, world units.")]
        public float reach = 4f;
        [Tooltip("The harm at its middle; it falls off with the square of the way out.")]
        public float damage = 90f;
        public Color colour = new Color(1f, 0.78f, 0.45f, 1f);
        [Tooltip("How much smoke it leaves, 0-1."), Range(0f, 1f)]
        public float smoke = 0.4f;
        [Tooltip("Its warning light, blinking faster as the fuse runs down.")]
        public Color blink = new Color(1f, 0.25f, 0.2f, 1f);
        [System.NonSerialized]
        public byte sound;

        private WeaponPickup _pickup;
        private SpriteRenderer _drawn;
        private Color _plain;
        private float _litAt = -1f;
        /// <summary>
        /// Starts at negative infinity so the very first throw passes the newer-than check.
        /// </summary>
        private float _seenThrow = float.NegativeInfinity;
        private Character _by;
        private bool _gone;

        public bool Lit => _litAt >= 0f;

        private void Awake()
        {
            _pickup = GetComponentInChildren<WeaponPickup>(true);
            _drawn = GetComponentInChildren<SpriteRenderer>(true);
            if (_drawn != null) _plain = _drawn.color;
        }

        private void Update()
        {
            if (_gone || _pickup == null) return;
            // A throw, caught the moment it leaves a hand.
            if (!Lit && _pickup.ThrownBy != null && _pickup.ThrownAt > _seenThrow)
            {
                _seenThrow = _pickup.ThrownAt;
                // The fuse runs from the throw time, not from this frame, so a late Update doesn't
                // lengthen it.
                _litAt = _pickup.ThrownAt;
                _by = _pickup.ThrownBy;
            }
            if (!Lit) return;
            if (_pickup.Interactable) _pickup.Interactable = false; // no one picks it up once lit
            // For example, with a fuse of 3 and 1 second since the throw, 2 seconds are left.
            float left = fuse - (Time.time - _litAt);
            if (_drawn != null && !Headless.Active)
            {
                // Faster as it runs down: 2 per second at the start, 8 at the end.
                float rate = Mathf.Lerp(8f, 2f, Mathf.Clamp01(left / Mathf.Max(0.1f, fuse)));
                _drawn.color = Mathf.Repeat((Time.time - _litAt) * rate, 1f) < 0.5f ? blink : _plain;
            }
            // Only the deciding side blasts; others keep blinking past zero until the object goes.
            if (left > 0f || !Authority.Decides) return;
            // Set first so the blast can never fire twice.
            _gone = true;
            Blasts.Go(transform.position, _by, reach, damage, colour, smoke, sound);
            if (Authority.Online) WorldThings.Taken(gameObject);
            Destroy(gameObject);
        }
    }
}
