/*
 * Draws the panels of the loadout screen into a PixelPaint: a preview figure, the column of saved
 * sets with its action buttons, the header with the set name and a points bar, the tab strip, and
 * the armour page of choice tiles. While drawing, each method also stores hit rectangles such as
 * _figureBox, _turnLeft, _savedBox, _actions, _nameRect, _tabRects, _rowRects and _tiles. Input
 * handling reads these, so they reflect the last frame drawn. Scroll offsets (_savedTop, _armTop,
 * _rowTop) are also settled during drawing: when _follow is set they move to keep the lit entry in
 * view, then they are clamped to a valid range. ScrollRow moves a row's offset with the mouse
 * wheel, using the line counts that ArmourPage stored in _rowLines.
 */
using System.Collections.Generic;
using System.Linq;
using UI.Pixel;
using UnityEngine;
using static Core.Loc;

namespace Modes.Brawl
{
    public sealed partial class LoadoutScreen : Games.IPixelGame, Games.IPixelFullScreen
    {
        /// <summary>
        /// Returns null if the index is outside BrawlKit.Shields, the prefab is missing, or it has
        /// no Shield with a front sprite. The face is painted with the shown set's arms only when
        /// the shield can take heraldry, its edge is not Uncovered and the set has arms. Otherwise
        /// BucklerLook paints it when it accepts this shield, and in any other case the plain front
        /// is used. The chosen face is then combined with the edge by ShieldWear.Faced.
        /// </summary>
        Sprite ShieldPicture(int s)
        {
            var prefab = s >= 0 && s < BrawlKit.Shields.Length ? Saving.Content.Prefab("thing/" + BrawlKit.Shields[s]) : null;
            var look = prefab != null ? prefab.GetComponentInChildren<Player.Shield>(true) : null;
            if (look == null || look.front == null)
                return null;
            var edge = Points.EdgeOf(Shown);
            var face =
                Heraldry.Paintable(look)
                && edge != Player.ShieldEdge.Uncovered
                && Shown.Arms != null
                && Shown.Arms.Any
                ? Heraldry.Paint(Heraldry.PlainOf(look.front), Shown.Arms, true, new Color32(200, 190, 170, 255), true)
                : BucklerLook.Takes(s)
                ? BucklerLook.Paint(look.front, Shown.ShieldMake, Shown.ShieldTints)
                : look.front;
            return Player.ShieldWear.Faced(look, face, edge);
        }

        /// <summary>
        /// Steps _facing through Round and wraps at both ends. The double modulo keeps the index
        /// positive: with 4 entries, at 0 and way -1 gives (-1 % 4 + 4) % 4 = 3. If _facing is not
        /// in Round, IndexOf gives -1, so a step of +1 lands on entry 0.
        /// </summary>
        void TurnFigure(int way)
        {
            var at = System.Array.IndexOf(Round, _facing);
            _facing = Round[((at + way) % Round.Length + Round.Length) % Round.Length];
            Sound(0.2f);
        }

