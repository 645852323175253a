using System.Collections.Generic;
using Core;
using static Core.Enums;
using Player;
using UnityEngine;
using WorldLight;
using Object = UnityEngine.Object;

namespace Environment
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// Weathering for the castle's walls and rock: damp, earth and growth painted up their faces, on one canvas per
    /// wall-like volume near the camera, shown stronger the wetter the ground is.
    /// </summary>
    public class WallWeathering : MonoBehaviour
    {
        /// <summary>
        /// Paint pixels per world unit. A face 2 wide is ceil(2 × 32) = 64 columns.
        /// </summary>
        private const float Pixels = 32;
        private static readonly List<Vector2> Outline = new();
        private static WallWeathering _instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            if (Headless.Active) return; // a server has no canvases to build
            // Only one drawer is made; it is kept across scene loads.
            if (_instance != null) return;
            var drawer = new GameObject("Wall Weathering");
            DontDestroyOnLoad(drawer);
            _instance = drawer.AddComponent<WallWeathering>();
        }

        /// <summary>
        /// Also records volumes that got no canvas (null), so they are not checked again.
        /// </summary>
        private readonly Dictionary<HeightVolume, SpriteRenderer> _done = new();
        private readonly List<HeightVolume> _gone = new();
        private float _nextLook;
        /// <summary>
        /// Below any real wetness, so the first frame always sets the alpha.
        /// </summary>
        private float _wetShown = -1f;

        private void Update()
        {
            using (BuildTimes.Time("Wall weathering")) TimedUpdate();
        }

        private void TimedUpdate()
        {
            // How wet the weather has the ground.
            float weatherWet = Mathf.Lerp(0.7f, 1f, World.GroundWet.Level);
            if (!Mathf.Approximately(_wetShown, weatherWet))
            {
                _wetShown = weatherWet;
                foreach (var done in _done)
                    if (done.Value != null && !Mathf.Approximately(done.Value.color.a, weatherWet))
                        done.Value.color = new Color(1f, 1f, 1f, weatherWet);
            }

            if (Time.time < _nextLook) return; // the scan below runs a few times a second, the timer above every frame
            _nextLook = Time.time + 0.4f;
            // One volume near the camera is weathered per look.
            var camera = Camera.main;
            if (camera == null || !camera.orthographic) return;
            _gone.Clear();
            foreach (var done in _done)
                if (done.Key == null) { _gone.Add(done.Key); if (done.Value != null) Destroy(done.Value.transform.root.gameObject); }
            foreach (var dead in _gone) _done.Remove(dead);
            // Size plus 4 is the vertical reach, tested against y. Size × aspect plus 4 is the
            // horizontal reach, tested against x. For example, size 5 and aspect 1.6 give 9 up and
            // down and 12 across.
            float across = camera.orthographicSize + 4f, upAndDown = camera.orthographicSize * camera.aspect + 4f;
            var at = (Vector2)camera.transform.position;
            foreach (var volume in HeightVolume.All)
            {
                if (volume == null || _done.ContainsKey(volume)) continue;
                var point = (Vector2)volume.transform.position;
                if (Mathf.Abs(point.x - at.x) > upAndDown || Mathf.Abs(point.y - at.y) > across) continue;
                var weathered = Weathers(volume) ? Weather(volume) : null;
                _done[volume] = weathered;
                // A new canvas needs the current wetness here, because the pass above runs only
                // when wetness changes.
                if (weathered != null && _wetShown >= 0f) weathered.color = new Color(1f, 1f, 1f, _wetShown);
                // One volume per look spreads the building cost over time.
                return;
            }
        }

        private static bool Weathers(HeightVolume volume)
        {
            // Only walled volumes standing on the ground and at least 0.3 high.
            if (!volume.isActiveAndEnabled || volume.OnBody || volume.ignoredByHits || !volume.HasWalls || volume.baseHeight > 0.01f || volume.height < 0.3f)
                return false;
            if (volume.material != HitMaterial.Wood && volume.material != HitMaterial.Stone) return false;
            if (volume.GetComponent<Building>() != null || volume.GetComponentInParent<Cliff>() != null)
                return false;
            var roof = SortingLayer.NameToID("Roof");
            // At least one seen sprite must be off the Roof layer.
            foreach (var look in volume.SeenSprites())
                if (look != null && look.sortingLayerID != roof) return true;
            return false;
        }

        private static SpriteRenderer Weather(HeightVolume volume)
        {
            volume.WorldPoints(Outline);
            if (Outline.Count < 2) return null;
            var canvas = BloodCanvas.OwnedOnVolume(volume, false, false);
            if (canvas == null) return null;
            bool rock = volume.material == HitMaterial.Stone;
            // The winding sign keeps the normal pointing outward whichever way the points run.
            float wind = HeightVolume.Winding(Outline) >= 0f ? 1f : -1f;
            // Taken from position, so the same volume gets the same noise. The Random draws below
            // are not seeded, so their details differ each time.
            float seed = (volume.transform.position.x * 7.1f + volume.transform.position.y * 3.3f) % 100f;
            for (int i = 0; i < Outline.Count; i++)
            {
                Vector2 a = Outline[i], b = Outline[(i + 1) % Outline.Count];
                Vector2 delta = b - a;
                Vector2 outward = new Vector2(delta.y, -delta.x).normalized * wind;
                if (outward.y > -0.3f || Mathf.Abs(delta.x) < 0.05f) continue; // only the faces turned down towards the view, and no slivers
                Face(canvas, a, b, volume.height, rock, seed);
            }
            canvas.Flush();
            return canvas.GetComponent<SpriteRenderer>();
        }

        /// <summary>
        /// Paints one face of an edge, column by column: earth at the bottom, growth above it, damp fading up, and the odd streak.
        /// </summary>
        private static void Face(BloodCanvas canvas, Vector2 a, Vector2 b, float high, bool stone, float seed)
        {
            if (a.x > b.x) (a, b) = (b, a); // along the face whichever end got named first
            int columns = Mathf.CeilToInt((b.x - a.x) * Pixels);
            // For example, high 2 gives floor(64) - 1 = 63 rows.
            int rows = Mathf.FloorToInt(high * Pixels) - 1;
            for (int x = 0; x <= columns; x++)
            {
                float along = columns > 0 ? (float)x / columns : 0f;
                Vector2 column = Vector2.Lerp(a, b, along);
                float world = column.x;
                // How far up the damp climbs, varying along the face.
                float wet = Mathf.Lerp(0.14f, 0.42f, Mathf.PerlinNoise(world * 0.9f + seed, seed * 0.3f)) * high;
                int to = Mathf.Min(rows, Mathf.RoundToInt(wet * Pixels));
                // How high the growth reaches: more on stone, less on wood.
                int dead = stone
                    ? Mathf.RoundToInt(Mathf.Lerp(0f, 7f, Mathf.Clamp01((Mathf.PerlinNoise(world * 1.7f + seed, 4.2f) - 0.45f) * 3f)))
                    : Mathf.RoundToInt(Mathf.Lerp(0f, 4f, Mathf.Clamp01((Mathf.PerlinNoise(world * 1.7f + seed, 4.2f) - 0.55f) * 3f)));
                // The integer maximum is exclusive, so this is 1 to 3 rows.
                int grassy = Random.Range(1, 4); // the low edge of earth
                for (int y = 0; y < to; y++)
                {
                    Vector2 spot = column + new Vector2(0f, (y + 0.5f) / Pixels);
                    float level = (float)y / Mathf.Max(1, to);
                    Color32 paint;
                    if (y < grassy) paint = new Color32((byte)58, (byte)44, (byte)30, (byte)Random.Range(120, 170)); // warm damp earth against the ground
                    else if (y < dead && Random.value < 0.80f) // growth, lighter at its top
                        paint = y == dead - 1 || Random.value < 0.18f ? new Color32((byte)92, (byte)114, (byte)50, (byte)230) : new Color32((byte)56, (byte)76, (byte)34, (byte)220);
                    else
                    {
                        // The random factor goes up to 1.1, so the alpha tops out near 104.
                        float fade = Mathf.Pow(1f - level, 1.4f) * Mathf.Lerp(0.70f, 1.10f, Random.value);
                        paint = new Color32((byte)24, (byte)22, (byte)16, (byte)(fade * 95)); // wetness: a faint dark wash fading up the wall
                    }
                    // Nearly clear paint is skipped.
                    if (paint.a > 6) canvas.Paint(spot, paint);
                }
                if (Random.value < 0.03f) // the odd streak down it
                {
                    // A streak runs down from the top and stops where the damp reaches.
                    int streak = Mathf.RoundToInt(Random.Range(0.2f, 0.6f) * rows);
                    for (int y = 0; y < streak; y++)
                    {
                        int past = rows - y;
                        if (past <= to) break;
                        canvas.Paint(column + new Vector2(0f, (past + 0.5f) / Pixels), new Color32((byte)22, (byte)20, (byte)16, (byte)Mathf.Lerp(60, 10, (float)y / Mathf.Max(1, streak))));
                    }
                }
            }
        }
    }
}
