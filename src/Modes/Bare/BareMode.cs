using Player;
using UnityEngine;

namespace Modes.Bare
{
    // A map with every feature the rule list knows switched off (GameMode.Features): no pause,
    // no picture, no hit-stop, no time scale, healing only in beds, nothing kept.
    public sealed class BareMode : GameMode
    {
        /// <summary>
        /// Feature.None turns off every switch the rule list has, so only what the scene itself
        /// does is left.
        /// </summary>
        public override ModeInfo Info { get; } = new ModeInfo
        {
            Id = "bare",
            Title = "The bare world",
            Scene = "MainGame",
            MaxPlayers = 1,
            Hosting = Hosting.Offline,
            MenuOrder = -1,
            Features = Feature.None,
        };

        public override void OnSceneLoaded()
        {
            Debug.Log("[Bare] every feature off: no pause or photo mode, no hit-stop, "
                + "beds only heal, no saves or loads, no story, no achievements, empty racks, "
                + "no grass fires, fences hold");
        }

        public override void OnPlayerDied(Net.PlayerSlot p, PlayerMovement body, Character killer)
        {
            // A death here always restarts the run; unlike the arena, there is no hook to take it
            // instead.
            CampaignFlow.Restart(body);
        }
    }
}
