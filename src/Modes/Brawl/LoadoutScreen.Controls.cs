using System;
using System.Collections.Generic;
using System.Text;
using Audio;
using Core;
using Games;
using UI.Pixel;
using UnityEngine;

namespace Modes.Brawl
{
    public sealed partial class LoadoutScreen : IPixelGame, IPixelFullScreen
    {
        /// <summary>Make a slot the one being edited, showing it on the page.</summary>
        private void Select(int i, bool force = false)
        {
            // Keeps the index inside the kit list, so callers can pass an index one past either
            // end.
            i = Mathf.Clamp(i, 0, _edit.Count - 1);
            // The saved list's highlight follows even when the slot is already the one being
            // edited.
            _litSaved = i;
            // Callers pass force after an insert or a remove, where the index can be unchanged but
            // the kit under it is different.
            if (i == _slot && !force) return;
            _slot = i;
            // Disarms a pending remove, so the second press can only remove the kit it was armed
            // on.
            _deleteArmed = 0;
            LightSlot(_litSlot); // the page turns to the loadout it has
            Sound(0.35f);
        }

        /// <summary>Bring a page to the front, turning to its own first piece so
        /// you are never lost.</summary>
        private void OpenTab(int tab)
        {
            // Clicking the page already in front keeps the lit slot and the hover as they are.
            if (tab == _tab) return;
            _tab = tab;
            // Every new page starts on the slot cards rather than in the tiles.
            _wzone = 0;
            // Onto the first row of the new page.
            var rows = TabRows(tab);
            // The arms page always starts on slot 0; other pages start on their first row's slot,
            // or slot 0 when the page has no rows.
            LightSlot(tab == 0 ? 0 : rows.Count > 0 ? rows[0].Item2 : 0);
            // Hovers point at rectangles of the old page, so they are cleared until the next mouse
            // pass.
            _hoverTile = (-1, -1);
            _hoverChoice = -1;
            Sound(0.3f);
        }

        /// <summary>The offers hang as squares, with the swatches.</summary>
        private bool Grid
            => Lit.Kind == Kind.Weapon || Lit.Kind == Kind.Carried
                || Lit.Kind == Kind.Shield;

        /// <summary>The row of the current page that holds the lit slot, or -1.</summary>
        private int LitRow => TabRows(_tab).FindIndex(r => r.Item2 == _litSlot);

        /// <summary>Step the lit control by a direction: within the saved list
        /// and its actions while that is open, otherwise between and within the
        /// panels.</summary>
        private void Move(int dx, int dy)
        {
            var choices = Choices(Lit);
            if (_savedOpen)
            {
                // The column of what is kept on the left, then the actions
                // under it: down the list and across, two a line.
                if (_litSaved >= _edit.Count)
                {
                    // a is the action index, two to a line: 0 and 1 on the top line, 2 and 3
                    // below. With three kits, indices 0 to 2 are names and 3 to 6 are new, copy,
                    // rename and remove.
                    int a = _litSaved - _edit.Count;
                    if (dx > 0 && a % 2 == 0) _litSaved++;
                    else if (dx < 0 && a % 2 == 1) _litSaved--;
                    else if (dy < 0) _litSaved = a >= 2 ? _litSaved - 2 : _edit.Count - 1;
                    else if (dy > 0 && a < 2) _litSaved += 2;
                }
                else if (dy != 0) _litSaved = Mathf.Clamp(_litSaved + dy, 0, _edit.Count);
                Sound(0.2f);
                return;
            }
            switch (_panel)
            {
                case 0: // your loadouts -- and the name key is its row
                    // Wraps both ways: with three kits, left from slot 0 gives (0 - 1 + 3) % 3 =
                    // 2.
                    if (dx != 0) Select((_slot + dx + _edit.Count) % _edit.Count);
                    else if (dy > 0) _panel = 1;
                    break;
                case 1: // how you fight -- and what the page offers
                    // Tabs wrap the same way as the kits.
                    if (dx != 0) OpenTab((_tab + dx + TabNames.Length) % TabNames.Length);
                    else if (dy < 0) _panel = 0;
                    else if (dy > 0) _panel = 2;
                    break;
                case 2: // the hand, where the offers live
                    if (_tab == 0) MoveWeapons(dx, dy, choices);
                    else MoveRows(dx, dy, choices);
                    break;
                case 3: // the way you look, on its own column
                    // Across turns the lit setting's value. Down from the last setting goes to the
                    // offers and up from the first goes to the tabs. An empty list sends the
                    // cursor straight back to the offers.
                    var set = Settings();
                    if (set.Count == 0) _panel = 2;
                    else if (dx != 0) Turn(set[Mathf.Clamp(_litSet, 0, set.Count - 1)], dx);
                    else if (dy > 0 && _litSet >= set.Count - 1) _panel = 2;
                    else if (dy < 0 && _litSet == 0) _panel = 1;
                    else _litSet = Mathf.Clamp(_litSet + dy, 0, set.Count - 1);
                    break;
                default: // Done
                    if (dy < 0) _panel = 2;
                    break;
            }
            Sound(0.2f);
        }

