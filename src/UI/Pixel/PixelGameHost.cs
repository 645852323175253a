/*
 * Runs one IPixelGame at a time as a modal overlay. Show creates a host that survives scene loads
 * the first time it is needed, then opens the game, unless another game, the journal, the settings
 * menu or lockpicking is open. While a game is open, Update runs on every unscaled frame. It turns
 * keyboard, mouse and gamepad state into a GameInput, steps the game, uploads its PixelPaint to a
 * point-filtered texture, and centres the board with a spring rise and a fade. Once the game
 * reports Done, controls and the cursor are released at once, the board fades out over Fade
 * seconds, and Close hides the canvas but keeps the host for later games.
 */
using Core;
using Games;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Pixel
{
    public class PixelGameHost : MonoBehaviour
    {
        /// <summary>
        /// Seconds for both the fade in and the fade out. Update divides by it, so it must stay
        /// above zero.
        /// </summary>
        const float Fade = 0.2f;

        static PixelGameHost _instance;
        /// <summary>
        /// True from Open until Close clears _game, so it stays true through the fade-out, and Show
        /// refuses a new game until the fade has finished.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._game != null;

        /// <summary>
        /// Clears the static reference at subsystem registration, so a host reference from an
        /// earlier play session is not reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _instance = null;

        public static void Show(IPixelGame game)
        {
            // A null game, or any other open modal, makes the call do nothing.
            if (game == null || IsOpen || Journal.IsOpen || SettingsMenu.IsOpen || Lockpicking.IsOpen) return;
            if (_instance == null)
            {
                var go = new GameObject("Table Game");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<PixelGameHost>();
            }
            _instance.Open(game);
        }

        PixelCanvas _canvas;
        Image _dim;
        RawImage _board;
        Material _grid;
        Texture2D _texture;
        Color32[] _flipped;

        IPixelGame _game;
        Games.Spring _rise;
        /// <summary>
        /// _leaving is -1 while the game is playing and otherwise counts seconds since Done. _shown
        /// runs from 0 to 1 and drives the board and dim alpha.
        /// </summary>
        float _shown, _leaving = -1f, _zoom = 1f;
        bool _cursorWas;
        CursorLockMode _lockWas;
        Vector2 _origin;
        /// <summary>
        /// The previous frame's mouse position in board pixels, used to set MouseMoved.
        /// </summary>
        Vector2Int _mouseWas;

        void Awake()
        {
            _canvas = PixelCanvas.Make("Table Game Canvas", 40, true);
            _canvas.transform.SetParent(transform, false);

            var dim = PixelUI.Child("Dim", _canvas.transform);
            dim.anchorMin = Vector2.zero; dim.anchorMax = Vector2.one;
            dim.offsetMin = dim.offsetMax = Vector2.zero;
            // First sibling, so the dim draws behind the board.
            dim.SetAsFirstSibling();
            _dim = dim.gameObject.AddComponent<Image>();
            // Not a raycast target, so the full-screen dim does not catch pointer events.
            _dim.raycastTarget = false; _dim.color = Color.clear;

            _board = PixelUI.Picture("Board", _canvas.Content, null, false);
            // The board gets its own material instance, so the _UIPixel value written in Lay does
            // not change other images that use PixelUI.Material.
            _grid = Grid(_board);
            _canvas.gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            // Clears the singleton only if this component is it.
            if (_instance == this) _instance = null;
            if (_texture != null) Destroy(_texture);
            if (_grid != null) Destroy(_grid);
        }

        /// <summary>
        /// Largest whole zoom that fits the game in 94% of the screen width and 90% of the height,
        /// but never less than PixelUI.BookScale. Example: on a 1920x1080 screen a 320x180 game
        /// gets min(floor(5.64), floor(5.4)) = 5.
        /// </summary>
        internal static float Zoom(int w, int h) =>
            Mathf.Max(Mathf.Min(Mathf.FloorToInt(Screen.width * 0.94f / w),
                                Mathf.FloorToInt(Screen.height * 0.90f / h)),
                      PixelUI.BookScale);

        internal static Material Grid(RawImage board)
        {
            var material = new Material(PixelUI.Material) { name = "PixelUI Board" };
            board.material = material;
            return material;
        }

        /// <summary>
        /// Snaps the top-left corner to a multiple of zoom so board pixels line up with screen
        /// pixels. It then converts screen pixels to canvas units by dividing by BookScale, with y
        /// negated because it is measured down from the top. Example: x=123 at zoom 4 becomes
        /// round(30.75)*4 = 124. Returns the snapped corner, which Place stores as _origin for
        /// mouse mapping. The rect is written only when a value changes.
        /// </summary>
        internal static Vector2 Lay(RawImage board, Material grid, float zoom, float x, float y, int w, int h)
        {
            x = Mathf.Round(x / zoom) * zoom;
            y = Mathf.Round(y / zoom) * zoom;
            grid.SetFloat("_UIPixel", zoom);
            float scale = PixelUI.BookScale;
            var r = board.rectTransform;
            Vector2 pos = new Vector2(x / scale, -y / scale);
            Vector2 size = new Vector2(w * zoom / scale, h * zoom / scale);
            if (r.anchoredPosition != pos) r.anchoredPosition = pos;
            if (r.sizeDelta != size) r.sizeDelta = size;
            return new Vector2(x, y);
        }

        void Open(IPixelGame game)
        {
            _game = game;
            _rise = new Games.Spring(1f);
            _shown = 0f; _leaving = -1f;
            Core.Controls.Block(this, true);
            Pad.SwallowHeld();
            // The cursor state is saved before a mouse game changes it, so Release can put it
            // back.
            _cursorWas = Cursor.visible;
            _lockWas = Cursor.lockState;
            if (game.UsesMouse) { Cursor.visible = true; Cursor.lockState = CursorLockMode.None; }
            _canvas.gameObject.SetActive(true);
            // Paint runs before the first Place, so the board shows the game's picture on its
            // first visible frame.
            Paint();
            Place();
        }

        void Update()
        {
            if (_game == null) return;
            // Uses unscaled time, so the game and the fades keep running when Time.timeScale is
            // zero.
            float dt = Time.unscaledDeltaTime;

            // During the fade-out the game is no longer stepped or painted. _shown falls linearly,
            // for example to 0.5 after 0.1 s, and Place adds an eased downward drift of up to 16
            // board pixels.
            if (_leaving >= 0f)
            {
                _leaving += dt;
                _shown = Mathf.Clamp01(1f - _leaving / Fade);
                Place();
                if (_leaving >= Fade) Close();
                return;
            }

            _shown = Mathf.MoveTowards(_shown, 1f, dt / Fade);
            _rise.Step(0f, 220f, 16f, dt);

            _game.Step(dt, Read());
            Paint();
            Place();

            // Controls and the cursor come back the same frame the game ends, not after the fade.
            // Close calls Release again.
            if (_game.Done) { _leaving = 0f; Release(); }
        }

        /// <summary>
        /// Maps the pointer to board pixels by flipping y against Screen.height and subtracting the
        /// top-left _origin. Example: at zoom 4 with origin (100,50), a pointer at (140,
        /// Screen.height-70) maps to (10,5). Outside the board, Mouse is (-1,-1) and clicks are
        /// ignored.
        /// </summary>
        GameInput Read()
        {
            KeyCode ki = Controls.Key(Control.Interact), ua = Controls.Key(Control.UseItem);
            var mouse = new Vector2Int(Mathf.FloorToInt((Pointer.At.x - _origin.x) / _zoom),
                                       Mathf.FloorToInt((Screen.height - Pointer.At.y - _origin.y) / _zoom));
            bool inside = mouse.x >= 0 && mouse.y >= 0 && mouse.x < _game.Width && mouse.y < _game.Height;

            Vector2Int step = MenuInput.Step;
            Vector2 thumb = Pad.Move;
            UnityEngine.InputSystem.Controls.ButtonControl a = Pad.Control(PadButton.South);
            // A held d-pad direction overrides that thumbstick axis with a full deflection.
            if (Pad.Held(PadButton.Left)) thumb.x = -1f;
            if (Pad.Held(PadButton.Right)) thumb.x = 1f;
            if (Pad.Held(PadButton.Up)) thumb.y = 1f;
            if (Pad.Held(PadButton.Down)) thumb.y = -1f;

            // Left, Right, Up and Down are single presses, and menu steps count only while a pad
            // is connected. Steer and Lift are clamped axes. Lift is positive for the down keys
            // and subtracts thumb.y, so stick up gives a negative value, matching board y growing
            // downward. Example: D held with the stick at x -0.4 gives a Steer of 0.6.
            var input = new GameInput
            {
                Left = Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.LeftArrow) || (step.x < 0 && Pad.Connected),
                Right = Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.RightArrow) || (step.x > 0 && Pad.Connected),
                Up = Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow) || (step.y < 0 && Pad.Connected),
                Down = Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow) || (step.y > 0 && Pad.Connected),
                Steer = Mathf.Clamp(((Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) ? 1f : 0f)
                    - ((Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) ? 1f : 0f) + thumb.x, -1f, 1f),
                Lift = Mathf.Clamp(((Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) ? 1f : 0f)
                    - ((Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) ? 1f : 0f) - thumb.y, -1f, 1f),
                Confirm = Input.GetKeyDown(ki) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || (a != null && a.wasPressedThisFrame),
                Holding = Input.GetKey(ki) || Input.GetKey(KeyCode.Space) || (a != null && a.isPressed),
                Released = Input.GetKeyUp(ki) || Input.GetKeyUp(KeyCode.Space) || (a != null && a.wasReleasedThisFrame),
                Back = Input.GetKeyDown(KeyCode.Escape) || Pad.Down(PadButton.East),
                Alt = Input.GetKeyDown(ua) || Pad.Down(PadButton.West),
                Mouse = inside ? mouse : new Vector2Int(-1, -1),
                Click = inside && Pointer.Down(0), MouseHeld = inside && Pointer.Held(0),
                MouseMoved = mouse != _mouseWas,
                ConfirmKey = MenuInput.Pad ? Pad.Cap(PadButton.South) : JournalGame.KeyName(ki),
                AltKey = MenuInput.Pad ? Pad.Cap(PadButton.West) : JournalGame.KeyName(ua),
                Wheel = Mathf.RoundToInt(Input.mouseScrollDelta.y)
            };
            Keys(ref input, ki, ua, inside);
            _mouseWas = mouse;
            return input;
        }

        /// <summary>
        /// Builds the KeysDown and KeysHeld bit sets. A key pressed this frame is also put in the
        /// held set. The triggers on One and Two count only as presses, not as held.
        /// </summary>
        static void Keys(ref GameInput input, KeyCode interact, KeyCode useItem, bool inside)
        {
            GameKey down = GameKey.None, held = GameKey.None;
            void Key(GameKey bit, bool isDown, bool isHeld)
            {
                if (isDown) down |= bit;
                if (isHeld || isDown) held |= bit;
            }

            Key(GameKey.Space, Input.GetKeyDown(KeyCode.Space), Input.GetKey(KeyCode.Space));
            Key(GameKey.Interact, Input.GetKeyDown(interact) || Pad.Down(PadButton.South), Input.GetKey(interact) || Pad.Held(PadButton.South));
            Key(GameKey.Enter, Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter), Input.GetKey(KeyCode.Return));
            Key(GameKey.Tab, Input.GetKeyDown(KeyCode.Tab) || Pad.Down(PadButton.North), Input.GetKey(KeyCode.Tab) || Pad.Held(PadButton.North));
            Key(GameKey.Shift, Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift), Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            Key(GameKey.AltKey, Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt) || Pad.Down(PadButton.LeftBumper), Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Pad.Held(PadButton.LeftBumper));
            Key(GameKey.UseItem, Input.GetKeyDown(useItem) || Pad.Down(PadButton.West), Input.GetKey(useItem) || Pad.Held(PadButton.West));
            Key(GameKey.MouseRight, (inside && Pointer.Down(1)) || Pad.Down(PadButton.RightBumper), (inside && Pointer.Held(1)) || Pad.Held(PadButton.RightBumper));
            Key(GameKey.MouseLeft, inside && Pointer.Down(0), inside && Pointer.Held(0));
            Key(GameKey.One, Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1) || Pad.Down(PadButton.LeftTrigger), Input.GetKey(KeyCode.Alpha1));
            Key(GameKey.Two, Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2) || Pad.Down(PadButton.RightTrigger), Input.GetKey(KeyCode.Alpha2));
            Key(GameKey.Three, Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3), Input.GetKey(KeyCode.Alpha3));
            Key(GameKey.R, Input.GetKeyDown(KeyCode.R), Input.GetKey(KeyCode.R));
            Key(GameKey.F, Input.GetKeyDown(KeyCode.F), Input.GetKey(KeyCode.F));
            Key(GameKey.Escape, Input.GetKeyDown(KeyCode.Escape) || Pad.Down(PadButton.East), Input.GetKey(KeyCode.Escape) || Pad.Held(PadButton.East));
            Key(GameKey.PadSouth, Pad.Down(PadButton.South), Pad.Held(PadButton.South));
            Key(GameKey.PadNorth, Pad.Down(PadButton.North), Pad.Held(PadButton.North));
            Key(GameKey.PadWest, Pad.Down(PadButton.West), Pad.Held(PadButton.West));

            input.KeysDown = down;
            input.KeysHeld = held;
        }

        void Release()
        {
            // Undoes exactly what Open set: the controls block and the saved cursor visibility and
            // lock state.
            Core.Controls.Block(this, false);
            Cursor.visible = _cursorWas;
            Cursor.lockState = _lockWas;
        }

        void Close()
        {
            Release();
            // Clearing _game ends IsOpen and stops Update. The texture is kept for the next game.
            _game = null;
            _canvas.gameObject.SetActive(false);
        }

        void Place()
        {
            // A game that implements IPixelFullScreen chooses its own zoom, and any other game
            // gets the fitted Zoom. The rise offset is rounded to whole board pixels before it is
            // scaled by zoom.
            _zoom = _game is IPixelFullScreen full ? full.Zoom : Zoom(_game.Width, _game.Height);
            float rise = _leaving >= 0f ? Ease.Smooth(_leaving / Fade) * 16f : 0f;
            float x = (Screen.width - _game.Width * _zoom) / 2f;
            float y = (Screen.height - _game.Height * _zoom) / 2f + Mathf.RoundToInt(_rise.X * 28f + rise) * _zoom;
            _origin = Lay(_board, _grid, _zoom, x, y, _game.Width, _game.Height);
            // Board alpha follows _shown but never drops below 0.02. The dim reaches 78% black at
            // full show.
            _board.color = new Color(1f, 1f, 1f, Mathf.Clamp(_shown, 0.02f, 1f));
            _dim.color = new Color(0f, 0f, 0f, 0.78f * _shown);
        }

        void Paint()
        {
            PixelPaint p = _game.Paint();
            // The texture and flip buffer are remade only when the game's picture size changes.
            // Upload sends nothing to the GPU if the pixel hash matches the last one sent.
            if (_texture == null || _texture.width != p.W || _texture.height != p.H)
            {
                if (_texture != null) Destroy(_texture);
                _texture = new Texture2D(p.W, p.H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                _flipped = new Color32[p.Px.Length];
                _board.texture = _texture;
            }
            PixelPaint.Upload(p, _texture, _flipped);
        }
    }
}
