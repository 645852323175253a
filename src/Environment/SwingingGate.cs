using System;
using System.Collections.Generic;
using Audio;
using Core;
using static Core.Enums;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using WorldLight;

namespace Environment
{
    /// A door leaf, or a gate: a wooden panel on its height volume, hung on a hinge. Its sorting is done
    /// by its own sprites, one strip at a time, each by its own sort point.
    ///
    /// A scene puts it where it stands: the hinge on the ground and the closed leaf lying along it;
    /// `lift` is the height it is drawn at. Walk into it and it opens away from you; left alone it
    /// swings back shut.
    public class SwingingGate : MonoBehaviour
    {
        // A door is drawn in pixels, so the endpoints are snapped and redrawn only when they move.
        const float Pixel = 1f / 32f;
        /// <summary>
        /// How close a walker comes to the leaf, measured across it on the ground, before it
        /// pushes; 0.2 is about six pixels.
        /// </summary>
        const float Reach = 0.2f;
        /// <summary>
        /// The widest the leaf opens either way, in degrees; past it the leaf bounces back off its
        /// stop.
        /// </summary>
        const float Widest = 112f;
        /// <summary>
        /// The strips are drawn this far off the leaf's line, which is five pixels (0.15625 /
        /// (1/32)), on the side `_turn` picks.
        /// </summary>
        const float Thick = 0.15625f;
        /// <summary>
        /// Ground-plane y is drawn shortened by this, unless the leaf stands in a wall. Non-wooden
        /// leaves also sound quieter by it.
        /// </summary>
        const float Depth = 0.6f;
        const float WornEvery = 0.1f;

        /// <summary>
        /// Every enabled leaf is listed here, and only while it stays enabled.
        /// </summary>
        public static readonly List<SwingingGate> All = new List<SwingingGate>();
        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        Vector2 _hinge;
        Vector2 _closed;
        float _standsAt;
        float _length;
        float _swingsShut;
        float _heavy;
        int[] _bars;
        int _tall;
        int _planks;
        FenceGate _gate;
        Fence.DoorCut _cut;
        float _angle;
        float _spin;
        float _creakAfter;
        int _creakWay;
        SpriteRenderer _leaf;
        HeightVolume _volume;
        bool _shapeStale;
        PolygonCollider2D _body;
        Breakable _breaks;
        float _turn = 1f;
        Fence.DoorStyle _style = Fence.DoorStyle.Banded;
        bool _wasLatched = true;
        readonly Dictionary<Character, float> _sideOf = new Dictionary<Character, float>();
        float _wornAt = -1f;

        /// Set while a player is holding the leaf.
        public bool held;

        /// Built into a wall's seam, and the light that should read it.
        public bool inWall;
        [NonSerialized] public HeightVolume lightHost;
        [NonSerialized] public Fence.Arch arch;

        /// What its drawing (the leaf, the strips) is raised by, and where the wood behind it sorts.
        public float lift;
        [NonSerialized] public string layer = "Default";
        [NonSerialized] public float sortAt = float.PositiveInfinity;
        /// <summary>
        /// Grouped strips each sit under a SortingGroup, with a child raised by `lift`, so they
        /// sort at their ground point but are drawn higher.
        /// </summary>
        bool Grouped => lift > 0.001f || !float.IsPositiveInfinity(sortAt);
        float Squash => inWall ? 1f : Depth;

        /// A scene may give the height the hinge stands at; otherwise it is read off the ground.
        [NonSerialized] public float onFloor = -1f;

        /// The gate bar the leaf belongs to, and which part of it this is.
        [NonSerialized] public GateBar barredBy;
        [NonSerialized] public int part;

        /// Fires when the leaf is broken off its hinge: where the middle of the leaf was, and the way
        /// the blow came.
        public event Action<Vector2, Vector2> Smashed;

        /// The pixels and their holes, for leaves woven from a fence's face: `null` otherwise.
        GateWood _wood;
        public GateWood Wood => _wood;
        int _woodDrawn;

