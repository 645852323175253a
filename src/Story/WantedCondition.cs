/*
 * Compares the player's notoriety with a set value, to one decimal place.
 */
using System;
using UnityEngine;

namespace Story
{
    /// <summary>How wanted the player is.</summary>
    [Serializable]
    [StoryMenu("Player/Notoriety")]
    public class WantedCondition : StoryCondition
    {
        public Compare compare = Compare.GreaterOrEqual;

        public float value = 3f;

        public override bool Check()
        {
            var player = StoryTargets.Player;
            // Both sides are scaled by ten and rounded, so a notoriety of 2.96 becomes 30 and
            // equals a value of 3. If there is no player, the check fails.
            return player != null && StoryFlags.Test(Mathf.RoundToInt(player.Wanted * 10f),
                                                     compare,
                                                     Mathf.RoundToInt(value * 10f));
        }

        public override string Describe()
        {
            return $"Notoriety {StoryFlags.Symbol(compare)} {value}";
        }
    }
}
