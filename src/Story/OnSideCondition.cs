/*
 * Checks a character's side id against a chosen side. Case is ignored, and a character on no side
 * counts as an empty side.
 */
using System;
using System.Linq;
using Core;
using Player;
using UnityEngine;

namespace Story
{
    /// <summary>Whether someone is on a side.</summary>
    ///
    /// <remarks>
    /// A character who is on no side passes for an empty one.
    /// </remarks>
    [Serializable]
    [StoryMenu("NPC/On Side")]
    public class OnSideCondition : StoryCondition
    {
        [Tooltip("Who to look at - the player, someone in particular...")]
        public CharacterFilter who = new CharacterFilter();

        [Tooltip("From Resources/Sides. Empty passes for someone on no side.")]
        [SideId]
        public string side = "";

        public override bool Check()
        {
            // For the player filter, the player is read straight from the story targets instead of
            // scanning every character. A missing player fails.
            if (who.who == CharacterFilter.Who.Player)
                return StoryTargets.Player != null
                    && string.Equals(StoryTargets.Player.sideId ?? "", side,
                                     StringComparison.OrdinalIgnoreCase);

            // For any other filter, one matching character on the side is enough. A null side id
            // compares as empty, so an empty side finds characters on no side.
            foreach (var c in Character.All)
                if (c != null && who.Matches(c)
                    && string.Equals(c.sideId ?? "", side,
                                     StringComparison.OrdinalIgnoreCase))
                    return true;

            return false;
        }

        public override string Describe()
        {
            return $"{who} on {(string.IsNullOrEmpty(side) ? "no side" : side)}";
        }
    }
}
