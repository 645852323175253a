using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// Story choices coming out of the actor's own zone.
    /// <para>
    /// They are laid out going <b>away</b> from them - one at a time, fast,
    /// hard-edged.
    /// </para>
    /// </summary>
    public sealed partial class ChoiceFan
    {
        public const int W = 420;
        public const int H = 220;

        /// <summary>Extra width a slip gets beyond its text.</summary>
        private const int Out = 24;
        /// <summary>Where a slip's text starts, clear of its numeral.</summary>
        private const int SlipH = 15;

        /// <summary>Space between slips.</summary>
        private const int Gap = 3;

        private readonly List<Slip> _slips = new List<Slip>();
        private float _time;

        private bool _open = false;
        private float _side = 1f;
        private float _gone = -1f;
        private HudArt.Spring _fling;
        private int _hover = -1;
        private int _chosen = -1;

        /// <summary>Still animating, either way.</summary>
        public bool Showing => _open || _gone >= 0f && _gone < 0.6f;
        /// <summary>Taking answers.</summary>
        public bool Open => _open;

        /// <summary>
        /// Layout for <paramref name="options"/>.
        /// <paramref name="side"/> is the zone you are in - the fan opens the
        /// other way, towards the page.
        /// </summary>
        public void Deal(IReadOnlyList<string> options, float side)
        {
            _slips.Clear();
            _side = side >= 0f ? 1f : -1f;
            _open = true;
            _gone = -1f;
            _chosen = -1;
            _hover = -1;
            _time = 0f;
            _fling = default;

            for (int a = 0; a < options.Count; a++)
            {
                string text = options[a] ?? "";
                _slips.Add(new Slip
                {
                    Text = text,
                    Width = PixelText.Width(text, PixelArt.Body) + Out,
                    Delay = a * 0.055f,
                });
            }
        }

        /// <summary>Take one - the others go the other way.</summary>
        public void Close(int chosen = -1)
        {
            // A second Close is ignored, so the first choice and its fling are kept.
            if (!_open) return;
            _open = false;
            _chosen = chosen;
            _gone = 0f;
            _fling = new HudArt.Spring(0f) { Speed = 6f };
        }

        /// <summary>Follow the cursor, -1 for none.</summary>
        public void Hover(int index) => _hover = index;

        /// <summary>Where the centre of the fan sits inside the frame.</summary>
        public static readonly Vector2Int Centre = new Vector2Int(W / 2, H / 2);

        public void Step(float dt)
        {
            _time += dt;
            if (_gone >= 0f) _gone += dt;

            // Speed is updated before Value, so the fling accelerates at 9 px/s². For example, 0.5
            // s after Close the speed is 10.5 and the value is about 4.1, which puts the slip
            // about 165 px out and 50 px up.
            _fling.Speed += 9f * dt;
            _fling.Value += _fling.Speed * dt;

            // Each slip eases on its own clock: just after the one before it.
            for (int a = 0; a < _slips.Count; a++)
            {
                Slip s = _slips[a];
                // While open, each slip heads for 1 once its delay has passed. After Close, only
                // the chosen slip keeps target 1 and the others ease back to 0.
                bool go = _open ? _time >= s.Delay : a == _chosen;
                s.Go.Step(go ? 1f : 0f, dt, _open ? 3.2f : 4.5f, _open ? .55f : 1f);
                s.Push.Step(_open && a == _hover ? 1f : 0f, dt, 6f, .5f);
            }
        }

        /// <summary>
        /// Frame rect of slip <paramref name="i"/>.
        ///
        /// The hover push draws the slip out a few pixels, and the rect is
        /// widened so the pushed slip stays under the cursor.
        /// </summary>
        public RectInt HitRect(int i)
        {
            RectInt r = SlipRect(i);
            int push = Mathf.RoundToInt(_slips[i].Push.Value * 5f);
            // The rect always gains 5 px of width, and its x follows the rounded push (0 to 5 px),
            // so a push of 0.6 shifts it by 3 px.
            return new RectInt(_side > 0f ? r.x - push : r.x + push - 5, r.y, r.width + 5, r.height);
        }

        /// <summary>Number of options dealt.</summary>
        public int Count => _slips.Count;

        public PixelPaint Paint()
        {
            var p = new PixelPaint(W, H);

            for (int a = 0; a < _slips.Count; a++)
            {
                Slip s = _slips[a];
                float amt = s.Go.Value;
                // The chosen slip is painted however far it has eased, because its fade is driven
                // by _gone.
                if (amt < .03f && a != _chosen) continue;

                RectInt r = SlipRect(a);
                // Alpha reaches 1 once the slip is 0.625 of the way in.
                float alpha = Mathf.Clamp01(amt * 1.6f);

                if (!_open && a == _chosen)
                {
                    r.x += Mathf.RoundToInt(_side * _fling.Value * 40f);
                    r.y -= Mathf.RoundToInt(_fling.Value * 12f);
                    // The chosen slip holds full alpha for 0.15 s after Close, then fades out by
                    // 0.55 s, inside the 0.6 s that Showing waits for.
                    alpha = 1f - Mathf.Clamp01((_gone - .15f) / .4f);
                }

                SlipAt(p, r, a + 1, s.Text, a == _hover && _open, !_open && a == _chosen, alpha);
            }
            return p;
        }

        /// <summary>
        /// One slip, with its own shadow: drawn on a throwaway pixmap and
        /// blended into the frame, dithered by how far it has been shown.
        /// </summary>
        private void SlipAt(PixelPaint p, RectInt r, int number, string text, bool lit, bool chosen, float shown)
        {
            // The 4 px left margin holds the nib on the positive side. The right margin holds the
            // shadow offset and the nib on the negative side.
            PixelPaint cast = new PixelPaint(r.width + 8 + 3, r.height + 4 + 3);
            int w = r.width;
            int h = r.height;

            HudArt.Cast(cast, 5, 2, w, h);

            Color32 paper = lit || chosen ? PixelUI.PaperLight : PixelUI.Paper;

            for (int x = 0; x < w; x++)
            {
                int c = _side > 0f ? x : w - 1 - x;
                // The notch depends only on the column and the slip number, not on time, so it
                // stays put while the slip animates.
                bool notch = c >= w - 2 && PixelPaint.Hash(c, number, 9) < .5f;

                for (int y = 0; y < h; y++)
                {
                    bool edge = y == 0 || y == h - 1 || x == 0 || x == w - 1;
                    if (notch && (y == 0 || y == h - 1)) continue;
                    // Corner pixels are left empty to round the slip.
                    if ((x == 0 || x == w - 1) && (y == 0 || y == h - 1)) continue;

                    Color32 col = edge
                        ? (lit ? PopupArt.GiltDark : PixelUI.Black)
                        : y == 1 ? PixelUI.PaperLight
                        : y == h - 2 ? PixelUI.PaperShade
                        : paper;
                    cast.Set(4 + x, y, col);
                }
            }

            int numX = 4 + (_side > 0f ? 4 : w - 12);
            PixelText.Draw(cast, number + ".", PixelArt.Caps, numX, 1,
                lit || chosen ? PopupArt.RubricLight : PopupArt.Rubric);

            // On the negative side the numeral sits at the right end, so the text can start near
            // the left.
            int textX = 4 + (_side > 0f ? SlipH : 6);
            PixelText.Draw(cast, text, PixelArt.Body, textX, 4,
                lit ? PopupArt.RubricDark : PixelUI.InkDark);

            if (lit)
            {
                // A gilt nib at the slip's outer end - its edge of the page.
                int x = _side > 0f ? 0 : 4 + w + 3;
                int cy = h / 2;
                for (int i = 0; i < 3; i++)
                {
                    Color32 col = i == 0 ? PopupArt.GiltDark : PopupArt.GiltLight;
                    cast.VLine(x + (_side > 0f ? i : -i), cy - 2 + i, 5 - 2 * i, col);
                }
            }

            // Flatten the cast into the frame, dithered by how far it is shown.
            for (int y = 0; y < cast.H; y++)
            for (int x = 0; x < cast.W; x++)
            {
                Color32 col = cast.Px[y * cast.W + x];
                if (col.a == 0) continue;

                // Minus 4 undoes the cast's left margin, so the slip body lands exactly on r.
                int px = r.x - 4 + x;
                int py = r.y + y;
                // Shown only decides which pixels appear, in threshold order. It never blends a
                // pixel partly.
                if (shown * 16f > HudArt.Bayer(px, py) + .5f) p.Blend(px, py, col);
            }
        }

        private sealed class Slip
        {
            public string Text;
            public int Width;
            public HudArt.Spring Go;
            public HudArt.Spring Push;
            public float Delay;
        }
    }
}
