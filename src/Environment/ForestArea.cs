using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment
{
    /// <summary>
    /// A wood filling this object's closed spline: trees of the kinds and heights given, spacing
    /// apart, grown a few a frame so a wood coming into view does not stall the frame. Foliage areas
    /// that clear trees keep it off. The depth of the wood at a point - 0 at its edge, 1 deepAt in -
    /// is what hunters, foragers and bandits ask of it.
    /// </summary>
    [RequireComponent(typeof(SplineContainer))]
    [ExecuteAlways]
    public class ForestArea : MonoBehaviour
    {
        [Tooltip("The sheet the trees' parts are on, and its bump map.")]
        public Texture2D sheet;
        public Texture2D bumps;

        [Tooltip("The kinds of tree that grow here.")]
        public ProceduralTree.Kinds kinds = ProceduralTree.Kinds.Green | ProceduralTree.Kinds.Pale;

        [Tooltip("How tall its trees may be, world units - the shortest and the tallest.")]
        public Vector2 tall = new Vector2(4f, 12f);

        [Tooltip("How far apart its trees stand."), Min(0.5f)]
        public float spacing = 2.5f;

        [Tooltip("How far in from its edge the wood is at its deepest."), Min(0.5f)]
        public float deepAt = 10f;

        [Tooltip("Which wood this is: the same seed in the same place grows the same trees.")]
        public int seed;

        /// <summary>How many trees are grown in one frame while playing.</summary>
        private const int PerFrame = 24;

        /// <summary>Every enabled wood, at most once each.</summary>
        public static readonly List<ForestArea> All = new List<ForestArea>();

        /// <summary>The last frame any wood grew trees on.</summary>
        public static int GrownOnFrame = -1;

        private SplineContainer _spline;
        private readonly List<Vector2> _outline = new List<Vector2>();
        private Rect _reach;
        private readonly List<Vector2> _toGrow = new List<Vector2>();
        private readonly List<GameObject> _trees = new List<GameObject>();
        private int _grown;
        private bool _going;

        /// <summary>Whether it still has trees to grow.</summary>
        public bool Pending => !_going && _grown < _toGrow.Count;

        private void OnEnable()
        {
            _going = false;
            _spline = GetComponent<SplineContainer>();
            if (!All.Contains(this)) All.Add(this);
            Lay();
        }

        private void OnDisable()
        {
            All.Remove(this);
            Clear();
        }

        /// <summary>It is about to be taken away: it grows nothing more.</summary>
        public void GoingAway()
        {
            _going = true;
            _toGrow.Clear();
            _grown = 0;
        }

        private void Lay()
        {
            Clear();
            _outline.Clear();
            _reach = default;
            if (_spline == null || _spline.Splines == null || _spline.Splines.Count == 0 || _spline.Spline.Count < 3) return;
            var length = _spline.CalculateLength(0);
            var steps = Mathf.Clamp(Mathf.CeilToInt(length / 0.5f), 3, 2000);
            for (var i = 0; i < steps; i++) _outline.Add((Vector3)_spline.EvaluatePosition(0, (float)i / steps));
            Vector2 low = _outline[0], high = _outline[0];
            foreach (var p in _outline)
            {
                low = Vector2.Min(low, p);
                high = Vector2.Max(high, p);
            }
            _reach = Rect.MinMaxRect(low.x, low.y, high.x, high.y);

            // A jittered grid, seeded off the wood and the cell, so it grows the same each time.
            for (float y = _reach.yMin; y <= _reach.yMax; y += spacing)
                for (float x = _reach.xMin; x <= _reach.xMax; x += spacing)
                {
                    uint h = Hash((uint)(Mathf.RoundToInt(x * 8f) * 73856093 ^ Mathf.RoundToInt(y * 8f) * 19349663 ^ seed * 83492791));
                    var at = new Vector2(x + ((h & 1023u) / 1023f - 0.5f) * spacing * 0.8f,
                        y + (((h >> 10) & 1023u) / 1023f - 0.5f) * spacing * 0.8f);
                    if (!Enclosed(at)) continue;
                    var area = FoliageArea.At(at);
                    if (area != null && area.clearsTrees) continue;
                    _toGrow.Add(at);
                }
            if (!Application.isPlaying) Grow(int.MaxValue);
        }

        private void Update()
        {
            if (Pending) Grow(PerFrame);
        }

        private void Grow(int most)
        {
            int made = 0;
            for (; _grown < _toGrow.Count && made < most; _grown++, made++)
            {
                var tree = new GameObject("Forest Tree") { hideFlags = HideFlags.DontSave };
                tree.transform.SetParent(transform, false);
                tree.transform.position = _toGrow[_grown];
                _trees.Add(tree);
                tree.AddComponent<ProceduralTree>().Plant(sheet, bumps, kinds, tall, 0);
            }
            if (made > 0) GrownOnFrame = Time.frameCount;
        }

        private void Clear()
        {
            foreach (var tree in _trees)
            {
                if (tree == null) continue;
                if (Application.isPlaying) Destroy(tree);
                else DestroyImmediate(tree);
            }
            _trees.Clear();
            _toGrow.Clear();
            _grown = 0;
        }

        private bool Enclosed(Vector2 at)
        {
            bool inside = false;
            for (int i = 0, j = _outline.Count - 1; i < _outline.Count; j = i++)
            {
                Vector2 a = _outline[i], b = _outline[j];
                if ((a.y > at.y) != (b.y > at.y) && at.x < (b.x - a.x) * (at.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        private float Edge(Vector2 at)
        {
            float best = float.MaxValue;
            for (int i = 0; i < _outline.Count; i++)
            {
                Vector2 a = _outline[i], d = _outline[(i + 1) % _outline.Count] - a;
                float len = d.sqrMagnitude;
                float t = len > 1e-8f ? Mathf.Clamp01(Vector2.Dot(at - a, d) / len) : 0f;
                best = Mathf.Min(best, (a + d * t - at).sqrMagnitude);
            }
            return Mathf.Sqrt(best);
        }

        /// <summary>How deep in the woods a point is: 0 outside or at an edge, 1 at deepAt in or
        /// more; on is whether it is within a wood at all.</summary>
        public static float Depth(Vector2 at, out bool on)
        {
            on = false;
            float most = 0f;
            foreach (var wood in All)
            {
                if (wood == null || wood._outline.Count < 3 || !wood._reach.Contains(at) || !wood.Enclosed(at)) continue;
                on = true;
                most = Mathf.Max(most, Mathf.Clamp01(wood.Edge(at) / wood.deepAt));
            }
            return most;
        }

        private static uint Hash(uint x)
        {
            x ^= x >> 16;
            x *= 0x7feb352du;
            x ^= x >> 15;
            x *= 0x846ca68bu;
            x ^= x >> 16;
            return x;
        }
    }
}
