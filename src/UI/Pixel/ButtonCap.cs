/*
 * Builds and reads short key codes for input prompts, measures the caps they name, and draws those
 * caps in pixels. A pad or mouse code is five chars at most: Lead, a glyph or mouse-button char, a
 * side char, a family char and an optional mark char. Any other code is a plain name, optionally
 * prefixed by Marked and a mark char. Of, Mouse and With write codes; IsPad, MarkOf, Name, KindOf
 * and GlyphOf read them back. Width and the drawing helpers decode the same code, so a cap's
 * measured width matches what is drawn.
 */
using UnityEngine;

namespace UI.Pixel
{
    // A button cap: the prompt for a keyboard key, pad button or mouse button, drawn in pixels.
    // A key code names which cap to draw and may carry a mark.
    public static partial class ButtonCap
    {
        /// <summary>
        /// First char of every pad and mouse code; IsPad tests for it together with a length of 4
        /// or 5.
        /// </summary>
        private const char Lead = '\x01';
        /// <summary>
        /// Prefix placed before a named key's mark char, so the mark sits ahead of the name rather
        /// than after it.
        /// </summary>
        private const char Marked = '\x02';

        public enum Mark { None, Hold, Tap, Move, Press, AxisX, AxisY }
        public enum MouseButton { Left, Right, Middle, Wheel }

        /// <summary>
        /// Indexed by Mark. The None slot is never appended, because Of, Mouse and With return the
        /// bare code for Mark.None.
        /// </summary>
        private static readonly char[] MarkChars = { '\0', 'h', 't', 'm', 'p', 'x', 'y' };
        /// <summary>
        /// Indexed by MouseButton; MouseOf reverses this lookup.
        /// </summary>
        private static readonly char[] MouseChars = { 'l', 'r', 'c', 'w' };

        private static readonly Color32 Edge = new Color32(27, 18, 17, 255);
        private static readonly Color32 Body = new Color32(58, 52, 64, 255);
        private static readonly Color32 Track = new Color32(92, 69, 58, 255);
        private static readonly Color32 Plus = new Color32(145, 102, 91, 255);

        // The room a tap or press mark takes beside a cap.
        private const int Beside = 8;

        // The length of a pad key code that carries a mark.
        private const int Side = 5;

        /// <summary>
        /// Grid rows in the form Shape reads: '#' cells are lit and '.' cells are blank; this one
        /// is 5 wide and 6 tall.
        /// </summary>
        private static readonly string[] PressShape =
        {
            "..#..",
            "..#..",
            "#.#.#",
            ".###.",
            "..#..",
            "#####"
        };

        private static readonly string[] TapShape =
        {
            ".###.",
            "#...#",
            "..#..",
            ".###.",
            "..#.."
        };

        private static readonly string[] LeftShape =
        {
            "..#",
            ".##",
            "###",
            ".##",
            "..#"
        };

        private static readonly string[] RightShape =
        {
            "#..",
            "##.",
            "###",
            "##.",
            "#.."
        };

        private static readonly string[] WheelShape =
        {
            ".#.",
            "###",
            ".#.",
            ".#.",
            ".#.",
            "###",
            ".#."
        };

        /// <summary>
        /// The bool form can only pick PlayStation or Xbox; Nintendo needs the PadKind overload.
        /// </summary>
        public static string Of(PauseArt.Glyph glyph, bool shift = false, bool alt = false,
            bool ps = false) => Of(glyph, shift, alt, ps ? MenuInput.PadKind.PlayStation : MenuInput.PadKind.Xbox);

        public static string Of(PauseArt.Glyph glyph, bool shift, bool alt, MenuInput.PadKind kind,
            Mark mark = Mark.None)
        {
            char family = kind == MenuInput.PadKind.Nintendo ? 'N'
                : kind == MenuInput.PadKind.PlayStation ? 'P' : 'X';
            // The glyph is stored as 'A' plus its enum value. Shift wins over alt when both are
            // set. For example, glyph value 2 with shift on PlayStation and Mark.Tap gives Lead,
            // 'C', 'L', 'P', 't'.
            string key = new string(new[] { Lead, (char)('A' + (int)glyph), shift ? 'L' : alt ? 'R' : '-', family });
            return mark == Mark.None ? key : key + MarkChars[(int)mark];
        }

        public static string Mouse(MouseButton button, Mark mark = Mark.None)
        {
            // Family char 'M' is what IsMouse tests for, so mouse codes pass IsPad too.
            string key = new string(new[] { Lead, MouseChars[(int)button], '-', 'M' });
            return mark == Mark.None ? key : key + MarkChars[(int)mark];
        }

