// Stand-in for the engine's JPEG writer: a baseline JPEG (JFIF, 4:4:4, the standard tables scaled by quality).
using System;
using System.IO;

namespace UnityEngine
{
    internal static class Jpeg
    {
        private static readonly int[] ZigZag =
        {
            0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
            35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63
        };

        private static readonly int[] LumaQuant =
        {
            16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
            18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99
        };

        private static readonly int[] ChromaQuant =
        {
            17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99
        };

        private static readonly byte[] DcLumaBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        private static readonly byte[] DcChromaBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        private static readonly byte[] DcValues = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        private static readonly byte[] AcLumaBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        private static readonly byte[] AcChromaBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };

        private static readonly byte[] AcLumaValues =
        {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07, 0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08,
            0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0, 0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59,
            0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6,
            0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
            0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa
        };

        private static readonly byte[] AcChromaValues =
        {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71, 0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91,
            0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0, 0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
            0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58,
            0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4,
            0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
            0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa
        };

        private static float[,] _cosines;

        private sealed class Table
        {
            internal readonly int[] Codes = new int[256];
            internal readonly int[] Lengths = new int[256];

            internal Table(byte[] bits, byte[] values)
            {
                int code = 0;
                int k = 0;
                for (int length = 1; length <= 16; length++)
                {
                    for (int i = 0; i < bits[length - 1]; i++)
                    {
                        Codes[values[k]] = code;
                        Lengths[values[k]] = length;
                        code++;
                        k++;
                    }
                    code <<= 1;
                }
            }
        }

        private sealed class BitWriter
        {
            private readonly Stream _out;
            private int _buffer;
            private int _count;

            internal BitWriter(Stream output)
            {
                _out = output;
            }

            internal void Write(int value, int length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    _buffer = (_buffer << 1) | ((value >> i) & 1);
                    _count++;
                    if (_count == 8)
                    {
                        Emit();
                    }
                }
            }

            private void Emit()
            {
                _out.WriteByte((byte)_buffer);
                if (_buffer == 0xFF)
                {
                    _out.WriteByte(0);
                }
                _buffer = 0;
                _count = 0;
            }

