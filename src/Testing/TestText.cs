using System.Collections.Generic;

namespace Testing
{
    /// <summary>
    /// The words of the test grounds - the arena, its roll of fighters, the stands - which are written in
    /// English and go through Loc like any other text. A line asked for here is known as a test line, so
    /// until a table translates it Loc shows it whole, as written, rather than let its patterns turn pieces
    /// of it.
    /// </summary>
    public static class TestText
    {
        static readonly HashSet<string> Lines = new HashSet<string>();

        /// <summary> The line in the language chosen. </summary>
        public static string T(string english)
        {
            if (string.IsNullOrEmpty(english)) return english;
            lock (Lines) Lines.Add(english);
            return Core.Loc.T(english);
        }

        /// <summary> The line in the language chosen, with its holes filled. </summary>
        public static string F(string english, params object[] parts)
        {
            return string.Format(T(english), parts);
        }

        /// <summary> Whether the line is a test line, and what it reads as then. </summary>
        public static bool Has(string english, out string promoted)
        {
            promoted = english;
            if (string.IsNullOrEmpty(english)) return false;
            lock (Lines) return Lines.Contains(english);
        }
    }
}
