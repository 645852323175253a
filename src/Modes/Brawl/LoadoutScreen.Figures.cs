/*
 * Draws the loadout screen's setting rows, the figure panels that compare weapons, shields and
 * armour pieces, and the footer with its confirm button and input hints. SettingRow works out a
 * row's name, value, optional colour swatch and required level from the lit arms, weapon and shown
 * loadout, then draws it. The three figure panels read components off prefabs, optionally take a
 * second item to compare against, and draw each quantity through Bar. Bar returns the next y, so
 * each panel's local Row function reassigns the captured y to stack rows 13 pixels apart. Base
 * weapon figures are kept in the static WeaponCache, while fitted figures are recomputed on each
 * call. Foot places the confirm button first and stores its rectangle in _button, then draws
 * either the last status message or the hints.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Core.Enums;
using Games;
using UI.Pixel;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// The loadout screen: a full-screen pixel game.
    /// </summary>
    public sealed partial class LoadoutScreen : IPixelGame, IPixelFullScreen
    {
        #region Rows

        /// <summary>
        /// One setting row: its name, its value with a swatch where the value
        /// is a colour, and the level it needs where that is above the
        /// player's. The row under the cursor is filled and carries the arrows.
        /// </summary>
        void SettingRow(PixelPaint p, Setting row, int x, int y, int w, bool lit)
        {
            // Every heraldry case reads the same LitArms value. Level starts at 1, so the grip,
            // blow and edge rows, which never set it, are not gated while LoadoutScreen.Level is
            // at least 1.
            Arms Used = LitArms;
            string Name; string Value; Color32? Swatched = null;
            int Level = 1;

            switch (row.Kind)
            {
                case SetKind.Field: Name = "Pattern"; Value = Heraldry.KindOf(Used.Field).Name;
                    Level = Heraldry.KindOf(Used.Field).Level; break;
                case SetKind.Tincture:
                    // A pattern with a single slot reads "Field". Otherwise the slot is numbered
                    // from one, so Index 0 reads "Field 1".
                    Name = Heraldry.KindOf(Used.Field).Slots == 1 ? "Field" : Core.Loc.F("Field {0}", row.Index + 1);
                    Value = DyeName(Used.Tinctures[row.Index], out Swatched);
                    Level = DyeLevel(Used.Tinctures[row.Index]);
                    break;
                case SetKind.Emblem: Name = "Emblem";
                    // Emblem 0 means no emblem. When EmblemOf does not give an Emblem, the pattern
                    // match fails and the row falls back to "None" and level 1.
                    Value = Used.Emblem != 0 && Heraldry.EmblemOf(Used.Emblem) is Emblem M ? M.Name : "None";
                    Level = Used.Emblem != 0 && Heraldry.EmblemOf(Used.Emblem) is Emblem N ? N.Level : 1; break;
                case SetKind.EmblemDye: Name = "Emblem"; Value = DyeName(Used.EmblemDye, out Swatched);
                    Level = DyeLevel(Used.EmblemDye); break;
                case SetKind.Skin: Name = "Skin"; Value = BrawlKit.WeaponName(LitWeapon);
                    Level = Skins.Level(LitWeapon, Grants.Mine); break;
                case SetKind.ShowGrip:
                {
                    Player.MeleeWeapon W = MeleeOf(Taken(Lit));
                    // The grip index is clamped into this weapon's range, so a _showGrip left over
                    // from a weapon with more grips still picks a real one. For example, _showGrip
                    // 3 with GripCount 2 shows grip 1.
                    Name = "Grip"; Value = W != null ? W.GripAt(Mathf.Clamp(_showGrip, 0, W.GripCount - 1)).name : "";
                    break;
                }
                case SetKind.ShowBlow:
                {
                    Player.MeleeWeapon W = MeleeOf(Taken(Lit));
                    Name = "Blow";
                    // The blow is taken from the same clamped grip, so the grip row and the blow
                    // row always describe one grip.
                    Value = W != null
                        ? BlowName(BlowOf(W.GripAt(Mathf.Clamp(_showGrip, 0, W.GripCount - 1)), _showBlow), _showBlow)
                        : "";
                    break;
                }

                case SetKind.Make:
                {
                    int piece = Taken(Lit);
                    Name = "Make"; Value = BrawlKit.MakeName(piece);
                    Level = Loadouts.PieceLevel(piece, Grants.Mine);
                    break;
                }

                case SetKind.WeaponTint:
                    Name = Brawl.Finish.WeaponNames[row.Index];
                    Value = DyeName(LitTints[row.Index], out Swatched);
                    Level = DyeLevel(LitTints[row.Index]);
                    break;

                case SetKind.Worked:
                    Name = "Face"; Value = BucklerLook.Name(Shown.ShieldMake);
                    Level = BucklerLook.Level(Shown.ShieldMake); break;
                case SetKind.ShieldTint:
                    Name = BucklerLook.TintNames[row.Index];
                    Value = DyeName(Shown.ShieldTints[row.Index], out Swatched);
                    Level = DyeLevel(Shown.ShieldTints[row.Index]);
                    break;
                case SetKind.Edge: Name = "Edge";
                    // Any edge value not matched above reads "Bare".
                    Value = Points.EdgeOf(Shown) switch
                    {
                        Player.ShieldEdge.Hide => "Rawhide",
                        Player.ShieldEdge.Lining => "Lining",
                        Player.ShieldEdge.Uncovered => "Bare wood",
                        _ => "Bare"
                    };
                    break;

                case SetKind.Hilt:
                {
                    string Part = Hilts.Part(LitWeapon, LitHilt, row.Index);
                    Name = Hilts.SlotName(LitWeapon, row.Index); Value = Hilts.Name(Part);
                    Level = Hilts.Level(Part);
                    break;
                }

                default:
                    // A dye-part row looks up its byte under Loadout.Key(piece, part) in
                    // Shown.Dyes. A missing key, or an id that DyeOf cannot resolve, reads as
                    // "Own" at level 1.
                    DyePart Edit = row.Part;
                    Name = Short(Edit);
                    // A colour already chosen reads as itself rather than as
                    // "Own", which is the colour the piece came in.
                    Dye Chosen = Shown.Dyes.TryGetValue(Loadout.Key(Edit.Piece, Edit.Part), out byte Made)
                        ? Loadouts.DyeOf(Made) : null;
                    Value = Chosen != null ? Chosen.Name : "Own";
                    // Unlike DyeName, the piece's own colour still gets a swatch here, taken from
                    // Edit.Own.
                    Swatched = Chosen != null ? (Color32?)Chosen.Colour : Edit.Own;
                    Level = Chosen != null ? Chosen.LevelFor(Grants.Mine) : 1;
                    break;
            }

            // A row is gated when it needs a higher level than the static LoadoutScreen.Level.
            // Gating only changes how the row is drawn; it never stops the row from being drawn.
            bool Gated = Level > LoadoutScreen.Level;

            // Only the lit row gets an 11-pixel-high filled slab behind it. Unlit rows draw on the
            // sheet as it is.
            if (lit) p.Slab(x, y, w, 11, PopupArt.GiltDark);

            Color32 Name2 = lit ? PixelUI.PaperLight : MapInk.Ink;
            Color32 Value2 = lit ? PixelUI.PaperLight : MapInk.InkLight;

            // The name of the row.
            PixelText.Draw(p, Fit(Name, 42), PixelArt.Body, x + 3, y + 2, Name2, 0, PixelText.Align.Left);

            // The value column starts 50 pixels in: a 46-pixel name column, whose text is fitted
            // to 42, plus a gap of 4. A swatch is 12 by 8 with a one-pixel ink border, and the
            // value then moves 15 further, so x = 0 gives Mid 65.
            int Mid = x + 46 + 4;
            if (Swatched is Color32 C)
            {
                p.Fill(Mid, y + 2, 12, 8, MapInk.Ink);
                p.Fill(Mid + 1, y + 3, 10, 6, C);
                Mid += 15;
            }

            // The value, cut where it would reach the level drawn at the right
            // hand end of the row when the row needs more than the player has.
            int End = x + w - Mid - (lit ? 5 + 5 : 2);
            // The "Lv n" header is right-aligned against the same margin. Its width plus a 4-pixel
            // gap comes out of the value's room, so a long value is cut before it reaches the
            // header.
            if (Gated)
            {
                string Header = "Lv " + Level;
                int HeaderWidth = PixelText.Width(Header, PixelArt.Body);
                PixelText.Draw(p, Header, PixelArt.Body,
                    x + w - (lit ? 5 + 5 : 2) - HeaderWidth, y + 2,
                    lit ? PixelUI.PaperLight : PopupArt.Rubric);
                End -= HeaderWidth + 4;
            }

            // A gated value is drawn faint only when unlit. On the lit row it stays paper-light so
            // it reads against the slab.
            PixelText.Draw(p, Fit(Value, End), PixelArt.Body, Mid, y + 2,
                Gated && !lit ? MapInk.InkFaint : Value2);

            if (lit)
            {
                // "<" sits at x + 43, in the gap between the name column and the value. ">" sits
                // at x + w - 7, inside the margin kept for it.
                PixelText.Draw(p, "<", PixelArt.Body, x + 46 - 3, y + 2, PixelUI.PaperLight);
                PixelText.Draw(p, ">", PixelArt.Body, x + w - 5 - 2, y + 2, PixelUI.PaperLight);
            }
        }

        #endregion

        #region Dyes

        /// <summary>
        /// The level a dye asks for; the piece's own colour asks for none.
        /// </summary>

        static int DyeLevel(byte id)
        {
            // Id 0 is the piece's own colour and needs level 1. An id that DyeOf does not know
            // also falls back to 1. Otherwise the level comes from LevelFor with the player's
            // grants.
            Dye D = id != 0 ? Loadouts.DyeOf(id) : null;
            return D != null ? D.LevelFor(Grants.Mine) : 1;
        }

        /// <summary>
        /// What a dye is called - "Own" is what the piece came in - and a
        /// swatch to show it under the name.
        /// </summary>

        static string DyeName(byte id, out Color32? swatch)
        {
            // Id 0, or an unknown id, reads "Own" with a null swatch, so SettingRow draws no
            // swatch box for such rows.
            Dye D = id != 0 ? Loadouts.DyeOf(id) : null;
            swatch = D != null ? (Color32?) D.Colour : null;
            return D != null ? D.Name : "Own";
        }

        /// <summary>
        /// A dyed part called by the last word of its name, capitalised,
        /// since the row is too narrow for a whole name.
        /// </summary>

        static string Short(DyePart part)
        {
            // A null or empty part name reads "Colour". Otherwise the last space-separated word is
            // used, so "left sleeve" gives "Sleeve". A name ending in a space has an empty last
            // word and is returned whole.
            if (string.IsNullOrEmpty(part.PartName)) return "Colour";
            string[] Words = part.PartName.Split(' ');
            string Last = Words[Words.Length - 1];
            return Last.Length > 0 ? char.ToUpperInvariant(Last[0]) + Last.Substring(1) : part.PartName;
        }

        #endregion

        #region Figures

        /// <summary>
        /// What a weapon's prefab measures: its damage, stagger, pierce,
        /// stamina, weight and, for melee weapons, windup and reach.
        /// Cached per weapon.
        /// </summary>

        static WeaponFigures FiguresOf(int weapon)
        {
            // Results for weapons with no prefab or no ProceduralWeapon are cached too, with Known
            // left false. The static cache is shared by every screen and is not cleared here.
            if (WeaponCache.TryGetValue(weapon, out WeaponFigures Cached)) return Cached;

            WeaponFigures F = default;
            Player.WeaponPickup P = BrawlKit.PickupOf(weapon);
            // Both lookups pass true, so components on inactive children are found as well.
            Player.ProceduralWeapon Made = P != null ? P.GetComponentInChildren<Player.ProceduralWeapon>(true) : null;
            Player.WeaponDamage Hit = Made != null ? Made.GetComponentInChildren<Player.WeaponDamage>(true) : null;
            if (Made != null)
            {
                F.Known = true;
                F.OneHanded = Made.oneHanded;
                F.Pierce = Made.armorPierce;
                F.Stamina = Made.staminaCost;
                F.Damage = Hit != null ? Hit.damage : 0;
                F.Stagger = Hit != null ? Hit.poiseDamage : 0;
                // Weight is measured on the pickup as a whole, not on the weapon component.
                F.Weight = Player.CharacterInventory.KilosOf(P);
                if (Made is Player.MeleeWeapon Melee)
                {
                    F.Windup = Melee.DrawTime;
                    // When ListedReach throws, reach is taken as 0. WeaponFiguresAt draws the
                    // Reach row only when reach is above 0, so that row is then left out.
                    try { F.Reach = Melee.ListedReach; }
                    catch (System.Exception) { F.Reach = 0; }
                }
            }

            WeaponCache[weapon] = F;
            return F;
        }

        /// <summary>
        /// A weapon's measurements with what its fitting does to them.
        /// Not cached, because the fitting changes under it.
        /// </summary>

        static WeaponFigures Fitted(int weapon, Fittings.Mods mods)
        {
            // WeaponFigures is a value type, so the changes below act on a copy and the cached
            // base figures stay as they are. Stagger, windup, stamina and damage are scaled.
            // Pierce is added and clamped to 0..1, so 0.8 + 0.3 gives 1.0. Weight and reach are
            // left unchanged.
            WeaponFigures F = FiguresOf(weapon);
            F.Stagger *= mods.Poise;
            F.Windup *= mods.Windup;
            F.Stamina *= mods.Stamina;
            F.Damage *= mods.Damage;
            F.Pierce = Mathf.Clamp01(F.Pierce + mods.Pierce);
            return F;
        }

        /// <summary>
        /// The default against of -1 means no comparison. A comparison is drawn only when the other
        /// weapon's base figures are known. Otherwise Cmp is the weapon itself, and no marks or
        /// deltas appear.
        /// </summary>
        static int WeaponFiguresAt(PixelPaint p, int x, int y, int w, int weapon, Fittings.Mods mods,
            int against = -1, Fittings.Mods againstMods = default)
        {
            WeaponFigures F = Fitted(weapon, mods);
            // An unknown weapon draws nothing and hands y back unchanged, so the caller's layout
            // does not move.
            if (!F.Known) return y;
            bool C = against >= 0 && FiguresOf(against).Known;
            WeaponFigures Cmp = C ? Fitted(against, againstMods) : F;

            // Each row passes its own top value, and the fill is value over top, clamped in Bar.
            // Damage 45 against a top of 60 fills 75% of the bar.
            Row("Damage", F.Damage, Cmp.Damage, F.Damage.ToString("0"), 60, "0", PixelUI.Blood, false, 0);
            Row("Stagger", F.Stagger, Cmp.Stagger, F.Stagger.ToString("0"), 80, "0", PixelUI.Blood, false, 0);
            // Pierce is scaled to percent before it reaches Row, so the "0" format makes the delta
            // read in whole percentage points.
            Row("Against armour", F.Pierce * 100, Cmp.Pierce * 100, Mathf.RoundToInt(F.Pierce * 100) + "%", 100, "0", PixelUI.Blood, false, 0);
            if (F.Reach > 0) Row("Reach", F.Reach, Cmp.Reach, F.Reach.ToString("0.0") + " m", 3.5f, "0.0", PixelUI.Navy, false, 0);
            // Windup passes invertAt 1.1, so its fill is (1.1 - windup) / 1 and a quicker windup
            // draws a longer bar. A 0.5 s windup fills 0.6, and anything slower than 1.1 s clamps
            // to an empty bar.
            if (F.Windup > 0) Row("Windup", F.Windup, Cmp.Windup, F.Windup.ToString("0.00") + " s", 1, "0.00", PixelUI.Navy, true, 1.1f);
            Row("Stamina per blow", F.Stamina, Cmp.Stamina, F.Stamina.ToString("0"), 30, "0", PixelUI.Moss, true, 0);
            Row("Weight", F.Weight, Cmp.Weight, F.Weight.ToString("0.#") + " kg", 6, "0.#", MapInk.InkLight, true, 0);
            // The hand line comes after the bars. It adds one more 13-pixel row to the height that
            // is returned.
            PixelText.Draw(p, F.OneHanded ? "One hand" : "Both hands", PixelArt.Body, x, y, MapInk.InkLight);
            return y + 13;

            // Row writes back to the captured y, so successive calls stack. For lower-is-better
            // rows, better means value <= was; a tie counts as better, but a tie that rounds away
            // gets no delta anyway.
            void Row(string name, float value, float was, string text, float top, string format, Color32 colour,
                bool lowerBetter, float invertAt)
            {
                float Fill = invertAt > 0 ? (invertAt - value) / top : value / top;
                float Mark = invertAt > 0 ? (invertAt - was) / top : was / top;
                y = Bar(p, x, y, w, name, text, Fill, colour, C ? (float?) Mark : null,
                    C ? Delta(value - was, format) : null,
                    lowerBetter ? value <= was : value >= was);
            }
        }

        /// <summary>
        /// A shield whose prefab or Shield component cannot be found draws nothing. Without a
        /// resolvable against, Cmp falls back to the shield itself, and C stays false so no marks
        /// or deltas are drawn.
        /// </summary>
        static int ShieldFiguresAt(PixelPaint p, int x, int y, int w, int shield, int against = -1)
        {
            Player.Shield S = ShieldPrefab(shield);
            if (S == null) return y;
            Player.Shield Cmp = against >= 0 ? ShieldPrefab(against) : null;
            bool C = Cmp != null;
            if (Cmp == null) Cmp = S;

            float KilosOn = Player.CharacterInventory.KilosOf(S);
            float KilosAgainst = Player.CharacterInventory.KilosOf(Cmp);

            Row("Toughness", S.toughness, Cmp.toughness, S.toughness.ToString("0"), 200, "0", PixelUI.Moss, false);
            // How much the shield jars the arm is drawn in blood and counts as better when lower.
            Row("Jars the arm", S.jar * 100, Cmp.jar * 100, Percent(S.jar), 100, "0", PixelUI.Blood, true);
            // The cover row is drawn when either shield can parry, and a side that cannot counts
            // as 0. A parrying shield with frontStop 0.6 against a block-only one therefore shows
            // 60% and +60.
            if (S.canParry || Cmp.canParry)
                Row("Covers the arm", S.canParry ? S.frontStop * 100 : 0, Cmp.canParry ? Cmp.frontStop * 100 : 0,
                    Percent(S.canParry ? S.frontStop : 0), 100, "0", PixelUI.Woad, false);
            Row("Weight", KilosOn, KilosAgainst, KilosOn.ToString("0.#") + " kg", 8, "0.#", MapInk.InkLight, true);
            PixelText.Draw(p, S.canParry ? "Parries" : "Blocks only", PixelArt.Body, x, y, MapInk.InkLight);
            return y + 13;

            void Row(string name, float value, float was, string text, float top, string format, Color32 colour,
                bool lowerBetter)
            {
                // Unlike the weapon rows, no shield figure is inverted; the fill is simply value
                // over top.
                y = Bar(p, x, y, w, name, text, value / top, colour, C ? (float?) (was / top) : null,
                    C ? Delta(value - was, format) : null,
                    lowerBetter ? value <= was : value >= was);
            }
        }

        /// <summary>
        /// The shield on a shield's prefab, or null where there is none.
        /// </summary>

        static Player.Shield ShieldPrefab(int shield)
        {
            // An index outside BrawlKit.Shields, including the -1 used for no comparison, gives
            // null without loading any prefab.
            GameObject O = shield >= 0 && shield < BrawlKit.Shields.Length
                ? Saving.Content.Prefab("thing/" + BrawlKit.Shields[shield]) : null;
            return O != null ? O.GetComponentInChildren<Player.Shield>(true) : null;
        }

        /// <summary>
        /// A difference's figure and sign, or null where it rounds to nothing.
        /// </summary>

        static string Delta(float d, string format)
        {
            // The figure rounded to what the row says, because a difference
            // that rounds to zero needs no sign on it.
            string Value = Mathf.Abs(d).ToString(format, CultureInfo.InvariantCulture);
            // Formatting both sides the same way decides whether the difference shows. With "0.#",
            // -0.04 formats as "0" and gives null, while -0.06 formats as "0.1" and gives "-0.1".
            // The invariant culture keeps the separator as a point.
            if (Value == (0f).ToString(format, CultureInfo.InvariantCulture)) return null;
            return (d > 0 ? "+" : "-") + Value;
        }

        /// <summary>
        /// What a few pieces of armour work out to together: the share stopped
        /// in each place, and how much they weigh.
        /// </summary>

        static ArmourFigures FiguresOfPieces(IEnumerable<int> pieces)
        {
            // Each place starts with a pass-through share of 1, and every piece multiplies in what
            // it lets through. Coverage therefore stacks without passing 100%: two pieces that
            // each stop half of the torso give 1 - 0.5 × 0.5 = 75%. An empty list gives zero cover
            // and zero weight.
            float H = 1, B = 1, A = 1, L = 1, Ar = 1, W = 0;
            foreach (int Piece in pieces)
            {
                Player.ArmorPiece P = BrawlKit.ArmourOf(Piece);
                if (P == null) continue;
                // A piece's strength in a place is its coverage there times the mean of its cut,
                // stab and blunt ratings.
                float All = (P.cut + P.stab + P.blunt) / 3;
                H *= 1 - P.head * All;
                B *= 1 - P.torso * All;
                A *= 1 - P.arms * All;
                L *= 1 - P.legs * All;
                // Arrow stopping uses the larger of head and torso coverage times the arrow
                // rating, so a piece counts once for arrows even when it covers both.
                Ar *= 1 - Mathf.Max(P.head, P.torso) * P.arrow;
                W += P.Weight(0);
            }
            return new ArmourFigures
            {
                Head = 1 - H, Body = 1 - B, Arms = 1 - A, Legs = 1 - L, Arrows = 1 - Ar, Weight = W,
            };
        }

        /// <summary>
        /// A piece's figures - its material, what it stops where, against
        /// which blows, and its weight - compared with another piece where
        /// one is given.
        /// </summary>

        static int PieceFiguresAt(PixelPaint p, int x, int y, int w, int piece, int against = int.MinValue)
        {
            // int.MinValue means no comparison. Any other negative against compares with an empty
            // slot. A negative piece reads "Nothing worn", with all-zero figures.
            bool C = against != int.MinValue;

            ArmourFigures Figs = piece >= 0 ? FiguresOfPieces(new[] { piece }) : default;
            ArmourFigures Was = C && against >= 0 ? FiguresOfPieces(new[] { against }) : Figs;
            Player.ArmorPiece Arms0 = piece >= 0 ? BrawlKit.ArmourOf(piece) : null;
            Player.ArmorPiece Was0 = C ? (against >= 0 ? BrawlKit.ArmourOf(against) : null) : Arms0;
            // Comparing against an empty slot, Was would still hold the piece's own figures from
            // above. It is reset here so every delta is measured from zero.
            if (C && against < 0) Was = default;

            PixelText.Draw(p, Arms0 != null ? Arms0.material.ToString() : "Nothing worn", PixelArt.Body,
                x, y, MapInk.InkLight);
            y += 13;

            Row("Head", Figs.Head, Was.Head, PixelUI.Woad);
            Row("Body", Figs.Body, Was.Body, PixelUI.Woad);
            Row("Arms", Figs.Arms, Was.Arms, PixelUI.Woad);
            Row("Legs", Figs.Legs, Was.Legs, PixelUI.Woad);
            Row("Arrows", Figs.Arrows, Was.Arrows, PixelUI.Woad);
            // The cut, thrust and blunt rows use the raw ratings of the single piece. Either side
            // that is null counts as 0.
            Row("Cuts", Arms0 != null ? Arms0.cut : 0, Was0 != null ? Was0.cut : 0, PopupArt.Rubric);
            Row("Thrusts", Arms0 != null ? Arms0.stab : 0, Was0 != null ? Was0.stab : 0, PopupArt.Rubric);
            Row("Blunt blows", Arms0 != null ? Arms0.blunt : 0, Was0 != null ? Was0.blunt : 0, PopupArt.Rubric);
            // The weight bar tops out at 15 kg, and lower weight counts as better.
            return Bar(p, x, y, w, "Weight", Figs.Weight.ToString("0.#") + " kg", Figs.Weight / 15f, MapInk.InkLight,
                C ? (float?) (Was.Weight / 15) : null,
                C ? Delta(Figs.Weight - Was.Weight, "0.#") : null,
                Figs.Weight <= Was.Weight);

            void Row(string name, float value, float was, Color32 colour)
            {
                // Shares between 0 and 1 serve directly as the fill. The delta is multiplied by
                // 100 so it reads in whole percentage points, matching the percent text.
                y = Bar(p, x, y, w, name, Percent(value), value, colour, C ? (float?) was : null,
                    C ? Delta((value - was) * 100, "0") : null, value >= was);
            }
        }

        /// <summary>
        /// Rounds to a whole percent, so 0.666 reads "67%".
        /// </summary>
        static string Percent(float v) => Mathf.RoundToInt(v * 100) + "%";

        /// <summary>
        /// One read-out: its name, its figure, how full it is over what it
        /// tops out at, and - when the read-out is measuring two things - a
        /// mark at what the other thing is. The fill never goes past the end
        /// of the bar. The delta is drawn beside the figure, in moss where it
        /// is better and in rubric where it is worse.
        /// </summary>

        static int Bar(PixelPaint p, int x, int y, int w, string name, string value, float fill, Color32 colour, float? was = default, string delta = null, bool better = true)
        {
            // The name is left-aligned, the figure right-aligned, and the delta sits 4 pixels left
            // of the figure. The bar is a one-pixel line at y + 10: first the full width in faint
            // ink, then the coloured fill over it.
            PixelText.Draw(p, name, PixelArt.Body, x, y, MapInk.InkLight);
            int VW = PixelText.Width(value, PixelArt.Body);
            PixelText.Draw(p, value, PixelArt.Body, x + w - VW, y, MapInk.Ink);
            if (!string.IsNullOrEmpty(delta))
            {
                int DW = PixelText.Width(delta, PixelArt.Body);
                PixelText.Draw(p, delta, PixelArt.Body, x + w - VW - 4 - DW, y, better ? PixelUI.Moss : PopupArt.Rubric);
            }

            p.Fill(x, y + 10, w, 1, MapInk.InkFaint);
            p.Fill(x, y + 10, Mathf.RoundToInt(w * Mathf.Clamp01(fill)), 1, colour);
            if (was.HasValue)
            {
                // The mark is a 1×4 tick from y + 8, clamped to w - 1 so that a full comparison
                // stays inside the bar. With w 100 and was 1.0 it lands at x + 99.
                p.Fill(x + Mathf.Clamp(Mathf.RoundToInt(w * Mathf.Clamp01(was.Value)), 0, w - 1), y + 8, 1, 4, MapInk.Ink);
            }

            return y + 13;
        }

        /// <summary>
        /// A name cut down to what fits in the room it has, ending in "..".
        /// Measured rather than guessed at per character, because the body
        /// face is not evenly spaced.
        /// </summary>

        static string Fit(string text, int room)
        {
            // Null comes back as "". Text that already fits, and any text when room is 0 or less,
            // is returned uncut. Otherwise one character at a time is dropped from the end,
            // trailing spaces are trimmed before "..", and the first cut that fits is returned.
            // Empty comes back when even one character plus ".." is too wide.
            if (string.IsNullOrEmpty(text) || room <= 0 || PixelText.Width(text, PixelArt.Body) <= room) return text ?? "";
            for (int Shorter = text.Length - 1; Shorter > 0; Shorter--)
            {
                string Cut = text.Substring(0, Shorter).TrimEnd() + "..";
                if (PixelText.Width(Cut, PixelArt.Body) <= room) return Cut;
            }
            return "";
        }

        #endregion

        #region The variation rows

        void Foot(PixelPaint p, RectInt sheet)
        {
            bool Pad = MenuInput.Pad;
            bool PlayStation = MenuInput.Kind == MenuInput.PadKind.PlayStation;

            // Baseline sits one Tile above the bottom of the sheet. The rule line is drawn 5
            // pixels above it.
            int Baseline = sheet.yMax - Tile;
            p.HLine(sheet.x + Swatch, Baseline - 5, sheet.width - 28, MapInk.InkFaint);

            // The button first, so the words said beside it can stop short of it.
            string ConfirmWord = !_deploy ? "Save" : BrawlMode.Weapon >= 0 ? "Save for respawn" : "Fight in this";
            int ConfirmWide = PixelText.Width(ConfirmWord, PixelArt.Caps) + 16;
            // The button is the word's width plus 8 pixels on each side, right-aligned Swatch in
            // from the sheet's right edge. _button is set again every frame, so it follows the
            // word's width.
            _button = new RectInt(sheet.xMax - Swatch - ConfirmWide, Baseline, ConfirmWide, 15);

            bool Lit = _panel == 4;
            // When _panel is 4 the button is filled: an ink slab with a rubric slab one pixel
            // inside. Otherwise it is outlined in light ink.
            if (Lit)
            {
                p.Slab(_button.x, _button.y, _button.width, _button.height, MapInk.Ink);
                p.Slab(_button.x + 1, _button.y + 1, _button.width - 2, _button.height - 2, PopupArt.Rubric);
                PixelText.Draw(p, ConfirmWord, PixelArt.Caps, _button.x + 8, _button.y + 3,
                    PixelUI.PaperLight);
            }
            else
            {
                p.Frame(_button.x, _button.y, _button.width, _button.height, MapInk.InkLight);
                PixelText.Draw(p, ConfirmWord, PixelArt.Caps, _button.x + 8, _button.y + 3,
                    MapInk.InkLight);
            }

            if (_saidFor > 0 && _said != null)
            {
                // What the screen last did or refused, said on the line the
                // hints would otherwise be on, cut where it reaches the button.
                string Said = Fit(_said, _button.x - SavedRow - sheet.x);
                int Width = PixelText.Width(Said, PixelArt.Body);
                PixelText.Draw(p, Said, PixelArt.Body, _button.x - 10 - Width, Baseline + 2, PopupArt.Rubric);
                return;
            }

            int x = sheet.x + Swatch;
            if (Pad)
            {
                x += PauseArt.PadGlyph(p, x, Baseline, PauseArt.Glyph.South, false, PlayStation) + 3;
            }
            else
            {
                x += PauseArt.KeyCap(p, x, Baseline, "Enter", false) + 3;
            }

            // "Put on" is used on _panel 2 in any tab other than tab 0. Everywhere else the hint
            // reads "Choose".
            string Choose = _panel == 2 && _tab != 0 ? "Put on" : "Choose";
            PixelText.Draw(p, Choose, PixelArt.Body, x, Baseline + 2, MapInk.InkLight);
            x += PixelText.Width(Choose, PixelArt.Body) + 10;

            // The tab and turn hints appear only for keyboard input. The "Q E" turn hint is
            // further limited to tabs other than 0.
            if (!Pad)
            {
                x += PauseArt.KeyCap(p, x, Baseline, "Tab", false) + 3;
                PixelText.Draw(p, "Next tab", PixelArt.Body, x, Baseline + 2, MapInk.InkLight);
                x += PixelText.Width("Next tab", PixelArt.Body) + 10;
                if (_tab != 0)
                {
                    x += PauseArt.KeyCap(p, x, Baseline, "Q E", false) + 3;
                    PixelText.Draw(p, "Turn", PixelArt.Body, x, Baseline + 2, MapInk.InkLight);
                    x += PixelText.Width("Turn", PixelArt.Body) + 10;
                }
            }

            if (Pad)
            {
                x += PauseArt.PadGlyph(p, x, Baseline, PauseArt.Glyph.East, false, PlayStation) + 3;
            }
            else
            {
                x += PauseArt.KeyCap(p, x, Baseline, "Esc", false) + 3;
            }

            // The back hint reads "Back" when _savedOpen is set, and "Close" otherwise.
            PixelText.Draw(p, _savedOpen ? "Back" : "Close", PixelArt.Body, x, Baseline + 2, MapInk.InkLight);
        }

        static int _stampFrame = -1;

        // Lists of choices, kept per key rather than built again each frame.

        static readonly Dictionary<(Kind, Player.ArmorLayer, int), List<int>> ChoiceLists = new Dictionary<(Kind, Player.ArmorLayer, int), List<int>>();
        static readonly Dictionary<Player.ArmorLayer, List<int>> OfferedLists = new Dictionary<Player.ArmorLayer, List<int>>();

        #endregion

        readonly static string[] ActionNames = new[] {"New", "Copy", "Rename", "Delete"};
        readonly static string[] CarriedNames = new[] {"Second weapon", "Third weapon", "Fourth weapon"};

        /// <summary>
        /// This list holds the same 22 armour layers as the groups in TabParts, in a single
        /// sequence.
        /// </summary>
        readonly static Player.ArmorLayer[] LayerOrder = new[]
            {Player.ArmorLayer.Cap, Player.ArmorLayer.Coif, Player.ArmorLayer.Collar, Player.ArmorLayer.Standard, Player.ArmorLayer.Helmet, Player.ArmorLayer.Visor,
            Player.ArmorLayer.Aventail, Player.ArmorLayer.Bevor, Player.ArmorLayer.Crest, Player.ArmorLayer.Shirt, Player.ArmorLayer.Hose, Player.ArmorLayer.Padding,
            Player.ArmorLayer.Mail, Player.ArmorLayer.Plate, Player.ArmorLayer.Shoulders, Player.ArmorLayer.Rondels, Player.ArmorLayer.Coat, Player.ArmorLayer.Apron,
            Player.ArmorLayer.Belt, Player.ArmorLayer.Cloak, Player.ArmorLayer.Gloves, Player.ArmorLayer.Boots};

        /// <summary>
        /// Indexed in step with TabNames. Entry 0, the weapons tab, is null and has no armour
        /// groups. Each other tab lists named groups of layers, and each of the 22 layers belongs
        /// to exactly one group.
        /// </summary>
        readonly static (string Name, Player.ArmorLayer[] Layers)[][] TabParts = new[]
        {
            null,
            new[] { ("Head", new[] {Player.ArmorLayer.Cap, Player.ArmorLayer.Coif, Player.ArmorLayer.Helmet, Player.ArmorLayer.Visor, Player.ArmorLayer.Crest}),
                ("Neck", new[] {Player.ArmorLayer.Collar, Player.ArmorLayer.Standard, Player.ArmorLayer.Aventail, Player.ArmorLayer.Bevor}) },
            new[] { ("Under", new[] {Player.ArmorLayer.Shirt, Player.ArmorLayer.Padding}),
                ("Harness", new[] {Player.ArmorLayer.Mail, Player.ArmorLayer.Plate, Player.ArmorLayer.Shoulders, Player.ArmorLayer.Rondels}),
                ("Over it", new[] {Player.ArmorLayer.Coat, Player.ArmorLayer.Apron, Player.ArmorLayer.Belt, Player.ArmorLayer.Cloak}) },
            new[] { ("Hands", new[] {Player.ArmorLayer.Gloves}), ("Legs", new[] {Player.ArmorLayer.Hose, Player.ArmorLayer.Boots}) },
        };

        readonly static string[] TabNames = {"Weapons", "Head", "Body", "Hands and legs"};

        readonly static Core.Enums.Dir[] Round = {Core.Enums.Dir.Down, Core.Enums.Dir.Right, Core.Enums.Dir.Up, Core.Enums.Dir.Left};
        /// <summary>
        /// Filled by FiguresOf with one entry per weapon index ever asked for, including weapons
        /// whose figures are unknown.
        /// </summary>
        readonly static Dictionary<int, WeaponFigures> WeaponCache = new Dictionary<int, WeaponFigures>();
        readonly static Dictionary<int, bool> BearsCache = new Dictionary<int, bool>();

        void IPixelGame.Step(float dt, in GameInput input)
        {
            // The interface's Step forwards to the class's own Step with the same time step and
            // input.
            Step(dt, in input);
        }
    }
}
