using System;
using System.Globalization;

namespace Dialogue
{
    /// <summary>
    /// One thing a dialogue variable or flag can hold.
    ///
    /// <para>A value is exactly one of three things - a number, true/false, or text - and conversion between
    /// them is defined here rather than left to whoever reads it, so <c>$card == "42"</c> and
    /// <c>$card == 42</c> mean the same thing.</para>
    ///
    /// <para>A value that was never set is null. Asking for one gives the type's zero - false, 0 - and
    /// <see cref="IsNull"/> is how a test finds out whether something was ever set.</para>
    /// </summary>
    public readonly partial struct DialogueValue : IEquatable<DialogueValue>
    {
        public enum Kind
        {
            Null,
            Number,
            Bool,
            Text
        }

        public readonly Kind Type;

        /// <summary>Numbers are held as reals - 12.5 stays 12.5. A bool is held as 1 or 0.</summary>
        readonly double _number;
        readonly string _text;

        DialogueValue(Kind type, double number, string text)
        {
            Type = type;
            _number = number;
            _text = text;
        }

        /// <summary>
        /// The default struct is Null, because Null is the first member of Kind.
        /// </summary>
        public static readonly DialogueValue Null;

        public static DialogueValue Of(double number) => new(Kind.Number, number, null);
        public static DialogueValue Of(bool value) => new(Kind.Bool, value ? 1 : 0, null);
        /// <summary>
        /// A null string gives Null, not empty text.
        /// </summary>
        public static DialogueValue Of(string text) => text == null ? Null : new DialogueValue(Kind.Text, 0, text);

        public static implicit operator DialogueValue(double number) => Of(number);
        public static implicit operator DialogueValue(int number) => Of(number);
        public static implicit operator DialogueValue(bool value) => Of(value);
        public static implicit operator DialogueValue(string text) => Of(text);

        public bool IsNull => Type == Kind.Null;

        /// <summary>
        /// Text that does not read as a number is 0.
        /// </summary>
        public double AsNumber => Type switch
        {
            Kind.Number => _number,
            Kind.Bool => _number,
            Kind.Text => double.TryParse(_text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 0,
            _ => 0
        };

        /// <summary>
        /// Math.Round rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public int AsInt => (int)Math.Round(AsNumber);

        /// <summary>
        /// Empty text, "false", zero and never-set are all false - a flag that was never set is the same as
        /// one that was set and cleared.
        /// </summary>
        public bool AsBool => Type switch
        {
            Kind.Number => _number != 0,
            Kind.Bool => _number != 0,
            Kind.Text => _text.Length > 0 && !string.Equals(_text, "false", StringComparison.OrdinalIgnoreCase),
            _ => false
        };

        public override string ToString() => Type switch
        {
            Kind.Null => "null",
            Kind.Number => AsText,
            Kind.Bool => AsText,
            _ => "\"" + _text + "\""
        };

        public bool Equals(DialogueValue other)
        {
            // Null equals only Null, so it never equals 0, false or "".
            if (Type == Kind.Null || other.Type == Kind.Null) { return Type == other.Type; }
            if (Type == Kind.Text && other.Type == Kind.Text)
            {
                return string.Equals(_text, other._text, StringComparison.Ordinal);
            }
            // a number against a word: compared by how they read (12 against "12")
            if (Type == Kind.Text || other.Type == Kind.Text)
            {
                // 12 and "12" are equal, and so is a quoted "42" against 42.
                return string.Equals(AsText, other.AsText, StringComparison.OrdinalIgnoreCase);
            }
            // Bool against Number compares 1 or 0, so true equals 1.
            return Math.Abs(AsNumber - other.AsNumber) < 1e-9;
        }

        public override bool Equals(object obj) => obj is DialogueValue other && Equals(other);
        public override int GetHashCode() => Type == Kind.Text ? Parse(_text).AsNumber.GetHashCode() : _number.GetHashCode();

        /// <summary>
        /// Reads a literal the way the script wrote it - numbers as numbers, <c>true</c>/<c>false</c> as
        /// booleans, <c>null</c> as null, <c>"quoted"</c> and anything else as text, so
        /// <c>open</c> and <c>"open"</c> agree.
        /// </summary>
        public static DialogueValue Parse(string literal)
        {
            if (literal == null) { return Null; }
            string trimmed = literal.Trim();

            // Numbers are tried first, so "1e3" becomes 1000.
            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                return Of(number);
            }
            if (string.Equals(trimmed, "true", StringComparison.OrdinalIgnoreCase)) { return Of(true); }
            if (string.Equals(trimmed, "false", StringComparison.OrdinalIgnoreCase)) { return Of(false); }
            if (string.Equals(trimmed, "null", StringComparison.OrdinalIgnoreCase)) { return Null; }

            // Quotes are removed only when both ends match. A quoted "42" stays text, but it still
            // equals 42.
            if (trimmed.Length >= 2 && (trimmed[0] == '"' || trimmed[0] == '\'') && trimmed[^1] == trimmed[0])
            {
                trimmed = trimmed.Substring(1, trimmed.Length - 2);
            }
            return Of(trimmed);
        }
    }
}