        public int Planks => _planks;
        public float Angle => _angle;
        public float StandsAt => _standsAt;
        /// <summary>
        /// This only reads true at exactly zero, which is why the swing code snaps small angles and
        /// spins to 0.
        /// </summary>
        public bool Latched => _angle == 0f;

        void OnDestroy()
        {
            Fence.Release(_cut);
            _cut = null;
        }

        /// The cut is drawn as strips, each carrying the one frame sized for it.
        readonly List<SpriteRenderer> _strips = new List<SpriteRenderer>();

        /// Hangs the leaf from `hinge`, lying along `closed` when shut. A `gate` overrides how hard it
        /// is pulled back shut, how slowly it answers and how far open it starts.
        public void Hang(Vector2 hinge, Vector2 closed, float length, int[] bars, int tall,
            FenceGate gate, float health = 0f, int planks = 0, float turn = 1f,
            float swingsShut = 0.35f, float heavy = 0.4f, Fence.DoorStyle style = Fence.DoorStyle.Banded)
        {
            _style = style;
            _planks = planks;
            // A negative `onFloor` means none was given. The hinge then stands on whichever is
            // higher, the cliff or the building floor.
            _standsAt = onFloor >= 0f ? onFloor : Mathf.Max(Cliff.HeightAt(hinge), Building.FloorAt(hinge));
            _gate = gate;
            _turn = turn;
            // `closed` is given as it is drawn. Dividing y by `Squash` puts it on the ground, so
            // with Depth 0.6 a drawn (0, 0.6) becomes (0, 1).
            var through = new Vector2(closed.x, closed.y / Squash);
            _hinge = hinge;
            _closed = through.normalized;
            // `length` is scaled by the same stretch. Drawn (0, 0.6) with length 0.6 gives 1 on
            // the ground. The 0.01 floor guards a zero `closed`.
            _length = through.magnitude * (length / Mathf.Max(0.01f, closed.magnitude));
            _bars = bars;
            _tall = tall;
            _swingsShut = gate != null ? gate.swingsShut : swingsShut;
            _heavy = gate != null ? gate.heavy : heavy;
            // A negative `turn` makes the leaf start open the other way.
            _angle = gate != null ? gate.startsOpen * turn : 0f;
            // A barred gate, or one whose bar is wanted, always starts shut.
            if (gate != null && gate.barred || barredBy != null && barredBy.Wanted) _angle = 0f;
            // Matching the starting angle means a leaf that starts open plays no Open sound on its
            // first frame.
            _wasLatched = _angle == 0f;

            var leafObject = new GameObject("Leaf") { hideFlags = HideFlags.DontSave };
            leafObject.transform.SetParent(transform, false);
            _leaf = leafObject.AddComponent<SpriteRenderer>();
            _volume = leafObject.AddComponent<HeightVolume>();
            _volume.shape = HeightVolume.Shape.Polygon;
            _volume.roof = HeightVolume.RoofShape.Flat;
            _volume.material = HitMaterial.Wood;
            _volume.seenAs = HeightVolume.SeenAs.Sprites;
            _volume.sprites.Clear();
            _volume.sprites.Add(_leaf);
            _volume.selfShadow = false;
            _volume.lift = lift;
            if (inWall)
            {
                _volume.inDoorway = true;
                _volume.lightHost = lightHost;
            }

            // A leaf woven from a fence's face: its height volume lets light through wherever the wood
            // has been knocked out.
            var woven = barredBy != null && planks > 0 && health > 0f && style != Fence.DoorStyle.Iron
                && style != Fence.DoorStyle.Grate;
            if (woven)
            {
                // The wood is one pixel column per 1/32 of leaf length, with at least 3. A length
                // of 1 gives 32 columns.
                var woof = Mathf.Max(3, Mathf.RoundToInt(_length / Pixel));
                _wood = new GateWood(Fence.DoorFace(woof, _tall, _planks, style, arch), woof, tall);
                _woodDrawn = _wood.Version;
                _volume.airAt = Holed;
            }

            if (barredBy != null) barredBy.Add(this, part);

            if (health > 0f)
            {
                _body = leafObject.AddComponent<PolygonCollider2D>();
                _body.isTrigger = true;
                _breaks = leafObject.AddComponent<Breakable>();
                // A woven leaf gets the largest health, so its own Breakable is not what brings it
                // down. Its blows go to the bar with the pixel they hit.
                _breaks.health = woven ? float.MaxValue : health;
                _breaks.tall = tall * Pixel;
                _breaks.Struck += (b, damage, way) => {
                    var along = Along;
                    var up = OnGround(way);
                    // The cross product of the leaf and the blow, both on the ground, gives the
                    // way and size of the spin. Heavy leaves take down to 0.4 of it, plank leaves
                    // a quarter, and a held leaf takes none.
                    if (!Held) _spin += (along.x * up.y - along.y * up.x) * damage * 7f
                        * Mathf.Lerp(1f, 0.4f, _heavy) * (_planks > 0 ? 0.25f : 1f);
                    if (_wood != null) barredBy.LeafStruck(this, b, damage, PixelAt(b.LastPoint),
                        up.sqrMagnitude > 1e-6f ? up.normalized : -Across);
                };
                _breaks.Broke += (_, way) => {
                    var ground = _hinge + Seen(Along * _length) * 0.5f;
                    _leaf.enabled = false;
                    foreach (var strip in _strips) strip.enabled = false;
                    _volume.enabled = false;
                    _body.enabled = false;
                    enabled = false;
                    Smashed?.Invoke(ground, way);
                };
            }

            Draw(true);
        }

