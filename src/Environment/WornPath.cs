using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment
{
    /// <summary>
    /// Lets WORN GROUND follow any path: put this on a spline object and the grass along it wears
    /// away to bare dirt, in the same dirt stamps the rest of the worn ground is drawn with.
    ///
    /// It does not own its spline - the SplineContainer on the same object is the shape of the path,
    /// so a level designer bends it in the editor, and it redraws when a knot changes or the object
    /// is moved. Every spline in the container is worn.
    /// </summary>
    [RequireComponent(typeof(SplineContainer))]
    [ExecuteAlways]
    public class WornPath : MonoBehaviour
    {
        [Tooltip("How wide the path is, in world units.")]
        [Min(0.05f)] public float width = 0.6f;
        [Tooltip("How worn: 0 the grass only a little thinner along it, 1 bare earth all the way down it.")]
        [Range(0f, 1f)] public float worn = 0.8f;
        [Tooltip("How much it wanders either side of the spline, as a share of its width - a trodden " +
                 "path is never quite even.")]
        [Range(0f, 1f)] public float wander = 0.3f;

        /// <summary>
        /// Chunk to the paths laid on it, shared by every path. A key stays only while its list
        /// holds a path, so On and Keys report only chunks with at least one path.
        /// </summary>
        static readonly Dictionary<Vector2Int, List<WornPath>> ByKey = new();
        static readonly HashSet<Vector2Int> Touched = new();
        static readonly HashSet<Vector2Int> KeysHere = new();

        /// <summary>
        /// Cleared at subsystem registration so that a play session started without a domain reload
        /// does not begin with the last session's paths.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { ByKey.Clear(); }

        readonly Dictionary<Vector2Int, List<Vector3>> _stamps = new();   // chunk -> stamps (x, y, radius)
        bool _reckon = true;                          // the stamps have to be worked out again
        float _laidWorn;                              // how worn the path was when it was laid
        bool _laid;                                   // these stamps are indexed by chunk
        bool _stale;
        SplineContainer _spline;

        void OnEnable()
        {
            using var _ = BuildTimes.Time("WornPath.OnEnable");
            // This enable already asks for a full lay, so a move flag raised before it has nothing
            // more to add.
            transform.hasChanged = false;
            _spline = GetComponent<SplineContainer>();
            Spline.Changed += OnSplineChanged;
            _stale = _reckon = true;      // a path saved with the scene lays itself the moment the scene does
        }
        void OnDisable()
        {
            Spline.Changed -= OnSplineChanged;
            // The chunks this path was laid on are handed back, so the ground there is drawn again
            // without it.
            if (_laid)
            {
                Touched.Clear();
                Unindex();
                Relay();
            }
        }
        void OnValidate() { _stale = _reckon = true; }
        void OnSplineChanged(Spline spline, int knot, SplineModification modification)
        {
            // A knot dragged in the editor, or a spline the designer retyped. A spline this path
            // does not hold leaves it as it is.
            if (_spline == null || _spline.Splines == null) return;
            foreach (var s in _spline.Splines) if (s == spline) _stale = _reckon = true;
        }
        void LateUpdate()
        {
            // Moving the object carries its spline with it, which changes no spline's own values and
            // fires no Changed event - without this the path left wherever it was first laid.
            if (transform.hasChanged) { transform.hasChanged = false; _stale = _reckon = true; }
            // Outside play mode the flags stay raised, so the first played frame lays everything
            // that was edited in the editor.
            if (!_stale || !Application.isPlaying) return;
            _stale = false;
            using var t = BuildTimes.Time("WornPath.Lay");
            Touched.Clear();
            bool had = _laid;
            // Unindex has to run before Reckon, because it walks the old chunk keys and Reckon
            // replaces them.
            if (_laid) Unindex();
            if (_reckon)
            {
                Reckon();
            }
            Index();
            if (!had)
            {
                // A path laid for the first time hands its stamps straight to the ground.
                foreach (var k in _stamps.Keys) GroundState.Lay(k, _stamps[k], _laidWorn);
                return;
            }
            // The new chunks join the old ones in Touched, which is a set, so a chunk the path
            // both left and still covers is handed back only once.
            foreach (var k in _stamps.Keys) Touched.Add(k);
            Relay();
        }

        // Every chunk touched this frame is handed back to the ground once, to be drawn again.
        static void Relay()
        {
            foreach (var k in Touched) GroundState.Unlaid(k);
            Touched.Clear();
        }

        void Index()
        {
            // The wear is taken now. Changing worn later shows only after the next lay, since
            // StampsOn draws with _laidWorn.
            _laid = true; _laidWorn = worn;
            foreach (var k in _stamps.Keys)
            {
                if (!ByKey.TryGetValue(k, out var list)) ByKey[k] = list = new List<WornPath>();
                list.Add(this);
            }
        }
        void Unindex()
        {
            _laid = false;
            foreach (var k in _stamps.Keys)
            {
                Touched.Add(k);     // these chunks have to be drawn again without this path
                if (!ByKey.TryGetValue(k, out var list)) continue;
                list.Remove(this);
                if (list.Count == 0) ByKey.Remove(k);
            }
        }

        /// <summary>Stamps the dirt of every path laid on this chunk, at the wear each was laid with.</summary>
        internal static void StampsOn(Vector2Int key)
        {
            if (!ByKey.TryGetValue(key, out var list)) return;
            // A path that laid nothing here draws nothing here.
            foreach (var path in list) if (path != null && path._stamps.TryGetValue(key, out var stamps))
                foreach (var s in stamps) GroundState.Stamp(key, s, s.z, path._laidWorn);
        }
        /// <summary>Whether any path is laid on this chunk.</summary>
        internal static bool On(Vector2Int key) => ByKey.ContainsKey(key);

        /// <summary>Every chunk any path is laid on.</summary>
        internal static Dictionary<Vector2Int, List<WornPath>>.KeyCollection Keys => ByKey.Keys;

        void Reckon()
        {
            _reckon = false;
            // Lists are emptied rather than dropped so they can be refilled. Those still empty
            // afterwards are removed at the end.
            foreach (var l in _stamps.Values) l.Clear();
            if (_spline != null && _spline.Splines != null)
            {
                for (int i = 0; i < _spline.Splines.Count; i++)
                {
                    float len = _spline.CalculateLength(i);
                    // One stamp about every 0.06 world units, both ends included, and never fewer
                    // than three. A 3-unit spline gives 50 steps and 51 stamps.
                    int steps = Mathf.Max(2, Mathf.CeilToInt(len / 0.06f));
                    for (int s = 0; s <= steps; s++)
                    {
                        float t = (float)s / steps;
                        Vector3 at = _spline.EvaluatePosition(i, t);
                        float u = t * len;              // world units along the path, so the noise does not stretch with its length
                        // Perlin noise lies about 0 to 1, so the centre drifts up to wander times
                        // half the width either way. Width 0.6 and wander 0.3 give about ±0.09.
                        float meander = (Mathf.PerlinNoise(u * 0.7f, 3.1f) - 0.5f) * 2f * wander * width * 0.5f;
                        // Each stamp's radius runs from 0.8 to 1.2 times half the width: 0.24 to
                        // 0.36 for width 0.6.
                        float wob = width * 0.5f * Mathf.Lerp(0.8f, 1.2f, Mathf.PerlinNoise(u * 1.3f, 7.7f));
                        Vector3 tangent = _spline.EvaluateTangent(i, t);
                        var side = new Vector2(-tangent.y, tangent.x);   // a quarter turn of the direction it runs
                        // A near-zero tangent gives no usable side, so the drift goes along +x
                        // instead.
                        side = side.sqrMagnitude > 0.0001f ? side.normalized : Vector2.right;
                        var pos = (Vector2)at + side * meander;
                        // Every chunk the stamp's disc reaches gets the stamp.
                        KeysHere.Clear();
                        GroundState.KeysOf(pos, wob, KeysHere);
                        foreach (var ch in KeysHere)
                        {
                            if (!_stamps.TryGetValue(ch, out var list)) _stamps[ch] = list = new List<Vector3>();
                            // z carries the stamp's radius, which StampsOn hands to the ground.
                            list.Add(new Vector3(pos.x, pos.y, wob));
                        }
                    }
                }
            }
            // The keys are gathered first because a dictionary cannot lose entries while it is
            // being enumerated.
            KeysHere.Clear();
            foreach (var kv in _stamps) if (kv.Value.Count == 0) KeysHere.Add(kv.Key);
            foreach (var k in KeysHere) _stamps.Remove(k);
        }
    }
}
