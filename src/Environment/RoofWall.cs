/*
 * Builds a roofed timber gallery over the nearest castle wall's walk and rebuilds it whenever its
 * settings, its position or that wall change. Enabling, moving or editing it marks it stale, and
 * LateUpdate then schedules Build through Later.Do. Build clears the last build, picks the wall
 * whose UnderRoof cross-section is closest, and sorts that section's two lines into a battlements
 * side (1) and a bailey side (2). Each side that is run out gets a roof, decks and braces from
 * RunOut. Side and End then lay planked pieces through Piece, which pairs each sprite with a
 * HeightVolume from Solid. In play mode LateUpdate fades each placed sprite with the wall piece it
 * stands in front of and hands the list to PentRoof.Sheltering.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// A roofed timber gallery on a castle wall's walk: walls of planks on one side,
    /// the other or both, optionally run out past either face on braced beams.
    [ExecuteAlways]
    public class RoofWall : MonoBehaviour
    {
        [Header("Run out")]
        [Tooltip("Which side of it is run out past the wall on beams, braced from " +
                 "down the face, roofed over - its wall standing out there. Out past " +
                 "the battlements it hides them: a hoarding.")]
        public Runs extends = Runs.None;
        /// <summary>
        /// Build maps Battlements to side 1 running out, Posts to side 2 running out, and Both to
        /// both sides.
        /// </summary>
        public enum Runs
        {
            [Tooltip("Neither side: its walls stand on the walk.")]
            None,
            [Tooltip("Out past the battlements, over them: a hoarding.")]
            Battlements,
            [InspectorName("Bailey Side"),
             Tooltip("Out past the inner face, over the bailey.")]
            Posts,
            [Tooltip("Out past both faces.")]
            Both
        }

        /// <summary>
        /// Posts builds only side 2 and Battlements only side 1, but a run-out side is always built
        /// anyway; only Both adds the two ends.
        /// </summary>
        public enum Closes
        {
            [InspectorName("Bailey Side"),
             Tooltip("The side looking into the bailey only.")]
            Posts,
            [Tooltip("In behind the battlements only - or, run out, the hoarding over them.")]
            Battlements,
            [Tooltip("Both sides and across both ends: a room.")]
            Both
        }
        public Closes closes = Closes.Posts;

        [Tooltip("How far it runs back along the wall from where it stands, toward " +
                 "the wall's first point, world units.")]
        [Range(0f, 30f)] public float back = 2.5f;
        [Tooltip("How far it runs on along the wall from where it stands, toward " +
                 "the wall's last point, world units.")]
        [Range(0f, 30f)] public float on = 2.5f;

        [Tooltip("A doorway through each end, for the walk to go on through - a room only.")]
        public bool doorways = true;

        [Tooltip("How far out past the face of the wall it reaches, world units.")]
        [Range(0.3f, 1.6f)] public float reach = 0.7f;
        [Tooltip("How far down the face its braces go, world units.")]
        [Range(0.3f, 2.5f)] public float braces = 0.9f;
        [Tooltip("How far apart its beams are, world units.")]
        [Range(0.5f, 3f)] public float beamEvery = 1.1f;

        [Tooltip("Loops through the planks on the battlements side to shoot out of, " +
                 "one over each gap between the merlons.")]
        public bool shootholes = true;
        [Tooltip("Little windows here and there through the planks on the inner side, " +
                 "looking down into the bailey - about this many to a unit of it.")]
        [Range(0f, 1f)] public float windows = 0.3f;
        /// <summary>
        /// Mixed with the run's start when seeding the window scatter, so that each rebuild gives
        /// the same panes.
        /// </summary>
        public int seed = 1;

        /// <summary>
        /// Holds every enabled instance, added in OnEnable with a duplicate check and removed in
        /// OnDisable.
        /// </summary>
        public static readonly List<RoofWall> All = new List<RoofWall>();

        /// <summary>
        /// Raised on enable, disable, an inspector edit while active, and each detected move.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Starts true so the first LateUpdate schedules a build.
        /// </summary>
        private bool _stale = true;

        /// <summary>
        /// GameObjects created by a build, destroyed by Clear.
        /// </summary>
        private readonly List<GameObject> _pieces = new List<GameObject>();
        /// <summary>
        /// Other objects that PentRoof.Placed records for the build, also destroyed by Clear.
        /// </summary>
        private readonly List<UnityEngine.Object> _made = new List<UnityEngine.Object>();
        /// <summary>
        /// Every placed roof, deck, brace and plank sprite, faded together in play mode.
        /// </summary>
        private readonly List<PentRoof.Shelter> _shelters = new List<PentRoof.Shelter>();

        // Which of the wall's pieces each shelter stands in front of.
        private readonly List<int> _piece = new List<int>();

        /// <summary>
        /// Largest rise or drop, in world units, that one planked piece of a side may span before
        /// Side starts a new one.
        /// </summary>
        private const float Stretch = 0.8f;

        /// <summary>
        /// The wall the last build stood on, or null if no wall offered a stretch under it.
        /// </summary>
        private CastleWall _wall;

        private void OnEnable()
        {
            // Clears the flag so that enabling does not also count as a move on the next
            // LateUpdate.
            transform.hasChanged = false;
            CastleWall.Built += OnWallBuilt;
            if (!All.Contains(this)) All.Add(this);
            _stale = true;
            Changed?.Invoke();
        }

        private void OnDisable()
        {
            CastleWall.Built -= OnWallBuilt;
            All.Remove(this);
            Clear();
            Changed?.Invoke();
        }

        private void OnValidate()
        {
            _stale = true;
            // Changed goes out only while active, since OnValidate also runs on disabled objects.
            if (isActiveAndEnabled) Changed?.Invoke();
        }

        private void OnWallBuilt(CastleWall wall)
        {
            // With no wall chosen yet, any wall's rebuild may now place one under the gallery, so
            // that also marks it stale.
            if (wall == _wall || _wall == null) _stale = true;
        }

        private void LateUpdate()
        {
            if (transform.hasChanged)
            {
                transform.hasChanged = false;
                _stale = true;
                Changed?.Invoke();
            }
            if (_stale)
            {
                _stale = false;
                // The lambda checks again that the component still exists and is enabled, since it
                // may be destroyed or disabled before it runs.
                Later.Do(this, 0, 0.15f, () => { if (this != null && isActiveAndEnabled) Build(); });
            }
            // Fading happens only in play mode; in the editor every piece stays as placed.
            if (!Application.isPlaying || _shelters.Count == 0) return;

            // Each shelter is shown as much as the wall piece it stands in front of;
            // that piece is found once and cached.
            for (int i = 0; i < _shelters.Count; i++)
            {
                var shelter = _shelters[i];
                // _piece fills lazily in step with _shelters, and Clear empties both, so index i
                // always refers to the same shelter; -1 stands when there is no wall or no sprite.
                if (_piece.Count <= i)
                    _piece.Add(_wall != null && shelter.drawn != null
                        ? _wall.PieceAt(shelter.drawn.transform.position) : -1);
                float shown = _wall != null ? _wall.PieceShown(_piece[i]) : 1f;
                // Show is called only when the wall piece's value has moved.
                if (!Mathf.Approximately(shown, shelter.shown)) shelter.Show(shown);
            }
            PentRoof.Sheltering(_shelters);
        }

        /// <summary>
        /// Destroy is deferred and meant for play mode, so in the editor objects go at once through
        /// DestroyImmediate.
        /// </summary>
        private static void Kill(UnityEngine.Object thing)
        {
            if (thing == null) return;
            if (Application.isPlaying) Destroy(thing);
            else DestroyImmediate(thing);
        }

        private void Clear()
        {
            foreach (var piece in _pieces) Kill(piece);
            _pieces.Clear();
            foreach (var made in _made) Kill(made);
            _made.Clear();
            _shelters.Clear();
            _piece.Clear();
            // Anything left over from an earlier build that is no longer tracked.
            for (int c = transform.childCount - 1; c >= 0; c--)
            {
                var child = transform.GetChild(c);
                if (child.name.StartsWith("Roof Wall "))
                    Kill(child.gameObject);
            }
        }

        /// <summary>
        /// Each call throws away the previous build and makes everything again from scratch.
        /// </summary>
        private void Build()
        {
            using var timer = BuildTimes.Time("RoofWall.Build");
            Clear();
            // Reset first so that a failed search leaves no wall, and OnWallBuilt then rebuilds on
            // any wall's build.
            _wall = null;
            Vector2 stand = transform.position;
            CastleWall.Under under = null;
            float found = float.MaxValue;
            // Walls without a kit or without a stretch under the stand are skipped; the distance
            // is measured to the midpoint of the middle cross-section, and on a tie the earlier
            // wall keeps it.
            foreach (var wall in CastleWall.All)
            {
                var asked = wall != null && wall.kit != null
                    ? wall.UnderRoof(stand, back, on) : null;
                if (asked == null) continue;
                int mid = asked.inner.Length / 2;
                float dist = Vector2.Distance(stand,
                    Vector2.Lerp(asked.inner[mid], asked.outer[mid], 0.5f));
                if (dist >= found) continue;
                found = dist; _wall = wall; under = asked;
            }
            if (_wall == null) return;

            int n = under.inner.Length;
            // Passed on as standsFrom to the run-out roofs.
            float feet = _wall.height - 0.5f;
            bool out1 = extends == Runs.Battlements || extends == Runs.Both;
            bool out2 = extends == Runs.Posts || extends == Runs.Both;

            // Side 1 is always the battlements side, which is under.outer unless the section is
            // flipped; dir1 points out past side 1 and dir2 is its negation.
            bool flipped = under.flipped;
            var line1 = flipped ? under.inner : under.outer;
            var line2 = flipped ? under.outer : under.inner;
            var face1 = flipped ? under.innerFace : under.face;
            var face2 = flipped ? under.face : under.innerFace;
            var dir1 = new Vector2[n];
            var dir2 = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                dir1[i] = flipped ? -under.outward[i] : under.outward[i];
                dir2[i] = -dir1[i];
            }
            float edgeUp1 = flipped ? under.innerUp : under.outerUp;
            float edgeUp2 = flipped ? under.outerUp : under.innerUp;
            float low1 = flipped ? under.lowUp : under.highUp;
            float low2 = flipped ? under.highUp : under.lowUp;
            // The battlements side always takes the slope 0.6 and highUp, and the bailey side
            // under.slope and lowUp, whichever way the section lies.
            float slope1 = flipped ? under.slope : 0.6f;
            float slope2 = flipped ? 0.6f : under.slope;
            float head1 = under.walkUp;
            float head2 = under.walkUp;

            var pushed1 = line1;
            var pushed2 = line2;
            if (out1)
            {
                pushed1 = RunOut(under, face1, dir1, low1, slope1, out edgeUp1, feet);
                // A run-out side's planks start 0.12 lower, and its shoot-hole openings follow
                // since they are measured from head1.
                head1 -= 0.12f;
            }
            if (out2)
            {
                pushed2 = RunOut(under, face2, dir2, low2, slope2, out edgeUp2, feet);
                head2 -= 0.12f;
            }

            // One loop: along one side, back along the other.
            var ring = new List<Vector2>(pushed2);
            for (int i = n - 1; i >= 0; i--) ring.Add(pushed1[i]);
            var ringArr = ring.ToArray();

            // A scatter of windows along the inner side.
            var panes = new List<float>();
            // Seed 1 with a run starting at 4.0 gives 977 + 52 = 1029.
            var prng = new System.Random(seed * 977 + Mathf.RoundToInt(under.along[0] * 13f));
            // Tries run from 0.5 past the start to 0.5 short of the end; a run along 0..5 tries at
            // 0.5, 1.4, 2.3, 3.2 and 4.1, each jittered by up to ±0.15.
            for (float a = under.along[0] + 0.5f;
                 windows > 0f && a < under.along[n - 1] - 0.5f; a += 0.9f)
                if (prng.NextDouble() < windows * 0.9f) panes.Add(a + (float)(prng.NextDouble() - 0.5) * 0.3f);

            // A shoot-hole over each gap between the merlons, and an opening in the
            // solid to match.
            var openings = new List<(float at, float wide, float bottom, float top)>();
            List<float> shoots = null;
            if (shootholes)
            {
                shoots = new List<float>();
                foreach (var gap in under.gaps)
                {
                    float at = (gap.Item1 + gap.Item2) * 0.5f;
                    // When side 1 stays on the walk, `at` is moved along it until its x matches
                    // the face's x at the gap's middle. With the face 0.2 further in x and the
                    // line gaining 1 x per unit along, `at` grows by 0.2. Lines gaining less than
                    // 0.2 x per unit are left alone so the division cannot blow up.
                    if (!out1)
                    {
                        var topAt = Along(face1, under.along, at);
                        var walkAt = Along(line1, under.along, at);
                        var side = Along(line1, under.along, at + 0.05f) - Along(line1, under.along, at - 0.05f);
                        if (Mathf.Abs(side.x) > 0.02f) at += (topAt.x - walkAt.x) / (side.x / 0.1f);
                    }
                    shoots.Add(at);
                    // Each opening is 0.4 wide and runs from head1 + 0.5 to head1 + 1.45.
                    openings.Add((at, 0.4f, head1 + 0.6f - 0.1f, head1 + 1.45f));
                }
            }

            if (closes != Closes.Battlements || out2)
                Side(pushed2, under.along, head2, edgeUp2, ringArr,
                    feet, null, panes, null, null);
            if (closes != Closes.Posts || out1)
                Side(pushed1, under.along, head1, edgeUp1, ringArr,
                    feet, shoots, null, null, openings);
            if (closes == Closes.Both)
            {
                // Each end goes from side 2's point to side 1's, with each side's roof edge height
                // at its own edge.
                End(pushed2[0], pushed1[0], under.walkUp, edgeUp2, edgeUp1, ringArr, feet);
                End(pushed2[n - 1], pushed1[n - 1], under.walkUp, edgeUp2, edgeUp1, ringArr, feet);
            }
        }

        // The point on a line at `d` along it.
        private static Vector2 Along(Vector2[] line, float[] along, float d)
        {
            // Picks the segment holding `d`, stopping at the last one; InverseLerp clamps, so
            // values past either end return the end point. For along {0, 2, 5} and d = 3 it picks
            // segment 1 and t = 1/3. The line needs at least two points.
            int id = 0;
            while (id + 2 < line.Length && along[id + 1] < d) id++;
            return Vector2.Lerp(line[id], line[id + 1], Mathf.InverseLerp(along[id], along[id + 1], d));
        }

        /// The run out: a roof over beams reaching out past the face, a floor on
        /// them and braces under them. Returns the outer line and gives the
        /// height of the roof's edge at it in `wallTop`.
        private Vector2[] RunOut(CastleWall.Under under, Vector2[] face, Vector2[] vec,
            float edgeUp, float slope, out float wallTop, float standsFrom)
        {
            int n = face.Length;
            // The beams always reach at least 0.2 past the eaves, even when `reach` is shorter.
            float rise = Mathf.Max(reach, under.eaves + 0.2f);
            var out1 = new Vector2[n];
            var ceiling = new Vector2[n];
            var loftStart = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                out1[i] = face[i] + vec[i] * rise;
                ceiling[i] = face[i] + vec[i] * under.eaves;
                loftStart[i] = face[i] + vec[i] * (rise + 0.12f);
            }
            // The roof falls by `slope` for each unit outward past the eaves. With edgeUp 4, slope
            // 0.6, eaves 0.3 and rise 0.7, edgeUp2 = 4 − 0.6 · 0.52 = 3.688 and wallTop = 4 − 0.6
            // · 0.4 = 3.76.
            float edgeUp2 = edgeUp - slope * (rise + 0.12f - under.eaves);
            wallTop = edgeUp - slope * (rise - under.eaves);
            // True when this side starts at the section's low height; the negation goes to
            // PentRoof.Roof.
            bool low = Mathf.Abs(edgeUp - under.lowUp) < 0.01f;

            Sprite roof = PentRoof.Roof(
                _wall.kit, under.roofing, ceiling, loftStart,
                under.along, 0, n - 1, edgeUp, edgeUp2, 0f, out Vector2 at,
                out Vector2[] covers, !low, null, _wall.moss, _wall.seed);
            if (roof != null)
            {
                var drawn = PentRoof.Placed(roof, "Roof Wall Run Out Roof",
                    at, transform, _pieces, _made);
                // Only the roof's shelter gets standsFrom; decks, braces and planks are marked
                // held instead.
                _shelters.Add(new PentRoof.Shelter { drawn = drawn, covers = covers, standsFrom = standsFrom });
            }

            // The beams under it: evenly spaced down the run, none in a gateway.
            var posts = new List<float>();
            float span = under.along[n - 1] - under.along[0];
            int count = Mathf.Max(2, Mathf.RoundToInt(span / beamEvery) + 1);
            for (int t = 0; t < count; t++)
            {
                // Beams are inset 0.1 from each end, and any that fall in a gateway are dropped,
                // so fewer than `count`, even none, may remain.
                float along = Mathf.Lerp(under.along[0] + 0.1f, under.along[n - 1] - 0.1f, t / (float)(count - 1));
                if (!_wall.InGateway(along)) posts.Add(along);
            }
            // The lowest y of the outer line, passed to Braces just above it.
            float out3 = float.MaxValue;
            foreach (var p in out1) out3 = Mathf.Min(out3, p.y);
            Floor(face, out1, under.along, under.walkUp);
            var post = PentRoof.Braces(
                _wall.kit, face, vec, under.along, posts, under.walkUp, rise,
                braces, out3 + 0.002f, out Vector2 braceAt);
            if (post != null)
                _shelters.Add(new PentRoof.Shelter
                {
                    drawn = PentRoof.Placed(post, "Roof Wall Braces",
                        braceAt, transform, _pieces, _made), held = true
                });
            return out1;
        }

        private void Floor(Vector2[] face, Vector2[] line, float[] along, float up)
        {
            // One deck for each stretch that stays about level and is no longer
            // than two units.
            int n = face.Length;
            int from = 0;
            float min = Mathf.Max(face[0].y, line[0].y);
            float max = min;
            for (int i = 1; i < n; i++)
            {
                float high = Mathf.Max(face[i].y, line[i].y);
                min = Mathf.Min(min, high);
                max = Mathf.Max(max, high);
                if (i < n - 1 && max - min < 0.046875f && along[i] - along[from] < 2f) continue;
                var deck = PentRoof.Deck(
                    _wall.kit, face, line, along, from, i, up, out Vector2 at);
                if (deck != null)
                    _shelters.Add(new PentRoof.Shelter
                    {
                        drawn = PentRoof.Placed(deck, "Roof Wall Run Out Floor",
                            at, transform, _pieces, _made), held = true
                    });
                from = i;
                min = max = high;
            }
        }

        /// One side of the shape: a run of planked pieces, a new one wherever the
        /// line climbs or drops more than `Stretch`.
        private void Side(Vector2[] line, float[] along, float baseUp, float topUp,
            Vector2[] room, float standsFrom, List<float> slits,
            List<float> panes, List<Vector2[]> through,
            List<(float at, float wide, float bottom, float top)> openings)
        {
            int n = line.Length;
            var tops = new float[n];
            for (int i = 0; i < n; i++) tops[i] = topUp;
            // As in Floor, the point where the height range passes Stretch closes the current
            // piece and opens the next; every piece of a side gets the same top height, and none
            // gets a door.
            int from = 0;
            float min = line[0].y;
            float max = line[0].y;
            for (int i = 1; i < n; i++)
            {
                min = Mathf.Min(min, line[i].y);
                max = Mathf.Max(max, line[i].y);
                if (i == n - 1 || max - min > Stretch)
                {
                    Piece(line, along, from, i, baseUp, tops, float.NaN, room, standsFrom,
                        slits, panes, through, openings, 0f);
                    from = i; min = max = line[i].y;
                }
            }
        }

        /// One end of the shape: a single plane across from one side to the other,
        /// with a doorway in its middle when asked for.
        private void End(Vector2 in_, Vector2 out_, float walkUp,
            float up1, float up2, Vector2[] room, float standsFrom)
        {
            // A two-point line measured 0..width; with doorways on, the door sits at width / 2,
            // and the piece is given the height difference of its ends plus 0.01.
            float width = Vector2.Distance(in_, out_);
            Piece(new[] { in_, out_ }, new[] { 0f, width }, 0, 1, walkUp, new[] { up1, up2 },
                doorways ? width * 0.5f : float.NaN, room, standsFrom, null, null,
                null, null, Mathf.Abs(in_.y - out_.y) + 0.01f);
        }

        private void Piece(Vector2[] line, float[] along, int from, int to, float baseUp,
            float[] tops, float doorAt, Vector2[] room, float standsFrom,
            List<float> slits, List<float> panes, List<Vector2[]> through,
            List<(float at, float wide, float bottom, float top)> openings, float wallTop = 0f)
        {
            var sprite = PentRoof.Face(
                _wall.kit, line, along, from, to, baseUp, tops, doorAt,
                wallTop, out Vector2 at, slits, panes, through);
            // A piece with no sprite gets no solid, no shelter and no see-through entry.
            if (sprite == null) return;
            var drawn = PentRoof.Placed(sprite, "Roof Wall Planks",
                at, transform, _pieces, _made);
            Solid(line, along, from, to, baseUp, tops, doorAt,
                openings, drawn);
            // The highest top of the piece, starting from 0, so a piece with only negative tops
            // registers 0.
            float top = 0f;
            for (int i = from; i <= to; i++) top = Mathf.Max(top, tops[i]);
            _shelters.Add(new PentRoof.Shelter { drawn = drawn, held = true });
            SeeThrough.Add(drawn, top);
        }

        /// The piece's solid: a thin polygon volume along its run, as high as its
        /// highest top, with its openings and doorway cut through.
        private void Solid(Vector2[] line, float[] along, int from, int to, float baseUp,
            float[] tops, float doorAt,
            List<(float at, float wide, float bottom, float top)> openings,
            SpriteRenderer drawn)
        {
            var holder = new GameObject("Roof Wall Solid")
            {
                hideFlags = HideFlags.DontSave
            };
            // Kept inactive while the volume is set up, then switched on at the end, so its
            // components are enabled only once fully set.
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);
            holder.transform.position = Vector3.zero;
            holder.transform.rotation = Quaternion.identity;
            // Sitting at the world origin and cancelling the parent's scale, clamped away from
            // zero, keeps points from InverseTransformPoint in roughly world units.
            var scale = transform.lossyScale;
            holder.transform.localScale = new Vector3(1f / Mathf.Max(0.0001f, Mathf.Abs(scale.x)),
                1f / Mathf.Max(0.0001f, Mathf.Abs(scale.y)), 1f);
            _pieces.Add(holder);
            var volume = holder.AddComponent<WorldLight.HeightVolume>();

            Vector2 At(float d)
            {
                // Same segment search as Along, but kept within this piece's from..to.
                int index = from;
                while (index + 1 < to && along[index + 1] < d) index++;
                return Vector2.Lerp(line[index], line[index + 1],
                    Mathf.InverseLerp(along[index], along[index + 1], d));
            }
            void Open(float d, float wide, float bottom, float high)
            {
                // A side's openings list covers the whole side; each piece takes only those within
                // 0.01 of its own run.
                if (d < along[from] - 0.01f || d > along[to] + 0.01f) return;
                volume.openings.Add(new WorldLight.HeightVolume.Opening
                {
                    name = "Roof Wall Opening",
                    center = (Vector2)holder.transform.InverseTransformPoint(At(d)),
                    size = new Vector2(wide, wide),
                    bottom = bottom, top = high,
                    frame = WorldLight.HeightVolume.Opening.Frame.None
                });
            }
            volume.shape = WorldLight.HeightVolume.Shape.Polygon;
            volume.roof = WorldLight.HeightVolume.RoofShape.Flat;
            volume.baseHeight = baseUp;
            volume.material = Core.Enums.HitMaterial.Wood;
            volume.seenAs = WorldLight.HeightVolume.SeenAs.Sprites;
            volume.sprites.Add(drawn);
            float top = 0f;
            for (int i = from; i <= to; i++) top = Mathf.Max(top, tops[i]);
            volume.height = top;
            volume.points = new List<Vector2>();
            var back = new List<Vector2>();
            for (int i = from; i <= to; i++)
            {
                // Offset both ways across the line, square to it at each point.
                Vector2 sweep = (line[Mathf.Min(to, i + 1)]
                    - line[Mathf.Max(from, i - 1)]).normalized;
                Vector2 inward = new Vector2(-sweep.y, sweep.x) * 0.06f;
                volume.points.Add((Vector2)holder.transform.InverseTransformPoint(line[i] + inward));
                back.Add((Vector2)holder.transform.InverseTransformPoint(line[i] - inward));
            }
            // The back edge is reversed so the polygon goes out along one side and back along the
            // other.
            back.Reverse();
            volume.points.AddRange(back);
            for (int i = 0; openings != null && i < openings.Count; i++)
                Open(openings[i].at, openings[i].wide, openings[i].bottom, openings[i].top);
            if (!float.IsNaN(doorAt))
                Open(doorAt, 0.75f, baseUp - 0.05f, baseUp + 1.55f);
            holder.SetActive(true);
        }

        private void OnDrawGizmos()
        {
            // Where it stands: the two ends it's asked `back` and `on` either way.
            Gizmos.color = new Color(0.75f, 0.55f, 0.35f, 0.9f);
            Vector3 p = transform.position;
            // Drawn along world x, so it marks the asked distances rather than the stretch of wall
            // actually found.
            Gizmos.DrawLine(p + Vector3.left * back, p + Vector3.right * on);
            Gizmos.DrawWireSphere(p, 0.15f);
        }
    }
}