        /// Closed enough to count as shut.
        public bool Shut => Mathf.Abs(_angle) < 8f;

        /// Where the leaf hangs at the angle it is in now.
        public Vector4 Span
        {
            get { var far = _hinge + Seen(Along * _length); return new Vector4(_hinge.x, _hinge.y, far.x, far.y); }
        }

        /// Where it lies shut, along the ground.
        public Vector4 Gateway
        {
            get { var far = _hinge + Seen(_closed * _length); return new Vector4(_hinge.x, _hinge.y, far.x, far.y); }
        }

        /// The leaf's height off the ground.
        public float Tall => _tall * Pixel;

        void Strips(Vector2 hinge, Vector2Int to)
        {
            // The strip offset, in pixels, lies across the leaf, on the side set by `-_turn`.
            var off = Seen(new Vector2(-Along.y, Along.x) * (-_turn * Thick));
            var cut = _planks > 0
                ? _wood != null && _wood.Version > 0
                    ? Fence.WornDoor(to.x, to.y, _tall, _planks, Mathf.RoundToInt(off.x / Pixel), Mathf.RoundToInt(off.y / Pixel),
                        _style, arch, _wood.Shown, _wood.w, _cut)
                    : Fence.Door(to.x, to.y, _tall, _planks, Mathf.RoundToInt(off.x / Pixel), Mathf.RoundToInt(off.y / Pixel), _style, arch)
                : Fence.LeafStrips(to.x, to.y, _bars, _tall);
            var was = _cut;
            if (!ReferenceEquals(cut, was))
            {
                // The new cut is held before the old one is released.
                Fence.Hold(cut);
                _cut = cut;
            }
            _volume.sprites.Clear();
            // Strips are reused. When a cut has fewer frames, the extras are disabled but kept.
            for (var i = 0; i < Mathf.Max(cut.strips.Length, _strips.Count); i++)
            {
                if (i >= _strips.Count)
                {
                    var strip = new GameObject("Strip") { hideFlags = HideFlags.DontSave };
                    strip.transform.SetParent(transform, false);
                    if (Grouped)
                    {
                        strip.AddComponent<SortingGroup>().sortingLayerName = layer;
                        var look = new GameObject("Look") { hideFlags = HideFlags.DontSave };
                        look.transform.SetParent(strip.transform, false);
                        look.transform.localPosition = new Vector3(0f, lift, 0f);
                        strip = look;
                    }
                    var stripSprite = strip.AddComponent<SpriteRenderer>();
                    stripSprite.sortingLayerName = layer;
                    stripSprite.spriteSortPoint = SpriteSortPoint.Pivot;
                    stripSprite.maskInteraction = SpriteMaskInteraction.VisibleOutsideMask;
                    _strips.Add(stripSprite);
                    // Strips in a wall are registered for see-through at the leaf's full height.
                    if (inWall) SeeThrough.Add(stripSprite, _tall * Pixel, Standing(stripSprite), false, null);
                }
                var frame = _strips[i];
                frame.enabled = i < cut.strips.Length;
                if (!frame.enabled) continue;
                frame.sprite = cut.strips[i];
                var at = hinge + cut.at[i];
                if (Grouped)
                {
                    // Strips on the near side of the closed line sort no lower than `sortAt`.
                    var sortY = at.y;
                    if (!float.IsPositiveInfinity(sortAt))
                    {
                        // The normal of the closed line is turned to point down the screen. Only
                        // strips more than half a pixel down that side are clamped to `sortAt`.
                        var across = new Vector2(-_closed.y, _closed.x);
                        if (across.y > 0f) across = -across;
                        if (Vector2.Dot(at - hinge, across) > Pixel / 2f) sortY = Mathf.Min(at.y, sortAt);
                    }
                    Standing(frame).position = new Vector3(at.x, sortY, 0f);
                    frame.transform.localPosition = new Vector3(0f, lift, 0f);
                    // The group was lowered to `sortY`, so the frame is lifted by the same amount
                    // to keep it drawn at `at.y`.
                    frame.transform.position += Vector3.up * (at.y - sortY);
                }
                else
                {
                    Standing(frame).position = at;
                }
                _volume.sprites.Add(frame);
            }
            // The old cut is released only once the strips show the new one's frames.
            if (!ReferenceEquals(cut, was)) Fence.Release(was);
        }

