/*
 * Rebuilds the quest page's views from the story's quest log on each Gather and keeps the player's
 * selection across the rebuild. Gather clears both lists and walks QuestLog.Known in order,
 * skipping hidden quests. Each remaining quest becomes a QuestView holding its status, the titles
 * of passed stages and the shown objectives of its current stage. Jobs are added to the same list
 * through JobsNet.AddTo.
 */
using System.Collections.Generic;
using Story;

namespace UI.Pixel
{
    /// <summary>
    /// The quest page, read out of the story.
    /// Rebuilt from the QuestLog on every Gather; jobs follow the story quests.
    /// </summary>
    internal sealed class GameQuests : QuestsChapter
    {
        /// <summary>
        /// Each story quest is added here in step with its view.
        /// </summary>
        readonly List<Quest> _known = new List<Quest>();

        public GameQuests()
        {
            Choose = i => Chosen = i;
        }

        public override void Gather()
        {
            // The selection is remembered by key, because indices shift when quests appear or
            // vanish; an out-of-range Chosen yields null.
            string was = Chosen >= 0 && Chosen < Quests.Count ? Quests[Chosen].Key : null;

            Quests.Clear();
            _known.Clear();

            // The log's own order: hidden quests never show.
            foreach (Quest q in QuestLog.Known)
            {
                QuestStatus status = QuestLog.StatusOf(q);
                if (status == QuestStatus.Hidden)
                {
                    continue;
                }

                // Colour is -1 for any quest that is not active.
                QuestView view = new QuestView
                {
                    Key = "quest:" + q.name,
                    Title = q.DisplayName,
                    Description = q.description,
                    Finished = status == QuestStatus.Completed,
                    Failed = status == QuestStatus.Failed,
                    Colour = status == QuestStatus.Active ? Hud.ColourFor(q) : -1
                };

                int stage = QuestLog.StageOf(q);
                Quest.Stage cur = q.GetStage(stage);

                // Stages already passed, oldest first.
                for (int i = 0; i < stage && i < q.stages.Count; i++)
                {
                    // The loop stops at stages.Count even if the stored stage index runs past it.
                    if (!string.IsNullOrEmpty(q.stages[i].title))
                    {
                        view.Behind.Add(q.stages[i].title);
                    }
                }

                // GetStage may give null, leaving the view without a stage or objectives.
                if (cur != null)
                {
                    view.Stage = cur.title;
                    view.StageText = cur.description;
                    foreach (Quest.Objective o in cur.objectives)
                    {
                        if (!o.Shown)
                        {
                            continue;
                        }

                        // Needed is at least 1, so an objective with required 0 that is done shows
                        // 1 of 1.
                        view.Objectives.Add(new ObjectiveView
                        {
                            Text = o.text,
                            Needed = UnityEngine.Mathf.Max(1, o.required),
                            Done = QuestLog.IsDone(q, o.id)
                                ? UnityEngine.Mathf.Max(1, o.required)
                                : QuestLog.ProgressOf(q, o.id),
                            Optional = o.optional
                        });
                    }
                }

                _known.Add(q);
                Quests.Add(view);
            }

            // Jobs last.
            Modes.Rp.JobsNet.AddTo(Quests);

            // If the remembered key is gone, FindIndex gives -1.
            Chosen = was != null ? Quests.FindIndex(q => q.Key == was) : -1;
            if (Chosen < 0)
            {
                // Falls back to the first open quest, or -1 when none is open.
                Chosen = Quests.FindIndex(q => !q.Finished && !q.Failed);
            }
        }
    }
}
