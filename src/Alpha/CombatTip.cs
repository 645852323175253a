using Core;
using UI.Pixel;
using static UI.Pixel.PopupArt;
using UnityEngine;
using static Core.Control;
using static Core.Controls;

namespace Alpha
{
    /// The first-time combat advice: how to lock on, how to block and how to parry.
    public static class CombatTip
    {
        private const string Pref = "alpha.combatTip";

        /// Show it, the first time only. For the callers that do not know when a fight starts.
        public static void ShowOnce()
        {
            // The flag is written and saved to disk before the tip opens, so a quit while it is
            // showing still counts as seen, and it is never offered twice.
            if (PlayerPrefs.GetInt(Pref, 0) != 0) return;
            PlayerPrefs.SetInt(Pref, 1);
            PlayerPrefs.Save();
            Show();
        }

        /// Show it now. For the place that asked for help.
        public static void Show()
        {
            Popups.Tip(new TipPage
                {
                    Title = "Locking on",
                    Rows = new[]
                    {
                        (Cap(CombatMode), "Lock onto an enemy. Scroll to switch targets.")
                    }
                },
                new TipPage
                {
                    Title = "Blocking",
                    Picture = PopupArt.Lanes,
                    Rows = new[]
                    {
                        ((string)null, "You block automatically when locked on. No button needed."),
                        ((string)null, "Your guard follows the mouse: above you, bottom-left or bottom-right. Match the enemy's red arrow to block."),
                        ((string)null, "Attacking, sprinting or rolling drops your guard. Big shields you hold up yourself.")
                    }
                },
                new TipPage
                {
                    Title = "Parrying",
                    Rows = new[]
                    {
                        (Cap(Guard), "Press when the enemy's arrow flashes gold to parry."),
                        ((string)null, "Too early and you're open for a moment and lose stamina.")
                    }
                });
        }
    }

    /// Interact with it for the combat advice.
    public class FightingHelp : MonoBehaviour, Interaction.IInteractable
    {
        /// While this trial is under way, the advice is not offered.
        public ArenaTrial trial;

        bool _enabled = true;

        public bool Interactable
        {
            // Offered only while not switched off through the setter, while the component is
            // active, while no trial stage is under way and while no pixel game is open.
            get => _enabled && isActiveAndEnabled
                && (trial == null || trial.Stage == TrialStage.Idle)
                && !PixelGameHost.IsOpen;
            // Setting true does not override the other conditions; it only lifts this one flag.
            set => _enabled = value;
        }

        public string InteractionText => Testing.TestText.T("How to fight");
        public float ReachBehind => 0.01f;
        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }

        /// <summary>
        /// Shows every time and leaves the seen flag alone, so a later ShowOnce can still show it
        /// once.
        /// </summary>
        public void OnInteracted() => CombatTip.Show();
    }
}
