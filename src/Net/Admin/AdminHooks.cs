using System;
using UnityEngine;

namespace Net.Admin
{
    /// <summary>What the game lends the admin commands.</summary>
    public static class AdminHooks
    {
        /// <summary>
        /// Each stays null until the game sets it.
        /// </summary>
        public static Func<PlayerSlot, Vector2, string> Teleport { get; set; }
        public static Func<PlayerSlot, bool, string> Freeze { get; set; }
        public static Func<int> ItemCount { get; set; }
    }
}
