using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// A reusable framebuffer for pictures that are remade every frame. Pixel (0,0) is the
    /// TOP-left, exactly where <see cref="PixelUI"/> draws. Callers keep one instance and hand it
    /// back to Fresh; Upload only talks to the GPU when the picture actually changed.
    /// </summary>
    public sealed class PixelPaint
    {
        public readonly int W, H;
        public readonly Color32[] Px;

        public PixelPaint(int w, int h)
        {
            // Sizes are clamped to at least 1, so the buffer is never empty.
            W = Mathf.Max(1, w); H = Mathf.Max(1, h);
            Px = new Color32[W * H];
        }

        /// <summary>The kept buffer cleared to transparent, recreated when the size changed (or it is null).</summary>
        public static PixelPaint Fresh(ref PixelPaint kept, int w, int h)
        {
            // Compares against the clamped size; otherwise a request for 0 would rebuild the
            // buffer on every call.
            if (kept == null || kept.W != Mathf.Max(1, w) || kept.H != Mathf.Max(1, h))
            {
                kept = new PixelPaint(w, h);
                return kept;
            }
            // Reuses the buffer, cleared to all-zero pixels.
            Array.Clear(kept.Px, 0, kept.Px.Length);
            return kept;
        }

        public bool In(int x, int y) => x >= 0 && y >= 0 && x < W && y < H;

        // The last hash sent to each texture, by object identity.
        static readonly Dictionary<Texture2D, ulong> Sent = new Dictionary<Texture2D, ulong>();
        /// <summary>
        /// Scratch list reused by each prune to avoid allocating.
        /// </summary>
        static readonly List<Texture2D> Gone = new List<Texture2D>();

        /// <summary>
        /// Copies a buffer built with row 0 at the TOP into a texture, doing the vertical flip
        /// every caller needs (Unity texels are bottom-up). Returns false without touching the GPU
        /// when the buffer is the picture the texture already shows.
        /// </summary>
        public static bool Upload(PixelPaint p, Texture2D texture, Color32[] flipped)
        {
            if (p == null || texture == null) return false;
            ulong hash = HashOf(p.Px);
            // Keyed per texture, so one picture shown in two textures is uploaded to each once.
            if (Sent.TryGetValue(texture, out ulong sent) && sent == hash) return false;

            // Textures come and go: bound the map instead of leaking one dead entry per
            // texture that ever existed.
            if (Sent.Count > 256)
            {
                Gone.Clear();
                foreach (var key in Sent.Keys) if (key == null) Gone.Add(key);
                foreach (var key in Gone) Sent.Remove(key);
            }
            Sent[texture] = hash;
            // Row y goes to row H-1-y. flipped must hold at least W*H pixels.
            for (int y = 0; y < p.H; y++)
                Array.Copy(p.Px, y * p.W, flipped, (p.H - 1 - y) * p.W, p.W);
            texture.SetPixelData(flipped, 0);
            texture.Apply(false);
            return true;
        }

        /// <summary>
        /// A 64-bit FNV-1a over the pixels, two at a time. Zero is never returned.
        /// </summary>
        public static ulong HashOf(Color32[] pixels)
        {
            // Pixels are read two at a time as 64-bit lanes, with an odd last pixel mixed in
            // alone. The length seeds the hash, so equal pixels in different sizes hash
            // differently. Hashes are compared only within the running process.
            ReadOnlySpan<ulong> lanes = MemoryMarshal.Cast<Color32, ulong>(pixels);
            ulong h = 0xCBF29CE484222325UL ^ (uint)pixels.Length;
            for (int i = 0; i < lanes.Length; i++) h = (h ^ lanes[i]) * 0x100000001B3UL;
            if ((pixels.Length & 1) == 1)
            {
                Color32 c = pixels[pixels.Length - 1];
                uint packed = (uint)(c.r | c.g << 8 | c.b << 16 | c.a << 24);
                h = (h ^ packed) * 0x100000001B3UL;
            }
            return h != 0 ? h : 1;
        }

        // Reads outside the buffer return transparent; writes outside it are dropped.
        public Color32 Get(int x, int y) => In(x, y) ? Px[y * W + x] : PixelUI.Clear;
        public void Set(int x, int y, Color32 c) { if (In(x, y)) Px[y * W + x] = c; }

        // Plain alpha over.
        public void Blend(int x, int y, Color32 c)
        {
            // A transparent source changes nothing; an opaque one replaces the pixel.
            if (!In(x, y) || c.a == 0) return;
            if (c.a == 255) { Px[y * W + x] = c; return; }
            int i = y * W + x;
            Color32 b = Px[i];
            if (b.a == 0) { Px[i] = c; return; }
            // Integer blend. For example, alpha 128 over an opaque pixel gives rest = 255*127/255
            // = 127 and sum = 255, weighting the colours 128 to 127.
            int a = c.a, rest = b.a * (255 - a) / 255, sum = a + rest;
            if (sum <= 0) return;
            Px[i] = new Color32((byte)((c.r * a + b.r * rest) / sum), (byte)((c.g * a + b.g * rest) / sum),
                                (byte)((c.b * a + b.b * rest) / sum), (byte)Mathf.Min(255, sum));
        }

        /// <summary>Solid rectangle, clipped to the buffer.</summary>
        public void Fill(int x, int y, int w, int h, Color32 c)
        {
            // A zero or negative width or height draws nothing.
            int x0 = Mathf.Max(0, x), x1 = Mathf.Min(W, x + w), y1 = Mathf.Min(H, y + h);
            if (x1 <= x0) return;
            for (int j = Mathf.Max(0, y); j < y1; j++)
                Array.Fill(Px, c, j * W + x0, x1 - x0);
        }

        /// <summary>A whole other buffer drawn over this one, pixel index for pixel index (alpha aware).</summary>
        public void Over(PixelPaint other)
        {
            Color32[] src = other.Px;
            // Pairs pixels by index, so it lines up only when both buffers share a width; extra
            // pixels in the longer one are ignored.
            int count = Mathf.Min(src.Length, Px.Length);
            for (int i = 0; i < count; i++)
            {
                Color32 c = src[i];
                if (c.a == 0) continue;
                if (c.a == 255) { Px[i] = c; continue; }
                Blend(i % W, i / W, c);
            }
        }

        public void HLine(int x, int y, int w, Color32 c) => Fill(x, y, w, 1, c);
        public void VLine(int x, int y, int h, Color32 c) => Fill(x, y, 1, h, c);

        /// <summary>Outline that keeps the corners <paramref name="cut"/> pixels in, clipped to the buffer.</summary>
        public void Frame(int x, int y, int w, int h, Color32 c, int cut = 1)
        {
            // With cut 1 the four corner pixels are left out; larger cuts add diagonal steps, e.g.
            // cut 3 adds (x+1,y+2) and (x+2,y+1) at the top-left.
            HLine(x + cut, y, w - 2 * cut, c);
            HLine(x + cut, y + h - 1, w - 2 * cut, c);
            VLine(x, y + cut, h - 2 * cut, c);
            VLine(x + w - 1, y + cut, h - 2 * cut, c);
            for (int t = 1; t < cut; t++)
            {
                Set(x + t, y + cut - t, c); Set(x + w - 1 - t, y + cut - t, c);
                Set(x + t, y + h - 1 - cut + t, c); Set(x + w - 1 - t, y + h - 1 - cut + t, c);
            }
        }

        /// <summary>Filled panel without outline, corners cut in by the same amount.</summary>
        public void Slab(int x, int y, int w, int h, Color32 c, int cut = 1)
        {
            for (int j = 0; j < h; j++)
            {
                // Indent is cut minus the distance to the nearer edge row; with cut 2, rows 0 and
                // 1 are indented 2 and 1, the rest 0.
                int indent = Mathf.Max(0, cut - Mathf.Min(j, h - 1 - j));
                HLine(x + indent, y + j, w - 2 * indent, c);
            }
        }

        /// <summary>Clears the corner steps so the buffer reads as rounded, the way the panels do.</summary>
        public void Round(int cut = 1)
        {
            // Clears a triangle of cut*(cut+1)/2 pixels at each corner; cut 2 clears (0,0), (1,0)
            // and (0,1).
            for (int j = 0; j < cut; j++)
                for (int i = 0; i < cut - j; i++)
                {
                    Set(i, j, PixelUI.Clear); Set(W - 1 - i, j, PixelUI.Clear);
                    Set(i, H - 1 - j, PixelUI.Clear); Set(W - 1 - i, H - 1 - j, PixelUI.Clear);
                }
        }

        /// <summary>Paints single pixels where the hash lands under <paramref name="share"/>; with <paramref name="onlyOver"/> only over painted pixels.</summary>
        public void Speckle(int x, int y, int w, int h, Color32 c, float share, int seed, bool onlyOver = true)
        {
            for (int j = Mathf.Max(0, y); j < Mathf.Min(H, y + h); j++)
                for (int i = Mathf.Max(0, x); i < Mathf.Min(W, x + w); i++)
                {
                    if (onlyOver && Px[j * W + i].a == 0) continue;
                    // The hash depends only on position and seed, so the same speckles appear
                    // every frame.
                    if (Hash(i, j, seed) < share) Px[j * W + i] = c;
                }
        }

        /// <summary>Every other pixel of a checker.</summary>
        public void Dither(int x, int y, int w, int h, Color32 c, int phase = 0)
        {
            for (int j = Mathf.Max(0, y); j < Mathf.Min(H, y + h); j++)
                for (int i = Mathf.Max(0, x); i < Mathf.Min(W, x + w); i++)
                    if (((i + j + phase) & 1) == 0) Px[j * W + i] = c;
        }

        /// <summary>
        /// Stamps a pattern given as one string per row, top row first ('#' ink, '.' fill, any other character leaves what is there).
        /// </summary>
        public void Pattern(string[] rows, int x, int y, Color32 ink, Color32 fill, bool flipX = false, bool flipY = false)
        {
            for (int ty = 0; ty < rows.Length; ty++)
            {
                string row = rows[flipY ? rows.Length - 1 - ty : ty];
                for (int tx = 0; tx < row.Length; tx++)
                {
                    // flipX mirrors within each row's own length, so rows of different lengths
                    // mirror about different centres.
                    char ch = row[flipX ? row.Length - 1 - tx : tx];
                    if (ch == '#') Set(x + tx, y + ty, ink);
                    else if (ch == '.') Set(x + tx, y + ty, fill);
                }
            }
        }

        /// <summary>A rectangle of the atlas painted exactly as it sits, alpha blend and translucent edges included.</summary>
        public void Piece(RectInt rect, int x, int y, bool flipX = false)
        {
            Color32[] kit = PixelUI.KitPixels(out int texW);
            for (int ky = 0; ky < rect.height; ky++)
            {
                // The atlas is stored bottom-up, so the rect's top row is read first. Indices
                // outside the atlas are skipped.
                int atlasY = rect.y + rect.height - 1 - ky;
                for (int kx = 0; kx < rect.width; kx++)
                {
                    int atlasIndex = atlasY * texW + rect.x + kx;
                    if (atlasIndex < 0 || atlasIndex >= kit.Length) continue;
                    Blend(flipX ? x + rect.width - 1 - kx : x + kx, y + ky, kit[atlasIndex]);
                }
            }
        }

        // Blends c wherever the mask's alpha is at least half; mask rows are read bottom-up.
        public void Mask(Color32[] mask, int maskWidth, int mx, int my, int mw, int mh, int x, int y, Color32 c)
        {
            for (int ky = 0; ky < mh; ky++)
            {
                // Mask rows are read bottom-up like the atlas. The colour is blended with its own
                // alpha, whatever the mask's alpha.
                int my2 = my + mh - 1 - ky;
                for (int kx = 0; kx < mw; kx++)
                {
                    int mi = my2 * maskWidth + mx + kx;
                    if (mi >= 0 && mi < mask.Length && mask[mi].a >= 128) Blend(x + kx, y + ky, c);
                }
            }
        }

        /// <summary>Another buffer drawn with its top-left at (x,y); pixels outside are left out and alpha blends.</summary>
        public void Paste(PixelPaint other, int x, int y)
        {
            for (int oy = 0; oy < other.H; oy++)
                for (int ox = 0; ox < other.W; ox++)
                    Blend(x + ox, y + oy, other.Px[oy * other.W + ox]);
        }

        /// <summary>The buffer as a freestanding point-filtered texture, no longer readable once made.</summary>
        public Texture2D Make()
        {
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var flipped = new Color32[Px.Length];
            // Same top-down to bottom-up flip as Upload. Apply(false, true) drops the CPU copy, so
            // the texture cannot be read back.
            for (int y = 0; y < H; y++) Array.Copy(Px, y * W, flipped, (H - 1 - y) * W, W);
            t.SetPixels32(flipped);
            t.Apply(false, true);
            return t;
        }

        // A value in 0..1 from an integer hash of the pixel and the seed.
        public static float Hash(int x, int y, int seed)
        {
            // The integer products wrap in C#'s default unchecked context. The low 24 bits divided
            // by 2^24 give a value from 0 up to just under 1.
            int h = x * 374761393 + y * 668265263 + seed * int.MaxValue;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (((h ^ (int)((uint)h >> 16)) & 0xFFFFFF)) / 16777216f;
        }

        public static Color32 Mix(Color32 a, Color32 b, float t) => Color32.Lerp(a, b, t);
    }
}