        /// What is actually sorted: the group over a grouped strip, the strip itself otherwise.
        Transform Standing(SpriteRenderer strip) =>
            Grouped && strip.transform.parent != transform ? strip.transform.parent : strip.transform;

        /// Where a point stands in the wood's picture: across the leaf by where it hangs, and up off
        /// the ground.
        public Vector2 PixelAt(Vector2 point)
        {
            var seen = Seen(Along * _length);
            // This gives the point's place along the drawn leaf, from 0 at the hinge to 1 at the
            // far end, and clamped.
            var across = Mathf.Clamp01(Vector2.Dot(point - _hinge, seen) / Mathf.Max(1e-5f, seen.sqrMagnitude));
            var seat = _hinge.y + seen.y * across + lift;
            var w = _wood != null ? _wood.w : Mathf.Max(3, Mathf.RoundToInt(_length / Pixel));
            // Column and row are clamped into the picture. Rows count up in pixels from the leaf's
            // raised base.
            return new Vector2(Mathf.Clamp(across * w, 0f, w - 1),
                Mathf.Clamp((point.y - seat) / Pixel, 0f, _tall - 1));
        }

        /// The leaf has a hole where its wood has been knocked out at that height.
        bool Holed(Vector2 ground, float amount)
        {
            if (_wood == null || _wood.Version == 0) return false;
            var seen = Seen(Along * _length);
            var across = Vector2.Dot(ground - _hinge, seen) / Mathf.Max(1e-5f, seen.sqrMagnitude);
            // Ground outside the leaf's span is never holed.
            if (across < 0f || across > 1f) return false;
            var column = Mathf.Clamp((int)(across * _wood.w), 0, _wood.w - 1);
            var row = (int)(amount / Pixel);
            // A row outside the wood, or a pixel with any alpha, is not a hole.
            return row >= 0 && row < _wood.h && _wood.Shown[row * _wood.w + column].a == 0;
        }

