using System.Collections.Generic;
using Core;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// Worked buckler faces: forms and tints painted over the face the artist
    /// drew, so nothing new is drawn.
    /// </summary>
    public static class BucklerLook
    {
        public static readonly string[] Names =
            { "Plain", "Ringed", "Fluted", "Brass rivets", "Spiked boss" };

        // The level each form needs.
        private static readonly int[] Levels = { 1, 4, 10, 16, 24 };
        public static int Count => Names.Length;
        /// <summary>
        /// An out-of-range form clamps to the nearest one.
        /// </summary>
        public static string Name(int make) => Names[Mathf.Clamp(make, 0, Names.Length - 1)];
        /// <summary>
        /// Plain and out-of-range forms need level 1. For example, Level(3) is 16.
        /// </summary>
        public static int Level(int make) => make > 0 && make < Levels.Length ? Levels[make] : 1;

        /// <summary>The two tints it takes, named, in the order the bytes hold them.</summary>
        public static readonly string[] TintNames = { "Steel", "Brass" };

        /// <summary>
        /// Whether a shield is the buckler, and so takes a form.
        /// </summary>
        public static bool Takes(int shield) => shield >= 0 && shield < BrawlKit.Shields.Length
            && BrawlKit.Shields[shield] == "BucklerShield";

        // One painted face per plain sprite, form and tint, made once and
        // cached; Origin maps each made face back to its plain one.
        private static readonly Dictionary<string, Sprite> Painted = new Dictionary<string, Sprite>();
        private static readonly Dictionary<Sprite, Sprite> Origin = new Dictionary<Sprite, Sprite>();

        private static readonly Color32 Brass = new Color32(232, 191, 92, 255);
        private static readonly Color32 BrassDark = new Color32(150, 104, 40, 255);
        private static readonly Color32 Shine = new Color32(251, 250, 244, 255);
        private static readonly Color32 Ink = new Color32(42, 33, 29, 255);

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Painted.Clear();
            Origin.Clear();
        }

        /// <summary>
        /// The plain face of a buckler, whichever form it is now wearing, so one
        /// form does not go on top of another and a new spawn starts from plain.
        /// </summary>
        public static Sprite PlainOf(Sprite s)
            => s != null && Origin.TryGetValue(s, out var o) ? o : s;

        public static Sprite Paint(Sprite plain, int make, byte[] tints)
        {
            // Headless runs and null sprites get back exactly what was passed.
            if (plain == null || Core.Headless.Active) return plain;
            // Working from the plain face keeps forms from stacking, and it also keys the cache.
            plain = PlainOf(plain);
            // No form and no tint leaves the face as read.
            byte steel = tints != null && tints.Length > 0 ? tints[0] : (byte)0;
            byte brass = tints != null && tints.Length > 1 ? tints[1] : (byte)0;
            make = Mathf.Clamp(make, 0, Names.Length - 1);
            // This case returns the plain sprite itself and caches nothing.
            if (make == 0 && steel == 0 && brass == 0) return plain;

            // The separators keep steel 1 brass 23 apart from steel 12 brass 3.
            string key = plain.GetEntityId() + "|" + make + "|" + steel + "." + brass;
            // Unity objects that were destroyed compare equal to null, so such an entry is made
            // again.
            if (Painted.TryGetValue(key, out var done) && done != null) return done;

            Sprite worked = plain;
            if (make != 0)
            {
                // Clone lets Work edit its own copy rather than the array SpritePixels handed
                // back.
                var px = (Color32[])Heraldry.SpritePixels(plain, out int w, out int h).Clone();
                Work(px, w, h, make);
                worked = Heraldry.MakeSprite(plain, px, w, h, " worked");
            }
            // The tints go over that, with nothing in the middle slot.
            var painted = Finish.PaintWeapon(worked, new[] { steel, (byte)0, brass });
            Painted[key] = painted;
            // Mapping the result to its plain face is what lets PlainOf undo it later.
            Origin[painted] = plain;
            // The worked middle step is mapped too, unless it is the plain face (make 0) or the
            // final sprite.
            if (worked != plain && worked != painted) Origin[worked] = plain;
            return painted;
        }

        /// <summary>
        /// Works a form into the face by shading its steel pixels, the light
        /// and grey ones, measured from the middle of what is drawn. Plain
        /// leaves it as it is.
        /// </summary>
        static void Work(Color32[] px, int w, int h, int make)
        {
            // The bounding box covers pixels with alpha 8 or more. Every radius below is measured
            // against it.
            int minX = w, maxX = -1, minY = h, maxY = -1;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                if (px[y * w + x].a >= 8)
                {
                    minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                    minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
                }
            // A face with nothing drawn is left as is.
            if (maxX < 0) return;
            float cx = (minX + maxX) / 2f, cy = (minY + maxY) / 2f;
            // half is the larger half-extent, at least 1. For example, a box from 0 to 31 gives
            // 15.5, so r reaches about 1 at the rim.
            float half = Mathf.Max(1f, Mathf.Max(maxX - minX, maxY - minY) / 2f);
            // The steel test reads this snapshot, so pixels already shaded in this pass still
            // count as steel.
            var was = (Color32[])px.Clone();
            bool Steel(int x, int y)
            {
                if (x < 0 || y < 0 || x >= w || y >= h) return false;
                var c = was[y * w + x];
                if (c.a < 8) return false;
                Color.RGBToHSV(c, out _, out float s, out float v);
                // Steel means light and grey: value at least 0.3 and saturation below 0.2.
                return v >= 0.3f && s < 0.2f;
            }
            // Scales the pixel's colour up or down from what it is now.
            void Shade(int x, int y, float k)
            {
                var c = px[y * w + x];
                // Each channel is clamped. For example, 200 × 1.32 = 264 becomes 255.
                px[y * w + x] = new Color32(
                    (byte)Mathf.Clamp(c.r * k, 0f, 255f),
                    (byte)Mathf.Clamp(c.g * k, 0f, 255f),
                    (byte)Mathf.Clamp(c.b * k, 0f, 255f), c.a);
            }
            switch (make)
            {
                case 1: // Ringed: two raised rings, shaded by side.
                    for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                    {
                        if (!Steel(x, y)) continue;
                        // Adding .5 measures from the pixel's centre.
                        float dx = x + .5f - cx, dy = y + .5f - cy;
                        float r = Mathf.Sqrt(dx * dx + dy * dy) / half;
                        foreach (float rr in new[] { .52f, .78f })
                        {
                            // The bands are ±0.08 around 0.52 and 0.78. They never overlap, so a
                            // pixel is shaded at most once.
                            if (Mathf.Abs(r - rr) > .08f) continue;
                            // Up and left takes the light, down and right the
                            // shadow.
                            bool lit = -dx + dy > 0;
                            Shade(x, y, lit ? 1.32f : .62f);
                        }
                    }
                    break;
                case 2: // Fluted: six radial lobes between the boss and the rim.
                    for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                    {
                        if (!Steel(x, y)) continue;
                        float dx = x + .5f - cx, dy = y + .5f - cy;
                        float r = Mathf.Sqrt(dx * dx + dy * dy) / half;
                        if (r < .36f || r > .86f) continue;
                        float a = Mathf.Atan2(dy, dx);
                        // cos(6a) flips sign every 30°, which gives six bright and six dark
                        // sectors.
                        Shade(x, y, Mathf.Cos(a * 6) > 0 ? 1.16f : .8f);
                    }
                    break;
                case 3: // Brass rivets: eight studs in a ring, each with a
                        // dark pixel beside it.
                    for (int k = 0; k < 8; k++)
                    {
                        // The eight studs sit at 22.5° plus k·45°, at 0.7 of half. A stud that
                        // lands off steel is skipped.
                        float a = k * Mathf.PI / 4f + Mathf.PI / 8f;
                        int x = Mathf.FloorToInt(cx + Mathf.Cos(a) * half * .7f);
                        int y = Mathf.FloorToInt(cy + Mathf.Sin(a) * half * .7f);
                        if (!Steel(x, y)) continue;
                        px[y * w + x] = Brass;
                        // Steel returns false outside the image, so the neighbour write stays in
                        // bounds.
                        if (Steel(x + 1, y - 1)) px[(y - 1) * w + x + 1] = BrassDark;
                    }
                    break;
                case 4: // Spiked boss: a star at the boss's centre.
                    {
                        int ox = Mathf.FloorToInt(cx), oy = Mathf.FloorToInt(cy);
                        // The star is drawn only when the centre pixel was drawn on the plain
                        // face.
                        if (ox >= 0 && oy >= 0 && ox < w && oy < h && was[oy * w + ox].a >= 8)
                        {
                            px[oy * w + ox] = Shine;
                            if (ox + 1 < w && oy - 1 >= 0 && was[(oy - 1) * w + ox + 1].a >= 8)
                                px[(oy - 1) * w + ox + 1] = Ink;
                            // And a shade beside its glint.
                            if (ox + 2 < w && oy - 2 >= 0 && Steel(ox + 2, oy - 2))
                                Shade(ox + 2, oy - 2, .6f);
                        }
                    }
                    break;
            }
        }

        /// <summary>Dresses every buckler on a body with the harness's form.</summary>
        public static void On(GameObject body, int make, byte[] tints)
        {
            if (body == null || Core.Headless.Active) return;
            // Passing true includes inactive children, so hidden shields are dressed too.
            foreach (var shield in body.GetComponentsInChildren<Player.Shield>(true))
                if (shield.canParry && shield.BareFront != null
                    && PaintedFor.Claim(shield.gameObject, body))
                {
                    var face = Paint(PlainOf(shield.BareFront), make, tints);
                    // Reface runs only when the painted face differs from the bare one.
                    if (face != null && face != shield.BareFront) shield.Reface(face);
                }
        }
    }
}
