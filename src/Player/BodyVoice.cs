using UnityEngine;
using Audio;

namespace Player
{
    /// A body calls out one of its lines now and then while the local player is near it.
    public class BodyVoice : MonoBehaviour
    {
        const float Near = 18f, Again = 9f, Chance = 0.35f, LookEvery = 1.5f;
        const float Range = 22f;
        Character _me;
        float _next, _nextLook;
        // Once a body has called out, further calls only come by chance until the player has gone well out of range.
        bool _spotted;

        void Awake() => _me = GetComponent<Character>();

        void Update()
        {
            if (_me == null || !_me.IsAlive || Time.time < _nextLook) return;
            // Looks are spread over 1.2 to 1.8 seconds so that bodies do not all check on the same
            // frame.
            _nextLook = Time.time + LookEvery * Random.Range(0.8f, 1.2f);
            var player = PlayerMovement.Local;
            if (player == null || !player.IsAlive) return;
            var distance = ((Vector2)player.transform.position - (Vector2)transform.position).magnitude;
            if (distance > Near)
            {
                // _spotted clears only beyond 27 units (Near × 1.5). Hovering near the 18-unit
                // edge therefore does not reset it.
                if (distance > Near * 1.5f) _spotted = false;
                return;
            }
            // After the first call, each later chance succeeds 35% of the time, and calls are
            // always at least 7.2 seconds apart.
            if (Time.time < _next || (_spotted && Random.value > Chance)) return;
            var body = BodyLook.ModBody(BodyLook.Of(gameObject).Item2);
            // A body with no lines stays silent and is not marked as spotted.
            if (body == null || body.Spot.Length == 0) return;
            _spotted = true;
            _next = Time.time + Again * Random.Range(0.8f, 1.4f);
            Voices.Say(_me, body.Spot[Random.Range(0, body.Spot.Length)], 0.9f, Range, Random.Range(0.97f, 1.03f), false);
        }
    }
}
