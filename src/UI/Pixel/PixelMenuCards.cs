/*
 * Draws an item's card and the inventory page around it. `ItemCard.Draw` puts the art, name and
 * badges at the top. It then queues the description, stat groups, combos and notes as drawing
 * steps and hands them to `Sheets`, with room kept for the deeds at the bottom.
 * `InventoryChapter.Left` filters `Items` into a grid for the current shelf and notes which item
 * the pointer is over. `Right` reads that item, so `Left` must run first in a frame. Drops come
 * back through `Dropped`, which turns cell, quiver-band and `Off` targets into calls on the
 * chapter's delegates.
 */
using System.Collections.Generic;
using UnityEngine;
using Core;

namespace UI.Pixel
{
    /// Draws one card: art, name and badges, the card's lines paged, then the deeds.
    public static partial class ItemCard
    {
        /// <summary>
        /// Side of the square art frame; the icon sits 10 in from each edge, so 56 leaves it 36.
        /// </summary>
        const int Frame = 56;

        static string _sheetOf;
        static int _sheet;
        static PixelPaint _scratch;

        /// One card: name and badges beside the art, then lines, and the
        /// deeds the viewer offers.
        public static void Draw(Pen pen, CardView view, bool preview)
        {
            var top = pen.Y;
            var art = new RectInt(pen.X, top, Frame, Frame);
            PixelDraw.Shadow(pen.Paint, art.x, art.y, art.width, art.height, 3);
            PixelDraw.Slice(pen.Paint, PixelArt.Holder, art.x, art.y, art.width, art.height, 10);
            PixelDraw.Icon(pen.Paint, view.Icon, art.x + 10, art.y + 10, 36, 36, turn: view.Turn);

            // Name and badges beside the art.
            int side = art.xMax + 9;
            // This is a width, not a coordinate: the room right of the art, used to wrap the name
            // and to size the badge strip.
            int x = pen.X + pen.Width - side;
            int y = top + 3;
            // Adds what the title drew plus 6, so the badge row starts below the name.
            y += PixelText.Draw(pen.Paint, view.Name, PixelArt.Title, side, y, PixelUI.Ink, x) + 6;
            var strip = new Pen(pen.Paint, new RectInt(side, y, x, Frame));
            strip.Row();
            // Badges are matched without regard to case, and empty ones are skipped: "Rare" then
            // "rare" shows only the first.
            var badges = new HashSet<string>();
            foreach (var b in view.Badges)
                if (!string.IsNullOrEmpty(b) && badges.Add(b.ToLowerInvariant()))
                    strip.Badge(b);
            strip.EndRow();
            // Body text starts below whichever ends lower, the art frame or the badge strip.
            pen.Y = Mathf.Max(art.yMax + 8, strip.Y + 2);

            // Deferred drawing steps, one per block, so `Sheets` can split them across pages.
            var Facing = new List<System.Action<Pen>>();
            if (!string.IsNullOrEmpty(view.Description))
                Facing.Add(p => p.Text(view.Description));

            // The widest name any group on this card carries, so the number
            // after it lines a ruled column under it instead of leaving a ragged right edge.
            int gauge = 0;
            foreach (var group in view.Groups)
                foreach (var s in group.Stats)
                    gauge = Mathf.Max(gauge, PixelText.Width(s.Name, PixelArt.Body) + 8);
            // A longest name of 40 pixels gives 48, raised to 64; one of 130 gives 138, cut to
            // 118.
            gauge = Mathf.Clamp(gauge, 64, 118);

            foreach (var group in view.Groups)
            {
                // Empty groups add nothing, so no heading stands alone.
                if (group.Stats.Count == 0) continue;
                var shown = group;
                Facing.Add(p =>
                {
                    p.Gap(3); p.Heading(shown.Heading);
                    foreach (var s in shown.Stats)
                        p.Stat(s.Name, s.Value, s.Fill, s.Colour, gauge, s.Sign > 0 ? PixelUI.Moss
                             : s.Sign < 0 ? PixelUI.Blood : null);
                });
            }

            if (view.Combos.Count > 0)
                Facing.Add(p =>
                {
                    p.Gap(3); p.Heading("Combos");
                    foreach (var c in view.Combos) p.Text(c);
                });

            if (view.Notes.Count > 0)
                Facing.Add(p =>
                {
                    p.Gap(4);
                    foreach (var n in view.Notes) p.Text(n, PixelUI.InkFaint);
                });

            // Reserved before paging so no sheet runs into the deeds. The
            // prompt for the back gets a line of its own only where there is
            // a back to press (a pad); a mouse keeps the page to itself.
            int reserve = view.Deeds.Count == 0 ? 0
                : PixelDraw.ButtonHeight + 8
                  + (MenuInput.Pad && !preview ? PixelArt.Body.Line + 4 : 0);
            Sheets(pen, view.Name, Facing, pen.Bottom - reserve);
            Deeds(pen, view.Deeds, preview);
        }

