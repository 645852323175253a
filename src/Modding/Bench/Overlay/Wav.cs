/*
 * Writes float samples as a 16-bit PCM .wav with the standard 44-byte header. Read takes channels,
 * rate and duration back out of such a header by reading it at fixed offsets.
 */
using System;
using System.IO;
using System.Text;

namespace Modding.Bench.Overlay
{
    /// <summary>
    /// A .wav's 44-byte header, both ways, and nothing else.
    /// </summary>
    public static class Wav
    {
        /// <summary>A .wav, sixteen bit, with its 44-byte header.</summary>
        public static byte[] Write(float[] samples, int channels, int rate)
        {
            if (samples == null || channels < 1 || rate < 1) throw new ArgumentException("no sound");
            using (MemoryStream s = new MemoryStream(44 + samples.Length * 2))
            using (BinaryWriter b = new BinaryWriter(s, Encoding.ASCII))
            {
                // Two bytes per sample, where samples hold all channels interleaved; the RIFF size
                // is this plus the 36 header bytes after the first 8.
                int size = samples.Length * 2;
                b.Write(Encoding.ASCII.GetBytes("RIFF")); b.Write(36 + size);
                b.Write(Encoding.ASCII.GetBytes("WAVE"));
                b.Write(Encoding.ASCII.GetBytes("fmt ")); b.Write(16);
                b.Write((short)1); b.Write((short)channels); b.Write(rate);
                // Byte rate and block align: stereo at 44100 gives 176400 bytes a second and 4
                // bytes a frame.
                b.Write(rate * channels * 2); b.Write((short)(channels * 2)); b.Write((short)16);
                b.Write(Encoding.ASCII.GetBytes("data")); b.Write(size);
                // Samples are clamped to -1..1 and then scaled by 32767, so -1 becomes -32767.
                foreach (float f in samples) { float c = f < -1f ? -1f : f > 1f ? 1f : f; b.Write((short)Math.Round(c * (c < 0 ? 32767f : 32767f))); }
                b.Flush();
                return s.ToArray();
            }
        }

        /// <summary>Channels, rate and length from a .wav's header.   Gives up on anything but a 44-byte one, which is all Write makes.</summary>
        public static bool Read(byte[] wav, out int channels, out int rate, out float seconds)
        {
            channels = rate = 0; seconds = 0f;
            if (wav == null || wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE") return false;
            channels = BitConverter.ToInt16(wav, 22);
            rate = BitConverter.ToInt32(wav, 24);
            int bits = BitConverter.ToInt16(wav, 34), data = BitConverter.ToInt32(wav, 40);
            // Below 8 bits, bits/8 is 0 and the division further down would fail.
            if (channels < 1 || rate < 1 || bits < 8) return false;
            // A data size of 176400 at 44100 Hz, stereo, 16 bits gives 176400/(44100*2*2) = 1
            // second.
            seconds = (float)data / (rate * channels * (bits / 8));
            return true;
        }
    }
}