        /// <summary>
        /// On tab 0 the lit weapon, shield or carried item is drawn as an icon, and the method
        /// returns before the turn buttons are drawn. In every other case the mannequin cut for the
        /// shown set and facing is scaled up and drawn, and the turn arrows are added. The turn
        /// rectangles are stored before the early return, so they are set even when their buttons
        /// are not drawn.
        /// </summary>
        void Figure(PixelPaint p, RectInt box)
        {
            _figureBox = box;
            _turnLeft = new RectInt(box.x + 5, box.yMax - SwatchStep, 13, 13);
            _turnRight = new RectInt(box.xMax - 18, box.yMax - SwatchStep, 13, 13);
            p.Slab(box.x, box.y, box.width, box.height, PopupArt.GiltDark);
            p.Slab(box.x + 2, box.y + 2, box.width - 4, box.height - 4, MapInk.InkFaint);
            // The floor gradient covers the lowest 20 inner rows and only goes halfway toward
            // InkLight: the last row, y = floor + 19, gets t = 19 / 20 * 0.5 = 0.475.
            int floor = box.yMax - 22;
            for (int y = floor; y < box.yMax - 2; y++)
                p.HLine(box.x + 2, y, box.width - 4, Color32.Lerp(MapInk.InkFaint, MapInk.InkLight, (y - floor) / 20f * 0.5f));
            var lit = Lit;
            float spin = 0;
            var picture = _tab != 0
                ? null
                : lit.Kind switch
                {
                    Kind.Weapon => WeaponPicture(out spin),
                    Kind.Shield => ShieldPicture(),
                    Kind.Carried when BrawlKit.ShieldOf(Taken(lit)) is var s and >= 0 => s == Points.LookShield(Shown) ? ShieldPicture(s) : ShieldSprite(s),
                    Kind.Carried when BrawlKit.Valid(Taken(lit)) => CarriedPicture(lit.Index, out spin),
                    _ => null,
                };
            var art = picture != null ? PixelUI.Pixels(picture) : null;
            if (art != null)
            {
                PixelDraw.Icon(p, art, box.x + 6, box.y + 8, box.width - SetRow, box.height - 34, false, spin, 0);
                return;
            }
            var cut = _mannequin.Of(Shown, _facing);
            if (cut == null)
                return;
            // Uses the largest whole-number scale that fits both dimensions. For example, a box
            // 100 wide and a cut 20 wide give (100 - 8) / 20 = 4. The floor of 1 means a cut
            // larger than the box is still drawn at full size.
            int scale = Mathf.Max(1, Mathf.Min((box.width - 8) / cut.W, (box.height - SetRow) / cut.H));
            int w = cut.W * scale,
                h = cut.H * scale;
            int left = box.x + (box.width - w) / 2;
            // The figure's feet rest 8 pixels below the gradient start, but never lower than 4
            // pixels above the box bottom.
            int floorAt = Mathf.Min(floor + 8, box.yMax - 4);
            int top = floorAt - h;
            // The shadow is a single row of translucent black, two thirds of the figure's width,
            // centred on the box. It is drawn before the figure so the figure is blended over it.
            for (int dx = -w / 3; dx <= w / 3; dx++)
                p.Blend(box.x + box.width / 2 + dx, Mathf.Min(floor + 7, box.yMax - 5), new Color32(0, 0, 0, 60));
            for (int y = 0; y < cut.H; y++)
            for (int x = 0; x < cut.W; x++)
            {
                // Px is stored row by row from the top. Fully transparent pixels are skipped, and
                // every other pixel becomes a scale-by-scale block.
                var c = cut.Px[y * cut.W + x];
                if (c.a == 0)
                    continue;
                for (int sy = 0; sy < scale; sy++)
                for (int sx = 0; sx < scale; sx++)
                    p.Blend(left + x * scale + sx, top + y * scale + sy, c);
            }
            foreach (var r in new[] { _turnLeft, _turnRight })
            {
                p.Slab(r.x, r.y, r.width, r.height, PixelUI.PaperLight);
                p.Frame(r.x, r.y, r.width, r.height, MapInk.InkLight);
            }
            Point(p, _turnLeft, false);
            Point(p, _turnRight, true);
        }

