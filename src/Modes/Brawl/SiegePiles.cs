using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Modes.Brawl
{
    /// <summary>The supply heaps a siege lays along the walks: copies of a heap already in the map, spaced along every
    /// castle wall and every platformed floor of the siege scene, once the build queue is quiet.</summary>
    public static class SiegePiles
    {
        /// <summary>The spacing of the spots along a walk.</summary>
        private const float Every = 10f;

        /// <summary>Nearer a heap than this, a spot is already taken.</summary>
        private const float Clear = 7f;

        /// <summary>The most heaps laid in one scene.</summary>
        private const int Most = 48;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Hook()
        {
            // Removing first keeps a second hook from laying twice.
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
        }

        private static void Loaded(Scene scene, LoadSceneMode mode)
        {
            // Only the siege scene, and only in play.
            if (scene.name != "SasovSiege" || !Application.isPlaying) return;
            var waiting = new GameObject("Siege Piles");
            // Put into the siege scene, so unloading it takes the waiter along before it lays
            // anything.
            SceneManager.MoveGameObjectToScene(waiting, scene);
            waiting.AddComponent<Waiter>().scene = scene;
        }

        private sealed class Waiter : MonoBehaviour
        {
            private float _until = -1f;
            public Scene scene;

            private void Update()
            {
                // The 90 seconds run from the first Update in unscaled time, so a paused or slowed
                // game does not stretch them.
                if (_until < 0f) _until = Time.unscaledTime + 90f;
                // Whatever the build queue is laying goes up first, and these when it is quiet (or after 90 seconds).
                if (Environment.BuildQueue.Busy && Time.unscaledTime < _until) return;
                SiegePiles.Lay(scene);
                Destroy(gameObject);
            }
        }

        private static void Lay(Scene scene)
        {
            // Active heaps only, in instance id order; the first carrying a heavy in this scene
            // becomes the pattern.
            var supply = Object.FindObjectsByType<Environment.HeavyPile>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
            Environment.HeavyPile template = null;
            foreach (var one in supply)
                if (one && one.heavy && one.gameObject.scene == scene) { template = one; break; }
            if (!template) { Debug.LogWarning("[SiegePiles] no heap in the map to lay more like it"); return; }
            var taken = new List<Vector2>();
            // Every found heap keeps its ground, whatever its scene.
            foreach (var heap in supply)
                if (heap) taken.Add(heap.transform.position);
            var spots = new List<Vector2>();
            foreach (var wall in Environment.CastleWall.All)
            {
                var spline = wall ? wall.GetComponent<UnityEngine.Splines.SplineContainer>() : null;
                if (spline == null || spline.Splines.Count == 0) continue;
                var at = spline.CalculateLength();
                // The first spot 5 in, then every 10: a wall 27 long gets spots at 5, 15 and 25.
                for (float along = 5f; along < at; along += Every)
                {
                    var p = spline.EvaluatePosition(along / at);
                    spots.Add(new Vector2(p.x, p.y));
                }
            }
            // And the platformed floors that are not part of a wall.
            foreach (var floor in Environment.Platform.All)
            {
                // Skips floors with an area, floors that claim no ground, lines of fewer than 2
                // points, and floors under a wall, whose walks the walls already cover.
                if (!floor || floor.HasArea || !floor.claimsGround || floor.line.Count < 2 || floor.GetComponentInParent<Environment.CastleWall>())
                    continue;
                var pitch = 5f; // the first spot half a pitch in
                for (int i = 0; i + 1 < floor.line.Count; i++)
                {
                    Vector2 a = floor.line[i], b = floor.line[i + 1];
                    var leg = Vector2.Distance(a, b);
                    for (; pitch < leg; pitch += Every) spots.Add(Vector2.Lerp(a, b, pitch / leg));
                    // The leftover carries past the corner, so spacing stays 10 along the whole
                    // line: legs of 8 and 12 give spots at 5 on the first and 7 on the second.
                    pitch -= leg;
                }
            }
            var laid = 0;
            foreach (var spot in spots)
            {
                // At most 48 heaps, none within 7 of a heap or a spot already laid. Along one walk
                // the 10 spacing never blocks; crossing walks can.
                if (laid >= Most || Near(taken, spot)) continue;
                // Keeps the pattern's depth and turn.
                var heap = Object.Instantiate(template, new Vector3(spot.x, spot.y, template.transform.position.z), template.transform.rotation);
                SceneManager.MoveGameObjectToScene(heap.gameObject, scene);
                heap.name = template.name + " (laid)";
                taken.Add(spot);
                laid++;
            }
            Debug.Log($"[SiegePiles] {laid} heaps of {template.heavy.name} laid along {spots.Count} spots on the walks");
        }

        private static bool Near(List<Vector2> taken, Vector2 at)
        {
            foreach (var t in taken)
                if ((t - at).sqrMagnitude < Clear * Clear) return true;
            return false;
        }
    }
}
