using System;
using System.Collections.Generic;

namespace Dialogue
{
    /// <summary>One line as it is said.</summary>
    public sealed class DialogueLine
    {
        public string Speaker;
        public string Text;
        public List<DialogueTag> Tags;
        public string Raw;
        public string Node;
        public int SourceLine;

        /// <summary>
        /// Returns null when there are no tags or no match. Otherwise it returns the first tag
        /// whose name matches, ignoring case.
        /// </summary>
        public DialogueTag Tag(string name) =>
            Tags?.Find(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Lines with no speaker show only the text.
        /// </summary>
        public override string ToString() => Speaker == null ? Text : Speaker + ": " + Text;
    }


    /// <summary>One choice as it is drawn.</summary>
    public sealed class DialogueChoice
    {
        public int Index;                       // which option this is
        public string Text;                     // what the player reads
        public List<DialogueTag> Tags;
        public bool Once;
        public bool Used;

        internal DialogueProgram.Option Option;

        public override string ToString() => Text;
    }


    /// <summary>A command handed over to the game.</summary>
    public sealed class DialogueCommand
    {
        public string Name;
        public string[] Args;
        public string Raw;
        public int SourceLine;

        /// <summary>
        /// A null Args or an index past the end gives the fallback. The index must not be negative.
        /// </summary>
        public string Arg(int index, string fallback = null) =>
            Args == null || index >= Args.Length ? fallback : Args[index];

        public override string ToString() => "<<" + Name + " " + Raw + ">>";
    }
}
