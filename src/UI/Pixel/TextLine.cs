using System.Text;

namespace UI.Pixel
{
    /// <summary>
    /// One line of typed text with its caret: at most Max characters (and at most Bytes bytes of
    /// UTF-8 when that is set), holding only the characters its kind allows.
    /// </summary>
    public sealed class TextLine
    {
        /// <summary>What may be typed: anything printable, a name, a network address, a join code, or digits.</summary>
        public enum Kind
        {
            Any,
            Name,
            Address,
            Code,
            Number
        }

        public readonly int Max;
        public readonly Kind Allows;
        /// <summary>The most bytes of UTF-8 the text may take; 0 for no such limit.</summary>
        public readonly int Bytes;
        readonly StringBuilder _text = new StringBuilder();

        public TextLine(int max, Kind kind = Kind.Any, int bytes = 0)
        {
            Max = max;
            Allows = kind;
            Bytes = bytes;
        }

        public string Text => _text.ToString();
        public int Length => _text.Length;
        public bool IsEmpty => _text.Length == 0;
        /// <summary>Where the next letter goes, 0..Length.</summary>
        public int Caret { get; private set; }
        /// <summary>The text itself, for the pad's keyboard to type into.</summary>
        public StringBuilder Builder => _text;

        /// <summary>Replaces the text with what of s fits and is allowed; the caret goes to the end.</summary>
        public void Set(string s)
        {
            _text.Clear();
            Caret = 0;
            if (s != null) foreach (char c in s) Type(c);
            Caret = _text.Length;
        }

        public void Clear()
        {
            _text.Clear();
            Caret = 0;
        }

        /// <summary>Puts c in at the caret; false when it is not allowed or there is no room.</summary>
        public bool Type(char c)
        {
            if (Caret > _text.Length) Caret = _text.Length;
            if (_text.Length >= Max || !Allowed(c)) return false;
            if (Allows == Kind.Code) c = char.ToUpperInvariant(c);
            if (Bytes > 0 && Encoding.UTF8.GetByteCount(Text + c) > Bytes) return false;
            _text.Insert(Caret, c);
            Caret++;
            return true;
        }

        /// <summary>Takes out the letter before the caret.</summary>
        public void Back()
        {
            if (Caret > _text.Length) Caret = _text.Length;
            if (Caret == 0) return;
            _text.Remove(Caret - 1, 1);
            Caret--;
        }

        /// <summary>Takes out the letter after the caret.</summary>
        public void Delete()
        {
            if (Caret < _text.Length) _text.Remove(Caret, 1);
        }

        public void Left() { if (Caret > 0) Caret--; }
        public void Right() { if (Caret < _text.Length) Caret++; }
        public void Home() => Caret = 0;
        public void End() => Caret = _text.Length;

        bool Allowed(char c)
        {
            if (char.IsControl(c)) return false;
            switch (Allows)
            {
                case Kind.Number: return c >= '0' && c <= '9';
                case Kind.Code: return c < 128 && char.IsLetterOrDigit(c);
                case Kind.Address: return c < 128 && (char.IsLetterOrDigit(c) || c == '.' || c == ':' || c == '-' || c == '_' || c == '[' || c == ']');
                case Kind.Name:
                    if (!(char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '\'' || c == '.' || c == '_')) return false;
                    break;
            }
            // Only letters the pixel face can draw, once it has said which.
            return Core.StudioText.CanDraw == null || c == ' ' || Core.StudioText.CanDraw(c);
        }
    }
}
