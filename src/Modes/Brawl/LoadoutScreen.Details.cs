/*
 * Draws the detail parts of the brawl loadout screen: item and shield icons, the tooltip card
 * beside a hovered or key-lit choice, the settings column for the lit slot, the figures of a
 * weapon's blow, the summary of all worn pieces, the saved-loadouts popup and the choice grid.
 * Icons are read from the kit or prefabs once per id and kept in dictionaries, a null result
 * included, so later frames reuse them. Tooltip picks its target, has Card draw the lines into a
 * separate paint, then copies that paint onto the screen. Weapon figures come from AttackOf, which
 * reads prefabs rather than a live weapon and scales the fitted figures by the strike's power.
 * SettingsPanel and WeaponGrid store their rects and scroll tops in fields, and they move the
 * scroll top to keep the lit row in view only while _follow is set.
 */
using System;
using System.Collections.Generic;
using Core;
using static Core.Enums;
using Games;
using UI.Pixel;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using static UnityEngine.Mathf;

namespace Modes.Brawl
{
    /// <summary>
    /// What the player takes into a brawl - weapons, a shield, carried
    /// things, clothing and looks - and what each piece comes to.
    /// </summary>
    public sealed partial class LoadoutScreen : IPixelGame, IPixelFullScreen
    {
        /// <summary>The icon a thing is drawn as, read once and kept, with
        /// the turn it is drawn at.</summary>
        private PixelPaint Icon(int i, out float turn)
        {
            // On a hit, the turn comes from _turns, and -45 is used when no turn was kept for this
            // id.
            if (_icons.TryGetValue(i, out var cached))
            {
                turn = _turns.TryGetValue(i, out var held) ? held : -45;
                return cached;
            }
            // On a miss, the sprite and its turn are read from the kit. A null sprite is still
            // stored as a null paint, so a thing without a sprite is not looked up again on each
            // frame.
            var sprite = BrawlKit.IconOf(i, out turn);
            var pixels = sprite != null ? PixelUI.Pixels(sprite) : null;
            _icons[i] = pixels;
            _turns[i] = turn;
            return pixels;
        }

        /// <summary>
        /// What a shield is drawn as - the worn form's own front, read off
        /// its prefab and kept.
        /// </summary>
        private PixelPaint ShieldIcon(int shield)
        {
            // Each shield index is kept after the first lookup, a null included when no prefab or
            // front was found, so the prefab is loaded at most once per shield.
            if (_shieldIcons.TryGetValue(shield, out var cached)) return cached;
            var asset = Saving.Content.Prefab("thing/" + BrawlKit.Shields[shield]);
            // The true argument makes the search include inactive children, so a worn shield that
            // is switched off inside the prefab is still found.
            var worn = asset != null
                ? asset.GetComponentInChildren<Player.Shield>(true)
                : null;
            PixelPaint pixels = worn != null && worn.front != null
                ? PixelUI.Pixels(worn.front)
                : null;
            _shieldIcons[shield] = pixels;
            return pixels;
        }

        /// <summary>
        /// Draw the outline of a shape of the given girth, centred in the box.
        /// </summary>
        private static void Build(PixelPaint p, RectInt box, int girth, bool open)
        {
            // The shape grows two pixels wider per girth step: girth 0 is 4 wide and girth 3 is 10
            // wide. Its height leaves three pixels at the top and bottom of the box.
            var cylW = 4 + girth * 2;
            var cylH = box.height - 6;
            // An open shape is drawn in light paper, any other in light ink.
            var col = open ? PixelUI.PaperLight : MapInk.InkLight;
            // It is centred with integer division: a box 20 wide and a shape 10 wide puts x five
            // pixels in.
            var x = box.x + (box.width - cylW) / 2;
            var y = box.y + 3;
            // The parts are a 3x3 head centred at the top, a body starting at y+4 and cylH-8 tall,
            // and two legs 2 wide and 4 tall at the two sides. For a box 30 tall, cylH is 24, the
            // body runs from y+4 to y+20, and the legs run from y+20 to y+24.
            p.Fill(x + cylW / 2 - 1, y, 3, 3, col);
            p.Fill(x, y + 4, cylW, cylH - 8, col);
            p.Fill(x + 1, y + cylH - 4, 2, 4, col);
            p.Fill(x + cylW - 3, y + cylH - 4, 2, 4, col);
        }

