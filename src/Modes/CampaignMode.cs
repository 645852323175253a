using System.Collections.Generic;
using Player;
using UI.Pixel;

namespace Modes
{
    /// <summary>The campaign, as a mode: one player, offline, on the main map, with
    /// the title screen's continue, new game and load entries and a respawn on the
    /// pause screen.</summary>
    public sealed class CampaignMode : GameMode
    {
        /// <summary>
        /// The entries are sorted by Order within this mode, so 0, 1, 2 fixes their sequence
        /// however they are added.
        /// </summary>
        public override void AddMenuEntries(List<MenuEntry> into)
        {
            // Continue, a new game and the browser, in that order.
            into.Add(new MenuEntry
            {
                Id      = "continue",
                Label   = "Continue",
                Order   = 0,
                Enabled = CampaignFlow.HasSave,
                Chosen  = CampaignFlow.Continue,
            });
            // Null Enabled means always usable. The method group picks NewGame's parameterless
            // overload, the default map.
            into.Add(new MenuEntry
            {
                Id      = "new",
                Label   = "New game",
                Order   = 1,
                Enabled = null,
                Chosen  = CampaignFlow.NewGame,
            });
            // This shares Continue's check, and with it the same once-a-frame scan.
            into.Add(new MenuEntry
            {
                Id      = "load",
                Label   = "Load a save",
                Order   = 2,
                Enabled = CampaignFlow.HasSave,
                Chosen  = CampaignFlow.LoadASave,
            });
        }

        /// <summary>Respawn, in the campaign's column of the pause screen, usable while
        /// the local body is alive.</summary>
        public override void AddPauseEntries(List<MenuEntry> into)
        {
            // At -9 it sorts ahead of this mode's other pause entries. Respawn checks for a living
            // body again itself, so a press after a death does nothing.
            into.Add(new MenuEntry
            {
                Id      = "respawn",
                Label   = "Respawn",
                Order   = -9,
                Enabled = () => PlayerBodies.Local != null && PlayerBodies.Local.IsAlive,
                Chosen  = CampaignFlow.Respawn,
            });
        }

        /// <summary>
        /// Every change is forwarded, none included; Arrived ignores a null body.
        /// </summary>
        public override void OnLocalBodyChanged(PlayerMovement body) => CampaignFlow.Arrived(body);
        /// <summary>
        /// Only the body is passed on; the slot and the killer play no part in the restart.
        /// </summary>
        public override void OnPlayerDied(Net.PlayerSlot p, PlayerMovement body, Character killer) => CampaignFlow.Restart(body);

        /// <summary>
        /// There is no PlayerVsPlayer among the features, so CanHarm falls to the factions alone.
        /// </summary>
        public override ModeInfo Info { get; } = new ModeInfo
        {
            Id         = "campaign",
            Title      = "Story",
            Scene      = "MainGame",
            MaxPlayers = 1,
            Hosting    = Hosting.Offline,
            MenuOrder  = 0,

            Features = Feature.Pause | Feature.TimeScale | Feature.PhotoMode | Feature.TimeSkip | Feature.LocalSaves | Feature.Story | Feature.Achievements
                     | Feature.StartingKit
                     | Feature.WildHerds | Feature.Wildfire | Feature.BreakFences | Feature.Dressing | Feature.BreakGates
                     | Feature.Hunger,
        };
    }
}