        /// A blow wears the wood: knocked through along the leaf the way it was aimed, slightly
        /// downward, and chips thrown where it is live.
        internal void Wear(GateBlow blow, bool live)
        {
            if (_wood == null) return;
            // Along the leaf, the blow only keeps which way it points (±1), plus a slight downward
            // tilt of -0.2.
            var way = new Vector2(Vector2.Dot(blow.way, Along) >= 0f ? 1f : -1f, -0.2f);
            _wood.Struck(blow.at, way, blow.kind, blow.strength, blow.share, blow.seed);
            if (live) Thrown(blow.way, blow.strength);
            Draw(false);
        }

        internal void Smash(int seed, Vector2 way, bool live)
        {
            // Once disabled, the leaf is not smashed a second time.
            if (_wood == null || !enabled) return;
            _wood.Shatter(seed);
            if (live)
            {
                Thrown(way, 1f);
                SoundSets.Play("World/Wood/Break", _hinge, 1f, 16f, UnityEngine.Random.Range(0.85f, 1f), AudioBus.World);
            }
            _leaf.enabled = false;
            foreach (var strip in _strips) strip.enabled = false;
            _volume.enabled = false;
            if (_body != null) _body.enabled = false;
            enabled = false;
            Smashed?.Invoke(_hinge + Seen(Along * _length) * 0.5f, Seen(way));
        }

        /// Put back as it was built: the wood rebuilt, the leaf shut and drawn over again.
        internal void Mend()
        {
            if (_wood == null || _leaf == null) return;
            _wood = new GateWood(Fence.DoorFace(_wood.w, _tall, _planks, _style, arch), _wood.w, _tall);
            // -1 and int.MinValue match no drawn state, and `Draw(true)` skips the wear throttle,
            // so the mended leaf is redrawn at once.
            _woodDrawn = -1;
            _drawnTo = new Vector2Int(int.MinValue, 0);
            _angle = 0f;
            _spin = 0f;
            _wasLatched = true;
            _leaf.enabled = true;
            _volume.enabled = true;
            if (_body != null) _body.enabled = true;
            enabled = true;
            Draw(true);
        }

        /// A blow swings the leaf the way it came.
        internal void Kick(Vector2 way, float strength)
        {
            var along = Along;
            // Only the sign of the blow's side counts. The kick size is `strength`, cut to half
            // for the heaviest leaf.
            _spin += Mathf.Sign(along.x * way.y - along.y * way.x) * strength * Mathf.Lerp(1f, 0.5f, _heavy);
        }

        /// Throws the chips and torn pieces the wood has shed.
        void Thrown(Vector2 way, float strength)
        {
            // Without a display there are no chips, pieces or splinter sound.
            if (Headless.Active) return;
            var away = way.sqrMagnitude > 1e-6f ? Seen(way.normalized) : Vector2.down;
            foreach (var (at, color) in _wood.Chips)
            {
                var local = WoodWorld(at + Vector2.one * 0.5f);
                var velocity = (away * UnityEngine.Random.Range(0.4f, 1.3f) + UnityEngine.Random.insideUnitCircle * 0.8f)
                    * Mathf.Lerp(1f, 2.2f, strength);
                // Each chip starts on the ground under its pixel, at its height above the hinge
                // but never below 0.05.
                Debris.Throw(new Vector2(local.x, _hinge.y), Mathf.Max(0.05f, local.y - _hinge.y),
                    new Vector3(velocity.x, velocity.y, UnityEngine.Random.Range(0.5f, 2f)), color,
                    UnityEngine.Random.value < 0.25f ? 2 : 1);
            }
            foreach (var torn in _wood.Pieces)
            {
                GateBar.Toss(GateWood.Picture(torn, false, 1f), WoodWorld(torn.box.center), _hinge.y,
                    away * UnityEngine.Random.Range(0.8f, 2f) + UnityEngine.Random.insideUnitCircle * 0.5f,
                    transform.parent, false);
            }
            if (_wood.Pieces.Count > 0) CombatSounds.Splinter(_hinge, Mathf.Clamp01(0.6f + strength * 0.4f));
        }

