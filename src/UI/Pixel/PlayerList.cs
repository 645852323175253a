/*
 * Shows a modal, pixel-drawn list of the people in the current network session, with a side menu
 * of actions for each person. Each frame Update decides whether the list may open or must close,
 * asks the server for people every two seconds, copies the people book into _people only when its
 * version changes, reads keyboard, pad and mouse input, and then paints. Choosing a row either
 * copies the join code or builds a menu from ActsFor plus local voice controls; GM commands leave
 * through GmNet.Run and their replies return through OnAnswered, matched by sequence number. The
 * static Paint records hit rectangles in Drawn, and the next frame's Read tests the mouse against
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Core;
using MyBox;
using Net.Admin;
using Net.Chat;
using Net.Session;
using Net.Voice;
using Net.Wire;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UI.Pixel
{
    /// <summary>
    /// The list of people in this game, opened with P or the pad's players button.
    /// </summary>
    public sealed class PlayerList : MonoBehaviour
    {
        /// <summary>
        /// False whenever no instance exists, so callers can query it before the component has
        /// woken.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._open;

        /// <summary>
        /// Open means something, so the key does nothing offline.
        /// </summary>
        public static bool CanOpen => _instance != null && ChatNet.Live && Net.Authority.HasLocalPlayer;

        /// <summary>
        /// Clears the singleton when a play session starts, so a reference left over from an
        /// earlier run without a domain reload is not reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _instance = null;

        /// <summary>
        /// CanOpen also proves that _instance is non-null before it is dereferenced; calling this
        /// while the list is already open does nothing.
        /// </summary>
        public static void Open()
        {
            if (CanOpen && !_instance._open) _instance.Begin();
        }

        /// <summary>
        /// The draw layer given to both the PixelSurface and the Modal stack, so the surface and
        /// its input priority line up.
        /// </summary>
        const int Order = 39;
        const int Width = 300;
        /// <summary>
        /// Seconds between ChatNet.AskPeople requests while the list is open; SaidFor below is how
        /// long a status line stays in the note area.
        /// </summary>
        const float AskEvery = 2f;
        const float SaidFor = 4f;
        /// <summary>
        /// Ids carried by Hint entries and returned by NetArt.Clicked, which Read and ReadMenu
        /// compare against; -1 there means no hint was clicked.
        /// </summary>
        const int HintChoose = 1, HintBack = 2, HintSay = 3, HintConsole = 4;
        static PlayerList _instance;

        const int ArenaRowH = 24; // arena rows carry a banner, so they get room to breathe.
        /// <summary>
        /// The widest an arena banner can be; ArenaRow also caps it at half the row width.
        /// </summary>
        const int BannerW = 156;

        /// <summary>
        /// Rectangles recorded by the last Paint and read by the next Read: Rows holds the visible
        /// list rows in order from Top, Acts holds the menu rows, Hits pairs hint rectangles with
        /// their ids, and Yes and No are only set while a question is shown.
        /// </summary>
        public sealed class Drawn
        {
            public readonly List<RectInt> Rows = new List<RectInt>(), Acts = new List<RectInt>();
            public readonly List<(RectInt, int)> Hits = new List<(RectInt, int)>();
            public readonly List<Hint> Hints = new List<Hint>();
            public RectInt Yes, No;
        }

        /// <summary>
        /// A snapshot of list state handed to the static Paint; Top is in and out, because Paint
        /// scrolls it to keep Row visible and the caller stores it back.
        /// </summary>
        public struct View
        {
            public IReadOnlyList<Person> People;
            public IReadOnlyList<Net.Combat.ArenaScore> Scores;
            public bool Arena;
            public string JoinCode;
            /// <summary>
            /// Row and Top count the join-code row first whenever a code exists; Asked is the act
            /// index that the confirm question is about.
            /// </summary>
            public int Row, Top, Asked;
            public bool Menu, Asking, CanSay, CanConsole;
            public IReadOnlyList<Act> Acts;
            /// <summary>
            /// The lit menu act, or -1 for No and -2 for Yes while a question is open.
            /// </summary>
            public int LitAct;
            public Person Who;
            public string Said;
            public bool Saying;
            public float Time;
        }

        /// <summary>
        /// One menu entry; Do checks Ask first, then Run, and only sends Command as a GM line when
        /// Run is null.
        /// </summary>
        public struct Act
        {
            public string Label;
            public string Command; // a /gm line, with the name in it.
            public bool Ask;       // destructive things stop and name what is about to happen.
            public Action Run;     // or do something local.
            public Action<int> Step; // left and right nudge this row.
        }

        readonly List<Person> _people = new List<Person>();
        readonly Drawn _drawn = new Drawn();
        readonly List<Act> _acts = new List<Act>();

        /// <summary>
        /// Sequence numbers of GM commands sent from this list; replies carrying any other number
        /// belong to someone else and are ignored.
        /// </summary>
        readonly HashSet<ushort> _mine = new HashSet<ushort>();

        PixelSurface _surface;
        bool _open, _menu, _asking;
        /// <summary>
        /// _row indexes the rows including the join-code row, _top is the first visible row, and
        /// _act is the lit menu entry.
        /// </summary>
        int _row, _act, _top;
        ulong _rowPeer; // the row follows the person, because the list re-sorts under it.
        /// <summary>
        /// The people-book version last copied into _people; Gather does no work while it still
        /// matches.
        /// </summary>
        int _seen = -1;
        float _askAt, _saidUntil;
        string _said;
        Person _who;
        /// <summary>
        /// _mouseWas is the pointer position from the last frame, used to tell a moving mouse from
        /// a still one; _lockWas is the cursor lock that Finish puts back.
        /// </summary>
        Vector3 _mouseWas;
        CursorLockMode _lockWas;
        /// <summary>
        /// The act awaiting confirmation; Unask falls back to it when the question closes.
        /// </summary>
        int _asked;

        void Awake()
        {
            // Registers the singleton and creates the surface; the GmNet.Answered subscription
            // here is removed again in OnDestroy.
            _instance = this;
            _surface = new PixelSurface("Players", Order, transform);
            GmNet.Answered += OnAnswered;
        }

        void OnDestroy()
        {
            GmNet.Answered -= OnAnswered;
            // Closes first, so the modal slot and the cursor lock are restored before the surface
            // goes away.
            if (_open) Finish(false);
            _surface?.Destroy();
            // Only clears the static when it still points here, so a newer instance that has
            // already replaced it stays registered.
            if (_instance == this) _instance = null;
        }

        void Begin()
        {
            _open = true;
            _menu = _asking = false;
            // Zero makes the first Update after opening ask for people straight away instead of
            // waiting two seconds.
            _askAt = 0f;
            // Discards the stored version so the next Gather compares against a value no rebuild
            // has just set and copies the book afresh.
            _seen = -1;
            Modal.Open(this, Order, true);
            // The lock is remembered before the cursor is freed, because Finish restores exactly
            // this value.
            _lockWas = Cursor.lockState;
            Cursor.lockState = CursorLockMode.None;
            // Seeds the last position so the first Read does not count the jump since the list was
            // last open as mouse movement.
            _mouseWas = Pointer.At;
            Audio.GameSounds.UI("UI/Paper/Unfold");
        }

        /// <summary>
        /// Passes back on to Modal.Close; _row and _rowPeer are left alone, so the same person
        /// stays selected when the list reopens.
        /// </summary>
        void Finish(bool back = false)
        {
            _open = _menu = _asking = false;
            Modal.Close(this, back);
            Cursor.lockState = _lockWas;
            NetScreens.Closed();
            _surface.Hide();
        }

        void OnAnswered(ushort seq, string reply)
        {
            // HashSet.Remove returns false for numbers this list never sent, so other commands'
            // replies are dropped and each reply is shown at most once.
            if (!_mine.Remove(seq)) return;
            Say(reply);
        }

        void Say(string text)
        {
            _said = text;
            // Unscaled time keeps the message on screen for its full four seconds even when time
            // scale is changed or zero.
            _saidUntil = Time.unscaledTime + SaidFor;
        }

        void Update()
        {
            // While closed, only the P key or the pad players button opens the list, and only when
            // it can open and the world is not busy with another screen.
            if (!_open)
            {
                if (!CanOpen || !NetScreens.WorldFree
                    || !(NetScreens.Pressed(KeyCode.P) || NetScreens.Pressed(NetScreens.PlayersPad))) return;
                Begin();
            }
            // Closes the list when the session or the local player goes away while it is open.
            if (!CanOpen) { Finish(); return; }

            if (Time.unscaledTime >= _askAt)
            {
                _askAt = Time.unscaledTime + AskEvery;
                ChatNet.AskPeople();
            }

            // Gather runs before Read so row indices refer to the current list; Read may call
            // Finish, which is why Paint checks _open again.
            Gather();
            // Input is only read when this modal is on top and no loading screen, pause menu or
            // report window is up.
            if (Modal.Reads(this)
                && !LoadingScreen.IsUp && !PauseMenu.IsOpen && !ReportWindow.IsOpen) Read();
            if (_open) Paint();
        }

        void Gather()
        {
            // Only a changed book version triggers a rebuild, so the list is not copied and
            // searched every frame.
            var book = ChatNet.Inbox.People;
            if (book.Version == _seen) return;
            _seen = book.Version;
            _people.Clear();
            _people.AddRange(book.All);

            var rows = RowCount;
            // The lit row follows the person by peer, not by index. For example, with a join code
            // shown and the followed peer now at index 2, _row becomes 3; if the peer is gone, the
            // old row is clamped into range instead.
            var keep = _rowPeer == 0 ? -1 : _people.FindIndex((Person p) => p.Peer == _rowPeer);
            _row = keep >= 0 ? keep + CodeRows : Mathf.Clamp(_row, 0, Mathf.Max(0, rows - 1));
            // When the person whose menu is open leaves, the menu and any pending question close
            // so no action can reach a stale entry.
            if (_menu && !_people.Exists((Person p) => p.Peer == _who.Peer)) _menu = _asking = false;
        }

        /// <summary>
        /// Null when no session implementation exists; CodeRows is 1 only for a non-empty code, and
        /// RowCount adds it to the people count.
        /// </summary>
        static string JoinCode => Net.SessionControl.Impl?.JoinCode;
        int CodeRows => string.IsNullOrEmpty(JoinCode) ? 0 : 1;
        int RowCount => CodeRows + _people.Count;

        void Read()
        {
            var mouse = _surface.Mouse;
            // Movement counts only when the pointer moved more than one unit, compared by squared
            // distance.
            var moved = (Pointer.At - _mouseWas).sqrMagnitude > 1f;
            _mouseWas = Pointer.At;
            var click = Pointer.Down(0);

            // The same key again, or Start, takes it down.
            if (MenuInput.PadDown(g => g.startButton)
                || Input.GetKeyDown(KeyCode.P) || Core.Pad.Down(NetScreens.PlayersPad))
            {
                Finish();
                return;
            }

            // Hint buttons are only resolved on a left press; otherwise hint stays -1 and matches
            // no hint id.
            var hint = click ? NetArt.Clicked(_drawn.Hits, mouse) : -1;
            // With the menu open, every input except the close keys above goes to ReadMenu.
            if (_menu) { ReadMenu(mouse, moved, click, hint); return; }

            var step = MenuInput.Step;
            // MenuFocus.Next gets the current row, the vertical direction and the row count, and
            // Light clamps whatever it returns.
            if (step.y != 0 && RowCount > 0) Light(MenuFocus.Next(_row, step.y, RowCount));

            // The mouse lights the row it is over.
            for (var i = 0; i < _drawn.Rows.Count; i++)
            {
                // Drawn rows start at _top, so i + _top turns a visible row into a list row; the
                // mouse is ignored while the pad is the active device.
                if (MenuInput.Pad || !_drawn.Rows[i].Contains(mouse)) continue;
                Cursors.Want(CursorArt.Kind.Hand);
                // A still mouse does not take the highlight back from the keys; only movement or a
                // click lights the row under it.
                if (moved || click) Light(i + _top);
                if (click) { Choose(); return; }
            }

            if (MenuInput.Choose || hint == HintChoose) { Choose(); return; }
            // Right click and the Back hint also close, with back set to true.
            if (MenuInput.Back || Pointer.Down(1) || hint == HintBack) { Finish(back: true); return; }

            // The chat box opens with no whisper text; Talk closes this list first so only one of
            // the two is open.
            if (MenuInput.PadDown(g => g.buttonNorth) || Input.GetKeyDown(KeyCode.F) || hint == HintSay) { Talk(null); return; }
            // The list closes before the GM console opens, and only when the console itself can
            // open.
            if (MenuInput.Extra || Input.GetKeyDown(KeyCode.F10) || hint == HintConsole)
                if (GmConsole.CanOpen) { Finish(); GmConsole.Open(); }
        }

        /// <summary>
        /// Clamps the row and records the peer behind it; the join-code row stores 0. For example,
        /// with CodeRows 1, row 0 gives at = -1 and _rowPeer = 0.
        /// </summary>
        void Light(int row)
        {
            _row = Mathf.Clamp(row, 0, Mathf.Max(0, RowCount - 1));
            var at = _row - CodeRows;
            _rowPeer = at >= 0 && at < _people.Count ? _people[at].Peer : 0ul;
        }

        void Choose()
        {
            // The join code row: a thing friends need shouldn't take a context menu.
            var code = JoinCode;
            // The join-code row copies the code and shows a status line at once, with no menu in
            // between.
            if (_row < CodeRows) { NetScreens.CopyCode(code); Say(Loc.F("Join code {0} copied.", code)); return; }
            var at = _row - CodeRows;
            // Guards the case where the list emptied since the row was lit.
            if (at < 0 || at >= _people.Count) return;

            _who = _people[at];
            // The act list is rebuilt on every choice, and the highlight starts on the first act.
            Acts(_who);
            _menu = true;
            _asking = false;
            _act = 0;
            Audio.GameSounds.UI("UI/Paper/Slide", pitch: 1f);
        }

        void Talk(string with)
        {
            Finish();
            ChatBox.Open(with);
        }

        void Acts(Person who)
        {
            // GM actions need GmNet.Available; banning also needs the Admin role bit or GmNet.Dev.
            // The local Person is only looked up when GM actions will be built.
            var gm = GmNet.Available;
            var me = default(Person);
            if (gm) ChatNet.Inbox.People.TryYou(out me);
            // The local reference is what the "Go to them" command teleports; your own row gets no
            // whisper target, because ActsFor adds no Whisper entry for you.
            ActsFor(_acts, who, who.You ? null : WhisperTo(who), gm,
                    gm && ((GmNet.LocalRoles & PlayerRoles.Admin) != 0 || GmNet.Dev), Ref(me), Talk, () => _menu = false);

            // Hearing somebody is local, so it isn't GM power.
            if (who.You || !VoiceNet.Live || _acts.Count == 0) return;
            // Each voice row is inserted before the last entry, which ActsFor always makes Back,
            // so Back stays at the bottom.
            var peer = who.Peer;
            var muted = VoiceNet.Muted(peer);
            if (!muted)
            {
                // The level is shown as a percentage. Choosing the row steps up one quarter,
                // except at 1.99 or more, where -99 quarters clamps down to 0.25. For example, 2.0
                // gives round(8 - 99) / 4 = -22.75, clamped to 0.25.
                var level = VoiceNet.LevelOf(peer);
                _acts.Insert(_acts.Count - 1, new Act
                {
                    Label = Loc.F("Their voice: {0}%", Mathf.RoundToInt(level * 100f)),
                    Run = () => StepLevel(peer, level >= 1.99f ? -99 : 1),
                    Step = way => StepLevel(peer, way),
                });
            }
            // The label names the opposite of the current mute state, and running it closes the
            // menu.
            _acts.Insert(_acts.Count - 1, new Act
            {
                Label = muted ? "Hear their voice" : "Stop hearing their voice",
                Run = () => { VoiceNet.SetMuted(peer, !muted); _menu = false; },
            });
        }

        /// <summary>
        /// Changes a peer's level in quarter steps and rebuilds the menu so the label shows the new
        /// level.
        /// </summary>
        void StepLevel(ulong peer, int way)
        {
            // Quarters, from a quarter up to double.
            var level = VoiceNet.LevelOf(peer);
            // For example, 1.0 stepped up gives round(5) / 4 = 1.25; 0.3 stepped down gives
            // round(0.2) / 4 = 0, clamped to 0.25.
            var next = Mathf.Clamp(Mathf.Round(level * 4f + way) / 4f, 0.25f, 2f);
            VoiceNet.SetLevel(peer, next);
            // The highlight is saved because rebuilding may change the act count; it is restored
            // clamped into the new list.
            var at = _act;
            Acts(_who);
            _act = Mathf.Clamp(at, 0, Mathf.Max(0, _acts.Count - 1));
            Audio.GameSounds.UI("UI/Paper/Slide", 0.25f);
        }

        /// <summary>
        /// Fills into with the actions for one person in a fixed order: Whisper, the GM teleports,
        /// heal and discipline, then Back last. It is public and static, so it depends only on its
        /// arguments.
        /// </summary>
        public static void ActsFor(List<Act> into, Person who, string whisperTo,
                                   bool gm, bool admin, string self, Action<string> talk, Action back)
        {
            into.Clear();

            // Whisper is for them; nobody whispers to themselves.
            if (!who.You) into.Add(new Act { Label = "Whisper", Command = null, Ask = false, Run = () => talk("/w " + whisperTo + " ") });

            // Heal is also offered for yourself; teleports, freeze, mute and removal are offered
            // only for others.
            if (gm)
            {
                // The server-side reference from Ref, used in every GM command below.
                var @ref = Ref(who);
                if (!who.You)
                {
                    into.Add(new Act { Label = "Bring them here", Command = "tphere " + @ref });
                    into.Add(new Act { Label = "Go to them", Command = "tp " + self + " " + @ref });
                }
                into.Add(new Act { Label = "Heal", Command = "heal " + @ref });
                if (!who.You)
                {
                    into.Add(new Act { Label = "Freeze", Command = "freeze " + @ref });
                    into.Add(new Act { Label = "Mute for 10 minutes", Command = "mute " + @ref + " 10" });
                    into.Add(new Act { Label = "Unmute", Command = "unmute " + @ref });
                    // Kick, and ban below, set Ask, so Do shows a Yes/No question before the
                    // command is sent.
                    into.Add(new Act { Label = "Kick", Command = "kick " + @ref, Ask = true });
                    // Only admins get the ban entry; other GMs see everything except it.
                    if (admin) into.Add(new Act { Label = "Ban for a day", Command = "ban " + @ref + " 24", Ask = true });
                }
            }

            // Back is always added last; Acts inserts its voice rows just before it.
            into.Add(new Act { Label = "Back", Run = back });
        }

        /// <summary>
        /// Draws nothing when voice is off, "muted" for a muted other person, or three moving bars
        /// while they are heard or while you are speaking.
        /// </summary>
        static void VoiceState(PixelPaint p, Person who, int x, RectInt r, Color32 ink, float time)
        {
            if (!VoiceNet.Live) return;
            if (!who.You && VoiceNet.Muted(who.Peer))
            {
                NetArt.RowWords(p, "muted", x, r, MapInk.InkFaint);
                return;
            }
            if (who.You ? !VoiceNet.Speaking : !VoiceNet.Heard(who.Peer)) return;

            // Three bars that lift while they talk.
            var baseline = r.y + r.height / 2 + 4;
            for (var i = 0; i < 3; i++)
            {
                // s runs from 0 to 1. The middle bar is 2 to 7 pixels tall and the outer bars 2 to
                // 5, each with its own speed and phase, two pixels apart.
                var s = 0.5f + 0.5f * Mathf.Sin(time * (9f + i * 2.3f) + i * 2.1f);
                var h = 2 + Mathf.RoundToInt(s * (i == 1 ? 5f : 3f));
                p.VLine(x + i * 2, baseline - h, h, ink);
            }
        }

        // How you say somebody: their name, quoted when it has a space, or their peer word when the name
        // is shared with another peer or could be read as something else.
        string WhisperTo(Person who)
        {
            // A name is plain when it is non-empty, has no quote or colon, does not start with '#'
            // and does not parse as a number. For example, "1234" or "#x" falls back to the peer
            // word.
            var name = who.Name ?? "";
            var plain = name.Length > 0 && name.IndexOf('"') < 0 && name.IndexOf(':') < 0 && name[0] != '#' && !ulong.TryParse(name, out _);
            // Another peer with the same name, ignoring case, also forces the peer word, so a
            // whisper cannot reach the wrong person.
            if (_people.Exists(o => o.Peer != who.Peer && string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase))) plain = false;
            if (!plain) return Addressee.PeerWord(who.Peer);
            // For example, Ann Lee becomes "Ann Lee" with quotes, while Ann stays bare.
            return name.IndexOf(' ') < 0 ? name : "\"" + name + "\"";
        }

        // How the server is told who is meant: the quoted account, else the peer, else local.
        static string Ref(Person p)
        {
            // The host's peer is ulong.MaxValue, so a host with no account is referred to as
            // local.
            if (!string.IsNullOrEmpty(p.Account)) return "\"" + p.Account + "\"";
            if (p.Peer != ulong.MaxValue) return p.Peer.ToString(CultureInfo.InvariantCulture);
            return "local";
        }

        // The host, with peer ulong.MaxValue, and you always read as good.
        static NetQuality.Grade Grade(Person p)
        {
            // For example, an RTT of 130 ms is Fair, 250 ms is Poor, and 0 means no measurement
            // yet, which gives Unknown.
            if (p.Peer == ulong.MaxValue || p.You) return NetQuality.Grade.Good;
            if (p.RttMs <= 0) return NetQuality.Grade.Unknown;
            return p.RttMs >= 250 ? NetQuality.Grade.Poor
                 : p.RttMs >= 120 ? NetQuality.Grade.Fair
                 : NetQuality.Grade.Good;
        }

        /// <summary>
        /// While a question is open, _act holds -1 or -2 for No or Yes; otherwise it indexes _acts.
        /// </summary>
        void ReadMenu(Vector2Int mouse, bool moved, bool click, int hint)
        {
            if (_asking)
            {
                // Yes and No are two controls; left and right move between them.
                var side = MenuInput.Step;
                // Any direction toggles between No and Yes, and a first step from No (-1) lands on
                // Yes (-2).
                if (side.x != 0 || side.y != 0) _act = _act == -2 ? -1 : -2;
                // Each button is paired with the code stored in _act; a click sets the code before
                // Confirm so the answer matches the button pressed.
                foreach (var (r, code) in new[] { (_drawn.No, -1), (_drawn.Yes, -2) })
                {
                    if (MenuInput.Pad || !r.Contains(mouse)) continue;
                    Cursors.Want(CursorArt.Kind.Hand);
                    if (moved) _act = code;
                    if (click) { _act = code; Confirm(); return; }
                }
                if (MenuInput.Choose) { Confirm(); return; }
                // Backing out cancels the question and returns the highlight to the asked act
                // without running it.
                if (MenuInput.Back || Pointer.Down(1)) Unask();
                return;
            }

            var s = MenuInput.Step;
            // Up and down move the highlight; left and right only act on rows that have a Step,
            // such as the voice level, and call it instead of moving.
            if (s.y != 0) _act = MenuFocus.Next(_act, s.y, _acts.Count);
            else if (s.x != 0 && _act >= 0 && _act < _acts.Count && _acts[_act].Step != null)
            {
                _acts[_act].Step(s.x);
                return;
            }
            for (var i = 0; i < _drawn.Acts.Count; i++)
            {
                if (MenuInput.Pad || !_drawn.Acts[i].Contains(mouse)) continue;
                Cursors.Want(CursorArt.Kind.Hand);
                if (moved || click) _act = i;
                // A click runs the act under the mouse at once, without a separate Choose.
                if (click) { Do(_acts[i]); return; }
            }
            if (MenuInput.Choose || hint == HintChoose) { if (_act >= 0 && _act < _acts.Count) Do(_acts[_act]); }
            else if (MenuInput.Back || Pointer.Down(1) || hint == HintBack) _menu = false;
        }

        void Do(Act act)
        {
            // Asking remembers the act and lights No (-1) first, so an immediate Choose answers
            // No.
            if (act.Ask) { _asking = true; _asked = _act; _act = -1; return; }
            if (act.Run != null) { act.Run(); return; }
            Run(act.Command);
        }

        void Confirm()
        {
            // The answer is read before Unask, because Unask overwrites _act; only the asked act's
            // Command is sent, never its Run.
            var yes = _act == -2;
            Unask();
            if (yes && _asked >= 0 && _asked < _acts.Count) Run(_acts[_asked].Command);
        }

        void Unask()
        {
            _asking = false;
            _act = Mathf.Clamp(_asked, 0, Mathf.Max(0, _acts.Count - 1));
        }

        void Run(string line)
        {
            var seq = GmNet.Run(line);
            // A sequence of 0 means nothing was sent, so no reply will come and none is tracked.
            if (seq == 0) { Say("Not in a session."); return; }
            _mine.Add(seq);
            // The ellipsis stands in until OnAnswered replaces it with the server's reply, if that
            // arrives within four seconds of display time or later.
            Say("...");
            _menu = false;
        }

        void Paint()
        {
            // The status line shows while the current time is before _saidUntil; otherwise NoteFor
            // supplies the note.
            var saying = Time.unscaledTime < _saidUntil;
            var v = new View
            {
                People = _people,
                Arena = Net.Combat.ArenaRuntime.Active,
                Scores = Net.Combat.ArenaRuntime.Scores,
                JoinCode = JoinCode,
                Row = _row, Top = _top, Menu = _menu, Asking = _asking,
                LitAct = _act, Asked = _asked, Acts = _acts, Who = _who,
                Said = saying ? _said : null, Saying = saying,
                CanSay = ChatBox.CanOpen, CanConsole = GmConsole.CanOpen,
                Time = Time.unscaledTime,
            };
            var p = _surface.Begin();
            Paint(p, _surface.Size, _surface.Mouse, ref v, _drawn);
            // Paint may have scrolled Top to keep the row in view, so it is stored for the next
            // frame.
            _top = v.Top;
            _surface.Show(p);
        }

        public static void Paint(PixelPaint p, Vector2Int size, Vector2Int mouse, ref View v, Drawn drawn)
        {
            // Chooses whether hints show pad button caps or keyboard keys.
            var pad = MenuInput.Pad;

            p.Fill(0, 0, p.W, p.H, NetArt.Dark);
            // The hit lists are cleared every frame, so Read only tests rectangles drawn this
            // frame.
            drawn.Hits.Clear(); drawn.Rows.Clear(); drawn.Acts.Clear();

            var code = string.IsNullOrEmpty(v.JoinCode) ? 0 : 1;
            var count = code + v.People.Count;

            // Arena rows carry a banner, so they need the room a plaque needs.
            var rowH = v.Arena ? ArenaRowH : 16;
            var width = Mathf.Min(v.Arena ? 480 : Width, size.x - 16);
            // At least three rows are kept even on small screens. For example, a height of 400
            // with 16-pixel rows keeps (400 - 110) / 16 = 18 rows.
            var keep = Mathf.Max(3, (size.y - 110) / rowH);
            var shown = Mathf.Min(count, keep);

            // Title area (42 with arena column heads, otherwise 26), at least one row so "Nobody
            // yet." has room, then 14 + 12 + 22 for the more line, the note and the hints.
            var h = (v.Arena ? 42 : 26) + Mathf.Max(1, shown) * rowH + 14 + 12 + 22;
            // Shifted 70 left while the menu is open, because PaintMenu places the menu just right
            // of this sheet.
            var c = new RectInt((size.x - width) / 2 - (v.Menu ? 70 : 0), Mathf.Max(4, (size.y - h) / 2), width, h);
            NetArt.Sheet(p, c);
            var y = NetArt.Title(p, Loc.F("Players - {0}", v.People.Count), c);

            // Column heads over the numbers each arena row carries.
            if (v.Arena)
            {
                // These offsets land on ArenaRow's columns: the row is 10 inside the sheet on each
                // side, so lx - 160 equals r.xMax - 164, lx - 126 equals r.xMax - 130, lx - 61
                // equals r.xMax - 65, and lx equals r.xMax - 4.
                var lx = c.xMax - 14;
                PixelText.Draw(p, "K", PixelArt.Body, lx - 160 - PixelText.Width("K", PixelArt.Body), y, MapInk.InkLight, 0, PixelText.Align.Left);
                PixelText.Draw(p, "D", PixelArt.Body, lx - 126 - PixelText.Width("D", PixelArt.Body), y, MapInk.InkLight, 0, PixelText.Align.Left);
                PixelText.Draw(p, "Damage", PixelArt.Body, lx - 61 - PixelText.Width("Damage", PixelArt.Body), y, MapInk.InkLight, 0, PixelText.Align.Left);
                PixelText.Draw(p, "Ping", PixelArt.Body, lx - PixelText.Width("Ping", PixelArt.Body), y, MapInk.InkLight, 0, PixelText.Align.Left);
                y += 16;
            }

            // Scrolls just enough to keep Row visible. For example, with 5 rows shown, Top 0 and
            // Row 7, Top becomes 3.
            if (v.Row < v.Top) v.Top = v.Row;
            else if (v.Row >= v.Top + shown) v.Top = v.Row - shown + 1;
            v.Top = Mathf.Clamp(v.Top, 0, Mathf.Max(0, count - shown));

            string tip = null;
            var tipAt = Vector2Int.zero;
            for (var i = v.Top; i < v.Top + shown; i++)
            {
                var r = new RectInt(c.x + 10, y, c.width - 20, rowH - 1);
                var chosen = i == v.Row;
                // The last argument is false while the menu is open, so the list shows as inactive
                // behind it.
                NetArt.RowGround(p, r, chosen, true, !v.Menu);
                var ink = NetArt.RowInk(chosen);
                var tx = r.x + 10;
                var ty = NetArt.RowTextY(r);
                // Index 0 is the join-code row whenever a code exists; people start at index code.
                if (i < code)
                {
                    NetArt.RowWords(p, Loc.F("Join code: {0}", v.JoinCode), tx, r, ink);
                    NetArt.RowWords(p, "copy", r.xMax - 4, r, ink, right: true);
                }
                else if (v.Arena) ArenaRow(p, r, v.People[i - code], chosen, ink, mouse, in v, ref tip, ref tipAt);
                else
                {
                    var who = v.People[i - code];
                    NetArt.Pip(p, tx - 1, ty + 1, Grade(who));
                    var x = tx + 8;

                    // A badge is a fact, so it is never dimmed; the row behind it is.
                    var badge = Badge(who);
                    var band = who.Level > 0 ? Loc.F("Lv {0}", who.Level) : null;
                    var bandW = band != null ? PixelText.Width(band, PixelArt.Body) + 5 : 0;

                    var steam = Net.Session.SteamNames.Of(who.SteamId);
                    var with = steam.Length > 0 && !string.Equals(steam, who.Name, StringComparison.Ordinal);

                    // Outside RP a name that differs from the Steam name is marked; in RP names are meant to differ.
                    var masked = with && !(Modes.GameModes.Current is Modes.Rp.RpMode);
                    // The name gets 140 pixels minus the level label and the star, so the badges
                    // after it keep their place.
                    var name = TypedText.Fit(who.Name, PixelArt.Body, 140 - bandW - (masked ? 6 : 0)) + (masked ? "*" : "");
                    var nameW = TypedText.DrawLine(p, name, PixelArt.Body, x, ty, masked && !chosen
                        ? PixelUI.Woad : ink);
                    // The tip is set while the mouse is over a name whose Steam name differs, and
                    // it is drawn after all rows so it sits on top.
                    if (with && mouse.x >= x && mouse.x < x + nameW && mouse.y >= r.y && mouse.y < r.yMax)
                    { tip = Loc.F("Steam: {0}", steam); tipAt = new Vector2Int(x, r.yMax + 1); }

                    var nx = x + nameW + 5;

                    // The rank badge, where they have one.
                    nx += RankMark(p, who, nx, r.y + (r.height - 12) / 2);

                    if (band != null) { NetArt.RowWords(p, band, nx, r, chosen ? ink : MapInk.InkLight); nx += bandW; }
                    if (badge != null) { NetArt.RowWords(p, badge, nx, r, PopupArt.Rubric); nx += PixelText.Width(badge, PixelArt.Body) + 5; }

                    // Which team they are on, when a mode has teams at all; empty in every other mode.
                    var team = Modes.Rp.FactionView.NameOf(Modes.Rp.FactionView.OfPeer(who.Peer));
                    // The team name is cut to 70 pixels; modes without teams return an empty name
                    // and nothing is drawn.
                    if (team.Length > 0) nx += TypedText.DrawLine(p, TypedText.Fit(team, PixelArt.Body, 70), PixelArt.Body, nx, NetArt.RowTextY(r), chosen ? ink : MapInk.InkLight) + 5;
                    if (who.You) nx += NetArt.RowWords(p, "you", nx, r, MapInk.InkLight) + 5;

                    // Somebody's voice says more than any number beside their name.
                    VoiceState(p, who, nx, r, ink, v.Time);

                    // The host reads "host", you read nothing, and others show their RTT, or
                    // nothing while it is still unknown.
                    var ping = who.Peer == ulong.MaxValue ? Loc.T("host")
                             : who.You ? "" : who.RttMs > 0 ? who.RttMs + " ms" : "";
                    NetArt.RowWords(p, ping, r.xMax - 4, r, ink, right: true);
                }
                // Rows are added in drawn order, so Read's index i matches list row i + Top.
                drawn.Rows.Add(r);
                y += rowH;
            }
            if (count == 0) PixelText.Draw(p, "Nobody yet.", PixelArt.Body, c.x + 14, y + 3, MapInk.InkLight);

            // The Steam-name tip, drawn over the rows.
            if (tip != null)
            {
                var tw = PixelText.Width(tip, PixelArt.Body) + 10;
                // The tip is kept two pixels inside the surface when the name sits near the right
                // edge.
                var tx = Mathf.Clamp(tipAt.x, 2, p.W - tw - 2);
                p.Slab(tx, tipAt.y, tw, 13, MapInk.Ink);
                p.Slab(tx + 1, tipAt.y + 1, tw - 2, 11, PixelUI.PaperLight);
                PixelText.Draw(p, tip, PixelArt.Body, tx + 5, tipAt.y + 2, MapInk.Ink);
            }

            // Counts the people below the visible rows; scrolling reveals them.
            if (count > shown)
                PixelText.Draw(p, Loc.F("{0} more", count - shown), PixelArt.Body, c.x, c.yMax - 50, MapInk.InkFaint, c.width - 14, PixelText.Align.Right);

            var noteY = c.yMax - 38;
            // A fresh status message takes the note's place until it expires.
            var note = v.Saying ? v.Said : NoteFor(ref v, code);
            if (!string.IsNullOrEmpty(note))
                TypedText.Draw(p, TypedText.Fit(note, PixelArt.Body, c.width - 28), PixelArt.Body, c.x + 14, noteY,
                               v.Saying ? PopupArt.Rubric : MapInk.InkLight);

            var hints = drawn.Hints;
            hints.Clear();
            // The choose hint reads Copy while the join-code row is lit.
            hints.Add(new Hint(pad ? Core.Pad.Cap(Core.PadButton.South) : "Enter", v.Menu ? "Choose" : v.Row < code ? "Copy" : "Choose", HintChoose));
            if (!v.Menu)
            {
                if (v.CanSay) hints.Add(new Hint(pad ? Core.Pad.Cap(Core.PadButton.North) : "F", "Say", HintSay));
                if (v.CanConsole) hints.Add(new Hint(pad ? Core.Pad.Cap(Core.PadButton.West) : "F10", "GM console", HintConsole));
            }
            hints.Add(new Hint(pad ? Core.Pad.Cap(Core.PadButton.East) : "Esc", "Back", HintBack));
            NetArt.Hints(p, c.x + 14, c.yMax - 22, c.width - 28, hints, drawn.Hits, mouse);

            // The menu is painted last so it covers the list behind it.
            if (v.Menu) PaintMenu(p, c, v, drawn);
        }

        /// <summary>
        /// Draws one arena row: a banner with the name on a dark plate, rank and tags after it,
        /// then the kills, deaths, damage and ping columns lined up under Paint's heads.
        /// </summary>
        static void ArenaRow(PixelPaint p, RectInt r, Person who, bool chosen, Color32 ink,
                             Vector2Int mouse, in View v, ref string tip, ref Vector2Int tipAt)
        {
            // The row's banner, with the name drawn over it.
            var band = new RectInt(r.x + 10, r.y + 1, Mathf.Min(BannerW, r.width / 2), r.height - 2);
            Modes.Brawl.Banners.Draw(p, band, who.Banner, v.Time);

            // A double gilt frame round the chosen row's banner.
            if (chosen)
            {
                // Two nested frames, one and two pixels out from the banner, mark the chosen row.
                p.Frame(band.x - 1, band.y - 1, band.width + 2, band.height + 2, PopupArt.Gilt, 0);
                p.Frame(band.x - 2, band.y - 2, band.width + 4, band.height + 4, PopupArt.GiltDark, 1);
            }

            // A name that differs from the Steam name is marked.
            var steam = Net.Session.SteamNames.Of(who.SteamId);
            var with = steam.Length > 0 && !string.Equals(steam, who.Name, StringComparison.Ordinal);
            var shown = TypedText.Fit(who.Name, PixelArt.Body, band.width - 20) + (with ? "*" : "");

            // Sat on a dark plate, so it reads over the banner.
            var nameW = TypedText.Width(shown, PixelArt.Body);
            var ty = band.y + (band.height - 10) / 2;
            // The plate is blended pixel by pixel, translucent, and nameW + 15 wide so it covers
            // both the pip and the name.
            var plate = new Color32(20, 14, 13, 160);
            for (var y = ty - 4; y < ty + 10; y++)
                for (var x = band.x + 3; x < band.x + 3 + nameW + 15; x++) p.Blend(x, y, plate);

            NetArt.Pip(p, band.x + 6, ty + 1, Grade(who));
            // A marked name is drawn in a different colour with a black second colour.
            TypedText.DrawLine(p, shown, PixelArt.Body, band.x + 13, ty, with ? new Color32(184, 204, 230, 255) : PixelUI.PaperLight, PixelUI.Black);
            if (with && mouse.x >= band.x && mouse.x < band.x + 13 + nameW && mouse.y >= r.y && mouse.y < r.yMax) { tip = Loc.F("Steam: {0}", steam); tipAt = new Vector2Int(band.x + 13, r.yMax + 1); }

            var words = new RectInt(r.x, r.y + (r.height - 16) / 2, r.width, 16);
            var x16 = band.xMax + 6;

            // The rank badge, where they have one.
            x16 += RankMark(p, who, x16, r.y + (r.height - 18) / 2, 18);

            if (who.Level > 0) x16 += NetArt.RowWords(p, Loc.F("Lv {0}", who.Level), x16, words, chosen ? ink : MapInk.InkLight) + 5;
            if ((who.Roles & PlayerRoles.Dev) != 0) x16 += NetArt.RowWords(p, "dev", x16, words, PopupArt.Rubric) + 5;
            if (who.You) x16 += NetArt.RowWords(p, "you", x16, words, MapInk.InkFaint) + 5;
            VoiceState(p, who, x16, words, ink, v.Time);

            Net.Combat.ArenaScore s = default;
            var scored = false;
            // Scores are searched by peer; a person without an entry shows dashes in the number
            // columns.
            if (v.Scores != null) foreach (var o in v.Scores) if (o.Peer == who.Peer) { s = o; scored = true; break; }

            var ping = who.Peer == ulong.MaxValue ? Loc.T("host") : who.You ? "" : who.RttMs > 0 ? who.RttMs + " ms" : "";
            NetArt.RowWords(p, scored ? s.Kills.ToString() : "--", r.xMax - 164, words, ink, right: true);
            NetArt.RowWords(p, scored ? s.Deaths.ToString() : "--", r.xMax - 130, words, ink, right: true);
            NetArt.RowWords(p, scored ? Mathf.RoundToInt(s.Damage).ToString() : "--", r.xMax - 65, words, ink, right: true);
            // When scored, the ping column shows the score's ping; otherwise it uses the same rule
            // as the plain list.
            NetArt.RowWords(p, scored ? Mathf.RoundToInt(s.Ping) + " ms" : ping, r.xMax - 4, words, ink, right: true);
        }

        /// <summary>
        /// Returns the note for the lit row: a hint on the code row, the account for a person
        /// (never your own), and in the arena the banner name in front of it.
        /// </summary>
        static string NoteFor(ref View v, int codeRows)
        {
            var i = v.Row - codeRows;
            if (i < 0 || i >= v.People.Count) return v.Row < codeRows ? Loc.T("Friends join with this code.") : null;
            var who = v.People[i];
            var account = string.IsNullOrEmpty(who.Account) || who.You ? null : who.Account;

            // In the arena the note names their banner.
            if (v.Arena)
            {
                // The banner's name goes through Loc.T and is joined to the account when there is
                // one.
                var banner = Loc.T(Modes.Brawl.Banners.At(who.Banner).Name);
                return account == null ? banner : banner + "  -  " + account;
            }

            // Otherwise, their account.
            return account;
        }

        /// <summary>
        /// The menu sits four pixels right of the list and is kept on screen vertically. For
        /// example, 4 acts give 26 + 64 + 8 = 98 pixels, plus 38 while a question is shown.
        /// </summary>
        static void PaintMenu(PixelPaint p, RectInt list, View v, Drawn drawn)
        {
            var acts = v.Acts;
            var width = 150;
            var height = 26 + acts.Count * 16 + 8 + (v.Asking ? 38 : 0);
            var c = new RectInt(list.xMax + 4, Mathf.Max(4, Mathf.Min(list.y + 10, p.H - height - 4)), width, height);
            NetArt.Sheet(p, c);
            var y = NetArt.Title(p, TypedText.Fit(v.Who.Name, PixelArt.Caps, width - 40), c);

            for (var i = 0; i < acts.Count; i++)
            {
                var r = new RectInt(c.x + 8, y, c.width - 16, 15);
                // While asking, the asked act stays lit and the rows show as inactive.
                var chosen = v.Asking ? i == v.Asked : i == v.LitAct;
                NetArt.RowGround(p, r, chosen, true, !v.Asking);
                NetArt.RowWords(p, acts[i].Label + (acts[i].Ask ? "..." : ""), r.x + 10, r, NetArt.RowInk(chosen, true));
                drawn.Acts.Add(r);
                y += 16;
            }

            if (!v.Asking) return;
            // The question repeats the act's label, for example "Kick?".
            PixelText.Draw(p, Loc.F("{0}?", acts[v.Asked].Label), PixelArt.Body, c.x + 10, y + 4, PopupArt.Rubric);
            drawn.No = new RectInt(c.x + 10, y + 16, 60, 18);
            drawn.Yes = new RectInt(c.x + 76, y + 16, 60, 18);
            // No is lit unless Yes (-2) is, so the -1 that Do sets shows No as lit.
            NetArt.Button(p, drawn.No, "No", v.LitAct != -2, true, false, false);
            NetArt.Button(p, drawn.Yes, "Yes", v.LitAct == -2, true, false, true);
        }

        // A rank badge; a dev always shows rank 25's.
        static int RankMark(PixelPaint p, Person who, int x, int y, int size = 12)
        {
            // Returns the width used, so callers can advance x; a negative rank without the dev
            // role draws nothing and returns 0.
            var dev = (who.Roles & PlayerRoles.Dev) != 0;
            if (who.Rank < 0 && !dev) return 0;
            PixelDraw.Icon(p, Modes.Brawl.Ranked.Badge(dev ? 25 : who.Rank, size), x, y, size, size, false, 0f, 0);
            return size + 4;
        }

        static string Badge(Person p)
        {
            // Only one badge shows, checked in this order: dev, admin, GM, helper.
            if ((p.Roles & PlayerRoles.Dev) != 0) return "dev";
            if ((p.Roles & PlayerRoles.Admin) != 0) return "admin";
            if ((p.Roles & PlayerRoles.Gm) != 0) return "GM";
            return (p.Roles & PlayerRoles.Helper) != 0 ? "helper" : null;
        }
    }
}
