using Core;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A player's whistle: the horse he last rode comes to him at a trot, if it is near enough to
    /// hear and nobody else has it, and stands when it reaches him.
    /// </summary>
    [DisallowMultipleComponent]
    public class HorseCall : MonoBehaviour
    {
        [Tooltip("How far off the horse hears the whistle, world units.")]
        public float heard = 40f;

        [Tooltip("How near it comes before it stands.")]
        public float stopAt = 1.5f;

        [Tooltip("How fast it comes, as a speed asked of the horse.")]
        public float pace = 3.6f;

        Character _who;
        Riding _riding;
        Animals.Horse _horse;
        bool _coming;

        /// <summary>The horse it calls: the last one ridden.</summary>
        public Animals.Horse Horse => _horse;

        void Awake()
        {
            _who = GetComponent<Character>();
            _riding = GetComponent<Riding>();
        }

        void Update()
        {
            if (_riding != null && _riding.Horse != null)
            {
                _horse = _riding.Horse;
                _coming = false;
                return;
            }

            if (_who is PlayerMovement player && player == PlayerMovement.Local && player.IsAlive
                && _horse != null && Net.Authority.Decides && Controls.Down(Control.Whistle))
                _coming = Vector2.Distance(_horse.transform.position, transform.position) <= heard;

            if (!_coming) return;
            // Another rider or leader has it, or it is gone.
            if (_horse == null || _horse.Rider != null || _horse.LedBy != null)
            {
                _coming = false;
                return;
            }
            Vector2 to = transform.position - _horse.transform.position;
            if (to.magnitude <= stopAt)
            {
                _horse.Hold();
                _coming = false;
                return;
            }
            _horse.Drive(to, _horse.Paced(pace));
        }
    }
}
