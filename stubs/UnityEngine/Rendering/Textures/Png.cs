// Stand-in for the engine's PNG codec: writes 8-bit RGB/RGBA PNG files and reads PNG files of every standard kind.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static uint[] _crcTable;

        // ---------------------------------------------------------------- writing

        /// <summary>The image as a PNG: top row first, as files hold it (a texture's row 0 is its bottom).</summary>
        internal static byte[] Encode(PixelStore image, bool alpha)
        {
            int w = image.Width;
            int h = image.Height;
            int channels = alpha ? 4 : 3;
            int rowBytes = w * channels;
            var raw = new byte[(long)h * (rowBytes + 1)];
            var row = new byte[rowBytes];
            var previous = new byte[rowBytes];
            var trial = new byte[rowBytes];
            var best = new byte[rowBytes];
            int at = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                for (int x = 0; x < w; x++)
                {
                    Color32 c = image.Get32(x, y);
                    int o = x * channels;
                    row[o] = c.r;
                    row[o + 1] = c.g;
                    row[o + 2] = c.b;
                    if (alpha)
                    {
                        row[o + 3] = c.a;
                    }
                }
                // The filter that leaves the smallest sum of magnitudes, as libpng's heuristic picks.
                int bestType = 0;
                long bestSum = long.MaxValue;
                for (int type = 0; type < 5; type++)
                {
                    long sum = Filter(type, row, previous, channels, trial);
                    if (sum < bestSum)
                    {
                        bestSum = sum;
                        bestType = type;
                        Buffer.BlockCopy(trial, 0, best, 0, rowBytes);
                    }
                }
                raw[at++] = (byte)bestType;
                Buffer.BlockCopy(best, 0, raw, at, rowBytes);
                at += rowBytes;
                (previous, row) = (row, previous);
            }

            var output = new MemoryStream();
            output.Write(Signature, 0, Signature.Length);
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, w);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
            header[8] = 8;
            header[9] = (byte)(alpha ? 6 : 2);
            WriteChunk(output, "IHDR", header);
            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            {
                zlib.Write(raw, 0, raw.Length);
            }
            WriteChunk(output, "IDAT", compressed.ToArray());
            WriteChunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }

        private static long Filter(int type, byte[] row, byte[] up, int bpp, byte[] into)
        {
            long sum = 0;
            for (int i = 0; i < row.Length; i++)
            {
                int a = i >= bpp ? row[i - bpp] : 0;
                int b = up[i];
                int c = i >= bpp ? up[i - bpp] : 0;
                int predicted;
                switch (type)
                {
                    case 1:
                        predicted = a;
                        break;
                    case 2:
                        predicted = b;
                        break;
                    case 3:
                        predicted = (a + b) >> 1;
                        break;
                    case 4:
                        predicted = Paeth(a, b, c);
                        break;
                    default:
                        predicted = 0;
                        break;
                }
                byte value = (byte)(row[i] - predicted);
                into[i] = value;
                sum += value < 128 ? value : 256 - value;
            }
            return sum;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a);
            int pb = Math.Abs(p - b);
            int pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc)
            {
                return a;
            }
            return pb <= pc ? b : c;
        }

        private static void WriteChunk(Stream output, string type, byte[] data)
        {
            var word = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
            output.Write(word, 0, 4);
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            output.Write(typeBytes, 0, 4);
            output.Write(data, 0, data.Length);
            uint crc = Crc(0xFFFFFFFFu, typeBytes);
            crc = Crc(crc, data) ^ 0xFFFFFFFFu;
            BinaryPrimitives.WriteUInt32BigEndian(word, crc);
            output.Write(word, 0, 4);
        }

        private static uint Crc(uint crc, byte[] data)
        {
            if (_crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }
                    table[n] = c;
                }
                _crcTable = table;
            }
            foreach (byte b in data)
            {
                crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        // ---------------------------------------------------------------- reading

        internal static bool IsPng(byte[] data)
        {
            if (data == null || data.Length < Signature.Length)
            {
                return false;
            }
            for (int i = 0; i < Signature.Length; i++)
            {
                if (data[i] != Signature[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Decodes a PNG into an RGBA32 image with row 0 at the bottom; null when the file is not a PNG it can read.</summary>
        internal static PixelStore Decode(byte[] data)
        {
            if (!IsPng(data))
            {
                return null;
            }
            int width = 0, height = 0, depth = 0, colorType = 0, interlace = 0;
            byte[] palette = null;
            byte[] paletteAlpha = null;
            int[] transparentKey = null;
            var idat = new MemoryStream();
            int at = Signature.Length;
            bool sawHeader = false;
            while (at + 8 <= data.Length)
            {
                int length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at));
                string type = Encoding.ASCII.GetString(data, at + 4, 4);
                int body = at + 8;
                if (length < 0 || body + length > data.Length)
                {
                    return null;
                }
                ReadOnlySpan<byte> chunk = data.AsSpan(body, length);
                switch (type)
                {
                    case "IHDR":
                        width = BinaryPrimitives.ReadInt32BigEndian(chunk);
                        height = BinaryPrimitives.ReadInt32BigEndian(chunk.Slice(4));
                        depth = chunk[8];
                        colorType = chunk[9];
                        // The compression-method and filter-method bytes are never read, and any
                        // interlace value other than 1 is decoded as non-interlaced; libpng
                        // instead rejects a PNG whose header names an unknown compression, filter
                        // or interlace method.
                        interlace = chunk[12];
                        sawHeader = true;
                        break;
                    case "PLTE":
                        palette = chunk.ToArray();
                        break;
                    case "tRNS":
                        if (colorType == 3)
                        {
                            paletteAlpha = chunk.ToArray();
                        }
                        else if (colorType == 0 && length >= 2)
                        {
                            transparentKey = new int[] { BinaryPrimitives.ReadUInt16BigEndian(chunk) };
                        }
                        else if (colorType == 2 && length >= 6)
                        {
                            transparentKey = new[] { (int)BinaryPrimitives.ReadUInt16BigEndian(chunk), BinaryPrimitives.ReadUInt16BigEndian(chunk.Slice(2)), BinaryPrimitives.ReadUInt16BigEndian(chunk.Slice(4)) };
                        }
                        break;
                    case "IDAT":
                        idat.Write(data, body, length);
                        break;
                }
                // The four CRC bytes after each chunk are stepped over unread, so a file with
                // damaged CRCs still decodes here, whereas libpng by default stops with an error
                // on a bad CRC in a critical chunk such as IHDR or IDAT.
                at = body + length + 4;
                if (type == "IEND")
                {
                    break;
                }
            }
            if (!sawHeader || width <= 0 || height <= 0 || (colorType == 3 && palette == null))
            {
                return null;
            }
            int channels;
            switch (colorType)
            {
                case 0:
                case 3:
                    channels = 1;
                    break;
                case 2:
                    channels = 3;
                    break;
                case 4:
                    channels = 2;
                    break;
                case 6:
                    channels = 4;
                    break;
                default:
                    return null;
            }
            if (depth != 1 && depth != 2 && depth != 4 && depth != 8 && depth != 16)
            {
                return null;
            }

            byte[] raw;
            try
            {
                idat.Position = 0;
                using (var zlib = new ZLibStream(idat, CompressionMode.Decompress))
                using (var unpacked = new MemoryStream())
                {
                    zlib.CopyTo(unpacked);
                    raw = unpacked.ToArray();
                }
            }
            catch (InvalidDataException)
            {
                return null;
            }

            var image = new PixelStore(width, height, TextureFormat.RGBA32);
            var reader = new Decoder
            {
                Raw = raw,
                Image = image,
                Depth = depth,
                Channels = channels,
                ColorType = colorType,
                Palette = palette,
                PaletteAlpha = paletteAlpha,
                TransparentKey = transparentKey
            };
            bool ok;
            if (interlace == 1)
            {
                // Adam7: seven passes, each a small image of every so-many pixels.
                int[] startX = { 0, 4, 0, 2, 0, 1, 0 };
                int[] startY = { 0, 0, 4, 0, 2, 0, 1 };
                int[] stepX = { 8, 8, 4, 4, 2, 2, 1 };
                int[] stepY = { 8, 8, 8, 4, 4, 2, 2 };
                ok = true;
                for (int pass = 0; pass < 7 && ok; pass++)
                {
                    int pw = (width - startX[pass] + stepX[pass] - 1) / stepX[pass];
                    int ph = (height - startY[pass] + stepY[pass] - 1) / stepY[pass];
                    if (pw <= 0 || ph <= 0)
                    {
                        continue;
                    }
                    ok = reader.Pass(pw, ph, startX[pass], startY[pass], stepX[pass], stepY[pass]);
                }
            }
            else
            {
                ok = reader.Pass(width, height, 0, 0, 1, 1);
            }
            return ok ? image : null;
        }

        private sealed class Decoder
        {
            internal byte[] Raw;
            internal PixelStore Image;
            internal int Depth;
            internal int Channels;
            internal int ColorType;
            internal byte[] Palette;
            internal byte[] PaletteAlpha;
            internal int[] TransparentKey;
            private int _at;

            internal bool Pass(int w, int h, int x0, int y0, int dx, int dy)
            {
                int bitsPerPixel = Depth * Channels;
                int rowBytes = (w * bitsPerPixel + 7) / 8;
                int bpp = Math.Max(1, bitsPerPixel / 8);
                var previous = new byte[rowBytes];
                var row = new byte[rowBytes];
                for (int y = 0; y < h; y++)
                {
                    if (_at + 1 + rowBytes > Raw.Length)
                    {
                        return false;
                    }
                    int filter = Raw[_at++];
                    Buffer.BlockCopy(Raw, _at, row, 0, rowBytes);
                    _at += rowBytes;
                    if (!Unfilter(filter, row, previous, bpp))
                    {
                        return false;
                    }
                    int fileY = y0 + y * dy;
                    int textureY = Image.Height - 1 - fileY;
                    for (int x = 0; x < w; x++)
                    {
                        Image.Set32(x0 + x * dx, textureY, Pixel(row, x));
                    }
                    (previous, row) = (row, previous);
                }
                return true;
            }

            private static bool Unfilter(int filter, byte[] row, byte[] up, int bpp)
            {
                for (int i = 0; i < row.Length; i++)
                {
                    int a = i >= bpp ? row[i - bpp] : 0;
                    int b = up[i];
                    int c = i >= bpp ? up[i - bpp] : 0;
                    switch (filter)
                    {
                        case 0:
                            break;
                        case 1:
                            row[i] = (byte)(row[i] + a);
                            break;
                        case 2:
                            row[i] = (byte)(row[i] + b);
                            break;
                        case 3:
                            row[i] = (byte)(row[i] + ((a + b) >> 1));
                            break;
                        case 4:
                            row[i] = (byte)(row[i] + Paeth(a, b, c));
                            break;
                        default:
                            return false;
                    }
                }
                return true;
            }

            /// <summary>Sample <paramref name="channel"/> of pixel <paramref name="x"/> at the file's depth.</summary>
            private int Sample(byte[] row, int x, int channel)
            {
                int index = x * Channels + channel;
                switch (Depth)
                {
                    case 16:
                        return row[index * 2] << 8 | row[index * 2 + 1];
                    case 8:
                        return row[index];
                    default:
                    {
                        int bit = index * Depth;
                        int shift = 8 - Depth - (bit & 7);
                        return (row[bit >> 3] >> shift) & ((1 << Depth) - 1);
                    }
                }
            }

            private byte Scale(int sample)
            {
                switch (Depth)
                {
                    case 16:
                        return (byte)((sample * 255 + 32767) / 65535);
                    case 8:
                        return (byte)sample;
                    default:
                        return (byte)(sample * 255 / ((1 << Depth) - 1));
                }
            }

            private Color32 Pixel(byte[] row, int x)
            {
                switch (ColorType)
                {
                    case 3:
                    {
                        int index = Sample(row, x, 0);
                        if (index * 3 + 2 >= Palette.Length)
                        {
                            return new Color32(0, 0, 0, 255);
                        }
                        byte alpha = PaletteAlpha != null && index < PaletteAlpha.Length ? PaletteAlpha[index] : (byte)255;
                        return new Color32(Palette[index * 3], Palette[index * 3 + 1], Palette[index * 3 + 2], alpha);
                    }
                    case 0:
                    {
                        int s = Sample(row, x, 0);
                        byte v = Scale(s);
                        byte alpha = TransparentKey != null && TransparentKey[0] == s ? (byte)0 : (byte)255;
                        return new Color32(v, v, v, alpha);
                    }
                    case 4:
                    {
                        byte v = Scale(Sample(row, x, 0));
                        return new Color32(v, v, v, Scale(Sample(row, x, 1)));
                    }
                    case 2:
                    {
                        int r = Sample(row, x, 0), g = Sample(row, x, 1), b = Sample(row, x, 2);
                        bool clear = TransparentKey != null && TransparentKey.Length == 3 && TransparentKey[0] == r && TransparentKey[1] == g && TransparentKey[2] == b;
                        return new Color32(Scale(r), Scale(g), Scale(b), clear ? (byte)0 : (byte)255);
                    }
                    default:
                        return new Color32(Scale(Sample(row, x, 0)), Scale(Sample(row, x, 1)), Scale(Sample(row, x, 2)), Scale(Sample(row, x, 3)));
                }
            }
        }
    }
}