        /// <summary>On the row pages, down moves between the page's rows,
        /// keeping the offer where it can, and across moves between the offers
        /// of the lit row; past the ends it leaves for the neighbouring panels.</summary>
        private void MoveRows(int dx, int dy, List<int> choices)
        {
            var tab = TabRows(_tab);
            // LitRow is -1 when the lit slot has no row on this page, which is treated as the
            // first row.
            int lit = Mathf.Max(0, LitRow);
            if (dy < 0 && lit == 0) { _panel = 1; return; }
            if (dy > 0 && lit >= tab.Count - 1) { _panel = 4; return; }
            if (dy != 0)
            {
                // The offer index is carried to the new row and clamped to that row's own count.
                // That is why Choices is read again after LightSlot rather than reusing the old
                // row's list.
                int was = _litChoice;
                LightSlot(tab[Mathf.Clamp(lit + dy, 0, tab.Count - 1)].Item2);
                _litChoice = Mathf.Clamp(was, 0, Choices(Lit).Count - 1);
                return;
            }
            // Left from the first offer reaches the settings only when there are settings to
            // reach.
            if (dx < 0 && _litChoice == 0 && Settings().Count > 0) { _panel = 3; return; }
            if (dx != 0) _litChoice = Mathf.Clamp(_litChoice + dx, 0, choices.Count - 1);
        }

        /// <summary>On arms the offers hang as a grid of tiles, so moving steps
        /// down the slot cards, into the tiles and over its columns, keeping the
        /// line and column where they can.</summary>
        private void MoveWeapons(int dx, int dy, List<int> choices)
        {
            if (_wzone == 0)
            {
                if (dy < 0 && _litSlot == 0) { _panel = 1; return; }
                // The arms page has five slot cards, 0 to 4; down from the last one leaves for
                // Done.
                if (dy > 0 && _litSlot >= 4) { _panel = 4; return; }
                if (dy != 0) { LightSlot(Mathf.Clamp(_litSlot + dy, 0, 4)); return; }
                if (dx > 0) { _wzone = 1; return; }
                if (dx < 0 && Settings().Count > 0) _panel = 3;
                return;
            }
            int col = _litChoice % Columns;
            if (dx < 0 && col == 0) { _wzone = 0; return; }
            if (dy < 0 && _litChoice < Columns) { _panel = 1; return; }
            // The tile index is linear, so across past the last column steps onto the next line,
            // and dy moves a whole line. With 5 columns, down from tile 7 gives 12, clamped to the
            // last tile.
            _litChoice = Mathf.Clamp(_litChoice + dx + dy * Columns, 0, choices.Count - 1);
        }

        /// <summary>Take what is lit: open the saved list, enter the offers,
        /// choose an offer, change a setting, or finish.</summary>
        private void Take()
        {
            if (_savedOpen)
            {
                // Indices from Count upward are the actions under the list.
                if (_litSaved >= _edit.Count) Act(_litSaved - _edit.Count);
                else { Select(_litSaved); _savedOpen = false; }
                return;
            }
            switch (_panel)
            {
                case 0: // the saved list
                    _savedOpen = true;
                    // The list opens with the kit being edited lit.
                    _litSaved = _slot;
                    Sound(0.3f);
                    break;
                case 1:
                    _panel = 2; Sound(0.3f); break;
                case 2:
                    // On the arms page the first confirm only moves from the slot cards into the
                    // tiles; nothing is chosen yet.
                    if (_tab == 0 && _wzone == 0) { _wzone = 1; Sound(0.3f); return; }
                    var choices = Choices(Lit);
                    if (_litChoice >= 0 && _litChoice < choices.Count)
                        Choose(Lit, choices[_litChoice]);
                    break;
                case 3:
                    var set = Settings();
                    if (set.Count == 0) break;
                    var row = set[Mathf.Clamp(_litSet, 0, set.Count - 1)];
                    // Colour settings open the picker; every other setting steps forward by one.
                    if (IsColour(row)) { OpenPicker(row); break; }
                    Turn(row, 1);
                    break;
                default:
                    Finish();
                    break;
            }
        }

