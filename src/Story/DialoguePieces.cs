using System;
using System.Collections.Generic;
using Dialogue;
using UnityEngine;

namespace Story
{
    /// <summary>
    /// A name and the thing it stands for - a speaker is this character, an event name is
    /// this event.
    /// </summary>
    ///
    /// <remarks>
    /// The Play Dialogue action is told who is talking through these, for names that are
    /// not found by themselves.
    /// </remarks>
    [Serializable]
    public class DialogueBinding
    {
        [Tooltip("As the script writes it - a speaker before the colon, an event in <<event name>>.")]
        public string name;

        [Tooltip("A character, a story event, or anything with one on it.")]
        public UnityEngine.Object target;
    }

    /// <summary>A dialogue expression, held as text and read when looked at.</summary>
    ///
    /// <remarks>
    /// Parsed on the first look rather than at load, and again whenever the text changes.
    /// </remarks>
    [Serializable]
    public class DialogueCheck
    {
        [Tooltip("$gold >= 10 and @met_guard == 1, quest(\"Mill\") == \"Active\", visited(\"guard/start\") > 0 ...")]
        public string expression = "$gold >= 10";

        [NonSerialized] private DialogueExpression _parsed;
        [NonSerialized] private string             _parsedFrom;
        [NonSerialized] private bool               _broken;

        public DialogueExpression Parsed
        {
            get
            {
                // Parsed again whenever the text differs from what was parsed last. A null
                // expression is never parsed and reads as null.
                if (_parsedFrom != expression)
                {
                    _parsedFrom = expression;

                    _broken = !DialogueExpression.TryParse(expression, out _parsed, out var why);
                    // Logged once per text, not on every look, because the next look finds the
                    // text unchanged.
                    if (_broken) Debug.LogError($"[Story] can't read '{expression}': {why}");
                }

                // A broken expression reads as null, never as a stale earlier parse.
                return _broken ? null : _parsed;
            }
        }

        /// <summary>Evaluated now, against where the conversation has got to.</summary>
        public DialogueValue Evaluate()
        {
            var parsed = Parsed;
            // Unreadable text gives Null instead of throwing.
            if (parsed == null) return DialogueValue.Null;

            try
            {
                return parsed.Evaluate(DialogueManager.Scope);
            }
            catch (InvalidOperationException why)
            {
                Debug.LogError($"[Story] '{expression}': {why.Message}");
                return DialogueValue.Null;
            }
        }

        public bool Test() => Evaluate().AsBool;

        public override string ToString() => string.IsNullOrEmpty(expression) ? "(nothing)" : expression;
    }

    /// <summary>Start a conversation on the dialogue graph.</summary>
    ///
    /// <remarks>
    /// Where it starts is a node, named as the script names it.
    /// </remarks>
    [Serializable]
    [StoryMenu("Dialogue/Play")]
    public class PlayDialogueAction : StoryAction
    {
        public DialogueScript script;

        [Tooltip("Where to start. Empty = the script's first node.")]
        [DialogueNode(nameof(script))]
        public string node;

        [Tooltip("A remark in passing: plays itself out, holds nobody up, and can go on alongside a conversation.")]
        public bool bark;

        [Tooltip("Holds the player still until it is over.")]
        public bool holdPlayer = true;

        [Tooltip("Holds these still until it is over too - whoever the player is talking to.")]
        public Player.Character[] hold = new Player.Character[0];

        [Tooltip("What the script's names mean here, for any that are not found by themselves.")]
        public List<DialogueBinding> bindings = new List<DialogueBinding>();

        [Tooltip("When another conversation is already going on. Barks never wait.")]
        public Busy ifBusy;

        public enum Busy
        {
            [Tooltip("Wait for the other conversation to end, then play.")] Wait,
            [Tooltip("Don't play it.")] Skip,
            [Tooltip("End the other one and play this.")] Interrupt
        }

        [Tooltip("When several speakers share a name, the one nearest here talks. Empty = the event's own position.")]
        public Transform near;

        [NonSerialized] private Conversation _playing;
        [NonSerialized] private List<Player.Character> _held;

        public override System.Collections.IEnumerator Run(StoryContext ctx)
        {
            if (script == null) yield break;

            // Barks never wait. Wait polls once per frame. Interrupt stops the current
            // conversation and checks again without waiting a frame.
            while (!bark && DialogueManager.InConversation && !ctx.Cancelled)
            {
                if (ifBusy == Busy.Skip) yield break;

                if (ifBusy == Busy.Interrupt) DialogueManager.StopCurrent();
                else yield return null;
            }

            // A cancel during the wait comes before anyone is held, so there is nothing to
            // release.
            if (ctx.Cancelled) yield break;

            if (!bark)
            {
                // Hold ignores null, so with holdPlayer off the player is simply skipped.
                Hold(holdPlayer ? StoryTargets.Player : null);
                foreach (var h in hold) Hold(h);
            }

            var names = new Dictionary<string, UnityEngine.Object>(
                StringComparer.OrdinalIgnoreCase);

            // Blank names and empty targets are dropped. A later binding whose name differs only
            // in case replaces an earlier one.
            foreach (var binding in bindings)
            {
                if (binding != null && !string.IsNullOrEmpty(binding.name) && binding.target != null)
                    names[binding.name] = binding.target;
            }

            // Taken as 2D, dropping depth.
            var at = (Vector2)(near != null ? near.position : ctx.Event.transform.position);

            _playing = DialogueManager.Play(script, node, bark, names, at);

            // Lets a cancel from outside stop the conversation and release the holds. It is
            // cleared again on a normal exit.
            ctx.OnCancel(this, () => Cancel(ctx));

            // If Play returns null, the wait ends at once.
            while (_playing != null && !_playing.IsOver && !ctx.Cancelled)
                yield return null;

            // Reached on a normal end and after a cancel. After a cancel, Cancel has already
            // released, so this Release finds the list empty.
            _playing = null;
            Release();
            ctx.ClearOnCancel(this);
        }

