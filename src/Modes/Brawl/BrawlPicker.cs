/*
 * Runs a modal picker for brawl mode with three panels: a scrolling eight-column grid of weapons,
 * a scrolling list of armour and a fight button, shown through PixelGameHost by Open. Step reads
 * keys and pad, moving a lit cursor between the panels by _panel, then lets Mouse override it;
 * Take commits the lit entry. Fight passes the committed weapon and armour to BrawlMode.Pick,
 * keeps the armour in the static _saved and ends the picker through Done. Paint redraws the whole
 * sheet and rebuilds the rectangles _grid, _list and _fight, so Mouse hit-tests against the layout
 * of the most recent Paint.
 */
using System.Collections.Generic;
using Core;
using Games;
using UI.Pixel;
using UnityEngine;

namespace Modes.Brawl
{
    // Pick what you fight with: a weapon from a grid and armour from a list.
    public sealed class BrawlPicker : IPixelGame
    {
        /// <summary>
        /// The sheet's size in pixels; Paint draws everything inside it with a 4-pixel margin.
        /// </summary>
        public int Width => 380;
        public int Height => 250;
        public bool Done { get; private set; }
        public bool UsesMouse => true;

        /// <summary>
        /// With 8 columns of 26-pixel cells and 6 visible rows, the grid area is 208 by 156 pixels.
        /// </summary>
        private const int Columns = 8;
        private const int Cell = 26;
        // Weapons scroll by rows, armour by lines.
        private const int VisibleRows = 6;
        /// <summary>
        /// With 14 lines of 11 pixels, the list is 154 pixels tall; VisibleList also serves as the
        /// 14-pixel side margin for the title, rules and footer.
        /// </summary>
        private const int ListRow = 11;
        private const int VisibleList = 14;

        // 0 weapons, 1 armour, 2 the fight button.
        private int _panel;
        /// <summary>
        /// The lit fields are where the cursor stands; _weapon and _harness are the entries
        /// committed by Take and passed on by Fight.
        /// </summary>
        private int _litWeapon;
        private int _litHarness;
        private int _weapon;
        private int _harness;
        /// <summary>
        /// These are the first grid row and list line shown; Grid and List pull them so the lit
        /// entry stays in view, and the mouse wheel moves them.
        /// </summary>
        private int _gridTop;
        private int _listTop;
        private int _frames;
        // Each weapon's face is worked once and kept, with its turn.
        private readonly Dictionary<int, PixelPaint> _icons = new Dictionary<int, PixelPaint>();
        private readonly Dictionary<int, float> _turns = new Dictionary<int, float>();
        private PixelPaint _paint;
        private RectInt _grid;
        private RectInt _list;
        private RectInt _fight;

        /// <summary>
        /// This is the picker Open showed, kept so that Close can end it from outside.
        /// </summary>
        private static BrawlPicker _shown;
        // The armour last saved, which the picker opens on again.
        private static int _saved = 7;

        public static void Open()
        {
            // While the host already shows a game, the call does nothing, so a second picker is
            // never stacked.
            if (PixelGameHost.IsOpen) return;
            _shown = new BrawlPicker();
            PixelGameHost.Show(_shown);
        }

        public static void Close()
        {
            // With no picker open, this only clears the null.
            if (_shown != null) _shown.Done = true;
            _shown = null;
        }

        /// <summary>
        /// Clears _shown and the saved armour at subsystem registration so a closed picker does
        /// not carry over into the next play session when statics are not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { _shown = null; _saved = 7; }

        private BrawlPicker()
        {
            // The cursor opens on the weapon last picked, or the first, and the armour last saved.
            _weapon = _litWeapon = BrawlMode.Weapon >= 0 ? BrawlMode.Weapon : 0;
            _harness = _litHarness = _saved;
        }

        /// <summary>
        /// This is a ceiling division; for example, 20 weapons gives (20 + 7) / 8 = 3 rows, the
        /// last holding 4.
        /// </summary>
        private static int Rows => (BrawlKit.Weapons.Length + Columns - 1) / Columns;
        /// <summary>
        /// The count depends on whether the local player holds the Dev role, so it is read each
        /// time rather than stored.
        /// </summary>
        private static int HarnessCount => BrawlKit.HarnessesFor(Net.Admin.GmNet.LocalRoles.HasFlag(Net.Wire.PlayerRoles.Dev));

        public void Step(float dt, in GameInput input)
        {
            // The first frame is skipped, so the press that opened it is not
            // read here.
            if (++_frames < 2) return;
            // Back leaves without picking, while Tab or the pad's north button fights at once from
            // any panel.
            if (input.Back) { Done = true; return; }
            if (input.Pressed(GameKey.Tab) || input.Pressed(GameKey.PadNorth)) { Fight(); return; }

            // Each direction that is set this frame makes its own move and plays its own sound.
            if (input.Left) Move(-1, 0);
            if (input.Right) Move(1, 0);
            if (input.Up) Move(0, -1);
            if (input.Down) Move(0, 1);
            if (input.Confirm) Take();

            // Mouse runs after the keys, so a mouse move in the same frame has the last word on
            // the cursor.
            Mouse(input);
        }

