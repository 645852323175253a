/*
 * Holds a serialized plan of a generated place and turns it into objects near the view. Generate
 * has a subclass's Lay fill a fresh plan from a seeded roll and turns it; Adopt then stores it,
 * gathers the prefabs it names into a serialized palette, throws away anything already made, and
 * may rebuild the Hooks child of areas, marks and Player Spots. In play, each generator's
 * LateUpdate calls SettleAll, which does its work once a frame for every enabled generator in All.
 * It drops places out of keeping distance, sorts the rest nearest first, and lets each one make
 * missing pieces under a Generated child until a shared millisecond deadline passes. Made pieces
 * are DontSave, so the scene keeps only the plan, the palette and hooks made outside play.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Core;
using static Core.Enums;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;
using UnityEngine.Splines;
using Player;
using WorldLight;
using HideFlags = UnityEngine.HideFlags;
using Random = UnityEngine.Random;

namespace Environment
{
    /// <summary>
    /// Builds a generated place - a ruin, a village plot - from a plan it holds. The plan is
    /// serialized, so the saved scene carries it; the pieces it stands for are made near the
    /// view, a few each frame, and thrown away again once the view has gone far enough.
    /// </summary>
    [ExecuteAlways]
    public abstract class PlaceGenerator : MonoBehaviour
    {
        /// <summary>
        /// Names of the two children it owns, found again by name with transform.Find: the hooks
        /// group, and the root of the made pieces, which Unmake also looks up by name when _made is
        /// unset.
        /// </summary>
        public const string HooksName = "Hooks";
        public const string MadeName = "Generated";

        /// <summary>Looks a prefab up by its name before the loaded kit does - the editor's.</summary>
        public static Func<string, GameObject> Find;

        /// <summary>Makes a prefab's instance outside play - the editor's, keeping the link.</summary>
        public static Func<GameObject, Transform, GameObject> Make;

        /// <summary>
        /// Every enabled generator: added in OnEnable, removed in OnDisable. SettleAll walks it and
        /// skips entries that are null or inactive.
        /// </summary>
        public static readonly List<PlaceGenerator> All = new List<PlaceGenerator>();

        /// <summary>
        /// World units. A piece is made once its box overlaps the view grown by Reach, and kept
        /// until it leaves the view grown by Keep, so a piece made at the edge isn't thrown away
        /// the next frame. Cell is the side of the grid that loose items are grouped by.
        /// </summary>
        private const float Reach = 10f;
        private const float Keep = 22f;
        private const float Cell = 6f;
        /// <summary>
        /// Milliseconds a settling pass may spend: a base passed through FrameBudget in play, a
        /// flat amount in the editor, and a larger flat amount when headless and the build queue is
        /// rushing.
        /// </summary>
        private const double GameMs = 1.5;
        private const double EditorMs = 4d;
        private const double RushMs = 8d;

        /// <summary>
        /// What a headless frame last settled against: the view, whether it was near, and how many
        /// places there were. An unchanged frame can then return early; the count starts at -1 so
        /// the first frame never matches.
        /// </summary>
        private static Rect _settledSeen;
        private static bool _settledNear;
        private static int _settledCount = -1;
        /// <summary>
        /// _behind is set when the last pass ran out of time before every place was settled. _frame
        /// holds the frame that last settled, so further LateUpdate calls in that frame do nothing.
        /// </summary>
        private static bool _behind;
        private static int _frame = -1;
        /// <summary>
        /// One clock for all places. Deadlines are absolute readings of it, so each place in a pass
        /// uses whatever is left of the same budget.
        /// </summary>
        private static readonly Stopwatch Watch = Stopwatch.StartNew();
        /// <summary>
        /// Scratch list, reused every pass, of the places within keeping distance, sorted nearest
        /// first.
        /// </summary>
        private static readonly List<PlaceGenerator> Order = new List<PlaceGenerator>();

        /// <summary>
        /// The plan cut into pieces. Settle builds it lazily, and it is reset wherever the plan or
        /// palette may have changed.
        /// </summary>
        private List<Chunk> _chunks;
        /// <summary>
        /// Root of the made pieces, and the position it was laid at. If the object moves away from
        /// that position, SettleAll unmakes it so the pieces are laid again where it now stands.
        /// </summary>
        private Transform _made;
        private Vector2 _laidAt;
        /// <summary>
        /// How many pieces are made. When it falls to zero, Settle removes the empty root as well.
        /// </summary>
        private int _live;

        public GenPlan Plan => plan;

        /// <summary>
        /// What it's called in its place's hook ids: the place it belongs to, and this site
        /// within it. The object's scene and name where the fields say nothing.
        /// </summary>
        public string Place
        {
            get { return string.IsNullOrEmpty(placeKey) ? gameObject.scene.name : placeKey; }
        }

        public string Site
        {
            get { return string.IsNullOrEmpty(siteKey) ? name : siteKey; }
        }

        /// <summary>Hook id for a numbered spot of a place: Place + Site + kind + n.</summary>
        public string IdOf(string kind, int n)
        {
            // Site is split on '/', so a nested site key gives several parts. With Place
            // "village", Site "plot07/barn", kind "bench" and n 2, the parts are village, plot07,
            // barn and bench-2, in that order, handed to Player.Spot.MakeId.
            List<string> parts = new List<string>{Place};
            parts.AddRange(Site.Split('/'));
            parts.Add($"{kind}-{n}");
            return Player.Spot.MakeId(parts.ToArray());
        }

        [Tooltip("Different numbers, different places.")]
        public int seed = 1438;

        /// <summary>The place it belongs to, for its hooks' ids - the village or town, or "country".
        /// Empty: the scene's name.</summary>
        [Tooltip("The place it belongs to, for its hooks' ids - the village or town, or \"country\". Empty: the scene's name.")]
        public string placeKey = "";

        /// <summary>This site within the place, for its hooks' ids - plot07, mill-zarnovica. Empty:
        /// the object's name.</summary>
        [Tooltip("This site within the place, for its hooks' ids - plot07, mill-zarnovica. Empty: the object's name.")]
        public string siteKey = "";

        /// <summary>The household it belongs to, by key - a village plot's. Empty: its own, when it
        /// has one.</summary>
        [Tooltip("The household it belongs to, by key - a village plot's. Empty: its own, when it has one.")]
        public string household = "";

        /// <summary>Its owned ground made as its own PrivateArea, and its household's mark. Off where
        /// the ground is already somebody's - a village plot - which keeps both for itself.</summary>
        [Tooltip("Its owned ground made as its own PrivateArea, and its household's mark. Off where the ground is already somebody's - a village plot.")]
        public bool ownGround = true;

        /// <summary>
        /// Serialized, so the saved scene keeps the plan and the prefabs it needs. The two lists
        /// are parallel, name i to prefab i, and Prefab reads them only up to the shorter one's
        /// length.
        /// </summary>
        [SerializeField, HideInInspector] protected GenPlan plan = new GenPlan();
        [SerializeField, HideInInspector] private List<string> paletteNames = new List<string>();
        [SerializeField, HideInInspector] private List<GameObject> palette = new List<GameObject>();

        /// <summary>
        /// Name lookup built from the palette on first use. It is set to null wherever the palette
        /// may have changed, so the next Prefab call rebuilds it.
        /// </summary>
        private Dictionary<string, GameObject> _byName;

        [Tooltip("Which way it is laid, degrees: where things stand and the way people face turn with it; the pictures stay upright as drawn.")]
        [Range(-180f, 180f)] public float turn;

        /// <summary>Lays markers, zones and spots into <paramref name="into"/>. Turn and the bounds are
        /// taken afterwards; the roll is seeded from the place's seed, so one seed gives one place.</summary>
        protected abstract void Lay(GenPlan into, GenRoll roll);

        /// <summary>Lays and adopts: the whole of generating a place. With hooks off they are only
        /// made while playing, and only where none are there yet.</summary>
        public void Generate()
        {
            Generate(true);
        }

        public virtual void Generate(bool hooks)
        {
            // Lay always starts from an empty plan and a roll on the same seed, so an unchanged
            // seed and turn lay the same place again. The turn is applied after laying, so Lay
            // works in unturned coordinates.
            GenPlan laid = new GenPlan();
            Lay(laid, new GenRoll(seed));
            laid.Turn(turn);
            Adopt(laid, hooks);
        }

        /// <summary>Makes a plan laid elsewhere the one this holds - gathers its sources, restates
        /// the bounds, and the hooks with it.</summary>
        public void Adopt(GenPlan laid, bool hooks)
        {
            // A null plan becomes an empty one. Measure restates the bounds before anything reads
            // them. Gather then rebuilds the palette, Unmake drops pieces cut from the old plan,
            // and clearing _byName makes lookups see the new palette.
            plan = laid ?? new GenPlan();
            plan.Measure();
            Gather();
            Unmake();
            _byName = null;
            // When hooks are asked for they are rebuilt, and marked DontSave only while playing.
            // Otherwise they are made only in play, while enabled, and when no Hooks child exists,
            // so hooks saved from the editor are left as they are.
            if (hooks) MakeHooks(Application.isPlaying);
            else if (isActiveAndEnabled && Application.isPlaying && transform.Find(HooksName) == null)
                MakeHooks(true);
        }

        /// <summary>
        /// Throws its plan, its sources, its laying out and its hooks away.
        /// </summary>
        public virtual void Clear()
        {
            // The palette is emptied before Unmake. The hooks child is destroyed at once outside
            // play and at the end of the frame in play.
            plan = new GenPlan();
            palette.Clear();
            paletteNames.Clear();
            Unmake();
            var hooks = transform.Find(HooksName);
            if (hooks != null) Gone(hooks.gameObject);
        }

        /// <summary>
        /// Gathers the prefabs the plan uses, by name: through Find first, the loaded kit after.
        /// </summary>
        private void Gather()
        {
            // _chunks is cleared because the chunks are cut from the plan. seen makes each name
            // looked up only once, even when nothing is found. A name neither lookup finds stays
            // out of the palette, and Prefab tries the loaded kit again for it later.
            _chunks = null;
            paletteNames.Clear();
            palette.Clear();
            var seen = new HashSet<string>();

            void Want(string n)
            {
                if (string.IsNullOrEmpty(n) || !seen.Add(n)) return;
                // Find, set by the editor, goes first. The loaded kit is asked only when Find is
                // unset or returns null.
                GameObject go = Find?.Invoke(n) ?? GenKit.Loaded?.Find(n);
                if (go == null) return;
                paletteNames.Add(n);
                palette.Add(go);
            }

            foreach (var it in plan.items) Want(it.prop);
            foreach (var e in plan.builds) Want(e.prefab);
            // A shape kind with no prefab gives null, which Want skips.
            foreach (var s in plan.shapes) Want(ShapePrefab(s.kind));
            // a gate hangs a rail fence between its posts, so the fence travels with it
            if (plan.builds.Exists(b => b.prefab == "Fences/Fence Gate")) Want("Fences/Post And Rail Fence");
        }

        private GameObject Prefab(string n)
        {
            // A null name gives null. Null palette entries are skipped. A name missing from the
            // palette still falls back to the loaded kit, so a plan adopted before the kit loaded
            // can find its prefabs later.
            if (n == null) return null;
            if (_byName == null)
            {
                _byName = new Dictionary<string, GameObject>();
                for (int i = 0; i < paletteNames.Count && i < palette.Count; i++)
                    if (palette[i] != null) _byName[paletteNames[i]] = palette[i];
            }
            return _byName.TryGetValue(n, out GameObject go) ? go : GenKit.Loaded?.Find(n);
        }

        /// <summary>Asset path of the prefab a zone of this kind is made from.</summary>
        private static string ShapePrefab(string kind)
        {
            // Kinds not listed here, "private" among them, give null. Such shapes are neither
            // gathered nor cut into pieces, and Shape makes nothing for them; private shapes are
            // used only by MakeHooks.
            switch (kind)
            {
                case "dirt":
                case "ash": return "Ground/Dirt Area";
                case "mud": return "Ground/Mud Area";
                case "weeds": return "Grass & Bushes/Overgrown Area";
                case "path": return "Roads & Paths/Worn Path";
                case "fence":
                case "wattle": return "Fences/Post And Rail Fence";
                case "woodyard": return "Ground/Wood Yard";
                case "farmyard": return "Ground/Farmyard";
                default: return null;
            }
        }

        /// <summary>
        /// The hooks as objects in place: the owned ground as a PrivateArea, the marks, and per
        /// spot a Player Spot with what the plan said of it. Made only where the plan carries
        /// any, so an object with none keeps none.
        /// </summary>
        public void MakeHooks(bool runtime)
        {
            // Any old Hooks child is destroyed first, so a second call replaces the hooks instead
            // of doubling them. Nothing is made when the plan has no spots, no marks, and no
            // private shape it is allowed to own.
            var old = transform.Find(HooksName);
            if (old != null) Gone(old.gameObject);
            if (plan == null || (plan.spots.Count == 0 && plan.marks.Count == 0 &&
                    (!ownGround || !plan.shapes.Exists(s => s.kind == "private")))) return;
            var group = new GameObject(HooksName).transform;
            group.SetParent(transform, false);
            // Made in play, the group is DontSave and never lands in the scene. Made outside play,
            // it is saved with the scene.
            if (runtime) group.gameObject.hideFlags = HideFlags.DontSave;
            Vector2 o = transform.position;
            var counts = new Dictionary<string, int>();
            // Numbers each kind from 1 in the order met. Two marks of one kind get 1 and 2, and
            // the ids built from them differ only by that number.
            int Count(string kind) { return counts[kind] = counts.TryGetValue(kind, out int c) ? c + 1 : 1; }
            // A named household wins; else a household mark of its own, on its own ground,
            // makes the household its own.
            bool own = ownGround && plan.marks.Exists(g => g.kind == "household");
            // With household empty, ownGround on and a household mark present, res is
            // IdOf("household", 1). The first household mark below gets that same id, so the
            // ground and the spots point at it.
            string res = !string.IsNullOrEmpty(household) ? household : own ? IdOf("household", 1) : "";
            var areas = new List<PrivateArea>();
            foreach (var g in plan.shapes)
            {
                // Ground is made only from private shapes with at least three points, and only
                // when it owns its ground.
                if (g.kind != "private" || g.points.Count < 3 || !ownGround) continue;
                int n = Count("ground");
                var go = new GameObject(g.name);
                go.transform.SetParent(group, false);
                // The object stands at the points' average, and the knots are stored relative to
                // it, closed, with linear tangents, so the spline traces the polygon as drawn.
                go.transform.position = o + Middle(g.points);
                var sc = go.AddComponent<SplineContainer>();
                var spline = sc.Splines.Count > 0 ? sc.Spline : SplineUtility.AddSpline(sc);
                spline.Clear();
                Vector2 center = Middle(g.points);
                foreach (var v in g.points)
                    spline.Add(new BezierKnot(new float3(v.x - center.x, v.y - center.y, 0)), TangentMode.Linear);
                spline.Closed = true;
                var area = go.AddComponent<PrivateArea>();
                area.key = IdOf("ground", n);
                area.homesInside = true;
                // The ground's PlaceId carries the area's key and the household resolved above.
                Id(go, area.key, "ground", res);
                areas.Add(area);
            }
            foreach (var m in plan.marks)
            {
                if (m.kind == "household" && !ownGround) continue; // the plot's own mark is there already
                int n = Count(m.kind);
                var go = new GameObject(m.name);
                go.transform.SetParent(group, false);
                go.transform.position = o + m.at;
                // A household mark gets an empty household; every other mark takes res.
                Id(go, IdOf(m.kind, n), m.kind, m.kind == "household" ? "" : res);
            }
            foreach (var s in plan.spots)
            {
                // The kind used in the id is the spot's own word when it has one, "spot" for
                // loitering, and otherwise its use in kebab case. Spots with the same kind name
                // share one count.
                string kindName = !string.IsNullOrEmpty(s.word) ? s.word :
                    s.use == GenUse.Loiter ? "spot" : Kebab(s.use.ToString());
                int n = Count(kindName);
                var go = new GameObject($"{Upper(s.name)} {n}");
                go.transform.SetParent(group, false);
                var pos = o + s.at;
                go.transform.position = pos;
                var sp = go.AddComponent<Player.Spot>();
                sp.id = IdOf(kindName, n);
                // The Gen enums are cast straight to the Spot enums, so their values have to stay
                // in step. Lean is first clamped to 0..2, and facing is wrapped into 0..360, so
                // -90 becomes 270.
                sp.use = (Player.Spot.Use)s.use;
                sp.posture = (Player.Spot.Posture)s.posture;
                sp.lean = (Player.Spot.LeanStyle)Mathf.Clamp(s.lean, 0, 2);
                sp.task = (Player.Spot.Task)s.task;
                sp.facing = Mathf.Repeat(s.facing, 360f);
                sp.height = s.height;
                sp.approach = s.approach;
                sp.workPoint = s.workPoint;
                sp.workHeight = s.workHeight;
                sp.when = (Player.Spot.When)s.when;
                sp.hours = s.hours;
                sp.forIdlers = s.forIdlers;
                sp.needs = s.needs ?? "";
                sp.tool = s.held ?? "";
                sp.household = res;
                // Hammering and chopping make hit effects. The material is metal when the spot
                // needs an anvil, wood for chopping, and stone for everything else.
                sp.blowEffects = s.task == GenTask.Hammer || s.task == GenTask.Chop;
                sp.blowMaterial = s.needs == "anvil" ? HitMaterial.Metal :
                                  s.task == GenTask.Chop ? HitMaterial.Wood : HitMaterial.Stone;
                // Working, selling and watching keep the spot for 90 to 300; any other use for 20
                // to 60.
                sp.stayFor = s.use == GenUse.Work || s.use == GenUse.Sell || s.use == GenUse.Watch ?
                    new Vector2(90f, 300f) : new Vector2(20f, 60f);
                // whose ground it stands on: the first of it with the spot inside.
                foreach (var area in areas)
                    if (area != null && area.Inside(pos)) { sp.area = area; break; }
                // Called last, once per spot, so an override sees every field already set.
                Hooked(sp, s);
            }
        }

        /// <summary>
        /// A place that puts more on a spot's object than the kind says does it here.
        /// </summary>
        protected virtual void Hooked(Player.Spot spot, GenSpot from)
        {
        }

        private static void Id(GameObject go, string id, string kind, string household)
        {
            // A null household becomes an empty string.
            var tag = go.AddComponent<PlaceId>();
            tag.id = id;
            tag.kind = kind;
            tag.household = household ?? "";
        }

        /// <summary>
        /// Every capital after the first gets a hyphen before it, and all letters go to lower case.
        /// "WorkBench" gives "work-bench"; a run of capitals splits letter by letter, so "ABC"
        /// gives "a-b-c".
        /// </summary>
        private static string Kebab(string s)
        {
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsUpper(s[i]) && i > 0) b.Append('-');
                b.Append(char.ToLowerInvariant(s[i]));
            }
            return b.ToString();
        }

        private static string Upper(string s)
        {
            // A null or empty name becomes "Spot"; otherwise only the first letter is raised.
            return string.IsNullOrEmpty(s) ? "Spot" : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        private static Vector2 Middle(List<Vector2> points)
        {
            // A plain average of the points, not the polygon's centroid. An empty list gives zero
            // instead of dividing by zero.
            Vector2 sum = Vector2.zero;
            foreach (var p in points) sum += p;
            return points.Count > 0 ? sum / points.Count : Vector2.zero;
        }

        /// <summary>Whether a headless frame may skip settling: nothing left behind, the view the
        /// same as last time, and not one of the frames that check anyway.</summary>
        public static bool SettledStill(bool behind, bool same, int frame)
        {
            // Frames whose number divides by 16 never skip, so frames 16, 32 and so on settle even
            // when nothing compared has changed.
            return !behind && same && frame % 16 != 0;
        }

        /// <summary>True when the laying out didn't all make it this frame.</summary>
        public static bool Busy
        {
            // False outside play, whatever the last editor pass did.
            get { return Application.isPlaying && _behind; }
        }

        protected virtual void OnEnable()
        {
            // Enabling twice doesn't add it twice. The cached lookup and chunks are reset and any
            // leftover made root is destroyed, so the next settle lays the pieces afresh.
            if (!All.Contains(this)) All.Add(this);
            _byName = null;
            _chunks = null;
            Unmake();
            // The hooks an object made outside play ride with it in its scene file; an object
            // that came to life without them makes its own, where there is a place for them at all.
            if (plan != null && !plan.Empty && transform.Find(HooksName) == null &&
                (plan.spots.Count > 0 || plan.marks.Count > 0))
                MakeHooks(true);
        }

        protected virtual void OnDisable()
        {
            // Made pieces go with it, and it leaves the settling list.
            All.Remove(this);
            Unmake();
        }

        protected virtual void OnValidate()
        {
            // An inspector edit may change the palette, so the name lookup is rebuilt on its next
            // use.
            _byName = null;
        }

        protected virtual void LateUpdate()
        {
            // Every enabled generator calls this, but SettleAll's frame check lets only the first
            // call each frame do the work.
            if (!Application.isPlaying) return;
            using (BuildTimes.Time("Places")) SettleAll();
        }

        /// <summary>A loose item was made: the object, and the item it stands for.</summary>
        protected virtual void Placed(GameObject made, GenItem item)
        {
        }

        /// <summary>
        /// Brings every place up to the view: pieces near it made, nearest place first, for as long
        /// as the frame's time lasts; places and pieces out of keeping distance thrown away.
        /// Once a frame in play.
        /// </summary>
        public static void SettleAll()
        {
            bool playing = Application.isPlaying;
            if (playing)
            {
                // Outside play there is no frame guard, so every editor call settles.
                if (_frame == Time.frameCount) return;
                _frame = Time.frameCount;
            }
            // Look refreshes the view before Sim, Trees and Far are read. A view of zero width
            // counts as not near, and then every place is unmade below.
            ViewLod.Look();
            Rect seen = ViewLod.Sim;
            bool near = ViewLod.Trees && !ViewLod.Far && seen.width > 0f;
            // Headless play records what it settled against, so the next frame can compare and
            // skip.
            if (playing && Headless.Active)
            {
                if (SettledStill(_behind, seen == _settledSeen && near == _settledNear && All.Count == _settledCount, Time.frameCount))
                    return;
                _settledSeen = seen;
                _settledNear = near;
                _settledCount = All.Count;
            }
            // until is a deadline on the shared watch. In play the budget comes from
            // FrameBudget.Spend with 1.5 and 0.3, or 8 when headless and rushing; outside play it
            // is a flat 4.
            double until = Watch.Elapsed.TotalMilliseconds +
                (playing ? (Headless.Active && BuildQueue.Rush ? RushMs : FrameBudget.Spend(GameMs, 0.3)) : EditorMs);
            // For a view 20 wide, want is 40 wide and keep 64.
            Rect want = Grow(seen, Reach);
            Rect keep = Grow(seen, Keep);
            Vector2 middle = seen.center;
            Order.Clear();
            foreach (var g in All)
            {
                if (g == null || !g.isActiveAndEnabled || g.plan == null || g.plan.Empty) continue;
                // A place that moved since its root was laid is unmade, because its pieces still
                // stand at the old position.
                if (g._made != null && (Vector2)g.transform.position != g._laidAt) g.Unmake();
                Rect box = Moved(g.plan.bounds, g.transform.position);
                // Places out of keeping distance, or all of them when the view isn't near, are
                // unmade whole; the others wait to settle.
                if (!near || !keep.Overlaps(box))
                {
                    if (g._made != null) g.Unmake();
                }
                else Order.Add(g);
            }
            // Sorted by squared distance from the view's middle to each place's bounds. The
            // distance is zero when the middle lies inside, so the place the view is in goes
            // first.
            Order.Sort((a, b) => Away(a, middle).CompareTo(Away(b, middle)));
            // Cleared each pass and set again only when a place runs out of time. Places after
            // that one wait for the next frame.
            _behind = false;
            foreach (var g in Order)
            {
                if (!g.Settle(want, keep, middle, until))
                {
                    _behind = true;
                    return;
                }
            }
        }

        private static float Away(PlaceGenerator g, Vector2 from)
        {
            Rect box = Moved(g.plan.bounds, g.transform.position);
            // dx and dy are how far the point lies outside the box on each axis, zero when within.
            // A box from x 0 to 10 with a point at x 14 gives dx 4.
            float dx = Mathf.Max(0f, Mathf.Max(box.xMin - from.x, from.x - box.xMax));
            float dy = Mathf.Max(0f, Mathf.Max(box.yMin - from.y, from.y - box.yMax));
            return dx * dx + dy * dy;
        }

        private static Rect Grow(Rect r, float by)
        {
            // Every side moves out by the amount, so width and height each gain twice it.
            return new Rect(r.xMin - by, r.yMin - by, r.width + by * 2f, r.height + by * 2f);
        }

        private static Rect Moved(Rect r, Vector2 by)
        {
            // Rect is a struct, so this shifts a copy, and the plan's boxes stay in local
            // coordinates.
            r.position += by;
            return r;
        }

        /// <summary>Drops the pieces out of <paramref name="keep"/>, then makes the nearest missing
        /// one inside <paramref name="want"/> at a time until none is left or the time is up.
        /// False when the time ran out first.</summary>
        private bool Settle(Rect want, Rect keep, Vector2 middle, double until)
        {
            if (_chunks == null) _chunks = Chunked();
            Vector2 o = transform.position;
            foreach (var c in _chunks)
            {
                // Pieces whose box has left keep are destroyed and counted down.
                if (c.made != null && !keep.Overlaps(Moved(c.box, o)))
                {
                    Gone(c.made);
                    c.made = null;
                    _live--;
                }
            }
            // With no piece left, the empty root goes too, and OnDrawGizmos shows the bounds
            // again.
            if (_live <= 0 && _made != null) Unmake();
            // Each turn of the loop makes the one missing piece inside want whose box centre is
            // nearest the view's middle. The clock is read only between pieces, so the last piece
            // is finished whatever it costs.
            while (Watch.Elapsed.TotalMilliseconds < until)
            {
                Chunk best = null;
                float bestAway = float.MaxValue;
                foreach (var c in _chunks)
                {
                    if (c.made != null) continue;
                    Rect box = Moved(c.box, o);
                    if (!want.Overlaps(box)) continue;
                    float away = (box.center - middle).sqrMagnitude;
                    if (away < bestAway)
                    {
                        bestAway = away;
                        best = c;
                    }
                }
                // Nothing missing inside want: this place is done, and the next place may use the
                // rest of the time.
                if (best == null) return true;
                MakeChunk(best, o);
            }
            // The deadline passed before a scan came up empty. The result is false even when the
            // last piece made was the last one missing.
            return false;
        }

        /// <summary>Cuts the plan into pieces: a shape, a building or a pile each, and the loose
        /// items by cells.</summary>
        private List<Chunk> Chunked()
        {
            var chunks = new List<Chunk>();
            for (int i = 0; i < plan.shapes.Count; i++)
            {
                // Only shapes with a prefab and at least two points become pieces, with their box
                // grown by half a unit.
                if (plan.shapes[i].points.Count >= 2 && ShapePrefab(plan.shapes[i].kind) != null)
                    chunks.Add(new Chunk { shape = i, box = Grow(Geo.Bounds(plan.shapes[i].points), 0.5f) });
            }
            for (int i = 0; i < plan.builds.Count; i++)
            {
                var b = plan.builds[i];
                if (b.points.Count == 0) continue;
                // A build's box is grown by half a unit plus its radius, and its top is raised by
                // its height and roof rise, so the piece stays while any of its roof overlaps
                // keep.
                Rect box = Grow(Geo.Bounds(b.points), 0.5f + b.radius);
                box.yMax += b.height + b.rise;
                chunks.Add(new Chunk { build = i, box = box });
            }
            var piles = new Chunk[plan.piles.Count];
            for (int i = 0; i < plan.piles.Count; i++)
            {
                var p = plan.piles[i];
                // A pile with a foot of three points or more is bounded by the foot; otherwise by
                // a 2 by 2 box around where it stands. Either way the top is raised by its height
                // plus one.
                Rect box = p.foot.Count >= 3 ? Geo.Bounds(p.foot) : new Rect(p.at - Vector2.one, Vector2.one * 2f);
                box = Grow(box, 0.6f);
                box.yMax += p.height + 1f;
                piles[i] = new Chunk { pile = i, box = box };
                chunks.Add(piles[i]);
            }
            var cells = new Dictionary<Vector2Int, Chunk>();
            for (int i = 0; i < plan.items.Count; i++)
            {
                var it = plan.items[i];
                // An item with a valid pile index goes with its pile. Any other goes to the cell
                // its position falls in: with Cell 6, an item at (-1, 13) lands in cell (-1, 2).
                if (it.pile >= 0 && it.pile < piles.Length)
                {
                    piles[it.pile].items.Add(i);
                    continue;
                }
                var cell = new Vector2Int(Mathf.FloorToInt(it.at.x / Cell), Mathf.FloorToInt(it.at.y / Cell));
                if (!cells.TryGetValue(cell, out Chunk c))
                {
                    // A new cell's box starts as a point at its first item and grows around each
                    // item: half the item's x size either side, 0.3 below, and its lift plus its z
                    // size above.
                    c = new Chunk { box = new Rect(it.at, Vector2.zero) };
                    cells[cell] = c;
                    chunks.Add(c);
                }
                Vector3 size = GenSizes.Of(it.prop);
                c.items.Add(i);
                c.box = Rect.MinMaxRect(Mathf.Min(c.box.xMin, it.at.x - size.x * 0.5f),
                                        Mathf.Min(c.box.yMin, it.at.y - 0.3f),
                                        Mathf.Max(c.box.xMax, it.at.x + size.x * 0.5f),
                                        Mathf.Max(c.box.yMax, it.at.y + it.lift + size.z));
            }
            return chunks;
        }

        private void Unmake()
        {
            // Falls back to finding the child by name, so a root left from before a reload is
            // still removed. Every chunk is marked unmade and the count zeroed to match.
            Transform made = _made != null ? _made : transform.Find(MadeName);
            if (made != null) Gone(made.gameObject);
            _made = null;
            _live = 0;
            if (_chunks != null)
                foreach (var c in _chunks) c.made = null;
        }

        private static void Gone(GameObject go)
        {
            // Destroy in play, where it waits until the frame ends; DestroyImmediate outside play,
            // where Destroy isn't allowed.
            if (Application.isPlaying) Destroy(go);
            else DestroyImmediate(go);
        }

        private GameObject Spawn(GameObject prefab, Transform under)
        {
            if (prefab == null) return null;
            // Outside play, with Make set, the editor's hook makes the instance; otherwise a plain
            // Instantiate. Either way the result is DontSave, so pieces are never saved.
            GameObject go = Make != null && !Application.isPlaying ? Make(prefab, under) : Instantiate(prefab, under);
            if (go != null) go.hideFlags = HideFlags.DontSave;
            return go;
        }

        private void MakeChunk(Chunk c, Vector2 o)
        {
            if (_made == null)
            {
                // The root is made with the first piece, and the position it was laid at is
                // recorded for SettleAll's moved check.
                var root = new GameObject(MadeName) { hideFlags = HideFlags.DontSave };
                root.transform.SetParent(transform, false);
                root.transform.position = transform.position;
                _made = root.transform;
                _laidAt = transform.position;
            }
            var piece = new GameObject("Piece") { hideFlags = HideFlags.DontSave };
            // The piece stays inactive while it is filled and is switched on at the end. The
            // components under it wake only after Shape, Build or the item code has set their
            // fields.
            piece.SetActive(false);
            piece.transform.SetParent(_made, false);
            piece.transform.position = o;
            Transform under = piece.transform;
            // A chunk has at most one of shape, build and pile set; with none set it is a cell of
            // loose items.
            if (c.shape >= 0)
            {
                Shape(plan.shapes[c.shape], o, under);
            }
            else if (c.build >= 0)
            {
                Build(plan.builds[c.build], o, under);
            }
            else if (c.pile >= 0)
            {
                Transform pile = Pile(plan.piles[c.pile], o, under);
                var order = new List<int>(c.items);
                // Lower layers first. Within one layer, higher y first: items at y 3, 1 and 2 come
                // out 3, 2, 1.
                order.Sort((x, y) => plan.items[x].layer == plan.items[y].layer
                    ? plan.items[y].at.y.CompareTo(plan.items[x].at.y)
                    : plan.items[x].layer.CompareTo(plan.items[y].layer));
                foreach (int i in order)
                {
                    var it = plan.items[i];
                    GameObject prefab = Prefab(it.prop);
                    // Pile items become bare sprites under the pile's sorting group, not prefab
                    // instances, and Placed isn't called for them.
                    GameObject part = prefab != null ? Part(prefab, pile, o + it.at + Vector2.up * it.lift, it.layer, it.flip) : null;
                    if (part != null && Mathf.Abs(it.turn) > 0.01f) PropTurn.Set(part, it.prop, it.turn);
                }
            }
            else
            {
                foreach (int i in c.items)
                {
                    var it = plan.items[i];
                    GameObject go = Spawn(Prefab(it.prop), under);
                    if (go == null) continue;
                    Vector2 at = o + it.at + Vector2.up * it.lift;
                    // Loose items sit at z 0, raised on y by their lift. A flip negates the x
                    // scale.
                    go.transform.position = new Vector3(at.x, at.y, 0f);
                    if (it.flip)
                    {
                        Vector3 s = go.transform.localScale;
                        go.transform.localScale = new Vector3(-s.x, s.y, s.z);
                    }
                    if (Mathf.Abs(it.turn) > 0.01f) PropTurn.Set(go, it.prop, it.turn);
                    // Called after position, flip and turn are set, once per loose item made.
                    Placed(go, it);
                }
            }
            piece.SetActive(true);
            c.made = piece;
            // Counted only after the piece is active and recorded on its chunk.
            _live++;
        }

        /// <summary>A pile's group: sorted as one, with its foot as a blocker and a height volume
        /// when it has one.</summary>
        private static Transform Pile(GenPile p, Vector2 o, Transform under)
        {
            var go = new GameObject(p.name) { hideFlags = HideFlags.DontSave };
            go.transform.SetParent(under, false);
            go.transform.position = o + p.at;
            go.AddComponent<SortingGroup>().sortingLayerName = "Default";
            // Without a foot of three points the pile is only a sorting group, with no collider or
            // volume.
            if (p.foot == null || p.foot.Count < 3) return go.transform;
            // The foot is made relative to where the pile stands, for both the collider and the
            // volume.
            List<Vector2> foot = p.foot.ConvertAll(q => q - p.at);
            if (p.blocks)
            {
                go.AddComponent<PolygonCollider2D>().points = foot.ToArray();
                go.AddComponent<NavMark>();
            }
            var hv = new GameObject("HV") { hideFlags = HideFlags.DontSave };
            hv.transform.SetParent(go.transform, false);
            var volume = hv.AddComponent<HeightVolume>();
            volume.shape = HeightVolume.Shape.Polygon;
            volume.points = foot;
            // The height is at least 0.1. A pile that doesn't block is ignored by hits. Stone and
            // metal map across; every other material counts as wood.
            volume.height = Mathf.Max(0.1f, p.height);
            volume.roof = HeightVolume.RoofShape.Flat;
            volume.seenAs = HeightVolume.SeenAs.Sprites;
            volume.selfShadow = false;
            volume.ignoredByHits = !p.blocks;
            volume.material = p.material == GenMaterial.Stone ? HitMaterial.Stone :
                              p.material == GenMaterial.Metal ? HitMaterial.Metal : HitMaterial.Wood;
            return go.transform;
        }

        /// <summary>A pile's item as a bare sprite copied from its prefab's.</summary>
        private static GameObject Part(GameObject prefab, Transform pile, Vector2 at, int layer, bool flip)
        {
            // Copies the first sprite renderer found in the prefab, inactive ones included. A
            // prefab without one, or with no sprite, gives nothing.
            var source = prefab.GetComponentInChildren<SpriteRenderer>(true);
            if (source == null || source.sprite == null) return null;
            var go = new GameObject(prefab.name) { hideFlags = HideFlags.DontSave };
            go.transform.SetParent(pile, false);
            go.transform.position = new Vector3(at.x, at.y, 0f);
            go.layer = source.gameObject.layer;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = source.sprite;
            sr.sharedMaterial = source.sharedMaterial;
            sr.color = source.color;
            sr.spriteSortPoint = SpriteSortPoint.Pivot;
            sr.sortingOrder = layer;
            // A flipped item of a flipped source shows unflipped; either flip alone shows flipped.
            sr.flipX = flip != source.flipX;
            return go;
        }

        private void Shape(GenShape s, Vector2 o, Transform under)
        {
            string path = ShapePrefab(s.kind);
            if (path == null || s.points.Count < 2) return;
            GameObject go = Spawn(Prefab(path), under);
            if (go == null) return;
            go.name = s.name;
            Vector2 mid = o + Middle(s.points);
            go.transform.position = mid;
            List<Vector2> points = s.points.ConvertAll(p => p + o);
            // A ground area is sized to the bounding box of the points and centred on it, with no
            // spline set.
            if (go.TryGetComponent(out GroundArea ground))
            {
                Rect box = Geo.Bounds(points);
                go.transform.position = box.center;
                ground.size = box.size;
                return;
            }
            // Paths and fences are open lines with linear corners; other kinds are closed loops
            // with smooth tangents.
            bool open = s.kind == "path" || s.kind == "wattle" || s.kind == "fence";
            var sc = go.GetComponent<SplineContainer>();
            if (sc == null) sc = go.AddComponent<SplineContainer>();
            var spline = sc.Splines.Count > 0 ? sc.Spline : SplineUtility.AddSpline(sc);
            spline.Clear();
            // Knots are stored relative to the points' average, where the object stands.
            foreach (var q in points)
                spline.Add(new BezierKnot(new float3(q.x - mid.x, q.y - mid.y, 0f)), open ? TangentMode.Linear : TangentMode.AutoSmooth);
            spline.Closed = !open;
            // Each component found on the prefab takes its settings from the shape's amount. Only
            // "mud" gives mud; "ash" and "dirt" both give dirt.
            if (go.TryGetComponent(out DirtArea dirt))
            {
                dirt.kind = s.kind == "mud" ? DirtArea.Kind.Mud : DirtArea.Kind.Dirt;
                dirt.grass = s.amount;
                dirt.ragged = 0.7f;
            }
            if (go.TryGetComponent(out FoliageArea foliage))
            {
                foliage.big = Mathf.Clamp01(s.amount);
                foliage.flowers = 0.2f;
            }
            if (go.TryGetComponent(out WornPath worn))
            {
                // A path with amount 0.5 is 0.6 + 0.2 = 0.8 wide.
                worn.width = 0.6f + s.amount * 0.4f;
                worn.worn = s.amount;
            }
            if (go.TryGetComponent(out Fence fence))
            {
                // Only wattle changes the style; a plain fence keeps the prefab's.
                if (s.kind == "wattle") fence.style = Fence.Style.Wattle;
                fence.spacing = 0.8f;
                fence.uneven = 0.2f;
            }
        }

        private void Build(GenBuild b, Vector2 o, Transform under)
        {
            GameObject go = Spawn(Prefab(b.prefab), under);
            if (go == null || b.points.Count == 0) return;
            go.name = b.name;
            // A gate stands at its first point with its width clamped to 0.6..4. It gets a
            // straight two-knot rail fence centred on it, as long as the radius, laid toward the
            // second point, or along x when there is only one point.
            if (go.TryGetComponent(out FenceGate gate))
            {
                Vector2 at = o + b.points[0];
                go.transform.position = at;
                gate.width = Mathf.Clamp(b.radius, 0.6f, 4f);
                gate.quiet = true;
                Vector2 along = b.points.Count > 1 ? (b.points[1] - b.points[0]).normalized : Vector2.right;
                GameObject rail = Spawn(Prefab("Fences/Post And Rail Fence"), under);
                if (rail != null)
                {
                    rail.name = b.name + " fence";
                    rail.transform.position = at;
                    var sc = rail.GetComponent<SplineContainer>();
                    if (sc == null) sc = rail.AddComponent<SplineContainer>();
                    var spline = sc.Splines.Count > 0 ? sc.Spline : SplineUtility.AddSpline(sc);
                    spline.Clear();
                    Vector2 half = along * b.radius * 0.5f;
                    spline.Add(new BezierKnot(new float3(-half.x, -half.y, 0f)), TangentMode.Linear);
                    spline.Add(new BezierKnot(new float3(half.x, half.y, 0f)), TangentMode.Linear);
                    spline.Closed = false;
                }
                return;
            }
            // Every other build stands at the average of its points.
            Vector2 mid = o + Middle(b.points);
            go.transform.position = mid;
            if (go.TryGetComponent(out HeightVolume volume))
            {
                volume.height = b.height;
                volume.roof = (HeightVolume.RoofShape)b.roof;
                volume.roofRise = b.rise;
                volume.overhangLeft = volume.overhangRight = volume.overhangFront = volume.overhangBack = 0f;
                // A positive radius makes a barrel of that radius. Otherwise the points, relative
                // to the middle, make a polygon.
                if (b.radius > 0f)
                {
                    volume.shape = HeightVolume.Shape.Barrel;
                    volume.radius = b.radius;
                }
                else
                {
                    volume.shape = HeightVolume.Shape.Polygon;
                    volume.points = b.points.ConvertAll(p => p + o - mid);
                }
            }
            if (go.TryGetComponent(out Building building))
            {
                // Mixes the place's seed with the build's index in the plan: seed 1438 at index 2
                // gives 44580.
                building.seed = seed * 31 + plan.builds.IndexOf(b);
                // A wall or roofing name that doesn't parse leaves the prefab's choice. plain
                // turns battlements off; otherwise they stay as the prefab has them.
                if (b.wall != "" && Enum.TryParse(b.wall, out Building.Wall wall)) building.wall = wall;
                if (b.roofing != "" && Enum.TryParse(b.roofing, out Building.Roofing roofing)) building.roofing = roofing;
                building.moss = b.moss;
                building.grime = b.grime;
                building.roofless = b.roofless;
                building.ruined = b.ruined;
                building.charred = b.charred;
                building.overgrowth = b.overgrowth;
                if (b.plain) building.battlements = false;
            }
        }

        protected virtual void OnDrawGizmosSelected()
        {
            if (plan == null) return;
            Vector3 at = transform.position;
            Rect bounds = plan.bounds;
            Gizmos.color = new Color(0.95f, 0.75f, 0.3f, 0.6f);
            Gizmos.DrawWireCube(at + (Vector3)bounds.center, bounds.size);
            foreach (var s in plan.shapes)
            {
                if (s.kind != "private") continue;
                Gizmos.color = new Color(0.9f, 0.4f, 0.3f, 0.7f);
                for (int i = 0; i < s.points.Count; i++)
                    Gizmos.DrawLine(at + (Vector3)s.points[i], at + (Vector3)s.points[(i + 1) % s.points.Count]);
            }
        }

        protected virtual void OnDrawGizmos()
        {
            // Drawn only while nothing is made, so it shows where a place will appear.
            if (plan == null || plan.Empty || _made != null) return;
            Rect bounds = plan.bounds;
            Gizmos.color = new Color(0.8f, 0.7f, 0.5f, 0.35f);
            Gizmos.DrawWireCube(transform.position + (Vector3)bounds.center, bounds.size);
        }

        /// <summary>
        /// One piece: its box in plan coordinates, the object made for it or null, and which shape,
        /// build or pile it stands for, -1 where none. items holds plan item indices for a pile or
        /// a cell.
        /// </summary>
        private sealed class Chunk
        {
            public Rect box;
            public GameObject made;
            public readonly List<int> items = new List<int>();
            public int pile = -1;
            public int shape = -1;
            public int build = -1;
        }
    }
}
