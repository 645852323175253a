/*
 * Shows a pixel-art modal that lists the games from ServerList for the current mode and lets the
 * player join one with mouse, keyboard or pad, or go to a direct join. Open creates one persistent
 * instance, and Show resets its state. Each Update rebuilds the list when ServerList.Stamp
 * changes, reads input against the rectangles that Paint recorded in Drawn on the previous frame,
 * then repaints, which refills Drawn for the next frame. View is the state that input and painting
 * share: Game of -1 means the highlight is on the button row, and Lit picks the button there.
 * Hovering a row's mod tag sets Peek, which unfolds a paper window listing that game's mods.
 */
using System.Collections.Generic;
using System.Globalization;
using Net.Browse;
using Core;
using UnityEngine;

namespace UI.Pixel
{
    public sealed class ServerBrowserScreen : MonoBehaviour
    {
        /// <summary>
        /// Passed to both PixelSurface and Modal.Open as this screen's order.
        /// </summary>
        const int Order = 46;
        const int Width = 420;
        /// <summary>
        /// Number of list rows drawn at once; Top scrolls through Games one row at a time.
        /// </summary>
        const int Shown = 10;
        /// <summary>
        /// Row pitch in pixels; each row rect is RowH - 1 tall, which leaves a one-pixel gap
        /// between rows.
        /// </summary>
        const int RowH = 15;
        /// <summary>
        /// Ids that Paint gives to the footer hints and that NetArt.Clicked returns in Read when a
        /// hint is clicked.
        /// </summary>
        const int HintChoose = 1;
        const int HintBack = 2;
        const int HintRefresh = 3;
        /// <summary>
        /// Must stay in the same order as the Button enum, because Read and Paint convert between
        /// the two by index.
        /// </summary>
        static readonly string[] Buttons = { "Refresh", "Direct join", "Back" };

        /// <summary>
        /// Game indexes Games or is -1 for the button row; Top is the first visible row; Peek is
        /// the game whose mod window is open, or -1; Unfold runs from 0 to 1 while that window
        /// opens.
        /// </summary>
        public sealed class View
        {
            public string Title = "Servers";
            public readonly List<ListedGame> Games = new();
            public bool Loading = true;
            public bool Unreachable;
            public Button Lit = Button.Direct;
            public int Game;
            public int Top;
            public int Peek = -1;
            public float Unfold;
        }

        /// <summary>
        /// Rectangles from the last Paint, used by Read and Peek for hit tests. Tags runs parallel
        /// to the visible rows, and a zero-width entry marks a row without mods so indices stay
        /// aligned. Window is the mod window's full unfolded rect, or default when none is shown.
        /// </summary>
        public sealed class Drawn
        {
            public RectInt Window;
            public readonly List<RectInt> Games = new();
            public readonly List<RectInt> Tags = new();
            public readonly RectInt[] Buttons = new RectInt[3];
            public readonly List<Hint> Hints = new();
            public readonly List<(RectInt r, int i)> Hits = new();
        }

        public enum Button : byte { Refresh, Direct, Back }

        static ServerBrowserScreen _instance;
        public static bool IsOpen => _instance != null && _instance._open;

        /// <summary>
        /// SubsystemRegistration runs at the start of each play session, so a reference left from
        /// an earlier session is cleared even when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _instance = null;
        }

        /// <summary>
        /// Does nothing for a null mode or when headless; otherwise it creates the component once
        /// on an object that survives scene loads and reuses it for every later call.
        /// </summary>
        public static void Open(Modes.GameMode mode, Modes.ConnectOptions options)
        {
            if (mode == null || Headless.Active) return;
            if (_instance == null)
            {
                var go = new GameObject("Server Browser");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<ServerBrowserScreen>();
            }
            _instance.Show(mode, options);
        }

        PixelSurface _surface;
        readonly View _view = new();
        readonly Drawn _drawn = new();
        Modes.GameMode _mode;
        Modes.ConnectOptions _options;
        bool _open;
        int _seen = -1;
        Vector3 _mouseWas;

        void Awake()
        {
            _instance = this;
            _surface = new PixelSurface("Server Browser", Order, transform);
        }

