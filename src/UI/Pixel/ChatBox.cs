using System.Collections.Generic;
using Audio;
using Camera;
using Core;
using Net.Chat;
using UnityEngine;
using UnityEngine.InputSystem;
using Environment;
namespace UI.Pixel
{
    /// <summary>
    /// The talking window, and the only way to say anything. Enter opens it, Enter sends, Esc backs out.
    /// </summary>
    public sealed class ChatBox : MonoBehaviour
    {
        const int Order = 24;
        const int HudLines = 6, OpenLines = 10, Pitch = 11;
        const double FreshFor = 12, FadeFor = 1.5;   // Bright, then over the last 1.5s 32 steps down to nothing.
        const double BubbleFor = 6;
        const int Send = 1, Close_ = 2, Channel_ = 3, Write = 4, Older = 5, Newer = 6;
        const int FadeSteps = 32;
        const int BubbleWidth = 120, BubbleMax = 4, MostWriters = 8;
        const int LabelLines = 3;
        /// <summary>
        /// FNV-1a 64-bit offset basis. Mix uses the matching prime.
        /// </summary>
        const ulong Fnv = 14695981039346656037UL;
        static ChatBox _instance;
        PixelSurface _surface, _hud, _bubbles;
        readonly TextLine _line = new TextLine(240, TextLine.Kind.Any);
        readonly TextEntry _entry = new TextEntry();
        readonly ConsoleLog _sent = new ConsoleLog();
        readonly Drawn _drawn = new Drawn();
        int _bubbleFrame;
        /// <summary>
        /// Twice BubbleMax, so this paint's bubbles never evict each other.
        /// </summary>
        readonly Look[] _bubbleLooks = new Look[8];
        ulong _hudStamp, _bubbleStamp;
        // Who is drawn with a speech bubble this paint: the speaker, the wrapped lines and how far faded in.
        static readonly List<(Transform, Look, float)> Said = new List<(Transform, Look, float)>();
        // Who is typing, and the dots that roll for each of them.
        readonly Dictionary<ulong, TypingSlip> _writers = new Dictionary<ulong, TypingSlip>();
        static readonly List<ulong> Stopped = new List<ulong>();
        readonly Vector2Int[] _spots = new Vector2Int[BubbleMax];
        static readonly List<(TypingSlip, Vector2Int)> Writing = new List<(TypingSlip, Vector2Int)>();
        public static bool Typing => _instance != null && _instance._open;
        public static bool CanOpen => _instance != null && ChatNet.CanChat;
        public static void Open(string with)
        {
            // Opening is ignored while chat is unavailable or the window is already up.
            if (!CanOpen || _instance._open) return;
            _instance.Begin(with);
        }
        /// <summary>
        /// Runs before the first scene loads, so a stale instance from an earlier play session is
        /// not kept.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _instance = null;

