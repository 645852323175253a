/*
 * Draws the weapons page of the brawl loadout screen into a PixelPaint. The page has a column of
 * slot cards, a tall window showing the hovered or taken weapon or shield, a grid of choices, and
 * a button that opens a sheet of the shown weapon's combos. WeaponsPage draws the cards and then
 * hands off to WeaponsPageRest, which lays out the window, grid, button and sheet. Both store the
 * rectangles they draw in fields such as _slotCards, _choices, _combosButton, _combosSheet and
 * _combosClose, rebuilt on each draw. Tile pictures come from TileAt by the place's kind, and
 * head, banner and piece pictures are cached in dictionaries keyed by what they depend on.
 */
namespace Modes.Brawl
{
    using System;
    using System.Collections.Generic;
    using Core;
    using Player;
    using UI.Pixel;
    using UnityEngine;

    public sealed partial class LoadoutScreen : Games.IPixelGame, Games.IPixelFullScreen
    {
        // One choice in the grid: its picture, and marks for taken, barred and not yet earned.
        void TileAt(PixelPaint p, RectInt r, Place place, int value, bool keyed, bool hover)
        {
            int taken = TakenInList(place);
            // A tile is picked when its value equals the value taken, blocked when Blocked gives
            // any non-null result, and ahead when the choice's level is above the level reached at
            // the place.
            bool picked = value == taken;
            bool blocked = Blocked(place, value) != null;
            bool ahead = LevelOf(place, value) > LevelAt(place);

            p.Fill(r.x, r.y, r.width, r.height, picked ? PopupArt.Gilt : PixelUI.PaperLight);
            // Frame colour goes by priority: picked first, then keyed, then hover, then the faint
            // default.
            p.Frame(r.x, r.y, r.width, r.height,
                    picked ? PopupArt.Rubric : keyed ? PopupArt.GiltDark : hover ? MapInk.InkLight : MapInk.InkFaint);
            // Picked and keyed tiles get a second frame one pixel in, so they read stronger than a
            // hover, which only changes the frame colour.
            if (picked || keyed)
            {
                p.Frame(r.x + 1, r.y + 1, r.width - 2, r.height - 2,
                        picked ? PopupArt.Rubric : PopupArt.GiltDark);
            }

            if (place.Kind == Kind.Build)
            {
                // The build is drawn one pixel in, so it sits inside the frame.
                Build(p, new RectInt(r.x + 1, r.y + 1, r.width - 2, r.height - 2), value, picked);
            }
            else if (place.Kind == Kind.Hair || place.Kind == Kind.Beard)
            {
                // A choice of hair is shown on the whole head, not as a lock of it.
                PixelPaint icon = HeadIcon(place.Kind == Kind.Hair ? value : Shown.Hair,
                                           place.Kind == Kind.Beard ? value : Shown.Beard);
                // HeadIcon gives null when nothing visible was drawn, and the tile then stays
                // blank.
                if (icon != null)
                {
                    PixelDraw.Icon(p, icon, r.x + 2, r.y + 2, r.width - 4, r.height - 4);
                }
            }
            else if (place.Kind == Kind.Banner)
            {
                // A choice of banner is shown big.
                PixelPaint icon = value >= 0 ? BannerIcon(value + 1) : null;
                if (icon != null)
                {
                    PixelDraw.Icon(p, icon, r.x + 2, r.y + 2, r.width - 4, r.height - 4);
                }
            }
            else if (place.Kind == Kind.HairColour)
            {
                // The colour's three tones side by side.
                var c = HairLook.Colours[Mathf.Clamp(value, 0, HairLook.Colours.Length - 1)];
                Color32[] strands = { c.Item2, c.Item3, c.Item4 };
                for (var k = 0; k < 3; k++)
                {
                    // Each stripe is a third of the inner width plus one pixel, so the stripes
                    // overlap and leave no seam. With a 24-wide tile they start 3, 9 and 15 pixels
                    // in, each 7 wide.
                    p.Fill(r.x + 3 + k * (r.width - 6) / 3, r.y + 3,
                           (r.width - 6) / 3 + 1, r.height - 6, strands[k]);
                }
            }
            else if (place.Kind == Kind.Eyes || place.Kind == Kind.Skin)
            {
                // The thing itself: white, iris, pupil; or the skin in its shades.
                Color32 shown =
                    place.Kind == Kind.Eyes ? BodyLook.EyeSwatch(Shown.Skin, value)
                                            : BodyLook.SkinSwatch(value);
                // When the shown skin's ModBody has paints, an eye tile is a plain fill of the
                // swatch instead of a drawn eye.
                if (place.Kind == Kind.Eyes && BodyLook.ModBody(Shown.Skin)?.Paints is { Count: > 0 })
                {
                    p.Fill(r.x + 3, r.y + 3, r.width - 6, r.height - 6, shown);
                }
                else if (place.Kind == Kind.Eyes)
                {
                    // White band first, then a 6-wide iris column centred on it, then a 2×2 pupil
                    // at the tile's centre, each over the last.
                    p.Fill(r.x + 4, r.y + 6, r.width - 8, r.height - SetRow, new Color32(250, 250, 250, 255));
                    p.Fill(r.x + r.width / 2 - 3, r.y + 6, 6, r.height - SetRow, shown);
                    p.Fill(r.x + r.width / 2 - 1, r.y + r.height / 2 - 1, 2, 2, new Color32(10, 10, 10, 255));
                }
                else if (BodyLook.ModBody(value) != null)
                {
                    // A skin value with a ModBody gets a plain swatch, as the modded eye case
                    // does.
                    p.Fill(r.x + 3, r.y + 3, r.width - 6, r.height - 6, shown);
                }
                else
                {
                    // Three fixed shades are each passed through BodyLook.Remap with 0 and the
                    // tile's value, giving the chosen skin's stripes in the same layout as the
                    // hair colours.
                    Color32[] dark = { new Color32(219, 172, 147, 255),
                                       new Color32(202, 148, 117, 255),
                                       new Color32(186, 131,  99, 255) };
                    for (var k = 0; k < 3; k++)
                    {
                        Color32 strand = BodyLook.Remap(dark[k], 0, value);
                        p.Fill(r.x + 3 + k * (r.width - 6) / 3, r.y + 3, (r.width - 6) / 3 + 1, r.height - 6, strand);
                    }
                }
            }
            else if (value < 0)
            {
                // For any other kind, a negative value is marked by one diagonal stroke starting 5
                // pixels in from each side. It runs the opposite way to the blocked stroke below.
                for (var s = 5; s < r.width - 5; s++)
                {
                    p.Set(r.x + s, r.yMax - 1 - s, MapInk.InkLight);
                }
            }
            else
            {
                // The piece's own picture.
                PixelPaint icon = PieceIcon(value);
                if (icon != null)
                {
                    PixelDraw.Icon(p, icon, r.x + 2, r.y + 2, r.width - 4, r.height - 4);
                }
            }

            if (blocked)
            {
                for (var j = r.y + 1; j < r.yMax - 1; j++)
                {
                    for (var i = r.x + 1; i < r.xMax - 1; i++)
                    {
                        // Only pixels where x plus y is even are blended, a checkerboard over the
                        // inside of the frame at alpha 210.
                        if ((i + j) % 2 == 0)
                        {
                            // Paper lifted, not lifted off: the picture still shows through.
                            p.Blend(i, j, new Color32(240, 232, 214, 210));
                        }
                    }
                }
                // The blocked stroke runs corner to corner, 2 pixels in, with x and y rising
                // together.
                for (var s = 2; s < r.width - 2; s++)
                {
                    p.Set(r.x + s, r.y + s, PopupArt.RubricDark);
                }
            }

            if (ahead)
            {
                // Not-yet-earned is a 3×3 dot set 5 pixels in from the xMax side.
                p.Fill(r.xMax - 5 , r.y + 2 , 3 , 3 , PopupArt.Rubric );
            }

        }