        /// <summary>A tooltip to either side of the element under the pointer.</summary>
        private void Tooltip(PixelPaint p)
        {
            // No tooltip is drawn while the saved popup is open or while _picking holds a value.
            if (_savedOpen || _picking.HasValue) return;

            // The one under the pointer, or - only once the keys have been
            // used - the one they have lit.
            Place place;
            int value;
            RectInt at;
            // First choice is the hovered tile. Its index is checked against the count of its
            // place's choices, so an index beyond a shorter list falls through to the next case.
            if (_hoverTile.place >= 0 && _hoverTile.i >= 0
                && _hoverTile.i < Choices(Places()[_hoverTile.place]).Count)
            {
                place = Places()[_hoverTile.place];
                value = Choices(place)[_hoverTile.i];
                // The rect is taken from the recorded tiles. A zero-width rect turns the tooltip
                // off further down.
                at = _tiles.Find(t =>
                    t.place == _hoverTile.place && t.i == _hoverTile.i).at;
            }
            else if (_tab == 0 && _hoverChoice >= 0
                && _hoverChoice < Choices(Lit).Count)
            {
                // Second choice, only on tab 0, is the hovered grid cell. Its rect is worked out
                // from the grid origin, with the row shifted by the scroll top. With Columns 4,
                // _hoverChoice 9 and _choiceTop 1, this is column 1, row 1.
                place = Lit;
                value = Choices(place)[_hoverChoice];
                var col = _hoverChoice % Columns;
                var row = _hoverChoice / Columns - _choiceTop;
                at = new RectInt(_choices.x + col * Cell, _choices.y + row * Cell,
                    Cell, Cell);
            }
            else if (_keysUsed && _panel == 2 && (_tab != 0 || _wzone == 1))
            {
                // Third choice is the key-lit choice. It applies only after the keys have been
                // used, on panel 2, and on a tab other than 0 or in weapon zone 1. On tab 0 the
                // rect is worked out like a grid cell; on other tabs it comes from the tile list.
                place = Lit;
                var choices = Choices(place);
                if (_litChoice < 0 || _litChoice >= choices.Count) return;
                value = choices[_litChoice];
                var tile = _tiles.Find(t =>
                    t.place == _litSlot && t.i == _litChoice);
                var col = _litChoice % Columns;
                var row = _litChoice / Columns - _choiceTop;
                at = _tab != 0 ? tile.at
                    : new RectInt(_choices.x + col * Cell,
                        _choices.y + row * Cell, Cell, Cell);
            }
            else return;

            // The body looks (build, eyes, skin, hair, beard and hair colour) get no card, nor
            // does a target with no width.
            var kind = place.Kind;
            if (kind == Kind.Build || kind == Kind.Eyes || kind == Kind.Skin || kind == Kind.Hair
                || kind == Kind.Beard || kind == Kind.HairColour || at.width == 0) return;

            const int cardW = 156;
            // The card is drawn into its own 156x320 paint. Card returns the height it used, and
            // only that many rows are copied.
            var card = new PixelPaint(cardW, 320);
            var h = Card(card, place, value, cardW);
            // The card goes right of the element if it ends within 4 pixels of Width, otherwise
            // left of it. With Width 480 and at.xMax 350, 350+4+156 is 510, which is more than
            // 476, so x is at.x minus 160.
            var x = at.xMax + 4 + cardW > Width - 4 ? at.x - 4 - cardW : at.xMax + 4;
            var y = Mathf.Clamp(at.y - 4, 4, Height - 4 - h);
            // A translucent shadow is offset 2 right and 3 down, then an ink border, then paper
            // one pixel inside it.
            p.Slab(x + 2, y + 3, cardW, h, new Color32(0, 0, 0, 70), 1);
            p.Slab(x, y, cardW, h, MapInk.Ink, 1);
            p.Slab(x + 1, y + 1, cardW - 2, h - 2, PixelUI.PaperLight, 1);
            // Only card pixels with some alpha are copied, shifted one pixel in so the border
            // stays. The row and column counts stop two short of the card size to match the paper
            // inset.
            for (var row = 0; row < h - 2; row++)
            for (var col = 0; col < cardW - 2; col++)
            {
                var px = card.Px[row * card.W + col];
                if (px.a > 0) p.Set(x + 1 + col, y + 1 + row, px);
            }
        }

