// Stand-in for Unity's Texture2D: a 2D image whose pixels live on the CPU, read and written exactly as Unity's are.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Texels are kept in the bytes of the texture's format, row 0 at the bottom; Get/SetPixel(s)
    /// convert as Unity does, GetPixelData and GetRawTextureData&lt;T&gt; are views on those bytes, and
    /// Apply has nothing to upload. Only the top mip level is held; lower ones are made on request.
    /// </summary>
    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private static Texture2D _black;
        private static Texture2D _gray;
        private static Texture2D _linearGray;
        private static Texture2D _red;
        private static Texture2D _normal;

        internal PixelStore _pixels;
        internal bool _mipChain;
        internal bool _readable = true;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain, linear, false)
        {
        }

        /// <summary>
        /// createUninitialized is ignored: the store is always freshly made, where Unity may leave
        /// the contents undefined.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear, bool createUninitialized)
        {
            Make(width, height, textureFormat, mipChain, linear);
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            // Any mipCount other than 1 gives the full chain here, while Unity makes exactly the
            // number of levels asked for.
            Make(width, height, textureFormat, mipCount != 1, linear);
        }

        public Texture2D(int width, int height, GraphicsFormat format, Experimental.Rendering.TextureCreationFlags flags)
        {
            Make(width, height, PixelFormats.FormatOf(format), (flags & Experimental.Rendering.TextureCreationFlags.MipChain) != 0, !GraphicsFormatUtility.IsSRGBFormat(format));
        }

        private void Make(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0)
            {
                throw new UnityException("Failed to create texture because of invalid parameters.");
            }
            if (!PixelFormats.IsSupported(format))
            {
                throw new ArgumentException("Texture format " + format + " is not supported by the stand-in engine.");
            }
            _pixels = new PixelStore(width, height, format);
            _mipChain = mipChain;
            _linear = linear;
        }

        internal override PixelStore Pixels
        {
            get { return _pixels; }
        }

        public TextureFormat format
        {
            get { return _pixels.Format; }
        }

        public override bool isReadable
        {
            get { return _readable; }
        }

        public override int mipmapCount
        {
            get
            {
                if (!_mipChain)
                {
                    return 1;
                }
                int count = 1;
                for (int size = Math.Max(width, height); size > 1; size >>= 1)
                {
                    count++;
                }
                return count;
            }
        }

        public static Texture2D whiteTexture
        {
            get { return Stock(ref _white, "UnityWhite", new Color(1f, 1f, 1f, 1f)); }
        }

        public static Texture2D blackTexture
        {
            get { return Stock(ref _black, "UnityBlack", new Color(0f, 0f, 0f, 0f)); }
        }

        private static Texture2D Stock(ref Texture2D kept, string name, Color color)
        {
            if (kept is null || kept._destroyed)
            {
                kept = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.HideAndDontSave };
                kept._pixels.Fill(color);
                kept._readable = false;
            }
            return kept;
        }

        private void CheckReadable()
        {
            if (!_readable)
            {
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
            }
        }

        private void CheckMip(int mipLevel)
        {
            if (mipLevel < 0 || mipLevel >= mipmapCount)
            {
                throw new ArgumentException("Invalid mip level " + mipLevel + ".");
            }
        }

        /// <summary>The pixels of a mip level: the held image for 0, a box-filtered copy below it.</summary>
        private PixelStore Level(int mipLevel)
        {
            CheckMip(mipLevel);
            // Lower levels are rebuilt from level 0 on every read, so they follow edits at once,
            // even before Apply; Unity stores each level and regenerates them on Apply. For
            // example, reading mip 2 of a 4x4 texture averages twice, 4x4 to 2x2 to 1x1.
            PixelStore level = _pixels;
            for (int i = 0; i < mipLevel; i++)
            {
                int w = Math.Max(1, level.Width / 2);
                int h = Math.Max(1, level.Height / 2);
                var smaller = new PixelStore(w, h, level.Format);
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int x0 = Math.Min(x * 2, level.Width - 1), x1 = Math.Min(x * 2 + 1, level.Width - 1);
                        int y0 = Math.Min(y * 2, level.Height - 1), y1 = Math.Min(y * 2 + 1, level.Height - 1);
                        Color sum = level.Get(x0, y0) + level.Get(x1, y0) + level.Get(x0, y1) + level.Get(x1, y1);
                        smaller.Set(x, y, sum * 0.25f);
                    }
                }
                level = smaller;
            }
            return level;
        }

        // ---------------------------------------------------------------- single pixels

        public Color GetPixel(int x, int y)
        {
            return GetPixel(x, y, 0);
        }

        public Color GetPixel(int x, int y, int mipLevel)
        {
            CheckReadable();
            PixelStore level = Level(mipLevel);
            return level.Get(PixelStore.Wrap(x, level.Width, _wrapU), PixelStore.Wrap(y, level.Height, _wrapV));
        }

        public Color GetPixelBilinear(float u, float v)
        {
            return GetPixelBilinear(u, v, 0);
        }

        public Color GetPixelBilinear(float u, float v, int mipLevel)
        {
            CheckReadable();
            return Level(mipLevel).Sample(u, v, FilterMode.Bilinear, _wrapU, _wrapV);
        }

        public void SetPixel(int x, int y, Color color)
        {
            SetPixel(x, y, color, 0);
        }

        public void SetPixel(int x, int y, Color color, int mipLevel)
        {
            CheckReadable();
            CheckMip(mipLevel);
            // Writes to levels above 0 are dropped here because only level 0 is held; Unity writes
            // into that mip level. The block SetPixels and SetPixels32 overloads do the same.
            if (mipLevel > 0)
            {
                return;
            }
            _pixels.Set(PixelStore.Wrap(x, _pixels.Width, _wrapU), PixelStore.Wrap(y, _pixels.Height, _wrapV), color);
        }

        // ---------------------------------------------------------------- blocks

        public Color[] GetPixels()
        {
            return GetPixels(0);
        }

        public Color[] GetPixels(int miplevel)
        {
            CheckReadable();
            PixelStore level = Level(miplevel);
            return GetBlock(level, 0, 0, level.Width, level.Height);
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            return GetPixels(x, y, blockWidth, blockHeight, 0);
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel)
        {
            CheckReadable();
            PixelStore level = Level(miplevel);
            CheckBlock(level, x, y, blockWidth, blockHeight);
            return GetBlock(level, x, y, blockWidth, blockHeight);
        }

        private static Color[] GetBlock(PixelStore level, int x, int y, int w, int h)
        {
            var colors = new Color[w * h];
            int i = 0;
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    colors[i++] = level.Get(x + col, y + row);
                }
            }
            return colors;
        }

        public Color32[] GetPixels32()
        {
            return GetPixels32(0);
        }

        public Color32[] GetPixels32(int miplevel)
        {
            CheckReadable();
            return ReadAll32(Level(miplevel));
        }

        internal static Color32[] ReadAll32(PixelStore level)
        {
            var colors = new Color32[level.Count];
            if (level.Format == TextureFormat.RGBA32)
            {
                level.Data.AsSpan(0, colors.Length * 4).CopyTo(MemoryMarshal.AsBytes(colors.AsSpan()));
                return colors;
            }
            for (int i = 0, offset = 0; i < colors.Length; i++, offset += level.Stride)
            {
                colors[i] = PixelFormats.Read32(level.Format, level.Data, offset);
            }
            return colors;
        }

        /// <summary>For the engine's own parts (a screen grab, say): the pixels whether or not scripts may read them.</summary>
        internal Color32[] EngineRead32()
        {
            return ReadAll32(_pixels);
        }

        public void SetPixels(Color[] colors)
        {
            SetPixels(colors, 0);
        }

        public void SetPixels(Color[] colors, int miplevel)
        {
            CheckReadable();
            CheckMip(miplevel);
            if (colors == null)
            {
                throw new ArgumentNullException(nameof(colors));
            }
            if (miplevel > 0)
            {
                return;
            }
            SetBlock(0, 0, _pixels.Width, _pixels.Height, colors, "SetPixels");
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            SetPixels(x, y, blockWidth, blockHeight, colors, 0);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel)
        {
            CheckReadable();
            CheckMip(miplevel);
            if (colors == null)
            {
                throw new ArgumentNullException(nameof(colors));
            }
            if (miplevel > 0)
            {
                return;
            }
            CheckBlock(_pixels, x, y, blockWidth, blockHeight);
            SetBlock(x, y, blockWidth, blockHeight, colors, "SetPixels");
        }

        private void SetBlock(int x, int y, int w, int h, Color[] colors, string what)
        {
            if (colors.Length < w * h)
            {
                throw new ArgumentException("Texture2D." + what + ": size of data to be filled was larger than the size of data passed in (" + colors.Length + " < " + (w * h) + ").");
            }
            int i = 0;
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    _pixels.Set(x + col, y + row, colors[i++]);
                }
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            SetPixels32(colors, 0);
        }

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            CheckReadable();
            CheckMip(miplevel);
            if (colors == null)
            {
                throw new ArgumentNullException(nameof(colors));
            }
            if (miplevel > 0)
            {
                return;
            }
            SetBlock32(0, 0, _pixels.Width, _pixels.Height, colors);
        }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            SetPixels32(x, y, blockWidth, blockHeight, colors, 0);
        }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel)
        {
            CheckReadable();
            CheckMip(miplevel);
            if (colors == null)
            {
                throw new ArgumentNullException(nameof(colors));
            }
            if (miplevel > 0)
            {
                return;
            }
            CheckBlock(_pixels, x, y, blockWidth, blockHeight);
            SetBlock32(x, y, blockWidth, blockHeight, colors);
        }

        private void SetBlock32(int x, int y, int w, int h, Color32[] colors)
        {
            if (colors.Length < w * h)
            {
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data passed in (" + colors.Length + " < " + (w * h) + ").");
            }
            if (_pixels.Format == TextureFormat.RGBA32 && x == 0 && w == _pixels.Width)
            {
                MemoryMarshal.AsBytes(colors.AsSpan(0, w * h)).CopyTo(_pixels.Data.AsSpan(_pixels.Offset(0, y)));
                return;
            }
            int i = 0;
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    _pixels.Set32(x + col, y + row, colors[i++]);
                }
            }
        }

        private static void CheckBlock(PixelStore level, int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > level.Width || y + h > level.Height)
            {
                throw new ArgumentException("Texture rectangle is out of bounds (" + x + " + " + w + " > " + level.Width + " or " + y + " + " + h + " > " + level.Height + ").");
            }
        }

        // ---------------------------------------------------------------- raw data

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            SetPixelBytes(MemoryMarshal.AsBytes(data.AsSpan(Math.Min(sourceDataStartIndex, data.Length))), mipLevel);
        }

        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            SetPixelBytes(MemoryMarshal.AsBytes(data.AsReadOnlySpan().Slice(Math.Min(sourceDataStartIndex, data.Length))), mipLevel);
        }

        private void SetPixelBytes(ReadOnlySpan<byte> bytes, int mipLevel)
        {
            CheckReadable();
            CheckMip(mipLevel);
            // As with SetPixel, data for a lower mip level is discarded without error, where Unity
            // would store it in that level.
            if (mipLevel > 0)
            {
                return;
            }
            if (bytes.Length < _pixels.Data.Length)
            {
                throw new ArgumentException("SetPixelData: not enough data provided (" + bytes.Length + " bytes for " + _pixels.Data.Length + ").");
            }
            bytes.Slice(0, _pixels.Data.Length).CopyTo(_pixels.Data);
        }

        /// <summary>A view on the mip level's bytes read as <typeparamref name="T"/>: writes through it change the texture.</summary>
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            CheckReadable();
            CheckMip(mipLevel);
            if (mipLevel > 0)
            {
                // For lower levels the view wraps a freshly computed copy, so writes through it
                // never reach the texture, unlike level 0 and unlike Unity.
                return NativeArrayViews.Of<byte, T>(Level(mipLevel).Data);
            }
            return NativeArrayViews.Of<byte, T>(_pixels.Data);
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            LoadRaw(data);
        }

        public void LoadRawTextureData<T>(NativeArray<T> data) where T : struct
        {
            LoadRaw(MemoryMarshal.AsBytes(data.AsReadOnlySpan()));
        }

        public void LoadRawTextureData(IntPtr data, int size)
        {
            unsafe
            {
                LoadRaw(new ReadOnlySpan<byte>((void*)data, size));
            }
        }

        private void LoadRaw(ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length < _pixels.Data.Length)
            {
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            bytes.Slice(0, _pixels.Data.Length).CopyTo(_pixels.Data);
        }

        // ---------------------------------------------------------------- the rest

        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps)
        {
            Apply(updateMipmaps, false);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            // updateMipmaps is ignored, since lower levels are always recomputed when read; there
            // is no upload.
            Touched();
            if (makeNoLongerReadable)
            {
                _readable = false;
            }
        }

        public bool Reinitialize(int width, int height)
        {
            return Reinitialize(width, height, format, _mipChain);
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            if (width <= 0 || height <= 0 || !PixelFormats.IsSupported(format))
            {
                return false;
            }
            _pixels.Reset(width, height, format);
            _mipChain = hasMipMap;
            return true;
        }

        public bool Resize(int width, int height)
        {
            return Reinitialize(width, height);
        }

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            return Reinitialize(width, height, format, hasMipMap);
        }

        /// <summary>Reads a block of the active render texture (the screen when none is) into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            ReadPixels(source, destX, destY, true);
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            RenderTexture active = RenderTexture.active;
            Texture2D screen = active == null ? ScreenCapture.Grab() : null;
            PixelStore from = active != null ? active.Pixels : screen._pixels;
            // recalculateMipMaps is ignored for the same reason: mip levels are derived from level
            // 0 whenever they are read.
            PixelStore.Copy(from, (int)source.x, (int)source.y, (int)source.width, (int)source.height, _pixels, destX, destY);
            if (screen is not null)
            {
                DestroyImmediate(screen);
            }
        }

        /// <summary>Puts a decoded image in place of the texture's contents (what LoadImage does once the file is read).</summary>
        internal void Replace(PixelStore image, bool markNonReadable)
        {
            _pixels = image;
            _readable = !markNonReadable;
            Touched();
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    [System.Flags]
    public enum TextureCreationFlags
    {
        None = 0,
        MipChain = 1
    }
}
