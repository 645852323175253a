/*
 * An on-screen keyboard that edits a caller-owned StringBuilder from a gamepad or the mouse. Open
 * hands over the buffer and its length limit. Build lays out the letter rows for the current page
 * and language, plus one fixed row of Shift, Page, Space, Delete and Done keys. Read turns this
 * frame's pad buttons, stick steps and clicks into key presses. Draw paints the keys and records
 * each key's screen rectangle for Read to hit-test.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UI.Pixel
{
    public class PadKeyboard
    {
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Layout grid in pixels: 10 columns of 24-pixel cells and keys 18 pixels tall; the 2-pixel
        /// gap is taken off each key's width and added between rows.
        /// </summary>
        private const int Cols = 10, Cell = 24, KeyH = 18, Gap = 2;
        private static readonly Color32 Edge = new(0x1B, 0x12, 0x11, 0xFF);

        private enum Act { Letter, Shift, Page, Space, Back, Done }

        private int _hover = -1;
        private StringBuilder _into;
        private int _max;
        private bool _shift, _accents;
        private int _row, _col;
        private string _layout;

        private readonly List<Key[]> _rows = new();
        private readonly List<UnityEngine.RectInt> _rects = new();
        private readonly List<Vector2Int> _rectKeys = new();

        private struct Key
        {
            public char C;
            public Act Act;
            /// <summary>
            /// At is the key's first column on the 10-column grid and Span its width in columns: 1
            /// for letters, 2 for the action keys.
            /// </summary>
            public int At, Span;
        }

        public void Open(StringBuilder into, int max, bool capital)
        {
            _into = into;
            _max = max;
            // Shift starts on only for a capitalised field that is still empty, so the first
            // letter comes out upper-case.
            _shift = capital && into.Length == 0;
            _accents = false;
            _row = 1;
            _col = 0;
            IsOpen = true;
            Build();
        }

        public void Close()
        {
            IsOpen = false;
            _into = null;
        }

        private void Build()
        {
            // Read and Draw call Build every time, which picks up a language change while open; an
            // unchanged page and language return at once.
            string key = (_accents ? "a" : "l") + Core.Loc.Language;
            if (key == _layout)
                return;
            _layout = key;
            _rows.Clear();
            string[] letters = _accents
                ? new[] { "áäčďéíĺľňó", "ôŕšťúýž-()", "!?:;\"/+&@%" }
                : Core.Loc.IsEnglish
                    ? new[] { "1234567890", "qwertyuiop", "asdfghjkl'", "zxcvbnm,.?" }
                    : new[] { "1234567890", "qwertzuiop", "asdfghjkl'", "yxcvbnm,.?" };
            foreach (string line in letters)
            {
                List<Key> row = new();
                // Characters the body font cannot draw are dropped unless above ASCII, so a row
                // can come out shorter than ten.
                foreach (char ch in line)
                    if (ch > 127 || PixelArt.Body.Has(ch))
                        row.Add(new Key { C = ch, Act = Act.Letter, Span = 1 });
                // Short rows are centred; integer division rounds left, so a 9-key row starts at
                // column 0 and an 8-key row at column 1.
                int at = (Cols - row.Count) / 2;
                for (int i = 0; i < row.Count; i++)
                {
                    Key k = row[i];
                    k.At = at + i;
                    row[i] = k;
                }
                _rows.Add(row.ToArray());
            }
            _rows.Add(new[]
            {
                new Key { Act = Act.Shift, At = 0, Span = 2 },
                new Key { Act = Act.Page,  At = 2, Span = 2 },
                new Key { Act = Act.Space, At = 4, Span = 2 },
                new Key { Act = Act.Back,  At = 6, Span = 2 },
                new Key { Act = Act.Done,  At = 8, Span = 2 },
            });
            // The letter page has 5 rows and the accent page 4, so after a page switch the
            // selection is pulled back inside the new layout.
            _row = Mathf.Clamp(_row, 0, _rows.Count - 1);
            _col = Mathf.Clamp(_col, 0, _rows[_row].Length - 1);
        }

        private string Label(Key k) => k.Act switch
        {
            Act.Letter => Shown(k.C).ToString(),
            Act.Shift => "Shift",
            Act.Page => _accents ? "abc" : "áč?",
            Act.Space => "Space",
            Act.Back => "Delete",
            _ => "Done",
        };

        private char Shown(char c) => _shift ? char.ToUpperInvariant(c) : c;

        private void Press(Key k)
        {
            switch (k.Act)
            {
                case Act.Letter:
                    Type(Shown(k.C));
                    // Shift is one-shot: any typed letter turns it off, but Space leaves it on.
                    _shift = false;
                    break;
                case Act.Shift:
                    _shift = !_shift;
                    break;
                case Act.Page:
                    _accents = !_accents;
                    Build();
                    break;
                case Act.Space:
                    Type(' ');
                    break;
                case Act.Back:
                    // Delete on an empty buffer does nothing; Type likewise drops characters once
                    // _max is reached.
                    if (_into.Length > 0)
                        _into.Length--;
                    break;
                case Act.Done:
                    Close();
                    break;
            }
        }

        private void Type(char c)
        {
            if (_into.Length < _max)
                _into.Append(c);
        }

        public void Read(Vector2Int mouse, bool click)
        {
            if (!IsOpen)
                return;
            Build();

            Gamepad pad = Core.Pad.Current;
            if (pad != null)
            {
                // East or Start closes without pressing any key and skips the rest of this call.
                if (pad.buttonEast.wasPressedThisFrame || pad.startButton.wasPressedThisFrame)
                {
                    Close();
                    return;
                }
                // At most one of these buttons acts per frame, in this order; all but South press
                // an action directly and leave the selection where it is.
                if (pad.buttonSouth.wasPressedThisFrame)
                    Press(_rows[_row][_col]);
                else if (pad.buttonWest.wasPressedThisFrame)
                    Press(new Key { Act = Act.Back });
                else if (pad.buttonNorth.wasPressedThisFrame)
                    Press(new Key { Act = Act.Space });
                else if (pad.leftShoulder.wasPressedThisFrame)
                    Press(new Key { Act = Act.Shift });
                else if (pad.rightShoulder.wasPressedThisFrame)
                    Press(new Key { Act = Act.Page });
                if (!IsOpen)
                    return;
            }
            Walk(MenuInput.Step);

            _hover = -1;
            // Hit testing uses the rectangles from the last Draw; a click also moves the selection
            // onto the clicked key before pressing it.
            for (int i = 0; i < _rects.Count; i++)
                if (_rects[i].Contains(mouse))
                    _hover = i;
            if (_hover >= 0)
            {
                Cursors.Want(CursorArt.Kind.Hand);
                if (click)
                {
                    Vector2Int at = _rectKeys[_hover];
                    _row = at.x;
                    _col = at.y;
                    Press(_rows[at.x][at.y]);
                }
            }
        }

        private void Walk(Vector2Int step)
        {
            if (step.x != 0)
            {
                int n = _rows[_row].Length;
                // Columns wrap within the row; adding n before the second modulo keeps the result
                // non-negative, so column 0 stepping -1 in a 10-key row gives (-1 + 10) % 10 = 9.
                _col = ((_col + step.x) % n + n) % n;
                return;
            }
            if (step.y != 0)
            {
                Key now = _rows[_row][_col];
                // Rows wrap too, and the new column is the key whose centre is nearest, the first
                // on a tie: from Space (centre 5) into a full row, centres 4.5 and 5.5 tie, so
                // index 4 wins.
                float mid = now.At + now.Span * 0.5f;
                _row = ((_row + step.y) % _rows.Count + _rows.Count) % _rows.Count;
                Key[] other = _rows[_row];
                int find = 0;
                float close = float.MaxValue;
                for (int i = 0; i < other.Length; i++)
                {
                    float d = Mathf.Abs(other[i].At + other[i].Span * 0.5f - mid);
                    if (d < close)
                    {
                        close = d;
                        find = i;
                    }
                }
                _col = find;
            }
        }

        /// <summary>
        /// Before the first Build, 5 rows are assumed: 5 × 20 + 16 + 24 = 140 pixels, with 8-pixel
        /// margins and a cell of room under the keys where the pad hints go.
        /// </summary>
        public int Height => (_rows.Count == 0 ? 5 : _rows.Count) * (KeyH + Gap) + 16 + Cell;
        public int Width => Cols * Cell + 16;

        public void Draw(PixelPaint p, int x, int y)
        {
            if (!IsOpen)
                return;
            Build();
            bool ps = MenuInput.Kind == MenuInput.PadKind.PlayStation;

            RectInt panel = new(x, y, Width, Height);
            PauseArt.PaperAt(p, panel);
            _rects.Clear();
            _rectKeys.Clear();
            int yy = y + 8;
            for (int r = 0; r < _rows.Count; r++)
            {
                Key[] row = _rows[r];
                for (int i = 0; i < row.Length; i++)
                {
                    Key k = row[i];
                    // Keys sit on the column grid inside an 8-pixel margin; a letter key is 22
                    // pixels wide and an action key 46.
                    RectInt cell = new(x + 8 + k.At * Cell, yy, k.Span * Cell - Gap, KeyH);
                    // Gold marks the pad selection and shows only while MenuInput.Pad is set; lit
                    // marks Shift or the page key while its mode is on.
                    bool gold = r == _row && i == _col && MenuInput.Pad;
                    bool lit = k.Act == Act.Shift && _shift || k.Act == Act.Page && _accents;
                    // The key's rectangle is added only after drawing, so _rects.Count is its
                    // index and matches the hover index from Read.
                    bool hot = _rects.Count == _hover;
                    p.Slab(cell.x, cell.y, cell.width, cell.height, gold ? PopupArt.Gilt : Edge);
                    p.Slab(cell.x + 1, cell.y + 1, cell.width - 2, cell.height - 2,
                        gold ? PopupArt.Gilt : lit ? MapInk.ParchmentShade : hot ? PixelUI.PaperLight : MapInk.Parchment);
                    string text = Label(k);
                    int w = PixelText.Width(text, PixelArt.Body);
                    PixelText.Draw(p, text, PixelArt.Body, cell.x + (cell.width - w) / 2, cell.y + 3,
                        gold ? PixelUI.PaperLight : MapInk.Ink, 0, PixelText.Align.Left);
                    _rects.Add(cell);
                    _rectKeys.Add(new Vector2Int(r, i));
                }
                yy += KeyH + Gap;
            }

            if (!MenuInput.Pad)
                return;
            int hx = x + Cols;
            int hy = yy + 6;
            hx = Hint(p, hx, hy, PauseArt.Glyph.West, "Delete", ps);
            hx = Hint(p, hx, hy, PauseArt.Glyph.North, "Space", ps);
            hx = Hint(p, hx, hy, PauseArt.Glyph.LeftBumper, "Shift", ps);
            hx = Hint(p, hx, hy, PauseArt.Glyph.RightBumper, _accents ? "abc" : "áč?", ps);
            Hint(p, hx, hy, PauseArt.Glyph.East, "Done", ps);
        }

        private static int Hint(PixelPaint p, int x, int y, PauseArt.Glyph g, string does, bool ps)
        {
            x += PauseArt.PadGlyph(p, x, y, g, ps: ps) + 3;
            PixelText.Draw(p, does, PixelArt.Body, x, y + 1, MapInk.InkLight, 0, PixelText.Align.Left);
            return x + PixelText.Width(does, PixelArt.Body) + 8;
        }
    }
}
