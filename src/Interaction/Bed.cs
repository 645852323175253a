/*
 * Runs a bed's sleep for the local player and a rest for other characters. Awake fills an
 * ExtraInteractions menu with three choices. Interact sends the local player to Sleep and anyone
 * else to RestRemote, which only restores health and stamina. Sleep asks the game mode whether
 * resting is allowed, whether the clock skips and whether the game saves, then starts the Sleeping
 * coroutine. Sleeping blocks controls, covers the screen, advances the clock, heals the sleeper,
 * waits, optionally saves, then uncovers the screen. The _sleeping flag blocks a second sleep and
 * turns Interactable off until the coroutine finishes or a shown rest is cancelled.
 */
using System;
using System.Collections;
using Core;
using Player;
using Saving;
using UI.Pixel;
using UnityEngine;
using World;

namespace Interaction
{
    /// <summary>A bed: step up and rest. Dark falls, the clock may run on, the sleeper is made whole, and the game may be saved.</summary>
    public class Bed : MonoBehaviour, IInteractable
    {
        [Tooltip("The hour sleeping until morning wakes at.")]
        [Range(0, 23)] public int morning = 7;
        [Tooltip("The hour sleeping until evening wakes at.")]
        [Range(0, 23)] public int evening = 19;
        [Tooltip("Seconds the dark lasts, however long is slept.")]
        [Min(0.5f)] public float darkFor = 2f;
        bool _sleeping;
        Coroutine _shown;

        /// <summary>
        /// The setter discards its value, so only the component's enabled state and _sleeping
        /// decide this.
        /// </summary>
        public bool Interactable { get => isActiveAndEnabled && !_sleeping; set { } }
        public string InteractionText => "Sleep";

        void Awake()
        {
            // A bed without any 2D collider gets a trigger circle of radius 0.6.
            if (GetComponent<Collider2D>() == null)
            {
                CircleCollider2D col = gameObject.AddComponent<CircleCollider2D>();
                col.isTrigger = true;
                col.radius = 0.6f;
            }
            ExtraInteractions options = GetComponent<ExtraInteractions>();
            if (options == null) options = gameObject.AddComponent<ExtraInteractions>();
            // Clearing first leaves only the three choices below. MinutesOf numbers them in the
            // same order: 0 morning, 1 an hour, 2 evening.
            options.Options.Clear();
            Option(options, "Until morning", () => Until(morning));
            Option(options, "An hour", () => 60f);
            Option(options, "Until evening", () => Until(evening));
        }

        // Adds one choice to the option menu; picking it sleeps for the minutes it gives.
        void Option(ExtraInteractions options, string name, Func<double> minutes)
        {
            InteractionOption item = new InteractionOption { Name = name };
            // minutes() runs when the choice is picked, so the time until the hour is measured
            // from the clock at that moment.
            item.OnInteract.AddListener(() => Sleep(minutes()));
            options.Options.Add(item);
        }

        // The minutes between now and that hour. Without a clock there are none.
        static double Until(int hour) => WorldClock.Instance != null
            ? WorldClock.Instance.MinutesUntil(hour, 0) : 0;

        // The option's minutes: an hour, until evening, or otherwise until morning.
        double MinutesOf(int option)
        {
            switch (option)
            {
                case 1: return 60;
                case 2: return Until(evening);
                default: return Until(morning);
            }
        }

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        public void OnInteracted() { }
        public bool CanInteract(Player.Character actor) => Interactable && actor != null;

        public void Interact(Player.Character actor, int option)
        {
            // Only a PlayerMovement that Mine accepts sleeps here. Every other actor, including
            // one that is null, goes to RestRemote.
            if (actor is PlayerMovement mine && PlayerMovement.Mine(mine))
            {
                Sleep(MinutesOf(option), mine);
                return;
            }
            RestRemote(actor);
        }

        /// <summary>Sleep for the given minutes as the local player.</summary>
        public void Sleep(double minutes) => Sleep(minutes, PlayerMovement.Find());

        // Someone else lies down: if the game mode allows it they are made whole, otherwise refused.
        void RestRemote(Player.Character who)
        {
            // A missing or dead character is refused as gone before the game mode is asked.
            if (who == null || !who.IsAlive)
            {
                Net.Items.InteractNet.Refuse(Net.Deny.Gone);
                return;
            }
            if (Modes.ModeRules.Rest(Modes.GameModes.Current.OnRest(who, this),
                    Modes.GameModes.Features) == Modes.RestOutcome.Refuse)
            {
                Net.Items.InteractNet.Refuse(Net.Deny.NotAllowed);
                return;
            }
            if (who.TryGetComponent(out CharacterStats vital)) vital.SetHealth(vital.MaxHealth);
            if (who.TryGetComponent(out Stamina out_)) out_.Refill();
            // No clock and no save on a remote rest.
        }

