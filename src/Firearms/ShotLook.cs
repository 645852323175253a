using System.Collections.Generic;
using UnityEngine;
using Core;

namespace Firearms
{
    /// <summary>
    /// What a round looks like in flight: a streak of light drawn along its track, or a picture
    /// set in its place, together with settings for its light and for what it does where it strikes.
    /// </summary>
    public class ShotLook : MonoBehaviour
    {
        /// <summary>
        /// Pixels to the world unit, as the guns are drawn, so the streak's length in pixels
        /// becomes world units here.
        /// </summary>
        public const float PixelsPerUnit = 40f;

        /// <summary>One sprite per look, so the same streak isn't rebuilt for every shot.</summary>
        static readonly Dictionary<(Color, Color, int, int), Sprite> Drawn = new();

        [Tooltip("Drawn instead of the streak: pointing right, its rightmost pixel at the round.")]
        public Sprite picture;

        public Sprite Sprite
        {
            get
            {
                if (picture != null) return picture;

                // The key holds only the streak settings, so every ShotLook with the same values
                // shares one sprite.
                var key = (colour, core, length, width);
                // A cached sprite that Unity has destroyed compares equal to null and is rebuilt.
                if (!Drawn.TryGetValue(key, out var sprite) || sprite == null)
                {
                    var texture = Streak(colour, core, length, width);
                    // HideAndDontSave keeps the texture and sprite out of saved scenes and from
                    // being unloaded as unused.
                    texture.hideFlags = HideFlags.HideAndDontSave;
                    // The pivot is at the last pixel along, which is where the round is.
                    sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                        new Vector2((texture.width - 0.5f) / texture.width, 0.5f), PixelsPerUnit, 0, SpriteMeshType.FullRect);
                    sprite.hideFlags = HideFlags.HideAndDontSave;
                    Drawn[key] = sprite;
                }
                return sprite;
            }
        }

        /// <summary>
        /// An 18-pixel streak is 0.45 units long. A picture uses its own pixels per unit.
        /// </summary>
        public float Length => Sprite.rect.width / Sprite.pixelsPerUnit;

        public Color colour = new Color(1f, 0.22f, 0.16f);

        [Tooltip("Its middle, hotter.")]
        public Color core = new Color(1f, 0.92f, 0.88f);

        [Tooltip("Pixels long, at 40 to a unit as the guns are drawn.")]
        [Range(1, 128)]
        public int length = 18;

        [Tooltip("Pixels wide.")]
        [Range(1, 16)]
        public int width = 3;

        [Tooltip("Over the night at its own brightness, with a soft halo of its colour; off, lit as everything is.")]
        public bool glow = true;

        [Tooltip("Units of light thrown round it; 0 for none.")]
        public float light = 2.5f;

        [Tooltip("How bright that light is in flight; where the round stops it flares to nearly twice this.")]
        [Range(0f, 8f)]
        public float lightStrength = 1.3f;

        [Header("Where it strikes (ShotStrike)")]
        [Tooltip("How big the burst of its colours is; 0 for none.")]
        [Range(0f, 3f)]
        public float burst = 1f;

        [Tooltip("Sparks of it thrown back the way it came.")]
        [Range(0, 32)]
        public int sparks = 8;

        [Tooltip("A scorch left on the ground a while.")]
        public bool scorch = true;

        [Tooltip("What the base's rounds knock off what they strike - chips, dirt, sparks, blood - as well.")]
        public bool debris = true;

        /// <summary>
        /// One material for every shot, made on demand: URP's unlit sprite shader, so the world's
        /// lighting doesn't reach the round and its colour is shown as it is.
        /// </summary>
        static Material _unlit;
        public static Material Unlit => _unlit != null ? _unlit
            : _unlit = new Material(Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default")) { name = "Shot", hideFlags = HideFlags.HideAndDontSave };

        /// <summary>
        /// A streak of colour on transparent: the hotter core colour along its middle rows towards
        /// the front, fading towards the tail, with the corners of its outer rows left clear.
        /// </summary>
        public static Texture2D Streak(Color colour, Color core, int length, int width)
        {
            // Clamped to the same ranges as the fields' sliders, since callers can pass any value.
            length = Mathf.Clamp(length, 1, 128);
            width = Mathf.Clamp(width, 1, 16);

            var texture = new Texture2D(length, width, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "Shot"
            };

            // New Color entries are clear, so skipped corner pixels stay transparent.
            var pixels = new Color[length * width];
            // 1 for a width of 3. For a width of 1 it is 0, which the test below guards.
            float across = (width - 1) * 0.5f;

            // With width 3 only the middle row runs hot, with 4 the middle two, and with 5 only
            // the middle one, as 0.5 isn't below 0.5.
            for (int y = 0; y < width; y++)
            {
                // Distance from the middle row, 0 to 1.
                float off = across > 0f ? Mathf.Abs(y - across) / across : 0f;

                // A sliver of a round is all 'core' - it has no middle to be hotter than.
                bool hot = width <= 2 || off < 0.5f;
                // How far along the core colour starts.
                float glow = width <= 2 ? 0.55f : 0.25f;

                // The outermost rows lose their end pixels, rounding the corners.
                bool tip = width > 2 && off > 0.99f;

                for (int x = 0; x < length; x++)
                {
                    if (tip && (x == 0 || x == length - 1)) continue;

                    // 0 at the tail and 1 at the front, where the pivot is. A one-pixel streak
                    // counts as all front.
                    float from = length > 1 ? x / (float)(length - 1) : 1f;

                    // Alpha runs from 35% at the tail to full from 60% along; at 30% along it is
                    // about 0.68.
                    var c = hot && from > glow ? core : colour;

                    // Fainter towards the tail.
                    c.a *= Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(from / 0.6f));

                    pixels[y * length + x] = c;
                }
            }

            texture.SetPixels(pixels);
            // Left readable and without mipmaps.
            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// A soft white ellipse, brightest in the middle, to be tinted and drawn as a round's halo.
        /// Made once and shared.
        /// </summary>
        static Sprite _halo;
        public static Sprite Halo()
        {
            // Unity's null check also catches a halo that was destroyed, which is then remade.
            if (_halo != null) return _halo;

            var texture = new Texture2D(64, 16, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "Shot Halo", hideFlags = HideFlags.HideAndDontSave
            };

            var pixels = new Color[64 * 16];

            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 64; x++)
                {
                    // dx and dy each span -1..1, so on a 64 by 16 texture the circle test draws a
                    // 4:1 ellipse, 1 by 0.25 units at 64 pixels a unit.
                    float dx = ((x + 0.5f) / 64f) * 2f - 1f;
                    float dy = ((y + 0.5f) / 16f) * 2f - 1f;
                    // Clamped so the corners past radius 1 are fully clear. Halfway out, alpha is
                    // 0.25.
                    float r = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                    float a = (1f - r) * (1f - r); // falling off towards the edge
                    pixels[y * 64 + x] = new Color(1, 1, 1, a);
                }

            texture.SetPixels(pixels);
            // Not readable afterwards, so the CPU copy of the pixels is released.
            texture.Apply(false, true);

            _halo = Sprite.Create(texture, new Rect(0, 0, 64, 16), new Vector2(0.5f, 0.5f), 64f, 0, SpriteMeshType.FullRect);
            _halo.hideFlags = HideFlags.HideAndDontSave;
            return _halo;
        }

    }
}