        /// <summary>
        /// The grid's right edge or last weapon leads to the list, moving down past the last row
        /// leads to the button, moving left from the list returns to the grid, and moving down from
        /// the last armour reaches the button.
        /// </summary>
        private void Move(int dx, int dy)
        {
            switch (_panel)
            {
                case 0:
                    int col = _litWeapon % Columns;
                    int row = _litWeapon / Columns;
                    // Right off the end of a row goes to the armour list.
                    if (dx > 0 && (col == Columns - 1 || _litWeapon == BrawlKit.Weapons.Length - 1)) { _panel = 1; break; }
                    col = Mathf.Clamp(col + dx, 0, Columns - 1);
                    row += dy;
                    // Only moving down past the last row reaches the button; moving up from row 0
                    // is clamped back to row 0.
                    if (row >= Rows) { _panel = 2; break; }
                    // The clamp to the last weapon handles a short last row; for example, with 20
                    // weapons, moving down from index 13 (row 1, column 5) gives 2 × 8 + 5 = 21,
                    // which is clamped to 19.
                    _litWeapon = Mathf.Clamp(Mathf.Clamp(row, 0, Rows - 1) * Columns + col, 0, BrawlKit.Weapons.Length - 1);
                    break;
                case 1:
                    if (dx < 0) { _panel = 0; break; }
                    if (dy > 0 && _litHarness == HarnessCount - 1) { _panel = 2; break; }
                    _litHarness = Mathf.Clamp(_litHarness + dy, 0, HarnessCount - 1);
                    break;
                default:
                    // From the button, moving up goes to the armour and moving left to the
                    // weapons; moving right or down leaves it there.
                    if (dy < 0 || dx < 0) _panel = dx >= 0 ? 1 : 0;
                    break;
            }
            // The sound plays even when the move changed nothing.
            Sound(0.25f);
        }

        private void Take()
        {
            switch (_panel)
            {
                case 0: _weapon = _litWeapon; break;
                case 1: _harness = _litHarness; break;
                // On the button Take fights instead, and it returns before its own sound because
                // Fight plays a louder one.
                default: Fight(); return;
            }
            Sound(0.4f);
        }

        private void Fight()
        {
            // The armour goes into _saved so the next picker opens on it; the constructor takes
            // the weapon from BrawlMode.Weapon instead.
            BrawlMode.Pick(_weapon, _saved = _harness);
            Audio.GameSounds.UI("UI/Paper/Slide", 0.8f, 1f);
            Done = true;
        }

        private void Mouse(in GameInput input)
        {
            Vector2Int m = input.Mouse;
            if (_grid.Contains(m))
            {
                int col = (m.x - _grid.x) / Cell;
                // The index comes from the pointer's offset in whole cells plus _gridTop; for
                // example, a pointer 60 pixels right and 30 down with _gridTop 1 is column 2, row
                // 2, so the index is 2 × 8 + 2 = 18.
                int i = (_gridTop + (m.y - _grid.y) / Cell) * Columns + col;
                // Rolling the wheel forward scrolls toward the top, and the range stops at the
                // last full page, or at 0 when every row fits; Grid moves the view back on the
                // next Paint if this hides the lit weapon.
                if (input.Wheel != 0) _gridTop = Mathf.Clamp(_gridTop - input.Wheel, 0, Mathf.Max(0, Rows - VisibleRows));
                // Hover is read only when the mouse moved or clicked, so a still pointer does not
                // undo cursor moves from the keys.
                if (col < Columns && i < BrawlKit.Weapons.Length && (input.MouseMoved || input.Click))
                { _panel = 0; _litWeapon = i; if (input.Click) Take(); }
            }
            else if (_list.Contains(m))
            {
                // Lines are counted down from _listTop in 11-pixel steps.
                int h = _listTop + (m.y - _list.y) / ListRow;
                if (input.Wheel != 0) _listTop = Mathf.Clamp(_listTop - input.Wheel, 0, Mathf.Max(0, HarnessCount - VisibleList));
                if (h < HarnessCount && (input.MouseMoved || input.Click))
                { _panel = 1; _litHarness = h; if (input.Click) Take(); }
            }
            else if (_fight.Contains(m) && (input.MouseMoved || input.Click))
            {
                _panel = 2;
                if (input.Click) Fight();
            }
        }

        private static void Sound(float volume) => Audio.GameSounds.UI("UI/Paper/Slide", volume, 1f);

