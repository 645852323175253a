/*
 * Gets and sets named DialogueValues, and runs function calls, with a bool reporting success.
 */
namespace Dialogue
{
    public interface IDialogueScope
    {
        DialogueValue Get(string name);
        void Set(string name, DialogueValue value);
        bool TryCall(string function, DialogueValue[] args, out DialogueValue result);
    }
}