        /// <summary>Finish the kit and take the field: only when it is within the
        /// allowance and everything in it is unlocked.</summary>
        private void Finish()
        {
            // Dev skips only the points check; the unlock check below still applies.
            if (!Dev && !Points.Within(Shown))
            {
                // The excess shown is counted against 100.
                Say(Loc.F("{0} points over - take something off.",
                    Points.Of(Shown) - Points.Budget));
                return;
            }
            string locked = FirstLocked(Shown, out int unlocks);
            if (locked != null)
            {
                // An unlock level of int.MaxValue marks an item no level reaches.
                Say(unlocks >= int.MaxValue
                    ? Loc.F("Only the developer has {0}.", locked)
                    : Loc.F("{0} opens at level {1}.", locked, unlocks));
                return;
            }
            // The saved list is replaced wholesale by the edited one, so additions, copies and
            // removals all carry over. The kit is saved before any deploy.
            Loadouts.Saved.Clear();
            Loadouts.Saved.AddRange(_edit);
            Loadouts.Active = _slot;
            Loadouts.Save();
            // Releases text entry, in case a rename still holds focus.
            _entry.Release();
            // Deploy with the kit when the screen was opened to take the field.
            if (_deploy) BrawlMode.Pick(Shown);
            GameSounds.UI("UI/Paper/Slide", 0.8f, 1f);
            Done = true;
        }

        private void Mouse(in GameInput input)
        {
            Vector2Int m = input.Mouse;
            bool rmb = input.Pressed(GameKey.MouseRight);
            bool moved = input.MouseMoved;
            // Hovers are cleared every frame and set again only where the mouse actually is.
            _hoverSaved = _hoverAction = _hoverTab = _hoverSlotCard = _hoverChoice = -1;
            _hoverTile = (-1, -1);
            if (_savedOpen)
            {
                // A click outside the popup closes it and ends this frame's mouse handling.
                if (input.Click && !_popup.Contains(m)) { _savedOpen = false; Sound(0.2f); return; }
                if (_savedBox.Contains(m))
                {
                    if (input.Wheel != 0) { _follow = false; _savedTop = Mathf.Clamp(_savedTop - input.Wheel, 0, Mathf.Max(0, _edit.Count - SavedVisible)); }
                    // The row under the mouse counts from the scrolled top, one SavedRow of pixels
                    // per row.
                    int i = _savedTop + (m.y - _savedBox.y) / SavedRow;
                    if (i < _edit.Count)
                    {
                        _hoverSaved = i;
                        // A click on the lit name renames it; any other row
                        // takes that one straight away.
                        if (input.Click && i == _slot) StartRename();
                        else if (input.Click) { Select(i); _savedOpen = false; }
                    }
                }
                for (int a = 0; a < _actions.Length; a++)
                    if (_actions[a].Contains(m))
                    {
                        _hoverAction = a;
                        // The lit action follows the click, so a pad press afterwards acts on the
                        // same action, for example the second press of remove.
                        if (input.Click) { _litSaved = _edit.Count + a; Act(a); }
                    }
                return;
            }
            // Off the arms page the figure turns by its arrows; a drag turns it too.
            if (_tab != 0)
            {
                if (input.Click && _turnLeft.Contains(m)) TurnFigure(-1);
                else if (input.Click && _turnRight.Contains(m)) TurnFigure(1);
                else if (input.Click && _figureBox.Contains(m)) _dragFrom = m.x;
                // int.MinValue means no drag is under way. Each Swatch pixels of drag turns the
                // figure one step and re-anchors the drag there.
                if (!input.MouseHeld) _dragFrom = int.MinValue;
                else if (_dragFrom != int.MinValue && Mathf.Abs(m.x - _dragFrom) >= Swatch)
                {
                    TurnFigure(m.x > _dragFrom ? 1 : -1);
                    _dragFrom = m.x;
                }
            }
            // The name opens the saved list.
            if (input.Click && _prev.Contains(m)) Select((_slot - 1 + _edit.Count) % _edit.Count);
            else if (input.Click && _next.Contains(m)) Select((_slot + 1) % _edit.Count);
            else if (input.Click && _nameRect.Contains(m)) { _savedOpen = true; _litSaved = _slot; Sound(0.3f); return; }
            for (int i = 0; i < _tabRects.Length; i++)
            {
                if (_tabRects[i].Contains(m))
                {
                    _hoverTab = i;
                    // Clicking a tab also enters the offers panel.
                    if (input.Click) { _panel = 2; OpenTab(i); }
                }
            }
            if (_tab == 0)
            {
                for (int i = 0; i < _slotCards.Length; i++)
                {
                    if (_slotCards[i].Contains(m))
                    {
                        _hoverSlotCard = i;
                        if (input.Click)
                        {
                            // Straight to the offers, as the other pages leave you.
                            _panel = 2; _wzone = 1;
                            if (_litSlot != i) { LightSlot(i); Sound(0.3f); }
                        }
                    }
                }
                // The combinations sheet goes with its close button or a click
                // on the grid off it; otherwise the grid is where the click lands.
                if (input.Click && _combosButton.Contains(m))
                {
                    _combosOpen = !_combosOpen;
                    Sound(0.3f);
                }
                else
                {
                    // The sheet closes from its close button or from a click on the grid outside
                    // it. A click inside the sheet never falls through to the grid.
                    if (_combosOpen && input.Click && (_combosClose.Contains(m) || !_combosSheet.Contains(m) && _choices.Contains(m)))
                    { _combosOpen = false; Sound(0.2f); }
                    else if (_choices.Contains(m) && !(_combosOpen && _combosSheet.Contains(m))) MouseGrid(input, m);
                }
            }
            else
            {
                if (input.Wheel != 0 && _page.Contains(m))
                {
                    _follow = false;
                    // The wheel first tries to scroll the row under the mouse; only if that does
                    // nothing does it scroll the page.
                    if (!ScrollRow(m, input.Wheel))
                        _armTop = Mathf.Clamp(_armTop - input.Wheel, 0, Mathf.Max(0, _armCount - 1));
                }
                foreach (var (i, r) in _rowRects)
                    if (r.Contains(m) && input.Click && i != _litSlot) LightSlot(i);
                foreach (var (s, c, r) in _tiles)
                {
                    if (r.Contains(m))
                    {
                        _hoverTile = (s, c);
                        if (input.Click)
                        {
                            if (s != _litSlot) LightSlot(s);
                            _panel = 2; _litChoice = c;
                            // A click on a tile lights its row and takes the offer in one go.
                            Choose(Lit, Choices(Lit)[c]);
                        }
                    }
                }
            }
            // The settings list, and the go.
            if (_settings.Contains(m))
            {
                var set = Settings();
                if (input.Wheel != 0) { _follow = false; _setTop = Mathf.Clamp(_setTop - input.Wheel, 0, Mathf.Max(0, set.Count - _visibleSettings)); }
                int i = _setTop + (m.y - _settings.y) / SetRow;
                // Just hovering lights the setting. A click turns it forward or opens the picker
                // for a colour; a right click turns it back.
                if (i >= 0 && i < set.Count && (moved || input.Click || rmb))
                {
                    _panel = 3; _litSet = i;
                    if (input.Click && IsColour(set[i])) OpenPicker(set[i]);
                    else if (input.Click) Turn(set[i], 1);
                    else if (rmb) Turn(set[i], -1);
                }
            }
            // Hovering lights Done; only a click finishes.
            if (_button.Contains(m) && (moved || input.Click)) { _panel = 4; if (input.Click) Finish(); }
        }

