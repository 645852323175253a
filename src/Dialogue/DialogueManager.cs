using System;
using System.Collections;
using System.Collections.Generic;
using Core;
using Games;
using MyBox;
using Player;
using Story;
using UnityEngine;
using UnityEngine.SceneManagement;
using World;
using Object = UnityEngine.Object;

namespace Dialogue;

/// <summary>
///     One per game, and it owns every conversation in it. It plays them, keeps the
///     variables they share, and hands each to a <see cref="IDialoguePresenter" /> that
///     shows it, timing it by itself where none does.
/// </summary>
public class DialogueManager : MonoBehaviour, IDialogueHost
{
    /// <summary>
    /// Static so every Play, and the Instance getter, reach the same manager. Cleared in Init and
    /// when the owning manager is destroyed.
    /// </summary>
    private static DialogueManager _instance;

    /// <summary>
    ///     The conversation that has stepped aside for a set piece started with
    ///     <c>&lt;&lt;event ... wait&gt;&gt;</c>, until that set piece is over.
    /// </summary>
    private static Conversation _asideFor;

    /// <summary>
    ///     The variables the game knows, shared across scripts and conversations.
    /// </summary>
    private static readonly DialogueMemory SharedMemory = new();

    /// <summary>
    ///     Every <see cref="DialoguePresenter" /> that's switched on, found the moment something
    ///     talks.
    /// </summary>
    public static readonly List<IDialoguePresenter> Presenters = new();

    /// <summary>
    ///     Command names that belong to the game rather than to any one script, matched
    ///     without regard to case.
    /// </summary>
    private static readonly Dictionary<string, Func<Conversation, DialogueCommand, bool>> Commands = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    ///     The quests the loaded scenes have shipped, found by name. <c>Resources.FindObjectsOfTypeAll</c>
    ///     is the one way to reach an asset nothing in the scene references, and it walks every loaded
    ///     asset, so it's paid for once and kept - the first call (and one a second after, were a name
    ///     to start existing later) adds what's missing.
    /// </summary>
    private static readonly Dictionary<string, Quest> QuestsByName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    ///     When <see cref="QuestsByName" /> was last filled - a name that isn't there is looked for
    ///     again a second later.
    /// </summary>
    private static float _questsLookedAt = -10f;

    /// <summary>
    /// A 40-character line with nothing showing it stays 1.2 + 40 × 0.045 = 3.0 seconds. A "wait"
    /// tag's milliseconds are added on top.
    /// </summary>
    [Header("Playing By Itself")]
    [Tooltip("Seconds each line stays up with nothing showing it, plus the per-character time below.")] [Min(0f)]
    public float lineTime = 1.2f;

    /// <summary>
    /// Seconds added per character of the line's text, counted in UTF-16 units.
    /// </summary>
    [Min(0f)] public float perCharacter = 0.045f;

    [Tooltip("Seconds before a choice is taken with nothing showing it.")] [Min(0f)]
    public float choiceTime = 0.8f;

    [Tooltip("Writes every line, choice and command to the console.")]
    public bool logLines = true;

    [Header("Conversations")]
    [Tooltip("Stops a conversation whose speaker dies partway.")]
    public bool endWhenSpeakerDies = true;

    [Tooltip("With nothing showing them, choices are picked at random rather than the first.")]
    public bool randomChoices;

    /// <summary>
    /// Barks as well as the current conversation. Added before the runner starts and taken out only
    /// in OnEnded.
    /// </summary>
    private readonly List<Conversation> _playing = new();

    /// <summary>
    ///     A copy of everything played right now, counted down each frame.
    /// </summary>
    private readonly List<Conversation> _ticking = new();

    /// <summary>
    ///     The conversation on now, or <c>null</c>.
    /// </summary>
    public static Conversation Current { get; private set; }

    /// <summary>
    /// Current can still point at a conversation that's over until OnEnded clears it, so IsOver is
    /// checked too.
    /// </summary>
    public static bool InConversation => Current != null && !Current.IsOver;

