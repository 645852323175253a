using System;
using System.Collections.Generic;
using Core;
using Interaction;
using MyBox;
using Newtonsoft.Json.Linq;
using Player;
using Saving;
using UI.Pixel;
using UnityEngine;
using UnityInput = UnityEngine.Input;

namespace Story
{
    /// <summary>One hint in the tutorial's order: how it is triggered and which hint it waits for.</summary>
    [Serializable]
    public class TutorialEntry
    {
        public TutorialHint hint;
        public TutorialTrigger trigger;
        public TutorialHint after;

        public TutorialEntry() { }

        public TutorialEntry(TutorialHint hint, TutorialTrigger trigger, TutorialHint after = TutorialHint.None)
        {
            this.hint = hint;
            this.trigger = trigger;
            this.after = after;
        }
    }

    /// <summary>
    /// The game's control hints, shown one at a time in the order of <see cref="order"/>.
    /// Each is shown once and is done when its entry in <see cref="_steps"/> says so;
    /// the hints done and asked for are saved.
    /// </summary>
    public class StoryTutorial : MonoBehaviour, ISaved
    {
        /// <summary>The running tutorial, if it has been brought up - for the scripted hints.</summary>
        private static StoryTutorial _instance;

        /// <summary>
        /// Clears the static on entering play mode, so a stale instance is not kept when domain
        /// reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _instance = null;

        /// <summary>
        /// The first hint in the order that is not done, has been asked for if a story
        /// event triggers it, whose After hint is done, and that can show now. The order
        /// is the inspector's; a hint listed twice counts only at its first entry.
        /// </summary>
        public static TutorialHint Pick(IReadOnlyList<TutorialEntry> order,
            Func<TutorialHint, bool> done, Func<TutorialHint, bool> asked, Func<TutorialHint, bool> now)
        {
            var listed = new HashSet<TutorialHint>();
            foreach (var entry in order)
            {
                if (entry == null || entry.hint == TutorialHint.None) continue;
                // Only a hint's first entry counts. A later duplicate is skipped even when the
                // first is held up.
                if (!listed.Add(entry.hint)) continue; // a doubled entry never holds anything up
                if (done(entry.hint)) continue;
                // Story-triggered hints wait for Ask; automatic ones do not.
                if (entry.trigger == TutorialTrigger.StoryEvent && !asked(entry.hint)) continue;
                // An After that names the entry's own hint is ignored.
                if (entry.after != TutorialHint.None && entry.after != entry.hint && !done(entry.after)) continue;
                // The first eligible entry that can show now wins, even over an earlier entry that
                // is only waiting for its moment.
                if (now(entry.hint)) return entry.hint;
            }
            return TutorialHint.None;
        }

        /// <summary>
        /// Add every hint of <see cref="DefaultOrder"/> that is missing from an order, placed
        /// before the first later default hint already in it, else at the end. A saved list
        /// that predates a hint gets it; one that has the hint keeps it where it is.
        /// </summary>
        public static void AddMissing(List<TutorialEntry> order)
        {
            if (order == null) return;
            // A fresh list on each call, so inserted entries are not shared with any other order.
            var defaults = DefaultOrder();
            for (int i = 0; i < defaults.Count; i++)
            {
                var hint = defaults[i].hint;
                if (order.Exists(e => e != null && e.hint == hint)) continue;
                int where = order.Count;
                // Stops at the first later default found. For order [Walk, Run]: Journal goes in
                // before Walk at 0, then Look goes in before Run, giving [Journal, Walk, Look,
                // Run, ...]. Hints with no later default present go at the end.
                for (int j = i + 1; j < defaults.Count && where == order.Count; j++)
                {
                    var later = defaults[j].hint;
                    int at = order.FindIndex(e => e != null && e.hint == later);
                    if (at >= 0) where = at;
                }
                order.Insert(where, defaults[i]);
            }
        }

