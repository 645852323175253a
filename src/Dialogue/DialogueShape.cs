/*
 * Reduces a compiled program to one text fingerprint so two programs can be compared. Of writes
 * the node table, then one line per instruction with its fields joined by '|' and its options
 * added after them. Same compares the two fingerprints ordinally. Line and option wording is not
 * written, so programs that differ only in what they say compare the same.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Dialogue
{
    /// <summary>
    /// What a compiled program does, boiled down to one string so two of them can be compared.
    /// </summary>
    public static class DialogueShape
    {
        public static string Of(DialogueProgram program)
        {
            // Same turns away null before calling this, so two null programs are never the same.
            if (program == null) { return ""; }

            StringBuilder shape = new();
            List<KeyValuePair<string, int>> nodes = new(program.Nodes);
            // Sorting a copy of the node table makes the output the same whatever order the
            // dictionary enumerates its entries in.
            nodes.Sort((a, b) => string.CompareOrdinal(a.Key.ToLowerInvariant(), b.Key.ToLowerInvariant()));
            foreach (KeyValuePair<string, int> node in nodes)
            {
                shape.Append(node.Key.ToLowerInvariant()).Append('@').Append(node.Value).Append(';');
            }

            shape.Append('\n');
            foreach (DialogueProgram.Instruction instruction in program.Code)
            {
                // Expressions go in as their Source text. Seconds uses the invariant culture, so
                // 0.5 is always written with a point.
                shape.Append((int)instruction.Op).Append('|')
                     .Append(instruction.Speaker).Append('|')
                     .Append(instruction.Condition?.Source).Append('|')
                     .Append(instruction.Target).Append('|')
                     .Append(instruction.Variable).Append('|')
                     .Append(instruction.Assign).Append('|')
                     .Append(instruction.Value?.Source).Append('|')
                     .Append(instruction.Command).Append('|')
                     .Append(instruction.RawArgs).Append('|')
                     .Append(instruction.Seconds.ToString(CultureInfo.InvariantCulture));
                if (instruction.Options != null)
                {
                    foreach (DialogueProgram.Option option in instruction.Options)
                    {
                        // Options stay in order, each giving its condition source, its once flag
                        // and the address of its body.
                        shape.Append("|o:").Append(option.Condition?.Source)
                             .Append(',').Append(option.Once)
                             .Append(',').Append(option.Body);
                    }
                }
                shape.Append('\n');
            }

            return shape.ToString();
        }

        public static bool Same(DialogueProgram a, DialogueProgram b)
            => a != null && b != null && string.Equals(Of(a), Of(b), System.StringComparison.Ordinal);
    }
}
