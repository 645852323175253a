/*
 * Draws drifting smoke puffs above the roofs of lived-in buildings near the orthographic main
 * camera. A single instance is created after the first scene loads. Twice a second, Gather
 * refreshes which cached Hearth records lie in view, and Read builds each record once per
 * building. Every frame, Breathe counts down each near hearth's timers and calls Emit, which fills
 * the next slot of a fixed puff pool. The same frame then ages, moves and draws every live puff
 * through Show, and a puff's slot is recycled when its life runs out.
 */
using System.Collections.Generic;
using UnityEngine;
using World;
using WorldLight;

namespace Environment
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// Smoke from the roofs of lived-in houses, so a village has life in it
    /// from a distance.
    /// </summary>
    public class HearthSmoke : MonoBehaviour
    {
        private const float Pixel = 1f / 32f;
        /// <summary>
        /// Read runs once per building, and its result is cached here, so whether a house smokes is
        /// fixed for the run.
        /// </summary>
        private readonly Dictionary<Building, Hearth> _known = new Dictionary<Building, Hearth>();
        private readonly List<Hearth> _near = new List<Hearth>();
        /// <summary>
        /// The first _count slots hold live puffs. Slots beyond them keep disabled renderers that
        /// Emit reuses.
        /// </summary>
        private readonly Puff[] _puffs = new Puff[Most];
        private readonly List<Building> _gone = new List<Building>();
        private static HearthSmoke _instance;

        private int _count;
        private float _nextLook;
        private Rect _view;
        private Sprite[] _sprites;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            // Headless runs get no smoke. The instance survives scene loads, so the second check
            // stops a duplicate from being made.
            if (Core.Headless.Active) return;
            if (_instance != null) return;
            var go = new GameObject("Hearth Smoke");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<HearthSmoke>();
        }

        private void Update()
        {
            var cam = Camera.main;
            if (cam == null || !cam.orthographic) return;
            float half = cam.orthographicSize;
            Vector2 center = cam.transform.position;
            _view = new Rect(center - new Vector2(half * cam.aspect, half),
                             new Vector2(half * cam.aspect, half) * 2f);
            // Capping dt at 0.05 keeps a long frame hitch from throwing puffs far along their path
            // in one step.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + 0.5f;
                Gather();
            }
            float fires = Fires();
            Vector2 uphill = ClothPhysics.WeatherWind / 12f;
            var weather = WeatherSystem.Instance;
            float windless = 1f - Mathf.Clamp01(weather != null ? weather.Wind : 0f);
            float cold = Cold();
            foreach (var h in _near) Breathe(h, dt, fires, cold);

            // The loop walks backwards so that a finished puff can be swapped with the last live
            // one without skipping any slot. The swap moves its disabled renderer out past _count,
            // where Emit picks it up again.
            for (int i = _count - 1; i >= 0; i--)
            {
                ref var p = ref _puffs[i];
                p.age += dt;
                float t = p.age / p.life;
                if (t >= 1f)
                {
                    p.body.enabled = false;
                    _count--;
                    (_puffs[i], _puffs[_count]) = (_puffs[_count], _puffs[i]);
                    continue;
                }
                // Rise speed slows from full to 0.15 of full over the puff's life. Calm, cold air
                // cuts it further: at windless 1 and cold 1 it is multiplied by 0.55.
                float wind = p.rise * Mathf.Lerp(1f, 0.15f, t)
                    * Mathf.Lerp(1f, 0.55f, windless * cold);
                float holdTo = 0.35f + p.height * 0.3f;
                p.height += wind * dt;
                // Wind vanes with its height: the higher the puff, the more
                // the wind carries it.
                float wander = Mathf.Sin((p.age + p.seed * 9f) * 0.9f) * 0.04f;
                p.at += ((uphill * holdTo) + new Vector2(wander + 0.03f, 0f)) * dt;
                Show(ref p, t);
            }
        }

        // ---------- gathering ----------

        private void Gather()
        {
            _near.Clear();
            _gone.Clear();
            // The view is widened by Margin on every side, so a house just off screen is already
            // known when the camera pans toward it.
            var v = new Rect(_view.min - Vector2.one * Margin,
                             _view.size + Vector2.one * Margin * 2f);
            // A destroyed building compares equal to null through Unity's overloaded equality.
            // Such keys are collected first and removed afterwards, because the dictionary can't
            // change while it is enumerated.
            foreach (var key in _known.Keys)
                if (key == null) _gone.Add(key);
            foreach (var g in _gone) _known.Remove(g);

            foreach (var b in Building.All)
            {
                if (b == null || !b.isActiveAndEnabled) continue;
                if (!v.Contains(b.transform.position)) continue;
                if (!_known.TryGetValue(b, out var h)) _known[b] = h = Read(b);
                if (h != null && h.lived) _near.Add(h);
            }
        }

        private static Hearth Read(Building b)
        {
            var h = new Hearth { building = b,
                volume = b.GetComponent<HeightVolume>() };
            // Some houses never smoke: hashed off the house's own spot, not a
            // coin flip a reload shuffles.
            var p = (Vector2)b.transform.position;
            // The result is a stable value in [0, 1) taken from the position. It decides whether
            // the house smokes, where its chimney puff leaves the ridge, and its starting timers.
            h.seed = Mathf.Abs(Mathf.Sin(p.x * 12.9898f + p.y * 78.233f) * 43758.5453f) % 1f;
            if (b.roofless || h.volume == null) return h;

            // Named after the dwelling it sits in, up to three levels up;
            // barns, stables, chapels and the like never smoke.
            string dwelling = null;
            var t = b.transform;
            // Each level checks the building itself and then up to two parents. A dwelling name is
            // tested before a never-smoke name at each level, and the first match of either kind
            // ends the search.
            for (int up = 0; up < 3 && t != null; up++, t = t.parent)
            {
                string n = t.name;
                if (Dwelling(n)) { dwelling = n; break; }
                if (Never(n)) return h;
            }
            // Only seeds below 0.88 smoke, so about one dwelling in eight stays cold.
            h.lived = dwelling != null && h.seed < 0.88f;
            h.chimney = b.chimneys > 0;
            // Starting timers come from the seed, so neighbouring houses don't all puff on the
            // same frame.
            h.due = h.seed * 2f;
            h.gableDue = h.seed * 3f;
            return h;
        }

        private static bool Dwelling(string n) =>
            n.StartsWith("House") || n.Contains("Cottage")
            || n.Contains("Farmhouse") || n.Contains("house")
            || n.Contains("Hermit") || n.Contains("Shepherds Hut")
            || n.Contains("Charcoal Burners Hut")
            || n.Contains("Tavern") || n.Contains("Toll House")
            || n.Contains("Smithy") || n.Contains("With House")
            || n.Contains("Krcma") || n.Contains("Inn");

        private static bool Never(string n) =>
            n.Contains("Barn") || n.Contains("Shed") || n.Contains("Stable")
            || n.Contains("Burnt") || n.Contains("Shaft") || n.Contains("Sty")
            || n.Contains("Hay") || n.Contains("Chapel") || n.Contains("Church")
            || n.Contains("Granary") || n.Contains("Field Hut");

        // How much cooking is going on: breakfast and supper, with a low
        // fire through midday.
        private static float Fires()
        {
            var c = WorldClock.Instance;
            float h = c != null ? c.Hours : 8f;
            float breakfast = Bump(h, 5.2f, 6.2f, 8.6f, 10f);
            float evening = Bump(h, 16.2f, 17.4f, 20.2f, 22f);
            // Worked values: at 7 h breakfast gives 1; at 12 h only the midday 0.4 applies; at 2 h
            // the floor of 0.22 remains.
            return Mathf.Max(0.22f, Mathf.Max(breakfast, evening),
                h > 9f && h < 16.5f ? 0.4f : 0f);
        }

        // Cold morning air, gone by noon.
        private static float Cold()
        {
            var c = WorldClock.Instance;
            return Bump(c != null ? c.Hours : 8f, 3f, 5f, 8.5f, 11f);
        }

        /// <summary>
        /// Bump is a trapezoid: 0 outside (a, d), rising from a to b, 1 from b to c, then falling
        /// to d. For example, Bump(5.7, 5.2, 6.2, 8.6, 10) is 0.5.
        /// </summary>
        private static float Bump(float x, float a, float b, float c, float d)
        {
            if (x <= a || x >= d) return 0f;
            if (x < b) return Mathf.InverseLerp(a, b, x);
            return x <= c ? 1f : 1f - Mathf.InverseLerp(c, d, x);
        }

        private void Breathe(Hearth h, float dt, float fires, float cold)
        {
            var v = h.volume;
            if (v == null || !v.isActiveAndEnabled) return;
            var bounds = v.LocalBounds();
            var peak = v.RoofPeakPoint();
            float eyebrow = v.height + (v.HasRoof ? v.roofRise : 0f);
            Vector2 a, z;
            // The two points a and z mark the ridge or high edge in the volume's local space,
            // trimmed in from each end, and smoke leaves along the line between them.
            switch (v.roof)
            {
                case HeightVolume.RoofShape.RidgeX:
                    a = new Vector2(bounds.xMin + bounds.width * 0.12f, peak.y);
                    z = new Vector2(bounds.xMax - bounds.width * 0.12f, peak.y);
                    break;
                case HeightVolume.RoofShape.RidgeY:
                    a = new Vector2(peak.x, bounds.yMin + bounds.height * 0.12f);
                    z = new Vector2(peak.x, bounds.yMax - bounds.height * 0.12f);
                    break;
                case HeightVolume.RoofShape.Shed:
                    a = new Vector2(bounds.xMin + bounds.width * 0.2f, bounds.yMax);
                    z = new Vector2(bounds.xMax - bounds.width * 0.2f, bounds.yMax);
                    break;
                default:
                    a = peak + new Vector2(-bounds.width * 0.15f, 0f);
                    z = peak + new Vector2(bounds.width * 0.15f, 0f);
                    break;
            }
            Vector2 wa = v.transform.TransformPoint(a);
            Vector2 wz = v.transform.TransformPoint(z);
            var box = new Rect(Vector2.Min(wa, wz) - Vector2.one * 4f,
                new Vector2(Mathf.Abs(wa.x - wz.x), Mathf.Abs(wa.y - wz.y))
                + Vector2.one * 8f);
            // Returning here leaves the timers untouched, so an off-screen house doesn't build up
            // a backlog of puffs.
            if (!_view.Overlaps(box)) return;

            h.due -= dt;
            if (h.due <= 0f)
            {
                float rate = (h.chimney ? 1.6f : 2.6f) * fires;
                // Rate scales with Fires, and the 0.05 floor caps the wait at 28 seconds. A
                // chimney at fires 1 waits 0.6 to 1.4 divided by 1.6, which is about 0.63 seconds
                // on average.
                h.due = Random.Range(0.6f, 1.4f) / Mathf.Max(rate, 0.05f);
                // A chimney always smokes from one fixed spot between 30% and 70% along the ridge,
                // set by the seed. A house without one smokes anywhere along it.
                var at = h.chimney
                    ? Vector2.Lerp(wa, wz, 0.3f + 0.4f * h.seed)
                    : Vector2.Lerp(wa, wz, Random.value);
                Emit(at + new Vector2(Random.Range(-0.1f, 0.1f), 0f),
                     eyebrow - 0.1f, h.chimney ? 0.42f : 0.22f + 0.1f * fires,
                     h.chimney ? 0.35f : 0.16f, Random.Range(6.0f, 9.0f));
            }

            // An unchimneyed house smokes from its gable ends too.
            h.gableDue -= dt;
            if (!h.chimney && h.gableDue <= 0f)
            {
                h.gableDue = Random.Range(0.8f, 1.6f) / Mathf.Max(1.1f * fires, 0.05f);
                var at = Random.value < 0.5f ? wa : wz;
                // The puff starts 0.15 outward from whichever ridge end was picked, away from the
                // ridge midpoint, and lower than a ridge puff.
                Emit(at + (at - (wa + wz) * 0.5f).normalized * 0.15f,
                    eyebrow - 0.35f, 0.30f + 0.12f * fires, 0.20f,
                    Random.Range(5f, 7.5f));
            }
        }

        private void Emit(Vector2 at, float height, float thick, float rise,
                          float life)
        {
            // When the pool is full, the new puff is simply dropped.
            if (_count >= Most) return;
            // Puff is a struct, so the slot is taken by reference for the writes to land in the
            // array.
            ref var p = ref _puffs[_count];
            if (p.body == null) p.body = Make();
            p.at = at;
            p.height = height;
            p.age = 0f;
            p.life = life;
            p.rise = rise;
            p.thick = thick;
            p.seed = Random.value;
            p.body.enabled = true;
            _count++;
        }

        // Thickening as it opens, thinning out toward the end of its life.
        private void Show(ref Puff p, float t)
        {
            float open = Mathf.Clamp01(p.age / 1.2f);
            // Alpha ramps up over the first 1.2 seconds and fades smoothly from 35% of life to the
            // end. It is rounded to tenths, so thick 0.42 at full strength shows as 0.4.
            float pass = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1f, t));
            float thick = Mathf.Round(p.thick * open * pass * 10f) / 10f;
            // The sprite frame steps at 25% and 60% of life.
            p.body.sprite = _sprites[t < 0.25f ? 0 : t < 0.6f ? 1 : 2];
            p.body.color = new Color(0.94f, 0.95f, 1f, thick);
            float y = p.at.y + p.height;
            // Height is added to y because the view is top-down, and the position snaps to the
            // 1/32 grid: an x of 1.02 becomes 33/32, or 1.03125.
            p.body.transform.position = new Vector3(
                Mathf.Round(p.at.x / Pixel) * Pixel,
                Mathf.Round(y / Pixel) * Pixel, 0f);
        }

        private SpriteRenderer Make()
        {
            // The sprites load on the first Make. Show only runs on puffs whose slot has already
            // been through Make, so they are in place by then.
            _sprites ??= PileSmoke.Puffs();
            var go = new GameObject("Puff") { hideFlags = HideFlags.DontSave };
            go.transform.SetParent(transform, false);
            var r = go.AddComponent<SpriteRenderer>();
            r.sortingLayerName = "Roof";
            r.sortingOrder = 640;
            r.enabled = false;
            return r;
        }

        private const int Most = 180;
        private const float Look = 0.5f;
        private const float Margin = 5f;

        private sealed class Hearth
        {
            public Building building;
            public HeightVolume volume;
            public bool lived;
            public bool chimney;
            public float seed;
            public float due;
            public float gableDue;
        }

        private struct Puff
        {
            public SpriteRenderer body;
            public Vector2 at;
            public float height;
            public float age;
            public float life;
            public float rise;
            public float thick;
            public float seed;
        }
    }
}
