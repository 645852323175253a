/*
 * Shows a conversation's lines and choices, and hides them. Shows tells whether this presenter
 * handles that conversation.
 */
using System.Collections.Generic;

namespace Dialogue
{
    public interface IDialoguePresenter
    {
        bool Shows(Conversation conversation);
        void ShowLine(Conversation conversation, DialogueLine line);
        void ShowChoices(Conversation conversation, IReadOnlyList<DialogueChoice> choices);
        void Hide(Conversation conversation);
    }
}
