/*
 * Unlocks achievements or counts their progress on from two places: a story action set up in the
 * editor, and an <<achievement>> dialogue command registered once after the first scene loads.
 * Both come down to the same pair of calls, Achievements.Add with a positive amount and
 * Achievements.Unlock for anything else.
 */
using Core;
using Dialogue;
using System;
using System.Globalization;
using UnityEngine;

namespace Story {
    public class AchievementNameAttribute : PropertyAttribute {
    }

    // Unlock an achievement, or count one's progress bar up.
    [Serializable]
    [StoryMenu("Game/Achievement")]
    public class AchievementAction : InstantAction {
        [AchievementName]
        public string achievement;

        [Tooltip("0: unlocks it. More: counts its progress bar on by this much")]
        [Min(0)]
        public int countUp;

        /// <summary>
        /// [Min(0)] keeps countUp at 0 or above, so 0 unlocks outright and, say, 3 moves the bar on
        /// by 3.
        /// </summary>
        protected override void Do(StoryContext ctx) {
            if (countUp > 0) {
                Achievements.Add(achievement, countUp);
            } else {
                Achievements.Unlock(achievement);
            }
        }

        public override string Describe() {
            return countUp > 0 ? $"{achievement} +{countUp}" : achievement;
        }
    }

    internal static class AchievementCommands {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register() {
            DialogueManager.RegisterCommand("achievement", (_, command) => {
                var name = command.Arg(0, "");
                var amount = command.Arg(1, "");
                // Only a second argument with a leading plus counts up: +5 adds 5, while 5, +0, +x
                // or no second argument at all unlock instead.
                if (string.IsNullOrEmpty(name)) {
                    Debug.LogWarning("[Achievements] <<achievement>> without a name - <<achievement FIRST_BLOOD>>.");
                } else if (amount.StartsWith("+") && int.TryParse(amount.Substring(1),
                               NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) && count > 0) {
                    Achievements.Add(name, count);
                } else {
                    Achievements.Unlock(name);
                }
                return false;
            });
        }
    }
}
