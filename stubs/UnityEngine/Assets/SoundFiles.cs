// Stand-in for Unity's imported sounds in Resources: audio clips made from their files, and silent ones where a file is missing.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Fills the <see cref="Resources"/> hooks for sound (pictures and shaders are the rendering
    /// stand-in's, in AssetMakers): a .wav (PCM or float) gives its samples; another sound file a
    /// second of silence; a path with no file a silent second too.
    /// </summary>
    internal static class SoundFiles
    {
        private const int BlankRate = 44100;

        internal static void Register()
        {
            Resources.Placeholders.TryAdd(typeof(AudioClip), path => AudioClip.Create(Path.GetFileName(path), BlankRate, 1, BlankRate, false));
            Resources.FileMakers.TryAdd(typeof(AudioClip), Sound);
        }

        private static Object Sound(string file)
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(file);
            if (extension == ".wav")
            {
                return Wave(name, File.ReadAllBytes(file));
            }
            if (extension == ".ogg" || extension == ".mp3" || extension == ".aif" || extension == ".aiff" || extension == ".flac")
            {
                return AudioClip.Create(name, BlankRate, 1, BlankRate, false);
            }
            return null;
        }

        /// <summary>A RIFF WAVE file of 8, 16, 24 or 32-bit integer or 32-bit float samples; null if it is not one.</summary>
        private static AudioClip Wave(string name, byte[] bytes)
        {
            if (bytes.Length < 12 || Tag(bytes, 0) != "RIFF" || Tag(bytes, 8) != "WAVE")
            {
                return null;
            }
            int format = 0, channels = 0, rate = 0, bits = 0;
            int at = 12;
            while (at + 8 <= bytes.Length)
            {
                string tag = Tag(bytes, at);
                int size = BitConverter.ToInt32(bytes, at + 4);
                int body = at + 8;
                if (size < 0 || body + size > bytes.Length)
                {
                    size = bytes.Length - body;
                }
                if (tag == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(bytes, body);
                    channels = BitConverter.ToUInt16(bytes, body + 2);
                    rate = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToUInt16(bytes, body + 14);
                    if (format == 0xFFFE && size >= 26)
                    {
                        format = BitConverter.ToUInt16(bytes, body + 24);
                    }
                }
                else if (tag == "data" && channels > 0 && bits >= 8)
                {
                    int width = bits / 8;
                    int count = size / width;
                    int frames = count / channels;
                    if (frames == 0 || (format != 1 && format != 3) || (format == 3 && bits != 32))
                    {
                        return null;
                    }
                    var samples = new float[frames * channels];
                    for (int i = 0; i < samples.Length; i++)
                    {
                        samples[i] = Sample(bytes, body + i * width, bits, format == 3);
                    }
                    AudioClip clip = AudioClip.Create(name, frames, channels, rate, false);
                    clip?.SetData(samples, 0);
                    return clip;
                }
                at = body + size + (size & 1);
            }
            return null;
        }

        private static float Sample(byte[] bytes, int at, int bits, bool isFloat)
        {
            if (isFloat)
            {
                return BitConverter.ToSingle(bytes, at);
            }
            switch (bits)
            {
                case 8:
                    return (bytes[at] - 128) / 128f;
                case 16:
                    return BitConverter.ToInt16(bytes, at) / 32768f;
                case 24:
                    return ((bytes[at] | (bytes[at + 1] << 8) | ((sbyte)bytes[at + 2] << 16))) / 8388608f;
                default:
                    return BitConverter.ToInt32(bytes, at) / 2147483648f;
            }
        }

        private static string Tag(byte[] bytes, int at)
        {
            return System.Text.Encoding.ASCII.GetString(bytes, at, 4);
        }
    }
}
