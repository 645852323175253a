using Modes;
using Modes.Brawl;
using Net;
using Player;
using UnityEngine;
namespace Modding.Bench.MapEdit
{
    /// <summary>
    /// The map editor as a game mode: offline, one player, in the arena the
    /// current map session is building.
    /// </summary>
    public sealed class MapEditMode : GameMode
    {
        public const string Id = "mapedit";

        public override ModeInfo Info { get; } = new ModeInfo
        {
            Id = Id, Title = "The map editor", Scene = "BrawlArena",
            MaxPlayers = 1,
            Hosting = Hosting.Offline, MenuOrder = -1,
            Features = Feature.BreakFences | Feature.BreakGates,
        };

        /// <summary>
        /// No bounds while no session is open.
        /// </summary>
        public override Rect? SimBounds => MapSession.Current?.Bounds;

        /// <summary>The scene is being built for this mode: take the session's scene and base arena.</summary>
        public override void Configure(ModeArgs args)
        {
            // With no session the defaults stay: the BrawlArena scene and whatever arena is
            // current.
            MapSession a = MapSession.Current;
            if (a == null) return;
            Info.Scene = a.Scene;
            // A session without a base arena builds on the ring.
            ArenaMap.Current = a.Base ?? ArenaMap.Ring;
        }

        /// <summary>After the scene is ready, the session gets its turn.</summary>
        public override void OnSceneLoaded() => MapSession.Current?.SceneReady();
        /// <summary>Leaving: put the arena back to the ring and tell the session it has ended.</summary>
        public override void OnShutdown()
        {
            // Reset even when no session is open.
            ArenaMap.Current = ArenaMap.Ring;
            MapSession.Current?.Ended();
        }
        /// <summary>
        /// A player who dies in the editor is handed to the session.
        /// </summary>
        public override void OnPlayerDied(PlayerSlot p, PlayerMovement body, Character killer)
        {
            // Only the body is passed on; the slot and the killer are not.
            MapSession.Current?.Fell(body);
        }
    }
}
