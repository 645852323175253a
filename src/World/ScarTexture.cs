using Modding;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Environment;

namespace World
{
   /// <summary>
   /// Destroys the sprite and texture it holds when its object is destroyed. Textures and sprites
   /// made at runtime are assets, and destroying the GameObject alone does not free them.
   /// </summary>
   public sealed class ScarTexture : MonoBehaviour
    {
        public Texture2D Texture;
        public Sprite Sprite;

        void OnDestroy()
        {
            // Either field may be left unset, so each is destroyed only if it is present.
            if (Sprite != null) Destroy(Sprite);
            if (Texture != null) Destroy(Texture);
        }
    }

    [ExecuteAlways, DisallowMultipleComponent]
    public class Cart : MonoBehaviour
    {
        public enum Draft { None, Shafts, Pole }

        /// <summary>A thing a cart can already be, under the name the art layer bears. The first is no cargo at all.</summary>
        public enum Load { None, Hay, Sacks, Barrels, Ore, Timber, Firewood, Household }

        /// <summary>One body per thing a vehicle does; the axles and footprint alongside it, and the load only when there is one.</summary>
        public enum Kind { Cart, LadderWagon, HayWagon, OreCart, TimberCarriage, CoveredWagon }

        /// <summary>
        /// What it is doing, and so what it looks like: rolling, stood, broken, or held fast.
        /// Each has its own clip, under the name below.
        /// </summary>
        public enum State { Rolling, Parked, Broken, Stuck }
        /// <summary>
        /// This is indexed by (int)state, so its order must match State exactly.
        /// </summary>
        static readonly string[] StateClips = { "roll", "parked", "broken", "stuck" };

        public Kind kind = Kind.LadderWagon;

        /// <summary>The load. None is an empty cart, and is not drawn.</summary>
        public Load load = Load.None;

        /// <summary>The way it faces, degrees: 0 right, 90 away up the screen, -90 toward the camera.</summary>
        [Tooltip("The way it faces, degrees: 0 right, 90 away up the screen, -90 toward the camera.")]
        public float facing;

        public Draft draft = Draft.Pole;

        public State state = State.Parked;

        /// <summary>
        /// Stuck and being pulled at: its wheels spin a little in the mud.
        /// Something else does the pulling; this only shows the effort.
        /// </summary>
        [Tooltip("Stuck and being pulled at: its wheels spin a little in the mud.")]
        public bool straining;

        /// <summary>Comes round to face the way it is moved.</summary>
        [Tooltip("Comes round to face the way it is moved.")]
        public bool faceMotion = true;

        /// <summary>
        /// What it is hitched to, set by whatever is doing the pulling.
        /// Seen from the other end: a cart knows nothing about who moves it.
        /// </summary>
        [System.NonSerialized] public Component hitchedTo;

        /// <summary>
        /// Art units per world unit. Placed divides by this and Roll multiplies by it. A point 1.45
        /// along at heading 0 lands 1 world unit to the right.
        /// </summary>
        const float Metres = 1.45f;
        /// <summary>
        /// The ground plane is foreshortened. A placed point's y is scaled by 0.4, and Update
        /// divides movement by it to get the true direction, so 0.4 world units up the screen reads
        /// as 1 unit away.
        /// </summary>
        const float Squash = 0.4f;
        /// <summary>
        /// The front wheels turn toward their wanted angle at this many degrees a second. When the
        /// cart stands still they come back at 30.
        /// </summary>
        const float SteerRate = 120f;

        CartArt _art;

        readonly SpriteRenderer[] _axles = new SpriteRenderer[2];
        SpriteRenderer _body, _gear, _load;
        Transform _drawn;
        /// <summary>
        /// The kind the cached art was loaded for. If they differ, Art reloads.
        /// </summary>
        Kind _artKind;

