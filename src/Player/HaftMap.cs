using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// What a weapon's picture is made of, read from its pixels: row by row along the weapon (drawn
    /// upright, grip at the bottom), wood or metal. A weapon is hafted when much of its length is
    /// wood. A piece cut off a weapon is named after it with the rows cut from below, so a row on
    /// the piece can be told as a row on the whole.
    /// </summary>
    public static class HaftMap
    {
        public enum Stuff
        {
            None,
            Wood,
            Metal
        }

        /// <summary>The share of its span a weapon's wood must cover for it to be hafted.</summary>
        const float HaftedShare = 0.4f;

        /// <summary>Between a cut piece's name and the rows cut from below the whole.</summary>
        const string CutMark = "#cut";

        sealed class Map
        {
            public Stuff[] Rows;
            public int Below = -1, Above = -1;
            public bool Hafted;
        }

        static readonly Dictionary<Sprite, Map> Maps = new Dictionary<Sprite, Map>();

        /// <summary>Whether the picture could be read: it has rows of wood or metal.</summary>
        public static bool Knows(Sprite sprite) => Of(sprite) != null;

        /// <summary>Whether much of the weapon's length is wood. False for a picture not known.</summary>
        public static bool Hafted(Sprite sprite)
        {
            var map = Of(sprite);
            return map != null && map.Hafted;
        }

        /// <summary>The lowest and highest rows the weapon's picture fills.</summary>
        public static bool Span(Sprite sprite, out int below, out int above)
        {
            var map = Of(sprite);
            below = map != null ? map.Below : 0;
            above = map != null ? map.Above : 0;
            return map != null;
        }

        /// <summary>A world point on a drawn weapon as a pixel of its picture. False when it is off the picture.</summary>
        public static bool Pixel(SpriteRenderer look, Vector2 world, out Vector2 px)
        {
            px = default;
            var sprite = look != null ? look.sprite : null;
            if (sprite == null) return false;
            Vector2 local = look.transform.InverseTransformPoint(world);
            if (look.flipX) local.x = -local.x;
            if (look.flipY) local.y = -local.y;
            px = local * sprite.pixelsPerUnit + sprite.pivot;
            return px.x >= 0f && px.y >= 0f && px.x < sprite.rect.width && px.y < sprite.rect.height;
        }

        /// <summary>
        /// What the weapon is made of where a world point lies on it, and how far along it that is
        /// (0 at the lowest row, 1 at the highest). The rows are read in the picture's own frame, so
        /// the blade angle it is held at does not change the answer; a point past either end is
        /// taken as the end row.
        /// </summary>
        public static Stuff At(SpriteRenderer look, Vector2 world, float bladeAngle, out float along)
        {
            along = 0f;
            var sprite = look != null ? look.sprite : null;
            var map = Of(sprite);
            if (map == null) return Stuff.None;
            Pixel(look, world, out Vector2 px);
            int row = Mathf.Clamp(Mathf.RoundToInt(px.y), map.Below, map.Above);
            along = map.Above > map.Below ? (row - map.Below) / (float)(map.Above - map.Below) : 0f;
            return map.Rows[row];
        }

        /// <summary>The name of the whole the picture was cut from, and the rows cut from below it so far.</summary>
        public static string BaseName(Sprite sprite, out int cutEnd)
        {
            cutEnd = 0;
            string name = sprite != null ? sprite.name : "";
            int mark = name.LastIndexOf(CutMark, System.StringComparison.Ordinal);
            if (mark < 0 || !int.TryParse(name.Substring(mark + CutMark.Length), out cutEnd)) { cutEnd = 0; return name; }
            return name.Substring(0, mark);
        }

        /// <summary>The name for a piece of this picture with these rows cut from below it.</summary>
        public static string CutName(Sprite sprite, int cutRows)
        {
            string whole = BaseName(sprite, out int cutEnd);
            return whole + CutMark + (cutEnd + cutRows);
        }

        static Map Of(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null) return null;
            if (Maps.TryGetValue(sprite, out var known)) return known;
            Map map = Read(sprite);
            Maps[sprite] = map;
            return map;
        }

        /// <summary>Each row takes the stuff most of its pixels are: brown for wood, grey for metal.</summary>
        static Map Read(Sprite sprite)
        {
            Color32[] pixels = Environment.WoodChunk.ReadRaw(sprite, out int w, out int h);
            if (pixels == null || w <= 0 || h <= 0) return null;
            var map = new Map { Rows = new Stuff[h] };
            int wood = 0;
            for (int y = 0; y < h; y++)
            {
                int woodPixels = 0, metalPixels = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = pixels[y * w + x];
                    if (c.a < 128) continue;
                    int hi = Mathf.Max(c.r, Mathf.Max(c.g, c.b)), lo = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
                    if (c.r > c.b + 20 && c.r >= c.g && hi - lo > 30) woodPixels++;
                    else if (hi - lo <= 30 && hi > 50) metalPixels++;
                }
                if (woodPixels == 0 && metalPixels == 0) continue;
                map.Rows[y] = woodPixels > metalPixels ? Stuff.Wood : Stuff.Metal;
                if (map.Rows[y] == Stuff.Wood) wood++;
                if (map.Below < 0) map.Below = y;
                map.Above = y;
            }
            if (map.Below < 0) return null;
            map.Hafted = wood >= (map.Above - map.Below + 1) * HaftedShare;
            return map;
        }
    }
}
