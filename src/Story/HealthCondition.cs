/*
 * Compares a target's remaining health, as a whole percentage of its maximum, with a set
 * percentage.
 */
using System;
using UnityEngine;

namespace Story
{
    /// <summary>How much health a target has left.</summary>
    [Serializable]
    [StoryMenu("Combat/Health")]
    public class HealthCondition : StoryCondition
    {
        public GameObject target;

        public Compare compare = Compare.Less;

        [Tooltip("Fraction of max health, 0-1.")]
        [Range(0f, 1f)] public float fraction = 0.5f;

        public override bool Check()
        {
            var health = target != null ? target.GetComponentInChildren<Damagable>(true) : null;

            // A missing component or a non-positive maximum fails the check before any division.
            if (health == null || health.MaxHealth <= 0) return false;

            var now     = Mathf.RoundToInt(health.Health / health.MaxHealth * 100f);
            // Both sides are rounded to whole percents, so a fraction of 0.333 becomes 33.
            var wanted  = Mathf.RoundToInt(fraction * 100f);

            return StoryFlags.Test(now, compare, wanted);
        }

        public override string Describe()
        {
            return $"{(target != null ? target.name : "(none)")} health {StoryFlags.Symbol(compare)} {Mathf.RoundToInt(fraction * 100f)}%";
        }
    }
}