        // None of this is saved. The outline is exactly what the body bakes say, so it costs
        // nothing to put back when the art behind it changes.
        PolygonCollider2D _footprint;
        readonly Vector2[] _outline = new Vector2[4];
        /// <summary>
        /// -1 means no heading has been fitted yet, so the next Show writes the collider path.
        /// </summary>
        int _fitHeading = -1;
        /// <summary>
        /// Accumulated wheel turn in radians, fore then hind. It can grow without bound, and Show
        /// wraps it.
        /// </summary>
        readonly float[] _spin = new float[2];
        float _steer, _stuckTime;
        /// <summary>
        /// Last frame's position, used to measure this frame's movement.
        /// </summary>
        Vector2 _was;
        float _wasFacing;
        GameObject _mud;

        // Handed to one drawer rather than looked up three times a frame. One cart is never
        // more than the five layers below, so this is a few words: there is no list to grow.
        readonly BakedLayer[] _layers = new BakedLayer[5];
        /// <summary>
        /// These arrays run parallel to _layers. Only the first n entries written by Add in the
        /// current Show are meaningful.
        /// </summary>
        readonly int[] _looks = new int[5];
        readonly BakedLayer.Clip[] _clips = new BakedLayer.Clip[5];
        readonly int[] _frames = new int[5];
        readonly SpriteRenderer[] _drawnBy = new SpriteRenderer[5];

        public float Heading => facing * Mathf.Deg2Rad;

        /// <summary>The way the front wheels point, degrees off straight ahead.</summary>
        public float Steer => _steer;

        public CartArt Art
        {
            get
            {
                // A changed kind loads new art. The hull may differ, so the collider is refitted.
                if (_art == null || _artKind != kind)
                {
                    _art = CartArt.Of(kind.ToString());
                    _artKind = kind;
                    _fitHeading = -1;
                }
                return _art;
            }
        }

        /// <summary>Whether this kind really has that load as art. None is always true: an empty cart carries nothing.</summary>
        public bool Carries(Load what) =>
            what == Load.None || (Art != null && Art.HasLayer(what.ToString()));

        /// <summary>Puts on whatever is asked for if the art has it, and otherwise takes the load off. Never throws: an unbaked name cannot be felt until it is put on.</summary>
        public void SetLoad(Load what)
        {
            // Anything this kind has no art for falls back to no load at all.
            load = Carries(what) ? what : Load.None;
            Show(0f);
        }

        public void SetState(State to)
        {
            state = to;
            Mud();
            Show(0f);
        }

        /// <summary>Turns it to the given heading, in radians; the mirror of <see cref="Heading"/>.</summary>
        public void Face(float yaw)
        {
            // This wraps to [-180, 180). For example, 630 degrees + 180 = 810, which repeats to
            // 90, and less 180 gives -90. _wasFacing follows so that Update does not read the jump
            // as a turn and steer.
            facing = Mathf.Repeat(yaw * Mathf.Rad2Deg + 180f, 360f) - 180f;
            _wasFacing = facing;
            Show(0f);
        }

        /// <summary>
        /// Where the pin-hitch is, with the draught as it is drawn right now: the hitch at
        /// the moment the shaft's own sprite says it is, so it is the same hitch in the
        /// picture and the same place for the horse. Steering is about a kingpin and the
        /// hitch rotates with the gear, so the front moves as well as turns.
        /// </summary>
        public Vector3 HitchLocal => draft != Draft.None && Art != null && Art.HitchOf(draft.ToString(), _steer, out Vector3 at) ? at : Vector3.zero;

        /// <summary>Where the pin-hitch is, as a world position: drawn, so it is live.</summary>
        public Vector2 HitchPoint
        {
            get
            {
                // HitchLocal is x along, y height and z lateral. Only x and z are placed; the
                // height is dropped here.
                var h = HitchLocal;
                return (Vector2)transform.position + Placed(new Vector2(h.x, h.z));
            }
        }

        /// <summary>
        /// Height converted from art units to world units.
        /// </summary>
        public float HitchHeight => HitchLocal.y / Metres;

        /// <summary>The way the front wheels point, in world space; follows the draught, since the same sprite carries both.</summary>
        public Vector2 PullDirection
        {
            get
            {
                // With no baked steering angles the pull is straight ahead. The result is
                // renormalised because the squash shortens the lateral part.
                float a = (Art != null && Art.Steers ? _steer : 0f) * Mathf.Deg2Rad;
                return Placed(new Vector2(Mathf.Cos(a), Mathf.Sin(a))).normalized;
            }
        }