    /// <summary>
    ///     Set while <see cref="Current" /> is being played but someone else has its floor -
    ///     between its lines running as an aside from a command, so a muted conversation still
    ///     knows it's in one but keeps quiet until that floor is handed back.
    /// </summary>
    public static bool Aside =>
        InConversation && Current.Runner.State == DialogueRunner.Status.InCommand && _asideFor == Current;

    /// <summary>
    ///     The variables shared by every script, and by however many times each is played.
    ///     Cleared when a scene is loaded on its own.
    /// </summary>
    public static DialogueMemory Memory => SharedMemory;

    /// <summary>
    ///     Fires when a conversation starts.
    /// </summary>
    public static event Action<Conversation> Started;

    /// <summary>
    ///     Fires once, when a conversation is no longer the current one - whether it was read
    ///     to the end, cut short by <c>-> END</c>, missing its node, or stopped.
    /// </summary>
    public static event Action<Conversation> Finished;

    /// <summary>
    ///     Every line a presenter actually gets to show.
    /// </summary>
    public static event Action<Conversation, DialogueLine> LineShown;

    /// <summary>
    ///     Every choice set a presenter actually gets to show.
    /// </summary>
    public static event Action<Conversation, IReadOnlyList<DialogueChoice>> ChoicesShown;

    /// <summary>
    ///     Every node a conversation passes through, named - the hook a set piece listens
    ///     on.
    /// </summary>
    public static event Action<Conversation, string> NodeReached;

    /// <summary>
    ///     Every signal a command has raised - the thing they're there for.
    /// </summary>
    public static event Action<string, Conversation> Signalled;

    /// <summary>
    ///     Every command that reaches the manager, handled or not - including ones it was
    ///     given a <see cref="RegisterCommand" /> for.
    /// </summary>
    public static event Action<Conversation, DialogueCommand> CommandRun;

    /// <summary>
    /// Runs before the first scene loads, so static state starts empty even where the domain isn't
    /// reloaded between plays. Removing the handler before adding it keeps it subscribed exactly
    /// once.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Init()
    {
        SharedMemory.Clear();
        Presenters.Clear();
        Commands.Clear();
        Started = null;
        Finished = null;
        LineShown = null;
        ChoicesShown = null;
        NodeReached = null;
        Signalled = null;
        CommandRun = null;
        _instance = null;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // An additive load keeps the variables; only a scene that replaces the others starts them
        // over.
        if (mode == LoadSceneMode.Single) SharedMemory.Clear();
    }

    /// <summary>
    ///     There isn't supposed to be more than one, but if a scene brings its own the one that's
    ///     running keeps working; without one this makes and keeps it.
    /// </summary>
    public static DialogueManager Instance
    {
        get
        {
            if (_instance != null) return _instance;
            _instance = FindAnyObjectByType<DialogueManager>();
            // The manager is only ever created while playing, so reading Instance at edit time
            // can't leave a stray object in the scene.
            if (_instance == null && Application.isPlaying)
                _instance = new GameObject("Dialogue").AddComponent<DialogueManager>();
            return _instance;
        }
    }

