/*
 * Paints the storage screen into a PixelPaint from a StorageBoard and the StorageScreen it
 * carries, without changing either apart from the icon cache and the board's HintRects list. Paint
 * is the entry point and fixes the layer order: floor, then the bag side, then the box side, then
 * the amount picker, the stack in hand, the notice and the key guide, so each later layer lands on
 * top of the earlier ones. The grid, chips and info panel read the cursor, hover, hand, picker and
 * steal-progress state, and they colour and word each cell from it. Hints rebuilds the board's
 * clickable hint rectangles on every paint, so what can be clicked always matches what is drawn.
 * Roll, Lines and Lines_ are static scratch lists shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Core;
using Games;
using RP.Items;
using UI.Pixel;
using UnityEngine;

namespace Storage
{
    /// <summary>
    /// Paints the storage screen: the bag and the box, the amount picker, the thing in hand, the notice
    /// and the key guide.
    /// </summary>
    public static partial class StorageArt
    {
        /// <summary>
        /// The screen's palette; the grid, words, lock panel and notice all draw from these shared
        /// colours.
        /// </summary>
        public static readonly Color32 Bench = new Color32(30, 21, 17, 255);
        public static readonly Color32 BenchLight = new Color32(44, 32, 25, 255);
        public static readonly Color32 Ink = new Color32(94, 59, 50, 255);
        public static readonly Color32 InkSoft = new Color32(139, 106, 88, 255);
        public static readonly Color32 InkFaint = new Color32(192, 156, 120, 255);
        /// <summary>
        /// Taken from PopupArt rather than defined here, so chips and prices share the popup's
        /// colours.
        /// </summary>
        public static readonly Color32 Rubric = PopupArt.Rubric;
        public static readonly Color32 Good = new Color32(79, 110, 42, 255);
        public static readonly Color32 GoodLight = new Color32(157, 186, 94, 255);
        public static readonly Color32 Bad = new Color32(168, 50, 46, 255);
        public static readonly Color32 Shade = new Color32(224, 196, 148, 255);
        public static readonly Color32 Chalk = new Color32(232, 220, 196, 255);
        public static readonly Color32 Warn = new Color32(232, 116, 94, 255);
        public static readonly Color32 Amber = new Color32(184, 122, 42, 255);
        public static readonly Color32 Gilt = PopupArt.Gilt;
        public static readonly Color32 GiltDark = PopupArt.GiltDark;

        // The penny's silver, and its rim.
        public static readonly Color32 Silver = new Color32(216, 212, 204, 255);
        /// <summary>
        /// Dark rim drawn round the penny's face, cut at the corners.
        /// </summary>
        public static readonly Color32 SilverDark = new Color32(110, 104, 98, 255);

        // An icon costs a small allocation to paint, so each is painted once and kept.
        static readonly Dictionary<(string, ItemTag), PixelPaint> Icons = new Dictionary<(string, ItemTag), PixelPaint>();

        /// <summary>
        /// Empties the cache, so the next paint asks b.Icons again for every item it shows.
        /// </summary>
        public static void ForgetIcons() => Icons.Clear();

        /// <summary>
        /// A null source string is looked up as the empty string, so callers can pass possibly
        /// missing names.
        /// </summary>
        static string T(string english) => Loc.T(english ?? "");
        /// <summary>
        /// Translates the format before filling it, so a translation may move {0} and {1} around.
        /// </summary>
        static string F(string format, params object[] args) => string.Format(T(format), args);

        /// <summary>
        /// How much a pack weighs, for the screen: two decimals under ten kilograms, one above.
        /// </summary>
        public static string Kg(float kg)
        {
            // Zero and negative weights both read "0", with no decimals.
            if (kg <= 0f) return "0";
            // Rounds to hundredths, then lets the format drop trailing zeros: 2.346 becomes 2.35
            // and reads "2.35", 3.10 reads "3.1", and 12.34 takes the one-decimal format and reads
            // "12.3". The invariant culture keeps a dot as the separator.
            return (Mathf.Round(kg * 100f) / 100f).ToString(kg < 10f ? "0.##" : "0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A pack's weight in the words the screen speaks: kilograms for things you lift, and grams for
        /// the ones under a tenth of a kilo.
        /// </summary>
        public static string Weight(float kg)
        {
            // Only weights strictly between zero and 0.1 kg switch to grams. Zero falls through
            // and reads "0 kg".
            if (kg > 0f && kg < 0.1f)
            {
                // Grams are rounded to one decimal, with halves going away from zero.
                var g = Math.Round(kg * 1000.0, 1, MidpointRounding.AwayFromZero);
                // Under 9.95 g the value shows one decimal and never less than 0.1, so 0.00004 kg
                // rounds to 0.0 g and still reads "0.1 g". From 9.95 g up the whole gram is shown:
                // 0.0123 kg reads "12 g".
                return F("{0} g", g < 9.95 ? Math.Max(0.1, g).ToString("0.#", CultureInfo.InvariantCulture)
                                            : Math.Round(kg * 1000.0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture));
            }
            // Everything from 0.1 kg up, and zero, goes through Kg.
            return F("{0} kg", Kg(kg));
        }

        // The heading's own rise, so a line's words sit against its own border.
        static int Rise(string text, PixelFace face)
            => string.IsNullOrEmpty(text) ? 0
             : Math.Max(0, PixelText.Measure(text, face).y - face.Under - face.Caps);

        /// <summary>
        /// Draws the text raised by its own Rise, so that y names where the caps begin.
        /// </summary>
        static void Level(PixelPaint p, string text, PixelFace face, int x, int y, Color32 c)
            => PixelText.Draw(p, text, face, x, y - Rise(text, face), c);

        /// <summary>
        /// Entry point for the whole screen; the draw order below is also the stacking order.
        /// </summary>
        public static void Paint(PixelPaint p, StorageBoard b)
        {
            var s = b.Screen;
            // Clears the whole W×H canvas, so nothing from the last frame shows through.
            p.Fill(0, 0, StorageLayout.W, StorageLayout.H, Bench);
            // The earthenware floor, and its grout, behind both sheets.
            for (var y = 0; y < StorageLayout.H; y += 6) p.HLine(0, y, StorageLayout.W, BenchLight);
            // The bag is painted before the box; anything that overlaps goes under the box.
            Side(p, b, StoreSide.Bag);
            Side(p, b, StoreSide.Box);
            // The figure moving now, over both.
            if (s.Picker.Open) Picker(p, b);
            // The held stack follows the picker, so it is drawn over an open picker.
            if (s.Hand.Active) Hand(p, b);
            // Notice returns at once when there is nothing to say, so calling it every frame costs
            // little.
            Notice(p, b);
            // Last, because it also rebuilds b.HintRects for this frame.
            Hints(p, b);
        }

        // The load's colour, by how heavily the player is laden.
        static Color32 LoadColour(Player.CarryState state)
        {
            switch (state)
            {
                case Player.CarryState.Overloaded: return Bad;
                // A blend between Amber and Bad at 0.45, sitting between the normal and overloaded
                // colours.
                case Player.CarryState.HeavilyLaden: return PixelPaint.Mix(Amber, Bad, 0.45f);
                default: return Amber;
            }
        }

        /// <summary>
        /// Counts the slots that hold at least one item; slots with a zero count are not counted,
        /// so a side can have slots and still count as empty.
        /// </summary>
        static int Used(IStoreSide x)
        {
            var n = 0;
            for (var i = 0; i < x.Count; i++) if (x[i].Count > 0) n++;
            return n;
        }

        // CHIPS ============================================================================================

        static void Chip(PixelPaint p, StorageBoard b, StoreSide side, int which, string label)
        {
            // Paints one of a side's chips: its slab, frame, centred label and, for the box's
            // take-all chip while stealing, the hold ring.
            var s = b.Screen;
            var r = b.ChipRect(side, which);
            // Only the take-all chip can be dead; every other chip counts as live.
            var live = which != StorageScreen.ChipAll || s.ChipLive(side);
            // A dead chip is never shown as chosen or hovered, even with the cursor on it.
            var here = live && s.Side == side && s.Index == which;
            var over = live && b.Hover.Side == side && b.Hover.Index == which;
            // True only for the box's take-all chip while taking all would be theft; it turns the
            // label Bad.
            var steal = side == StoreSide.Box && which == StorageScreen.ChipAll && s.StealingAll;
            var ink = here ? Rubric : over ? InkSoft : InkFaint;

            // Chosen chips get Shade, live ones light paper, and dead ones plain paper.
            p.Slab(r.x, r.y, r.width, r.height, here ? Shade : (live ? PixelUI.PaperLight : PixelUI.Paper));
            p.Frame(r.x, r.y, r.width, r.height, ink);
            // A shaded line just inside the bottom edge marks the chosen chip.
            if (here) p.HLine(r.x + 1, r.yMax - 2, r.width - 2, PixelUI.PaperShade);

            var text = T(label);
            // Centres the caps height in the chip; the horizontal centring follows on the next
            // call.
            var at = r.y + (r.height - PixelArt.Body.Caps) / 2;
            Level(p, text, PixelArt.Body, r.x + (r.width - PixelText.Width(text, PixelArt.Body)) / 2, at,
                !live ? InkFaint : steal ? Bad : here ? Rubric : Ink);
            // The steal-all hold ring is drawn only on the box's take-all chip, and only once the
            // hold has begun.
            if (b.StealFill > 0f && b.StealingAll && side == StoreSide.Box && which == StorageScreen.ChipAll)
                Ring(p, r, b.StealFill, Bad);
        }

        // THE GRID =========================================================================================

        static void Grid(PixelPaint p, StorageBoard b, StoreSide side)
        {
            // Draws one side's visible rows of stacks, scrolled to the side's top row, with hover,
            // pick, lift and steal states, then its scroll arrows and the drop target for a held
            // stack.
            var s = b.Screen;
            var stacks = s.Of(side);
            var top = s.Top(side);
            var cells = s.Cells(side);
            var pad = b.PadNow;

            // Rows × Cols cells are visited, whatever the side holds; short lists stop early
            // through the check below.
            for (var row = 0; row < StorageScreen.Rows; row++)
            {
                for (var col = 0; col < StorageScreen.Cols; col++)
                {
                    // Stack index for this cell, counted from the scrolled top row: with top 2 and
                    // row 1, the cell shows stack 3 × Cols + col.
                    var i = (top + row) * StorageScreen.Cols + col;
                    var cell = StorageLayout.CellAt(side, row, col);

                    // Past the end of the side's list.
                    if (i >= stacks.Count)
                    {
                        // The bag still shows its empty slots, so there is room to put things in; a box
                        // shows only what it holds.
                        if (side == StoreSide.Bag) CellBox(p, cell, false, false);
                        continue;
                    }

                    // The stack in this cell; it may be an empty slot with a count of zero.
                    var st = stacks[i];
                    // While the picker is open, its cell is marked through choosing and the
                    // cursor's own mark stands down.
                    var chosen = s.Side == side && s.Index == i && !s.Picker.Open;
                    // Hover is ignored while a pad is in use, so a still mouse cursor does not
                    // mark a cell.
                    var over = !pad && b.Hover.Side == side && b.Hover.Index == i;
                    // True when the hand holds items taken from this very cell.
                    var lifted = s.Hand.Active && s.Hand.From == side && s.Hand.Index == i;
                    var choosing = s.Picker.Open && s.Picker.From == side && s.Picker.Index == i;
                    // What stays in the cell while part is held: a stack of 5 with 3 in hand shows
                    // 2.
                    var rest = st.Count - (lifted ? s.Hand.Amount : 0);

                    // A cell is drawn as chosen either under the cursor or as the picker's source.
                    CellBox(p, cell, chosen || choosing, over);

                    // Empty slots keep only the holder drawn above.
                    if (st.Count > 0)
                    {
                        var art = Icon(b, st);
                        // When the whole stack is lifted, the icon is drawn with its last flag
                        // set, the same flag Hand uses for the held stack's shadow.
                        if (art != null) PixelDraw.Icon(p, art, cell.x + 1, cell.y + 1, cell.width - 2, cell.height - 2, lifted && rest <= 0);
                        else Seal(p, cell, lifted && rest <= 0);

                        // A count shows when more than one stays, or when exactly one stays behind
                        // a lift; a single untouched item shows no number.
                        if (rest > 1 || (lifted && rest == 1)) Count(p, cell, rest.ToString(CultureInfo.InvariantCulture), chosen);
                        // Keys get a small tag in the lower-left corner.
                        if (st.Tag.IsKey) KeyMark(p, cell);
                        // The price a hold would come to, while you are choosing to sell or to buy.
                        if (s.Trade != null) PriceTag(p, cell, s.Trade.PriceOf(side, st), chosen);
                    }

                    // The hold on the theft, as it fills.
                    if (b.StealFill > 0f && !b.StealingAll && !b.StealingAmount
                        && b.StealSide == side && b.StealIndex == i)
                        Ring(p, cell, b.StealFill, Bad, outset: -1);
                }
            }

            // The side's total row count decides whether a down arrow is needed.
            var total = s.RowCount(side);
            // An up arrow beside the grid's top when scrolled down at all.
            if (top > 0) More(p, StorageLayout.Grid(side).xMax + 2, StorageLayout.Grid(side).y + 2, true);
            // A down arrow near the grid's bottom when rows lie below the visible window.
            if (top + StorageScreen.Rows < total)
                More(p, StorageLayout.Grid(side).xMax + 2, StorageLayout.Grid(side).yMax - 5, false);

            // The thing in the hand, where the mouse is, and where it would land.
            if (s.Hand.Active && b.Mouse.x >= 0)
            {
                // The cell index under the mouse, counted with the same scroll as the cells;
                // negative when off the grid.
                var under = StorageLayout.CellUnder(side, b.Mouse, top);
                // In the box the target is the exact cell under the mouse, within the side's cell
                // count.
                if (under >= 0 && under < cells && side == StoreSide.Box)
                    PixelDraw.Marks(p, StorageLayout.CellRect(side, under, top).x,
                                      StorageLayout.CellRect(side, under, top).y, StorageLayout.Cell, StorageLayout.Cell, -1);
                else if (StorageLayout.Grid(side).Contains(b.Mouse) && side != s.Hand.From)
                {
                    var whole = StorageLayout.Grid(side);
                    // A 2-pixel frame drawn 3 pixels outside the grid on every side.
                    p.Frame(whole.x - 3, whole.y - 3, whole.width + 6, whole.height + 6, Gilt, 2);
                }
            }
        }

        /// <summary>A cell - the popup's own holder, drawn small.</summary>
        public static void CellBox(PixelPaint p, RectInt r, bool chosen, bool over)
        {
            // The shadow is drawn first so that the holder covers all but its offset edge.
            if (chosen) PixelDraw.Shadow(p, r.x, r.y, r.width, r.height, 2);
            PixelDraw.Slice(p, PixelArt.HolderSmall, r.x, r.y, r.width, r.height, 5);
            // The well is the holder less its 1-pixel rim, and only it is recoloured or sunk.
            var well = new RectInt(r.x + 1, r.y + 1, r.width - 2, r.height - 2);
            // Chosen wells swap paper for light paper; plain wells look sunken; hovered wells stay
            // flat, so a hovered cell reads as raised.
            if (chosen) PixelDraw.Recolour(p, well, PixelUI.Paper, PixelUI.PaperLight);
            else if (!over) PixelDraw.Sunken(p, well);
            // Style 0 marks a chosen cell and style -1 a hovered one; chosen wins when both are
            // true.
            if (chosen) PixelDraw.Marks(p, r.x, r.y, r.width, r.height, 0);
            else if (over) PixelDraw.Marks(p, r.x, r.y, r.width, r.height, -1);
        }

        /// <summary>
        /// Puts the count in the cell's bottom-right corner, 3 pixels in, on a patch 1 pixel larger
        /// all round so the number reads over the icon.
        /// </summary>
        static void Count(PixelPaint p, RectInt r, string count, bool chosen)
        {
            var w = PixelText.Width(count, PixelArt.Body);
            var x = r.xMax - 3 - w;
            var y = r.yMax - 3 - PixelArt.Body.Caps;
            // The patch matches the chosen cell's lighter paper, so it does not show as a dark
            // block on a lit cell.
            p.Fill(x - 1, y - 1, w + 2, PixelArt.Body.Caps + 2, chosen ? PixelUI.PaperLight : PixelUI.PaperShade);
            PixelText.Draw(p, count, PixelArt.Body, x, y, PixelUI.InkDark);
        }

        /// <summary>A cell's price while trading - the price of one, or one in a lot - with the coin
        /// after the figure, where a price reads.</summary>
        static void PriceTag(PixelPaint p, RectInt r, TradePrice price, bool chosen)
        {
            // Goods the trade will not deal in show no tag at all.
            if (!price.Deals) return;
            // A lot shows "1/" and its size, so a lot of 3 reads "1/3"; otherwise the price of
            // one, such as "12".
            var text = price.Lot > 1 ? "1/" + price.Lot.ToString(CultureInfo.InvariantCulture)
                                     : price.Each.ToString(CultureInfo.InvariantCulture);
            var w = PixelText.Width(text, PixelArt.Body);
            // The tag sits in the cell's top-left corner, 3 pixels in.
            var x = r.x + 3;
            var y = r.y + 3;
            // The backing runs the text width plus 7, enough to hold the 1-pixel gap and the
            // 4-pixel penny.
            p.Fill(x - 1, y - 1, w + 7, PixelArt.Body.Caps + 2, chosen ? PixelUI.PaperLight : PixelUI.PaperShade);
            PixelText.Draw(p, text, PixelArt.Body, x, y, PixelUI.InkDark);
            Penny(p, x + w + 1, y + 1);
        }

        /// <summary>A penny: a silver face in a dark rim.</summary>
        public static void Penny(PixelPaint p, int x, int y)
        {
            // A 4×4 coin: the rim skips the four corners, and a 2×2 silver face fills the middle.
            p.HLine(x + 1, y, 2, SilverDark);
            p.HLine(x + 1, y + 3, 2, SilverDark);
            p.Set(x, y + 1, SilverDark);
            p.Set(x, y + 2, SilverDark);
            p.Set(x + 3, y + 1, SilverDark);
            p.Set(x + 3, y + 2, SilverDark);
            p.Fill(x + 1, y + 1, 2, 2, Silver);
        }

        /// <summary>A tag laced to its thing - a string and a ring, not only a mark drawn over it, so that
        /// it reads at this size the way a real label does.</summary>
        static void KeyMark(PixelPaint p, RectInt r)
        {
            // The tag sits at the lower-left, its top 9 pixels above the cell's bottom edge.
            var x = r.x + 3;
            var y = r.yMax - 9;
            // A 7×5 light tag with a soft frame, a red dot as its eyelet and a faint line as its
            // writing.
            p.Fill(x, y + 1, 7, 5, PixelUI.PaperLight);
            p.Frame(x, y + 1, 7, 5, InkSoft, 0);
            p.Set(x + 1, y + 2, Rubric);
            p.HLine(x + 3, y + 3, 3, InkFaint);
            // Two red pixels climbing up and right from the tag's corner make the string.
            p.Set(x + 1, y, Rubric);
            p.Set(x + 2, y - 1, Rubric);
        }

        // THE SEAL =========================================================================================

        /// <summary>Painted only when there is no icon to paint.</summary>
        static void Seal(PixelPaint p, RectInt r, bool faint)
        {
            // Faint is used for a fully lifted stack, as with the icon's own faint flag.
            var c = faint ? InkFaint : InkSoft;
            var cx = r.x + r.width / 2;
            var cy = r.y + r.height / 2;
            // A 10×10 slab round the cell's centre, with one pixel above and one below it.
            p.Slab(cx - 5, cy - 5, 10, 10, c, 2);
            p.Set(cx, cy - 6, c);
            p.Set(cx, cy + 5, c);
        }

        /// <summary>
        /// A three-row triangle centred on x + 2, with rows 1, 3 and 5 pixels wide; up puts the
        /// point at the top.
        /// </summary>
        static void More(PixelPaint p, int x, int y, bool up)
        {
            for (var i = 0; i < 3; i++)
                p.HLine(x + 2 - i, up ? y + i : y + 2 - i, 1 + 2 * i, InkSoft);
        }

        /// <summary>The ring that shows how far a steal has come - drawn round the rect from the middle of
        /// its top edge. <paramref name="outset"/> moves the ring out from the rect, or into it when
        /// negative.</summary>
        public static void Ring(PixelPaint p, RectInt r, float fill, Color32 c, int outset = 1)
        {
            // Sized to hold the whole perimeter, so the list does not have to grow while it is
            // built.
            var ring = new List<Vector2Int>(2 * (r.width + r.height) + 16);
            var x = r.x - outset;
            var y = r.y - outset;
            var xMax = r.xMax - 1 + outset;
            var yMax = r.yMax - 1 + outset;
            // The walk starts from the middle of the top edge and goes clockwise, so a filling
            // ring grows right and then round.
            var mid = (x + xMax) / 2;

            // The top edge from the middle to the right corner; the five loops together visit each
            // perimeter pixel once.
            for (var i = mid; i <= xMax; i++) ring.Add(new Vector2Int(i, y));
            for (var j = y + 1; j <= yMax; j++) ring.Add(new Vector2Int(xMax, j));
            for (var i = xMax - 1; i >= x; i--) ring.Add(new Vector2Int(i, yMax));
            for (var j = yMax - 1; j >= y; j--) ring.Add(new Vector2Int(x, j));
            // The rest of the top edge, from just past the left corner back to just before the
            // middle.
            for (var i = x + 1; i < mid; i++) ring.Add(new Vector2Int(i, y));

            // How many perimeter pixels to light: for a 10×10 rect with outset 1 the loop is 12
            // pixels across and holds 44 points, so a fill of 0.5 lights 22. Fill is clamped to
            // 0..1 first.
            var lit = Mathf.Clamp(Mathf.CeilToInt(ring.Count * Mathf.Clamp01(fill)), 0, ring.Count);
            for (var i = 0; i < lit; i++)
            {
                p.Set(ring[i].x, ring[i].y, c);
                // Each lit point also lights its inward neighbour, making the ring 2 pixels thick;
                // corners step in diagonally.
                var ox = ring[i].x == x ? 1 : ring[i].x == xMax ? -1 : 0;
                var oy = ring[i].y == y ? 1 : ring[i].y == yMax ? -1 : 0;
                p.Set(ring[i].x + ox, ring[i].y + oy, c);
            }
        }

        // THE ICONS ========================================================================================

        static PixelPaint Icon(StorageBoard b, ItemStack s)
        {
            // Without an icon factory nothing is drawn and nothing is cached, so Seal stands in.
            if (b.Icons == null) return null;
            // Cached result, null included.
            if (Icons.TryGetValue((s.Id, s.Tag), out var art)) return art;
            // A throwing factory counts as no icon, and the paint goes on.
            try { art = b.Icons(s.Id, s.Tag); }
            catch (Exception) { art = null; }
            // Stored even when null, so a failed icon is not tried again until ForgetIcons.
            Icons[(s.Id, s.Tag)] = art;
            return art;
        }

        // THE WORDS ========================================================================================

        static void Info(PixelPaint p, StorageBoard b, StoreSide side, RectInt sheet, bool focusHere)
        {
            // Writes the description block under a sheet: the name and weight, a price line and
            // its reason while trading, a theft warning, then the description or a key's lock.
            var s = b.Screen;
            var body = PixelArt.Body;
            // The block is inset 11 pixels on each side and starts 173 pixels below the sheet's
            // top.
            var x = sheet.x + 11;
            var y = sheet.y + 173;
            var w = sheet.width - 22;

            // A faint rule 2 pixels above the first line.
            p.HLine(x, y - 2, w, InkFaint);
            y++;

            // In the hand: steady, because it is put down before anything else happens.
            ItemStack st = default;
            // A stack held from this side is described before anything under the cursor, with the
            // held amount as its count.
            if (s.Hand.Active && s.Hand.From == side)
                st = new ItemStack(s.Hand.What.Id, s.Hand.Amount, s.Hand.What.Tag);
            else if (focusHere && s.Index >= 0)
                st = s.Of(side)[s.Index];

            // With no stack, the line describes the focused chip, or the side as a whole.
            if (st.Count <= 0)
            {
                var line = focusHere ? ChipWords(s, side) : SideWords(b, side);
                Wrapped(p, T(line), x, y, w, 3, InkSoft);
                return;
            }

            var info = s.Link.Catalog.Info(st.Id, st.Tag);
            // A non-null label means the stack is a key, and the key's name replaces the catalogue
            // name.
            var name = s.KeyLabel(st);
            var nameLine = name != null ? KeyName(name) : T(info.Name);
            // A thing's weight is the one number worth carrying from the shelf to the counter. A thing
            // with none says nothing.
            var weight = info.Kg > 0f
                ? st.Count > 1 ? F("{0}, {1} each", Weight(info.Kg * st.Count), Weight(info.Kg))
                               : Weight(info.Kg)
                : "";
            // The weight is right-aligned, and its width is reserved before the name is fitted.
            var weightWide = PixelText.Width(weight, body);
            var fullName = st.Count > 1 ? nameLine + " x" + st.Count.ToString() : nameLine;
            // The name, with " x" and the count for stacks, is shortened to leave the weight plus
            // 6 pixels.
            Level(p, PauseArt.Fit(fullName, body, w - weightWide - 6), body, x, y, Ink);
            Level(p, weight, body, x + w - weightWide, y, InkSoft);
            y += body.Line + 1;

            // Lines left for the description, which shrinks by one for each price, reason or theft
            // line written; at zero or below the description is left out.
            var more = 2;
            // Keys never show a price, even while trading.
            var asked = s.Trade != null && name == null;
            if (asked)
            {
                // What this thing would come to, as the popup words it.
                Level(p, PauseArt.Fit(PriceWords(s, side, st, out var priceColour), body, w), body, x, y, priceColour);
                y += body.Line;
                more--;

                // The reason is drawn in gilt when buying and in Bad when selling.
                var why = ReasonWords(s, side, s.Trade.PriceOf(side, st));
                if (why != null)
                {
                    Level(p, PauseArt.Fit(why, body, w), body, x, y, side == StoreSide.Box ? GiltDark : Bad);
                    y += body.Line;
                    more--;
                }
            }

            // The theft line appears only on the box side, for a focused cell being stolen, and
            // only while the hand is empty.
            if (side == StoreSide.Box && s.Stealing(side, s.Index >= 0 ? s.Index : 0) && s.Index >= 0 && !s.Hand.Active)
            {
                // Without an owner's name the warning stays anonymous.
                var owner = string.IsNullOrEmpty(b.OwnerName) ? T("Not yours - taking it is theft")
                                                              : F("{0}'s - taking it is theft", T(b.OwnerName));
                Level(p, PauseArt.Fit(owner, body, w), body, x, y, Bad);
                y += body.Line;
                more--;
            }

            // A key describes its lock instead of a catalogue text; an empty label reads "some
            // lock".
            if (name != null)
            {
                Wrapped(p, F("It opens {0}.", T(name.Length > 0 ? name : "some lock")), x, y, w, more, GiltDark);
                return;
            }
            // The description rolls through its lines on the clock b.AboutFor gives, when it does
            // not fit the lines left.
            Rolled(p, T(info.Description), x, y, w, more, InkSoft, b.AboutFor);
        }

        /// <summary>What the thing under the finger would come to, as the popup words it - so the inventory
        /// and the popup never disagree about the price.</summary>
        static string PriceWords(StorageScreen s, StoreSide side, ItemStack st, out Color32 colour)
        {
            // Box side means the player buys; bag side means the player sells.
            var tp = s.Trade.PriceOf(side, st);
            // Gilt unless the deal is refused or cannot be afforded.
            colour = GiltDark;
            // A refused deal is always red; spoiled goods get their own words, and any other
            // refusal is worded by StorageScreen.Words for the box side.
            if (!tp.Deals)
            {
                colour = Bad;
                return tp.Note.HasFlag(TradeNote.Spoiled)
                    ? T("Spoiled - nobody pays for it")
                    : T(StorageScreen.Words(tp.Why, StoreSide.Box));
            }
            var each = Money.Short(tp.Each);
            if (side == StoreSide.Box)
            {
                // Buying is red when one costs more than the trade's Coin.
                if (tp.Each > s.Trade.Coin) colour = Bad;
                // Stacks say "each", since the price is for one.
                return st.Count > 1 ? F("Price: {0} each", each) : F("Price: {0}", each);
            }
            // Selling is red when one would cost more than the trade's Purse.
            if (tp.Each > s.Trade.Purse) colour = Bad;
            // A lot is sold whole, and says how many it takes.
            if (tp.Lot > 1) return F("Offer: {0} for {1}", each, tp.Lot.ToString(CultureInfo.InvariantCulture));
            return st.Count > 1 ? F("Offer: {0} each", each) : F("Offer: {0}", each);
        }

        /// <summary>Why a price is what it is - stolen goods, a buyer who has heard you steal, goods going
        /// off, stock sold lately or in plenty, or a price the purse will not stretch to.</summary>
        public static string ReasonWords(StorageScreen s, StoreSide side, TradePrice tp)
        {
            // The usual price, quoted by several reasons as the price it would have been.
            var unit = Money.Short(tp.Usual);
            if (side == StoreSide.Box)
            {
                // Buying: only the going-off is worth saying out loud.
                if (!tp.Deals || !tp.Note.HasFlag(TradeNote.Ageing)) return null;
                return F("Going off - fresh {0}", unit);
            }

            if (!tp.Deals)
            {
                // The His note picks between stolen from this trader and stolen elsewhere in the
                // village.
                if (tp.Why == StoreDeny.Recognised) return T(tp.Note.HasFlag(TradeNote.His) ? "It was stolen from him" : "It was stolen in this village");
                if (tp.Why == StoreDeny.Thief) return T("He takes nothing stolen from you");
                // Other refusals give no reason here; PriceWords already worded them.
                return null;
            }
            // Without a screen or a trade the purse is treated as unlimited, so this check never
            // fires.
            var funds = s != null && s.Trade != null ? s.Trade.Purse : int.MaxValue;
            // An empty or short purse is checked before any note and overrides them all.
            if (tp.Each > funds)
                return funds > 0
                    ? F("\"I've only {0} left to pay with today.\"", Money.Short(funds))
                    : T("\"My purse is empty until tomorrow.\"");
            // The notes are checked in a fixed order and the first one that matches is the only
            // one said: stolen, then suspected, going off, sold lately, glut.
            if (tp.Note.HasFlag(TradeNote.Stolen)) return tp.Note.HasFlag(TradeNote.Suspected)
                    ? T("Stolen, and he has heard you steal") : F("Stolen - a fence's price, not {0}", unit);
            if (tp.Note.HasFlag(TradeNote.Suspected)) return T("He has heard you steal - he pays less");
            if (tp.Note.HasFlag(TradeNote.Ageing)) return F("Going off - fresh {0}", unit);
            if (tp.Note.HasFlag(TradeNote.Again)) return F("You have sold plenty of these lately - usually {0}", unit);
            if (tp.Note.HasFlag(TradeNote.Glut)) return F("He has plenty - usually {0}", unit);
            return null;
        }

        static void Rolled(PixelPaint p, string text, int x, int y, int w, int most, Color32 c, float age)
        {
            // Nothing is drawn for empty text or for no lines to spare.
            if (string.IsNullOrEmpty(text) || most <= 0) return;
            // Roll is a shared buffer, refilled on every call.
            Roll.Clear();
            Roll.AddRange(PixelText.Wrap(text, PixelArt.Body, w));
            // Text that fits is drawn whole with no rolling.
            if (Roll.Count <= most)
            {
                for (var i = 0; i < Roll.Count; i++) Level(p, Roll[i], PixelArt.Body, x, y + i * PixelArt.Body.Line, c);
                return;
            }

            // Past the lines the heading leaves, the rest rolls - every word stays on screen, in turn.
            var off = Roll.Count - most;
            // How long a cycle is, and where in it: the first lines hold, then each hanging line rolls in
            // in turn, and the last holds a little longer.
            var period = FirstLine + (off - 1) * RollEach + RollLast + RollEach;
            // A negative age counts as zero.
            var clock = Math.Max(0f, age) % period;
            // The first window holds for FirstLine, then it steps one line every RollEach until
            // the last window, which holds for RollLast plus RollEach. With off 2 the window is at
            // 0 until 3, at 1 until 4.8, then at 2 until 9.
            var at = clock < FirstLine ? 0 : Math.Min(off, 1 + (int)((clock - FirstLine) / RollEach));
            // at never goes past off, so at + i stays within Roll.
            for (var i = 0; i < most; i++) Level(p, Roll[at + i], PixelArt.Body, x, y + i * PixelArt.Body.Line, c);
            // The down arrow shows while lines remain below, and the up arrow once any have
            // scrolled off the top.
            if (at < off) More(p, x + w + 1, y + (most - 1) * PixelArt.Body.Line + 2, false);
            if (at > 0) More(p, x + w + 1, y, true);
        }

        // How long a line of the hanging text holds while the rest roll past.
        const float FirstLine = 3f;
        /// <summary>
        /// The hold for each window in the middle of the roll.
        /// </summary>
        const float RollEach = 1.8f;
        /// <summary>
        /// The extra hold on the last window before the cycle starts again.
        /// </summary>
        const float RollLast = 2.4f;
        /// <summary>
        /// Scratch list for Rolled's wrapped lines, shared by every call.
        /// </summary>
        static readonly List<string> Roll = new List<string>(8);

        /// <summary>
        /// An empty or null label reads "A key", so a key without a name still gets a name.
        /// </summary>
        public static string KeyName(string label) => string.IsNullOrEmpty(label) ? T("A key") : F("Key to {0}", T(label));

        static string ChipWords(StorageScreen s, StoreSide side)
        {
            // Chip indexes have their own words; any other index falls back to the side's words.
            switch (s.Index)
            {
                case StorageScreen.ChipLock: return "Lock it again with your key.";
                case StorageScreen.ChipAll: return side == StoreSide.Box ? "Take everything out of it."
                                                                        : "Put away everything but your keys.";
                default: return SideWordsOf(s, side);
            }
        }

        /// <summary>
        /// Words for a side without focus.
        /// </summary>
        static string SideWords(StorageBoard b, StoreSide side) => SideWordsOf(b.Screen, side);

        static string SideWordsOf(StorageScreen s, StoreSide side)
        {
            // The bag's words depend on its slot count alone.
            if (side == StoreSide.Bag) return s.Link.Bag.Count == 0 ? "You carry nothing." : "What you carry.";
            // A trade's box is the shop's, and the thing said of it is the whole of what it holds.
            if (s.Trade != null) return Used(s.Link.Box) == 0 ? "Nothing left to sell." : "For sale.";
            // A box with slots but nothing in them is empty.
            if (s.Link.Box.Count > 0 && Used(s.Link.Box) == 0) return "It is empty.";
            // Theirs warns, Mine says it is yours, and anything else reads "Nobody's."
            return s.Link.Whose == Ownership.Theirs ? "Not yours. Looking is no crime; taking is."
                                                    : s.Link.Whose == Ownership.Mine ? "Yours." : "Nobody's.";
        }

        /// <summary>
        /// Scratch list of lines for Wrapped.
        /// </summary>
        static readonly List<string> Lines = new List<string>(4);
        /// <summary>
        /// Scratch list of hint lines for Hints, shared by every call.
        /// </summary>
        static readonly List<HintLine> Lines_ = new List<HintLine>(10);

        static void Wrapped(PixelPaint p, string text, int x, int y, int w, int most, Color32 c)
        {
            // Cleared before the empty check, so a stale list never lingers.
            Lines.Clear();
            if (string.IsNullOrEmpty(text)) return;
            var lines = PixelText.Wrap(text, PixelArt.Body, w);
            for (var i = 0; i < lines.Count && i < most; i++)
                // A description too long to sit complete leaves ellipses, not a clipped word.
                Lines.Add(i == most - 1 && lines.Count > most ? PauseArt.Fit(lines[i] + " " + lines[i + 1], PixelArt.Body, w) : lines[i]);
            for (var i = 0; i < Lines.Count; i++) Level(p, Lines[i], PixelArt.Body, x, y + i * PixelArt.Body.Line, c);
        }

        // THE LOCK =========================================================================================

        /// <summary>The words for a lock of each kind.</summary>
        public static string LockWords(int kind)
        {
            // Kinds 0 to 3 have their own words; any other value, negative ones included, is a
            // masterwork lock.
            switch (kind)
            {
                case 0: return "A crude, rusted lock";
                case 1: return "A plain iron lock";
                case 2: return "A sturdy blackened lock";
                case 3: return "A fine brass lock";
                default: return "A masterwork lock";
            }
        }

        static void LockPanel(PixelPaint p, StorageBoard b)
        {
            // Paints the locked box side: the padlock, "It is locked.", the unlock and pick
            // buttons, and a warning when the box is someone else's.
            var s = b.Screen;
            var sheet = StorageLayout.Sheet(StoreSide.Box);
            var plate = StorageLayout.LockPlate();

            // The plate's sheen moves with b.Clock.
            LockPlate(p, plate, b.LockKind, b.Clock);

            var locked = T("It is locked.");
            // Centred across the box sheet, 6 pixels under the plate.
            PixelText.Draw(p, locked, PixelArt.Body, sheet.x + (sheet.width - PixelText.Width(locked, PixelArt.Body)) / 2,
                           plate.yMax + 6, Ink);

            var line = T("You carry no key that fits");
            // Only a key that can unlock changes the button text.
            if (s.CanUnlock)
            {
                var label = s.KeyLabel(s.KeyInBag);
                line = string.IsNullOrEmpty(label) ? T("Unlock it with your key") : F("Unlock: {0}", KeyName(label));
                // A key can have a long name, and a line too wide for its button falls back to the name alone.
                if (!string.IsNullOrEmpty(label) && PixelText.Width(line, PixelArt.Body) > StorageLayout.LockButton(0).width - 14)
                    line = KeyName(label);
            }
            // Button 0 unlocks and button 1 picks; each is lit when the box cursor rests on it.
            LockButton(p, b, 0, line, s.CanUnlock, s.Side == StoreSide.Box && s.Index == StorageScreen.Unlock);
            LockButton(p, b, 1, s.CanPick ? "Pick the lock" : "There is no lock to pick", s.CanPick, s.Side == StoreSide.Box && s.Index == StorageScreen.Pick);

            // The watch warning shows only for boxes that belong to someone else, in two lines at
            // most.
            if (s.Link.Whose == Ownership.Theirs)
            {
                var warn = T("Seen picking it, you answer to the watch.");
                Wrapped(p, warn, sheet.x + 14, StorageLayout.LockButton(1).yMax + 6, sheet.width - 28, 2, Bad);
            }
        }

        static void LockButton(PixelPaint p, StorageBoard b, int which, string label, bool enabled, bool lit)
        {
            // Paints one lock button: lit with a pointer, framed on hover, and its label fitted.
            var r = StorageLayout.LockButton(which);
            // The hovered index must match this button: 0 pairs with Unlock and 1 with Pick.
            var over = b.Hover.Side == StoreSide.Box && b.Hover.Index == (which == 0 ? StorageScreen.Unlock : StorageScreen.Pick);
            if (lit)
            {
                p.Fill(r.x, r.y, r.width, r.height, Shade);
                // A small pointer of three columns, 5, 3 and 1 pixels tall, at the left of the lit
                // button.
                for (var i = 0; i < 3; i++) p.VLine(r.x + 2 + i, r.y + 4 + i, 5 - i * 2, Rubric);
            }
            else if (over) p.Frame(r.x, r.y, r.width, r.height, InkFaint);

            var text = T(label);
            // The label starts 10 pixels in and is fitted to the width less 14; disabled labels
            // are faint.
            PixelText.Draw(p, PauseArt.Fit(text, PixelArt.Body, r.width - 14), PixelArt.Body, r.x + 10, r.y + 4, enabled ? (lit ? Rubric : Ink) : InkFaint);
        }

        /// <summary>The padlock itself, coloured by its kind - crude, iron, blackened, brass or masterwork -
        /// with a guard ring on the finer two and a sheen that runs across the plate with
        /// <paramref name="clock"/>.</summary>
        public static void LockPlate(PixelPaint p, RectInt r, int kind, float clock)
        {
            // Five tones from darkest to lightest, used as the outline, the shade, the base, the
            // mid tone and the highlight.
            Color32[] ramp;
            switch (kind)
            {
                case 0: ramp = new[] { C(46, 29, 22), C(90, 54, 36), C(122, 78, 50), C(154, 106, 66), C(184, 138, 90) }; break; // crude
                case 1: ramp = new[] { C(47, 45, 54), C(74, 72, 80), C(102, 101, 107), C(138, 138, 138), C(174, 173, 168) }; break; // plain iron
                case 2: ramp = new[] { C(22, 20, 24), C(38, 36, 42), C(54, 51, 59), C(72, 68, 78), C(94, 90, 100) }; break;        // blackened
                case 3: ramp = new[] { C(74, 48, 20), C(138, 90, 38), C(176, 124, 48), C(196, 143, 52), C(232, 191, 92) }; break;  // brass
                default: ramp = new[] { C(47, 45, 54), C(102, 101, 107), C(174, 173, 168), C(211, 209, 200), C(241, 239, 230) }; break; // masterwork steel
            }

            // Kinds 4 and 2 take fixed brass rims for the cut marks; every other kind uses its own
            // ramp.
            var rim = kind == 4 ? C(232, 191, 92) : kind == 2 ? C(196, 143, 52) : ramp[4];
            var rimDark = kind == 4 ? C(138, 90, 38) : kind == 2 ? C(138, 90, 38) : ramp[1];
            var ink = ramp[0];

            var cx = r.x + r.width / 2;
            // The shackle sits at the top of the rect, the body below it.
            var shackles = r.y;
            // The body starts 14 pixels below the top, runs to 2 pixels above the bottom, and is 8
            // pixels narrower than the rect.
            var headY = r.y + 14;
            var headH = r.height - 16;
            var headW = r.width - 8;
            var headX = cx - headW / 2;

            // shackle - its mouth cut through to the background, and a lit edge along the bow.
            p.Slab(cx - 7, shackles, 14, 18, ink, 3);
            // The outer slab is the outline and the inner one the bow's fill; the mouth fill and
            // frame then open the loop.
            p.Slab(cx - 6, shackles + 1, 12, 16, ramp[2], 3);
            p.Fill(cx - 3, shackles + 4, 6, 10, PixelUI.PaperShade);   // the bow's mouth, cut through to the background
            p.Frame(cx - 4, shackles + 3, 8, 12, ramp[1], 1);
            // A highlight along the bow's top edge, left of centre.
            p.HLine(cx - 5, shackles + 1, 4, ramp[4]);

            // body - a dark outline, a lit edge on the top-left, a shade band on the bottom-right, and a
            // tapering foot.
            for (var row = 0; row < headH; row++)
            {
                // t runs from 0 on the first row to 1 on the last.
                var t = row / (float)(headH - 1);
                // Full half-width for the top 62%, then tapering to 15% at the foot: with headW 40
                // the last row is round(20 × 0.15) = 3 pixels each side.
                var through = t < 0.62f ? headW / 2 : Mathf.RoundToInt(headW / 2 * (1f - (t - 0.62f) / 0.38f * 0.85f));
                var y = headY + row;
                for (var col = -through; col < through; col++)
                {
                    // The outline covers the outer columns, the top and bottom rows, and an extra
                    // inner column along the taper.
                    var edge = col == -through || col == through - 1 || row == 0 || row == headH - 1
                               || (t >= 0.62f && (col == -through + 1 || col == through - 2));
                    var lit = !edge && (col == -through + 1 || row == 1);
                    var mid = !edge && (col < -through + 4 || row < 4);
                    var shade = !edge && (col > through - 4 || row > headH - 4 || (t >= 0.62f && col > through - 6));
                    // Priority: outline, then the lit top row and left column, the mid tone near
                    // the top-left, the shade near the bottom-right, else the base.
                    var px = edge ? ink : lit ? ramp[4] : mid ? ramp[3] : shade ? ramp[1] : ramp[2];
                    p.Set(cx + col, y, px);
                }
            }

            // tumbler pips, under the cut marks (only the first three kinds have them).
            foreach (var pip in new[] { new Vector2Int(-9, 9), new Vector2Int(8, 14), new Vector2Int(-6, 27), new Vector2Int(10, 31), new Vector2Int(-1, 6) })
            {
                // Pips only for kinds below 3; finer locks get the guard ring instead.
                if (kind >= 3) break;
                // Each pip is two dark pixels with a mid-tone pixel beneath.
                p.Set(cx + pip.x, headY + pip.y, ramp[1]); p.Set(cx + pip.x + 1, headY + pip.y, ramp[1]); p.Set(cx + pip.x, headY + pip.y + 1, ramp[3]);
            }

            // guard ring on the finer locks - a plate bordered down both sides and across the top.
            if (kind >= 3)
            {
                var ring = kind == 4 ? C(232, 191, 92) : ramp[1];
                var left = cx - headW / 2 + 5;
                var right = cx + headW / 2 - 6;
                for (var row = 6; row < (int)(headH * 0.62f); row++) { p.Set(left, headY + row, ring); p.Set(right, headY + row, ring); }
                p.HLine(left, headY + 6, right - left + 1, ring);
                // A small chevron under the guard's top bar.
                p.Set(cx - 1, headY + 9, ring); p.Set(cx + 1, headY + 9, ring); p.Set(cx, headY + 10, ring);
            }

            // the four cut marks.
            foreach (var cut in new[] { new Vector2Int(headX + 4, headY + 4), new Vector2Int(headX + headW - 6, headY + 4),
                                        new Vector2Int(headX + 4, headY + headH / 2 + 4), new Vector2Int(headX + headW - 6, headY + headH / 2 + 4) })
            {
                p.Fill(cut.x, cut.y, 2, 2, rim);
                // Each 2×2 mark has its lower-right pixel darkened.
                p.Set(cut.x + 1, cut.y + 1, rimDark);
            }

            // the keyhole.
            var keyholeY = headY + headH / 2 - 6;
            var cut2 = C(12, 9, 8);
            p.Slab(cx - 3, keyholeY, 6, 6, cut2, 1);
            p.Fill(cx - 1, keyholeY + 5, 3, 8, cut2);
            p.Fill(cx - 2, keyholeY + 11, 5, 2, cut2);
            p.Set(cx - 3, keyholeY + 1, ramp[4]);
            p.Set(cx + 3, keyholeY + 4, ramp[0]);

            // the sheen, slanting top-left to bottom-right, caught only on the plate's middle tone.
            var off = (int)(clock * 26f) % (headW + 120) - 20;
            for (var k = 0; k < headH - 6; k++)
            {
                // One pixel right for every three rows down gives the slant.
                var x2 = headX + off + k / 3;
                // Skips the two columns at each side of the body.
                if (x2 <= headX + 1 || x2 >= headX + headW - 2) continue;
                // Only pixels still in the base tone are brightened, so the outline, marks and
                // keyhole keep their colours.
                if (p.Get(x2, headY + k + 2).Equals(ramp[2])) p.Set(x2, headY + k + 2, ramp[3]);
            }
        }

        /// <summary>
        /// An opaque colour from 0–255 channels.
        /// </summary>
        static Color32 C(int r, int g, int b) => new Color32((byte)r, (byte)g, (byte)b, 255);

        // THE PICKER =======================================================================================

        static void Picker(PixelPaint p, StorageBoard b)
        {
            // Draws the amount popup at its source cell: title, close cross, minus and plus,
            // amount and bar, quick buttons and the Move or Steal button.
            var s = b.Screen;
            var pick = s.Picker;
            // Placed from the source side's scroll top, so it follows the cell it belongs to.
            var r = StorageLayout.Picker(pick.From, pick.Index, s.Top(pick.From));

            // The popup's own shadow, border and panel, sized to its work.
            PixelDraw.Shadow(p, r.x, r.y, r.width, r.height, 3);
            p.Slab(r.x, r.y, r.width, r.height, PixelUI.PaperLight, 2);
            p.Frame(r.x, r.y, r.width, r.height, Ink, 2);
            p.Frame(r.x + 2, r.y + 2, r.width - 4, r.height - 4, InkFaint, 1);

            var keyName = s.KeyLabel(pick.What);
            var name = keyName != null ? KeyName(keyName) : T(s.Link.Catalog.Info(pick.What.Id, pick.What.Tag).Name);
            var head = F("How many {0}?", name);
            // Fitted to the width less 26, leaving room for the close cross.
            PixelText.Draw(p, PauseArt.Fit(head, PixelArt.Body, r.width - 26), PixelArt.Body, r.x + 8, r.y + 6, Ink);

            // The cross that closes it.
            var close = StorageLayout.PickerButton(r, StorageScreen.Mode.Close);
            // Two crossing 5-pixel diagonals make the close mark.
            for (var i = 0; i < 5; i++) { p.Set(close.x + 2 + i, close.y + 2 + i, InkSoft); p.Set(close.x + 6 - i, close.y + 2 + i, InkSoft); }

            // Minus is enabled above one and plus below the maximum.
            Button(p, b, StorageLayout.PickerButton(r, StorageScreen.Mode.Down), "", pick.Amount > 1, kind: -1);
            Button(p, b, StorageLayout.PickerButton(r, StorageScreen.Mode.Up), "", pick.Amount < pick.Max, kind: 1);

            // Reads as amount over maximum, such as "3 / 10".
            var count = pick.Amount.ToString(CultureInfo.InvariantCulture) + " / " + pick.Max.ToString(CultureInfo.InvariantCulture);
            PixelText.Draw(p, count, PixelArt.Title, r.x + (r.width - PixelText.Width(count, PixelArt.Title)) / 2,
                           r.y + 21, Rubric);

            var barX = r.x + 30;
            var barW = r.width - 60;
            p.HLine(barX, r.y + 36, barW, InkFaint);
            // The filled part is proportional and always at least 1 pixel: a bar 100 wide at 3 of
            // 10 fills 30. Max(1, Max) keeps a zero maximum from dividing by zero.
            p.HLine(barX, r.y + 36, Mathf.Max(1, Mathf.RoundToInt(barW * pick.Amount / (float)Math.Max(1, pick.Max))), Rubric);

            Button(p, b, StorageLayout.PickerButton(r, StorageScreen.Mode.One), "1", true);
            Button(p, b, StorageLayout.PickerButton(r, StorageScreen.Mode.Half), T("Half"), true);
            Button(p, b, StorageLayout.PickerButton(r, StorageScreen.Mode.All), T("All"), true);

            // A theft turns the Move button Bad and its label to "Steal".
            var steal = b.Screen.Stealing(pick.From, pick.Index);
            var go = StorageLayout.PickerButton(r, StorageScreen.Mode.Move);
            p.Slab(go.x, go.y, go.width, go.height, steal ? Bad : Rubric);
            var goes = T(steal ? "Steal" : Across(s, pick.From));
            Level(p, goes, PixelArt.Body, go.x + (go.width - PixelText.Width(goes, PixelArt.Body)) / 2, go.y + (go.height - PixelArt.Body.Caps) / 2, PixelUI.PaperLight);
            // The ring is drawn 2 pixels outside the Move button while an amount steal is being
            // held.
            if (b.StealingAmount && b.StealFill > 0f) Ring(p, go, b.StealFill, Ink, outset: 2);
        }

        static void Button(PixelPaint p, StorageBoard b, RectInt r, string label, bool enabled, int kind = 0)
        {
            // Hover counts only with the mouse, not while a pad is in use.
            var over = r.Contains(b.Mouse) && !b.PadNow;
            p.Slab(r.x, r.y, r.width, r.height, over ? Shade : PixelUI.Paper);
            p.Frame(r.x, r.y, r.width, r.height, enabled ? InkSoft : InkFaint);
            var ink = enabled ? Ink : InkFaint;
            // kind -1 draws a minus, 1 a plus, and 0 writes the label.
            if (kind != 0)
            {
                // A minus, and a plus with its upright stroke - drawn, not written.
                var mx = r.x + r.width / 2;
                var my = r.y + r.height / 2;
                p.Fill(mx - 4, my - 1, 8, 2, ink);
                if (kind > 0) p.Fill(mx - 1, my - 4, 2, 8, ink);
            }
            else
            {
                var w = PixelText.Width(label, PixelArt.Body);
                Level(p, label, PixelArt.Body, r.x + (r.width - w) / 2, r.y + (r.height - PixelArt.Body.Caps) / 2, ink);
            }
        }

        // THE HAND =========================================================================================

        static void Hand(PixelPaint p, StorageBoard b)
        {
            var s = b.Screen;
            // With no mouse position the held stack is not drawn at all.
            if (b.Mouse.x < 0) return;
            var st = s.Hand.What;
            var art = Icon(b, st);
            // Drawn up and left of the cursor, so the pointer sits on the stack.
            var at = new Vector2Int(b.Mouse.x - 10, b.Mouse.y - 8);
            var r = new RectInt(at.x, at.y, StorageLayout.Cell - 4, StorageLayout.Cell - 4);
            if (art != null)
            {
                // The faint copy, offset 2 right and 3 down, acts as a drop shadow under the icon.
                PixelDraw.Icon(p, art, r.x + 2, r.y + 3, r.width, r.height, true);   // its shadow
                PixelDraw.Icon(p, art, r.x, r.y, r.width, r.height);
            }
            else
            {
                Seal(p, r, false);
            }
            // Single items show no count.
            if (s.Hand.Amount > 1)
            {
                var text = s.Hand.Amount.ToString(CultureInfo.InvariantCulture);
                var w = PixelText.Width(text, PixelArt.Body);
                p.Slab(r.xMax - w - 2, r.yMax - 6, w + 4, PixelArt.Body.Caps + 3, PixelUI.PaperLight);
                PixelText.Draw(p, text, PixelArt.Body, r.xMax - w, r.yMax - 4, PixelUI.InkDark);
            }
        }

        // THE NOTICE =======================================================================================

        static void Notice(PixelPaint p, StorageBoard b)
        {
            var s = b.Screen;
            // Nothing shows once the timer runs out or when there is no text.
            if (s.NoticeLeft <= 0f || string.IsNullOrEmpty(s.Notice)) return;
            // A notice about a key names it through KeyName; any other name is translated.
            var name = s.NoticeName == null ? null : s.NoticeKey ? KeyName(s.NoticeName) : T(s.NoticeName);
            if (name != null && s.NoticeCount > 1) name += " x" + s.NoticeCount;
            // A negative sum means the notice carries no money.
            var sum = s.NoticeSum >= 0 ? Money.Short(s.NoticeSum) : "";
            // With a name, Notice is a format taking the name as {0} and the sum as {1}; without
            // one it is translated as it stands.
            var line = name != null ? F(s.Notice, name, sum) : T(s.Notice);
            // Good is green, Bad and Theft are both Warn, and anything else is chalk.
            var colour = s.NoticeIs == StorageScreen.NoticeKind.Good ? GoodLight
                       : s.NoticeIs == StorageScreen.NoticeKind.Bad ? Warn
                       : s.NoticeIs == StorageScreen.NoticeKind.Theft ? Warn : Chalk;
            // Fitted to the canvas width less 16, then centred.
            line = PauseArt.Fit(line, PixelArt.Body, StorageLayout.W - 16);
            var textW = PixelText.Width(line, PixelArt.Body);
            var x = (StorageLayout.W - textW) / 2;
            // A theft notice gets a small red mark to the left of its text.
            if (s.NoticeIs == StorageScreen.NoticeKind.Theft)
            {
                p.Fill(x - 8, 219, 4, 4, Bad);
                p.Set(x - 7, 218, Bad);
            }
            GameArt.Said(p, line, PixelArt.Body, x, 217, colour);
        }

        // THE KEY GUIDE ====================================================================================

        // ================================================================================================
        //  The key guide. Every control gathered in one place, so the hints above the grid read as what
        //  they are - the thing you do - and the buttons do not repeat themselves along the line.
        // ================================================================================================

        static void Hints(PixelPaint p, StorageBoard b)
        {
            // Cleared on every paint, so only the hints drawn this frame can be clicked.
            b.HintRects.Clear();
            var s = b.Screen;
            // The device in use decides which set of caps and words is built.
            var device = b.DeviceNow;
            var hints = Lines_;
            hints.Clear();
            var pad = device == MenuInput.Device.Pad;
            var mouse = device == MenuInput.Device.Mouse;
            var kind = b.PadKind();
            var south = Cap(PauseArt.Glyph.South, kind);
            var east = Cap(PauseArt.Glyph.East, kind);
            var west = Cap(PauseArt.Glyph.West, kind);
            var north = Cap(PauseArt.Glyph.North, kind);
            var leftBumper = Cap(PauseArt.Glyph.LeftBumper, kind);
            var rightBumper = Cap(PauseArt.Glyph.RightBumper, kind);
            var leftTrigger = Cap(PauseArt.Glyph.LeftTrigger, kind);
            var rightTrigger = Cap(PauseArt.Glyph.RightTrigger, kind);
            var click = ButtonCap.Mouse(ButtonCap.MouseButton.Left, ButtonCap.Mark.None);
            var rightClick = ButtonCap.Mouse(ButtonCap.MouseButton.Right, ButtonCap.Mark.None);
            var wheel = ButtonCap.Mouse(ButtonCap.MouseButton.Wheel, ButtonCap.Mark.None);
            // Keyboard defaults when the board gives no key: E to confirm, Q for the alternate,
            // A/D for sides.
            var confirm = string.IsNullOrEmpty(b.ConfirmKey) ? "E" : b.ConfirmKey;
            var alt = string.IsNullOrEmpty(b.AltKey) ? "Q" : b.AltKey;
            var sides = b.SideCap != null ? b.SideCap() : null;
            sides = string.IsNullOrEmpty(sides) ? "A/D" : sides;

            // For cells, the screen decides whether it is theft; among chips, only the box's
            // take-all while StealingAll counts.
            var steal = s.Index >= 0 ? s.Stealing(s.Side, s.Index)
                                     : s.Side == StoreSide.Box && s.Index == StorageScreen.ChipAll && s.StealingAll;
            var main = MainWords(s, steal);
            // The one steal progress goes either to the take-all hint or to the main hint, never
            // to both.
            var fill = b.StealingAll ? 0f : b.StealFill;
            var allFill = b.StealingAll ? b.StealFill : 0f;
            // Locked applies only while the cursor is on the box side.
            var locked = s.Locked && s.Side == StoreSide.Box;
            // The main action is offered on chips, or on a cell that holds something.
            var canMain = s.Index < 0 || s.Focused.Count > 0;
            var onItem = s.Index >= 0 && s.Focused.Count > 0;
            // Splitting needs a stack of two or more.
            var canSplit = onItem && s.Focused.Count > 1;
            // On the box side, or while locked, the all action reads as taking; on the bag side it
            // reads as storing.
            var allWords = s.Side == StoreSide.Box || s.Locked ? (s.StealingAll ? "Hold: steal all" : "Take all") : "Store all";
            // The all action for the side in focus gets rank 3 and the other rank 4, so the other
            // side's is shed first.
            var takeRank = s.Side == StoreSide.Box ? 3 : 4;
            var storeRank = s.Side == StoreSide.Bag ? 3 : 4;
            // Store all is dimmed when the bag's all chip is dead.
            var nothingToStore = !s.ChipLive(StoreSide.Bag);

            // An open picker replaces every other hint.
            if (s.Picker.Open)
            {
                var stealPick = s.Stealing(s.Picker.From, s.Picker.Index);
                // The move hint carries the steal progress and warns when taking the amount is
                // theft.
                var moves = stealPick ? "Hold: steal" : Across(s, s.Picker.From);
                if (pad)
                {
                    hints.Add(new HintLine(east, "Cancel", StorageBoard.Hint.Close, 0));
                    hints.Add(new HintLine(south, moves, StorageBoard.Hint.Move, 1, fill, warn: stealPick));
                    hints.Add(new HintLine(north, "Half", StorageBoard.Hint.PickHalf, 4));
                    hints.Add(new HintLine(rightTrigger, "All", StorageBoard.Hint.PickAll, 3));
                    hints.Add(new HintLine(leftTrigger, "One", StorageBoard.Hint.PickOne, 3));
                    hints.Add(new HintLine(Pad(PauseArt.Glyph.Left, kind, ButtonCap.Mark.AxisX), "How many", StorageBoard.Hint.None, 2));
                }
                else if (mouse)
                {
                    hints.Add(new HintLine("Esc", "Cancel", StorageBoard.Hint.Close, 0));
                    hints.Add(new HintLine(click, moves, StorageBoard.Hint.Move, 1, fill, warn: stealPick));
                    hints.Add(new HintLine(wheel, "How many", StorageBoard.Hint.None, 2));
                }
                else
                {
                    hints.Add(new HintLine("Esc", "Cancel", StorageBoard.Hint.Close, 0));
                    hints.Add(new HintLine(confirm, moves, StorageBoard.Hint.Move, 1, fill, warn: stealPick));
                    hints.Add(new HintLine("3", "Half", StorageBoard.Hint.PickHalf, 4));
                    hints.Add(new HintLine("2", "All", StorageBoard.Hint.PickAll, 3));
                    hints.Add(new HintLine("1", "One", StorageBoard.Hint.PickOne, 3));
                    hints.Add(new HintLine(sides, "How many", StorageBoard.Hint.None, 2));
                }
            }
            else if (s.Hand.Active)
            {
                hints.Add(new HintLine("Esc", "Cancel", StorageBoard.Hint.Close, 0));
                hints.Add(new HintLine(wheel, "How many", StorageBoard.Hint.None, 3));
                hints.Add(new HintLine(rightClick, "Put one", StorageBoard.Hint.None, 2));
                hints.Add(new HintLine(click, "Put down", StorageBoard.Hint.None, 1));
            }
            else if (pad)
            {
                hints.Add(new HintLine(east, "Close", StorageBoard.Hint.Close, 0));
                // The side switch uses both bumpers; a locked box offers only the way back to the
                // bag.
                hints.Add(new HintLine(rightBumper, locked ? "Your bag" : "Other side", StorageBoard.Hint.Side, 3, with: leftBumper));
                if (!locked)
                {
                    var box = s.Side == StoreSide.Box;
                    // Take all and store all are not offered while trading.
                    if (s.Trade == null)
                        hints.Add(new HintLine(north, allWords, box ? StorageBoard.Hint.TakeAll : StorageBoard.Hint.StoreAll, 3, allFill,
                                               warn: box && s.StealingAll, dim: !box && nothingToStore));
                    if (canSplit) hints.Add(new HintLine(west, "Split", StorageBoard.Hint.Split, 2));
                }
                if (canMain) hints.Add(new HintLine(south, main, StorageBoard.Hint.Move, 1, fill, warn: steal));
            }
            else if (mouse)
            {
                hints.Add(new HintLine("Esc", "Close", StorageBoard.Hint.Close, 0));
                if (!locked)
                {
                    hints.Add(new HintLine(wheel, "Scroll", StorageBoard.Hint.None, 4));
                    if (canSplit) hints.Add(new HintLine(rightClick, "Split", StorageBoard.Hint.Split, 2));
                    if (onItem)
                    {
                        hints.Add(new HintLine(click, steal ? "Hold: steal" : s.Trade != null ? Across(s, s.Side) : "Quick move",
                                               StorageBoard.Hint.Move, 1, fill, "Shift", steal));
                        hints.Add(new HintLine(click, steal ? "Hold: take up" : "Take up", StorageBoard.Hint.TakeUp, 2, warn: steal));
                    }
                    else if (s.Index < 0)
                    {
                        // On a chip the main action is dimmed when that side's all chip is dead.
                        hints.Add(new HintLine(click, main, StorageBoard.Hint.Move, 1, fill, warn: steal,
                                               dim: s.Index == StorageScreen.ChipAll && !s.ChipLive(s.Side)));
                    }
                }
                else
                {
                    hints.Add(new HintLine(click, main, StorageBoard.Hint.Move, 1));
                }
            }
            else
            {
                hints.Add(new HintLine("Esc", "Close", StorageBoard.Hint.Close, 0));
                hints.Add(new HintLine("Tab", locked ? "Your bag" : "Other side", StorageBoard.Hint.Side, 3));
                if (!locked)
                {
                    if (s.Trade == null)
                    {
                        hints.Add(new HintLine("R", "Store all", StorageBoard.Hint.StoreAll, storeRank, dim: nothingToStore));
                        hints.Add(new HintLine("F", s.StealingAll ? "Hold: steal all" : "Take all", StorageBoard.Hint.TakeAll, takeRank,
                                               allFill, warn: s.StealingAll));
                    }
                    if (canSplit) hints.Add(new HintLine(alt, "Split", StorageBoard.Hint.Split, 2));
                    // Moving one is offered only for stacks of more than one.
                    if (onItem && s.Focused.Count > 1)
                        hints.Add(new HintLine(confirm,
                                               steal ? "Hold: steal one"
                                                     : s.Trade != null ? (s.Side == StoreSide.Box ? "Buy one" : "Sell one") : "Move one",
                                               StorageBoard.Hint.MoveOne, 2, with: "Shift", warn: steal));
                }
                if (canMain) hints.Add(new HintLine(confirm, main, StorageBoard.Hint.Move, 1, fill, warn: steal));
            }

            // Hints are laid from this right edge leftwards, and the first one added is the
            // rightmost.
            var right = 370;
            const int y = 230;
            // Too wide for the row: shed the highest rank, the last of them first.
            while (hints.Count > 1 && Total(hints) > right - 6)
            {
                var worst = 0;
                for (var i = 0; i < hints.Count; i++)
                    if (hints[i].Rank >= hints[worst].Rank) worst = i;
                hints.RemoveAt(worst);
            }

            foreach (var h in hints)
            {
                var does = T(h.Does);
                // Dimmed takes priority over warning, and warning over plain light paper.
                var left = Hint(p, h.Key, does, right, y, h.Fill, h.Dim ? InkSoft : h.Warn ? Warn : PixelUI.PaperLight);
                if (!string.IsNullOrEmpty(h.With))
                {
                    // A "+" goes between the caps unless the extra is a pad cap paired with a pad
                    // key.
                    var plus = !ButtonCap.IsPad(h.With) || ButtonCap.IsMouse(h.Key);
                    var at = left + 8;
                    if (plus)
                    {
                        GameArt.Said(p, "+", PixelArt.Body, at - 7, y + 4, PixelUI.PaperLight);
                        at -= 8;
                    }
                    var withW = ButtonCap.Width(h.With, 19, 10);
                    ButtonCap.Draw(p, at - 2 - withW, y, withW, h.With, 1, false);
                    // The next hint starts 8 pixels left of the extra cap.
                    left = at - 2 - withW - 8;
                }
                if (h.Hint != StorageBoard.Hint.None && !h.Dim)
                    b.HintRects.Add((new RectInt(left + 8, y, right - left - 8, 18), h.Hint));
                right = left;
                // Drawing stops once the row has reached x = 70.
                if (right < 70) return;
            }
        }

        // A row too narrow to hold every line sheds them one at a time, highest rank first - so a word is
        // either there whole or not there at all, and the main doing is never shed.
        struct HintLine
        {
            /// <summary>
            /// Key is the main cap, With an optional extra cap drawn to its left, and Does the
            /// words; Hint is what a click on it does.
            /// </summary>
            public string Key, With, Does;
            public StorageBoard.Hint Hint;
            /// <summary>
            /// Above zero, the key is drawn as a hold cap filled to this fraction.
            /// </summary>
            public float Fill;
            /// <summary>
            /// Warn draws the words in Warn, and Dim draws them soft and makes the hint not
            /// clickable.
            /// </summary>
            public bool Warn, Dim;
            /// <summary>
            /// Higher ranks are shed first when the row is too narrow.
            /// </summary>
            public int Rank;
            public HintLine(string key, string does, StorageBoard.Hint hint, int rank,
                            float fill = 0f, string with = null, bool warn = false, bool dim = false)
            {
                Key = key; Does = does; Hint = hint; Rank = rank; Fill = fill; With = with; Warn = warn; Dim = dim;
            }
        }

        /// <summary>
        /// A pad cap carrying a mark, used for the axis cap in the picker hints.
        /// </summary>
        static string Pad(PauseArt.Glyph g, MenuInput.PadKind kind, ButtonCap.Mark mark)
            => ButtonCap.Of(g, false, false, kind, mark);

        /// <summary>
        /// Widths are added the same way Hint and the extra-cap step draw them, so the shedding
        /// check matches the drawn row.
        /// </summary>
        static int Total(List<HintLine> hints)
        {
            var w = 0;
            foreach (var h in hints)
            {
                // Empty words count -4, which cancels the 4-pixel gap after them.
                var does = string.IsNullOrEmpty(h.Does) ? -4 : PixelText.Width(T(h.Does), PixelArt.Body);
                // A cap is only as wide as its own words, not the widest word in the set.
                w += does + 4 + ButtonCap.Width(h.Fill > 0f ? ButtonCap.With(h.Key, ButtonCap.Mark.Hold) : h.Key, 19, 10) + 8;
                if (!string.IsNullOrEmpty(h.With))
                    w += (!ButtonCap.IsPad(h.With) || ButtonCap.IsMouse(h.Key) ? 8 : 0)
                       + 2 + ButtonCap.Width(h.With, 19, 10);
            }
            return w;
        }

        // Across, for an entry leaving `side` - the word a player reads when one of these is the thing to
        // do, where the chips' fixed two words cannot be.
        static string Across(StorageScreen s, StoreSide from)
        {
            // Outside a trade, leaving the box takes and leaving the bag puts away; in a trade
            // they buy and sell.
            if (s.Trade == null) return from == StoreSide.Box ? "Take it" : "Put away";
            return from == StoreSide.Box ? "Buy" : "Sell";
        }

        static string MainWords(StorageScreen s, bool steal)
        {
            // On a locked box only the lock buttons act, so the words follow which one the cursor
            // is on.
            if (s.Locked && s.Side == StoreSide.Box) return s.Index == StorageScreen.Pick ? "Pick the lock" : "Unlock";
            switch (s.Index)
            {
                case StorageScreen.ChipLock: return "Lock";
                // Steal-all wording appears only on the box side's all chip.
                case StorageScreen.ChipAll: return s.Side == StoreSide.Box ? (steal ? "Hold: steal all" : "Take all") : "Store all";
            }
            // On a cell, theft asks for a hold; otherwise the cell moves across.
            return steal ? "Hold: steal" : Across(s, s.Side);
        }

        /// <summary>
        /// A plain pad cap, with no mark, for the device's pad kind.
        /// </summary>
        static string Cap(PauseArt.Glyph g, MenuInput.PadKind kind)
            => ButtonCap.Of(g, false, false, kind, ButtonCap.Mark.None);

        static int Hint(PixelPaint p, string key, string does, int right, int y, float fill, Color32 colour)
        {
            // Without a key nothing is drawn, and the right edge is returned unchanged.
            if (string.IsNullOrEmpty(key)) return right;
            var doesW = string.IsNullOrEmpty(does) ? -4 : PixelText.Width(does, PixelArt.Body);
            var drawn = fill > 0f ? ButtonCap.With(key, ButtonCap.Mark.Hold) : key;
            // Sized to its own words.
            var keyW = ButtonCap.Width(drawn, 19, 10);
            // The cap sits left of the words with a 4-pixel gap.
            var x = right - doesW - 4 - keyW;
            // A hold cap shows the fill progress on its face.
            if (fill > 0f) ButtonCap.DrawHold(p, x, y, keyW, drawn, fill, 1, false);
            else ButtonCap.Draw(p, x, y, keyW, key, 1, false);
            // The words sit on the cap's writing line.
            if (!string.IsNullOrEmpty(does)) GameArt.Said(p, does, PixelArt.Body, right - doesW, y + 3 - Rise(does, PixelArt.Body),
                colour, align: PixelText.Align.Left);
            // Returns the cap's left edge less 8, which the next hint uses as its right edge.
            return x - 8;
        }
    }
}
