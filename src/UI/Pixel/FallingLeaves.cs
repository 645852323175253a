using UnityEngine;
using UnityEngine.UI;

namespace UI.Pixel
{
    /// Leaves drifting down the ending screen. Everything is worked out from a clock
    /// value: a steady fall, a fluttering sideways swing, a tilt that follows the swing,
    /// and a narrowing as the leaf turns edge-on, so it reads as a leaf rather than a
    /// counter.
    public static class FallingLeaves
    {
        /// <summary>
        /// Each row is Size characters and each shape has Size rows. 'o' is leaf, 'd' is stem or
        /// vein, and '.' is empty.
        /// </summary>
        private static readonly string[][] Shapes = new string[][]
        {
            new string[]{ ".....o.....", "....ooo....", "..o.ooo.o..", "..ooodooo..", "...oodoo...", "..ooodooo..", ".oooodoooo.", "..ooodooo..", "...ooooo...", ".....d.....", ".....d....." },
            new string[]{ ".....o.....", "....ooo....", "...ooooo...", "...oodoo...", "..ooodooo..", "..ooodooo..", "..ooodooo..", "...oodoo...", "....ooo....", ".....d.....", ".....d....." },
            new string[]{ "...........", "...........", ".....o.....", "....ooo....", "...ooooo...", "..ooodooo..", "..ooodooo..", "...oodoo...", "....ooo....", ".....d.....", "..........." }
        };

        private static readonly Color32[] Colours = new Color32[]
        {
            new Color32(192,  90, 36, 255),   // burnt orange
            new Color32(210, 150, 50, 255),   // harvest yellow
            new Color32(154,  94, 48, 255),   // chestnut
            new Color32(174,  58, 38, 255)    // turning red
        };

        public const int Size = 11;
        public const int Most = 18;

        public static int Kinds { get { return Shapes.Length; } }
        public static int ColourCount { get { return Colours.Length; } }


        /// One leaf for every 15000 board pixels, kept between 8 and Most.
        public static int Count(int w, int h)
        {
            // 320 by 180 gives 3, which is raised to 8. 640 by 360 gives 15.
            return Mathf.Clamp(w * h / 15000, 8, Most);
        }


        /// Where leaf i is, t seconds in. X is across the board, Y how far down it has
        /// fallen, Angle in degrees, Squash in [-1, 1] where a negative squash shows the
        /// leaf's underside.
        public static Leaf At(int i, float t, int w, int h)
        {
            Leaf k = new Leaf();

            // Three in four leaves flutter; the rest fall faster and spin.
            float H(int v) { return PixelPaint.Hash(i, v, 71); }

            bool spinner = i % 4 == 3;
            float fall = spinner ? Mathf.Lerp(16f, 22f, H(1)) : Mathf.Lerp(9f, 15f, H(1));
            float gap = h + 44f;
            // H(2) offsets each leaf's start within the loop so leaves don't fall in step. Gap is
            // the board height plus 44, so a leaf starts above the top edge and finishes below the
            // bottom. For example, with h = 200 the gap is 244, and topY runs from -22 at s = 0 to
            // 222 at s = 1.
            float fraction = (t * fall + H(2) * gap) / gap;
            // The cycle goes up by one each time the leaf wraps. It reseeds startX and Colour, so
            // every pass lands in a new spot with a new colour.
            int cycle = Mathf.FloorToInt(fraction);
            float s = fraction - cycle;

            float startX = PixelPaint.Hash(i, cycle, 73) * (w + 40) - 20;

            // A sideways drift that grows over the fall, and a resting angle tipped one
            // way or the other.
            float sway = Mathf.Lerp(-10f, 50f, H(5)) * s;
            float topY = s * gap - Size * 2f;
            float lying = (H(8) < 0.5f ? 90f : -90f) + Mathf.Lerp(-25f, 25f, H(9));

            // The shape stays fixed per leaf, while the colour changes each cycle.
            k.Kind = i % Shapes.Length;
            k.Colour = (i * 7 + cycle) % Colours.Length;

            if (spinner)
            {
                float spin = t * Mathf.Lerp(4f, 7f, H(6)) + H(4) * 6.28f;
                k.X = startX + sway * 1.6f + Mathf.Sin(t * 0.9f + H(4) * 6.28f) * 4f;
                k.Y = topY;
                k.Angle = lying + t * Mathf.Lerp(-40f, 40f, H(7));
                k.Squash = Mathf.Cos(spin);
            }
            else
            {
                float flutter = Mathf.Lerp(2.2f, 3.4f, H(3));
                float width = Mathf.Lerp(12f, 20f, H(6));
                float tilt = Mathf.Lerp(0.6f, 0.95f, H(7));
                // 6.2832 is two pi, so one full flutter takes flutter seconds.
                float phase = t / flutter * 6.2832f + H(4) * 6.28f;
                float heading = tilt * Mathf.Sin(phase);

                k.X = startX + sway + width * Mathf.Sin(heading);
                // The leaf swings on an arc of radius width and rises at each end of the swing.
                // With tilt 0.95 and width 20, it lifts about 8.4 pixels.
                k.Y = topY - width * (1 - Mathf.Cos(heading));
                k.Angle = lying + heading * Mathf.Rad2Deg * 0.9f;

                // The leaf narrows as it turns edge-on at each swing.
                float edgeOn = Mathf.Sin(phase);
                // Flutterers keep Squash between 0.45 and 1, so only spinners ever show the
                // underside.
                k.Squash = 1 - Mathf.Lerp(0.2f, 0.55f, H(10)) * edgeOn * edgeOn;
            }

            return k;
        }