        /// <summary>
        /// Where the hitch is and which way the cart pulls for one heading, with no steering,
        /// as two vectors.
        /// </summary>
        public void HitchFor(int heading, out Vector2 offset, out Vector2 pull)
        {
            // Sixteen headings is the fallback when there is no art. With 16, heading 4 is a
            // quarter turn.
            int n = Art != null ? Art.set.headings : 16;
            float a = heading * Mathf.PI * 2f / n;
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            Vector3 h, p;
            // A steer of 0 skips the kingpin rotation in HitchOf.
            h = draft != Draft.None && Art != null && Art.HitchOf(draft.ToString(), 0f, out p) ? p : Vector3.zero;
            offset = Placed(new Vector2(h.x, h.z), c, s);
            pull = Placed(Vector2.right, c, s).normalized;
        }

        /// <summary>
        /// Where the chassis meets the ground, for this heading and with no steering: the
        /// colliders need it, and there is no animal and no wheels in a collider.
        /// Writes the four corners into <paramref name="into"/>, which must have length four.
        /// </summary>
        public void FootprintFor(int heading, Vector2[] into)
        {
            var art = Art;
            int n = art != null ? art.set.headings : 16;
            float a = heading * Mathf.PI * 2f / n, c = Mathf.Cos(a), s = Mathf.Sin(a);
            // -1..1 long and 0.6 half-wide when there is no art, the same as CartArt's own
            // defaults.
            float x0 = art != null ? art.back : -1f, x1 = art != null ? art.front : 1f;
            float h = art != null ? art.halfWidth : 0.6f;
            into[0] = Placed(new Vector2(x0, -h), c, s);
            into[1] = Placed(new Vector2(x1, -h), c, s);
            into[2] = Placed(new Vector2(x1, h), c, s);
            into[3] = Placed(new Vector2(x0, h), c, s);
        }

        /// <summary>
        /// The wheels go round. Called with the distance travelled along the body's own
        /// heading, not with movement: the drawn heading lags the heading a mover turns to,
        /// so measuring against it spins wheels while the pair travels straight.
        /// </summary>
        public void Roll(float distance)
        {
            if (Art == null) return;
            // A single call is capped at 0.4 of the angle between two spokes. With 8 spokes that
            // is about 0.314 rad, so the drawn spokes never jump more than part of a gap at once.
            float step = Mathf.PI * 2f * 0.4f / Art.spokes;
            for (int i = 0; i < Mathf.Min(2, Art.radii.Length); i++)
            {
                // Angle = distance in art units over radius. The radius is floored at 0.05 so a
                // zero radius cannot divide by zero. For example, 1 world unit on a 0.5 wheel is
                // 2.9 rad before the clamp.
                float turn = Mathf.Clamp(distance * Metres / Mathf.Max(0.05f, Art.radii[i]),
                    -step, step);
                _spin[i] += turn;
            }
        }

        /// <summary>
        /// A point in the plane as it comes out of a set: x along, y lateral.
        /// </summary>
        Vector2 Placed(Vector2 local) =>
            Placed(local, Mathf.Cos(Heading), Mathf.Sin(Heading));

        /// <summary>
        /// Rotate by the heading, squash the lateral part, then scale to world units. For example,
        /// (1.45, 0) at 90 degrees gives (0, 0.4).
        /// </summary>
        static Vector2 Placed(Vector2 local, float c, float s) =>
            new Vector2(local.x * c - local.y * s, (local.x * s + local.y * c) * Squash)
                / Metres;

        void OnEnable()
        {
            // Reset here so the first Update does not see the whole distance from wherever it last
            // was as one move.
            _was = transform.position;
            _wasFacing = facing;
            _footprint = GetComponent<PolygonCollider2D>();
            // The shape is cached; from here in it follows whatever is shown, and the art can
            // be replaced while the game is running.
            _fitHeading = -1;
            // Build comes first because Show writes to the renderers it makes.
            Build();
            Mud();
            Show(0);
        }