        Vector2 WoodWorld(Vector2 pixel)
        {
            var across = _wood != null ? pixel.x / _wood.w : 0.5f;
            return _hinge + Seen(Along * _length) * across + Vector2.up * (pixel.y * Pixel + lift);
        }
        /// <summary>
        /// The closed direction turned by `_angle` degrees. Its length stays 1, because `_closed`
        /// is normalized.
        /// </summary>
        Vector2 Along => (Vector2)(Quaternion.Euler(0, 0, _angle) * _closed);

        /// Ground-plane directions ↔ drawn directions, whose vertical axis is foreshortened by `Squash`.
        Vector2 Seen(Vector2 onGround) => new Vector2(onGround.x, onGround.y * Squash);
        Vector2 OnGround(Vector2 seen) => new Vector2(seen.x, seen.y / Squash);

        /// Pulled back to the frame by the bar or by a player's grip, without stopping walkers.
        bool Pulled => _planks > 0 && (barredBy != null ? barredBy.Pulls || held : held || _gate != null && _gate.barred);

        /// Held to the frame: walkers do not push it.
        bool Held => _planks > 0 && (barredBy != null ? barredBy.Down || held : held || _gate != null && _gate.barred);

        /// Held, and still standing whole.
        public bool Barring => Held && _leaf != null && _leaf.enabled && (_breaks == null || !_breaks.Broken);
        Vector2 Across => new Vector2(-Along.y, Along.x);

        void PullTo(float dt, bool alone)
        {
            // The pull speed is 3.5 degrees per second per degree open, capped at 95 for light
            // leaves and 50 for heavy ones. At 40° a light leaf is pulled at -95, not -140.
            var open = Mathf.Lerp(95f, 50f, _heavy);
            var pull = Mathf.Clamp(-_angle * 3.5f, -open, open);

            var was = _angle;
            // A held leaf changes its spin at a fixed 420 per second. A pulled one eases toward
            // the target by 1 - e^(-4dt), so the frame rate does not change it.
            _spin = alone
                ? Mathf.MoveTowards(_spin, pull, 420f * dt)
                : Mathf.Lerp(_spin, pull, 1f - Mathf.Exp(-4f * dt));
            _angle += _spin * dt;
            // The last 3 degrees are crept shut at 28 degrees per second.
            if (Mathf.Abs(_angle) < 3f) _angle = Mathf.MoveTowards(_angle, 0f, 28f * dt);
            // Crossing zero shuts the leaf outright, so a pulled leaf never swings through.
            if (Mathf.Abs(_angle) < 0.05f || (was != 0f && Mathf.Sign(was) != Mathf.Sign(_angle))) { _angle = 0f; _spin = 0f; }
        }

