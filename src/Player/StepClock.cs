using UnityEngine;

namespace Player
{
    /// <summary>
    /// The footfall cadence of <see cref="ProceduralLegs"/> without the legs: a step falls due once
    /// per rhythm while the body covers ground, and its strength is the momentum then.
    /// </summary>
    public struct StepClock
    {
        /// <summary>Seconds until the next step; 0 fires one on the first walking frame.</summary>
        public float Due;
        /// <summary>Jumps up with the speed at once and decays at the decay rate.</summary>
        public float Momentum;

        /// <summary>
        /// Moves the clock on by dt. True when a step falls due, with its strength in due.
        /// </summary>
        public bool Tick(float speed, float maxSpeed, float legLength, float share, float decay, float dt, out float due)
        {
            float normalized = maxSpeed > 0f ? Mathf.Clamp01(speed / maxSpeed) : 0f;
            Momentum = normalized > Momentum ? normalized : Mathf.MoveTowards(Momentum, 0f, decay * dt);
            due = Momentum;

            // The same walking test and rhythm as ProceduralLegs.
            bool walking = speed > 0.3f;
            if (!walking)
            {
                Due = 0f;
                return false;
            }
            Due -= dt;
            if (Due > 0f) return false;

            float lift = speed * speed / (9.81f * Mathf.Max(0.05f, legLength));
            float rhythm = Mathf.Clamp(1.2f * legLength * Mathf.Pow(lift, 0.3f) / speed * share, 1f / 7f, 0.7f);
            Due = Mathf.Max(Due + rhythm, rhythm * 0.6f);
            return true;
        }
    }
}
