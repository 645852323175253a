using System.Collections.Generic;
using UnityEngine;
using Player;

namespace UI.Pixel
{
    /// <summary>One mark on the map: a position, a side, and optionally its own ink, a name and a small shape.</summary>
    public struct MapDot
    {
        public Vector2 At;
        /// <summary>True for a teammate (shield), false for an enemy (saltire).</summary>
        public bool Ally;
        /// <summary>Own colour of the mark; alpha 0 keeps the red or blue team colours.</summary>
        public Color32 Ink;
        /// <summary>Written beside the mark when names are drawn.</summary>
        public string Name;
        /// <summary>A small diamond instead of the shield or saltire.</summary>
        public bool Small;

        private static readonly Color32 Red = new Color32(168, 50, 46, 255);
        private static readonly Color32 RedLight = new Color32(200, 85, 64, 255);
        private static readonly Color32 RedShade = new Color32(110, 31, 28, 255);
        private static readonly Color32 Blue = new Color32(78, 106, 138, 255);
        private static readonly Color32 BlueLight = new Color32(122, 150, 176, 255);
        private static readonly Color32 BlueShade = new Color32(52, 74, 100, 255);
        private static readonly Color32 Dark = new Color32(58, 36, 30, 255);

        // '#' is the shield's field, 'o' is the pale that sets it apart from a dark map or a
        // red enemy.
        private static readonly string[] Shield =
        {
            "#o#",
            "ooo",
            "#o#",
            ".#.",
        };

        // Enemy mark: a saltire, unlike the shield and the small dot.
        private static readonly string[] Saltire =
        {
            "o#o",
            "#o#",
            "o#o",
            ".#.",
        };

        // Fixed colours for the 'o' and 'p' cells of a mask.
        private static readonly Color32 Pale = new Color32(238, 226, 200, 255);
        private static readonly Color32 Pole = new Color32(138, 90, 58, 255);

        /// <summary>Mixes a colour toward another by the given amount.</summary>
        private static Color32 Toward(Color32 c, Color32 to, float by) => Color32.Lerp(c, to, by);

        /// Draws the team mark: the blue shield for an ally, the red saltire otherwise.
        public static void Draw(PixelPaint p, int x, int y, bool ally)
        {
            if (ally) Stamp(p, x, y, Shield, Blue, BlueLight, BlueShade);
            else Stamp(p, x, y, Saltire, Red, RedLight, RedShade);
        }

        /// A mark that knows its own colour and size and name. A mark without ink gets the red
        /// saltire or the blue shield; a small mark is an outlined diamond.
        public static void Draw(PixelPaint p, int x, int y, in MapDot dot, bool named)
        {
            if (!dot.Small)
            {
                if (dot.Ink.a == 0) Draw(p, x, y, dot.Ally);
                else Stamp(p, x, y, dot.Ally ? Shield : Saltire, dot.Ink,
                           Toward(dot.Ink, MapInk.Parchment, 0.3f), Toward(dot.Ink, Dark, 0.4f));
            }
            else
            {
                var fill = dot.Ink.a > 0 ? dot.Ink : dot.Ally ? Blue : Red;
                int s = dot.Small ? 1 : 2;
                // The dark diamond of radius s + 1 must come first; the fill of radius s then
                // covers its inside. With s = 1 that is 13 dark cells, 5 refilled, leaving an
                // 8-cell ring.
                for (int dy = -s - 1; dy <= s + 1; dy++)
                    for (int dx = -s - 1; dx <= s + 1; dx++)
                        if (Mathf.Abs(dx) + Mathf.Abs(dy) <= s + 1)
                            p.Set(x + dx, y + dy, Dark);
                for (int dy = -s; dy <= s; dy++)
                    for (int dx = -s; dx <= s; dx++)
                        if (Mathf.Abs(dx) + Mathf.Abs(dy) <= s)
                            p.Set(x + dx, y + dy, fill);
            }
            // The name starts three pixels right of the mark's centre and four pixels above it.
            if (named && !string.IsNullOrEmpty(dot.Name))
                PixelText.Draw(p, dot.Name, PixelArt.Body, x + 3, y - 4, MapInk.Ink);
        }

        /// A mode that draws the map itself says who is on it by setting this. Null defers to
        /// the default gathering of player bodies.
        public static System.Action<Player.Character, System.Collections.Generic.List<MapDot>> Everyone;

        /// Stamps a mask centred on (x, y) with a dark outline, lit on its top-left edges and
        /// shaded on its bottom-right ones.
        private static void Stamp(PixelPaint p, int x, int y, string[] mask,
                                  Color32 fill, Color32 light, Color32 shade)
        {
            int mh = mask.Length, mw = mask[0].Length;
            // Cells outside the mask count as off, so the outline ring one step beyond the mask
            // can be tested without bounds errors; '.' cells are holes.
            bool On(int k, int j) => j >= 0 && j < mh && k >= 0 && k < mw && mask[j][k] != '.';
            // Integer halving centres the mask: a 3x4 mask at (10, 10) spans x 9 to 11 and y 8 to
            // 11.
            int x0 = x - mw / 2, y0 = y - mh / 2;
            // The outline pass runs one cell past every edge and paints only off cells that touch
            // an on cell sideways, so it never covers the mark itself.
            for (int j = -1; j <= mh; j++)
                for (int k = -1; k <= mw; k++)
                {
                    if (On(k, j)) continue;
                    if (On(k - 1, j) || On(k + 1, j) || On(k, j - 1) || On(k, j + 1))
                        p.Set(x0 + k, y0 + j, Dark);
                }
            for (int j = 0; j < mh; j++)
                for (int k = 0; k < mw; k++)
                {
                    if (!On(k, j)) continue;
                    var c = fill;
                    char want = mask[j][k];
                    // 'o' and 'p' keep fixed colours whatever the ink; light is tested before
                    // shade, so a cell open on both the left and right sides gets light.
                    if (want == 'o') c = Pale;
                    else if (want == 'p') c = Pole;
                    else if (!On(k - 1, j) || !On(k, j - 1)) c = light;
                    else if (!On(k + 1, j) || !On(k, j + 1)) c = shade;
                    p.Set(x0 + k, y0 + j, c);
                }
        }

        /// <summary>Gather into a caller-owned list, which is cleared first.</summary>
        public static void Gather(Player.Character me, List<MapDot> into)
        {
            // A mode's own list skips the online check and all side filtering.
            into.Clear();
            if (Everyone != null) { Everyone(me, into); return; }
            if (!Net.Authority.Online) return;
            var mode = Modes.GameModes.Current;
            // A mode that does not show others on the map gets no dots.
            if (mode != null && !mode.ShowsOthersOnMap) return;
            var all = PlayerBodies.All;
            for (int i = 0; i < all.Count; i++)
            {
                var other = all[i];
                if (other == null || other == me || !other.IsAlive) continue;
                // Without a player or a mode the side is unknown and counts as an enemy below.
                bool? ally = me != null && mode != null ? mode.SameSide(me, other) : null;
                // While a chest capture is active, only allies are marked here.
                if (!ally.GetValueOrDefault() && Modes.Brawl.CaptureChest.Active)
                    continue;
                // The body's z is dropped in the conversion.
                into.Add(new MapDot { At = other.transform.position,
                    Ally = ally.GetValueOrDefault() });
            }
            // Runs after the player loop, so any dots it adds come after the players' dots.
            Modes.Brawl.CaptureChest.Friends(into);
        }
    }
}
