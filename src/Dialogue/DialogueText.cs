using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Dialogue
{
    /// <summary>
    /// One bit of markup found in a line - a range, or a single point.
    ///
    /// Nothing here applies an effect; whatever draws the text decides what a tag does. A range
    /// (<c>{shake}...{/shake}</c>) gets an end; a single (<c>{wave}</c>) has none.
    /// </summary>
    public sealed class DialogueTag
    {
        public string Name;

        /// <summary>What follows <c>:</c> - <c>{red}</c>, <c>{speed:0.5}</c>, <c>{size:120}</c>.</summary>
        public string Value;

        /// <summary>The value as an integer, where it is one - <c>{pause:12}</c>. -1 if not.</summary>
        public int IntValue;

        /// <summary>Index in <see cref="DialogueLine.Text"/> where the tag began.</summary>
        public int Start;

        /// <summary>Index just after the closing tag, or -1 for a point.</summary>
        public int End;

        public bool IsRange => End >= 0;

        public float FloatValue
            => float.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : -1f;

        public override string ToString()
            => IsRange
                ? $"{Name}{(Value != null ? ":" + Value : "")} [{Start}..{End})"
                : $"{Name}{(Value != null ? ":" + Value : "")} @{Start}";
    }

    /// <summary>
    /// Everything about how a line is written that is a property of the text and not of the machine.
    ///
    /// <para><b>Interpolation</b> writes a value into a line. Variables are written as <c>{$name}</c>, flags
    /// as <c>{@name}</c> and anything else as <c>{= expression}</c>. One that fails is left out and reported.</para>
    ///
    /// <para><b>Tags</b> are everything else in <c>{...}</c>, and they come out as tags beside the text rather
    /// than in it.</para>
    /// </summary>
    public static class DialogueText
    {
        /// <summary>
        /// Writes the values into what a line is about to say. Braces and backslashes inside a value are escaped,
        /// so a value never becomes markup.
        /// </summary>
        public static string Interpolate(string raw, IDialogueScope scope, List<string> errors = null)
        {
            // Null comes back as "". Text without a brace is returned untouched.
            if (string.IsNullOrEmpty(raw) || raw.IndexOf('{') < 0) { return raw ?? ""; }

            StringBuilder spoken = new(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // Escapes are copied whole, backslash included, so Parse can resolve them later.
                // "//" copies three characters.
                if (Escape(raw, i, out int skipped)) { spoken.Append(raw, i, skipped + 1); i += skipped; continue; }

                // Only {$, {@ and {= are values. Every other brace is left for Parse to read as a
                // tag.
                if (c != '{' || i + 1 >= raw.Length || raw[i + 1] != '$' && raw[i + 1] != '@' && raw[i + 1] != '=')
                {
                    spoken.Append(c);
                    continue;
                }

                // The first '}' closes the value, so an expression cannot contain one.
                int close = raw.IndexOf('}', i + 1);
                if (close < 0) { spoken.Append(c); continue; }

                string inside = raw.Substring(i + 1, close - i - 1);   // $name, @flag or =expression
                // $name and @name go to the expression parser with their sign. Only '=' is
                // removed.
                string expression = inside[0] == '=' ? inside.Substring(1) : inside;
                try
                {
                    DialogueValue value = DialogueExpression.Parse(expression).Evaluate(scope);

                    // markup inside a value must not become markup (a player's name with a brace in it)
                    string text = value.AsText;
                    for (int j = 0; j < text.Length; j++)
                    {
                        // "a{b" is written as "a\{b", which Parse turns back into "a{b".
                        if (text[j] is '{' or '}' or '\\') { spoken.Append('\\'); }
                        spoken.Append(text[j]);
                    }
                }
                catch (Exception exception) when (exception is FormatException or InvalidOperationException)
                {
                    // A failed value writes nothing. With no error list, the failure is dropped
                    // silently.
                    errors?.Add("{" + inside + "}: " + exception.Message);
                }

                i = close;
            }
            return spoken.ToString();
        }

        /// <summary>
        /// Splits a line's markup from the text it is written in.
        ///
        /// <para>What comes back is what the line SAYS, with escapes resolved and tags gone. Tags are put into
        /// <paramref name="tags"/>, in order, with positions into that text.</para>
        /// </summary>
        public static string Parse(string raw, List<DialogueTag> tags, List<string> errors = null)
        {
            tags?.Clear();
            if (string.IsNullOrEmpty(raw)) { return ""; }

            StringBuilder spoken = new(raw.Length);
            List<DialogueTag> open = new();

            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];

                // Only the character after the escape is kept: "\{" gives "{", and "//x" gives
                // "x".
                if (Escape(raw, i, out int skipped)) { spoken.Append(raw[i + skipped]); i += skipped; continue; }

                if (c == '{')
                {
                    int close = raw.IndexOf('}', i + 1);
                    // The rest of the text after an unclosed brace is kept as it is, and reading
                    // stops.
                    if (close < 0) { errors?.Add($"'{{' never closed at {i + 1}"); spoken.Append(raw, i, raw.Length - i); break; }

                    string body = raw.Substring(i + 1, close - i - 1).Trim();
                    i = close;
                    // "{}" and "{ }" are dropped without a report.
                    if (body.Length == 0) { continue; }

                    if (body[0] == '/')
                    {
                        string name = body.Substring(1).Trim();
                        // The most recent open tag with that name closes, ignoring case, so nested
                        // tags with the same name close from the inside out.
                        int match = open.FindLastIndex(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                        if (match < 0) { errors?.Add($"{{/{name}}} closes nothing"); continue; }
                        DialogueTag opened = open[match];
                        open.RemoveAt(match);
                        // End is exclusive. In "a{shake}bc{/shake}", Start is 1 and End is 3.
                        opened.End = spoken.Length;
                        continue;
                    }

                    int colon = body.IndexOf(':');
                    string tagName = (colon >= 0 ? body.Substring(0, colon) : body).Trim();
                    string value = colon >= 0 ? body.Substring(colon + 1).Trim() : null;

                    DialogueTag tag = new()
                    {
                        Name = tagName,
                        Value = value,
                        IntValue = value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : -1,
                        Start = spoken.Length,
                        End = -1
                    };
                    // Every opening tag starts out as a point. It becomes a range only if a
                    // matching close turns up.
                    open.Add(tag);
                    tags?.Add(tag);
                    continue;
                }

                // A stray '}' is reported but kept in the text.
                if (c == '}') { errors?.Add($"'}}' with no '{{' at {i + 1}"); }
                spoken.Append(c);
            }

            return spoken.ToString();
        }

        /// <summary>
        /// A backslash takes the character after it literally; <c>//</c> is passed over together with the
        /// character that follows it.
        /// </summary>
        static bool Escape(string raw, int i, out int skip)
        {
            skip = 0;
            switch (raw[i])
            {
                case '\\' when i + 1 < raw.Length:                       skip = 1; return true;   // anything taken literally
                // There must be a character after "//". A "//" at the very end is plain text.
                case '/' when i + 2 < raw.Length && raw[i + 1] == '/':   skip = 2; return true;
                default:                                                 return false;
            }
        }
    }
}