        public PixelPaint Paint()
        {
            PixelPaint p = PixelPaint.Fresh(ref _paint, Width, Height);
            RectInt sheet = new RectInt(4, 4, Width - 8, Height - 8);
            PauseArt.PaperAt(p, sheet);
            PixelText.Draw(p, "Weapon and armour", PixelArt.Caps, sheet.x + VisibleList, sheet.y + 9,
                PopupArt.Rubric, 0, PixelText.Align.Left);
            int w = PixelText.Width("Weapon and armour", PixelArt.Caps);
            p.HLine(sheet.x + VisibleList + 6 + w, sheet.y + 15, sheet.width - VisibleList * 2 - 12 - w, MapInk.InkFaint);

            // These rectangles are rebuilt on every paint and are the hit areas that Mouse reads;
            // the list fills the width between a 14-pixel gap after the grid and a 12-pixel right
            // margin.
            _grid = new RectInt(sheet.x + 12, sheet.y + 40, Columns * Cell, VisibleRows * Cell);
            _list = new RectInt(_grid.xMax + VisibleList, _grid.y, sheet.xMax - 12 - (_grid.xMax + VisibleList), VisibleList * ListRow);
            Heading(p, "Weapon", _grid.x, _grid.y - 12, _panel == 0);
            Heading(p, "Armour", _list.x, _list.y - 12, _panel == 1);

            Grid(p);
            List(p);

            // The chosen weapon's name beneath the grid.
            PixelText.Draw(p, BrawlKit.WeaponName(_weapon), PixelArt.Body, _grid.x, _grid.yMax + 5,
                MapInk.Ink, _grid.width, PixelText.Align.Left);

            Foot(p, sheet);
            return p;
        }

        private static void Heading(PixelPaint p, string s, int x, int y, bool lit)
            => PixelText.Draw(p, s, PixelArt.Caps, x, y, lit ? PopupArt.Rubric : MapInk.InkLight,
                0, PixelText.Align.Left);

        private void Grid(PixelPaint p)
        {
            int litRow = _litWeapon / Columns;
            // The view follows the lit row; for example, lit weapon 50 is on row 6, so with
            // _gridTop 0 and 6 rows shown, _gridTop becomes 1.
            if (litRow < _gridTop) _gridTop = litRow;
            else if (litRow >= _gridTop + VisibleRows) _gridTop = litRow - VisibleRows + 1;

            for (int r = 0; r < VisibleRows; r++)
            for (int c = 0; c < Columns; c++)
            {
                int i = (_gridTop + r) * Columns + c;
                // The break ends only this row, but every later row has larger indices, so nothing
                // more is drawn.
                if (i >= BrawlKit.Weapons.Length) break;
                int x = _grid.x + c * Cell, y = _grid.y + r * Cell;
                // The highlight shows only while the grid has focus; the worn weapon gets a second
                // inner frame to thicken its border.
                bool lit = _panel == 0 && i == _litWeapon;
                bool worn = i == _weapon;

                if (lit) p.Slab(x + 1, y + 1, Cell - 2, Cell - 2, PopupArt.GiltDark, 1);
                p.Frame(x + 1, y + 1, Cell - 2, Cell - 2, worn ? PopupArt.Rubric : MapInk.InkFaint, 1);
                if (worn) p.Frame(x + 2, y + 2, Cell - 4, Cell - 4, PopupArt.Rubric, 1);

                // The weapon's sprite, turned by its own tilt; two letters of
                // its name when it has none.
                var face = Icon(i, out float turn);
                if (face != null) PixelDraw.Icon(p, face, x + 3, y + 3, Cell - 6, Cell - 6, false, turn);
                else PixelText.Draw(p, BrawlKit.Weapons[i].Substring(0, 2), PixelArt.Body,
                    x + 6, y + 8, MapInk.InkLight, 0, PixelText.Align.Left);
            }

            // Short marks above or below the grid show that more rows are hidden that way.
            if (_gridTop > 0) p.HLine(_grid.xMax - 6, _grid.y - 3, 5, MapInk.InkLight);
            if (_gridTop + VisibleRows < Rows) p.HLine(_grid.xMax - 6, _grid.yMax + 1, 5, MapInk.InkLight);

            // The lit weapon's name above the grid's right edge.
            if (_panel == 0)
            {
                string name = BrawlKit.WeaponName(_litWeapon);
                int nw = PixelText.Width(name, PixelArt.Body);
                PixelText.Draw(p, name, PixelArt.Body, _grid.xMax - nw, _grid.y - 12, MapInk.InkLight,
                    0, PixelText.Align.Left);
            }
        }

        // The face of a weapon, worked once; the turn goes with it.
        private PixelPaint Icon(int i, out float turn)
        {
            // A null face is cached as well, so a weapon with no sprite is looked up only once and
            // then keeps its two-letter label.
            if (_icons.TryGetValue(i, out var face))
            {
                turn = _turns.TryGetValue(i, out float t) ? t : -45f;
                return face;
            }
            Sprite s = BrawlKit.IconOf(i, out turn);
            face = s != null ? PixelUI.Pixels(s) : null;
            _icons[i] = face;
            _turns[i] = turn;
            return face;
        }

