using System;
using System.Collections.Generic;
using UnityEngine;
using Player;
using Story;

namespace Dialogue
{
    /// <summary>
    /// A conversation or a bark that is being run - a <see cref="DialogueRunner"/> together with what the game
    /// needs around it: who a name in the script means, and which story event.
    /// </summary>
    public sealed class Conversation
    {
        public readonly DialogueScript Script;
        public readonly DialogueRunner Runner;

        /// <summary>True for a <c>bark</c>.</summary>
        public readonly bool IsBark;

        /// <summary>
        /// Objects the names in a script are bound to - people and story events. A bound name is looked up here
        /// before anywhere else.
        /// </summary>
        public readonly Dictionary<string, UnityEngine.Object> Bindings = new(StringComparer.OrdinalIgnoreCase);

        internal float Timer = -1f;

        /// <summary>Anyone who wants to be told when the conversation is over.</summary>
        public event Action<Conversation> Ended;

        /// <summary>The character who is speaking.</summary>
        public Player.Character Speaking { get; internal set; }

        public bool IsOver => Runner.State == DialogueRunner.Status.Ended;

        public DialogueLine Line => Runner.CurrentLine;

        public IReadOnlyList<DialogueChoice> Choices => Runner.CurrentChoices;

        /// <summary>What shows these lines, or <c>null</c> for whichever one is to hand.</summary>
        internal IDialoguePresenter Presenter;

        /// <summary>Where the conversation takes place, used to find speakers near it.</summary>
        internal Vector2? Near;

        /// <summary>The person a line is answering, where the speaker is nobody in particular.</summary>
        internal Player.Character Listener;

        internal Conversation(DialogueScript script, IDialogueHost host, DialogueMemory memory, bool bark)
        {
            Script = script;
            IsBark = bark;
            // Tag lets host callbacks, which only receive the runner, find their Conversation.
            Runner = new DialogueRunner(script.Program, host, memory) { Tag = this };
        }

        public void Continue() => Runner.Continue();
        public void Choose(int index) => Runner.Choose(index);
        public void Stop() => Runner.Stop();

        internal void RaiseEnded() => Ended?.Invoke(this);

        /// <summary>Who a name in a script means, where there is one - a binding, the player, or a person with a voice.</summary>
        public Player.Character Find(string speaker)
        {
            if (string.IsNullOrEmpty(speaker)) { return null; }

            // Unity's != treats a destroyed object as null, so a destroyed binding falls through
            // to the other lookups.
            if (Bindings.TryGetValue(speaker, out UnityEngine.Object bound) && bound != null)
            {
                if (bound is Player.Character person) { return person; }
                // A Component or GameObject binding searches up its parents for the Character.
                if (bound is Component component) { return component.GetComponentInParent<Player.Character>(); }
                if (bound is GameObject gameObject) { return gameObject.GetComponentInParent<Player.Character>(); }
            }

            // Bindings are checked first, so a binding named "player" overrides the player.
            if (string.Equals(speaker, "player", StringComparison.OrdinalIgnoreCase)) { return StoryTargets.Player; }

            DialogueSpeaker voice = DialogueSpeaker.Find(speaker, Near);
            return voice != null ? voice.Character : null;
        }

        /// <summary>What a name should be called in a transcript - the person's own name where there is one.</summary>
        public string DisplayName(string speaker)
        {
            if (string.IsNullOrEmpty(speaker)) { return ""; }

            DialogueSpeaker voice = DialogueSpeaker.Find(speaker, Near);
            // Without a speaker, "old_man" is shown as "old man". Bindings are not used here.
            return voice != null ? voice.DisplayName : speaker.Replace('_', ' ');
        }

        /// <summary>A story event, by the name a script gave it - the binding first, then the event registry.</summary>
        public StoryEvent FindEvent(string eventName)
        {
            if (string.IsNullOrEmpty(eventName)) { return null; }

            if (Bindings.TryGetValue(eventName, out UnityEngine.Object bound) && bound != null)
            {
                if (bound is StoryEvent direct) { return direct; }
                // Unlike Find, only the bound object itself is searched, not its parents.
                if (bound is Component component) { return component.GetComponent<StoryEvent>(); }
                if (bound is GameObject gameObject) { return gameObject.GetComponent<StoryEvent>(); }
            }

            return StoryEvent.Find(eventName);
        }
    }
}