        /// <summary>
        /// Closes through Hide first so that Modal is released before the surface goes away.
        /// </summary>
        void OnDestroy()
        {
            if (_open) Hide(false);
            _surface?.Destroy();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Sets _seen to -1 so the next Listed rebuilds and treats the listing as the first one.
        /// Game -1 with Lit Direct leaves the Direct join button highlighted until games arrive.
        /// </summary>
        void Show(Modes.GameMode mode, Modes.ConnectOptions options)
        {
            _mode = mode;
            _options = options;
            _view.Title = "Servers";
            _view.Games.Clear();
            _view.Loading = true;
            _view.Game = -1;
            _view.Lit = Button.Direct;
            _view.Top = 0;
            _view.Peek = -1;
            _seen = -1;
            _open = true;
            enabled = true;
            // Records the pointer position so the first Read does not count the pointer as moved
            // and let a stationary cursor take the highlight.
            _mouseWas = Pointer.At;
            Modal.Open(this, Order, true);
            Cursor.lockState = CursorLockMode.None;
            ServerList.Want();
            Audio.GameSounds.UI("UI/Paper/Unfold", 0.45f);
        }

        /// <summary>
        /// Returns at once if already closed; back is passed to Modal.Close to mark a back-out
        /// rather than a close that leads to another screen.
        /// </summary>
        void Hide(bool back = false)
        {
            if (!_open) return;
            _open = false;
            Modal.Close(this, back);
            _surface.Hide();
            enabled = false;
        }

        void Update()
        {
            if (!_open) return;
            // Closes outright when the main menu is gone or the connect screen has opened; during
            // loading or mode flow it only hides the surface and stays open.
            if (!MainMenu.IsUp || ConnectScreen.IsOpen) { Hide(); return; }
            if (LoadingScreen.IsUp || Modes.ModeFlow.Running) { _surface.Hide(); return; }

            ServerList.Want();
            Listed();
            // Input is read only while Modal lets this screen read. Read can close the screen, so
            // painting stops if it did.
            if (Modal.Reads(this)) Read();
            if (!_open) return;

            // With no peek, Unfold drops to 0; otherwise it grows by 5 per unscaled second, so the
            // window is fully open after 0.2 seconds (about 0.083 per frame at 60 fps).
            _view.Unfold = _view.Peek < 0 ? 0 : Mathf.Min(1, _view.Unfold + Time.unscaledDeltaTime * 5);

            var p = _surface.Begin();
            Paint(p, _surface.Size, _surface.Mouse, _view, _drawn);
            _surface.Show(p);
        }

        /// <summary>
        /// Rebuilds Games only when ServerList.Stamp differs from the last stamp seen. The
        /// highlighted game is carried across the rebuild by name.
        /// </summary>
        void Listed()
        {
            if (ServerList.Stamp == _seen) return;
            // True for the first listing after Show, or for any listing that arrives while the
            // screen still shows loading.
            bool first = _seen < 0 || _view.Loading;
            _seen = ServerList.Stamp;
            string litName = _view.Game >= 0 && _view.Game < _view.Games.Count ? _view.Games[_view.Game].Name : null;
            _view.Games.Clear();
            foreach (var s in ServerList.All)
            {
                // other is null when the server has no mode or runs the current mode; otherwise it
                // is that mode's lookup result, which may also be null.
                var other = string.IsNullOrEmpty(s.mode) || s.mode == _mode.Info.Id ? null : Modes.GameModes.Find(s.mode);
                // Servers running another mode are skipped when that mode is unknown or not marked
                // Listed.
                if (!string.IsNullOrEmpty(s.mode) && s.mode != _mode.Info.Id && (other == null || !other.Info.Listed)) continue;
                // Relay servers get a Code and no Address; others get "address:port". For another
                // mode, Rules is "Roleplay" for id "rp" or else the mode title; for the current
                // mode it falls back from the arena rules title, to rulesTitle, to the raw rules
                // id, to null.
                _view.Games.Add(new ListedGame
                {
                    Name = s.name,
                    Address = s.relay ? null : s.address + ":" + s.port,
                    Code = s.relay ? s.code : null,
                    Mode = s.mode,
                    Rules = other != null
                        ? (other.Info.Id == "rp" ? "Roleplay" : other.Info.Title)
                        : (Modes.Brawl.ArenaRules.Find(s.rules)?.Title
                           ?? (!string.IsNullOrEmpty(s.rulesTitle) ? s.rulesTitle
                               : string.IsNullOrEmpty(s.rules) ? null : s.rules)),
                    Mods = s.mods,
                    Map = Modes.Brawl.ArenaMap.Find(s.map)?.Title ?? (string.IsNullOrEmpty(s.map) ? null : s.map),
                    Players = s.players,
                    Max = s.max,
                    Ping = s.Ping,
                    Pinned = s.pinned,
                    Up = s.up,
                });
            }
            _view.Unreachable = ServerList.Unreachable;
            // Loading stays true only while nothing is listed, the list is reachable and the stamp
            // is still 0.
            _view.Loading = ServerList.All.Count == 0 && !_view.Unreachable && ServerList.Stamp == 0;
            // With duplicate names the first match wins. If the name is gone the highlight falls
            // to the button row, unless this is the first listing.
            int i = litName != null ? _view.Games.FindIndex(g => g.Name == litName) : -1;
            // the first listing lands the highlight on the first game worth joining
            if (i < 0 && first) i = _view.Games.FindIndex(g => g.Joinable);
            _view.Game = i;
        }

        void Read()
        {
            var m = _surface.Mouse;
            // The pointer only counts as moved when it travelled more than one unit since the last
            // frame.
            bool moved = (Pointer.At - _mouseWas).sqrMagnitude > 1;
            _mouseWas = Pointer.At;
            bool clicked = Pointer.Down(0);
            // A hint id is looked up only on a left click this frame; otherwise it is -1.
            int picked = clicked ? NetArt.Clicked(_drawn.Hits, m) : -1;
            // Runs before the branches that return early, so the mod window tracks the cursor even
            // on frames that go back or refresh.
            Peek(m);
            // Going back wins over refresh, navigation and choosing within the same frame.
            if (MenuInput.Back || Pointer.Down(1) || picked == HintBack) { Back(); return; }
            if (UnityEngine.Input.GetKeyDown(KeyCode.R) || MenuInput.PadDown(g => g.buttonNorth) || picked == HintRefresh) { Refresh(); return; }

            var step = MenuInput.Step;
            // Vertical steps walk the list. Horizontal steps move between buttons only while on
            // the button row, clamped to 0 through 2 without wrapping.
            if (step.y != 0) Walk(step.y);
            else if (step.x != 0 && _view.Game < 0) _view.Lit = (Button)Mathf.Clamp((int)_view.Lit + step.x, 0, Buttons.Length - 1);

            // Moves one row per frame in the wheel's direction, whatever its magnitude, clamped so
            // the last page stays full; with 14 games Top tops out at 4.
            if (UnityEngine.Input.mouseScrollDelta.y != 0)
                _view.Top = Mathf.Clamp(_view.Top - (int)Mathf.Sign(UnityEngine.Input.mouseScrollDelta.y), 0, Mathf.Max(0, _view.Games.Count - Shown));

            // with the pad the cursor stays where it was
            if (!MenuInput.Pad)
            {
                // Row i is game Top + i. Hovering moves the highlight only when the pointer moved,
                // so a resting cursor does not undo keyboard selection.
                for (int i = 0; i < _drawn.Games.Count; i++)
                    if (_drawn.Games[i].Contains(m))
                    {
                        int game = _view.Top + i;
                        Cursors.Want(CursorArt.Kind.Hand);
                        if (moved || clicked) _view.Game = game;
                        if (clicked) { Choose(); return; }
                    }

                for (int i = 0; i < Buttons.Length; i++)
                    if (_drawn.Buttons[i].Contains(m))
                    {
                        Cursors.Want(CursorArt.Kind.Hand);
                        // Hovering a button moves the highlight off the list and onto that button.
                        if (moved || clicked) { _view.Game = -1; _view.Lit = (Button)i; }
                        if (clicked) { Choose(); return; }
                    }
            }

            if (MenuInput.Choose || picked == HintChoose) Choose();
        }

        /// <summary>
        /// Leaving either end of the list moves to the button row. From there, down goes to the
        /// first game and up to the last. Top then follows the selection: with Top 0, stepping to
        /// game 10 sets Top to 1.
        /// </summary>
        void Walk(int way)
        {
            int games = _view.Games.Count;
            if (_view.Game >= 0)
            {
                int at = _view.Game + way;
                _view.Game = at >= 0 && at < games ? at : -1;
            }
            else if (games > 0) _view.Game = way > 0 ? 0 : games - 1;

            if (_view.Game >= 0)
            {
                if (_view.Game < _view.Top) _view.Top = _view.Game;
                else if (_view.Game >= _view.Top + Shown) _view.Top = _view.Game - Shown + 1;
            }
            // The slide sound plays on every step, even when there are no games.
            Audio.GameSounds.UI("UI/Paper/Slide", 0.25f);
        }

        /// <summary>
        /// A highlighted game wins over the buttons. A game that is not joinable is ignored without
        /// feedback. The join uses the mode named by the game, falling back to the current mode
        /// when that name is empty or unknown.
        /// </summary>
        void Choose()
        {
            if (_view.Game >= 0 && _view.Game < _view.Games.Count)
            {
                var picked = _view.Games[_view.Game];
                if (!picked.Joinable) return;
                Audio.GameSounds.UI("UI/Paper/Write", 0.4f);
                var host = !string.IsNullOrEmpty(picked.Mode) ? Modes.GameModes.Find(picked.Mode) : null;
                if (host == null) host = _mode;
                ConnectScreen.JoinListed(host, _options, picked);
                return;
            }
            switch (_view.Lit)
            {
                case Button.Refresh: Refresh(); break;
                // Hides this screen first, then opens the connect screen on its Join page only,
                // keeping the Join value from the caller's options.
                case Button.Direct: Hide(); ConnectScreen.Open(_mode, new Modes.ConnectOptions
                {
                    Pages = Modes.ConnectPages.Join, Start = Modes.ConnectPages.Join,
                    Join = _options.Join, Plain = true, Direct = true,
                }); break;
                // Covers the Back button.
                default: Back(); break;
            }
        }

        void Refresh()
        {
            ServerList.Refresh();
            Audio.GameSounds.UI("UI/Paper/Slide", 0.4f);
        }

        void Back()
        {
            Hide(true);
        }

        /// <summary>
        /// Keeps the open window while the pointer is inside its full rect; otherwise it takes the
        /// first tag under the pointer, mapping tag i to game Top + i. With a pad, fold stays -1,
        /// which closes any window. A change of game restarts the unfold.
        /// </summary>
        void Peek(Vector2Int mouse)
        {
            int fold = -1;
            if (!MenuInput.Pad)
            {
                if (_view.Peek >= 0 && _drawn.Window.width > 0 && _drawn.Window.Contains(mouse)) fold = _view.Peek;
                for (int i = 0; i < _drawn.Tags.Count && fold < 0; i++)
                    if (_drawn.Tags[i].width > 0 && _drawn.Tags[i].Contains(mouse)) fold = _view.Top + i;
            }
            if (fold == _view.Peek) return;
            _view.Peek = fold;
            _view.Unfold = 0;
            if (fold >= 0) Audio.GameSounds.UI("UI/Paper/Unfold", 0.25f);
        }

        /// <summary>
        /// Line height of entries in the mod window; Paint also keeps the page this many pixels
        /// narrower than the surface.
        /// </summary>
        const int ModLine = 12;

        /// <summary>
        /// Static and driven only by its arguments and MenuInput.Pad. It clears Drawn and records
        /// every hit rect anew each call.
        /// </summary>
        public static void Paint(PixelPaint p, Vector2Int size, Vector2Int mouse, View view, Drawn drawn)
        {
            bool pad = MenuInput.Pad;
            p.Fill(0, 0, p.W, p.H, NetArt.Dark);
            drawn.Games.Clear();
            drawn.Tags.Clear();
            drawn.Window = default;
            drawn.Hits.Clear();
            int w = Mathf.Min(Width, size.x - ModLine);
            const int listH = 10 * RowH;
            const int h = 252;
            // Centred on the surface, but never closer than 4 pixels to the top when the surface
            // is shorter than the page.
            var page = new RectInt((size.x - w) / 2, Mathf.Max(4, (size.y - h) / 2), w, h);
            NetArt.Sheet(p, page);
            int y = NetArt.Title(p, view.Title, page);

            // Columns are placed leftward from the right edge. With page.x 0 and w 420: right 406,
            // ping 372, players 328, map 266, rules 198.
            int left = page.x + 14, right = page.xMax - 14;
            int pin = left + 8;
            int ping = right - 34;
            int players = ping - 44;
            int map = players - 62;
            int rules = map - 68;
            PixelText.Draw(p, "Server", PixelArt.Body, pin, y, MapInk.InkLight);
            PixelText.Draw(p, "Mode", PixelArt.Body, rules, y, MapInk.InkLight);
            PixelText.Draw(p, "Map", PixelArt.Body, map, y, MapInk.InkLight);
            PixelText.Draw(p, "Players", PixelArt.Body, players, y, MapInk.InkLight);
            PixelText.Draw(p, "Ping", PixelArt.Body, ping, y, MapInk.InkLight);
            y += 11;
            p.HLine(left, y, right - left, MapInk.InkFaint);
            y += 2;
            int top = y;

            if (view.Games.Count == 0)
            {
                // When the list is empty, unreachable takes precedence over loading, which takes
                // precedence over nobody hosting.
                string line = view.Unreachable ? "The list of games cannot be reached."
                    : view.Loading ? "Looking for games..."
                    : "Nobody is hosting right now.";
                PixelText.Draw(p, line, PixelArt.Body, left + 8, y + 6, MapInk.InkLight);
            }
            for (int i = 0; i < Shown && view.Top + i < view.Games.Count; i++)
            {
                var s = view.Games[view.Top + i];
                var row = new RectInt(left - 4, y, right - left + 8, RowH - 1);
                bool lit = view.Top + i == view.Game;
                NetArt.RowGround(p, row, lit, s.Joinable, true);
                var name = NetArt.RowInk(lit, s.Joinable);
                int wy = NetArt.RowTextY(row) - 1;
                int nx = left + 8;
                string tags = string.IsNullOrEmpty(s.Mods) ? "" : "[" + s.Mods + "]";
                // The tag may use at most half the space between the name and the Mode column;
                // with nx 22 and rules 198 that is (198-16-22)/2 = 80 pixels.
                int tagW = tags.Length > 0 ? Mathf.Min(TypedText.Width(tags, PixelArt.Body), (rules - 16 - nx) / 2) : 0;
                // The name gets what remains after the tag and a 14-pixel gap.
                string title = TypedText.Fit(s.Name ?? "", PixelArt.Body, rules - 16 - nx - (tagW > 0 ? tagW + 14 : 0));
                TypedText.DrawLine(p, title, PixelArt.Body, nx, wy, name);
                int pinX = nx + PixelText.Width(title, PixelArt.Body) + 5;
                // Pinned games get a 4x4 marker after the name, which pushes the tag 9 pixels
                // right.
                if (s.Pinned) { p.Fill(pinX, row.y + row.height / 2 - 2, 4, 4, PopupArt.Rubric); pinX += 9; }
                if (tagW > 0)
                {
                    // When the tag does not fit, the mod text is cut inside the brackets so that
                    // the closing "]" stays visible.
                    string shown = TypedText.Width(tags, PixelArt.Body) <= tagW ? tags
                        : TypedText.Fit("[" + s.Mods, PixelArt.Body, tagW - TypedText.Width("]", PixelArt.Body)) + "]";
                    bool peek = view.Peek == view.Top + i;
                    int tagEnd = TypedText.DrawLine(p, shown, PixelArt.Body, pinX, wy, peek ? PopupArt.Rubric : PopupArt.GiltDark);
                    drawn.Tags.Add(new RectInt(pinX - 2, row.y, tagEnd + 4, row.height));
                }
                else drawn.Tags.Add(default);
                // Servers that are down show "down" and leave the mode, map and ping columns
                // blank.
                string cap = s.Up ? s.Players.ToString(CultureInfo.InvariantCulture) + "/" + s.Max.ToString(CultureInfo.InvariantCulture) : "down";
                PixelText.Draw(p, cap, PixelArt.Body, players, wy, name, 0, PixelText.Align.Left);
                if (s.Up) PixelText.Draw(p, TypedText.Fit(Loc.T(s.Rules ?? "-"), PixelArt.Body, map - rules - 4), PixelArt.Body, rules, wy, name, 0, PixelText.Align.Left);
                if (s.Up) PixelText.Draw(p, TypedText.Fit(Loc.T(s.Map ?? "-"), PixelArt.Body, players - map - 4), PixelArt.Body, map, wy, name, 0, PixelText.Align.Left);
                // A negative ping is shown as "-".
                if (s.Up) PixelText.Draw(p, s.Ping >= 0 ? s.Ping.ToString(CultureInfo.InvariantCulture) : "-", PixelArt.Body, ping, wy, name, 0, PixelText.Align.Left);
                drawn.Games.Add(row);
                y += RowH;
            }
            // Short marks above and below the list show that rows are hidden by scrolling.
            if (view.Top > 0) p.HLine(right - 6, top - 4, 5, MapInk.InkLight);
            if (view.Top + Shown < view.Games.Count) p.HLine(right - 6, top + listH + 1, 5, MapInk.InkLight);

            // The buttons sit below the full list height, so they do not move when fewer rows are
            // drawn.
            y = top + listH + Shown;
            // Three 96-pixel buttons with 8-pixel gaps make 304 pixels, centred on the page at a
            // stride of 104.
            int x0 = page.x + (page.width - (96 * Buttons.Length + 8 * (Buttons.Length - 1))) / 2;
            for (int i = 0; i < Buttons.Length; i++)
            {
                var r = new RectInt(x0 + i * 104, y, 96, 18);
                drawn.Buttons[i] = r;
                // A button is lit only while no game is highlighted.
                NetArt.Button(p, r, Buttons[i], view.Game < 0 && (int)view.Lit == i, true, i == 1, false);
            }

            drawn.Hints.Clear();
            // The key captions change for a pad, but the hint ids stay the same, so Read handles
            // both in one way.
            if (pad)
            {
                drawn.Hints.Add(new Hint(Pad.Cap(PadButton.South), "Choose", HintChoose));
                drawn.Hints.Add(new Hint(Pad.Cap(PadButton.North), "Refresh", HintRefresh));
                drawn.Hints.Add(new Hint(Pad.Cap(PadButton.East), "Back", HintBack));
            }
            else
            {
                drawn.Hints.Add(new Hint("Enter", "Choose", HintChoose));
                drawn.Hints.Add(new Hint("R", "Refresh", HintRefresh));
                drawn.Hints.Add(new Hint("Esc", "Back", HintBack));
            }
            NetArt.Hints(p, page.x + 14, page.yMax - 22, page.width - 28, drawn.Hints, drawn.Hits, mouse, false);

            // Drawn last so the mod window covers the list. It is drawn only when the peeked
            // game's row is visible and has a tag.
            int offset = view.Peek - view.Top;
            if (view.Peek >= 0 && view.Peek < view.Games.Count && offset >= 0 && offset < drawn.Tags.Count && drawn.Tags[offset].width > 0)
                drawn.Window = Mods(p, view.Games[view.Peek].Mods, drawn.Tags[offset], view.Unfold);
        }

        // the scroll of paper the cursor tugged at
        static RectInt Mods(PixelPaint p, string mods, RectInt tag, float unfold)
        {
            // Splits the mod list on ", " and drops empty parts. The width fits whichever is
            // wider, the title or the longest mod.
            var all = mods.Split(new[] { ", " }, System.StringSplitOptions.RemoveEmptyEntries);
            string title = all.Length == 1 ? "Mod" : "Mods";
            int w = PixelText.Width(title, PixelArt.Caps) + 44;
            foreach (string m in all) w = Mathf.Max(w, TypedText.Width(m, PixelArt.Body) + 38);
            // Full height is 26 for the header, plus ModLine per mod, plus 8: three mods give 70.
            // The drawn height eases from 20 up to that.
            int full = 26 + all.Length * ModLine + 8;
            int h = Mathf.RoundToInt(Mathf.Lerp(20, full, PopupArt.Ease(unfold)));
            // Kept on the surface with at least 4 pixels on the left and 8 on the right.
            int x = Mathf.Clamp(tag.x - 8, 4, p.W - w - 8);
            // Opens below the tag if the full height fits, and above it otherwise. Placement uses
            // the full height so the window does not jump while it unfolds.
            int y = tag.yMax + full + 8 <= p.H ? tag.yMax + 1 : Mathf.Max(4, tag.y - 1 - full);
            var window = new RectInt(x, y, w, h);
            NetArt.Sheet(p, window);
            NetArt.Title(p, title, window);
            int at = y + 25;
            foreach (string m in all)
            {
                // Entries that would fall below the height unfolded so far are not drawn yet.
                if (at + ModLine > y + h - 5) break;
                int off = at + PixelArt.Body.Ascender / 2;
                p.Fill(x + 17, off - 1, 3, 3, PopupArt.Gilt);
                p.Set(x + 18, off, PopupArt.GiltLight);
                TypedText.DrawLine(p, m, PixelArt.Body, x + 25, at, MapInk.Ink);
                at += ModLine;
            }
            // Returns the full-height rect, so the hover area Peek tests stays the same while the
            // window unfolds.
            return new RectInt(x, y, w, full);
        }
    }
}
