/*
 * Callbacks that a DialogueRunner's host implements. Every call except the two flag calls is given
 * the runner, so a host can tell runners apart. The host receives lines, choices, commands, node
 * changes and the end of a run. It also keeps flags as DialogueValues, may answer function calls
 * through TryCall, and takes reports marked as errors or not.
 */
using System.Collections.Generic;

namespace Dialogue
{
    public interface IDialogueHost
    {
        void OnLine(DialogueRunner runner, DialogueLine line);
        void OnChoices(DialogueRunner runner, IReadOnlyList<DialogueChoice> choices);
        bool OnCommand(DialogueRunner runner, DialogueCommand command);
        void OnNode(DialogueRunner runner, string node);
        void OnEnded(DialogueRunner runner);
        DialogueValue GetFlag(string name);
        void SetFlag(string name, DialogueValue value);
        bool TryCall(DialogueRunner runner, string function, DialogueValue[] args, out DialogueValue result);
        void Report(DialogueRunner runner, string message, bool error);
    }
}
