using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

namespace Player
{
    using Camera = UnityEngine.Camera;
    /// <summary>Where the characters are looking, drawn up every half second as a grid of cells, each holding how many
    /// eyes see it. Nothing here is saved or sent: each client works its own out. Anything asking before the first
    /// pass is answered 'not looking'.</summary>
    public static class Watch
    {
        /// <summary>Cell size, in units.</summary>
        public const float Cell = 1f;

        /// <summary>Looking is worked out in passes, this often.</summary>
        const float Every = 0.5f;

        /// <summary>Who he's working out a looking for: everybody this far off a focus, and nobody farther.</summary>
        const float Around = 45f;

        /// <summary>Degrees between the rays cast across a field of view.</summary>
        const float RayEvery = 8f;
        const float MostSight = 12f;

        static Dictionary<Vector2Int, byte> _eyes = new Dictionary<Vector2Int, byte>();

        /// <summary>The eyes being pieced together this pass, swapped with the shared ones once it's done.</summary>
        static Dictionary<Vector2Int, byte> _making = new Dictionary<Vector2Int, byte>();
        static readonly HashSet<Vector2Int> Seen = new HashSet<Vector2Int>();
        static readonly List<NpcBrain> Pass = new List<NpcBrain>();
        static Runner _runner;

        static int _passAt;
        static bool _passing;
        static float _nextPass;

        /// <summary>Each play session starts with a blank looking.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Sessions that keep statics without reloading would otherwise start with the last
            // session's map.
            _eyes = new Dictionary<Vector2Int, byte>();
            _making = new Dictionary<Vector2Int, byte>();
            Pass.Clear();
            _passAt = 0;
            _passing = false;
            _nextPass = 0f;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            // Sets up only once, however many scenes load.
            if (_runner != null) return;
            Core.NavGrid.WatchedNow = Watched;
            var go = new GameObject("Watch") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
        }

        sealed class Runner : MonoBehaviour
        {
            float _next;

            // Named so the profiler shows it apart from the rest. A marker does nothing when no one's profiling, so costs nothing.
            static readonly ProfilerMarker LookMarker = new ProfilerMarker("Watch.Look");

            // Timed so its cost shows with the rest.
            void LateUpdate() { using (Environment.BuildTimes.Time("Watch")) TimedLateUpdate(); }

            /// <summary>With relevance on, a pass is spread over frames; otherwise one whole pass around the main camera
            /// every half second.</summary>
            void TimedLateUpdate()
            {
                if (Core.Relevance.Enabled) { using (LookMarker.Auto()) LookAround(); return; }
                if (Time.time < _next) return;
                _next = Time.time + Every;
                using (LookMarker.Auto()) Look();
            }
        }

        /// <summary>Starts a pass over everybody near a focus every half second, works a slice of them each frame, and
        /// puts the result in place once all are done.</summary>
        static void LookAround()
        {
            if (!_passing)
            {
                if (Time.time < _nextPass) return;
                _nextPass = Time.time + Every;
                Pass.Clear();
                _making.Clear();
                _passAt = 0;
                _passing = true;
                foreach (var c in Character.All)
                    if (c is NpcBrain brain && brain.IsAlive
                        && Core.Relevance.NearestFocus(brain.transform.position) <= Around) Pass.Add(brain);
            }

            // The time allowed is 0.4 s, a tenth short of the pass interval.
            int n = Core.LodRules.Slice(Pass.Count, Time.deltaTime, Every - 0.1f);
            for (int i = 0; i < n && _passAt < Pass.Count; i++)
            {
                var brain = Pass[_passAt++];
                // The list was taken when the pass began, so a brain may have gone, died, gone
                // down or fallen asleep since.
                if (brain != null && brain.IsAlive && !brain.Downed && !brain.Asleep)
                    Eye(brain, brain.transform.position);
            }
            // Until every brain is done, queries keep getting the previous whole pass.
            if (_passAt < Pass.Count) return;                              // the rest wait for the next frame

            (_eyes, _making) = (_making, _eyes);
            Pass.Clear();
            _passing = false;
        }