        /// A leaf as a little pixel picture. under: the paler underside, with a darker
        /// stem and vein.
        public static PixelPaint Picture(int kind, int colour, bool under)
        {
            string[] rows = Shapes[kind];
            Color32 main = Colours[colour];
            Color32 lit = Shade(main, 1.18f);
            Color32 shut = Shade(main, 0.8f);
            Color32 deep = Shade(main, 0.58f);
            Color32 speck = Color32.Lerp(main, new Color32(200, 176, 136, 255), 0.35f);
            PixelPaint p = new PixelPaint(Size, Size);
            // Integer division makes this 5.
            float mid = Size / 2;

            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                char c = rows[y][x];
                if (c == '.')
                    continue;

                // The upper left is lit and the right side is shaded.
                Color32 k = under ? speck
                    : (x < mid - 1 && y < mid) ? lit
                    : (x > mid ? shut : main);

                p.Set(x, y, c == 'd' ? (under ? Shade(speck, 0.8f) : deep) : k);
            }

            return p;
        }


        private static Color32 Shade(Color32 c, float k)
        {
            // The cap keeps brightening from wrapping past 255 in the byte cast. For example, 230
            // times 1.18 would give 271.
            return new Color32((byte)Mathf.Min(255, c.r * k), (byte)Mathf.Min(255, c.g * k),
                               (byte)Mathf.Min(255, c.b * k), c.a);
        }


        /// The display side: textures built once for every shape, colour and side, and a
        /// bank of RawImages the leaves are drawn through. Rows are flipped, since
        /// textures run bottom-up.
        public sealed class Layer
        {
            /// <summary>
            /// Count never exceeds Most, so this bank covers every leaf.
            /// </summary>
            private readonly RawImage[] _images = new RawImage[Most];
            private readonly Texture2D[] _pictures;

            public Layer(Transform parent)
            {
                _pictures = new Texture2D[Kinds * ColourCount * 2];

                for (int kind = 0; kind < Kinds; kind++)
                for (int colour = 0; colour < ColourCount; colour++)
                for (int under = 0; under < 2; under++)
                {
                    PixelPaint p = Picture(kind, colour, under == 1);
                    Color32[] flipped = new Color32[p.Px.Length];

                    for (int r = 0; r < p.H; r++)
                        System.Array.Copy(p.Px, r * p.W, flipped, (p.H - 1 - r) * p.W, p.W);

                    Texture2D t = new Texture2D(p.W, p.H, TextureFormat.RGBA32, false);
                    t.filterMode = FilterMode.Point;
                    t.wrapMode = TextureWrapMode.Clamp;
                    t.SetPixels32(flipped);
                    // Passing true frees the CPU copy of the pixels, so the texture can't be read
                    // or written afterwards.
                    t.Apply(false, true);
                    // This index layout must match the lookup in Show. Otherwise leaves draw with
                    // the wrong shape, colour or side.
                    _pictures[(kind * ColourCount + colour) * 2 + under] = t;
                }

                for (int i = 0; i < Most; i++)
                {
                    RawImage img = PixelUI.Picture("Leaf", parent, null, false);
                    img.material = null;
                    ((Behaviour)img).enabled = false;
                    RectTransform rt = img.rectTransform;
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.sizeDelta = new Vector2(Size, Size);
                    _images[i] = img;
                }
            }


            /// Keeps an existing layer; otherwise clears old leaves from parent and builds
            /// a new layer whose leaves sit just before over in sibling order.
            public static Layer Again(Layer layer, Transform parent, Transform over)
            {
                if (layer != null)
                    return layer;

                for (int i = parent.childCount - 1; i >= 0; i--)
                    if (parent.GetChild(i).name == "Leaf")
                        Object.Destroy(parent.GetChild(i).gameObject);

                layer = new Layer(parent);

                // Each leaf takes over's current index, which pushes over up by one. All leaves
                // therefore end up just before it.
                for (int i = 0; i < layer._images.Length; i++)
                    layer._images[i].transform.SetSiblingIndex(over.GetSiblingIndex());

                return layer;
            }


            /// Draw every leaf for time t at the given fade; none are shown while the
            /// fade is zero.
            public void Show(float t, float shown)
            {
                Vector2Int wh = PixelUI.Size;
                // While the fade is zero or less, every leaf is hidden.
                int count = shown > 0 ? Count(wh.x, wh.y) : 0;

                for (int i = 0; i < _images.Length; i++)
                {
                    RawImage img = _images[i];

                    if (i >= count)
                    {
                        if (((Behaviour)img).enabled)
                            ((Behaviour)img).enabled = false;

                        continue;
                    }

                    Leaf k = At(i, t, wh.x, wh.y);
                    RectTransform rt = img.rectTransform;

                    img.texture = _pictures[(k.Kind * ColourCount + k.Colour) * 2 + (k.Squash < 0 ? 1 : 0)];
                    img.color = new Color(1, 1, 1, shown);
                    // Y counts downward on the board, so it is negated for rect space.
                    rt.anchoredPosition = new Vector2(k.X, -k.Y);
                    rt.localEulerAngles = new Vector3(0, 0, k.Angle);
                    // Abs is used because the sign only picks the underside texture. The 0.06
                    // floor stops an edge-on leaf collapsing to zero width.
                    rt.localScale = new Vector3(Mathf.Max(Mathf.Abs(k.Squash), 0.06f), 1, 1);
                    ((Behaviour)img).enabled = true;
                }
            }
        }


        public struct Leaf
        {
            public float X;
            public float Y;
            public float Angle;
            public float Squash;
            public int Kind;
            public int Colour;
        }
    }
}