        // The key code with its mark replaced.
        public static string With(string key, Mark mark)
        {
            if (string.IsNullOrEmpty(key))
            {
                return key;
            }

            if (IsPad(key))
            {
                // Cutting to four chars drops any old mark before the new one is appended, so the
                // code never grows past five.
                return mark == Mark.None ? key[..4] : key[..4] + MarkChars[(int)mark];
            }

            string name = Name(key);
            // Name strips any old Marked prefix first, so a marked name is never marked twice.
            return mark == Mark.None ? name : new string(new[] { Marked, MarkChars[(int)mark] }) + name;
        }

        public static bool IsPad(string key) => key is { Length: 4 or 5 } && key[0] == Lead;

        public static bool IsMouse(string key) => IsPad(key) && key[3] == 'M';

        public static Mark MarkOf(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return Mark.None;
            }

            // A four-char pad code has no mark. A name code has one only when it starts with
            // Marked and has the mark char after it.
            return IsPad(key) ? key.Length != 5 ? Mark.None : MarkFrom(key[4])
                : key.Length < 2 || key[0] != Marked ? Mark.None : MarkFrom(key[1]);
        }

        // The key's name without its mark.
        public static string Name(string key) => key is { Length: >= 2 } && key[0] == Marked ? key[2..] : key;

        // Which family a pad cap is drawn in.
        public static MenuInput.PadKind KindOf(string key) => IsPad(key) && key[3] == 'P'
            ? MenuInput.PadKind.PlayStation
            : IsPad(key) && key[3] == 'N'
                ? MenuInput.PadKind.Nintendo
                : MenuInput.PadKind.Xbox;

        /// <summary>
        /// Mouse codes hold a button char in slot 1, not a glyph, so they report Glyph.None.
        /// </summary>
        public static PauseArt.Glyph GlyphOf(string key) => !IsPad(key) || IsMouse(key)
            ? PauseArt.Glyph.None
            : (PauseArt.Glyph)(key[1] - 'A');

        private static Mark MarkFrom(char c)
        {
            // Starts after the None slot so its '\0' is never matched; any unknown char falls
            // through to Mark.None.
            for (int i = (int)Mark.Hold; i < MarkChars.Length; i++)
            {
                if (MarkChars[i] == c)
                {
                    return (Mark)i;
                }
            }

            return Mark.None;
        }

        /// <summary>
        /// Expects a pad code: it indexes slots 1 to 3 without checking the length.
        /// </summary>
        private static void Read(string key, out PauseArt.Glyph glyph, out bool shift, out bool alt,
            out MenuInput.PadKind kind)
        {
            glyph = (PauseArt.Glyph)(key[1] - 'A');
            shift = key[2] == 'L';
            alt = key[2] == 'R';
            kind = KindOf(key);
        }

        private static MouseButton MouseOf(string key)
        {
            int i = System.Array.IndexOf(MouseChars, key[1]);
            // An unknown button char falls back to Left.
            return i < 0 ? MouseButton.Left : (MouseButton)i;
        }

        public static int Width(string key, int min = 19, int pad = 10)
        {
            if (string.IsNullOrEmpty(key))
            {
                return 0;
            }

            Mark mark = MarkOf(key);
            if (!IsPad(key))
            {
                // Named keys take the text width plus padding, but never less than min. Only Tap
                // widens them. For example, text 5 wide gives max(19, 15) = 19, or 27 with Tap.
                return Mathf.Max(min, PixelText.Width(Name(key), PixelArt.Body) + pad) + (mark == Mark.Tap ? Beside : 0);
            }

            if (IsMouse(key))
            {
                return MouseWidth(MouseOf(key)) + MarkExtra(mark);
            }

            Read(key, out PauseArt.Glyph glyph, out bool shift, out bool alt, out _);
            return PauseArt.GlyphWidth(glyph, shift || alt) + MarkExtra(mark);
        }

        // A cap that carries a mark is drawn wider, so the mark does not run off its edge.
        private static int MarkExtra(Mark mark)
        {
            // AxisX, AxisY and None add no room.
            return mark switch
            {
                Mark.Move => 10,
                Mark.Tap or Mark.Press => Beside,
                Mark.Hold => 2,
                _ => 0
            };
        }

        private static int MouseWidth(MouseButton button) => button switch
        {
            MouseButton.Wheel => 16,
            _ => 11
        };

        public static void Draw(PixelPaint p, int x, int y, int w, string key, int dy = 1, bool down = false)
        {
            // Passes -1, while DrawHold passes a value clamped to 0..1, so the shared overload
            // receives either kind of call.
            Draw(p, x, y, w, key, dy, down, -1f);
        }