        /// <summary>
        /// _litSaved indexes the sets first and then the action buttons, which start at
        /// _edit.Count. So when keyboard focus is on a button, the list follows the chosen slot
        /// instead.
        /// </summary>
        void SavedColumn(PixelPaint p, int x, int top, int w, int height)
        {
            PixelText.Draw(p, "Saved", PixelArt.Caps, x, top - SwatchStep, PopupArt.Rubric);
            string sets = _edit.Count + " / " + Loadouts.Most;
            PixelText.Draw(p, sets, PixelArt.Body, x + w - PixelText.Width(sets, PixelArt.Body), top - Swatch, MapInk.InkFaint);
            _savedBox = new RectInt(x, top, w, height - 36 - 6);
            int watch = _litSaved < _edit.Count ? _litSaved : _slot;
            if (_follow)
            {
                if (watch < _savedTop)
                    _savedTop = watch;
                else if (watch >= _savedTop + SavedVisible)
                    _savedTop = watch - SavedVisible + 1;
            }
            // Keeps the window inside the list. For example, with 8 sets, 5 visible and watch at
            // 6, following sets _savedTop to 6 - 5 + 1 = 2, and the clamp allows at most 3.
            _savedTop = Mathf.Clamp(_savedTop, 0, Mathf.Max(0, _edit.Count - SavedVisible));
            for (int vis = 0; vis < SavedVisible; vis++)
            {
                int at = _savedTop + vis;
                if (at >= _edit.Count)
                    break;
                var row = RowRect(at);
                var set = _edit[at];
                bool chose = at == _slot;
                bool lit = at == _litSaved && !chose,
                    hover = at == _hoverSaved && !chose;
                // lit is always false for the chosen row, so its fill is GiltDark whenever _panel
                // is non-zero and InkFaint when _panel is 0.
                if (chose)
                    p.Slab(row.x, row.y, row.width, row.height, lit || _panel != 0 ? PopupArt.GiltDark : MapInk.InkFaint);
                else if (lit)
                    p.Frame(row.x, row.y, row.width, row.height, PopupArt.GiltDark);
                else if (hover)
                    p.Frame(row.x, row.y, row.width, row.height, MapInk.InkFaint);
                float spin = 0;
                var swing = set.Weapon >= 0 ? Icon(set.Weapon, out spin) : null;
                if (swing != null)
                    PixelDraw.Icon(p, swing, row.x + 2, row.y + 1, Tile, Tile, false, spin, 0);
                var paper = chose ? PixelUI.PaperLight : MapInk.Ink;
                var quiet = chose ? PixelUI.PaperLight : MapInk.InkLight;
                int left = row.x + SavedRow,
                    wide = row.xMax - 3 - left;
                if (chose && _renaming)
                    NameBox(p, left - 2, row.y + 1, wide + 2);
                else
                    PixelText.Draw(p, Fit(set.Name ?? "", wide - (at == _active ? 7 : 0)), PixelArt.Body, left, row.y + 1, paper);
                // The dot marks the active set. It is hidden on the chosen row while that row's
                // name is being edited.
                if (at == _active && (!chose || !_renaming))
                    p.Fill(row.xMax - 6, row.y + 4, 3, 3, chose ? PixelUI.PaperLight : PopupArt.Rubric);
                int spent = Points.Of(set);
                // The over-budget colour is Rubric, switched to PaperLight on the chosen row so it
                // shows against the filled background. Dev mode never counts as over.
                bool over = spent > Points.Budget && !Dev;
                string worth = spent + " pts";
                int worthWide = PixelText.Width(worth, PixelArt.Body);
                PixelText.Draw(p, worth, PixelArt.Body, row.xMax - 3 - worthWide, row.y + 11,
                    over ? chose ? PixelUI.PaperLight : PopupArt.Rubric : quiet);
                PixelText.Draw(p, Fit(set.Weapon >= 0 ? BrawlKit.WeaponName(set.Weapon) : "", wide - worthWide - 4), PixelArt.Body, left, row.y + 11, quiet);
            }
            if (_savedTop > 0)
                Arrow(p, x + w - 6, top - 5, true);
            if (_savedTop + SavedVisible < _edit.Count)
                Arrow(p, x + w - 6, _savedBox.yMax + 1, false);

            // Buttons are laid out two per row in steps of 18 pixels. For example, button 3 goes
            // in the right column (3 % 2 = 1) of the second row (3 / 2 = 1).
            int col = (w - 4) / 2;
            int actionsTop = top + height - 36;
            for (int i = 0; i < _actions.Length; i++)
            {
                var r = _actions[i] = new RectInt(x + i % 2 * (col + 4), actionsTop + i / 2 * 18, col, 15);
                bool lit = _litSaved == _edit.Count + i,
                    hover = _hoverAction == i;
                // The first two actions are off once the list holds Loadouts.Most sets. The fourth is off
                // when only one set is left, so the list cannot be emptied.
                bool off = i < 2 ? _edit.Count >= Loadouts.Most : i == 3 && _edit.Count <= 1;
                // While _deleteArmed is positive, the fourth button reads "Sure?" on a Rubric fill
                // until it is pressed again or disarmed.
                bool armed = i == 3 && _deleteArmed > 0;
                string word = armed ? "Sure?" : ActionNames[i];
                int xAt = r.x + (r.width - PixelText.Width(word, PixelArt.Body)) / 2;
                if (lit || armed)
                {
                    p.Slab(r.x, r.y, r.width, r.height, MapInk.Ink);
                    p.Slab(r.x + 1, r.y + 1, r.width - 2, r.height - 2, armed ? PopupArt.Rubric : PopupArt.GiltDark);
                    PixelText.Draw(p, word, PixelArt.Body, xAt, r.y + 3, PixelUI.PaperLight);
                }
                else
                {
                    p.Frame(r.x, r.y, r.width, r.height, hover ? PopupArt.GiltDark : MapInk.InkLight);
                    PixelText.Draw(p, word, PixelArt.Body, xAt, r.y + 3, off ? MapInk.InkFaint : hover ? MapInk.Ink : MapInk.InkLight);
                }
            }
        }

