/*
 * Draws a hanging alert card for the HUD. The card has a paper backing that drops into view, an
 * eye (or crossed swords while fighting), a label and, when an exposure level is supplied, a
 * candle whose flame follows it. Step is called once per frame with the current alert, a 0..1
 * amount and an optional exposure, and it advances the springs and timers. Paint then reads that
 * state to build a new PixelPaint and report its width. The last non-None alert stays in
 * _shownAlert, so a retracting card keeps its picture and label.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI.Pixel
{
    public sealed class AlertEmblem
    {
        /// <summary>
        /// Step and Paint compare these with &gt;= and &lt;=, so the order matters. Noticed through
        /// Pursued blink, and Pursued and above count as alarmed and get the stronger pop.
        /// </summary>
        public enum Alert
        {
            None,
            Hidden,
            Noticed,
            Searching,
            Warned,
            Pursued,
            Threatened,
            Arrest,
            Fighting,
        }

        /// <summary>
        /// Indexed by (int)Alert, so entries must stay in enum order. The Arrest entry is never
        /// read, because Word swaps in the yield prompt.
        /// </summary>
        private static readonly string[] Words = { "", "Hidden", "Noticed", "Searching", "Warned", "Pursued", "Last warning", "Arrest", "Fighting" };

        /// <summary>
        /// Dark outline colour shared by the backing border, eye lines, lashes, candle and swords.
        /// </summary>
        private static readonly Color32 Edge = new Color32(0x1B, 0x12, 0x11, 0xFF);

        // The yield prompt names wherever the verb is bound, so it is rebuilt whenever the key,
        // the pad button or the pad in use changes.
        private static string _yieldWord;
        /// <summary>
        /// Snapshot of the binding and pad values the cached prompt was built from.
        /// </summary>
        private static bool _yieldOnPad;
        private static UnityEngine.KeyCode _yieldKey;
        private static Core.PadBind _yieldButton;
        private static MenuInput.PadKind _yieldPadKind;

        /// <summary>
        /// _drop lowers the backing and _pop kicks the eye upward when the alert changes. _open is
        /// the lid openness, _look the pupil's sideways glance, and _candle how far the candle
        /// column has widened in.
        /// </summary>
        private HudArt.Spring _drop;
        private HudArt.Spring _pop;
        private HudArt.Spring _open;
        private HudArt.Spring _look;
        private HudArt.Spring _candle;
        private Alert _alert;
        private Alert _shownAlert;
        private float _time;
        private float _amount;
        private float _exposure;
        /// <summary>
        /// _blink is the time spent in the current blink, or -1 when no blink is running.
        /// _nextBlink is the value of _time at which the next blink may start.
        /// </summary>
        private float _blink = -1f;
        private float _nextBlink = 3f;

        /// <summary>
        /// The pad binding is compared field by field (Button, Shift, Alt). On the first call
        /// _yieldWord is null, so the prompt is always built once.
        /// </summary>
        private static string YieldWord()
        {
            var pad = MenuInput.Pad;
            var key = Core.Controls.Key(Core.Control.Yield);
            var button = Core.Controls.PadKey(Core.Control.Yield);
            var kind = MenuInput.Kind;
            if (_yieldWord == null || pad != _yieldOnPad || key != _yieldKey
                || kind != _yieldPadKind || button.Button != _yieldButton.Button
                || button.Shift != _yieldButton.Shift || button.Alt != _yieldButton.Alt)
            {
                _yieldOnPad = pad;
                _yieldKey = key;
                _yieldButton = button;
                _yieldPadKind = kind;
                _yieldWord = "Yield: " + Core.Controls.Shown(Core.Control.Yield);
            }
            return _yieldWord;
        }

        private static string Word(Alert alert) => alert == Alert.Arrest ? YieldWord() : Words[(int)alert];

        /// How many lines the emblem's backing has drawn down across.
        public int Taken => Mathf.RoundToInt(Mathf.Clamp01(_drop.Value) * 44f);

        /// <summary>
        /// Callers can stop drawing once the backing has retracted to almost nothing.
        /// </summary>
        public bool Showing => _drop.Value > 0.01f;

        /// <summary>
        /// A negative exposure (the default) means no candle. The candle spring then heads to 0,
        /// and _exposure keeps its last value for the shrinking flame.
        /// </summary>
        public void Step(float dt, Alert alert, float amount, float exposure = -1f)
        {
            _time += dt;
            _candle.Step(exposure >= 0f ? 1f : 0f, dt, 3f, 0.8f);
            // Exposure is eased at 1.5 per second and amount at 2 per second, so abrupt inputs
            // don't jump the picture.
            if (exposure >= 0f) _exposure = Mathf.MoveTowards(_exposure, exposure, dt * 1.5f);
            _amount = Mathf.MoveTowards(_amount, amount, dt * 2f);
            if (alert != _alert)
            {
                _alert = alert;
                // Only a change into a non-None alert kicks _pop: 40 from Pursued upward, 20 below
                // that. The kick decays back to 0 through the _pop.Step call at the end.
                if (alert != Alert.None) _pop.Speed += alert >= Alert.Pursued ? 40f : 20f;
            }
            // When the alert falls to None, the previous one stays shown while the card retracts.
            if (_alert != Alert.None) _shownAlert = _alert;

            // Target lid openness. For example, Noticed with amount 0.5 gives 0.3 + 0.35 = 0.65,
            // and Pursued stares wider than fully open.
            var open = _shownAlert switch
            {
                Alert.Hidden => 0f,
                Alert.Noticed => 0.3f + _amount * 0.7f,
                Alert.Pursued => 1.25f,
                _ => 1f,
            };
            // Blinks happen only for Noticed, Searching, Warned and Pursued, by enum order. The
            // next blink is 2.5 s later plus a hashed share of a further 2.5 s.
            if (_shownAlert >= Alert.Noticed && _shownAlert <= Alert.Pursued && _time > _nextBlink)
            {
                _blink = 0f;
                _nextBlink = _time + 2.5f + PixelPaint.Hash(Mathf.FloorToInt(_time * 10f), 7, 3) * 2.5f;
            }
            if (_blink >= 0f)
            {
                _blink += dt;
                // The factor |blink - 0.08| / 0.08 is 1 at the start, 0 at 0.08 s and 1 again at
                // 0.16 s, when the blink ends. At 0.04 s the lid is half as open.
                open *= Mathf.Abs(_blink - 0.08f) / 0.08f;
                if (_blink > 0.16f) _blink = -1f;
            }
            _open.Step(open, dt, 5f, 0.7f);
            // While searching, the target flips between -1 and +1 with the sign of sin(1.6t), a
            // period of about 3.9 s. The spring smooths each flip into a glance.
            _look.Step(_shownAlert == Alert.Searching ? Mathf.Sign(Mathf.Sin(_time * 1.6f)) : 0f, dt, 3.5f, 0.75f);
            var on = _alert != Alert.None;
            // Driven by _alert rather than _shownAlert, so a None alert retracts the card while
            // its picture stays.
            _drop.Step(on ? 1f : 0f, dt, on ? 2.6f : 2f, on ? 0.6f : 1f);
            _pop.Step(0f, dt, 5f, 0.35f);
        }

        public PixelPaint Paint(out int width)
        {
            var word = Word(_shownAlert);
            var wordWidth = PixelText.Width(word, PixelArt.Caps);
            // The candle adds 0 to 16 pixels of width on the left. The eye and text are centred in
            // the rest, so they slide right as the candle grows in.
            var candle = Mathf.RoundToInt(Mathf.Clamp01(_candle.Value) * 16f);
            // For example, a 40-pixel word gives max(48, 58) = 58, plus a full candle 16, so w =
            // 74 and the bitmap is 78 wide.
            var w = Mathf.Max(48, wordWidth + 18) + candle;
            const int h = 42;
            width = w + 4;
            var p = new PixelPaint(w + 4, h + 4);
            // At drop 0, top is -46 and the whole backing sits above the bitmap. At 0.5 it is -23,
            // so only the lower half shows.
            var top = Mathf.RoundToInt((Mathf.Clamp01(_drop.Value) - 1f) * (h + 4));
            HudArt.Cast(p, 1, top + 2, w, h);
            // The backing hangs down with a shallow point at the middle.
            for (var x = 0; x < w; x++)
            {
                // Rows run down to 36 at the sides, and the middle gains up to 5 rows, losing one
                // every two columns. With w = 58, x = 29 reaches row 41 and x = 20 reaches row 37.
                var bottom = h - 6 + Mathf.Max(0, 5 - Mathf.Abs(x - w / 2) / 2);
                for (var y = 0; y <= bottom; y++)
                {
                    var border = x == 0 || x == w - 1 || y == bottom;
                    p.Set(x, top + y, border ? Edge : y == bottom - 1 ? PixelUI.PaperShade : PixelUI.Paper);
                }
            }
            var alarmed = _shownAlert >= Alert.Pursued;
            // Alarmed states use the first QuestTab shade, Hidden uses ink, and every other state
            // uses the fourth shade.
            var light = alarmed ? QuestTab.Light[0] : _shownAlert == Alert.Hidden ? PixelUI.InkFaint : QuestTab.Light[3];
            var mid = alarmed ? QuestTab.Mid[0] : _shownAlert == Alert.Hidden ? PixelUI.Ink : QuestTab.Mid[3];
            var cx = (w + candle) / 2;
            // A positive _pop lifts the eye by 0.08 pixels per unit, so a kick makes it jump up
            // and settle.
            var cy = top + 12 + Mathf.RoundToInt(-_pop.Value * 0.08f);
            // The candle is drawn only once its column is wider than 6 pixels, so a thin sliver
            // never shows a clipped candle.
            if (candle > 6) Candle(p, 10, top + 27, _exposure, _time);
            if (_shownAlert == Alert.Fighting) Swords(p, cx, cy, light, mid);
            else Eye(p, cx, cy, Mathf.Max(0f, _open.Value), _look.Value, light, mid, alarmed);
            PixelText.Draw(p, word, PixelArt.Caps, candle, top + 24, alarmed ? QuestTab.Dark[0] : PixelUI.InkDark, w - candle, PixelText.Align.Middle);
            return p;
        }

        /// <summary>
        /// Draws a shut lid when open is below 0.12 and an open eye otherwise. Open may exceed 1,
        /// which raises the upper lid but not the lower one.
        /// </summary>
        public static void Eye(PixelPaint p, int cx, int cy, float open, float look, Color32 light, Color32 mid, bool startled)
        {
            if (open < 0.12f)
            {
                // Shut: a curved lid with lashes hanging below it.
                for (var x = -12; x <= 12; x++)
                {
                    var t = x / 12f;
                    // The lid sags about 2.5 pixels below cy at the middle and meets cy at both
                    // ends.
                    var y = cy + Mathf.RoundToInt((1f - t * t) * 2.5f);
                    p.Set(cx + x, y, Edge);
                    if (Mathf.Abs(x) < 11) p.Set(cx + x, y - 1, Mathf.Abs(x) < 6 ? PixelUI.Ink : Edge);
                }
                // Four lashes hang two pixels below the lid, each shifted one pixel outward from
                // the centre.
                foreach (var x in new[] { -8, -3, 3, 8 })
                {
                    var t = x / 12f;
                    var y = cy + Mathf.RoundToInt((1f - t * t) * 2.5f);
                    var side = x > 0 ? 1 : -1;
                    p.Set(cx + x + side, y + 1, Edge);
                    p.Set(cx + x + side, y + 2, Edge);
                }
                return;
            }

            // look in -1..1 moves the pupil up to 4 pixels sideways.
            var pupilX = cx + look * 4f;
            var pupilY = cy + 0.5f;
            const float iris = 4.6f;
            var pupil = startled ? 1.4f : 2f;
            for (var y = -9; y <= 9; y++) for (var x = -13; x <= 13; x++)
            {
                var t = x / 12f;
                if (Mathf.Abs(t) > 1.05f) continue;
                // The bulge is 1 at the centre and 0 at |t| = 1. The upper lid rises by 6 * open
                // of it. The lower lid drops by 0.72 of that, with open capped at 1, plus a fixed
                // 0.6.
                var bulge = Mathf.Pow(Mathf.Max(0f, 1f - t * t), 0.75f);
                var upper = -bulge * 6f * open;
                var lower = bulge * 6f * 0.72f * Mathf.Min(open, 1f) + bulge * 0.6f;
                var fy = y + 0.5f;
                var ax = cx + x;
                var ay = cy + y;
                // A two-pixel band above the upper curve is the lid line. One pixel below the
                // lower curve is the lower rim, inked in the middle and edged at the ends. Between
                // the two curves is the eyeball.
                if (fy >= upper - 2f && fy < upper && Mathf.Abs(t) <= 1f) p.Set(ax, ay, Edge);
                else if (fy > lower && fy <= lower + 1f && Mathf.Abs(t) <= 1f) p.Set(ax, ay, Mathf.Abs(t) > 0.8f ? Edge : PixelUI.Ink);
                else if (fy >= upper && fy <= lower && Mathf.Abs(t) <= 1f)
                {
                    var dx = ax + 0.5f - pupilX;
                    var dy = ay + 0.5f - pupilY;
                    var d = Mathf.Sqrt(dx * dx + dy * dy);
                    Color32 colour;
                    // Rings by distance from the pupil centre: pupil (1.4 when startled, 2
                    // otherwise), a two-tone inner iris to 3.4 with its upper half darker, an iris
                    // rim to 4.6, then white, shaded just under the lid.
                    if (d < pupil) colour = Edge;
                    else if (d < iris - 1.2f) colour = dy < 0f ? mid : light;
                    else if (d < iris) colour = mid;
                    else colour = fy < upper + 1.6f ? PixelUI.PaperShade : PixelUI.PaperLight;
                    p.Set(ax, ay, colour);
                }
            }

            // The glint sits up and left of the pupil and is drawn only when it passes the test
            // against the lid curve at its column.
            var glintX = Mathf.RoundToInt(pupilX - 2f);
            var glintY = Mathf.RoundToInt(pupilY - 2.5f);
            var lid = -Mathf.Pow(Mathf.Max(0f, 1f - (glintX - cx) / 12f * ((glintX - cx) / 12f)), 0.75f) * 6f * open;
            if (glintY + 0.5f > lid)
            {
                p.Set(glintX, glintY, PixelUI.PaperLight);
                p.Set(glintX + 1, glintY, PixelUI.PaperLight);
            }

            foreach (var x in new[] { -8, -3, 3, 8 })
            {
                var t = x / 12f;
                // The upper lashes ride the current lid height, two pixels above it.
                var y = cy + Mathf.FloorToInt(-Mathf.Pow(1f - t * t, 0.75f) * 6f * open) - 2;
                var side = x > 0 ? 1 : -1;
                p.Set(cx + x, y, Edge);
                p.Set(cx + x + side, y - 1, Edge);
            }

            // Startled adds three short brow marks above the lid. The outer two sit one pixel
            // lower and tilt outward.
            if (startled)
            {
                for (var i = -1; i <= 1; i++)
                {
                    var bx = cx + i * 7;
                    var by = cy - Mathf.RoundToInt(6f * open) - 6 + Mathf.Abs(i);
                    p.Set(bx, by, light);
                    p.Set(bx + i, by - 1, light);
                }
            }
        }

        /// <summary>
        /// The candle base sits at y, the wax column rises 6 pixels and the wick is at y - 8. The
        /// flame is built in its own 11x18 bitmap and outlined onto p, so the edge follows the
        /// flame's shape.
        /// </summary>
        public static void Candle(PixelPaint p, int x, int y, float shown, float time)
        {
            for (var i = -3; i <= 3; i++)
                p.Set(x + i, y, Mathf.Abs(i) == 3 ? Edge : i < 0 ? PixelUI.BrassPale : PixelUI.Brass);
            p.HLine(x - 3, y + 1, 7, Edge);
            for (var i = 1; i <= 6; i++)
            {
                p.Set(x - 2, y - i, Edge);
                p.Set(x + 2, y - i, Edge);
                p.Set(x - 1, y - i, PixelUI.PaperLight);
                p.Set(x, y - i, i == 6 ? PixelUI.PaperLight : PixelUI.Paper);
                p.Set(x + 1, y - i, PixelUI.PaperShade);
            }
            p.Set(x - 1, y - 4, PixelUI.PaperLight);
            p.Set(x - 2, y - 3, PixelUI.PaperLight);
            p.HLine(x - 1, y - 7, 3, Edge);
            var wick = y - 8;
            p.Set(x, wick, Edge);

            // Flicker and lean change 11 times a second. Both are scaled by shown, so a low flame
            // stays steady.
            var frame = Mathf.FloorToInt(time * 11f);
            var flicker = (PixelPaint.Hash(frame, 3, 9) - 0.5f) * 1.6f;
            // The height runs from 1.5 pixels at shown 0 to 14.5 at shown 1, plus the flicker.
            var height = 1.5f + Mathf.Clamp01(shown) * 13f + flicker * Mathf.Clamp01(shown);
            var breadth = 1f + Mathf.Clamp01(shown) * 2.6f;
            var lean = Mathf.RoundToInt((PixelPaint.Hash(frame, 5, 9) - 0.5f) * 1.6f * shown);
            var flame = new PixelPaint(11, 18);
            const int baseX = 5, baseY = 16;
            for (var i = 0; i < Mathf.CeilToInt(height) + 1; i++)
            {
                var t = i / Mathf.Max(1f, height);
                // The half-width follows sin from 0.35π to π, so it is widest low and reaches zero
                // at the tip. It is also narrowed by up to 40% toward the top.
                var half = breadth * Mathf.Sin(Mathf.PI * Mathf.Clamp01(0.35f + t * 0.65f)) * (1f - t * 0.4f);
                var row = baseY - i;
                var shift = Mathf.RoundToInt(lean * t);
                for (var j = -4; j <= 4; j++)
                {
                    var s = Mathf.Abs(j) / Mathf.Max(0.5f, half);
                    if (s > 1f || t > 1f) continue;
                    // Below shown 0.2 the whole flame uses red palette entries. Otherwise it has a
                    // pale core low down, a light tip and gilt sides.
                    var colour = shown < 0.2f ? (i == 0 ? QuestTab.Light[0] : QuestTab.Mid[0])
                        : s < 0.4f && t < 0.55f ? PixelUI.BrassPale
                        : t > 0.78f ? QuestTab.Light[0]
                        : s < 0.75f ? PopupArt.GiltLight : PopupArt.Gilt;
                    flame.Set(baseX + j + shift, row, colour);
                }
            }
            // The flame bitmap's base point (baseX, baseY) lands just above the wick.
            HudArt.Outlined(p, flame, x - baseX, wick - 1 - baseY, Edge);

            // A few sparks circle a bright flame.
            if (shown > 0.6f)
            {
                for (var i = 0; i < 4; i++)
                {
                    var a = i * 1.57f + time * 0.8f;
                    var sx = x + Mathf.RoundToInt(Mathf.Cos(a) * 6f);
                    var sy = wick - 6 + Mathf.RoundToInt(Mathf.Sin(a) * 5f);
                    // Sparks appear only where the bitmap is already painted, and only at
                    // positions where (sx + sy + frame) is a multiple of 3, so they twinkle.
                    if (p.Get(sx, sy).a > 0 && (sx + sy + frame) % 3 == 0) p.Set(sx, sy, PixelUI.PaperLight);
                }
            }
        }

        /// <summary>
        /// Two diagonals of 17 pixels cross at (cx, cy). side = 1 runs top-right to bottom-left and
        /// side = -1 runs top-left to bottom-right.
        /// </summary>
        private static void Swords(PixelPaint p, int cx, int cy, Color32 light, Color32 mid)
        {
            // The outline of both blades goes down first, then their fills over it.
            for (var pass = 0; pass < 2; pass++)
            {
                for (var side = -1; side <= 1; side += 2)
                {
                    for (var i = -8; i <= 8; i++)
                    {
                        var x = cx - i * side;
                        var y = cy + i;
                        if (pass == 0)
                        {
                            for (var dy = -1; dy <= 1; dy++) for (var dx = -1; dx <= 1; dx++)
                                p.Set(x + dx, y + dy, Edge);
                        }
                        else
                        {
                            // Rows i < 3 are pale with shaded ends at i < -6 and a shaded pixel
                            // beside them. Rows 3 to 6 use mid and rows 7 to 8 use light.
                            p.Set(x, y, i < 3 ? (i < -6 ? PixelUI.PaperShade : PixelUI.PaperLight) : i < 7 ? mid : light);
                            if (i < 3 && i > -7) p.Set(x - side, y, PixelUI.PaperShade);
                        }
                    }
                    if (pass == 1)
                    {
                        // A short crosspiece at i = 3 runs perpendicular to each blade, lighter at
                        // its centre.
                        var guardX = cx - 3 * side;
                        var guardY = cy + 3;
                        for (var k = -2; k <= 2; k++)
                            p.Set(guardX + k, guardY + k * side, k == 0 ? light : mid);
                    }
                }
            }
        }
    }
}
