/*
 * A pixel-drawn admin console that sends typed lines to the server through GmNet and shows the
 * shared ConsoleLog. It opens as a modal on F10 or backquote, reads keyboard, mouse and gamepad
 * input each frame, and repaints onto its own PixelSurface. Update drives it in order: open if
 * asked, close if CanOpen turned false, call Read only when this modal owns input and no loading
 * screen, pause menu or report window is up, then Paint. Paint stores the rectangles it drew in a
 * Drawn object, so Read hit-tests clicks against the previous frame's layout. Begin and Finish
 * form a pair: Begin saves the cursor lock and takes typing and modal focus, and Finish hands them
 * back.
 */
using System;
using System.Collections.Generic;
using Core;
using Net.Admin;
using UnityEngine;

namespace UI.Pixel
{
    public sealed class GmConsole : MonoBehaviour
    {
        /// <summary>
        /// Used both as the surface's draw order and as the layer passed to Modal.Open.
        /// </summary>
        const int Order = 41;

        /// <summary>
        /// Ids carried by the button hints and matched in Read's switch; the pad "Choose" hint uses
        /// 0, which matches no case.
        /// </summary>
        const int HintRun = 1, HintClose = 2, HintComplete = 3, HintWrite = 4, HintOlder = 5;

        /// <summary>
        /// Log rows stack upward from the newest one and may not rise above LogTop; Pitch is the
        /// pixel height of one row.
        /// </summary>
        const int LogTop = 20;
        const int Pitch = 11;
   
        /// <summary>
        /// Shown as chips after the Write chip, so chip index i runs Quick[i - 1].
        /// </summary>
        static readonly string[] Quick = { "help", "status", "players" };
        static readonly Color32 TypedInk = new Color32(230, 194, 122, 255);
        static readonly Color32 ReplyInk = new Color32(242, 228, 200, 255);
        static readonly Color32 ErrorInk = new Color32(224, 120, 102, 255);
        static readonly Color32 NoteInk = new Color32(168, 152, 132, 255);

        /// <summary>
        /// Set by Awake; ResetStatics clears it before scenes load so a reference from an earlier
        /// run is not reused.
        /// </summary>
        static GmConsole _instance;

        PixelSurface _surface;

        bool _open;
        int _scroll;
        /// <summary>
        /// Gamepad-focused chip: 0 is Write, 1 to Quick.Length are the quick commands.
        /// </summary>
        int _chip;

        /// <summary>
        /// Collects fractional right-stick movement until it adds up to whole scroll rows.
        /// </summary>
        float _stick;

        CursorLockMode _lockWas;

        readonly TextLine _line = new TextLine(512, TextLine.Kind.Any);
        readonly TextEntry _entry = new TextEntry();
        readonly List<string> _choices = new List<string>();
        /// <summary>
        /// Layout from the last Paint, read by the next Read for hit-testing.
        /// </summary>
        readonly Drawn _drawn = new Drawn();

        public sealed class Drawn
        {
            public RectInt Box, Log, Choices;

            public readonly List<(RectInt Rect, int Id)> Hits = new List<(RectInt, int)>();
            public readonly List<RectInt> Chips = new List<RectInt>();
            public readonly List<Hint> Hints = new List<Hint>();
            public readonly List<(string Text, Color32 Ink)> Lines = new List<(string, Color32)>();
        }

        public static bool IsOpen => _instance != null && _instance._open;

        /// <summary>
        /// Update closes an open console as soon as this turns false.
        /// </summary>
        public static bool CanOpen => _instance != null && GmNet.Available;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _instance = null;

        public static void Open()
        {
            if (CanOpen && !_instance._open)
            {
                _instance.Begin();
            }
        }

        /// <summary>
        /// If the console was already open, start replaces whatever was being typed.
        /// </summary>
        public static void Open(string start)
        {
            Open();
            if (_instance != null && _instance._open && !string.IsNullOrEmpty(start))
            {
                _instance._line.Set(start);
            }
        }