        /// <summary>
        /// Drops leading characters until the rest fits in w - 5 pixels, so the end of a long name
        /// stays in view. The caret is clamped to that first visible character, so a caret in the
        /// hidden part is drawn at the left edge.
        /// </summary>
        void NameBox(PixelPaint p, int x, int y, int w)
        {
            p.Fill(x, y - 1, w, 11, PixelUI.PaperLight);
            p.Frame(x - 1, y - 2, w + 2, 13, MapInk.Ink);
            string text = _name.Text;
            int from = 0;
            while (from < text.Length && PixelText.Width(text.Substring(from), PixelArt.Body) > w - 5)
                from++;
            PixelText.Draw(p, text.Substring(from), PixelArt.Body, x + 2, y, MapInk.Ink);
            if (NetArt.CaretOn)
            {
                int caret = Mathf.Clamp(_name.Caret, from, text.Length);
                int cx = x + 2 + PixelText.Width(text.Substring(from, caret - from), PixelArt.Body);
                p.Fill(cx, y, 1, 9, MapInk.Ink);
            }
        }

        /// <summary>
        /// Draws a 3-row triangle inside a 5-pixel width. Pointing up, the rows are 1, 3 and 5
        /// wide; pointing down, 5, 3 and 1. Each row is centred by (5 - half) / 2.
        /// </summary>
        static void Arrow(PixelPaint p, int x, int y, bool up)
        {
            for (int i = 0; i < 3; i++)
            {
                int half = up ? 1 + i * 2 : 5 - i * 2;
                p.HLine(x + (5 - half) / 2, y + i, half, MapInk.InkLight);
            }
        }

        /// <summary>
        /// Dev mode shows a fixed label. Until progression is known, the text shows the level with
        /// PlayAccount.Problem or a signing-in note. After that it shows the XP gained toward
        /// XpFor(level + 1).
        /// </summary>
        static string StandingText()
        {
            if (Dev)
                return "Developer";
            if (!Progression.Known)
                return F("Level {0} - {1}", Progression.Level, PlayAccount.Problem ?? "signing in...");
            int level = Progression.Level,
                into = Progression.Xp,
                need = Progression.XpFor(level + 1);
            return F("Level {0} - {1} / {2}", level, into, need);
        }

