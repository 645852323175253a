using System;
using System.Collections;
using Camera;
using Core;
using Games;
using Player;
using Saving;
using UI.Pixel;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Modes
{
    /// <summary>What the main-menu buttons do, and what happens when somebody dies.
    /// Static, because its callers are the campaign mode's menu entries and its
    /// death and body notifications.
    /// <para>
    /// On a death the newest save is loaded under a card that says <i>You fell</i>;
    /// where none can be loaded, the level on the screen is loaded again. A respawn
    /// puts the living body back on the last start spot recorded for its scene, or
    /// where it first arrived in that scene.</para>
    /// </summary>
    public static class CampaignFlow
    {
        /// <summary>The line shown over the card after a death.</summary>
        private const string Fell = "You fell";

        // The scene the body first arrived in, and where it stood then.
        private static bool _hasSave;
        private static string _firstScene;
        private static Vector2 _firstAt;
        /// <summary>
        /// Starts at -1, which no frame count equals, so the first HasSave call always scans.
        /// </summary>
        private static int _lookedAt = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Only the frame marker is reset here, which is enough to make the next HasSave call
            // scan again.
            _lookedAt = -1;
        }

        /// <summary>Whether there is a save to continue from. Read every frame the
        /// title menu is up, so the scan runs once a frame at most.</summary>
        public static bool HasSave()
        {
            // Every caller in the same frame shares one result, so the Continue and Load entries
            // cost one scan between them.
            if (_lookedAt != Time.frameCount)
            {
                _lookedAt = Time.frameCount;
                _hasSave = Saves.Latest != null;
            }
            return _hasSave;
        }

        /// <summary>Continue — loads the newest save once the menu has faded out.</summary>
        public static void Continue()
        {
            // Saves.Latest is read when the fade ends, not when the button is pressed. The null
            // stands where Restart passes its line for the card.
            MainMenu.FadeOut(() => Saves.Load(Saves.Latest, null));
        }

        /// <summary>A new game on the default map. What the title screen's button runs.</summary>
        public static void NewGame()
        {
            NewGame(null, null);
        }

        /// <summary>A new game on <paramref name="scene"/>, or on the default map when
        /// none is named. <paramref name="spawn"/> is the spot the body starts at, or
        /// null for the map's own start.
        /// <para>
        /// Whether the map is in this build is asked first; a missing map is refused
        /// with a notice. False when refused, so a caller waiting on the load is not
        /// left waiting on one that was never begun.</para></summary>
        public static bool NewGame(string scene, Profiles.Spot? spawn)
        {
            // Null or empty falls back to MainGame, the same scene CampaignMode names as its own.
            string map = string.IsNullOrEmpty(scene) ? "MainGame" : scene;
            // Checked before the fade begins, so a refusal leaves the menu up and untouched.
            if (!Application.CanStreamedLevelBeLoaded(map))
            {
                Debug.LogWarning($"[Campaign] a new game on {map}, which is not in this build's scenes");
                LoadingScreen.Notice(Loc.F("The map {0} is not in this build.", map));
                return false;
            }

            MainMenu.FadeOut(() =>
            {
                // Money and Gambler start over inside the fade's callback: only once the menu is
                // gone, and just before the load.
                Money.StartOver();
                Gambler.StartOver();
                if (spawn is Profiles.Spot asked)
                {
                    Profiles.StartSpot.Arm(map, new Vector2(asked.X, asked.Y));
                }
                else
                {
                    // Forgotten, so a spot armed for an earlier new game does not carry into this
                    // one.
                    Profiles.StartSpot.Forget();
                }

                LoadingScreen.Load(map, LoadingScreen.Starting());
            });
            // True means the fade was begun; the load itself comes later.
            return true;
        }

        /// <summary>Load a save — opens the journal from the menu.</summary>
        public static void LoadASave()
        {
            Journal.OpenFromMenu();
        }

        /// <summary>The local body arrived in a scene. The first place it stood in a
        /// scene it was not already in is remembered as the fallback for a respawn.</summary>
        public static void Arrived(PlayerMovement body)
        {
            // A null body (the local body changed to none) is ignored. So is a body in the scene
            // already remembered, which keeps that scene's first spot.
            if (body == null || body.gameObject.scene.name == _firstScene)
            {
                return;
            }

            _firstScene   = body.gameObject.scene.name;
            // Only one scene is held. Arriving in another replaces it, and coming back later
            // records the new arrival point. The z of the position is dropped.
            _firstAt      = body.transform.position;
        }

        /// <summary>Put the living local body back on its feet without reloading
        /// anything: on the last start spot recorded for its scene, or where it first
        /// arrived in that scene. Nothing happens when neither is known.</summary>
        public static void Respawn()
        {
            var body = Net.Roster.Local?.Body;
            if (body == null || !body.IsAlive)
            {
                return;
            }

            string visited = body.gameObject.scene.name;
            // A start spot recorded for this scene wins over the first arrival.
            if (!Profiles.StartSpot.Last(visited, out Vector2 spot))
            {
                // The first-arrival spot only stands for the scene it was taken in.
                if (visited != _firstScene)
                {
                    return;
                }
                spot = _firstAt;
            }

            // Get off anything being ridden before the body is moved.
            body.Riding?.OffNow();
            Story.Teleport.Place(body.transform, spot);

            if (CameraMovement.Active != null)
            {
                CameraMovement.Active.Snap();
            }
        }

        /// <summary>
        /// Called on a player's death. Without a body or its PlayerDeath, this logs and no restart
        /// happens.
        /// </summary>
        public static void Restart(PlayerMovement body)
        {
            var death = body != null ? body.GetComponent<PlayerDeath>() : null;
            if (death == null)
            {
                Debug.LogWarning("[Campaign] a player died with no PlayerDeath to restart from");
                return;
            }

            // The wait runs on the death component, which outlives the corpse-run.
            death.StartCoroutine(RestartSoon(death.restartDelay));
        }

        /// <summary>
        /// The online check runs as soon as the coroutine starts, before the wait, so an online
        /// death ends here at once.
        /// </summary>
        private static IEnumerator RestartSoon(float restartDelay)
        {
            // Online sessions do not restart from a save.
            if (Net.Authority.Online)
            {
                yield break;
            }

            // Realtime, so the delay still runs out with the time scale at zero.
            yield return new WaitForSecondsRealtime(restartDelay);

            // The newest save comes back with the death's line on its card; if none
            // can be loaded, the level on the screen is loaded again instead.
            if (Saves.Load(Saves.Latest, Fell))
            {
                yield break;
            }

            LoadingCard card = LoadingScreen.Starting();
            card.Above = Fell;

            // The active scene is the level on the screen. Its start spot is rearmed before the
            // load is begun.
            string map = SceneManager.GetActiveScene().name;
            Profiles.StartSpot.Rearm(map);
            LoadingScreen.Load(map, card);
        }
    }
}