    /// <summary>
    ///     Plays <paramref name="script" /> from its entry node (or <paramref name="node" />
    ///     when given) - returns what to stop, <c>null</c> when nothing's playing, e.g. in
    ///     an edit-time preview or with no manager to play it under.
    /// </summary>
    /// <param name="bark">
    ///     A background line from somebody near the player, not part of what's being played
    ///     through - it plays alongside a conversation that's already on and doesn't become
    ///     the current one.
    /// </param>
    /// <param name="bindings">
    ///     Characters a script speaks as, by the name it renders - a hand-placed
    ///     <see cref="DialogueSource" /> mapping its own speaker names onto scene objects,
    ///     where the designer puts no name tag on them at all. Handed to the conversation
    ///     before it starts, so no line is shown without it.
    /// </param>
    /// <param name="near">
    ///     Where the conversation is anchored when its speakers only exist as names. Null when
    ///     the named speakers have to stay speaking from wherever they are.
    /// </param>
    public static Conversation Play(DialogueScript script, string node = null, bool bark = false,
        IDictionary<string, Object> bindings = null, Vector2? near = null)
    {
        if (script == null) return null;
        var manager = Instance;
        if (manager == null) return null;
        // Only one non-bark conversation at a time; a second asks for null back rather than
        // replacing the first.
        if (!bark && InConversation) return null;
        // Scripts with errors still play. The warning is the only sign of them.
        if (script.Program.HasErrors)
            Debug.LogWarning($"[Dialogue] {script.name} has errors - playing what could be read.", script);

        // Everything the conversation needs is set before Started and Runner.Start, since the
        // first line can be shown from inside Start.
        var conversation = new Conversation(script, manager, SharedMemory, bark) { Near = near };
        if (!bark) conversation.Listener = PlayerMovement.Find();
        if (bindings != null)
            foreach (var binding in bindings)
                conversation.Bindings[binding.Key] = binding.Value;
        // The first presenter that accepts the conversation wins. With none, Update times lines
        // and choices itself.
        foreach (var presenter in Presenters)
            if (presenter != null && presenter.Shows(conversation))
            {
                conversation.Presenter = presenter;
                break;
            }

        if (!bark) Current = conversation;
        // Added before the runner starts, so a script that ends inside Start is still removed by
        // OnEnded rather than left in the list.
        manager._playing.Add(conversation);
        Started?.Invoke(conversation);
        // An empty node name is treated like none, so the script's entry node is used.
        conversation.Runner.Start(string.IsNullOrEmpty(node) ? null : node);
        return conversation;
    }

    /// <summary>
    ///     <b>Normal play only stops itself when <c>-> END</c> is reached - this is how
    ///     anything else stops it.</b>
    /// </summary>
    public static void StopCurrent()
    {
        Current?.Stop();
    }

    /// <summary>
    ///     Registers a command by name. The global set is for commands with nothing to do
    ///     with a particular conversation - opening a shop, starting a song, a crossfade;
    ///     scene specific ones are better bound on the <c>DialogueSource</c> they belong to,
    ///     where the scene and its objects are already in hand. <paramref name="handler" />
    ///     gets the conversation and the command and answers <c>true</c> while carrying it
    ///     out, <c>false</c> to carry straight on.
    /// </summary>
    public static void RegisterCommand(string name, Func<Conversation, DialogueCommand, bool> handler)
    {
        // An empty name or a null handler is ignored. Registering a name again replaces the
        // earlier handler.
        if (!string.IsNullOrEmpty(name) && handler != null) Commands[name] = handler;
    }

    /// <summary>
    ///     Takes a command back off - a source unregistering its own on the way out, so a
    ///     later scene doesn't inherit it.
    /// </summary>
    public static void UnregisterCommand(string name)
    {
        // The name must not be null: Dictionary.Remove throws on a null key.
        Commands.Remove(name);
    }

    private void Awake()
    {
        // One per game, and the instance found first is the one that stays.
        if (_instance != null && _instance != this) { Destroy(this); return; }
        _instance = this;
    }

    private void OnDestroy()
    {
        if (_instance != this) return;
        // A scene that goes away mid-conversation must not leave a shop or a quest waiting
        // behind it with nobody left to read them.
        foreach (var conversation in _playing.ToArray()) conversation.Stop();
        _instance = null;
    }

