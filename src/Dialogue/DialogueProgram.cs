using System;
using System.Collections.Generic;

namespace Dialogue
{
    /// <summary>
    /// What a dialogue file becomes: a list of instructions, a table of where each node starts,
    /// and the errors and warnings found while compiling it.
    ///
    ///     Line      speaker "text"                says something
    ///     Choices   options                       offers the player a menu
    ///     Jump      node                          goes on at once
    ///     JumpUnless expr node                    goes on only if the condition is false
    ///     Set       $x = expr                     remembers something
    ///     Command   <<name args>>                 hands over to the game
    ///     Wait      seconds                       waits
    ///     End                                     the dialogue is over
    /// </summary>
    public sealed class DialogueProgram
    {
        public string Name;
        public string FirstNode;

        public readonly List<Instruction> Code = new List<Instruction>();
        /// <summary>
        /// Maps a node name to the index of its first instruction in Code. Lookups ignore case.
        /// </summary>
        public readonly Dictionary<string, int> Nodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Which node each instruction came from.</summary>
        public readonly List<string> NodeOf = new List<string>();

        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Warnings = new List<string>();

        public bool HasErrors => Errors.Count > 0;
        /// <summary>
        /// Null-safe because Dictionary throws on a null key.
        /// </summary>
        public bool HasNode(string node) => node != null && Nodes.ContainsKey(node);


        public enum Op { Line, Choices, Jump, JumpUnless, Set, Command, Wait, End }


        /// <summary>One selectable option.</summary>
        public sealed class Option
        {
            public string Text;
            /// <summary>
            /// The instruction index stays -1 until the node name is resolved.
            /// </summary>
            public DialogueExpression Condition;   // null - always there
            public bool Once;
            public int Body;                       // instruction index of the option's lines
            public string Id;                      // for once-only bookkeeping
        }


        public sealed class Instruction
        {
            public Op Op;
            public int SourceLine;

            public string Speaker;
            public string Text;
            public DialogueExpression Condition;
            public string TargetName;
            /// <summary>
            /// Stays -1 until TargetName is resolved to an index in Code.
            /// </summary>
            public int Target = -1;                // resolved instruction index
            public List<Option> Options;           // Op.Choices

            // Op.Set
            public string Variable;
            public string Assign;

            public DialogueExpression Value;        // Op.Set

            // Op.Command
            public string Command;
            public string[] Args;
            public string RawArgs;                  // everything after the name

            // Op.Wait
            public float Seconds;


            /// <summary>
            /// Meant for debugging output. Jump prints the node name when known; JumpUnless always
            /// prints the index.
            /// </summary>
            public override string ToString()
            {
                switch (Op)
                {
                    case Op.Line:        return (Speaker != null ? Speaker + ": " : "") + "\"" + Text + "\"";
                    case Op.Choices:     return $"choices x{Options.Count}";
                    case Op.Jump:        return "-> " + (TargetName ?? Target.ToString());
                    case Op.JumpUnless:  return $"unless {Condition} -> {Target}";
                    case Op.Set:         return $"set {Variable} {Assign} {Value}";
                    case Op.Command:     return "<<" + Command + " " + RawArgs + ">>";
                    case Op.Wait:        return $"wait {Seconds}";
                    // End and any op without its own case print as "end".
                    default:             return "end";
                }
            }
        }
    }
}
