// Stand-in for Unity's Texture: the base of images, with size, sampling settings and (here) pixels held on the CPU.
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        private static ulong _totalUpdates;

        internal FilterMode _filterMode = FilterMode.Bilinear;
        internal TextureWrapMode _wrapU = TextureWrapMode.Repeat;
        internal TextureWrapMode _wrapV = TextureWrapMode.Repeat;
        internal TextureWrapMode _wrapW = TextureWrapMode.Repeat;
        internal bool _linear;
        internal uint _updateCount;

        protected Texture()
        {
        }

        /// <summary>The texels, where the texture keeps them on the CPU (both kinds here do).</summary>
        internal virtual PixelStore Pixels
        {
            get { return null; }
        }

        public virtual int width
        {
            get { return Pixels?.Width ?? 0; }
            set { throw new System.NotSupportedException("Can't set the width of this kind of texture."); }
        }

        public virtual int height
        {
            get { return Pixels?.Height ?? 0; }
            set { throw new System.NotSupportedException("Can't set the height of this kind of texture."); }
        }

        public virtual TextureDimension dimension
        {
            get { return TextureDimension.Tex2D; }
            set { }
        }

        public virtual bool isReadable
        {
            get { return false; }
        }

        public virtual GraphicsFormat graphicsFormat
        {
            get { return Pixels != null ? PixelFormats.GraphicsFormatOf(Pixels.Format, !_linear) : GraphicsFormat.None; }
        }

        public bool isDataSRGB
        {
            get { return !_linear; }
        }

        public FilterMode filterMode
        {
            get { return _filterMode; }
            set { _filterMode = value; }
        }

        public TextureWrapMode wrapMode
        {
            get { return _wrapU; }
            set
            {
                _wrapU = value;
                _wrapV = value;
                _wrapW = value;
            }
        }

        public TextureWrapMode wrapModeU
        {
            get { return _wrapU; }
            set { _wrapU = value; }
        }

        public TextureWrapMode wrapModeV
        {
            get { return _wrapV; }
            set { _wrapV = value; }
        }

        public int anisoLevel { get; set; } = 1;

        public virtual int mipmapCount
        {
            get { return 1; }
        }

        internal void Touched()
        {
            _updateCount++;
            _totalUpdates++;
        }
    }
}
