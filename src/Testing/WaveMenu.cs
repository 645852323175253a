/*
 * Rebuilds its rows from static selections on every Step, while Paint draws them and records where
 * each selectable row landed. Rows sit in three parallel lists indexed by row number - the rows,
 * the setter each choice calls, the callback each action runs - so the three must always grow
 * together. Step reads keys and pad first, then tests the mouse against the hit areas and Start
 * button from the last Paint. Send either puts both sides into the arena or hands the foe picks
 * and skill to the begin callback.
 */
using Games;
using System;
using System.Collections.Generic;
using UI.Pixel;
using static UI.Pixel.PauseArt;
using UnityEngine;

namespace Testing {
    // The roll of fighters. Run a bout by hand: send in so many of each of this
    // place's fighters on either side, how well they fight, start. It paints a
    // page like the game's pause book - paper, a red rubric heading, the
    // choices under it - and reads the pad, the keys and the mouse.
    //
    // Used two ways. With an arena it sends both sides into the arena. Given a
    // `begin` it hands over the counts picked against the player and their
    // skill, and whatever it returns is told to the player.
    public sealed class WaveMenu : IPixelGame {
        // One group of a single kind a side can send. How many each, how well
        // they fight. Remembered across openings.
        private static int[] _foes;
        /// <summary>
        /// Each entry is an index into Counts and CountOf, not a count: 7 sends 8 fighters. Static,
        /// so picks survive reopening the menu as long as the number of kinds stays the same.
        /// </summary>
        private static int[] _friends;

        // zero first so a side can be left empty, the rest a spread
        private static readonly string[] Counts = { "0", "1", "2", "3", "4", "5", "6", "8", "10" };
        /// <summary>
        /// CountOf holds the number for each label in Counts at the same index; the two must keep
        /// the same length.
        /// </summary>
        public static readonly int[] CountOf = { 0, 1, 2, 3, 4, 5, 6, 8, 10 };

        /// <summary>
        /// Skills labels and SkillOf values pair up by index, and _skill picks both.
        /// </summary>
        private static readonly string[] Skills = { "Green", "Seasoned", "Veterans", "Masters", "Final boss" };
        // One far past normal, for the surprises nobody would see otherwise.
        public static readonly float[] SkillOf = { 0.20f, 0.45f, 0.70f, 0.95f, 2.00f };
        private static int _skill = 1;
        private readonly Arena _arena;
        /// <summary>
        /// Null in arena mode; whether it is set decides which rows Build adds, what Send does and
        /// what Paint puts in the footer.
        /// </summary>
        private readonly Func<int[], float, string> _begin;

        public int Width => 340;
        public int Height => 250;
        public bool Done { get; private set; }
        public bool UsesMouse => true;

        /// <summary>
        /// Arena mode: kind names come from the arena and there is no begin callback.
        /// </summary>
        public WaveMenu(Arena arena)
            : this(arena, KindNames(arena), null) {
        }

        // A bout the campaign keeps running, given the kinds and their counts
        // and the rating to gather them up. A non-empty return is told to the
        // player; null closes the menu.
        public WaveMenu(string[] kinds, Func<int[], float, string> start)
            : this(null, kinds, start) {
        }

        /// <summary>
        /// _rows, _turn and _choose each get one entry per row from Heading, Choice and Action, so
        /// index i in the last two belongs to _rows[i].
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        private readonly List<Action<int>> _turn = new List<Action<int>>();
        private readonly List<Action> _choose = new List<Action>();
        private readonly List<RowHit> _hits = new List<RowHit>();
        private readonly string[] _names;
        /// <summary>
        /// Starts at 1 because Build always puts a heading at row 0.
        /// </summary>
        private int _row = 1;
        /// <summary>
        /// True while the Start button has the focus instead of a row; the focused row is then
        /// drawn unselected.
        /// </summary>
        private bool _onStart;
        private RectInt _listAt;
        private RectInt _start;
        private int _scroll;
        private PixelPaint _paint;
        private PixelPaint _list;
        /// <summary>
        /// Counts Steps, so the first Step only builds and input is read from the second on.
        /// </summary>
        private int _frames;
        /// <summary>
        /// Once set, this message stays in the note line for as long as this menu lives, ahead of
        /// any row's note.
        /// </summary>
        private string _said;

