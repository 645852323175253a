/*
 * Runs the pause screen, which is made once as a persistent object after the first scene loads.
 * Esc or a pad's Start opens it; it blocks controls, can freeze time and audio, and shows a slip
 * of actions. From the slip, a settings sheet with four tabs edits game, sound, video and control
 * options, and a confirm box stands before leaving. Each frame, Update passes input to whichever
 * layer is up (the key listener, the confirm box, the settings or the slip), eases the fade
 * amounts in unscaled time, then Paint rebuilds the rows from live values and bakes the slip and
 * the sheet into textures. The painters fill hit rectangles that the next frame's readers test the
 * mouse against. Open and Close go in pairs: Close gives back the pause, control block and cursor
 * state that Open took, and saves PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Core;
using Camera;
using Modes;
using Net.Voice;
using Player;
using UnityEngine;
using UnityEngine.UI;
using static Core.Detail;

namespace UI.Pixel
{
    /// <summary>
    /// Esc opens this menu over the frozen world.
    /// </summary>
    public class PauseMenu : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs keys for the display mode, resolution, vertical sync and frame limit.
        /// Restore reads them at start-up and the video rows write them when changed.
        /// </summary>
        public const string DisplayPref = "Setting.Display";
        /// <summary>
        /// Holds width * 100000 + height in one int, so 1920 x 1080 is stored as 192001080.
        /// </summary>
        public const string ResolutionPref = "Setting.Resolution";
        public const string VSyncPref = "Setting.VSync";
        /// <summary>
        /// Holds a value from Frames; -1 is shown as Unlimited.
        /// </summary>
        public const string FramesPref = "Setting.Frames";

        /// <summary>
        /// True from Open until Close, so other code can check whether the menu is up. ResetStatics
        /// clears it before the first scene loads.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>While set, Esc and Start do not open the menu.</summary>
        public static bool Suppressed { get; set; }

        /// <summary>
        /// DropRows is how many options an open dropdown shows at once; KeepDropInSight and the
        /// wheel keep the highlighted one inside that window.
        /// </summary>
        const int DropRows = 8;
        /// <summary>
        /// Heights in canvas pixels that Paint uses to work out scrolling: each ordinary row is
        /// Pitch, the first heading HeadingPad and every later heading HeadingGap.
        /// </summary>
        const int Pitch = 15, HeadingPad = 14, HeadingGap = 20;

        /// <summary>
        /// _lines are the slip's actions, built by PauseItems.Build; _modeLines are the extra
        /// entries the current game mode adds to them.
        /// </summary>
        readonly List<PauseItem> _lines = new();
        readonly List<MenuEntry> _modeLines = new();
        /// <summary>
        /// _items holds the labels of _lines and _enabled says which can be chosen, index for
        /// index. Lines resizes both together.
        /// </summary>
        string[] _items = Array.Empty<string>();
        /// <summary>
        /// Tab labels in the order Build switches on: 0 game, 1 sound, 2 video (screen and
        /// graphics), 3 controls.
        /// </summary>
        static readonly string[] Tabs = { Loc.In("tab", "Game"), Loc.In("tab", "Sound"), Loc.In("tab", "Video"), Loc.In("tab", "Controls") };
        /// <summary>
        /// Every CombatControl value in enum order; the Lock on row lists them and stores the
        /// chosen one's int in PlayerPrefs.
        /// </summary>
        static readonly PlayerMovement.CombatControl[] Modes = (PlayerMovement.CombatControl[])Enum.GetValues(typeof(PlayerMovement.CombatControl));
        /// <summary>
        /// Displays and DisplayNames are parallel: index 0 is borderless full screen and index 1 is
        /// windowed.
        /// </summary>
        static readonly FullScreenMode[] Displays = { FullScreenMode.FullScreenWindow, FullScreenMode.Windowed };
        static readonly string[] DisplayNames = { "Full screen", "Windowed" };
        /// <summary>
        /// Frame caps offered by the Frame limit row; the last, -1, is Unity's value for no set
        /// target and is labelled Unlimited.
        /// </summary>
        static readonly int[] Frames = { 30, 60, 90, 120, 144, -1 };

        /// <summary>
        /// The Controls tab shows these headings and controls in this order. ControlRows then puts
        /// every control not listed here under Other.
        /// </summary>
        static readonly (string Heading, Control[] List)[] Groups =
        {
            ("Moving",
             new[] { Control.MoveUp, Control.MoveDown, Control.MoveLeft, Control.MoveRight, Control.Sprint, Control.Roll,
                     Control.Crouch, Control.RideFaster, Control.RideSlower, Control.GetOff }),
            ("Fighting",
             new[] { Control.Attack, Control.AltAttack, Control.Guard, Control.CombatMode, Control.Special, Control.SwitchTarget,
                     Control.Visor, Control.Plant, Control.Yield, Control.Respawn }),
            ("Weapons and things carried",
             new[] { Control.NextWeapon, Control.PreviousWeapon, Control.Holster,
                     Control.Weapon1, Control.Weapon2, Control.Weapon3, Control.Weapon4, Control.Weapon5, Control.OffHand,
                     Control.UseItem, Control.PreviousItem, Control.NextItem, Control.DropItem, Control.DropWeapon }),
            ("The world", new[] { Control.Interact, Control.CycleInteraction, Control.Emote, Control.Journal, Control.Map }),
            ("Speaking", new[] { Control.Talk, Control.VoiceLevel, Control.MuteMic }),
        };

        /// <summary>
        /// Rectangles the settings painter filled last frame (tabs, rows, dropdown, confirm
        /// buttons), which the readers test the mouse against.
        /// </summary>
        readonly PauseArt.Hits _hits = new();
        /// <summary>
        /// One rectangle per slip item, filled by MainMenuArt.Paint and cleared whenever the slip
        /// is not drawn.
        /// </summary>
        readonly List<RectInt> _menuHits = new();
        bool[] _enabled = Array.Empty<bool>();
        /// <summary>
        /// _entries pairs each settings row with what it does when turned, chosen, slid or picked.
        /// Build refills it along with _rows, which holds the same rows in the same order for the
        /// painter.
        /// </summary>
        readonly List<Entry> _entries = new();
        readonly List<PauseArt.Row> _rows = new();
        /// <summary>
        /// Index into _entries of the highlighted row, or -1 when the tab has nothing selectable.
        /// </summary>
        int _row = -1;
        /// <summary>
        /// While true, Paint scrolls the list to keep the highlighted row in view. Wheel use or
        /// mouse hovering sets it false so the list holds where the mouse left it.
        /// </summary>
        bool _follow = true;
        int _listen = -1;             // -1 not; 0 keyboard; 1 pad
        int _listenSeen = -10;        // so binding a key to Escape does not close this at once
        /// <summary>
        /// Index of the slider row being dragged, or -1; while set, Mousing gives it the mouse's x
        /// until the button is let go.
        /// </summary>
        int _sliding = -1;
        int _drop = -1;               // the row whose list is open

        /// <summary>
        /// One settings row and its handlers. Which handler is set depends on the kind of row, and
        /// rows without one do nothing when used.
        /// </summary>
        sealed class Entry
        {
            public PauseArt.Row Row;
            /// <summary>
            /// Turn takes a step of -1 or +1 from left/right or the arrow boxes, Choose acts on an
            /// action row, Slide takes 0 to 1, and Pick takes an option index from a dropdown.
            /// </summary>
            public Action<int> Turn;
            public Action Choose;
            public Action<float> Slide;
            public Action<int> Pick;
            /// <summary>
            /// Set only on rebindable control rows; Rebind and PutBack return without it.
            /// </summary>
            public Control? Control;
        }

        /// <summary>
        /// True while a key is being listened for, and for one frame after the last Listen, so
        /// other readers can ignore the key that ended the listening.
        /// </summary>
        public static bool Rebinding => _instance != null && (_instance._listen >= 0 || Time.frameCount - _instance._listenSeen <= 1);

        /// <summary>
        /// Runs before the first scene loads, so static state from an earlier play session in the
        /// same domain does not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            IsOpen = false;
            _instance = null;
        }

        /// <summary>
        /// Makes the single menu object once scenes are up, skipping headless runs and runs where
        /// one already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Appear()
        {
            if (Headless.Active) return;
            if (_instance != null) return;
            // Puts the saved display settings back before the menu exists, so the window starts at
            // the size the player chose.
            Restore();
            var g = new GameObject("Pause Menu");
            // Kept across scene loads, so the one menu serves every scene.
            DontDestroyOnLoad(g);
            g.AddComponent<PauseMenu>();
        }

        /// <summary>Puts back the remembered settings and the display and resolution chosen last time.</summary>
        static void Restore()
        {
            // Restores the other settings, then applies the vertical sync and frame limit saved by
            // the video rows, but only for those that were saved.
            GameSettings.Restore();
            if (PlayerPrefs.HasKey(VSyncPref)) QualitySettings.vSyncCount = PlayerPrefs.GetInt(VSyncPref);
            if (PlayerPrefs.HasKey(FramesPref)) Application.targetFrameRate = PlayerPrefs.GetInt(FramesPref);
            // Nothing of the screen is changed unless a display mode or a resolution was saved.
            if (!PlayerPrefs.HasKey(DisplayPref) && !PlayerPrefs.HasKey(ResolutionPref)) return;
            FullScreenMode display = PlayerPrefs.HasKey(DisplayPref) ? (FullScreenMode)PlayerPrefs.GetInt(DisplayPref)
                                                                    : Screen.fullScreenMode;
            // Exclusive full screen is not offered by the Display row, so a saved exclusive mode
            // is opened as borderless full screen instead.
            if (display == FullScreenMode.ExclusiveFullScreen) display = FullScreenMode.FullScreenWindow;
            // Decodes the packed value: 192001080 / 100000 gives width 1920 and 192001080 % 100000
            // gives height 1080. With nothing saved it reads 0, and the current size is kept.
            int saved = PlayerPrefs.GetInt(ResolutionPref, 0);
            int w = saved > 0 ? saved / 100000 : Screen.width;
            int h = saved > 0 ? saved % 100000 : Screen.height;
            Screen.SetResolution(w, h, display);
        }

        /// <summary>
        /// The one live menu, which the static entry points (OpenFromMenu, Shut, Rebinding) act on.
        /// </summary>
        static PauseMenu _instance;
        PixelCanvas _canvas;
        RawImage _image;
        RawImage _menuImage;
        Texture2D _texture;
        Texture2D _menuTexture;
        Color32[] _flipped;
        Color32[] _menuFlipped;
        /// <summary>
        /// _open is whether the menu is up; _settings and _confirm say which layer over the slip is
        /// wanted. The matching ...Amt fields ease toward these in Update and drive the drawing.
        /// </summary>
        bool _open;
        bool _settings;
        bool _confirm;
        /// <summary>
        /// _toMenu is set when the confirm box leads to the main menu, and _leaving when it is the
        /// Leave action. With neither set, the answer quits the application.
        /// </summary>
        bool _toMenu;
        bool _leaving;
        /// <summary>
        /// Busy as it stood at the end of the last frame. A screen that closed on this frame's Esc
        /// still counts, so the same press does not also open this menu.
        /// </summary>
        bool _wasBusy;
        float _openAmt;
        float _settingsAmt;
        float _confirmAmt;
        float _menuAmt;
        /// <summary>
        /// Time since the slip was last shown, passed to MainMenuArt for its animation.
        /// </summary>
        float _menuTime;
        /// <summary>
        /// Unscaled time since the menu was made. It keeps running while the world is paused and
        /// drives the leaves and the painting.
        /// </summary>
        float _time;
        int _item;
        int _tab;
        int _column;        // 0 the keyboard's column, 1 the pad's
        int _confirmChoice; // 0 Keep playing, 1 the answer
        HudArt.Spring _scroll;     // where the open tab's list is scrolled to
        float _scrollTo = 0;       // where a mouse wheel has left it asking to go
        /// <summary>
        /// The control being rebound and when listening gives up (five seconds after it began).
        /// </summary>
        Control? _listenFor;
        float _listenUntil;
        /// <summary>
        /// Frame that listening began on, so the press that started it is not taken as the new key.
        /// </summary>
        int _listenFrom = -1;
        bool _bumperAlone;
        string _message;
        float _messageUntil;
        /// <summary>
        /// Pointer position last frame. Read compares the new one against it to tell a real mouse
        /// move from a still cursor.
        /// </summary>
        Vector3 _mouseWas;
        /// <summary>
        /// _dropAt is the highlighted option in an open dropdown, and _dropFirst the first option
        /// in its visible window.
        /// </summary>
        int _dropAt;
        int _dropFirst;
        /// <summary>
        /// Fingerprint of the last painted settings sheet; Paint skips the upload when a new
        /// reading gives the same value.
        /// </summary>
        int _stamp;
        FallingLeaves.Layer _leaves;
        Showcase.PhotoLook _look;
        /// <summary>
        /// Cursor visibility and lock state from before Open, given back by Close.
        /// </summary>
        bool _cursorWas;
        CursorLockMode _lockWas;
        (int W, int H)[] _resolutions;
        bool _fromMenu;     // opened from the main menu, so closing puts it back
        /// <summary>
        /// Whether this opening paused time and audio, so Close only unpauses what Open paused.
        /// </summary>
        bool _paused;

        /// <summary>
        /// Sets up the canvas layers in order: falling leaves, then the slip image, then the
        /// settings image made last so it lies on top. Both images stay hidden until painted.
        /// </summary>
        void Awake()
        {
            _instance = this;
            MainMenu.LoadArt();
            _canvas = PixelCanvas.Make("Pause Canvas", 50, false);
            _canvas.transform.SetParent(transform, false);
            _leaves = new FallingLeaves.Layer(_canvas.Content);
            _menuImage = PixelUI.Picture("Pause Menu", _canvas.Content, null, false);
            _menuImage.enabled = false;
            _image = PixelUI.Picture("Pause", _canvas.Content, null, false);
            _image.enabled = false;
            // Fills the slip's items so _items and _enabled have their sizes before the first
            // frame.
            Lines();
        }

        void OnDestroy()
        {
            // A menu destroyed while open still unpauses time and gives back the controls and
            // cursor.
            if (IsOpen) Close();
        }

        /// <summary>Opened from the main menu rather than pausing a game, so closing returns to it instead of unfreezing a world there is none of.</summary>
        public static void OpenFromMenu(bool saves)
        {
            // Asking for saves goes to the journal; this menu is not opened then.
            if (saves) { Journal.OpenFromMenu(); return; }
            if (_instance == null || _instance._open) return;
            // Opens without pausing, since no game world is running behind the main menu.
            _instance.Open(pause: false);
            _instance._fromMenu = true;
            _instance._settings = true;
            // Tab also builds the rows and picks the first selectable one.
            _instance.Tab(_instance._tab);
            // Set straight to fully shown, so the sheet does not slide in over the main menu.
            _instance._settingsAmt = 1f;
        }

        /// <summary>Puts the menu away at once, without letting it fade.</summary>
        public static void Shut()
        {
            if (_instance == null || !_instance._open) return;
            _instance.Close();
            // Zeroing every amount hides everything this frame, instead of letting Update fade it
            // out over the next frames.
            _instance._openAmt = _instance._settingsAmt = _instance._confirmAmt = _instance._menuAmt = 0f;
            _instance._settings = _instance._confirm = false;
            _instance._image.enabled = false;
            _instance._menuImage.enabled = false;
            // Leaves and the camera look are dropped at once too, matching the hidden images.
            _instance._leaves.Show(_instance._time, 0f);
            _instance.Look(0f);
        }

        void Open(bool pause = true)
        {
            // Every open starts on the slip's first item with fresh entries, since the current
            // mode's entries and their enabled state may have changed since last time.
            IsOpen = _open = true;
            _fromMenu = false;
            _settings = _confirm = false;
            _item = 0;
            _menuTime = 0;
            Lines();
            Allow();
            _listen = -1;
            // Blocks game controls for this menu's sake until Close lifts the block.
            Controls.Block(this, true);
            // Time is frozen only for an in-game opening that TimeScale allows. _paused remembers
            // whether it was, so Close undoes only that.
            _paused = pause && TimeScale.PauseAllowed;
            if (_paused)
            {
                TimeScale.Pause(true, nameof(PauseMenu));
                AudioListener.pause = true;
            }
            _cursorWas = Cursor.visible;
            _lockWas = Cursor.lockState;
            // The cursor is unlocked for the menu; Close puts back the state saved just above.
            Cursor.lockState = CursorLockMode.None;
            // Lowers the music while the menu is up, undone by Unduck in Close.
            Audio.MusicDirector.Instance?.Duck(this, 0.35f);
            Audio.GameSounds.UI("UI/Paper/Unfold", 0.5f, 1f);
        }

        void Close()
        {
            // Clears listening, slider dragging and open dropdowns, so none of them is still
            // active at the next Open.
            IsOpen = _open = false;
            _listen = -1;
            _sliding = -1;
            _drop = -1;
            Controls.Block(this, false);
            _fromMenu = false;
            if (_paused)
            {
                _paused = false;
            TimeScale.Pause(false, nameof(PauseMenu));
                AudioListener.pause = false;
            }
            Audio.MusicDirector.Instance?.Unduck(this);
            Audio.GameSounds.UI("UI/Paper/Close", 0.5f, 1f);
            Cursor.visible = _cursorWas;
            Cursor.lockState = _lockWas;
            // Writes to disk every setting changed while the menu was up.
            PlayerPrefs.Save();
        }

        static void Leave()
        {
            Application.Quit();
        }

        // =========================================================
        // One frame
        // =========================================================

        void Update()
        {
            // The leaf layer is passed back through Again every frame with the menu image's parent
            // and transform, and the layer it returns is kept.
            _leaves = FallingLeaves.Layer.Again(_leaves, _menuImage.transform.parent, _menuImage.transform);
            // Unscaled time, because the menu runs while the world's time scale is paused.
            float dt = Time.unscaledDeltaTime;
            _time += dt;

            // The pad's Start both opens the menu and, while it is open, closes it (Read passes it
            // on).
            bool padStart = MenuInput.PadDown(g => g.startButton);

            if (!_open)
            {
                bool other = Busy;
                // Opens only if no other screen is up now or was at the end of last frame, the
                // menu is not suppressed, and the journal or map did not close on this same frame.
                // Without these checks, one press that closes them would also open this.
                if ((Input.GetKeyDown(KeyCode.Escape) || padStart)
                    && !other && !_wasBusy && !Suppressed && Journal.ClosedAt != Time.frameCount && MapScreen.ClosedAt != Time.frameCount) Open();
            }
            else if (!LoadingScreen.IsUp) Read(padStart);

            // Each amount moves linearly toward its target: with dt / 0.22, opening goes from 0 to
            // 1 in 0.22 seconds of real time. The settings, confirm and slip fades have their own
            // lengths.
            const float Second = 0.22f;
            _openAmt = Mathf.MoveTowards(_openAmt, _open ? 1f : 0f, dt / Second);
            _settingsAmt = Mathf.MoveTowards(_settingsAmt, _settings ? 1f : 0f, dt / 0.20f);
            _confirmAmt = Mathf.MoveTowards(_confirmAmt, _confirm ? 1f : 0f, dt / 0.16f);
            // The slip shows only when the menu is open, no settings sheet is up and it was not
            // opened from the main menu.
            _menuAmt = Mathf.MoveTowards(_menuAmt, _open && !_settings && !_fromMenu ? 1f : 0f, dt / 0.25f);
            _menuTime += dt;
            // Over the main menu there is no world to dim, so the leaves and the camera look stay
            // at zero there.
            float over = _fromMenu ? 0f : _openAmt;
            _leaves.Show(_time, over);
            Look(over);

            // Once both the sheet and the slip have faded out, nothing is painted.
            if (_openAmt <= 0 && _menuAmt <= 0)
            {
                _image.enabled = false;
                _menuImage.enabled = false;
                return;
            }

            // The cursor hides while a pad is being used in the open menu. Once closed, it goes
            // back to what it was before opening.
            Cursor.visible = _open ? !MenuInput.Pad : _cursorWas;
            Paint(dt);
        }

        /// <summary>Another screen that answers Esc is up, so this one does not open over it.</summary>
        static bool Busy => PhotoMode.IsOpen || Journal.IsOpen || MapScreen.IsOpen || PixelGameHost.IsOpen || Lockpicking.IsOpen
                         || Saving.Saves.Busy || LoadingScreen.IsUp || ReportWindow.IsOpen || NetScreens.Busy;

        void LateUpdate()
        {
            // After every reader has acted: what is up at the end of this frame is what the next one is decided by.
            _wasBusy = Busy;
        }

        /// <summary>
        /// Holds a camera look over the world while the menu is up, weighted by how far it has
        /// faded in. It is made on the first frame with a weight, and disposed once the weight
        /// falls to zero.
        /// </summary>
        void Look(float over)
        {
            // Photo mode is left alone because it has its own look. Without a camera nothing is
            // made, and the next frame tries again.
            if (over > 0 && _look == null && !PhotoMode.IsOpen)
            {
                CameraMovement active = CameraMovement.Active;
                // Uses the active follow camera, falling back to the main camera.
                var camera = active != null ? active.GetComponent<UnityEngine.Camera>() : UnityEngine.Camera.main;
                if (camera == null) return;
                _look = new Showcase.PhotoLook(transform, camera, 999f);
                _look.Set(-60, 0, new Color(1f, .93f, .84f), 0, 0, Color.black, 0);
            }
            if (_look == null) return;
            if (over <= 0)
            {
                _look.Dispose();
                _look = null;
                return;
            }
            // Eased, so the look fades in and out smoothly and not linearly with the menu.
            _look.Weight = PopupArt.Ease(over);
        }

        // =========================================================
        // Reading it
        // =========================================================

        Vector2Int Mouse
        {
            get
            {
                // Turns the pointer's screen position, which starts at the bottom-left, into
                // canvas pixels from the top-left. With scale 3 on a 1080-high screen, a pointer
                // at (300, 1000) becomes (100, 26).
                Vector3 at = Pointer.At;
                return new Vector2Int(Mathf.FloorToInt(at.x / PixelUI.Scale), Mathf.FloorToInt((Screen.height - at.y) / PixelUI.Scale));
            }
        }

        void Read(bool start)
        {
            // Counts as moved only past one pixel, so a still mouse does not take the highlight
            // from keys or a pad.
            bool moved = (Pointer.At - _mouseWas).sqrMagnitude > 1f;
            _mouseWas = Pointer.At;
            Vector2Int cursor = Mouse;

            // While a key is being listened for, every other input waits, and only the listener
            // sees it.
            if (_listen >= 0) { Listen(start); Cursors.Want(CursorArt.Kind.Wait); return; }
            // Start closes the menu from any layer.
            if (start) { Close(); return; }
            // Notes whether the settings were up before this frame's input, for the main-menu case
            // below.
            bool slipFirst = _settings;
            if (_confirm) ReadConfirm(cursor, moved);
            else if (_settings) ReadSettings(cursor, moved);
            else ReadSlip(cursor, moved);
            // Opened from the main menu, there is no slip to go back to, so leaving the settings
            // closes the whole menu. _settings keeps this frame's starting value so the sheet
            // fades out with the menu rather than turning into the slip.
            if (_fromMenu && _open && !_settings && !_confirm) { _settings = slipFirst; Close(); }
        }

        /// <summary>
        /// Rebuilds the slip's items, with the current mode's own entries. A throw from the mode is
        /// logged and its entries are left as far as they got.
        /// </summary>
        void Lines()
        {
            _modeLines.Clear();
            try { GameModes.Current.AddPauseEntries(_modeLines); }
            catch (Exception e) { Debug.LogException(e); }
            // Whether the game is online goes to the builder, which chooses the items from it.
            PauseItems.Build(_lines, ModeFlow.Online || Net.Authority.Online, _modeLines);
            // The label and enabled arrays are only made again when the number of items changes,
            // and the labels are copied into the kept one.
            if (_items.Length != _lines.Count)
            {
                _items = new string[_lines.Count];
                _enabled = new bool[_lines.Count];
            }
            for (int i = 0; i < _lines.Count; i++) _items[i] = _lines[i].Label;
        }

        /// <summary>
        /// Works out which items can be chosen: Photo follows PhotoMode.CanOpen, a mode entry
        /// follows its own Enabled check, and every other item can always be chosen.
        /// </summary>
        void Allow()
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                PauseItem l = _lines[i];
                _enabled[i] = l.Action == PauseAction.Photo ? PhotoMode.CanOpen
                            : l.Action != PauseAction.Mode || Allowed(l.Entry);
            }
        }

        /// <summary>A throw from somebody else's code is a thrown exception in this frame - logged and left out, never allowed to take the slip down.</summary>
        static bool Allowed(MenuEntry entry)
        {
            // An entry with no check is enabled.
            try { return entry.Enabled == null || entry.Enabled(); }
            catch (Exception e) { Debug.LogException(e); return false; }
        }

        void ReadSlip(Vector2Int mouse, bool moved)
        {
            // Enabled states are checked each frame, so an item that stops being allowed while the
            // menu is up becomes unavailable right away.
            Allow();
            // Moves off an item that cannot be chosen onto the next one that can.
            if (!_enabled[_item]) _item = NextItem(_item, +1);

            int was = _item;
            Vector2Int step = MenuInput.Step;
            if (step.y != 0) _item = NextItem(_item, step.y);
            // The mouse is ignored while a pad is in use. Hovering an enabled item highlights it
            // only if the mouse moved, and a click chooses it at once.
            for (int i = 0; i < _menuHits.Count && i < _items.Length; i++)
            {
                if (!_enabled[i] || !_menuHits[i].Contains(mouse) || MenuInput.Pad) continue;
                Cursors.Want(CursorArt.Kind.Hand);
                if (moved) _item = i;
                if (Pointer.Down(0))
                {
                    _item = i;
                    Pick();
                    return;
                }
            }
            // The lift sound plays once for a change of item, whether from keys or the mouse.
            if (_item != was) Audio.GameSounds.UI("UI/Paper/Lift", 0.6f, 1f);

            if (MenuInput.Choose) { Pick(); return; }
            if (MenuInput.Back) Close();
        }

        /// <summary>
        /// Finds the next enabled item from a start in a direction, wrapping around the ends. With
        /// 5 items, from 0 going -1: ((0 - 1) % 5 + 5) % 5 = 4, since C#'s % keeps the sign. When
        /// no item is enabled it returns the start.
        /// </summary>
        int NextItem(int from, int way)
        {
            for (int i = 1; i <= _items.Length; i++)
            {
                // The double remainder keeps the index in range for negative sums.
                int at = ((from + way * i) % _items.Length + _items.Length) % _items.Length;
                if (_enabled[at]) return at;
            }
            return from;
        }

        void Pick()
        {
            // An index out of range or a disabled item does nothing.
            if (_item < 0 || _item >= _lines.Count || !_enabled[_item]) return;
            PauseItem line = _lines[_item];
            switch (line.Action)
            {
                case PauseAction.Resume: Close(); return;
                case PauseAction.Photo:
                    // Closes first so photo mode opens with the world unpaused and controls given
                    // back.
                    Close();
                    PhotoMode.Open();
                    return;
                case PauseAction.Diary: Close(); Journal.OpenAt("Diary"); return;
                case PauseAction.Settings:
                    Audio.GameSounds.UI("UI/Paper/Slide", 0.45f, 1f);
                    _settings = true;
                    // Builds the current tab's rows, keeping whichever tab was last used.
                    Tab(_tab);
                    return;
                case PauseAction.Report: Close(); ReportWindow.Open(); return;
                case PauseAction.Mode:
                {
                    // Closes first, so the mode's callback runs with the world unpaused and
                    // controls given back. A throw from it is logged and does not stop the menu.
                    Close();
                    try { line.Entry?.Chosen?.Invoke(); }
                    catch (Exception e) { Debug.LogException(e); }
                    return;
                }
                // Any other action asks first: the confirm box starts on Keep playing (choice 0).
                // The two flags decide which question is shown and what Answered does.
                default:
                    Audio.GameSounds.UI("UI/Paper/Slide", 0.45f, 1f);
                    _confirm = true;
                    _toMenu = line.Action == PauseAction.MainMenu || line.Action == PauseAction.Leave;
                    _leaving = line.Action == PauseAction.Leave;
                    _confirmChoice = 0;
                    return;
            }
        }

        void ReadConfirm(Vector2Int mouse, bool moved)
        {
            Vector2Int step = MenuInput.Step;
            // Either axis swaps between the two answers: 1 - 0 = 1 and 1 - 1 = 0.
            if (step.x != 0 || step.y != 0) _confirmChoice = 1 - _confirmChoice;
            // Stay is answer 0 and Leave is answer 1. With the mouse, hovering picks only if it
            // moved, and a click closes the box and acts only on Leave.
            foreach ((RectInt hit, int choice) in new[] { (_hits.Stay, 0), (_hits.Leave, 1) })
            {
                if (MenuInput.Pad || !hit.Contains(mouse)) continue;
                Cursors.Want(CursorArt.Kind.Hand);
                if (moved) _confirmChoice = choice;
                if (Pointer.Down(0)) { _confirm = false; if (choice == 1) Answered(); return; }
            }
            // Choose on Keep playing just closes the box; Back does the same.
            if (MenuInput.Choose) { _confirm = false; if (_confirmChoice == 1) { Answered(); return; } }
            else if (MenuInput.Back) _confirm = false;
        }

        void Answered()
        {
            // An answer that is neither to the main menu nor Leave quits the application.
            if (!_toMenu) { Leave(); return; }
            // Leave, or any answer while a mode flow is running, goes through ModeFlow.Leave.
            // Otherwise the main menu scene is loaded behind a plain loading card.
            if (_leaving || ModeFlow.Running) ModeFlow.Leave(null); else LoadingScreen.Load("MainMenu", new LoadingCard { Plain = true });
        }

        void Tab(int tab)
        {
            // Wraps both ways: from tab 0, -1 gives (-1 + 4) % 4 = 3.
            _tab = (tab + Tabs.Length) % Tabs.Length;
            _drop = -1;
            // A new list starts at its top, not somewhere a long one left it.
            _scroll = new HudArt.Spring(0);
            _scrollTo = 0;
            _follow = true;
            Build();
            // Selects the first selectable row, which is -1 if the tab has none.
            _row = Next(-1, +1);
        }

        /// <summary>
        /// Walks from a row in a direction to the next selectable one, without wrapping. When there
        /// is none it stays where it was, so Next(-1, +1) on a tab with no selectable rows gives
        /// -1.
        /// </summary>
        int Next(int from, int way)
        {
            for (int i = from + way; i >= 0 && i < _entries.Count; i += way)
                if (_entries[i].Row.Selectable) return i;
            return from;
        }

        void ReadSettings(Vector2Int mouse, bool moved)
        {
            // Bumpers or tab keys switch tabs before anything else, so the rest of this frame
            // reads the new tab.
            if (MenuInput.TabLeft || MenuInput.TabRight)
            {
                Tab(_tab + (MenuInput.TabLeft ? -1 : +1));
                Audio.GameSounds.UI("UI/Paper/Flip", 0.5f, 1f);
            }
            // Builds can change which rows exist (the sound rows depend on the microphone mode),
            // so a highlight left on a missing or unselectable row goes back to the first
            // selectable one.
            if (_row < 0 || _row >= _entries.Count || !_entries[_row].Row.Selectable) _row = Next(-1, +1);

            // An open dropdown takes all input until it closes.
            if (ReadDrop(mouse, moved)) return;

            int was = _row;
            // The tab as it stands now. If Mousing switches tabs, the lift sound is skipped
            // because the flip sound has already played.
            int turns = _tab;
            Vector2Int step = MenuInput.Step;
            if (step.y != 0) { _row = Next(_row, step.y); _follow = true; }
            Entry e = _row >= 0 && _row < _entries.Count ? _entries[_row] : null;
            if (e != null && step.x != 0)
            {
                // Left and right mean different things per kind: on a binding they choose the
                // keyboard (0) or pad (1) column, on a slider they move it by 0.05 within 0 to 1,
                // and on anything else they turn the value.
                if (e.Row.Kind == PauseArt.RowKind.Binding) _column = step.x > 0 ? 1 : 0;
                else if (e.Row.Kind == PauseArt.RowKind.Slider) e.Slide?.Invoke(Mathf.Clamp01(e.Row.Value + step.x * 0.05f));
                else e.Turn?.Invoke(step.x);
            }
            if (e != null && MenuInput.Choose) ChooseRow(e);
            // The pad's extra button or Delete puts the highlighted binding back to its default in
            // the current column.
            if (e != null && e.Control.HasValue && (MenuInput.Extra || Input.GetKeyDown(KeyCode.Delete))) PutBack(e.Control.Value, _column);
            Mousing(mouse, moved);
            if (_row != was && _tab == turns) Audio.GameSounds.UI("UI/Paper/Lift", 0.5f, 1f);
            // Back returns to the slip with the Settings item highlighted, or the first item if it
            // is missing, and restarts the slip's animation.
            if (!MenuInput.Back) return;
            Audio.GameSounds.UI("UI/Paper/Slide", 0.4f, 1f);
            _settings = false;
            _item = Mathf.Max(0, PauseItems.IndexOf(_lines, PauseAction.Settings));
            _menuTime = 0;
        }

        /// <summary>
        /// Opens the options list of a row that has options. The current choice, clamped into
        /// range, is highlighted, and it starts about half a window down before KeepDropInSight
        /// clamps the window.
        /// </summary>
        void Drop(int row)
        {
            if (row < 0 || row >= _entries.Count || _entries[row].Row.Options == null || _entries[row].Row.Options.Length == 0) return;
            _drop = row;
            _dropAt = Mathf.Clamp(_entries[row].Row.Chosen, 0, _entries[row].Row.Options.Length - 1);
            _dropFirst = _dropAt - DropRows / 2;
            KeepDropInSight();
        }

        /// <summary>
        /// Clamps the first visible option so the highlighted one is in view and the window does
        /// not run past the end. With 20 options and the highlight at 19: 19 - 4 = 15, clamped to
        /// [12, 12], so 12; at 2: -2 becomes 0.
        /// </summary>
        void KeepDropInSight()
        {
            int count = _entries[_drop].Row.Options.Length;
            // When there are no more options than DropRows, both bounds fall to 0.
            _dropFirst = Mathf.Clamp(_dropFirst, Mathf.Max(0, _dropAt - DropRows + 1), Mathf.Min(_dropAt, Mathf.Max(0, count - DropRows)));
        }

        /// <returns>The list is open, so nothing else of this screen is read this frame.</returns>
        bool ReadDrop(Vector2Int mouse, bool moved)
        {
            if (_drop < 0) return false;
            // The list closes if its row is gone or is no longer a dropdown after a rebuild, or if
            // the tab is switched.
            if (_drop >= _entries.Count || !_entries[_drop].Row.Dropdown || MenuInput.TabLeft || MenuInput.TabRight) { _drop = -1; return false; }
            Entry e = _entries[_drop];
            int count = e.Row.Options.Length;
            int way = MenuInput.Step.y;
            if (way != 0)
            {
                // Keys move the highlight without wrapping and pull the window along.
                _dropAt = Mathf.Clamp(_dropAt + way, 0, count - 1);
                KeepDropInSight();
            }
            if (MenuInput.Choose) { Picked(e, _dropAt); return true; }
            if (MenuInput.Back) { _drop = -1; return true; }
            // With a pad in use, the mouse part below is skipped.
            if (MenuInput.Pad) return true;

            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) > 0.01f)
                _dropFirst = Mathf.Clamp(_dropFirst - Mathf.RoundToInt(Mathf.Sign(wheel)), 0, Mathf.Max(0, count - DropRows));
            for (int i = 0; i < _hits.Drop.Count; i++)
            {
                // Hit rectangles are counted from the first option the painter last drew. The
                // option < count check below keeps a click on a row past the end from picking
                // anything.
                int option = _hits.DropFirst + i;
                if (!_hits.Drop[i].Contains(mouse)) continue;
                Cursors.Want(CursorArt.Kind.Hand);
                if (moved) _dropAt = option;
                if (Pointer.Down(0) && option < count) { Picked(e, option); return true; }
            }
            // A click of either button outside the list closes it without changing anything.
            if ((Pointer.Down(0) || Pointer.Down(1)) && !_hits.DropBox.Contains(mouse))
                _drop = -1;
            return true;
        }

        void Picked(Entry e, int option)
        {
            _drop = -1;
            // Picking the value already chosen changes nothing and does not call the setter.
            if (option != e.Row.Chosen) e.Pick?.Invoke(option);
        }

        void ChooseRow(Entry e)
        {
            // Choose on a binding starts listening in the current column. On a dropdown choice it
            // opens the list, on any other choice or a toggle it steps forward by one, and on
            // anything else it calls Choose (if the row has one).
            switch (e.Row.Kind)
            {
                case PauseArt.RowKind.Binding: Rebind(e, _column); break;
                case PauseArt.RowKind.Choice when e.Row.Dropdown: Drop(_row); break;
                case PauseArt.RowKind.Choice: case PauseArt.RowKind.Toggle: e.Turn?.Invoke(+1); break;
                default: e.Choose?.Invoke(); break;
            }
        }

        /// <summary>Over a row points at it, a click acts on it, the wheel scrolls the list, a drag slides it, and a right click sends a binding back as it came.</summary>
        void Mousing(Vector2Int mouse, bool moved)
        {
            // None of this runs while a pad is in use.
            if (MenuInput.Pad) return;
            for (int t = 0; t < _hits.Tabs.Count; t++)
            {
                if (!_hits.Tabs[t].Contains(mouse)) continue;
                if (t != _tab) Cursors.Want(CursorArt.Kind.Hand);
                if (Pointer.Down(0) && t != _tab) { Tab(t); Audio.GameSounds.UI("UI/Paper/Flip", 0.5f, 1f); }
            }

            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) > 0.01f && _hits.List.Contains(mouse))
            {
                // Leaving follow mode starts the target from where the list is now, so the first
                // wheel turn does not jump.
                if (_follow) _scrollTo = _scroll.Value;
                _follow = false;
                // Each notch scrolls two rows (30 pixels); Paint clamps the target to the list's
                // length.
                _scrollTo -= wheel * Pitch * 2;
            }

            // While dragging, every rectangle for the dragged row maps the mouse to a value. The
            // first and last 4 pixels of the track count as the ends: on a track at x 100 and 58
            // wide, x 104 gives 0, x 129 gives 0.5 and x 154 gives 1.
            if (_sliding >= 0)
            {
                Cursors.Want(CursorArt.Kind.Grabbing);
                foreach (PauseArt.RowHit hit in _hits.Rows)
                    if (hit.Row == _sliding && hit.Track.width > 0 && _sliding < _entries.Count)
                        _entries[_sliding].Slide?.Invoke(Mathf.Clamp01((mouse.x - hit.Track.x - 4f) / (hit.Track.width - 8f)));
                if (!Pointer.Held(0)) _sliding = -1;
                // Nothing else is hovered or clicked until the drag ends.
                return;
            }

            foreach (PauseArt.RowHit hit in _hits.Rows)
            {
                // Rows scrolled outside the list's rectangle are skipped, along with rows no
                // longer in the entries.
                if (!hit.All.Contains(mouse) || !_hits.List.Contains(mouse) || hit.Row >= _entries.Count) continue;
                Entry e = _entries[hit.Row];
                if (moved)
                {
                    // Hovering with a moving mouse selects the row and, over a binding cell, its
                    // column, and stops the list from following the highlight.
                    if (_follow) _scrollTo = _scroll.Value;
                    _follow = false;
                    _row = hit.Row;
                    if (hit.Key.Contains(mouse)) _column = 0;
                    else if (hit.Pad.Contains(mouse)) _column = 1;
                }
                if (hit.Left.Contains(mouse) || hit.Right.Contains(mouse) || hit.Track.Contains(mouse) || hit.Key.Contains(mouse) || hit.Pad.Contains(mouse)) Cursors.Want(CursorArt.Kind.Hand);
                // A click selects the row, then acts on the part hit: the left box steps back, and
                // the right box runs an action, opens a dropdown or steps forward. A slider track
                // starts a drag, and a key or pad cell starts rebinding in that column.
                if (Pointer.Down(0))
                {
                    _row = hit.Row;
                    if (hit.Left.Contains(mouse)) e.Turn?.Invoke(-1);
                    else if (hit.Right.Contains(mouse)) { if (e.Row.Kind == PauseArt.RowKind.Action) e.Choose?.Invoke(); else if (e.Row.Dropdown) Drop(hit.Row); else e.Turn?.Invoke(+1); }
                    else if (hit.Track.Contains(mouse)) _sliding = hit.Row;
                    else if (hit.Key.Contains(mouse)) Rebind(e, _column = 0);
                    else if (hit.Pad.Contains(mouse)) Rebind(e, _column = 1);
                }
                // A right click on a key or pad cell puts that binding back to its default.
                if (Pointer.Down(1) && e.Control.HasValue && (hit.Key.Contains(mouse) || hit.Pad.Contains(mouse)))
                    PutBack(e.Control.Value, hit.Key.Contains(mouse) ? 0 : 1);
            }
        }

        /// <summary>
        /// Starts listening for a new key or button for a control row, or explains why it cannot.
        /// </summary>
        void Rebind(Entry e, int column)
        {
            if (!e.Control.HasValue) return;
            Control c = e.Control.Value;
            // Pad bindings that are fixed cannot be changed; the message points to the left stick.
            if (column == 1 && PadBinds.Fixed(c))
            {
                Say("Walking is on the left stick.");
                return;
            }
            // A control with no keyboard binding is moved to the pad column when a pad is
            // connected. Without a pad, the player is told what the keyboard uses in its place.
            if (column == 0 && Controls.PadOnly(c) && Pad.Connected) column = _column = 1;
            if (column == 0 && Controls.PadOnly(c)) { Say(c == Control.GetOff ? Loc.F("On a keyboard this is bound to Interact [{0}].", JournalGame.KeyName(Controls.Key(Control.Interact))) : Loc.F("On a keyboard the weapons are bound to the number keys [{0}].", WeaponKeys())); return; }
            if (column == 1 && !Pad.Connected) { Say("No pad is connected."); return; }
            // _listen set to 0 or 1 makes Read pass every frame to Listen, which has five seconds
            // before it gives up.
            _listen = column;
            _listenFor = c;
            _listenFrom = Time.frameCount;
            _listenUntil = Time.unscaledTime + 5f;
            // Cleared for each new listen before PadBinds.Pressed is given it.
            _bumperAlone = false;
        }

        void Listen(bool start)
        {
            // Marks every listening frame, so Rebinding stays true for one frame after listening
            // ends.
            _listenSeen = Time.frameCount;
            // The frame that started listening is skipped, so the click or press that began it is
            // not taken as the new key.
            if (Time.frameCount <= _listenFrom) return;
            // Esc, Start or the five seconds running out cancel without changing anything.
            if (Input.GetKeyDown(KeyCode.Escape) || start || Time.unscaledTime > _listenUntil) { _listen = -1; return; }
            // Delete clears the binding in the column being listened for, and says so.
            if (Input.GetKeyDown(KeyCode.Delete))
            {
                if (_listen == 0) { Controls.Unbind(_listenFor.Value); Say(Loc.F("{0} is on no key now.", Loc.T(Controls.Label(_listenFor.Value)))); }
                else { PadBinds.Unbind(_listenFor.Value); Say(Loc.F("{0} is on no button now.", Loc.T(Controls.Label(_listenFor.Value)))); }
                _listen = -1;
                return;
            }
            if (_listen == 0)
            {
                // Takes the first pressed code in enum order below the first joystick button,
                // which covers keyboard keys and mouse buttons. KeyCode.None and Escape are
                // skipped, since Escape cancels.
                foreach (KeyCode key in (KeyCode[])Enum.GetValues(typeof(KeyCode)))
                {
                    int i = (int)key;
                    if (i == 0 || i >= (int)KeyCode.JoystickButton0 || i == (int)KeyCode.Escape || !Input.GetKeyDown(key)) continue;
                    Controls.Rebind(_listenFor.Value, key);
                    _listen = -1;
                    // After binding, any other controls on the same key are named, since both will
                    // act when it is pressed.
                    var others = Controls.AllSharing(_listenFor.Value);
                    if (others.Count > 0) Say(AssignedTo(others));
                    return;
                }
            }
            else
            {
                PadBind taken = PadBinds.Pressed(ref _bumperAlone);
                // A default button means nothing was pressed yet, so listening goes on.
                if (taken.Button == default) return;
                // A pad binding reserved by Kept is refused and listening ends.
                if (Kept(taken)) { _listen = -1; Say(Pad.Name(taken) + " is kept for the weapons and targets on a pad - choose another."); return; }
                PadBinds.Rebind(_listenFor.Value, taken);
                _listen = -1;
                var others = PadBinds.AllSharing(_listenFor.Value);
                if (others.Count > 0) Say(AssignedTo(others));
            }
        }

        /// <summary>
        /// Builds the message naming the controls that share a key. Callers pass at least one. With
        /// four names the last case gives "A, B" followed by "C, D" joined after them.
        /// </summary>
        static string AssignedTo(List<Control> others)
        {
            string[] names = others.ConvertAll(o => Loc.T(Controls.Label(o))).ToArray();
            switch (names.Length)
            {
                case 1: return Loc.F("The key is already assigned to: {0}", names[0]);
                case 2: return Loc.F("The key is already assigned to: {0}, {1}", names[0], names[1]);
                default: return Loc.F("The key is already assigned to: {0}, {1}, {2}", names[0], names[1], string.Join(", ", names, 2, names.Length - 2));
            }
        }

        /// <summary>
        /// Names the keys of the five controls from Weapon1 on, counting through the enum.
        /// </summary>
        static string WeaponKeys() { var n = new string[5]; for (int i = 0; i < n.Length; i++) n[i] = JournalGame.KeyName(Controls.Key(Control.Weapon1 + i)); return string.Join(", ", n); }

        /// <summary>
        /// Column 0 puts the keyboard binding back to its default, but not for pad-only controls.
        /// Column 1 does the same for the pad binding unless it is fixed. Each change is announced.
        /// </summary>
        void PutBack(Control c, int column)
        {
            if (column == 0)
            {
                if (Controls.PadOnly(c)) return;
                Controls.Rebind(c, Controls.KeyDefault(c));
                Say(Controls.Label(c) + " is on " + JournalGame.KeyName(Controls.Key(c)) + " again.");
            }
            else if (!PadBinds.Fixed(c))
            {
                PadBinds.Default(c);
                Say(Controls.Label(c) + " is on " + Pad.Name(Controls.PadKey(c)) + " again.");
            }
        }

        /// <summary>
        /// Shows a line of text on the sheet for 3.5 seconds of real time; Paint clears it
        /// afterwards.
        /// </summary>
        void Say(string message)
        {
            _message = message;
            _messageUntil = Time.unscaledTime + 3.5f;
        }

        // =========================================================
        // What the settings hold
        // =========================================================

        void Build()
        {
            // Rebuilds the rows of the current tab from the values as they are now. Paint calls
            // this every frame the menu is open, so rows follow changes made elsewhere. The
            // handlers capture the values they were built with.
            _entries.Clear();
            switch (_tab)
            {
                case 2:
                    ScreenRows();
                    GraphicsRows();
                    break;
                case 3: ControlRows(); break;
                case 1: SoundRows(); break;
                default: GameRows(); break;
            }
            // _rows mirrors _entries one to one, so a row index means the same in both.
            _rows.Clear();
            foreach (Entry e in _entries) _rows.Add(e.Row);
        }

        void Heading(string text) => _entries.Add(new Entry { Row = new PauseArt.Row { Kind = PauseArt.RowKind.Heading, Label = text } });

        /// <summary>
        /// Adds a row with a list of options. Turn wraps the captured choice by the step: with 3
        /// options, 2 + 1 gives 0 and 0 - 1 gives 2. A choice below zero (not found) is shown and
        /// turned as 0. Pick passes the index straight to the setter.
        /// </summary>
        void Choice(string label, string note, string[] options, int chosen, Action<int> set, bool dropdown = false)
        {
            int count = options.Length;
            _entries.Add(new Entry
            {
                Row = new PauseArt.Row { Kind = PauseArt.RowKind.Choice, Label = label, Note = note, Options = options, Chosen = Mathf.Max(0, chosen), Dropdown = dropdown },
                Turn = step => set(((Mathf.Max(0, chosen) + step) % count + count) % count),
                Pick = set,
            });
        }

        /// <summary>
        /// Flips the value captured at build time; the next build shows the result.
        /// </summary>
        void Toggle(string label, string note, bool on, Action<bool> set) =>
            _entries.Add(new Entry { Row = new PauseArt.Row { Kind = PauseArt.RowKind.Toggle, Label = label, Note = note, On = on }, Turn = _ => set(!on) });

        /// <summary>
        /// Adds a row that runs its action when chosen, with no value.
        /// </summary>
        void Action(string label, string note, Action does) =>
            _entries.Add(new Entry { Row = new PauseArt.Row { Kind = PauseArt.RowKind.Action, Label = label, Note = note }, Choose = does });

        void GameRows()
        {
            PlayerMovement player = JournalGame.Player;
            // The lock-on mode comes from the player when one exists, else from the saved pref,
            // else the first CombatControl value.
            PlayerMovement.CombatControl mode = player != null ? player.combatControl
                               : PlayerPrefs.HasKey("Setting.CombatControl") ? (PlayerMovement.CombatControl)PlayerPrefs.GetInt("Setting.CombatControl")
                               : Modes[0];
            Heading("General");
            Choice("Sprint", PlayerMovement.SprintToggles ? "Press once to run, until you stop or run out of breath. Press again to walk." : "Runs for as long as the key is held.",
                   new[] { "Hold", "Press to toggle" }, PlayerMovement.SprintToggles ? 1 : 0, i => PlayerMovement.SprintToggles = i == 1);
            // The note for the first mode names the key shown for CombatMode.
            Choice("Lock on", mode == 0 ? Controls.Shown(Control.CombatMode) + " goes in and out of combat, and picks who to fight." : "Locks on by itself to whoever you are fighting.",
                   Array.ConvertAll(Modes, m => JournalGame.Words(m.ToString())), Array.IndexOf(Modes, mode), i =>
                   {
                       PlayerPrefs.SetInt("Setting.CombatControl", (int)Modes[i]);
                       if (JournalGame.Player != null) JournalGame.Player.combatControl = Modes[i];
                   });
            Choice("Horse steering", Player.Riding.Steer == Player.Riding.Steering.Mouse ? "Forward rides toward the mouse, back away from it, the sides across." : Player.Riding.Steer == Player.Riding.Steering.Screen ? "The keys ride the way they point on the screen." : "Forward goes on, left and right turn the horse, back reins it in.",
                   new[] { "Reins", "Toward the mouse", "Screen directions" }, (int)Player.Riding.Steer, i => Player.Riding.Steer = (Player.Riding.Steering)i);
            Choice("Conversations", "Where what people say is written: over their heads, or in a window at the foot of the screen.", new[] { "Over their heads", "In a window" }, (int)DialogueView.Look, i => DialogueView.Look = (DialogueView.Style)i);
            string[] languages = Loc.Languages;
            // A current language missing from the list shows as the first.
            Choice("Language", "What the game is in: the writing on the screen, and what people say and speak aloud.", Array.ConvertAll(languages, Loc.LabelOf), Mathf.Max(0, Array.IndexOf(languages, Loc.Language)), i => Loc.Language = languages[i]);
            Toggle("Newest text", "Words reworded and translated since this version, fetched from us when the game starts.", StudioText.On, on => StudioText.On = on);
            Audio.PlayerVoice.Option[] voices = Audio.PlayerVoice.Options(null);
            // The voice row is added only when there is at least one voice to choose.
            if (voices.Length > 0)
                Choice("Mikuš's voice", "Whose voice Mikuš speaks in.", Array.ConvertAll(voices, v => v.Name), Audio.PlayerVoice.Chosen, i => Audio.PlayerVoice.Chosen = i);
            Toggle("Share how you play", "The keys you press and how you move and fight, as numbers with no name on them, go to us to teach the game's people.",
                   Reports.PlayLog.On, on => { Reports.PlayLog.On = on; if (!on) { Reports.PlayLog.Forget(); Reports.BalanceLog.Forget(); } });
            Toggle("Share how the game runs", "How fast the game runs on the main map and what slows it, with your machine's parts, go to us to make it run better.",
                   Reports.PerfLog.On, on => { Reports.PerfLog.On = on; if (!on) Reports.PerfLog.Forget(); });
            Heading("Accessibility");
            // The setting is also written straight to PlayerPrefs.
            Toggle("Notes in the margins", "Hints written in the journal's margins beside what they are about.", Pen.Notes, on => { Pen.Notes = on; PlayerPrefs.SetInt("Setting.Notes", on ? 1 : 0); });
            // Offered as a dropdown; each choice is labelled in milliseconds, and 0 as None.
            Choice("Beat offset", "For a television that shows the picture and plays the sound late: how much later a stroke on the beat may come, at the sharpening stone.",
                   Array.ConvertAll(RP.Boards.Rhythm.Choices, ms => ms == 0 ? "None" : ms + " ms"), RP.Boards.Rhythm.ChoiceOf(RP.Boards.Rhythm.Ms), i => RP.Boards.Rhythm.Ms = RP.Boards.Rhythm.Choices[i], dropdown: true);
        }

        /// <summary>
        /// Builds the sound tab: volumes, then voice chat. The voice rows depend on the microphone
        /// mode read at build time, so changing the mode changes which rows appear on the next
        /// build.
        /// </summary>
        void SoundRows()
        {
            Heading("Volume");
            Volume("Everything", Audio.MixVolume.Master, false, "How loud the whole game is.");
            Volume("Music", Audio.MixVolume.Music, false, "The music. It gives way a little whenever somebody speaks.");
            Volume("Voices", Audio.MixVolume.Voice, false, "People talking and calling out.");
            Volume("The world around", Audio.MixVolume.Ambience, false, "Wind, rain, birds and insects, a place's own sound. Dulled indoors.");
            Volume("Sounds", Audio.MixVolume.Effects, false, "Everything that happens: the three below together.");
            // The indented volumes are the three under Sounds, plus Instruments.
            Volume("Fighting", Audio.MixVolume.Combat, true, "Blows, parries, bows and arrows, armour.");
            Volume("Footsteps", Audio.MixVolume.Footsteps, true, "Steps, grass brushed through, mud and water.");
            Volume("Things done", Audio.MixVolume.World, true, "Doors, fire, work, things picked up and used.");
            Volume("Instruments", Audio.MixVolume.Instruments, true, "Lutes and the other instruments people play.");
            Volume("Menus", Audio.MixVolume.Interface, false, "The menus and what pops up on the screen.");
            Toggle("Ringing ears", "A gun fired close by leaves the ears ringing for some seconds, the world quieter under it.", Audio.EarRinging.On, on => Audio.EarRinging.On = on);

            Heading("Speaking aloud");
            Net.Voice.VoiceNet.Mic micMode = VoiceNet.MicMode;
            // The note reflects a ranked duel first, then the chosen mode.
            Choice("Microphone", global::Modes.Brawl.ArenaRules.IsRanked ? "Nobody speaks aloud in a ranked duel."
                 : micMode == Net.Voice.VoiceNet.Mic.PushToTalk ? Loc.F("Heard while {0} is held.", Controls.Shown(Control.Talk))
                 : micMode == Net.Voice.VoiceNet.Mic.Open ? "Heard whenever you speak." : "Nobody hears you. You still hear the others.",
                   new[] { "Off", "Hold to talk", "Always open" }, (int)micMode, i => VoiceNet.MicMode = (Net.Voice.VoiceNet.Mic)i);
            // Down under the microphone's own mode, because it belongs to one of them and not to the others.
            if (micMode == Net.Voice.VoiceNet.Mic.PushToTalk)
            {
                // The slider runs 0 to 1 as seconds, snapped to 0.05: a drag to 0.33 gives 0.35 s.
                float grace = VoiceNet.ReleaseDelay;
                _entries.Add(new Entry { Row = new PauseArt.Row { Kind = PauseArt.RowKind.Slider, Label = "Open after letting go", Note = "So the end of a word is not cut off.", Indent = true, Value = grace, ValueText = Loc.F("{0} s", grace.ToString("0.00", CultureInfo.InvariantCulture)) },
                                       Slide = v => VoiceNet.ReleaseDelay = Mathf.Round(v * 20) / 20f });
            }
            else if (micMode == Net.Voice.VoiceNet.Mic.Open)
            {
                // Snapped to steps of 0.02; 0 is shown as Off.
                float gate = VoiceNet.Gate;
                _entries.Add(new Entry { Row = new PauseArt.Row { Kind = PauseArt.RowKind.Slider, Label = "Cut-off", Note = "Anything quieter than this is not sent: keys, breathing, the room.", Indent = true, Value = gate, ValueText = gate <= 0 ? Loc.T("Off") : Mathf.RoundToInt(gate * 100).ToString() },
                                       Slide = v => VoiceNet.Gate = Mathf.Round(v * 50) / 50f });
            }
            // The slider shows half the gain, so it covers 0 to 2. A drag to 0.6 gives Round(24) /
            // 20 = 1.2, shown as 120.
            float gain = VoiceNet.MicGain;
            _entries.Add(new Entry { Row = new PauseArt.Row { Kind = PauseArt.RowKind.Slider, Label = "Your microphone", Note = "How loud the others hear you. The test plays it so.", Indent = true, Value = gain / 2f, ValueText = Mathf.RoundToInt(gain * 100).ToString() },
                                   Slide = v => VoiceNet.MicGain = Mathf.Round(v * 2 * 20) / 20f });
            // The mute row is left out when the microphone is off.
            if (micMode != Net.Voice.VoiceNet.Mic.Off)
                Toggle("Muted", Loc.F("{0} mutes and unmutes while playing.", Controls.Shown(Control.MuteMic)), VoiceNet.SelfMuted, on => VoiceNet.SelfMuted = on);
            Effort speak = VoiceNet.Effort;
            Choice("Speak", Loc.F("A whisper reaches only someone beside you, a shout carries across a field. {0} changes it while playing.", Controls.Shown(Control.VoiceLevel)),
                   new[] { "In a whisper", "Normally", "Shouting" }, (int)speak, i => VoiceNet.Effort = (Net.Voice.Effort)i);
            Toggle("Test the microphone", Steam.Ready ? "Hear yourself while this menu is open." : "Needs Steam running.", VoiceNet.Testing, on => VoiceNet.Testing = on);
            // While testing, a Level row shows the microphone's level as a slider with no Slide
            // handler, so dragging it changes nothing. Because rows are rebuilt each painted
            // frame, it moves with the live level.
            if (VoiceNet.Testing)
            {
                float level = VoiceNet.MicLevel;
                float gate2 = micMode == Net.Voice.VoiceNet.Mic.Open ? VoiceNet.Gate : 0f;
                _entries.Add(new Entry { Row = new PauseArt.Row { Kind = PauseArt.RowKind.Slider, Label = "Level", Indent = true, Value = level,
                                            Note = Steam.VoiceTrouble != null ? "Steam: " + Steam.VoiceTrouble : VoiceCapture.Nothing ? "Steam: " + Steam.LastVoice : gate2 > 0 ? (level >= gate2 ? "Above the cut-off: sent." : "Under the cut-off: not sent.") : null,
                                            ValueText = Mathf.RoundToInt(level * 100).ToString() } });
            }
            Toggle("Hear other players", "Their voices from where they stand, dulled by walls and distance.", VoiceNet.HearOthers, on => VoiceNet.HearOthers = on);
            Toggle("Names of who is speaking", "Down in the left corner, while you hear them.", VoiceNet.ShowNames, on => VoiceNet.ShowNames = on);
            float volume = VoiceNet.Volume;
            // Snapped to 0.05 steps.
            _entries.Add(new Entry { Row = new PauseArt.Row { Kind = PauseArt.RowKind.Slider, Label = "Their volume", Note = "How loud the other players' voices are. Each one is set in the list of players.", Indent = true, Value = volume, ValueText = Mathf.RoundToInt(volume * 100).ToString() },
                                     Slide = v => VoiceNet.Volume = Mathf.Round(v * 20) / 20f });
        }

        /// <summary>
        /// Adds a slider for one mix volume, snapped to 0.05 steps and shown as a percentage. A
        /// sample plays only when the stored value actually changed, so dragging within one step
        /// makes no sound.
        /// </summary>
        void Volume(string label, Audio.MixVolume which, bool indent, string note)
        {
            float was = Audio.AudioMix.Get(which);
            _entries.Add(new Entry
            {
                Row = new PauseArt.Row { Kind = PauseArt.RowKind.Slider, Label = label, Note = note, Indent = indent, Value = was, ValueText = Mathf.RoundToInt(was * 100).ToString() },
                Slide = v => { float before = Audio.AudioMix.Get(which); Audio.AudioMix.Set(which, Mathf.Round(v * 20f) / 20f); if (!Mathf.Approximately(before, Audio.AudioMix.Get(which))) Hear(which); },
            });
        }

        /// <summary>Plays a sample on the bus a volume slider has just changed, so its new level is heard.</summary>
        static void Hear(Audio.MixVolume which)
        {
            // Instruments play one lute note at the new volume, at most once every 0.35 seconds.
            // The other buses play their sample at full level on their own bus, so the bus setting
            // decides how loud it is heard.
            if (which == Audio.MixVolume.Instruments)
            {
                if (Time.unscaledTime - HeardAt[(int)which] < 0.35f) return;
                HeardAt[(int)which] = Time.unscaledTime;
                AudioClip note = Resources.Load<AudioClip>("World/Lute/Lute57");
                if (note != null) Audio.AudioManager.SpawnSound(note, Vector3.zero, false, 15f, Audio.AudioMix.Get(which), false, 0.9f, 1.1f, 1f, false, true, null, 1f, Audio.AudioBus.World, false, false);
                return;
            }
            // Music plays no sample.
            if (which == Audio.MixVolume.Music) return;
            (string id, Audio.AudioBus bus, float min) = which switch
            {
                Audio.MixVolume.Ambience => ("Birds/Blackbird", Audio.AudioBus.Ambience, 0.9f),
                Audio.MixVolume.Effects or Audio.MixVolume.Combat => ("Combat/Hit/Clash", Audio.AudioBus.Combat, 0.15f),
                Audio.MixVolume.Footsteps => ("Steps/Dirt/Walk", Audio.AudioBus.Footsteps, 0.15f),
                Audio.MixVolume.World => ("World/Coins/Clink", Audio.AudioBus.World, 0.15f),
                Audio.MixVolume.Voice => (VoiceSet(), Audio.AudioBus.Voice, 1.2f),
                _ => ("UI/Paper/Slide", Audio.AudioBus.Interface, 0.12f),
            };
            // A sample is skipped if its bus played one less than its gap ago. The time is
            // recorded only when a clip was found.
            if (id == null || Time.unscaledTime - HeardAt[(int)which] < min) return;
            AudioClip clip = Audio.SoundSets.Pick(id);
            if (clip == null) return;
            HeardAt[(int)which] = Time.unscaledTime;
            Audio.AudioManager.SpawnSound(clip, Vector3.zero, false, 15f, 1f, false, 0.9f, 1.1f, UnityEngine.Random.Range(0.97f, 1.03f), false, true, null, 1f, bus, false, false);
        }

        /// <summary>The set voices are spoken in for the chosen language, falling back to the Slovak one.</summary>
        static string VoiceSet()
        {
            // Uses the chosen language's voice set only if a clip can be picked from it.
            string set = "Voices/" + Loc.Language + "/Default";
            return Audio.SoundSets.Pick(set) != null ? set : "Voices/sk/Default";
        }

        /// <summary>When each bus was last heard, so a dragged slider does not play its sample on every step.</summary>
        static readonly float[] HeardAt = new float[Enum.GetValues(typeof(Audio.MixVolume)).Length];

        // -----------------------------------------------------
        // Screen: the size of the window, how it shows, how it
        // paints, and how fast.
        // -----------------------------------------------------

        void ScreenRows()
        {
            // The list is built on first use and kept for the menu's life.
            if (_resolutions == null)
            {
                var list = new List<(int W, int H)>();
                foreach (Resolution r in Screen.resolutions)
                    if (!list.Contains((r.width, r.height))) list.Add((r.width, r.height));
                if (!list.Contains((Screen.width, Screen.height))) list.Add((Screen.width, Screen.height));
                // Sorted by area with the largest first.
                list.Sort((a, b) => (b.W * b.H).CompareTo(a.W * a.H));
                _resolutions = list.ToArray();
            }

            Heading("Interface");
            // The pref holds 0 or -1, clamped to that range; the row shows 0 as As it fits and 1
            // as Smaller, and stores the negated index.
            int chosen = Mathf.Clamp(PlayerPrefs.GetInt("Setting.InterfaceSize", 0), -1, 0);
            Choice("Interface size", "How big the interface is drawn. It grows with the screen as far as it fits; smaller draws it a step down.",
                   new[] { "As it fits", "Smaller" }, -chosen, i =>
                   {
                       PlayerPrefs.SetInt("Setting.InterfaceSize", -i);
                       PixelUI.Refresh(true);
                   });

            Heading("Screen");
            // A mode not offered is shown as Windowed when it is a maximized window, otherwise as
            // Full screen.
            int display = Array.IndexOf(Displays, Screen.fullScreenMode);
            if (display < 0) display = Screen.fullScreenMode == FullScreenMode.MaximizedWindow ? 1 : 0;
            Choice("Display", "Full screen fills the screen but lets you switch to other windows at once.", DisplayNames, display, i =>
            {
                // Going full screen with no resolution ever chosen uses the monitor's own size;
                // otherwise only the mode changes and the size is kept.
                if (Displays[i] == FullScreenMode.FullScreenWindow && !PlayerPrefs.HasKey(ResolutionPref))
                    Screen.SetResolution(Screen.mainWindowDisplayInfo.width, Screen.mainWindowDisplayInfo.height, Displays[i]);
                else
                    Screen.fullScreenMode = Displays[i];
                PlayerPrefs.SetInt(DisplayPref, (int)Displays[i]);
            });
            // A size not in the list gives -1, which the row shows as the first (largest) entry.
            int chose = Array.FindIndex(_resolutions, r => r.W == Screen.width && r.H == Screen.height);
            Choice("Resolution", "How many pixels the game is drawn at. The interface grows in whole steps as it fits.",
                   Array.ConvertAll(_resolutions, r => r.W + " x " + r.H), chose,
                   i => { Screen.SetResolution(_resolutions[i].Item1, _resolutions[i].Item2, Screen.fullScreenMode); PlayerPrefs.SetInt(ResolutionPref, _resolutions[i].Item1 * 100000 + _resolutions[i].Item2); }, dropdown: true);
            Toggle("Vertical sync", "Waits for the screen, so pictures never tear.", QualitySettings.vSyncCount > 0, on =>
            {
                QualitySettings.vSyncCount = on ? 1 : 0;
                PlayerPrefs.SetInt(VSyncPref, on ? 1 : 0);
            });
            // A cap not in Frames is shown as Unlimited.
            int capped = Array.IndexOf(Frames, Application.targetFrameRate);
            Choice("Frame limit", QualitySettings.vSyncCount > 0 ? "With vertical sync on, the screen sets the pace." : "The most pictures a second the game draws.",
                   Array.ConvertAll(Frames, f => f < 0 ? "Unlimited" : f.ToString()), capped < 0 ? Frames.Length - 1 : capped,
                   i => { Application.targetFrameRate = Frames[i]; PlayerPrefs.SetInt(FramesPref, Frames[i]); });
        }

        void GraphicsRows()
        {
            // Custom is offered only while the settings are already custom, so it can be shown but
            // not picked otherwise.
            Preset[] presets = Current == Preset.Custom ? new List<Preset>(Listed) { Preset.Custom }.ToArray() : Listed;
            Heading("Preset");
            // Picking a preset applies it through Set, which sets the rows below.
            Choice("Graphics", "Sets every row below. Ultra Low is for laptops without a graphics card, Steam Deck for the handheld. Changing a row by itself makes it Custom.",
                   Array.ConvertAll(presets, p => Names[(int)p]), Array.IndexOf(presets, Current),
                   i => Set(presets[i]));

            Heading("The graphics card");
            Choice("Drawn at", "How many of the screen's pixels the world is drawn at, then blown up to fill it. The art keeps its own pixels down to a third; the interface is always sharp.",
                   PixelNames, Pixels, SetPixels);
            Choice("Light and shadows", "How finely the light, the shadows and the haze are worked out.", LightNames, LightLevel, SetLight);
            Toggle("Screen effects", "The glow round fire and bright light, the blur on the tops of tall things, the mist off the rain.", Effects, SetEffects);

            Heading("The processor");
            Choice("Life in the world", "How many leaves, insects and puffs of dust are blown about, and how far ahead of you the ground is made.",
                   LifeNames, Core.Detail.Life, SetLife);

            Heading("Both");
            Choice("Grass", "How thick the grass and the flowers grow. Shows on ground as it comes into view.", PlantNames, Plants, SetPlants);
        }

        /// <summary>
        /// Lists the grouped controls first, then every other control in Controls.All order under
        /// one Other heading. After that come a fixed pad row and the two reset actions.
        /// </summary>
        void ControlRows()
        {
            var done = new List<Control>();
            foreach ((string heading, Control[] list) in Groups)
            {
                Heading(heading);
                foreach (Control c in list) { Binding(c); done.Add(c); }
            }
            bool others = false;
            foreach (Control c in Controls.All)
            {
                if (done.Contains(c)) continue;
                // The Zenrilin control is listed only when ZenrilinMode.Mine is set.
                if (c == Control.Zenrilin && !Zenrilin.ZenrilinMode.Mine) continue;
                if (!others) Heading("Other");
                others = true;
                Binding(c);
            }
            Heading("Fixed on a pad");
            // Shows a fixed pad binding on the Controls tab.
            Fixed("Next weapon for the off hand", "1 - 5", Controls.NextOffWeapon, "On a pad, the off hand's weapons in turn.");

            Heading("As they came");
            Action("Every key as it came", "Puts every key back where it started.", () => { Controls.Reset(); Say("Every key is back where it started."); });
            Action("Every pad button as it came", "Puts every pad button back where it started.", () => { PadBinds.Reset(); Say("Every pad button is back where it started."); });
        }

        /// <summary>
        /// A binding row with no Control, so choosing it, Delete and right clicks do nothing to it.
        /// </summary>
        void Fixed(string label, string key, PadBind pad, string note)
        {
            _entries.Add(new Entry { Row = new PauseArt.Row { Kind = PauseArt.RowKind.Binding, Label = label, Key = key, Pad = (PauseArt.Glyph)pad.Button, PadShift = pad.Shift, PadAlt = pad.Alt, Note = Loc.T(note) + " " + Loc.T("It stays where it is.") } });
        }

        /// <summary>
        /// Whether a pad binding matches a fixed one; matching needs the button, Shift and Alt all
        /// to agree. Listen refuses these.
        /// </summary>
        static bool Kept(PadBind bind)
        {
            foreach (PadBind kept in new[] { Controls.NextOffWeapon })
                if (kept.Button == bind.Button && kept.Shift == bind.Shift && kept.Alt == bind.Alt) return true;
            return false;
        }

        /// <summary>
        /// Builds a control's row with its key and pad binding. It marks shared bindings in red and
        /// explains them in the note.
        /// </summary>
        void Binding(Control c)
        {
            PadBind pad = Controls.PadKey(c);
            bool shared = Controls.Shared(c);
            bool padShared = PadBinds.Shared(c);
            _entries.Add(new Entry
            {
                Control = c,
                Row = new PauseArt.Row
                {
                    Kind = PauseArt.RowKind.Binding,
                    Label = Controls.Label(c),
                    Key = Controls.PadOnly(c) ? "Only on a pad"
                        : c == Control.SwitchTarget && Controls.Key(c) == KeyCode.None ? "Wheel"
                        : JournalGame.KeyName(Controls.Key(c)),
                    KeyNone = Controls.PadOnly(c),
                    KeyShared = shared,
                    Pad = (PauseArt.Glyph)pad.Button, PadShift = pad.Shift, PadAlt = pad.Alt,
                    PadShared = padShared,   PadFixed = PadBinds.Fixed(c),
                    PadText = "Left stick",
                    NoteRed = shared || padShared,
                    Note = shared || padShared ? "Something else is on this too - in red. Both happen when it is pressed."
                         : Controls.PadOnly(c) ? "Only on a pad - a keyboard does it another way."
                         : "Choose the key or the button to put it on something else. One may do several things.",
                },
            });
        }

        void Paint(float dt)
        {
            // Rows are rebuilt before painting so values changed elsewhere show this frame.
            if (_open) Build();
            // Works out how far to scroll the list. need is the pixel offset of the highlighted
            // row's top, and total is the height of every row. With rows Heading, A, B, Heading, C
            // and C highlighted, need = 14 + 15 + 15 + 20 = 64 and total = 79.
            if (_settings && _row >= 0)
            {
                RectInt to = PauseArt.ListRect(PauseArt.SheetRect(PixelUI.Size.x, PixelUI.Size.y));
                int need = 0, total = 0;
                for (int i = 0; i < _rows.Count; i++)
                {
                    int h = _rows[i].Kind == PauseArt.RowKind.Heading ? (i == 0 ? HeadingPad : HeadingGap) : Pitch;
                    if (i < _row) need += h;
                    total += h;
                }
                float at = _scroll.Value;
                // Following keeps the highlighted row, and the heading just above it, inside the
                // list: in the example, a list scrolled past 44 comes back to 44, and one ending
                // above 79 moves down.
                if (_follow)
                {
                    int pad = _row > 0 && _rows[_row - 1].Kind == PauseArt.RowKind.Heading ? HeadingGap : 0;
                    if (need - pad < at) at = need - pad;
                    else if (need + Pitch > at + to.height) at = need + Pitch - to.height;
                }
                else
                {
                    // Otherwise the wheel's target is clamped so the list cannot scroll past
                    // either end.
                    _scrollTo = Mathf.Clamp(_scrollTo, 0, Mathf.Max(0, total - to.height));
                    at = _scrollTo;
                }
                // The spring eases toward the target instead of jumping to it.
                _scroll.Step(Mathf.Max(0, at), dt, 4f, 1f);
            }
            if (Time.unscaledTime > _messageUntil) _message = null;

            var size = PixelUI.Size;

            // The slip is painted while it has any fade left. Its painter refills _menuHits; when
            // hidden, those rectangles are cleared so no click can land on them.
            if (_menuAmt > 0)
            {
                MainMenuArt.Reading front = new()
                {
                    W = size.x, H = size.y,
                    T = _menuTime,
                    Items = _items, Enabled = _enabled, Item = _item,
                    Pad = MenuInput.Pad, PlayStation = MenuInput.Kind == MenuInput.PadKind.PlayStation,
                    Paused = true,
                    Shown = _menuAmt,
                    Dim = _fromMenu ? 0 : _openAmt,
                    Back = "Back to the game",
                };
                PixelPaint baked = MainMenuArt.Paint(in front, _menuHits, out Vector2Int _);
                Show(_menuImage, ref _menuTexture, ref _menuFlipped, baked);
            }
            else
            {
                _menuImage.enabled = false;
                _menuHits.Clear();
            }

            var r = new PauseArt.Reading
            {
                W = size.x, H = size.y,
                Open = _openAmt,
                Settings = _settingsAmt,
                Tabs = Tabs, Tab = _tab,
                Rows = _rows, Row = _row, Column = _column, Scroll = _scroll.Value,
                Listening = _listen,
                ListenLeft = _listenUntil - Time.unscaledTime,
                Message = _message,
                DropOpen = _drop >= 0, Dropped = _drop, DropAt = _dropAt, DropFirst = _dropFirst,
                Confirm = _confirmAmt, ConfirmChoice = _confirmChoice,
                Ask = !_toMenu ? null : _leaving ? "Leave for the main menu?" : "Back to the main menu?",
                Pad = MenuInput.Pad,
                PlayStation = MenuInput.Kind == MenuInput.PadKind.PlayStation,
                Time = _time,
            };
            // With neither the sheet nor the confirm box showing, the image is hidden and its hit
            // rectangles cleared. The stamp is reset so the next showing paints.
            if (_settingsAmt <= 0.001f && _confirmAmt <= 0.001f)
            {
                _image.enabled = false;
                _hits.Clear();
                _stamp = 0;
                return;
            }
            // Skips painting and uploading when nothing in the reading changed since the last
            // shown frame.
            int stamp = PauseArt.Stamp(in r);
            if (stamp == _stamp && _image.enabled) return;
            _stamp = stamp;
            Show(_image, ref _texture, ref _flipped, PauseArt.Paint(in r, _hits));
        }

        /// <summary>
        /// Uploads a painting into a texture shown by a raw image. When the size changes, the
        /// texture and its Color32 buffer are made again and the old texture destroyed. Point
        /// filtering keeps the pixels sharp.
        /// </summary>
        static void Show(RawImage image, ref Texture2D texture, ref Color32[] flipped, PixelPaint p)
        {
            if (texture == null || texture.width != p.W || texture.height != p.H)
            {
                if (texture != null) Destroy(texture);
                texture = new Texture2D(p.W, p.H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                flipped = new Color32[p.Px.Length];
                image.texture = texture;
            }
            PixelPaint.Upload(p, texture, flipped);
            // Placed at the canvas origin at the painting's own size.
            PixelUI.Place(image.rectTransform, 0, 0, p.W, p.H);
            image.enabled = true;
        }
    }
}
