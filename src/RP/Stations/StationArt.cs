/*
 * Shared drawing for the station boards: palette, row height, the board's sheet and small marks,
 * item icons, wrapped text, and the word helpers. Item icons come from the settable Icons callable
 * and are cached per id, with misses kept apart so each id is asked once until ForgetIcons. Text
 * goes through T and F, which translate the English given before drawing or formatting it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RP.Items;
using RP.Skills;
using UI.Pixel;

namespace RP.Stations
{
    /// <summary>The shared face of the boards: colours, rules, little writing.</summary>
    public static class StationArt
    {
        public const int W = 320, H = 200;
        public const int RowH = 11;         // a writing row of the board face

        public static readonly Color32 Bench = new Color32(30, 21, 17, 255);
        public static readonly Color32 BenchLight = new Color32(44, 32, 25, 255);
        public static readonly Color32 Ink = new Color32(94, 59, 50, 255);
        public static readonly Color32 InkSoft = new Color32(139, 106, 88, 255);
        public static readonly Color32 InkFaint = new Color32(192, 156, 120, 255);
        public static readonly Color32 Rubric = PopupArt.Rubric;
        public static readonly Color32 Good = new Color32(79, 110, 42, 255);
        public static readonly Color32 GoodLight = new Color32(125, 154, 62, 255);
        public static readonly Color32 Bad = new Color32(168, 50, 46, 255);
        public static readonly Color32 Shade = new Color32(224, 196, 148, 255);
        public static readonly Color32 Gilt = PopupArt.Gilt;
        public static readonly Color32 Chalk = new Color32(232, 220, 196, 255);
        public static readonly Color32 Warn = new Color32(232, 116, 94, 255);

        /// <summary>
        /// The sprite of an item or recipe id. Null, or returning null, falls
        /// back to a plain mark; answers are cached, null ones too, so the
        /// callable is asked once an id.
        /// </summary>
        public static Func<string, PixelPaint> Icons;

        /// <summary>
        /// Ids with a sprite are kept here and ids with none in NoIcon. Both are compared
        /// ordinally.
        /// </summary>
        static readonly Dictionary<string, PixelPaint> IconCache =
            new Dictionary<string, PixelPaint>(StringComparer.Ordinal);
        static readonly HashSet<string> NoIcon = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Lose the cached icons, so the next paint asks Icons again.
        /// </summary>
        public static void ForgetIcons()
        {
            IconCache.Clear();
            NoIcon.Clear();
        }

        static PixelPaint IconOf(string id)
        {
            // Empty ids, an unset Icons and ids already known to have no icon return null without
            // calling Icons.
            if (string.IsNullOrEmpty(id) || Icons == null || NoIcon.Contains(id)) return null;
            PixelPaint sprite;
            if (IconCache.TryGetValue(id, out sprite)) return sprite;
            try { sprite = Icons(id); }
            catch (Exception) { sprite = null; }
            if (sprite == null) NoIcon.Add(id);
            else IconCache[id] = sprite;
            return sprite;
        }

        /// <summary>The board's sheet: a warm field with a paper portion.</summary>
        public static RectInt Sheet(PixelPaint p)
        {
            p.Fill(0, 0, W, H, Bench);
            // A lighter line every 6 px, on rows 0, 6, up to 198, gives the bench its grain.
            for (int y = 0; y < H; y += 6) p.HLine(0, y, W, BenchLight);
            var portion = new RectInt(4, 3, 312, 170);
            PauseArt.PaperAt(p, portion);
            return portion;
        }

        public static void Heading(PixelPaint p, string text, int x, int y, int right)
        {
            PixelText.Draw(p, text, PixelArt.Body, x, y, Rubric);
            int w = PixelText.Width(text, PixelArt.Body);
            // The rule starts 5 px after the text at mid-height and runs to right, and is skipped
            // when fewer than about 6 px are left.
            if (x + w + 6 < right) p.HLine(x + w + 5, y + 4, right - (x + w + 5), InkFaint);
        }

        /// <summary>An item's icon, else a plain stand-in mark.</summary>
        public static void ItemIcon(PixelPaint p, string id, int x, int y, int size = 10, bool faint = false)
        {
            var icon = IconOf(id);
            if (icon != null)
            {
                PixelDraw.Icon(p, icon, x, y, size, size, faint);
                return;
            }
            // The fallback is an inset square with a dot at the middle of each side. At size 10 it
            // is a 6 by 6 fill at +2, with dots at (5,1), (5,8), (1,5) and (8,5).
            var c = faint ? InkFaint : InkSoft;
            int m = size / 2;
            p.Fill(x + 2, y + 2, size - 4, size - 4, c);
            p.Set(x + m, y + 1, c); p.Set(x + m, y + size - 2, c);
            p.Set(x + 1, y + m, c); p.Set(x + size - 2, y + m, c);
        }

        /// <summary>A small tick or cross.</summary>
        public static void Mark(PixelPaint p, int x, int y, bool ok)
        {
            if (ok)
            {
                // The tick descends three pixels and rises four. Two lighter pixels give it
                // weight.
                p.Set(x, y + 3, Good); p.Set(x + 1, y + 4, Good); p.Set(x + 2, y + 5, Good);
                p.Set(x + 3, y + 4, Good); p.Set(x + 4, y + 3, Good); p.Set(x + 5, y + 2, Good);
                p.Set(x + 6, y + 1, Good);
                p.Set(x + 1, y + 3, GoodLight); p.Set(x + 2, y + 4, GoodLight);
            }
            else
            {
                // The cross is two crossing six-pixel diagonals.
                for (int d = 0; d < 6; d++)
                {
                    p.Set(x + d, y + d, Bad);
                    p.Set(x + 5 - d, y + d, Bad);
                }
            }
        }

        /// <summary>A small diamond for an offer's state.</summary>
        public static void StateDot(PixelPaint p, int x, int y, RecipeState s)
        {
            // Ready and Join are green, Disabled and NotHere faint, and every other state red.
            var c = s == RecipeState.Ready || s == RecipeState.Join ? Good
                : s == RecipeState.Disabled || s == RecipeState.NotHere ? InkFaint : Bad;
            p.Set(x + 2, y, c);
            p.HLine(x + 1, y + 1, 3, c);
            p.HLine(x, y + 2, 5, c);
            p.HLine(x + 1, y + 3, 3, c);
            p.Set(x + 2, y + 4, c);
        }

        /// <summary>The ribbon of the picked row, a marker to its left.</summary>
        public static void Picked(PixelPaint p, int x, int y, int w)
        {
            p.Fill(x, y - 1, w, RowH, Shade);
            // The marker is a small triangle of three columns, 5, 3 and 1 px tall.
            for (int d = 0; d < 3; d++) p.VLine(x + 1 + d, y + 1 + d, 5 - d * 2, Rubric);
        }

        /// <summary>A wrapped line or two in the body face, ink.</summary>
        public static void Lines(PixelPaint p, string text, int x, int y, int width, int most, Color32 c)
        {
            var lines = new List<string>(most);
            Wrap(text, width, most, lines);
            for (int n = 0; n < lines.Count; n++)
                PixelText.Draw(p, lines[n], PixelArt.Body, x, y + n * PixelArt.Body.Line, c);
        }

        public static void Wrap(string text, int width, int most, List<string> into)
        {
            if (string.IsNullOrEmpty(text)) return;
            var all = new List<string>(PixelText.Wrap(text, PixelArt.Body, width));
            for (int n = 0; n < all.Count && n < most; n++)
            {
                // On the last kept line, when more lines follow, it is joined with the next one
                // and fitted to width minus 8 px, leaving room for the dots.
                string s = n == most - 1 && all.Count > most
                    ? PauseArt.Fit(all[n] + " " + all[n + 1], PixelArt.Body, width - 8) : all[n];
                if (n == most - 1 && all.Count > most && !s.EndsWith("..", StringComparison.Ordinal)) s += "..";
                into.Add(s);
            }
        }

        /// <summary>An arrow half a row, for the lists that scroll.</summary>
        public static void More(PixelPaint p, int x, int y, bool up)
        {
            for (int n = 0; n < 3; n++)
                p.HLine(x + 2 - n, up ? y + n : y + 2 - n, 1 + 2 * n, InkSoft);
        }

        /// <summary>The job bar: a name, a fill, a countdown.</summary>
        public static void WorkBar(PixelPaint p, int x, int y, int w, float fill, string label, string right, bool mine)
        {
            PixelText.Draw(p, label, PixelArt.Body, x, y, Ink);
            if (!string.IsNullOrEmpty(right))
                PixelText.Draw(p, right, PixelArt.Body, x + w - PixelText.Width(right, PixelArt.Body), y, InkSoft);
            // The gauge sits one row below the label, green for the player's own job.
            PixelDraw.Gauge(p, x, y + RowH, w, fill, mine ? Good : InkSoft);
        }

        public static string Time(double seconds)
        {
            // Negative times are shown as zero.
            if (seconds < 0) seconds = 0;
            // Under 90 s whole seconds are rounded up, so 89.2 becomes "90 s".
            if (seconds < 90) return Mathf.CeilToInt((float)seconds) + " s";
            // From 90 s on, minutes are rounded up, so 90 s is "2 min" and 5400 s is 90 minutes,
            // "1 h 30 min".
            int mins = Mathf.CeilToInt((float)(seconds / 60));
            return mins < 90 ? mins + " min" : (mins / 60) + " h " + (mins % 60) + " min";
        }

        public static string Coin(int denars) => Games.Money.Short(denars);

        // ---- the words: English in, the player's language out ----

        public static string T(string english) => Core.Loc.T(english ?? "");

        /// <summary>
        /// The format string is translated first, then filled in, so the arguments are not
        /// translated.
        /// </summary>
        public static string F(string englishFormat, params object[] args)
            => string.Format(T(englishFormat), args);
    }
}