        void OnDisable()
        {
            // The clones are DontSave. They go here, and OnEnable builds them fresh.
            Gone(_drawn != null ? _drawn.gameObject : null);
            Gone(_mud);
            _drawn = null;
            _mud = null;
        }

        static void Gone(GameObject thing)
        {
            if (thing == null) return;
            // Outside play Destroy is not allowed, so edit mode needs DestroyImmediate.
            if (Application.isPlaying) Destroy(thing); else DestroyImmediate(thing);
        }

        // The inspector gives no event for its own slider.
        void OnValidate() { if (isActiveAndEnabled && _drawn != null) Show(0); }

        void Build()
        {
            // This walks backwards because DestroyImmediate removes children at once. Only
            // leftovers named "Cart" with DontSave go, so other children of that name stay.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                var c = transform.GetChild(i);
                if (c.name == "Cart" && (c.hideFlags & HideFlags.DontSave) != 0)
                    Gone(c.gameObject);
            }
            var all = new GameObject("Cart") { hideFlags = HideFlags.DontSave | HideFlags.NotEditable };
            all.transform.SetParent(transform, false);
            // The five layers sort against the world as one unit. sortingOrder orders them only
            // among themselves.
            all.AddComponent<SortingGroup>();
            _drawn = all.transform;
            // Draw order inside the group: body, fore axle, hind axle, draught, load.
            _body = Renderer("Body", 0);
            _axles[0] = Renderer("Fore Axle", 1);
            _axles[1] = Renderer("Hind Axle", 2);
            _gear = Renderer("Draught", 3);
            _load = Renderer("Load", 4);
        }

        SpriteRenderer Renderer(string name, int order)
        {
            var o = new GameObject(name) { hideFlags = HideFlags.DontSave | HideFlags.NotEditable };
            o.transform.SetParent(_drawn, false);
            var r = o.AddComponent<SpriteRenderer>();
            r.spriteSortPoint = SpriteSortPoint.Pivot;
            r.sortingOrder = order;
            return r;
        }

        void Update()
        {
            // Survives being hidden in the inspector, which destroys the clones outright.
            if (_drawn == null) Build();
            // Zero outside play, so nothing turns, steers or spins in the editor.
            float dt = Application.isPlaying ? Time.deltaTime : 0f;
            var at = (Vector2)transform.position;
            var move = at - _was;
            _was = at;

            // Movement under 1e-4 world units in a frame counts as standing still.
            if (Application.isPlaying && move.sqrMagnitude > 1e-8f)
            {
                // Undo the squash before asking which way it went.
                Vector2 world = new Vector2(move.x, move.y / Squash);
                if (faceMotion && world.sqrMagnitude > 1e-6f)
                {
                    float want = Mathf.Atan2(world.y, world.x) * Mathf.Rad2Deg;
                    // More than 100 degrees off is taken as backing up: it keeps facing the
                    // way it was and goes in reverse.
                    if (Mathf.Abs(Mathf.DeltaAngle(facing, want)) > 100f)
                        want += 180f;
                    // Turns at up to 360 degrees a second toward the target.
                    facing = Mathf.MoveTowardsAngle(facing, want, 360f * dt);
                }

                // Along the body's own heading, so the wheels do not follow the lag of the
                // image but show how far it went. Rolling backwards makes it negative.
                Vector2 along = new Vector2(Mathf.Cos(Heading), Mathf.Sin(Heading));
                // Negative when the movement is against the heading, so the wheels roll backwards.
                float step = world.magnitude * Mathf.Sign(Vector2.Dot(world, along));
                if (state == State.Rolling)
                {
                    Roll(step);
                    // The front wheels turn only when they can, by how far the heading turned
                    // over the distance rolled and the wheelbase, and never past 35 degrees.
                    if (Art != null && Art.Steers && Mathf.Abs(step) > 1e-5f)
                    {
                        // Heading change in radians, over distance in art units, times the
                        // wheelbase, then atan. For example, 0.1 rad over 1 world unit (1.45) with
                        // a wheelbase of 2.9 gives 0.2, which is about 11.3 degrees.
                        float want = Mathf.Clamp(
                            Mathf.Atan(Mathf.DeltaAngle(_wasFacing, facing) * Mathf.Deg2Rad /
                                (step * Metres) * Art.Wheelbase) * Mathf.Rad2Deg, -35f, 35f);
                        _steer = Mathf.MoveTowards(_steer, want, SteerRate * dt);
                    }
                }
            }
            else if (Application.isPlaying)
            {
                // Straight again: the wheels come back, but not at once.
                _steer = Mathf.MoveTowards(_steer, 0f, 30f * dt);
            }

            // Kept so the next frame's steering measures only that frame's turn.
            _wasFacing = facing;
            Show(dt);
        }