        /// <summary>Draws the tooltip's lines into <paramref name="p"/> and
        /// returns how tall they come to.</summary>
        private int Card(PixelPaint p, Place place, int value, int w)
        {
            // left is the x of every line. right is moved down after each line, and its final
            // value plus padding is the height returned.
            int left = 7, right = 6;
            // room is the card width less Swatch, and it is the width that names and wrapped text
            // are fitted to.
            var room = w - Swatch;
            var taken = Taken(place);
            // A layer's plain form of the taken piece, or the plain face of a taken weapon or
            // carried thing, counts as the taken thing itself. Hovering it then reads "Worn now"
            // instead of a comparison.
            if (place.Kind == Kind.Layer && taken >= 0 && value == BrawlKit.PlainOf(taken)) value = taken;
            if ((place.Kind == Kind.Weapon || place.Kind == Kind.Carried) && taken >= 0 && value == Skins.Face(taken)) value = taken;
            // against is set whenever the card's value is not what is taken now, and it turns on
            // the comparison lines below.
            var against = value != taken;
            // A negative value reads "Nothing", except for weapons, where ChoiceName names even a
            // negative value.
            var none = value < 0 && place.Kind != Kind.Weapon;
            var name = none ? "Nothing" : ChoiceName(place, value);
            if (place.Kind == Kind.Layer && BrawlKit.IsMake(value)) name += " (" + BrawlKit.MakeName(value).ToLowerInvariant() + ")";
            PixelText.Draw(p, Fit(name, room), PixelArt.Caps, left, right, MapInk.Ink, 0);
            right += SwatchStep;
            if (!against)
            {
                PixelText.Draw(p, "Worn now", PixelArt.Body, left, right, PopupArt.Rubric,
                    0);
                right += SetRow;
            }
            // Blocked returns a reason to show, or null when the choice is allowed.
            var blocked = Blocked(place, value);
            if (blocked != null)
            {
                // A choice that has been ruled out says why - and breaks,
                // rather than running off the tooltip's own edge.
                foreach (var line in Wrap(blocked, room))
                {
                    PixelText.Draw(p, line, PixelArt.Body, left, right, PopupArt.Rubric, 0);
                    right += 11;
                }
                right += 2;
            }
            // When the level needed is above the level reached, one line says why. A need of
            // int.MaxValue shows the grant holder or "Developer only". Any other need reads as a
            // level, so a need of 12 at level 8 prints "Opens at level 12".
            var need = LevelOf(place, value);
            if (need > LevelAt(place))
            {
                string kept;
                // A layer piece is bounds-checked against Pieces before its grant is read. A
                // banner looks up its cut at value+1, and the pattern binds only a non-null grant.
                if (place.Kind == Kind.Layer && value >= 0 && value < BrawlKit.Pieces.Length &&
                    Grants.Given(BrawlKit.Pieces[value]))
                    kept = Grants.Whose(BrawlKit.Pieces[value]);
                else if (place.Kind == Kind.Banner &&
                         BackBanner.CutOf(value + 1)?.Given is { } given)
                    kept = Grants.Whose(given);
                else
                    kept = "Developer only";

                PixelText.Draw(p,
                    need >= int.MaxValue ? kept : Loc.F("Opens at level {0}", need), PixelArt.Body, left,
                    right, PopupArt.Rubric, 0);
                right += SetRow;
            }
            // Shields get no "Against" line. When nothing is taken, the line reads "nothing",
            // except for weapons, where the taken value is named.
            if (against && place.Kind != Kind.Shield)
            {
                var vs = taken >= 0 || place.Kind == Kind.Weapon ? ChoiceName(place, taken) : "nothing";
                PixelText.Draw(p, Fit(Loc.F("Against {0}", vs), room), PixelArt.Body, left, right, MapInk.InkFaint, 0);
                right += SetRow;
            }
            // A weapon's own figures use the shown hilt's mods only when it is the shown weapon
            // and has fittings. The compared weapon uses them only when it has fittings. A layer,
            // further down, gets piece figures when it has a value or is being compared, and
            // int.MinValue there means there is nothing to compare against.
            if (place.Kind == Kind.Weapon && BrawlKit.Valid(value))
                right = WeaponFiguresAt(p, left, right, room, value,
                    value == Shown.Weapon && Fittings.Has(value)
                        ? Fittings.ModsOf(Shown.Hilt)
                        : Fittings.Mods.None,
                    against ? taken : -1,
                    Fittings.Has(taken) ? Fittings.ModsOf(Shown.Hilt) : Fittings.Mods.None);
            else if (place.Kind == Kind.Carried && value >= 0)
                // A carried thing may push another out of the pack, so where
                // it would hang is worked out with it in place.
                {
                    // The carried list is cloned so the trial placement leaves Shown.Carried
                    // unchanged. Pack writes two leading entries and then one per carried slot
                    // into out_, which is why the slot is read at 2 + place.Index. A false result
                    // means the thing fits nowhere.
                    var carried = (int[])Shown.Carried.Clone();
                    carried[place.Index] = value;
                    var out_ = new int[2 + carried.Length];
                    var fits = BrawlKit.Pack(Shown.Weapon, Shown.Shield, carried, out_);
                    PixelText.Draw(p, fits ? HangName(out_[2 + place.Index]) : "No slot left it fits", PixelArt.Body, left, right,
                        fits ? MapInk.InkLight : PopupArt.Rubric, 0);
                    right += SetRow;

                    // A carried thing that is a valid weapon shows weapon figures without mods.
                    // One that maps to a shield shows shield figures instead.
                    if (BrawlKit.Valid(value))
                        right = WeaponFiguresAt(p, left, right, room, value,
                            Fittings.Mods.None,
                            against ? taken : -1,
                            Fittings.Mods.None);
                    else if (BrawlKit.ShieldOf(value) >= 0)
                        right = ShieldFiguresAt(p, left, right, room,
                            BrawlKit.ShieldOf(value),
                            against ? BrawlKit.ShieldOf(taken) : -1);
                }
            else if (place.Kind == Kind.Shield && BrawlKit.ShieldOf(value) >= 0)
                right = ShieldFiguresAt(p, left, right, room, BrawlKit.ShieldOf(value),
                    against ? BrawlKit.ShieldOf(taken) : -1);
            else if (place.Kind == Kind.Layer && (value >= 0 || against))
                right = PieceFiguresAt(p, left, right, room, value,
                    against ? taken : int.MinValue);
            // The points bar fills in proportion to cost over 30, so a cost of 15 fills half of
            // it.
            if (Cost(place, value) > 0)
                right = Bar(p, left, right, room, "Points", Cost(place, value).ToString(),
                    Cost(place, value) / 30f, PopupArt.Rubric);
            // Four pixels of bottom padding are added to the height.
            return right + 4;
        }

