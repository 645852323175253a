using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Story
{
	/// <summary>Progress through every quest.</summary>
	public static class QuestLog
	{
		class Entry
		{
			public QuestStatus Status;
			public int Stage;
			public readonly Dictionary<string, int> Progress = new Dictionary<string, int>();
		}

		/// <summary>Code with no network of its own may change the log too.</summary>
		public static bool Local;

		/// <summary>
		/// Quests whose asset no longer resolves are skipped. Status is saved as its enum name and
		/// read back by name in Restore.
		/// </summary>
		internal static Newtonsoft.Json.Linq.JToken Capture()
		{
			Newtonsoft.Json.Linq.JArray array = new Newtonsoft.Json.Linq.JArray();
			foreach (KeyValuePair<Quest, Entry> pair in Entries)
			{
				if (pair.Key == null) continue;
				Newtonsoft.Json.Linq.JObject progress = new Newtonsoft.Json.Linq.JObject();
				foreach (KeyValuePair<string, int> count in pair.Value.Progress) progress[count.Key] = count.Value;
				array.Add(new Newtonsoft.Json.Linq.JObject
				{
					["id"] = Saving.Content.Id(pair.Key),
					["status"] = pair.Value.Status.ToString(),
					["stage"] = pair.Value.Stage,
					["progress"] = progress,
				});
			}
			return array;
		}

		internal static void Restore(Newtonsoft.Json.Linq.JToken data)
		{
			// Restore replaces the whole log, and raises no Changed. Data that is not an array
			// leaves the log empty.
			Entries.Clear();
			Newtonsoft.Json.Linq.JArray array = data as Newtonsoft.Json.Linq.JArray;
			if (array == null) return;
			foreach (Newtonsoft.Json.Linq.JToken item in array)
			{
				Quest quest = Saving.Content.Quest((string)item["id"]);
				if (quest == null) { Debug.LogWarning(string.Format("[Saves] the quest '{0}' is not in the game any more - left out.", item["id"])); continue; }
				Entry entry = GetOrAdd(quest);
				// An unknown or missing status becomes Active, and a missing stage becomes 0. The
				// stage is not range-checked: one past the end makes GetStage return null, so that
				// quest never advances by itself.
				entry.Status = System.Enum.TryParse((string)item["status"], out QuestStatus status) ? status : QuestStatus.Active;
				entry.Stage = (int?)item["stage"] ?? 0;
				entry.Progress.Clear();
				if (item["progress"] is Newtonsoft.Json.Linq.JObject progress)
					foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> count in progress) entry.Progress[count.Key] = (int)count.Value;
			}
		}

		static readonly Dictionary<Quest, Entry> Entries = new Dictionary<Quest, Entry>();
		/// <summary>
		/// Reused list that gathers quests before rechecking. Handlers of Changed may start other
		/// quests, and adding to Entries while it is being enumerated would throw.
		/// </summary>
		static readonly List<Quest> Rechecking = new List<Quest>();

		/// <summary>Raised after every change, with what it was about: the quest that started/ended/progressed, and - for Progress only - the objective's id.</summary>
		public static event System.Action<Quest, QuestChange, string> Changed;

		/// <summary>
		/// Runs before each play session, so entries and handlers do not carry over when the domain
		/// is not reloaded. Removing before adding keeps the handler from being subscribed twice.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void Init()
		{
			Entries.Clear();
			Changed = null;
			SceneManager.sceneLoaded -= OnSceneLoaded;
			SceneManager.sceneLoaded += OnSceneLoaded;
		}

		/// <summary>A new level forgets the last one's quests.</summary>
		static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
		{
			// Additive loads keep the current quests.
			if (mode == LoadSceneMode.Single) Entries.Clear();
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void Listen()
		{
			Dialogue.DialogueManager.Finished -= OnConversationOver;
			Dialogue.DialogueManager.Finished += OnConversationOver;
			StoryFlags.Changed -= OnFlagChanged;
			StoryFlags.Changed += OnFlagChanged;
		}

		// A conversation ending and a flag changing each recheck every active quest whose current stage holds a conditional objective.
		static void OnConversationOver(Dialogue.Conversation conversation) => RecheckConditional();
		static void OnFlagChanged(string flag, int before, int after) => RecheckConditional();

		static void RecheckConditional()
		{
			Rechecking.Clear();
			foreach (KeyValuePair<Quest, Entry> pair in Entries)
			{
				if (pair.Value.Status != QuestStatus.Active) continue;
				Quest.Stage stage = pair.Key.GetStage(pair.Value.Stage);
				if (stage != null && stage.objectives.Exists(o => !string.IsNullOrWhiteSpace(o.condition))) Rechecking.Add(pair.Key);
			}
			// Runs over the gathered copy, because CheckStageDone can move stages and raise
			// Changed.
			foreach (Quest quest in Rechecking.ToArray()) if (Entries.TryGetValue(quest, out Entry entry)) CheckStageDone(quest, entry);
		}

		/// <summary>Every quest with a recorded state.</summary>
		public static IEnumerable<Quest> Known { get { return Entries.Keys; } }

		/// <summary>Quests underway, in no particular order.</summary>
		public static IEnumerable<Quest> Active
		{
			get { foreach (KeyValuePair<Quest, Entry> pair in Entries) if (pair.Value.Status == QuestStatus.Active) yield return pair.Key; }
		}

		public static QuestStatus StatusOf(Quest quest)
		{
			return quest != null && Entries.TryGetValue(quest, out Entry entry) ? entry.Status : QuestStatus.NotStarted;
		}

		public static bool IsActive(Quest quest) { return StatusOf(quest) == QuestStatus.Active; }

		/// <summary>The recorded stage's index, or -1 when the quest has no state.</summary>
		public static int StageOf(Quest quest)
		{
			return quest != null && Entries.TryGetValue(quest, out Entry entry) ? entry.Stage : -1;
		}

		public static int ProgressOf(Quest quest, string objective)
		{
			return quest != null && objective != null && Entries.TryGetValue(quest, out Entry entry) && entry.Progress.TryGetValue(objective, out int count) ? count : 0;
		}

		public static bool IsDone(Quest quest, string objective)
		{
			Quest.Objective found = quest != null ? quest.FindObjective(objective, out _) : null;
			return found != null && ProgressOf(quest, objective) >= found.required;
		}

		/// <summary>Whether the story is on here: the Story feature is allowed, or play is local.</summary>
		public static bool On { get { return Modes.GameModes.Allows(Modes.Feature.Story) || Local; } }

		/// <summary>Whether quests are running and changing here: the Story feature is allowed and this side decides.</summary>
		public static bool Runs { get { return Modes.GameModes.Allows(Modes.Feature.Story) && Net.Authority.Decides; } }

		/// <summary>Starts a quest at a stage.</summary>
		public static void Start(Quest quest, int stage = 0)
		{
			// Does nothing on a quest that is already active. A completed quest restarts only when
			// repeatable; a failed one can always restart. Starting clears all progress, and a
			// negative stage becomes 0.
			if (quest == null || !On || IsActive(quest) || (StatusOf(quest) == QuestStatus.Completed && !quest.repeatable)) return;
			Entry entry = GetOrAdd(quest);
			entry.Status = QuestStatus.Active;
			entry.Stage = Mathf.Max(0, stage);
			entry.Progress.Clear();
			// Started is raised before CheckStageDone, so listeners see it before any stage change
			// or completion the check may cause.
			Changed?.Invoke(quest, QuestChange.Started, null);
			CheckStageDone(quest, entry);
		}

		/// <summary>Moves the quest to a stage, whatever it was on. Starts it when it is not active.</summary>
		public static void SetStage(Quest quest, int stage)
		{
			if (quest == null) return;
			if (!IsActive(quest)) { Start(quest, stage); return; }
			Entry entry = Entries[quest];
			// Progress is kept across stage changes, since it is stored by objective id.
			if (entry.Stage == stage) return;
			entry.Stage = Mathf.Max(0, stage);
			Changed?.Invoke(quest, QuestChange.StageChanged, null);
			CheckStageDone(quest, entry);
		}

		/// <summary>Moves on to the next stage; on the last one, completes the quest.</summary>
		public static void NextStage(Quest quest)
		{
			if (!IsActive(quest)) return;
			int next = StageOf(quest) + 1;
			// Complete and SetStage both run CheckStageDone again, so a chain of stages that are
			// already satisfied advances several steps in one call.
			if (quest.GetStage(next) == null) { Complete(quest); return; }
			SetStage(quest, next);
		}

		/// <summary>Counts work towards an objective.</summary>
		public static void AddProgress(Quest quest, string objective, int amount = 1)
		{
			if (!IsActive(quest) || string.IsNullOrEmpty(objective)) return;
			// The objective may belong to any stage, not only the current one.
			Quest.Objective found = quest.FindObjective(objective, out _);
			if (found == null) { Debug.LogWarning("Quest '" + quest.name + "' has no objective '" + objective + "'.", quest); return; }
			Entry entry = Entries[quest];
			entry.Progress.TryGetValue(objective, out int before);
			// Progress stays within 0..required, and a negative amount takes progress back. With
			// required 3 and 2 done, adding 5 stores 3.
			int after = Mathf.Clamp(before + amount, 0, found.required);
			if (after == before) return;
			entry.Progress[objective] = after;
			Changed?.Invoke(quest, QuestChange.Progressed, objective);
			// ObjectiveCompleted is raised only when progress crosses up to the requirement;
			// falling back below and refilling raises it again.
			if (before < found.required && after >= found.required)
			{
				Changed?.Invoke(quest, QuestChange.ObjectiveCompleted, objective);
				CheckStageDone(quest, entry);
			}
		}

		/// <summary>Ends the quest as done.</summary>
		public static void Complete(Quest quest)
		{
			// Also works on a quest that was never started, creating its entry.
			if (quest == null || !On || StatusOf(quest) == QuestStatus.Completed) return;
			GetOrAdd(quest).Status = QuestStatus.Completed;
			Changed?.Invoke(quest, QuestChange.Completed, null);
		}

		/// <summary>Ends the quest as failed - it can always be started again after.</summary>
		public static void Fail(Quest quest)
		{
			if (quest == null || !On || StatusOf(quest) == QuestStatus.Failed) return;
			GetOrAdd(quest).Status = QuestStatus.Failed;
			Changed?.Invoke(quest, QuestChange.Failed, null);
		}

		/// <summary>Puts a quest back to nothing, so it has to be started again from the start.</summary>
		public static void Reset(Quest quest)
		{
			// Raises Reset only when the quest had an entry.
			if (quest == null || !Entries.Remove(quest)) return;
			Changed?.Invoke(quest, QuestChange.Reset, null);
		}

		static Entry GetOrAdd(Quest quest)
		{
			if (!Entries.TryGetValue(quest, out Entry entry)) { entry = new Entry(); Entries[quest] = entry; }
			return entry;
		}

		// An advancing stage moves on once every shown, required objective is filled.
		static void CheckStageDone(Quest quest, Entry entry)
		{
			if (entry.Status != QuestStatus.Active) return;
			Quest.Stage stage = quest.GetStage(entry.Stage);
			if (stage == null || !stage.advanceWhenDone) return;
			bool anyShown = false;
			foreach (Quest.Objective objective in stage.objectives)
			{
				// Objectives whose condition fails neither count nor block the stage. A stage with
				// none shown, including an empty one, never advances by itself.
				if (!objective.Shown) continue;
				anyShown = true;
				if (!objective.optional && ProgressOf(quest, objective.id) < objective.required) return;
			}
			if (anyShown) NextStage(quest);
		}
	}
}
