/*
 * Passes at random, with the odds set as a fraction.
 */
using System;
using UnityEngine;

namespace Story
{
    /// <summary>Passes some fraction of the time.</summary>
    [Serializable]
    [StoryMenu("Chance")]
    public class ChanceCondition : StoryCondition
    {
        [Range(0f, 1f)] public float chance = 0.5f;

        public override bool Check()
        {
            // The test is strictly less, so a chance of 0 never passes.
            return UnityEngine.Random.value < chance;
        }

        public override string Describe()
        {
            return $"{Mathf.RoundToInt(chance * 100f)}% chance";
        }
    }
}
