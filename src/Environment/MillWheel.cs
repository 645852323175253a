using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// The wheel that turns.
    ///
    /// A water wheel drawn in code: the wheel in eight turning frames, and the races under it.
    [ExecuteAlways]
    public partial class MillWheel : MonoBehaviour
    {
        [Tooltip("The water comes from its right, not its left.")]
        public bool fromRight;

        [Tooltip("How far it reaches from its axle, world units.")]
        [Range(0.6f, 2.5f)]
        public float radius = 1.3f;

        [Tooltip("How wide it is along its axle, world units.")]
        [Range(0.3f, 1.2f)]
        public float width = 0.6f;

        [Tooltip("Fed over its top from a flume: buckets, turning away from the flume. "
               + "Off: paddles dipped in a race on the ground.")]
        public bool overshot = true;

        [Tooltip("How long the flume or the race bringing the water to it is, world units - "
               + "from the side the water comes from.")]
        [Range(0f, 10f)]
        public float headRace = 4f;

        [Tooltip("How long the tail race running the water off is, world units - the other way.")]
        [Range(0f, 10f)]
        public float tailRace = 4f;

        [Tooltip("Turns a minute.")]
        [Range(1f, 20f)]
        public float turns = 6f;

        public int seed = 1;

        private const float Pixel = 0.03125f;
        private const int Frames = 8;
        private const int Spokes = 8;
        private const int Paddles = 16;

        // The wheel turns: these eight pictures of it.
        private readonly List<Sprite> _frames = new List<Sprite>();
        private readonly List<Object> _made = new List<Object>();
        private SpriteRenderer _wheel;
        private int _shown = -1;
        private bool _stale = true;

        // ------------------------------------------------------------------- drawing in code

        private static readonly Color32
            Wood     = new Color32(104, 78, 52, 255),
            WoodLit  = new Color32(138, 106, 72, 255),
            WoodDark = new Color32(60, 44, 32, 255),
            Iron     = new Color32(52, 50, 50, 255),
            Mud      = new Color32(70, 56, 40, 255),
            Bank     = new Color32(92, 82, 58, 255);

        // The water of a race, most of it still and some of it clear.
        private static readonly Color32[] Water =
        {
            new Color32(40, 56, 60, 255), new Color32(62, 86, 92, 255),
            new Color32(96, 126, 128, 255), new Color32(176, 196, 192, 255)
        };

        private static Color32 Shade(Color32 c, float by)
            => new Color32((byte)Mathf.Min(255f, c.r * by), (byte)Mathf.Min(255f, c.g * by),
                           (byte)Mathf.Min(255f, c.b * by), c.a);

        /// <summary>
        /// One pixel is 1/32 of a world unit. The default radius of 1.3 gives R = round(41.6) = 42
        /// pixels, and the width of 0.6 gives W = 19.
        /// </summary>
        private int R => Mathf.RoundToInt(radius / Pixel);
        private int W => Mathf.RoundToInt(width / Pixel);
        /// <summary>
        /// With R = 42, Dip is round(7.56) = 8, so the axle stands at 34 and the rim's lowest 8
        /// pixels fall below the ground line, where Put leaves them out.
        /// </summary>
        private int Dip => Mathf.RoundToInt(R * 0.18f);          // the axle, above the water
        private int Axle => R - Dip;
        private int From => fromRight ? 1 : -1;                  // the side the water comes from

        private void OnEnable()  => _stale = true;
        private void OnValidate() => _stale = true;
        private void OnDisable() => Clear();

        private void LateUpdate()
        {
            if (_stale) { _stale = false; Draw(); }
            // The wheel turns only in play mode; in the editor it stays on frame 0.
            if (_wheel == null || _frames.Count == 0 || !Application.isPlaying) return;

            // The wheel turns where someone can see it turning.
            if (!_wheel.isVisible) return;
            // Each picture is an eighth of one spoke's step, so a full turn steps through Frames *
            // Spokes = 64 frames, the eight pictures cycling once per spoke. At 6 turns a minute
            // that is 0.1 turns a second, or 6.4 frames a second.
            int frame = Mathf.FloorToInt(Time.time * turns / 60f * Frames * Spokes) % Frames;
            // The sprite is set only when the frame changes.
            if (frame != _shown) { _shown = frame; _wheel.sprite = _frames[frame]; }
        }

        /// <summary>
        /// Destroy can't be used outside play mode, so the editor uses DestroyImmediate. Destroyed
        /// Unity objects compare equal to null, so entries already killed are passed over.
        /// </summary>
        private static void Kill(Object thing)
        {
            if (thing == null) return;
            if (Application.isPlaying) Object.Destroy(thing);
            else Object.DestroyImmediate(thing);
        }

        /// What this put on screen, out - and any child still carrying its name.
        private void Clear()
        {
            foreach (var thing in _made) Kill(thing);
            _made.Clear();
            _frames.Clear();
            _wheel = null;
            _shown = -1;
            // _made is not serialized, so after a script reload it starts empty, and this sweep by
            // name catches the leftovers. It goes backwards so that removing a child doesn't shift
            // those still to be checked.
            for (int i = transform.childCount - 1; i >= 0; i--)
                if (transform.GetChild(i).name.StartsWith("Mill Wheel "))
                    Kill(transform.GetChild(i).gameObject);
        }

        // A repeatable number in 0..1 for a spot, that moves when `seed` does.
        private float Roll(int a, int b, int c)
            => (Fence.Hash((uint)(a * 73856093 ^ b * 19349663 ^ (seed * 7919 + c) * 83492791)) & 0xFFFFFF) / 16777216f;

        // ------------------------------------------------------------ the pictures

        /// One picture of the wheel, turned this far through one spoke's step, with the water
        /// it carries or dips in.
        public Canvas Wheel(float turned)
        {
            int r = R, w = W, axle = Axle;
            // The top bounds are exclusive. The top leaves room for the far rim at axle + W + r
            // and the water over it. With R = 42 and W = 19 the canvas is 101 by 110. Put never
            // draws its two rows below the ground line.
            var canvas = new Canvas(
                x0: -r - 8, y0: -2,
                x1: r + 9, y1: axle + r + w + 14);
            // Overshot, the top moves away from the water's side. Paddles in a race turn the other
            // way, so the bottom moves on with the water. With the water from the right, the spin
            // is positive, runs counterclockwise and carries the top left.
            float spin = (overshot ? From : -From) * turned * Mathf.PI * 2f / Spokes;

            // Depth is drawn as height. The far rim and spokes sit W pixels above the near ones
            // and are drawn first, so everything after them overwrites them.
            Plank(axle + w, 0.62f);                              // the far rim, dimmer,
            for (int s = 0; s < Spokes; s++)                     // and its spokes
                Spoke(axle + w, spin + s * Mathf.PI * 2f / Spokes, 0.6f);
            int in_ = overshot ? 7 : 5;                         // how far each paddle comes in by
            for (int p = 0; p < Paddles; p++)
            {
                float angle = spin + (p + 0.5f) * Mathf.PI * 2f / Paddles;
                float dim = Mathf.Sin(angle) > 0f ? 1.05f : 0.7f;    // shaded from one side only
                for (int across = 0; across <= w; across++)
                    for (float along = r - in_; along <= r + 1f; along += 0.5f)
                    {
                        int x = Mathf.RoundToInt(Mathf.Cos(angle) * along);
                        int y = axle + Mathf.RoundToInt(Mathf.Sin(angle) * along) + across;
                        Put(x, y, Shade(across == 0 || across == w ? WoodDark : Wood, dim));
                    }
            }

            // What the wheel turns on - the long square log, shaded across.
            for (int across = 0; across <= w; across++)
                for (int level = -2; level <= 2; level++)
                    Put(level, axle + across, Shade(Wood, 0.75f + level * 0.05f));
            for (int s = 0; s < Spokes; s++)
                Spoke(axle, spin + s * Mathf.PI * 2f / Spokes, 1f);

            // The near rim, and the hub with its iron band.
            Plank(axle, 1f);
            // The hub is a disk where x² + y² ≤ 10. Its outer ring, from 6 up, is iron; inside it,
            // cells with x + y > 0 are dark.
            for (int y = -3; y <= 3; y++)
                for (int x = -3; x <= 3; x++)
                    if (x * x + y * y <= 10)
                        Put(x, axle + y,
                            x * x + y * y >= 6 ? Iron
                            : x + y > 0 ? WoodDark : Wood);

            // The picture's index, 0 to 7, slides the water's noise from one picture to the next.
            int phase = Mathf.FloorToInt(turned * Frames);
            if (overshot)
            {
                // The head race is on the upstream end of the top, and the water comes down
                // off the wheel's own end of it into what it carries - buckets, not dips.
                int falls = -From;                  // which way the water goes off the rim
                // The water lands about a tenth of the radius off centre, toward the way it goes:
                // 4 pixels for R = 42.
                int head = Mathf.RoundToInt(falls * r * 0.1f);  // the water does not drop at the
                for (int y = axle + r - 4; y <= axle + r + 4; y++)  // middle of the boards
                    for (int x = -2; x <= 2; x++)
                        if (Roll(x, y + phase * 3, 11) < 0.85f - Mathf.Abs(x) * 0.15f)
                            Put(head + x + (y < axle + r ? falls : 0), y,
                                Water[Roll(x, y - phase * 2, 13) < 0.25f ? 3 : 2]);
                for (int p = 0; p < Paddles; p++)   // and each one full on its way over
                {
                    float angle = spin + (p + 0.5f) * Mathf.PI * 2f / Paddles;
                    // Only buckets on the side the water goes down carry it.
                    if (Mathf.Cos(angle) * falls < 0.1f) continue;
                    for (float along = r - in_ + 1f; along <= r - 1f; along += 0.5f)
                    {
                        int x = Mathf.RoundToInt(Mathf.Cos(angle) * along);
                        int y = axle + Mathf.RoundToInt(Mathf.Sin(angle) * along);
                        Put(x, y + 1, Water[Mathf.Sin(angle) > 0f ? 2 : 1]);
                        Put(x, y + 2, Water[along > r - 2 ? 3 : 2]);
                    }
                    // Only buckets well into the lower half spill.
                    if (Mathf.Sin(angle) >= -0.2f) continue;
                    int spill = Mathf.RoundToInt(Mathf.Cos(angle) * (r - 2));
                    for (int across = 0; across < 3; across++)      // and a fall over the side,
                    {
                        int y = axle + Mathf.RoundToInt(Mathf.Sin(angle) * (r - 2))
                                - 2 - (phase * 2 + across * 4 + p) % 9;   // tumbling as it goes
                        Put(spill + (across == 1 ? falls : 0), y, Water[3]);
                    }
                }
            }
            else
            {
                // Paddles in a race: the water moving under the wheel.
                for (int x = -r; x <= r; x++)
                    for (int band = 0; band < 5; band++)
                    {
                        // x / 2 pairs columns; rounding toward zero makes x = -1, 0 and 1 share
                        // one value. Adding phase moves the pattern between frames, and higher
                        // bands get fewer water pixels.
                        float n = Roll(x / 2, band + phase, 17);
                        if (n < 0.55f - band * 0.1f)
                            Put(x, band, Water[n < 0.18f ? 3 : 2]);
                    }
            }
            return canvas;

            // Nothing below the ground line.
            void Put(int x, int y, Color32 c)
            {
                // The ground line is y = 0.
                if (y >= 0) canvas.Put(x, y, c);
            }

            // A rim around the axle at this height, lit from the upper left, with a dark joint
            // every twelfth of the way round that turns with it.
            void Plank(int cy, float dim)
            {
                for (int y = cy - r - 1; y <= cy + r + 1; y++)
                    for (int x = -r - 1; x <= r + 1; x++)
                    {
                        float d = Mathf.Sqrt(x * x + (y - cy) * (y - cy));
                        // The ring is about three pixels thick, from r - 2.5 to r + 0.5, and its
                        // outermost pixels take the lit wood.
                        if (d > r + 0.5f || d < r - 2.5f) continue;
                        float angle = Mathf.Atan2(y - cy, x);
                        // 0.707 * (sin - cos) runs from -1 to 1 and peaks at the upper left, so
                        // light runs from 0.66 to 1.10.
                        float light = 0.88f + 0.22f * ((-Mathf.Cos(angle) + Mathf.Sin(angle)) * 0.707f);
                        // The angle less the spin is counted in twelfths, and the first 8% of each
                        // twelfth is a joint, so the joints move with the wheel.
                        Color32 c = Mathf.Repeat((angle - spin) / (Mathf.PI * 2f) * 12f, 1f) < 0.08f ? WoodDark
                                  : d > r - 0.5f ? Shade(WoodLit, light) : Shade(Wood, light);
                        Put(x, y, Shade(c, dim));
                    }
            }

            // A spoke from the hub out to the rim, lit along its top.
            void Spoke(int cy, float angle, float dim)
            {
                // The spoke runs from the hub's edge at 3 out to just inside the rim.
                for (float along = 3f; along < r - 2f; along += 0.5f)
                {
                    int x = Mathf.RoundToInt(Mathf.Cos(angle) * along);
                    int y = cy + Mathf.RoundToInt(Mathf.Sin(angle) * along);
                    Put(x, y, Shade(Wood, dim));
                    Put(x, y + 1, Shade(WoodLit, dim * 0.95f));
                }
            }
        }

        /// The race and its banks, upstream one way and down the other.
        public Canvas Ground()
        {
            int r = R;
            int w = W;
            int from = From;
            // Overshot, the water comes in by the flume, so the ground race has no head length.
            int head = overshot ? 0 : Mathf.RoundToInt(headRace / Pixel);
            int tail = Mathf.RoundToInt(tailRace / Pixel);
            // The head length lies on the water's side and the tail on the other. With the water
            // from the left, R = 42 and both races 4 units (128 pixels), x runs from -170 to 170.
            int west = from < 0 ? -r - head : -r - tail;
            int east = from < 0 ? r + tail : r + head;
            var canvas = new Canvas(west - 4, -6, east + 4, w + 8 + Mathf.CeilToInt(tail * 0.06f + 1.5f));
            for (int x = west; x <= east; x++)
            {
                // x * from > r holds beyond the wheel on the water's side. There and under the
                // wheel the edges are boards; elsewhere they are mud and bank.
                bool inRace = x * from > r;              // the water runs on from the wheel
                bool underWheel = Mathf.Abs(x) <= r;      // where the wheel is standing
                // Upstream of the wheel the race falls away and wanders a little; the lip of
                // its boards is marked.
                float drop = (x * -from > r)
                    ? (Mathf.Abs(x) - r) * 0.06f + Mathf.Sin(x * 0.11f + seed) * 1.5f : 0f;
                // Drop, which only the other side gets, shifts both edges. 100 pixels past the
                // wheel it is 6, with up to ±1.5 of wander.
                int top = Mathf.RoundToInt(-1f + drop);
                int bottom = Mathf.RoundToInt(w + 1 + drop);
                for (int y = top - 2; y <= bottom + 2; y++)
                {
                    Color32 cell;
                    if (y < top || y > bottom)
                        cell = (inRace || underWheel)
                            ? (y == top - 1 || y == bottom + 1 ? WoodLit : WoodDark)
                            : (Roll(x, y, 19) < 0.5f ? Mud : Bank);
                    else
                    {
                        float n = Roll(x / 3, y, 23);
                        // Noise goes by threes of columns, and about 4% of cells are clear. Under
                        // the wheel and along the edges the water is darkest.
                        cell = Water[n < 0.04f ? 3 : underWheel ? 0 : (y == top || y == bottom) ? 0 : 1];
                    }
                    canvas.Put(x, y, cell);
                }
            }
            return canvas;
        }

        // ------------------------------------------------------------ the things

        private SpriteRenderer Piece(string name, Canvas canvas, string layer, int order)
        {
            // The pivot is the canvas origin as a fraction of its size, so point (0, 0) lands on
            // the object's position.
            var sprite = Fence.Made(canvas.pixels, canvas.w, canvas.h,
                              new Vector2((float)canvas.ox / canvas.w, (float)canvas.oy / canvas.h),
                              "Mill Wheel " + name, null, true);
            // The texture, the bumps and the sprite are all listed so Clear destroys them.
            _made.Add(sprite.texture);
            _made.Add(Fence.BumpsOf(sprite));
            _made.Add(sprite);
            // DontSave keeps these out of the saved scene. The name prefix is what Clear sweeps
            // for.
            var go = new GameObject("Mill Wheel " + name) { hideFlags = HideFlags.DontSave };
            go.transform.SetParent(transform, false);
            go.transform.position = transform.position;
            // The world rotation is reset, so the art stays upright if this object is rotated.
            go.transform.rotation = Quaternion.identity;
            _made.Add(go);
            var r = go.AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.sortingLayerName = layer;
            r.sortingOrder = order;
            // Sorted by its pivot, its foot.
            r.spriteSortPoint = SpriteSortPoint.Pivot;
            return r;
        }

        private void Draw()
        {
            Clear();
            for (int f = 0; f < Frames; f++)
            {
                var c = Wheel((float)f / Frames);
                var s = Fence.Made(c.pixels, c.w, c.h,
                             new Vector2((float)c.ox / c.w, (float)c.oy / c.h),
                             "Mill Wheel", null, true);
                _made.Add(s.texture);
                _made.Add(Fence.BumpsOf(s));
                _made.Add(s);
                _frames.Add(s);
            }
            // Piece builds the renderer from a sprite of its own. That sprite is thrown away at
            // once for frames[0], and its texture and bumps, still listed in _made, are passed
            // over once destroyed.
            _wheel = Piece("Turning", Wheel(0f), "Default", 0);
            _made.Remove(_wheel.sprite);
            Kill(Fence.BumpsOf(_wheel.sprite));
            Kill(_wheel.sprite.texture);
            Kill(_wheel.sprite);
            _wheel.sprite = _frames[0];
            // Order 1 puts the flume in front of the wheel on the same layer.
            if (overshot && headRace > 0.01f) Piece("Flume", Flume(), "Default", order: 1);
            Piece("Races", Ground(), "GroundClutter", 25);
        }

        /// Pixels around an origin, drawn into by position.
        public sealed class Canvas
        {
            public readonly Color32[] pixels;
            public readonly int w;
            public readonly int h;
            public readonly int ox;
            public readonly int oy;

            /// <summary>
            /// x1 and y1 are exclusive, and (ox, oy) is where point (0, 0) falls. New pixels are
            /// all zero, which is fully see-through.
            /// </summary>
            public Canvas(int x0, int y0, int x1, int y1)
            {
                w = x1 - x0;
                h = y1 - y0;
                ox = -x0;
                oy = -y0;
                pixels = new Color32[w * h];
            }

            // Off the edge, or see-through, is left alone.
            public void Put(int x, int y, Color32 c)
            {
                x += ox;
                y += oy;
                // Alpha 0 is skipped, so see-through never erases what is already drawn.
                if (x >= 0 && y >= 0 && x < w && y < h && c.a > 0)
                    pixels[y * w + x] = c;
            }
        }
    }
}
