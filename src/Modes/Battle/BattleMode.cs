using UnityEngine;
using Net;
using Net.Bodies;

namespace Modes.Battle
{
    // Two armies against each other, thinking entirely for themselves. Nobody is
    // spawned for a player here.
    public sealed class BattleMode : GameMode
    {
        public const string Id     = "battle";
        public const string PlayId = "play";

        public override ModeInfo Info { get; } = new ModeInfo
        {
            Id         = Id,
            Title      = "Battle",
            Scene      = "BrawlArena",
            MaxPlayers = 1,
            Hosting    = Hosting.Offline,
            MenuOrder  = 6,
            // Battle is a simulation you watch: you pause it, punch it into slow
            // motion and take a frame, so it carries every one of those.
            Features   = Feature.Pause | Feature.TimeScale | Feature.PhotoMode,
        };

        public override void AddMenuEntries(System.Collections.Generic.List<MenuEntry> into)
        {
            // Whether its level is on this build, end of discussion.
            if (!Application.CanStreamedLevelBeLoaded(Info.Scene))
                return;

            into.Add(new MenuEntry
            {
                Id      = PlayId,
                Label   = Info.Title,
                Order   = 0,
                Enabled = null,
                Chosen  = Play,
            });
        }

        void Play()
        {
            // Fades the menu out and starts the mode offline: a spectator is not a
            // second player, so there is no one to host for.
            UI.Pixel.MainMenu.FadeOut(() => ModeFlow.BeginOffline(this));
        }

        // Nobody is spawned in this scene.
        public override SpawnPlan PlanSpawn(PlayerSlot p, SpawnCause why) => SpawnPlan.Nobody;

        public override void Configure(ModeArgs args)
        {
            Player.PlayerMovement.RetireScenePlayers = true;
        }

        // The longest frame step is capped at a tenth of a second while the battle
        // runs, and the old limit is put back on the way out.
        float _caughtUpTo;
        const float CatchUp = 0.1f;

        public override System.Collections.IEnumerator Prepare()
        {
            _caughtUpTo = Time.maximumDeltaTime;
            // A long hitch then moves the battle on by at most 0.1 s in one frame: a 0.5 s stall
            // plays as 0.1 s, and the game clock falls behind real time instead.
            Time.maximumDeltaTime = CatchUp;

            // A camera, and nothing else of the player body - see Viewer.
            Viewer(Modes.Brawl.BrawlMode.Centre);

            BattleField.Make();
            BattleScreen.Make();
            yield break;
        }

        public override void OnShutdown()
        {
            BattleField.Save();
            // _caughtUpTo stays zero when Prepare never ran, so a shutdown without a battle leaves
            // the frame limit alone rather than setting it to zero.
            if (_caughtUpTo > 0f) Time.maximumDeltaTime = _caughtUpTo;
        }

        // There is no body here to own a camera, so one is taken from the player
        // prefab: a body is made where asked, its camera is taken off it, and the
        // rest of it is destroyed.
        static void Viewer(Vector2 at)
        {
            // An existing active camera is kept, and no body is made.
            if (Camera.CameraMovement.Active != null) return;

            var prefab = PrefabTable.Get("body/Player");
            if (prefab == null) { Debug.LogError("[Battle] no player prefab to take a camera from"); return; }

            var man    = Player.BodyKit.Make(prefab, at);
            var camera = man.GetComponentInChildren<UnityEngine.Camera>(true);

            // The camera is unparented so it outlives the body.
            if (camera != null)
            {
                // true keeps its world position, where the body was made.
                camera.transform.SetParent(null, true);
                camera.gameObject.name = "Battle Camera";

                // It has nothing to follow.
                if (camera.TryGetComponent(out Camera.CameraMovement tracking))
                    tracking.target = null;
            }

            // Everything else of the body goes.
            Object.Destroy(man.transform.parent != null ? man.transform.parent.gameObject : man);
        }
    }
}
