using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Dialogue
{
	/// <summary>
	/// A character the dialogue system can talk in.
	///
	/// Scripts name them by <see cref="Id"/> or one of the <see cref="aliases"/>; the player sees
	/// <see cref="DisplayName"/>. Whether the player knows who they are is kept as a story flag: set from the
	/// start, learned by talking with them, or told by a <c>&lt;&lt;know Name&gt;&gt;</c> command in a script.
	/// </summary>
	public class DialogueSpeaker : MonoBehaviour
	{
		[Tooltip("The name scripts use for them, before the colon. Empty = this object's name.")]
		public string speakerName;

		[Tooltip("More names they answer to - \"Captain\" as well as \"Guard_01\".")]
		public string[] aliases = new string[0];

		[Tooltip("The name shown to the player. Empty = the script's name for them.")]
		public string displayName;

		[Tooltip("Their face beside their lines in the dialogue window: a square picture, read pixel by pixel - " +
		         "so with Read/Write on in its import settings. Empty = none.")]
		public Texture2D portrait;

		[Tooltip("The player knows who they are from the start - a family member, someone famous.")]
		public bool knownFromStart;

		[Tooltip("Talking with the player in a conversation is enough for the player to know their name. " +
		         "Off: only a <<know Name>> in a script tells it - for someone who never gives it.")]
		public bool learnedByTalking = true;

		/// <summary>The name scripts use for them.</summary>
		public string Id { get { return !string.IsNullOrEmpty(speakerName) ? speakerName : name; } }

		/// <summary>The name shown to the player.</summary>
		public string DisplayName { get { return !string.IsNullOrEmpty(displayName) ? displayName : Id; } }

		/// <summary>
		/// The flag is keyed by Id, e.g. "known Guard_01", so renaming the speaker leaves a flag
		/// set under the old name unread.
		/// </summary>
		string KnownFlag { get { return "known " + Id; } }

		/// <summary>Does the player know who they are?</summary>
		public bool Known { get { return knownFromStart || Story.StoryFlags.Is(KnownFlag); } }

		/// <summary>
		/// A speaker known from the start never gets the flag set, and an already known one does
		/// not set it again.
		/// </summary>
		public void Learn() { if (!Known) Story.StoryFlags.Set(KnownFlag, 1); }

		/// <summary>
		/// Registers the <c>&lt;&lt;know Name&gt;&gt;</c> command, with which a script tells the player a name, and
		/// listens to shown lines so a speaker who is learned by talking becomes known.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Commands()
		{
			DialogueManager.RegisterCommand("know", (conversation, command) =>
			{
				// A missing or empty name finds nobody, so the command then does nothing.
				var speaker = DialogueSpeaker.Find(command.Arg(0, ""));
				if (speaker != null) speaker.Learn();
				return false;
			});
			// Removing before adding keeps exactly one subscription if this runs more than once.
			DialogueManager.LineShown -= Heard;
			DialogueManager.LineShown += Heard;
		}

		static void Heard(Conversation conversation, DialogueLine line)
		{
			// Barks and lines with no speaker never teach a name.
			if (conversation == null || conversation.IsBark || line == null || line.Speaker == null) return;
			var speaker = DialogueSpeaker.Of(conversation.Speaking);
			if (speaker != null && speaker.learnedByTalking) speaker.Learn();
		}

		/// <summary>The speaker on this character, or <c>null</c> if there is none.</summary>
		public static DialogueSpeaker Of(Player.Character who)
		{
			if (who == null) return null;
			foreach (var s in Everyone) if (s != null && s.Character == who) return s;
			return null;
		}

		/// <summary>The <see cref="Player.Character"/> this speaker sits on, found when it wakes.</summary>
		public Player.Character Character { get; private set; }

		/// <summary>Everyone the system can talk in.</summary>
		public static IReadOnlyList<DialogueSpeaker> All { get { return Everyone; } }

		static readonly List<DialogueSpeaker> Everyone = new List<DialogueSpeaker>();

		void Awake()
		{
			// This also looks on this object itself, and leaves Character null when no parent has
			// one.
			Character = GetComponentInParent<Player.Character>();
		}

		/// <summary>
		/// Only enabled speakers are in the list, so a disabled one cannot be found, matched or
		/// learned by the command.
		/// </summary>
		void OnEnable() { Everyone.Add(this); }
		void OnDisable() { Everyone.Remove(this); }

		/// <summary>Does <paramref name="speaker"/> - a name from a line - mean this one?</summary>
		public bool Answers(string speaker)
		{
			if (string.IsNullOrEmpty(speaker)) return false;
			// Names match regardless of case: "captain" answers to "Captain".
			if (string.Equals(Id, speaker, System.StringComparison.OrdinalIgnoreCase)) return true;
			foreach (var alias in aliases)
				if (string.Equals(alias, speaker, System.StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}

		/// <summary>
		/// The speaker answering to <paramref name="speaker"/> - the nearest to <paramref name="near"/> if several
		/// answer to it. <c>null</c> if nobody in this scene is that, so the code asking falls back to its own name for them.
		/// </summary>
		/// <remarks>An empty name answers to nobody.</remarks>
		public static DialogueSpeaker Find(string speaker, Vector2? near = null)
		{
			DialogueSpeaker best = null;
			var bestDistance = float.MaxValue;
			foreach (var s in Everyone)
			{
				if (s == null || !s.Answers(speaker)) continue;
				// A dead character is only chosen when no living one answers.
				var distance = (s.Character != null && !s.Character.IsAlive) ? 1000000f : 0f;
				// Squared distance, which orders the same as distance without a square root.
				if (near != null) distance += ((Vector2)s.transform.position - near.Value).sqrMagnitude;
				// The strict comparison keeps the first registered speaker on a tie, e.g. every
				// living one scores 0 when no position is given.
				if (distance < bestDistance) { bestDistance = distance; best = s; }
			}
			return best;
		}
	}
}