        void Show(float dt)
        {
            var art = Art;
            if (art == null || _body == null || art.body == null) return;
            var clip = StateClips[(int)state];
            int n = 0;
            int steps = art.spin;
            float step = Mathf.PI * 2f / art.spokes;

            // Stuck time advances only while straining, so the spin resumes where it stopped.
            if (state == State.Stuck && straining) _stuckTime += dt;

            Add(ref n, _body, art.body, clip, 0);

            for (int a = 0; a < 2; a++)
            {
                if (a >= art.axles.Length || art.axles[a] == null) { _axles[a].sprite = null; continue; }
                // The angle over the spoke gap, times the poses per gap. Wrapping twice keeps
                // backward spin non-negative. For example, steps 4 and 8 spokes with -0.1 rad give
                // floor(-0.51) = -1, which becomes 3.
                int spin = Mathf.FloorToInt(_spin[a] / step * steps);
                spin = (spin % steps + steps) % steps;
                // Only the front pair has a look for its own steering angle. The hind ones
                // keep their own rotation: they do not turn.
                var frame = state switch
                {
                    State.Rolling => (a == 0 && art.Steers ? art.SteerIndex(_steer) * steps : 0) + spin,
                    // Spinning in place, and only while there is something pulling it: a
                    // cart stuck with nothing at it is just stuck.
                    State.Stuck => straining ? Mathf.FloorToInt(_stuckTime * 6f) % steps : 0,
                    _ => 0,
                };
                Add(ref n, _axles[a], art.axles[a], clip, frame);
            }

            string gear = draft == Draft.None ? null : draft.ToString();
            // The draught is drawn only where the art lists the draft's name.
            if (gear != null && art.HasLayer(gear))
                Add(ref n, _gear, art.Layer(gear), clip,
                    state == State.Rolling && art.Steers
                        ? art.SteerIndex(_steer) : 0);
            else _gear.sprite = null;

            string carried = load == Load.None ? null : load.ToString();
            if (carried != null && art.HasLayer(carried)) Add(ref n, _load, art.Layer(carried), clip, 0);
            else _load.sprite = null;

            bool inRange = true;
            // In the editor the sprites are always set. In play, when BakedSheets.Drawn is false,
            // they keep what they last showed.
            bool drawn = !Application.isPlaying
                || BakedSheets.Drawn(transform.position, out inRange);
            // One heading for every layer, so the pieces of the cart agree with each other.
            int dollHeading = drawn
                ? BakedSheets.Together(_layers, _looks, _clips, n, art.set.Heading(Heading), inRange)
                : art.set.Heading(Heading);
            for (int i = 0; drawn && i < n; i++)
                _drawnBy[i].sprite = BakedSheets.Frame(_layers[i], "", _clips[i], _frames[i],
                    dollHeading, inRange);

            // The collider follows the drawn heading, not facing, and is rewritten only when that
            // heading changes.
            if (_footprint != null && dollHeading != _fitHeading)
            {
                _fitHeading = dollHeading;
                FootprintFor(dollHeading, _outline);
                _footprint.SetPath(0, _outline);
            }
        }

        void Add(ref int n, SpriteRenderer drawn, BakedLayer layer, string clip, int frame)
        {
            // A missing layer clears its renderer and takes no slot.
            if (layer == null) { drawn.sprite = null; return; }
            _layers[n] = layer;
            // The look of a body does not depend on any of its layers, so the first one
            // stands for the lot.
            _looks[n] = 0;
            // A layer without a clip for this state falls back to "roll".
            _clips[n] = layer.Get(clip) ?? layer.Get("roll");
            _frames[n] = frame;
            _drawnBy[n++] = drawn;
        }