        /// <summary>
        /// The name shows the live edit text while renaming. _nameRect, _prev and _next are stored
        /// here for input.
        /// </summary>
        void Header(PixelPaint p, RectInt sheet, int figureX, int figureW)
        {
            figureW = Mathf.Min(figureW, 240);
            PixelText.Draw(p, "Loadouts", PixelArt.Caps, sheet.x + 10, sheet.y + 8, PopupArt.Rubric);
            string name = _renaming ? _name.Text : Shown.Name ?? "";
            int nameWide = Mathf.Min(PixelText.Width(name, PixelArt.Caps), figureW + 60);
            int nameAt = figureX + figureW / 2 - nameWide / 2;
            int nameY = sheet.y + 8;
            bool lit = _panel == 0 && !_savedOpen;
            _nameRect = new RectInt(nameAt - 2, nameY - 2, nameWide + 4, SwatchStep);
            _prev = new RectInt(nameAt - 18, nameY, SetRow, 13);
            _next = new RectInt(nameAt + nameWide + 6, nameY, SetRow, 13);
            if (lit)
                p.Slab(_nameRect.x - 2, _nameRect.y, _nameRect.width + 4, _nameRect.height, PopupArt.GiltDark);
            PixelText.Draw(p, name, PixelArt.Caps, nameAt, nameY, lit ? PixelUI.PaperLight : MapInk.Ink);
            p.HLine(nameAt, nameY + 15, nameWide, lit ? PopupArt.GiltDark : MapInk.InkFaint);
            Point(p, _prev, false);
            Point(p, _next, true);
            string match = $"{_slot + 1} / {_edit.Count}";
            PixelText.Draw(p, match, PixelArt.Body, _next.xMax + 4, nameY + 3, MapInk.InkFaint);

            // The points bar splits the total into three parts. Weapon includes every carried
            // item, and shield includes its edge. Looks is whatever is left, floored at 0 so
            // rounding or uneven costs never give a negative width.
            int got = Points.Of(Shown),
                fromWeapon = Points.Weapon(Shown.Weapon),
                fromShield = Points.Shield(Shown.Shield) + Points.Edge(Shown.Shield, Shown.Edge);
            foreach (int goes in Shown.Carried)
                fromWeapon += Points.Thing(goes);
            int fromLooks = Mathf.Max(0, got - fromWeapon - fromShield);
            bool over = got > Points.Budget && !Dev;
            string figure = got + " / " + Points.Budget;
            int right = sheet.xMax - 10;
            int figureWide = PixelText.Width(figure, PixelArt.Body);
            PixelText.Draw(p, figure, PixelArt.Body, right - figureWide, nameY + 2, over ? PopupArt.Rubric : MapInk.Ink);
            int bar = right - figureWide - 6 - 84;
            int barY = nameY + 4;
            p.Fill(bar - 1, barY, 86, 7, MapInk.Ink);
            p.Fill(bar, barY + 1, 84, 5, MapInk.InkFaint);
            // The 84-pixel bar spans the larger of the budget and the total, so an over-budget set
            // still fits. For example, with a budget of 100 and 120 spent, scale is 0.7: a weapon
            // of 50 takes 35 pixels, a shield of 30 takes 21, looks of 40 take 28, and the budget
            // mark sits at 70.
            float scale = 84f / Mathf.Max(Points.Budget, got);
            int weaponPart = Mathf.RoundToInt(fromWeapon * scale),
                shieldPart = Mathf.RoundToInt(fromShield * scale),
                looksPart = Mathf.RoundToInt(fromLooks * scale);
            p.Fill(bar, barY + 1, weaponPart, 5, PixelUI.Blood);
            p.Fill(bar + weaponPart, barY + 1, shieldPart, 5, PixelUI.Navy);
            // The looks part is capped at the space left, so rounded parts cannot spill past the
            // 84 pixels.
            p.Fill(
                bar + weaponPart + shieldPart,
                barY + 1,
                Mathf.Min(looksPart, 84 - weaponPart - shieldPart),
                5,
                over ? PopupArt.Rubric : PixelUI.Woad
            );
            if (got > Points.Budget)
                p.Fill(bar + Mathf.RoundToInt(Points.Budget * scale), barY - 2, 1, 11, MapInk.Ink);
            PixelText.Draw(p, "Points", PixelArt.Body, bar - 4 - PixelText.Width("Points", PixelArt.Body), nameY + 2, MapInk.InkLight);
            var standing = StandingText();
            PixelText.Draw(p, standing, PixelArt.Body, right - PixelText.Width(standing, PixelArt.Body), nameY + 13, MapInk.InkFaint);
            p.HLine(sheet.x + 8, sheet.y + 30, sheet.width - 16, MapInk.InkFaint);
        }

        /// <summary>
        /// Draws four columns 7, 5, 3 and 1 pixels tall, centred on the rectangle's middle. For
        /// right, the tallest column is at x + 3 and the tip at x + 6; for left, this is mirrored
        /// from xMax - 4.
        /// </summary>
        static void Point(PixelPaint p, RectInt r, bool right)
        {
            int mid = r.y + r.height / 2;
            for (int i = 0; i < 4; i++)
            {
                int spread = right ? r.x + 3 + i : r.xMax - 4 - i;
                p.Fill(spread, mid - (3 - i), 1, (3 - i) * 2 + 1, MapInk.InkLight);
            }
        }

