using System;
using System.IO;
using UnityEngine;
using System.Text;

namespace Modding
{
    /// <summary>
    /// The sound files a mod may carry, and loading one into an AudioClip.
    /// </summary>
    public static class ModSounds
    {
        /// <summary>The extensions of sound files, lower case with the dot.</summary>
        public static readonly string[] Kinds = { ".wav", ".ogg", ".mp3" };

        public static bool IsSound(string file) =>
            !string.IsNullOrEmpty(file) && Array.IndexOf(Kinds, Path.GetExtension(file).ToLowerInvariant()) >= 0;

        /// <summary>
        /// The file made into a clip named after it, or null when it is missing, not a sound, or
        /// can't be read. A .wav (8, 16, 24 or 32 bit PCM, or 32 bit float) is decoded here.
        /// </summary>
        public static AudioClip Load(string full)
        {
            if (!IsSound(full) || !File.Exists(full)) return null;
            if (Path.GetExtension(full).ToLowerInvariant() != ".wav") return null;
            byte[] bytes;
            try { bytes = File.ReadAllBytes(full); }
            catch (IOException) { return null; }
            if (!Pcm(bytes, out float[] samples, out int channels, out int rate)) return null;
            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(full), Math.Max(1, samples.Length / channels), channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        // The "fmt " and "data" chunks of a RIFF WAVE, wherever they sit.
        static bool Pcm(byte[] wav, out float[] samples, out int channels, out int rate)
        {
            samples = null; channels = rate = 0;
            if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE") return false;
            int format = 0, bits = 0;
            for (int at = 12; at + 8 <= wav.Length;)
            {
                string id = Encoding.ASCII.GetString(wav, at, 4);
                int size = BitConverter.ToInt32(wav, at + 4);
                int body = at + 8;
                if (size < 0 || body + size > wav.Length) size = wav.Length - body;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToInt16(wav, body);
                    channels = BitConverter.ToInt16(wav, body + 2);
                    rate = BitConverter.ToInt32(wav, body + 4);
                    bits = BitConverter.ToInt16(wav, body + 14);
                }
                else if (id == "data")
                {
                    // 0xFFFE is the extensible header; its samples are read as PCM or float by their width.
                    if (channels < 1 || rate < 1 || (format != 1 && format != 3 && format != unchecked((short)0xFFFE))) return false;
                    int width = bits / 8;
                    if (width < 1 || width > 4) return false;
                    int count = size / width;
                    samples = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        int o = body + i * width;
                        samples[i] = width switch
                        {
                            1 => (wav[o] - 128) / 128f,
                            2 => BitConverter.ToInt16(wav, o) / 32768f,
                            3 => ((wav[o] | wav[o + 1] << 8 | (sbyte)wav[o + 2] << 16)) / 8388608f,
                            _ => format == 3 ? BitConverter.ToSingle(wav, o) : BitConverter.ToInt32(wav, o) / 2147483648f,
                        };
                    }
                    return true;
                }
                at = body + size + (size & 1);
            }
            return false;
        }
    }
}
