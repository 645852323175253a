namespace RP.Boards
{
    using global::Core;
    using global::UI.Pixel;
    using UnityEngine;

    /// <summary>
    /// Keyboard labels by default. LiveCaps fills one from the player's bindings, and Pad is true
    /// when the labels name gamepad buttons.
    /// </summary>
    public sealed class Caps
    {
        public string Move = "A/D";
        public string Climb = "W/S";
        public string Jump = "Space";
        public string Use = "E";
        public string Item = "Q";
        public string Place = "RMB";
        public string Look = "Alt";
        public string Back = "Esc";
        public string Hammer = "LMB";
        public string Fire = "F";
        public string Bellows = "RMB";
        public string Water = "1";
        public string Oil = "2";
        public string Done = "Enter";
        public string Press = "LMB";
        public string Dip = "RMB";
        public string Turn = "Tab";
        public string Steer = "A/D W/S";
        public string Plunge = "Space";
        public string Tend = "F";
        public string TakeBack = "R";
        public string HammerKey = "Space";
        public string BellowsKey = "Shift";
        public string Click = "LMB";
        public bool Pad;

        /// <summary>
        /// A new instance on every read, so a caller may change its copy without touching anyone
        /// else's.
        /// </summary>
        public static Caps Keyboard => new Caps();
    }

    // A foot legend: an optional caption on the left, and key hints laid out
    // from the right edge, measured against their text so each one fits.
    public static class BoardFoot
    {
        /// <summary>
        /// An empty key measures zero, just as Draw skips it. Otherwise: the cap, 4 pixels, the
        /// words, then an 8-pixel gap. A 14-pixel cap and 30 pixels of words come to 56.
        /// </summary>
        public static int HintWidth(string key, string does)
        {
            return string.IsNullOrEmpty(key)
                ? 0
                : ButtonCap.Width(key) + 4 + PixelText.Width(does, PixelArt.Body) + 8;
        }

        // A caption with an item's key cap in place of "{0}": the words before
        // it, the cap, and the words after, three pixels apart.
        public static int CaptionWidth(string format, string cap)
        {
            string before;
            string after;
            Split(format, out before, out after);
            return PixelText.Width(before, PixelArt.Body) + (before.Length > 0 ? 3 : 0)
                + (string.IsNullOrEmpty(cap) ? 0 : ButtonCap.Width(cap)) + (after.Length > 0 ? 3 : 0)
                + PixelText.Width(after, PixelArt.Body);
        }

        // Drawn and measured from the same place, so a caption can never fit
        // the size it was measured at and not the one it is drawn at.
        public static int Caption(PixelPaint p, int x, int y, string format, string cap, Color32 colour,
                                  bool outline = true)
        {
            string before;
            string after;
            Split(format, out before, out after);
            int cursor = x;
            if (before.Length > 0)
            {
                Words(p, before, cursor, y, colour, outline);
                cursor += PixelText.Width(before, PixelArt.Body) + 3;
            }
            if (!string.IsNullOrEmpty(cap))
            {
                int width = ButtonCap.Width(cap);
                // The cap sits 3 pixels above the words' baseline.
                ButtonCap.Draw(p, cursor, y - 3, width, cap, 1);
                cursor += width + 3;
            }
            if (after.Length > 0)
            {
                Words(p, after, cursor, y, colour, outline);
                cursor += PixelText.Width(after, PixelArt.Body);
            }
            return cursor;
        }

        private static void Words(PixelPaint p, string text, int x, int y, Color32 colour, bool outline)
        {
            if (outline) GameArt.Said(p, text, PixelArt.Body, x, y, colour);
            else PixelText.Draw(p, text, PixelArt.Body, x, y, colour);
        }

        private static void Split(string format, out string before, out string after)
        {
            // A null format counts as empty. The "{0}" is looked for in what Loc.T returns, not in
            // the raw format.
            string words = Loc.T(format ?? "");
            int gap = words.IndexOf("{0}", System.StringComparison.Ordinal);
            // Spaces next to "{0}" are trimmed, because the gap around the cap is a fixed 3 pixels
            // on each side.
            before = gap < 0 ? words : words.Substring(0, gap).TrimEnd();
            after = gap < 0 ? "" : words.Substring(gap + 3).TrimStart();
        }

        public static void Draw(PixelPaint p, int y, int width,
                                string caption, Color32 captionColour, params string[] keysAndWords)
        {
            int left = 6;
            if (!string.IsNullOrEmpty(caption))
            {
                PixelText.Draw(p, caption, PixelArt.Body, 6, y + 6, captionColour);
                left = 6 + PixelText.Width(caption, PixelArt.Body) + 10;
            }
            int edge = width - 4;
            for (int i = 0; i + 1 < keysAndWords.Length; i += 2)
            {
                string key = keysAndWords[i];
                string does = keysAndWords[i + 1];
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }
                // Adding back the 8-pixel trailing gap lets the last hint reach the caption
                // without its gap. The first hint that does not fit ends the loop, so every pair
                // after it is dropped as well.
                if (edge - HintWidth(key, does) + 8 < left)
                {
                    break;   // too narrow: drop, never overlap
                }
                // Hints run right to left in the order given. Each one sits left of the edge the
                // previous GameArt.Hint call returned.
                edge = GameArt.Hint(p, key, does, edge, y + 2);
            }
        }
    }

    // A hold: a ring that fills over its duration, and the action landing
    // when it is full.
    public struct BoardHold
    {
        public readonly float Need;
        public float T;
        public BoardHold(float need)
        {
            Need = need;
            T = 0f;
        }

        /// <summary>
        /// Zero when Need is zero or less, so there is never a division by zero.
        /// </summary>
        public float Fill => Need > 0f ? Mathf.Clamp01(T / Need) : 0f;

        // Returns true the moment it fills, so the action lands once.
        // Letting go (held false) empties it.
        public bool Step(bool held, float dt)
        {
            if (!held)
            {
                T = 0f;
                return false;
            }
            // Done is taken before dt is added, so true comes only on the step that crosses Need.
            // With Need 0.5 and dt 0.2, the third step returns true and later held steps return
            // false.
            bool done = T >= Need;
            T += dt;
            return !done && T >= Need;
        }
    }
}
