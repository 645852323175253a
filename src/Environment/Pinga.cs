using UnityEngine;

namespace Environment
{
    // Pinga: a hole in the world. Not a building's - a place, flat and
    // holding nothing: a dish in the ground, a pit whose ring of grass
    // runs down into crumbled stone and dead ground at the bottom.
    //
    // Shape and palette are parameters; the picture is computed and sits
    // on the ground. Three things tell one hole apart from another: what
    // is left of the shaft head, the stage (how grown over), and the
    // seed - which also fixes its stones exactly.
    [ExecuteAlways]
    public class Pinga : MonoBehaviour
    {
        /// <summary>What is left of the shaft head in it.</summary>
        public enum Left
        {
            Nothing,
            [Tooltip("Logs of the collar that stood round the shaft, lying at the bottom.")] Collar,
            [Tooltip("A post of the windlass fallen in across it.")] Post,
        }

        [Tooltip("What is left of the shaft head in it.")]
        public Left left;

        [Tooltip("How far across its rim is, world units.")]
        [Range(1f, 8f)] public float across = 3f;

        [Tooltip("How deep it has sunk, world units.")]
        [Range(0.2f, 3f)] public float deep = 1f;

        [Tooltip("How far it has grassed over - a little stone left bare at the " +
                 "bottom of an old one, much of a new one.")]
        [Range(0f, 1f)] public float grown = 0.8f;

        /// <summary>
        /// The same seed gives the same pit, stones and timber.
        /// </summary>
        public int seed = 1;

        const float Pixel = 0.03125f;
        /// <summary>
        /// The ground is seen at a slant: on screen the dish is 0.6 as tall as it is wide.
        /// </summary>
        const float Squash = 0.6f;

        //  Kintamieji
        // ---------------------------------------------------------------------

        bool _stale = true;
        int[] _lip;
        SpriteRenderer _drawn;
        Sprite _sprite;

        void OnEnable() => _stale = true;
        /// <summary>
        /// Both only mark the picture stale and draw in LateUpdate, so several edits in one frame
        /// draw once and OnValidate itself creates and destroys nothing.
        /// </summary>
        void OnValidate() => _stale = true;
        /// <summary>
        /// The drawn child and its textures go while disabled; OnEnable marks it for a redraw.
        /// </summary>
        void OnDisable() => Clear();

        void LateUpdate()
        {
            if (!_stale) return;
            _stale = false;
            Draw();
        }

        //  Vieta
        // ---------------------------------------------------------------------

        void Clear()
        {
            if (_sprite != null)
            {
                // Its bump relief goes with it, so a redraw leaves none behind.
                Texture2D bumps = Fence.BumpsOf(_sprite);
                Kill(_sprite.texture);
                Kill(bumps);
                Kill(_sprite);
            }
            _sprite = null;
            if (_drawn != null) Kill(_drawn.gameObject);
            _drawn = null;
            // Also removes children by that name that _drawn no longer refers to, so none pile up.
            for (int index = transform.childCount - 1; index >= 0; index--)
                if (transform.GetChild(index).name == "Pinga Drawn")
                    Kill(transform.GetChild(index).gameObject);
        }

        static void Kill(Object thing)
        {
            if (thing == null) return;
            // Destroy is not allowed in edit mode, so the immediate form is used outside play.
            if (Application.isPlaying) Object.Destroy(thing);
            else Object.DestroyImmediate(thing);
        }

        /// <summary>
        /// Hashes of this hole's seed and cell - every choice below reads
        /// these, so the same seed rebuilds the same pit.
        /// </summary>
        float Roll(int x, int y, int salt)
            => (Fence.Hash((uint)(x * 73856093 ^ y * 19349663 ^ (seed * 7919 + salt) * 83492791))
                & 0xFFFFFF) / 16777216f;