        private void Hold(Player.Character character)
        {
            if (_held == null) _held = new List<Player.Character>();

            // Anyone already under script control is left alone, so Release never frees a
            // character held by someone else. Duplicates are held once.
            if (character == null || character.IsScripted || _held.Contains(character)) return;

            character.TakeScriptControl();
            _held.Add(character);
        }

        private void Release()
        {
            if (_held == null) return;

            // Only those this put on hold - someone already under a script's control
            // was never taken, and is not to be let go.
            foreach (var held in _held) if (held != null && held.IsScripted) held.ReleaseScriptControl(false);
            // Cleared so that a second Release lets nobody go twice.
            _held.Clear();
        }

        public override void Cancel(StoryContext ctx)
        {
            // Can run from the cancel callback while Run is still waiting. Run then sees _playing
            // null and leaves its loop.
            _playing?.Stop();
            _playing = null;

            Release();
        }

        public override string Describe() =>
            (bark ? "Bark" : "Talk") + ": " + (script != null ? script.name : "(no script)")
            + (string.IsNullOrEmpty(node) ? "" : " @ " + node);
    }

    /// <summary>Stop the conversation in progress.</summary>
    [Serializable]
    [StoryMenu("Dialogue/Stop")]
    public class StopDialogueAction : InstantAction
    {
        protected override void Do(StoryContext ctx)
        {
            DialogueManager.StopCurrent();
        }

        public override string Describe() => "Stop the conversation";
    }

    /// <summary>
    /// Set a variable - a $variable of the conversation, or an @flag - to what an
    /// expression works out as.
    /// </summary>
    [Serializable]
    [StoryMenu("Dialogue/Set Variable")]
    public class SetDialogueVariableAction : InstantAction
    {
        [Tooltip("$name for a dialogue variable, @name for a story flag.")]
        public string variable = "$gold";

        [Tooltip("Worked out and stored - 10, \"text\", true, $gold + 5 ...")]
        public DialogueCheck value = new DialogueCheck { expression = "1" };

        protected override void Do(StoryContext ctx)
        {
            if (string.IsNullOrEmpty(variable)) return;

            // A name without a sigil is taken as a $variable.
            var name = variable[0] == '$' || variable[0] == '@' ? variable : "$" + variable;

            // Evaluated against the same scope it writes to, so "$gold + 5" reads the current
            // $gold first. An unreadable value stores Null.
            DialogueManager.Scope.Set(name, value.Evaluate());
        }

        public override string Describe() => $"{variable} = {value}";
    }

    /// <summary>A dialogue expression tested directly in a script.</summary>
    [Serializable]
    [StoryMenu("Dialogue/Expression")]
    public class DialogueExpressionCondition : StoryCondition
    {
        public DialogueCheck check = new DialogueCheck();

        public override bool Check() => check.Test();
        public override string Describe() => check.ToString();
    }

    /// <summary>Whether a node of a dialogue script has been worked through this many times.</summary>
    [Serializable]
    [StoryMenu("Dialogue/Node Visited")]
    public class NodeVisitedCondition : StoryCondition
    {
        public DialogueScript script;

        [DialogueNode(nameof(script))]
        public string node;

        public Compare compare = Compare.GreaterOrEqual;

        public int times = 1;

        public override bool Check()
        {
            // Visits are looked up by the script's name and the node text as written.
            return script != null && StoryFlags.Test(
                DialogueManager.Memory.VisitsOf(script.name, node), compare, times);
        }

        public override string Describe() =>
            $"{(script != null ? script.name : "(none)")}/{node} visited {StoryFlags.Symbol(compare)} {times}x";
    }

    /// <summary>Whether a conversation is in progress at all.</summary>
    [Serializable]
    [StoryMenu("Dialogue/In Conversation")]
    public class InConversationCondition : StoryCondition
    {
        [Tooltip("Only this one. Empty = any conversation.")]
        public DialogueScript script;

        /// <summary>
        /// With a script set, the current conversation's script must be that same object.
        /// </summary>
        public override bool Check() =>
            DialogueManager.InConversation
            && (script == null || DialogueManager.Current.Script == script);

        public override string Describe() =>
            script != null ? "Talking: " + script.name : "In a conversation";
    }
}
