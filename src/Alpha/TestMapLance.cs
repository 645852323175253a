using Player;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Alpha
{
    /// On the Test Map, when it is played offline, lays a lance on the ground and stands a horse out in the grass, unless the scene already has them.
    public static class TestMapLance
    {
        const string Spot = "Lance Horse Spot";
        static readonly Vector2 LanceAt = new Vector2(-9f, -4.8f);
        static readonly Vector2 HorseAt = new Vector2(-6f, -7.5f);

        /// <summary>
        /// This runs before any scene loads, including when domain reload is off. Removing the
        /// handler before adding it keeps it from ever being added twice.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Hook()
        {
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
        }

        static void Loaded(Scene scene, LoadSceneMode mode)
        {
            // Only in play, only on that scene and only offline. Additive loads count too.
            if (!Application.isPlaying || scene.name != "ArenaAlpha" || Net.Authority.Online) return;
            // A failure is logged rather than thrown, so the scene's load is not cut short.
            try { Lay(scene); }
            catch (System.Exception e) { Debug.LogWarning("[Alpha] the Test Map's lance could not be laid out: " + e.Message); }
        }

        /// The horse is made from the prefab of a RandomHorse already in the scene.
        static void Lay(Scene scene)
        {
            bool hasLance = false, hasHorse = false;
            GameObject horsePrefab = null;

            foreach (LyingLance l in Object.FindObjectsByType<LyingLance>(FindObjectsInactive.Include))
                hasLance |= l.gameObject.scene == scene;

            foreach (RandomHorse h in Object.FindObjectsByType<RandomHorse>(FindObjectsInactive.Include))
            {
                if (h.gameObject.scene != scene) continue;
                // The first RandomHorse found supplies the prefab.
                horsePrefab = horsePrefab != null ? horsePrefab : h.horsePrefab;
                // Only a horse at the named spot counts as already there. Other RandomHorses just
                // supply the prefab.
                hasHorse |= h.gameObject.name == Spot;
            }

            if (!hasLance) Made("Lance", LanceAt, scene).AddComponent<LyingLance>();

            // With no RandomHorse in the scene, there is no prefab, and no horse is made.
            if (!hasHorse && horsePrefab != null)
                RandomHorse.Make(horsePrefab, HorseAt, 0.6f, Made(Spot, HorseAt, scene).transform);
        }

        static GameObject Made(string name, Vector2 at, Scene scene)
        {
            GameObject g = new GameObject(name);
            // A new object goes into the active scene, which after an additive load may not be the
            // loaded one.
            if (g.scene != scene) SceneManager.MoveGameObjectToScene(g, scene);
            g.transform.position = at;
            return g;
        }
    }
}