        /// <summary>The offers as a grid of tiles over the page, however many.</summary>
        private void MouseGrid(in GameInput input, Vector2Int m)
        {
            var choices = Choices(Lit);
            // Rounds up: 11 offers in 5 columns give 3 rows.
            int rows = (choices.Count + Columns - 1) / Columns;
            if (input.Wheel != 0) { _follow = false; _choiceTop = Mathf.Clamp(_choiceTop - input.Wheel, 0, Mathf.Max(0, rows - GridRows)); }
            int col = (m.x - _choices.x) / Cell;
            // A column past the last gives -1, so clicks in the grid's right margin pick nothing.
            int c = col < Columns ? (_choiceTop + (m.y - _choices.y) / Cell) * Columns + col : -1;
            if (c < 0 || c >= choices.Count) return;
            _hoverChoice = c;
            if (input.Click) { _panel = 2; _wzone = 1; _litChoice = c; Choose(Lit, choices[c]); }
        }

        /// <summary>How many saved rows the list shows at once.</summary>
        private int SavedVisible => Mathf.Max(1, _savedBox.height / SavedRow);

        /// <summary>The rectangle of row i, where it is showing.</summary>
        private RectInt RowRect(int i) => new RectInt(_savedBox.x, _savedBox.y
            + (i - _savedTop) * SavedRow, _savedBox.width, 22);

