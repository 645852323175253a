/*
 * Four triggers that fire from the dialogue system. Each one subscribes to a DialogueManager event
 * in OnBind and removes the same handler in OnUnbind, so binds and unbinds must pair up. The
 * handlers filter whatever arrives and call Fire when it fits. Three of them match names without
 * regard to case. The expression trigger instead re-evaluates a dialogue check whenever a dialogue
 * variable or a story flag changes.
 */
using System;
using Dialogue;
using UnityEngine;

namespace Story
{
    /// <summary>A dialogue raised a signal.</summary>
    ///
    /// <remarks>
    /// <<signal open_gate>> in the dialogue is all it takes to fire it.
    /// </remarks>
    [Serializable]
    [StoryMenu("Dialogue/Signal")]
    public class DialogueSignalTrigger : StoryTrigger
    {
        [Tooltip("Fires on <<signal this>> in any dialogue.")]
        public string signal;

        protected override void OnBind() =>
            DialogueManager.Signalled += OnSignal;

        protected override void OnUnbind() =>
            DialogueManager.Signalled -= OnSignal;

        private void OnSignal(string name, Conversation conversation)
        {
            // Matching ignores case, so <<signal Open_Gate>> fires a trigger set to open_gate.
            if (string.Equals(name, signal, StringComparison.OrdinalIgnoreCase)) Fire();
        }

        public override string Describe() => "Dialogue signals '" + signal + "'";
    }

    /// <summary>A conversation ended.</summary>
    [Serializable]
    [StoryMenu("Dialogue/Finished")]
    public class DialogueFinishedTrigger : StoryTrigger
    {
        [Tooltip("Empty = any conversation.")]
        public DialogueScript script;

        [Tooltip("Only when it ended in this node - how it went. Empty = however it ended.")]
        [DialogueNode(nameof(script))]
        public string endedIn;

        protected override void OnBind() => DialogueManager.Finished += OnFinished;

        protected override void OnUnbind() => DialogueManager.Finished -= OnFinished;

        private void OnFinished(Conversation conversation)
        {
            // An empty script slot lets any conversation through to the end-node check.
            if (script != null && conversation.Script != script) return;

            // The node it finished at.
            if (!string.IsNullOrEmpty(endedIn)
                && !string.Equals(conversation.Runner.Node, endedIn,
                                  StringComparison.OrdinalIgnoreCase)) return;

            // Reached only when both the script filter and the end-node filter pass or are left
            // empty.
            Fire();
        }

        public override string Describe() =>
            (script != null ? script.name : "A conversation") + " ends"
            + (string.IsNullOrEmpty(endedIn) ? "" : " in " + endedIn);
    }

    /// <summary>A conversation reached a node of its script.</summary>
    [Serializable]
    [StoryMenu("Dialogue/Reaches Node")]
    public class DialogueNodeTrigger : StoryTrigger
    {
        public DialogueScript script;

        [DialogueNode(nameof(script))]
        public string node;

        protected override void OnBind() =>
            DialogueManager.NodeReached += OnNode;

        protected override void OnUnbind() =>
            DialogueManager.NodeReached -= OnNode;

        private void OnNode(Conversation conversation, string reached)
        {
            // With no script set, the node name is matched in every conversation.
            if (script != null && conversation.Script != script) return;

            if (string.Equals(reached, node, StringComparison.OrdinalIgnoreCase)) Fire();
        }

        public override string Describe() =>
            (script != null ? script.name : "Any") + " reaches " + node;
    }

    /// <summary>A dialogue expression became true.</summary>
    ///
    /// <remarks>
    /// Edge-triggered: it fires when the expression turns true, not every time it is
    /// checked and found true.
    /// </remarks>
    [Serializable]
    [StoryMenu("Dialogue/Becomes True")]
    public class DialogueExpressionTrigger : StoryTrigger
    {
        [Tooltip("Fires the moment this turns true - checked whenever a $variable or @flag changes.")]
        public DialogueCheck check = new DialogueCheck();

        [NonSerialized] private bool _was;

        protected override void OnBind()
        {
            // Seeded before subscribing, so an expression that is already true at bind time does
            // not fire until it goes false and then true again.
            _was = check.Test();

            DialogueManager.Memory.VariableChanged += OnVariable;
            StoryFlags.Changed                     += OnFlag;
        }

        protected override void OnUnbind()
        {
            DialogueManager.Memory.VariableChanged -= OnVariable;
            StoryFlags.Changed                     -= OnFlag;
        }

        /// <summary>
        /// Reports the current value, unlike Fire, which only follows changes.
        /// </summary>
        public override bool Holds => check.Test();

        private void OnVariable(string name, DialogueValue before, DialogueValue after) => Recheck();
        private void OnFlag(string flag, int before, int after) => Recheck();

        private void Recheck()
        {
            // Every change re-evaluates the whole expression, whichever variable or flag moved.
            var now = check.Test();

            // Fires only on a change from false to true. For $gold >= 10, $gold going from 12 to
            // 15 keeps it true and does nothing.
            if (now && !_was) Fire();

            // Updated on every change, so a drop back to false rearms the trigger.
            _was = now;
        }

        public override string Describe() => "" + check + " becomes true";
    }
}