        /// <summary>Words broken to a set of lines that stay inside the tooltip.</summary>
        private static List<string> Wrap(string text, int room)
        {
            // The wrap is greedy and goes word by word. A word wider than room on its own still
            // goes on a line by itself, because a break needs a non-empty line. Empty text gives
            // no lines.
            var lines = new List<string>();
            var cur = "";
            foreach (var word in text.Split(' '))
            {
                var test = cur.Length == 0 ? word : cur + " " + word;
                // When adding the word would overflow, the line so far is closed and the word
                // starts the next one.
                if (PixelText.Width(test, PixelArt.Body) > room && cur.Length > 0)
                {
                    lines.Add(cur);
                    cur = word;
                }
                else cur = test;
            }
            if (cur.Length > 0) lines.Add(cur);
            return lines;
        }

        /// <summary>
        /// The lit element's own controls: its name, what it is, the figures
        /// of its blow where it is a weapon, then its settings for as many
        /// rows as the column has left.
        /// </summary>
        private void SettingsPanel(PixelPaint p, int x, int y, int w, int bottom)
        {
            var place = Lit;
            var taken = Taken(place);
            // The title reads "Nothing" only for an empty slot of a kind that can be empty.
            // Weapons and the body looks always name their value.
            var nothing = taken < 0 && place.Kind != Kind.Weapon && place.Kind != Kind.Build
                && place.Kind != Kind.Eyes && place.Kind != Kind.Skin && place.Kind != Kind.Hair
                && place.Kind != Kind.Beard && place.Kind != Kind.HairColour;
            var title = nothing ? "Nothing" : ChoiceName(place, taken);
            PixelText.Draw(p, Fit(title, w), PixelArt.Caps, x, y, nothing ? MapInk.InkFaint : MapInk.Ink, 0);
            y += 16;

            // The second line says where the thing sits. The eyes row depends on the shown skin,
            // and a layer uses its layer's name.
            PixelText.Draw(p,
                place.Kind == Kind.Weapon ? "In hand" : place.Kind == Kind.Shield ? "On the arm"
                : place.Kind == Kind.Carried ? CarriedNames[place.Index]
                : place.Kind == Kind.Build ? "Build" : place.Kind == Kind.Eyes ? Player.BodyLook.EyeRow(Shown.Skin)
                : place.Kind == Kind.Skin ? "Skin" : place.Kind == Kind.Hair ? "Hair" : place.Kind == Kind.Beard ? "Beard"
                : place.Kind == Kind.HairColour ? "Hair colour" : place.Kind == Kind.Banner
                ? "Up the back" : LayerName(place.Layer),
                PixelArt.Body, x, y, MapInk.InkLight, 0);
            y += 13;
            // Blow figures appear only for weapons and carried things on tab 0. The hovered choice
            // is preferred when it is a real thing; otherwise the taken one is used.
            if ((place.Kind == Kind.Weapon || place.Kind == Kind.Carried) &&
                _tab == 0)
            {
                var cands = Choices(place);
                var sel = _hoverChoice >= 0 && _hoverChoice < cands.Count
                    && cands[_hoverChoice] >= 0
                    ? cands[_hoverChoice] : taken;
                // The plain face of what is taken is what is taken.
                if (sel >= 0 && sel == Skins.Face(taken)) sel = taken;
                // The figures are compared against the taken thing only when the one shown differs
                // from it.
                if (BrawlKit.Valid(sel))
                    y = AttackFiguresAt(p, x, y, w, sel,
                        sel != taken ? taken : -1) + 2;
            }

            var list = Settings();
            if (list.Count == 0)
            {
                // The rect is recorded empty, or a wheel turn would walk
                // settings that are not there.
                _settings = new RectInt(x, y, w, 0);
                return;
            }
            p.HLine(x, y - 2, w, MapInk.InkFaint);
            y += 2;
            // At least one row is shown. If bottom minus y is 100 and SetRow is 13, seven rows
            // fit.
            _visibleSettings = Mathf.Max(1, (bottom - y) / SetRow);
            _settings = new RectInt(x, y, w, _visibleSettings * SetRow);
            // The lit setting is kept inside the list. With _follow set, the top moves only as far
            // as needed to bring the lit row into view.
            _litSet = Mathf.Clamp(_litSet, 0, list.Count - 1);
            if (_follow)
            {
                if (_litSet < _setTop) _setTop = _litSet;
                else if (_litSet >= _setTop + _visibleSettings)
                    _setTop = _litSet - _visibleSettings + 1;
            }
            // The top is clamped so the last page is full: with 10 settings and 7 visible rows,
            // the top is at most 3.
            _setTop = Mathf.Clamp(_setTop, 0, Mathf.Max(0, list.Count - _visibleSettings));
            for (var i = 0; i < _visibleSettings; i++)
            {
                var set = _setTop + i;
                if (set >= list.Count) break;
                // The lit row is highlighted only while panel 3 has focus.
                SettingRow(p, list[set], x, y + i * SetRow, w, set == _litSet && _panel == 3);
            }
            // An up arrow shows when the list is scrolled, and a down arrow when rows remain below
            // the view.
            if (_setTop > 0) Arrow(p, x + w - 6, y - 5, true);
            if (_setTop + _visibleSettings < list.Count) Arrow(p, x + w - 6, _settings.yMax + 1, false);
        }