        /// <summary>The actions under the saved list: new, copy, rename and
        /// remove. Remove needs a second press while armed and never takes the
        /// last one; a new one opens the name straight away.</summary>
        private void Act(int action)
        {
            if (action == 0 || action == 1)
            {
                // New and copy both refuse once the list holds Loadouts.Most kits.
                if (_edit.Count >= Loadouts.Most) { Say(Loc.F("{0} loadouts is the most kept.", Loadouts.Most)); return; }
                var made = action == 0 ? Loadouts.Fresh(_edit.Count) : Shown.Copy();
                if (action == 1) made.Name = CopyName(Shown.Name);
                // The new kit goes right after the current one and becomes the one edited.
                int at = _slot + 1;
                _edit.Insert(at, made);
                // Inserting at or before the active kit shifts it down one, so _active moves with
                // it.
                if (_active >= at) _active++;
                Select(at, true);
                if (action == 0) StartRename();
                return;
            }
            if (action == 2) { StartRename(); return; } // the name itself
            if (_edit.Count <= 1) { Say("The last loadout stays."); return; }
            // The first press only arms the remove with 3; only a press while it is still above
            // zero removes.
            if (_deleteArmed <= 0) { _deleteArmed = 3f; Sound(0.3f); return; }
            _deleteArmed = 0;
            int gone = _slot;
            _edit.RemoveAt(gone);
            // Keeps _active on the same kit: with kits 0 to 3, active 3 and kit 1 removed, active
            // becomes 2. Removing the active last kit moves it to the new last.
            if (_active > gone || _active >= _edit.Count) _active = Mathf.Max(0, _active - 1);
            // Force is needed because the kit that slides into the removed index has the same
            // index as _slot.
            Select(Mathf.Min(gone, _edit.Count - 1), true);
            // Keeps the lit entry on remove, the fourth action.
            _litSaved = _edit.Count + 3;
        }

        /// <summary>A copy's name: the original, cut to fit, plus copy.</summary>
        private static string CopyName(string name)
        {
            name = string.IsNullOrEmpty(name) ? "Loadout" : name;
            // An empty name gives "Loadout copy". A longer name keeps its first Tile characters,
            // with trailing spaces trimmed before " copy".
            return (name.Length > Tile ? name.Substring(0, Tile).TrimEnd() : name) + " copy";
        }

        /// <summary>Rename: type straight into the name, or on a controller
        /// through the on-screen keyboard opened where the row is.</summary>
        private void StartRename(bool keys = true)
        {
            _renaming = true;
            // A null name starts the edit empty.
            _name.Set(Shown.Name ?? "");
            // With keys false, only the text is filled; nothing takes focus.
            if (!keys) return;
            _entry.Focus(_name);
            _name.End();
            // On a pad, the on-screen keyboard opens at the row being renamed.
            if (MenuInput.Pad) _entry.OpenKeyboard(RowRect(_slot), Zoom, true);
            Sound(0.3f);
        }

        private void EndRename(bool keep)
        {
            // A name has to be something to say it by: empty, it comes back to
            // the name it had rather than leaving a loadout with no name to pick.
            var typed = _name.Text.Trim();
            // An empty or cancelled edit leaves the old name in place.
            if (keep && typed.Length > 0) Shown.Name = typed;
            _renaming = false;
            _entry.Release();
        }

        /// <summary>The rename. True while renaming, so the screen has nothing
        /// of its own to read that frame.</summary>
        private bool StepRename(in GameInput input)
        {
            if (!_renaming) return false;
            // Through the on-screen keyboard
            if (_entry.KeyboardOpen)
            {
                _entry.ReadKeyboard(input.Mouse, input.Click);
                // The keyboard closing ends the rename and keeps what was typed.
                if (!_entry.KeyboardOpen) EndRename(true);
                return true;
            }
            _entry.ReadKeys(true);
            // Enter, or a click off the renamed row, keeps the name; Escape throws it away.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)
                || input.Click && !RowRect(_slot).Contains(input.Mouse))
                EndRename(true);
            else if (Input.GetKeyDown(KeyCode.Escape)) EndRename(false);
            // Every input this frame belongs to the rename.
            return true;
        }