        void Update()
        {
            if (!Application.isPlaying || _leaf == null) return;
            // The step is capped at 0.05 s, so one long frame cannot fling the leaf.
            var dt = Mathf.Min(Time.deltaTime, 0.05f);

            if (Held)
            {
                PullTo(dt, alone: true);
                Hinges();
                Draw(false);
                return;
            }

            var along = Along;
            // A step through it swings it. `_sideOf` holds the side a body came from while it is beside
            // the leaf, so it keeps pushing the same way.
            foreach (var player in Character.All)
            {
                if (player == null || !player.IsAlive || player.rb == null
                    || Mathf.Abs(player.standingHeight - _standsAt) > 0.5f) continue;
                var p = OnGround(new Vector2(player.transform.position.x, player.GroundY) - _hinge);
                var at = Vector2.Dot(p, along);
                var side = along.x * p.y - along.y * p.x;
                // Bodies off the end of the leaf, or more than 0.8 away, lose their remembered
                // side.
                if (at < 0.15f || at > _length + 0.15f || Mathf.Abs(side) > 0.8f)
                { _sideOf.Remove(player); continue; }
                if (!_sideOf.TryGetValue(player, out var was)) _sideOf[player] = was = side >= 0 ? 1f : -1f;
                // `push` is how far the body has come inside `Reach` from its first side. It goes
                // past `Reach` once the body crosses the line.
                var push = Reach - was * side;
                if (push <= 0f) continue;
                var mine = OnGround(player.rb.linearVelocity);
                var across = along.x * mine.y - along.y * mine.x;
                // Near the hinge the lever arm is held at 0.3 or more, so turning stays bounded.
                var m = Mathf.Max(0.3f, at);
                // Velocity spins the leaf only when the body moves toward it from its remembered
                // side.
                if ((was > 0 && across < 0) || (was < 0 && across > 0))
                {
                    // Across-speed over the lever arm, in radians per second, becomes degrees;
                    // plank and heavier leaves follow it less.
                    _spin = Mathf.Lerp(_spin, across / m * 57.29578f,
                        _planks > 0 ? Mathf.Lerp(0.25f, 0.04f, _heavy) : Mathf.Lerp(0.55f, 0.12f, _heavy));
                    if (player.Footing != null)
                        player.Footing.Underfoot(_planks > 0 ? Mathf.Lerp(Reach, 0.75f, _heavy) : Mathf.Lerp(0.15f, 0.55f, _heavy));
                }
                // The overlap turns the leaf directly, so it clears the body even if the spin
                // lags.
                _angle -= was * push / m * 57.29578f;
            }
            // Past 64 entries every remembered side is forgotten at once.
            if (_sideOf.Count > 64) _sideOf.Clear();

            if (Pulled)
            {
                PullTo(dt, alone: false);
                Hinges();
                Draw(false);
                return;
            }

            // Pulled back in whenever nothing holds it out; it bounces off its stops.
            _spin += -_angle * _swingsShut * 7f * dt;
            // Exponential damping, so the decay does not depend on frame rate. Plank and heavier
            // leaves lose spin faster.
            _spin *= Mathf.Exp(-(_planks > 0 ? Mathf.Lerp(1.2f, 1.8f, _heavy) : Mathf.Lerp(1.4f, 3f, _heavy)) * dt);
            _angle += _spin * dt;
            if (Mathf.Abs(_angle) > Widest)
            {
                if (Mathf.Abs(_spin) > 60f) Heard("World/Door/Shut", Mathf.Clamp01(Mathf.Abs(_spin) / 300f));
                _angle = Mathf.Sign(_angle) * Widest;
                // Hitting a stop reverses the spin and keeps 30% of it.
                _spin *= -0.3f;
            }
            // With `_swingsShut` at zero the leaf never settles shut by itself.
            if (_swingsShut > 0f && Mathf.Abs(_angle) < 1.5f && Mathf.Abs(_spin) < 10f) { _angle = 0f; _spin = 0f; }
            Hinges();
            Draw(false);
        }

        /// The noise a leaf makes: once opening, once shutting, and a creak now and then while turning.
        void Hinges()
        {
            var shut = _angle == 0f;
            var with = _spin > 0f ? 1 : -1;
            // In order: Open on leaving shut, Shut on reaching it, a creak when the swing reverses
            // above 25 after its wait, and a creak during a long steady swing above 35.
            if (!shut && _wasLatched) { Heard("World/Door/Open", Mathf.Lerp(0.5f, 1f, Mathf.Abs(_spin) / 90f)); _creakAfter = Time.time + UnityEngine.Random.Range(0.4f, 0.7f); _creakWay = with; }
            else if (shut && !_wasLatched) Heard("World/Door/Shut", 0.8f);
            else if (!shut && Mathf.Abs(_spin) > 25f && with != _creakWay && Time.time >= _creakAfter) { Heard("World/Door/Creak", Mathf.Clamp01(Mathf.Abs(_spin) / 120f)); _creakAfter = Time.time + UnityEngine.Random.Range(0.35f, 0.6f); _creakWay = with; }
            else if (!shut && Mathf.Abs(_spin) > 35f && Time.time >= _creakAfter + 1.2f) { Heard("World/Door/Creak", Mathf.Clamp01(Mathf.Abs(_spin) / 120f)); _creakAfter = Time.time + UnityEngine.Random.Range(1.2f, 2.5f); _creakWay = with; }
            _wasLatched = shut;
        }

