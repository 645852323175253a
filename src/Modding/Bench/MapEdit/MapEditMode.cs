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

        /// <summary>
        /// After the scene is ready, the session gets its turn. Started from the command line
        /// (-mode mapedit -mod ID -map NAME) there is none yet: one is picked up here, from the
        /// installed mod of that id.
        /// </summary>
        public override void OnSceneLoaded()
        {
            if (MapSession.Current != null) { MapSession.Current.SceneReady(); return; }
            string modId = ModeArgs.Current.ExtraValue("mod"), name = ModeArgs.Current.ExtraValue("map");
            Mods.Found mod = null;
            foreach (Mods.Found f in Mods.Installed)
                if (string.Equals(f.Id, modId, System.StringComparison.OrdinalIgnoreCase)) mod = f;
            if (mod == null || string.IsNullOrEmpty(name))
            {
                Debug.LogWarning("[Maps] the editor needs -mod <id of an installed mod> and -map <name of its map>");
                return;
            }
            var problems = new System.Collections.Generic.List<string>();
            if (MapSession.Here(mod.Path, mod.Id, mod.Title, name, problems) == null)
                Debug.LogWarning("[Maps] " + (problems.Count > 0 ? problems[0] : "the map could not be read"));
        }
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