        // A cap drawn with its hold progress, from 0 to 1.
        public static void DrawHold(PixelPaint p, int x, int y, int w, string key, float fill, int dy = 1,
            bool down = false) => Draw(p, x, y, w, key, dy, down, Mathf.Clamp01(fill));

        // One pad button; Nintendo face buttons and bumpers are drawn with their own labels.
        private static void Button(PixelPaint p, int x, int y, PauseArt.Glyph glyph, bool shift,
            bool alt, MenuInput.PadKind kind)
        {
            // Buttons with no Nintendo label, such as sticks, use the shared pad glyph even on
            // Nintendo.
            if (kind != MenuInput.PadKind.Nintendo || NintendoLabel(glyph) == null)
            {
                PauseArt.PadGlyph(p, x, y, glyph, shift, kind == MenuInput.PadKind.PlayStation,
                    false, alt);
                return;
            }

            if (shift || alt)
            {
                // Draws an L or R bumper first, then a 3 by 3 plus centred on (x + 2, y + 5) after
                // it. Moving x on by 6 puts the button itself after the plus.
                x = NintendoBumper(p, x, y, shift ? PauseArt.Glyph.LeftBumper : PauseArt.Glyph.RightBumper);
                p.HLine(x + 1, y + 5, 3, Plus);
                p.VLine(x + 2, y + 4, 3, Plus);
                x += 6;
            }

            bool bumper = glyph is PauseArt.Glyph.LeftBumper or PauseArt.Glyph.RightBumper
                or PauseArt.Glyph.LeftTrigger or PauseArt.Glyph.RightTrigger;
            if (bumper)
            {
                NintendoBumper(p, x, y, glyph);
                return;
            }

            // A face button is a round badge with its letter in the middle.
            Disc(p, x + 6, y + 6, 6, Edge, Body);
            string label = NintendoLabel(glyph);
            PixelText.Draw(p, label, PixelArt.Body, x + 6 - PixelText.Width(label, PixelArt.Body) / 2,
                y + 2, PixelUI.PaperLight);
        }

        // The labels the Nintendo controllers print on their buttons.
        public static string NintendoLabel(PauseArt.Glyph g) => g switch
        {
            PauseArt.Glyph.South => "B",
            PauseArt.Glyph.East => "A",
            PauseArt.Glyph.West => "Y",
            PauseArt.Glyph.North => "X",
            PauseArt.Glyph.LeftBumper => "L",
            PauseArt.Glyph.RightBumper => "R",
            PauseArt.Glyph.LeftTrigger => "ZL",
            PauseArt.Glyph.RightTrigger => "ZR",
            _ => null
        };

        private static int NintendoBumper(PixelPaint p, int x, int y, PauseArt.Glyph g)
        {
            // Triggers fill all 12 rows from y; bumpers are 10 rows starting two lower, and their
            // labels sit one row lower to match.
            bool trigger = g is PauseArt.Glyph.LeftTrigger or PauseArt.Glyph.RightTrigger;

            // A trigger is drawn taller and rounder than a bumper.
            p.Slab(x, y + (trigger ? 0 : 2), 17, trigger ? 12 : 10, Edge, trigger ? 3 : 1);
            p.Slab(x + 1, y + (trigger ? 1 : 3), 15, trigger ? 10 : 8, Body, trigger ? 3 : 1);
            string label = NintendoLabel(g);
            PixelText.Draw(p, label, PixelArt.Body, x + 9 - PixelText.Width(label, PixelArt.Body) / 2,
                y + (trigger ? 2 : 3), PixelUI.PaperLight);
            // Returns the right edge of the 17-wide slab, so the caller can draw after it.
            return x + 17;
        }

        // The mouse, with the pressed button lit gilt and the wheel drawn beside it.
        private static int MouseIcon(PixelPaint p, int x, int y, MouseButton button, bool lit = true)
        {
            // The outline starts a row above y, so the 9 by 12 body sits one pixel inside it on
            // every side.
            p.Slab(x, y - 1, 11, 14, Edge, 3);
            p.Slab(x + 1, y, 9, 12, Body, 3);
            // These two lines split the top five rows into left and right buttons.
            p.HLine(x + 1, y + 5, 9, Edge);
            p.VLine(x + 5, y, 5, Edge);

            if (!lit)
            {
                // Returns the body width of 11 whether or not a button is lit; the wheel's extra
                // width is counted in MouseWidth, not here.
                return 11;
            }

            RectInt held = button switch
            {
                MouseButton.Left => new RectInt(x + 1, y, 4, 5),
                MouseButton.Right => new RectInt(x + 6, y, 4, 5),
                _ => new RectInt(x + 4, y + 1, 3, 3)
            };
            for (int py = held.y; py < held.yMax; py++)
            {
                for (int px = held.x; px < held.xMax; px++)
                {
                    // Left and right only gild pixels still in body colour, which keeps the
                    // rounded outline. Middle and wheel gild the whole 3 by 3 block, across the
                    // divider lines.
                    if (Same(p.Get(px, py), Body) || button is MouseButton.Middle or MouseButton.Wheel)
                    {
                        p.Set(px, py, PopupArt.Gilt);
                    }
                }
            }

            if (button == MouseButton.Wheel)
            {
                Shape(p, x + 11 + 1, y + 2, WheelShape);
            }
            return 11;
        }

