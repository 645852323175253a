using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// The small marks pins are drawn with: a glyph of the map's own (a merchant's purse, a crag,
    /// a hillock, a pine, a leafy tree), a picture off the map icon sheet (MapIcons), and the
    /// waypoint's cross. '#' is ink, '.' parchment.
    /// </summary>
    public static class MapGlyphs
    {
        /// <summary>The glyphs by number; a number with none is drawn as a dot.</summary>
        static readonly string[][] Glyphs =
        {
            null,
            null,
            // 2: a merchant's purse.
            new[] { ".##.", "#..#", ".##.", "#..#", "#..#", ".##." },
            null,
            null,
            null,
            null,
            // 7: a crag.
            new[] { "...#...", "..#.#..", ".#...#.", "#.#...#" },
            // 8: a hillock.
            new[] { "..###..", ".#...#.", "#.....#" },
            // 9: a pine.
            new[] { "..#..", ".###.", "..#..", ".###.", "#####", "..#.." },
            // 10: a leafy tree.
            new[] { ".###.", "#####", "#####", ".###.", "..#.." },
        };

        static readonly string[] Dot = { ".#.", "###", ".#." };

        static readonly string[] Waypoint =
        {
            "##...##",
            ".##.##.",
            "..###..",
            ".##.##.",
            "##...##",
        };

        static Color32[] _sheet;
        static bool _looked;

        /// <summary>How big the pin's mark is drawn, in screen pixels.</summary>
        public static Vector2Int SizeOf(in MapPin pin)
        {
            if (pin.Icon.width > 0 && pin.Icon.height > 0)
                return new Vector2Int(pin.Icon.width, pin.Icon.height);
            string[] rows = RowsOf(pin.Glyph);
            return new Vector2Int(rows[0].Length, rows.Length);
        }

        /// <summary>Draws the pin's mark with its top-left at x, y.</summary>
        public static void Put(PixelPaint p, in MapPin pin, int x, int y)
        {
            if (pin.Icon.width > 0 && pin.Icon.height > 0)
            {
                Icon(p, pin.Icon, x, y);
                return;
            }
            p.Pattern(RowsOf(pin.Glyph), x, y, MapInk.Ink, MapInk.Parchment);
        }

        /// <summary>The waypoint's cross, centred on x, y.</summary>
        public static void Cross(PixelPaint p, int x, int y)
        {
            p.Pattern(Waypoint, x - 3 + 1, y - 2 + 1, PixelUI.Black, PixelUI.Clear);
            p.Pattern(Waypoint, x - 3, y - 2, PixelUI.Blood, PixelUI.Clear);
        }

        static string[] RowsOf(int glyph) => glyph >= 0 && glyph < Glyphs.Length && Glyphs[glyph] != null ? Glyphs[glyph] : Dot;

        /// <summary>A picture off the map icon sheet, blended as it sits.</summary>
        static void Icon(PixelPaint p, RectInt rect, int x, int y)
        {
            if (!_looked)
            {
                _looked = true;
                Texture2D sheet = Modding.ModResources.Load<Texture2D>("PixelUI/MapIcons");
                // Only a readable sheet of the strip's size can be read back.
                if (sheet != null && sheet.isReadable && sheet.width == MapIcons.SheetWidth && sheet.height == MapIcons.SheetHeight)
                    _sheet = sheet.GetPixels32();
            }
            if (_sheet == null)
                return;
            for (int ky = 0; ky < rect.height; ky++)
            {
                // The texture is stored bottom-up; the rect counts from the top.
                int sy = MapIcons.SheetHeight - 1 - (rect.y + ky);
                for (int kx = 0; kx < rect.width; kx++)
                {
                    int i = sy * MapIcons.SheetWidth + rect.x + kx;
                    if (i >= 0 && i < _sheet.Length)
                        p.Blend(x + kx, y + ky, _sheet[i]);
                }
            }
        }
    }
}
