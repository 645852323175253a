using System;
using System.Collections.Generic;
using Alpha;
using Player;
using UI.Pixel;
using UnityEngine;

namespace Modes.ArenaAlpha
{
    // The arena: a single-player offline mode played in the ArenaAlpha scene.
    public sealed class ArenaMode : GameMode
    {
        public const string Id = "arena";
        public const string SceneName = "ArenaAlpha";
        /// <summary>
        /// The id of the menu entry this mode adds, kept apart from the mode's own Id.
        /// </summary>
        public const string PlayId = "play";

        // Whether the arena scene is in the game at all; the menu entry stays off until it is.
        public static bool SceneInBuild { get; set; }

        // When set, a player's death is handed to it instead of restarting the run.
        public static Action<PlayerMovement> Fell { get; set; }

        public override ModeInfo Info { get; } = new ModeInfo
        {
            Id = "arena",
            Title = "The arena",
            Scene = SceneName,
            MaxPlayers = 1,
            Hosting = Hosting.Offline,
            MenuOrder = 5,
            Features = Feature.Pause | Feature.TimeScale | Feature.PhotoMode | Feature.Story
                | Feature.StartingKit,
        };

        public override void Configure(ModeArgs args)
        {
            // A fresh arena starts as the run started, not where the last one ended.
            AlphaMemory.Forget();
        }

        public override void AddMenuEntries(List<MenuEntry> into)
        {
            // Without the scene in the build no entry is added, so this menu offers no way into
            // the mode.
            if (!SceneInBuild)
            {
                return;
            }
            into.Add(new MenuEntry
            {
                Id = PlayId,
                Label = Info.Title,
                Order = 0,
                Chosen = Play,
            });
        }

        private void Play()
        {
            // BeginOffline runs as the fade's completion callback, so the mode starts only after
            // the menu is gone.
            MainMenu.FadeOut(() => ModeFlow.BeginOffline(this));
        }

        public override void OnPlayerDied(Net.PlayerSlot p, PlayerMovement body, Character killer)
        {
            // A set Fell replaces the restart entirely; nothing else runs for that death.
            if (Fell != null)
            {
                Fell(body);
                return;
            }
            CampaignFlow.Restart(body);
        }
    }
}
