using System.IO;
using UnityEngine;


namespace Modding
{
    // The one rule of a picture mod: it draws exactly the pixels its base had,
    // in the same places. Everything else - where they sit on the texture, and
    // every point a sprite is measured from - falls out of that.
    public static class ModPictures
    {
        // The mod's texture, read from the file's bytes: point filtered,
        // clamped and unmipped.
        public static Texture2D Load(string path)
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = Path.GetFileNameWithoutExtension(path) };
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            if (!texture.LoadImage(File.ReadAllBytes(path)))
            {
                throw new ModProblem("\"" + Path.GetFileName(path) + "\" is not a PNG");
            }
            return texture;
        }


        // Where a pixel's middle is, in texture coordinates - which start at the
        // bottom, whatever a drawing program counts from.
        public static Vector2 Centre(Vector2Int pixel, int height)
        {
            // Rows counted from the top become y from the bottom: pixel (3, 0) in a 16-high
            // picture has its middle at (3.5, 15.5).
            return new Vector2(pixel.x + .5f, height - pixel.y - .5f);
        }


        // The pixel a place is in - Centre backwards.
        public static Vector2Int Pixel(Vector2 point, int height)
        {
            // (3.5, 15.5) at height 16 gives (3, 0) again. Points off the picture give pixels off
            // it, since nothing is clamped.
            return new Vector2Int(Mathf.FloorToInt(point.x), height - 1 - Mathf.FloorToInt(point.y));
        }


        // A sprite cut from a picture whole. The pivot is in the picture's pixels.
        public static Sprite Whole(Texture2D texture, Vector2 pivot, float pixelsPerUnit, string name)
        {
            Sprite sprite = Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(pivot.x / texture.width, pivot.y / texture.height),
                pixelsPerUnit, 0, SpriteMeshType.FullRect);
            sprite.name = name;
            return sprite;
        }


        // A sprite laid out exactly like the one it would replace, on a canvas like its base's - checked, because a
        // sprite cut from a canvas the wrong size shows half the right thing.
        public static Sprite CutLike(Texture2D texture, Sprite like, string name)
        {
            Rect rect = like.rect;
            // A cut spanning x 32 to 64 needs a texture at least 64 wide.
            if (rect.xMax > texture.width || rect.yMax > texture.height)
            {
                throw new ModProblem("\""
                    + texture.name + "\" is " + texture.width + "x" + texture.height
                    + "; it has to be laid out like the base's sheet, at least "
                    + Mathf.CeilToInt(rect.xMax) + "x" + Mathf.CeilToInt(rect.yMax));
            }
            Sprite sprite = Sprite.Create(texture, rect,
                new Vector2(like.pivot.x / rect.width, like.pivot.y / rect.height),
                like.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            sprite.name = name;
            return sprite;
        }


        // The smallest box holding everything the picture actually draws - what's left once its blank
        // rows and columns are cut off. None when it's blank.
        public static RectInt Opaque(Texture2D texture)
        {
            Color32[] pixels = texture.GetPixels32();
            int width = texture.width, height = texture.height;
            int left = width, bottom = height, right = -1, top = -1;
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    // GetPixels32 starts at the bottom row, so row is already a texture y. Any
                    // alpha above zero counts.
                    if (pixels[row * width + column].a > 0)
                    {
                        if (column < left) left = column;
                        if (column > right) right = column;
                        if (row < bottom) bottom = row;
                        if (row > top) top = row;
                    }
                }
            }
            // right is still -1 only when no pixel had any alpha.
            if (right < 0) return new RectInt(0, 0, 0, 0);
            return new RectInt(left, bottom, right - left + 1, top - bottom + 1);
        }
    }
}