    /// <summary>
    ///     Counts down every conversation's timer and ticks each runner, every frame.
    /// </summary>
    private void Update()
    {
        var delta = Time.deltaTime;

        // A snapshot, reused to avoid a per-frame allocation. Conversations started or ended by a
        // tick change _playing, not the list being walked.
        _ticking.Clear();
        _ticking.AddRange(_playing);
        foreach (var conversation in _ticking)
        {
            if (conversation.IsOver) continue;
            // A conversation's nobody's business once there's nobody to have one with -
            // a speaker who's died or a player who's gone or been replaced would otherwise
            // carry on speaking to someone no longer speaking back.
            if (endWhenSpeakerDies && conversation.Speaking != null && !conversation.Speaking.IsAlive ||
                conversation.Listener is not null && (conversation.Listener == null || !conversation.Listener.IsAlive ||
                                                      PlayerMovement.Local != null &&
                                                      PlayerMovement.Local != conversation.Listener))
            {
                conversation.Stop();
                continue;
            }

            conversation.Runner.Tick(delta);

            // A negative timer means none is running. Conversations with a presenter, or waiting
            // on a command, sit here.
            if (conversation.Timer < 0f) continue;
            conversation.Timer -= delta;
            if (conversation.Timer >= 0f) continue;
            // Disarmed before Advance, because Advance's callbacks can arm a fresh timer for the
            // next line, which must not then be overwritten. With Timer at 0.01 and a 0.016 frame,
            // it reaches -0.006 and advances.
            conversation.Timer = -1f;
            Advance(conversation);
        }
    }

    /// <summary>
    ///     A runner's floor counting down with nothing showing it.
    /// </summary>
    private void Advance(Conversation conversation)
    {
        // Any other state, such as waiting on a command, lets the timer lapse without moving the
        // conversation on.
        switch (conversation.Runner.State)
        {
            case DialogueRunner.Status.ShowingLine:
                conversation.Continue();
                break;
            case DialogueRunner.Status.Choosing:
            {
                var choices = conversation.Choices;
                // Random.Range's int upper bound is exclusive, so any choice from 0 to Count - 1
                // can come up.
                var pick = randomChoices ? choices[UnityEngine.Random.Range(0, choices.Count)] : choices[0];
                if (logLines) Debug.Log($"[Dialogue] {conversation.Script.name}: picks \"{pick.Text}\"", conversation.Script);
                // Choose takes the choice's own Index, which need not match its place in the list.
                conversation.Choose(pick.Index);
                break;
            }
        }
    }

    // --- the runner's callbacks -----------------------------------------------------------------
    private float ReadingTime(DialogueLine line)
    {
        // "Hello there." (12 characters) with defaults gives 1.2 + 0.54 = 1.74 s. A #wait of 500
        // makes it 2.24 s. A wait tag of zero or less adds nothing.
        var seconds = lineTime + line.Text.Length * perCharacter;
        foreach (var tag in line.Tags)
            if (string.Equals(tag.Name, "wait", StringComparison.OrdinalIgnoreCase) && tag.IntValue > 0)
                seconds += tag.IntValue / 1000f;
        return seconds;
    }

    private static Conversation Of(DialogueRunner runner)
    {
        // Null for a runner not started by a Conversation.
        return runner.Tag as Conversation;
    }

    public void OnLine(DialogueRunner runner, DialogueLine line)
    {
        var conversation = Of(runner);
        // Updated on every line, so Update's death check follows whoever is speaking now.
        conversation.Speaking = conversation.Find(line.Speaker);
        if (logLines)
        {
            var prefix = line.Speaker != null ? $"{conversation.DisplayName(line.Speaker)}: " : "";
            // The log's context is the speaker when found, so selecting the message in the console
            // selects them.
            Debug.Log($"[Dialogue] {prefix}{line.Text}",
                conversation.Speaking != null ? conversation.Speaking : conversation.Script);
        }

        // Raised before the presenter sees the line, so a handler that stops the conversation
        // keeps the line off screen.
        LineShown?.Invoke(conversation, line);
        if (conversation.Presenter != null && !conversation.IsOver)
            conversation.Presenter.ShowLine(conversation, line);
        else if (!conversation.IsOver && runner.State == DialogueRunner.Status.ShowingLine)
            conversation.Timer = ReadingTime(line);
    }