        /// <summary>Smoothed noise between the cells' rolls, so patches come out patchy.</summary>
        float Smooth(float x, float y, int salt)
        {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float tx = x - ix, ty = y - iy;
            // Smoothstep weights give the noise no creases at cell edges; the result stays within
            // the rolls, from 0 to just under 1.
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            return Mathf.Lerp(Mathf.Lerp(Roll(ix, iy, salt), Roll(ix + 1, iy, salt), tx),
                              Mathf.Lerp(Roll(ix, iy + 1, salt), Roll(ix + 1, iy + 1, salt), tx), ty);
        }

        //  Forma
        // ---------------------------------------------------------------------

        /// <summary>How far out, 0 in the middle rising to 1 on the rim.</summary>
        float Out(float x, float y, float rx, float ry)
            => Mathf.Sqrt((x / rx) * (x / rx) + (y / ry) * (y / ry))
               * (1f + (Smooth(x / 9f, y / 7f, 3) - 0.5f) * 0.14f);   // a rim that isn't a circle

        /// <summary>
        /// How far the dish is sunk at a cell: its full depth toward the
        /// middle, eased to nothing at its rim, with nothing out beyond.
        /// </summary>
        float Down(float x, float y, float rx, float ry, float d)
        {
            float outness = Out(x, y, rx, ry);
            // Full depth wherever outness is under 0.15. Further out it eases off: outness 0.575
            // gives 0.5^1.2 ≈ 0.44 of d.
            return outness < 1f ? d * Mathf.Pow(Mathf.Clamp01((1f - outness) / 0.85f), 1.2f) : 0f;
        }

