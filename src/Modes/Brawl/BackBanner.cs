using System;
using System.Collections.Generic;
using Core;
using static Core.Enums;
using Modding;
using Player;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// The flag on a back. <see cref="Cuts"/> is one definition per flag; cut 0 is no flag
    /// at all. The sprite sets are built in code and cached, four facings by four frames.
    /// </summary>
    public static class BackBanner
    {
        /// <summary>
        /// One banner. <see cref="Painted"/> is false only for one whose look is read off a
        /// picture instead of being dyed with the player's arms.
        /// </summary>
        public sealed class Cut
        {
            /// <summary>
            /// While Given keeps its default, Level is never consulted, and every cut below keeps
            /// the default.
            /// </summary>
            public string Name;

            /// <summary>The module the studio gives this flag out as. Unset means nobody gives it
            /// out at all, and it needs <see cref="Level"/> reached.</summary>
            public string Given = "BackBanner";

            /// <summary>
            /// Cloth size in cells. The sprite cell is one column wider, for the pole.
            /// </summary>
            public int W;
            public int H;

            /// <summary>Attained from this when nobody grants it.</summary>
            public int Level;

            /// <summary>Whether the cell at x, y of a w by h cloth is cloth.</summary>
            public Func<int, int, int, int, bool> Cloth;

            /// <summary>A picture, bottom row first, one palette letter per cell.</summary>
            public string[] Picture;
            /// <summary>
            /// Picture row 0 hangs right under the spar, as cloth y 0 does. Letters missing from
            /// Palette stay transparent.
            /// </summary>
            public Dictionary<char, Color32> Palette;

            /// <summary>This cut's pole, spar and cap colours; unset takes the plain ones.</summary>
            public Color32? Pole;
            public Color32? Bar;
            public Color32? Cap;

            public bool Painted { get { return Picture == null; } }
        }

        /// <summary>
        /// A cut's number is its index here, so reordering changes which flag a stored number
        /// means. For the 7 by 14 swallowtail, row 11 loses columns 2 to 4, row 12 keeps only
        /// columns 0 and 6, and row 13 is empty.
        /// </summary>
        public static readonly Cut[] Cuts =
        {
            null, // 0 = no flag
            new Cut
            {
                Name = "Tall banner", W = 7, H = 14, Level = 1,
                Cloth = (x, y, w, h) => true,
            },
            new Cut
            {
                Name = "Short banner", W = 7, H = 10, Level = 1,
                Cloth = (x, y, w, h) => true,
            },
            new Cut
            {
                Name = "Swallowtail", W = 7, H = 14, Level = 12,
                // A notch cut into the last rows, widening towards the end.
                Cloth = (x, y, w, h) => y < h - 3 || Mathf.Abs(x - (w - 1) * 0.5f) >= (y - (h - 4)) * 1.05f,
            },
            new Cut
            {
                Name = "Red and gold banner", W = 7, H = 14, Level = 1,
                Cloth = (x, y, w, h) => true,
                Picture = new[]
                {
                    "kkkkkkk",
                    "grGyGrk", "gGyoyGk", "grGyGrk",
                    "grrrrrk", "grgrgrk", "grGgGrk", "grrgrrk", "grggGrk", "grrrrrk",
                    "grGyGrk", "gGyoyGk", "grGyGrk",
                    "kkkkkkk",
                },
                Palette = new Dictionary<char, Color32>
                {
                    { 'k', new Color32(60, 14, 10, 255) },
                    { 'r', new Color32(136, 16, 12, 255) },
                    { 'o', new Color32(196, 70, 22, 255) },
                    { 'g', new Color32(206, 160, 58, 255) },
                    { 'G', new Color32(222, 172, 48, 255) },
                    { 'y', new Color32(255, 222, 104, 255) },
                },
                Pole = new Color32(150, 118, 58, 255),
                Bar = new Color32(206, 160, 58, 255),
                Cap = new Color32(236, 190, 60, 255),
            },
        };

        /// <summary>
        /// Sprites lays out its own four frames. The ripple steps a quarter turn per frame only
        /// while the two agree.
        /// </summary>
        public const int Frames = 4;

        private static readonly Color32 Ink = new Color32(46, 36, 30, 255);
        private static readonly Color32 Pole = new Color32(96, 66, 40, 255);
        private static readonly Color32 Bar = new Color32(118, 82, 50, 255);
        private static readonly Color32 Cap = new Color32(58, 42, 28, 255);
        private static readonly Color32 Undyed = new Color32(232, 224, 204, 255);

        /// <summary>How far the cloth stands off the pole on a side profile.</summary>
        private const int OverHead = 1;

        /// <summary>The columns of cloth a head-on flag shows.</summary>
        private const int EdgeW = 2;

        /// <summary>
        /// Keyed by cut, dye key, pole height and pixels per unit.
        /// </summary>
        private static readonly Dictionary<string, Sprite[]> Made = new Dictionary<string, Sprite[]>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Made.Clear();
        }

        /// <summary>
        /// Cut 0 and out-of-range numbers both mean no flag.
        /// </summary>
        public static Cut CutOf(int cut) { return cut > 0 && cut < Cuts.Length ? Cuts[cut] : null; }

        public static string Name(int cut) { return CutOf(cut)?.Name ?? "None"; }

        /// <summary>The level a flag opens at when nobody gives it out. A flag the studio
        /// gives out is beyond reach of any level.</summary>
        public static int Level(int cut)
        {
            Cut c = CutOf(cut);
            // No flag opens at level 1.
            if (c == null) return 1;
            return c.Given == null ? c.Level : int.MaxValue;
        }

        /// <summary>Whether <paramref name="grants"/> opens the flag: level 1 when they do,
        /// out of reach when they do not.</summary>
        public static int Level(int cut, ICollection<string> grants)
        {
            Cut c = CutOf(cut);
            if (c == null || c.Given == null) return Level(cut);
            return Grants.Opens(grants, c.Given) ? 1 : int.MaxValue;
        }

        /// <summary>
        /// Whether <paramref name="grants"/> hide this flag.
        /// </summary>
        public static bool Hidden(int cut, ICollection<string> grants)
        {
            Cut c = CutOf(cut);
            return c != null && c.Given != null && Grants.HiddenFrom(grants, c.Given);
        }

        /// <summary>Whether the flag is painted with the player's dyes rather than a picture.</summary>
        public static bool Painted(int cut) { return CutOf(cut)?.Painted ?? false; }

        /// <summary>Put the flag on a body, or take one off it. The renderer carries the rest
        /// per frame.</summary>
        public static void Put(GameObject body, int cut, Arms arms)
        {
            // Headless builds no renderer.
            if (body == null || Core.Headless.Active) return;
            // Inactive children are included, so a hidden piece is reused rather than duplicated.
            BackBannerPiece piece = body.GetComponentInChildren<BackBannerPiece>(true);
            if (CutOf(cut) == null)
            {
                // With no flag, the piece is emptied and left in place.
                if (piece != null) piece.Set(0, null);
                return;
            }
            Transform bodyParent = BodyKit.Find(body.transform, "Body");
            // A body without that part gets no flag.
            if (bodyParent == null) return;
            if (piece == null)
            {
                var go = new GameObject("Back Banner");
                go.transform.SetParent(bodyParent, false);
                piece = go.AddComponent<BackBannerPiece>();
            }
            piece.Set(cut, arms);
        }

        public static void Face(GameObject body, Dir facing)
        {
            var p = body != null ? body.GetComponentInChildren<BackBannerPiece>(true) : null;
            if (p != null) p.Face(facing, 0);
        }

        public static Sprite[] Sprites(int cut, Arms arms, int pole, float ppu)
        {
            Cut c = CutOf(cut);
            if (c == null) return null;
            if (arms == null) arms = new Arms();
            // At least H+4, so the cloth's lowest row, at pole - 1 - H, stays inside the cell with
            // rows to spare.
            pole = Mathf.Max(pole, c.H + 4);
            // Picture cuts share one set whatever the dyes.
            string key = cut + "|" + (c.Painted ? arms.Key : "made") + "|" + pole + "|" + ppu;
            Sprite[] cached;
            // A destroyed sprite compares equal to null, so a set lost with its texture is built
            // again.
            if (Made.TryGetValue(key, out cached) && cached != null && cached[0] != null) return cached;

            // For example, a 7-wide cloth on a pole of 20 gives 8 by 21 cells and a 128 by 21
            // sheet of 16 cells.
            int fw = c.W + 1;                                  // the cloth's width plus the pole
            int fh = pole + 1;                                 // the pole and its cap
            const int frames = 4;
            var px = new Color32[fw * frames * 4 * fh];
            int rowW = fw * frames * 4;

            // One cell per way and frame, way by way in WayOf's order, the cloth rippling a
            // little further each frame.
            for (int f = 0; f < frames; f++)
            {
                // One cloth per frame, shared by all four ways.
                Color32[] cloth = Cloth(c, arms, f);
                for (int way = 0; way < 4; way++)
                    Draw(px, rowW, (way * frames + f) * fw, c, cloth, pole, way);
            }

            Texture2D tex = new Texture2D(rowW, fh, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "Back banner " + c.Name;
            tex.SetPixels32(px);
            // No mipmaps, and the CPU copy is released, so the pixels cannot be read back
            // afterwards.
            tex.Apply(false, true);

            var sprites = new Sprite[4 * frames];
            for (int way = 0; way < 4; way++)
                for (int f = 0; f < frames; f++)
                {
                    float ox = (way * frames + f) * fw;
                    // Pivoted on the pole itself.
                    float px2 = PoleColumn(way, c) + 0.5f;
                    // The pivot x is 0.5/fw except facing right, where it is (W + 0.5)/fw. y 0
                    // puts the pivot on the sheet's bottom edge.
                    sprites[way * frames + f] = Sprite.Create(tex, new Rect(ox, 0, fw, fh), new Vector2(px2 / fw, 0f), ppu, 0, SpriteMeshType.FullRect);
                    sprites[way * frames + f].name = "Back banner";
                }
            Made[key] = sprites;
            return sprites;
        }

        /// <summary>The sheet's way for a facing: up, down, left, right.</summary>
        public static int WayOf(Dir d)
        {
            switch (d)
            {
                case Dir.Up: return 0;
                case Dir.Down: return 1;
                case Dir.Left: return 2;
                // Any facing other than Up, Down and Left is drawn as right.
                default: return 3;
            }
        }

        /// <summary>
        /// Facing right, the pole stands in the last column so the cloth can hang to its left.
        /// </summary>
        private static int PoleColumn(int way, Cut c) { return way == 3 ? c.W : 0; }

        /// <summary>The cloth for one frame, bottom row first in y: outlined in ink, shaded by a
        /// ripple that moves a quarter turn each frame, and dyed with the player's arms. A
        /// picture cut takes its own colours instead.</summary>
        private static Color32[] Cloth(Cut c, Arms arms, int frame)
        {
            int w = c.W;
            int h = c.H;
            bool In(int x, int y) { return x >= 0 && y >= 0 && x < w && y < h && c.Cloth(x, y, w, h); }
            var px = new Color32[w * h];
            float phase = frame * Mathf.PI * 2f / Frames;
            if (!c.Painted) return Picture(c, phase);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (!In(x, y)) continue;
                    int i = (h - 1 - y) * w + x;
                    // A cloth cell with any side off the cloth, the outer border included, is ink.
                    if (!In(x - 1, y) || !In(x + 1, y) || !In(x, y - 1) || !In(x, y + 1))
                    {
                        px[i] = Ink;
                        continue;
                    }
                    float u = (float)x / (w - 1);
                    float v = (float)y / (h - 1);
                    // Only the rising half of the wave shades, weighted from 0.35 at the pole side
                    // to 1 at the far edge. The shade darkens by at most 16%, so a full ripple at
                    // the far edge gives grey 214 × 0.84, truncated to 179. Column 1 is a further
                    // 10% darker.
                    float ripple = Mathf.Max(0f, Mathf.Sin(phase + u * 5.5f - v * 2.2f)) * (0.35f + 0.65f * u);
                    float shade = (x == 1 ? 0.9f : 1f) * (1f - 0.16f * ripple);
                    byte grey = (byte)(214f * shade);
                    px[i] = new Color32(grey, grey, grey, 255);
                }
            return Heraldry.PaintPixels(px, w, h, arms, arms.Emblem != 0, Undyed, false);
        }

        /// <summary>A picture cut's cloth, shaded by the same ripple as a dyed one.</summary>
        private static Color32[] Picture(Cut c, float phase)
        {
            int w = c.W;
            int h = c.H;
            var px = new Color32[w * h];
            // Rows or columns the picture does not cover stay transparent.
            for (int row = 0; row < h && row < c.Picture.Length; row++)
                for (int x = 0; x < w && x < c.Picture[row].Length; x++)
                {
                    Color32 col;
                    if (!c.Palette.TryGetValue(c.Picture[row][x], out col)) continue;
                    float u = (float)x / (w - 1);
                    float v = (float)row / (h - 1);
                    float ripple = Mathf.Max(0f, Mathf.Sin(phase + u * 5.5f - v * 2.2f)) * (0.35f + 0.65f * u);
                    // Unlike dyed cloth, no ink outline and no column-1 darkening.
                    float shade = 1f - 0.16f * ripple;
                    px[(h - 1 - row) * w + x] = new Color32((byte)(col.r * shade), (byte)(col.g * shade), (byte)(col.b * shade), col.a);
                }
            return px;
        }

        /// <summary>
        /// The cloth on its own with its pole and spar, bottom row first, undrifted.
        /// </summary>
        public static Color32[] Icon(int cut, Arms arms, out int w, out int h)
        {
            Cut c = CutOf(cut);
            w = h = 0;
            if (c == null) return null;
            Color32[] cloth = Cloth(c, arms ?? new Arms(), 0);
            w = c.W + 1;
            h = c.H + 4; // room for the pole's ends and the spar
            var px = new Color32[w * h];
            // The pole up the left column, the cap in its first row.
            for (int r = 0; r < h; r++) px[r * w] = r == 0 ? (c.Cap ?? Cap) : (c.Pole ?? Pole);
            // The spar across the second row.
            for (int x = 1; x < w; x++) px[w + x] = c.Bar ?? Bar;
            // Row 0 is the cap, row 1 the spar, and cloth y 0 sits in row 2, one column right of
            // the pole. Rows H+2 and H+3 carry only the pole.
            for (int cy = 0; cy < c.H; cy++)
                for (int cx = 0; cx < c.W; cx++)
                    px[(cy + 2) * w + cx + 1] = cloth[(c.H - 1 - cy) * c.W + cx];
            return px;
        }

        /// <summary>
        /// The pole height for a body whose head tops out at <paramref name="headTop"/>: high
        /// enough to carry the cloth above the head, within bounds.
        /// </summary>
        public static int PoleFor(int cut, int headTop)
        {
            Cut c = CutOf(cut);
            // For example, headTop 20 and a 14-row cloth give 20 + 1 + 14 + 2 = 37. The result is
            // never below H+4 nor above 96.
            return c == null ? 0 : Mathf.Clamp(headTop + 1 + c.H + 2, c.H + 4, 96);
        }

        /// <summary>One way's cell: the pole, then the spar, then the cloth over it.</summary>
        private static void Draw(Color32[] sheet, int sheetW, int cellX, Cut c, Color32[] cloth, int pole, int way)
        {
            void Put(int x, int y, Color32 col)
            {
                // Clips to the cell, x 0 to W and y 0 to pole.
                if (x < 0 || y < 0 || x > c.W || y > pole) return;
                sheet[y * sheetW + cellX + x] = col;
            }
            int px = PoleColumn(way, c);
            Color32 polePx = c.Pole ?? Pole, barPx = c.Bar ?? Bar, capPx = c.Cap ?? Cap;
            // A side profile shows the whole cloth standing off the pole; head-on shows two
            // columns of it. Facing right the cloth hangs the other way from the pole.
            int spanW = way >= 2 ? c.W : EdgeW;
            bool leading = way != 3;
            // Side profiles start the cloth one column off the pole. Head-on it starts on the pole
            // column and covers it, except facing down, where the pole is redrawn afterwards.
            int sign = way >= 2 ? OverHead : 0;
            for (int y = 0; y < pole; y++) Put(px, y, polePx);
            // The cap takes row pole, the top row of the cell.
            Put(px, pole, capPx);
            // The spar, one row below the cap.
            for (int x = 0; x < spanW; x++)
                Put(leading ? px + sign + x : px - sign - x, pole - 1, barPx);
            // Cloth y 0 goes just under the spar, at pole - 2. Head-on uses cloth column 1, past
            // the ink edge, and the middle column: columns 1 and 3 for a 7-wide cloth.
            for (int cy = 0; cy < c.H; cy++)
                for (int cx = 0; cx < spanW; cx++)
                {
                    // A side profile takes the cloth column for column; head-on takes the
                    // column beside the edge and the middle one.
                    int fx = way >= 2
                        ? cx
                        : (cx == 0 ? 1 : c.W / 2);
                    Color32 col = cloth[(c.H - 1 - cy) * c.W + fx];
                    // Transparent cells are skipped, so the pole and spar show through notches and
                    // picture gaps.
                    if (col.a == 0) continue;
                    Put(leading ? px + sign + cx : px - sign - cx, pole - 2 - cy, col);
                }
            // Facing down the pole is drawn again over the cloth.
            if (way == 1)
                for (int y = 0; y < pole; y++) Put(px, y, polePx);
        }
    }
}
