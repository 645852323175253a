/*
 * Passes when any character the area's relay records as inside the collider matches the filter.
 */
using System;
using System.Linq;
using Player;
using UnityEngine;

namespace Story
{
    /// <summary>Whether someone is inside an area.</summary>
    [Serializable]
    [StoryMenu("Area/In Area")]
    public class InAreaCondition : StoryCondition
    {
        public Collider2D area;
        public CharacterFilter who = new CharacterFilter();

        public override bool Check()
        {
            var relay = StoryAreaRelay.For(area);
            // If the area has no relay, the check fails rather than throwing.
            return relay != null && relay.Inside.Any(who.Matches);
        }

        public override string Describe()
        {
            return $"{who} in {(area != null ? area.name : "(none)")}";
        }
    }
}