    public void OnChoices(DialogueRunner runner, IReadOnlyList<DialogueChoice> choices)
    {
        var conversation = Of(runner);
        if (logLines)
        {
            var labels = string.Join(" | ", ChoiceTexts(choices));
            Debug.Log($"[Dialogue] {conversation.Script.name}: choices {labels}", conversation.Script);
        }

        ChoicesShown?.Invoke(conversation, choices);
        // A bark's choices aren't offered to anybody.
        if (conversation.Presenter != null && !conversation.IsBark && !conversation.IsOver)
            conversation.Presenter.ShowChoices(conversation, choices);
        else if (!conversation.IsOver && runner.State == DialogueRunner.Status.Choosing)
            conversation.Timer = conversation.IsBark ? 0f : choiceTime;
    }

    private static IEnumerable<string> ChoiceTexts(IReadOnlyList<DialogueChoice> choices)
    {
        foreach (var choice in choices)
            yield return $"\"{choice.Text}\"";
    }

    public void OnNode(DialogueRunner runner, string node)
    {
        NodeReached?.Invoke(Of(runner), node);
    }

    public void OnEnded(DialogueRunner runner)
    {
        var conversation = Of(runner);
        // A runner with no conversation has nothing here to clean up.
        if (conversation == null) return;
        _playing.Remove(conversation);
        // Disarmed so Update never advances a conversation that's over.
        conversation.Timer = -1f;
        conversation.Presenter?.Hide(conversation);
        // Cleared before Finished fires, so a handler there can Play the next conversation without
        // being refused.
        if (Current == conversation) Current = null;
        if (logLines) Debug.Log($"[Dialogue] {conversation.Script.name}: over", conversation.Script);
        // The conversation's own Ended handlers, such as releasing speakers it took control of,
        // run before the global Finished.
        conversation.RaiseEnded();
        Finished?.Invoke(conversation);
    }

    // --- IDialogueHost ------------------------------------------------------------------------------

    public DialogueValue GetFlag(string flag)
    {
        return DialogueValue.Of(StoryFlags.Get(flag));
    }

    public void SetFlag(string flag, DialogueValue value)
    {
        // Flags hold ints: true is stored as 1, false as 0, and every other kind goes through
        // AsInt.
        StoryFlags.Set(flag, value.Type == DialogueValue.Kind.Bool ? value.AsBool ? 1 : 0 : value.AsInt);
    }

    public void Report(DialogueRunner runner, string message, bool error)
    {
        var script = runner != null && Of(runner) != null ? Of(runner).Script : null;
        if (error) Debug.LogError($"[Dialogue] {message}", script);
        else Debug.LogWarning($"[Dialogue] {message}", script);
    }

    public bool TryCall(DialogueRunner runner, string function, DialogueValue[] args, out DialogueValue result)
    {
        return Call(function, args, out result, Of(runner));
    }