        /// <summary>
        /// A weapon's <c>MeleeWeapon</c>, found beneath the pickup the
        /// catalogue names it by.
        /// </summary>
        private static Player.MeleeWeapon MeleeOf(int weapon)
        {
            // The result is null when the weapon has no pickup or no MeleeWeapon under it,
            // inactive children included.
            var pickup = BrawlKit.PickupOf(weapon);
            return pickup != null ? pickup.GetComponentInChildren<Player.MeleeWeapon>(true) : null;
        }

        /// <summary>Which of a grip's three strikes a blow is - the attack,
        /// the alt attack, or the close.</summary>
        private static Player.Strike BlowOf(Player.WeaponGrip grip, int blow) => blow switch
        {
            0 => grip.attack,
            1 => grip.alt,
            _ => grip.close,
        };

        /// <summary>The name of a blow and the strike it makes, or "none"
        /// where there is no strike.</summary>
        private static string BlowName(Player.Strike strike, int blow)
            => (blow switch { 1 => "Alt attack", 0 => "Attack", _ => "Close" })
               + ": " + (strike == Player.Strike.None ? "none" : StrikeWord(strike));

        /// <summary>
        /// What a blow comes to, read off the prefabs with no live weapon
        /// needed: the weapon's fitted figures scaled by the strike's power,
        /// and its windup by the grip's and the kind of strike.
        /// </summary>
        private Attack AttackOf(int weapon, int grip, int blow)
        {
            // With no melee component the default Attack comes back with Known false, which
            // AttackFiguresAt treats as nothing to draw.
            var melee = MeleeOf(weapon);
            if (melee == null) return default;
            // The shown hilt's mods apply only to the weapon currently shown, and only when it
            // takes fittings.
            var fitted = Fitted(weapon, weapon == Shown.Weapon && Fittings.Has(weapon)
                ? Fittings.ModsOf(Shown.Hilt)
                : Fittings.Mods.None);
            // The grip is clamped to the weapon's grips, so grip 3 on a weapon with two grips
            // reads grip 1.
            var look = melee.GripAt(Mathf.Clamp(grip, 0, melee.GripCount - 1));
            var strike = BlowOf(look, blow);
            // A grip with no strike on this button is Known but None, which draws a single line
            // instead of bars.
            if (strike == Player.Strike.None) return new Attack { Known = true, None = true };

            var strength = melee.PowerOf(look, strike);
            // pace scales the windup: butt 0.7, bash 0.5, thrust and hook 0.9, anything else 1. A
            // fitted windup of 0.8 with a grip windup of 1 and a bash comes to 0.4 s.
            var pace = strike switch
            {
                Player.Strike.Butt => 0.7f,
                Player.Strike.Bash => 0.5f,
                Player.Strike.Thrust or Player.Strike.Hook => 0.9f,
                _ => 1f,
            };
            var mix = melee.MixOf(look, strike);
            // Damage and stagger are multiplied by the strike's power. Stamina is multiplied by
            // the weapon's hookCost only for a hook.
            return new Attack
            {
                Known = true,
                Damage = fitted.Damage * strength,
                Stagger = fitted.Stagger * strength,
                Mix = mix,
                Pierce = mix.pierce,
                Windup = fitted.Windup * look.windup * pace,
                Stamina = fitted.Stamina * (strike == Player.Strike.Hook ? melee.hookCost : 1f),
                Wound = melee.KindOf(look, strike),
                Unblockable = melee.unblockable,
            };
        }

