using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// Fades the sprites under it (a roof, the walls in front) away while they are revealed, so what
    /// is inside shows, and back when concealed. The building reveals it as the player walks in and
    /// conceals it as they walk out; a story or a camera can set it either way, and ReleaseForce hands
    /// it back to where the player stands.
    /// </summary>
    [ExecuteAlways]
    public class PlayerOpacity : MonoBehaviour
    {
        [Tooltip("How solid the sprites stay while revealed.")]
        [Range(0f, 1f)] public float revealedAlpha = 0.15f;

        [Tooltip("Seconds a fade takes either way.")]
        [Min(0f)] public float fadeSeconds = 0.35f;

        private readonly List<SpriteRenderer> _sprites = new List<SpriteRenderer>();
        private readonly List<float> _alphas = new List<float>();
        private bool _revealed;
        private float _shown = 1f;

        /// <summary>Whether it is revealed (or fading toward revealed).</summary>
        public bool IsRevealed => _revealed;

        /// <summary>See through it.</summary>
        public void Reveal()
        {
            Regather();
            _revealed = true;
        }

        /// <summary>Keep it solid.</summary>
        public void Conceal()
        {
            Regather();
            _revealed = false;
        }

        /// <summary>Hands the state back to the player: revealed while the local player stands within
        /// its sprites, solid otherwise.</summary>
        public void ReleaseForce() => _revealed = PlayerWithin();

        private void OnEnable()
        {
            Gather();
        }

        private void OnDisable()
        {
            // Left solid, as drawn.
            _shown = 1f;
            Apply();
        }

        private void Gather()
        {
            _sprites.Clear();
            _alphas.Clear();
            foreach (var sprite in GetComponentsInChildren<SpriteRenderer>(true))
            {
                _sprites.Add(sprite);
                _alphas.Add(sprite.color.a);
            }
        }

        /// <summary>Takes up sprites made under it since it last looked - a rebuilt roof - while it stands
        /// solid, so their own alpha is what it keeps.</summary>
        private void Regather()
        {
            if (_shown < 1f) return;
            int count = 0;
            foreach (var sprite in _sprites) if (sprite != null) count++;
            if (count != _sprites.Count || GetComponentsInChildren<SpriteRenderer>(true).Length != count) Gather();
        }

        private bool PlayerWithin()
        {
            var player = PlayerMovement.Local;
            if (player == null) return false;
            Vector2 at = player.transform.position;
            foreach (var sprite in _sprites)
            {
                if (sprite == null) continue;
                var bounds = sprite.bounds;
                if (at.x >= bounds.min.x && at.x <= bounds.max.x && at.y >= bounds.min.y && at.y <= bounds.max.y) return true;
            }
            return false;
        }

        private void Update()
        {
            float target = _revealed ? revealedAlpha : 1f;
            if (Mathf.Approximately(_shown, target)) return;
            float step = fadeSeconds > 0f && Application.isPlaying ? Time.deltaTime / fadeSeconds : 1f;
            _shown = Mathf.MoveTowards(_shown, target, step);
            Apply();
        }

        private void Apply()
        {
            for (int i = 0; i < _sprites.Count; i++)
            {
                var sprite = _sprites[i];
                if (sprite == null) continue;
                var color = sprite.color;
                color.a = _alphas[i] * _shown;
                sprite.color = color;
            }
        }
    }
}
