// Stand-in for Unity's texture enums: pixel formats, filtering, wrapping and render-texture formats.
namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        RG16 = 62,
        R8 = 63,
        RG32 = 72,
        RGB48 = 73,
        RGBA64 = 74
    }

    public enum FilterMode
    {
        Point = 0,
        /// <summary>
        /// Unity's FilterMode also has Trilinear; this stub leaves it out, so only point and
        /// bilinear filtering can be named.
        /// </summary>
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        RGB565 = 4,
        ARGB4444 = 5,
        Default = 7,
        DefaultHDR = 9,
        ARGB64 = 10,
        ARGBFloat = 11,
        RGFloat = 12,
        RGHalf = 13,
        RFloat = 14,
        RHalf = 15,
        R8 = 16,
        RInt = 19,
        BGRA32 = 20,
        RGB111110Float = 22,
        RG32 = 23,
        RGBAUShort = 24,
        RG16 = 25,
        R16 = 28
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public enum TextureDimension
    {
        Unknown = -1,
        None = 0,
        Any = 1,
        /// <summary>
        /// Only the 2D members exist here; Unity's TextureDimension also names 3D, cube and array
        /// textures.
        /// </summary>
        Tex2D = 2
    }
}

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>The pixel formats by their graphics names; the ones the engine's textures map to.</summary>
    public enum GraphicsFormat
    {
        None = 0,
        R8_SRGB = 1,
        R8G8_SRGB = 2,
        R8G8B8_SRGB = 3,
        R8G8B8A8_SRGB = 4,
        R8_UNorm = 5,
        R8G8_UNorm = 6,
        R8G8B8_UNorm = 7,
        R8G8B8A8_UNorm = 8,
        R16_UNorm = 21,
        R16G16_UNorm = 22,
        R16G16B16A16_UNorm = 24,
        R16_SFloat = 45,
        R16G16_SFloat = 46,
        R16G16B16A16_SFloat = 48,
        R32_SFloat = 49,
        R32G32_SFloat = 50,
        R32G32B32A32_SFloat = 52,
        B8G8R8A8_SRGB = 57,
        B8G8R8A8_UNorm = 58,
        R5G6B5_UNormPack16 = 65,
        A8_UNorm = 94
    }

    /// <summary>Sizes of a format's blocks; every format here is uncompressed, so a block is one pixel.</summary>
    public static class GraphicsFormatUtility
    {
        public static uint GetBlockWidth(GraphicsFormat format)
        {
            // Always 1 here, which is right for the uncompressed formats this enum defines; Unity
            // returns the real block width, such as 4, for block-compressed formats.
            return 1;
        }

        public static uint GetBlockHeight(GraphicsFormat format)
        {
            return 1;
        }

        public static uint GetBlockSize(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.None:
                    return 0;
                case GraphicsFormat.R8_SRGB:
                case GraphicsFormat.R8_UNorm:
                case GraphicsFormat.A8_UNorm:
                    return 1;
                case GraphicsFormat.R8G8_SRGB:
                case GraphicsFormat.R8G8_UNorm:
                case GraphicsFormat.R16_UNorm:
                case GraphicsFormat.R16_SFloat:
                case GraphicsFormat.R5G6B5_UNormPack16:
                    return 2;
                case GraphicsFormat.R8G8B8_SRGB:
                case GraphicsFormat.R8G8B8_UNorm:
                    return 3;
                case GraphicsFormat.R16G16B16A16_UNorm:
                case GraphicsFormat.R16G16B16A16_SFloat:
                case GraphicsFormat.R32G32_SFloat:
                    return 8;
                case GraphicsFormat.R32G32B32A32_SFloat:
                    return 16;
                default:
                    return 4;
            }
        }

        public static bool IsSRGBFormat(GraphicsFormat format)
        {
            return format == GraphicsFormat.R8_SRGB || format == GraphicsFormat.R8G8_SRGB || format == GraphicsFormat.R8G8B8_SRGB
                || format == GraphicsFormat.R8G8B8A8_SRGB || format == GraphicsFormat.B8G8R8A8_SRGB;
        }
    }
}