        /// <summary>
        /// The figures the shown blow comes to - damage, stagger, armour
        /// piercing, windup and stamina, held against another weapon's same
        /// blow where one is given - and how it wounds.
        /// </summary>
        private int AttackFiguresAt(PixelPaint p, int x, int y, int w, int weapon, int against)
        {
            // The grip and blow shown are the screen's _showGrip and _showBlow, so every weapon
            // compared is read at the same grip and button.
            var figs = AttackOf(weapon, _showGrip, _showBlow);
            if (!figs.Known) return y;
            if (figs.None)
            {
                PixelText.Draw(p, "Nothing on this button in this grip.", PixelArt.Body, x, y,
                    MapInk.InkFaint, 0);
                return y + SetRow;
            }
            // With nothing to compare, faced is the blow itself, and each bar gets its own value
            // as the second figure.
            var faced = against >= 0 ? AttackOf(against, _showGrip, _showBlow) : figs;
            // A compared weapon whose blow is unknown or empty is ignored, and the bars fall back
            // to their own value.
            var compared = against >= 0 && faced.Known && !faced.None;

            // The bar scales are 60 for damage, 80 for stagger, 100 for armour piercing, 1.2 s for
            // windup and 30 for stamina. Piercing is a fraction shown in hundreds, so 0.35 reads
            // 35%.
            y = Bar(p, x, y, w, "Damage", figs.Damage, compared ? faced.Damage : figs.Damage,
                figs.Damage.ToString("0"), 60, "0", PixelUI.Blood);
            y = Bar(p, x, y, w, "Stagger", figs.Stagger, compared ? faced.Stagger : figs.Stagger,
                figs.Stagger.ToString("0"), 80, "0", PixelUI.Blood);
            // How much of the blow gets through armour.
            y = Bar(p, x, y, w, "Through armour", figs.Pierce * 100, compared ? faced.Pierce * 100 : figs.Pierce * 100,
                Mathf.RoundToInt(figs.Pierce * 100) + "%", 100, "0", PixelUI.Blood);
            y = Bar(p, x, y, w, "Windup", figs.Windup, compared ? faced.Windup : figs.Windup,
                figs.Windup.ToString("0.00") + " s", 1.2f, "0.00", PixelUI.Navy, farIsGood: true);
            y = Bar(p, x, y, w, "Stamina", figs.Stamina, compared ? faced.Stamina : figs.Stamina,
                figs.Stamina.ToString("0"), 30, "0", PixelUI.Moss, farIsGood: true);
            // How the blow wounds, and its mix of cut, thrust and blunt.
            var how = figs.Wound switch
            {
                Core.Enums.WeaponType.Spear => "Stabs",
                Core.Enums.WeaponType.Blunt => figs.Mix.stab > 0.01f ? "Crushes and pierces"
                    : "Crushes",
                _ => "Cuts",
            };
            // Spear wounds read "Stabs". Blunt wounds read "Crushes", with "and pierces" added
            // when the thrust share is over 0.01. Every other kind reads "Cuts". The three shares
            // follow as rounded percentages.
            PixelText.Draw(p, Fit(Loc.F("{0} - cut {1}% thrust {2}% blunt {3}%", how,
                    Mathf.RoundToInt(figs.Mix.cut * 100), Mathf.RoundToInt(figs.Mix.stab * 100),
                    Mathf.RoundToInt(figs.Mix.blunt * 100)), w),
                PixelArt.Body, x, y, MapInk.InkLight, 0);
            y += SetRow;
            // An unblockable weapon adds a warning line in rubric.
            if (figs.Unblockable)
            {
                PixelText.Draw(p, Fit("Unblockable - only a parry stops it", w),
                    PixelArt.Body, x, y, PopupArt.Rubric, 0);
                y += SetRow;
            }
            return y;
        }

