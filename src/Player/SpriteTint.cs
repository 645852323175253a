using System.Collections.Generic;
using UI.Pixel;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// The average colour of a sprite - food drops paint so the pickup reads as what it is.
    /// The weight is the ALPHA of each pixel, so only what covers the sprite counts. Readable
    /// textures are read directly; others use the pixels kept for the sprite, or a GPU read.
    /// </summary>
    public static class SpriteTint
    {
        private static readonly Dictionary<Sprite, Color> Cache = new Dictionary<Sprite, Color>();

        /// <summary>
        /// Runs at the start of every play session, so the cache is emptied even when statics
        /// survive between plays.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Cache.Clear();   // sprites are per-scene assets: a Sprite here would outlive the scene.
        }

        /// <summary>Fallback only for a null or unreadable sprite.</summary>
        public static Color Average(Sprite sprite, Color fallback)
        {
            if (sprite == null || sprite.texture == null) return fallback;
            // Keyed by the Sprite reference. Whatever is first stored for a sprite, fallback
            // included, is returned from then on, whatever fallback later calls pass.
            if (Cache.TryGetValue(sprite, out var known)) return known;
            var texture = sprite.texture;

            // textureRect, not rect: in a packed atlas the sprite's pixels sit where it was
            // packed. Where textureRect cannot be given, rect is used instead.
            Rect rect;
            try { rect = sprite.textureRect; }
            catch { rect = sprite.rect; }
            var value = texture.isReadable ? FromPixels(texture, rect) : FromKept(sprite, texture, rect);
            // Weighted gives zero alpha only when the pixels read have almost no coverage at all.
            if (value.a <= 0f)
            {
                Debug.LogWarning($"[Sprite Tint] could not read the colour of '{sprite.name}' - using the fallback.");
                value = fallback;
            }
            // Stored opaque whatever alpha the fallback had.
            value.a = 1f;
            Cache[sprite] = value;
            return value;
        }

        static Color FromPixels(Texture2D texture, Rect rect)
        {
            try { return Weighted(texture.GetPixels((int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height)); }
            catch { return FromGpu(texture, rect); }   // crunched textures cannot be decoded off the GPU
        }

        /// <summary>
        /// The pixels Pixel UI kept for the sprite; without them, a GPU read.
        /// </summary>
        static Color FromKept(Sprite sprite, Texture2D texture, Rect rect)
        {
            var kept = PixelUI.Raw(sprite, out int w, out int h);
            if (kept == null) return FromGpu(texture, rect);
            var pixels = new Color[kept.Length];
            for (int i = 0; i < kept.Length; i++) pixels[i] = kept[i];
            return Weighted(pixels);
        }

        static Color FromGpu(Texture2D texture, Rect rect)
        {
            // Only 16 by 16 are read back, so the GPU path averages 256 samples. The blit's scale
            // and offset map just the sprite's rect into it: a 64-wide rect at x 128 in a 256-wide
            // texture gives scale 0.25 and offset 0.5.
            var temp = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGB32);
            // ReadPixels reads from the active render texture, so it is swapped in and the earlier
            // one put back.
            var was = RenderTexture.active;
            Graphics.Blit(texture, temp, new Vector2(rect.width / texture.width, rect.height / texture.height),
                          new Vector2(rect.x / texture.width, rect.y / texture.height));
            RenderTexture.active = temp;
            var small = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            small.ReadPixels(new Rect(0, 0, 16, 16), 0, 0);
            small.Apply();
            RenderTexture.active = was;
            RenderTexture.ReleaseTemporary(temp);
            var pixels = small.GetPixels();
            Object.Destroy(small);
            return Weighted(pixels);
        }

        static Color Weighted(Color[] pixels)
        {
            var sum = Color.clear;
            float weight = 0f;
            foreach (var p in pixels)
            {
                // Each pixel counts by its coverage: opaque red plus half-transparent blue sums to
                // (1, 0, 0.5) over a weight of 1.5, giving (0.67, 0, 0.33).
                sum += p * p.a;
                weight += p.a;
            }
            if (weight < 0.001f) return Color.clear;
            var avg = sum / weight;
            avg.a = 1f;     // the tint colours the food, the sprite supplies the alpha
            return avg;
        }
    }
}