        /// <summary>The whole kit as a string, for noticing that something
        /// changed without comparing fields one by one.</summary>
        private string Sign()
        {
            var s = new StringBuilder();
            // Kits go in list order, so reordering them also changes the string.
            foreach (var l in _edit)
            {
                s.Append(l.Name).Append('|').Append(l.Weapon).Append('|').Append(l.Shield)
                    .Append('|').Append(l.Girth).Append('|').Append(Hilts.Text(l.Hilt))
                    .Append('|').Append(string.Join(",", l.Pieces)).Append('|');
                foreach (var key in l.Dyes) s.Append(key.Key).Append('=').Append(key.Value).Append(',');
                s.Append('|').Append(l.Eyes).Append(l.Skin)
                    // The arms: field, tinctures, emblem and its colour
                    .Append('|').Append((int)l.Arms.Field).Append(l.Arms.Tinctures[0]).Append(l.Arms.Tinctures[1])
                    .Append(l.Arms.Tinctures[2]).Append(l.Arms.Emblem).Append(l.Arms.EmblemDye)
                    // The paint laid on the weapon
                    .Append(l.WeaponTints[0]).Append(l.WeaponTints[1]).Append(l.WeaponTints[2])
                    .Append('|');
                s.Append(string.Join(",", l.Carried)).Append('|')
                    .Append((int)l.Edge).Append('|')
                    // Hair, beard and hair colour; the shield's make and tints
                    .Append(l.Hair).Append(l.Beard).Append(l.HairColour).Append('|')
                    .Append(l.ShieldMake).Append(l.ShieldTints[0]).Append('.')
                        .Append(l.ShieldTints[1]).Append('|')
                    // The banner, and the arms on it
                    .Append(l.Banner).Append(':').Append(l.BannerArms.Key).Append('|');
                // Every carried piece with its hilt and its three tints.
                for (int i = 0; i < l.Carried.Length; i++)
                    s.Append(Hilts.Text(l.CarriedHilts[i])).Append(':')
                        .Append(l.CarriedTints[i][0]).Append('.')
                        .Append(l.CarriedTints[i][1]).Append('.')
                        .Append(l.CarriedTints[i][2]).Append(',');
                // ';' ends each kit.
                s.Append(';');
            }
            return s.ToString();
        }

        private void Say(string words)
        {
            _said = words;
            // The message stays for 2.5 of _saidFor's units.
            _saidFor = 2.5f;
            GameSounds.UI("UI/Paper/Slide", 0.15f, 1f);
        }

        private static void Sound(float volume) => GameSounds.UI("UI/Paper/Slide", volume, 1f);

        /// <summary>A setting that opens the colour picker.</summary>
        private static bool IsColour(Setting row)
            => row.Kind == SetKind.Dye || row.Kind == SetKind.Tincture
            || row.Kind == SetKind.EmblemDye || row.Kind == SetKind.WeaponTint
            || row.Kind == SetKind.ShieldTint;

        /// <summary>Open the swatches for a colour setting, lit on its current
        /// colour.</summary>
        private void OpenPicker(Setting row)
        {
            _picking = row;
            // The offered dyes follow the setting: a slot follows its part's metal flag, a weapon
            // tint follows whether that tint index is metal, and shield tints always pass true.
            // Arms colours pass null.
            _pickIds = OpenDyes(row.Kind == SetKind.Dye
                ? row.Part.Metal
                : row.Kind == SetKind.WeaponTint ? Modes.Brawl.Finish.WeaponMetal(row.Index)
                : row.Kind == SetKind.ShieldTint ? true : (bool?)null);
            // IndexOf gives -1 when the current colour is not offered, and the picker then starts
            // on the first swatch.
            _pickLit = Mathf.Max(0, _pickIds.IndexOf(ColourOf(row)));
            Sound(0.3f);
        }

        private int ColourOf(Setting row)
            => row.Kind == SetKind.Tincture ? LitArms.Tinctures[row.Index]
            : row.Kind == SetKind.EmblemDye ? LitArms.EmblemDye
            : row.Kind == SetKind.WeaponTint ? LitTints[row.Index]
            : row.Kind == SetKind.ShieldTint ? Shown.ShieldTints[row.Index]
            : Shown.Dyes.TryGetValue(Loadout.Key(row.Part.Piece, row.Part.Part), out byte dye) ? dye : 0;
        private void SetColour(Setting row, int id)
        {
            if (row.Kind == SetKind.Tincture) LitArms.Tinctures[row.Index] = (byte)id;
            else if (row.Kind == SetKind.EmblemDye) LitArms.EmblemDye = (byte)id;
            else if (row.Kind == SetKind.WeaponTint) LitTints[row.Index] = (byte)id;
            else if (row.Kind == SetKind.ShieldTint) Shown.ShieldTints[row.Index] = (byte)id;
            else
            {
                string key = Loadout.Key(row.Part.Piece, row.Part.Part);
                // Id 0 removes the entry rather than storing 0, matching how ColourOf reads a
                // missing key.
                if (id == 0) Shown.Dyes.Remove(key);
                else Shown.Dyes[key] = (byte)id;
            }
        }