        /// <summary>
        /// What every piece worn comes to together - the share of each part
        /// of the body covered, and the whole weight.
        /// </summary>
        private void Whole(PixelPaint p, RectInt sheet)
        {
            // The summary line sits 33 pixels above the bottom of the sheet, below a rule drawn 4
            // pixels higher.
            var all = FiguresOfPieces(Shown.Pieces);
            var x = sheet.x + 10;
            var y = sheet.yMax - 33;
            // Each figure moves x along by the label width plus 4, then 27 past the bar to the
            // percent, then by Cell to the next figure.
            void Figure(string name, float share)
            {
                PixelText.Draw(p, name, PixelArt.Body, x, y, MapInk.InkLight, 0);
                x += PixelText.Width(name, PixelArt.Body) + 4;
                // The bar is at most full; the figure beside it says the rest.
                p.Fill(x, y + 4, SavedRow, 3, MapInk.InkFaint);
                // The share is clamped before filling, so a share of 1.3 fills all 24 pixels, and
                // the percent beside it still shows the full figure.
                p.Fill(x, y + 4, Mathf.RoundToInt(24 * Mathf.Clamp01(share)), 3, PixelUI.Woad);
                x += 27;
                PixelText.Draw(p, Percent(share), PixelArt.Body, x, y, MapInk.Ink, 0);
                x += Cell;
            }
            p.HLine(sheet.x + 8, y - 4, sheet.width - 16, MapInk.InkFaint);
            Figure("Head", all.Head);
            Figure("Body", all.Body);
            Figure("Arms", all.Arms);
            Figure("Legs", all.Legs);
            Figure("Arrows", all.Arrows);
            // The weight has at most one decimal: 12.0 reads "12" and 12.46 reads "12.5".
            PixelText.Draw(p, "Weight", PixelArt.Body, x, y, MapInk.InkLight, 0);
            x += PixelText.Width("Weight", PixelArt.Body) + 4;
            PixelText.Draw(p, all.Weight.ToString("0.#") + " kg", PixelArt.Body, x, y, MapInk.Ink, 0);
        }

        /// <summary>The saved loadouts, in a popup over the screen.</summary>
        private void SavedPopup(PixelPaint p)
        {
            var w = 210;
            // The popup is 210 wide and at most 280 tall, but never taller than the screen less
            // 60. It is centred across, 34 pixels from the top, and stored in _popup.
            var h = Mathf.Min(Height - 60, 280);
            _popup = new RectInt((Width - w) / 2, 34, w, h);
            p.Slab(_popup.x + 3, _popup.y + 4, w, h, new Color32(0, 0, 0, 80));
            p.Slab(_popup.x, _popup.y, w, h, MapInk.Ink);
            p.Slab(_popup.x + 1, _popup.y + 1, w - 2, h - 2, PixelUI.PaperLight);
            // The saved column is inset 10 pixels from the left and starts SavedRow pixels down.
            SavedColumn(p, _popup.x + 10, _popup.y + SavedRow, w - TileStep, h - 32);
        }

