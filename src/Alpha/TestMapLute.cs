using System;
using Player;
using Saving;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Alpha
{
    /// <summary>
    /// Lays the instruments on the Test Map when it is played offline: a Lute,
    /// a Recorder, an Organ, a Warhorn and the Nakers, in a row below the rack
    /// that holds the clubs.
    /// </summary>
    public static class TestMapLute
    {
        /// <summary>
        /// Registered to run before any scene loads, so the handler is in place when the Test Map
        /// is the first scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Hook()
        {
            // Unhooking first keeps the handler to a single registration, so each load calls
            // Loaded once.
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
        }

        private static void Loaded(Scene scene, LoadSceneMode mode)
        {
            // Only the Test Map in play mode and offline; online, nothing is laid out.
            if (!Application.isPlaying || scene.name != "ArenaAlpha"
                || Net.Authority.Online) return;

            // A failure costs only the instruments: it is logged as a warning and the scene still
            // loads.
            try { Lay(scene); }
            catch (Exception error)
            {
                Debug.LogWarning("[Alpha] the Test Map's instruments could not be laid out: " + error.Message);
            }
        }

        private static void Lay(Scene scene)
        {
            // The row's origin. The offsets are world units to the right, e.g. the Recorder sits
            // 0.9 right of the Lute.
            var at = Below(scene);

            // The instruments lie in a row below the rack that holds the clubs.
            Lay<Lute>(scene, "Lute", at);
            Lay<Recorder>(scene, "Recorder", at + Vector2.right * 0.9f);
            Lay<Organ>(scene, "Organ", at + Vector2.right * 3.6f);
            Lay<Warhorn>(scene, "Warhorn", at + Vector2.right * 2.7f);
            Lay<Nakers>(scene, "Nakers", at + Vector2.right * 4.6f);
        }

        /// <summary>
        /// Each instrument is laid once: a scene that placed its own is left alone.
        /// </summary>
        private static void Lay<T>(Scene scene, string name, Vector2 at) where T : Component
        {
            // Inactive ones count too, so a disabled instrument the scene placed still blocks this
            // one; instruments in other loaded scenes do not.
            foreach (var existing in UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include))
                if (existing.gameObject.scene == scene) return;

            // With no prefab under that name, that instrument is skipped without a warning.
            var prefab = Content.Prefab("thing/" + name);
            if (prefab == null) return;

            var placed = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            placed.name = prefab.name;
            // Instantiate puts the copy in the active scene, which need not be the scene that just
            // loaded.
            if (placed.scene != scene) SceneManager.MoveGameObjectToScene(placed, scene);

            // Inactive children are searched too; a pickup that is found is dropped at the same
            // spot.
            var carried = placed.GetComponentInChildren<WeaponPickup>(true);
            if (carried != null) carried.Drop(at);
        }

        private static Vector2 Below(Scene scene)
        {
            // Used when this scene has no active rack holding a club: (-4.8, 1).
            var fallback = new Vector2(-6f, 1f) + Vector2.right * 1.2f;
            foreach (var rack in UnityEngine.Object.FindObjectsByType<Interaction.WeaponRack>(FindObjectsInactive.Exclude))
            {
                if (rack.gameObject.scene != scene) continue;
                var carriesClubs = false;
                foreach (var held in rack.GetComponentsInChildren<WeaponPickup>(true))
                    carriesClubs |= held.gameObject.name == "Club" || held.gameObject.name.StartsWith("Club(");
                // The first matching rack wins, and the row starts 1.1 below its position.
                if (carriesClubs) return (Vector2)rack.transform.position + Vector2.down * 1.1f;
            }
            return fallback;
        }
    }
}
