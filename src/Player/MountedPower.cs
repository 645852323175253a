using UnityEngine;

namespace Player
{
    /// <summary>
    /// What a mounted charge is worth: the striker's speed against the struck, scaled up to
    /// a full gallop, adds to a blow's power.
    /// </summary>
    public static class MountedPower
    {
        /// <summary>
        /// Closing speed counted as a full gallop; the couched-hit share in MountedHands also
        /// divides by 9.
        /// </summary>
        private const float Gallop = 9f;
        /// <summary>
        /// Bonus at full gallop: cuts +30%, thrusts +60%, couched blows +260% at full couch share.
        /// </summary>
        public const float Cut = 0.3f;
        public const float Thrust = 0.6f;
        public const float Couch = 2.6f;
        public const float CouchFloor = 26f;

        /// <summary>
        /// The striker's horse velocity relative to the struck. With <c>closing</c> it is
        /// projected onto the line toward the struck (or the horse's facing when there is
        /// none), never below zero.
        /// </summary>
        public static float Speed(Character striker, Character struck, bool closing)
        {
            var riding = striker != null ? striker.Riding : null;
            if (riding == null || riding.Horse == null || !striker.Mounted) return 0f;
            var v = riding.Horse.Velocity;
            var against = Velocity(struck);
            // Relative velocity, so riding alongside a target moving the same way adds little.
            var line = v - against;
            if (!closing) return line.magnitude;
            var to = struck != null
                ? (Vector2)(struck.transform.position - striker.transform.position)
                : riding.Horse.WayToWorld(Vector2.right);
            // When the two bodies coincide there is no line to project on, so the full relative
            // speed is used.
            return to.sqrMagnitude > 1e-6f ? Mathf.Max(0f, Vector2.Dot(line, to.normalized)) : line.magnitude;
        }

        /// <summary>The power multiplier of a mounted blow: couched blows by
        /// <see cref="CouchShare"/>, others by the gallop fraction of a thrust or a cut.</summary>
        public static float Of(Character striker, Character struck, bool couched, bool point)
        {
            if (couched)
                return 1f + Couch * CouchShare(striker, struck);
            // Thrusts count only closing speed, cuts the full relative speed: a cut at 9 gives
            // 1.3.
            float ride = Mathf.Clamp01(Speed(striker, struck, point) / Gallop);
            return 1f + (point ? Thrust : Cut) * ride;
        }

        /// <summary>
        /// How much of the couching the blow carries, 0..1: the squared fraction of a full
        /// gallop in closing speed.
        /// </summary>
        public static float CouchShare(Character striker, Character struck)
        {
            float ride = Mathf.Clamp01(Speed(striker, struck, true) / Gallop);
            return ride * ride;
        }

        /// <summary>The world velocity of a body: its horse's for a mounted one, its own
        /// rigidbody's otherwise, and nothing without either.</summary>
        private static Vector2 Velocity(Character who)
        {
            if (who == null) return Vector2.zero;
            if (who.Mounted && who.Riding.Horse != null)
                return who.Riding.Horse.Velocity;
            return who.rb != null ? who.rb.linearVelocity : Vector2.zero;
        }
    }
}
