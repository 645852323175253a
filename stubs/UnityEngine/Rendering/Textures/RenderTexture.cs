// Stand-in for Unity's RenderTexture: a texture the "GPU" draws into; here its pixels are held on the CPU so blits, clears and readbacks move real pixels.
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        private static RenderTexture _active;
        private static readonly List<RenderTexture> _pool = new List<RenderTexture>();

        private int _width;
        private int _height;
        private int _depth;
        private RenderTextureFormat _format;
        private PixelStore _pixels;
        private bool _created;
        internal bool _temporary;
        internal bool _inUse;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            _width = width;
            _height = height;
            _depth = depth;
            _format = format;
            // Every read/write mode other than Linear counts as sRGB here, so Default always gives
            // an sRGB texture; Unity resolves Default from the project's colour space.
            _linear = readWrite == RenderTextureReadWrite.Linear;
            _wrapU = _wrapV = _wrapW = TextureWrapMode.Clamp;
        }

        public RenderTexture(int width, int height, int depth, GraphicsFormat format)
            : this(width, height, depth, FormatOf(format), GraphicsFormatUtility.IsSRGBFormat(format) ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear)
        {
        }

        public RenderTexture(RenderTexture textureToCopy)
            : this(textureToCopy._width, textureToCopy._height, textureToCopy._depth, textureToCopy._format, textureToCopy._linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB)
        {
            _filterMode = textureToCopy._filterMode;
            enableRandomWrite = textureToCopy.enableRandomWrite;
        }

        private static RenderTextureFormat FormatOf(GraphicsFormat format)
        {
            switch (PixelFormats.FormatOf(format))
            {
                case TextureFormat.RGBAHalf:
                    return RenderTextureFormat.ARGBHalf;
                case TextureFormat.RGBAFloat:
                    return RenderTextureFormat.ARGBFloat;
                case TextureFormat.RFloat:
                    return RenderTextureFormat.RFloat;
                case TextureFormat.RHalf:
                    return RenderTextureFormat.RHalf;
                case TextureFormat.R8:
                    return RenderTextureFormat.R8;
                // Any graphics format not listed falls back to ARGB32 here, while Unity keeps the
                // graphics format it was given.
                default:
                    return RenderTextureFormat.ARGB32;
            }
        }

        /// <summary>The target that draws and ReadPixels use; null is the screen.</summary>
        public static RenderTexture active
        {
            get { return _active is null || _active._destroyed ? null : _active; }
            set { _active = value; }
        }

        internal override PixelStore Pixels
        {
            get
            {
                if (!_created || _pixels == null)
                {
                    Create();
                }
                return _pixels;
            }
        }

        public override int width
        {
            get { return _width; }
            set
            {
                // Unity refuses to resize a render texture that is already created; this stub
                // takes the new size and drops the held pixels, so the next use builds a blank
                // store.
                _width = value;
                Dropped();
            }
        }

        public override int height
        {
            get { return _height; }
            set
            {
                _height = value;
                Dropped();
            }
        }

        public int depth
        {
            get { return _depth; }
            // Only recorded: this stub holds no depth buffer at all, and unlike width it leaves
            // the pixels alone when changed.
            set { _depth = value; }
        }

        public RenderTextureFormat format
        {
            get { return _format; }
            set
            {
                _format = value;
                Dropped();
            }
        }

        public override bool isReadable
        {
            get { return false; }
        }

        public bool enableRandomWrite { get; set; }

        /// <summary>
        /// Only stored and compared when matching pooled temporaries; pixels here are always one
        /// sample each, with no multisampling.
        /// </summary>
        public int antiAliasing { get; set; } = 1;

        public bool sRGB
        {
            get { return !_linear; }
        }

        private void Dropped()
        {
            _created = false;
            _pixels = null;
        }

        public bool Create()
        {
            if (_width <= 0 || _height <= 0)
            {
                Debug.LogError("RenderTexture.Create failed: width and height must be larger than 0.");
                return false;
            }
            if (_created && _pixels != null)
            {
                return true;
            }
            _pixels = new PixelStore(_width, _height, PixelFormats.Of(_format));
            _created = true;
            return true;
        }

        public bool IsCreated()
        {
            return _created;
        }

        public void Release()
        {
            Dropped();
        }

        internal override void EngineDestroyed()
        {
            Dropped();
            if (ReferenceEquals(_active, this))
            {
                _active = null;
            }
            base.EngineDestroyed();
        }

        /// <summary>Clears the colour to <paramref name="color"/> (depth is not held).</summary>
        internal void Clear(Color color)
        {
            Pixels.Fill(color);
            Touched();
        }

        // ---------------------------------------------------------------- temporaries

        public static RenderTexture GetTemporary(int width, int height)
        {
            return GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            return GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        }

        /// <summary>A free pooled render texture of the same description, or a new one.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            bool linear = readWrite == RenderTextureReadWrite.Linear;
            _pool.RemoveAll(t => t._destroyed);
            foreach (RenderTexture pooled in _pool)
            {
                if (!pooled._inUse && pooled._width == width && pooled._height == height && pooled._depth == depthBuffer
                    && pooled._format == format && pooled._linear == linear && pooled.antiAliasing == antiAliasing)
                {
                    pooled._inUse = true;
                    return pooled;
                }
            }
            var made = new RenderTexture(width, height, depthBuffer, format, readWrite)
            {
                name = "TempBuffer " + (_pool.Count + 1) + " " + width + "x" + height,
                antiAliasing = antiAliasing,
                _temporary = true,
                _inUse = true
            };
            made.Create();
            _pool.Add(made);
            return made;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp is null || !temp._temporary)
            {
                return;
            }
            // The texture stays in the pool until it is destroyed or ResetAll runs; Unity also
            // frees temporaries left unused for a few frames.
            temp._inUse = false;
        }

        /// <summary>Lets go of everything at a boot.</summary>
        internal static void ResetAll()
        {
            _pool.Clear();
            _active = null;
        }
    }
}