        /// <summary>
        /// The tutorial's order as the game ships it - one source for the scene's
        /// starting list and for <see cref="AddMissing"/>.
        /// </summary>
        public static List<TutorialEntry> DefaultOrder() => new List<TutorialEntry>
        {
            new TutorialEntry(TutorialHint.Journal, TutorialTrigger.Automatic),
            new TutorialEntry(TutorialHint.Walk, TutorialTrigger.Automatic),
            new TutorialEntry(TutorialHint.Look, TutorialTrigger.Automatic, TutorialHint.Walk),
            new TutorialEntry(TutorialHint.Run, TutorialTrigger.Automatic, TutorialHint.Look),
            new TutorialEntry(TutorialHint.Talk, TutorialTrigger.Automatic),
            new TutorialEntry(TutorialHint.Answer, TutorialTrigger.Automatic),
            new TutorialEntry(TutorialHint.Use, TutorialTrigger.Automatic, TutorialHint.Run),
            new TutorialEntry(TutorialHint.Cycle, TutorialTrigger.Automatic, TutorialHint.Use),
            new TutorialEntry(TutorialHint.Bag, TutorialTrigger.StoryEvent, TutorialHint.Run),
            new TutorialEntry(TutorialHint.UseItem, TutorialTrigger.Automatic, TutorialHint.Bag),
            new TutorialEntry(TutorialHint.Map, TutorialTrigger.Automatic, TutorialHint.Run),
            new TutorialEntry(TutorialHint.Crouch, TutorialTrigger.StoryEvent, TutorialHint.Run),
            new TutorialEntry(TutorialHint.Hide, TutorialTrigger.StoryEvent, TutorialHint.Crouch),
            new TutorialEntry(TutorialHint.Listen, TutorialTrigger.StoryEvent, TutorialHint.Hide),
            new TutorialEntry(TutorialHint.Lure, TutorialTrigger.StoryEvent, TutorialHint.Run),
            new TutorialEntry(TutorialHint.Throw, TutorialTrigger.Automatic, TutorialHint.Run),
            new TutorialEntry(TutorialHint.Sleep, TutorialTrigger.Automatic, TutorialHint.Run),
            new TutorialEntry(TutorialHint.Fog, TutorialTrigger.StoryEvent, TutorialHint.Run),
        };

        /// <summary>
        /// A hint's text and keys, when it may show and when it is done.
        /// </summary>
        private sealed class Step
        {
            /// <summary>What the hint says, up to where the key sits.</summary>
            public string Before;
            /// <summary>What the hint says after the key - "" when the key alone is the sentence's end.</summary>
            public string After;
            public Func<string[]> Keys;
            /// <summary>Whether the key would do anything right now - nothing shows otherwise.</summary>
            public Func<bool> Now;
            /// <summary>Fed the frame's time while the hint shows; true once it is done.</summary>
            public Func<float, bool> Done;
            /// <summary>Shown only while someone talks; the other steps only while nobody does.</summary>
            public bool InTalk;
        }

