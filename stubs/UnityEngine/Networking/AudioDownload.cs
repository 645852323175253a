// Stand-in for UnityEngine.Networking's UnityWebRequestMultimedia and DownloadHandlerAudioClip: an audio file fetched and made into an AudioClip (WAV decoded; Ogg and MP3 measured, silent).
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
        }

        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType)
        {
            return GetAudioClip(uri?.AbsoluteUri, audioType);
        }
    }

    /// <summary>
    /// Makes the body into a clip. PCM and float WAV files are decoded sample for sample; Ogg (Vorbis,
    /// Opus) and MP3 files come out as silent clips of their true length, channels and rate, since
    /// nothing is ever heard here.
    /// </summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType _type;
        private readonly string _name;
        private AudioClip _clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            _type = audioType;
            _name = NameOf(url);
        }

        public DownloadHandlerAudioClip(Uri uri, AudioType audioType)
            : this(uri?.AbsoluteUri, audioType)
        {
        }

        /// <summary>
        /// Setting this changes nothing here, because Make always builds the clip the same way. In
        /// Unity it keeps the clip's audio data compressed in memory.
        /// </summary>
        public bool compressed { get; set; }

        public AudioClip audioClip
        {
            get { return _clip; }
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www?.downloadHandler is DownloadHandlerAudioClip handler)
            {
                return handler._clip;
            }
            throw new InvalidOperationException("The request's download handler is not a DownloadHandlerAudioClip.");
        }

        internal override string Received(byte[] body)
        {
            try
            {
                _clip = _type switch
                {
                    AudioType.WAV => Wav(body),
                    AudioType.OGGVORBIS => Ogg(body),
                    AudioType.MPEG => Mp3(body),
                    _ => Wav(body) ?? Ogg(body) ?? Mp3(body)
                };
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
            {
                _clip = null;
            }
            return _clip == null ? "Failed to decode audio data" : null;
        }

        private AudioClip Make(int samples, int channels, int frequency, float[] data)
        {
            AudioClip clip = AudioClip.Create(_name, samples, channels, frequency, false);
            if (clip != null && data != null && data.Length > 0)
            {
                clip.SetData(data, 0);
            }
            return clip;
        }

        private static string NameOf(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return "";
            }
            string path = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? Uri.UnescapeDataString(uri.AbsolutePath) : url;
            int slash = path.LastIndexOf('/');
            string file = slash >= 0 ? path.Substring(slash + 1) : path;
            int dot = file.LastIndexOf('.');
            return dot > 0 ? file.Substring(0, dot) : file;
        }

        // ---------------------------------------------------------------- WAV

        private AudioClip Wav(byte[] b)
        {
            if (b.Length < 12 || Ascii(b, 0, 4) != "RIFF" || Ascii(b, 8, 4) != "WAVE")
            {
                return null;
            }
            int format = 0;
            int channels = 0;
            int rate = 0;
            int bits = 0;
            int at = 12;
            while (at + 8 <= b.Length)
            {
                string id = Ascii(b, at, 4);
                int size = BitConverter.ToInt32(b, at + 4);
                int body = at + 8;
                if (size < 0)
                {
                    return null;
                }
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26)
                    {
                        // The extensible form names its real format at the start of its sub-format.
                        format = BitConverter.ToUInt16(b, body + 24);
                    }
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0 || bits <= 0 || (format != 1 && format != 3))
                    {
                        return null;
                    }
                    int length = Math.Min(size, b.Length - body);
                    int bytes = bits / 8;
                    int count = length / bytes;
                    int frames = count / channels;
                    if (frames <= 0)
                    {
                        return null;
                    }
                    var data = new float[frames * channels];
                    for (int i = 0; i < data.Length; i++)
                    {
                        data[i] = Sample(b, body + i * bytes, bits, format == 3);
                    }
                    return Make(frames, channels, rate, data);
                }
                at = body + size + (size & 1);
            }
            return null;
        }

        private static float Sample(byte[] b, int at, int bits, bool floating)
        {
            if (floating)
            {
                return bits == 64 ? (float)BitConverter.ToDouble(b, at) : BitConverter.ToSingle(b, at);
            }
            switch (bits)
            {
                case 8:
                    return (b[at] - 128) / 128f;
                case 16:
                    return BitConverter.ToInt16(b, at) / 32768f;
                case 24:
                    return ((b[at] | (b[at + 1] << 8) | ((sbyte)b[at + 2] << 16))) / 8388608f;
                case 32:
                    return BitConverter.ToInt32(b, at) / 2147483648f;
                default:
                    return 0f;
            }
        }

        // ---------------------------------------------------------------- Ogg

        private AudioClip Ogg(byte[] b)
        {
            if (b.Length < 28 || Ascii(b, 0, 4) != "OggS")
            {
                return null;
            }
            int segments = b[26];
            int packet = 27 + segments;
            int channels;
            int rate;
            long skip = 0;
            if (packet + 16 <= b.Length && b[packet] == 1 && Ascii(b, packet + 1, 6) == "vorbis")
            {
                channels = b[packet + 11];
                rate = BitConverter.ToInt32(b, packet + 12);
            }
            else if (packet + 12 <= b.Length && Ascii(b, packet, 8) == "OpusHead")
            {
                channels = b[packet + 9];
                skip = BitConverter.ToUInt16(b, packet + 10);
                rate = 48000;
            }
            else
            {
                return null;
            }
            // The last page's granule position counts the samples of the whole stream.
            long granule = -1;
            for (int at = b.Length - 27; at >= 0; at--)
            {
                if (b[at] == (byte)'O' && Ascii(b, at, 4) == "OggS")
                {
                    granule = BitConverter.ToInt64(b, at + 6);
                    if (granule >= 0)
                    {
                        break;
                    }
                }
            }
            long frames = granule - skip;
            if (channels <= 0 || rate <= 0 || frames <= 0 || frames > int.MaxValue)
            {
                return null;
            }
            return Make((int)frames, channels, rate, null);
        }

        // ---------------------------------------------------------------- MP3

        private static readonly int[,] Mpeg1Rates = { { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 }, { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 }, { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 } };
        private static readonly int[,] Mpeg2Rates = { { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 }, { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 }, { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 } };
        private static readonly int[] Frequencies = { 44100, 48000, 32000 };

        /// <summary>Walks the MPEG audio frames to count the samples.</summary>
        private AudioClip Mp3(byte[] b)
        {
            int at = 0;
            if (b.Length >= 10 && Ascii(b, 0, 3) == "ID3")
            {
                at = 10 + ((b[6] & 0x7F) << 21 | (b[7] & 0x7F) << 14 | (b[8] & 0x7F) << 7 | (b[9] & 0x7F));
            }
            long frames = 0;
            int rate = 0;
            int channels = 0;
            while (at + 4 <= b.Length)
            {
                if (b[at] != 0xFF || (b[at + 1] & 0xE0) != 0xE0)
                {
                    at++;
                    continue;
                }
                int version = (b[at + 1] >> 3) & 3;     // 0: MPEG 2.5, 2: MPEG 2, 3: MPEG 1
                int layer = 4 - ((b[at + 1] >> 1) & 3); // 1, 2 or 3
                int bitrateIndex = b[at + 2] >> 4;
                int rateIndex = (b[at + 2] >> 2) & 3;
                int padding = (b[at + 2] >> 1) & 1;
                if (version == 1 || layer == 4 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3)
                {
                    at++;
                    continue;
                }
                int frequency = Frequencies[rateIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
                int kbps = version == 3 ? Mpeg1Rates[layer - 1, bitrateIndex] : Mpeg2Rates[layer - 1, bitrateIndex];
                int perFrame = layer == 1 ? 384 : layer == 2 || version == 3 ? 1152 : 576;
                int length = layer == 1
                    ? (12 * kbps * 1000 / frequency + padding) * 4
                    : perFrame / 8 * kbps * 1000 / frequency + padding;
                if (length <= 4)
                {
                    at++;
                    continue;
                }
                if (rate == 0)
                {
                    rate = frequency;
                    channels = (b[at + 3] >> 6) == 3 ? 1 : 2;
                }
                frames += perFrame;
                at += length;
            }
            if (frames <= 0 || rate <= 0 || frames > int.MaxValue)
            {
                return null;
            }
            return Make((int)frames, channels, rate, null);
        }

        private static string Ascii(byte[] b, int at, int count)
        {
            return at >= 0 && at + count <= b.Length ? Encoding.ASCII.GetString(b, at, count) : "";
        }
    }
}