    /// <summary>
    ///     The functions a conversation reads - a quest's stage, a story event's runs, a
    ///     speaker's state - so the <c>if</c> it tests one with and a placeholder it shows aren't
    ///     two lists of the same questions. A name that isn't one of these returns <c>false</c>
    ///     with a null result.
    /// </summary>
    /// <param name="conversation">
    ///     When there is one, finds the speaker through it - under a binding
    ///     <see cref="DialogueSpeaker.Find" /> can't see or a name with no character tag - else
    ///     by the character tag alone.
    /// </param>
    internal static bool Call(string function, DialogueValue[] args, out DialogueValue result,
        Conversation conversation)
    {
        // A missing argument reads as "", which FindQuest turns into no quest.
        string Text(int i)
        {
            return i < args.Length ? args[i].AsText : "";
        }

        // Function names here match case exactly, unlike registered commands.
        switch (function)
        {
            case "quest":
            {
                var quest = FindQuest(Text(0), conversation);
                // A quest that can't be found reads the same as one never started.
                result = DialogueValue.Of(quest != null ? QuestLog.StatusOf(quest).ToString() : "NotStarted");
                return true;
            }
            case "stage":
            {
                var quest = FindQuest(Text(0), conversation);
                // -1 for a quest that isn't active or can't be found.
                result = DialogueValue.Of(quest != null && QuestLog.IsActive(quest) ? QuestLog.StageOf(quest) : -1);
                return true;
            }
            case "at_stage":
            {
                var quest = FindQuest(Text(0), conversation);
                result = DialogueValue.Of(quest != null && QuestLog.IsActive(quest) && QuestLog.StageOf(quest) == quest.StageIndex(Text(1)));
                return true;
            }
            case "objective":
            {
                var quest = FindQuest(Text(0), conversation);
                result = DialogueValue.Of(quest != null && QuestLog.IsDone(quest, Text(1)));
                return true;
            }
            case "progress":
            {
                var quest = FindQuest(Text(0), conversation);
                result = DialogueValue.Of(quest != null ? QuestLog.ProgressOf(quest, Text(1)) : 0);
                return true;
            }
            case "alive":
            {
                var speaker = conversation != null ? conversation.Find(Text(0)) : DialogueSpeaker.Find(Text(0))?.Character;
                result = DialogueValue.Of(speaker != null && speaker.IsAlive);
                return true;
            }
            case "side":
            {
                // With no argument, "side" asks about the player.
                var name = args.Length > 0 ? Text(0) : "player";
                var speaker = conversation != null
                    ? conversation.Find(name)
                    : string.Equals(name, "player", StringComparison.OrdinalIgnoreCase)
                        ? StoryTargets.Player
                        : DialogueSpeaker.Find(name)?.Character;
                // An empty string stands for both no speaker and a speaker with no side.
                result = DialogueValue.Of(speaker != null ? speaker.sideId ?? "" : "");
                return true;
            }
            case "runs":
            {
                // Under a binding first, then by the name the event asset has.
                var e = conversation != null
                    ? conversation.FindEvent(Text(0))
                    : StoryEvent.Find(Text(0));
                result = DialogueValue.Of(e != null ? e.Runs : 0);
                return true;
            }
            case "hour":
                // Without a world clock, the hour reads as 12.
                result = DialogueValue.Of(WorldClock.Instance != null ? WorldClock.Instance.Hours : 12f);
                return true;
            case "wanted":
                result = DialogueValue.Of(StoryTargets.Player != null ? StoryTargets.Player.Wanted : 0f);
                return true;
            case "money":
                result = DialogueValue.Of(Money.Total());
                return true;
            default:
                // False tells the caller the name isn't one of these, so it can report or look
                // elsewhere.
                result = DialogueValue.Null;
                return false;
        }
    }

    /// <summary>
    ///     The quest a command or function names - the script's References first (keyed by the
    ///     asset's name, as a <c>DialogueSource</c> gets them), then the Resources lookup as it
    ///     always has, for a script that doesn't name them. <paramref name="conversation" /> is
    ///     null read outside one - a marker's condition, a placeholder already on screen - and
    ///     this falls through to the lookup, which is all it ever had.
    /// </summary>
    private static Quest FindQuest(string questName, Conversation conversation)
    {
        // An empty name never triggers a scan.
        if (string.IsNullOrEmpty(questName)) return null;
        var referenced = conversation != null ? conversation.Script.Reference<Quest>(questName) : null;
        if (referenced != null) return referenced;

        // A cached asset that has since been destroyed compares equal to null and falls through to
        // a rescan.
        if (QuestsByName.TryGetValue(questName, out referenced) && referenced != null) return referenced;
        // Starting from -10 means the first lookup always scans. After that, a name missing within
        // a second of the last scan returns null without scanning.
        if (Time.unscaledTime - _questsLookedAt < 1f) return null;

        // Scanning every loaded asset is costly, so it's done at most once a second and the
        // result kept, by asset name and by title.
        _questsLookedAt = Time.unscaledTime;
        // Cleared so quests from unloaded scenes drop out. Where a name or title repeats, the
        // asset written later wins.
        QuestsByName.Clear();
        foreach (var asset in Resources.FindObjectsOfTypeAll<Quest>())
        {
            QuestsByName[asset.name] = asset;
            if (!string.IsNullOrEmpty(asset.title)) QuestsByName[asset.title] = asset;
        }

        return QuestsByName.TryGetValue(questName, out referenced) ? referenced : null;
    }

