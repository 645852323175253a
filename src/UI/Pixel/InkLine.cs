using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// A line of speech as the pen writes it: wrapped to a width, each letter inked in turn at
    /// its own moment and fading in over a short while, with the script's tags for colour
    /// ({red}, {gold}, {faint}), speed ({speed:0.5}), pauses ({pause:12}) and moving ink
    /// ({wave}, {shake}). Times are in seconds from the start of the line.
    /// </summary>
    public sealed class InkLine
    {
        /// <summary>A tag over Start..End of the text (End -1 for a point, like a pause).</summary>
        public struct Tag
        {
            public string Name;
            public string Value;
            public int Start;
            public int End;
        }

        /// <summary>Seconds a letter takes to ink at speed 1, and to fade fully in.</summary>
        const float Pace = 0.028f, Fade = 0.12f;
        /// <summary>Room kept above the first line for accents and waving ink.</summary>
        const int Headroom = 3;

        public readonly string Text;
        public readonly PixelFace Face;
        readonly List<Tag> _tags;
        readonly float[] _at;
        readonly Vector2Int[] _spot;
        readonly Color32?[] _ink;
        readonly byte[] _motion;
        readonly List<int> _lineStarts = new List<int>();

        /// <summary>Widest line, in pixels.</summary>
        public int Width { get; private set; }
        /// <summary>From the top of the first line to the foot of the last.</summary>
        public int Height { get; private set; }
        /// <summary>How far ink may rise above the top the line is drawn at.</summary>
        public int Above => Headroom;
        /// <summary>From the top to the first line's baseline.</summary>
        public int Baseline => Face.Ascender;
        /// <summary>Seconds until the last letter has finished fading in.</summary>
        public float Length { get; private set; }
        /// <summary>True when some of the ink moves on its own, so every frame differs.</summary>
        public bool Moving { get; private set; }

        public InkLine(string text, List<Tag> tags, PixelFace face, int wrap)
        {
            Text = text ?? "";
            Face = face ?? PixelArt.Body;
            _tags = tags ?? new List<Tag>();
            int n = Text.Length;
            _at = new float[n];
            _spot = new Vector2Int[n];
            _ink = new Color32?[n];
            _motion = new byte[n];
            Layout(wrap);
            Time();
        }

        void Layout(int wrap)
        {
            int x = 0, line = 0, widest = 0;
            _lineStarts.Add(0);
            int i = 0;
            while (i < Text.Length)
            {
                char c = Text[i];
                if (c == '\n')
                {
                    widest = Mathf.Max(widest, x - Face.Stroke);
                    _spot[i] = new Vector2Int(x, line);
                    x = 0; line++; i++;
                    _lineStarts.Add(i);
                    continue;
                }
                // A word that would run past the wrap starts a new line, unless it starts one already.
                if (c != ' ' && (i == 0 || Text[i - 1] == ' ') && wrap > 0 && x > 0)
                {
                    int end = i, w = 0;
                    while (end < Text.Length && Text[end] != ' ' && Text[end] != '\n') w += Face.Glyph(Text[end++]).Advance;
                    if (x + w - Face.Stroke > wrap)
                    {
                        widest = Mathf.Max(widest, x - Face.Glyph(' ').Advance - Face.Stroke);
                        x = 0; line++;
                        _lineStarts.Add(i);
                    }
                }
                _spot[i] = new Vector2Int(x, line);
                x += Face.Glyph(c).Advance;
                i++;
            }
            widest = Mathf.Max(widest, x - Face.Stroke);
            Width = Mathf.Max(0, widest);
            Height = Face.Ascender + line * Face.Line + Face.Under;
        }

        void Time()
        {
            float t = 0f;
            for (int i = 0; i < Text.Length; i++)
            {
                float speed = 1f;
                foreach (Tag tag in _tags)
                {
                    bool over = tag.End < 0 ? tag.Start == i : i >= tag.Start && i < tag.End;
                    if (!over) continue;
                    switch (tag.Name)
                    {
                        case "pause":
                            if (tag.Start == i) t += (int.TryParse(tag.Value, out int ticks) ? ticks : 10) * 0.05f;
                            break;
                        case "speed":
                            if (float.TryParse(tag.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s) && s > 0.01f) speed = s;
                            break;
                        case "red": _ink[i] = PopupArt.Rubric; break;
                        case "gold": _ink[i] = PopupArt.GiltDark; break;
                        case "faint": _ink[i] = PixelUI.InkFaint; break;
                        case "wave": _motion[i] = 1; Moving = true; break;
                        case "shake": _motion[i] = 2; Moving = true; break;
                    }
                }
                _at[i] = t;
                char c = Text[i];
                float step = Pace;
                // The pen rests a little after a stop or a comma.
                if (c == '.' || c == '!' || c == '?') step += 0.22f;
                else if (c == ',' || c == ';' || c == ':' || c == '-') step += 0.1f;
                t += step / speed;
            }
            Length = Text.Length == 0 ? 0f : _at[Text.Length - 1] + Fade;
        }

        public bool Done(float written) => written >= Length;
        public bool Inking(float written) => written < Length;

        /// <summary>How many letters have begun to ink by written, and how many have finished fading in.</summary>
        public void Reached(float written, out int lit, out int sealed_)
        {
            lit = sealed_ = 0;
            for (int i = 0; i < _at.Length; i++)
            {
                if (_at[i] <= written) lit++;
                if (_at[i] + Fade <= written) sealed_++;
            }
        }

        /// <summary>The line as written by written seconds, its top-left at x, y; time drives the moving ink.</summary>
        public void Draw(PixelPaint p, int x, int y, float written, float time, Color32 colour)
        {
            Color32[] atlas = PixelUI.GlyphPixels(out int aw);
            for (int i = 0; i < Text.Length; i++)
            {
                char c = Text[i];
                if (c == ' ' || c == '\n' || _at[i] > written) continue;
                PixelGlyph g = Face.Glyph(c);
                if (g.W <= 0) continue;
                Color32 ink = _ink[i] ?? colour;
                ink.a = (byte)(ink.a * Mathf.Clamp01((written - _at[i]) / Fade));
                int dx = 0, dy = 0;
                if (_motion[i] == 1) dy = Mathf.RoundToInt(Mathf.Sin(time * 6f + i * 0.6f) * 1.4f);
                else if (_motion[i] == 2)
                {
                    int beat = Mathf.FloorToInt(time * 20f);
                    dx = Mathf.RoundToInt(PixelPaint.Hash(i, beat, 5) * 2f - 1f);
                    dy = Mathf.RoundToInt(PixelPaint.Hash(i, beat, 6) * 2f - 1f);
                }
                int baseline = y + Baseline + _spot[i].y * Face.Line;
                p.Mask(atlas, aw, g.X, g.Y, g.W, g.H, x + _spot[i].x + g.Left + dx, baseline - g.Top + dy, ink);
            }
        }

        /// <summary>
        /// The text cut into pages of at most lines lines each at width, the tags carried onto
        /// the page they fall on.
        /// </summary>
        public static List<InkLine> Pages(string text, List<Tag> tags, PixelFace face, int width, int lines)
        {
            var whole = new InkLine(text, tags, face, width);
            var pages = new List<InkLine>();
            lines = Mathf.Max(1, lines);
            List<int> starts = whole._lineStarts;
            for (int first = 0; first < starts.Count; first += lines)
            {
                int from = starts[first];
                int to = first + lines < starts.Count ? starts[first + lines] : whole.Text.Length;
                string part = whole.Text.Substring(from, to - from).TrimEnd(' ', '\n');
                var moved = new List<Tag>();
                foreach (Tag tag in whole._tags)
                {
                    int end = tag.End < 0 ? tag.Start + 1 : tag.End;
                    if (end <= from || tag.Start >= to) continue;
                    moved.Add(new Tag
                    {
                        Name = tag.Name, Value = tag.Value,
                        Start = Mathf.Max(0, tag.Start - from),
                        End = tag.End < 0 ? -1 : Mathf.Min(part.Length, tag.End - from)
                    });
                }
                pages.Add(new InkLine(part, moved, face, width));
            }
            if (pages.Count == 0) pages.Add(whole);
            return pages;
        }

        /// <summary>Folds two numbers into a 64-bit FNV-1a key, so a picture's whole look is one number to compare.</summary>
        public static void Fold(ref ulong key, int a, int b)
        {
            const ulong Prime = 1099511628211ul;
            key = (key ^ (uint)a) * Prime;
            key = (key ^ (uint)b) * Prime;
        }
    }
}
