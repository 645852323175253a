using System.Collections.Generic;
using static Modding.ModSieges;
using UnityEngine;
using WorldLight;

namespace Modes.Brawl
{
    /// <summary>A siege's standing cover pieces (Modding.ModSieges). They are put up once each time the battle's scene
    /// comes round, and the previous lot is taken down first.</summary>
    public class SiegeCover : MonoBehaviour
    {
        /// <summary>
        /// Depth on the ground is drawn at this fraction of its length on screen, so a footprint
        /// reads as seen from above at a slant.
        /// </summary>
        private const float Squash = .4f;

        private static SiegeCover _instance;
        /// <summary>
        /// The pieces of the last put, all destroyed at the start of the next one.
        /// </summary>
        private static readonly List<GameObject> Up = new();
        /// <summary>
        /// One sway material per whole strength from 1 to 10, shared by every piece of that
        /// strength.
        /// </summary>
        private static readonly Dictionary<int, Material> Winds = new();
        /// <summary>
        /// The scene the cover was last put up in. Any scene load clears it, so arriving again in
        /// the same scene puts the cover up again.
        /// </summary>
        private static string _scene;

        /// <summary>After the first scene loads: one holder that lives across scenes.</summary>
        [RuntimeInitializeOnLoadMethod]
        private static void Appear()
        {
            // Only one holder; a second call leaves the first in place.
            if (_instance) return;
            var holder = new GameObject("Siege Cover");
            DontDestroyOnLoad(holder);
            _instance = holder.AddComponent<SiegeCover>();
            // Clearing on every load lets the next Update put the cover up afresh.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += delegate { _scene = null; };
        }

        /// <summary>
        /// Runs before any scene loads, so the holder, scene and list start empty even when statics
        /// survive between plays.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { _instance = null; _scene = null; Up.Clear(); }

        private void Update()
        {
            var siege = ArenaRules.Current?.ModSiege;
            var map = ArenaMap.Current;
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            // Waits for a siege with cover, a map, and the map's own scene being active, then puts
            // up once per arrival.
            if (siege == null || siege.Cover.Count == 0 || map == null || scene.name != map.Scene || _scene == scene.name) return;
            _scene = scene.name;
            Put(siege, map);
        }

        private static void Put(Modding.ModSieges.Siege siege, ArenaMap map)
        {
            // Pieces from an unloaded scene are already destroyed and test false, so they are
            // skipped.
            foreach (var old in Up) if (old) Destroy(old);
            Up.Clear();
            // The pieces adopt the sprite material and sorting of a marked object already on the stage.
            SpriteRenderer like = null;
            // Stops at the first mark whose renderer has a material.
            foreach (var mark in FindObjectsByType<Core.NavMark>(FindObjectsSortMode.None))
                if (mark.TryGetComponent(out like) && like.sharedMaterial != null) break;
            foreach (var put in siege.Cover)
                Up.Add(Make(put, map.Centre, like));
            ArenaGround.Forget();
            Debug.Log($"[Siege] {siege.Title}: {Up.Count} pieces of cover put up on {map.Title}");
        }

        /// <summary>A wind sway material of the right strength for the piece, shared by the pieces of that strength.</summary>
        private static Material Swaying(float sway)
        {
            // For example sway .34 gives 3, 2 gives 10, and anything at .05 or below gives 1, so
            // wind strength runs from .3 to 3.
            var strength = Mathf.Clamp(Mathf.RoundToInt(sway * 10f), 1, 10); // whole steps from 1 to 10
            // A cached material that was destroyed tests false and is made again.
            if (Winds.TryGetValue(strength, out var made) && made) return made;
            var shader = Shader.Find("Shader Graphs/WindShaderNew");
            if (shader == null) return null; // without the shader the piece still stands, unswayed
            made = new Material(shader) { name = "Cover sway " + strength };
            made.SetFloat("_Amount", .3f);
            made.SetFloat("_Height", .25f);
            made.SetFloat("_WindSpeed", .5f);
            made.SetFloat("_WindStrength", .3f * strength);
            Winds[strength] = made;
            return made;
        }

        private static GameObject Make(CoverAt at, Vector2 centre, SpriteRenderer like)
        {
            var piece = at.Piece;
            // Wraps any heading, negative ones too, into a valid index: with 4 headings, -1 gives
            // 3 and 9 gives 1.
            var id = ((at.Heading % piece.Headings.Length) + piece.Headings.Length) % piece.Headings.Length;
            var go = new GameObject(piece.Name);
            go.SetActive(false); // the volume reads its points on appearing
            // Positions are offsets from the map's centre.
            go.transform.position = centre + at.At;
            var look = go.AddComponent<SpriteRenderer>();
            look.sprite = piece.Headings[id];
            if (like)
            {
                look.sharedMaterial = like.sharedMaterial;
                look.sortingLayerID = like.sortingLayerID;
                look.sortingOrder = like.sortingOrder;
            }
            if (piece.Sway > 0f && Swaying(piece.Sway) is Material sway)
                look.sharedMaterial = sway; // the sorting stays, the material is this piece's sway
            // No height: scenery only, nothing blocks.
            if (piece.Size.z <= 0f)
            {
                go.SetActive(true);
                return go;
            }
            // Each heading is an equal slice of a turn: with 4 headings, index 1 is a quarter
            // turn.
            var angle = id * Mathf.PI * 2f / piece.Headings.Length;
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            // Turns the footprint corner by the heading, then squashes its depth. Heading 0 with
            // Size (2, 1) gives corners (±1, ±.2).
            Vector2 Corner(float x, float z) =>
                new(x * cos - z * sin, (x * sin + z * cos) * Squash);
            // Size.x is the width, Size.y the depth on the ground, and Size.z the height.
            float half = piece.Size.x / 2f, depth = piece.Size.y / 2f;
            var outline = new[]
            {
                Corner(-half, -depth), Corner(half, -depth), Corner(half, depth), Corner(-half, depth),
            };
            // A blocking outline and a height volume of the piece's height.
            var block = go.AddComponent<PolygonCollider2D>();
            block.SetPath(0, outline);
            // Marked like the stage's objects, so searches for marks find the piece.
            go.AddComponent<Core.NavMark>();
            var wall = go.AddComponent<HeightVolume>();
            wall.shape = HeightVolume.Shape.Polygon;
            wall.points = new List<Vector2>(outline);
            wall.height = piece.Size.z;
            wall.material = piece.Material;
            // Activated only now, after the outline, points and height are all set.
            go.SetActive(true);
            return go;
        }
    }
}
