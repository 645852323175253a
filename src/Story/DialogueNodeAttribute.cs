using UnityEngine;

namespace Story
{
    /// <summary>
    /// Marks a string field as a node name of the dialogue script named by another field
    /// on the same object.
    /// </summary>
    public class DialogueNodeAttribute : PropertyAttribute
    {
        /// <summary>The name of the dialogue script field to read nodes from.</summary>
        public readonly string ScriptField;

        /// <summary>
        /// Give nameof the script field, as in DialogueNode(nameof(script)), so a rename keeps the
        /// two in step.
        /// </summary>
        public DialogueNodeAttribute(string scriptField)
        {
            ScriptField = scriptField;
        }
    }
}
