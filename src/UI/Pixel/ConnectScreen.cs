using System.Collections.Generic;
using Audio;
using Core;
using Modes;
using Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UI.Pixel
{
    // The sheet for joining or hosting a game. Choosing a mode, Connect in a menu
    // and picking a listed game all end up here. A gamepad can reach all of it,
    // and a refusal is explained on the sheet itself.
    public sealed class ConnectScreen : MonoBehaviour
    {
        const int Order = 46;
        const int Width = 330;
        const int LabelW = 104;
        const int ButtonW = 120;
        const int HintChoose = 1, HintBack = 2, HintPage = 3, HintAct = 4, HintClear = 5;

        public static bool IsOpen => _instance != null && _instance._open;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            // Statics are reset at subsystem registration, so with domain reload off no instance
            // or pending attempt carries over into the next play session.
            _instance = null;
            _attempting = _reopen = false;
            _failed = null;
            _lastMode = null;
            _lastOptions = null;
            ModeHooks.ConnectScreen = Open;
            ModeHooks.ConnectWith = Open;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Hook()
        {
            // Each handler is removed before it is added, so running this hook a second time never
            // leaves a handler subscribed twice.
            ModeFlow.Failed -= OnFailed;
            ModeFlow.Failed += OnFailed;
            ModeFlow.StageChanged -= OnStage;
            ModeFlow.StageChanged += OnStage;
            SceneManager.sceneLoaded -= OnScene;
            SceneManager.sceneLoaded += OnScene;
        }

        public static void Open(GameMode mode) => Open(mode, null);

        public static void Open(GameMode mode, ConnectOptions options)
        {
            if (mode == null || Headless.Active) return;
            // No options means the full sheet with every page.
            options ??= ConnectOptions.Everything;

            if (mode.Info.Listed)
            {
                options.Plain = true;
                // A listed mode with no server picked yet opens the server list first.
                if (!options.Direct && options.Server == null && options.Start == ConnectPages.Join)
                {
                    ServerBrowserScreen.Open(mode, options);
                    return;
                }
            }

            // A known server to join right away skips the sheet.
            if (options.JoinNow && options.Server != null) { Play(mode, options); return; }

            Ensure().Show(mode, options, null);
        }

        static void Play(GameMode mode, ConnectOptions options)
        {
            var form = Form(mode, options, null);
            if (!form.TryJoin(out var request))
            {
                Ensure().Show(mode, options, form.Error);
                return;
            }
            if (!StartJoin(form, request, mode, options))
                Ensure().Show(mode, options, ModeFlow.LastError);
        }

        // Joining a game picked in the server browser: the player's own remembered
        // settings, with the listing's own code or address. False (and the refusal
        // on the sheet) leaves it up for another try.
        public static bool JoinListed(GameMode mode, ConnectOptions options, ListedGame game)
        {
            if (mode == null || Headless.Active) return false;
            // A fresh join-only set of options. These, not the browser's, are what a reopen will
            // show.
            var connect = new ConnectOptions { Pages = ConnectPages.Join, Start = ConnectPages.Join, Plain = true, Direct = true };
            var form = Form(mode, connect, null);
            // A listing with a code joins by code, otherwise by its address.
            if (!string.IsNullOrEmpty(game.Code)) { form.JoinBy = JoinBy.Code; form.Code.Set(game.Code); }
            else { form.JoinBy = JoinBy.Address; form.Address.Set(game.Address); }
            if (!form.TryJoin(out var request))
            {
                // Saved first because Present builds a new form rather than showing this one.
                form.Save();
                Present(mode, connect, form.Error, game.Code);
                return false;
            }
            if (StartJoin(form, request, mode, connect))
                return true;
            Present(mode, connect, ModeFlow.LastError, game.Code);
            return false;
        }

        static void Present(GameMode mode, ConnectOptions options, string error, string code)
        {
            var screen = Ensure();
            screen.Show(mode, options, error);
            // The listing's code is put back over whatever Show filled in, then the form is
            // rebuilt so it shows.
            if (!string.IsNullOrEmpty(code) && screen._form != null)
            {
                screen._form.JoinBy = JoinBy.Code;
                screen._form.Code.Set(code);
                screen._form.Build();
            }
        }

        static ConnectForm Form(GameMode mode, ConnectOptions options, string error)
        {
            var form = new ConnectForm(
                new Prefs(), mode.Info.Title, (mode.Info.Hosting & Hosting.Listen) != 0, mode.Info.MaxPlayers, options)
            {
                SteamNames = Net.Session.LocalIdentity.SteamId() != 0,
            };
            // Said runs before Offer. On a mods refusal it can open the mods window even while
            // this form is only built to join directly.
            Said(form, error);
            form.Offer(mode.HostChoices());
            return form;
        }

        // The shared tail of every way a join goes: remember what was filled in
        // and hand the request to the flow.
        static bool StartJoin(ConnectForm form, ConnectRequest request, GameMode mode, ConnectOptions options)
        {
            // A blank name falls back to the platform account.
            if (string.IsNullOrEmpty(request.Name))
                request.Name = Net.Wire.Accounts.NormalizeName(Net.Session.LocalIdentity.SteamName());
            form.Remember(request);
            PlayerPrefs.Save();
            // The gm flag is carried by the key's presence alone, with an empty value.
            if (form.AskGm) ModeArgs.Current.Extra["gm"] = "";
            else ModeArgs.Current.Extra.Remove("gm");
            // These are set before BeginClient so that a refusal raised from inside that call
            // still finds _attempting true and is caught by OnFailed.
            _attempting = true;
            _failed = null;
            _lastMode = mode;
            _lastOptions = options;
            GameSounds.UI("UI/Paper/Write", 0.4f);
            // Enabling keeps Update running while the sheet is closed, so a later refusal can
            // bring the sheet back.
            if (ModeFlow.BeginClient(request)) { Ensure().enabled = true; return true; }
            // On a false start, _reopen is cleared too, so a refusal raised during BeginClient
            // does not also bring the sheet back later. The caller shows LastError instead.
            _attempting = _reopen = false;
            _failed = null;
            return false;
        }

        static ConnectScreen Ensure()
        {
            if (_instance == null)
            {
                var go = new GameObject("Connect Screen");
                // One sheet outlives scene loads, so a refusal after leaving the menu can reopen
                // it.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<ConnectScreen>();
            }
            return _instance;
        }

        // A refusal came in while we were trying to connect. With the sheet up on
        // the main menu it says why right away; otherwise the sheet comes back up
        // with the reason once the main menu is there again.
        static void OnFailed(string why)
        {
            if (!_attempting) return;
            if (IsOpen && MainMenu.IsUp)
            {
                // IsOpen implies _form is set, because Show builds the form before setting _open.
                Said(_instance._form, why);
                _instance._form.Busy = false;
                _instance._form.Build();
                _attempting = false;
                return;
            }
            _failed = why;
            _reopen = true;
            // Enabling lets Update pick up the reopen even if the sheet is hidden.
            if (_instance != null) _instance.enabled = true;
        }

        static void OnStage(FlowStage stage)
        {
            // Reaching play ends the attempt. A refusal after this is not for the sheet.
            if (stage != FlowStage.Playing) return;
            _attempting = _reopen = false;
            _failed = null;
        }

        static void OnScene(Scene scene, LoadSceneMode how)
        {
            // This only wakes Update. The sheet itself waits there until the menu is up and
            // nothing is loading or running.
            if (_reopen && scene.name == "MainMenu" && _lastMode != null)
                Ensure().enabled = true;
        }

        void Awake()
        {
            // AddComponent runs Awake at once, so _instance is already this when Ensure assigns
            // it.
            _instance = this;
            _surface = new PixelSurface("Connect", Order, transform);
        }

        void OnDestroy()
        {
            // Hide does nothing when the sheet is closed, and when open it still saves the form
            // before teardown.
            if (_open) Hide();
            _surface?.Destroy();
            // Only this component clears the static, so a newer instance is never cleared by an
            // older one's teardown.
            if (_instance == this) _instance = null;
        }

        // Builds a fresh form for this mode and puts the sheet up.
        void Show(GameMode mode, ConnectOptions options, string error)
        {
            // Showing the sheet settles any pending reopen.
            _reopen = false;
            _failed = null;
            _mode = mode;
            _options = options;
            _lastMode = mode;
            _lastOptions = options;
            _form = Form(mode, options, error);
            _form.Build();
            // An address and a name already filled in: the Join button is lit.
            if (error == null && _form.Page == 0 && _form.JoinBy == 0 && !_form.Address.IsEmpty && (_form.SteamNames || !_form.Name.IsEmpty))
                _form.FocusOn(FormRowId.Join);
            // A given server but no name yet: the name field first.
            else if (_form.Server != null && !_form.SteamNames && _form.Name.IsEmpty)
                _form.FocusOn(FormRowId.Name);
            _open = true;
            enabled = true;
            // The mouse is rebased here so the first Read after opening does not count a jump
            // since the last close as movement.
            _mouseWas = Pointer.At;
            Modal.Open(this, Order);
            // The cursor is freed so the mouse can reach the sheet.
            Cursor.lockState = CursorLockMode.None;
            FocusText();
            GameSounds.UI("UI/Paper/Unfold", 0.45f);
        }

        void Hide(bool back = false)
        {
            if (!_open) return;
            _open = false;
            Modal.Close(this, back);
            _form?.Save();
            PlayerPrefs.Save();
            _entry.Release();
            _surface.Hide();
            NetScreens.Closed();
            // The component stays enabled only while a reopen is pending, so Update keeps watching
            // for the main menu. Otherwise it stops running.
            enabled = _reopen;
        }

        // Typing goes into the lit row when it is a text field.
        void FocusText()
        {
            var row = _form.Lit;
            bool text = row.Kind == FormRowKind.Text;
            _entry.Focus(text ? row.Line : null);
            if (text) MenuInput.Typing = true;
        }

        void Update()
        {
            // A refusal that came in away from the main menu: come back up once the
            // main menu is there and nothing is loading or running.
            if (_reopen && !_open)
            {
                if (MainMenu.IsUp && !LoadingScreen.IsUp && !ModeFlow.Running && _lastMode != null)
                {
                    _reopen = _attempting = false;
                    var said = _failed;
                    _failed = null;
                    Show(_lastMode, _lastOptions, said);
                }
                // While a reopen is pending, nothing else runs, even if the menu is not ready yet.
                return;
            }
            if (!_open) return;
            // The sheet lives only on the main menu.
            if (!MainMenu.IsUp) { Hide(); return; }
            var busy = ModeFlow.Running;
            // The form is rebuilt only when the busy state changes, not every frame.
            if (busy != _form.Busy) { _form.Busy = busy; _form.Build(); }
            // Loading or paused: stay out of sight.
            if (LoadingScreen.IsUp || PauseMenu.IsOpen) { _surface.Hide(); return; }
            if (Modal.Reads(this)) Read();
            // Read may have closed the sheet, and then nothing is painted.
            if (_open) Paint();
        }

        void Read()
        {
            var mouse = _surface.Mouse;
            // A squared distance above 1 means the pointer moved by more than one unit since the
            // last frame.
            bool moved = (Pointer.At - _mouseWas).sqrMagnitude > 1f;
            _mouseWas = Pointer.At;
            bool click = Pointer.Down(0);

            if (_entry.ReadKeyboard(mouse, click))
                return;

            // Start on a pad closes the whole screen.
            if (MenuInput.PadDown(g => g.startButton)) { Hide(); return; }

            var row = _form.Lit;
            bool writing = row.Kind == FormRowKind.Text;
            bool pad = MenuInput.Pad;
            bool focusKey = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool enter = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);

            if (writing)
                _entry.ReadKeys(true);

            // Hints are only hit-tested on a click. The -1 otherwise matches none of the hint ids,
            // which run from 1 to 5.
            int hint = click ? NetArt.Clicked(_drawn.Hits, mouse) : -1;

            // The clickable tab is the one not shown. A click on the current page's own tab does
            // not switch.
            if (MenuInput.TabLeft || MenuInput.TabRight || Input.GetKeyDown(KeyCode.PageUp) || Input.GetKeyDown(KeyCode.PageDown) || hint == HintPage
                || (click && (_form.Page == 0 ? _drawn.HostTab : _drawn.JoinTab).Contains(mouse)))
            { Page(); return; }

            var arrows = MenuInput.Step;
            // Tab always steps one row down, overriding the arrows.
            if (Input.GetKeyDown(KeyCode.Tab)) arrows = new Vector2Int(0, 1);
            if (arrows.y != 0)
            {
                _form.Step(arrows.y);
                FocusText();
                return;
            }
            // Left and right only turn a value off text rows. In a text row, the keys went to
            // ReadKeys above.
            if (arrows.x != 0 && !writing && _form.Turn(arrows.x))
            {
                GameSounds.UI("UI/Paper/Slide", 0.4f);
                FocusText();
                return;
            }

            // A row under the mouse shows its cursor, lights on a move or click, and acts on a click.
            int count = Mathf.Min(Mathf.Min(_drawn.Rows.Count, _drawn.Arrows.Count), _form.Rows.Count);
            for (int i = 0; i < count; i++)
            {
                if (pad || !_drawn.Rows[i].Contains(mouse) || !_form.Rows[i].Enabled)
                    continue;
                Cursors.Want(_form.Rows[i].Kind == FormRowKind.Text ? CursorArt.Kind.Cursor : CursorArt.Kind.Hand);
                if (moved || click)
                {
                    _form.Point(i);
                    FocusText();
                }
                // Without a click, only the first enabled row under the mouse matters. With a
                // click, the loop always returns below.
                if (!click)
                    break;
                if (_drawn.Arrows[i].left.Contains(mouse))
                    { Turn(-1); return; }
                if (_drawn.Arrows[i].right.Contains(mouse))
                    { Turn(1); return; }
                if (_form.Rows[i].Kind == FormRowKind.Text)
                {
                    // A field takes the on-screen keyboard from its chip, or when
                    // no physical keyboard has been seen, or on a tap.
                    if (_drawn.Write.Contains(mouse) || !TextEntry.KeyboardSeen || TextEntry.Tapped)
                    { Keyboard(); return; }
                }
                else
                    Act(_form.Choose());
                // A click on a text field that opens no keyboard still ends the frame here.
                return;
            }

            // && binds tighter than ||: this fires on Ctrl+Enter or on a click on the act hint. It
            // runs the Join action on page 0 and Host otherwise.
            if (focusKey && enter || hint == HintAct) { Act(_form.Page == 0 ? FormAction.Join : FormAction.Host); return; }
            // Enter in a field moves on to the next row. A pad does not take this path.
            if (enter && writing && !pad) { _form.Step(1); FocusText(); return; }
            if (MenuInput.Choose || hint == HintChoose) { Act(_form.Choose()); return; }
            if (writing && (MenuInput.PadDown(g => g.buttonNorth) || TextEntry.Tapped && _drawn.LitBox.Contains(mouse)))
                Keyboard();
            else if (writing && (MenuInput.Extra || hint == HintClear))
                row.Line.Clear();
            if (MenuInput.Back || Pointer.Down(1) || hint == HintBack) Hide(back: true);
        }

        // PgUp/PgDn, the bumpers or the other tab switch between Join and Host.
        void Page()
        {
            if (!_form.TwoPages) return;
            _form.SwitchPage(1);
            FocusText();
            GameSounds.UI("UI/Paper/Slide", 0.45f);
        }

        void Turn(int way)
        {
            if (_form.Turn(way))
                GameSounds.UI("UI/Paper/Slide", 0.4f);
        }

        void Keyboard()
        {
            FocusText();
            var id = _form.Lit.Id;
            _entry.OpenKeyboard(_drawn.LitBox, _surface.Scale, id == FormRowId.Name);
        }

        // A refusal over mods: when ours already run what the server wants, its own
        // words stand; otherwise say so and offer to match the server's set, joining
        // again afterwards.
        static void Said(ConnectForm form, string why)
        {
            // Not a mods refusal: the text is shown as it came.
            if (!Modding.Mods.FromRefusal(why, out var head, out var wanted))
                { form.Error = why; return; }
            var (found, missing) = Modding.Mods.Against(wanted);
            // Every wanted mod is present and running, so the refusal is about something else and
            // its headline stands.
            if (missing.Count == 0 && Modding.Mods.Running(found))
                { form.Error = head; return; }
            form.Error = wanted.Count == 0 ? "This server runs no mods." : "This server runs mods yours don't match.";
            // Once the mods window has matched the server, JoinAgain retries the join.
            Modding.ModsJoin.Open(wanted, JoinAgain);
        }

        // Once the mods match, try the same join again while the sheet is still up.
        static void JoinAgain()
        {
            // The sheet may have closed while the mods were being matched. Then no join is
            // retried.
            if (_instance == null || !_instance._open) return;
            _instance._form.Error = null;
            _instance._form.Build();
            _instance.Join();
        }

        void Act(FormAction action)
        {
            switch (action)
            {
                case FormAction.Edit:
                    if (MenuInput.Pad || !TextEntry.KeyboardSeen) Keyboard();
                    break;
                case FormAction.Join:
                    Join();
                    break;
                case FormAction.Host:
                    Host();
                    break;
                case FormAction.Back:
                    Hide(back: true);
                    break;
                default:
                    GameSounds.UI("UI/Paper/Slide", 0.4f);
                    break;
            }
            FocusText();
        }

        void Join()
        {
            if (!_form.TryJoin(out var request))
            {
                FocusText();
                return;
            }
            if (!StartJoin(_form, request, _mode, _options))
                Said(_form, ModeFlow.LastError);
        }

        void Host()
        {
            if (!_form.TryHost(out var listed, out var port, out var max, out var name))
            {
                FocusText();
                return;
            }
            _form.Save();
            PlayerPrefs.Save();
            ModeArgs.Current.Name = name;
            // Only choices with both a flag and a value are written. Keys already in Extra are
            // left as they are.
            foreach (var choice in _form.Choices)
                if (!string.IsNullOrEmpty(choice.Flag) && choice.Value != null)
                    ModeArgs.Current.Extra[choice.Flag] = choice.Value;
            _attempting = true;
            _failed = null;
            _lastMode = _mode;
            _lastOptions = _options;
            GameSounds.UI("UI/Paper/Write", 0.4f);
            if (!ModeFlow.BeginHost(_mode, listed, port, max))
            {
                _attempting = false;
                _form.Error = ModeFlow.LastError;
            }
        }

        void Paint()
        {
            var p = _surface.Begin();
            Paint(p, _surface.Size, _surface.Mouse, NetArt.CaretOn, _form, _entry, _drawn);
            _surface.Show(p);
        }

        public static void Paint(PixelPaint p, Vector2Int size, Vector2Int mouse, bool caretOn, ConnectForm form, TextEntry entry, Drawn drawn)
        {
            bool pad = MenuInput.Pad;
            // Darken everything behind the sheet.
            p.Fill(0, 0, p.W, p.H, NetArt.Dark);
            // Hit areas are rebuilt every paint so the next Read matches what was drawn.
            drawn.Hits.Clear();
            drawn.Rows.Clear();
            drawn.Arrows.Clear();
            // Reset each paint so the keyboard chip can only be hit on a frame where it was drawn.
            drawn.Write = default;
            // The sheet is 330 wide, or the screen width less 12 when narrower. For example, a
            // 300-wide surface gives 288.
            int barW = Mathf.Min(Width, size.x - 12);
            if (entry.PadKeyboardOpen)
            {
                // Only the heading, the field being written and the keyboard beneath it.
                var field = form.Lit;
                int kbH = entry.KeyboardHeight;
                // The 56-high bar is centred together with the keyboard below it, never above y 4.
                // With a height of 240 and kbH 100, the bar sits at 38 and the keyboard at 98.
                var bar = new RectInt((size.x - barW) / 2, Mathf.Max(4, (size.y - kbH - 64) / 2), barW, 56);
                NetArt.Sheet(p, bar);
                int yk = NetArt.Title(p, field.Label, bar);
                drawn.LitBox = new RectInt(bar.x + 14, yk + 2, bar.width - 28, LineH);
                NetArt.Box(p, drawn.LitBox, true);
                NetArt.BoxText(p, drawn.LitBox, field.Line, true, caretOn, false, null);
                entry.DrawKeyboard(p, (size.x - entry.KeyboardWidth) / 2, bar.yMax + 4);
                return;
            }
            var rows = form.Rows;
            var said = string.IsNullOrEmpty(form.Error) ? null : new List<string>(PixelText.Wrap(form.Error, PixelArt.Body, barW - 28));
            int height = 0;
            foreach (var row in rows) height += Pitch(row);
            // The height adds title 26, tabs 23, the rows, 6 plus 24 around the note, 11 per error
            // line plus 4, and 26 for hints. Two pages with four fields and a button give
            // 26+23+84+6+24+26 = 189, and a two-line error adds 26.
            int h = 26 + (form.TwoPages ? 23 : 0) + height + 6 + 24 + (said != null ? said.Count * 11 + 4 : 0) + 26;
            var panel = new RectInt((size.x - barW) / 2, Mathf.Max(4, (size.y - h) / 2), barW, h);
            NetArt.Sheet(p, panel);
            int y = NetArt.Title(p, form.Title, panel);
            if (form.TwoPages)
                y = Tabs(p, panel, y, pad, mouse, form, drawn);
            for (int i = 0; i < rows.Count; i++)
            {
                int pitch = Pitch(rows[i]);
                var band = new RectInt(panel.x + 10, y, panel.width - 20, rows[i].Kind == FormRowKind.Button ? 18 : LineH);
                // One rectangle is added per row, so drawn.Rows[i] matches form row i.
                drawn.Rows.Add(Row(p, rows[i], band, i == form.Focus, pad, caretOn, drawn));
                y += pitch;
            }
            y += 4;
            string note = form.Lit.Note;
            if (!string.IsNullOrEmpty(note))
                PixelText.Draw(p, note, PixelArt.Body, panel.x + 14, y, MapInk.InkLight, panel.width - 28);
            y += 24;
            if (said != null)
            {
                foreach (var line in said)
                {
                    PixelText.Draw(p, line, PixelArt.Body, panel.x + 14, y, PopupArt.Rubric);
                    y += 11;
                }
                y += 4;
            }
            Hints(pad, form, drawn.Hints);
            NetArt.Hints(p, panel.x + 14, panel.yMax - 22, panel.width - 28, drawn.Hints, drawn.Hits, mouse);
        }

        /// <summary>
        /// A button is 18 high on a 20 pitch. Other rows are LineH 15 on 16.
        /// </summary>
        static int Pitch(FormRow row) => row.Kind == FormRowKind.Button ? 20 : 16;

        // The Join and Host tabs above the rows, with the bumpers beside them on a pad.
        static int Tabs(PixelPaint p, RectInt panel, int y, bool pad, Vector2Int mouse, ConnectForm form, Drawn drawn)
        {
            const string joinText = "Join", hostText = "Host";
            int wa = PixelText.Width(joinText, PixelArt.Caps) + 18;
            int wb = PixelText.Width(hostText, PixelArt.Caps) + 18;
            // Both tabs are centred together with a 3-pixel gap between them.
            int left = panel.x + (panel.width - wa - wb - 3) / 2;
            drawn.JoinTab = new RectInt(left, y, wa, TabH);
            drawn.HostTab = new RectInt(left + wa + 3, y, wb, TabH);
            bool onJoin = form.Page == ConnectPage.Join;
            foreach (var (rect, name, lit) in new[] { (drawn.JoinTab, joinText, onJoin), (drawn.HostTab, hostText, !onJoin) })
            {
                bool hover = !lit && !pad && rect.Contains(mouse);
                NetArt.Tab(p, rect, name, lit, hover);
                if (hover) Cursors.Want(CursorArt.Kind.Hand);
            }
            NetArt.TabRule(p, panel.x + 12, y + TabH - 1, panel.width - 24, onJoin ? drawn.JoinTab : drawn.HostTab);
            if (pad)
            {
                // The left bumper sits by the left tab, the right bumper by the right one.
                bool ps = MenuInput.Kind == MenuInput.PadKind.PlayStation;
                PauseArt.PadGlyph(p, drawn.JoinTab.x - 22, y + 4, PauseArt.Glyph.LeftBumper, ps: ps);
                PauseArt.PadGlyph(p, drawn.HostTab.xMax + 5, y + 4, PauseArt.Glyph.RightBumper, ps: ps);
            }
            // TabH 19 plus 4 gives the 23 that the height in Paint reserves for tabs.
            return y + TabH + 4;
        }

        // One row of the sheet: its label on the left and its value to the right;
        // buttons sit centred on their own.
        static RectInt Row(PixelPaint p, FormRow row, RectInt r, bool lit, bool pad, bool caretOn, Drawn drawn)
        {
            var arrowL = default(RectInt);
            var arrowR = default(RectInt);
            var hit = r;
            if (row.Kind == FormRowKind.Button)
            {
                hit = new RectInt(r.x + (r.width - ButtonW) / 2, r.y, ButtonW, r.height);
                NetArt.Button(p, hit, row.Label, lit, row.Enabled, row.Id == FormRowId.Join || row.Id == FormRowId.Host);
                // Buttons add an empty pair of arrows so Arrows stays index-aligned with Rows and
                // with the form's rows.
                drawn.Arrows.Add((arrowL, arrowR));
                return hit;
            }
            NetArt.RowGround(p, r, lit, row.Enabled, pointer: true);
            var ink = NetArt.RowInk(lit, row.Enabled);
            int x = r.x + 10;
            int value = r.x + LabelW;
            int vw = r.width - LabelW - 2;
            int ty = NetArt.RowTextY(r);
            switch (row.Kind)
            {
                case FormRowKind.Choice:
                case FormRowKind.Stepper:
                    NetArt.RowWords(p, row.Label, x, r, ink);
                    NetArt.Arrows(p, value, r.y + 1, vw, row.Value, ink, lit, out arrowL, out arrowR);
                    break;
                case FormRowKind.Toggle:
                    NetArt.RowWords(p, row.Label, x, r, ink);
                    NetArt.Check(p, value + 2, r.y + 2, row.On, lit);
                    break;
                case FormRowKind.Text:
                    NetArt.RowWords(p, row.Label, x, r, ink);
                    var box = new RectInt(value, r.y, vw, r.height);
                    bool stable = lit && !pad;   // the caret shows on the lit row unless a pad is in use
                    NetArt.Box(p, box, lit);
                    NetArt.BoxText(p, box, row.Line, stable, caretOn,
                        row.Id == FormRowId.Key || row.Id == FormRowId.Password,
                        row.Id == FormRowId.Key ? "this computer's own" : null);
                    if (lit)
                    {
                        drawn.LitBox = box;
                        // On a pad, the north glyph stands in for the chip, and Write stays empty.
                        if (pad)
                            PauseArt.PadGlyph(p, box.xMax - 13, box.y + 1, PauseArt.Glyph.North,
                                ps: MenuInput.Kind == MenuInput.PadKind.PlayStation);
                        else
                        {
                            // A small dark chip that opens the on-screen keyboard.
                            drawn.Write = new RectInt(box.xMax - 15, box.y + 2, 13, 11);
                            p.Slab(drawn.Write.x, drawn.Write.y, drawn.Write.width, drawn.Write.height, PopupArt.GiltDark, 1);
                            PixelText.Draw(p, "...", PixelArt.Body, drawn.Write.x + 2, drawn.Write.y + 1, PixelUI.PaperLight);
                        }
                    }
                    break;
                case FormRowKind.Fixed:
                    var dim = NetArt.RowInk(false, true);
                    NetArt.RowWords(p, row.Label, x, r, dim);
                    // A missing value draws as an empty line.
                    var shown = TypedText.Fit(row.Value ?? "", PixelArt.Body, vw - 4);
                    TypedText.DrawLine(p, shown, PixelArt.Body, value, ty, dim);
                    break;
                case FormRowKind.Recent:
                    NetArt.RowWords(p, row.Label, x, r, ink);
                    var log = TypedText.Fit(row.Value, PixelArt.Body, vw - 4);
                    TypedText.DrawLine(p, log, PixelArt.Body, value, ty, ink);
                    break;
            }
            drawn.Arrows.Add((arrowL, arrowR));
            return hit;
        }

        static void Hints(bool pad, ConnectForm form, List<Hint> hints)
        {
            hints.Clear();
            bool writing = form.Lit.Kind == FormRowKind.Text;
            bool onJoin = form.Page == ConnectPage.Join;
            string to = onJoin ? "Host" : "Join";
            string act = form.Page == ConnectPage.Join ? "Join" : "Host";
            if (pad)
            {
                hints.Add(new Hint(Core.Pad.Cap(Core.PadButton.South), writing ? "Write" : "Choose", HintChoose));
                if (writing) hints.Add(new Hint(Core.Pad.Cap(Core.PadButton.West), "Clear", HintClear));
                // The bumper shown is the one beside the tab it leads to: right on Join, left on
                // Host.
                if (form.TwoPages) hints.Add(new Hint(Core.Pad.Cap(onJoin ? Core.PadButton.RightBumper : Core.PadButton.LeftBumper), to, HintPage));
                hints.Add(new Hint(Core.Pad.Cap(Core.PadButton.East), "Back", HintBack));
                return;
            }
            hints.Add(new Hint("Enter", writing ? "Next" : "Choose", HintChoose));
            hints.Add(new Hint("Ctrl+Enter", act, HintAct));
            if (form.TwoPages) hints.Add(new Hint(onJoin ? "PgDn" : "PgUp", to, HintPage));
            hints.Add(new Hint("Esc", "Back", HintBack));
        }

        static ConnectScreen _instance;
        // A join or host is underway and nothing has answered: a refusal that lands now is for this sheet.
        static bool _attempting;
        // The attempt failed away from the sheet: reopen it on the main menu and say the refusal.
        static bool _reopen;
        /// <summary>
        /// The refusal held until the sheet reopens on the main menu.
        /// </summary>
        static string _failed;
        /// <summary>
        /// What a reopen shows: the last mode and options an attempt used.
        /// </summary>
        static GameMode _lastMode;
        static ConnectOptions _lastOptions;

        const int LineH = 15;
        const int TabH = 19;

        PixelSurface _surface;
        readonly TextEntry _entry = new TextEntry();
        // Where the last paint put each row, so a click needs no layout of its own.
        readonly Drawn _drawn = new Drawn();
        ConnectForm _form;
        GameMode _mode;
        ConnectOptions _options;
        bool _open;
        Vector3 _mouseWas;

        // Where the last Paint drew each clickable thing, so the next Update reads hits against the same numbers the player saw.
        public sealed class Drawn
        {
            public RectInt JoinTab, HostTab;
            public RectInt LitBox, Write;
            public readonly List<RectInt> Rows = new List<RectInt>();
            public readonly List<(RectInt left, RectInt right)> Arrows = new List<(RectInt, RectInt)>();
            public readonly List<(RectInt cell, int index)> Hits = new List<(RectInt, int)>();
            public readonly List<Hint> Hints = new List<Hint>();
        }

        // The form's fields are kept in PlayerPrefs.
        sealed class Prefs : IPrefs
        {
            public string Get(string key, string fallback) => PlayerPrefs.GetString(key, fallback);
            /// <summary>
            /// Null is stored as an empty string.
            /// </summary>
            public void Set(string key, string value) => PlayerPrefs.SetString(key, value ?? "");
        }
    }
}