            internal void Flush()
            {
                while (_count != 0)
                {
                    Write(1, 1);
                }
            }
        }

        internal static byte[] Encode(PixelStore image, int quality)
        {
            quality = Math.Clamp(quality, 1, 100);
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            int[] lumaQ = Scaled(LumaQuant, scale);
            int[] chromaQ = Scaled(ChromaQuant, scale);
            var output = new MemoryStream();
            int w = image.Width;
            int h = image.Height;

            Marker(output, 0xD8);
            Segment(output, 0xE0, new byte[] { (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
            var dqt = new MemoryStream();
            dqt.WriteByte(0);
            foreach (int z in ZigZag)
            {
                dqt.WriteByte((byte)lumaQ[z]);
            }
            dqt.WriteByte(1);
            foreach (int z in ZigZag)
            {
                dqt.WriteByte((byte)chromaQ[z]);
            }
            Segment(output, 0xDB, dqt.ToArray());
            Segment(output, 0xC0, new byte[] { 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1 });
            var dht = new MemoryStream();
            HuffmanSpec(dht, 0x00, DcLumaBits, DcValues);
            HuffmanSpec(dht, 0x10, AcLumaBits, AcLumaValues);
            HuffmanSpec(dht, 0x01, DcChromaBits, DcValues);
            HuffmanSpec(dht, 0x11, AcChromaBits, AcChromaValues);
            Segment(output, 0xC4, dht.ToArray());
            Segment(output, 0xDA, new byte[] { 3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0 });

            var dcLuma = new Table(DcLumaBits, DcValues);
            var acLuma = new Table(AcLumaBits, AcLumaValues);
            var dcChroma = new Table(DcChromaBits, DcValues);
            var acChroma = new Table(AcChromaBits, AcChromaValues);
            var bits = new BitWriter(output);
            var y = new float[64];
            var cb = new float[64];
            var cr = new float[64];
            int lastY = 0, lastCb = 0, lastCr = 0;
            for (int by = 0; by < h; by += 8)
            {
                for (int bx = 0; bx < w; bx += 8)
                {
                    for (int i = 0; i < 64; i++)
                    {
                        int px = Math.Min(bx + (i & 7), w - 1);
                        int fileRow = Math.Min(by + (i >> 3), h - 1);
                        Color32 c = image.Get32(px, h - 1 - fileRow);
                        y[i] = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b - 128f;
                        cb[i] = -0.168736f * c.r - 0.331264f * c.g + 0.5f * c.b;
                        cr[i] = 0.5f * c.r - 0.418688f * c.g - 0.081312f * c.b;
                    }
                    lastY = Block(bits, y, lumaQ, lastY, dcLuma, acLuma);
                    lastCb = Block(bits, cb, chromaQ, lastCb, dcChroma, acChroma);
                    lastCr = Block(bits, cr, chromaQ, lastCr, dcChroma, acChroma);
                }
            }
            bits.Flush();
            Marker(output, 0xD9);
            return output.ToArray();
        }

        private static int[] Scaled(int[] table, int scale)
        {
            var scaled = new int[64];
            for (int i = 0; i < 64; i++)
            {
                scaled[i] = Math.Clamp((table[i] * scale + 50) / 100, 1, 255);
            }
            return scaled;
        }

        private static void Marker(Stream output, int marker)
        {
            output.WriteByte(0xFF);
            output.WriteByte((byte)marker);
        }

        private static void Segment(Stream output, int marker, byte[] body)
        {
            Marker(output, marker);
            int length = body.Length + 2;
            output.WriteByte((byte)(length >> 8));
            output.WriteByte((byte)length);
            output.Write(body, 0, body.Length);
        }

        private static void HuffmanSpec(Stream output, int classAndId, byte[] bits, byte[] values)
        {
            output.WriteByte((byte)classAndId);
            output.Write(bits, 0, 16);
            output.Write(values, 0, values.Length);
        }

        private static int Block(BitWriter bits, float[] samples, int[] quant, int lastDc, Table dc, Table ac)
        {
            if (_cosines == null)
            {
                var cosines = new float[8, 8];
                for (int x = 0; x < 8; x++)
                {
                    for (int u = 0; u < 8; u++)
                    {
                        cosines[x, u] = (float)Math.Cos((2 * x + 1) * u * Math.PI / 16);
                    }
                }
                _cosines = cosines;
            }
            var coefficients = new int[64];
            for (int v = 0; v < 8; v++)
            {
                for (int u = 0; u < 8; u++)
                {
                    float sum = 0f;
                    for (int yy = 0; yy < 8; yy++)
                    {
                        for (int xx = 0; xx < 8; xx++)
                        {
                            sum += samples[yy * 8 + xx] * _cosines[xx, u] * _cosines[yy, v];
                        }
                    }
                    float cu = u == 0 ? 0.70710678f : 1f;
                    float cv = v == 0 ? 0.70710678f : 1f;
                    float value = 0.25f * cu * cv * sum;
                    coefficients[v * 8 + u] = (int)Math.Round(value / quant[v * 8 + u]);
                }
            }

            int dcValue = coefficients[0];
            int diff = dcValue - lastDc;
            int size = BitSize(diff);
            bits.Write(dc.Codes[size], dc.Lengths[size]);
            if (size > 0)
            {
                bits.Write(Amplitude(diff, size), size);
            }
            int zeros = 0;
            for (int k = 1; k < 64; k++)
            {
                int value = coefficients[ZigZag[k]];
                if (value == 0)
                {
                    zeros++;
                    continue;
                }
                while (zeros > 15)
                {
                    bits.Write(ac.Codes[0xF0], ac.Lengths[0xF0]);
                    zeros -= 16;
                }
                int length = BitSize(value);
                int symbol = (zeros << 4) | length;
                bits.Write(ac.Codes[symbol], ac.Lengths[symbol]);
                bits.Write(Amplitude(value, length), length);
                zeros = 0;
            }
            if (zeros > 0)
            {
                bits.Write(ac.Codes[0x00], ac.Lengths[0x00]);
            }
            return dcValue;
        }

        private static int BitSize(int value)
        {
            value = Math.Abs(value);
            int size = 0;
            while (value > 0)
            {
                size++;
                value >>= 1;
            }
            return size;
        }

        private static int Amplitude(int value, int size)
        {
            return value >= 0 ? value : value + (1 << size) - 1;
        }
    }
}