        /// <summary>
        /// Flooring keeps negative points in the right cell: x = -0.5 falls in cell -1.
        /// </summary>
        static Vector2Int CellOf(Vector2 at) =>
            new Vector2Int(Mathf.FloorToInt(at.x / Cell), Mathf.FloorToInt(at.y / Cell));

        /// <summary>How many eyes she's in view of.</summary>
        public static int Eyes(Vector2 at) => _eyes.TryGetValue(CellOf(at), out var n) ? n : 0;

        /// <summary>Whether any eye sees the cell at this point.</summary>
        public static bool Watched(Vector2 at) => Eyes(at) > 0;

        /// <summary>Eyes over the cells along a direction, one unit apart out to <paramref name="far"/>, as the average.</summary>
        public static float Along(Vector2 from, Vector2 way, float far)
        {
            float sum = 0f; int seen = 0;
            // Samples sit at 1, 2, … up to far, so far 3 gives 3 samples. A far under 1 gives 0.
            for (float d = 1f; d <= far; d += Cell) { sum += Eyes(from + way * d); seen++; }
            return seen > 0 ? sum / seen : 0f;
        }

        /// <summary>One whole pass: every awake being within 45 units of the main camera.</summary>
        static void Look()
        {
            var cam = Camera.main;
            if (cam == null) return;                                       // no main camera: nobody's to look at this time
            Vector2 around = cam.transform.position;
            _making.Clear();
            foreach (var c in Character.All)
            {
                if (!(c is NpcBrain brain) || !brain.IsAlive || brain.Downed || brain.Asleep) continue;
                Vector2 from = brain.transform.position;
                // 45 is the same reach as Around, compared squared.
                if ((from - around).sqrMagnitude > 45f * 45f) continue;    // too far from the camera to matter
                Eye(brain, from);
            }
            (_eyes, _making) = (_making, _eyes);
        }

        /// <summary>Adds <paramref name="brain"/>'s sight to whatever map is being put together, out from <paramref name="at"/>:
        /// over the cone of her sight, one cell at a time, stopping at any wall between.</summary>
        static void Eye(NpcBrain brain, Vector2 at)
        {
            var senses = brain.Senses;
            // Sight stops at 12 units whatever the senses say. Without senses it is 8 units over
            // 120°.
            float reach = Mathf.Min(MostSight, senses != null ? senses.sightRange : 8f);
            float fov = senses != null ? senses.fieldOfView : 120f;
            var facing = brain.LookDirection.sqrMagnitude > 1e-4f ? brain.LookDirection.normalized : Vector2.down;
            // Never fewer than 3 rays, so rays - 1 is never zero below. With fov 120 that is 15
            // rays, 120/14 ≈ 8.6° apart.
            int rays = Mathf.Max(3, Mathf.CeilToInt(fov / RayEvery));
            Seen.Clear();
            for (int k = 0; k < rays; k++)
            {
                // Both edges of the cone get a ray.
                float angle = -fov * 0.5f + fov * k / (rays - 1);
                var way = (Vector2)(Quaternion.Euler(0f, 0f, angle) * facing);
                // Half-cell steps keep a ray from skipping a cell. A reach of 8 gives 16 samples.
                for (float d = 0.5f; d <= reach; d += 0.5f)
                {
                    var at2 = at + way * d;
                    if (Core.NavGrid.At(at2) == Core.NavGrid.Solid) break;    // a wall's between her and what's behind it
                    Seen.Add(CellOf(at2));
                }
            }
            // Seen holds each cell once per character, so one watcher adds at most one to a cell
            // however many rays cross it. The count stops at 255 rather than wrapping round to 0.
            foreach (var cell in Seen) _making[cell] = (byte)Mathf.Min(255, (_making.TryGetValue(cell, out var n) ? n : 0) + 1);
        }
    }
}
