using UnityEngine;

namespace Player
{
    /// Timing and dodging helpers shared by every character's body.
    public static class NpcNerve
    {
        /// The skill's point in the range, varied uniformly by the variance.
        public static float WindupTime(float skill, Vector2 range, float variance) =>
            Mathf.Lerp(range.x, range.y, Mathf.Clamp01(skill))
            * Random.Range(1f - variance, 1f + variance);

        /// The base chance scaled by skill from 1/skillScale up to skillScale.
        public static float DodgeChance(float baseChance, float skill, float skillScale)
        {
            // Scales under 1 are raised to 1 so the range can't invert.
            float span = Mathf.Max(1f, skillScale);
            // Example: base 0.2, scale 2: skill 0 gives 0.1, 0.5 gives 0.25 and 1 gives 0.4. The
            // result is clamped to 0..1.
            return Mathf.Clamp01(baseChance * Mathf.Lerp(1f / span, span, Mathf.Clamp01(skill)));
        }

        /// Away from the threat, blended toward a random side by sideways.
        public static Vector2 DodgeDirection(Vector2 toThreat, Vector2 fallback, float sideways)
        {
            // A near-zero direction to the threat uses the fallback instead.
            Vector2 away = toThreat.sqrMagnitude > 0.0001f ? -toThreat.normalized : fallback;
            // Perpendicular to away, on a side picked at random.
            Vector2 flank = new Vector2(-away.y, away.x) * (Random.value < 0.5f ? 1f : -1f);
            // sideways 0 is straight away and 1 is fully to the side; Vector2.Lerp clamps it.
            return Vector2.Lerp(away, flank, sideways).normalized;
        }
    }
}