        static void Deeds(Pen pen, List<Deed> deeds, bool preview)
        {
            // Buttons sit on the pen's bottom edge, inside the room `Draw` reserved.
            int top = pen.Bottom - PixelDraw.ButtonHeight - 2;
            if (deeds.Count == 0) return;
            if (preview)
            {
                PixelText.Draw(pen.Paint, "Click it to choose it", PixelArt.Body, pen.X, top + 4,
                               PixelUI.InkFaint, pen.Width, PixelText.Align.Middle);
                return;
            }

            // Equal widths with 8-pixel gaps: width 200 and three deeds give (200 - 16) / 3 = 61,
            // placed at 0, 69 and 138.
            int w = (pen.Width - 8 * (deeds.Count - 1)) / deeds.Count;
            for (int i = 0; i < deeds.Count; i++)
                pen.ButtonAt(new RectInt(pen.X + i * (w + 8), top, w, 0), deeds[i].Label, deeds[i].Do,
                             deeds[i].Enabled);
            // The pad prompt takes the extra line `Draw` reserved above the buttons.
            if (MenuInput.Pad)
                PixelText.Draw(pen.Paint, Pad.Name(PadButton.East) + " - back", PixelArt.Body,
                               pen.X, top - PixelArt.Body.Line - 4, PixelUI.InkFaint, pen.Width, PixelText.Align.Middle);
        }
    }

    /// Bag: one grid under a row of shelf tabs, with the quivers above it.
    public class InventoryChapter : Chapter
    {
        /// <summary>
        /// Indexes into this list are the ids used by `Chosen`, `_under`, `Choose`, `Move` and
        /// dragging.
        /// </summary>
        public readonly List<ItemView> Items = new List<ItemView>();
        /// <summary>
        /// 0 shows everything; 1 to 3 match `ItemView.Group`.
        /// </summary>
        public int Shelf;
        public int Chosen = -1;
        /// <summary>
        /// Negative hides the carry line.
        /// </summary>
        public float Carried = -1;
        public string Purse;
        public readonly List<QuiverView> Quivers = new List<QuiverView>();

        public System.Action<int> Choose;
        public System.Action Use, Drop, Give;
        public System.Func<bool> CanGive;
        public System.Func<string> GiveLabel;
        public System.Action<int, int> Move, Fill, First;
        /// <summary>
        /// Quiver q's band drops as -1000 - q, kept clear of grid cells, which are 0 or more.
        /// </summary>
        const int QuiverDrop = -1000;

        static readonly string[] Shelves = { "All", "To use", "Quest", "Other" };

        /// <summary>
        /// The item under the pointer, cleared and set again by every `Left`.
        /// </summary>
        int _under = -1;
        /// <summary>
        /// Maps a grid cell to its index in `Items`; rebuilt by `Left` and read by `Dropped`.
        /// </summary>
        readonly List<int> _shown = new List<int>();
        public bool Looking;

        public override string Name => "Inventory";
        public override int PadPage => Looking ? 1 : 0;
        public override void Opened() { Looking = false; }
        /// <summary>
        /// Closes a looked-at item; the result then follows `Pointing`.
        /// </summary>
        public override bool Back() { if (!Looking) return false; Looking = false; return Pointing; }
        public override RectInt Tab => PixelArt.TabBag;

