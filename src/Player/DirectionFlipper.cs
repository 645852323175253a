/*
 * Picks one of four sprites for this object's SpriteRenderer from the DrawnDirection its parent
 * Character reports, unless a pinned override takes precedence. Update polls the body each frame
 * and changes the sprite only when that direction changes, while SetOverride, Refresh and
 * ClearOverride apply a sprite at once.
 */
using static Core.Enums;
using UnityEngine;

namespace Player
{
    public class DirectionFlipper : MonoBehaviour
    {
        public Character playerMovement;
        public Sprite down;
        public Sprite left;
        public Sprite right;
        public Sprite up;

        private SpriteRenderer _renderer;

        /// <summary>
        /// Starts as Down, so a body already facing down gets no sprite from Update until it turns.
        /// </summary>
        private Dir _lastDirection = Dir.Down;
        private bool _hasOverride;
        private Dir _override;

        private void Awake()
        {
            if (playerMovement == null)
                playerMovement = GetComponentInParent<Character>();

            _renderer = GetComponent<SpriteRenderer>();
        }

        private void OnTransformParentChanged()
        {
            // A new parent may belong to another character, or to none, which leaves this null and
            // Update idle.
            playerMovement = GetComponentInParent<Character>();
        }

        /// Apply <paramref name="direction"/> right now, whatever the body says, and keep it
        /// until the override is cleared.
        public void SetOverride(Dir direction)
        {
            _hasOverride = true;
            _override = direction;
            Apply(direction);
        }

        /// Apply the current direction again right away: the override if one is set, otherwise
        /// the last one the body reported.
        public void Refresh()
        {
            Apply(_hasOverride ? _override : _lastDirection);
        }

        public void ClearOverride()
        {
            _hasOverride = false;
            Apply(_lastDirection);
        }

        private void Update()
        {
            if (playerMovement == null || _renderer == null)
                return;

            if (_lastDirection == playerMovement.DrawnDirection)
                return;

            _lastDirection = playerMovement.DrawnDirection;
            // The body's direction is still recorded under an override, so clearing it shows the
            // current facing.
            if (!_hasOverride)
                Apply(_lastDirection);
        }

        private void Apply(Dir direction)
        {
            if (_renderer == null)
                return;

            // Any Dir other than these four throws.
            _renderer.sprite = direction switch
            {
                Dir.Up => up,
                Dir.Down => down,
                Dir.Left => left,
                Dir.Right => right,
                _ => throw new System.ArgumentOutOfRangeException()
            };
        }
    }
}
