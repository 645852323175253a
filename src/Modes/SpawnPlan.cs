using System;
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Modes
{
    /// <summary>A mode's explicit placement request for a body.
    /// <para>
    /// <c>Nobody</c> is the mode saying the joiner gets no body — a lobby,
    /// or a level with a fixed cast. A default <see cref="SpawnPlan"/> is the same
    /// as having no opinion: the level's spawn point.
    /// </para></summary>
    public struct SpawnPlan
    {
        /// <summary>Where the body is placed. Only read when <see cref="IsSet"/> — a
        /// default-constructed plan means "use the spawn point".</summary>
        public Vector2 Position;

        /// <summary>The way the body faces.</summary>
        public Vector2 Facing;

        /// <summary>Whether this plan asserts a position at all, rather than asking for the
        /// level's spawn point.</summary>
        public bool IsSet;

        /// <summary>The mode has no body for this slot and wants none — a lobby, a level with a fixed cast. Overrides <see cref="IsSet"/>.</summary>
        public bool None;

        /// <summary>A normal placement at <paramref name="position"/>, facing down.</summary>
        public static SpawnPlan At(Vector2 position) =>
            new SpawnPlan { Position = position, Facing = Vector2.down, IsSet = true };

        /// <summary>A mode that gives this slot no body at all.</summary>
        public static SpawnPlan Nobody => new SpawnPlan { None = true };
    }

    /// <summary>One item on a menu — a button, with the thing that runs when it is pressed
    /// and the thing that says whether it can be.
    /// <para>
    /// Nothing here is about how a menu is drawn. A game mode offers its entries through
    /// <see cref="GameMode.AddMenuEntries"/>, which <i>fills</i> a list the caller owns rather
    /// than returning one.</para></summary>
    public sealed class MenuEntry
    {
        /// <summary>
        /// The button's text. Sorting uses Order alone and is stable, so neither Label nor Id
        /// decides a place, and ties keep the order they were added in.
        /// </summary>
        public string                Label;

        /// <summary>Where the entry sits, lower first. Entries with the same value keep
        /// the order their modes are in.</summary>
        public int                   Order;

        /// <summary>Whether it draws as usable. Null means always.</summary>
        public Func<bool>            Enabled;

        /// <summary>What it does, when the player asks for it.</summary>
        public Action                Chosen;

        /// <summary>The entry's id.</summary>
        public string                Id;

        /// <summary>The mode that offered it, filled by <see cref="GameModes.MenuEntriesOf"/>
        /// where the mode left it empty.</summary>
        public GameMode              Mode;

        /// <summary>Entries under this one.</summary>
        public List<MenuEntry>       Children;
    }
}
