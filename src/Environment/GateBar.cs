using System;
using System.Collections.Generic;
using Audio;
using Core;
using static Core.Enums;
using Interaction;
using Net;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Environment
{
    /// <summary>
    /// The wooden bar laid across a shut gate. While it is down it blocks the way and takes
    /// blows of its own; its breaks, and the doors', are kept in one shared record, so every
    /// copy of the area draws the same timbers. Players lift it off, or lay a carried log
    /// across doors that are nearly shut.
    /// </summary>
    public class GateBar : MonoBehaviour, IInteractable, IRequestsItself
    {
        public bool Interactable { get; set; } = true;

        /* ---------------------------------------------------------------- sizing */

        /// <summary>World units per art pixel.</summary>
        const float Pixel = 1f / 32f;

        /// <summary>
        /// How little of a door's wood, or of the bar's, may be left before it counts as
        /// given out.
        /// </summary>
        const float DoorGives = 0.42f;
        const float BarGives = 0.5f;

        /// <summary>How many pixels thick the bar is drawn.</summary>
        const int Thick = 5;

        /// <summary>How far out from the seam the bar sits, in world units.</summary>
        const float Off = 0.203125f;

        /// <summary>How far up the gate's height the bar sits, as a share of it.</summary>
        const float Up = 0.45f;

        /// <summary>What <see cref="Toggle"/> answers: the log was laid across, or taken off.</summary>
        public const byte Barred = 1;
        public const byte Lifted = 2;

        /* ---------------------------------------------------------------- what you make it from */

        private readonly SwingingGate[] _leaves = new SwingingGate[2];

        internal void Add(SwingingGate leaf, int part)
        {
            // Parts other than 0 and 1 are ignored. The count is the highest part added, so adding
            // only part 1 gives two slots with slot 0 empty; the loops skip empty slots.
            if (part < 0 || part > 1) return;
            _leaves[part] = leaf;
            _leafCount = Mathf.Max(_leafCount, part + 1);
        }

        private Vector2 _a, _b, _out;
        private float _squash, _doorTough, _barTough;

        /// <summary>How far from shut, in degrees, a door may stand and still be barred.</summary>
        private const float NearShut = 35;

        private int _tall;
        private int _leafCount;
        private int _length;
        private Func<bool> _wanted;
        private Action<bool> _setWanted;
        private GameObject _blocker;

        /// <summary>The record this bar reads — what the whole area was left like.</summary>
        public GateRecord Record { get; private set; }

        /// <summary>Whether the gate asks to be barred now.</summary>
        public bool Wanted => _wanted != null && _wanted();

        /// <summary>Whether the log lies across the gate.</summary>
        public bool Down => Record != null && Record.down && Record.hasLog;

        /// <summary>Least time between two redraws of the bar's art, in seconds.</summary>
        private const float RedrawEvery = 0.1f;
        private int _drawnVersion = -1;
        /// <summary>
        /// -1 lets the first held-back redraw through at once.
        /// </summary>
        private float _drawnAt = -1;
        private readonly List<(Transform tr, SpriteRenderer r, float along)> _lengths = new();
        private readonly List<Texture2D> _made = new();
        private Vector2Int _madeShape = new(int.MinValue, 0);

        private PolygonCollider2D _body;
        private Breakable _breaks;
        private float _lift;
        /// <summary>
        /// Infinity means no door gave a sort point, and Place then leaves the height uncapped.
        /// </summary>
        private float _sortAt = float.PositiveInfinity;
        private string _layer = "Default";

        /// <summary>Whether the bar is shown down, and how far its landing has come — see <see cref="Place"/>.</summary>
        private float _in, _drop = 1;
        private bool _shownIn;

        /// <summary>Whether <see cref="Ready"/> has run — nothing is decided before it.</summary>
        private bool _ready;

        /// <summary>The pieces knocked off gates that still lie about, oldest first.</summary>
        private static readonly Queue<GameObject> Lying = new();

        /* ---------------------------------------------------------------- the whole area, from the record */

        /// <summary>Where the bar is, as the record knows it.</summary>
        public Net.Wire.WorldKey Key { get; private set; }

        public static GateBar Make(Transform parent, Vector2 a, Vector2 b, Vector2 outward, float squash,
            int tall, Func<bool> wanted, Action<bool> setWanted, float doorToughness, float barToughness,
            GameObject blocker)
        {
            var root = new GameObject("Gate Bar") { hideFlags = HideFlags.DontSave };
            root.transform.SetParent(parent, false);
            root.transform.position = (a + b) * 0.5f;

            var bar = root.AddComponent<GateBar>();
            bar._a = a; bar._b = b;
            // An outward of near-zero length falls back to straight down.
            bar._out = outward.sqrMagnitude > 1e-6f ? outward.normalized : Vector2.down;
            bar._squash = squash;
            bar._tall = tall;
            bar._wanted = wanted;
            bar._setWanted = setWanted;
            // Toughness of the doors and of the bar, against which blows are shared out.
            bar._doorTough = doorToughness;
            bar._barTough = barToughness;
            bar._blocker = blocker;
            bar.Key = Gateways.KeyAt((a + b) * 0.5f);
            // Long enough for the artwork's own 6px of reach past the ends.
            bar._length = Mathf.Max(8, Mathf.RoundToInt(Vector2.Distance(a, b) / Pixel) + 6);
            bar._wood = new GateWood(GateWood.BarFace(bar._length, out int bh), bh, bar._length);

            // A trigger over the bar, so it can be reached to be used.
            var trigger = root.AddComponent<CircleCollider2D>();
            trigger.isTrigger = true;
            trigger.offset = bar.Seen(bar._out * Up);
            trigger.radius = Mathf.Max(0.6f, Vector2.Distance(a, b) * 0.5f);

            return bar;
        }

        /// <summary>
        /// What stops walkers while the gate is barred: an edge along the seam and a carved
        /// block in the navigation. Made inactive; the bar switches it on when it comes down.
        /// </summary>
        public static GameObject Blocker(Transform parent, Vector2 a, Vector2 b)
        {
            var root = new GameObject("Gate Barred") { hideFlags = HideFlags.DontSave };
            root.transform.SetParent(parent, false);
            root.transform.position = a;
            var edge = root.AddComponent<EdgeCollider2D>();
            edge.points = new[] { Vector2.zero, b - a };
            edge.edgeRadius = 3f * Pixel;
            var seam = b - a;
            float length = seam.magnitude;
            // Seams of 0.05 or less get the edge alone, with no navigation block.
            if (length > 0.05f)
            {
                var block = new GameObject("Gate Block") { hideFlags = HideFlags.DontSave };
                block.transform.SetParent(root.transform, false);
                block.transform.position = (a + b) * 0.5f;
                float angle = Mathf.Atan2(seam.y, seam.x) * Mathf.Rad2Deg;
                block.transform.rotation = Quaternion.Euler(-90f, 0f, 0f) * Quaternion.Euler(0f, -angle, 0f);
                var nav = block.AddComponent<NavBlock>();
                nav.shape = NavBlock.Shape.Box;
                nav.center = Vector3.zero;
                nav.size = new Vector3(length, 2f, 0.5f);
                nav.carving = true;
                nav.carveOnlyStationary = true;
            }
            // Showed switches it on only while the bar is Down.
            root.SetActive(false);
            return root;
        }

        public void Ready()
        {
            // The first door present gives the bar its lift, sorting layer and sort point.
            var door = _leaves[0] != null ? _leaves[0] : _leaves[1];
            if (door != null)
            {
                _lift = door.lift;
                _layer = door.layer;
                _sortAt = door.sortAt;
            }

            if (Application.isPlaying)
            {
                // The starting wish is kept only when this copy made the record, so Restore goes
                // back to how the first copy found the gate.
                Record = Gateways.Shown(this, out bool fresh);
                if (fresh) Record.startWant = Wanted;
                // Where this side decides, a fresh record of a gate that wants barring starts
                // with its log in place.
                if (fresh && Authority.Decides && Wanted) Record.hasLog = true;
            }
            else
            {
                // Outside play the bar gets a record of its own, not the shared one, shown as the
                // gate wants.
                bool want = _wanted != null && _wanted();
                Record = new GateRecord(Key) { want = want, down = want, hasLog = want };
            }
            _ready = true;
            Replay();
        }

        /// <summary>Puts the bar and its doors back as they stood at the start of a run.</summary>
        internal void Restore()
        {
            if (Record == null) return;
            bool want = Record.startWant;
            _setWanted?.Invoke(want);
            // Blows are cleared before Replay, so the replay lays nothing and the wood stays
            // whole.
            Record.blows.Clear();
            Record.counted.Clear();
            Record.smashed[0] = Record.smashed[1] = false;
            Record.gone = Record.broken = Record.down = false;
            Record.want = want;
            Record.hasLog = want;
            _wood = new GateWood(GateWood.BarFace(_length, out int h), h, _length);
            // Forces the redraw even if the new wood's version equals the one last drawn.
            _drawnVersion = -1;
            for (int i = 0; i < _leafCount; i++)
                if (_leaves[i] != null) _leaves[i].Mend();
            Replay();
        }

        /// <summary>
        /// Brings the bar to what the record says: every recorded blow laid again, and the
        /// bar shown down or not at once, without the landing. Live changes keep coming
        /// through <see cref="Gateways.Told"/> a blow at a time.
        /// </summary>
        public void Replay()
        {
            if (Record == null) return;
            // Every recorded blow goes through the same way of breaking as a live one, so
            // the timbers come out as they were.
            foreach (var blow in Record.blows) Lay(blow, false);

            // Setting _drop to 1 skips the landing: a replayed bar is simply there.
            _in = Down ? 1f : 0f;
            _drop = 1f;
            // Matching _shownIn to Down keeps Update from taking the replayed state for a fresh
            // arrival.
            _shownIn = Down;

            Drawn();
            Showed(false);
        }

        private void OnDestroy()
        {
            Gateways.Gone(this);
            // The sprites and textures made here belong to this bar and go with it.
            foreach (var (_, r, _) in _lengths)
                if (r != null && r.sprite != null) Kill(r.sprite);
            foreach (var tex in _made)
                if (tex != null) Kill(tex);
        }

        /// <summary>One of the doors the bar rests on was struck.</summary>
        internal void LeafStruck(SwingingGate leaf, Breakable breaks, float damage, Vector2 at, Vector2 way)
        {
            // A door that isn't one of this bar's is ignored.
            int part = leaf == _leaves[0] ? 0 : leaf == _leaves[1] ? 1 : -1;
            if (part >= 0 && Record != null) Gateways.Hit(this, (byte)part, breaks, damage, at, way);
        }

        /// <summary>The bar itself has taken a hit.</summary>
        private void BarStruck(Breakable breaks, float damage, Vector2 way)
        {
            if (Record == null || !Down) return;
            // The bar's own side, or a hole in a door: either way the bar can be reached.
            if (!OnBarSide(breaks.LastFrom) && !Holed(breaks.LastPoint)) return;
            Gateways.Hit(this, (byte)2, breaks, damage, AlongBar(breaks.LastPoint), OnGround(way).normalized);
        }

        /// <summary>
        /// Whether a door is open at the bar's height where that point falls — a hole through
        /// which the bar can be reached from the other side.
        /// </summary>
        private bool Holed(Vector2 point)
        {
            for (int i = 0; i < _leafCount; i++)
            {
                var door = _leaves[i];
                if (door == null || door.Wood == null) continue;
                var cell = door.PixelAt(point);
                // A door is sampled at the bar's height over the bar's thickness; more than 0.2 of
                // it open counts as a hole.
                if (door.Wood.Open(new Vector2(cell.x, _tall * Up), Thick) > 0.2f) return true;
            }
            return false;
        }

        /* ---------------------------------------------------------------- the rule, checked against the record */

        internal bool Takes(byte part)
            => part >= 2 ? Down : part < _leafCount && _leaves[part] != null && _leaves[part].Wood != null && !Record.smashed[part];

        /// <summary>
        /// The bar gives out below half its wood, a door below 0.42 of its own.
        /// </summary>
        internal bool GivenOut(byte part) => part >= 2 ? _wood.Left < 0.5f : Takes(part) && _leaves[part].Wood.Left < DoorGives;

        /// <summary>
        /// How much of a part's wood a blow of this strength takes: the bar's against half its
        /// toughness, a door's against one plank's share of its own.
        /// </summary>
        internal float Share(byte part, float dealt)
        {
            // Example: dealt 10 on a bar of toughness 100 takes 10 × 1.6 / 50 = 0.32 of its wood.
            // On a door of toughness 90 with 3 planks it takes 10 × 1.6 / 30 ≈ 0.53.
            if (part >= 2) return dealt * 1.6f / (_barTough / 2);
            // A door that isn't there is reckoned as 3 planks, and a door reporting none as 1.
            int planks = part < _leafCount && _leaves[part] != null ? Mathf.Max(1, _leaves[part].Planks) : 3;
            return dealt * 1.6f / (_doorTough / planks);
        }

        /// <summary>
        /// Where on the bar a blow on that door's pixel lands, from how far across the door it
        /// is: the door's pixel's fraction across is the bar's pixel's fraction along — and when
        /// two doors share the bar, each answers for its own half of it.
        /// </summary>
        internal Vector2 BarPixel(byte part, Vector2 doorPixel)
        {
            var door = part < 2 ? _leaves[part] : null;
            float frac = door != null && door.Wood != null
                ? Mathf.Clamp01(doorPixel.x / door.Wood.w) : 0.5f;
            // With two doors, door 0 answers for the first half and door 1 for the second,
            // mirrored. Door 0 at 0.5 across gives 0.25 along; door 1 at 0.5 gives 0.75; door 1 at
            // 0 gives 1, the bar's far end.
            float along = _leafCount < 2 ? frac : part == 0 ? frac * 0.5f : 1f - frac * 0.5f;
            // The lerp keeps blows 3 pixels in from either end; x is the bar's middle column.
            return new Vector2(_wood.w * 0.5f, Mathf.Lerp(3f, _length - 3f, along));
        }

        private Vector2 AlongBar(Vector2 point)
        {
            var seam = _b - _a;
            // Projects the point onto the seam, clamped to its ends; the 1e-5 keeps a zero-length
            // seam from dividing by zero.
            float frac = Mathf.Clamp01(Vector2.Dot(point - _a, seam) / Mathf.Max(1e-5f, seam.sqrMagnitude));
            return new Vector2(_wood.w * 0.5f, Mathf.Lerp(3f, _length - 3f, frac));
        }
        #region Art
        /* ---------------------------------------------------------------- putting a break in the timbers */

        /// <summary>
        /// Puts one break in the timbers, exactly as it was put in: through the door's own
        /// interface when the blow hit it, or straight into the bar.
        /// The same for a blow landing now and a blow being replayed to bring the area back,
        /// because the timbers' art is a pure function of the breaks in them.
        /// </summary>
        internal void Lay(GateBlow blow, bool live)
        {
            if (blow.part < 2)
            {
                var door = blow.part < _leafCount ? _leaves[blow.part] : null;
                if (door == null || door.Wood == null) return;
                if (blow.shatter) door.Smash(blow.seed, blow.way, live);
                else door.Wear(blow, live);
                return;
            }

            if (blow.fresh)
            {
                // A fresh bar: its wood starts over whole.
                _wood = new GateWood(GateWood.BarFace(_length, out int h), h, _length);
                _drawnVersion = -1;
                Drawn();
                return;
            }

            if (blow.shatter)
            {
                _wood.Shatter(blow.seed);
                // Only a live blow throws pieces, plays sounds and kicks the doors; a replayed one
                // only changes the wood.
                if (live)
                {
                    Pieces(blow.way, 1f);
                    Heard("World/Wood/Break", 1f, 1f);
                    // Nothing holds the doors now: the blow kicks them.
                    for (int i = 0; i < _leafCount; i++)
                        if (_leaves[i] != null) _leaves[i].Kick(blow.way, 140);
                }
                Drawn(true);
                return;
            }

            _wood.Struck(blow.at, blow.way, blow.kind, blow.strength, blow.share, blow.seed);
            if (live)
            {
                Pieces(blow.way, blow.strength);
                // Only blows over 0.35 crack audibly; strength 0.7 plays at 0.4 + 0.5 × 0.7 =
                // 0.75.
                if (blow.strength > 0.35f) Heard("World/Wood/Crack", Mathf.Lerp(0.4f, 0.9f, blow.strength), 1f);
            }
            Drawn(true);
        }

        /// <summary>The art this bar is built from — the bar is fixed, only where it has been broken differs.</summary>
        private GateWood _wood;

        /// <summary>
        /// Redrawn when the breaks change, not per frame — and, when asked to wait, not more
        /// than once every <see cref="RedrawEvery"/>: each redraw rebuilds the pieces'
        /// textures, and hits can land every frame.
        /// </summary>
        private void Drawn(bool wait = false)
        {
            // Nothing is drawn without graphics, or when the wood has not changed since the last
            // draw.
            if (Headless.Active || _drawnVersion == _wood.Version) return;
            // A held-back redraw leaves _drawnVersion stale, so the next Update's Drawn(true)
            // picks the change up once 0.1 s have passed.
            if (wait && Time.time < _drawnAt + RedrawEvery) return;
            _drawnVersion = _wood.Version;
            _drawnAt = Time.time;

            var seam = _b - _a;
            var along = seam.normalized;
            var start = _a - along * (Pixel * 3f);

            // How long the bar is, in its own pixels — stepped from the start in whole
            // pixels, so each placed one sits exactly on the next.
            int pw = Mathf.RoundToInt((seam.x + along.x * 6f * Pixel) / Pixel);
            int ph = Mathf.RoundToInt((seam.y + along.y * 6f * Pixel) / Pixel);
            // Whichever axis spans more pixels decides how the thickness is laid: up for
            // horizontal, centred across for vertical. Ties count as horizontal.
            bool horizontal = Mathf.Abs(pw) >= Mathf.Abs(ph);
            int steps = Mathf.Max(1, horizontal ? Mathf.Abs(pw) : Mathf.Abs(ph));

            // Split into short pieces, each with its own texture and sort position.
            const int perPiece = 4;
            int count = (steps + perPiece - 1) / perPiece;
            // True when the last draw had the same pixel span and piece count and none of its
            // textures is gone; the textures are then rewritten in place rather than made anew.
            bool reshape = _madeShape == new Vector2Int(pw, ph) && _made.Count == count && !_made.Contains(null);
            if (!reshape)
            {
                foreach (var tex in _made) if (tex != null) Kill(tex);
                _made.Clear();
                _madeShape = new Vector2Int(pw, ph);
            }

            var shown = _wood.Shown;
            int shownW = _wood.w;

            for (int part = 0; part < count; part++)
            {
                int from = part * perPiece, to = Mathf.Min(steps, from + perPiece);
                if (part >= _lengths.Count)
                {
                    var root = new GameObject("Bar Length") { hideFlags = HideFlags.DontSave };
                    root.transform.SetParent(transform, false);
                    root.AddComponent<SortingGroup>().sortingLayerName = _layer;
                    var child = new GameObject("Look") { hideFlags = HideFlags.DontSave };
                    child.transform.SetParent(root.transform, false);
                    var r = child.AddComponent<SpriteRenderer>();
                    r.sortingLayerName = _layer;
                    r.maskInteraction = SpriteMaskInteraction.VisibleOutsideMask;
                    _lengths.Add((root.transform, r, 0));
                }

                // The part's pixel extent in its own box.
                int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
                for (int x = from; x < to; x++)
                {
                    int px = Mathf.RoundToInt(pw * ((float)x / steps));
                    int pz = Mathf.RoundToInt(ph * ((float)x / steps));
                    minX = Mathf.Min(minX, horizontal ? px : px - Thick / 2);
                    maxX = Mathf.Max(maxX, horizontal ? px : px - Thick / 2 + Thick - 1);
                    minZ = Mathf.Min(minZ, horizontal ? pz : pz);
                    maxZ = Mathf.Max(maxZ, horizontal ? pz + Thick - 1 : pz);
                }
                int w = maxX - minX + 1, h = maxZ - minZ + 1;
                var cells = new Color32[w * h];
                for (int x = from; x < to; x++)
                {
                    int dx = Mathf.RoundToInt(pw * ((float)x / steps));
                    int dz = Mathf.RoundToInt(ph * ((float)x / steps));
                    // The bar's wood runs its rows along its length: each step takes the row at
                    // the same fraction of the wood's height.
                    int v = Mathf.Clamp(x * _wood.h / steps, 0, _wood.h - 1);
                    for (int r = 0; r < Thick; r++)
                    {
                        var c = Across(shown, shownW, v, r);
                        // Bands near each end, and either side of the middle where two doors
                        // meet: dark edge rows with a lighter centre row.
                        float at = (float)x / steps;
                        // Rows 0, 2 and 4 within 0.012 of 6% and 94% along, and for two doors of
                        // 41% and 59%. Only where wood is present, so broken gaps stay empty.
                        if (c.a > 0 && (r == 0 || r == Thick - 1 || r == Thick / 2) &&
                            (Mathf.Abs(at - 0.06f) < 0.012f || Mathf.Abs(at - 0.94f) < 0.012f ||
                             (_leafCount > 1 && Mathf.Abs(Mathf.Abs(at - 0.5f) - 0.09f) < 0.012f)))
                            c = r == Thick / 2
                                ? new Color32(127, 120, 114, 255)
                                : new Color32(49, 47, 46, 255);
                        // The piece's own box: in the length it's a column, along it a row.
                        int bx = horizontal ? dx - minX : dx - Thick / 2 + r - minX;
                        int bz = horizontal ? dz + r - minZ : dz - minZ;
                        if (c.a > 0 && bx >= 0 && bz >= 0 && bx < w && bz < h) cells[bz * w + bx] = c;
                    }
                }
                // Where this part's anchor sits along the whole bar — its pixel midpoint.
                // Parts share one pixel-to-world scale, so only the anchor differs between one
                // part's box and the next.
                float fromWhole = (float)(from + to) / (2f * steps);
                var whole = new Vector2(pw * fromWhole, ph * fromWhole);
                // A texture of the same size is rewritten and keeps its sprite; otherwise a new
                // texture and sprite replace the old ones.
                if (reshape && _made[part].width == w && _made[part].height == h)
                {
                    _made[part].SetPixels32(cells);
                    _made[part].Apply(false);
                    _lengths[part] = (_lengths[part].tr, _lengths[part].r, fromWhole);
                    _lengths[part].tr.position = start + whole * Pixel;
                    continue;
                }
                var made = new Texture2D(w, h, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "Gate Bar", hideFlags = HideFlags.DontSave };
                made.SetPixels32(cells);
                made.Apply(false);
                if (part < _made.Count) { Kill(_made[part]); _made[part] = made; }
                else _made.Add(made);
                var pic = Sprite.Create(made, new Rect(0, 0, w, h),
                    new Vector2((whole.x - minX + 0.5f) / w, (whole.y - minZ) / h), 1f / Pixel, 0, SpriteMeshType.FullRect);
                pic.hideFlags = HideFlags.DontSave;

                var (tr, look, _) = _lengths[part];
                var old = look.sprite;
                look.sprite = pic;
                // The old sprite is destroyed only after the new one has taken its place.
                if (old != null) Kill(old);
                _lengths[part] = (tr, look, fromWhole);
                tr.position = start + whole * Pixel;
            }
            for (int i = count; i < _lengths.Count; i++) _lengths[i].r.enabled = false;

            Body(start, new Vector2(pw, ph) * Pixel);
            Place();
        }

        /// <summary>The colour of the wood a bar length picture has at cross-row <paramref name="r"/>.</summary>
        private static Color32 Across(Color32[] shown, int w, int v, int r)
        {
            // Cross-row r reads its own slice of the wood's width; with w = 10, row 0 reads
            // columns 0 to 1 and row 2 reads 4 to 5. It keeps the last opaque pixel before the
            // slice's middle, or the first one from the middle on.
            int first = r * w / Thick, last = Mathf.Max(first + 1, (r + 1) * w / Thick);
            var taken = default(Color32);
            for (int c = first; c < last; c++)
            {
                if (shown[v * w + c].a == 0) continue;
                taken = shown[v * w + c];
                if (c >= (first + last) / 2) break;
            }
            // The outer rows take the edge colour wherever any wood is left.
            return taken.a > 0 && (r == 0 || r == Thick - 1) ? Fence.Edge : taken;
        }

        /// <summary>
        /// The thing that is actually struck: a trigger the shape of the bar, with its own
        /// <see cref="Breakable"/> whose hits go to <see cref="BarStruck"/>.
        /// </summary>
        private void Body(Vector2 start, Vector2 length)
        {
            if (_body == null)
            {
                var obj = new GameObject("Bar") { hideFlags = HideFlags.DontSave };
                obj.transform.SetParent(transform, false);
                _body = obj.AddComponent<PolygonCollider2D>();
                _body.isTrigger = true;
                _breaks = obj.AddComponent<Breakable>();
                // The bar's Breakable never breaks on its own; every hit goes through BarStruck
                // and the shared record instead.
                _breaks.health = float.MaxValue;
                _breaks.Struck += (b, damage, way) => BarStruck(b, damage, way);
            }
            var mid = Seen(_out * Off) + Vector2.up * (_tall * Up * Pixel + _lift);
            var left = start + mid;
            var right = left + Vector2.up * (Thick * Pixel);
            // The path is built from world positions, so the body sits at the origin; that holds
            // while nothing above it is rotated or scaled.
            _body.transform.position = Vector3.zero;
            _body.pathCount = 1;
            _body.SetPath(0, new[] { left, left + length, right + length, right });
            _breaks.ground = Middle + Seen(_out * Off);
            _breaks.tall = (_tall * Up + 6f) * Pixel;
        }

        /// <summary>Positions and shows the wood, from the record.</summary>
        internal void Showed(bool live = true)
        {
            if (Record == null) return;
            if (_blocker != null)
            {
                bool inner = Down;
                if (_blocker.activeSelf != inner) _blocker.SetActive(inner);
            }
            // The falling sound plays only live, for a bar that fell without breaking while it was
            // still shown.
            if (live && Record.gone && !Record.broken && _shownIn) Heard("World/Wood/Fall", 0.8f);
            Place();
        }

        /// <summary>
        /// Keeps the bar in step with the record and the doors every frame, and plays its
        /// landing when it comes down.
        /// </summary>
        private void Update()
        {
            // Nothing runs in the editor or before Ready.
            if (!_ready || !Application.isPlaying) return;
            Gateways.AskAgain(this);
            BarLogs.AskAgain();
            Settle();
            if (_wood != null) Drawn(true);

            // The bar is shown in only while down and every door is latched.
            float goal = Down && Latched() ? 1f : 0f;
            float step = Time.deltaTime;
            _in = goal;
            // An arrival starts the landing: _drop runs from 0 to 1 over 0.12 s, about 7 frames at
            // 60 fps.
            if (_in >= 1f && !_shownIn) { _shownIn = true; _drop = 0; }
            else if (_in < 1f && _shownIn) { _shownIn = false; Heard("World/Drop/Wood", Up, 1.1f); }
            // The heavy settle is the fall ENDING, so it fires once per arrival — a hard
            // thud and the door closing behind it as one thing.
            if (_drop < 1f)
            {
                _drop = Mathf.Min(1f, _drop + step / 0.12f);
                if (_drop >= 1f)
                {
                    Heard("World/Drop/Wood", 0.9f, 0.8f);
                    Heard("World/Door/Shut", 0.5f, 0.75f);
                }
            }

            Place();
        }


        private void Place()
        {
            if (_lengths.Count == 0) return;
            // Shown only with a log on the gate and the bar at least partly in.
            bool shown = Record != null && Record.hasLog && _in > 0;
            var along = (_b - _a).normalized;
            float total = Vector2.Distance(_a, _b) + 6f * Pixel;
            var o = Seen(_out * Off);
            // Raised to the bar's height, and a little above it while it lands.
            float upRaw = _tall * Up * Pixel + (1f - _drop) * 3f * Pixel;
            foreach (var (tr, r, along_) in _lengths)
            {
                if (r == null || r.sprite == null) continue;
                bool inner = shown;
                if (r.enabled != inner) r.enabled = inner;
                if (!inner) continue;
                var real = _a - along * (3f * Pixel) + along * (along_ * total) + o;
                float transfer = real.y;
                // Bars on the lower side have the length's own position capped at the doors' sort
                // point, so they sort no further forward than the doors. The child's local offset
                // adds back the difference, so the wood is still drawn at its real height.
                if (!float.IsPositiveInfinity(_sortAt) && _out.y < 0) transfer = Mathf.Min(real.y, _sortAt);
                tr.position = new Vector3(real.x, transfer, 0f);
                r.transform.localPosition = new Vector3(0f, upRaw + _lift + (real.y - transfer), 0f);
            }
            // Blows land on the bar only once it is down and fully shown in.
            if (_body != null) _body.enabled = Down && _in >= 1;
        }

        /// <summary>The chips and pieces a blow knocks off the bar.</summary>
        private void Pieces(Vector2 way, float strength)
        {
            if (Headless.Active) return;
            var along = (_b - _a).normalized;
            float total = Vector2.Distance(_a, _b) + 6f * Pixel;
            var o = _a - along * (3f * Pixel) + Seen(_out * Off) + Vector2.up * (_tall * Up * Pixel + _lift);
            float ground = Middle.y;
            // A blow with next to no direction throws the pieces outward.
            Vector2 px = way.sqrMagnitude > 1e-4f ? Seen(way.normalized) : Seen(_out);
            foreach (var (at, col) in _wood.Chips)
            {
                var from = o + along * (at.y / _wood.h * total) + Vector2.up * (at.x * Thick / _wood.w * Pixel);
                var to = (px * Random.Range(0.4f, 1.4f) + Random.insideUnitCircle * 0.8f) * Mathf.Lerp(1f, 2.2f, strength);
                Debris.Throw(new Vector2(from.x, ground), Mathf.Max(0.05f, from.y - ground),
                    new Vector3(to.x, to.y, Random.Range(0.5f, 2f)), col, Random.value < 0.25f ? 2 : 1);
            }
            foreach (var piece in _wood.Pieces)
            {
                var art = GateWood.Picture(piece, true, (float)Thick / _wood.w);
                var at = o + along * (piece.box.center.y / _wood.h * total);
                Toss(art, at, ground, px * Random.Range(0.8f, 2f) + Random.insideUnitCircle * 0.5f,
                    transform.parent, false);
            }
            if (_wood.Pieces.Count > 0) CombatSounds.Splinter(Middle, Mathf.Clamp01(0.6f + strength * 0.4f));
        }

        /// <summary>
        /// Sends a broken-off picture of wood flying as a loose piece. A picture still held
        /// elsewhere is copied first. Only the newest pieces are kept lying about.
        /// </summary>
        internal static void Toss(Texture2D picture, Vector2 at, float groundY, Vector2 way, Transform parent, bool shared)
        {
            if (picture == null || Headless.Active) return;
            // A shared picture is copied, so each loose piece owns its own texture.
            if (shared)
            {
                var copy = new Texture2D(picture.width, picture.height, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
                copy.SetPixels32(picture.GetPixels32());
                copy.Apply(false);
                picture = copy;
            }
            var piece = new GameObject("Gate Piece") { hideFlags = HideFlags.DontSave };
            piece.transform.SetParent(parent, false);
            piece.transform.position = new Vector3(at.x, at.y, 0f);
            var pic = Sprite.Create(picture, new Rect(0, 0, picture.width, picture.height),
                new Vector2(0.5f, 0.5f), 1f / Pixel, 0, SpriteMeshType.FullRect);
            pic.hideFlags = HideFlags.DontSave;
            var look = piece.AddComponent<SpriteRenderer>();
            look.sprite = pic;
            look.sortingLayerName = "Default";
            var body = piece.AddComponent<Rigidbody2D>();
            body.gravityScale = 0f;
            body.linearDamping = 7f;
            body.angularDamping = 7f;
            // Mass is 4 per 1024 pixels, at least 0.3; a 16 × 8 piece weighs 0.5.
            body.mass = Mathf.Max(0.3f, picture.width * picture.height / 1024f * 4f);
            var shape = piece.AddComponent<CapsuleCollider2D>();
            shape.direction = picture.width > picture.height ? CapsuleDirection2D.Horizontal : CapsuleDirection2D.Vertical;
            shape.size = new Vector2(picture.width * 0.8f, picture.height) / 32f;
            int layer = LayerMask.NameToLayer("ArrowPassable");
            if (layer >= 0) piece.layer = layer;
            FlyingPart.Toss(piece.transform, groundY, way * Random.Range(1.4f, 2.6f), HitMaterial.Wood);
            piece.AddComponent<LooseWood>();
            piece.AddComponent<GatePieceTexture>().picture = picture;
            Lying.Enqueue(piece);
            // The queue is shared by every gate and capped at 160 pieces; entries already
            // destroyed still count until they reach the front.
            while (Lying.Count > 160)
            {
                var oldest = Lying.Dequeue();
                if (oldest != null) Object.Destroy(oldest);
            }
        }
        #endregion
        #region Gate

        /// <summary>Whether the bar is holding the gate, or about to.</summary>
        public bool Pulls => Record != null && Record.hasLog && !Record.AnySmashed && (Record.want || Record.down);

        /* ---------------------------------------------------------------- the affordance */

        public string InteractionText => Record == null || !Record.hasLog ? "Bar the Gate" : "Lift the Bar";

        public Vector3? PromptAt
            => (Vector3)(Middle + Seen(_out * 0.5f) + Vector2.up * (_tall * Up * Pixel + _lift));

        public void OnInteractionBegin()
        {
        }

        public void OnInteractionEnd()
        {
        }

        public void OnInteracted() => Interact(PlayerMovement.Find(), -1);

        public bool CanInteract(Character actor)
        {
            if (!Interactable || !_ready || Record == null || actor == null || !actor.IsAlive) return false;
            if (Record.AnySmashed) return false;
            var at = (Vector2)actor.transform.position;
            // Reach is within 1.7 of the nearest point of the seam.
            if (!Within(at, 0.3f)) return false;
            if (!OnBarSide(at)) return false;
            // Mounted actors, and those standing more than 0.4 above or below the doors' ground,
            // cannot reach it.
            if (actor.Mounted || Mathf.Abs(actor.standingHeight - Ground) > 0.4f) return false;
            // This reads as: a log already there can always be lifted, while laying one needs a
            // carried log and doors nearly shut.
            return Record.hasLog || BarLogs.Carries(actor) && NearlyShut();
        }

        public void Interact(Character actor, int option)
        {
            if (CanInteract(actor)) Gateways.Use(this, actor);
        }

        /// <summary>
        /// Takes the log off the gate into the actor's hands, or lays the one they carry
        /// across it. Answers <see cref="Lifted"/>, <see cref="Barred"/>, or 0 when they had
        /// no log to lay.
        /// </summary>
        internal byte Toggle(Character actor)
        {
            if (Record.hasLog)
            {
                // The wish is cleared along with the log, so Settle does not bring a bar straight
                // back.
                Record.hasLog = Record.down = false;
                _setWanted?.Invoke(false);
                Record.want = false;
                BarLogs.Give(actor, Stowed);
                Gateways.Told(this);
                return Lifted;
            }
            // No log to spend: nothing changes and 0 is answered.
            if (!BarLogs.Spend(actor)) return 0;
            // Bringing the wood back to a gate whose bar fell renews it.
            Brought();
            _setWanted?.Invoke(true);
            // Settling now lets the bar come down at once where this side decides and the doors
            // are latched.
            Settle();
            return Barred;
        }

        private void Brought()
        {
            // A fallen bar is renewed by the brought log, clearing its fall and break.
            if (Record.gone) { Record.gone = Record.broken = false; Gateways.Renewed(this); }
            Record.hasLog = true;
            Gateways.Told(this);
        }

        /// <summary>Where the wood lands when the bar falls.</summary>
        internal Vector2 Fallen => Middle + Seen(_out * Up);

        /// <summary>
        /// Where a log taken off the gate is put down — past the bar's first end, a little
        /// out on the bar's own side.
        /// </summary>
        private Vector2 Stowed => _a - (_b - _a).normalized * 0.7f + Seen(_out * 0.5f);

        /// <summary>Whether every door is near enough shut to be barred at all.</summary>
        private bool NearlyShut()
        {
            for (int i = 0; i < _leafCount; i++)
                if (_leaves[i] != null && Mathf.Abs(_leaves[i].Angle) > NearShut) return false;
            return true;
        }

        /// <summary>Whether every door is latched shut.</summary>
        private bool Latched()
        {
            for (int i = 0; i < _leafCount; i++)
                if (_leaves[i] != null && !_leaves[i].Latched) return false;
            return true;
        }

        /* ---------------------------------------------------------------- geometry */

        /// <summary>Whether a point is along the bar's own length, with a little to spare.</summary>
        internal bool Within(Vector2 at, float slack)
        {
            var seam = _b - _a;
            float frac = Mathf.Clamp01(Vector2.Dot(at - _a, seam) / Mathf.Max(1e-5f, seam.sqrMagnitude));
            // The distance is to the nearest point on the seam, ends included.
            return Vector2.Distance(at, _a + seam * frac) <= 1.4f + slack;
        }

        /// <summary>Whether a point is on the bar's own side of the gap.</summary>
        private bool OnBarSide(Vector2 at) => Vector2.Dot(OnGround(at - Middle), _out) > 0f;

        private Vector2 Middle => (_a + _b) * 0.5f;

        /// <summary>The height the first door stands at, or 0 without doors.</summary>
        private float Ground
        {
            get
            {
                for (int i = 0; i < _leafCount; i++)
                    if (_leaves[i] != null) return _leaves[i].StandsAt;
                return 0f;
            }
        }

        /* ---------------------------------------------------------------- helpers */

        private Vector2 Seen(Vector2 onGround) => new(onGround.x, onGround.y * _squash);
        private Vector2 OnGround(Vector2 seen) => new(seen.x, seen.y / _squash);

        private static void Kill(Object thing)
        {
            // Destroy is for play; in the editor the object has to go at once.
            if (Application.isPlaying) Object.Destroy(thing);
            else Object.DestroyImmediate(thing);
        }

        private void Heard(string sound, float volume, float pitch = 1f)
            => SoundSets.Play(sound, Middle, volume, 14f, pitch * Random.Range(0.94f, 1.06f), AudioBus.World);

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.55f, 0.1f, 0.95f);
            var lift = Seen(_out * 0.25f);
            Gizmos.DrawLine(_a + lift, _b + lift);
            Gizmos.DrawLine(Middle, Middle + Seen(_out * 0.6f));
        }

        /* ---------------------------------------------------------------- the live model and the log, read together */

        /// <summary>
        /// Brings the record in line with the gate: whether it wants barring, whether a log
        /// has been brought to it, and whether that log is down.
        /// </summary>
        private void Settle()
        {
            if (Record == null) return;

            // Where this side doesn't decide, the gate follows the record it was sent.
            if (!Authority.Decides)
            {
                // This side only follows the record once it is known, and never writes to it.
                if (Record.known && _wanted != null && _setWanted != null && _wanted() != Record.want)
                    _setWanted(Record.want);
                return;
            }

            bool want = _wanted != null && _wanted();
            bool changed = false;

            if (want != Record.want) { Record.want = want; changed = true; }

            // A log lying close to a gate that wants barring is taken up as its bar.
            if (want && !Record.hasLog && !Record.gone && !Record.AnySmashed && BarLogs.TakeNear(Middle, 6f))
            {
                Brought();
                changed = true;
            }

            // A gate no longer wanted barred puts its log down beside it; one that is, holding
            // its log and latched shut, has the bar come down.
            if (!want && Record.hasLog)
            {
                Record.down = Record.hasLog = false;
                BarLogs.Lay(Stowed, false);
                changed = true;
            }
            else if (want && Record.hasLog && !Record.down && !Record.AnySmashed && Latched())
            {
                Record.down = true;
                changed = true;
            }

            // The others are told only when something changed.
            if (changed) Gateways.Told(this);
        }
        #endregion
    }
}
