/*
 * Runs a photo mode as one lazily made component that outlives scene loads: Open creates it once
 * and calls Begin, which records the time scale, sound pause, cursor and weather, then stops time,
 * blocks the game's controls, holds the camera and hides other overlays. Each Update rebuilds the
 * row list from current state, reads the keys, pad and mouse against it, holds the camera at the
 * roaming point and zoom, and paints the panel and frame guides into a pixel surface shown through
 * a RawImage. Shoot starts a coroutine that takes the overlay out of the frame, captures the
 * screen at a chosen scale, crops it to the frame and writes a PNG. End puts back what Begin
 * recorded, and runs on backing out, when the camera goes or a loading page comes up, and on
 * destroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Camera;
using Core;
using Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace UI.Pixel
{
    using Environment = System.Environment;
    /// Photo mode: the world holds still, the camera roams near the player,
    /// the overlays step aside, and a key saves a picture of what the camera
    /// is showing.
    ///
    /// Time can be slowed or run, so rain falls and the wind moves while you
    /// take it, the hour and the weather can be set, and all of it is put
    /// back on leaving.
    public class PhotoMode : MonoBehaviour
    {
        /// The folder a picture goes into, inside Pictures, on every system.
        public const string Folder = "Black Autumn 1438";

        /// <summary>
        /// Set true by Begin and false by End; Open does nothing while it is true.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// Only with a camera to move, no loading page up, and the time gate
        /// allowing pictures.
        public static bool CanOpen =>
            CameraMovement.Active != null && !LoadingScreen.IsUp && TimeGate.Photo;

        /// <summary>
        /// The one component, made on the first Open, kept across scene loads and reused by every
        /// later Open.
        /// </summary>
        static PhotoMode _instance;

        /// <summary>
        /// The clamp in Moving is a circle around the player, through ClampMagnitude, so a diagonal
        /// reaches no further than a straight line.
        /// </summary>
        const float Reach = 24f;     // how far the camera may wander off the player
        /// <summary>
        /// The held camera size is BaseSize divided by the zoom, so 0.5 doubles the size and 4
        /// quarters it.
        /// </summary>
        const float MinZoom = 0.5f;  // twice as wide as the play view
        const float MaxZoom = 4f;    // four times closer than the play view

        /// <summary>
        /// Panel width in pixel canvas units, narrowed to the screen width less 16 when the screen
        /// is small.
        /// </summary>
        const int PanelW = 330;

        PixelCanvas _canvas;
        UnityEngine.UI.RawImage _image;
        Texture2D _texture;
        Color32[] _flipped;
        /// <summary>
        /// Surfaces kept between frames and handed back to PixelPaint.Fresh by ref, one for the
        /// whole picture and one for the scrolling list.
        /// </summary>
        PixelPaint _kept;
        PixelPaint _keptList;
        /// <summary>
        /// Panel and list rects in pixel canvas units with the origin top left, the frame the Mouse
        /// property reports in; both are emptied while the panel is hidden.
        /// </summary>
        RectInt _panel;
        RectInt _list;
        /// <summary>
        /// How many pixel rows of the list are scrolled off the top.
        /// </summary>
        int _scroll;
        /// <summary>
        /// Rebuilt from scratch by Build every frame; its indices are the ones _row, _sliding and
        /// each hit's Row refer to.
        /// </summary>
        readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Rects of the selectable rows drawn in the visible part of the list on the last Paint.
        /// </summary>
        readonly List<PauseArt.RowHit> _hits = new List<PauseArt.RowHit>();
        /// <summary>
        /// The selected row, or -1 for none, in which case Read selects the first selectable row.
        /// </summary>
        int _row = -1;
        /// <summary>
        /// The slider row being dragged with the left button, or -1; it ends when the button is let
        /// go.
        /// </summary>
        int _sliding = -1;
        int _openedAt;            // the frame it opened, so the key that opened it does nothing more
        bool _hidden;             // H hides the panel and its help for a clean shot; again shows it

        /// <summary>
        /// True while Capture runs; Update then only keeps holding the camera, reading and painting
        /// nothing, and Shoot ignores further presses.
        /// </summary>
        bool _capturing;

        /// <summary>
        /// A move of more than one screen pixel counts; only then does hovering select a row, so a
        /// still mouse does not take the selection from the arrows.
        /// </summary>
        Vector3 _mouseWas;        // the mouse, to tell a nudge from a stop

        float _zoom = 1f;

        /// <summary>
        /// The pointer in screen pixels on the last dragged frame.
        /// </summary>
        Vector2 _dragWas;
        bool _dragging;           // the right or middle button held drags the view

        // The last direction of the arrows and when it repeats next: the
        // first push moves one row, holding it repeats after a moment.
        Vector2Int _way;
        /// <summary>
        /// Unscaled time at which a held direction fires again: 0.35 seconds after the first push,
        /// then every 0.06 seconds.
        /// </summary>
        float _wayAt;

        int _flow;                // 0 stopped, 1 slowed, 2 running
        /// <summary>
        /// Slider value from 0 to 1; 0.5 is neutral, and Look turns it into -1 to 1.
        /// </summary>
        float _brightness = 0.5f;
        /// <summary>
        /// Kept on the instance, so the choice holds from one opening to the next; Begin applies
        /// it.
        /// </summary>
        bool _showPlayer = true;

        // The past, before the modes could change it, so what is put back is
        // what was there and not what the modes make of it.
        float _timeWas = 1f;
        /// <summary>
        /// Whether sound was paused before opening, read in Begin before Flow(0) pauses it.
        /// </summary>
        bool _audioWas;
        bool _cursorWas;
        bool _lockedWas;
        /// <summary>
        /// Set only when the weather row is used; without it WeatherPutBack leaves the weather
        /// alone.
        /// </summary>
        bool _weatherChanged;
        CursorLockMode _lockWas;
        string _weatherWas;
        /// <summary>
        /// Handed to HideOverlays and later to ShowOverlays, so the same list carries from hiding
        /// to showing.
        /// </summary>
        readonly List<Canvas> _canvases = new List<Canvas>();
        /// <summary>
        /// The frame the overlays were last hidden, so Update can hide them again 30 frames later.
        /// </summary>
        int _scannedAt;
        /// <summary>
        /// Only renderers this mode turned off; ones already off are left out, so showing the
        /// player again never turns on what the game had hidden.
        /// </summary>
        readonly HashSet<Renderer> _player = new HashSet<Renderer>();
        /// <summary>
        /// Shared scratch list for GetComponentsInChildren, cleared after each use.
        /// </summary>
        static readonly List<Renderer> Found = new List<Renderer>();

        /// <summary>
        /// Parallel to FlowScales by index: stopped runs at 0, slowed at a quarter, running at
        /// normal speed.
        /// </summary>
        static readonly string[] Flows = { "Stopped", "Slowed", "Running" };
        static readonly float[] FlowScales = { 0f, 0.25f, 1f };

        /// <summary>
        /// Indices into Looks, Frames with FrameAspects, and Sizes with SizeScales.
        /// </summary>
        int _look;                // colour and grain over the whole picture
        int _frame;               // a shape cut from the picture
        int _size;                // how many pixels the picture has

        /// <summary>
        /// Both from 0 to 1, set by their sliders and passed on through Look.
        /// </summary>
        float _vignette;          // darkened edges
        float _grain;             // fine grain

        /// <summary>
        /// The look names, with only "Ink" passed through Loc.In and the others used as they stand.
        /// </summary>
        static readonly string[] Looks = System.Array.ConvertAll(Showcase.PhotoLook.Names,
            n => n == "Ink" ? Loc.In("photo", n) : n);
        static readonly string[] Sizes = { "As the screen", "Twice", "Four times" };
        static readonly int[] SizeScales = { 1, 2, 4 };

        /// <summary>
        /// Made in Begin and disposed in End.
        /// </summary>
        Showcase.PhotoLook _lookFx;                         // a full screen pass, not the gui

        /// <summary>
        /// Frame 0 draws nothing in FrameOver; frames with a positive aspect also get corner marks.
        /// </summary>
        static string[] Frames => Showcase.Photo.Frames;
        static float[] FrameAspects => Showcase.Photo.FrameAspects;

        /// <summary>
        /// A message takes the place of the selected row's note in the footer until _messageUntil,
        /// in unscaled time.
        /// </summary>
        string _message;
        float _messageUntil;

        /// <summary>
        /// Set to 1 after a save and faded to 0 over 0.3 seconds; Paint lifts the picture toward a
        /// warm white by it.
        /// </summary>
        float _flash;

        /// <summary>
        /// Runs when the subsystems register, so the static state does not carry over into a play
        /// session when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            IsOpen = false;
            _instance = null;
        }

        public static void Open()
        {
            // Refuses a second opening and any opening CanOpen forbids.
            if (IsOpen || !CanOpen) return;
            if (_instance == null)
            {
                var go = new GameObject("Photo Mode");
                // Kept across scene loads, so the instance and its settings stay for later
                // openings.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<PhotoMode>();
            }

            _instance.Begin();
        }

        void Awake()
        {
            _canvas = PixelCanvas.Make("Photo Canvas", 60, false);
            _canvas.transform.SetParent(transform, false);
            _image = PixelUI.Picture("Photo", _canvas.Content);
            // Off until Paint has put a texture in it.
            _image.enabled = false;
        }

        void OnEnable()
        {
            // The handler stays subscribed while the component is enabled and only acts while the
            // mode is open with the player hidden.
            RenderPipelineManager.beginContextRendering += BeforeDrawn;
        }

        void OnDisable()
        {
            RenderPipelineManager.beginContextRendering -= BeforeDrawn;
        }

        // The player is hidden again before every rendering, so renderers the
        // game turns back on between frames stay out of the picture.
        void BeforeDrawn(ScriptableRenderContext context, List<UnityEngine.Camera> cameras)
        {
            if (IsOpen && !_showPlayer) HidePlayer();
        }

        void OnDestroy()
        {
            // If the object goes while open, End still puts the time, cursor, weather and overlays
            // back.
            if (IsOpen) End();
        }

        /// <summary>
        /// Records every setting End restores before changing any of them, so what comes back is
        /// what was there.
        /// </summary>
        void Begin()
        {
            var move = CameraMovement.Active;
            var cam = move.GetComponent<UnityEngine.Camera>();

            IsOpen = true;
            // Read runs only on later frames, so the press that opened the mode is not read again.
            _openedAt = Time.frameCount;
            _hidden = false;
            _row = -1;
            _scroll = 0;
            _flow = 0;
            _message = null;
            _flash = 0f;

            // The time scale to go back to, never a stopped one.
            _timeWas = Time.timeScale > 0f ? Time.timeScale : 1f;
            _audioWas = AudioListener.pause;
            // After the time scale and sound pause are recorded, since Flow(0) stops the one and
            // pauses the other.
            Flow(0);

            // The game's own controls stop while this mode reads the keys.
            Controls.Block(this, true);

            _cursorWas = Cursor.visible;
            _lockWas = Cursor.lockState;
            // The cursor is unlocked so the menu can be used; its visibility is left as it was.
            Cursor.lockState = CursorLockMode.None;

            _at = move.transform.position;
            _home = Home(_at);
            // The zoom starts at whatever the camera shows now: BaseSize 5 with an orthographic
            // size of 10 gives 0.5, with 2.5 gives 2; without a camera it is 1, and Max keeps a
            // zero size from dividing.
            _zoom = Mathf.Clamp(move.BaseSize / Mathf.Max(0.01f, cam != null ? cam.orthographicSize : move.BaseSize),
                MinZoom, MaxZoom);
            move.Hold(_at, move.BaseSize / _zoom);

            // The weather before it is touched, so the end puts back what it
            // was rather than what the photographing of it left standing.
            WeatherSnapshot();

            HideCanvases();
            ShowPlayer(_showPlayer);

            // Made fresh each opening and given the current look at once through Look.
            _lookFx = new Showcase.PhotoLook(transform, cam, 1000f);
            Look();
        }

        /// <summary>
        /// Undoes Begin; IsOpen goes false first, so Update, which may have called this, stops at
        /// its next check.
        /// </summary>
        void End()
        {
            IsOpen = false;
            _sliding = -1;
            _dragging = false;

            var move = CameraMovement.Active;
            if (move != null) move.Release();

            // Set through the same name Flow used, back to the recorded scale.
            TimeScale.Set(_timeWas, nameof(PhotoMode));
            AudioListener.pause = _audioWas;

            Controls.Block(this, false);
            Cursor.visible = _cursorWas;
            Cursor.lockState = _lockWas;

            // A shift of 0 returns the clock's shown hour to the real one.
            if (World.WorldClock.Instance != null) World.WorldClock.Instance.ShownShift = 0;
            WeatherPutBack();

            ShowCanvases();
            ShowPlayer(true);
            _player.Clear();
            // Null after disposal, so the Look calls made while closed do nothing.
            _lookFx?.Dispose();
            _lookFx = null;
            _image.enabled = false;
        }

        // === The picture ==================================================

        /// Where the camera looks, and the player's place it stays within
        /// reach of.
        Vector2 _at;
        /// <summary>
        /// Refreshed in every Moving call, so the reach follows the player while time runs.
        /// </summary>
        Vector2 _home;

        /// <summary>
        /// Keeps the fallback when there is no local player, so the camera holds its last home
        /// instead of jumping.
        /// </summary>
        static Vector2 Home(Vector2 fallback)
        {
            var local = PlayerMovement.Local;
            return local != null ? (Vector2)local.transform.position : fallback;
        }

        /// <summary>
        /// Takes an index into Flows; the Time row only ever passes 0 to 2, since Choice wraps its
        /// index.
        /// </summary>
        void Flow(int flow)
        {
            _flow = flow;
            // Time stops with the game under it, whatever stopped it before.
            TimeScale.Set(FlowScales[flow], nameof(PhotoMode));
            // Sound pauses only while time is stopped.
            AudioListener.pause = flow == 0;
        }

        /// Every overlay except our own, which is the picture.
        void HideCanvases()
        {
            // Recorded so Update hides overlays again 30 frames on.
            _scannedAt = Time.frameCount;
            Showcase.Photo.HideOverlays(_canvases, _canvas.Canvas);
        }

        void ShowCanvases()
        {
            Showcase.Photo.ShowOverlays(_canvases);
        }

        /// <summary>
        /// Showing turns on only the renderers recorded in _player and forgets them; hiding adds to
        /// them.
        /// </summary>
        void ShowPlayer(bool show)
        {
            if (show)
            {
                foreach (var r in _player)
                    if (r != null) r.enabled = true;
                _player.Clear();
                return;
            }

            HidePlayer();
        }

        /// <summary>
        /// Hides the player's renderers and, while riding is busy with a horse, the horse's too; it
        /// runs again before each rendering.
        /// </summary>
        void HidePlayer()
        {
            var local = PlayerMovement.Local;
            if (local == null) return;
            HideUnder(local.transform);

            var riding = local.Riding;
            if (riding != null && riding.Busy && riding.Horse != null)
                HideUnder(riding.Horse.transform);
        }

        /// <summary>
        /// Collects the renderers under the root, turns off those still on and records them; the
        /// set keeps a renderer hidden twice from being recorded twice.
        /// </summary>
        void HideUnder(Transform root)
        {
            root.GetComponentsInChildren(Found);
            foreach (var r in Found)
            {
                if (r == null || !r.enabled) continue;
                r.enabled = false;
                _player.Add(r);
            }

            Found.Clear();
        }

        /// The weather before this mode could change it, put back when it
        /// closes.
        void WeatherSnapshot()
        {
            var w = World.WeatherSystem.Instance;
            _weatherChanged = false;
            // The name is kept rather than the state itself, since SetWeather takes a name, with
            // whether the weather was locked.
            _weatherWas = (w != null && w.Current != null) ? w.Current.name : null;
            _lockedWas = w != null && w.IsLocked;
        }

        /// <summary>
        /// Puts the weather back only if the Weather row changed it and a name was recorded, with
        /// the lock it had before.
        /// </summary>
        void WeatherPutBack()
        {
            var w = World.WeatherSystem.Instance;
            if (!_weatherChanged || w == null || string.IsNullOrEmpty(_weatherWas)) return;
            w.SetWeather(_weatherWas, 0f, _lockedWas);
            _weatherChanged = false;
        }

        void Look()
        {
            // Brightness goes from 0..1 to -1..1: 0.25 gives -0.5, 0.5 gives 0.
            _lookFx?.Set(_look, (_brightness - 0.5f) * 2f, _vignette, _grain);
        }

        // === Keys and the menu ============================================

        void Update()
        {
            // Each frame: fade the flash, end the mode if the camera or page is gone, rehide
            // overlays, then build the rows, read input, hold the camera and paint.
            if (!IsOpen) return;

            // Unscaled, since the time scale may be 0 while stopped.
            float dt = Time.unscaledDeltaTime;
            _flash = Mathf.MoveTowards(_flash, 0f, dt / 0.3f);
            if (Time.unscaledTime > _messageUntil) _message = null;

            var move = CameraMovement.Active;
            if (move == null || LoadingScreen.IsUp)
            {
                // The camera is gone, or a loading page came up.
                End();
                return;
            }

            // Overlays that came up since are hidden again every 30 frames.
            if (Time.frameCount - _scannedAt > 30) HideCanvases();

            // While capturing, the camera is still held but nothing is painted, since Capture has
            // turned the overlay image off for the shot.
            if (_capturing)
            {
                move.Hold(_at, move.BaseSize / _zoom);
                return;
            }

            Build();

            if (Time.frameCount > _openedAt) Read(dt);
            // Read may have closed the mode.
            if (!IsOpen) return;

            // After Read, so this frame's movement and zoom are what the camera holds.
            move.Hold(_at, move.BaseSize / _zoom);

            if (_hidden) Cursors.Want(CursorArt.Kind.Hidden);
            Paint();
        }

        /// <summary>
        /// The pointer in pixel canvas units, flipped to a top left origin: with a scale of 3 and a
        /// screen 1080 high, a pointer at (300, 1080) gives (100, 0).
        /// </summary>
        Vector2Int Mouse
        {
            get
            {
                var at = Pointer.At;
                return new Vector2Int(Mathf.FloorToInt(at.x / PixelUI.Scale),
                    Mathf.FloorToInt((Screen.height - at.y) / PixelUI.Scale));
            }
        }

        /// <summary>
        /// Backing out, shooting and hiding are read first and the first two end the frame's
        /// reading; the camera moves even with the panel hidden, but the rows are read only while
        /// it shows.
        /// </summary>
        void Read(float dt)
        {
            // Backing out closes photo mode, from the keyboard or a pad.
            bool back = Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace)
                || MenuInput.PadDown(g => g.buttonEast)
                || MenuInput.PadDown(g => g.startButton);
            if (back) { End(); return; }

            if (Input.GetKeyDown(KeyCode.Space) || MenuInput.PadDown(g => g.buttonNorth))
            {
                Shoot();
                return;
            }

            if (Input.GetKeyDown(KeyCode.H) || Input.GetKeyDown(KeyCode.Tab) || MenuInput.PadDown(g => g.buttonWest))
                _hidden = !_hidden;

            var mouse = Mouse;
            // With the panel hidden nothing counts as over it, so the wheel zooms anywhere.
            bool overPanel = !_hidden && _panel.Contains(mouse);

            Moving(dt, overPanel);
            if (_hidden) return;

            var way = Arrows();

            // A missing, out of range or unselectable row gives way to the first selectable row.
            if (_row < 0 || _row >= _entries.Count || !_entries[_row].Row.Selectable)
                _row = Next(-1, 1);
            if (way.y != 0)
                _row = Next(_row, way.y);

            var entry = _row >= 0 && _row < _entries.Count ? _entries[_row] : null;
            if (entry != null && way.x != 0)
            {
                // A slider moves by its step per arrow press, so the Hour slider moves a quarter
                // hour.
                if (entry.Row.Kind == PauseArt.RowKind.Slider)
                    entry.Slide?.Invoke(Mathf.Clamp01(entry.Row.Value + way.x * entry.Step));
                else
                    entry.Turn?.Invoke(way.x);
            }

            // Enter or the south button act on the selected row through Choose.
            if (entry != null && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || MenuInput.PadDown(g => g.buttonSouth)))
                Choose(entry);

            Mousing(mouse);
        }

        /// WASD and the left stick move the camera, the wheel and the triggers
        /// zoom, and the right or middle button held drags the view; it stays
        /// within reach of the player.
        void Moving(float dt, bool overPanel)
        {
            var move = CameraMovement.Active;
            // The held camera size; movement scales with it so the pan looks the same at every
            // zoom, 1.1 sizes a second: BaseSize 5 at zoom 2 moves 2.75 units a second, three
            // times that with Shift.
            float view = move.BaseSize / _zoom;

            var step = Vector2.zero;

            if (Input.GetKey(KeyCode.W)) step.y += 1;
            if (Input.GetKey(KeyCode.S)) step.y -= 1;
            if (Input.GetKey(KeyCode.A)) step.x -= 1;
            if (Input.GetKey(KeyCode.D)) step.x += 1;

            var stick = MenuInput.LeftStick;
            // The stick counts past 0.2, and the sum with the keys is clamped to length 1, so
            // using both is no faster.
            if (stick.magnitude > 0.2f) step += stick;

            bool runs = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            float speed = runs ? 3f : 1f;
            _at += Vector2.ClampMagnitude(step, 1f) * (view * 1.1f * speed * dt);

            // The wheel only where the menu is not under it, so turning a
            // setting is not also zooming.
            float wheel = overPanel ? 0f : Input.mouseScrollDelta.y;

            // On a pad the right stick and the triggers do what the wheel
            // does here: zoom.
            float pad = MenuInput.RightStick.y;
            // Below 0.2 the right stick is ignored; the triggers add their difference on top.
            if (Mathf.Abs(pad) < 0.2f) pad = 0f;
            var gamepad = Pad.Current;
            if (gamepad != null)
                pad += gamepad.rightTrigger.ReadValue() - gamepad.leftTrigger.ReadValue();

            // Each wheel notch multiplies the zoom by 1.12, so two notches give about 1.25.
            if (Mathf.Abs(wheel) > 0.01f)
                _zoom *= Mathf.Pow(1.12f, wheel);

            // A full push doubles the zoom per second, in unscaled time.
            if (Mathf.Abs(pad) > 0.01f)
                _zoom *= Mathf.Pow(2f, pad * dt);

            _zoom = Mathf.Clamp(_zoom, MinZoom, MaxZoom);

            if (Pointer.Held(1) || Pointer.Held(2))
            {
                // A drag starts only off the panel, but once started it carries on over it.
                if (_dragging || !overPanel)
                {
                    Vector2 here = Pointer.At;
                    if (_dragging)
                        _at -= (Vector2)(here - _dragWas) * (2f * view / Mathf.Max(1, Screen.height));
                    _dragWas = here;
                    _dragging = true;
                    Cursors.Want(CursorArt.Kind.Grabbing);
                }
                else _dragging = false;
            }
            else _dragging = false;

            _home = Home(_home);
            // The point is pulled back onto the circle of Reach around the player after every kind
            // of movement.
            _at = _home + Vector2.ClampMagnitude(_at - _home, Reach);
        }

        /// The arrows and the four directions of a pad.
        Vector2Int Arrows()
        {
            var way = Vector2Int.zero;
            if (Input.GetKey(KeyCode.UpArrow)) way.y = -1;
            else if (Input.GetKey(KeyCode.DownArrow)) way.y = 1;
            else if (Input.GetKey(KeyCode.LeftArrow)) way.x = -1;
            else if (Input.GetKey(KeyCode.RightArrow)) way.x = 1;

            var pad = Pad.Current;
            if (pad != null && way == Vector2Int.zero)
            {
                var d = pad.dpad.ReadValue();
                if (Mathf.Abs(d.y) > 0.5f) way.y = d.y > 0 ? -1 : 1;
                else if (Mathf.Abs(d.x) > 0.5f) way.x = d.x > 0 ? 1 : -1;
            }

            float now = Time.unscaledTime;
            // A new direction fires at once and arms the first repeat; letting go counts as a new
            // direction, zero, and returns nothing.
            if (way != _way) { _way = way; _wayAt = now + 0.35f; return way; }
            if (way != Vector2Int.zero && now >= _wayAt) { _wayAt = now + 0.06f; return way; }
            return Vector2Int.zero;
        }

        /// <summary>
        /// Walks from the row in the given direction to the next selectable one, and stays put at
        /// either end instead of wrapping; from -1 going down it finds the first.
        /// </summary>
        int Next(int from, int way)
        {
            for (int r = from + way; r >= 0 && r < _entries.Count; r += way)
                if (_entries[r].Row.Selectable) return r;
            return from;
        }

        /// <summary>
        /// Choices and toggles step forward by one and actions run; sliders have neither, so
        /// confirming one does nothing.
        /// </summary>
        void Choose(Entry e)
        {
            if (e.Row.Kind == PauseArt.RowKind.Choice || e.Row.Kind == PauseArt.RowKind.Toggle)
                e.Turn?.Invoke(1);
            else
                e.Choose?.Invoke();
        }

        void Mousing(Vector2Int mouse)
        {
            // The delta is taken before _mouseWas is updated, even on a pad, so the first mouse
            // move after using a pad is still seen.
            bool moved;
            {
                var at = Pointer.At;
                var delta = at - _mouseWas;
                moved = delta.sqrMagnitude > 1f;
            }
            _mouseWas = Pointer.At;
            if (MenuInput.Pad) return;

            if (_sliding >= 0)
            {
                Cursors.Want(CursorArt.Kind.Grabbing);
                foreach (var hit in _hits)
                    if (hit.Row == _sliding && hit.Track.width > 0)
                        _entries[_sliding].Slide?.Invoke(
                            Mathf.Clamp01((mouse.x - hit.Track.x - 4f) / (hit.Track.width - 8f)));
                if (!Pointer.Held(0)) _sliding = -1;
                return;
            }

            // The wheel over the list moves the selection; Panel then scrolls to keep it in view.
            if (_list.Contains(mouse) && Mathf.Abs(Input.mouseScrollDelta.y) > 0.01f)
                _row = Next(_row, Input.mouseScrollDelta.y > 0 ? -1 : 1);

            foreach (var h in _hits)
            {
                var hit = h;
                // A row scrolled partly out still has its whole rect, so the mouse must also be
                // inside the list.
                if (!hit.All.Contains(mouse) || !_list.Contains(mouse)) continue;
                var e = _entries[hit.Row];

                if (moved) _row = hit.Row;

                if (hit.Left.Contains(mouse) || hit.Right.Contains(mouse) || hit.Track.Contains(mouse))
                    Cursors.Want(CursorArt.Kind.Hand);

                // The rest needs a fresh left press; hovering only selects and sets the cursor.
                if (!Pointer.Down(0)) continue;

                _row = hit.Row;
                if (hit.Left.Contains(mouse)) e.Turn?.Invoke(-1);
                else if (hit.Right.Contains(mouse))
                {
                    // The right part of an action row runs it; on other rows it steps forward.
                    if (e.Row.Kind == PauseArt.RowKind.Action) e.Choose?.Invoke();
                    else e.Turn?.Invoke(1);
                }
                else if (hit.Track.Contains(mouse)) _sliding = hit.Row;
            }
        }

        // === The rows =====================================================

        void Build()
        {
            // The rows are made anew each frame from the current values, so each closure steps
            // from the value shown now; the order of the calls below fixes every row's index.
            _entries.Clear();

            Heading("Camera");
            Slider("Zoom",
                   "How near the camera is. The mouse wheel, or the triggers on a pad, do the same.",
                   Mathf.InverseLerp(Mathf.Log(MinZoom), Mathf.Log(MaxZoom), Mathf.Log(_zoom)),
                   "x" + _zoom.ToString("0.0"),
                   v => _zoom = Mathf.Exp(Mathf.Lerp(Mathf.Log(MinZoom), Mathf.Log(MaxZoom), v)), 0.05f);
            Action("Back to yourself", "The camera back over you, as near as it was.",
                   () => { _at = Home(_at) + Vector2.up * (PlayerMovement.Local != null ? 0.5f : 0f); _zoom = 1f; });

            Heading(Loc.In("photo", "Time"));
            Choice("Time",
                   "Stopped holds everything still. Slowed and running let rain fall and the wind move, so let it run a moment, then stop it.",
                   Flows, _flow, Flow);

            var clock = World.WorldClock.Instance;
            if (clock != null)
            {
                float hours = clock.Hours;
                int h = Mathf.FloorToInt(hours);
                // 13.75 hours reads as 13:45.
                int m = Mathf.FloorToInt((hours - h) * 60f);
                Slider("Hour",
                       "The time of day for the picture alone. It goes back to the real hour on leaving.",
                       hours / 24f, $"{h:00}:{m:00}",
                       v =>
                       {
                           // Snapped to quarter hours, so the slider reads as
                           // the story's hours rather than as a noise.
                           float target = Mathf.Round(v * 96f) / 96f * 1440f;
                           // The current shift is taken out of MinuteOfDay before the new one is
                           // set: v 0.75 gives 1080 minutes, and with MinuteOfDay 660 and
                           // ShownShift 60, now is 600 and the shift becomes 480.
                           float now = Mathf.Repeat(clock.MinuteOfDay - clock.ShownShift, 1440f);
                           clock.ShownShift = target - now;
                       },
                       1f / 96f);
            }

            // The weather is read fresh each time the rows are built.
            var weather = World.WeatherSystem.Instance;
            if (weather != null && weather.states != null && weather.states.Count > 0)
            {
                var names = new string[weather.states.Count];
                int chosen = 0;
                for (int s = 0; s < names.Length; s++)
                {
                    // Empty states show as "-", and picking one does nothing; if none matches the
                    // current weather the first is shown as chosen.
                    names[s] = weather.states[s] != null ? weather.states[s].name : "-";
                    if (weather.Current == weather.states[s]) chosen = s;
                }
                Choice("Weather",
                       "The weather for the picture. It comes back as it was on leaving.",
                       names, chosen,
                       i =>
                       {
                           if (weather.states[i] == null) return;
                           // The same 0 WeatherPutBack uses, with true for the lock where it
                           // passes the recorded one.
                           weather.SetWeather(weather.states[i].name, 0f, true);
                           _weatherChanged = true;
                       });
            }

            Heading("Picture");
            Choice("Look", "The colours of the whole picture.", Looks, _look,
                   i => { _look = i; Look(); });
            Slider("Brightness", "Lighter or darker, the light itself left as it is.",
                   _brightness, ((_brightness - 0.5f) * 2f).ToString("+0.0;-0.0;0"),
                   v => { _brightness = v; Look(); });
            Slider("Darkened edges", "The corners going dark, drawing the eye in.",
                   _vignette, Mathf.RoundToInt(_vignette * 100).ToString(),
                   v => { _vignette = v; Look(); });
            Slider("Grain", "The fine grain of an old picture.", _grain,
                   Mathf.RoundToInt(_grain * 100).ToString(),
                   v => { _grain = v; Look(); });
            Choice("Frame",
                   "A shape laid over the screen. The picture is cut to it when it is saved; thirds only guides the eye.",
                   Frames, _frame, i => _frame = i);
            Toggle("Show yourself", "Leave yourself out of the picture, for the world alone.", _showPlayer,
                   on => { _showPlayer = on; ShowPlayer(on); });

            Heading("Saving");
            Choice("Picture size", "How many pixels the saved picture has, against the screen.", Sizes, _size, i => _size = i);
            Action("Take the picture",
                   Loc.F("Pictures go into {0}", PicturesFolder()),
                   Shoot);
        }

        /// <summary>
        /// A heading carries a label and no action.
        /// </summary>
        void Heading(string text)
        {
            _entries.Add(new Entry { Row = new PauseArt.Row { Kind = PauseArt.RowKind.Heading, Label = text } });
        }

        /// <summary>
        /// The index wraps both ways: chosen 0, a step of -1 and three options give ((-1 % 3) + 3)
        /// % 3 = 2; a chosen of -1 is read as 0.
        /// </summary>
        void Choice(string label, string note, string[] options, int chosen, Action<int> set)
        {
            _entries.Add(new Entry
            {
                Row = new PauseArt.Row
                {
                    Kind = PauseArt.RowKind.Choice, Label = label, Note = note, Options = options, Chosen = Mathf.Max(0, chosen)
                },
                Turn = way => set(((Mathf.Max(0, chosen) + way) % options.Length + options.Length) % options.Length)
            });
        }

        /// <summary>
        /// Any direction flips the value.
        /// </summary>
        void Toggle(string label, string note, bool on, Action<bool> set)
        {
            _entries.Add(new Entry
            {
                Row = new PauseArt.Row { Kind = PauseArt.RowKind.Toggle, Label = label, Note = note, On = on },
                Turn = _ => set(!on)
            });
        }

        /// <summary>
        /// Only the shown value is clamped; arrow steps are clamped in Read and the mouse drag in
        /// Mousing before they reach the slide.
        /// </summary>
        void Slider(string label, string note, float value, string shown, Action<float> slide, float step = 0.05f)
        {
            _entries.Add(new Entry
            {
                Row = new PauseArt.Row
                {
                    Kind = PauseArt.RowKind.Slider, Label = label, Note = note, Value = Mathf.Clamp01(value),
                    ValueText = shown
                },
                Slide = slide, Step = step
            });
        }

        void Action(string label, string note, Action does)
        {
            _entries.Add(new Entry
            {
                Row = new PauseArt.Row { Kind = PauseArt.RowKind.Action, Label = label, Note = note },
                Choose = does
            });
        }

        // === Taking it ====================================================

        void Shoot()
        {
            // One capture at a time.
            if (_capturing) return;
            StartCoroutine(Capture());
        }

        IEnumerator Capture()
        {
            _capturing = true;
            // The overlay is off and the cursor hidden, and the capture waits for the frame's end,
            // so only the game's own drawing is read.
            _image.enabled = false;

            bool cursor = Cursor.visible;
            Cursor.visible = false;
            yield return new WaitForEndOfFrame();

            // The size is capped so the width times the scale stays within 8192 and the scale
            // within 1 to 4: a screen 2560 wide asked for four times gets 3.
            int scale = Mathf.Clamp(Mathf.Min(SizeScales[_size],
                8192 / Mathf.Max(1, Screen.width)), 1, 4);
            var raw = ScreenCapture.CaptureScreenshotAsTexture(scale);
            var pixels = raw.GetPixels32();
            int w = raw.width, hh = raw.height;
            // Only the pixels are kept; the captured texture is destroyed at once.
            Destroy(raw);

            // The cut rect for the chosen frame, the same call FrameOver uses to draw it.
            var cut = Showcase.Photo.Cut(w, hh, FrameAspects[_frame]);

            // Named by local time to the second.
            string path = System.IO.Path.Combine(PicturesFolder(),
                $"Black Autumn {System.DateTime.Now:yyyy-MM-dd HH-mm-ss}.png");

            Color32[] got = null;
            Showcase.Photo.Crop(pixels, w, cut, 1, ref got, out int gotW, out int gotH);
            Showcase.Photo.SavePng(got, gotW, gotH, path);

            Debug.Log($"[Photo mode] picture saved to {path}");
            _message = Loc.F("Saved into {0}", PicturesFolder());
            _messageUntil = Time.unscaledTime + 3f;
            // The footer message shows for 3 seconds and the flash starts full.
            _flash = 1f;

            Cursor.visible = cursor;
            _capturing = false;
        }

        /// The folder pictures go into, under the user's Pictures, or under
        /// the game's own data where there is none; found once.
        static string _folder;

        /// <summary>
        /// Found on the first call and kept for the session.
        /// </summary>
        static string PicturesFolder() => _folder ?? (_folder = FindFolder());

        static string FindFolder()
        {
            string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // Where the system reports no Pictures folder, a Pictures folder under the game's data
            // stands in.
            if (string.IsNullOrEmpty(pictures)) pictures = System.IO.Path.Combine(Application.persistentDataPath, "Pictures");
            return System.IO.Path.Combine(pictures, Folder);
        }

        // === The picture itself ===========================================

        void Paint()
        {
            // Painted fresh each frame: frame guides first, then the panel over them, then the
            // flash over all.
            var size = PixelUI.Size;
            var p = PixelPaint.Fresh(ref _kept, size.x, size.y);
            _hits.Clear();

            FrameOver(p);

            if (!_hidden) Panel(p);
            else _panel = _list = default;

            if (_flash > 0f)
            {
                // The lift falls with the square of the flash: at 0.5 it is 50, about a fifth of
                // the way toward the warm white.
                byte lift = (byte)(200 * _flash * _flash);
                for (int i = 0; i < p.Px.Length; i++)
                    p.Px[i] = Color32.Lerp(p.Px[i], new Color32(255, 250, 240, 255), lift / 255f);
            }

            // A new texture and flip buffer only when the canvas size changes.
            if (_texture == null || _texture.width != p.W || _texture.height != p.H)
            {
                if (_texture != null) Destroy(_texture);
                _texture = new Texture2D(p.W, p.H, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
                };
                _flipped = new Color32[p.Px.Length];
                _image.texture = _texture;
            }

            PixelPaint.Upload(p, _texture, _flipped);
            PixelUI.Place(_image.rectTransform, 0, 0, p.W, p.H);
            _image.enabled = true;
        }

        /// The cut the saved picture takes and the guides over it, drawn over
        /// the game.
        void FrameOver(PixelPaint p)
        {
            // Frame 0 draws nothing.
            if (_frame == 0) return;

            var r = Showcase.Photo.Cut(p.W, p.H, FrameAspects[_frame]);
            var outside = new Color32(10, 8, 8, 170);
            var ruled = new Color32(255, 248, 230, 70);
            var corner = new Color32(255, 248, 230, 200);

            // Everything outside the cut is dimmed.
            for (int y = 0; y < p.H; y++)
                for (int x = 0; x < p.W; x++)
                    if (!r.Contains(new Vector2Int(x, y))) p.Px[y * p.W + x] = outside;

            for (int k = 1; k <= 2; k++)
            {
                // Guides at a third and two thirds: a cut 300 wide at x 10 gets lines at 110 and
                // 210.
                int col = r.x + r.width * k / 3;
                int row = r.y + r.height * k / 3;
                for (int y = r.y; y < r.yMax; y++) p.Blend(col, y, ruled);
                for (int x = r.x; x < r.xMax; x++) p.Blend(x, row, ruled);
            }

            // Corner marks 10 pixels long, only for frames with a positive aspect.
            if (FrameAspects[_frame] > 0f)
            {
                const int arm = 10;
                {
                    int l = r.x, rt = r.xMax - 1;
                    int t = r.y, bm = r.yMax - 1;
                    p.Fill(l, t, arm, 1, corner); p.Fill(l, t, 1, arm, corner);
                    p.Fill(rt - arm + 1, t, arm, 1, corner); p.Fill(rt, t, 1, arm, corner);
                    p.Fill(l, bm, arm, 1, corner); p.Fill(l, bm - arm + 1, 1, arm, corner);
                    p.Fill(rt - arm + 1, bm, arm, 1, corner); p.Fill(rt, bm - arm + 1, 1, arm, corner);
                }
            }
        }

        /// <summary>
        /// The panel is 28 pixels of header, the list, and 40 of footer; the list is capped to the
        /// screen less 16 of margin and those two, but never below 60: a canvas 270 high allows
        /// 186.
        /// </summary>
        void Panel(PixelPaint p)
        {
            int contentHeight = 0;
            for (int i = 0; i < _entries.Count; i++) contentHeight += RowHeight(i);

            int w = Mathf.Min(PanelW, p.W - 16);
            int maxInner = p.H - 16 - 28 - 40;
            int innerH = Mathf.Min(contentHeight, Mathf.Max(60, maxInner));
            // A header above the list, and room below it for the selected
            // row's note and the keys.
            _panel = new RectInt(8, 8, w, 28 + innerH + 40);
            _list = new RectInt(_panel.x + 10, _panel.y + 26, w - 20, innerH);

            // Scrolls just enough to keep the selected row, 15 high, in view, and keeps the scroll
            // within the content.
            if (_row >= 0)
            {
                int top = 0;
                for (int r = 0; r < _row; r++) top += RowHeight(r);
                // A heading keeps the row under it on screen, or it reads as
                // something belonging to the screen off the top.
                int lead = _row > 0 && _entries[_row - 1].Row.Kind == PauseArt.RowKind.Heading ? 20 : 0;
                if (top - lead < _scroll) _scroll = top - lead;
                else if (top + 15 > _scroll + innerH) _scroll = top + 15 - innerH;
                _scroll = Mathf.Clamp(_scroll, 0, Mathf.Max(0, contentHeight - innerH));
            }

            PauseArt.PaperAt(p, _panel);
            string title = "Photo mode";
            PixelText.Draw(p, title, PixelArt.Caps, _panel.x + 14, _panel.y + 9, PopupArt.Rubric);
            // The rule runs from after the title to 20 pixels short of the panel's right edge.
            p.HLine(_panel.x + 20 + PixelText.Width(title, PixelArt.Caps), _panel.y + 15, w - 40 - PixelText.Width(title, PixelArt.Caps), MapInk.InkFaint);

            var list = PixelPaint.Fresh(ref _keptList, _list.width, _list.height);
            int at = -_scroll;
            for (int i = 0; i < _entries.Count; i++)
            {
                int rh = RowHeight(i);
                // Rows wholly above or below the list are skipped but still counted in the running
                // offset.
                if (at + rh <= 0 || at >= _list.height) { at += rh; continue; }

                var hit = PauseArt.RowAt(list, _entries[i].Row, i == _row, at, i == 0, MenuInput.Pad, MenuInput.Kind == MenuInput.PadKind.PlayStation);
                hit.Row = i;
                hit.All = Shift(hit.All);
                hit.Left = Shift(hit.Left);
                hit.Right = Shift(hit.Right);
                hit.Track = Shift(hit.Track);
                // Only selectable rows become hits, so headings take no clicks.
                if (_entries[i].Row.Selectable) _hits.Add(hit);
                at += rh;
            }

            for (int y = 0; y < list.H; y++)
                for (int x = 0; x < list.W; x++)
                {
                    var c = list.Px[y * list.W + x];
                    // Only pixels with some alpha are copied, so the paper shows through the rest
                    // of the list.
                    if (c.a > 0) p.Set(_list.x + x, _list.y + y, c);
                }

            int footY = _list.yMax + 5;
            p.HLine(_panel.x + 14, footY - 2, w - 28, MapInk.InkFaint);
            // A message wins over the selected row's note.
            string note = _message ?? (_row >= 0 && _row < _entries.Count ? _entries[_row].Row.Note : null);
            if (!string.IsNullOrEmpty(note))
                PixelText.Draw(p, note, PixelArt.Body, _panel.x + 14, footY + 2,
                    _message != null ? PopupArt.Rubric : MapInk.InkLight, w - 28);

            Hints(p, _panel.x + 14, _panel.yMax - 17);
        }

        /// <summary>
        /// Rows are 15 high, headings 20, the first heading 14.
        /// </summary>
        int RowHeight(int i)
        {
            if (_entries[i].Row.Kind != PauseArt.RowKind.Heading) return 15;
            return i == 0 ? 14 : 20;
        }

        /// The list is laid out on its own surface so it can scroll; RowAt's rects come back
        /// in that surface's frame and the mouse is tested against the panel's.
        RectInt Shift(RectInt r) => r.width == 0 ? r : new RectInt(r.x + _list.x, r.y + _list.y, r.width, r.height);

        /// <summary>
        /// Each hint is a pad glyph or key cap and a word, laid left to right: the glyph's width
        /// and 3, then the word's width and 9.
        /// </summary>
        static void Hints(PixelPaint p, int x, int y)
        {
            bool pad = MenuInput.Pad;
            bool ps = MenuInput.Kind == MenuInput.PadKind.PlayStation;
            var controls = new (PauseArt.Glyph glyph, string key, string does)[]
            {
                (PauseArt.Glyph.North, "Space", Loc.In("photo", "Take")),
                (PauseArt.Glyph.LeftStick, "WASD", "Move"),
                (PauseArt.Glyph.West, "H", "Hide"),
                (PauseArt.Glyph.East, "Esc", "Back"),
            };
            foreach (var (glyph, key, does) in controls)
            {
                x += pad ? PauseArt.PadGlyph(p, x, y, glyph, false, ps) + 3
                         : PauseArt.KeyCap(p, x, y, key) + 3;
                PixelText.Draw(p, does, PixelArt.Body, x, y + 2, MapInk.InkLight);
                x += PixelText.Width(does, PixelArt.Body) + 9;
            }
        }

        /// <summary>
        /// One row and the actions its kind uses: Turn for choices and toggles, Choose for actions,
        /// Slide and Step for sliders.
        /// </summary>
        sealed class Entry
        {
            public PauseArt.Row Row;
            public Action<int> Turn;
            public Action Choose;
            public Action<float> Slide;
            public float Step = 0.05f;
        }
    }
}