        const int Cell = 30;
        const int Slot = 28;

        public override void Left(Pen pen)
        {
            pen.Title("Inventory");
            pen.Tabs(Shelves, Shelf, i => { Shelf = i; });

            _under = -1;
            // Quivers show only on the "All" and "To use" shelves.
            if (Shelf == 0 || Shelf == 1) DrawQuivers(pen);

            var shown = _shown; shown.Clear();
            for (int i = 0; i < Items.Count; i++)
                if (Shelf == 0 || Items[i].Group == Shelf) shown.Add(i);

            int wide = pen.Width / Cell;
            // Centre the whole grid, not just the first line: a short line on
            // its own at the left edge reads as misaligned rather than as a
            // deliberately short line.
            int left = pen.X + (pen.Width - wide * Cell + 2) / 2;
            // At least seven rows; 50 items in six columns need nine.
            int cells = Mathf.Max(7, (shown.Count + wide - 1) / wide);
            for (int c = 0; c < cells * wide; c++)
            {
                var r = new RectInt(left + c % wide * Cell, pen.Y + c / wide * Cell, Slot, Slot);
                int id = c < shown.Count ? shown[c] : -1;
                ItemView it = id >= 0 ? Items[id] : null;

                if (it != null && pen.Over(r)) _under = id;
                // Ghost, dimmed or dragged items show their icon only in the faint last argument.
                bool held = it != null && (it.Ghost || it.Dimmed || pen.Dragging == id);
                pen.Slot(r, held ? null : it?.Icon, it != null && it.Count > 1 ? it.Count.ToString() : null,
                         id >= 0 && id == Chosen, it != null && !it.Ghost ? () => Look(id) : (System.Action)null,
                         held ? it.Icon : null);
                // Ghost items can be neither looked at nor grabbed.
                if (it != null && !it.Ghost) pen.Grab(r, id, it.Icon);
                // The target is the cell number, not the item; `Dropped` goes through `_shown`.
                pen.Drop(r, c);
            }

            pen.Y += cells * Cell + 4;
            if (shown.Count == 0)
                pen.Text(Items.Count == 0 ? "You carry nothing." : "Nothing of that kind.", PixelUI.InkFaint, PixelText.Align.Middle);
            if (Carried >= 0)
                pen.Text(CarryTag.Line(Carried, out var state), CarryTag.Ink(state), PixelText.Align.Middle);
            if (!string.IsNullOrEmpty(Purse))
                pen.Text(Loc.F("Coin: {0}", Purse), PixelUI.InkFaint, PixelText.Align.Middle);
        }

