using System.Collections.Generic;
using UnityEngine;

namespace Story
{
	/// <summary>A quest: a titled chain of stages, each asking for some objectives.</summary>
	[CreateAssetMenu(menuName = "Story/Quest", fileName = "New Quest")]
	public class Quest : ScriptableObject
	{
		/// <summary>
		/// An objective's id must be unique across the whole quest, not just its stage, because
		/// FindObjective returns the first match in stage order.
		/// </summary>
		[System.Serializable]
		public class Objective
		{
			[Tooltip("What events use to refer to it. Filled in from the text when empty. Unique within the quest.")]
			public string id;
			[TextArea(1, 3)]
			public string text;
			[Tooltip("How much progress completes it. 1 = just do it once.")]
			[Min(1)]
			public int required = 1;
			[Tooltip("Does not hold the stage back.")]
			public bool optional;
			[Tooltip("A dialogue expression: shown, and counted for its stage, only while it holds. Empty = always.")]
			public string condition;

			/// <summary>
			/// Not serialized, so it is never saved into the asset; it is built on first use and
			/// then reused.
			/// </summary>
			[System.NonSerialized] DialogueCheck _check;

			/// <summary>Shown in the journal, and counted for its stage.</summary>
			public bool Shown
			{
				get
				{
					if (string.IsNullOrWhiteSpace(condition)) return true;
					// The expression is set again on every read, so an edited condition takes
					// effect without rebuilding the check.
					if (_check == null) _check = new DialogueCheck();
					_check.expression = condition;
					return _check.Test();
				}
			}
		}

		[System.Serializable]
		public class Stage
		{
			[Tooltip("What events use to refer to it. Filled in from the title when empty. Unique within the quest.")]
			public string id;
			public string title;
			[TextArea(2, 5)]
			public string description;
			public List<Objective> objectives = new List<Objective>();
			[Tooltip("Moves on to the next stage by itself once every required objective here is done - or completes the quest, on the last stage. Off = only an action moves it on.")]
			public bool advanceWhenDone = true;
		}

		public string title;
		[TextArea(2, 6)]
		public string description;
		[Tooltip("Can be started again once completed. Off = starting a completed quest does nothing.")]
		public bool repeatable;
		public List<Stage> stages = new List<Stage>();

		/// <summary>What shows in the journal title: the title, or the asset name when left empty.</summary>
		public string DisplayName
		{
			get { return string.IsNullOrEmpty(title) ? name : title; }
		}

		/// <summary>The stage at an index, or null out of range.</summary>
		public Stage GetStage(int index)
		{
			return (stages == null || index < 0 || index >= stages.Count) ? null : stages[index];
		}

		/// <summary>Index of the stage with an id, or -1.</summary>
		public int StageIndex(string id)
		{
			if (stages == null || string.IsNullOrEmpty(id)) return -1;
			for (int i = 0; i < stages.Count; i++) if (stages[i].id == id) return i;
			return -1;
		}

		/// <summary>Title of the stage with an id, for a tooltip.</summary>
		public string StageName(string id)
		{
			Stage stage = GetStage(StageIndex(id));
			return stage == null ? (string.IsNullOrEmpty(id) ? "(no stage)" : "(missing: " + id + ")") : (string.IsNullOrEmpty(stage.title) ? stage.id : stage.title);
		}

		/// <summary>The objective with an id; its stage is written to 'stage', or -1 when there is none.</summary>
		public Objective FindObjective(string id, out int stage)
		{
			stage = -1;
			if (stages == null || string.IsNullOrEmpty(id)) return null;
			for (int i = 0; i < stages.Count; i++)
			{
				foreach (Objective objective in stages[i].objectives)
				{
					// The first match in stage order wins, so a duplicated id resolves to the
					// earlier stage.
					if (objective.id != id) continue;
					stage = i;
					return objective;
				}
			}
			return null;
		}

		/// <summary>Text of the objective with an id, for a tooltip.</summary>
		public string ObjectiveName(string id)
		{
			Objective objective = FindObjective(id, out _);
			return objective == null ? (string.IsNullOrEmpty(id) ? "(no objective)" : "(missing: " + id + ")") : (string.IsNullOrEmpty(objective.text) ? objective.id : objective.text);
		}

		/// <summary>Fills in ids left empty and warns about ids used twice.</summary>
		void OnValidate()
		{
			if (stages == null) return;
			HashSet<string> stageIds = new HashSet<string>();
			HashSet<string> objectiveIds = new HashSet<string>();
			for (int s = 0; s < stages.Count; s++)
			{
				Stage stage = stages[s];
				if (stage == null) continue;

				// An empty id is filled from the title, or "stage_<index>" when there is none,
				// with a suffix added if that id is already taken.
				if (string.IsNullOrEmpty(stage.id)) stage.id = Unique(Slug(stage.title, "stage_" + s), stageIds);
				else if (!stageIds.Add(stage.id)) Debug.LogWarning("Quest '" + name + "': stage id '" + stage.id + "' is used twice.", this);
				// The id is added after any fill-in, so later entries avoid it. A repeated Add of
				// a duplicate changes nothing.
				stageIds.Add(stage.id);

				for (int o = 0; o < stage.objectives.Count; o++)
				{
					Objective objective = stage.objectives[o];
					if (objective == null) continue;
					// Objective ids share one set across all stages. The fallback is "<stage
					// id>_<index>".
					if (string.IsNullOrEmpty(objective.id)) objective.id = Unique(Slug(objective.text, stage.id + "_" + o), objectiveIds);
					else if (!objectiveIds.Add(objective.id)) Debug.LogWarning("Quest '" + name + "': objective id '" + objective.id + "' is used twice.", this);
					objectiveIds.Add(objective.id);
				}
			}
		}

		/// <summary>
		/// Lower-cases the text and collapses each run of other characters into one underscore. It
		/// stops at 32 characters and trims underscores from the ends. "Find the Key!" gives
		/// "find_the_key". Text with no letters or digits, such as "!!!", gives the fallback.
		/// </summary>
		static string Slug(string text, string fallback)
		{
			if (string.IsNullOrWhiteSpace(text)) return fallback;
			System.Text.StringBuilder slug = new System.Text.StringBuilder();
			string lower = text.Trim().ToLowerInvariant();
			for (int i = 0; i < lower.Length; i++)
			{
				char c = lower[i];
				if (char.IsLetterOrDigit(c)) slug.Append(c);
				else if (slug.Length > 0 && slug[slug.Length - 1] != '_') slug.Append('_');
				if (slug.Length >= 32) break;
			}
			string result = slug.ToString().Trim('_');
			return result.Length > 0 ? result : fallback;
		}

		/// <summary>
		/// Appends _2, _3 and so on until the id is free: with "key" and "key_2" taken, "key"
		/// becomes "key_3".
		/// </summary>
		static string Unique(string id, HashSet<string> taken)
		{
			string candidate = id;
			int n = 2;
			while (taken.Contains(candidate)) { candidate = id + "_" + n; n++; }
			return candidate;
		}
	}
}