        private WaveMenu(Arena arena, string[] names, Func<int[], float, string> start) {
            _arena = arena;
            _names = names;
            _begin = start;
            var n = names != null ? names.Length : 0;
            // Kept picks are reset to zeros only when there are none yet or the number of kinds
            // has changed.
            if (_foes == null || _foes.Length != n) {
                _foes = new int[n];
                _friends = new int[n];
            }
        }

        // The name of each kind of fighter the arena knows; none without an arena.
        public static string[] KindNames(Arena arena) {
            if (arena == null) {
                return null;
            }
            // A missing kind keeps its slot with an empty name, so indexes still match
            // arena.kinds, which Send indexes by the same k.
            var names = new string[arena.kinds.Length];
            for (var i = 0; i < names.Length; i++) {
                names[i] = arena.kinds[i] != null ? arena.kinds[i].name : "";
            }
            return names;
        }

        /// <summary>
        /// Runs every Step, so each row's Chosen is read back from the static picks after a setter
        /// has written them. Campaign mode leaves out the friends section and the arena-only
        /// actions, so rows sit at other indexes there.
        /// </summary>
        private void Build() {
            _rows.Clear();
            _turn.Clear();
            _choose.Clear();

            Heading("Against you");
            for (var k = 0; k < _foes.Length; k++) {
                var kind = k;
                Choice(_names[k], "How many to send in against you.", Counts, _foes[k], v => _foes[kind] = v);
            }
            if (_begin == null) {
                Heading("On your side");
                for (var k = 0; k < _friends.Length; k++) {
                    var kind = k;
                    Choice(_names[k], "How many to fight beside you - they go for anyone set against you.",
                        Counts, _friends[k], v => _friends[kind] = v);
                }
            }

            Heading("Their skill");
            Choice("Their skill", "How well every one of them fights.", Skills, _skill, v => _skill = v);

            if (_begin == null) {
                Action("Send them in", "Both sides come in at their gates.", Send);
                Action("Clear the yard", "Everyone in the yard is taken out, the dead too.", () => {
                    _arena.Clear();
                    _said = TestText.T("The yard is empty.");
                });
            }
            Action("Close", null, () => Done = true);
        }

        private void Heading(string label) {
            _rows.Add(new Row { Kind = RowKind.Heading, Label = TestText.T(label) });
            _turn.Add(null);
            _choose.Add(null);
        }

        private void Choice(string label, string note, string[] options, int chosen, Action<int> turn) {
            var done = new string[options.Length];
            for (var i = 0; i < options.Length; i++) {
                done[i] = TestText.T(options[i]);
            }
            _rows.Add(new Row { Kind = RowKind.Choice, Label = TestText.T(label), Note = TestText.T(note),
                Options = done, Chosen = chosen });
            _turn.Add(turn);
            _choose.Add(null);
        }

        private void Action(string label, string note, Action choose) {
            _rows.Add(new Row { Kind = RowKind.Action, Label = TestText.T(label), Note = note != null ? TestText.T(note) : null });
            _turn.Add(null);
            _choose.Add(choose);
        }

        private string StartNote => TestText.T(_begin != null
            ? "Into the arena, against those picked."
            : "Both sides come in at their gates.");