        // A banner cut in the arms now worn, cached by both.
        PixelPaint BannerIcon(int cut)
        {
            // The key pairs the cut with the arms' Key, so changing the worn arms draws new
            // entries instead of reusing stale ones.
            string key = cut + "|" + Shown.BannerArms.Key;
            if (_bannerIcons.TryGetValue(key, out PixelPaint cached))
            {
                return cached;
            }
            // A null result is cached as well, so a cut that gives no pixels is not asked for
            // again until the cache is cleared.
            Color32[] pixels = BackBanner.Icon(cut, Shown.BannerArms, out int width, out int height);
            PixelPaint paint = null;
            if (pixels != null)
            {
                paint = new PixelPaint(width, height);
                // Copies the pixel array straight into the new paint, which is sized width by
                // height from the same call.
                Array.Copy(pixels, paint.Px, pixels.Length);
            }
            // Do not let the cache run without end.
            if (_bannerIcons.Count > 64)
            {
                _bannerIcons.Clear();
            }
            _bannerIcons[key] = paint;
            return paint;
        }

        // The whole head for a hair and beard, in the colours now worn.
        PixelPaint HeadIcon(int hair, int beard)
        {
            // The key holds every look the head is drawn in, so a change of hair colour, eyes or
            // skin makes a fresh icon.
            var key = (hair, beard, Shown.HairColour, Shown.Eyes, Shown.Skin);
            if (_headIcons.TryGetValue(key, out PixelPaint cached))
            {
                return cached;
            }
            Color32[] pixels = HairLook.Icon(hair, beard, Shown.HairColour, Shown.Eyes, Shown.Skin, out int width, out int height);
            PixelPaint paint = null;
            // Crop to what is drawn so the picture always fills the tile.
            if (pixels != null)
            {
                // The bounds start inverted. If no pixel has alpha above zero, maxX stays below
                // minX and no paint is made.
                int minX = width, minY = height, maxX = -1, maxY = -1;
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        if (pixels[y * width + x].a == 0)
                        {
                            continue;
                        }
                        minX = Mathf.Min(minX, x);
                        maxX = Mathf.Max(maxX, x);
                        minY = Mathf.Min(minY, y);
                        maxY = Mathf.Max(maxY, y);
                    }
                }
                if (maxX >= minX)
                {
                    // Rows are written from maxY downward, so the crop is also flipped vertically.
                    // With visible rows 2 to 5, source row 2 lands in row 3 and row 5 in row 0.
                    // Cropped keeps rows in order.
                    paint = new PixelPaint(maxX - minX + 1, maxY - minY + 1);
                    for (int y = minY; y <= maxY; y++)
                    {
                        for (int x = minX; x <= maxX; x++)
                        {
                            paint.Px[(maxY - y) * paint.W + (x - minX)] = pixels[y * width + x];
                        }
                    }
                }
            }
            // Same reset as the banner cache: at most 65 heads are kept.
            if (_headIcons.Count > 64)
            {
                _headIcons.Clear();
            }
            _headIcons[key] = paint;
            return paint;
        }

        // Armour's own icon, or else the first sprite drawn on its model, trimmed.
        PixelPaint PieceIcon(int piece)
        {
            // Keyed by piece alone and never cleared. Nulls are kept too, so a piece with no
            // picture is looked up once.
            if (_pieceIcons.TryGetValue(piece, out PixelPaint cached))
            {
                return cached;
            }
            ArmorPiece found = BrawlKit.ArmourOf(piece);
            PixelPaint icon = found != null && found.icon != null ? PixelUI.Pixels(found.icon) : null;
            if (icon == null && found != null)
            {
                // Searches every SpriteRenderer under the armour's root, inactive ones included,
                // and keeps the first whose sprite has any visible pixel after cropping.
                foreach (SpriteRenderer part in found.transform.root.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (part.sprite == null)
                    {
                        continue;
                    }
                    PixelPaint whole = PixelUI.Pixels(part.sprite);
                    if (whole == null)
                    {
                        continue;
                    }
                    PixelPaint cut = Cropped(whole);
                    if (cut != null)
                    {
                        icon = cut;
                        break;
                    }
                }
            }
            _pieceIcons[piece] = icon;
            return icon;
        }

        // The picture trimmed to its visible pixels.
        static PixelPaint Cropped(PixelPaint whole)
        {
            int minX = whole.W, minY = whole.H, maxX = -1, maxY = -1;
            for (var y = 0; y < whole.H; y++)
            {
                for (var x = 0; x < whole.W; x++)
                {
                    // Pixels with alpha 8 or less count as empty, so a faint halo does not widen
                    // the crop.
                    if (whole.Px[y * whole.W + x].a <= 8)
                    {
                        continue;
                    }
                    minX = Mathf.Min(minX, x);  maxX = Mathf.Max(maxX, x);
                    minY = Mathf.Min(minY, y);  maxY = Mathf.Max(maxY, y);
                }
            }
            // Nothing above the threshold gives null, which lets PieceIcon move on to the next
            // sprite.
            if (maxX < 0)
            {
                return null;
            }
            var cut = new PixelPaint(maxX - minX + 1, maxY - minY + 1);
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // Unlike HeadIcon's crop, rows keep their source order.
                    cut.Px[(y - minY) * cut.W + (x - minX)] = whole.Px[y * whole.W + x];
                }
            }
            return cut;
        }

        // A card for each slot, then the weapon window and the choices.
        void WeaponsPage(PixelPaint p, RectInt page)
        {
            // Where each carried thing hangs.
            BrawlKit.Pack(Shown, out int[] hangs);
            for (var slot = 0; slot < _slotCards.Length; slot++)
            {
                // Cards are 132 wide and 34 tall, stacked every 38 pixels with a 4-pixel gap. Slot
                // 2's card starts at page.y + 78. Each rectangle is stored in _slotCards.
                RectInt card = _slotCards[slot] = new RectInt(page.x, page.y + 2 + slot * 38, 132, 34);
                // The slot's place is taken from Places() at the same index as the card.
                Place place = Places()[slot];
                int taken = Taken(place);
                bool lit = slot == _litSlot;
                // A lit card is raised, slabbed in rubric instead of gilt-dark, only while _panel
                // is 2 and _wzone is 0.
                bool raised = lit && _panel == 2 && _wzone == 0;
                // Hover is ignored on the lit card, which already stands out.
                bool hover = slot == _hoverSlotCard && !lit;

                if (lit)
                {
                    p.Slab(card.x, card.y, card.width, card.height, raised ? PopupArt.Rubric : PopupArt.GiltDark);
                }
                else
                {
                    p.Slab(card.x, card.y, card.width, card.height, PixelUI.PaperLight);
                    p.Frame(card.x, card.y, card.width, card.height, hover ? MapInk.InkLight : MapInk.InkFaint);
                }

                // Weapons and shields have fixed tags. Other slots name where the taken thing
                // hangs, and fall back to CarriedNames when nothing is taken or hangs is negative.
                string tag = place.Kind == Kind.Weapon ? "In hand"
                           : place.Kind == Kind.Shield ? "On the arm"
                           : taken >= 0 && hangs[slot] >= 0 ? HangName(hangs[slot])
                           : CarriedNames[place.Index];
                var well = new RectInt(card.x + 3, card.y + 3, 28, 28);
                p.Fill(well.x, well.y, well.width, well.height, lit ? PopupArt.Gilt
                        : new Color32(226, 210, 180, 255));
                float turned = 0f;
                // Shields take ShieldIcon. Anything else goes through Icon with the place's tints,
                // which also reports the angle passed to the draw below.
                PixelPaint icon = taken < 0 ? null
                    : BrawlKit.ShieldOf(taken) >= 0 ? ShieldIcon(BrawlKit.ShieldOf(taken))
                    : Icon(taken, TintsOf(place), out turned);
                if (icon != null)
                {
                    // Turned as the icon asks.
                    PixelDraw.Icon(p, icon, well.x + 2, well.y + 2, well.width - 4, well.height - 4,
                                   false, turned);
                }

                // A lit card's slab is dark, so its text is paper-light. An empty slot's name is
                // faint.
                Color32 ink = lit ? PixelUI.PaperLight
                            : taken < 0 ? MapInk.InkFaint : MapInk.Ink;
                Color32 faint = lit ? PixelUI.PaperLight : MapInk.InkLight;
                int textX = well.xMax + 5;
                // Text starts 5 pixels right of the 28-wide well, so textW is 132 − 4 − 36 = 92.
                int textW = card.xMax - 4 - textX;
                // What the choice costs, right of the tag.
                int molds = Cost(place, taken);
                string price = molds > 0 ? molds.ToString() : "";
                // The tag is fitted into the space left after the price and a 3-pixel gap. The
                // price is right-aligned 4 pixels from the card's edge and drawn only when the
                // cost is above zero.
                PixelText.Draw(p, Fit(tag, textW - PixelText.Width(price, PixelArt.Body) - 3),
                               PixelArt.Body, textX, card.y + 4, faint);
                if (price.Length > 0)
                {
                    PixelText.Draw(p, price, PixelArt.Body,
                                   card.xMax - 4 - PixelText.Width(price, PixelArt.Body),
                                   card.y + 4, faint);
                }
                PixelText.Draw(p, Fit(taken < 0 ? "Nothing" : ChoiceName(place, taken), textW),
                               PixelArt.Body, textX, card.y + SwatchStep, ink);
            }
            // Passing the card width places the weapon window 8 pixels right of the cards.
            WeaponsPageRest(p, page, cardW: 132);
        }


        // One of the hilt's own, or, failing that, the blade as the field has it.
        static Sprite WeaponSprite(int weapon, string[] hilt)
        {
            // Hilts.Look is tried first. Otherwise the sprite comes from the pickup's
            // ProceduralWeapon, and a missing link at any step gives null.
            Sprite look = Hilts.Look(weapon, hilt);
            if (look != null)
            {
                return look;
            }
            WeaponPickup pickup = BrawlKit.PickupOf(weapon);
            ProceduralWeapon art = pickup != null ? pickup.GetComponentInChildren<ProceduralWeapon>(true) : null;
            SpriteRenderer body = art != null ? art.GetComponentInChildren<SpriteRenderer>(true) : null;
            return body != null ? body.sprite : null;
        }

        // The weapon or shield hovered, else the one taken, drawn as large as the box allows.
        // A reskin hovered for the thing taken shows the thing taken.
        void WeaponWindow(PixelPaint p, RectInt box)
        {
            p.Slab(box.x, box.y, box.width, box.height, PopupArt.GiltDark);
            p.Slab(box.x + 2, box.y + 2, box.width - 4, box.height - 4, MapInk.InkFaint);

            List<int> choices = Choices(Lit);
            // -2 stands for no hover, so it cannot be confused with a negative choice value such
            // as an empty one.
            int hovered = _hoverChoice >= 0 && _hoverChoice < choices.Count ? choices[_hoverChoice] : -2;
            // Only a carried slot with no hover asks whether its taken thing is a shield. Every
            // other case gets -1.
            int carriedShield = Lit.Kind == Kind.Carried && hovered == -2 ? BrawlKit.ShieldOf(Taken(Lit)) : -1;
            Sprite sprite;
            if (Lit.Kind == Kind.Shield && hovered == -2)
            {
                // A shield slot with no hover shows ShieldPicture's look instead of a bare shield
                // sprite.
                sprite = ShieldPicture();
            }
            else if (carriedShield >= 0 && carriedShield == Points.LookShield(Shown))
            {
                sprite = ShieldPicture(carriedShield);
            }
            else
            {
                // A shield hovered or taken in any other case shows the front of its prefab.
                int shield = BrawlKit.ShieldOf(hovered != -2 ? hovered : Taken(Lit));
                if (shield >= 0)
                {
                    sprite = ShieldSprite(shield);
                }
                else if (Lit.Kind == Kind.Shield && hovered < 0)
                {
                    // A shield slot hovering a negative choice shows nothing.
                    sprite = null;
                }
                else
                {
                    int weapon = hovered != -2 ? hovered : Taken(Lit);
                    // Hovering the skin face of the taken weapon shows the taken weapon, so its
                    // hilt and tints stay in view.
                    if (weapon >= 0 && hovered != -2 && weapon == Skins.Face(Taken(Lit)))
                    {
                        weapon = Taken(Lit);
                    }
                    // Only the lit weapon is painted with its hilt and tints through
                    // Finish.PaintWeapon. Other weapons show their plain sprite.
                    sprite = weapon < 0 ? null
                           : weapon == LitWeapon ? Modes.Brawl.Finish.PaintWeapon(WeaponSprite(weapon, LitHilt), LitTints)
                           : WeaponSprite(weapon, null);
                }
            }

            PixelPaint art = sprite != null ? PixelUI.Pixels(sprite) : null;
            if (art == null)
            {
                return;
            }
            // A picture lying on its side is stood up to fill the tall box.
            bool lying = art.W > art.H;
            // A sprite wider than tall is turned, swapping width and height so it fills the tall
            // box.
            int w = lying ? art.H : art.W;
            int h = lying ? art.W : art.H;
            // Scale is the largest whole factor that fits within 8 pixels of margin, but never
            // below 1. A 40×12 sprite turns to 12×40, and in a 58×100 box gets min(50/12, 92/40) =
            // 2, centred 17 pixels from the left.
            int scale = Mathf.Max(1, Mathf.Min((box.width - 8) / Mathf.Max(1, w), (box.height - 8) / Mathf.Max(1, h)));
            int left = box.x + (box.width - w * scale) / 2;
            int top = box.y + (box.height - h * scale) / 2;
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    // When turned, output pixel (x, y) reads source column W−1−y of row x, a
                    // quarter turn.
                    Color32 c = lying ? art.Px[x * art.W + (art.W - 1 - y)] : art.Px[y * art.W + x];
                    if (c.a == 0)
                    {
                        continue;
                    }
                    for (var dy = 0; dy < scale; dy++)
                    {
                        for (var dx = 0; dx < scale; dx++)
                        {
                            // Each visible source pixel is blended as a scale-by-scale block.
                            // Fully transparent ones are skipped.
                            p.Blend(left + x * scale + dx, top + y * scale + dy, c);
                        }
                    }
                }
            }
        }

        static Sprite ShieldSprite(int shield)
        {
            // The index must be valid in BrawlKit.Shields. The front sprite of the prefab's Shield
            // is returned, or null when the prefab or Shield is missing.
            GameObject prefab = Saving.Content.Prefab("thing/" + BrawlKit.Shields[shield]);
            Shield found = prefab != null ? prefab.GetComponentInChildren<Shield>(true) : null;
            return found != null ? found.front : null;
        }



        // The combos of the weapon hovered, else of the one taken; none for shields.
        ComboRecipe[] CombosShown(out int weapon)
        {
            List<int> choices = Choices(Lit);
            // Same hover rule as the window, but with no -2 sentinel: without a hover, the taken
            // value is used directly.
            weapon = _hoverChoice >= 0 && _hoverChoice < choices.Count ? choices[_hoverChoice]
                   : Taken(Lit);
            // Shield slots, negative values and shields report no combos, though the out weapon is
            // still set.
            if (Lit.Kind == Kind.Shield || weapon < 0 || BrawlKit.ShieldOf(weapon) >= 0)
            {
                return null;
            }
            MeleeWeapon melee = MeleeOf(weapon);
            return melee != null ? melee.combos : null;
        }





        // The weapon window, its choices and the button for its combos.
        void WeaponsPageRest(PixelPaint p, RectInt page, int cardW)
        {
            // The window is 58 wide, sits 8 pixels right of the cards, and runs the page height
            // less 4.
            var window = new RectInt(page.x + cardW + 8, page.y + 2, 58, page.height - 4);
            WeaponWindow(p, window);

            int gridX = window.xMax + 8;
            List<int> choices = Choices(Lit);
            // The grid keeps at least 3 columns even when fewer cells fit. On the shield slot,
            // columns are capped at the number of choices.
            _columns = Mathf.Max(3, (page.xMax - gridX) / Cell);
            // Put all the shields in a single row.
            if (Lit.Kind == Kind.Shield)
            {
                _columns = Mathf.Min(_columns, choices.Count);
            }
            // Rows are the ceiling of choices over columns, clamped to leave one Cell under the
            // grid for the button. Ten choices in four columns make 3 rows.
            int rows = Mathf.Clamp((choices.Count + _columns - 1) / _columns, 1,
                                   Mathf.Max(1, (page.height - Cell) / Cell));
            _choices = new RectInt(gridX, page.y + 2, _columns * Cell, rows * Cell);
            // The lit choice is pulled back into the list, so a shorter list after a slot change
            // does not leave it past the end.
            _litChoice = Mathf.Clamp(_litChoice, 0, Mathf.Max(0, choices.Count - 1));
            WeaponGrid(p, choices);

            ComboRecipe[] recipes = CombosShown(out int weaponShown);
            // Resetting the button each draw means no stale button remains when a weapon has no
            // combos. The sheet is also closed then.
            _combosButton = default;
            if (recipes == null || recipes.Length == 0)
            {
                _combosOpen = false;
                return;
            }

            // The combos stand behind a button: a weapon can have more than the page holds.
            string caption = Loc.F("Combos ({0})", recipes.Length) + (_combosOpen ? "  -" : "  +");
            int buttonW = PixelText.Width(caption, PixelArt.Body) + 16;
            _combosButton = new RectInt(gridX, _choices.yMax + 6, buttonW, 15);
            bool openB = _combosOpen;
            p.Slab(_combosButton.x, _combosButton.y, buttonW, 15,
                   openB ? PopupArt.GiltDark : PixelUI.PaperLight);
            p.Frame(_combosButton.x, _combosButton.y, buttonW, 15,
                    openB ? PopupArt.GiltDark : MapInk.InkLight);
            PixelText.Draw(p, caption, PixelArt.Body,
                           _combosButton.x + 8, _combosButton.y + 3,
                           openB ? PixelUI.PaperLight : MapInk.Ink);
            if (!_combosOpen)
            {
                return;
            }

            // The sheet opens upward from the button. Its height is 30 plus 45 per combo, capped
            // by the space above: two combos want 120 pixels.
            int sheetH = Mathf.Min(_combosButton.y - 4 - page.y, 30 + recipes.Length * 45);
            _combosSheet = new RectInt(gridX - 4, _combosButton.y - 4 - sheetH,
                                       page.xMax - gridX + 4, sheetH);
            // The shadow is drawn first, offset 2 right and 3 down at alpha 60, then the ink
            // border and the paper inside it.
            p.Slab(_combosSheet.x + 2, _combosSheet.y + 3, _combosSheet.width, _combosSheet.height,
                   new Color32(0, 0, 0, 60));
            p.Slab(_combosSheet.x, _combosSheet.y, _combosSheet.width, _combosSheet.height, MapInk.Ink);
            p.Slab(_combosSheet.x + 1, _combosSheet.y + 1, _combosSheet.width - 2, _combosSheet.height - 2,
                   PixelUI.PaperLight);
            _combosClose = new RectInt(_combosSheet.xMax - 15, _combosSheet.y + 4, 11, 11);
            p.Frame(_combosClose.x, _combosClose.y, 11, 11, MapInk.InkLight);
            // The close box is 11×11 with an X of two diagonals, each running from 2 to 8 pixels
            // in.
            for (var i = 2; i < 9; i++)
            {
                p.Set(_combosClose.x + i, _combosClose.y + i, MapInk.Ink);
                p.Set(_combosClose.xMax - 1 - i, _combosClose.y + i, MapInk.Ink);
            }
            // Combos gets an 8-pixel margin and stops 4 pixels above the sheet's bottom, which it
            // uses to drop combos that do not fit.
            Combos(p, _combosSheet.x + 8, _combosSheet.y + 6, _combosSheet.width - 16,
                   _combosSheet.yMax - 4, weaponShown);
        }

        static string StrikeWord(Strike strike)
        {
            // Any strike not listed reads "any".
            return strike switch
            {
                Strike.Cut    => "cut",
                Strike.Thrust => "thrust",
                Strike.Bash   => "shove",
                Strike.Butt   => "butt",
                Strike.Hook   => "hook",
                Strike.Throw  => "throw",
                _             => "any"
            };
        }

        // What a follow-through buys, in the colour its reward is paid in.
        static (string, Color32) BonusOf(ComboRecipe recipe)
        {
            // Multipliers show up to two decimals, fractions are shown times 100 as whole
            // percents, and durations show one decimal in seconds. A Bleed amount of 0.25 reads
            // "bleeds more +25%". An unknown bonus gives an empty label.
            return recipe.bonus switch
            {
                ComboBonus.Damage      => (Loc.F("harder x{0}", recipe.amount.ToString("0.##")), PopupArt.Rubric),
                ComboBonus.Bleed       => (Loc.F("bleeds more +{0}%", Mathf.RoundToInt(recipe.amount * 100f)), PopupArt.RubricDark),
                ComboBonus.ArmorPierce => (Loc.F("through armour {0}%", Mathf.RoundToInt(recipe.amount * 100f)), PixelUI.Navy),
                ComboBonus.Stagger     => (Loc.F("off balance x{0}", recipe.amount.ToString("0.##")), PopupArt.GiltDark),
                ComboBonus.Knockdown   => (Loc.F("on the ground {0} s", recipe.amount.ToString("0.#")), new Color32(92, 60, 110, 255)),
                ComboBonus.GuardBreak  => (Loc.F("guard aside {0} s", recipe.amount.ToString("0.#")), MapInk.InkLight),
                ComboBonus.Disarm      => (Loc.F("disarms {0}%", Mathf.RoundToInt(recipe.amount * 100f)), PixelUI.Moss),
                _                      => ("", MapInk.Ink)
            };
        }

        /// <summary>The weapon's combos, each with its bonus and its blows in order.</summary>
        void Combos(PixelPaint p, int x, int y, int w, int bottom, int weapon)
        {
            WeaponPickup pickup = BrawlKit.PickupOf(weapon);
            MeleeWeapon melee = pickup != null ? pickup.GetComponentInChildren<MeleeWeapon>(true) : null;
            PixelText.Draw(p, "Combos", PixelArt.Caps, x, y, MapInk.Ink);
            // A weapon with no pickup, no MeleeWeapon or an empty combo list shows "None" beside
            // the title.
            if (melee == null || melee.combos == null || melee.combos.Length == 0)
            {
                PixelText.Draw(p, "None", PixelArt.Body, x + 60, y + 3, MapInk.InkFaint);
                return;
            }

            // What stringing blows together costs.
            string burden = Loc.F("strings of up to {0} blows - each after the first {1}x the windup, +{2}% breath a step",
                                  melee.comboMax + 1, melee.comboWindup.ToString("0.##"),
                                  Mathf.RoundToInt(melee.comboCost * 100f));
            PixelText.Draw(p, Fit(burden, w - 82), PixelArt.Body, x + 60, y + 3, MapInk.InkFaint);
            y += 18;

            foreach (ComboRecipe recipe in melee.combos)
            {
                // Listing stops at the first combo whose rows would pass the bottom.
                if (y + 13 + SavedRow > bottom)
                {
                    // Whatever does not fit is left off.
                    break;
                }
                (string bonus, Color32 tone) = BonusOf(recipe);

                // The bonus pill is right-aligned and 10 wider than its text. The combo name is
                // fitted into what is left, less 8.
                int pillW = PixelText.Width(bonus, PixelArt.Body) + 10;
                PixelText.Draw(p, Fit(recipe.name, w - pillW - 8), PixelArt.Body,
                               x, y + 1, MapInk.Ink);
                p.Slab(x + w - pillW, y, pillW, SetRow, tone);
                PixelText.Draw(p, bonus, PixelArt.Body, x + w - pillW + 5, y + 1, PixelUI.PaperLight);
                y += Swatch;

                // Left to right: the side each blow begins at, then the blow and its grip.
                int stepX = x + 6;
                for (var i = 0; i < recipe.steps.Length; i++)
                {
                    ComboStep step = recipe.steps[i];
                    string verb = StrikeWord(step.strike);
                    // A grip name is shown only when the step names a grip and the weapon has more
                    // than one.
                    string grip = step.grip >= 0 && melee.GripCount > 1
                                ? melee.GripAt(step.grip).name.ToLowerInvariant() : null;
                    // A cell is as wide as its longer word plus 16, but never narrower than
                    // SavedRow.
                    int cellW = Mathf.Max(SavedRow, Mathf.Max(PixelText.Width(verb, PixelArt.Body),
                                grip != null ? PixelText.Width(grip, PixelArt.Body) : 0) + 16);

                    // Steps after the first are preceded by a ">" and moved 9 pixels right.
                    if (i > 0)
                    {
                        PixelText.Draw(p, ">", PixelArt.Body, stepX + 1, y + 6, MapInk.InkLight);
                        stepX += 9;
                    }
                    p.Slab(stepX, y, cellW, SavedRow, PixelUI.PaperLight);
                    p.Frame(stepX, y, cellW, SavedRow, MapInk.InkLight);
                    Side(p, stepX + 3, y + 3, step.side);
                    PixelText.Draw(p, verb, PixelArt.Body, stepX + Swatch, y + 1, MapInk.Ink);
                    if (grip != null)
                    {
                        PixelText.Draw(p, Fit(grip, cellW - 2 * 8), PixelArt.Body,
                                       stepX + Swatch, y + SetRow, MapInk.InkFaint);
                    }
                    // Steps run on in one line with 2 pixels between cells.
                    stepX += cellW + 2;
                }
                y += SavedRow + 7;
            }
        }

        // Which corner the next blow begins at, marked on a body drawn in outline. An arrow
        // would not do: it is the corner that decides, not the continuation.
        static void Side(PixelPaint p, int x, int y, ComboSide side)
        {
            // A small figure in outline.
            for (var i = 0; i < 8; i++)
            {
                // rx is i/2, so the two outline pixels spread 0, 0, 1, 1, 2, 2, 3, 3 from the
                // centre column, forming a widening figure closed by a 9-wide base line.
                int rx = i / 2;
                p.Set(x + 4 - rx, y + i, MapInk.InkLight);
                p.Set(x + 4 + rx, y + i, MapInk.InkLight);
            }
            p.HLine(x, y + 7, 9, MapInk.InkLight);
            (int dx, int dy) = side switch
            {
                ComboSide.Top   => (x + 3, y),
                ComboSide.Left  => (x,     y + 5),
                ComboSide.Right => (x + 6, y + 5),
                _               => (-1, -1)
            };
            // A side other than Top, Left or Right leaves the figure unmarked.
            if (dx >= 0)
            {
                p.Fill(dx, dy, 3, 3, PopupArt.Rubric);
            }
        }
    }
}