        void DrawQuivers(Pen pen)
        {
            if (Quivers.Count == 0) return;
            for (int q = 0; q < Quivers.Count; q++)
            {
                var v = Quivers[q];
                int top = pen.Y;
                var r = new RectInt(pen.X, top, Slot, Slot);
                pen.Slot(r, v.Icon, v.Count + "/" + v.Capacity, false, null, null, v.Turn, v.Name);

                // Arrows stand in a row, one colour to a kind, in the order
                // the kinds are listed; empty places show the paper.
                int x0 = r.xMax + 6;
                // 2 to 4 pixels per arrow; the `Max` keeps a zero capacity from dividing by zero.
                int w = Mathf.Clamp((pen.X + pen.Width - x0) / Mathf.Max(1, v.Capacity), 2, 4), k = 0;
                // With kinds of 2 and 3, count 5 and capacity 6: places 0–1 take kind 0, 2–4 kind
                // 1, and 5 stays paper. The loop passes over kinds counted zero but never runs
                // past the last.
                int kindLeft = v.Kinds.Count > 0 ? v.Kinds[0].Count : 0;
                for (int a = 0; a < v.Capacity; a++)
                {
                    while (kindLeft <= 0 && k < v.Kinds.Count - 1) kindLeft = v.Kinds[++k].Count;
                    bool full = a < v.Count && kindLeft > 0;
                    pen.Paint.Fill(x0 + a * w, top + 1, Mathf.Max(1, w - 1), 7, full ? KindInk[k % KindInk.Length] : PixelUI.PaperDeep);
                    if (full) kindLeft--;
                }

                // One slot per kind; choosing a later one puts it first.
                for (int c = 0; c < v.Kinds.Count; c++)
                {
                    var kr = new RectInt(x0 + c * 25, top + 10, 22, 22);
                    // Copied because the lambda would otherwise capture the loop variable shared
                    // by every pass.
                    int slot = v.Slot, at = c;
                    // The first kind is marked when the quiver holds arrows; only later kinds are
                    // clickable, moving that kind to the front.
                    pen.Slot(kr, v.Kinds[c].Count > 0 ? v.Kinds[c].Icon : null, v.Kinds[c].Count.ToString(),
                             c == 0 && v.Count > 0, c > 0 ? () => First?.Invoke(slot, at) : (System.Action)null,
                             v.Kinds[c].Count > 0 ? null : v.Kinds[c].Icon, tip: v.Kinds[c].Name);
                    pen.Paint.Fill(kr.x + 2, kr.yMax - 2, kr.width - 4, 1, KindInk[c % KindInk.Length]);
                }

                // Tall enough for both the count slot and the kind row below the arrows.
                var band = new RectInt(pen.X, top, pen.Width, Mathf.Max(Slot, 4 * 8));
                pen.Drop(band, QuiverDrop - q);
                pen.Y = band.yMax + 5;
            }
            pen.Y += 2;
        }

        void Look(int index) { Choose?.Invoke(index); Chosen = index; Looking = true; }

        public override void Dropped(int from, int to)
        {
            if (from < 0 || from >= Items.Count) return;
            // `Off` also passes the first test, but its distance from `QuiverDrop` is far past any
            // quiver count, so it falls through.
            if (to <= QuiverDrop && QuiverDrop - to < Quivers.Count)
            {
                Fill?.Invoke(Quivers[QuiverDrop - to].Slot, from);
                return;
            }
            if (to == Off)
            {
                // Same as pressing Drop on a card.
                Choose?.Invoke(from); Chosen = from; Drop?.Invoke();
                return;
            }
            // A drop on an empty cell past the items gives -1.
            int target = to >= 0 && to < _shown.Count ? _shown[to] : -1;
            // Dropping an item back on its own cell does nothing.
            if (target != from) Move?.Invoke(from, target);
        }

        public override void Right(Pen pen)
        {
            // Hovering previews another item unless one is open; the card is a preview whenever it
            // isn't `Chosen`.
            int idx = _under >= 0 && !Looking ? _under : Chosen;
            var it = idx >= 0 && idx < Items.Count ? Items[idx] : null;
            if (it == null)
            {
                Looking = false;
                Empty(pen, Items.Count == 0 ? "You carry nothing." : "Choose something to look at it.");
                return;
            }

            // Badges and deeds are rebuilt on every draw so they don't pile up.
            it.Badges.Clear(); it.Badges.Add(it.Kind);
            if (it.Count > 1) it.Badges.Add(Loc.F("{0} carried", it.Count));
            it.Deeds.Clear();
            // Only consumables can be used, and quest items can't be dropped or given.
            it.Deeds.Add(new Deed { Label = "Use", Do = Use, Enabled = it.Group == 1 });
            it.Deeds.Add(new Deed { Label = "Drop", Do = Drop, Enabled = it.Group != 2 });
            // Give appears only with a handler set and while online.
            if (Give != null && Net.Authority.Online)
                it.Deeds.Add(new Deed { Label = GiveLabel?.Invoke() ?? "Give", Do = Give, Enabled = it.Group != 2 && (CanGive == null || CanGive()) });
            ItemCard.Draw(pen, it, idx != Chosen);
        }

        /// <summary>
        /// Kind colours, reused in turn after the fifth kind.
        /// </summary>
        static readonly Color32[] KindInk =
        {
            PixelUI.InkDark,
            PixelUI.Blood,
            PixelUI.Woad,
            PixelUI.Moss,
            PixelUI.Binding
        };

    }
}