        /// <summary>
        /// A patch of mud under a stuck cart, made and unmade with the state. Its own object
        /// rather than a child, so the ground treats it like any other dirt.
        /// </summary>
        void Mud()
        {
            if (state != State.Stuck)
            {
                Gone(_mud);
                _mud = null;
                return;
            }
            // There is only ever one patch, and it needs the art for the hull's size.
            if (_mud != null || Art == null) return;
            _mud = new GameObject(name + " Mud") { hideFlags = HideFlags.DontSave };
            // Built inactive and switched on last, once the path and the dirt settings are filled
            // in.
            _mud.SetActive(false);
            // Placed once. It is not a child, so it stays where the cart stuck.
            _mud.transform.position = transform.position;
            var spline = _mud.AddComponent<UnityEngine.Splines.SplineContainer>();
            var path = spline.Splines.Count > 0
                ? spline.Spline : UnityEngine.Splines.SplineUtility.AddSpline(spline);
            path.Clear();
            // Round the footprint, reaching a little past it.
            const int sides_ = 9;
            // An ellipse round the hull. With back -1 and front 1, the centre is 0, rx is 1.35 and
            // ry is 0.6 + 0.4 = 1.0.
            float ax = (Art.back + Art.front) * 0.5f;
            float rx = (Art.front - Art.back) * 0.5f + 0.35f;
            float ry = Art.halfWidth + Squash;
            for (int i = 0; i < sides_; i++)
            {
                float a = i / (float)sides_ * Mathf.PI * 2f;
                // Never a perfect circle.
                float wobble = 0.85f + 0.3f * Mathf.PerlinNoise(i * 1.7f, transform.position.x);
                // Uses the heading at the moment the cart stuck. The patch does not turn
                // afterwards.
                var p = Placed(new Vector2(ax + Mathf.Cos(a) * rx * wobble,
                                           Mathf.Sin(a) * ry * wobble));
                path.Add(new UnityEngine.Splines.BezierKnot(new Unity.Mathematics.float3(p.x, p.y, 0f)),
                    UnityEngine.Splines.TangentMode.AutoSmooth);
            }
            path.Closed = true;
            var dirt = _mud.AddComponent<DirtArea>();
            dirt.kind = DirtArea.Kind.Mud;
            dirt.ragged = 0.6f;
            dirt.fade = 0.35f;
            dirt.grass = 0.05f;
            _mud.SetActive(true);
        }
    }

    /// <summary>
    /// What a cart's art needs to know about itself that the doll does not: how many
    /// poses its wheels turn through, and how far, round and lined up.
    /// </summary>
    public sealed class CartArt
    {
        /// <summary>
        /// What a cart's hitch point is, as the art has it: the spot a shaft crosses and a
        /// pin stands. One per gear.
        /// </summary>
        [System.Serializable]
        public class Hitch
        {
            public string name;
            public float[] at;
        }

        public const string Folder = "Carts";

        /// <summary>
        /// One entry per kind, null included, so a kind with no art is looked for only once.
        /// </summary>
        static readonly Dictionary<string, CartArt> Loaded = new Dictionary<string, CartArt>();
        public readonly string kind;
        public readonly BakedSet set;
        public readonly BakedLayer body;
        public readonly BakedLayer[] axles;            // fore, then hind, where there are two
        public readonly int spokes;
        public readonly int spin;
        public readonly int[] steers;                  // one look per angle there is, or none
        public readonly float[] radii;
        public readonly float[] axleX;
        public readonly float kingpin;
        /// <summary>The gap between the first and last axles; 1 where there is only one.</summary>
        public float Wheelbase => axleX.Length <= 1 ? 1f : Mathf.Abs(axleX[0] - axleX[axleX.Length - 1]);
        /// <summary>The hull: back and front of the body, and half its width. The collider follows this. -1..1 and 0.6 where a cart does not say.</summary>
        public readonly float back, front, halfWidth;
        public readonly string[] loads;
        public readonly string[] gear;
        readonly Extra _extra;

        CartArt(string kind, BakedSet set, Extra extra)
        {
            this.kind = kind;
            this.set = set;
            _extra = extra;
            body = set.Layer("body");
            // Both are kept at 1 or more, because Show divides by spokes and wraps by spin.
            spokes = Mathf.Max(1, extra.spokes);
            spin = Mathf.Max(1, extra.spin);
            // With no list there is one angle, 0, so Steers is false.
            steers = extra.steers != null && extra.steers.Length > 0 ? extra.steers : new[] { 0 };
            radii = extra.radii ?? new[] { 0.5f };
            axleX = extra.axleX ?? new[] { 0f };
            kingpin = extra.kingpin;
            // The box needs all three of back, front and half-width, or all three take their
            // defaults.
            back = extra.box != null && extra.box.Length > 2 ? extra.box[0] : -1f;
            front = extra.box != null && extra.box.Length > 2 ? extra.box[1] : 1f;
            halfWidth = extra.box != null && extra.box.Length > 2 ? extra.box[2] : 0.6f;
            loads = extra.loads ?? System.Array.Empty<string>();
            gear = extra.gear ?? System.Array.Empty<string>();
            // One axle layer per radius, named "axle0", "axle1" and so on.
            axles = new BakedLayer[radii.Length];
            for (int i = 0; i < axles.Length; i++) axles[i] = set.Layer("axle" + i);
        }

        public static CartArt Of(string kind)
        {
            if (Loaded.TryGetValue(kind, out var found)) return found;
            var set = BakedSet.Of(Folder, kind);
            var extra = set == null ? null :
                ModResources.Load<TextAsset>(set.root + "cart");
            found = extra == null ? null :
                new CartArt(kind, set, JsonUtility.FromJson<Extra>(extra.text));
            // A null result is cached too.
            Loaded[kind] = found;
            return found;
        }

        /// <summary>Whether the front wheels were baked at more than one steering angle.</summary>
        public bool Steers => steers.Length > 1;

        /// <summary>Whether the art lists this name as a load or as a piece of gear.</summary>
        public bool HasLayer(string name) => System.Array.IndexOf(loads, name) >= 0
            || System.Array.IndexOf(gear, name) >= 0;
        public BakedLayer Layer(string name) => set.Layer(name);

        /// <summary>Which of the baked angles a steering angle is closest to.</summary>
        public int SteerIndex(float degrees)
        {
            int best = 0;
            for (int i = 1; i < steers.Length; i++)
                if (Mathf.Abs(steers[i] - degrees) < Mathf.Abs(steers[best] - degrees)) best = i;
            return best;
        }

        /// <summary>The pin under one gear, steered as it is drawn or aimed at, with its height. False when the gear carries none.</summary>
        public bool HitchOf(string gearName, float steer, out Vector3 at)
        {
            // The first entry with this name and at least three numbers wins.
            foreach (var h in _extra.hitch ?? System.Array.Empty<Hitch>())
            {
                if (h.name != gearName || h.at == null || h.at.Length < 3) continue;
                at = new Vector3(h.at[0], h.at[1], h.at[2]);
                if (Steers && steer != 0f)
                {
                    // About the kingpins, where the hitch was put, not about the wheels.
                    float r = steer * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
                    float sx = at.x - kingpin;
                    // Turns x and z about (kingpin, 0), leaving y alone. Kingpin 1, hitch (2, 0.5,
                    // 0) and 90 degrees gives (1, 0.5, 1).
                    at = new Vector3(kingpin + sx * c - at.z * s, at.y, sx * s + at.z * c);
                }
                return true;
            }
            at = default;
            return false;
        }

        [System.Serializable]
        class Extra
        {
            public int spokes;
            public int spin;
            public int[] steers;
            public float[] axleX;
            public float[] radii;
            public float[] box;
            public float kingpin;
            public float sunk;
            public Hitch[] hitch;
            public string[] loads;
            public string[] gear;
        }
    }
}
