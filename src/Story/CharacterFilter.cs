/*
 * Decides whether a given character counts for a story event by one of five rules chosen in the
 * inspector; only the field belonging to the chosen rule is read, and ToString gives the editor's
 * short label for that same choice.
 */
using System;
using UnityEngine;

namespace Story
{
    /// <summary>Who a story event counts, by which character it is. What it means depends on Who.</summary>
    [Serializable]
    public class CharacterFilter
    {
        public enum Who { Player, Anyone, Specific, Faction, Side }

        public Who who = Who.Player;
        [Tooltip("Used when Who is Specific.")]
        public Player.Character character;
        [Tooltip("Used when Who is Faction.")]
        public Core.Enums.Faction faction = Core.Enums.Faction.Bandit;
        [Tooltip("Used when Who is Side.")]
        [Core.SideId] public string side = "";

        public bool Matches(Player.Character other)
        {
            // Anyone is answered before the null check, so it matches even a null character; every
            // other rule rejects null.
            if (who == Who.Anyone) return true;
            if (other == null) return false;
            // Faction falls to the default arm; Side compares ignoring case, so "north" matches
            // "North".
            return who switch
            {
                Who.Player => other is Player.PlayerMovement,
                Who.Anyone => true,
                Who.Specific => other == character,
                Who.Side => string.Equals(other.sideId, side, StringComparison.OrdinalIgnoreCase),
                _ => other.faction == faction,
            };
        }

        /// <summary>How the editor sums it up, with no other reference.</summary>
        public override string ToString() => who switch
        {
            Who.Player => "player",
            Who.Anyone => "anyone",
            Who.Specific => character != null ? character.name : "(nobody)",
            Who.Side => string.IsNullOrEmpty(side) ? "no side" : side,
            _ => faction.ToString(),
        };
    }
}
