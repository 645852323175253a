using System;
using System.Collections.Generic;

namespace UI.Pixel
{
    /// <summary>
    /// What a console shows and remembers: each line with its kind, the lines typed for recall
    /// with Up and Down, and how many typed commands still wait for an answer.
    /// </summary>
    public sealed class ConsoleLog
    {
        public enum Kind
        {
            Typed,
            Reply,
            Error,
            Note
        }

        public struct Line
        {
            public Kind Kind;
            public string Text;
        }

        /// <summary>Lines kept at most, oldest dropped first; the same for recall.</summary>
        const int Most = 400, Recall = 50;

        public readonly List<Line> Lines = new List<Line>();
        readonly List<string> _typed = new List<string>();
        int _walk = -1;
        string _draft;

        /// <summary>Typed commands no reply has come for yet.</summary>
        public int Waiting { get; private set; }

        public void Add(Kind kind, string text)
        {
            Lines.Add(new Line { Kind = kind, Text = text ?? "" });
            if (Lines.Count > Most) Lines.RemoveAt(0);
            if (kind == Kind.Typed) Sent(1, text);
            else if ((kind == Kind.Reply || kind == Kind.Error) && Waiting > 0) Waiting--;
        }

        /// <summary>Keeps a line that was sent for recall; waiting is how many answers it is owed.</summary>
        public void Sent(int waiting, string text)
        {
            Waiting += Math.Max(0, waiting);
            if (string.IsNullOrEmpty(text)) return;
            if (_typed.Count == 0 || _typed[_typed.Count - 1] != text) _typed.Add(text);
            if (_typed.Count > Recall) _typed.RemoveAt(0);
            _walk = -1;
        }

        public void Clear()
        {
            Lines.Clear();
            Waiting = 0;
        }

        /// <summary>
        /// The line before (way below 0) or after the one recalled last, starting from the newest;
        /// past the newest, what was being typed before recalling began. Null when there is
        /// nothing further that way.
        /// </summary>
        public string Walk(int way, string current)
        {
            if (_typed.Count == 0 || way == 0) return null;
            if (_walk < 0)
            {
                if (way > 0) return null;
                _draft = current;
                _walk = _typed.Count - 1;
                return _typed[_walk];
            }
            int next = _walk + (way < 0 ? -1 : 1);
            if (next < 0) return null;
            if (next >= _typed.Count) { _walk = -1; return _draft ?? ""; }
            _walk = next;
            return _typed[_walk];
        }

        /// <summary>
        /// Completes the command word being typed from the commands' specs ("kick &lt;player&gt;"):
        /// choices gets every command it could be; one match is written out whole with a space after,
        /// several as far as they agree. Text past the command word is left as it is.
        /// </summary>
        public static string Complete(string text, List<string> specs, List<string> choices)
        {
            choices.Clear();
            text ??= "";
            string typed = text.TrimStart();
            if (typed.Contains(" ") || specs == null) return text;
            foreach (string spec in specs)
            {
                if (string.IsNullOrEmpty(spec)) continue;
                int space = spec.IndexOf(' ');
                string word = space < 0 ? spec : spec.Substring(0, space);
                if (word.StartsWith(typed, StringComparison.OrdinalIgnoreCase) && !choices.Contains(word)) choices.Add(word);
            }
            if (choices.Count == 0) return text;
            if (choices.Count == 1) return choices[0] + " ";
            string common = choices[0];
            foreach (string c in choices)
            {
                int n = 0;
                while (n < common.Length && n < c.Length && char.ToLowerInvariant(common[n]) == char.ToLowerInvariant(c[n])) n++;
                common = common.Substring(0, n);
            }
            return common.Length > typed.Length ? common : text;
        }
    }
}