        /// <summary>
        /// Campaign mode passes a copy of the foe picks, which are indexes into CountOf, with the
        /// chosen SkillOf value; a non-null answer keeps the menu open as a message, null closes it
        /// with a slide sound.
        /// </summary>
        private void Send() {
            if (_begin != null) {
                // the reason rides it back, so when nothing was picked the
                // player is not left looking at a menu that did nothing
                var reason = _begin((int[])_foes.Clone(), SkillOf[_skill]);
                if (reason != null) {
                    _said = TestText.T(reason);
                    return;
                }
                Audio.GameSounds.UI("UI/Paper/Slide", 0.8f, 1f);
                Done = true;
                return;
            }
            // Arena mode sends every kind on both sides, zeros included, and totals them: foes {2,
            // 0} and friends {1, 0} send 2 and 1 of the first kind, so any is 3 and the note reads
            // Sent in: 3.
            var any = 0;
            for (var k = 0; k < _foes.Length; k++) {
                _arena.Send(_arena.kinds[k], CountOf[_foes[k]], Arena.Side.Foes, SkillOf[_skill]);
                _arena.Send(_arena.kinds[k], CountOf[_friends[k]], Arena.Side.Friends, SkillOf[_skill]);
                any += CountOf[_foes[k]] + CountOf[_friends[k]];
            }
            // With nobody sent the menu stays open and says so.
            if (any == 0) {
                _said = TestText.T("Nobody is set to go in.");
                return;
            }
            _said = TestText.F("Sent in: {0}", any);
            Done = true;
        }