        /// <summary>The icon painted in a thing's own tints - falling back to
        /// the plain icon where there are none to paint.</summary>
        private PixelPaint Icon(int i, byte[] tints, out float turn)
        {
            // The plain icon is fetched first, so turn is always set from the kept icon data
            // whether or not tints apply.
            var naked = Icon(i, out turn);
            var dress = tints != null ? BrawlKit.IconOf(i, out _) : null;
            var cut = dress != null ? Modes.Brawl.Finish.PaintWeapon(dress, tints) : null;
            // The plain icon is returned when there are no tints, when painting gives null or the
            // same sprite, or when the painted sprite yields no pixels.
            return cut != null && cut != dress ? PixelUI.Pixels(cut) ?? naked : naked;
        }

        /// <summary>
        /// The choice grid is drawn for the lit place. It has GridRows rows of Columns cells
        /// starting at _choiceTop, with marks for the lit, worn, hovered, empty and non-fitting
        /// choices.
        /// </summary>
        private void WeaponGrid(PixelPaint p, List<int> choices)
        {
            // The row count is rounded up: 10 choices in 4 columns make 3 rows.
            var rows = (choices.Count + Columns - 1) / Columns;
            var listRow = _litChoice / Columns;
            if (_follow)
            {
                if (listRow < _choiceTop) _choiceTop = listRow;
                else if (listRow >= _choiceTop + GridRows) _choiceTop = listRow - GridRows + 1;
            }
            for (var r = 0; r < GridRows; r++)
            for (var c = 0; c < Columns; c++)
            {
                // The break leaves only the inner loop, but every later row breaks at once, so
                // nothing past the list is drawn.
                var i = (_choiceTop + r) * Columns + c;
                if (i >= choices.Count) break;
                var x = _choices.x + c * Cell;
                var y = _choices.y + r * Cell;
                // The lit fill shows only while panel 2 has focus. A worn cell, matched against
                // TakenInList, gets a double rubric frame.
                var lit = i == _litChoice && _panel == 2;
                var worn = choices[i] == TakenInList(Lit);
                if (lit) p.Slab(x + 1, y + 1, SavedRow, SavedRow, PopupArt.GiltDark);
                p.Frame(x + 1, y + 1, SavedRow, SavedRow,
                    worn ? PopupArt.Rubric
                    : i == _hoverChoice ? PopupArt.GiltDark : MapInk.InkFaint);
                if (worn) p.Frame(x + 2, y + 2, 22, 22, PopupArt.Rubric);
                if (choices[i] < 0)
                {
                    // Nothing - a single slash across the cell.
                    for (var d = 5; d < 5 + 16; d++)
                        p.Set(x + d, y + Cell - 1 - d, MapInk.InkLight);
                }
                else
                {
                    var turn = 0f;
                    var shield = BrawlKit.ShieldOf(choices[i]);
                    // A shield is drawn as its own front.
                    var ic = shield >= 0 ? ShieldIcon(shield) : Icon(choices[i], out turn);
                    // Without an icon, the cell shows the first two letters of the thing's prefab
                    // name, or "??" when there is none.
                    if (ic != null)
                        PixelDraw.Icon(p, ic, x + 3, y + 3, TileStep, TileStep, false, turn);
                    else PixelText.Draw(p, BrawlKit.ThingPrefab(choices[i])?.Substring(0, 2) ?? "??",
                        PixelArt.Body, x + 7, y + 8, MapInk.InkLight, 0);
                    // A choice that is not worn and does not fit the lit place gets a pale
                    // checkerboard wash over every other pixel.
                    if (!worn && !Fits(Lit, choices[i]))
                        for (var sy = y + 2; sy < y + Cell - 2; sy++)
                            for (var sx = x + 2; sx < x + Cell - 2; sx++)
                                if ((sx + sy) % 2 == 0) p.Blend(sx, sy, new Color32(240, 232, 214, 200));
                }
            }
            // The arrows mark rows hidden above and below the grid.
            if (_choiceTop > 0) Arrow(p, _choices.xMax - 6, _choices.y - 5, true);
            if (_choiceTop + GridRows < rows) Arrow(p, _choices.xMax - 6, _choices.y + GridRows * Cell + 1, false);
        }

        /// <summary>What a place's icon is tinted with - the weapon's tints,
        /// a carried thing's own, and none for anything else.</summary>
        private byte[] TintsOf(Place place) =>
            place.Kind == Kind.Weapon ? Shown.WeaponTints
            : place.Kind == Kind.Carried ? Shown.CarriedTints[place.Index]
            : null;
    }
}