        private void List(PixelPaint p)
        {
            // This follows the lit armour the same way Grid follows the lit weapon.
            if (_litHarness < _listTop) _listTop = _litHarness;
            else if (_litHarness >= _listTop + VisibleList) _listTop = _litHarness - VisibleList + 1;

            for (int r = 0; r < VisibleList; r++)
            {
                int i = _listTop + r;
                if (i >= HarnessCount) break;
                int y = _list.y + r * ListRow;
                bool lit = _panel == 1 && i == _litHarness;
                bool worn = i == _harness;
                if (lit) p.Slab(_list.x, y, _list.width, 10, PopupArt.GiltDark, 1);
                // A small square marks the armour that is worn.
                if (worn) p.Fill(_list.x + 2, y + 4, 3, 3, PopupArt.Rubric);
                // The colour chosen puts lit first, then worn, then plain.
                PixelText.Draw(p, BrawlKit.Harnesses[i].Name, PixelArt.Body, _list.x + 8, y + 1,
                    lit ? PixelUI.PaperLight : worn ? PopupArt.Rubric : MapInk.Ink,
                    _list.width - 10, PixelText.Align.Left);
            }
            if (_listTop > 0) p.HLine(_list.xMax - 6, _list.y - 3, 5, MapInk.InkLight);
            if (_listTop + VisibleList < HarnessCount) p.HLine(_list.xMax - 6, _list.yMax + 1, 5, MapInk.InkLight);
        }

        private void Foot(PixelPaint p, RectInt sheet)
        {
            bool pad = MenuInput.Pad;
            bool ps = MenuInput.Kind == MenuInput.PadKind.PlayStation;
            int y = sheet.yMax - 19;
            p.HLine(sheet.x + VisibleList, y - 5, sheet.width - VisibleList * 2, MapInk.InkFaint);

            // The label depends on whether BrawlMode.Weapon is still negative: "Fight" when it is,
            // otherwise "Save for respawn".
            string fight = BrawlMode.Weapon < 0 ? "Fight" : "Save for respawn";
            int bw = PixelText.Width(fight, PixelArt.Caps) + 16;
            // The button is right-aligned, 16 pixels wider than its text, and its rectangle is
            // kept for Mouse.
            _fight = new RectInt(sheet.xMax - VisibleList - bw, y, bw, 15);
            if (_panel == 2)
            {
                p.Slab(_fight.x, _fight.y, _fight.width, _fight.height, MapInk.Ink, 1);
                p.Slab(_fight.x + 1, _fight.y + 1, _fight.width - 2, _fight.height - 2, PopupArt.Rubric, 1);
                PixelText.Draw(p, fight, PixelArt.Caps, _fight.x + 8, _fight.y + 3, PixelUI.PaperLight,
                    0, PixelText.Align.Left);
            }
            else
            {
                p.Frame(_fight.x, _fight.y, _fight.width, _fight.height, MapInk.InkLight, 1);
                PixelText.Draw(p, fight, PixelArt.Caps, _fight.x + 8, _fight.y + 3, MapInk.InkLight,
                    0, PixelText.Align.Left);
            }

            // The Tab or north-button hint sits 4 pixels left of the button, so its width is
            // measured first.
            int fw = pad ? PauseArt.GlyphWidth(PauseArt.Glyph.North, false) : PauseArt.KeyCapWidth("Tab");
            if (pad) PauseArt.PadGlyph(p, _fight.x - fw - 4, _fight.y + 1, PauseArt.Glyph.North, false, ps);
            else PauseArt.KeyCap(p, _fight.x - fw - 4, _fight.y + 1, "Tab", false);

            int x = sheet.x + VisibleList;
            // Each glyph or key draw returns its width, which advances x along the footer's hint
            // line.
            if (pad) x += PauseArt.PadGlyph(p, x, y, PauseArt.Glyph.South, false, ps) + 3;
            else x += PauseArt.KeyCap(p, x, y, "Enter", false) + 3;
            PixelText.Draw(p, "Choose", PixelArt.Body, x, y + 2, MapInk.InkLight, 0, PixelText.Align.Left);
            x += PixelText.Width("Choose", PixelArt.Body) + 10;
            if (pad) x += PauseArt.PadGlyph(p, x, y, PauseArt.Glyph.East, false, ps) + 3;
            else x += PauseArt.KeyCap(p, x, y, "Esc", false) + 3;
            PixelText.Draw(p, "Close", PixelArt.Body, x, y + 2, MapInk.InkLight, 0, PixelText.Align.Left);
        }
    }
}