        /// <summary>
        /// The pit's pixels and where its bottom centre is among them.
        /// Each column of the picture is walked once, and a cell only adds
        /// what shows above the cells already drawn in it.
        /// </summary>
        public Color32[] Picture(out int w, out int h, out Vector2 middle)
        {
            // In picture pixels: an across of 3 gives rx 48 and ry 28.8.
            float rx = across * 0.5f / Pixel, ry = rx * Squash;
            float d = deep / Pixel;   // full depth in picture pixels
            // Ten per cent past the radius plus 2 pixels leaves room for the rim's wobble of up to
            // 7%. y0 also reaches d further down, since the bottom is drawn that far below.
            int x0 = Mathf.FloorToInt(-rx * 1.1f) - 2, x1 = Mathf.CeilToInt(rx * 1.1f) + 2;
            int y0 = Mathf.FloorToInt(-ry * 1.1f - d) - 2, y1 = Mathf.CeilToInt(ry * 1.1f) + 2;
            w = x1 - x0; h = y1 - y0;
            // The pixel index of the hole's centre at ground level.
            middle = new Vector2(-x0, -y0);
            var pixels = new Color32[w * h];
            // Per column, the top of the cell that began its last drawn run; int.MaxValue where a
            // column holds no dish.
            _lip = new int[w];

            for (int x = x0; x < x1; x++)
            {
                // Every cell of a column, bottom up - a cell is drawn only
                // where it rises above what the column already holds.
                int floor = int.MinValue;
                _lip[x - x0] = int.MaxValue;
                // Starts at the dish's near edge, not at y0: the rows below are only ever filled
                // by sunk cells.
                for (int y = Mathf.FloorToInt(-ry * 1.1f) - 1; y < y1; y++)
                {
                    float fx = x + 0.5f, fy = y + 0.5f;
                    float outness = Out(fx, fy, rx, ry);
                    // Outside the dish the run ends, so the next inside cell starts afresh.
                    if (outness >= 1f) { floor = int.MinValue; continue; }
                    float sunk = Down(fx, fy, rx, ry, d);
                    int top = Mathf.RoundToInt(y - sunk);
                    // Cells further up sink lower; one no higher than the column's top so far is
                    // hidden behind nearer ground.
                    if (floor != int.MinValue && top <= floor) continue;

                    // A lit upper-left rim: the cells above it, and left of
                    // it, are lower down and catch the light.
                    float above = sunk - Down(fx, fy + 1, rx, ry, d);
                    float beside = Down(fx + 1, fy, rx, ry, d) - sunk;
                    // Deeper cells lose up to a quarter of their light; the result stays between
                    // 0.6 and 1.15.
                    float light = Mathf.Clamp(1f - above * 0.4f + beside * 0.3f - sunk / Mathf.Max(1f, d) * 0.25f,
                                              Squash, 1.15f);

                    float rim = Mathf.Clamp01((1f - outness) / 0.85f);
                    Color32 colour;
                    // Stones appear only in the inner part, where rim > 0.55. The bar rises with
                    // grown and toward the rim. With grown 1 and rim just over 0.55 it is 1.17,
                    // above any noise, so no stones show there.
                    if (rim > 0.55f && Smooth(fx / 4f, fy / 3f, 5) * 0.8f + Roll(x, y, 7) * 0.2f
                            > grown * 0.9f + (1f - rim) * Squash)
                        colour = Stones[Mathf.Clamp(Mathf.FloorToInt(Smooth(fx / 2f, fy / 2f, 11) * 3.6f), 0, 3)];
                    else
                        colour = Grass[Mathf.Clamp(Mathf.FloorToInt(Smooth(fx / 3f, fy / 2.5f, 13) * 2.6f + Roll(x, y, 17) * 1.2f), 0, 3)];
                    colour = Shade(colour, light);

                    // Filling from the old top up paints the face the ground shows as it climbs
                    // back; a run's first cell is a single lit one. Past outness 0.86 the skirt
                    // frays, dropping about half the cells at 0.93 and nearly all at the rim.
                    for (int at = floor == int.MinValue ? top : floor + 1; at <= top; at++)
                    {
                        // Only the top cell keeps the lit tone - just below a
                        // shelf the cells go dark, further down they keep
                        // their own colour.
                        Color32 shaded = floor == int.MinValue
                            ? Shade(colour, 1.12f)
                            : at - floor <= 2 ? Shade(colour, 0.68f) : colour;
                        // The skirt frays - single cells drop out toward the
                        // rim.
                        if (outness > 0.86f && Roll(x, at, 19) > (1f - outness) / 0.14f) continue;
                        Put(pixels, w, h, x - x0, at - y0, shaded);
                    }
                    if (floor == int.MinValue) _lip[x - x0] = top;
                    floor = Mathf.Max(floor, top);
                }
            }

            // What is left of the shaft head: logs lying at the bottom, or
            // a post of the windlass fallen across it.
            if (left == Left.Collar)
            {
                for (int log = 0; log < 3; log++)
                {
                    // Three logs, each at 0 to 180 degrees, with a half-length of 0.25 to 0.45 of
                    // rx. Each is centred within 0.2 rx across and from -0.08 to 0.32 ry up.
                    float a = Roll(log, 1, 23) * Mathf.PI;
                    float length = rx * (0.25f + Roll(log, 2, 29) * 0.2f);
                    Vector2 at = new Vector2((Roll(log, 3, 31) - 0.5f) * rx * 0.4f, (Roll(log, 4, 37) - 0.2f) * ry * 0.4f);
                    // Their slope is squashed like the ground's.
                    Log(pixels, w, h, x0, y0, at - new Vector2(Mathf.Cos(a), Mathf.Sin(a) * Squash) * length,
                        at + new Vector2(Mathf.Cos(a), Mathf.Sin(a) * Squash) * length, rx, ry, d, 3);
                }
            }
            else if (left == Left.Post)
                Log(pixels, w, h, x0, y0, new Vector2(-rx * 0.95f, ry * 0.55f), new Vector2(rx * 0.2f, -ry * 0.1f), rx, ry, d, 4);

            return pixels;
        }