        /// <summary>
        /// Builds every hint's step. <see cref="Walked"/>, <see cref="Looked"/> and
        /// <see cref="Ran"/> carry their progress across frames.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            // The first hint waits startDelay seconds.
            _wait = startDelay;
            // Gives a scene's serialized order any hints added since it was saved, before Pick
            // ever reads it.
            AddMissing(order);
            // Use leaves beds out, so beds belong to Sleep. Talk is done by any of the keys that
            // move dialogue on, and Answer once choosing ends. Reading steps count seconds in
            // _progress.
            _steps = new Dictionary<TutorialHint, Step>
            {
                [TutorialHint.Walk] = Press("to walk",
                    () => MenuInput.Pad
                        ? new[] { Pad.Cap(PadButton.LeftStick, ButtonCap.Mark.Move) }
                        : new[] { Controls.Cap(Control.MoveUp), Controls.Cap(Control.MoveLeft),
                            Controls.Cap(Control.MoveDown), Controls.Cap(Control.MoveRight) },
                    () => true,
                    dt => Walked() >= walkFor),
                [TutorialHint.Look] = new Step
                {
                    Before = "Look about", After = "",
                    Keys = () => new[] { MenuInput.Pad
                        ? Pad.Cap(PadButton.RightStick, ButtonCap.Mark.Move)
                        : ButtonCap.Mouse(ButtonCap.MouseButton.Left, ButtonCap.Mark.Move) },
                    Now = () => true,
                    Done = Looked,
                },
                [TutorialHint.Run] = new Step
                {
                    Before = "Hold down", After = "to run", Keys = Cap(Control.Sprint),
                    Now = () => true,
                    Done = Ran,
                },
                [TutorialHint.Talk] = new Step
                {
                    Before = "Press", After = "to go on", InTalk = true, Keys = Cap(Control.Interact),
                    Now = () => !DialogueView.Choosing,
                    Done = dt => Controls.Down(Control.Interact) || UnityInput.GetKeyDown(KeyCode.Space)
                        || UnityInput.GetKeyDown(KeyCode.Return) || UnityInput.GetMouseButtonDown(0)
                        || Pad.Down(PadButton.South),
                },
                [TutorialHint.Answer] = new Step
                {
                    Before = "Press", After = "to answer", InTalk = true,
                    Keys = () => MenuInput.Pad
                        ? new[] { Pad.Cap(PadButton.Down, ButtonCap.Mark.AxisY), Pad.Cap(PadButton.South) }
                        : new[] { Controls.KeyCap(KeyCode.Alpha1), Controls.KeyCap(KeyCode.Alpha2), Controls.KeyCap(KeyCode.Alpha3) },
                    Now = () => DialogueView.Choosing,
                    Done = dt => !DialogueView.Choosing,
                },
                [TutorialHint.Use] = Press("to pick up or use things",
                    Cap(Control.Interact),
                    () => InteractionManager.Active?.Current != null && InteractionManager.Active.Current is not Bed,
                    dt => Controls.Down(Control.Interact)),
                [TutorialHint.Cycle] = Press("to go through what is in reach",
                    Cap(Control.CycleInteraction),
                    () => InteractionManager.Active?.InReach > 1,
                    dt => Controls.Down(Control.CycleInteraction)),
                [TutorialHint.Sleep] = Press("to sleep - resting keeps your game",
                    Cap(Control.Interact),
                    () => InteractionManager.Active?.Current is Bed,
                    dt => Controls.Down(Control.Interact)),
                [TutorialHint.Throw] = Press("to throw what is in your hand",
                    Cap(Control.Special),
                    HoldsThrowable,
                    dt => Controls.Down(Control.Special)),
                [TutorialHint.Journal] = Press("to open your journal",
                    Cap(Control.Journal),
                    () => Hud.Tracked != null,
                    dt => Journal.IsOpen),
                [TutorialHint.Map] = Press("to see where to go on the map",
                    Cap(Control.Map),
                    () => Hud.Tracked != null,
                    dt => MapScreen.IsOpen),
                [TutorialHint.Bag] = Press("to choose from your bag",
                    () => new[] { Controls.Cap(Control.PreviousItem), Controls.Cap(Control.NextItem) },
                    () => true,
                    dt => Controls.Down(Control.PreviousItem) || Controls.Down(Control.NextItem)),
                [TutorialHint.UseItem] = Press("to eat or use it",
                    Cap(Control.UseItem),
                    () => true,
                    dt => Controls.Down(Control.UseItem)),
                [TutorialHint.Crouch] = Press("to crouch and go quietly",
                    Cap(Control.Crouch),
                    () => true,
                    dt => Controls.Down(Control.Crouch)),
                [TutorialHint.Hide] = Reading("Tall grass and shade hide you, gravel and planks are heard"),
                [TutorialHint.Listen] = Reading("Get close unseen to hear what they say"),
                [TutorialHint.Lure] = Press("to throw a stone past him and draw him off",
                    Cap(Control.Special),
                    () => true,
                    dt => Controls.Down(Control.Special)),
                [TutorialHint.Fog] = Reading("Keep the others in sight"),
            };
        }

