using System;
using System.Collections.Generic;
using Net.Wire;
using UnityEngine;

namespace Net.Admin
{
    /// <summary>The live game as admin commands see it: the session, the players and their bodies, items in the world, the door, saving and stopping.</summary>
    public interface IServerWorld
    {
        string Version { get; }
        string ModeId { get; }
        string World { get; }
        string Stage { get; }
        int MaxPlayers { get; }
        ushort Port { get; }
        bool Dedicated { get; }
        /// <summary>A session is up and this process decides the world.</summary>
        bool SessionUp { get; }
        double Now { get; }
        DateTime UtcNow { get; }
        /// <summary>The players in the session; empty offline.</summary>
        IReadOnlyList<PlayerSlot> Players { get; }
        bool TryStats(ulong peer, out PeerStats stats);
        bool TryPosition(PlayerSlot player, out Vector2 at);
        string Census();
        string Lod();
        string Perf();
        bool Kick(PlayerSlot player, string reason);
        string Teleport(PlayerSlot player, Vector2 to);
        string Heal(PlayerSlot player);
        string Kill(PlayerSlot player);
        string Freeze(PlayerSlot player, bool frozen);
        string Give(PlayerSlot player, string itemId, int count);
        string Take(PlayerSlot player, string itemId, int count);
        string Spawn(string kind, string id, Vector2 at);
        string Despawn(uint netId);
        bool Notice(PlayerSlot to, string from, string text, PlayerSlot by = null);
        WhitelistFile Whitelist { get; }
        BanList Bans { get; }
        bool SaveBans(out string error);
        void CloseDoor(string reason);
        /// <summary>Why the door is closed; null while it is open.</summary>
        string Closed { get; }
        string Door();
        string Save();
        string NetSim(NetConditions conditions);
        void SetLogLevel(string category, LogLevel level);
        LogLevel LevelOf(string category);
        void Shutdown(int exitCode, string kickText);
    }
}
