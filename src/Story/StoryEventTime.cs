/*
 * Defines the serializable steps and tests that story events are built from, each listed in the
 * editor under its StoryMenu path. Flow and waiting steps override Run and hand back coroutines
 * that StoryContext drives. Steps that act at once derive from InstantAction and only implement
 * Do. The context supplies cancellation, side coroutines and named cancel hooks, and the music
 * steps pair those hooks by a "music:" plus channel key. A static set of announced area names and
 * a "money" dialogue command registered at scene load are kept apart from any single event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Audio;
using Core;
using Player;
using UI.Pixel;
using UnityEngine;
using UnityEngine.Events;

namespace Story
{
    #region Flow

    /// <summary>
    /// Hands the whole list to StoryContext.RunTogether, where SequenceAction hands its list to
    /// RunSequence. The Count in Describe includes empty slots.
    /// </summary>
    [Serializable]
    [StoryMenu("Flow/Together")]
    public class TogetherAction : StoryAction
    {
        [Tooltip("All start at once; this finishes when the last one does.")]
        [Pick]
        [SerializeReference]
        public List<StoryAction> actions = new List<StoryAction>();

        public override IEnumerator Run(StoryContext ctx) => ctx.RunTogether(actions);

        public override string Describe() => $"Together: {actions.Count} actions";

        public override void DrawGizmos(Vector3 owner)
        {
            // Entries of a SerializeReference list can be null, so each one is drawn through a
            // null-conditional call; the other containers do the same.
            foreach (StoryAction a in actions)
            {
                a?.DrawGizmos(owner);
            }
        }
    }

    /// <summary>One after another - a series that runs alongside the rest, with "Don't Wait" set on this one.</summary>
    [Serializable]
    [StoryMenu("Flow/Sequence")]
    public class SequenceAction : StoryAction
    {
        [Tooltip("One after another - for a chain that runs alongside the rest, with Don't Wait set on this.")]
        [Pick]
        [SerializeReference]
        public List<StoryAction> actions = new List<StoryAction>();

        public override IEnumerator Run(StoryContext ctx) => ctx.RunSequence(actions);

        public override string Describe() => $"Sequence: {actions.Count} actions";

        public override void DrawGizmos(Vector3 owner)
        {
            foreach (StoryAction a in actions)
            {
                a?.DrawGizmos(owner);
            }
        }
    }

    /// <summary>
    /// The condition is tested once, when Run is called, and that picks a whole branch. The chosen
    /// branch then runs as a sequence and is not re-checked between its steps.
    /// </summary>
    [Serializable]
    [StoryMenu("Flow/If")]
    public class IfAction : StoryAction
    {
        [Pick]
        [SerializeReference]
        public StoryCondition condition;

        [Pick]
        [SerializeReference]
        public List<StoryAction> then = new List<StoryAction>();

        [Pick]
        [SerializeReference]
        public List<StoryAction> otherwise = new List<StoryAction>();

        public override IEnumerator Run(StoryContext ctx)
            => ctx.RunSequence(StoryCondition.Passes(condition) ? then : otherwise);

        /// <summary>
        /// A condition whose Describe returns null is shown by its type name instead.
        /// </summary>
        public override string Describe() =>
            $"If {(condition == null ? "(always)" : condition.Describe() ?? condition.GetType().Name)}";

        public override void DrawGizmos(Vector3 owner)
        {
            condition?.DrawGizmos(owner);
            foreach (StoryAction a in then)
            {
                a?.DrawGizmos(owner);
            }
            foreach (StoryAction a in otherwise)
            {
                a?.DrawGizmos(owner);
            }
        }
    }

    /// <summary>Runs its actions again and again: for a fixed number of times (0 = for as long as the condition holds).</summary>
    [Serializable]
    [StoryMenu("Flow/Repeat")]
    public class RepeatAction : StoryAction
    {
        [Tooltip("Times to run the actions. 0 = keep going for as long as the condition holds.")]
        [Min(0)]
        public int times = 2;

        [Tooltip("Checked before each pass. Empty always passes - with Times at 0 that loops until the event is stopped.")]
        [Pick]
        [SerializeReference]
        public StoryCondition whileTrue;

        [Pick]
        [SerializeReference]
        public List<StoryAction> actions = new List<StoryAction>();

        /// <summary>
        /// With times = 2 the loop runs pass 0 and pass 1, then stops once pass reaches 2. With
        /// times = 0 only the condition or cancellation ends it.
        /// </summary>
        public override IEnumerator Run(StoryContext ctx)
        {
            int pass = 0;
            // Any times of zero or less lifts the count limit; the Min(0) attribute keeps
            // negatives out of the Inspector.
            while (times <= 0 || pass < times)
            {
                // The condition is tested before every pass, the first included, so a false
                // condition means the actions never run. Cancellation is also noticed only here,
                // between passes.
                if (ctx.Cancelled || !StoryCondition.Passes(whileTrue))
                {
                    yield break;
                }
                yield return ctx.RunSequence(actions);
                // A frame between passes: a loop that finished immediately would run away.
                yield return null;
                // The count goes up only after the spacer frame, so a pass counts once its
                // sequence and that frame are both done.
                pass++;
            }
        }

        public override string Describe() => times > 0 ? $"Repeat {times}x" : "Repeat while";

        public override void DrawGizmos(Vector3 owner)
        {
            foreach (StoryAction a in actions)
            {
                a?.DrawGizmos(owner);
            }
        }
    }

    /// <summary>Runs another event - by default forcing it.</summary>
    [Serializable]
    [StoryMenu("Flow/Run Event")]
    public class RunEventAction : StoryAction
    {
        public StoryEvent storyEvent;

        [Tooltip("Run it even if its condition fails, it is spent, or it is cooling down.")]
        public bool force = true;

        [Tooltip("Wait for it to finish before going on.")]
        public bool waitForIt = true;

        /// <summary>
        /// A target that is this same event is skipped, so an event cannot start itself from inside
        /// its own run.
        /// </summary>
        public override IEnumerator Run(StoryContext ctx)
        {
            if (storyEvent == null || storyEvent == ctx.Event)
            {
                yield break;
            }
            // Forcing calls Run no matter what. Otherwise TryRun decides, and a false result ends
            // this step without waiting.
            if (force)
            {
                storyEvent.Run();
            }
            else if (!storyEvent.TryRun())
            {
                yield break;  // its condition failed
            }

            if (waitForIt)
            {
                // The wait polls IsRunning once a frame. Cancelling this event ends the wait but
                // leaves the other event running.
                while (storyEvent.IsRunning && !ctx.Cancelled)
                {
                    yield return null;
                }
            }
        }

        public override string Describe() => $"Run {(storyEvent != null ? storyEvent.name : "(none)")}";

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.yellow;
            // Draws a yellow guide line from the owner to the target event in the scene view.
            StoryTargets.GizmoLine(owner, storyEvent);
        }
    }

    #endregion

    #region Instant

    [Serializable]
    [StoryMenu("Flow/Stop Event")]
    public class StopEventAction : InstantAction
    {
        public StoryEvent storyEvent;
        [Tooltip("Also forget how many times it has run, so it can go again.")]
        public bool resetRuns;
        [Tooltip("Turns it off entirely, so its triggers stop listening too.")]
        public bool disable;

        /// <summary>
        /// The order is stop, then forget runs, then disable. An empty target or this event itself
        /// is ignored.
        /// </summary>
        protected override void Do(StoryContext ctx)
        {
            if (storyEvent == null || storyEvent == ctx.Event)
            {
                return;
            }
            storyEvent.Stop();
            if (resetRuns)
            {
                storyEvent.ResetRuns();
            }
            if (disable)
            {
                storyEvent.enabled = false;
            }
        }

        public override string Describe() => $"Stop {(storyEvent != null ? storyEvent.name : "(none)")}";
    }

    /// <summary>Sets or adjusts a named flag over the whole game: story beats.</summary>
    [Serializable]
    [StoryMenu("Flow/Set Flag")]
    public class SetFlagAction : InstantAction
    {
        public string flag;
        [Tooltip("Add to the value instead of replacing it.")]
        public bool add;
        public int value = 1;

        /// <summary>
        /// The flag name is passed as it stands, empty or not. With add on, value is added to the
        /// current number; otherwise it replaces it.
        /// </summary>
        protected override void Do(StoryContext ctx)
        {
            if (add)
            {
                StoryFlags.Add(flag, value);
            }
            else
            {
                StoryFlags.Set(flag, value);
            }
        }

        public override string Describe() => add ? $"Flag {flag} += {value}" : $"Flag {flag} = {value}";
    }

    /// <summary>Hands something off to the outside: a UnityEvent with whatever calls it is given in the Inspector.</summary>
    [Serializable]
    [StoryMenu("Flow/Unity Event")]
    public class UnityEventAction : InstantAction
    {
        [Tooltip("Anything else - call any method on any object in the scene.")]
        public UnityEvent onRun = new UnityEvent();

        /// <summary>
        /// Fires every listener on the UnityEvent, both those set in the Inspector and any added
        /// from code.
        /// </summary>
        protected override void Do(StoryContext ctx) => onRun?.Invoke();

        /// <summary>
        /// GetPersistentEventCount counts only listeners set in the Inspector, so listeners added
        /// at runtime do not appear in the label.
        /// </summary>
        public override string Describe() => $"Unity Event ({onRun.GetPersistentEventCount()} calls)";
    }

    [Serializable]
    [StoryMenu("Flow/Log")]
    public class LogAction : InstantAction
    {
        public string message = "Here";

        /// <summary>
        /// Passing the event as the log's context object lets a click on the console entry select
        /// that event in the editor.
        /// </summary>
        protected override void Do(StoryContext ctx) => Debug.Log($"[Story] {ctx.Event.name}: {message}", ctx.Event);

        public override string Describe() => $"Log \"{message}\"";
    }

    #endregion

    #region MoneyActions

    /// <summary>
    /// A sum of money in the units it is handed out - or bought - in.
    /// </summary>
    [Serializable]
    public struct Sum
    {
        [Min(0)]
        public int florins;
        [Min(0)]
        public int groschen;
        [Min(0)]
        public int denars;

        /// <summary>
        /// Everything is converted to denars: a florin counts 100 and a groschen 4. For 1 florin, 3
        /// groschen and 2 denars that is 100 + 12 + 2 = 114.
        /// </summary>
        public int Denars => florins * 100 + groschen * 4 + denars;
    }

    [Serializable]
    [StoryMenu("Game/Give Money")]
    public class GiveMoneyAction : InstantAction
    {
        public Sum sum;

        /// <summary>
        /// Only the denar total is handed on, so any mix of units that adds up to the same total
        /// gives the same amount.
        /// </summary>
        protected override void Do(StoryContext ctx) => Games.Money.Give(sum.Denars);

        public override string Describe() => $"+{Games.Money.Short(sum.Denars)}";
    }

    [Serializable]
    [StoryMenu("Game/Take Money")]
    public class TakeMoneyAction : InstantAction
    {
        public Sum sum;

        [Tooltip("Short of it: takes what there is. Off: takes nothing - check money() first if it matters.")]
        public bool whatThereIs = true;

        /// <summary>
        /// The flag picks between PayUpTo, which takes whatever the player can cover, and Pay,
        /// which either takes the full sum or reports false and takes nothing.
        /// </summary>
        protected override void Do(StoryContext ctx)
        {
            if (whatThereIs)
            {
                Games.Money.PayUpTo(sum.Denars);
            }
            else if (!Games.Money.Pay(sum.Denars))
            {
                Debug.Log(
                    $"[Money] {ctx.Event.name}: the player has less than {Games.Money.Short(sum.Denars)} - nothing taken.", ctx.Event);
            }
        }

        public override string Describe() => $"-{Games.Money.Short(sum.Denars)}";
    }

    /// <summary>
    /// <<money>> in a spoken line: <<money 100>> gives 100 denars, <<money -4>> takes up to 4.
    /// </summary>
    internal static class MoneyCommands
    {
        /// <summary>
        /// Registered once each time the game starts playing, after the first scene has loaded.
        /// From then on the dialogue manager calls this handler for every money command in a line.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register() =>
            Dialogue.DialogueManager.RegisterCommand(
                "money",
                (conversation, command) =>
                {
                    // A whole number of denars, either way: <<money 100>> gives, <<money -4>> takes.
                    if (!int.TryParse(
                            command.Arg(0, "0"),
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out int full))
                    {
                        // Text that is not a plain integer, such as "1,000" or "ten", is parsed
                        // with the invariant culture and integer style, fails, and only logs this
                        // warning; no money moves. A leading sign is allowed, so "-4" parses.
                        Debug.LogWarning(
                            $"[Money] <<money {command.Arg(0, "")}>>: a whole number of denars, please - <<money 100>>, <<money -4>>.");
                    }
                    else if (full > 0)
                    {
                        // Only a value above zero gives money. For example, 100 gives 100 denars.
                        Games.Money.Give(full);
                    }
                    else
                    {
                        // Zero and negatives land here with the sign flipped: -4 becomes
                        // PayUpTo(4). A missing argument defaults to "0" and becomes PayUpTo(0).
                        Games.Money.PayUpTo(-full);
                    }
                    // The handler returns false on every path, the warning path included.
                    return false;
                });
    }

    #endregion

    #region Music

    /// <summary>
    /// Music in a story event: a set of tracks, one track, or a music cue, played on a named channel, with a mood and a fade.
    /// </summary>
    [Serializable]
    [StoryMenu("Music/Play")]
    public class PlayMusicAction : InstantAction
    {
        [Tooltip("A name for this music, so Music/Release can let it go - \"boss\", \"funeral\".")]
        public string channel = "story";

        [Tooltip("A whole set to play from. Empty = the place's own music.")]
        public MusicSet set;

        [Tooltip("Or one track, over and over. Wins over the set.")]
        public AudioClip track;

        [Tooltip("Or a music cue, a song put together as it plays, on and on. Wins over the set and the track.")]
        public MusicCue song;

        public MusicMoodChoice mood;

        [Tooltip("Higher wins when several events play music at once.")]
        public int priority = 10;

        [Tooltip("Seconds to change over. Below 0 uses the director's.")]
        public float fade = -1f;

        [Tooltip("Let go of it when this event is stopped.")]
        public bool releaseIfStopped = true;

        /// <summary>
        /// With no MusicDirector in the scene, the step does nothing and registers no cancel hook.
        /// </summary>
        protected override void Do(StoryContext ctx)
        {
            MusicDirector director = MusicDirector.Instance;
            if (director == null)
            {
                return;
            }
            // When a mood is chosen, the choice's underlying value minus one is taken as the
            // MusicMood. Choice n therefore maps to mood n - 1, and Keep leaves the mood unfixed.
            bool mooded = mood != MusicMoodChoice.Keep;
            // The cast to UnityEngine.Object lets one argument carry either a MusicCue or an
            // AudioClip. If both are empty it is null, and only the set is passed.
            director.Play(
                channel,
                set,
                song != null ? song : (UnityEngine.Object)track,
                silent: false,
                fixMood: mooded,
                mood: mooded ? (MusicMood)(mood - 1) : MusicMood.Explore,
                priority: priority,
                fade: fade);

            if (releaseIfStopped)
            {
                // The same key string is built by ReleaseMusicAction when it clears the hook.
                // Changing the prefix on one side only would leave the hook registered.
                string held = "music:" + channel;
                // The lambda looks up the director again when the event is cancelled, so a
                // director gone by then is skipped. This release is made without the fade value.
                ctx.OnCancel(held, () => MusicDirector.Instance?.Release(channel));
            }
        }

        public override string Describe()
        {
            // The label checks song, then track, then set, so it names the same source that wins
            // when played.
            string picked = song != null
                ? song.name
                : track != null
                ? track.name
                : set != null
                ? set.name
                : "the place's music";
            string mooded = mood == MusicMoodChoice.Keep ? "" : $", {mood.ToString().ToLowerInvariant()}";
            return $"Music \"{channel}\": {picked}{mooded}";
        }
    }

    [Serializable]
    [StoryMenu("Music/Silence")]
    public class SilenceMusicAction : InstantAction
    {
        [Tooltip("A name for the silence, so Music/Release can end it.")]
        public string channel = "silence";

        [Tooltip("Seconds until the music comes back by itself. 0 = until released.")]
        [Min(0f)]
        public float forSeconds;

        public int priority = 10;

        [Tooltip("Seconds to fade out. Below 0 uses the director's.")]
        public float fade = 3f;

        /// <summary>
        /// Silence is sent as a Play call with silent set, so it takes part in the same priority
        /// choice as ordinary music on a named channel.
        /// </summary>
        protected override void Do(StoryContext ctx)
        {
            MusicDirector director = MusicDirector.Instance;
            if (director == null)
            {
                return;
            }
            // No set and no clip are passed, because a silent play needs no source.
            director.Play(channel, null, null, silent: true, fixMood: false, mood: MusicMood.Explore,
                priority, fade);
            if (forSeconds > 0f)
            {
                // The timed release runs as its own coroutine through the context, so this instant
                // step returns at once. No cancel hook is registered for the silence.
                ctx.Start(ReleaseLater(forSeconds));
            }
        }

        private IEnumerator ReleaseLater(float seconds)
        {
            // Unscaled seconds are used, so pausing or slowing game time does not stretch the
            // silence.
            yield return new WaitForSecondsRealtime(seconds);
            // The channel field is read when the timer ends, not when it started, and a director
            // that no longer exists is skipped.
            MusicDirector.Instance?.Release(channel);
        }

        public override string Describe() => forSeconds > 0f
            ? $"Silence the music for {forSeconds:0.#}s"
            : $"Silence the music (\"{channel}\")";
    }

    [Serializable]
    [StoryMenu("Music/Release")]
    public class ReleaseMusicAction : InstantAction
    {
        [Tooltip("The channel given to Music/Play or Music/Silence.")]
        public string channel = "story";

        [Tooltip("Seconds to change back. Below 0 uses the director's.")]
        public float fade = -1f;

        protected override void Do(StoryContext ctx)
        {
            // Passing fade lets the change back use this step's timing, where a negative value
            // defers to the director's.
            MusicDirector.Instance?.Release(channel, fade);
            // Removes the matching hook left by Music/Play, so a later cancel of this event does
            // not release the channel again.
            ctx.ClearOnCancel("music:" + channel);
        }

        public override string Describe() => $"Release music \"{channel}\"";
    }

    [Serializable]
    [StoryMenu("Music/Stinger")]
    public class MusicStingerAction : StoryAction
    {
        [Tooltip("A short piece over the music - a discovery, a victory, a door opening.")]
        public AudioClip clip;

        [Range(0f, 1.5f)]
        public float volume = 1f;

        [Tooltip("How far the music dips while it plays. 1 = not at all.")]
        [Range(0f, 1f)]
        public float musicDipsTo = 0.35f;

        public bool waitForIt;

        public override IEnumerator Run(StoryContext ctx)
        {
            // Both a clip and a director are needed; without either, nothing plays and nothing is
            // awaited.
            if (clip == null || MusicDirector.Instance == null)
            {
                yield break;
            }
            MusicDirector.Instance.Stinger(clip, volume, musicDipsTo);
            if (waitForIt)
            {
                // Waits the clip's length in unscaled time, so a paused game still lets the step
                // finish on schedule.
                yield return new WaitForSecondsRealtime(clip.length);
            }
        }

        public override string Describe() => $"Stinger {(clip != null ? clip.name : "(none)")}";
    }

    [Serializable]
    [StoryMenu("Music/Next Track")]
    public class SkipMusicAction : InstantAction
    {
        protected override void Do(StoryContext ctx) => MusicDirector.Instance?.Skip();
        public override string Describe() => "Music moves on to another track";
    }

    /// <summary>Whether the music is at a given mood - or at least as tense.</summary>
    [Serializable]
    [StoryMenu("Music/Mood Is")]
    public class MusicMoodCondition : StoryCondition
    {
        public MusicMood mood = MusicMood.Combat;

        [Tooltip("At least this mood - Tense also counts during a fight.")]
        public bool orHigher = true;

        public override bool Check()
        {
            MusicDirector director = MusicDirector.Instance;
            if (director == null)
            {
                return false;
            }
            // With orHigher on, the moods are compared as integers, which depends on MusicMood
            // being declared from calm to tense. With no director, the test is always false.
            return orHigher ? (int)director.Mood >= (int)mood : director.Mood == mood;
        }

        public override string Describe() => $"Music is {mood.ToString().ToLowerInvariant()}{(orHigher ? " or more" : "")}";
    }

    #endregion

    #region Ui

    /// <summary>
    /// Shows the name of the place in a banner across the screen - by default once per name while the game runs.
    /// </summary>
    [Serializable]
    [StoryMenu("UI/Announce Area")]
    public class AnnounceAreaAction : InstantAction
    {
        [Tooltip("The place's name, inked large across the top of the screen.")]
        public string areaName;

        [Tooltip("What region it is in, written small under it. Empty for none.")]
        public string region;

        [Tooltip("Only the first time it is entered while the game runs.")]
        public bool onlyOnce = true;

        /// <summary>
        /// Shared by every AnnounceAreaAction, so two steps with the same name count as one
        /// announcement. Names are compared case-sensitively.
        /// </summary>
        private static readonly HashSet<string> Announced = new HashSet<string>();

        /// <summary>
        /// Cleared when play starts, so names from an earlier play session in the editor do not
        /// stay marked when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Announced.Clear();

        protected override void Do(StoryContext ctx)
        {
            // The set is only touched when onlyOnce is on, so a name shown by a step with it off
            // can still be announced later by one with it on.
            if (string.IsNullOrEmpty(areaName) || (onlyOnce && !Announced.Add(areaName)))
            {
                return;
            }
            Popups.Area(areaName, region);
        }

        public override string Describe() => $"Announce \"{areaName}\"" + (string.IsNullOrEmpty(region) ? "" : $" in {region}");
    }

    /// <summary>A hint with the key for an action on a key cap, shown for a few seconds.</summary>
    [Serializable]
    [StoryMenu("UI/Show Hint")]
    public class ShowHintAction : InstantAction
    {
        [Tooltip("Words before the key.")]
        public string before = "Press";

        [Tooltip("The key, shown on a key cap - whatever it is bound to now.")]
        public Control key = Control.Interact;

        [Tooltip("Words after the key.")]
        public string after = "to talk";

        [Min(1f)]
        public float seconds = 6f;

        protected override void Do(StoryContext ctx) => Popups.Hint(before, key, after, seconds);

        public override string Describe() => $"Hint: {before} [{key}] {after}";
    }

    /// <summary>Hides or shows pieces of the HUD - the little map and the like.</summary>
    [Serializable]
    [StoryMenu("UI/Show or Hide HUD")]
    public class ShowHudAction : InstantAction
    {
        public enum Turn
        {
            Hide,

            Show,
        }

        public Turn turn;

        [Tooltip("Which pieces. They stay as set - saved with the game - till another of these turns them back.")]
        public Hud.Parts parts = Hud.Parts.Minimap;

        /// <summary>
        /// Hidden is a set of bit flags. Hide adds the chosen parts with OR, and Show clears them
        /// with AND NOT, so other parts stay as they were. For example, Hidden holding only
        /// Minimap, after Show with Minimap, becomes empty.
        /// </summary>
        protected override void Do(StoryContext ctx)
            => Hud.Hidden = turn == Turn.Hide ? Hud.Hidden | parts : Hud.Hidden & ~parts;

        public override string Describe() => $"{turn} HUD: {(parts == Hud.Parts.Everything ? "everything" : parts.ToString())}";
    }

    #endregion

    #region QuestActions

    [Serializable]
    public abstract class QuestActionBase : InstantAction
    {
        public Quest quest;

        /// <summary>
        /// Gives the label text for the Describe methods of the quest steps and stands in when no
        /// quest is set.
        /// </summary>
        protected string QuestName => quest != null ? quest.DisplayName : "(no quest)";
    }

    [Serializable]
    [StoryMenu("Quest/Start")]
    public class StartQuestAction : QuestActionBase
    {
        [Tooltip("Stage to start on. Empty = the first one.")]
        [QuestStage("quest")]
        public string stage;

        /// <summary>
        /// Any negative index from StageIndex, such as for an empty or unknown stage name, is
        /// raised to 0, so the quest then starts at its first stage. A null quest is still passed
        /// on with stage 0.
        /// </summary>
        protected override void Do(StoryContext ctx)
            => QuestLog.Start(quest, quest != null ? Mathf.Max(0, quest.StageIndex(stage)) : 0);

        public override string Describe() => $"Start {QuestName}";
    }

    [Serializable]
    [StoryMenu("Quest/Set Stage")]
    public class SetQuestStageAction : QuestActionBase
    {
        [Tooltip("Starts the quest if it has not been.")]
        [QuestStage("quest")]
        public string stage;

        protected override void Do(StoryContext ctx)
        {
            // -1 stands for "no usable index" when there is no quest, so both cases skip SetStage.
            int index = quest != null ? quest.StageIndex(stage) : -1;
            if (index >= 0)
            {
                QuestLog.SetStage(quest, index);
            }
            else if (quest != null)
            {
                // Only a set quest with an unmatched stage name is reported. A missing quest is
                // passed over without a message.
                Debug.LogWarning($"[Story] {ctx.Event.name}: quest '{quest.name}' has no stage '{stage}'.", ctx.Event);
            }
        }

        public override string Describe() => quest != null ? $"{QuestName}: go to '{quest.StageName(stage)}'" : "Set stage (no quest)";
    }

    [Serializable]
    [StoryMenu("Quest/Next Stage")]
    public class NextQuestStageAction : QuestActionBase
    {
        protected override void Do(StoryContext ctx) => QuestLog.NextStage(quest);
        public override string Describe() => $"{QuestName}: next stage";
    }

    [Serializable]
    [StoryMenu("Quest/Add Objective Progress")]
    public class AddObjectiveProgressAction : QuestActionBase
    {
        [QuestObjective("quest")]
        public string objective;

        [Tooltip("Negative takes progress away.")]
        public int amount = 1;

        /// <summary>
        /// The objective name and amount go straight to the quest log; a negative amount is passed
        /// unchanged.
        /// </summary>
        protected override void Do(StoryContext ctx) => QuestLog.AddProgress(quest, objective, amount);

        public override string Describe() => quest != null
            ? $"{QuestName}: '{quest.ObjectiveName(objective)}' {(amount >= 0 ? "+" : "")}{amount}"
            : "Objective progress (no quest)";
    }

    [Serializable]
    [StoryMenu("Quest/Complete")]
    public class CompleteQuestAction : QuestActionBase
    {
        protected override void Do(StoryContext ctx) => QuestLog.Complete(quest);
        public override string Describe() => $"Complete {QuestName}";
    }

    [Serializable]
    [StoryMenu("Quest/Fail")]
    public class FailQuestAction : QuestActionBase
    {
        protected override void Do(StoryContext ctx) => QuestLog.Fail(quest);
        public override string Describe() => $"Fail {QuestName}";
    }

    [Serializable]
    [StoryMenu("Quest/Reset")]
    public class ResetQuestAction : QuestActionBase
    {
        protected override void Do(StoryContext ctx) => QuestLog.Reset(quest);
        public override string Describe() => $"Reset {QuestName}";
    }
    #endregion

    #region Saving

    /// <summary>
    /// Saves the game from a story event.
    /// If saving is not possible at the moment it waits a while for it, and then gives up that one.
    /// The reason it did not save goes to the log.
    /// </summary>
    [Serializable]
    [StoryMenu("Game/Save the Game")]
    public class SaveGameAction : StoryAction
    {
        [Tooltip("Off: into the one autosave, over the last. On: a save of its own in the list, kept beside the others.")]
        public bool newSave;

        [Tooltip("Seconds it waits for such a moment before giving up. 0 = now or not at all.")]
        [Min(0f)]
        public float waitUpTo = 30f;

        [Tooltip("Saves even mid-conversation, in a fight, in the saddle or on a ladder - only a duel or a load stops it. Off: it waits for a moment the player could save themselves.")]
        public bool force;

        [Tooltip("The little sealed note in the corner when it is saved.")]
        public bool showNotice = true;

        /// <summary>
        /// Waits each frame until saving is possible, the time runs out, or the event is cancelled.
        /// Then it saves once, telling its event before and after through SavingAt and Saved.
        /// </summary>
        public override IEnumerator Run(StoryContext ctx)
        {
            // Time.time is scaled game time, so while the time scale is zero the deadline does not
            // come closer.
            float until = Time.time + waitUpTo;
            string why;
            // The assignment runs before the other tests, so why always holds the latest answer,
            // even on the pass that stops for time. With waitUpTo at 0, until equals the current
            // time, and the loop body never runs.
            while ((why = Saving.Saves.WhyNot(force)) != null && Time.time < until && !ctx.Cancelled)
            {
                yield return null;
            }
            // Cancellation is checked before the reason, so a cancelled event leaves without
            // saving or logging.
            if (ctx.Cancelled)
            {
                yield break;
            }
            if (why != null)
            {
                Debug.Log($"[Saves] {ctx.Event.name} did not save: {why}", ctx.Event);
                yield break;
            }

            // A false result only produces this warning; saving goes ahead anyway.
            if (!ctx.Event.SavingAt(this))
            {
                Debug.LogWarning(
                    $"[Saves] {ctx.Event.name} saves from inside another action - after a load it will not go on from there. Make it one of the event's own steps.",
                    ctx.Event);
            }
            Saving.SaveInfo info;
            // The finally block makes sure Saved is called after the save attempt, even if Save
            // throws, so the event is not left in its saving state.
            try
            {
                info = Saving.Saves.Save(null, newSave ? "manual" : "auto", out why, force);
            }
            finally
            {
                ctx.Event.Saved();
            }

            // A null SaveInfo means the save did not happen, and why then holds the reason written
            // by Save.
            if (info == null)
            {
                Debug.Log($"[Saves] {ctx.Event.name} did not save: {why}", ctx.Event);
            }
            else if (showNotice)
            {
                LoadingScreen.Notice();
            }
        }

        public override string Describe() => (newSave ? "Save the game (a new save)" : "Autosave") + (force ? ", whatever is happening" : "");
    }

    /// <summary>Holds back saving. The Allow Saving action lifts this.</summary>
    [Serializable]
    [StoryMenu("Game/Forbid Saving")]
    public class ForbidSavingAction : InstantAction
    {
        [Tooltip("Shown to the player where they would save.")]
        public string why = "Not now - there is no time.";

        [Tooltip("What lets it go again names this. Empty = this event's name.")]
        public string key;

        /// <summary>
        /// Without a key, the event's own name is used, so a Forbid and an Allow in the same event
        /// match without either naming a key.
        /// </summary>
        protected override void Do(StoryContext ctx) =>
            Saving.Saves.Forbid(string.IsNullOrEmpty(key) ? ctx.Event.name : key, why);

        public override string Describe() => $"Forbid saving: \"{why}\"";
    }

    /// <summary>
    /// Lets saving again - the <see cref="ForbidSavingAction">Forbid Saving</see> action's line, or all of them with <see cref="all"/> on.
    /// </summary>
    [Serializable]
    [StoryMenu("Game/Allow Saving")]
    public class AllowSavingAction : InstantAction
    {
        [Tooltip("The key the Forbid Saving used. Empty = this event's name.")]
        public string key;

        [Tooltip("Lifts every hold the story has on saving, whatever its key.")]
        public bool all;

        /// <summary>
        /// With all on, null is passed instead of a key. Otherwise the key falls back to the event
        /// name in the same way as in ForbidSavingAction.
        /// </summary>
        protected override void Do(StoryContext ctx) =>
            Saving.Saves.Allow(all ? null : string.IsNullOrEmpty(key) ? ctx.Event.name : key);

        public override string Describe() => all ? "Allow saving (every hold)" : "Allow saving";
    }

    #endregion

    #region ScheduleActions

    /// <summary>Pauses, resumes or holds an NPC's <see cref="NpcSchedule">schedule</see> for story reasons: the woman at the door waiting for the player to come.</summary>
    [Serializable]
    [StoryMenu("NPC/Schedule")]
    public class ScheduleAction : InstantAction
    {
        public enum Mode
        {
            [Tooltip("Stops following its day; its brain does as it likes where it is.")]
            Pause,

            [Tooltip("Back to its day, and whatever block the time says.")]
            Resume,

            [Tooltip("Keeps it on one block, whatever the time, until resumed.")]
            Hold,
        }

        public NpcSchedule schedule;
        public Mode mode;

        [ScheduleBlockName]
        public string block;

        /// <summary>
        /// An empty schedule makes this step do nothing. Block is used only by the hold case.
        /// </summary>
        protected override void Do(StoryContext ctx)
        {
            if (schedule == null)
            {
                return;
            }
            switch (mode)
            {
                case Mode.Pause:
                    schedule.Pause();
                    break;
                case Mode.Resume:
                    schedule.Resume();
                    break;
                // Hold and any other mode value end up here.
                default:
                    schedule.Hold(block);
                    break;
            }
        }

        public override string Describe() => $"{(schedule != null ? schedule.name : "(nobody)")}: " +
            (mode == Mode.Hold ? $"hold at {block}" : $"{mode.ToString().ToLowerInvariant()} schedule");
    }

    /// <summary>Marks a field as the name of a schedule block.</summary>
    public class ScheduleBlockNameAttribute : PropertyAttribute
    {
    }

    #endregion

    [Serializable]
    [StoryMenu("NPC/Schedule Block Is")]
    public class ScheduleBlockCondition : StoryCondition
    {
        public NpcSchedule schedule;

        [ScheduleBlockName]
        public string block;

        [Tooltip("Only once it has got there, not while still on its way.")]
        public bool arrived = true;

        /// <summary>
        /// The current block's name is matched without regard to case. With arrived off, an NPC
        /// still walking toward the block already counts.
        /// </summary>
        public override bool Check() => schedule != null && schedule.Current != null
            && string.Equals(schedule.Current.name, block, StringComparison.OrdinalIgnoreCase)
            && (!arrived || schedule.Arrived);

        public override string Describe() => $"{(schedule != null ? schedule.name : "(nobody)")} is at {block}";
    }
}