        /// <summary>
        /// Returns a function rather than the caps, so the key is looked up each time it is asked
        /// for, not once in Awake.
        /// </summary>
        private Func<string[]> Cap(Control control) => () => new[] { Controls.Cap(control) };

        private void OnDestroy()
        {
            // Clears the static only if it still points here, so a newer tutorial is not unset.
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Takes down whatever hint shows.
        /// </summary>
        private void OnDisable() => Drop();

        /// <summary>
        /// A step that reads "Press", the keys, then the given text.
        /// </summary>
        private static Step Press(string after, Func<string[]> keys, Func<bool> now, Func<float, bool> done)
            => new Step { Before = "Press", After = after, Keys = keys, Now = now, Done = done };

        /// <summary>A hint with nothing to do after it: said for a while, then gone.</summary>
        private Step Reading(string text)
            => new Step { Before = text, After = "", Keys = () => Array.Empty<string>(), Now = () => true, Done = dt => (_progress += dt) >= readFor };

        /// <summary>How a scripted moment asks the running tutorial for a hint not yet done.</summary>
        public static void Ask(TutorialHint hint)
        {
            // Ignored when no tutorial runs or the hint is already done. The component is switched
            // on again in case it was off.
            if (_instance == null || hint == TutorialHint.None || _instance._done.Contains(hint)) return;
            _instance._asked.Add(hint);
            _instance.enabled = true;
        }

        /// <summary>Puts a hint up and starts its progress afresh.</summary>
        private void Show(TutorialHint hint)
        {
            var step = _steps[hint];
            _current = hint;
            // Progress and the last player and mouse positions restart here, so only movement
            // after the hint appears counts.
            _progress = 0f;
            _lastAt = Player.PlayerMovement.Local.transform.position;
            _lastMouse = UnityInput.mousePosition;
            _hint = Popups.Hint(step.Before, step.Keys, step.After);
        }

        /// <summary>
        /// Whether a step must stay away now: always while controls are blocked or there
        /// is no local player; a talk step while nobody talks, the others while someone
        /// does or controls are hushed.
        /// </summary>
        private static bool Away(Step step, bool talking)
        {
            // Blocked controls or a missing local player keep every step away, talk steps
            // included.
            if (Controls.Blocked || Player.PlayerMovement.Local == null) return true;
            return step.InTalk ? !talking : talking || Controls.Hushed;
        }

        private void Drop()
        {
            // Closes the popup, forgets it, and leaves no hint counted as showing.
            _hint?.Done();
            _hint = null;
            _current = TutorialHint.None;
        }

        /// <summary>Whether the local player holds a weapon that can be thrown, and throwing is allowed.</summary>
        private static bool HoldsThrowable()
        {
            var inventory = Player.PlayerMovement.Local != null ? Player.PlayerMovement.Local.GetComponent<CharacterInventory>() : null;
            var weapon = inventory != null && inventory.CurrentWeaponHeld != null ? inventory.CurrentWeaponHeld.Weapon : null;
            // All four must hold: a weapon in hand, it is throwable, it does not handle the
            // secondary button itself, and throws are allowed now.
            return weapon != null && weapon.throwable && !weapon.HandlesSecondary && CharacterInventory.ThrowsAllowed;
        }

        private float Walked()
        {
            // Only x and y count. With walkFor at 3 and 0.1 m a frame, the hint is done after 30
            // frames.
            var at = (Vector2)Player.PlayerMovement.Local.transform.position;
            _progress += Vector2.Distance(at, _lastAt);
            _lastAt = at;
            return _progress;
        }

        private bool Looked(float dt)
        {
            var mouse = (Vector2)UnityInput.mousePosition;
            // Mouse travel is counted in screen heights, and Max stops a zero height from
            // dividing. On a 1080-pixel screen, 1620 pixels of travel reach 1.5.
            _progress += Vector2.Distance(mouse, _lastMouse) / Mathf.Max(1, Screen.height);
            _lastMouse = mouse;
            // A stick pushed past 0.5 (0.25 squared) adds 1.5 a second, so about one second of
            // stick looking finishes the hint.
            if (Pad.Look.sqrMagnitude > 0.25f) _progress += dt * 1.5f;
            return _progress >= 1.5f;
        }

        private bool Ran(float dt)
        {
            var at = (Vector2)Player.PlayerMovement.Local.transform.position;
            // Sprint time counts only while the player actually moves, not while the key is held
            // standing still.
            bool moving = Vector2.Distance(at, _lastAt) > 0.0001f;
            _lastAt = at;
            if (Controls.Held(Control.Sprint) && moving) _progress += dt;
            return _progress >= runFor;
        }

        SavePhase ISaved.Phase => SavePhase.Early;

        /// <summary>
        /// With nothing to save the result is null. Hints are stored by name, so reordering the
        /// enum does not shift saved hints.
        /// </summary>
        JToken ISaved.Save() => _done.Count == 0 && _asked.Count == 0 ? null
            : new JObject { ["done"] = Names(_done), ["asked"] = Names(_asked) };

        void ISaved.Load(JToken data)
        {
            // The showing hint is taken down and the old sets cleared before the saved ones are
            // read.
            Drop();
            _done.Clear();
            _asked.Clear();
            Read(data["done"], _done);
            Read(data["asked"], _asked);
            // Switched on after every load, whatever its state before.
            enabled = true;
        }

        private static JArray Names(HashSet<TutorialHint> hints)
        {
            var names = new JArray();
            foreach (var hint in hints) names.Add(hint.ToString());
            return names;
        }

        private static void Read(JToken names, HashSet<TutorialHint> into)
        {
            if (names == null) return;
            foreach (var name in names)
                if (Enum.TryParse<TutorialHint>((string)name, out var hint)) into.Add(hint);
        }

        [Tooltip("The hints in order: highest first when more than one could come up. "
            + "Automatic ones come when their moment does, story ones once a Tutorial Hint action asks; "
            + "each waits for its After hint to be done.")]
        public List<TutorialEntry> order = DefaultOrder();
        [Tooltip("Seconds into the scene before the first hint.")]
        public float startDelay = 3f;
        [Tooltip("Seconds between one hint done and the next.")]
        public float gap = 1.5f;
        [Tooltip("Metres walked that count as walking.")]
        public float walkFor = 3f;
        [Tooltip("Seconds run that count as running.")]
        public float runFor = 1f;
        [Tooltip("Seconds a hint with no key to press stays up.")]
        public float readFor = 7f;

        private readonly HashSet<TutorialHint> _done = new HashSet<TutorialHint>();
        /// <summary>Hints a story event has asked for.</summary>
        private readonly HashSet<TutorialHint> _asked = new HashSet<TutorialHint>();
        /// <summary>
        /// Per hint: its pieces, how it is achieved, and how much of that is under way -
        /// <see cref="_current"/> is what is showing, <see cref="_progress"/> how far it is,
        /// <see cref="_hint"/> the popup carrying it.
        /// </summary>
        private Dictionary<TutorialHint, Step> _steps;
        private TutorialHint _current;
        private Popups.HeldHint _hint;
        private float _wait;
        private float _progress;
        private Vector2 _lastAt, _lastMouse;
    }

    /// <summary>
    /// Asks the scene's tutorial for a hint. It comes up once, in its turn in the
    /// tutorial's order; a hint already done is left alone.
    /// </summary>
    [Serializable]
    [StoryMenu("UI/Tutorial Hint")]
    public class TutorialHintAction : InstantAction
    {
        [Tooltip("The hint to bring up, in its turn in the tutorial's order - "
            + "for one set to Story Event there. Shown once.")]
        public Story.TutorialHint hint = Story.TutorialHint.Crouch;

        protected override void Do(StoryContext ctx) => StoryTutorial.Ask(hint);
        public override string Describe() => $"Tutorial hint: {hint}";
    }
}
