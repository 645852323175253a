/*
 * Reports a problem from inside the game : the report key or pad button takes a shot of the
 * screen, then a pixel-drawn form opens over the game with a row of kinds, a description box and,
 * for testers, a key box, and Send queues it all through GameReports. The flow runs Appear once,
 * then Update watches for the key and calls Open, Shoot captures at the end of the frame and calls
 * Show, and from then each frame Read takes the input and Paint redraws. Show takes the controls,
 * the pause and the cursor, and Close gives back only what Show took. The shot may still be read
 * back from the GPU while the form is up, so Send waits on _shooting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using Reports;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace UI.Pixel
{
    /// <summary>The report key at any time and the page comes up : a little description box, a kind, and for
    /// testers a key. The shot is already taken.</summary>
    public class ReportWindow : MonoBehaviour
    {
        /// <summary>
        /// The one window. Open does nothing until Appear has made it.
        /// </summary>
        private static ReportWindow _instance;

        /// <summary>
        /// Set at the start of Shoot, before the form shows, so it covers the capture as well. _up
        /// tells when the form is really up.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Runs before any scene loads, so nothing from a previous play session is left behind when
        /// statics are not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            IsOpen    = false;
            _instance = null;
        }

        /// <summary>
        /// Made once after the first scene loads, never when headless, and kept across scene
        /// changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Appear()
        {
            if (Core.Headless.Active || _instance != null) return;
            GameObject g = new GameObject("Report Window");
            DontDestroyOnLoad(g);
            g.AddComponent<ReportWindow>();
        }

        /// <summary>
        /// Ignored while open, so a second press cannot start a second shot.
        /// </summary>
        public static void Open()
        {
            if (_instance != null && !IsOpen) _instance.StartCoroutine(_instance.Shoot());
        }

        /// <summary>
        /// _kind indexes this. -1 means no kind, and that is sent as an empty string.
        /// </summary>
        private static readonly string[] Kinds =
        {
            "Broken", "Stuck", "Looks wrong", "Sound", "Words", "Quest", "Slow", "Other"
        };

        /// <summary>
        /// The dark outline of the chips, the buttons and the crash tick box.
        /// </summary>
        private static readonly Color32 Edge = new Color32(27, 18, 17, 255);

        private PixelCanvas    _canvas;
        private RawImage       _image;
        private Texture2D      _texture;
        /// <summary>
        /// Scratch pixels for PixelPaint.Upload. It is made again with the texture when the canvas
        /// size changes.
        /// </summary>
        private Color32[]      _flipped;
        private PixelPaint     _paint;

        /// <summary>
        /// -1 means nothing for both : no kind picked, no chip under the pointer.
        /// </summary>
        private int _kind = -1;
        private int _hover = -1;
        private readonly StringBuilder _text = new StringBuilder();
        private readonly StringBuilder _key  = new StringBuilder();
        // The one the pad opens : a grid of the letters and the keys a keyboard has not got.
        private readonly PadKeyboard  _keys = new PadKeyboard();

        /// <summary>Counts the shots : a readback that lands after a newer shot is dropped.</summary>
        private int _shots;
        /// <summary>
        /// The JPG bytes. They stay null while capturing or if the readback failed, and Send
        /// attaches a shot only when they are there.
        /// </summary>
        private byte[] _shot;
        /// <summary>
        /// True from the start of Shoot until the bytes are written or the readback ends. Send
        /// refuses while it holds.
        /// </summary>
        private bool _shooting;

        /// <summary>
        /// True once Show has run. Until then Update neither reads nor paints.
        /// </summary>
        private bool  _up;
        // Whether it has been sent, and when it read so : a moment on the receipt, then shut.
        private float _sentAt = -1f;

        // What was painted last time.
        private int _stamp;

        // Which box the keyboard is in.
        private int   _field;
        // For what flickers.
        private float _blink;

        // Held off the frame the key landed on, so it cannot land twice.
        private float _backAt;

        // And which input was asked for, to be put back : an earlier window may have asked too.
        private bool     _paused;
        /// <summary>
        /// Taken in Show and put back in Close.
        /// </summary>
        private bool     _cursorWas;
        private CursorLockMode _lockWas;

        /// <summary>
        /// The chips in paint order, rebuilt by each Paint. Read tests the pointer against the last
        /// frame's layout.
        /// </summary>
        private readonly List<RectInt> _chips = new List<RectInt>();
        /// <summary>
        /// A rect left at default has no width, so Contains is false and a hidden control cannot be
        /// clicked.
        /// </summary>
        private RectInt _textBox, _keyBox, _send, _cancel, _auto;

        /// <summary>
        /// The cap on the description, both typed and from the pad keyboard. The key is held to 64.
        /// </summary>
        private const int MaxText = 1500;

        /// <summary>
        /// The image stays hidden until the first Upload gives it a texture.
        /// </summary>
        private void Awake()
        {
            _instance = this;

            _canvas = PixelCanvas.Make("Report Canvas", 70);
            _canvas.transform.SetParent(transform, false);
            _image = PixelUI.Picture("Report", _canvas.Content);
            _image.enabled = false;
        }

        /// <summary>
        /// Destroyed while open : Close gives back the control block, the pause and the cursor.
        /// </summary>
        private void OnDestroy()
        {
            if (IsOpen) Close();
        }

        private IEnumerator Shoot()
        {
            // Set first, so Update stops watching the key during the capture. The shot number lets
            // a late readback know it is stale.
            IsOpen = true;
            _shot    = null;
            _shooting = true;
            int shot = ++_shots;
            // After the whole frame : this runs from Update, and what that drew is part of it.
            yield return new WaitForEndOfFrame();

            // Widest the shot may be : 1600 for testers, 960 otherwise. The JPG quality is 82 or
            // 62 to match.
            int most = GameReports.Tester ? 1600 : 960;
            // Without async readback, everything is done here on the CPU before the form shows.
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                Texture2D full = ScreenCapture.CaptureScreenshotAsTexture();
                Texture2D small = Smaller(full, most);
                _shot = small.EncodeToJPG(GameReports.Tester ? 82 : 62);
                // Smaller hands back the source itself when it is already narrow enough, so only a
                // new texture is destroyed.
                if (small != full) Destroy(small);
                Destroy(full);
                _shooting = false;
                Show();
                yield break;
            }

            RenderTexture rt = RenderTexture.GetTemporary(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
            ScreenCapture.CaptureScreenshotIntoRenderTexture(rt);
            // On these APIs the capture lies upside down. A blit with scale (1,-1) and offset
            // (0,1) turns it over.
            bool flip = SystemInfo.graphicsUVStartsAtTop;
            // Halving on the way down, and turning it the right way up.
            while (rt.width > most || flip)
            {
                int w = rt.width > most ? Mathf.Max(most, rt.width / 2) : rt.width;
                int h = Mathf.Max(1, Mathf.RoundToInt(rt.height * ((float)w / rt.width)));
                RenderTexture small = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                small.filterMode = FilterMode.Bilinear;
                rt.filterMode = FilterMode.Bilinear;
                if (flip) Graphics.Blit(rt, small, new Vector2(1, -1), new Vector2(0, 1));
                else      Graphics.Blit(rt, small);
                flip = false;
                // Each temporary is released as soon as the next one replaces it.
                RenderTexture.ReleaseTemporary(rt);
                rt = small;
            }
            // Copied out for the callback, which runs on a later frame.
            int sw = rt.width, sh = rt.height;
            bool tester = GameReports.Tester;
            // The final temporary is released first, whatever happens. A readback for a window
            // since shut or for an older shot is dropped. On error the report goes without a shot,
            // since _shooting is still cleared.
            AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, read =>
            {
                RenderTexture.ReleaseTemporary(rt);
                if (!IsOpen || shot != _shots) return;
                if (!read.hasError)
                {
                    Texture2D tex = new Texture2D(sw, sh, TextureFormat.RGBA32, false);
                    tex.LoadRawTextureData(read.GetData<byte>());
                    tex.Apply(false);
                    _shot = tex.EncodeToJPG(tester ? 82 : 62);
                    Destroy(tex);
                }
                _shooting = false;
            });
            // The form shows at once. The readback lands later and frees Send.
            Show();
        }

        /// <summary>
        /// A box filter by a whole factor k = ceil(width / most). For 2560x1440 with 960 : k = 3,
        /// output 853x480, and each pixel is the mean of a 3x3 block. Columns and rows past w*k are
        /// left out, and alpha is always 255.
        /// </summary>
        private static Texture2D Smaller(Texture2D src, int most)
        {
            if (src.width <= most) return src;
            int k = Mathf.CeilToInt(src.width / (float)most);
            int w = src.width / k, h = src.height / k;
            Color32[] s = src.GetPixels32();
            Color32[] o = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int r = 0, g = 0, b = 0;
                    for (int j = 0; j < k; j++)
                    {
                        int row = (y * k + j) * src.width + x * k;
                        for (int i = 0; i < k; i++) { Color32 c = s[row + i]; r += c.r; g += c.g; b += c.b; }
                    }
                    int n = k * k;
                    o[y * w + x] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), 255);
                }
            Texture2D d = new Texture2D(w, h, TextureFormat.RGB24, false);
            d.SetPixels32(o);
            d.Apply(false);
            return d;
        }

        /// <summary>
        /// Starts a fresh form each time : text cleared, key filled from the one saved last time.
        /// Setting _stamp to 0 forces the first paint.
        /// </summary>
        private void Show()
        {
            _stamp = 0;
            _up    = true;
            _text.Clear();
            _key.Clear();
            _key.Append(PlayerPrefs.GetString("Report.Key", ""));
            _kind = -1;
            _field = 0;
            _sentAt = -1f;

            Core.Controls.Block(this, true);
            // Pauses only when time is running and a pause is allowed. _paused records it, so
            // Close lifts only its own pause.
            if (Time.timeScale > 0f && Core.TimeScale.PauseAllowed)
            {
                Core.TimeScale.Pause(true, "ReportWindow");
                _paused = true;
            }
            _cursorWas = Cursor.visible;
            _lockWas   = Cursor.lockState;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible   = true;

            // Typed text comes through here. Control characters are handled in Read instead.
            if (Keyboard.current != null) Keyboard.current.onTextInput += Typed;
        }

        /// <summary>
        /// Undoes Show. With IsOpen false, a readback still in flight throws its shot away.
        /// </summary>
        private void Close()
        {
            IsOpen = false;
            _up = false;
            _image.enabled = false;
            _keys.Close();
            Core.Controls.Block(this, false);
            if (_paused)
            {
                _paused = false;
                Core.TimeScale.Pause(false, "ReportWindow");
            }
            Cursor.visible   = _cursorWas;
            Cursor.lockState = _lockWas;
            if (Keyboard.current != null) Keyboard.current.onTextInput -= Typed;
            _shot = null;
            _shooting = false;
        }

        private void Send()
        {
            // While the shot is still coming back, nothing is sent or saved.
            if (_shooting) return; // not written if it cannot be sent
            // Testers keep their key across sessions, trimmed.
            if (GameReports.Tester && _key.Length > 0)
            {
                PlayerPrefs.SetString("Report.Key", _key.ToString().Trim());
                PlayerPrefs.Save();
            }
            // The kind goes as its name or empty, and the text goes trimmed.
            JObject rec = GameReports.Body("bug", _kind >= 0 ? Kinds[_kind] : "", _text.ToString().Trim());
            if (_shot != null)
                rec["shot"] = new JObject { ["type"] = "image/jpeg", ["data"] = Convert.ToBase64String(_shot) };
            GameReports.Queue(rec);
            // Starts the receipt : Update stops reading input, so it cannot be sent twice, shows
            // the thanks, and shuts after 1.1 seconds.
            _sentAt = Time.unscaledTime;
        }

        /// <summary>Straight from the keyboard, whatever it is.</summary>
        private void Typed(char c)
        {
            // Nothing is taken after sending. Control characters such as backspace and return are
            // left to Read.
            if (!IsOpen || _sentAt >= 0f || char.IsControl(c)) return;
            StringBuilder s = _field == 1 ? _key : _text;
            // The key holds at most 64 characters and the text MaxText. Past that, a character is
            // dropped.
            if (s.Length < (_field == 1 ? 64 : MaxText)) s.Append(c);
            // Restarting the blink keeps the caret shown while typing.
            _blink = 0f;
        }

        // ---- reading it -------------------------------------------------

        // The pointer in the canvas's pixels, from the top.
        private Vector2Int Mouse
        {
            // Screen pixels count up from the bottom, so y is turned over and both are divided by
            // the scale. At scale 3 on a 1080 high screen, (300, 1000) gives (100, 26), the space
            // Paint lays its rects out in.
            get
            {
                Vector3 at = Core.Pointer.At;
                return new Vector2Int(Mathf.FloorToInt(at.x / PixelUI.Scale), Mathf.FloorToInt((Screen.height - at.y) / PixelUI.Scale));
            }
        }

        private void Update()
        {
            if (!IsOpen)
            {
                // An unbound key is KeyCode.None and never opens it.
                bool key = Core.Controls.Key(Core.Control.Report) != KeyCode.None && Input.GetKeyDown(Core.Controls.Key(Core.Control.Report));
                if (key || Core.Pad.Down(Core.Controls.PadKey(Core.Control.Report)))
                {
                    // Not over a loading screen, photo mode or while a binding is being changed.
                    // The pause menu is shut first.
                    if (LoadingScreen.IsUp || PhotoMode.IsOpen || PauseMenu.Rebinding) return;
                    PauseMenu.Shut();
                    Open();
                }
                return;
            }
            // Still capturing : nothing to read or draw yet.
            if (!_up) return;

            float dt = Time.unscaledDeltaTime;
            _blink += dt;

            // After sending, it only paints, until 1.1 seconds of unscaled time have gone by.
            if (_sentAt >= 0f)
            {
                if (Time.unscaledTime - _sentAt > 1.1f) Close();
                else Paint();
                return;
            }

            Read(dt);
            // Read can shut the window.
            if (IsOpen) Paint();
        }

        private void Read(float dt)
        {
            // The order matters : the pad keyboard takes all input while open, then going into
            // writing, then closing, then sending, and only then editing and clicks.
            Gamepad pad = Core.Pad.Current;
            if (_keys.IsOpen)
            {
                // Escape here shuts only the pad keyboard, not the window.
                _keys.Read(Mouse, Core.Pointer.Down(0));
                if (Input.GetKeyDown(KeyCode.Escape)) _keys.Close();
                return;
            }
            if (pad != null && MenuInput.Pad)
            {
                // The pad's own way into the keyboard, and between the two boxes.
                if (pad.buttonNorth.wasPressedThisFrame) { Write(); return; }
                // Only testers have a second box to move to.
                if (GameReports.Tester && (pad.dpad.up.wasPressedThisFrame || pad.dpad.down.wasPressedThisFrame))
                    _field = 1 - _field;
            }
            // Straight off the box : touch has no focus to lose it by.
            if (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.wasPressedThisFrame)
            {
                // A touch on a box opens the pad keyboard on that box.
                if (_textBox.Contains(Mouse) || _keyBox.Contains(Mouse))
                {
                    _field = _keyBox.Contains(Mouse) ? 1 : 0;
                    Write();
                    return;
                }
            }

            // Closing is checked before sending, so Escape wins over anything else in the same
            // frame.
            if (Input.GetKeyDown(KeyCode.Escape) || (pad != null && pad.buttonEast.wasPressedThisFrame)) { Close(); return; }
            bool onPad = pad != null && pad.buttonSouth.wasPressedThisFrame;
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if ((ctrl && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) || onPad) { Send(); return; }

            if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow))
                if (GameReports.Tester) _field = 1 - _field;

            int move = Input.GetKeyDown(KeyCode.LeftArrow) ? -1 : Input.GetKeyDown(KeyCode.RightArrow) ? 1 : 0;
            // Cycles through nine places, none and the eight kinds. From -1 going left : (-1+1-1)
            // % 9 = -1, then (-1+9) % 9 = 8, minus 1 gives 7, Other. From 7 going right, (7+1+1) %
            // 9 = 0 gives -1, none.
            if (move != 0) _kind = ((_kind + 1 + move) % (Kinds.Length + 1) + (Kinds.Length + 1)) % (Kinds.Length + 1) - 1;

            // Backspace : once on the press, then repeating while it is held.
            StringBuilder focus = _field == 1 ? _key : _text;
            // The first repeat comes 0.4 seconds after the press, then every 0.04 seconds. With
            // Control held, a whole word goes.
            if (Input.GetKeyDown(KeyCode.Backspace)) { Take(focus, ctrl); _backAt = Time.unscaledTime + 0.4f; }
            else if (Input.GetKey(KeyCode.Backspace) && Time.unscaledTime >= _backAt) { Take(focus, ctrl); _backAt = Time.unscaledTime + 0.04f; }

            if (pad != null && MenuInput.Pad)
            {
                int pm = pad.dpad.left.wasPressedThisFrame ? -1 : pad.dpad.right.wasPressedThisFrame ? 1 : 0;
                if (pm != 0) _kind = ((_kind + 1 + pm) % (Kinds.Length + 1) + (Kinds.Length + 1)) % (Kinds.Length + 1) - 1;
            }

            Vector2Int m = Mouse;
            _hover = -1;
            // If chips overlap, the last one under the pointer wins.
            for (int i = 0; i < _chips.Count; i++) if (_chips[i].Contains(m)) _hover = i;
            if (_hover >= 0 || _send.Contains(m) || _cancel.Contains(m) || _auto.Contains(m)) Cursors.Want(CursorArt.Kind.Hand);

            // Only one click is acted on per frame, in this order. A picked chip clicked again
            // goes back to no kind.
            if (!Core.Pointer.Down(0)) return;
            if (_hover >= 0) { _kind = _kind == _hover ? -1 : _hover; return; }
            if (_send.Contains(m))   { Send();  return; }
            if (_cancel.Contains(m)) { Close(); return; }
            if (_auto.Contains(m))   { GameReports.Auto = !GameReports.Auto; return; }
            if (_keyBox.Contains(m))  { _field = 1; return; }
            if (_textBox.Contains(m)) { _field = 0; return; }
        }

        // The pad's keyboard, opened on the box that has the focus.
        private void Write()
        {
            // The key box gets a 64-character limit and the false flag, the text box MaxText and
            // true.
            if (_field == 1) _keys.Open(_key, 64, false);
            else             _keys.Open(_text, MaxText, true);
        }

        /// <summary>
        /// Lines as drawn in the box : the wrapped pieces, and a piece still too wide is cut where
        /// it stops fitting. Every cut keeps at least one character, so the loop always moves on,
        /// and a single character is kept even when it is wider than the box.
        /// </summary>
        private static List<string> Broken(string text, int width)
        {
            List<string> lines = new List<string>();
            foreach (string p in PixelText.Wrap(text, PixelArt.Body, width))
            {
                // A word with nothing to split it at is broken where it stops fitting.
                string s = p;
                while (s.Length > 1 && PixelText.Width(s, PixelArt.Body) > width)
                {
                    int k = 1;
                    while (k < s.Length - 1 && PixelText.Width(s.Substring(0, k + 1), PixelArt.Body) <= width) k++;
                    lines.Add(s.Substring(0, k));
                    s = s.Substring(k);
                }
                lines.Add(s);
            }
            return lines;
        }

        // What is off the end of the text : a letter, or the word before it when Control is held.
        private static void Take(StringBuilder s, bool word)
        {
            // An empty box is left as it is.
            if (s.Length == 0) return;
            if (!word) { s.Length--; return; }
            // Trailing spaces are stepped over, then the word. "ab cd  " goes back to index 3 and
            // becomes "ab ". A single word with no space before it is cleared to nothing.
            int i = s.Length - 1;
            while (i > 0 && s[i] == ' ') i--;
            while (i > 0 && s[i - 1] != ' ') i--;
            s.Length = i;
        }

        /// <summary>
        /// A hash of what the picture shows. The text enters only through its length and last
        /// character. Zero is kept for Paint's "always paint", so a hash of zero becomes 1.
        /// </summary>
        private int Stamp()
        {
            unchecked
            {
                int h = 17;
                h = h * 31 + _canvas.Size.x; h = h * 31 + _canvas.Size.y;
                h = h * 31 + _kind; h = h * 31 + _hover; h = h * 31 + _field;
                h = h * 31 + _text.Length; h = h * 31 + (_text.Length > 0 ? _text[_text.Length - 1] : 0);
                h = h * 31 + _key.Length;
                // The same blink split as the caret : on for 0.55 of every second.
                h = h * 31 + (_blink % 1f < 0.55f ? 1 : 0);
                h = h * 31 + (_sentAt >= 0f ? 1 : 0);
                h = h * 31 + (GameReports.Auto ? 1 : 0);
                h = h * 31 + (MenuInput.Pad ? 1 : 0) + (MenuInput.Kind == MenuInput.PadKind.PlayStation ? 2 : 0);
                // Whether the language changed while it sits open.
                h = h * 31 + Core.Loc.Version;
                return h != 0 ? h : 1;
            }
        }

        private void Paint()
        {
            // While the pad keyboard is open, the stamp is 0 and it repaints every frame.
            int stamp = _keys.IsOpen ? 0 : Stamp();
            // Skips the whole repaint when nothing drawn has changed and the image is already up.
            if (stamp != 0 && stamp == _stamp && _image.enabled) return;
            _stamp = stamp;

            Vector2Int size = _canvas.Size;
            PixelPaint p = PixelPaint.Fresh(ref _paint, size.x, size.y);
            p.Fill(0, 0, p.W, p.H, new Color32(20, 14, 13, 150));

            _chips.Clear();
            bool tester = GameReports.Tester;
            int w = Mathf.Min(380, p.W - 24);
            int boxH = 64;
            // The paper is 84 + 64 + 10 + 22 + 34 = 214 high for testers and 208 otherwise. It is
            // centred, lifted to make room for the pad keyboard, and never less than 4 from the
            // top.
            int h = 84 + boxH + 10 + (tester ? 22 : 16) + 34;
            int keysH = _keys.IsOpen ? _keys.Height + 6 : 0;
            RectInt box = new RectInt((p.W - w) / 2, Mathf.Max(4, (p.H - h - keysH) / 2), w, h);
            PauseArt.PaperAt(p, box);

            if (_sentAt >= 0f)
            {
                string thanks = "Written down. Thank you.";
                PixelText.Draw(p, thanks, PixelArt.Caps, box.x + (w - PixelText.Width(thanks, PixelArt.Caps)) / 2, box.y + h / 2 - 6, PopupArt.Rubric);
                Upload(p);
                return;
            }

            string title = "Report a problem";
            PixelText.Draw(p, title, PixelArt.Caps, box.x + (w - PixelText.Width(title, PixelArt.Caps)) / 2, box.y + 10, PopupArt.Rubric);

            // The kind : a row of marks, and one of them ticked.
            const int chipH = 15;
            int cx = box.x + 14;
            int cy = box.y + 30;
            for (int i = 0; i < Kinds.Length; i++)
            {
                int cw = PixelText.Width(Kinds[i], PixelArt.Body) + 12;
                // A chip that would cross the right margin starts a new row 18 lower.
                if (cx + cw > box.x + w - 14) { cx = box.x + 14; cy += 18; }
                bool on = i == _kind, hot = i == _hover;
                p.Slab(cx, cy, cw, chipH, Edge);
                p.Slab(cx + 1, cy + 1, cw - 2, chipH - 2, on ? PopupArt.Gilt : (hot ? PixelUI.PaperLight : MapInk.ParchmentShade));
                PixelText.Draw(p, Kinds[i], PixelArt.Body, cx + 6, cy + 2, on ? PixelUI.PaperLight : MapInk.Ink);
                _chips.Add(new RectInt(cx, cy, cw, chipH));
                cx += cw + 4;
            }

            // The text.
            cy = box.y + 30 + 44;
            PixelText.Draw(p, "What happened?", PixelArt.Body, box.x + 14, cy, MapInk.InkLight);
            // The pad writes from the box itself : its Y, beside the heading.
            if (MenuInput.Pad && !_keys.IsOpen)
            {
                bool ps = MenuInput.Kind == MenuInput.PadKind.PlayStation;
                int px = box.x + 14 + PixelText.Width("What happened?", PixelArt.Body) + 6;
                px += PauseArt.PadGlyph(p, px, cy - 2, PauseArt.Glyph.North, false, ps) + 3;
                PixelText.Draw(p, "Write", PixelArt.Body, px, cy, MapInk.InkLight);
            }
            cy += 12;
            int boxY = cy;
            _textBox = new RectInt(box.x + 12, boxY, w - 24, boxH);
            Box(p, _textBox, _field == 0);
            List<string> lines = Broken(_text.ToString(), _textBox.width - 10);
            // Only the last five lines show. At 12 each from an inset of 4, they fill the 64 of
            // the box.
            int first = Mathf.Max(0, lines.Count - 5);
            for (int i = first; i < lines.Count; i++)
                PixelText.Draw(p, lines[i], PixelArt.Body, _textBox.x + 5, _textBox.y + 4 + (i - first) * 12, MapInk.Ink);
            if (_field == 0 && _blink % 1f < 0.55f)
            {
                // The caret goes after the last line, but never past the box's right edge.
                int cx2 = Mathf.Min(_textBox.x + 5 + PixelText.Width(lines[lines.Count - 1], PixelArt.Body), _textBox.xMax - 5);
                PixelText.Draw(p, "|", PixelArt.Body, cx2, _textBox.y + 4 + (lines.Count - 1 - first) * 12, MapInk.Ink);
            }
            cy = boxY + boxH + 6;

            if (tester)
            {
                PixelText.Draw(p, "Tester key", PixelArt.Body, box.x + 14, cy + 3, MapInk.InkLight);
                _keyBox = new RectInt(box.x + 80, cy, w - 94, 16);
                Box(p, _keyBox, _field == 1);
                string key = _key.ToString();
                // A key longer than 8 shows its first 6 and then stars, at most 16 : a
                // 20-character key shows 6 characters and 14 stars.
                string shown = key.Length > 8 ? key.Substring(0, 6) + new string('*', Mathf.Min(16, key.Length - 6)) : key;
                PixelText.Draw(p, shown + (_field == 1 && _blink % 1f < 0.55f ? "|" : ""), PixelArt.Body, _keyBox.x + 4, _keyBox.y + 2, MapInk.Ink);
                // Testers have no crash tick, so its rect is emptied and cannot be clicked.
                _auto = default;
                cy += 22;
            }
            else
            {
                // Others have no key box to click or move into.
                _keyBox = default;
                _auto = new RectInt(box.x + 14, cy, w - 28, 12);
                p.Slab(box.x + 14, cy + 1, 9, 9, Edge, 0);
                p.Fill(box.x + 15, cy + 2, 7, 7, GameReports.Auto ? PopupArt.Gilt : MapInk.Parchment);
                PixelText.Draw(p, "Send crashes by themselves", PixelArt.Body, box.x + 28, cy, MapInk.InkLight);
                cy += 16;
            }

            // The buttons.
            int bw = 76;
            // The buttons sit 28 above the bottom of the paper.
            int by = box.y + h - 28;
            _cancel = Button(p, box.x + 22, by, bw, "Cancel", false);
            _send   = Button(p, box.x + w - 22 - bw, by, bw, "Send", true);
            if (MenuInput.Pad)
            {
                bool ps = MenuInput.Kind == MenuInput.PadKind.PlayStation;
                PauseArt.PadGlyph(p, _cancel.x - 16, by + 2, PauseArt.Glyph.East, false, ps);
                PauseArt.PadGlyph(p, _send.x + bw + 4, by + 2, PauseArt.Glyph.South, false, ps);
            }

            // The pad keyboard goes under the paper, held inside the canvas.
            if (_keys.IsOpen) _keys.Draw(p, (p.W - _keys.Width) / 2, Mathf.Min(box.y + h + 6, p.H - _keys.Height - 4));

            Upload(p);
        }

        private static void Box(PixelPaint p, RectInt r, bool focus)
        {
            p.Slab(r.x, r.y, r.width, r.height, focus ? PopupArt.Gilt : MapInk.InkFaint);
            p.Slab(r.x + 1, r.y + 1, r.width - 2, r.height - 2, PixelUI.PaperLight);
        }

        private static RectInt Button(PixelPaint p, int x, int y, int w, string text, bool main)
        {
            p.Slab(x, y, w, 18, Edge);
            p.Slab(x + 1, y + 1, w - 2, 16, main ? PopupArt.Rubric : MapInk.ParchmentShade);
            PixelText.Draw(p, text, PixelArt.Caps, x + (w - PixelText.Width(text, PixelArt.Caps)) / 2, y + 2, main ? PixelUI.PaperLight : MapInk.Ink);
            return new RectInt(x, y, w, 18);
        }

        private void Upload(PixelPaint p)
        {
            // The texture is made again only when the canvas size changes. Point filtering keeps
            // the pixels sharp.
            if (_texture == null || _texture.width != p.W || _texture.height != p.H)
            {
                if (_texture != null) Destroy(_texture);
                _texture = new Texture2D(p.W, p.H, TextureFormat.RGBA32, false);
                _texture.filterMode = FilterMode.Point;
                _texture.wrapMode   = TextureWrapMode.Clamp;
                _flipped = new Color32[p.Px.Length];
                _image.texture = _texture;
            }
            PixelPaint.Upload(p, _texture, _flipped);
            PixelUI.Place(_image.rectTransform, 0, 0, p.W, p.H);
            _image.enabled = true;
        }
    }
}
