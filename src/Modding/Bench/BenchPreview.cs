/*
 * Shows a pixel-art figure standing on a tiled dirt ground, with a facing selector, a self-turn
 * toggle and an outfit chip over the image. Every change of zoom, image or layout ends in Place,
 * which picks a whole-number pixel step and sizes the figure, its shadow and the ground tile to
 * that one step. Wheel events change the zoom; facing, turn and outfit clicks are passed out
 * through events for other code to act on.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    // The figure on its ground, drawn in whole-number pixel steps so it stays crisp, with its
    // shadow under its feet.
    public sealed class BenchPreview : VisualElement
    {
        private readonly VisualElement _ground, _figure, _shadow;
        private readonly Label _outfit;
        private readonly Button _turn;
        private VisualElement _seg;
        private readonly VisualElement _bar;

        /// <summary>
        /// The pixel count a figure is assumed to stand in when Show is given none; figures drawn
        /// at another count are scaled by BodyPixel / pixels.
        /// </summary>
        private const float BodyPixel = 24f;
        /// <summary>
        /// The order here is the order of the segment buttons, which Face matches by child index.
        /// </summary>
        public static readonly string[] Facings = { "Front", "Right", "Left", "Back" };

        public int Facing { get; private set; }
        public bool Turning { get; private set; }
        public event Action<int> Faced;
        public event Action OutfitAsked;
        public event Action ZoomChanged;

        // How big the shown figure stood in its own pixels.
        private float _pixels = BodyPixel;
        public int Zoom { get; private set; } = 5;

        public BenchPreview()
        {
            AddToClassList("b-preview");
            _ground = BenchLook.Box("b-ground");
            _ground.style.backgroundImage = new StyleBackground(Background.FromTexture2D(Dirt()));
            _ground.style.backgroundRepeat = new BackgroundRepeat(Repeat.Repeat, Repeat.Repeat);

            _shadow = new VisualElement { pickingMode = PickingMode.Ignore };
            _shadow.style.position = Position.Absolute;
            _shadow.generateVisualContent += mgc =>
            {
                var p = mgc.painter2D;
                Rect r = _shadow.contentRect;
                p.fillColor = new Color(0, 0, 0, 0.22f);
                p.BeginPath();
                p.Arc(r.center, Mathf.Min(r.width, r.height) * 0.5f, 0, 360);
                p.Fill();
            };
            // The circle drawn above is squashed to about a third of its height, so it lies flat
            // as an ellipse.
            _shadow.style.scale = new Scale(new Vector3(1, 0.32f, 1));

            _figure = BenchLook.Box("b-figure");
            _figure.style.position = Position.Absolute;
            _figure.pickingMode = PickingMode.Ignore;

            _ground.Add(_shadow);
            _ground.Add(_figure);
            Add(_ground);
            // The content rect is empty until layout has run, so the figure is placed again on
            // each geometry change.
            _ground.RegisterCallback<GeometryChangedEvent>(_ => Place());
            // Wheel zooms, like the level does.
            _ground.RegisterCallback<WheelEvent>(e =>
            {
                // Wheel up zooms in by one step and wheel down zooms out; stopping propagation
                // keeps any scrolling parent from also moving.
                Zoomed(e.delta.y < 0 ? 1 : -1);
                e.StopPropagation();
            });

            _bar = BenchLook.Box("b-previewbar");
            _seg = BenchLook.Seg(Facings, 0, Face);
            _bar.Add(_seg);
            _turn = BenchLook.Btn(null, () => Turn(!Turning), "turn", "sm ghost");
            _turn.tooltip = "Turn by itself";
            _bar.Add(_turn);
            Add(_bar);

            // Over the image: a click asks for the place that has the outfit rather than
            // looking it up here.
            var chip = BenchLook.Box("b-chip");
            chip.Add(new Icon("armour", 16));
            _outfit = BenchLook.Text("");
            _outfit.style.marginLeft = 6;
            chip.Add(_outfit);
            chip.Add(new Icon("chev", 16));
            chip.tooltip = "What the figure wears besides";
            chip.RegisterCallback<ClickEvent>(_ => OutfitAsked?.Invoke());
            _ground.Add(chip);
            // A change of zero applies the starting zoom without raising ZoomChanged.
            Zoomed(0);
        }

        public void Face(int facing)
        {
            // Wraps any integer into 0 to 3, negatives too: Face(-1) gives 3, Back, and Face(5)
            // gives 1, Right.
            Facing = ((facing % 4) + 4) % 4;
            int n = 0;
            foreach (var c in _seg.Children()) c.EnableInClassList("on", n++ == Facing);
            Faced?.Invoke(Facing);
        }

        public void Turn(bool on)
        {
            // Only records the flag and lights the button; nothing here moves the facing.
            Turning = on;
            _turn.EnableInClassList("on", on);
        }

        public void Outfit(string name) => _outfit.text = name;

        // The shown pose. How many game pixels it stood in decides how it is scaled.
        private Texture2D _shown;
        public void Show(Texture2D figure, float pixels)
        {
            _shown = figure;
            // A missing or non-positive count falls back to BodyPixel, which keeps the divide in
            // Place away from zero.
            _pixels = pixels > 0 ? pixels : BodyPixel;
            _figure.style.backgroundImage = figure != null
                ? new StyleBackground(Background.FromTexture2D(figure))
                : StyleKeyword.None;
            Place();
        }

        private void Zoomed(int by)
        {
            // Kept between 2 and 8; each step draws one figure pixel as that many screen pixels.
            Zoom = Mathf.Clamp(Zoom + by, 2, 8);
            _ground.style.backgroundSize = new BackgroundSize(
                new Length(32 * Zoom), new Length(32 * Zoom));
            Place();
            if (by != 0) ZoomChanged?.Invoke();
        }

        // Stands the figure in whole pixel steps, feet on the ground, shadow under them. The
        // step count only gives way where the figure would otherwise leave the area.
        private void Place()
        {
            Rect area = _ground.contentRect;
            // Skipped until the ground has a real size.
            if (area.width < 4) return;
            int w = _shown != null ? _shown.width : 20;
            int h = _shown != null ? _shown.height : 40;
            int steps = Zoom;
            float mul = BodyPixel / _pixels;
            // For a 20 by 40 image at 24 pixels in a 300 by 400 area, zoom 5 gives 200 high, under
            // 368, so it stays at 5; the step never drops below 2, even if the figure then
            // overflows.
            while (steps > 2 && (h * steps * mul > area.height * 0.92f || w * steps * mul > area.width * 0.94f))
                steps--;
            float scale = steps * mul;
            // Feet rest near 72% down, snapped to the step: 400 × 0.72 / 5 = 57.6, rounded to 58,
            // times 5 is 290, so the top is 90.
            float feet = Mathf.Round(area.height * 0.72f / steps) * steps;
            float top = Mathf.Min(feet - h * scale, area.height - h * scale - 4);
            top = Mathf.Max(top, 4);
            float left = Mathf.Round((area.width - w * scale) * 0.5f / steps) * steps;
            _figure.style.left = left;
            _figure.style.top = Mathf.Round(top);
            _figure.style.width = w * scale;
            _figure.style.height = h * scale;
            feet = Mathf.Round(top) + h * scale;

            // The ground tile follows the step actually used, not Zoom, so a dirt texel and a
            // figure pixel are the same size.
            _ground.style.backgroundSize = new BackgroundSize(new Length(32 * steps), new Length(32 * steps));
            float d = 16 * steps;
            _shadow.style.width = d;
            _shadow.style.height = d;
            _shadow.style.left = left + (w * scale - d) * 0.5f;
            // Centres the shadow on the feet line, lifted one step so it sits under the soles.
            _shadow.style.top = feet - d * 0.5f - steps;
            _shadow.MarkDirtyRepaint();
        }

        // A speckled earth tile, made of pixels.
        internal static Texture2D Dirt()
        {
            if (_dirt == null)
            {
                _dirt = new Texture2D(32, 32, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
                var c = new Color32[1024];
                // A fixed seed gives the same speckle every time; 30% of texels are dark, 15%
                // light, the rest middle.
                var r = new System.Random(7);
                for (int i = 0; i < c.Length; i++)
                {
                    double n = r.NextDouble();
                    c[i] = n < 0.30 ? new Color32(86, 70, 51, 255)
                        : n > 0.85 ? new Color32(99, 82, 61, 255)
                        : new Color32(92, 76, 56, 255);
                }
                _dirt.SetPixels32(c);
                // Uploads the pixels without mipmaps, which with point filtering keeps the texels
                // sharp.
                _dirt.Apply(false);
            }
            return _dirt;
        }
        /// <summary>
        /// Shared by every preview and built on the first call only.
        /// </summary>
        private static Texture2D _dirt;
    }
}
