// Stand-in for Unity's TextAsset: a text or binary file from Resources, or text made in code.
using System;
using System.Text;

namespace UnityEngine
{
    /// <summary>Holds the file's bytes; text is those bytes read as UTF-8 (a byte-order mark dropped).</summary>
    public class TextAsset : Object
    {
        private readonly byte[] _bytes;
        private string _text;

        public TextAsset()
            : this(string.Empty)
        {
        }

        public TextAsset(string text)
        {
            _text = text ?? string.Empty;
            _bytes = Encoding.UTF8.GetBytes(_text);
        }

        public TextAsset(ReadOnlySpan<byte> bytes)
        {
            _bytes = bytes.ToArray();
        }

        public string text
        {
            get
            {
                if (_text == null)
                {
                    ReadOnlySpan<byte> span = _bytes;
                    if (span.Length >= 3 && span[0] == 0xEF && span[1] == 0xBB && span[2] == 0xBF)
                    {
                        span = span.Slice(3);
                    }
                    _text = Encoding.UTF8.GetString(span);
                }
                return _text;
            }
        }

        /// <summary>The raw bytes (a copy, so the asset cannot be changed through it).</summary>
        public byte[] bytes
        {
            get { return (byte[])_bytes.Clone(); }
        }

        public override string ToString()
        {
            return text;
        }
    }
}