        int _channel, _scroll;
        bool _open, _keyboardNext;
        float _stick;
        CursorLockMode _lockWas;
        bool _typingSent;
        float _typingAt;
        public sealed class Drawn
        {
            public RectInt Box, Chip;
            /// <summary>
            /// Must stay a power of two for LookOf's mask.
            /// </summary>
            internal readonly Look[] Looks = new Look[64];
            // What FitLines picked, its shown entries and the lines they drew, so the paint reads them rather than going again.
            public readonly List<ChatLog.Entry> Shown = new List<ChatLog.Entry>();
            public readonly List<(string, Color32)> Lines = new List<(string, Color32)>();
            public readonly List<(RectInt, int)> Hits = new List<(RectInt, int)>();
            public readonly List<Hint> Hints = new List<Hint>();
        }
        // Each entry's own wrapped lines, kept until the entry, the width or the language changes.
        internal sealed class Look
        {
            public int W, Used;
            public Color32 Ink;
            public long Id = -1;
            public int Width = -1;
            public int Language = -1;
            public readonly List<string> Lines = new List<string>();
        }
        private void Awake() { _instance = this; _surface = new PixelSurface("Chat", Order, transform); _hud = new PixelSurface("Chat Lines", Order, transform); _bubbles = new PixelSurface("Chat Bubbles", 23, transform); }
        /// <summary>
        /// Tells the others typing has stopped before going away. `_instance` is cleared only if it
        /// still points here, so a newer box is not unset.
        /// </summary>
        private void OnDestroy() { if (_open) Finish(); if (_typingSent) ChatNet.SetTyping(false); _surface?.Destroy(); _hud?.Destroy(); _bubbles?.Destroy(); if (_instance == this) _instance = null; }
        void Begin(string with)
        {
            _open = true;
            _scroll = 0;   // Back to the bottom, where the talking is.
            if (with != null) _line.Set(with);
            _entry.Focus(_line);
            MenuInput.Typing = true;
            Modal.Open(this, Order, true);
            _lockWas = Cursor.lockState;
            // The pointer is freed for the time it is typing, and what it was comes back afterwards.
            Cursor.lockState = CursorLockMode.None;
            _keyboardNext = MenuInput.Pad;   // After this frame, so the pad's own press doesn't also type a character.
            GameSounds.UI("UI/Paper/Open", 0.35f);
        }
        void Finish(bool back = false)
        {
            _open = false;
            Modal.Close(this, back);
            _entry.Release();
            // This restores the lock state saved in Begin.
            Cursor.lockState = _lockWas;
            NetScreens.Closed();
        }
        void SendLine()
        {
            string text = _line.Text;
            // A blank line is neither sent nor kept for recall, but still closes the window.
            if (text.Trim().Length > 0)
            {
                ChatNet.Typed(text, Channels[_channel]);
                _sent.Sent(0, text);
                GameSounds.UI("UI/Paper/Write", 0.3f);
            }
            _line.Clear();
            Finish();
        }
        void NextChannel(int way)
        {
            // C# `%` keeps the sign, so stepping back from 0 gives -1 % 3 = -1, which the next
            // line turns into 2.
            _channel = (_channel + way) % Channels.Length;
            if (_channel < 0) _channel += Channels.Length;
            GameSounds.UI("UI/Paper/Slide", 0.3f);
        }
        void Update()
        {
            if (!ChatNet.Live)
            {
                // The session ended and everything in it has gone with it.
                if (_open) Finish();
                _writers.Clear();
                // Nothing is sent here, since the session it would go to has ended.
                _typingSent = false;
                HideAll();
                return;
            }
            if (!_open)
            {
                if (CanOpen && NetScreens.WorldFree)
                {
                    if (NetScreens.Pressed(KeyCode.Return) || NetScreens.Pressed(KeyCode.KeypadEnter)) Begin(null);
                    else if (NetScreens.Pressed(KeyCode.Slash)) Begin(_line.IsEmpty ? "/" : null);   // `/` keeps what is already there, so it doesn't erase a line being typed.
                }
            }
            else if (!CanOpen)
            {
                Finish();
            }
            else if (Modal.Reads(this) && !LoadingScreen.IsUp && !PauseMenu.IsOpen && !ReportWindow.IsOpen)
            {
                Read();
            }
            TellTyping();
            StepWriters(Time.unscaledDeltaTime);
            Paint();
        }
        // Tells the others whether this player is typing, at most four times a second while the window is up.
        void TellTyping()
        {
            bool typing = _open && !_line.IsEmpty;
            // While the window is open, a change is held back until 0.25s after the last one sent.
            // Once it closes, "not typing" goes out at once.
            if (typing == _typingSent || (_open && Time.unscaledTime - _typingAt < 0.25f)) return;
            _typingSent = typing;
            _typingAt = Time.unscaledTime;
            ChatNet.SetTyping(typing);
        }
        void Read()
        {
            Vector2Int mouse = _surface.Mouse;
            bool consume = Core.Pointer.Down(0);
            if (_keyboardNext)
            {
                _keyboardNext = false;
                // Before the panel has been painted the box has no width, so a fixed rect stands
                // in for where it will be.
                _entry.OpenKeyboard(_drawn.Box.width > 0 ? _drawn.Box : new RectInt(8, _surface.Size.y - 40, 300, 16), _surface.Scale, true);
            }
            // Start is read before the keyboard, so it sends even while the keyboard is up.
            if (MenuInput.PadDown(g => g.startButton)) { SendLine(); return; }
            if (_entry.ReadKeyboard(mouse, consume)) return;   // The keyboard reads the letters and the keys while it's up.
            _entry.ReadKeys(true);
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { SendLine(); return; }
            if (MenuInput.Back || Core.Pointer.Down(1)) { Finish(true); return; }
            if (Input.GetKeyDown(KeyCode.Tab)) NextChannel(1);
            if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow))
            {
                string back = _sent.Walk(Input.GetKeyDown(KeyCode.UpArrow) ? -1 : 1, _line.Text);
                if (back != null) _line.Set(back);
            }
            if (Input.GetKeyDown(KeyCode.PageUp)) _scroll += 5;
            if (Input.GetKeyDown(KeyCode.PageDown)) _scroll = Mathf.Max(0, _scroll - 5);
            float spun = Input.mouseScrollDelta.y;
            if (spun > 0) _scroll += 2; else if (spun < 0) _scroll = Mathf.Max(0, _scroll - 2);
            if (MenuInput.PadDown(g => g.buttonSouth) || MenuInput.PadDown(g => g.buttonNorth)) _entry.OpenKeyboard(_drawn.Box, _surface.Scale, _line.IsEmpty);
            if (MenuInput.PadDown(g => g.leftShoulder)) NextChannel(-1);
            if (MenuInput.PadDown(g => g.rightShoulder)) NextChannel(1);
            // Whole ticks only, into the whole scroll.
            _stick += MenuInput.RightStick.y * Time.unscaledDeltaTime * 12;   // About 12 lines a second at full tilt.
            // Only whole ticks move the scroll, and the fraction carries into the next frame.
            // Scrolling toward newer stops at 0.
            while (_stick >= 1) { _stick--; _scroll++; }
            while (_stick <= -1) { _stick++; _scroll = Mathf.Max(0, _scroll - 1); }
            if (_drawn.Box.Contains(mouse) && ((consume && !TextEntry.KeyboardSeen) || TextEntry.Tapped))
                _entry.OpenKeyboard(_drawn.Box, _surface.Scale, _line.IsEmpty);
            // Everything below acts only on the frame the button goes down.
            if (!consume) return;
            if (_drawn.Chip.Contains(mouse)) { NextChannel(1); return; }
            switch (NetArt.Clicked(_drawn.Hits, mouse))
            {
                case Send: SendLine(); break;
                case Close_: Finish(true); break;
                case Channel_: NextChannel(1); break;
                case Write: _entry.OpenKeyboard(_drawn.Box, _surface.Scale, _line.IsEmpty); break;
                case Older: _scroll += 5; break;
                case Newer: _scroll = Mathf.Max(0, _scroll - 5); break;
            }
        }
        void Paint()
        {
            if (!NetScreens.HudShown || (PauseMenu.IsOpen && !_open)) { HideAll(); return; }
            ChatLog log = ChatNet.Inbox.Log;
            double now = Time.realtimeSinceStartupAsDouble;
            // Freshness is judged by the newest entry alone.
            bool fresh = log.Count > 0 && now - log[log.Count - 1].At < FreshFor;
            // Someone typing keeps the bubble surface alive even when no line is fresh.
            if (!_open && !fresh && _writers.Count == 0) { HideAll(); return; }
            Vector2Int size = _surface.Size;
            // Bubbles paint whether the window is open or not.
            Bubbles(log, now, size);
            if (!_open)
            {
                _drawn.Box = _drawn.Chip = default;
                _surface.Hide();
                if (fresh) { PaintLines(log, now, size); return; }
                _hud.Hide();
                _hudStamp = 0;
                return;
            }
            _hud.Hide();
            _hudStamp = 0;
            PixelPaint p = _surface.Begin();
            PaintOpen(p, size, _surface.Mouse, NetArt.CaretOn, log, Channels[_channel], _line, _entry, ref _scroll, _drawn);
            _surface.Show(p);
        }
        static int Column(Vector2Int size, out int x)
        {
            x = 8;
            return Mathf.Min(360, size.x - 16);
        }
        public static void PaintOpen(PixelPaint p, Vector2Int size, Vector2Int mouse, bool caretOn, ChatLog log, ChatChannel channel, TextLine line, TextEntry entry, ref int scroll, Drawn drawn)
        {
            int width = Column(size, out int left);
            drawn.Hits.Clear();
            bool pad = MenuInput.Pad;
            // When the on-screen keyboard is up the box tucks above it.
            int above = entry.PadKeyboardOpen ? entry.KeyboardHeight + 4 : 0;
            int high = 160;
            // The panel's bottom clears the bottom HUD bands and any pad keyboard. It never starts
            // above y = 4, even on a short screen.
            int top = Mathf.Max(4, size.y - 26 - 18 - 14 - above - high);
            RectInt frame = new RectInt(left - 4, top, width + 8, high);
            p.Slab(frame.x, frame.y, frame.width, frame.height, NetArt.Night, 2);
            // Page may clamp the scroll to what the log holds, and the clamped value goes back to
            // the caller through the ref.
            scroll = log.Page(scroll, OpenLines, drawn.Shown);
            int wrapped = width - 6;
            List<(string, Color32)> lines = drawn.Lines;
            lines.Clear();
            foreach (ChatLog.Entry e in drawn.Shown)
            {
                // Wrapped to the space the panel has, so a long line reads as two rather than being cut.
                Look look = LookOf(drawn.Looks, e, wrapped);
                foreach (string part in look.Lines) lines.Add((part, look.Ink));
            }
            // A page of ten entries can wrap to more than ten lines. Only the last OpenLines are
            // drawn, so the top of the oldest entry can be cut.
            int first = Mathf.Max(0, lines.Count - OpenLines);
            int y = frame.y + 4;
            for (int i = first; i < lines.Count; i++) { TypedText.DrawLine(p, lines[i].Item1, PixelArt.Body, left + 2, y, lines[i].Item2); y += Pitch; }
            if (scroll > 0) PixelText.Draw(p, Loc.F("{0} newer below", scroll), PixelArt.Body, frame.xMax - 90, frame.y + 4, MapInk.InkFaint);
            // The channel the words will go out on.
            string label = ChannelName(channel);
            int chipWide = PixelText.Width(label, PixelArt.Body) + 10;
            // 110 is OpenLines at Pitch 11, so the channel chip sits just under the tenth line.
            int chipY = frame.y + 8 + 110 + 2;
            RectInt chip = drawn.Chip = new RectInt(left, chipY, chipWide, 16);
            p.Slab(chip.x, chip.y, chip.width, chip.height, PopupArt.GiltDark, 1);
            PixelText.Draw(p, label, PixelArt.Body, chip.x + 5, chip.y + 3, PixelUI.PaperLight, 0, PixelText.Align.Left, null);
            if (!pad && chip.Contains(mouse)) Cursors.Want(CursorArt.Kind.Hand);
            RectInt box = drawn.Box = new RectInt(left + chipWide + 4, chipY, width - chipWide - 4, 16);
            NetArt.Box(p, box, true);
            NetArt.BoxText(p, box, line, !entry.KeyboardOpen || entry.PadKeyboardOpen, caretOn, false, pad ? "Press A to write" : "Say something...");
            if (!pad && box.Contains(mouse)) Cursors.Want(CursorArt.Kind.Hand);
            List<Hint> hints = drawn.Hints;
            hints.Clear();
            if (pad && entry.KeyboardOpen) hints.Add(new Hint(Pad.Cap(PadButton.Start), "Send", Send));
            else if (pad) { hints.Add(new Hint(Pad.Cap(PadButton.Start), "Send", Send)); hints.Add(new Hint(Pad.Cap(PadButton.South), "Write", Write)); hints.Add(new Hint(Pad.Cap(PadButton.RightBumper), "Channel", Channel_)); hints.Add(new Hint(Pad.Cap(PadButton.East), "Close", Close_)); }
            else { hints.Add(new Hint("Enter", "Send", Send)); hints.Add(new Hint("Tab", "Channel", Channel_)); hints.Add(new Hint("PgUp", "Older", Older)); hints.Add(new Hint("Esc", "Close", Close_)); }
            NetArt.Hints(p, left, chipY + 20, width, hints, drawn.Hits, mouse, true);
            if (entry.PadKeyboardOpen) entry.DrawKeyboard(p, Mathf.Clamp(left, 4, size.x - entry.KeyboardWidth - 4), Mathf.Min(frame.yMax + 4, size.y - entry.KeyboardHeight - 4));   // Below the panel, so the two never share a row.
        }
        // The ambient log, outside the window, fading rather than vanishing.

        void PaintLines(ChatLog log, double now, Vector2Int size)
        {
            int y = FitLines(log, now, size, Hud.LeftTaken, _drawn, out int topLim, out int bottom, out ulong stamp);
            if (y < 0) { _hud.Hide(); _hudStamp = 0; return; }   // Nothing this frame, so withdraw it.
            if (stamp == _hudStamp && _hud.Shown) return;   // Nothing about it has changed since the last paint that drew it.
            _hudStamp = stamp;
            int width = Column(size, out int left);
            int pad = TypedText.Overhang(PixelArt.Body);  // Headroom so the outline's offsets land on the canvas rather than clipping.
            // The canvas covers only the lines, plus outline headroom. DrawLines gets coordinates
            // relative to its corner.
            int originX = left - 2, originY = topLim - 2 - pad;
            PixelPaint p = _hud.Begin(width + 4, bottom - topLim + 5 + pad);
            DrawLines(p, now, size, left - originX, bottom - originY, y, _drawn);
            _hud.Show(p, originX, originY);
        }

        // The one place that says which entries are on screen and how many pixels they take, and stamps what they would draw.
        public static int FitLines(ChatLog log, double now, Vector2Int size, int leftTaken, Drawn drawn, out int top, out int bottom, out ulong stamp)
        {
            List<ChatLog.Entry> shown = drawn.Shown;
            int width = Column(size, out _);
            log.Recent(now, FreshFor, HudLines, shown);
            int good = Hud.SpeakersTaken;   // The room the speakers take at the bottom of the column, so the lines stop above it.
            // Never above 80 from the top, however much the speakers take.
            bottom = Mathf.Max(80, size.y - 26 - 18 - 14 - good);
            int y = bottom, n = shown.Count, from = n;
            // The stamp covers everything the canvas depends on besides the entries. Width is
            // packed into the upper 32 bits and height into the lower, so 640x360 and 360x640
            // differ.
            stamp = Mix(Mix(Mix(Mix(Fnv, (ulong)size.x << 32 | (uint)size.y), (ulong)width), (ulong)Loc.Version), (ulong)good);
            // Walks from the newest entry up and stops once the top passes the left-side HUD. The
            // entry that crosses the limit is still counted, so `top` can end a little above it.
            for (int i = shown.Count - 1; i >= 0 && y > leftTaken + 12; i--)
            {
                ChatLog.Entry e = shown[i];
                Look look = LookOf(drawn.Looks, e, width);
                y -= look.Lines.Count * Pitch; from = i;
                // The fade step goes into the stamp, not the raw age. While a line is bright
                // nothing changes, and during the fade the canvas is redrawn only when one of the
                // 32 steps is crossed.
                stamp = Mix(Mix(stamp, (ulong)e.Id), (ulong)FadeStep(now - e.At));
            }
            top = y;
            // This is the index of the oldest entry that fits, or -1 when no entry is recent
            // enough to show.
            return from < n ? from : -1;
        }
        // Outlined rather than drawn over a panel, so the words read against whatever is behind them.
        public static void DrawLines(PixelPaint p, double now, Vector2Int size, int x, int bottom, int first, Drawn drawn)
        {
            int width = Column(size, out _);
            List<ChatLog.Entry> shown = drawn.Shown;
            int y = bottom;
            for (int i = shown.Count - 1; i >= first; i--)
            {
                ChatLog.Entry e = shown[i];
                Look look = LookOf(drawn.Looks, e, width);
                float a = FadeStep(now - e.At) / (float)FadeSteps;
                y -= look.Lines.Count * Pitch;
                Color32 ink = Fade(look.Ink, a), line = Fade(Outline, a);
                for (int j = 0; j < look.Lines.Count; j++)
                    TypedText.Outlined(p, look.Lines[j], PixelArt.Body, x, y + j * Pitch, ink, line, true);
            }
        }
        // What a line draws at, in steps of 32.
        static int FadeStep(double age) => age <= FreshFor - FadeFor ? FadeSteps : Mathf.RoundToInt(Mathf.Clamp01((float)((FreshFor - age) / FadeFor)) * FadeSteps);
        static ulong Mix(ulong h, ulong v) => unchecked((h ^ v) * 0x100000001b3UL);
        void HideAll() { _surface.Hide(); _hud.Hide(); _bubbles.Hide(); _hudStamp = _bubbleStamp = 0; }
        static Look LookOf(Look[] ring, in ChatLog.Entry e, int width)
        {
            // The slot is the low six bits of the Id, so the ring length must stay a power of two.
            // Entry 70 lands in slot 6 and evicts entry 6; an evicted entry is wrapped again the
            // next time it is asked for.
            ref Look slot = ref ring[(int)(e.Id & (ring.Length - 1))];
            Look look = slot ?? (slot = new Look());
            // A cached wrap is reused only when the entry, the width and the language all match.
            // Otherwise the same Look object is rebuilt in place.
            if (look.Id == e.Id && look.Width == width && look.Language == Loc.Version) return look;
            Make(look, e, width, false);
            return look;
        }
        Look BubbleLook(in ChatLog.Entry e)
        {
            Look look = null;
            for (int i = 0; i < _bubbleLooks.Length; i++)
            {
                ref Look slot = ref _bubbleLooks[i];
                Look set = slot ?? (slot = new Look());
                if (set.Id == e.Id && set.Width == BubbleWidth && set.Language == Loc.Version) { set.Used = _bubbleFrame; return set; }
                // With at most BubbleMax (4) bubbles a frame and eight slots, some slot is always
                // unclaimed this frame. So `look` is never null when Make runs.
                if (set.Used != _bubbleFrame) { if (look == null || set.Used < look.Used) look = set; }   // Unseen this frame, and the least recently so.
            }
            Make(look, e, BubbleWidth, true);
            look.Used = _bubbleFrame;
            return look;
        }
        static void Make(Look look, in ChatLog.Entry e, int width, bool bubble)
        {
            look.Id = e.Id;
            look.Width = width;
            look.Language = Loc.Version;
            look.Lines.Clear();
            if (bubble)
            {
                // Just the words, at most three lines of them.
                string text = e.Line.Channel == ChatChannel.Me ? "* " + e.Line.Text : e.Line.Text;
                // Cut to three widths' worth before wrapping, and then capped at three lines,
                // since wrapping can still produce more.
                List<string> wrapped = TypedText.Wrap(TypedText.Fit(text, PixelArt.Body, width * LabelLines), PixelArt.Body, width, 0);
                for (int i = 0; i < wrapped.Count && i < LabelLines; i++) look.Lines.Add(wrapped[i]);
                // A bubble's ink is set when it is drawn, from its fade.
                look.Ink = default;
            }
            else look.Lines.AddRange(TypedText.Wrap(Shown(e.Line, out look.Ink), PixelArt.Body, width, 0));
            // The longest of the lines is how wide the bubble has to be.
            look.W = 0;
            foreach (string part in look.Lines) look.W = Mathf.Max(look.W, TypedText.Width(part, PixelArt.Body));
        }
        /// <summary>
        /// Only alpha is scaled; `a` is clamped to 0..1.
        /// </summary>
        static Color32 Fade(Color32 c, float a) => new Color32(c.r, c.g, c.b, (byte)(c.a * Mathf.Clamp01(a)));

        static string ChannelName(ChatChannel c) => Loc.T(c == ChatChannel.Shout ? "Shout" : c == ChatChannel.Ooc ? "Out of character" : "Say");
        // The line as the log shows it, and the ink it shows in.
        internal static string Shown(in ChatLine l, out Color32 ink)
        {
            // A missing sender or text reads as empty.
            string from = l.From ?? "";
            string text = l.Text ?? "";
            switch (l.Channel)
            {
                case ChatChannel.Shout:
                    ink = ShoutInk;
                    return Loc.F("{0} shouts", from) + ": " + text + Unheard(l);
                case ChatChannel.Me:
                    ink = MeInk;
                    return "* " + from + " " + text + Unheard(l);
                case ChatChannel.Ooc:
                    ink = OocInk;
                    return "[" + Loc.T("OOC") + "] " + from + ": " + text;
                case ChatChannel.Whisper:
                    ink = WhisperInk;
                    // The sender's own whisper shows who it went to rather than who sent it.
                    if ((l.Flags & LineFlags.Mine) != 0) return Loc.F("To {0}", l.To ?? "") + ": " + text;
                    return ((l.Flags & LineFlags.Staff) != 0 ? Loc.F("{0} (staff) to you", from) : Loc.F("{0} whispers", from)) + ": " + text;
                case ChatChannel.Notice:
                    ink = NoticeInk;
                    // Only a sender named exactly "Server" is translated.
                    return "[" + (from == "Server" ? Loc.T("Server") : from) + "] " + text;
                case ChatChannel.System:
                    ink = SystemInk;
                    // System text is itself a format string, with the sender and the recipient as
                    // its arguments. If its placeholders don't match, FormatException is caught
                    // and the text is shown as it stands.
                    try { return Loc.F(text, from, l.To ?? ""); }
                    catch (System.FormatException) { return text; }
                default:
                    ink = SayInk;
                    return from + ": " + text + Unheard(l);
            }
        }
        static string Unheard(in ChatLine l) => (l.Flags & LineFlags.Unheard) == 0 ? "" : " " + Loc.T("(nobody near enough to hear)");
        // People typing, which `ChatNet.Inbox.Typing` lists by peer; each gets a slip that rolls its dots in and out.
        void StepWriters(float dt)
        {
            var typing = ChatNet.Inbox.Typing;
            foreach (var pair in typing)
                if (!_writers.ContainsKey(pair.Key) && !(Net.Roster.ByPeer(pair.Key)?.IsLocal ?? false))
                    _writers.Add(pair.Key, new TypingSlip());
            Stopped.Clear();
            foreach (var slip in _writers)
            {
                // A slip that stops is not dropped at once: it rolls its dots out and is removed
                // only when Gone.
                slip.Value.Want(typing.ContainsKey(slip.Key));
                slip.Value.Step(dt);
                if (slip.Value.Gone) Stopped.Add(slip.Key);
            }
            // Removed after the loop, because a dictionary can't be changed while it is
            // enumerated.
            foreach (ulong peer in Stopped) _writers.Remove(peer);
        }
        // Over the head of everyone who said something recently: the words in an outlined speech bubble that fades after about six seconds.

        void Bubbles(ChatLog log, double now, Vector2Int size)
        {
            var camera = CameraMovement.Active != null ? CameraMovement.Active.GetComponent<UnityEngine.Camera>() : null;
            Said.Clear();
            Writing.Clear();
            // Each paint gets a new frame number, so `Used` can tell this paint's claims from
            // older ones.
            _bubbleFrame++;
            if (camera != null)
                for (int i = log.Count - 1; i >= 0 && Said.Count < BubbleMax; i--)
                {
                    ChatLog.Entry e = log[i];
                    double age = now - e.At;
                    // This relies on the log being in time order.
                    if (age > BubbleFor) break;   // The log is in order, so nothing older can be showing either.
                    ChatChannel chan = e.Line.Channel;
                    if (chan != ChatChannel.Say && chan != ChatChannel.Shout && chan != ChatChannel.Me) continue;   // Only what someone says out loud, the rest is in the window.
                    Transform who = Speaker(e.Line);
                    if (who == null || SaidBy(who)) continue;   // One bubble per speaker, their latest line.
                    // Fully opaque until the last half second of the six. At 5.75s old it is at
                    // 0.5.
                    Said.Add((who, BubbleLook(e), Mathf.Clamp01((float)((BubbleFor - age) / 0.5))));
                }
            float scale = _surface.Scale;
            // Gathered rather than fixed at the whole screen, so the canvas is only as big as what is on it.
            int gl = int.MaxValue, gt = int.MaxValue, gr = int.MinValue, gb = int.MinValue;
            ulong stamp = Fnv;
            for (int i = 0; i < Said.Count; i++)
            {
                (Transform who, Look look, float shown) = Said[i];
                float height;
                height = who.TryGetComponent<Player.Character>(out var character) ? character.standingHeight + 0.75f : 2.2f;
                var head = camera.WorldToScreenPoint(who.position + Vector3.up * height);
                // A skipped speaker keeps its place with a null look, because `_spots` and the
                // later loops index by the same i. Removing the entry would shift every later
                // bubble onto the wrong spot.
                if (head.z < 0 || shown <= 0 || look.Lines.Count == 0 || Unseen.Is(character)) { Said[i] = (who, null, 0); continue; }
                // Screen y runs up from the bottom and the canvas runs down, so it is flipped and
                // then divided into canvas pixels.
                int cx = Mathf.RoundToInt(head.x / scale), bottom = Mathf.RoundToInt((Screen.height - head.y) / scale);
                RectInt boxed = BubbleRect(look, cx, bottom);
                gl = Mathf.Min(gl, boxed.xMin); gt = Mathf.Min(gt, boxed.yMin); gr = Mathf.Max(gr, boxed.xMax); gb = Mathf.Max(gb, boxed.yMax);
                _spots[i] = new Vector2Int(cx, bottom);
                stamp = Mix(Mix(Mix(stamp, (ulong)look.Id), (ulong)(uint)cx << 32 | (uint)bottom), (ulong)Mathf.RoundToInt(shown * FadeSteps));
            }
            // The dots over the head of whoever is typing, above their speech bubble when one is up.
            if (camera != null) foreach (KeyValuePair<ulong, TypingSlip> pair in _writers)
                {
                    if (Writing.Count >= MostWriters) break;
                    TypingSlip slip = pair.Value;
                    int key = slip.Key;
                    Transform who = Body(pair.Key, ChatNet.Inbox.Typing.TryGetValue(pair.Key, out uint bodyId) ? bodyId : 0);
                    // A slip with Key 0 is skipped. The key goes into the stamp, so the dots
                    // repaint when it changes.
                    if (key == 0 || who == null || !who.TryGetComponent<Player.Character>(out var character) || !character.IsAlive || Unseen.Is(character)) continue;
                    var head = camera.WorldToScreenPoint(who.position + Vector3.up * (character.standingHeight + 0.75f));
                    if (head.z < 0) continue;
                    int scx = Mathf.RoundToInt(head.x / scale), screenBottom = Mathf.RoundToInt((Screen.height - head.y) / scale);
                    // When this typist also has a bubble up, the dots sit one pixel above its box.
                    for (int j = 0; j < Said.Count; j++)
                        if (Said[j].Item1 == who && Said[j].Item2 != null)
                            screenBottom = BubbleRect(Said[j].Item2, _spots[j].x, _spots[j].y).yMin - 1;
                    RectInt dotted = TypingSlip.Bounds(scx, screenBottom);
                    // Dots wholly off the canvas add nothing to the gathered bounds.
                    if (dotted.xMax <= 0 || dotted.yMax <= 0 || dotted.xMin >= size.x || dotted.yMin >= size.y) continue;
                    gl = Mathf.Min(gl, dotted.xMin); gt = Mathf.Min(gt, dotted.yMin); gr = Mathf.Max(gr, dotted.xMax); gb = Mathf.Max(gb, dotted.yMax);
                    Writing.Add((slip, new Vector2Int(scx, screenBottom)));
                    stamp = Mix(Mix(Mix(stamp, pair.Key), (ulong)(uint)scx << 32 | (uint)screenBottom), (uint)key);
                }
            // Bounds are clipped to the screen. If nothing is left, the surface is withdrawn.
            gl = Mathf.Max(0, gl); gt = Mathf.Max(0, gt); gr = Mathf.Min(size.x, gr); gb = Mathf.Min(size.y, gb);
            if (gr <= gl || gb <= gt) { _bubbles.Hide(); _bubbleStamp = 0; return; }
            if (stamp == _bubbleStamp && _bubbles.Shown) return;   // Same heads, same words and the same steps of fading as last paint, so last frame's pixels still stand.
            _bubbleStamp = stamp;
            PixelPaint p = _bubbles.Begin(gr - gl, gb - gt);
            for (int i = 0; i < Said.Count; i++)
                if (Said[i].Item2 != null) Bubble(p, Said[i].Item2, _spots[i].x - gl, _spots[i].y - gt, Said[i].Item3);
            foreach ((TypingSlip slip, Vector2Int at) in Writing) slip.Paint(p, at.x - gl, at.y - gt);
            _bubbles.Show(p, gl, gt);
        }
        static bool SaidBy(Transform who)
        {
            for (int i = 0; i < Said.Count; i++)
                if (Said[i].Item1 == who) return true;
            return false;
        }
        // The bubble's box, its tail running down to the head.
        static RectInt BubbleRect(Look look, int cx, int bottom)
        {
            int width = look.W + 10, height = look.Lines.Count * Pitch + 6;
            // Two lines at W 80 give a 90-wide body 28 high, and a 31-high rect whose top is 32
            // above `bottom`.
            return new RectInt(cx - width / 2, bottom - height - 4, width, height + 3);
        }
        // The speaker, wherever they are now, or none: a body that has gone, or a player without one yet.
        static Transform Speaker(in ChatLine l) => Body(l.FromPeer, l.BodyId);
        static Transform Body(ulong peer, uint bodyId)
        {
            Net.PlayerSlot slot = Net.Roster.ByPeer(peer);
            // The roster's body is preferred. The id is looked up only when the roster has none.
            if (slot != null && slot.Body != null) return slot.Body.transform;
            // A bodyId of 0 means there is nothing to look up.
            if (bodyId == 0) return null;
            GameObject found = Net.Replication.NetEntities.Find(new Net.Wire.NetId(bodyId));
            return found != null ? found.transform : null;
        }

        static void Bubble(PixelPaint p, Look look, int cx, int bottom, float shown)
        {
            if (shown <= 0) return;
            RectInt boxed = BubbleRect(look, cx, bottom);
            int left = boxed.x, top = boxed.y, width = boxed.width, height = boxed.height - 3;   // `height` here is the body's, above the tail.
            var ink = new Color32(PixelUI.InkDark.r, PixelUI.InkDark.g, PixelUI.InkDark.b, (byte)(255 * Mathf.Clamp01(shown)));
            var fill = new Color32(PixelUI.PaperLight.r, PixelUI.PaperLight.g, PixelUI.PaperLight.b, ink.a);
            p.Slab(left, top, width, height, ink, 1);
            p.Slab(left + 1, top + 1, width - 2, height - 2, fill, 1);
            // The tail is three rows of 5, 3 and 1 pixels centred on cx.
            for (int i = 0; i < 3; i++) p.HLine(cx - 2 + i, top + height + i, 5 - 2 * i, ink);
            // Paper over the bottom border where the tail meets it, so the fill runs into the
            // tail.
            p.HLine(cx - 1, top + height - 1, 3, fill);
            for (int i = 0; i < look.Lines.Count; i++) { TypedText.DrawLine(p, look.Lines[i], PixelArt.Body, left + 5, top + 5 + i * Pitch, ink); }
        }
        static readonly ChatChannel[] Channels = { ChatChannel.Say, ChatChannel.Shout, ChatChannel.Ooc };
        static readonly Color32 SayInk = new Color32(0xF6, 0xE6, 0xC8, 0xFF);
        static readonly Color32 ShoutInk = new Color32(0xF0, 0x9A, 0x80, 0xFF);
        static readonly Color32 MeInk = new Color32(0xE6, 0xC2, 0x7A, 0xFF);
        static readonly Color32 OocInk = new Color32(0xA8, 0xC4, 0xE0, 0xFF);
        static readonly Color32 WhisperInk = new Color32(0xB8, 0xD0, 0x8A, 0xFF);
        static readonly Color32 NoticeInk = new Color32(0xF2, 0xC8, 0x5C, 0xFF);
        static readonly Color32 SystemInk = new Color32(0xC8, 0xBC, 0xA8, 0xFF);
        static readonly Color32 Outline = new Color32(0x14, 0x0E, 0x0D, 0xFF);
    }
}