        /// <summary>The swatches over the page: keys or the mouse browse them,
        /// taking one sets it and says the level a locked one opens at, and Back
        /// or a click outside leaves.</summary>
        private void StepPicker(in GameInput input)
        {
            int n = _pickIds.Count;
            // An empty list closes at once, so nothing below indexes into it.
            if (input.Back || n == 0) { _picking = null; Sound(0.2f); return; }
            if (input.Left) _pickLit = Mathf.Max(0, _pickLit - 1);
            if (input.Right) _pickLit = Mathf.Min(n - 1, _pickLit + 1);
            // Up and down move six, one line, as SwatchAt lays six to a line.
            if (input.Up) _pickLit = Mathf.Max(0, _pickLit - 6);
            if (input.Down) _pickLit = Mathf.Min(n - 1, _pickLit + 6);
            int at = PickAt(input.Mouse);
            if (at >= 0 && (input.MouseMoved || input.Click)) _pickLit = at;
            // Confirm that comes with a click is ignored, so a click outside the swatches never
            // takes the lit one.
            if ((input.Click && at >= 0) || (input.Confirm && !input.Click))
            {
                int id = _pickIds[Mathf.Clamp(_pickLit, 0, n - 1)];
                SetColour(_picking.Value, id);
                // A locked colour is still set; the message only tells the level it opens at.
                if (id != 0 && Loadouts.DyeOf((byte)id) is Dye dye
                    && dye.LevelFor(Grants.Mine) > Level) Say(Locked(dye.LevelFor(Grants.Mine)));
                _picking = null;
                Sound(0.35f);
                return;
            }
            if (input.Click && !_pickRect.Contains(input.Mouse))
            { _picking = null; Sound(0.2f); }
        }

        /// <summary>The swatch under the mouse, with a pixel of slack round
        /// each; -1 for none.</summary>
        private int PickAt(Vector2Int m)
        {
            for (int i = 0; i < _pickIds.Count; i++)
            {
                RectInt r = SwatchAt(i);
                // The slack is one pixel before and two after: a swatch at x 10 with width 8
                // answers from x 9 to 19.
                if (m.x >= r.x - 1 && m.x < r.xMax + 2 && m.y >= r.y - 1 && m.y < r.yMax + 2) return i;
            }
            return -1;
        }

        /// <summary>Swatch i, six to a line inside the picker.</summary>
        private RectInt SwatchAt(int i) => new RectInt(_pickRect.x + 7 + i % SwatchColumns * SwatchStep,
            _pickRect.y + 7 + i / SwatchColumns * SwatchStep, Swatch, Swatch);

        /// <summary>The picker over the settings column: a shadowed plate of
        /// swatches, the current one ringed, locked ones hatched, and the lit
        /// colour's name with the level it opens at.</summary>
        private void Picker(PixelPaint p)
        {
            Setting row = _picking.Value;
            // Rounds up, six to a line: 13 swatches give 3 lines.
            int rows = (_pickIds.Count + SwatchColumns - 1) / SwatchColumns;
            int w = 113;
            int h = Swatch + rows * SwatchStep - 3 + 16;
            // Centred on the settings column but kept at least 8 pixels inside the screen.
            int x = Mathf.Clamp(_settings.x + (_settings.width - w) / 2, 8, Width - 8 - w);
            int y = Mathf.Clamp(_settings.y, 8, Height - 8 - h);
            _pickRect = new RectInt(x, y, w, h);
            // The shadow is the same plate offset 2 right and 3 down.
            p.Slab(x + 2, y + 3, w, h, new Color32(0, 0, 0, 70), 1);
            p.Slab(x, y, w, h, MapInk.Ink, 1);
            p.Slab(x + 1, y + 1, w - 2, h - 2, PixelUI.PaperLight, 1);
            Color32 own = row.Kind == SetKind.Dye ? row.Part.Own : new Color32(200, 190, 170, 255);
            int current = ColourOf(row);
            var grants = Grants.Mine;
            for (int i = 0; i < _pickIds.Count; i++)
            {
                RectInt r = SwatchAt(i);
                int id = _pickIds[i];
                Dye dye = id != 0 ? Loadouts.DyeOf((byte)id) : null;
                bool locked = dye != null && dye.LevelFor(grants) > Level;
                Color32 fill = dye != null ? dye.Colour : own;
                if (i == _pickLit) p.Frame(r.x - 2, r.y - 2, r.width + 4, r.height + 4, PopupArt.GiltDark, 1);
                p.Fill(r.x, r.y, r.width, r.height, id == current ? PopupArt.Rubric : MapInk.Ink);
                p.Fill(r.x + 1, r.y + 1, r.width - 2, r.height - 2, fill);
                // The own colour is struck through.
                if (id == 0)
                    for (int t = 2; t < r.width - 2; t++) p.Set(r.x + t, r.yMax - 1 - t, MapInk.InkLight);
                if (locked)
                {
                    // A checker of every other pixel hatches the locked swatch, with a mark in its
                    // corner.
                    for (int py = r.y + 1; py < r.yMax - 1; py++)
                        for (int px = r.x + 1; px < r.xMax - 1; px++)
                            if ((px + py) % 2 == 0) p.Set(px, py, MapInk.InkFaint);
                    p.Fill(r.xMax - 4, r.y + 1, 3, 3, PopupArt.Rubric);
                }
            }
            int litId = _pickIds[Mathf.Clamp(_pickLit, 0, _pickIds.Count - 1)];
            Dye lit = litId != 0 ? Loadouts.DyeOf((byte)litId) : null;
            int line = y + h - 13;
            PixelText.Draw(p, Fit(lit != null ? lit.Name : "Own", w - 50), PixelArt.Body, x + 7, line,
                MapInk.Ink, 0, PixelText.Align.Left, null);
            if (lit != null && lit.LevelFor(grants) > Level)
            {
                string level = "Lv " + lit.LevelFor(grants).ToString();
                PixelText.Draw(p, level, PixelArt.Body, x + w - 7 - PixelText.Width(level, PixelArt.Body), line,
                    PopupArt.Rubric, 0, PixelText.Align.Left, null);
            }
        }

