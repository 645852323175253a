using System.Collections.Generic;
using Core;
using RP.Items;
using UI.Pixel;
using UnityEngine;

namespace RP.Camp
{
    /// <summary>The piece as it lies on the ground or comes off the spit: raw, done, burnt, rotten.</summary>
    public static class RoastLook
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Made.Clear();

        public enum Stage : byte { Underdone, Done, Burnt, Spoiled, Smoked }

        /// <summary>The colour each stage is tinted towards.</summary>
        public static Color Of(Stage stage)
        {
            return stage switch
            {
                Stage.Underdone => new Color(0.86f, 0.62f, 0.52f),
                Stage.Burnt => new Color(0.30f, 0.22f, 0.17f),
                Stage.Spoiled => new Color(0.55f, 0.6f, 0.42f),
                Stage.Smoked => new Color(0.62f, 0.42f, 0.26f),
                _ => new Color(0.74f, 0.50f, 0.30f),
            };
        }

        /// <summary>One pixel recoloured: its light and shade kept, lifted over the stage colour so
        /// the shape still reads, and the outline left where it is.</summary>
        public static Color32 Recolour(Color32 c, Stage stage)
        {
            if (c.a == 0) return c;
            Color tint = Of(stage);
            // Brightness with weights 0.3, 0.59 and 0.11 for red, green and blue. Shade runs from
            // 0.45 for black up to 1 for any brightness from about 0.61. A white pixel on Done
            // ends up 70% of the way to the full tint.
            float light = (0.3f * c.r + 0.59f * c.g + 0.11f * c.b) / 255f;
            float shade = Mathf.Clamp01(0.45f + light * 0.9f);
            Color o = Color.Lerp(c, tint * shade, 0.7f);
            return new Color32((byte)(o.r * 255f), (byte)(o.g * 255f), (byte)(o.b * 255f), c.a);
        }

        /// <summary>The same sprite with its colours tinted to the stage, made once and kept.</summary>
        static readonly Dictionary<(Sprite, Stage), Sprite> Made
            = new Dictionary<(Sprite, Stage), Sprite>();

        public static Sprite Of(Sprite raw, Stage stage)
        {
            if (raw == null || Headless.Active) return raw;
            // A sprite whose pixels could not be read is stored as null, so it is not tried again
            // and comes back untinted.
            if (Made.TryGetValue((raw, stage), out var done)) return done != null ? done : raw;
            var p = PixelUI.Pixels(raw);
            if (p == null) { Made[(raw, stage)] = null; return raw; }
            var px = new Color32[p.W * p.H];
            for (int y = 0; y < p.H; y++)
                for (int x = 0; x < p.W; x++)
                    px[(p.H - 1 - y) * p.W + x] = Recolour(p.Px[y * p.W + x], stage);
            var t = new Texture2D(p.W, p.H, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            t.SetPixels32(px);
            // No mipmaps, and the CPU copy is released once it is uploaded.
            t.Apply(false, true);
            // Sprite.pivot is in pixels but Sprite.Create wants a fraction of the size. Max(1)
            // keeps a zero-sized rect from dividing by zero.
            var pivot = new Vector2(raw.pivot.x / Mathf.Max(1f, raw.rect.width), raw.pivot.y / Mathf.Max(1f, raw.rect.height));
            done = Sprite.Create(t, new Rect(0, 0, p.W, p.H), pivot, raw.pixelsPerUnit);
            done.name = raw.name + " " + stage;
            Made[(raw, stage)] = done;
            return done;
        }

        /// <summary>What the doneness meter reads as, or null before it is underdone.</summary>
        public static Stage? AtDoneness(float done)
        {
            return Cookery.Stage(done) switch
            {
                Doneness.Underdone => Stage.Underdone,
                Doneness.Done => Stage.Done,
                Doneness.Burnt or Doneness.Lost => Stage.Burnt,
                _ => null,
            };
        }
    }
}
