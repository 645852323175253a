/*
 * Serializable story conditions chosen from a menu. All, Any and Not hold child conditions by
 * SerializeReference and combine their results. The other conditions test a quest's state through
 * QuestLog, or compare a flag through StoryFlags. Each class gives the editor a Describe label,
 * and All, Any and Not forward DrawGizmos to their children.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Story
{
    // All/Any/Not: condition logic - stories need AND/OR/NOT.
    [Serializable]
    [StoryMenu("Logic/All (and)")]
    public class AllCondition : StoryCondition
    {
        [Pick, SerializeReference] public List<StoryCondition> conditions = new List<StoryCondition>();

        public override bool Check()
        {
            // Null entries are skipped and an empty list passes. The first failing child ends the
            // check.
            foreach (StoryCondition c in conditions) if (c != null && !c.Check()) return false;
            return true;
        }

        public override string Describe() => $"All of {conditions.Count}";
        public override void DrawGizmos(Vector3 owner)
        {
            foreach (var c in conditions) c?.DrawGizmos(owner);
        }
    }

    [Serializable]
    [StoryMenu("Logic/Any (or)")]
    public class AnyCondition : StoryCondition
    {
        [Pick, SerializeReference] public List<StoryCondition> conditions = new List<StoryCondition>();

        public override bool Check()
        {
            // An empty list passes, matching AllCondition.
            if (conditions.Count == 0) return true;
            // A null entry counts as passing, so one empty slot makes the whole Any true.
            foreach (StoryCondition c in conditions) if (c == null || c.Check()) return true;
            return false;
        }

        public override string Describe() => $"Any of {conditions.Count}";
        public override void DrawGizmos(Vector3 owner)
        {
            foreach (var c in conditions) c?.DrawGizmos(owner);
        }
    }

    [Serializable]
    [StoryMenu("Logic/Not")]
    public class NotCondition : StoryCondition
    {
        [Pick, SerializeReference] public StoryCondition condition;

        public override bool Check() => !Passes(condition);

        /// <summary>
        /// Falls back to the type name when the inner Describe returns null.
        /// </summary>
        public override string Describe() => "Not: " + (condition != null ? condition.Describe() ?? condition.GetType().Name : "(nothing)");

        public override void DrawGizmos(Vector3 owner) => condition?.DrawGizmos(owner);
    }

    // A quest's lifecycle or a named objective - the condition the story graph branches on.
    [Serializable]
    [StoryMenu("Quest/Quest State")]
    public class QuestCondition : StoryCondition
    {
        public enum Is { NotStarted, Active, Completed, Failed, AtStage, PastStage, ObjectiveDone }

        public Quest quest;
        public Is state = Is.Active;
        [Tooltip("Used by AtStage / PastStage.")] [QuestStage("quest")] public string stage;
        [Tooltip("Used by ObjectiveDone.")] [QuestObjective("quest")] public string objective;

        public override bool Check()
        {
            QuestStatus status = QuestLog.StatusOf(quest);
            // Set to -1 when there is no quest or the stage name is not found, which makes AtStage
            // and PastStage false.
            int index = quest != null ? quest.StageIndex(stage) : -1;
            switch (state)
            {
                case Is.NotStarted: return status == QuestStatus.NotStarted;
                case Is.Active: return status == QuestStatus.Active;
                case Is.Completed: return status == QuestStatus.Completed;
                case Is.Failed: return status == QuestStatus.Failed;
                // AtStage needs the quest to be active and its current stage to equal the chosen
                // one.
                case Is.AtStage: return index >= 0 && status == QuestStatus.Active && QuestLog.StageOf(quest) == index;
                // PastStage holds once the quest is completed or its stage index is beyond the
                // chosen one. For example, chosen index 2 passes at stage 3 but not at stage 2.
                case Is.PastStage: return index >= 0 && (status == QuestStatus.Completed || QuestLog.StageOf(quest) > index);
                // ObjectiveDone is the only enum value left by this point.
                default: return QuestLog.IsDone(quest, objective);
            }
        }

        public override string Describe()
        {
            if (quest == null) return "(no quest)";
            string q = quest.DisplayName;
            switch (state)
            {
                case Is.AtStage: return $"{q} at '{quest.StageName(stage)}'";
                case Is.PastStage: return $"{q} past '{quest.StageName(stage)}'";
                case Is.ObjectiveDone: return $"{q}: '{quest.ObjectiveName(objective)}' done";
                // The remaining states print the enum name.
                default: return $"{q} is {state}";
            }
        }
    }

    // A flag, compared with a number.
    [Serializable]
    [StoryMenu("Flag")]
    public class FlagCondition : StoryCondition
    {
        public string flag;
        public Compare compare = Compare.GreaterOrEqual;
        public int value = 1;

        /// <summary>
        /// With the defaults this reads as flag &gt;= 1.
        /// </summary>
        public override bool Check() => StoryFlags.Test(StoryFlags.Get(flag), compare, value);
        public override string Describe() => $"Flag {flag} {StoryFlags.Symbol(compare)} {value}";
    }
}
