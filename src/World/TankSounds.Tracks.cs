using UnityEngine;

namespace World
{
    public sealed partial class TankSounds
    {
        // How far apart the tracks run from the middle, and how much track runs between two clanks.
        private const float TrackHalf = 0.9f;
        private const float LinkRun = 0.6f;

        /// The tracks' clatter: each track runs at the tank's speed, one faster and one slower as it
        /// turns, and a link clanks down each time LinkRun of it has gone round.
        private void Tracks(float dt, bool loud)
        {
            var turn = _tank.Turning * Mathf.Deg2Rad * TrackHalf;
            _left += Mathf.Abs(_tank.Speed - turn) * dt;
            _right += Mathf.Abs(_tank.Speed + turn) * dt;
            var volume = loud ? 0.7f : 0.45f;
            var side = (Vector2)_tank.transform.right * TrackHalf;
            Vector2 at = _tank.transform.position;
            if (_left >= LinkRun)
            {
                _left %= LinkRun;
                Play("Track", at - side, volume, TrackRange, Random.Range(0.92f, 1.08f));
            }
            if (_right >= LinkRun)
            {
                _right %= LinkRun;
                Play("Track", at + side, volume, TrackRange, Random.Range(0.92f, 1.08f));
            }
        }
    }
}