        /// <summary>
        /// A stretch of timber, a few cells thick, following the ground it
        /// lies on.
        /// </summary>
        void Log(Color32[] pixels, int w, int h, int x0, int y0,
                 Vector2 a, Vector2 b, float rx, float ry, float d, int thick)
        {
            // Two samples per pixel of length, so the log has no gaps.
            int steps = Mathf.CeilToInt(Vector2.Distance(a, b) * 2f);
            for (int step = 0; step <= steps; step++)
            {
                // The Max keeps a zero-length log from dividing by zero; it is still drawn once.
                Vector2 at = Vector2.Lerp(a, b, step / (float)Mathf.Max(1, steps));
                float sunk = Down(at.x, at.y, rx, ry, d);
                int top = Mathf.RoundToInt(at.y - sunk);
                int x = Mathf.RoundToInt(at.x);
                // f counts up from the bottom: bark underneath, lit wood on top, and plain wood
                // between when thick is over 2.
                for (int f = 0; f < thick; f++)
                {
                    // Down in the hole, a log's cell shows only where it
                    // lies past the column's lip.
                    if (sunk > 0f && x - x0 >= 0 && x - x0 < w && top + f <= _lip[x - x0]) continue;
                    // A log is lit on its top and dark underneath, and its
                    // two ends are darker still.
                    Color32 colour = f == thick - 1 ? WoodLit : f == 0 ? Bark : Wood;
                    // The ends are 20% darker.
                    if (step == 0 || step == steps) colour = Shade(colour, 0.8f);
                    Put(pixels, w, h, x - x0, top + f - y0, colour);
                }
            }
        }

        static void Put(Color32[] pixels, int w, int h, int x, int y, Color32 c)
        {
            // Cells that fall off the picture are dropped without complaint.
            if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = c;
        }

        /// <summary>
        /// Each channel is scaled and held at 255, with alpha kept: 0x80 × 1.12 gives 143.
        /// </summary>
        static Color32 Shade(Color32 c, float by)
            => new(
                (byte)Mathf.Min(255, c.r * by),
                (byte)Mathf.Min(255, c.g * by),
                (byte)Mathf.Min(255, c.b * by),
                c.a);

        //  Piešimas
        // ---------------------------------------------------------------------

        // The hole's own colours: grass, stones, and the timber that is left
        // of it. One is picked per cell by the hole's seed, so two are not
        // alike.
        static readonly Color32[] Grass =
        {
            new(0x46, 0x54, 0x2C, 0xff), new(0x56, 0x64, 0x34, 0xff),
            new(0x68, 0x74, 0x3C, 0xff), new(0x7A, 0x80, 0x44, 0xff),
        };
        static readonly Color32[] Stones =
        {
            new(0x3E, 0x38, 0x30, 0xff), new(0x54, 0x4D, 0x43, 0xff),
            new(0x6C, 0x64, 0x58, 0xff), new(0x84, 0x7C, 0x6E, 0xff),
        };
        static readonly Color32 Bark = new(0x36, 0x28, 0x1E, 0xff);
        static readonly Color32 Wood = new(0x60, 0x48, 0x32, 0xff);
        static readonly Color32 WoodLit = new(0x80, 0x62, 0x44, 0xff);

        void Draw()
        {
            Clear();
            Color32[] pixels = Picture(out int w, out int h, out Vector2 middle);
            // The pivot is the centre's fraction of the picture, so the pit's centre sits on the
            // object's origin.
            _sprite = Fence.Made(pixels, w, h, new Vector2(middle.x / w, middle.y / h),
                "Pinga", null, true);

            var drawn = new GameObject("Pinga Drawn") { hideFlags = HideFlags.DontSave };
            drawn.transform.SetParent(transform, false);
            // On the object's position, unrotated whatever the parent's turn.
            drawn.transform.position = transform.position;
            drawn.transform.rotation = Quaternion.identity;
            _drawn = drawn.AddComponent<SpriteRenderer>();
            _drawn.sprite = _sprite;
            _drawn.sortingLayerName = "GroundClutter";
            _drawn.sortingOrder = 20;
        }
    }
}
