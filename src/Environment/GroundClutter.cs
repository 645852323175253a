using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// What lies loose on the ground: the leaf litter of the woods, and the clippings of grass, petals
    /// and leaves that are thrown up, fall and come to lie. Feet, hooves and falling bodies sweep it
    /// aside; a building, cliff or patch of ground laid over it has it painted again. Litter is kept
    /// per cell, worked out from the ground the first time a cell is asked for.
    /// </summary>
    public class GroundClutter : MonoBehaviour
    {
        /// <summary>The size of a cell of litter, in world units.</summary>
        private const float Cell = 0.5f;

        /// <summary>How much a clipping adds to the litter of the cell it lands in.</summary>
        private const float Lands = 0.01f;

        /// <summary>How fast clippings fall, in units a second squared.</summary>
        private const float Gravity = 9f;

        /// <summary>At most this many clippings are in the air; the oldest land at once past it.</summary>
        private const int MostFlying = 512;

        /// <summary>How many queued areas are painted again each frame.</summary>
        private const int RepaintsPerFrame = 4;

        private struct Clip
        {
            public Vector2 at;
            public float height;
            public Vector2 velocity;
            public float rise;
            public Color32 colour;
            public float wait;
        }

        private static GroundClutter _instance;
        private static readonly Dictionary<Vector2Int, float> Litter = new Dictionary<Vector2Int, float>();
        private static readonly List<Clip> Flying = new List<Clip>();
        private static readonly Queue<Rect> Repaints = new Queue<Rect>();

        /// <summary>Whether areas are still waiting to be painted again.</summary>
        public static bool Busy => Repaints.Count > 0;

        private static void Ensure()
        {
            if (_instance != null || !Application.isPlaying) return;
            var go = new GameObject("Ground Clutter") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<GroundClutter>();
        }

        /// <summary>Has the litter within an area worked out again from the ground, over the next frames.</summary>
        public static void Repaint(Rect area)
        {
            if (area.width <= 0f || area.height <= 0f) return;
            Repaints.Enqueue(area);
            Ensure();
            if (!Application.isPlaying) Forget(Repaints.Dequeue());
        }

        private static void Forget(Rect area)
        {
            Vector2Int low = CellOf(area.min), high = CellOf(area.max);
            for (int y = low.y; y <= high.y; y++)
                for (int x = low.x; x <= high.x; x++)
                    Litter.Remove(new Vector2Int(x, y));
        }

        private static Vector2Int CellOf(Vector2 at) =>
            new Vector2Int(Mathf.FloorToInt(at.x / Cell), Mathf.FloorToInt(at.y / Cell));

        /// <summary>The litter a cell holds from the ground alone: leaves under the woods, thicker in
        /// patches; none on roads, in water or under cover.</summary>
        private static float Ground(Vector2Int cell)
        {
            Vector2 at = new Vector2((cell.x + 0.5f) * Cell, (cell.y + 0.5f) * Cell);
            if (Road.EdgeDistance(at) < 0f || WaterArea.DepthAt(at) > 0.01f || Platform.At(at) != null) return 0f;
            float wood = ForestArea.Depth(at, out bool on);
            if (!on) return 0f;
            float patch = Mathf.PerlinNoise(at.x * 0.3f + 11f, at.y * 0.3f + 29f);
            // Even the edge of a wood has some leaves down.
            return Mathf.Clamp01((0.25f + wood * 0.75f) * (0.5f + patch));
        }

        private static float Amount(Vector2Int cell)
        {
            if (!Litter.TryGetValue(cell, out float amount))
                Litter[cell] = amount = Ground(cell);
            return amount;
        }

        /// <summary>How much leaf litter lies at a point, 0 to 1.</summary>
        public static float LeafLitter(Vector2 at) => Amount(CellOf(at));

        /// <summary>
        /// Throws up a clipping from a point at a height: a blade, a petal, a leaf of the colour given,
        /// flung as thrown; it hangs wait seconds first (below 0, none), then falls and lies.
        /// </summary>
        public static void Clipping(Vector2 from, float height, Color32 colour, Vector2 thrown, float wait)
        {
            if (!Application.isPlaying) return;
            Ensure();
            if (Flying.Count >= MostFlying)
            {
                Land(Flying[0]);
                Flying.RemoveAt(0);
            }
            Flying.Add(new Clip
            {
                at = from, height = Mathf.Max(0f, height), velocity = thrown,
                rise = thrown.magnitude * 0.5f, colour = colour, wait = Mathf.Max(0f, wait)
            });
        }

        private static void Land(Clip clip)
        {
            var cell = CellOf(clip.at);
            Litter[cell] = Mathf.Clamp01(Amount(cell) + Lands);
        }

        /// <summary>Clears the litter from around a point, by amount (1 all of it), thinning toward
        /// the edge of the reach.</summary>
        public static void Sweep(Vector2 at, float reach, float amount)
        {
            if (reach <= 0f || amount <= 0f) return;
            Vector2Int low = CellOf(at - Vector2.one * reach), high = CellOf(at + Vector2.one * reach);
            for (int y = low.y; y <= high.y; y++)
                for (int x = low.x; x <= high.x; x++)
                {
                    var cell = new Vector2Int(x, y);
                    Vector2 middle = new Vector2((x + 0.5f) * Cell, (y + 0.5f) * Cell);
                    float near = 1f - Mathf.Clamp01(Vector2.Distance(middle, at) / (reach + Cell * 0.5f));
                    if (near <= 0f) continue;
                    Litter[cell] = Amount(cell) * (1f - Mathf.Clamp01(amount) * near);
                }
        }

        /// <summary>A foot comes down: the leaves under it rustle up a little and lie pressed.</summary>
        public static void Step(Vector2 at, float strength)
        {
            float leaves = LeafLitter(at);
            if (leaves <= 0.1f || strength <= 0f) return;
            int count = Mathf.Min(3, Mathf.RoundToInt(leaves * strength * 3f));
            for (int i = 0; i < count; i++)
                Clipping(at + Random.insideUnitCircle * 0.1f, 0f, LeafColour,
                    Random.insideUnitCircle * 0.4f * strength, -1f);
            Sweep(at, 0.15f, 0.05f * strength);
        }

        /// <summary>A hoof strikes going a way: leaves are kicked out behind it.</summary>
        public static void Hoof(Vector2 at, Vector2 going, float strength)
        {
            float leaves = LeafLitter(at);
            if (leaves <= 0.1f || strength <= 0f) return;
            int count = Mathf.Min(5, Mathf.RoundToInt(leaves * strength * 5f));
            for (int i = 0; i < count; i++)
                Clipping(at + Random.insideUnitCircle * 0.15f, 0f, LeafColour,
                    -going * Random.Range(0.1f, 0.3f) + Random.insideUnitCircle * 0.5f * strength, -1f);
            Sweep(at, 0.25f, 0.1f * strength);
        }

        private static readonly Color32 LeafColour = new Color32(121, 84, 40, 255);

        private void Update()
        {
            for (int n = 0; n < RepaintsPerFrame && Repaints.Count > 0; n++) Forget(Repaints.Dequeue());

            float dt = Time.deltaTime;
            for (int i = Flying.Count - 1; i >= 0; i--)
            {
                var clip = Flying[i];
                if (clip.wait > 0f)
                {
                    clip.wait -= dt;
                    Flying[i] = clip;
                    continue;
                }
                clip.at += clip.velocity * dt;
                clip.rise -= Gravity * dt;
                clip.height += clip.rise * dt;
                // The air slows it as it goes.
                clip.velocity *= Mathf.Clamp01(1f - 2f * dt);
                if (clip.height <= 0f)
                {
                    Land(clip);
                    Flying.RemoveAt(i);
                    continue;
                }
                Flying[i] = clip;
            }
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }
    }
}
