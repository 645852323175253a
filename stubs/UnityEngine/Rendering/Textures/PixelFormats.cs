// Stand-in for the engine's pixel conversions: reads and writes a texel of each uncompressed texture format as a Color.
using System;
using System.Buffers.Binary;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// The byte layout of each texture format and its conversion to and from Color. A float
    /// becomes a byte as Unity's does: round(c * 255), clamped; a byte becomes c / 255.
    /// Channels a format lacks read as 0 (colour) and 1 (alpha); Alpha8 reads as (0, 0, 0, a).
    /// </summary>
    internal static class PixelFormats
    {
        internal static int BytesPerPixel(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.Alpha8:
                case TextureFormat.R8:
                    return 1;
                case TextureFormat.ARGB4444:
                case TextureFormat.RGBA4444:
                case TextureFormat.RGB565:
                case TextureFormat.R16:
                case TextureFormat.RHalf:
                case TextureFormat.RG16:
                    return 2;
                case TextureFormat.RGB24:
                    return 3;
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                case TextureFormat.BGRA32:
                case TextureFormat.RGHalf:
                case TextureFormat.RFloat:
                case TextureFormat.RG32:
                    return 4;
                case TextureFormat.RGB48:
                    return 6;
                case TextureFormat.RGBAHalf:
                case TextureFormat.RGFloat:
                case TextureFormat.RGBA64:
                    return 8;
                case TextureFormat.RGBAFloat:
                    return 16;
                default:
                    throw new ArgumentException("Unsupported texture format " + format + ".");
            }
        }

        internal static bool IsSupported(TextureFormat format)
        {
            try
            {
                BytesPerPixel(format);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        internal static byte ToByte(float c)
        {
            if (!(c > 0f))
            {
                return 0;
            }
            if (c >= 1f)
            {
                return 255;
            }
            return (byte)Math.Round(c * 255f);
        }

        private static ushort ToUShort(float c)
        {
            if (!(c > 0f))
            {
                return 0;
            }
            if (c >= 1f)
            {
                return 65535;
            }
            return (ushort)Math.Round(c * 65535f);
        }

        private static int ToBits(float c, int max)
        {
            if (!(c > 0f))
            {
                return 0;
            }
            if (c >= 1f)
            {
                return max;
            }
            return (int)Math.Round(c * max);
        }

        internal static Color32 ToColor32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        internal static Color ToColor(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        internal static Color Read(TextureFormat format, byte[] data, int offset)
        {
            ReadOnlySpan<byte> s = data.AsSpan(offset);
            switch (format)
            {
                case TextureFormat.RGBA32:
                    return new Color(s[0] / 255f, s[1] / 255f, s[2] / 255f, s[3] / 255f);
                case TextureFormat.ARGB32:
                    return new Color(s[1] / 255f, s[2] / 255f, s[3] / 255f, s[0] / 255f);
                case TextureFormat.BGRA32:
                    return new Color(s[2] / 255f, s[1] / 255f, s[0] / 255f, s[3] / 255f);
                case TextureFormat.RGB24:
                    return new Color(s[0] / 255f, s[1] / 255f, s[2] / 255f, 1f);
                case TextureFormat.Alpha8:
                    return new Color(0f, 0f, 0f, s[0] / 255f);
                case TextureFormat.R8:
                    return new Color(s[0] / 255f, 0f, 0f, 1f);
                case TextureFormat.RG16:
                    return new Color(s[0] / 255f, s[1] / 255f, 0f, 1f);
                case TextureFormat.R16:
                    return new Color(BinaryPrimitives.ReadUInt16LittleEndian(s) / 65535f, 0f, 0f, 1f);
                case TextureFormat.RG32:
                    return new Color(BinaryPrimitives.ReadUInt16LittleEndian(s) / 65535f, BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(2)) / 65535f, 0f, 1f);
                case TextureFormat.RGB48:
                    return new Color(U16(s, 0), U16(s, 1), U16(s, 2), 1f);
                case TextureFormat.RGBA64:
                    return new Color(U16(s, 0), U16(s, 1), U16(s, 2), U16(s, 3));
                case TextureFormat.RHalf:
                    return new Color(H(s, 0), 0f, 0f, 1f);
                case TextureFormat.RGHalf:
                    return new Color(H(s, 0), H(s, 1), 0f, 1f);
                case TextureFormat.RGBAHalf:
                    return new Color(H(s, 0), H(s, 1), H(s, 2), H(s, 3));
                case TextureFormat.RFloat:
                    return new Color(F(s, 0), 0f, 0f, 1f);
                case TextureFormat.RGFloat:
                    return new Color(F(s, 0), F(s, 1), 0f, 1f);
                case TextureFormat.RGBAFloat:
                    return new Color(F(s, 0), F(s, 1), F(s, 2), F(s, 3));
                case TextureFormat.RGB565:
                {
                    int v = BinaryPrimitives.ReadUInt16LittleEndian(s);
                    return new Color(((v >> 11) & 31) / 31f, ((v >> 5) & 63) / 63f, (v & 31) / 31f, 1f);
                }
                case TextureFormat.RGBA4444:
                {
                    int v = BinaryPrimitives.ReadUInt16LittleEndian(s);
                    return new Color(((v >> 12) & 15) / 15f, ((v >> 8) & 15) / 15f, ((v >> 4) & 15) / 15f, (v & 15) / 15f);
                }
                case TextureFormat.ARGB4444:
                {
                    int v = BinaryPrimitives.ReadUInt16LittleEndian(s);
                    return new Color(((v >> 8) & 15) / 15f, ((v >> 4) & 15) / 15f, (v & 15) / 15f, ((v >> 12) & 15) / 15f);
                }
                default:
                    throw new ArgumentException("Unsupported texture format " + format + ".");
            }
        }

        internal static void Write(TextureFormat format, byte[] data, int offset, Color c)
        {
            Span<byte> s = data.AsSpan(offset);
            switch (format)
            {
                case TextureFormat.RGBA32:
                    s[0] = ToByte(c.r);
                    s[1] = ToByte(c.g);
                    s[2] = ToByte(c.b);
                    s[3] = ToByte(c.a);
                    break;
                case TextureFormat.ARGB32:
                    s[0] = ToByte(c.a);
                    s[1] = ToByte(c.r);
                    s[2] = ToByte(c.g);
                    s[3] = ToByte(c.b);
                    break;
                case TextureFormat.BGRA32:
                    s[0] = ToByte(c.b);
                    s[1] = ToByte(c.g);
                    s[2] = ToByte(c.r);
                    s[3] = ToByte(c.a);
                    break;
                case TextureFormat.RGB24:
                    s[0] = ToByte(c.r);
                    s[1] = ToByte(c.g);
                    s[2] = ToByte(c.b);
                    break;
                case TextureFormat.Alpha8:
                    s[0] = ToByte(c.a);
                    break;
                case TextureFormat.R8:
                    s[0] = ToByte(c.r);
                    break;
                case TextureFormat.RG16:
                    s[0] = ToByte(c.r);
                    s[1] = ToByte(c.g);
                    break;
                case TextureFormat.R16:
                    BinaryPrimitives.WriteUInt16LittleEndian(s, ToUShort(c.r));
                    break;
                case TextureFormat.RG32:
                    BinaryPrimitives.WriteUInt16LittleEndian(s, ToUShort(c.r));
                    BinaryPrimitives.WriteUInt16LittleEndian(s.Slice(2), ToUShort(c.g));
                    break;
                case TextureFormat.RGB48:
                case TextureFormat.RGBA64:
                    BinaryPrimitives.WriteUInt16LittleEndian(s, ToUShort(c.r));
                    BinaryPrimitives.WriteUInt16LittleEndian(s.Slice(2), ToUShort(c.g));
                    BinaryPrimitives.WriteUInt16LittleEndian(s.Slice(4), ToUShort(c.b));
                    if (format == TextureFormat.RGBA64)
                    {
                        BinaryPrimitives.WriteUInt16LittleEndian(s.Slice(6), ToUShort(c.a));
                    }
                    break;
                case TextureFormat.RHalf:
                    WriteH(s, 0, c.r);
                    break;
                case TextureFormat.RGHalf:
                    WriteH(s, 0, c.r);
                    WriteH(s, 1, c.g);
                    break;
                case TextureFormat.RGBAHalf:
                    WriteH(s, 0, c.r);
                    WriteH(s, 1, c.g);
                    WriteH(s, 2, c.b);
                    WriteH(s, 3, c.a);
                    break;
                case TextureFormat.RFloat:
                    WriteF(s, 0, c.r);
                    break;
                case TextureFormat.RGFloat:
                    WriteF(s, 0, c.r);
                    WriteF(s, 1, c.g);
                    break;
                case TextureFormat.RGBAFloat:
                    WriteF(s, 0, c.r);
                    WriteF(s, 1, c.g);
                    WriteF(s, 2, c.b);
                    WriteF(s, 3, c.a);
                    break;
                case TextureFormat.RGB565:
                    BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)(ToBits(c.r, 31) << 11 | ToBits(c.g, 63) << 5 | ToBits(c.b, 31)));
                    break;
                case TextureFormat.RGBA4444:
                    BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)(ToBits(c.r, 15) << 12 | ToBits(c.g, 15) << 8 | ToBits(c.b, 15) << 4 | ToBits(c.a, 15)));
                    break;
                case TextureFormat.ARGB4444:
                    BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)(ToBits(c.a, 15) << 12 | ToBits(c.r, 15) << 8 | ToBits(c.g, 15) << 4 | ToBits(c.b, 15)));
                    break;
                default:
                    throw new ArgumentException("Unsupported texture format " + format + ".");
            }
        }

        /// <summary>A texel as Color32, without the trip through floats where the format holds bytes.</summary>
        internal static Color32 Read32(TextureFormat format, byte[] data, int offset)
        {
            switch (format)
            {
                case TextureFormat.RGBA32:
                    return new Color32(data[offset], data[offset + 1], data[offset + 2], data[offset + 3]);
                case TextureFormat.ARGB32:
                    return new Color32(data[offset + 1], data[offset + 2], data[offset + 3], data[offset]);
                case TextureFormat.BGRA32:
                    return new Color32(data[offset + 2], data[offset + 1], data[offset], data[offset + 3]);
                case TextureFormat.RGB24:
                    return new Color32(data[offset], data[offset + 1], data[offset + 2], 255);
                case TextureFormat.Alpha8:
                    return new Color32(0, 0, 0, data[offset]);
                case TextureFormat.R8:
                    return new Color32(data[offset], 0, 0, 255);
                case TextureFormat.RG16:
                    return new Color32(data[offset], data[offset + 1], 0, 255);
                default:
                    return ToColor32(Read(format, data, offset));
            }
        }

        internal static void Write32(TextureFormat format, byte[] data, int offset, Color32 c)
        {
            switch (format)
            {
                case TextureFormat.RGBA32:
                    data[offset] = c.r;
                    data[offset + 1] = c.g;
                    data[offset + 2] = c.b;
                    data[offset + 3] = c.a;
                    break;
                case TextureFormat.ARGB32:
                    data[offset] = c.a;
                    data[offset + 1] = c.r;
                    data[offset + 2] = c.g;
                    data[offset + 3] = c.b;
                    break;
                case TextureFormat.BGRA32:
                    data[offset] = c.b;
                    data[offset + 1] = c.g;
                    data[offset + 2] = c.r;
                    data[offset + 3] = c.a;
                    break;
                case TextureFormat.RGB24:
                    data[offset] = c.r;
                    data[offset + 1] = c.g;
                    data[offset + 2] = c.b;
                    break;
                case TextureFormat.Alpha8:
                    data[offset] = c.a;
                    break;
                case TextureFormat.R8:
                    data[offset] = c.r;
                    break;
                case TextureFormat.RG16:
                    data[offset] = c.r;
                    data[offset + 1] = c.g;
                    break;
                default:
                    Write(format, data, offset, ToColor(c));
                    break;
            }
        }

        private static float U16(ReadOnlySpan<byte> s, int channel)
        {
            return BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(channel * 2)) / 65535f;
        }

        private static float H(ReadOnlySpan<byte> s, int channel)
        {
            return (float)BinaryPrimitives.ReadHalfLittleEndian(s.Slice(channel * 2));
        }

        private static void WriteH(Span<byte> s, int channel, float value)
        {
            BinaryPrimitives.WriteHalfLittleEndian(s.Slice(channel * 2), (Half)value);
        }

        private static float F(ReadOnlySpan<byte> s, int channel)
        {
            return BinaryPrimitives.ReadSingleLittleEndian(s.Slice(channel * 4));
        }

        private static void WriteF(Span<byte> s, int channel, float value)
        {
            BinaryPrimitives.WriteSingleLittleEndian(s.Slice(channel * 4), value);
        }

        internal static GraphicsFormat GraphicsFormatOf(TextureFormat format, bool srgb)
        {
            switch (format)
            {
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                    return srgb ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
                case TextureFormat.BGRA32:
                    return srgb ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm;
                case TextureFormat.RGB24:
                    return srgb ? GraphicsFormat.R8G8B8_SRGB : GraphicsFormat.R8G8B8_UNorm;
                case TextureFormat.R8:
                    return srgb ? GraphicsFormat.R8_SRGB : GraphicsFormat.R8_UNorm;
                case TextureFormat.RG16:
                    return srgb ? GraphicsFormat.R8G8_SRGB : GraphicsFormat.R8G8_UNorm;
                case TextureFormat.Alpha8:
                    return GraphicsFormat.A8_UNorm;
                case TextureFormat.R16:
                    return GraphicsFormat.R16_UNorm;
                case TextureFormat.RHalf:
                    return GraphicsFormat.R16_SFloat;
                case TextureFormat.RGHalf:
                    return GraphicsFormat.R16G16_SFloat;
                case TextureFormat.RGBAHalf:
                    return GraphicsFormat.R16G16B16A16_SFloat;
                case TextureFormat.RFloat:
                    return GraphicsFormat.R32_SFloat;
                case TextureFormat.RGFloat:
                    return GraphicsFormat.R32G32_SFloat;
                case TextureFormat.RGBAFloat:
                    return GraphicsFormat.R32G32B32A32_SFloat;
                case TextureFormat.RGB565:
                    return GraphicsFormat.R5G6B5_UNormPack16;
                case TextureFormat.RG32:
                    return GraphicsFormat.R16G16_UNorm;
                case TextureFormat.RGBA64:
                    return GraphicsFormat.R16G16B16A16_UNorm;
                default:
                    return GraphicsFormat.R8G8B8A8_UNorm;
            }
        }

        /// <summary>The texture format whose bytes match a graphics format.</summary>
        internal static TextureFormat FormatOf(GraphicsFormat format)
        {
            foreach (TextureFormat candidate in Enum.GetValues<TextureFormat>())
            {
                if (IsSupported(candidate) && (GraphicsFormatOf(candidate, true) == format || GraphicsFormatOf(candidate, false) == format))
                {
                    return candidate;
                }
            }
            return TextureFormat.RGBA32;
        }

        /// <summary>The texture format that holds a render texture's format on the CPU.</summary>
        internal static TextureFormat Of(RenderTextureFormat format)
        {
            switch (format)
            {
                case RenderTextureFormat.ARGBHalf:
                case RenderTextureFormat.DefaultHDR:
                case RenderTextureFormat.RGB111110Float:
                    return TextureFormat.RGBAHalf;
                case RenderTextureFormat.ARGBFloat:
                    return TextureFormat.RGBAFloat;
                case RenderTextureFormat.RGFloat:
                    return TextureFormat.RGFloat;
                case RenderTextureFormat.RGHalf:
                    return TextureFormat.RGHalf;
                case RenderTextureFormat.RFloat:
                case RenderTextureFormat.Depth:
                case RenderTextureFormat.Shadowmap:
                case RenderTextureFormat.RInt:
                    return TextureFormat.RFloat;
                case RenderTextureFormat.RHalf:
                    return TextureFormat.RHalf;
                case RenderTextureFormat.R8:
                    return TextureFormat.R8;
                case RenderTextureFormat.R16:
                    return TextureFormat.R16;
                case RenderTextureFormat.RG16:
                    return TextureFormat.RG16;
                case RenderTextureFormat.RG32:
                    return TextureFormat.RG32;
                case RenderTextureFormat.ARGB64:
                case RenderTextureFormat.RGBAUShort:
                    return TextureFormat.RGBA64;
                case RenderTextureFormat.BGRA32:
                    return TextureFormat.BGRA32;
                default:
                    return TextureFormat.RGBA32;
            }
        }
    }
}