    public bool OnCommand(DialogueRunner runner, DialogueCommand command)
    {
        var conversation = Of(runner);
        if (logLines)
            Debug.Log($"[Dialogue] {conversation.Script.name}: {command}", conversation.Script);
        CommandRun?.Invoke(conversation, command);

        // Registered commands, matched ignoring case, come before the built-in names, which must
        // match case exactly. Registering "quest" overrides the built-in one.
        if (Commands.TryGetValue(command.Name, out var handler)) return handler(conversation, command);

        switch (command.Name)
        {
            case "event":
                // True keeps the runner waiting in the command until WaitFor resumes it.
                return RunEvent(conversation, command);
            case "signal":
                // A signal with no argument is raised as "".
                Signalled?.Invoke(command.Arg(0, ""), conversation);
                return false;
            case "quest":
                RunQuest(conversation, command);
                return false;
            case "log":
                Debug.Log($"[Dialogue] {conversation.Script.name}: {command.Raw}", conversation.Script);
                return false;
            case "control":
            case "release":
                Control(conversation, command, command.Name == "control");
                return false;
        }

        // With nobody listening for commands, one that nothing carries out is reported and
        // carried straight on from rather than waited on.
        if (CommandRun == null)
            Report(runner, $"line {command.SourceLine}: nothing carries out <<{command.Name}>>", false);
        return false;
    }

    /// <summary>
    /// Runs a story event; only a "wait" flag, with the event still running, holds the
    /// conversation.
    /// </summary>
    private bool RunEvent(Conversation conversation, DialogueCommand command)
    {
        var story = conversation.FindEvent(command.Arg(0));
        if (story == null)
        {
            Report(conversation.Runner, $"line {command.SourceLine}: no story event called '{command.Arg(0)}'", true);
            return false;
        }

        // "force" and "wait" are recognised anywhere among the arguments, in any case.
        var force = Array.Exists(command.Args, a => string.Equals(a, "force", StringComparison.OrdinalIgnoreCase));
        var wait = Array.Exists(command.Args, a => string.Equals(a, "wait", StringComparison.OrdinalIgnoreCase));
        // Force runs the event whether or not TryRun's conditions hold.
        if (force) story.Run();
        // The player may have wandered off or the set piece's own running already - either
        // way the conversation just carries on.
        else if (!story.TryRun()) return false;

        // Without <<wait>> the set piece runs alongside the conversation.
        if (!wait || !story.IsRunning) return false;

        // With <<wait>> the conversation steps out of the way until the set piece is over.
        _asideFor = conversation;
        conversation.Presenter?.Hide(conversation);
        // Started on the manager, whose OnDestroy stops every conversation, so none is left
        // waiting on a dead coroutine.
        StartCoroutine(WaitFor(story, conversation));
        return true;
    }

    /// <summary>
    /// Holds the conversation while the story event runs, then hands the floor back.
    /// </summary>
    private static IEnumerator WaitFor(StoryEvent story, Conversation conversation)
    {
        while (story != null && story.IsRunning && !conversation.IsOver) yield return null;
        // Cleared only if no later event has taken the aside over.
        if (_asideFor == conversation) _asideFor = null;
        // A conversation stopped meanwhile is not resumed.
        if (!conversation.IsOver) conversation.Runner.Resume();
    }