        void Awake()
        {
            _instance = this;
            _surface = new PixelSurface("GM Console", Order, transform);
        }

        void OnDestroy()
        {
            // Closing first returns cursor lock and modal focus before the surface goes away.
            if (_open)
            {
                Finish();
            }

            _surface?.Destroy();
            // A newer instance may have taken the slot in its Awake, so only clear it if it is
            // still this one.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        void Begin()
        {
            _open = true;
            _scroll = 0;
            _chip = 0;
            _entry.Focus(_line);
            MenuInput.Typing = true;
            Modal.Open(this, Order, true);

            // Saved before unlocking so Finish can put back exactly what the game had.
            _lockWas = UnityEngine.Cursor.lockState;
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            // The hint note appears only while the log is empty, typically on first open.
            if (GmNet.Log.Lines.Count == 0)
            {
                GmNet.Log.Add(ConsoleLog.Kind.Note,
                    Loc.T("Commands run on the server with your roles. Type help."));
            }
            Audio.GameSounds.UI("UI/Paper/Open", 0.35f);
        }

        void Finish(bool back = false)
        {
            _open = false;
            Modal.Close(this, back);
            _entry.Release();
            UnityEngine.Cursor.lockState = _lockWas;
            NetScreens.Closed();
            _surface.Hide();
        }
        void RunLine()
        {
            // Blank input does nothing; the line is cleared only when GmNet.Run returns nonzero,
            // so a refused command stays for editing.
            var typed = _line.Text.Trim();
            if (typed.Length == 0)
            {
                return;
            }
            int sent = GmNet.Run(typed);
            if (sent != 0)
            {
                _line.Clear();
                _scroll = 0;
                _choices.Clear();
                Audio.GameSounds.UI("UI/Paper/Write", 0.3f);
            }
        }

        void Complete()
        {
            var names = new List<string>();
            // Candidates are the command specs allowed for the local roles; _choices is passed
            // along and its entries are drawn above the input box.
            foreach ((string spec, _, _) in CommandTable.Help(GmNet.LocalRoles))
            {
                names.Add(spec);
            }
            _line.Set(ConsoleLog.Complete(_line.Text, names, _choices));
        }

        void Walk(int way)
        {
            // A null result leaves the current line untouched.
            string entry = GmNet.Log.Walk(way, _line.Text);
            if (entry != null)
            {
                _line.Set(entry);  
            }
        }

        void Update()
        {
            if (!_open)
            {
                // While closed, only the open keys are checked, and the method returns without
                // painting.
                if (CanOpen && NetScreens.WorldFree
                    && (NetScreens.Pressed(KeyCode.F10) || NetScreens.Pressed(KeyCode.BackQuote)))
                {
                    Begin();
                }
                else
                {
                    return;
                }
            }

            // Also checked right after opening, so an open that lost availability the same frame
            // closes again.
            if (!CanOpen)
            {
                Finish();
                return;
            }

            #pragma warning disable CS0618
            if (Modal.Reads(this) && !LoadingScreen.IsUp && !PauseMenu.IsOpen && !ReportWindow.IsOpen)
            {
                Read();
            }
            #pragma warning restore CS0618
            // Read may have called Finish, so the open flag is checked again before painting.
            if (_open)
            {
                Paint();
            }
        }

        void Read()
        {
            Vector2Int mouse = _surface.Mouse;
            bool pressed = Core.Pointer.Down(0);

            // Pad Start runs the line and closes the on-screen keyboard before that keyboard gets
            // to read input.
            if (MenuInput.PadDown(g => g.startButton))
            {
                RunLine();
                _entry.CloseKeyboard();
                return;
            }
            // When the on-screen keyboard consumed this frame's input, nothing else reacts to it.
            if (_entry.ReadKeyboard(mouse, pressed))
            {
                return;
            }
            _entry.ReadKeys(true);

            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

            // This else-if chain allows one action per frame; the scroll inputs below are
            // independent of it.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                RunLine();
            }
            else if (MenuInput.Back || Core.Pointer.Down(1))
            {
                Finish(back: true);
                return;
            }
            else if (Input.GetKeyDown(KeyCode.F10))
            {
                Finish();
                return;
            }
            else if (Input.GetKeyDown(KeyCode.Tab))
            {
                Complete();
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                Walk(-1);
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                Walk(1);
            }
            else if (ctrl && Input.GetKeyDown(KeyCode.L))
            {
                GmNet.Log.Clear();
            }

            if (Input.GetKeyDown(KeyCode.PageUp))
            {
                // Positive scroll moves toward older rows; the upper limit is applied in Paint.
                _scroll += 6;
            }
            if (Input.GetKeyDown(KeyCode.PageDown))
            {
                _scroll = Mathf.Max(0, _scroll - 6);
            }
            float wheel = Input.mouseScrollDelta.y;
            if (wheel != 0f)
            {
                _scroll = Mathf.Max(0, _scroll + (wheel > 0f ? 2 : -2));
            }

            if (MenuInput.Pad)
            {
                int step = MenuInput.Step.x;
                if (step != 0)
                {
                    // There are 1 + Quick.Length chips: Write plus each quick command.
                    _chip = MenuFocus.Next(_chip, step, 1 + Quick.Length);
                }

                if (MenuInput.PadDown(g => g.buttonSouth))
                {
                    Chip(_chip);
                }
                if (MenuInput.PadDown(g => g.buttonNorth))
                {
                    _entry.OpenKeyboard(_drawn.Box, _surface.Scale);
                }
                if (MenuInput.PadDown(g => g.leftShoulder))
                {
                    Walk(-1);
                }
                if (MenuInput.PadDown(g => g.rightShoulder))
                {
                    Walk(+1);
                }
            }
            // Full deflection scrolls about 14 rows per second; at half deflection and 60 fps each
            // frame adds about 0.117, so one row roughly every 9 frames.
            _stick += MenuInput.RightStick.y * Time.unscaledDeltaTime * 14f;
            while (_stick >= 1f)
            {
                _stick -= 1f;
                _scroll += 1;
            }
            while (_stick <= -1f)
            {
                _stick += 1f;
                _scroll = Mathf.Max(0, _scroll - 1);
            }

            if (_drawn.Box.Contains(mouse))
            {
                // && binds tighter than ||, so a tap opens the keyboard even when KeyboardSeen is
                // set.
                if (pressed && !TextEntry.KeyboardSeen || TextEntry.Tapped)
                {
                    _entry.OpenKeyboard(_drawn.Box, _surface.Scale);
                }
            }
            if (!pressed)
            {
                return;
            }

            // Chips are tested before hints and the first hit ends the click.
            for (int i = 0; i < _drawn.Chips.Count; i++)
            {
                if (_drawn.Chips[i].Contains(mouse))
                {
                    _chip = i;
                    Chip(i);
                    return;
                }
            }
            switch (NetArt.Clicked(_drawn.Hits, mouse))
            {
                case HintRun:      RunLine(); break;
                case HintClose:    Finish(back: true); break;
                case HintComplete: Complete(); break;
                case HintWrite:    _entry.OpenKeyboard(_drawn.Box, _surface.Scale); break;
                case HintOlder:    Walk(-1); break;
            }
        }