        /// <summary>Shows a rest on this machine without moving the clock or saving.</summary>
        public void ShowRest(PlayerMovement me, int option)
        {
            // A shown rest passes false for skipping, saving and real, so it moves no clock, makes
            // no save and unlocks no achievement.
            if (_sleeping || me == null || !me.IsAlive) return;
            _shown = StartCoroutine(Sleeping(MinutesOf(option), me, false, false, false));
        }

        public void CancelShownRest()
        {
            if (_shown == null) return;
            StopCoroutine(_shown);
            _shown = null;
            // Stopping the coroutine skips its own cleanup, so the loading screen, the control
            // block and the flag are undone here instead.
            if (!_sleeping) return;
            LoadingScreen.Hide();
            Controls.Block(this, false);
            _sleeping = false;
        }

        /// <summary>The host let you lie down.</summary>
        public void ConfirmShownRest() => Achievements.Unlock("A_ROOF_OVERHEAD");

        public void Sleep(double minutes, PlayerMovement player)
        {
            if (_sleeping) return;
            // The game mode decides first whether resting is allowed, and what it does.
            Modes.RestOutcome outcome = Modes.ModeRules.Rest(Modes.GameModes.Current.OnRest(player, this),
                Modes.GameModes.Features);
            if (outcome == Modes.RestOutcome.Refuse)
            {
                LoadingScreen.Notice("Not here.");
                return;
            }
            // Only SkipClockAndSave moves the clock.
            bool skips = outcome == Modes.RestOutcome.SkipClockAndSave;
            bool saves = Modes.ModeRules.RestSaves(outcome, Modes.GameModes.Features);
            // When saving, Saves.WhyNot gives the reason to hold back. Otherwise a missing or dead
            // player stops the sleep with "Not now.".
            string hold = saves ? Saves.WhyNot(false)
                : player == null || !player.IsAlive ? "Not now." : null;
            if (hold != null)
            {
                LoadingScreen.Notice(hold);
                return;
            }
            StartCoroutine(Sleeping(minutes, player, skips, saves));
        }

        IEnumerator Sleeping(double minutes, PlayerMovement player, bool skips, bool saves, bool real = true)
        {
            _sleeping = true;
            Controls.Block(this, true);
            WorldClock clock = skips ? WorldClock.Instance : null;
            // For example, 1000 total minutes plus 500 slept wakes at 1500. 1500 % 1440 = 60 gives
            // hour 1, and 1500 % 60 = 0 gives 01:00.
            double waking = clock != null ? clock.TotalMinutes + minutes : 0;
            int h = (int)(waking % (24 * 60) / 60);
            int m = (int)(waking % 60);

            LoadingCard card;
            if (skips)
                card = new LoadingCard { Plain = true, Title = "Asleep", Sub = $"until {h:00}:{m:00}" };
            else
                card = new LoadingCard { Plain = true, Title = "Resting" };
            LoadingScreen.Show(card);
            // Polls each frame, so the clock jump and healing only happen after
            // LoadingScreen.IsDown is true.
            while (!LoadingScreen.IsDown)
                yield return null;

            if (clock != null)
                clock.Advance(minutes);
            if (player != null)
            {
                if (player.TryGetComponent(out CharacterStats vital)) vital.SetHealth(vital.MaxHealth);
                if (player.TryGetComponent(out Stamina st)) st.Refill();
                if (real) Achievements.Unlock("A_ROOF_OVERHEAD");
            }

            // Real time is used, so the dark lasts darkFor seconds even if Time.timeScale is
            // changed.
            yield return new WaitForSecondsRealtime(darkFor);
            SaveInfo saved = null;
            string failed = null;
            // The save runs while the screen is still dark, after the clock and health have
            // changed, so it records the rested state.
            if (saves) saved = Saves.Save(null, "rest", out failed, false);
            LoadingScreen.Hide();
            Controls.Block(this, false);
            _sleeping = false;
            // Only a shown rest clears _shown, so a later CancelShownRest does nothing.
            if (!real) _shown = null;
            // The notice is "Rested" without a save, the saved message when Save returns info, and
            // otherwise Save's failure text.
            LoadingScreen.Notice(
                !saves ? "Rested"
                : saved != null ? "Rested - the game is saved" : failed);
        }
    }
}
