// Stand-in for a texture's memory: the texels of one image in a texture format, held on the CPU.
using System;

namespace UnityEngine
{
    /// <summary>
    /// One image's texels, row 0 at the bottom as Unity's are, in the bytes of its format.
    /// Texture2D and RenderTexture both keep theirs here, so blits, copies and readbacks between
    /// them move real pixels.
    /// </summary>
    internal sealed class PixelStore
    {
        internal int Width;
        internal int Height;
        internal TextureFormat Format;
        internal int Stride;
        internal byte[] Data;

        internal PixelStore(int width, int height, TextureFormat format)
        {
            Reset(width, height, format);
        }

        internal void Reset(int width, int height, TextureFormat format)
        {
            Width = Math.Max(0, width);
            Height = Math.Max(0, height);
            Format = format;
            Stride = PixelFormats.BytesPerPixel(format);
            Data = new byte[(long)Width * Height * Stride];
        }

        internal int Count
        {
            get { return Width * Height; }
        }

        internal int Offset(int x, int y)
        {
            return (y * Width + x) * Stride;
        }

        internal Color Get(int x, int y)
        {
            return PixelFormats.Read(Format, Data, Offset(x, y));
        }

        internal void Set(int x, int y, Color c)
        {
            PixelFormats.Write(Format, Data, Offset(x, y), c);
        }

        internal Color32 Get32(int x, int y)
        {
            return PixelFormats.Read32(Format, Data, Offset(x, y));
        }

        internal void Set32(int x, int y, Color32 c)
        {
            PixelFormats.Write32(Format, Data, Offset(x, y), c);
        }

        internal void Fill(Color c)
        {
            if (Count == 0)
            {
                return;
            }
            Set(0, 0, c);
            for (int i = Stride; i < Data.Length; i += Stride)
            {
                Buffer.BlockCopy(Data, 0, Data, i, Stride);
            }
        }

        /// <summary>A coordinate brought inside the image by a wrap mode.</summary>
        internal static int Wrap(int i, int size, TextureWrapMode mode)
        {
            if (size <= 0)
            {
                return 0;
            }
            switch (mode)
            {
                case TextureWrapMode.Repeat:
                    i %= size;
                    return i < 0 ? i + size : i;
                case TextureWrapMode.Mirror:
                {
                    int period = size * 2;
                    int m = i % period;
                    if (m < 0)
                    {
                        m += period;
                    }
                    return m < size ? m : period - 1 - m;
                }
                case TextureWrapMode.MirrorOnce:
                {
                    int m = i < 0 ? -i - 1 : i;
                    return Math.Min(m, size - 1);
                }
                default:
                    return i < 0 ? 0 : (i >= size ? size - 1 : i);
            }
        }

        /// <summary>The colour at texture coordinates (u, v), filtered and wrapped as a sampler would.</summary>
        internal Color Sample(float u, float v, FilterMode filter, TextureWrapMode wrapU, TextureWrapMode wrapV)
        {
            if (Count == 0)
            {
                return Color.clear;
            }
            float fx = u * Width - 0.5f;
            float fy = v * Height - 0.5f;
            if (filter == FilterMode.Point)
            {
                int px = Wrap((int)Math.Floor(fx + 0.5f), Width, wrapU);
                int py = Wrap((int)Math.Floor(fy + 0.5f), Height, wrapV);
                return Get(px, py);
            }
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            int ax = Wrap(x0, Width, wrapU);
            int bx = Wrap(x0 + 1, Width, wrapU);
            int ay = Wrap(y0, Height, wrapV);
            int by = Wrap(y0 + 1, Height, wrapV);
            Color bottom = Mix(Get(ax, ay), Get(bx, ay), tx);
            Color top = Mix(Get(ax, by), Get(bx, by), tx);
            return Mix(bottom, top, ty);
        }

        private static Color Mix(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>Copies a block of texels; the same format moves bytes, another converts each texel.</summary>
        internal static void Copy(PixelStore from, int fromX, int fromY, int width, int height, PixelStore to, int toX, int toY)
        {
            // Keep the block inside both images.
            if (fromX < 0) { width += fromX; toX -= fromX; fromX = 0; }
            if (fromY < 0) { height += fromY; toY -= fromY; fromY = 0; }
            if (toX < 0) { width += toX; fromX -= toX; toX = 0; }
            if (toY < 0) { height += toY; fromY -= toY; toY = 0; }
            width = Math.Min(width, Math.Min(from.Width - fromX, to.Width - toX));
            height = Math.Min(height, Math.Min(from.Height - fromY, to.Height - toY));
            if (width <= 0 || height <= 0)
            {
                return;
            }
            bool same = from.Format == to.Format;
            for (int row = 0; row < height; row++)
            {
                if (same)
                {
                    Buffer.BlockCopy(from.Data, from.Offset(fromX, fromY + row), to.Data, to.Offset(toX, toY + row), width * from.Stride);
                    continue;
                }
                for (int col = 0; col < width; col++)
                {
                    to.Set(toX + col, toY + row, from.Get(fromX + col, fromY + row));
                }
            }
        }

        /// <summary>Draws the source over the whole of this image, scaled to fit, as a plain blit does.</summary>
        internal void BlitFrom(PixelStore from, Vector2 scale, Vector2 offset, FilterMode filter, TextureWrapMode wrapU, TextureWrapMode wrapV)
        {
            bool whole = scale == Vector2.one && offset == Vector2.zero;
            if (whole && from.Width == Width && from.Height == Height)
            {
                Copy(from, 0, 0, Width, Height, this, 0, 0);
                return;
            }
            for (int y = 0; y < Height; y++)
            {
                float v = (y + 0.5f) / Height * scale.y + offset.y;
                for (int x = 0; x < Width; x++)
                {
                    float u = (x + 0.5f) / Width * scale.x + offset.x;
                    Set(x, y, from.Sample(u, v, filter, wrapU, wrapV));
                }
            }
        }
    }
}