        /// Warms the door's sound sets with the level.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Hook() { SoundSets.LevelWarm -= Found; SoundSets.LevelWarm += Found; }
        static void Found()
        {
            SoundSets.Has("World/Door/Open");
            SoundSets.Has("World/Door/Shut");
            SoundSets.Has("World/Door/Creak");
            SoundSets.Has("World/Door");
        }

        void Heard(string set, float volume)
        {
            var wood = _planks > 0;
            // Non-wooden leaves sound quieter, reach 9 instead of 12 and pitch 12% higher. Heavier
            // leaves pitch lower.
            SoundSets.Play(set, _hinge, volume * (wood ? 1f : Depth), wood ? 12f : 9f, (wood ? 1f : 1.12f) * Mathf.Lerp(1f, 0.85f, _heavy), AudioBus.World);
        }

        static Vector2 Snap(Vector2 at) => new Vector2(Mathf.Round(at.x / Pixel), Mathf.Round(at.y / Pixel)) * Pixel;

        void Draw(bool now)
        {
            var hinge = Snap(_hinge);
            var far = Snap(_hinge + Seen(Along * _length));
            var to = new Vector2Int(Mathf.RoundToInt((far.x - hinge.x) / Pixel), Mathf.RoundToInt((far.y - hinge.y) / Pixel));
            var worn = _wood != null && _wood.Version > 0 && !Headless.Active && Application.isPlaying;
            // A worn leaf is rebuilt no more often than every `WornEvery` seconds.
            var held_back = worn && !now && Time.time < _wornAt + WornEvery;
            // Redrawn only when the far end moves to another pixel or the wood changes, unless the
            // wear throttle holds it back.
            if ((to != _drawnTo || _wood != null && _wood.Version != _woodDrawn) && !held_back)
            {
                if (worn) _wornAt = Time.time;
                _drawnTo = to;
                if (_wood != null) _woodDrawn = _wood.Version;
                // Without a display the strips are skipped, but the body and the volume still
                // follow.
                if (!Headless.Active) Strips(hinge, to);
                _leaf.transform.position = hinge;
                _shapeStale = true;
                if (_body != null)
                {
                    var to2 = far - hinge;
                    // The body starts above the ground by the first bar's count less 3 pixels.
                    // With no bars the count is taken as 4, which gives 1 pixel.
                    var out2 = Vector2.up * (Mathf.Max(0, (_bars.Length > 0 ? _bars[0] : 4) - 3) * Pixel);
                    var top = Vector2.up * (_tall * Pixel);
                    _body.pathCount = 1;
                    _body.SetPath(0, new[] { out2, to2 + out2, to2 + top, top });
                    _breaks.ground = (hinge + far) * 0.5f;
                }
            }
            if (!_shapeStale) return;
            // The height volume follows the leaf, but while it swings fast it is reshaped at most every
            // quarter second.
            if (now || !Application.isPlaying || Time.time > _shapedAt + 0.25f || Mathf.Abs(_spin) < 5f)
            {
                _shapeStale = false;
                _shapedAt = Application.isPlaying ? Time.time : 0f;
                var from = Vector2.zero;
                var span = far - hinge;
                // The volume is 1.5 pixels (0.046875) either side of the leaf's line, three pixels
                // across.
                var side = new Vector2(-span.y, span.x).normalized * 0.046875f;
                _volume.points = new List<Vector2> { from - side, span - side, span + side, from + side };
                _volume.baseHeight = Mathf.Max(0, _bars.Length > 0 ? _bars[0] - 3 : 3) * Pixel;
                _volume.height = _tall * Pixel;
                _volume.MarkChanged();
            }
        }
        Vector2Int _drawnTo = new Vector2Int(int.MinValue, 0);
        float _shapedAt = -1f;
    }
}
