/*
 * Presents conversations as pixel UI and keeps the camera on whoever is talking. The dialogue
 * manager calls ShowLine, ShowChoices and Hide, which only set state: the talk bubble, the barks,
 * the choice sheet, the bottom window and the pending pick. Update does the rest each frame in a
 * fixed order. It reads input, ages and places every bubble, lays out the barks around what is
 * already placed, runs the sheet and the window, then frames the camera and ticks the pen. A pick
 * is held in _chose for a short time so the fold can play, and only then is it passed to the
 * conversation. Every layer is a Part, and Show uploads its texture again only when the paint
 * changed.
 */
using System;
using System.Collections.Generic;
using Core;
using Player;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Pixel
{
    /// <summary>
    /// The native dialogue skin: pixel speech bubbles over their speakers or a window at the
    /// bottom of the screen, and a pixel choice sheet. Registered first among the presenters.
    /// </summary>
    public class DialogueView : MonoBehaviour, Dialogue.IDialoguePresenter
    {
        /// <summary>
        /// The only live view. Awake sets it, and OnDestroy and ResetStatics clear it; the static
        /// Say, Hush and Choosing do nothing or return false while it is null.
        /// </summary>
        private static DialogueView _instance;

        /// <summary>Which skin dialogue wears. Saved under this key.</summary>
        public const string StylePref = "Setting.DialogueStyle";

        /// <summary>Bubbles rise from the speaker's head; Window draws a box at the bottom of the
        /// screen, with the speaker's portrait when there is one.</summary>
        public enum Style
        {
            Bubbles,
            Window,
        }

        /// <summary>
        /// The canvas that every Part's image hangs under; Remade destroys it and builds it again.
        /// </summary>
        private PixelCanvas _canvas;
        /// <summary>
        /// The current bubble in Bubbles style; ShowLine and Hide move a replaced one to _fading
        /// instead of dropping it.
        /// </summary>
        private Said _talk;
        private ChoiceSheet _sheet;
        private Part _sheetPart;
        /// <summary>
        /// The conversation whose choices are on offer, on the sheet or in the window; comparing it
        /// with _windowFor tells a window offer from a sheet offer.
        /// </summary>
        private Dialogue.Conversation _sheetFor;
        /// <summary>
        /// The list given to ShowChoices: positions in it match the shown rows, while each choice's
        /// own Index is what Choose receives.
        /// </summary>
        private IReadOnlyList<Dialogue.DialogueChoice> _choices;
        /// <summary>
        /// Seconds since choices were offered; input waits for 0.35 s so the press that ended the
        /// line does not also pick a row.
        /// </summary>
        private float _sheetAge;
        /// <summary>
        /// Seconds since the pick, counted only while _chose is 0 or more; -1 means no pick is
        /// pending.
        /// </summary>
        private float _choseAt = -1f;
        private int _chose = -1;
        private DialogueWindow _window;
        private Part _windowPart;
        /// <summary>
        /// The small marker that bobs over the speaker in Window style.
        /// </summary>
        private Part _markPart;
        private Dialogue.Conversation _windowFor;
        private Player.Character _speaking;
        /// <summary>
        /// Window-style versions of Said.Age and Said.Advanced, reset by InWindow for each line and
        /// by NextPage for each page.
        /// </summary>
        private float _lineAge;
        private bool _lineAdvanced;
        /// <summary>
        /// Seconds after a line or page starts during which confirm presses are ignored.
        /// </summary>
        private const float Deaf = 0.15f;

        private const float TooDazed = 0.5f;

        /// <summary>
        /// Countdown to the next pen tick.
        /// </summary>
        private float _nextStroke;

        /// <summary>A pen tick now and then, only while something is still being written.</summary>
        private void Pen(bool writing, float dt)
        {
            // The countdown runs even when nothing is being written, so text that starts after a
            // long pause ticks at once, and after that every 0.32 to 0.42 s.
            _nextStroke -= dt;
            if (!writing || _nextStroke > 0f) return;
            Audio.GameSounds.UI("UI/Paper/Write", 0.3f, 1f);
            _nextStroke = UnityEngine.Random.Range(0.32f, 0.42f);
        }

        /// <summary>The conversation's gaze: while a dialogue stands, the camera leans toward who is
        /// talking through its secondary target, and mouse leaning is turned off. A talker that died,
        /// or no conversation, gives the camera back to mouse leaning.</summary>
        private Transform _framed;
        /// <summary>
        /// The last speaker who is not the player, set by ShowLine; Frame and Side use it.
        /// </summary>
        private Player.Character _talker;
        public const float Lean = 0.58f;

        /// <summary>
        /// Built once by Mark and shared by every instance.
        /// </summary>
        private static PixelPaint _mark;

        private void Frame(UnityEngine.Camera cam)
        {
            var move = cam != null ? cam.GetComponent<Camera.CameraMovement>() : null;
            if (move == null) return;
            var talking = Dialogue.DialogueManager.Current;
            if (talking != null && !talking.IsOver && _talker != null && _talker.IsAlive)
            {
                _framed = _talker.transform;
                // The target is set again only when it or its influence differs, so it is not
                // applied anew on every frame.
                if (move.secondaryTarget != _framed || !Mathf.Approximately(move.secondaryTargetInfluence, Lean))
                    move.SetSecondaryTarget(_framed, Lean);
                move.MouseLeanScale = 0f;
                return;
            }
            // _framed is non-null only while this view holds the camera, so mouse leaning comes
            // back once, and only from a target this view set.
            if (_framed != null)
            {
                if (move.secondaryTarget == _framed) move.ClearSecondaryTarget();
                move.MouseLeanScale = 1f;
                _framed = null;
            }
            // The talker is forgotten only when no conversation runs; a talker who dies
            // mid-conversation is kept but no longer framed.
            if (talking == null || talking.IsOver) _talker = null;
        }

        private void Window(float dt, Vector2Int screen, UnityEngine.Camera cam, bool away)
        {
            // Advances the window, hands over a pending answer after 0.4 s, and hides the window
            // and marker while it is gone or a menu is open.
            _lineAge += dt;
            if (_window == null)
            {
                _windowPart.Image.enabled = _markPart.Image.enabled = false;
                return;
            }
            _window.Step(dt);
            // Picks belong here only when the offer is for the window's conversation; Sheet
            // handles picks made on the sheet.
            if (_chose >= 0 && _sheetFor == _windowFor)
            {
                _sheetAge += dt;
                _choseAt += dt;
                // The bound check covers a choice list that has shrunk since the pick.
                if (_choseAt > 0.4f && _windowFor != null && !_windowFor.IsOver && _chose < _choices.Count)
                {
                    var takeIndex = _choices[_chose].Index;
                    // Cleared before Choose, so the pick is sent only once.
                    _chose = -1;
                    _windowFor.Choose(takeIndex);
                }
            }
            else if (_sheetFor == _windowFor) _sheetAge += dt;
            // A closed window is dropped once it has faded; the next InWindow makes a new one.
            if (_window.Gone)
            {
                _window = null;
                _windowPart.Image.enabled = _markPart.Image.enabled = false;
                return;
            }
            if (away)
            {
                _windowPart.Image.enabled = _markPart.Image.enabled = false;
                return;
            }
            _window.Fit(screen.x, screen.y);
            var paint = _window.Paint(out var changed);
            // Centred, 6 px above the bottom edge: with a 320x180 screen and a 300x50 paint the
            // corner is (10, 124).
            _windowCorner = new Vector2Int((screen.x - paint.W) / 2, screen.y - paint.H - 6);
            Show(_windowPart, _window.Shown, paint, _windowCorner.x, _windowCorner.y, changed);
            // The marker bobs over whoever speaks.
            if (_speaking != null && cam != null && _windowFor != null)
            {
                var head = cam.WorldToScreenPoint(new Vector3(_speaking.transform.position.x, HeadTop(_speaking), 0f));
                // World to canvas pixels: divide by the UI scale and flip y, since screen y grows
                // upward. With Scale 4, Screen.height 720 and head.y 500, smy is 55.
                var smx = Mathf.RoundToInt(head.x / PixelUI.Scale);
                var smy = Mathf.RoundToInt((Screen.height - head.y) / PixelUI.Scale);
                // Sin times 1.2 rounds to -1, 0 or 1, so the marker moves one pixel up and down.
                var bob = Mathf.RoundToInt(Mathf.Sin(Time.unscaledTime * 4f) * 1.2f);
                // The marker is 9 px wide, so -4 centres it on the head, and -8 sets it above.
                Show(_markPart, _window.Shown, Mark(), smx - 4, smy - 8 + bob, false);
            }
            else _markPart.Image.enabled = false;
        }

        private static PixelPaint Mark()
        {
            // A downward triangle, 9x7: row r fills x = r to 8 - r, giving widths 9, 7, 5, 3 and 1
            // over rows 0 to 4. Edges and the top row are black, row 1 uses the light fill, the
            // rest the darker one, and one shade pixel sits under the tip at (4, 5).
            if (_mark != null) return _mark;
            _mark = new PixelPaint(9, 7);
            for (var row = 0; row < 5; row++)
                for (var x = row; x < 9 - row; x++)
                {
                    var edge = x == row || x == 8 - row || row == 0;
                    _mark.Set(x, row, edge ? PixelUI.Black : row == 1 ? PopupArt.RubricLight : PopupArt.Rubric);
                }
            _mark.Set(4, 5, HudArt.Shade);
            return _mark;
        }
        /// <summary>
        /// One drawn layer: its image, its texture, a reusable buffer for PixelPaint.Upload, and
        /// Stale, which marks a change that arrived while the layer was hidden.
        /// </summary>
        private class Part
        {
            public RawImage Image;
            public Texture2D Texture;
            public Color32[] Flipped;
            public bool Stale;
        }

        /// <summary>
        /// Top-left corners of the window and the sheet, kept from placement for mouse hit tests in
        /// Read.
        /// </summary>
        private Vector2Int _windowCorner;
        private Vector2Int _sheetCorner;
        /// <summary>
        /// Set in Read when the pointer moved more than one pixel since the last frame; hover
        /// follows only a moving mouse, so a still cursor does not undo keyboard or pad picks.
        /// </summary>
        private bool _mouseMoved;
        private Vector3 _mouseWas;

        /// <summary>
        /// How many staying barks LayBarks places in a frame; leaving ones are not counted.
        /// </summary>
        private const int MostBarks = 3;

        /// <summary>
        /// True while the sheet waits for a pick or the window offers answers, in both cases for a
        /// conversation that is not over.
        /// </summary>
        public static bool Choosing =>
            _instance != null && ((_instance._sheet != null && !_instance._sheet.Chosen && _instance._sheetFor != null && !_instance._sheetFor.IsOver)
                || (_instance._window != null && _instance._window.Offering && _instance._windowFor != null && !_instance._windowFor.IsOver));

        /// <summary>How dialogue is shown — read at each line, so a change applies to the next one.</summary>
        public static Style Look
        {
            // A missing key reads as 0, which is Bubbles; the setter writes the prefs to disk at
            // once.
            get => (Style)PlayerPrefs.GetInt(StylePref, 0);
            set { PlayerPrefs.SetInt(StylePref, (int)value); PlayerPrefs.Save(); }
        }
        /// <summary>
        /// One bubble on screen with its timers; it is used for the talk bubble, for fading bubbles
        /// and for barks.
        /// </summary>
        private class Said
        {
            public Dialogue.Conversation Conversation; // null for bark-layer lines (no choices)
            public SpeechBubble Bubble;
            public Player.Character Who;       // null: drawn over the bottom-centre.
            public Part Part;
            public float Age;
            public bool Advanced;              // the conversation was asked for the next line.
            public RectInt Rect;               // on screen, canvas pixels.
            /// <summary>
            /// Barks count this down in Update and start leaving at 0.
            /// </summary>
            public float Left = -1f;           // a bark's own seconds; owned talk has none.
        }

        /// <summary>
        /// Bubbles that were replaced or hidden but are still animating out; Update drops each one
        /// once it is Gone.
        /// </summary>
        private readonly List<Said> _fading = new List<Said>();

        /// <summary>The barks floating over their speakers; at most MostBarks of them show at once,
        /// nearest first.</summary>
        private readonly List<Said> _barks = new List<Said>();

        private void Bark(Dialogue.Conversation conversation, Player.Character who, InkLine ink, float spoken = 0f)
        {
            // With no speaker, or one who is silenced, nothing shows and the conversation moves on
            // at once, so a bark conversation does not stall.
            if (who == null || Silenced(who))
            {
                conversation?.Continue();
                return;
            }
            // The speaker's older barks get 0 seconds left, so they start leaving on the next
            // Update.
            foreach (var old in _barks)
                if (old.Who == who) old.Left = 0f;
            var saying = new Said
            {
                Conversation = conversation,
                Who = who,
                Bubble = new SpeechBubble(ink, null, false, true),
                Part = NewFinePart("Bark"),
                Left = Mathf.Max(ink.Length + 1.4f + ink.Text.Length * 0.03f, spoken + 0.6f),
            };
            _barks.Add(saying);
        }

        private void Leave(Said said)
        {
            // Null is allowed, so ShowLine can pass the first line's missing bubble.
            if (said == null) return;
            said.Bubble.Leave();
            _fading.Add(said);
        }

        /// <summary>
        /// Runs before any scene loads, so a view from an earlier play session is not reused when
        /// statics survive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _instance = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Appear()
        {
            // Headless runs draw no dialogue.
            if (Headless.Active) return;
            if (_instance != null) return;
            var go = new GameObject("Dialogue View");
            DontDestroyOnLoad(go);
            go.AddComponent<DialogueView>();
        }

        /// <summary>A shaken instance (scene reload) re-binds its canvas rather than drawing
        /// forever into a destroyed one.</summary>
        private void Remade()
        {
            // Awake makes new parts under a new canvas; its Contains check stops a second
            // registration.
            if (_canvas != null) Destroy(_canvas.gameObject);
            Awake();
        }

        /// <summary>Leaves the presenters and clears the instance it held.</summary>
        private void OnDestroy()
        {
            Dialogue.DialogueManager.Presenters.Remove(this);
            if (_instance == this) _instance = null;
        }

        private void Awake()
        {
            _instance = this;
            // Parts are made here, so every Part exists before Show can touch it.
            _canvas = PixelCanvas.Make("Dialogue Canvas", 28, false);
            _canvas.transform.SetParent(transform, false);
            _sheetPart = NewPart("Choices");
            _windowPart = NewPart("Window");
            _markPart = NewPart("Speaking");
            // First among the presenters.
            if (!Dialogue.DialogueManager.Presenters.Contains(this))
                Dialogue.DialogueManager.Presenters.Insert(0, this);
        }

        private void Update()
        {
            // _windowPart is set only in Awake, so if it is null here the parts have to be made
            // again.
            if (_windowPart == null) Remade();
            // While any of these screens is open, input is not read and every layer hides, but
            // timers and animations still advance.
            var away = Journal.IsOpen || SettingsMenu.IsOpen || PixelGameHost.IsOpen || Lockpicking.IsOpen || MapScreen.IsOpen;
            // Unscaled, so dialogue keeps running while game time is slowed or stopped.
            var dt = Time.unscaledDeltaTime;
            // Input is read before anything is placed, so a press acts in the same frame.
            if (!away) Read();
            var screen = PixelUI.Size;
            var cam = UnityEngine.Camera.main;
            // The talk bubble is placed before LayBarks, so the barks avoid this frame's rect.
            if (_talk != null) Place(_talk, dt, screen, cam, away);
            // The loop runs backwards so RemoveAt does not skip an entry.
            for (var i = _fading.Count - 1; i >= 0; i--)
            {
                Place(_fading[i], dt, screen, cam, away);
                if (_fading[i].Bubble.Gone)
                {
                    Drop(_fading[i].Part);
                    _fading.RemoveAt(i);
                }
            }
            for (var i = _barks.Count - 1; i >= 0; i--)
            {
                var said = _barks[i];
                said.Left -= dt;
                if (said.Who != null && Silenced(said.Who))
                {
                    // The voice is stopped only if the bubble was not already leaving, then the
                    // bark is ended.
                    if (!said.Bubble.Leaving) Audio.Voices.Stop(said.Who);
                    said.Left = 0f;
                }
                if (said.Left <= 0f && !said.Bubble.Leaving)
                {
                    said.Bubble.Leave();
                    // A bark that belongs to a conversation moves it on once when it ends;
                    // Advanced stops a second Continue.
                    if (said.Conversation != null && !said.Conversation.IsOver && !said.Advanced)
                    {
                        said.Advanced = true;
                        said.Conversation.Continue();
                    }
                }
                said.Age += dt;
                said.Bubble.Step(dt);
                // A bark is removed after it fades, or at once if its speaker was destroyed.
                if (said.Bubble.Gone || said.Who == null)
                {
                    Drop(said.Part);
                    _barks.RemoveAt(i);
                }
            }
            LayBarks(cam, away);
            Sheet(dt, screen, away);
            Window(dt, screen, cam, away);
            Frame(cam);
            // Pen ticks play only while text is still printing and no menu covers the screen.
            var writing = (_window != null && _window.Writing) || (_talk != null && _talk.Bubble.Writing);
            Pen(writing && !away && !PauseMenu.IsOpen, dt);
        }

        private Part NewPart(string name)
        {
            // Every part starts hidden until Show enables it.
            var part = new Part { Image = PixelUI.Picture(name, _canvas.Content, null, false) };
            part.Image.enabled = false;
            return part;
        }

        /// <summary>A part that pans in the world: free motion needs the sub-pixel shader, or it
        /// snaps to every world pixel and runs.</summary>
        private Part NewFinePart(string name)
        {
            var part = NewPart(name);
            part.Image.material = PixelUI.FineMaterial;
            return part;
        }

        private void Drop(Part part)
        {
            if (part == null) return;
            // The texture is created by Show, not by the image, so it is destroyed on its own.
            Destroy(part.Image.gameObject);
            if (part.Texture != null) Destroy(part.Texture);
        }

        /// <summary>Companion banter: one pixel line over one character for one reading, no
        /// conversation, no choices.</summary>
        public static void Say(Player.Character who, string text, float spoken = 0f)
        {
            // Ignored with no view, no speaker or no text; the bark has no conversation, so
            // nothing moves on when it ends.
            if (_instance == null || who == null || string.IsNullOrEmpty(text)) return;
            _instance.Bark(null, who, new InkLine(text, null, SpeechBubble.BarkFace, 84), spoken);
        }

        /// <summary>
        /// Claims every conversation; together with being first among the presenters, this view
        /// shows all dialogue.
        /// </summary>
        public bool Shows(Dialogue.Conversation conversation) => true;

        /// <summary>
        /// Whether a character has nothing left to say: dead, down, or with a badly impaired head.
        /// </summary>
        public static bool Silenced(Player.Character who) =>
            who != null && (!who.IsAlive || who.IsDown
                || (who.Impairment != null && who.Impairment.Head >= 0.5f));

        /// <summary>Sends a character's floating barks away.</summary>
        public static void Hush(Player.Character who)
        {
            if (_instance == null || who == null) return;
            foreach (var said in _instance._barks)
                if (said.Who == who && !said.Bubble.Leaving) said.Left = 0f;
        }

        public void ShowLine(Dialogue.Conversation conversation, Dialogue.DialogueLine line)
        {
            // Voice first, then camera framing, then one of three routes: bark, window or bubble.
            var who = conversation.Speaking;
            // Each line is said in the speaker's own voice, quieter for barks.
            if (who != null && !string.IsNullOrEmpty(line.Text))
            {
                var clip = Audio.Voices.Clip(line.Text, Audio.Voices.VoiceOf(who));
                if (clip != null)
                    Audio.Voices.Say(who, clip, conversation.IsBark ? 0.85f : 1f,
                        26f, 1f, true);
            }
            // Someone other than the player talking becomes the one the camera frames.
            if (!conversation.IsBark && who != null && !PlayerMovement.Mine(who)) _talker = who;
            // Bark conversations always float, whatever Look says.
            if (conversation.IsBark)
            {
                Bark(conversation, who, new InkLine(line.Text, Tags(line.Tags), SpeechBubble.BarkFace, 84));
                return;
            }

            if (Look == Style.Window)
            {
                InWindow(conversation, line, who);
                return;
            }

            var pages = InkLine.Pages(line.Text, Tags(line.Tags), PixelArt.Speech, 168, 7);
            var mine = who != null && PlayerMovement.Mine(who);
            // The player's own lines, and lines with no speaker, get no name label.
            var name = line.Speaker == null || mine ? null : conversation.DisplayName(line.Speaker);
            // The old bubble fades out while the new one comes in.
            Leave(_talk);
            _talk = new Said
            {
                Conversation = conversation,
                Who = who,
                Bubble = new SpeechBubble(pages, name, who == null, false),
                Part = NewPart("Line"),
            };
        }

        public void ShowChoices(Dialogue.Conversation conversation, IReadOnlyList<Dialogue.DialogueChoice> choices)
        {
            Audio.GameSounds.UI("UI/Paper/Slide", 0.8f, 1f);
            if (Look == Style.Window && _window != null && _windowFor == conversation)
            {
                var answers = new List<InkLine>();
                var done = new List<bool>();
                foreach (var choice in choices)
                {
                    answers.Add(new InkLine(choice.Text, Tags(choice.Tags), PixelArt.Speech, _window.AnswerWrap));
                    // Used travels with each answer so the window can mark answers already given.
                    done.Add(choice.Used);
                }
                _window.Offer(answers, done);
                _sheetFor = conversation;
                _choices = choices;
                // Resetting the age and the pick restarts the 0.35 s hold and drops any stale
                // pick.
                _sheetAge = 0f;
                _chose = -1;
                _choseAt = -1f;
                return;
            }
            var rows = new List<(string text, List<InkLine.Tag> tags, bool once, bool used)>();
            foreach (var choice in choices)
                rows.Add((choice.Text, Tags(choice.Tags), choice.Once, choice.Used));
            _sheet = new ChoiceSheet(rows);
            _sheetFor = conversation;
            _choices = choices;
            _sheetAge = 0f;
            _chose = -1;
            _choseAt = -1f;
        }

        // The dialogue's tags, copied into the ink line's own.
        private static List<InkLine.Tag> Tags(List<Dialogue.DialogueTag> tags)
        {
            // A null list gives an empty list, so callers never get null.
            var lines = new List<InkLine.Tag>();
            if (tags == null) return lines;
            foreach (var tag in tags)
                lines.Add(new InkLine.Tag { Name = tag.Name, Value = tag.Value, Start = tag.Start, End = tag.End });
            return lines;
        }

        public void Hide(Dialogue.Conversation conversation)
        {
            // Only parts that belong to this conversation close. The window and sheet animate out
            // and are cleared once Gone; the talk bubble moves to _fading.
            if (_windowFor == conversation && _window != null)
            {
                _window.Close();
                _windowFor = null;
                _speaking = null;
            }
            if (_talk != null && _talk.Conversation == conversation)
            {
                Leave(_talk);
                _talk = null;
            }
            if (_sheetFor == conversation && _sheet != null) _sheet.Close();
            foreach (var said in _barks)
                if (said.Conversation == conversation) said.Bubble.Leave();
        }

        /// <summary>
        /// A line in the window: the speaker's name, their portrait when they have one, and the
        /// printing going on.
        /// </summary>
        private void InWindow(Dialogue.Conversation conversation, Dialogue.DialogueLine line, Player.Character who)
        {
            // One window is reused line after line; a new one is made only when none is open or
            // the last one has faded.
            if (_window == null || _window.Gone)
            {
                _window = new DialogueWindow();
                _window.Fit(PixelUI.Size.x, PixelUI.Size.y);
            }
            var name = line.Speaker == null ? null : conversation.DisplayName(line.Speaker);
            var portrait = line.Speaker == null ? null : Portrait(who);
            // The wrap width comes from LineWrap, told whether a portrait takes room.
            _window.Say(name, InkLine.Pages(line.Text, Tags(line.Tags), PixelArt.Speech,
                _window.LineWrap(portrait != null), 6), portrait);
            _windowFor = conversation;
            _speaking = who;
            // Per-line timers reset, so the Deaf hold starts again for the new line.
            _lineAge = 0f;
            _lineAdvanced = false;
        }

        /// <summary>
        /// The speaker's portrait, if it has one.
        /// </summary>
        private static Texture2D Portrait(Player.Character who)
        {
            var speaker = Dialogue.DialogueSpeaker.Of(who);
            return speaker != null ? speaker.portrait : null;
        }

        private void LayBarks(UnityEngine.Camera cam, bool away)
        {
            // Barks are laid on the finer pixel grid; the talk bubble's and sheet's rects are
            // scaled into it by the float factor.
            var finer = PixelUI.FineScale;
            // Converts canvas pixels into fine pixels: with Scale 4 and FineScale 2 it is 2, so a
            // canvas x of 10 becomes 20.
            var local = (float)PixelUI.Scale / finer;
            var screen = new Vector2Int(Screen.width / finer, Screen.height / finer);
            _taken.Clear();
            // The talk bubble and the sheet are reserved first, so barks move around them.
            if (_talk != null && _talk.Part.Image.enabled) _taken.Add(Finer(_talk.Rect, local));
            if (_sheet != null && _sheetPart.Image.enabled) _taken.Add(Finer(new RectInt(_sheetCorner, _sheet.Size), local));
            var player = Story.StoryTargets.Player;
            // Distance is measured from the player, else from the camera, else from the origin.
            var from = player != null ? (Vector2)player.transform.position
                : cam != null ? (Vector2)cam.transform.position : Vector2.zero;
            _order.Clear();
            _order.AddRange(_barks);
            // Staying barks come before leaving ones, then nearest first; a bark whose speaker is
            // gone sorts last.
            _order.Sort((a, b) =>
            {
                if (a.Bubble.Leaving != b.Bubble.Leaving) return a.Bubble.Leaving ? 1 : -1;
                var da = a.Who != null ? ((Vector2)a.Who.transform.position - from).sqrMagnitude : float.MaxValue;
                var db = b.Who != null ? ((Vector2)b.Who.transform.position - from).sqrMagnitude : float.MaxValue;
                return da.CompareTo(db);
            });
            var volleys = 0;
            foreach (var said in _order)
            {
                var leaving = said.Bubble.Leaving;
                // Hidden when a menu is open, when there is no camera or speaker, when it is past
                // the staying quota, when Building.Apart or Unseen.Is holds, or when it is leaving
                // but already hidden, so a skipped bark does not pop back just to fade.
                if (away || cam == null || said.Who == null || (!leaving && volleys >= MostBarks)
                    || (leaving && !said.Part.Image.enabled) || Environment.Building.Apart(Story.StoryTargets.Player, said.Who) || Environment.Unseen.Is(said.Who)) { said.Part.Image.enabled = false; continue; }
                var head = cam.WorldToScreenPoint(new Vector3(said.Who.transform.position.x, HeadTop(said.Who), 0f));
                var cx = Mathf.RoundToInt(head.x / finer);
                var bottom = Mathf.RoundToInt((Screen.height - head.y) / finer);
                // Behind the camera (z < 0), or off screen beyond a 4 px margin at the sides or 24
                // px below, the bark is hidden.
                if (head.z < 0f || cx < -4 || cx > screen.x + 4 || bottom < 0 || bottom > screen.y + 24)
                {
                    said.Part.Image.enabled = false;
                    continue;
                }
                var size = said.Bubble.Size;
                // Centred on the head and held 4 px inside the screen; Max keeps the upper bound
                // valid for bubbles wider than the screen.
                var x = Mathf.Clamp(cx - said.Bubble.BoxW / 2, 4, Mathf.Max(4, screen.x - size.x - 4));
                // The tail offset cx - x lets the tail point at the head even after the bubble was
                // clamped sideways.
                var paint = said.Bubble.Paint(cx - x, out var box, out var changed);
                // The bubble's box ends 3 px above the head point.
                var y = Mathf.Clamp(bottom - 3 - box.y, 4, Mathf.Max(4, screen.y - size.y - 4));
                var rect = new RectInt(x, y, size.x, size.y);
                // Leaving barks are neither stacked nor counted; they fade where they are.
                if (!leaving)
                {
                    // Stack upward past anything already placed; past MostLift the bark is skipped.
                    for (var tries = 0; tries < _taken.Count; tries++)
                        if (_taken[tries].Overlaps(rect))
                        {
                            // Lifted just above the rect it hit. With that rect at y 50 and a
                            // height of 20, rect.y becomes 29; the scan then starts again from the
                            // first rect.
                            rect.y = _taken[tries].y - size.y - 1;
                            tries = -1;   // rescan against the lifted spot
                            if (y - rect.y > MostLift || rect.y < 4) break;
                        }
                    // Lifted more than MostLift, or pushed under the top margin, the bark sits out
                    // this frame and tries again on the next one.
                    if (y - rect.y > MostLift || rect.y < 4) { said.Part.Image.enabled = false; continue; }
                    _taken.Add(rect);
                    volleys++;
                }
                said.Rect = rect;
                // 1/local turns fine pixels back into canvas units; with local 2 each fine pixel
                // is 0.5.
                Show(said.Part, said.Bubble.Shown, paint,
                    rect.x, rect.y, changed, 1f / local);
            }
        }

        private void Read()
        {
            var go = Controls.Down(Control.Interact) || Input.GetKeyDown(KeyCode.Space)
                || Input.GetKeyDown(KeyCode.Return) || Pad.Down(PadButton.South);
            int padStep = MenuInput.Step.y;
            var click = Pointer.Down(0);
            _mouseMoved = (Pointer.At - _mouseWas).sqrMagnitude > 1f;
            _mouseWas = Pointer.At;
            // An open window takes all input before the sheet and the talk bubble.
            if (_window != null && _windowFor != null && !_windowFor.IsOver)
            {
                ReadWindow(go, click, padStep);
                return;
            }
            if (_sheet != null && !_sheet.Chosen && _sheetFor != null && !_sheetFor.IsOver
                && _sheetAge > 0.35f)
            {
                // Number keys 1-9 pick by row; the wheel, the pad or the hovering mouse move the
                // pick; confirm or a click on a row takes it.
                for (var i = 0; i < _sheet.Count && i < 9; i++)
                    if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
                        Take(i);
                if (Input.mouseScrollDelta.y > 0.1f || padStep < 0) _sheet.Point(_sheet.Hover - 1);
                if (Input.mouseScrollDelta.y < -0.1f || padStep > 0) _sheet.Point(_sheet.Hover + 1);
                // Hover is taken from the mouse only while the pad is not in use.
                var row = MenuInput.Pad ? -1 : _sheet.RowAt(MouseIn(_sheetCorner));
                if (row >= 0 && (_mouseMoved || click)) _sheet.Point(row);
                // A click picks only when it is on a row; confirm takes the hovered row.
                if ((click && row >= 0) || go)
                    Take(_sheet.Hover);
                return;
            }
            var said = _talk;
            // Each line moves on at most once, and never within Deaf seconds of a line or page
            // starting.
            if (said == null || said.Advanced || said.Age < Deaf || said.Conversation == null
                || said.Conversation.IsOver || !(go || click))
                return;
            // One press finishes the writing, the next turns the page, the last one moves on.
            if (!said.Bubble.Written) { said.Bubble.Finish(); return; }
            // Age is reset on each new page, so the Deaf hold applies to each page.
            if (said.Bubble.NextPage()) { said.Age = 0f; return; }
            said.Advanced = true;
            said.Conversation.Continue();
        }

        private void ReadWindow(bool go, bool click, int padStep)
        {
            // Answers are read only for the window's own conversation, once the 0.35 s hold has
            // passed.
            if (_window.Offering && _sheetFor == _windowFor && _sheetAge > 0.35f)
            {
                for (var i = 0; i < _window.Count && i < 9; i++)
                    if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
                        TakeAnswer(i);
                if (Input.mouseScrollDelta.y > 0.1f || padStep < 0) _window.Point(_window.Hover - 1);
                if (Input.mouseScrollDelta.y < -0.1f || padStep > 0) _window.Point(_window.Hover + 1);
                var row = MenuInput.Pad ? -1 : _window.RowAt(MouseIn(_windowCorner));
                if (row >= 0 && (_mouseMoved || click)) _window.Point(row);
                if ((click && row >= 0) || go) TakeAnswer(_window.Hover);
                return;
            }
            // While answers are offered but not yet readable, presses are ignored rather than
            // treated as moving on.
            if (_window.Offering || _lineAdvanced || _lineAge < Deaf || !(go || click)) return;
            if (!_window.Written) { _window.Finish(); return; }
            if (_window.NextPage()) { _lineAge = 0f; return; }
            _lineAdvanced = true;
            _windowFor.Continue();
        }

        private void TakeAnswer(int index)
        {
            // Only one pick is taken until it has been handed to the conversation.
            if (_chose >= 0 || _choices == null || index < 0 || index >= _choices.Count) return;
            _window.Choose(index);
            _chose = index;
            _choseAt = 0f;
            Audio.GameSounds.UI("UI/Paper/Write", 0.5f, 1f);
        }

        private void Take(int index)
        {
            // Chosen blocks a second pick on the same sheet.
            if (_sheet == null || _sheet.Chosen || index < 0 || index >= _choices.Count) return;
            _sheet.Choose(index);
            _chose = index;
            _choseAt = 0f;
            Audio.GameSounds.UI("UI/Paper/Write", 0.5f, 1f);
        }

        /// <summary>The screen's mouse position in the individual canvas's pixels.</summary>
        private static Vector2Int MouseIn(Vector2Int corner)
        {
            var m = (Vector2)Pointer.At;
            // With Scale 4, Screen.height 720 and the mouse at (100, 600), this gives (25, 30)
            // minus the corner.
            return new Vector2Int(Mathf.FloorToInt(m.x / PixelUI.Scale) - corner.x,
                Mathf.FloorToInt((Screen.height - m.y) / PixelUI.Scale) - corner.y);
        }

        private void Sheet(float dt, Vector2Int screen, bool away)
        {
            if (_sheetPart?.Image == null) return;
            if (_sheet == null) { _sheetPart.Image.enabled = false; return; }
            _sheetAge += dt;
            _sheet.Step(dt);
            // The sheet waits 0.35 s, slightly shorter than the window's 0.4 s.
            if (_chose >= 0)
            {
                // The fold plays out, then the conversation gets the choice.
                _choseAt += dt;
                if (_choseAt > 0.35f && _sheetFor != null && !_sheetFor.IsOver && _chose < _choices.Count)
                {
                    var takeIndex = _choices[_chose].Index;
                    _chose = -1;
                    _sheetFor.Choose(takeIndex);
                }
            }
            // A gone sheet also clears _sheetFor, which ends its offer.
            if (_sheet.Gone)
            {
                _sheet = null;
                _sheetFor = null;
                _sheetPart.Image.enabled = false;
                return;
            }
            if (away)
            {
                _sheetPart.Image.enabled = false;
                return;
            }
            // Bubbles mode only: the talk bubbles keep the bottom edge, the sheet sits above them.
            var size = _sheet.Size;
            var player = Story.StoryTargets.Player;
            var cam = UnityEngine.Camera.main;
            if (player != null && cam != null)
            {
                var head = cam.WorldToScreenPoint(new Vector3(player.transform.position.x, HeadTop(player), 0f));
                var sx = Mathf.RoundToInt(head.x / PixelUI.Scale);
                var sy = Mathf.RoundToInt((Screen.height - head.y) / PixelUI.Scale);
                // Over the player's head, leaning away from whoever talks.
                var facing = Side(player);
                // With the talker to the right, the sheet extends left and overlaps the head by 16
                // px, and the other way when the talker is to the left. With sx 150 and width 100,
                // x is 66, 134, or 100 when centred.
                var x = Mathf.Clamp(facing > 0 ? sx - size.x + 16
                    : facing < 0 ? sx - 16
                    : sx - size.x / 2, 4, Mathf.Max(4, screen.x - size.x - 4));
                // The tail's offset inside the sheet, so the tail points at the player's head.
                _sheet.TailX = sx - x;
                _sheetCorner = new Vector2Int(x,
                    Mathf.Clamp(sy - 4 - size.y, 4, Mathf.Max(4, screen.y - size.y - 4)));
            }
            else
            {
                // With no player or camera the sheet sits centred, 44 px above the bottom, with no
                // tail.
                _sheet.TailX = -1;
                _sheetCorner = new Vector2Int((screen.x - size.x) / 2, screen.y - size.y - 44);
            }
            var paint = _sheet.Paint(out var changed);
            Show(_sheetPart, _sheet.Shown, paint, _sheetCorner.x, _sheetCorner.y, changed);
        }

        private void Place(Said said, float dt, Vector2Int screen, UnityEngine.Camera cam, bool away)
        {
            // Age and animation advance even while the bubble is hidden.
            said.Age += dt;
            said.Bubble.Step(dt);
            if (away || cam == null)
            {
                said.Part.Image.enabled = false;
                return;
            }
            var bubble = said.Bubble;
            var size = bubble.Size;
            int x, y;
            PixelPaint paint;
            bool changed;
            if (said.Who == null)
            {
                // A bubble with no speaker sits centred, 64 px above the bottom, with its tail in
                // the middle.
                paint = bubble.Paint(size.x / 2, out _, out changed);
                x = (screen.x - size.x) / 2;
                y = screen.y - size.y - 64;
            }
            else
            {
                var head = cam.WorldToScreenPoint(new Vector3(said.Who.transform.position.x, HeadTop(said.Who), 0f));
                var cx = Mathf.RoundToInt(head.x / PixelUI.Scale);
                var bottom = Mathf.RoundToInt((Screen.height - head.y) / PixelUI.Scale);
                x = cx - bubble.BoxW / 2;
                // While a sheet is up, the talker's bubble shifts to the side away from the sheet:
                // with the talker to the right it starts 16 px left of its head and extends right.
                if (_sheet != null && said.Who == _talker)
                {
                    var facing = Side(Story.StoryTargets.Player);
                    x = facing > 0 ? cx - 16 : facing < 0 ? cx - bubble.BoxW + 16 : x;
                }
                x = Mathf.Clamp(x, 4, Mathf.Max(4, screen.x - size.x - 4));
                paint = bubble.Paint(cx - x, out var box, out changed);
                y = Mathf.Clamp(bottom - 3 - box.y, 4, Mathf.Max(4, screen.y - size.y - 4));
            }
            said.Rect = new RectInt(x, y, size.x, size.y);
            Show(said.Part, bubble.Shown, paint, x, y, changed);
        }

        private int Side(Player.Character player)
        {
            // +1 when the talker is to the player's right, -1 to the left, 0 within 0.05 units or
            // when either is missing.
            if (player == null || _talker == null) return 0;
            var dx = _talker.transform.position.x - player.transform.position.x;
            return Mathf.Abs(dx) < 0.05f ? 0 : dx > 0 ? 1 : -1;
        }

        /// <summary>
        /// Head offsets above each character's position, measured once.
        /// </summary>
        private readonly Dictionary<Player.Character, float> _heads = new Dictionary<Player.Character, float>();

        /// <summary>
        /// Scratch list for Prune, so that pruning allocates nothing.
        /// </summary>
        private readonly List<Player.Character> _dead = new List<Player.Character>();

        /// <summary>The world height just above a character's head; each body's head offset is
        /// measured once and cached.</summary>
        private float HeadTop(Player.Character who)
        {
            // The offset falls back to standingHeight + 1.35 when the body has no head hurtbox;
            // otherwise it is the top of the first head box's bounds.
            if (!_heads.TryGetValue(who, out var height))
            {
                height = who.standingHeight + 1.35f;
                foreach (var box in who.GetComponentsInChildren<Player.Hurtbox>(true))
                    if (box.region == Player.Hurtbox.Region.Head && box.Box != null)
                    {
                        height = box.Box.bounds.max.y - who.transform.position.y;
                        break;
                    }
                // Past 64 entries, destroyed characters are cleared out before the new one is
                // added.
                if (_heads.Count > 64) Prune();
                _heads[who] = height;
            }
            // The offset is cached but the position is read fresh, so the point follows the
            // character; 0.1 adds a small gap.
            return who.transform.position.y + height + 0.1f;
        }

        private void Prune()
        {
            _dead.Clear();
            // Keys are collected first, because a dictionary cannot change while it is being
            // enumerated; destroyed characters compare equal to null.
            foreach (var key in _heads.Keys)
                if (key == null) _dead.Add(key);
            foreach (var key in _dead)
                _heads.Remove(key);
            _dead.Clear();
        }

        /// <summary>The rects already taken this frame by the talk bubble, the sheet and placed
        /// barks.</summary>
        private readonly List<RectInt> _taken = new List<RectInt>();

        /// <summary>A bubble may lift a few lines when a stacked neighbour holds its head's
        /// own spot — at most this high; past it the bubble skips the frame, so overlapped
        /// speech is dropped rather than piled on top of itself up the screen.</summary>
        private const int MostLift = 30;

        /// <summary>The barks in placing order: staying ones first, nearest first.</summary>
        private readonly List<Said> _order = new List<Said>();

        /// <summary>
        /// Scales a canvas rect onto the finer grid, rounding outward.
        /// </summary>
        private static UnityEngine.RectInt Finer(UnityEngine.RectInt r, float k)
        {
            // Rounds outward. With (3, 5, 10, 4) and k = 1.5: x0 4, y0 7, width ceil(19.5) - 4 =
            // 16, height ceil(13.5) - 7 = 7.
            var x0 = Mathf.FloorToInt(r.xMin * k);
            var y0 = Mathf.FloorToInt(r.yMin * k);
            return new UnityEngine.RectInt(x0, y0, Mathf.CeilToInt(r.xMax * k) - x0, Mathf.CeilToInt(r.yMax * k) - y0);
        }

        /// <summary>
        /// Paints one talk layer at its spot, faded by how far it is shown; the texture is
        /// re-uploaded only when the paint changed or was missed while hidden.
        /// </summary>
        private static void Show(Part part, float shown, PixelPaint p, int x, int y, bool changed = true, float unit = 1f)
        {
            // While hidden, Stale remembers a missed change, so the upload happens when the layer
            // shows again.
            if (shown <= 0.01f)
            {
                part.Image.enabled = false;
                part.Stale |= changed;
                return;
            }
            // The texture and buffer are rebuilt only when the paint's size changes.
            var fresh = part.Texture == null || part.Texture.width != p.W || part.Texture.height != p.H;
            if (fresh)
            {
                if (part.Texture != null) Destroy(part.Texture);
                part.Texture = new Texture2D(p.W, p.H, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                };
                part.Flipped = new Color32[p.Px.Length];
                part.Image.texture = part.Texture;
            }
            if (fresh || changed || part.Stale)
            {
                PixelPaint.Upload(p, part.Texture, part.Flipped);
                part.Stale = false;
            }
            // unit 1 uses canvas pixels through PixelUI.Place; any other unit sets the position
            // directly, with y negated since anchoredPosition grows upward, and only writes values
            // that changed.
            if (unit == 1f)
            {
                PixelUI.Place(part.Image.rectTransform, x, y, p.W, p.H);
            }
            else
            {
                var rt = part.Image.rectTransform;
                var pos = new Vector2(x * unit, -y * unit);
                var size = new Vector2(p.W * unit, p.H * unit);
                if (rt.anchoredPosition != pos) rt.anchoredPosition = pos;
                if (rt.sizeDelta != size) rt.sizeDelta = size;
            }
            // Alpha follows how far the layer is shown, so it fades in and out.
            part.Image.color = new Color(1f, 1f, 1f, shown);
            part.Image.enabled = true;
        }
    }
}