        /// <summary>
        /// Slots 0 and 1 map to the back and 2 to the side. Every other value, including a negative
        /// one, falls to the belt.
        /// </summary>
        static string HangName(int slot) =>
            slot switch
            {
                0 or 1 => "On the back",
                2 => "At the side",
                _ => "On the belt",
            };

        /// <summary>
        /// Each tab gets an equal share of w - SetRow, with a 4-pixel gap after each one. The
        /// current tab turns Rubric only when panel 1 has focus and the saved list is closed.
        /// </summary>
        void Tabs(PixelPaint p, int x, int y, int w)
        {
            const int gap = 4;
            int wide = (w - SetRow) / TabNames.Length;
            for (int i = 0; i < TabNames.Length; i++)
            {
                var r = _tabRects[i] = new RectInt(x + i * (wide + gap), y, wide, 16);
                bool on = i == _tab;
                bool lit = _panel == 1 && on && !_savedOpen;
                bool hover = i == _hoverTab && !on;
                if (on)
                    p.Slab(r.x, r.y, r.width, r.height, lit ? PopupArt.Rubric : PopupArt.GiltDark);
                else
                {
                    p.Slab(r.x, r.y, r.width, r.height, PixelUI.PaperLight);
                    p.Frame(r.x, r.y, r.width, r.height, hover ? MapInk.InkLight : MapInk.InkFaint);
                }
                string words = Fit(TabNames[i], r.width - 6);
                PixelText.Draw(p, words, PixelArt.Body, r.x + (r.width - PixelText.Width(words, PixelArt.Body)) / 2, r.y + 3, on ? PixelUI.PaperLight : MapInk.Ink);
            }
        }

