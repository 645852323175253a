using UnityEngine;

namespace Story
{
	/// <summary>
	/// On a field holding a stage id of a quest field: a dropdown of that quest's stages.
	/// </summary>
	/// <example>
	/// [QuestStage("questId")]
	/// public string stageId;	// beside "questId"
	/// </example>
	public class QuestStageAttribute : PropertyAttribute
	{
		/// <summary>
		/// Holds the name of the sibling field, not the quest id itself.
		/// </summary>
		public readonly string QuestField;

		/// <param name="questField">Field on the same component holding the quest id.</param>
		public QuestStageAttribute(string questField) { QuestField = questField; }
	}

	/// <summary>
	/// On a field holding an objective id of that quest: a dropdown of its objectives.
	/// </summary>
	public class QuestObjectiveAttribute : PropertyAttribute
	{
		/// <summary>
		/// Holds the name of the sibling field, as QuestStageAttribute does.
		/// </summary>
		public readonly string QuestField;

		/// <param name="questField">Field on the same component holding the quest id.</param>
		public QuestObjectiveAttribute(string questField) { QuestField = questField; }
	}
}
