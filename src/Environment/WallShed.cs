using System.Collections.Generic;
using UnityEngine;
using WorldLight;

namespace Environment
{
    /// <summary>
    /// A pent roof leaning off a castle wall's back - a tool shed, a lean-to storehouse: a slanted roof out from the
    /// wall on posts, built along the nearest stretch of wall.
    /// </summary>
    [ExecuteAlways]
    public class WallShed : MonoBehaviour
    {
        /// <summary>Every wall shed in play.</summary>
        public static IReadOnlyList<WallShed> All => Listed;

        /// <summary>The length along the wall it runs, world units.</summary>
        [Tooltip("How far along the wall it runs, world units."), Range(1, 30)] public float length = 5f;
        /// <summary>How far out from the wall it reaches, world units.</summary>
        [Tooltip("How far out from the wall it reaches, world units."), Range(0.8f, 5)] public float deep = 2.2f;
        /// <summary>The height of its eave at the posts, world units.</summary>
        [Tooltip("How high its eave is at the posts, world units."), Range(1.4f, 5)] public float low = 2f;
        /// <summary>How far below the top of the wall its roof meets it, world units.</summary>
        [Tooltip("How far under the top of the wall its roof meets it, world units."), Range(0.1f, 4)] public float under = 0.6f;
        /// <summary>How far apart its posts stand, world units.</summary>
        [Tooltip("How far apart its posts stand, world units."), Range(0.8f, 6)] public float postEvery = 2.4f;
        /// <summary>What the roof is made of.</summary>
        public Building.Roofing roofing = Building.Roofing.Slate;

        private const float Pixel = 4f / 128f;
        /// <summary>
        /// The rise, in world units, that one roof piece may span along the wall before it is
        /// split.
        /// </summary>
        private const float Stretch = 0.8f;
        /// <summary>
        /// Starts true so the first LateUpdate builds it.
        /// </summary>
        private bool _stale = true;
        private CastleWall _wall;
        private readonly List<GameObject> _pieces = new List<GameObject>();
        /// <summary>
        /// Things made for the pieces, destroyed along with them in Clear.
        /// </summary>
        private readonly List<Object> _made = new List<Object>();
        private readonly List<PentRoof.Shelter> _shelters = new List<PentRoof.Shelter>();

        private static readonly List<WallShed> Listed = new List<WallShed>();

        private void OnEnable()
        {
            transform.hasChanged = false;
            // Paired with the removal in OnDisable, so a disabled shed is never marked to rebuild.
            CastleWall.Built += OnWallBuilt;
            _stale = true;
            if (!Listed.Contains(this)) Listed.Add(this);
        }
        private void OnDisable()
        {
            CastleWall.Built -= OnWallBuilt;
            Listed.Remove(this);
            // A disabled shed leaves nothing built behind it.
            Clear();
        }
        private void OnValidate() => _stale = true;

        private void OnWallBuilt(CastleWall wall)
        {
            // Rebuild when its own wall rebuilds. With no wall yet, any wall built may be the one
            // it leans on.
            if (wall == _wall || _wall == null) _stale = true;
        }

        private void LateUpdate()
        {
            if (transform.hasChanged) { transform.hasChanged = false; _stale = true; }
            if (_stale)
            {
                _stale = false;
                // The build runs later, so the shed may be destroyed or disabled by then. Unity's
                // null check catches a destroyed one.
                Later.Do(this, 0, 0.15f, () => { if (this != null && isActiveAndEnabled) Build(); });
            }

            // Roof showing and sheltering are driven only in play.
            if (!Application.isPlaying || _shelters.Count == 0) return;
            // With no wall, the roof is shown in full.
            float wanted = _wall != null ? _wall.OverShown : 1f;
            // All shelters are set together, so checking the first one is enough.
            if (!Mathf.Approximately(wanted, _shelters[0].shown))
                foreach (var shelter in _shelters) shelter.Show(wanted);
            PentRoof.Sheltering(_shelters);
        }

        private static void Kill(Object thing)
        {
            if (thing == null) return;
            // Destroy is deferred and works only in play. In the editor, DestroyImmediate removes
            // the thing at once.
            if (Application.isPlaying) Destroy(thing); else DestroyImmediate(thing);
        }

        private void Clear()
        {
            foreach (var piece in _pieces) Kill(piece);
            _pieces.Clear();
            foreach (var made in _made) Kill(made);
            _made.Clear();
            _shelters.Clear();
            // Also any leftovers a script reload left behind.
            for (int c = transform.childCount - 1; c >= 0; c--)
            {
                Transform child = transform.GetChild(c);
                if (child.name.StartsWith("Wall Shed ")) Kill(child.gameObject);
            }
        }