    private void RunQuest(Conversation conversation, DialogueCommand command)
    {
        // Lowercased, so verbs match in any case.
        var verb = command.Arg(0, "").ToLowerInvariant();
        var quest = FindQuest(command.Arg(1), conversation);
        if (quest == null)
        {
            Report(conversation.Runner, $"line {command.SourceLine}: no quest called '{command.Arg(1)}' - add it to the script's references",
                true);
            return;
        }

        switch (verb)
        {
            case "start":
                // An unknown stage name is clamped so Start never gets a negative stage.
                QuestLog.Start(quest, command.Args.Length > 2 ? Mathf.Max(0, quest.StageIndex(command.Arg(2))) : 0);
                break;
            case "stage":
                QuestLog.SetStage(quest, quest.StageIndex(command.Arg(2)));
                break;
            case "next":
                QuestLog.NextStage(quest);
                break;
            case "progress":
                // A missing or unreadable count adds 1: "quest progress Mill wood 3" adds 3,
                // "quest progress Mill wood x" adds 1.
                QuestLog.AddProgress(quest, command.Arg(2), int.TryParse(command.Arg(3, "1"), out var by) ? by : 1);
                break;
            case "complete":
                QuestLog.Complete(quest);
                break;
            case "fail":
                QuestLog.Fail(quest);
                break;
            case "reset":
                QuestLog.Reset(quest);
                break;
            default:
                Report(conversation.Runner, $"line {command.SourceLine}: <<quest {verb}>> - expected start, stage, next, progress, complete, fail or reset",
                    true);
                break;
        }
    }

    /// <summary>
    ///     What <c>&lt;&lt;control&gt;&gt;</c> and <c>&lt;&lt;release&gt;&gt;</c> were written to
    ///     do: hand the named speakers over to the script from the next line, or back off it.
    /// </summary>
    private static void Control(Conversation conversation, DialogueCommand command, bool take)
    {
        foreach (var name in command.Args)
        {
            // Every argument is a speaker name. Names that find nobody are skipped.
            var speaker = conversation.Find(name);
            if (speaker == null) continue;
            if (take)
            {
                // A speaker already scripted is left alone, so no second Ended handler is attached
                // and nothing taken elsewhere is released by this conversation.
                if (speaker.IsScripted) continue;
                speaker.TakeScriptControl();
                // And backs off when the conversation does, whatever ends it.
                conversation.Ended += _ =>
                {
                    // Checked again, since a "release" may already have handed the speaker back.
                    if (speaker != null && speaker.IsScripted) speaker.ReleaseScriptControl();
                };
            }
            else
            {
                speaker.ReleaseScriptControl();
            }
        }
    }

    /// <summary>
    ///     The scope read outside any one conversation - <c>@</c> names are story flags, the rest
    ///     the shared memory.
    /// </summary>
    public static readonly IDialogueScope Scope = new GlobalScope();

    private sealed class GlobalScope : IDialogueScope
    {
        public DialogueValue Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return DialogueValue.Null;
            // An "@" prefix names a story flag, stripped before lookup. Any other name reads the
            // shared memory.
            if (name[0] != '@') return SharedMemory.Get(name);
            return DialogueValue.Of(StoryFlags.Get(name.Substring(1)));
        }

        public void Set(string name, DialogueValue value)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (name[0] == '@')
            {
                StoryFlags.Set(name.Substring(1), value.Type == DialogueValue.Kind.Bool ? value.AsBool ? 1 : 0 : value.AsInt);
                return;
            }

            SharedMemory.Set(name, value);
        }

        public bool TryCall(string function, DialogueValue[] args, out DialogueValue result)
        {
            // Visit counts are only answered here. A node never visited, or no argument, reads 0.
            if (function == "visited" || function == "visits")
            {
                SharedMemory.Visits.TryGetValue(args.Length > 0 ? args[0].AsText : "", out var visits);
                result = DialogueValue.Of(visits);
                return true;
            }

            // With no conversation, speakers and events are found by name alone and quests through
            // the Resources lookup.
            return Call(function, args, out result, null);
        }
    }
}