        void Chip(int i)
        {
            // Index 0 is the Write chip; quick commands run directly without touching the typed
            // line.
            if (i <= 0)
            {
                _entry.OpenKeyboard(_drawn.Box, _surface.Scale);
                return;
            }
            GmNet.Run(Quick[i - 1]);
            _scroll = 0;
        }

        void Paint()
        {
            PixelPaint p = _surface.Begin();
            // scroll is passed by ref so the clamp Paint applies is kept for the next frame.
            Paint(p, _surface.Size, _surface.Mouse, NetArt.CaretOn, GmNet.Log, _line, _choices,
                  _chip, ref _scroll, _entry, _drawn);
            _surface.Show(p);
        }

        /// <summary>
        /// Static and fed only through parameters; it draws and fills drawn with hit rectangles,
        /// chip rectangles, hints and wrapped log lines.
        /// </summary>
        public static void Paint(PixelPaint p, Vector2Int size, Vector2Int mouse, bool caretOn,
            ConsoleLog log, TextLine line, List<string> choices, int chip, ref int scroll,
            TextEntry entry, Drawn drawn)
        {
            bool pad = MenuInput.Pad;
            var font = PixelArt.Body;
            // Height of a text row above the baseline, used for hit-rectangle heights and the
            // caret.
            int asc = font.Ascender + font.Under;

            drawn.Hits.Clear();
            drawn.Chips.Clear();

            int onScreen = entry.PadKeyboardOpen ? entry.KeyboardHeight + 6 : 0;
            // The log panel takes 55% of the height, at least 120, and leaves room for an open pad
            // keyboard. With height 360 and no keyboard: 198. With a 150-high keyboard: the limit
            // becomes 360-156-8 = 196, so 196.
            int logH = Mathf.Clamp(size.y * 55 / 100, 120, Mathf.Max(120, size.y - onScreen - 8));
            p.Slab(0, 0, size.x, logH, NetArt.Night);
            p.HLine(0, logH - 1, size.x, PopupArt.GiltDark);

            PixelText.Draw(p, "GM console", PixelArt.Caps, 8, 4, PopupArt.Gilt);
            if (log.Waiting > 0)
            {
                PixelText.Draw(p, Loc.F("waiting for {0}", log.Waiting), PixelArt.Body,
                               8, 4, NoteInk, align: PixelText.Align.Right, wrap: size.x - 16);
            }

            int boxY = logH - 62;
            int fixedY = boxY - 14;
            int choicesY = choices.Count > 0 ? fixedY - 13 : boxY - 17;

            const int x = 10;
            const int rowsAbove = 40;
            // With logH 198 and no choices: boxY 136, choicesY 119, rows = (119-20)/11+1 = 10.
            int rows = Mathf.Max(1, (choicesY - LogTop) / Pitch + 1);

            var seen = drawn.Lines;
            seen.Clear();
            var held = log.Lines;
            // Walks from the newest entry, adding wrapped chunks in reverse so seen[0] is the
            // bottom row; it stops after rows + scroll + 40 rows, so older entries are not wrapped
            // this frame.
            for (int i = held.Count - 1; i >= 0 && seen.Count < rows + scroll + rowsAbove; i--)
            {
                var entryLine = held[i];
                Color32 ink = entryLine.Kind switch
                {
                    ConsoleLog.Kind.Typed => TypedInk,
                    ConsoleLog.Kind.Error => ErrorInk,
                    ConsoleLog.Kind.Note => NoteInk,
                    _ => ReplyInk,
                };
                var chunks = TypedText.Wrap(entryLine.Text, font, size.x - 20);
                for (int k = chunks.Count - 1; k >= 0; k--)
                {
                    seen.Add((chunks[k], ink));
                }
            }
            // Keeps the top of the window from passing the oldest row collected above.
            scroll = Mathf.Clamp(scroll, 0, Mathf.Max(0, seen.Count - rows));

            int rowY = choicesY;
            // Draws seen[scroll] at the bottom and climbs one Pitch per row.
            for (int i = scroll; i < seen.Count && i < scroll + rows; i++)
            {
                TypedText.DrawLine(p, seen[i].Text, font, x, rowY, seen[i].Ink);
                rowY -= Pitch;
            }
            int over = TypedText.Overhang(font);
            // Spans all visible rows, from the top row's overhang down to the bottom row's
            // ascender.
            drawn.Log = new RectInt(x, choicesY - (rows - 1) * Pitch - over, size.x - 20,
                                    (rows - 1) * Pitch + over + asc);

            // Reset so an empty choices list leaves no stale rectangle.
            drawn.Choices = default;
            if (choices.Count > 0)
            {
                // All choices are joined on one line and fitted to the log width.
                TypedText.DrawLine(p, TypedText.Fit(string.Join("   ", choices), font, size.x - 20),
                                   font, x, fixedY, NoteInk);
                drawn.Choices = new RectInt(x, fixedY - over, size.x - 20, over + asc);
            }

            // 16 pixels tall, drawn as a one-pixel border around a well.
            var box = new RectInt(8, boxY, size.x - 16, 16);
            p.Slab(box.x, box.y, box.width, box.height, PopupArt.GiltDark, 1);
            p.Slab(box.x + 1, box.y + 1, box.width - 2, box.height - 2, NetArt.Well, 1);
            drawn.Box = box;

            int textY = NetArt.BoxLineY(box);
            TypedText.DrawLine(p, ">", font, box.x + 4, textY, TypedInk);
            // cx is used as the caret's x offset from the start of the shown text.
            string shown = TypedText.InSight(line.Text, font, box.width - 20, line.Caret,
                out _, out int cx);
            TypedText.DrawLine(p, shown, font, box.x + 12, textY, ReplyInk);
            if (caretOn)
            {
                p.VLine(box.x + 12 + cx, textY - 2, asc + 2, TypedInk);
            }
            // The placeholder is only drawn in gamepad mode.
            if (line.IsEmpty && pad)
            {
                TypedText.DrawLine(p, Loc.T("Y to write, or a command below"), font,
                                   box.x + 16, textY, NoteInk);
            }

            // Chips run left to right in a row 20 pixels below the box top.
            int cxs = 8, cy = boxY + 20;
            for (int i = 0; i <= Quick.Length; i++)
            {
                string name = i == 0 ? Loc.T("Write") : Quick[i - 1];
                var rect = new RectInt(cxs, cy, PixelText.Width(name, font) + 12, 15);
                bool lit = !pad && rect.Contains(mouse);
                // On a pad the focused chip is lit unless the keyboard is open; with a mouse the
                // hovered chip is lit.
                NetArt.Chip(p, rect, name, pad ? i == chip && !entry.KeyboardOpen : lit);
                if (lit)
                {
                    Cursors.Want(UI.Pixel.CursorArt.Kind.Hand);
                }
                drawn.Chips.Add(rect);
                cxs += rect.width + 4;
            }

            var hints = drawn.Hints;
            hints.Clear();
            // Each mode lists different hints; the ids tie them to Read's switch.
            if (pad && entry.KeyboardOpen)
            {
                hints.Add(new Hint(Pad.Cap(PadButton.Start), "Run", HintRun));
            }
            else if (pad)
            {
                hints.Add(new Hint(Pad.Cap(PadButton.South), "Choose", 0));
                hints.Add(new Hint(Pad.Cap(PadButton.North), "Write", HintWrite));
                hints.Add(new Hint(Pad.Cap(PadButton.Start), "Run", HintRun));
                hints.Add(new Hint(Pad.Cap(PadButton.LeftBumper), "Earlier", HintOlder));
                hints.Add(new Hint(Pad.Cap(PadButton.East), "Close", HintClose));
            }
            else
            {
                hints.Add(new Hint("Enter", "Run", HintRun));
                hints.Add(new Hint("Tab", "Complete", HintComplete));
                hints.Add(new Hint("Up", "Earlier", HintOlder));
                hints.Add(new Hint("Esc", "Close", HintClose));
            }
            // Hints start to the right of the last chip.
            NetArt.Hints(p, cxs + 12, boxY + 20, size.x - cxs - 20, hints, drawn.Hits,
                         mouse, dark: true);

            if (entry.PadKeyboardOpen)
            {
                // The keyboard is centered horizontally, just below the log panel, or moved up so
                // it fits above the bottom edge.
                entry.DrawKeyboard(p, (size.x - entry.KeyboardWidth) / 2,
                    Mathf.Min(logH + 4, size.y - entry.KeyboardHeight - 4));
            }
        }
    }
}
