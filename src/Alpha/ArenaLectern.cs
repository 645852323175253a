using System.Collections;
using Interaction;
using Modes.ArenaAlpha;
using Story;
using Testing;
using UI.Pixel;
using UnityEngine;

namespace Alpha {
    /// The readable thing in the ALPHA MODE ARENA's holding room: the lectern by the door, whose roll you read to pick your
    /// fight.
    public class ArenaLectern : MonoBehaviour, IInteractable {
        /// The quest the arena gives: read the roll. The quest panel shows it; the objective marker leads here.
        public const string QuestId = "alpha_roll";
        public const string ObjectiveId = "read";

        public ArenaTrial trial;

        private bool _enabled = true;
        private Quest _quest;

        public bool Interactable {
            // Only while Idle and no pixel game is open, so the roll cannot be read again
            // mid-fight or over the menu.
            get => _enabled && isActiveAndEnabled && trial != null && trial.arena != null && trial.Stage == TrialStage.Idle && !PixelGameHost.IsOpen;
            set => _enabled = value;
        }
        public string InteractionText => TestText.T("Read the roll");

        private IEnumerator Start() {
            CombatTip.ShowOnce();          // the telegraph tip, once
            Help();                        // the how-to-fight pad beside the lectern
            // RollRead lives in AlphaMemory and survives the reload, so after the first read the
            // quest is not made again.
            if (AlphaMemory.RollRead || !QuestLog.On) { yield break; }
            yield return new WaitForSeconds(2f);      // let the scene wake first
            // Checked again: the roll may have been read during the two seconds.
            if (AlphaMemory.RollRead) { yield break; }
            _quest = Make();
            QuestLog.Start(_quest, 0);
            QuestMarker m = gameObject.AddComponent<QuestMarker>();
            m.quest = _quest;
            m.objective = ObjectiveId;
        }

        /// The melee/bow/block demonstration beside the lectern (FightingHelp): built here, its trigger the size of the lectern's
        /// own. Skipped if the scene already carries one.
        private void Help() {
            // A FightingHelp already in the scene wins, so there are never two pads.
            if (GetComponentInChildren<FightingHelp>() != null) { return; }
            GameObject pad = new("How To Fight");
            pad.transform.SetParent(transform, false);
            CircleCollider2D trigger = pad.AddComponent<CircleCollider2D>();
            trigger.isTrigger = true;
            CircleCollider2D mine = GetComponent<CircleCollider2D>();
            // 0.8 if the lectern has no circle collider.
            trigger.radius = mine != null ? mine.radius : 0.8f;
            pad.AddComponent<FightingHelp>().trial = trial;
        }

        private void OnDestroy() {
            // The quest is made at run time, not loaded, so it goes with the lectern when the
            // scene reloads.
            if (_quest != null) { Destroy(_quest); }
        }

        private static Quest Make() {
            Quest q = ScriptableObject.CreateInstance<Quest>();
            q.name = QuestId;
            q.title = "The arena";
            q.description = "Pick your gear from the racks and the stands, then choose on the roll who to fight.";
            q.stages = new System.Collections.Generic.List<Quest.Stage> {
                new() {
                    id = "s1",
                    title = "Read the roll on the lectern",
                    description = q.description,
                    advanceWhenDone = true,
                    objectives = new System.Collections.Generic.List<Quest.Objective> {
                        new() { id = ObjectiveId, text = "Read the roll on the lectern", required = 1 }
                    }
                },
            };
            return q;
        }

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }

        public void OnInteracted() {
            if (trial == null || trial.arena == null) { return; }
            // Flagged before the quest is touched, so a Start still waiting ends without making
            // one.
            if (!AlphaMemory.RollRead) {
                AlphaMemory.RollRead = true;
                if (_quest != null && QuestLog.IsActive(_quest)) { QuestLog.AddProgress(_quest, ObjectiveId); QuestLog.Complete(_quest); }
            }
            Audio.GameSounds.UI("UI/Paper/Slide", 0.8f);
            // The menu hands its picks to trial.Begin.
            PixelGameHost.Show(new WaveMenu(WaveMenu.KindNames(trial.arena), trial.Begin));
        }
    }
}
