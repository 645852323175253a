using System;
using Interaction;
using Player;
using Saving;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Alpha
{
    /// <summary>
    /// Puts a quiver below the bow's rack and a bolt case below the crossbow's
    /// on the Test Map when it is played offline, each filled to capacity.
    /// </summary>
    public static class TestMapQuivers
    {
        /// <summary>
        /// Registered before any scene loads, so the first scene is caught too.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Hook()
        {
            // Unhooking first keeps the handler to a single registration.
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
        }

        private static void Loaded(Scene scene, LoadSceneMode mode)
        {
            // Only the Test Map in play mode and offline.
            if (!Application.isPlaying || scene.name != "ArenaAlpha"
                || Net.Authority.Online) return;

            // A failure is logged as a warning and the scene still loads.
            try { Lay(scene); }
            catch (Exception error)
            {
                Debug.LogWarning("[Alpha] the Test Map's quivers could not be laid out: " + error.Message);
            }
        }

        private static void Lay(Scene scene)
        {
            // Any Quiver in this scene, active or not, stops both placements, the bolt case's
            // included.
            foreach (var existing in UnityEngine.Object.FindObjectsByType<Quiver>(FindObjectsInactive.Include))
                if (existing.gameObject.scene == scene) return;

            // Beside the bow and the crossbow, laid just under their racks;
            // a scene that already holds a quiver is left alone.
            var at = new Vector2(-6f, 1f);
            // These zeros mean nothing on their own; the have flags say whether a rack was found.
            var foundBow = Vector2.zero;
            var foundCrossbow = Vector2.zero;
            var haveBow = false;
            var haveCrossbow = false;
            // Inactive racks are skipped. The first rack holding each weapon wins, and one rack
            // can count for both.
            foreach (var rack in UnityEngine.Object.FindObjectsByType<WeaponRack>(FindObjectsInactive.Exclude))
            {
                if (rack.gameObject.scene != scene) continue;

                if (!haveBow && rack.GetComponentInChildren<BowWeapon>(true) != null)
                {
                    foundBow = rack.transform.position;
                    haveBow = true;
                }
                if (!haveCrossbow && rack.GetComponentInChildren<CrossbowWeapon>(true) != null)
                {
                    foundCrossbow = rack.transform.position;
                    haveCrossbow = true;
                }
            }
            // Under the bow's rack, else the crossbow's; with neither, at the
            // fallback spot.
            if (haveBow || haveCrossbow)
                at = (haveBow ? (Vector2)foundBow : (Vector2)foundCrossbow) + Vector2.down * 1.1f;

            // The quiver sits 0.35 left of the spot. With a bow rack at (2, 3), it lands at (1.65,
            // 1.9).
            Place("Quiver", at + Vector2.left * 0.35f, scene);
            // Under the crossbow's rack when there is one, else beside the quiver. With only a bow
            // rack at (2, 3), this gives (2.35, 1.9).
            Place("BoltCase", (haveCrossbow ? (Vector2)foundCrossbow + Vector2.down * 1.1f : at)
                + Vector2.right * 0.35f, scene);
        }

        private static void Place(string name, Vector2 at, Scene scene)
        {
            var prefab = Content.Prefab("thing/" + name);
            if (prefab == null) return;

            var placed = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            placed.name = prefab.name;
            if (placed.scene != scene) SceneManager.MoveGameObjectToScene(placed, scene);
            var carried = placed.GetComponentInChildren<WeaponPickup>(true);
            if (carried != null) carried.Drop(at);

            // Filled to capacity.
            var pile = placed.GetComponentInChildren<Quiver>(true);
            // Only a prefab holding a Quiver is filled; others are left as they come.
            if (pile != null) pile.SetCount(pile.capacity);
        }
    }
}
