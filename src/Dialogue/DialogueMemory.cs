using System;
using System.Collections.Generic;

namespace Dialogue
{
    /// <summary>
    /// Everything a conversation remembers between lines and between visits: its variables,
    /// how often each node was reached, and which once-only choices were picked.
    ///
    /// Variables that were never set read as DialogueValue.Null.
    /// </summary>
    public sealed class DialogueMemory
    {
        /// <summary>Every variable, without its $.</summary>
        public readonly Dictionary<string, DialogueValue> Variables = new Dictionary<string, DialogueValue>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How often each node of each program has been reached. Keys are "program/node".</summary>
        public readonly Dictionary<string, int> Visits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Once-only choices that were picked.</summary>
        public readonly HashSet<string> Picked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);


        public event Action<string, DialogueValue, DialogueValue> VariableChanged;   // name, before, after


        /// <summary>
        /// A null name reads as null. "$gold" and "GOLD" read the same entry.
        /// </summary>
        public DialogueValue Get(string name) =>
            name != null && Variables.TryGetValue(Bare(name), out var value) ? value : DialogueValue.Null;


        public void Set(string name, DialogueValue value)
        {
            // Null or empty names are ignored without any error.
            if (string.IsNullOrEmpty(name)) return;
            name = Bare(name);

            DialogueValue before = Get(name);
            // Both type and value must match to skip, so a change of type with an equal value
            // still stores and notifies. Setting null on a variable that was never set stores
            // nothing.
            if (before.Type == value.Type && before.Equals(value)) return;

            Variables[name] = value;
            VariableChanged?.Invoke(name, before, value);
        }


        public int VisitsOf(string program, string node) =>
            Visits.TryGetValue(program + "/" + node, out var n) ? n : 0;


        /// <summary>
        /// Raises no VariableChanged for the values removed.
        /// </summary>
        public void Clear()
        {
            Variables.Clear();
            Visits.Clear();
            Picked.Clear();
        }


        /// <summary>Variables are keyed without a leading $.</summary>
        private static string Bare(string name) =>
            name.Length > 0 && name[0] == '$' ? name.Substring(1) : name;
    }
}