        public void Step(float dt, in GameInput input) {
            // No names, or arena mode without an arena, leaves nothing to run, so the menu closes
            // at once.
            if (_names == null || (_begin == null && _arena == null)) {
                Done = true;
                return;
            }

            Build();
            if (++_frames < 2) {
                return;
            }

            // Back closes before anything else is read, even with Start focused.
            if (input.Back) {
                Done = true;
                return;
            }
            // Tab sends from anywhere, moving the focus to Start first.
            if (input.Pressed(GameKey.Tab)) {
                _onStart = true;
                Send();
                return;
            }
            if (input.Up) {
                Move(-1);
            }
            if (input.Down) {
                Move(+1);
            }
            // Left and right only change a choice; with Start focused they do nothing.
            if (!_onStart) {
                if (input.Left) {
                    Turn(-1);
                }
                if (input.Right) {
                    Turn(+1);
                }
            }
            if (input.Confirm) {
                if (_onStart) {
                    Send();
                    return;
                }
                // Confirm on an action row runs it; on a choice or heading _choose is null and
                // nothing happens.
                if (_choose[_row] != null) {
                    _choose[_row]();
                }
            }

            // _start has zero width until the first Paint, which keeps the mouse off the button
            // before then.
            var overStart = _start.width > 0 && _start.Contains(input.Mouse);
            if (overStart && input.Click) {
                _onStart = true;
                Send();
                return;
            }
            if (input.MouseMoved && overStart) {
                _onStart = true;
            }
            // Hovering a row only moves the focus to it. A click also acts: on its left area it
            // turns down, on its right area up, on an action it runs it, and anywhere else on a
            // choice it turns up one.
            if (input.MouseMoved || input.Click) {
                foreach (var hit in _hits) {
                    if (!hit.All.Contains(input.Mouse)) {
                        continue;
                    }
                    _row = hit.Row;
                    _onStart = false;
                    if (!input.Click) {
                        break;
                    }
                    if (hit.Left.width > 0 && hit.Left.Contains(input.Mouse)) {
                        Turn(-1);
                    } else if (hit.Right.width > 0 && hit.Right.Contains(input.Mouse)) {
                        Turn(+1);
                    } else if (_choose[_row] != null) {
                        _choose[_row]();
                    } else {
                        Turn(+1);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Focus goes round through the selectable rows and Start: past either end of the rows it
        /// lands on Start, and from Start down goes to the first selectable row, up to the last.
        /// </summary>
        private void Move(int by) {
            if (_onStart) {
                _onStart = false;
                _row = by > 0 ? First() : Last();
                Sound();
                return;
            }
            var next = _row;
            for (var d = 0; d < _rows.Count; d++) {
                next += by;
                if (next < 0 || next >= _rows.Count) {
                    _onStart = true;
                    Sound();
                    return;
                }
                if (!_rows[next].Selectable) {
                    continue;
                }
                _row = next;
                Sound();
                return;
            }
        }

        private int First() {
            for (var i = 0; i < _rows.Count; i++) {
                if (_rows[i].Selectable) {
                    return i;
                }
            }
            // Falls back to row 0 when no row is selectable.
            return 0;
        }

        private int Last() {
            for (var i = _rows.Count - 1; i >= 0; i--) {
                if (_rows[i].Selectable) {
                    return i;
                }
            }
            return 0;
        }

        private static void Sound() {
            Audio.GameSounds.UI("UI/Paper/Slide", 0.25f, 1f);
        }

        /// <summary>
        /// Clamps rather than wrapping: right on the last option, 10 or Final boss, does nothing
        /// and plays no sound.
        /// </summary>
        private void Turn(int by) {
            var row = _rows[_row];
            if (_turn[_row] == null || row.Options == null) {
                return;
            }
            var next = Mathf.Clamp(row.Chosen + by, 0, row.Options.Length - 1);
            if (next == row.Chosen) {
                return;
            }
            _turn[_row](next);
            Audio.GameSounds.UI("UI/Paper/Slide", 0.4f, 1f);
        }

        // What one row needs, in screen pixels, so the list can scroll and the
        // hit areas can be built where they land after it has.
        private int RowHeight(int i) {
            // A heading takes 14 pixels at the top of the list and 20 further down; every other
            // row takes 15.
            if (_rows[i].Kind == RowKind.Heading) {
                return i == 0 ? 14 : 20;
            }
            return 15;
        }

        /// <summary>
        /// Builds if Step has not yet, so there are rows to draw on the first frame.
        /// </summary>
        public PixelPaint Paint() {
            if (_rows.Count == 0) {
                Build();
            }

            var pad = MenuInput.Pad;
            var ps = MenuInput.Kind == MenuInput.PadKind.PlayStation;
            var p = PixelPaint.Fresh(ref _paint, Width, Height);

            var page = new RectInt(4, 4, Width - 8, Height - 8);
            PauseArt.PaperAt(p, page);

            var heading = TestText.T("The roll of fighters");
            PixelText.Draw(p, heading, PixelArt.Caps, page.x + 14, page.y + 9, PopupArt.Rubric);
            var headWidth = PixelText.Width(heading, PixelArt.Caps);
            p.HLine(page.x + 20 + headWidth, page.y + 15, page.width - 40 - headWidth, MapInk.InkFaint);

            // The choices scroll between the heading and the note, the way
            // the pause book's panes do.
            _listAt = new RectInt(page.x + 10, page.y + 26, page.width - 20, page.height - 26 - 44);

            // scroll so the chosen row is in view, the same way the pause covers scrolls a card
            var chosenY = 0;
            // With _row 5 after rows of 14, 15, 15, 20 and 15, chosenY is 79; the list scrolls
            // just enough to keep 20 pixels above that row and 15 below it in view, then is
            // clamped to the content's height.
            var totalH = 0;
            for (var i = 0; i < _rows.Count; i++) {
                if (i < _row) {
                    chosenY += RowHeight(i);
                }
                totalH += RowHeight(i);
            }
            if (chosenY - 20 < _scroll) {
                _scroll = chosenY - 20;
            } else if (chosenY + 15 > _scroll + _listAt.height) {
                _scroll = chosenY + 15 - _listAt.height;
            }
            _scroll = Mathf.Clamp(_scroll, 0, Mathf.Max(0, totalH - _listAt.height));

            // The rows are drawn on their own canvas so anything past the window is cut off, then
            // copied onto the page with transparent pixels skipped.
            var list = PixelPaint.Fresh(ref _list, _listAt.width, _listAt.height);
            _hits.Clear();

            var y = -_scroll;
            for (var i = 0; i < _rows.Count; i++) {
                var height = RowHeight(i);
                // Only rows overlapping the window are drawn and get hit areas, so a row scrolled
                // out cannot be clicked.
                if (y + height > 0 && y < _listAt.height) {
                    var hit = PauseArt.RowAt(list, _rows[i], i == _row && !_onStart, y, i == 0, pad, ps);
                    hit.Row = i;
                    // Moved from list pixels into page pixels, the same space _start is kept in.
                    hit.All = Shift(hit.All);
                    hit.Left = Shift(hit.Left);
                    hit.Right = Shift(hit.Right);
                    if (_rows[i].Selectable) {
                        _hits.Add(hit);
                    }
                }
                y += height;
            }

            for (var ly = 0; ly < list.H; ly++) {
                for (var lx = 0; lx < list.W; lx++) {
                    var px = list.Px[ly * list.W + lx];
                    if (px.a > 0) {
                        p.Set(_listAt.x + lx, _listAt.y + ly, px);
                    }
                }
            }

            var noteAt = _listAt.yMax + 5;
            p.HLine(page.x + 14, noteAt - 2, page.width - 28, MapInk.InkFaint);
            // A message from _said wins, then the Start note while Start has focus, then the
            // focused row's note.
            var note = _said ?? (_onStart ? StartNote : _row < _rows.Count ? _rows[_row].Note : null);
            if (!string.IsNullOrEmpty(note)) {
                PixelText.Draw(p, note, PixelArt.Body, page.x + 14, noteAt + 2,
                    _said != null ? PopupArt.Rubric : MapInk.InkLight, page.width - 28);
            }
            // Arena mode shows how many stand in the yard; campaign mode shows the key hints
            // instead.
            if (_begin == null) {
                PixelText.Draw(p, TestText.F("In the yard now: {0}",
                        _arena != null ? _arena.Standing : 0),
                    PixelArt.Body, page.x + 14, page.yMax - 14, MapInk.InkLight);
            } else {
                Hints(p, page.x + 14, page.yMax - 16, pad, ps);
            }

            var go = TestText.T("Start");
            var goW = PixelText.Width(go, PixelArt.Caps) + 16;
            _start = new RectInt(page.xMax - 14 - goW, page.yMax - 19, goW, 15);
            if (_onStart) {
                p.Slab(_start.x, _start.y, _start.width, _start.height, MapInk.Ink);
                p.Slab(_start.x + 1, _start.y + 1, _start.width - 2, _start.height - 2, PopupArt.Rubric);
                PixelText.Draw(p, go, PixelArt.Caps, _start.x + 8, _start.y + 3, PixelUI.PaperLight);
            } else {
                p.Frame(_start.x, _start.y, _start.width, _start.height, MapInk.InkLight);
                PixelText.Draw(p, go, PixelArt.Caps, _start.x + 8, _start.y + 3, MapInk.InkLight);
            }
            // The key that sends, the pad's north button or Tab, is drawn just left of the button.
            var startKeyW = pad ? PauseArt.GlyphWidth(Glyph.North, false) : PauseArt.KeyCapWidth("Tab");
            if (pad) {
                PauseArt.PadGlyph(p, _start.x - startKeyW - 4, _start.y + 1, Glyph.North, false, ps, false, false);
            } else {
                PauseArt.KeyCap(p, _start.x - startKeyW - 4, _start.y + 1, "Tab", false);
            }
            return p;
        }

        /// <summary>
        /// Each glyph or key cap returns its drawn width, which moves x on by that plus a gap.
        /// </summary>
        private static void Hints(PixelPaint p, int x, int y, bool pad, bool ps) {
            if (pad) {
                x += PauseArt.PadGlyph(p, x, y, Glyph.Left, false, ps, false, false) + 3;
            } else {
                x += PauseArt.KeyCap(p, x, y, "Left Right", false) + 3;
            }
            var turn = TestText.T("Change");
            PixelText.Draw(p, turn, PixelArt.Body, x, y + 2, MapInk.InkLight);
            x += PixelText.Width(turn, PixelArt.Body) + 10;

            if (pad) {
                x += PauseArt.PadGlyph(p, x, y, Glyph.East, false, ps, false, false) + 3;
            } else {
                x += PauseArt.KeyCap(p, x, y, "Esc", false) + 3;
            }
            PixelText.Draw(p, TestText.T("Close"), PixelArt.Body, x, y + 2, MapInk.InkLight);
        }

        /// <summary>
        /// An empty rect is left at zero so the width checks in Step still treat it as no area.
        /// </summary>
        private RectInt Shift(RectInt r) {
            return r.width == 0 ? r : new RectInt(r.x + _listAt.x, r.y + _listAt.y, r.width, r.height);
        }
    }
}
