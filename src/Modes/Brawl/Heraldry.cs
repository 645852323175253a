/*
 * Paints a coat of arms onto copies of clothing and shield sprites: a divided field in up to three
 * tinctures, plus an optional central emblem. Bear and the BearOn overloads walk a body's worn
 * armour pieces and shields. They choose which parts and views carry the arms and hand each plain
 * sprite to Paint. Paint builds a cache key, cuts the sprite's pixels from its sheet through
 * SpritePixels and PixelsOf, and recolours them with PaintPixels, which asks SlotAt for each
 * pixel's tincture; MakeSprite then wraps the result. Static caches of sheet pixels, painted
 * sprites, their origins and each part's first-seen colour are shared by all calls and emptied
 * when play starts, while Allowed separately checks whether a level may use given arms.
 */
using System;
using System.Collections.Generic;
using Core;
using Player;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>Your coat of arms.</summary>
    /// <remarks>
    /// Arms are a field divided by a fixed pattern, painted in up to three
    /// tinctures, with one emblem in the middle. They are painted onto copies
    /// of the clothing and shield sprites; each painted copy remembers the
    /// plain sprite it was made from, so painting again starts from the plain one.
    /// </remarks>
    public static class Heraldry
    {
        /// <summary>
        /// Slots is how many tinctures a field uses, and PaintPixels clamps each pixel's slot below
        /// it. Level is the lowest level at which Allowed accepts the field. KindOf searches by Id,
        /// so order does not matter for lookup, but Fields[0] is the fallback.
        /// </summary>
        public static readonly FieldKind[] Fields =
        {
            F(Field.Plain, "Plain", 1, 1),
            F(Field.PerPale, "Per pale", 2, 1),
            F(Field.PerFess, "Per fess", 2, 1),
            F(Field.Quarterly, "Quarterly", 2, 4),
            F(Field.PerBend, "Per bend", 2, 6),
            F(Field.PerBendSinister, "Per bend sinister", 2, 6),
            F(Field.Pale, "A pale", 2, 8),
            F(Field.Fess, "A fess", 2, 8),
            F(Field.Chief, "A chief", 2, 11),
            F(Field.Bend, "A bend", 2, 14),
            F(Field.Cross, "A cross", 2, 18),
            F(Field.Saltire, "A saltire", 2, 22),
            F(Field.Chevron, "A chevron", 2, 26),
            F(Field.Bordure, "A bordure", 2, 30),
            F(Field.Paly, "Paly", 2, 36),
            F(Field.Barry, "Barry", 2, 36),
            F(Field.PerSaltire, "Per saltire", 2, 44),
            F(Field.Chequy, "Chequy", 2, 55),
            F(Field.Gyronny, "Gyronny", 2, 68),
            F(Field.TiercedPale, "Tierced per pale", 3, 85),
            F(Field.TiercedFess, "Tierced per fess", 3, 85),
        };

        /// <summary>
        /// Shorthand that keeps the table above to one line per field.
        /// </summary>
        static FieldKind F(Field id, string name, int slots, int level) =>
            new FieldKind { Id = id, Name = name, Slots = slots, Level = level };

        /// <summary>
        /// Linear search by Id. An Id with no entry falls back to Fields[0], the one-slot plain
        /// field, so this never returns null.
        /// </summary>
        public static FieldKind KindOf(Field f)
        {
            foreach (var kind in Fields) if (kind.Id == f) return kind;
            return Fields[0];
        }

        /// <summary>An emblem's outline, in -1..1 across the shield.</summary>
        public static readonly Emblem[] Emblems =
        {
            new Emblem { Id = 1, Name = "Cross", Level = 1, Shape = (x, y) => Mathf.Abs(x) < 0.22f || Mathf.Abs(y) < 0.22f },
            new Emblem { Id = 2, Name = "Roundel", Level = 1, Shape = (x, y) => x * x + y * y < 0.62f },
            new Emblem { Id = 3, Name = "Lozenge", Level = 5, Shape = (x, y) => Mathf.Abs(x) * 1.35f + Mathf.Abs(y) < 0.95f },
            new Emblem { Id = 4, Name = "Annulet", Level = 9, Shape = (x, y) => { float r2 = x * x + y * y; return r2 < 0.72f && r2 > 0.25f; } },
            new Emblem { Id = 5, Name = "Crescent", Level = 13, Shape = (x, y) => x * x + (y - 0.05f) * (y - 0.05f) < 0.7f &&
                                                                    x * x + (y + 0.3f) * (y + 0.3f) > 0.5f },
            new Emblem { Id = 6, Name = "Mullet", Level = 17, Shape = Star },
            new Emblem { Id = 7, Name = "Cross pattee", Level = 24, Shape = (x, y) =>
                Mathf.Abs(x) < 0.95f && Mathf.Abs(y) < 0.95f &&
                (Mathf.Abs(x) < 0.1f + 0.42f * Mathf.Abs(y) || Mathf.Abs(y) < 0.1f + 0.42f * Mathf.Abs(x)) },
            new Emblem { Id = 8, Name = "Key", Level = 32, Picture = new[]
                {
                    "..###..",
                    ".#...#.",
                    ".#...#.",
                    "..###..",
                    "...#...",
                    "...#...",
                    "...#...",
                    "...#...",
                    "...##..",
                    "...#...",
                    "...###.",
                    "...#...",
                    "...##..",
                } },
            new Emblem { Id = 9, Name = "Tower", Level = 40, Picture = new[]
                {
                    "#.#.#.#.#.#",
                    "###########",
                    ".#########.",
                    ".#########.",
                    ".###...###.",
                    ".###...###.",
                    ".#########.",
                    ".####.####.",
                    ".###...###.",
                    ".###...###.",
                    ".##.....##.",
                    "###########",
                    "###########",
                } },
            new Emblem { Id = 10, Name = "Patriarchal cross", Level = 50, Shape = (x, y) =>
                (Mathf.Abs(x) < 0.13f && Mathf.Abs(y) < 0.95f) ||
                (Mathf.Abs(x) < 0.42f && Mathf.Abs(y + 0.45f) < 0.12f) ||
                (Mathf.Abs(x) < 0.66f && Mathf.Abs(y - 0.08f) < 0.12f) },
            new Emblem { Id = 11, Name = "Fleur-de-lis", Level = 62, Picture = new[]
                {
                    ".....#.....",
                    "....###....",
                    "....###....",
                    ".#..###..#.",
                    "###.###.###",
                    "###.###.###",
                    ".#########.",
                    "..#######..",
                    "###########",
                    "...#####...",
                    "..##.#.##..",
                    ".##..#..##.",
                    ".#...#...#.",
                } },
            new Emblem { Id = 12, Name = "Chalice", Level = 78, Picture = new[]
                {
                    "###########",
                    "###########",
                    ".#########.",
                    "..#######..",
                    "...#####...",
                    "....###....",
                    ".....#.....",
                    ".....#.....",
                    ".....#.....",
                    "....###....",
                    "...#####...",
                    "..#######..",
                    ".#########.",
                } },
            new Emblem { Id = 13, Name = "Eagle", Level = 100, Picture = new[]
                {
                    "......#......",
                    ".....###.....",
                    "#...#####...#",
                    "##.#######.##",
                    "#############",
                    ".###########.",
                    "...#######...",
                    "....#####....",
                    "....##.##....",
                    "...##...##...",
                    "..##.....##..",
                } },
            new Emblem { Id = 14, Name = "Three mullets", Level = 17, Shape = ThreeStars },
        };

        /// <summary>
        /// Three copies of Star, each shrunk to 0.44 of the emblem's half-width: dividing the
        /// offset by 0.44 maps each small star's box onto Star's own scale. Their centres sit at
        /// (-0.5, -0.42), (0.5, -0.42) and (0, 0.5), so two share one row and the third is centred
        /// on the other side.
        /// </summary>
        static bool ThreeStars(float x, float y) =>
            Star((x + 0.5f) / 0.44f, (y + 0.42f) / 0.44f)
            || Star((x - 0.5f) / 0.44f, (y + 0.42f) / 0.44f)
            || Star(x / 0.44f, (y - 0.5f) / 0.44f);

        /// <summary>
        /// Polar test: the outline radius is 0.38 plus 0.55 times |cos 3a| cubed, so it swings
        /// between 0.38 in the notches and 0.93 at the tips. |cos 3a| peaks six times per turn, and
        /// the π/2 added to the angle puts a tip on the vertical axis. Cubing narrows the tips.
        /// </summary>
        static bool Star(float x, float y)
        {
            float r = Mathf.Sqrt(x * x + y * y);
            float a = Mathf.Atan2(y, x) + Mathf.PI / 2f;
            float k = Mathf.Abs(Mathf.Cos(3f * a));
            return r < 0.38f + 0.55f * Mathf.Pow(k, 3f);
        }

        /// <summary>
        /// Looks up by Id, not by array position. An unknown id gives null; Allowed rejects a
        /// nonzero id with no entry, and PaintPixels then draws no emblem.
        /// </summary>
        public static Emblem EmblemOf(byte id)
        {
            foreach (var emblem in Emblems) if (emblem.Id == id) return emblem;
            return null;
        }

        /// <summary>
        /// Null arms or dev mode always pass. Otherwise every chosen item must exist and unlock at
        /// or below level: the field and the emblem by their Level, and each tincture and the
        /// emblem dye by LevelFor(grants). Dev-only dyes are refused outside dev mode. A zero id
        /// means nothing is chosen in that slot and is skipped.
        /// </summary>
        public static bool Allowed(int level, bool dev, Arms arms, ICollection<string> grants)
        {
            if (arms == null || dev) return true;
            // KindOf falls back to the plain field for an unknown value, while values of 32 and up
            // are refused outright here.
            if (KindOf(arms.Field).Level > level || (int)arms.Field >= 32) return false;
            for (int i = 0; i < 3; i++)
                if (arms.Tinctures[i] != 0)
                {
                    var tincture = Loadouts.DyeOf(arms.Tinctures[i]);
                    if (tincture == null || tincture.LevelFor(grants) > level || tincture.DevOnly) return false;
                }
            if (arms.Emblem != 0)
            {
                var emblem = EmblemOf(arms.Emblem);
                if (emblem == null || emblem.Level > level) return false;
            }
            if (arms.EmblemDye != 0)
            {
                var dye = Loadouts.DyeOf(arms.EmblemDye);
                if (dye == null || dye.LevelFor(grants) > level || dye.DevOnly) return false;
            }

            return true;
        }

        /// <summary>Which tincture a shield point is in.</summary>
        /// <remarks>
        /// u runs 0..1 left to right and v runs 0..1 top to bottom. edge is
        /// how far the point lies from the piece's outline.
        /// </remarks>
        public static int SlotAt(Field f, float u, float v, int edge)
        {
            // Offsets from the shield centre, used by the fields that are symmetric about it.
            // Two-tincture fields return 0 or 1, the tierced ones 0 to 2, and Plain and any
            // unlisted field 0. For the ordinaries (pale, fess, bend, cross, saltire, chevron,
            // chief, bordure), 1 is the charge and 0 the ground.
            float dx = u - 0.5f, dy = v - 0.5f;
            switch (f)
            {
                case Field.PerPale: return u < 0.5f ? 0 : 1;
                case Field.PerFess: return v < 0.5f ? 0 : 1;
                case Field.PerBend: return u > v ? 0 : 1;
                case Field.PerBendSinister: return u + v < 1f ? 0 : 1;
                // Slot 0 for the top-left and bottom-right quarters, slot 1 for the other two.
                case Field.Quarterly: return (u < 0.5f) == (v < 0.5f) ? 0 : 1;
                // The 1.2 factor narrows the top and bottom triangles: a point is slot 0 only when
                // |dy| exceeds 1.2 times |dx|.
                case Field.PerSaltire: return Mathf.Abs(dx) * 1.2f < Mathf.Abs(dy) ? 0 : 1;
                case Field.Gyronny:
                {
                    // Adding π maps atan2 into 0..2π, so dividing by π/4 gives eight sectors that
                    // alternate 0 and 1. Example: u 0.75, v 0.5 gives angle 0, then π, sector 4,
                    // slot 0.
                    float a = Mathf.Atan2(dy, dx) + Mathf.PI;
                    return Mathf.FloorToInt(a / (Mathf.PI / 4f)) % 2;
                }
                case Field.Pale: return Mathf.Abs(dx) < 0.17f ? 1 : 0;
                case Field.Fess: return Mathf.Abs(v - 0.45f) < 0.15f ? 1 : 0;
                case Field.Bend: return Mathf.Abs(u - v) < 0.16f ? 1 : 0;
                case Field.Cross:
                    return Mathf.Abs(dx) < 0.11f || Mathf.Abs(v - 0.42f) < 0.11f ? 1 : 0;
                case Field.Saltire:
                    return Mathf.Abs(u - v) < 0.12f || Mathf.Abs(u + v - 1f) < 0.12f ? 1 : 0;
                case Field.Chevron:
                    // The band's upper line is 0.78 - 0.95|dx| and the band is 0.2 thick. Example:
                    // at the centre it spans v 0.78..0.98; at dx 0.5 it spans 0.305..0.505.
                    float chevron = 0.78f - 0.95f * Mathf.Abs(dx);
                    return v > chevron && v < chevron + 0.2f ? 1 : 0;
                case Field.Chief: return v < 0.28f ? 1 : 0;
                // PaintPixels passes edge as 1 for pixels within its border width of the outline
                // and 3 otherwise, so the bordure is exactly that outer band.
                case Field.Bordure: return edge <= 2 ? 1 : 0;
                case Field.Paly: return Mathf.FloorToInt(u * 6f) % 2;
                case Field.Barry: return Mathf.FloorToInt(v * 6f) % 2;
                // Five columns by six rows; summing the column and row numbers makes neighbouring
                // cells alternate.
                case Field.Chequy: return (Mathf.FloorToInt(u * 5f) + Mathf.FloorToInt(v * 6f)) % 2;
                // Writing 1f / 3 keeps the division in floats; integer 1 / 3 would be 0.
                case Field.TiercedPale: return u < 1f / 3 ? 0 : u < 2f / 3 ? 1 : 2;
                case Field.TiercedFess: return v < 1f / 3 ? 0 : v < 2f / 3 ? 1 : 2;
                default: return 0;
            }
        }

        /// <summary>
        /// Whole-sheet pixels per texture, read once. For unreadable sheets this avoids repeating
        /// the GPU readback.
        /// </summary>
        static readonly Dictionary<Texture2D, Color32[]> Sheets = new Dictionary<Texture2D, Color32[]>();
        /// <summary>
        /// Painted sprites by the key Paint builds; Origin maps each one back to its plain sprite
        /// so repainting and PlainOf can undo the painting.
        /// </summary>
        static readonly Dictionary<string, Sprite> Painted = new Dictionary<string, Sprite>();
        /// <summary>The plain sprite a painted one was made from, and its key.</summary>
        static readonly Dictionary<Sprite, (Sprite plain, string key)> Origin =
            new Dictionary<Sprite, (Sprite, string)>();

        /// <summary>
        /// Each part's colour as first seen. BearOn sets the part's colour to white after reading
        /// it, so without this a second painting would take white as the owner colour.
        /// </summary>
        static readonly Dictionary<ClothingColors.Part, Color32> Owns =
            new Dictionary<ClothingColors.Part, Color32>();

        // A static dictionary of sprites outlives the play mode that loaded
        // them, so it is emptied each time play starts.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Sheets.Clear();
            Painted.Clear();
            Origin.Clear();
            Owns.Clear();
        }

        /// <summary>
        /// Returns the whole sheet's pixels in GetPixels32 order, bottom row first, and caches the
        /// array per texture on either path.
        /// </summary>
        static Color32[] PixelsOf(Texture2D tex)
        {
            if (Sheets.TryGetValue(tex, out var px)) return px;
            if (tex.isReadable) px = tex.GetPixels32();
            else
            {
                // GetPixels32 on an unreadable texture throws, so read what is
                // there off the GPU instead, once, and keep it.
                using (Environment.BuildTimes.Time("sheet read off the GPU"))
                {
                    // The active render texture is saved and restored around the readback because
                    // ReadPixels reads from whichever one is active.
                    var before = RenderTexture.active;
                    var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32,
                        RenderTextureReadWrite.sRGB);
                    // Blit copies the texture onto the temporary target as 8-bit sRGB, matching
                    // the RGBA32 copy made below.
                    Graphics.Blit(tex, rt);
                    RenderTexture.active = rt;
                    var readable = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                    readable.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
                    readable.Apply();
                    RenderTexture.active = before;
                    RenderTexture.ReleaseTemporary(rt);
                    px = readable.GetPixels32();
                    // The temporary readable copy is destroyed; only its pixel array is kept.
                    UnityEngine.Object.Destroy(readable);
                }
            }
            Sheets[tex] = px;
            return px;
        }

        /// <summary>
        /// Id 0, or an id with no dye, falls back to own, so unset slots take the owner's colour.
        /// </summary>
        static Color32 Tincture(byte id, Color32 own)
        {
            var dye = id == 0 ? null : Loadouts.DyeOf(id);
            return dye != null ? dye.Colour : own;
        }

        /// <param name="emblem">Whether this piece carries the emblem.</param>
        /// <param name="rim">Keep the pixels along the piece's own outer
        /// silhouette as they were drawn.</param>
        public static Sprite Paint(Sprite plain, Arms arms, bool emblem, Color32 own, bool rim = false)
        {
            // With a missing sprite, missing arms or arms that choose nothing, the input comes
            // back unchanged; Bear compares against its input to skip refacing.
            if (plain == null || arms == null || !arms.Any) return plain;
            // Painting one that is already painted starts again from the plain one.
            if (Origin.TryGetValue(plain, out var origin)) plain = origin.plain;
            // The key joins the plain sprite's id, the arms' key, the emblem and rim flags and the
            // owner's RGB, leaving out alpha. Example: id 42, arms key K, emblem on, rim on and
            // own (200,190,170) give "42|K|1r|200.190.170".
            string key = plain.GetEntityId() + "|" +
                arms.Key + "|" + (emblem ? 1 : 0) + (rim ? "r" : "") + "|" + own.r + "." + own.g + "." + own.b;
            // Under Unity's rules, a cached sprite whose object has been destroyed compares equal
            // to null, so it is painted again.
            if (Painted.TryGetValue(key, out var done) && done != null) return done;

            var px = PaintPixels(SpritePixels(plain, out int w, out int h), w, h, arms, emblem, own, rim);
            var sprite = MakeSprite(plain, px, w, h, " arms");
            Painted[key] = sprite;
            // Recording the origin lets a later Paint or PlainOf of this result find the plain
            // sprite.
            Origin[sprite] = (plain, arms.Key);
            return sprite;
        }

        /// <summary>One sprite's own pixels, cut from its sheet.</summary>
        /// <remarks>
        /// rect.x/y are floats, so they are rounded to the nearest pixel.
        /// </remarks>
        public static Color32[] SpritePixels(Sprite s, out int w, out int h)
        {
            // For an unreadable sheet, PixelUI.Raw is tried first; if it gives null, PixelsOf
            // falls back to a GPU readback of the whole sheet.
            if (!s.texture.isReadable)
            {
                var raw = UI.Pixel.PixelUI.Raw(s, out w, out h);
                if (raw != null) return raw;
            }

            var rect = s.rect;
            int sx = Mathf.RoundToInt(rect.x), sy = Mathf.RoundToInt(rect.y);
            w = Mathf.RoundToInt(rect.width);
            h = Mathf.RoundToInt(rect.height);
            var sheet = PixelsOf(s.texture);
            int sheetW = s.texture.width;

            var src = new Color32[w * h];
            for (int row = 0; row < h; row++)
                Array.Copy(sheet, (sy + row) * sheetW + sx, src, row * w, w);
            return src;
        }

        public static Sprite MakeSprite(Sprite plain, Color32[] px, int w, int h, string what)
        {
            using (Environment.BuildTimes.Time("painted sprite made"))
            {
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    name = plain.name + what,
                };
                tex.SetPixels32(px);
                // The second argument releases the CPU copy after upload, so the painted texture
                // is no longer readable; Paint always repaints from the plain sprite instead.
                tex.Apply(false, true);

                // Sprite.Create takes the pivot as a fraction of the rect, so the plain sprite's
                // pixel pivot is divided by the size. Example: pivot (16, 4) on a 32 by 32 sprite
                // gives (0.5, 0.125).
                var sprite = Sprite.Create(tex, new Rect(0, 0, w, h),
                    new Vector2(plain.pivot.x / w, plain.pivot.y / h), plain.pixelsPerUnit, 0, SpriteMeshType.FullRect);
                // The sprite keeps the plain name, while the texture's name carries the suffix
                // passed in what.
                sprite.name = plain.name;
                return sprite;
            }
        }

        /// <summary>Re-hatch a sprite in the shield grammar.</summary>
        /// <remarks>
        /// Pixels much darker than the cloth are kept as drawn, and the
        /// repainted ones keep their brightness, so the cloth's own shading
        /// and the dark outline survive.
        /// </remarks>
        public static Color32[] PaintPixels(Color32[] src, int w, int h, Arms arms, bool emblem, Color32 own, bool rim)
        {
            // A pixel belongs to the piece when it lies inside the image and its alpha is above 8.
            // Anything outside the image counts as empty, so the image border acts as an outline.
            bool Solid(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && src[y * w + x].a > 8;
            // Works on a copy, so src stays unchanged and every test below reads the original
            // pixels.
            var pixels = (Color32[])src.Clone();

            // Where the piece is, and how light the cloth is there: this
            // decides which pixels are the field and which are the line
            // round it.
            int left = w, right = -1, bottom = h, top = -1;
            var lights = new List<float>();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (Solid(x, y))
                    {
                        left = Mathf.Min(left, x); right = Mathf.Max(right, x);
                        bottom = Mathf.Min(bottom, y); top = Mathf.Max(top, y);
                        // Lightness is the mean of the three channels, scaled to 0..1.
                        var t = src[y * w + x]; lights.Add((t.r + t.g + t.b) / 3f / 255f);
                    }
            if (right < 0 || lights.Count == 0) return pixels; // nothing drawn here

            lights.Sort();
            // The cloth's lightness is the 60th-percentile value among the piece's pixels, floored
            // at 0.05 so the division below never nears zero. Example: 200 solid pixels use the
            // sorted value at index 120.
            float cloth = Mathf.Max(0.05f, lights[(int)(lights.Count * 0.6f)]);
            float bw = right - left + 1, bh = top - bottom + 1;
            // When the bounding box is under 16 pixels on its shorter side, the bordure band is
            // one pixel wide; otherwise it is two.
            int edge = Mathf.Min(bw, bh) < 16 ? 1 : 2;
            var kind = KindOf(arms.Field);
            var mark = emblem ? EmblemOf(arms.Emblem) : null;
            // The emblem colour is the emblem dye, or a fixed default when none is set.
            var markColour = Tincture(arms.EmblemDye, new Color32(230, 196, 96, 255));
            float markSize = Mathf.Min(bw, bh) * 0.62f;
            // The emblem is centred across the piece, 0.45 of its height below the top, and spans
            // 0.62 of the shorter side. Example: a 20 by 20 box gives a 12.4-pixel emblem, so mx
            // and my reach ±1 at 6.2 pixels from its centre.
            float markX = left + bw * 0.5f, markY = top - bh * 0.45f;

            for (int y = bottom; y <= top; y++)
                for (int x = left; x <= right; x++)
                {
                    if (!Solid(x, y)) continue;
                    // How far this pixel lies from the piece's outline: 1, 2, or 3 for further in.
                    int stroke = 3;
                    // Checks the four straight neighbours at distance 1, then at 2; the first
                    // distance with an empty neighbour sets stroke, and gaps seen only diagonally
                    // do not count.
                    for (int depth = 1; depth <= 2 && stroke == 3; depth++)
                        if (!Solid(x - depth, y) || !Solid(x + depth, y) ||
                            !Solid(x, y - depth) || !Solid(x, y + depth)) stroke = depth;

                    var raw = src[y * w + x];
                    // Lightness relative to the cloth, so 1 means as light as typical cloth.
                    // Pixels under 0.35 of that are treated as outline or deep shadow.
                    float light = (raw.r + raw.g + raw.b) / 3f / 255f / cloth;
                    if (rim && stroke == 1) continue; // kept cloth, for the edge line
                    if (light < 0.35f) continue;      // kept as drawn

                    float u = (x - left + 0.5f) / bw;          // left to right
                    // Texture rows run bottom-up, so v is flipped to match SlotAt's top-to-bottom
                    // convention; adding 0.5 samples pixel centres.
                    float v = 1f - (y - bottom + 0.5f) / bh;   // top to bottom
                    int slot = SlotAt(arms.Field, u, v, stroke <= edge ? 1 : 3);
                    // Any slot beyond what the field uses folds into its last slot, so Plain, with
                    // one slot, always gets slot 0.
                    slot = Mathf.Min(slot, kind.Slots - 1);

                    // Unset tinctures default to the owner's colour for slot 0 and that colour at
                    // 70% for the others, so a two-slot field with no dyes still shows its
                    // division.
                    var ink = Tincture(arms.Tinctures[slot], slot == 0 ? own : Shade(own, 0.7f));
                    if (mark != null)
                    {
                        float mx = (x + 0.5f - markX) / (markSize * 0.5f);
                        float my = (markY - (y + 0.5f)) / (markSize * 0.5f);
                        // Only points inside the emblem's square box are tested against its
                        // outline.
                        if (Mathf.Abs(mx) <= 1f && Mathf.Abs(my) <= 1f && mark.Covers(mx, my))
                            ink = markColour;
                    }

                    // The new colour keeps the cloth's own brightness, within limits.
                    float cap = Mathf.Clamp(light, 0.65f, 1.2f);
                    // Example: ink red 200 with light 1.1 gives 220; light 1.5 is capped at 1.2,
                    // giving 240; light 0.5 is raised to 0.65, giving 130. The source alpha is
                    // kept.
                    pixels[y * w + x] = new Color32(
                        (byte)Mathf.Min(255, ink.r * cap), (byte)Mathf.Min(255, ink.g * cap), (byte)Mathf.Min(255, ink.b * cap),
                        raw.a);
                }

            return pixels;
        }

        /// <summary>
        /// Scales RGB by k and truncates to bytes, leaving alpha as it is. Example: 200 at 0.7
        /// gives 140.
        /// </summary>
        static Color32 Shade(Color32 c, float k) => new Color32((byte)(c.r * k), (byte)(c.g * k), (byte)(c.b * k), c.a);

        /// <summary>The plain sprite a possibly-painted one came from.</summary>
        public static Sprite PlainOf(Sprite s) => s != null && Origin.TryGetValue(s, out var o) ? o.plain : s;

        static Color32 OwnOf(Player.ClothingColors.Part part)
        {
            // Only the first call for a part reads part.color; later calls return that value even
            // after the part's tint has been set to white.
            if (!Owns.TryGetValue(part, out var own))
                Owns[part] = own = (Color32)part.color;
            return own;
        }

        /// <summary>Does this colourable part carry the arms?</summary>
        /// <remarks>
        /// Heraldry marks, clasps and rivets never do. Every other part of a
        /// coat or cloak does; on plate, only cloth and velvet parts do.
        /// </remarks>
        public static bool Bears(ArmorPiece piece, ClothingColors.Part part)
        {
            if (piece == null || part == null) return false;
            // A null name is treated as empty, and the tests are case-insensitive substring
            // matches.
            var name = (part.name ?? "").ToLowerInvariant();
            if (name.Contains("heraldry") || name.Contains("clasp") || name.Contains("rivet")) return false;
            if (piece.layer == ArmorLayer.Coat || piece.layer == ArmorLayer.Cloak) return true;
            return piece.layer == ArmorLayer.Plate &&
                   (name.Contains("cloth") || name.Contains("velvet"));
        }

        /// <summary>Is this shield one that carries a coat's field?</summary>
        /// <remarks>
        /// A parrying shield and an uncovered one are never painted.
        /// </remarks>
        public static bool Paintable(Shield shield) =>
            shield != null && !shield.canParry && shield.edge != ShieldEdge.Uncovered;

        /// <summary>Paint a body's worn clothing and its shields with the arms.</summary>
        public static void Bear(Character body, Arms arms)
        {
            // Nothing is painted in headless mode or when the arms choose nothing.
            if (body == null || arms == null || !arms.Any || Headless.Active) return;
            var outfit = body.GetComponent<Outfit>();
            // Worn pieces go through the same per-piece path as the public BearOn.
            if (outfit != null) foreach (var piece in outfit.Worn)
                BearOn(piece, arms);

            // Inactive children are searched too, so shields that are switched off are painted as
            // well.
            foreach (var shield in body.GetComponentsInChildren<Shield>(true))
            {
                // PaintedFor.Claim must accept the shield for this body; any shield it refuses is
                // left as it is.
                if (!Paintable(shield) || shield.BareFront == null ||
                    !PaintedFor.Claim(shield.gameObject, body.gameObject)) continue;
                // Shields always carry the emblem, use a fixed light owner colour and pass rim, so
                // their outer one-pixel silhouette keeps its drawn pixels.
                var face = Paint(PlainOf(shield.BareFront), arms, true, new Color32(200, 190, 170, 255), true);
                // Paint returns its input when nothing changes, so Reface runs only for a new
                // sprite.
                if (face != shield.BareFront) shield.Reface(face);
            }
        }

        /// <summary>
        /// Paints every armour piece under root, inactive ones included.
        /// </summary>
        public static void BearOn(GameObject root, Arms arms)
        {
            if (root == null || arms == null || !arms.Any || Headless.Active) return;
            foreach (var piece in root.GetComponentsInChildren<Player.ArmorPiece>(true))
                BearOn(piece, arms);
        }

        /// <summary>
        /// Goes through each colourable part: heraldry parts are hidden, parts that Bears rejects
        /// are skipped, and the rest have each renderer's flipper views and current sprite painted.
        /// </summary>
        static void BearOn(ArmorPiece piece, Arms arms)
        {
            var colouring = piece != null ? piece.GetComponent<ClothingColors>() : null;
            if (colouring == null) return;
            foreach (var part in colouring.parts)
            {
                if (part == null) continue;

                // Heraldry marks on the piece are hidden, not painted.
                if ((part.name ?? "").ToLowerInvariant().Contains("heraldry"))
                {
                    foreach (var render in part.renderers)
                        if (render != null && render.enabled) render.enabled = false;
                    continue;
                }

                if (!Bears(piece, part)) continue;

                // The owner's colour is read before the tint is set to white below, and OwnOf
                // keeps it for later calls.
                var own = OwnOf(part);
                // The owner colour is painted into the sprites, so the part's
                // tint goes back to white.
                if (part.color != Color.white) part.color = Color.white;

                // A cloak carries no emblem on its down view.
                bool framing = piece.layer == ArmorLayer.Cloak;

                foreach (var render in part.renderers)
                {
                    if (render == null) continue;
                    if (render.color != Color.white) render.color = Color.white;
                    var flipper = render.GetComponent<DirectionFlipper>();

                    // Every view the flipper can switch to, or the next
                    // heading shows a plain sprite again.
                    if (flipper != null)
                    {
                        // Each view is first reduced to its plain sprite, so painting with new
                        // arms replaces the old arms rather than stacking on them. Up always
                        // carries the emblem, down does unless the piece is a cloak, and left and
                        // right never do.
                        flipper.down = Paint(PlainOf(flipper.down), arms, !framing, own);
                        flipper.up = Paint(PlainOf(flipper.up), arms, true, own);
                        flipper.left = Paint(PlainOf(flipper.left), arms, false, own);
                        flipper.right = Paint(PlainOf(flipper.right), arms, false, own);
                    }

                    if (render.sprite == null) continue;

                    // Then the sprite the renderer is showing right now.
                    var now = PlainOf(render.sprite);
                    // This flag goes to Paint's emblem argument. Without a flipper it follows the
                    // cloak rule; with one it is true when the shown sprite is the up view, or the
                    // down view on a non-cloak, matching the views above so Paint returns the same
                    // cached sprite.
                    bool rim = flipper == null ? !framing : now == PlainOf(flipper.up) ||
                               (!framing && now == PlainOf(flipper.down));
                    var painted = Paint(now, arms, rim, own);
                    // Assigns only when the sprite differs.
                    if (render.sprite != painted) render.sprite = painted;
                }
            }
        }
    }
}