        /// <summary>
        /// Compares all four channels, alpha included.
        /// </summary>
        private static bool Same(Color32 a, Color32 b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;

        private static void Shape(PixelPaint p, int x, int y, string[] rows)
        {
            // Checks bounds on each row separately, so neighbour tests that step outside the grid
            // read as off.
            bool On(int i, int j) => j >= 0 && j < rows.Length && i >= 0 && i < rows[j].Length
                && rows[j][i] == '#';
            // Scans one cell beyond the grid on every side. A '#' cell turns gilt, and any blank
            // cell touching one edge-on turns Edge, giving a one-pixel outline.
            for (int j = -1; j <= rows.Length; j++)
            {
                for (int i = -1; i <= rows[0].Length; i++)
                {
                    if (On(i, j))
                    {
                        p.Set(x + i, y + j, PopupArt.Gilt);
                    }
                    else if (On(i - 1, j) || On(i + 1, j) || On(i, j - 1) || On(i, j + 1))
                    {
                        p.Set(x + i, y + j, Edge);
                    }
                }
            }
        }

        // A hold's progress: the rim gilds clockwise from the centre of its top edge.
        public static void Ring(PixelPaint p, int x, int y, int w, int h, float fill)
        {
            int length = RingLength(w, h);
            // For example, w 19 and h 14 give length 58, and fill 0.5 lights the first 29 rim
            // pixels.
            int lit = Mathf.RoundToInt(Mathf.Clamp01(fill) * length);
            for (int i = 0; i < length; i++)
            {
                Vector2Int point = RingPoint(x, y, w, h, i);
                p.Set(point.x, point.y, i < lit ? PopupArt.Gilt : Track);
            }
        }

        // Pixels around a cap's rim, starting at the centre of its top edge and going clockwise.
        public static int RingLength(int w, int h) => 2 * (w - 2) + 2 * (h - 2);

        public static Vector2Int RingPoint(int x, int y, int w, int h, int i)
        {
            // Requires RingLength above zero, since the next line takes the index modulo total.
            int tw = w - 2, th = h - 2, from = tw / 2, total = RingLength(w, h);
            // Wraps any index, negative ones included, into 0..total-1.
            i = ((i % total) + total) % total;
            // The first part runs from the top centre to the right. With w 19 (tw 17, from 8), i =
            // 0 lands at x + 9 and this part covers 9 pixels.
            if (i < tw - from)
            {
                return new Vector2Int(x + 1 + from + i, y);
            }
            i -= tw - from;
            if (i < th)
            {
                return new Vector2Int(x + w - 1, y + 1 + i);
            }
            i -= th;
            if (i < tw)
            {
                return new Vector2Int(x + w - 2 - i, y + h - 1);
            }
            i -= tw;
            if (i < th)
            {
                return new Vector2Int(x, y + h - 2 - i);
            }
            i -= th;
            // The last part is the left half of the top edge, from x + 1 up to just before the
            // centre, which closes the loop.
            return new Vector2Int(x + 1 + i, y);
        }

        // A filled circle inside a one-pixel rim.
        private static void Disc(PixelPaint p, int cx, int cy, int r, Color32 rim, Color32 fill)
        {
            // Covers cx - r to cx + r - 1 on each axis, so r = 6 fills a 12-pixel square.
            for (int j = -r; j < r; j++)
            {
                for (int i = -r; i < r; i++)
                {
                    // Measures from pixel centres, so the circle is symmetric about the corner at
                    // (cx, cy).
                    float d = Mathf.Sqrt((i + .5f) * (i + .5f) + (j + .5f) * (j + .5f));
                    if (d < r - 1)
                    {
                        // Pixels within r - 1 are filled; the band from r - 1 to r becomes the
                        // one-pixel rim.
                        p.Set(cx + i, cy + j, fill);
                    }
                    else if (d < r)
                    {
                        p.Set(cx + i, cy + j, rim);
                    }
                }
            }
        }
    }
}
