using System.Collections.Generic;
using UnityEngine;

namespace Net.Chat
{
    /// <summary>What the chat server needs of the game: the players, where they stand, the time, and whether chat is allowed.</summary>
    public interface IChatWorld
    {
        IReadOnlyList<PlayerSlot> Players { get; }
        /// <summary>Where a living player stands; false for a missing or dead body.</summary>
        bool TryPosition(PlayerSlot who, out Vector2 at);
        double Now { get; }
        /// <summary>This machine's own inbox, where it has a local player; null otherwise.</summary>
        ChatInbox LocalInbox { get; }
        bool ChatAllowed { get; }
        void Log(string line);
    }
}