        private void Build()
        {
            using (BuildTimes.Time("WallShed.Build"))
            {
                Clear();
                // Left null if no wall is in reach. Any wall built afterwards then marks this shed
                // stale.
                _wall = null;
                var from = (Vector2)transform.position;

                // The wall's stretch nearest this, and the way it faces.
                Vector2[] line = null, inward = null;
                float[] stations = null;
                float depth = 0f;
                float nearest = float.MaxValue;
                foreach (var wall in CastleWall.All)
                {
                    if (wall == null || wall.kit == null) continue;
                    // The search reaches half the wall's thickness, plus its depth, plus 1. For
                    // example, thickness 1 and deep 2.2 give 3.7.
                    if (!wall.FaceNear(from, wall.thickness * 0.5f + deep + 1f, length * 0.5f, out var pts, out var side, out var at, out float half)) continue;
                    // Distance is measured to the middle point of the stretch found.
                    float distance = Vector2.Distance(from, pts[pts.Length / 2]);
                    // Only a strictly nearer wall replaces the current one, so on a tie the first
                    // wall found stays.
                    if (distance >= nearest) continue; nearest = distance; _wall = wall; line = pts; stations = at; depth = half;
                    inward = new Vector2[pts.Length];
                    for (int i = 0; i < pts.Length; i++) inward[i] = side[i];
                }
                // Nothing in reach: it stays empty, since Clear has already run.
                if (_wall == null) return;
                int count = line.Length;

                // Where its outer edge lies: the wall's stretch, moved out from it.
                var pitched = new Vector2[count];
                for (int i = 0; i < count; i++) pitched[i] = line[i] + inward[i] * deep;

                // Its high end meets the wall under its top, but always above the eave.
                float high = Mathf.Max(low + 0.2f, _wall.height - under);

                // A roof whose run climbs too far is split along the wall into pieces.
                var breaks = new List<int> { 0 };
                // Breaks are point indices, and each piece ends on the index the next one starts
                // from. A split happens when the rise since the last break passes Stretch. It
                // never happens at the last point, so the last piece may rise further.
                float packLow = line[0].y, packHigh = line[0].y;
                for (int i = 1; i < count; i++)
                {
                    packLow = Mathf.Min(packLow, line[i].y);
                    packHigh = Mathf.Max(packHigh, line[i].y);
                    if (i < count - 1 && packHigh - packLow > Stretch)
                    {
                        breaks.Add(i);
                        packLow = packHigh = line[i].y;
                    }
                }
                breaks.Add(count - 1);

                for (int i = 0; i + 1 < breaks.Count; i++)
                {
                    // Both heights are raised by the depth the wall's face reported.
                    var body = PentRoof.Roof(_wall.kit, roofing, line, pitched, stations, breaks[i], breaks[i + 1], high + depth, low + depth, 0.05f,
                        out var slung, out var covers, true, null, _wall.moss, _wall.seed);
                    if (body == null) continue;
                    var drawn = PentRoof.Placed(body, "Wall Shed Roof", slung, transform, _pieces, _made);
                    SeeThrough.Add(drawn, high);
                    _shelters.Add(new PentRoof.Shelter { drawn = drawn, covers = covers, standsTo = low });
                }

                // Its posts, a few along, none where a way goes through the wall.
                float run = stations[count - 1] - stations[0];
                // At least two posts. For example, a run of 5 with postEvery 2.4 gives round(2.08)
                // + 1 = 3.
                int posts = Mathf.Max(2, Mathf.RoundToInt(run / postEvery) + 1);
                var post = PentRoof.Post(_wall.kit, low, depth);
                for (int k = 0; k < posts; k++)
                {
                    // Posts sit 0.15 in from each end. Because posts is at least 2, the divisor is
                    // never zero.
                    float at = Mathf.Lerp(stations[0] + 0.15f, stations[count - 1] - 0.15f, (float)k / (posts - 1));
                    // A skipped post is not moved elsewhere, so fewer may stand.
                    if (_wall.InGateway(at)) continue;
                    // Finds the segment holding at. It is capped at count - 2 so that a + 1 stays
                    // in range.
                    int a = 0; while (a + 2 < count && stations[a + 1] < at) a++;
                    float t = Mathf.InverseLerp(stations[a], stations[a + 1], at);
                    // Each post stands 0.125 back towards the wall from the roof's outer edge.
                    var standing = Vector2.Lerp(pitched[a], pitched[a + 1], t) - Vector2.Lerp(inward[a], inward[a + 1], t) * 0.125f;
                    var drawn = PentRoof.Placed(post, "Wall Shed Post", standing, transform, _pieces, _made);
                    // Colliders are added only in play.
                    if (Application.isPlaying) drawn.gameObject.AddComponent<CircleCollider2D>().radius = 0.1f;
                }
            }
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.75f, 0.55f, 0.35f, 0.9f);
            Gizmos.DrawWireCube(transform.position, new Vector3(length, 0.3f, 0f));
        }
    }
}