        /// <summary>
        /// First measures every row of the current tab: whether it needs an 11-pixel category
        /// heading, and its height capped at RowLines lines of tiles. Then, starting from _armTop,
        /// it draws rows until the next one would pass the page bottom.
        /// </summary>
        void ArmourPage(PixelPaint p, RectInt page)
        {
            const int left = 76;
            int y = page.y + 2;
            int perLine = Mathf.Max(4, (page.width - left - 4) / TileStep);
            string lastCategory = null;
            var areas = new List<(string Category, int At, int Parts, int Height)>();
            string aimed = null;
            foreach (var (category, at) in TabRows(_tab))
            {
                int count = Choices(Places()[at]).Count;
                areas.Add((category, at, category != aimed ? 11 : 0, Mathf.Min(RowLines, (count + perLine - 1) / perLine) * TileStep + 1));
                aimed = category;
            }
            // Switching tabs resets the page scroll, because _armTop indexes this tab's rows.
            if (_armTab != _tab)
            {
                _armTab = _tab;
                _armTop = 0;
            }
            _armTop = Mathf.Clamp(_armTop, 0, Mathf.Max(0, areas.Count - 1));
            _armCount = areas.Count;
            // litIndex is -1 when the lit slot is not on this tab, and then the page does not
            // follow it.
            int litIndex = areas.FindIndex(it => it.At == _litSlot);
            if (_follow && litIndex >= 0)
            {
                if (litIndex < _armTop)
                    _armTop = litIndex;
                else
                {
                    while (_armTop < litIndex)
                    {
                        // Advances _armTop until everything from it to the lit row fits. The count
                        // starts at 2 to match the starting y offset, and a heading is counted for
                        // the first row because drawing always repeats the heading at the top.
                        int need = 2;
                        for (int i = _armTop; i <= litIndex; i++)
                            need += areas[i].Height + (i == _armTop || areas[i].Parts > 0 ? 11 : 0);
                        if (need <= page.height)
                            break;
                        _armTop++;
                    }
                }
            }
            for (int ai = _armTop; ai < areas.Count; ai++)
            {
                var (category, at, parts, need) = areas[ai];
                // A heading is drawn when the category changes, and also for the first row shown
                // so the top row keeps its label.
                bool heads = category != lastCategory || ai == _armTop;
                if (y + (heads ? 11 : 0) + need > page.yMax)
                    break;
                if (heads)
                {
                    lastCategory = category;
                    PixelText.Draw(p, lastCategory, PixelArt.Body, page.x, y, PopupArt.Rubric);
                    p.HLine(page.x + PixelText.Width(lastCategory, PixelArt.Body) + 4, y + 5, page.width - PixelText.Width(lastCategory, PixelArt.Body) - 4, MapInk.InkFaint);
                    y += 11;
                }
                var place = Places()[at];
                var values = Choices(place);
                bool litRow = at == _litSlot;
                int lines = (values.Count + perLine - 1) / perLine;
                int shown = Mathf.Min(lines, RowLines);
                int first = RowTop(at, lines, litRow, perLine);
                var box = new RectInt(page.x, y - 1, page.width, shown * TileStep + 1);
                _rowRects.Add((at, box));
                _rowLines[at] = lines;
                // The label is dimmed when every choice after the first is blocked. Choice 0 is
                // never checked, and a row with a single choice counts as dimmed.
                bool off = true;
                for (int g = 1; g < values.Count && off; g++)
                    off = Blocked(place, values[g]) != null;
                if (litRow)
                    p.Slab(box.x - 3, box.y, left, box.height, _panel == 2 ? PopupArt.GiltDark : MapInk.InkFaint);
                string visible = place.Kind switch
                {
                    Kind.Build => "Build",
                    Kind.Eyes => Player.BodyLook.EyeRow(Shown.Skin),
                    Kind.Skin => "Skin",
                    Kind.Hair => "Hair",
                    Kind.Beard => "Beard",
                    Kind.HairColour => "Colour",
                    Kind.Banner => "Banner",
                    _ => LayerName(place.Layer),
                };
                PixelText.Draw(p, Fit(visible, left - 6), PixelArt.Body, page.x, y + 4, litRow ? PixelUI.PaperLight : off ? MapInk.InkFaint : MapInk.Ink);
                // Only the tiles on lines first to first + shown - 1 are drawn and added to _tiles
                // for hit testing.
                for (int i = first * perLine; i < values.Count && i < (first + shown) * perLine; i++)
                {
                    var tile = new RectInt(page.x + left + i % perLine * TileStep, y + (i / perLine - first) * TileStep, Tile, Tile);
                    _tiles.Add((at, i, tile));
                    TileAt(
                        p,
                        tile,
                        place,
                        values[i],
                        litRow && i == _litChoice && _panel == 2,
                        _hoverTile.place == at && _hoverTile.i == i
                    );
                }
                if (first > 0)
                    Arrow(p, page.x + 2, y + 15, true);
                if (first + shown < lines)
                    Arrow(p, page.x + 2, y + shown * TileStep - 5, false);
                y += shown * TileStep + 1;
            }
        }

        int RowTop(int at, int lines, bool lit, int perLine)
        {
            _rowTop.TryGetValue(at, out int top);
            if (lit && _follow)
            {
                int shownAt = _litChoice / perLine;
                if (shownAt < top)
                    top = shownAt;
                else if (shownAt >= top + RowLines)
                    top = shownAt - RowLines + 1;
            }
            top = Mathf.Clamp(top, 0, Mathf.Max(0, lines - RowLines));
            _rowTop[at] = top;
            return top;
        }

        /// <summary>
        /// Scrolls the first drawn row under the mouse that has more lines than RowLines. A
        /// positive wheel value moves toward the top, and the result is clamped to the valid range.
        /// Returns false when no such row is hit, so the caller can handle the wheel another way.
        /// </summary>
        bool ScrollRow(Vector2Int m, int wheel)
        {
            foreach (var (at, box) in _rowRects)
                if (box.Contains(m) && _rowLines.TryGetValue(at, out int lines) && lines > RowLines)
                {
                    int top = _rowTop.TryGetValue(at, out int known) ? known : 0;
                    _rowTop[at] = Mathf.Clamp(top - wheel, 0, lines - RowLines);
                    return true;
                }
            return false;
        }
    }
}
