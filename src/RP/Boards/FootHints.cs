namespace RP.Boards
{
    using global::UI.Pixel;
    using Loc = global::Core.Loc;
    using System.Collections.Generic;
    using UnityEngine;

    // A puzzle's foot legend: a strip, then one chip per control, the key
    // drawn as a ButtonCap and what the key does beside it. Chips that do not
    // fit are dropped; one may sit on the left.
    public sealed class FootHints
    {
        // The pointer, for hover. -1,-1 is no pointer.
        public Vector2Int Mouse = new Vector2Int(-1, -1);

        /// <summary>
        /// At most eight right-hand chips. Add ignores any beyond that.
        /// </summary>
        private readonly Chip[] _right = new Chip[8];
        private int _count;
        private Chip _left;
        private bool _hasLeft;

        /// <summary>
        /// The room a ring takes beside its key. The ring spans seven pixels around a centre 3
        /// pixels in, and its shadow adds one more pixel.
        /// </summary>
        public const int Ring = 9;
        /// <summary>
        /// Sixteen pixels in the order they light up, each worth 1/16 of the fill.
        /// </summary>
        private static readonly Vector2Int[] RingPixels =
        {
            new Vector2Int(0, -3), new Vector2Int(1, -3), new Vector2Int(2, -2),
            new Vector2Int(3, -1), new Vector2Int(3, 0), new Vector2Int(3, 1),
            new Vector2Int(2, 2), new Vector2Int(1, 3), new Vector2Int(0, 3),
            new Vector2Int(-1, 3), new Vector2Int(-2, 2), new Vector2Int(-3, 1),
            new Vector2Int(-3, 0), new Vector2Int(-3, -1), new Vector2Int(-2, -2),
            new Vector2Int(-1, -3)
        };

        /// <summary>
        /// Rects and Shown flags stay as they are, but with no chips counted, At, Shows and Where
        /// find nothing until chips are added again.
        /// </summary>
        public void Clear()
        {
            _count = 0;
            _hasLeft = false;
        }

        // A chip that does not fit is shed on the next Draw. `hold` draws a
        // ring beside the key, filled as far as `fill`.
        public void Add(string key, string does, bool hold = false, float fill = 0f)
        {
            if (string.IsNullOrEmpty(key) || _count >= _right.Length)
            {
                return;
            }
            _right[_count++] = new Chip { Key = key, Does = does, Hold = hold, Fill = fill };
        }

        public void Left(string key, string does, bool hold = false, float fill = 0f)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            // Only one left chip exists; a second call replaces the first.
            _left = new Chip { Key = key, Does = does, Hold = hold, Fill = fill };
            _hasLeft = true;
        }

        private static int Width(Chip c)
        {
            return ButtonCap.Width(c.Key) + 4 + (c.Hold ? Ring : 0) + PixelText.Width(c.Does, PixelArt.Body);
        }

        public void Draw(PixelPaint p, int y, int width, Color32 strip, Color32 edge)
        {
            p.Fill(0, y, width, 20, strip);
            p.HLine(0, y, width, edge);
            p.HLine(0, y + 1, width, Color32.Lerp(edge, strip, 0.5f));
            int left = 4;
            if (_hasLeft)
            {
                // The left chip is drawn first, so the right-hand chips stop 5 pixels past its
                // right edge.
                _left.Rect = DrawChip(p, ref _left, 5, y + 2, true);
                _left.Shown = true;
                left = _left.Rect.xMax + 5;
            }
            int cursor = width - 5;
            for (int i = 0; i < _count; i++)
            {
                int chip = Width(_right[i]);
                // Chips go right to left in the order they were added. The first one that does not
                // fit is dropped, along with every chip after it. Shown is cleared so At and Where
                // ignore rects left from an earlier Draw.
                if (cursor - chip < left)
                {
                    for (int drop = i; drop < _count; drop++)
                    {
                        _right[drop].Shown = false;
                    }
                    break;
                }
                _right[i].Rect = DrawChip(p, ref _right[i], cursor - chip, y + 2, false);
                _right[i].Shown = true;
                // Seven pixels between chips.
                cursor -= chip + 7;
            }
        }

        // One chip: a hovered one gets a warm tint and an underline; the key
        // cap and then the verb read against it in the body's type.
        private RectInt DrawChip(PixelPaint p, ref Chip c, int x, int y, bool left)
        {
            int keyWidth = ButtonCap.Width(c.Key);
            int width = Width(c);
            // The hover box is 2 pixels wider than the chip on each side and 18 pixels tall. At
            // and Where read it back as Rect.
            RectInt box = new RectInt(x - 2, y - 1, width + 4, 18);
            bool hover = box.Contains(Mouse);
            if (hover)
            {
                p.Fill(box.x, box.y, box.width, box.height, new Color32(255, 236, 192, 28));
                p.HLine(box.x + 1, box.yMax, box.width - 2, new Color32(232, 184, 74, 200));
            }
            // The last argument is true only while a hold is part way, with fill between 0 and 1
            // exclusive.
            ButtonCap.Draw(p, x, y, keyWidth, c.Key, 1, c.Fill > 0f && c.Fill < 1f);
            int textX = x + keyWidth + 4;
            if (c.Hold)
            {
                DrawRing(p, textX + 3, y + 7, c.Fill);
                textX += Ring;
            }
            GameArt.Said(p, c.Does, PixelArt.Body, textX, y + 3, hover ? new Color32(255, 240, 200, 255) : PixelUI.PaperLight);
            return box;
        }

        // A hold's progress, drawn beside its key: lit pixels as it fills,
        // over a dim ring of the same shape (RingPixels) with a dark shadow.
        public static void DrawRing(PixelPaint p, int cx, int cy, float fill)
        {
            // Rounded to whole pixels: fill 0.5 lights 8, and fill 0.03 lights none (0.48 rounds
            // to 0).
            int on = Mathf.RoundToInt(Mathf.Clamp01(fill) * RingPixels.Length);
            for (int i = 0; i < RingPixels.Length; i++)
            {
                Vector2Int pixel = RingPixels[i];
                p.Set(cx + pixel.x + 1, cy + pixel.y + 1, PixelUI.Black);
                p.Set(cx + pixel.x, cy + pixel.y, i < on ? new Color32(240, 200, 88, 255) : new Color32(138, 122, 102, 255));
            }
            // The centre pixel lights only once the ring is full.
            if (fill >= 1f)
            {
                p.Set(cx, cy, new Color32(240, 200, 88, 255));
            }
        }

        // The verb under an on-screen pointer, for tooltips.
        public string At(Vector2Int mouse)
        {
            // A negative x means no pointer; see Mouse.
            if (mouse.x < 0)
            {
                return null;
            }
            // The left chip is checked before the right-hand ones.
            if (_hasLeft && _left.Shown && _left.Rect.Contains(mouse))
            {
                return _left.Does;
            }
            for (int i = 0; i < _count; i++)
            {
                if (_right[i].Shown && _right[i].Rect.Contains(mouse))
                {
                    return _right[i].Does;
                }
            }
            return null;
        }

        // Whether this legend shows the verb, looked up by what it does, and
        // the centre of its chip for a tooltip to open at.
        public bool Shows(string does)
        {
            if (_hasLeft && _left.Shown && _left.Does == does)
            {
                return true;
            }
            for (int i = 0; i < _count; i++)
            {
                if (_right[i].Shown && _right[i].Does == does)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The chip's centre for that verb. When the verb is not shown, this returns -1,-1, the
        /// same value as no pointer.
        /// </summary>
        public Vector2Int Where(string does)
        {
            if (_hasLeft && _left.Shown && _left.Does == does)
            {
                return Vector2Int.RoundToInt(_left.Rect.center);
            }
            for (int i = 0; i < _count; i++)
            {
                if (_right[i].Shown && _right[i].Does == does)
                {
                    return Vector2Int.RoundToInt(_right[i].Rect.center);
                }
            }
            return new Vector2Int(-1, -1);
        }

        // A caption with an item's key cap in place of "{0}". The runs are
        // measured and drawn back to back, with two pixels for the cap.
        public static int CaptionWidth(string format, string cap)
        {
            // Must stay in step with Caption below. The runs are not trimmed, and the cap takes
            // its width plus 2.
            if (string.IsNullOrEmpty(format))
            {
                return 0;
            }
            string[] runs = Runs(format);
            int width = string.IsNullOrEmpty(runs[0]) ? 0 : PixelText.Width(runs[0], PixelArt.Body);
            // A null second run means the text has no "{0}", so the cap is neither measured nor
            // drawn.
            if (runs[1] == null)
            {
                return width;
            }
            if (!string.IsNullOrEmpty(cap))
            {
                width += ButtonCap.Width(cap) + 2;
            }
            return width + (runs[1].Length > 0 ? PixelText.Width(runs[1], PixelArt.Body) : 0);
        }

        // The caption's words split around their item's word, cached so they
        // are not cut again every frame.
        private static readonly Dictionary<string, string[]> _split = new Dictionary<string, string[]>();

        private static string[] Runs(string format)
        {
            string words = Loc.T(format);
            // Keyed by the text after Loc.T, so two formats that give the same text share one
            // entry.
            if (!_split.TryGetValue(words, out string[] runs))
            {
                int gap = words.IndexOf("{0}", System.StringComparison.Ordinal);
                runs = gap < 0
                    ? new[] { words, null }
                    : new[] { words.Substring(0, gap), words.Substring(gap + 3) };
                // Bounded: once more than 256 splits are held, the whole cache is emptied, not
                // just the oldest entry.
                if (_split.Count > 256)
                {
                    _split.Clear();
                }
                _split[words] = runs;
            }
            return runs;
        }

        public static int Caption(PixelPaint p, string format, string cap, int x, int y, Color32 colour)
        {
            if (string.IsNullOrEmpty(format))
            {
                return x;
            }
            string[] runs = Runs(format);
            if (!string.IsNullOrEmpty(runs[0]))
            {
                GameArt.Said(p, runs[0], PixelArt.Body, x, y, colour);
                x += PixelText.Width(runs[0], PixelArt.Body);
            }
            if (runs[1] == null)
            {
                return x;
            }
            if (!string.IsNullOrEmpty(cap))
            {
                int width = ButtonCap.Width(cap);
                // The cap is drawn one pixel in and 4 pixels above the words, inside the width
                // plus 2 that CaptionWidth counts.
                ButtonCap.Draw(p, x + 1, y - 4, width, cap, 1);
                x += width + 2;
            }
            if (runs[1].Length > 0)
            {
                GameArt.Said(p, runs[1], PixelArt.Body, x, y, colour);
                x += PixelText.Width(runs[1], PixelArt.Body);
            }
            return x;
        }

        private struct Chip
        {
            public string Key;
            public string Does;
            public bool Hold;
            public bool Shown;
            public float Fill;
            public RectInt Rect;
        }
    }
}
