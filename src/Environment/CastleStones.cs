using System;
using System.Collections.Generic;
using Modes;
using Modes.Rp;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Splines;

namespace Environment
{
    /// Once a scene is loaded and its castle has been built, a heap of stones is put along
    /// whatever part of a castle's walkable, battlemented wall has none within a few metres,
    /// up to a most per scene. Only in role-play mode. The heaps put out to begin with aren't
    /// touched, whatever's near them.
    public static class CastleStones
    {
        // How far apart along a wall the heaps go.
        private const float Every = 12f;

        // And no new one where there's one already.
        private const float Clear = 7f;

        // Most laid per scene.
        private const int Most = 40;

        private const string StoneName = "Stone";

        /// <summary>
        /// SubsystemRegistration runs at each play start, also when domain reload is off and the
        /// last run's subscription is still in place.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Hook()
        {
            // Unhooked first, so it's never hooked twice.
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
        }

        private static bool On => GameModes.Current is RpMode;

        private static void Loaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads and edit mode lay nothing.
            if (mode != LoadSceneMode.Single || !Application.isPlaying || !On)
                return;

            GameObject holder = new GameObject("Castle Stones");
            // Moved into the loaded scene so it is unloaded with that scene and not left in
            // whichever scene is active.
            SceneManager.MoveGameObjectToScene(holder, scene);
            holder.AddComponent<Waiter>().scene = scene;
        }

        /// Puts the loose stone by the walls, under the given holder.
        private static void Lay(Scene scene, Transform under)
        {
            // The first throwable Heavy named Stone is the template. Without one, or without its
            // sprite, no heaps are laid.
            Heavy stone = null;
            foreach (Heavy heavy in Heavy.All)
            {
                if (heavy != null && heavy.name == StoneName && heavy.Throwable)
                {
                    stone = heavy;
                    break;
                }
            }
            if (stone == null || stone.look == null)
                return;

            // Existing piles, and every heap laid below, block new spots within Clear.
            List<Vector2> taken = new List<Vector2>();
            foreach (HeavyPile pile in HeavyPile.All)
            {
                if (pile != null)
                    taken.Add(pile.transform.position);
            }

            // The walls are measured along their line, and a heap's put down in the middle
            // of every stride.
            List<CastleWall> wallpaths = new List<CastleWall>();
            foreach (CastleArea area in CastleArea.All)
            {
                if (area == null || area.gameObject.scene != scene)
                    continue;
                foreach (CastleWall wall in area.walls)
                {
                    if (wall != null && wall.walkable && wall.battlements != CastleWall.Side.None
                        && !wallpaths.Contains(wall))
                        wallpaths.Add(wall);
                }
            }
            // Each wall counted once, in a fixed order: by x first, ties by y.
            wallpaths.Sort((a, b) => {
                Vector2 atA = a.transform.position, atB = b.transform.position;
                // Once Most heaps are laid, the remaining spots are skipped, so this order decides
                // which walls get heaps then.
                return atA.x == atB.x ? atA.y.CompareTo(atB.y) : atA.x.CompareTo(atB.x);
            });

            List<Vector2> spots = new List<Vector2>();
            foreach (CastleWall wall in wallpaths)
            {
                SplineContainer line = wall.GetComponent<SplineContainer>();
                if (line == null || line.Splines.Count == 0)
                    continue;
                float length = line.CalculateLength();
                StonesAlong.Spots(length, Every, spots,
                    d => {
                        var point = line.EvaluatePosition(d / length);
                        return new Vector2(point.x, point.y);
                    });
            }

            int laid = 0;
            foreach (Vector2 at in spots)
            {
                // Spots along one wall are Every (12) apart along the line. Only a sharp bend or
                // another wall brings two within Clear (7).
                if (laid >= Most || StonesAlong.Near(taken, at, Clear))
                    continue;
                Make(stone, at, under);
                taken.Add(at);
                laid++;
            }
            if (laid > 0)
                Debug.Log($"[{nameof(CastleStones)}] {laid} heaps of stones laid along {wallpaths.Count} castle walls");
        }

        // A loose heap: six stones a shade apart, some flipped, each drawn over the one before.
        private static readonly (int, int, bool)[] Heap =
        {
            (-7, 0, false), (0, -1, true), (7, 0, false), (-4, 5, true), (4, 5, false), (0, 9, false),
        };

        private static void Make(Heavy stone, Vector2 at, Transform under)
        {
            GameObject pile = new GameObject("Stone Pile (laid)") { layer = 2 };
            pile.transform.SetParent(under, false);
            pile.transform.position = new Vector3(at.x, at.y, 0f);
            // The six sprites sort as one unit against the scene. Their sortingOrder only orders
            // them within the heap.
            pile.AddComponent<SortingGroup>();
            CircleCollider2D body = pile.AddComponent<CircleCollider2D>();
            body.isTrigger = true;
            body.radius = 0.45f;

            GameObject look = new GameObject("Heap");
            look.transform.SetParent(pile.transform, false);
            for (int i = 0; i < Heap.Length; i++)
            {
                var (dx, dy, flip) = Heap[i];
                GameObject part = new GameObject(StoneName);
                part.transform.SetParent(look.transform, false);
                // Offsets are in 32nds of a unit, lifted by 0.12. The top stone (0, 9) sits at 9 /
                // 32 + 0.12 ≈ 0.40.
                part.transform.localPosition = new Vector3(dx / 32f, dy / 32f + 0.12f, 0f);
                SpriteRenderer drawing = part.AddComponent<SpriteRenderer>();
                drawing.sprite = stone.look;
                drawing.flipX = flip;
                drawing.sortingOrder = i;
            }

            HeavyPile heavy = pile.AddComponent<HeavyPile>();
            heavy.heavy = stone;
            heavy.look = look.transform;
        }

        /// Waits until the build queue is done (or a while has passed), then lays once.
        private sealed class Waiter : MonoBehaviour
        {
            public Scene scene;

            private float _until = -1f;

            private void Update()
            {
                // The deadline is set on the first Update and measured in unscaled time, so a
                // paused timeScale doesn't stretch it.
                if (_until < 0f)
                    _until = Time.unscaledTime + 90f;       // a queue stuck mid-build can't wait forever
                if (BuildQueue.Busy && Time.unscaledTime < _until)
                    return;
                Lay(scene, transform);
                // Disabled so the heaps are laid only once.
                enabled = false;
            }
        }
    }

}