        public PixelPaint Paint()
        {
            var p = PixelPaint.Fresh(ref _paint, Width, Height);
            var frame = new RectInt(2, 2, Width - 4, Height - 4);
            PauseArt.PaperAt(p, frame);
            // Width beyond 640 widens the list by a quarter: at 800 wide, extra is 160 and listW
            // is 190.
            int extra = Mathf.Max(0, Width - 640);
            int left = frame.x + 8;
            int listW = 150 + extra / 4;
            int x = left + listW + 10;
            int top = 36;                 // below the header strip
            int bottom = frame.yMax - 36; // above the buttons
            // Tiles and row rectangles are rebuilt by this frame's painting, and the mouse pass
            // reads them.
            _tiles.Clear();
            _rowRects.Clear();
            Header(p, frame, x, frame.xMax - 8 - x);
            // Half the column height plus 10, never more than 150: a 200 pixel column gives 110.
            int figH = Mathf.Min(150, (bottom - top) / 2 + 10);
            // Off the arms page the figure stands at the top of the left column.
            if (_tab != 0) Figure(p, new RectInt(left, top, listW, figH));
            // The settings fill the left column below it.
            SettingsPanel(p, left, _tab != 0 ? top + figH + 6 : top, listW, bottom);
            // The tabs take back the rest of the row, the offers under them.
            Tabs(p, x, top, frame.xMax - 8 - x);
            // The page starts one TileStep down, under the tabs.
            _page = new RectInt(x, top + TileStep, frame.xMax - 8 - x,
                bottom - top - TileStep);
            if (_tab == 0) WeaponsPage(p, _page);
            else ArmourPage(p, _page);
            Whole(p, frame);
            Foot(p, frame);
            Tooltip(p);
            // Popups are painted last so they lie over the page.
            if (_savedOpen) SavedPopup(p);
            if (_picking != null) Picker(p);
            // The on-screen keyboard for a rename from a pad, centred at the foot.
            if (_entry.PadKeyboardOpen)
                _entry.DrawKeyboard(p, (Width - _entry.KeyboardWidth) / 2,
                    Height - _entry.KeyboardHeight - 8);
            return p;
        }

        /// <summary>The weapon's picture: its hilt's own art where there is
        /// one, otherwise the kit icon, painted with its tints.</summary>
        private Sprite WeaponPicture(out float turn)
        {
            // Hilt art has no turn of its own; only the kit icon gives one.
            turn = 0;
            var art = Hilts.Look(Shown.Weapon, Shown.Hilt);
            if (art != null) return Modes.Brawl.Finish.PaintWeapon(art, Shown.WeaponTints);
            return Modes.Brawl.Finish.PaintWeapon(BrawlKit.IconOf(Shown.Weapon, out turn), Shown.WeaponTints);
        }

        private Sprite CarriedPicture(int c, out float turn)
        {
            turn = 0;
            int shape = Shown.Carried[c];
            var art = Hilts.Look(shape, Shown.CarriedHilts[c]);
            if (art != null) return Modes.Brawl.Finish.PaintWeapon(art, Shown.CarriedTints[c]);
            return Modes.Brawl.Finish.PaintWeapon(BrawlKit.IconOf(shape, out turn), Shown.CarriedTints[c]);
        }

        private Sprite ShieldPicture() => ShieldPicture(Shown.Shield);
    }
}
