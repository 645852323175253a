/*
 * Holds the cursor, scroll and transient state of a two-sided storage screen, with a bag grid and
 * a box grid Cols cells wide, and turns input into transfers through IStorageLink. Index is either
 * a cell (0 and up) or one of the negative controls ChipAll, ChipLock, Unlock and Pick. Navigation
 * goes through Focus, FocusHeader, Clamp and Show, so the cursor lands on a real cell or on a
 * control the lock state allows. Hand (a lifted stack) and Picker (a count chooser) each snapshot
 * one source slot, and opening one clears the other. Settle drops either one once bag or box
 * versions change and the slot no longer matches. Moves run through MoveCount, which reports
 * through Told and Say into the Notice fields, and Tick counts these down and calls Settle each
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RP.Items;

namespace Storage
{
    public sealed class StorageScreen
    {
        /// <summary>
        /// Grid width in cells and the number of rows shown at once; RowCount, Show, Scroll and
        /// ScreenRowCell all measure in these.
        /// </summary>
        public const int Cols = 5;
        public const int Rows = 4;
        /// <summary>
        /// Negative Index values name controls rather than cells: ChipAll runs All on its side,
        /// ChipLock relocks the box, and Unlock and Pick stand in for a locked box's cells.
        /// </summary>
        public const int ChipAll = -1;
        public const int ChipLock = -2;
        public const int Unlock = -3;
        public const int Pick = -4;

        /// <summary>The picker's buttons, by their place on the card (see StorageLayout.PickerButton).</summary>
        public static class Mode
        {
            public const int Down = 0, Up = 1, One = 2, Half = 3, All = 4, Move = 5, Close = 6;
        }

        public readonly IStorageLink Link;
        public readonly KeyNames Keys;
        /// <summary>
        /// Set only when the link also implements ITradeLink; a non-null Trade turns moves into
        /// purchases and sales, and it disables the all chip and same-side drops.
        /// </summary>
        public readonly ITradeLink Trade;
        /// <summary>
        /// Bag cell indexes belong to this view and are mapped to the link's rows with Bag.RowOf
        /// before a move.
        /// </summary>
        public readonly BagView Bag;

        public StoreSide Side { get; private set; } = StoreSide.Box;
        /// <summary>
        /// A cell number on Side, or one of the negative control constants.
        /// </summary>
        public int Index { get; private set; }
        public string Notice { get; private set; } = "";
        /// <summary>
        /// -1 when the notice carries no sum; Told passes the trade's Paid here.
        /// </summary>
        public int NoticeSum { get; private set; } = -1;
        public string NoticeName { get; private set; }
        public bool NoticeKey { get; private set; }
        public int NoticeCount { get; private set; }
        public NoticeKind NoticeIs { get; private set; }
        /// <summary>
        /// Seconds the notice stays up; Say resets it to NoticeTime and Tick counts it down to
        /// zero.
        /// </summary>
        public float NoticeLeft { get; private set; }

        public const float NoticeTime = 2.6f;

        /// <summary>
        /// Raised by Primary on the Pick control when the lock is pickable; this class does not
        /// change the lock itself here.
        /// </summary>
        public event Action PickLock;
        /// <summary>
        /// Named cues raised after actions: take, put, coin, pick, lift, unlock and lock.
        /// </summary>
        public event Action<string> Heard;

        /// <summary>
        /// _top[s] is the first visible row and _col[s] the last column the cursor sat in on side
        /// s; index 0 is the bag and 1 the box, as Memo and Restore read _top.
        /// </summary>
        readonly int[] _top = new int[2];
        readonly int[] _col = new int[2];
        /// <summary>
        /// Versions last seen by Settle; it re-checks Hand and Picker only when either has changed.
        /// </summary>
        int _bagVersion = -1;
        int _boxVersion = -1;

        /// <summary>
        /// A stack lifted from a slot; What is the stack as it was when lifted, and Amount is how
        /// many a drop would move.
        /// </summary>
        public struct HandState
        {
            public bool Active;
            public StoreSide From;
            public int Index;
            public int Amount;
            public ItemStack What;
        }
        public HandState Hand;

        /// <summary>
        /// The count chooser over one stack; Amount stays within 1..Max, where Max is the stack's
        /// count when the picker opened.
        /// </summary>
        public struct PickerState
        {
            public bool Open;
            public StoreSide From;
            public int Index;
            public int Amount;
            public int Max;
            public ItemStack What;
        }
        public PickerState Picker;

        /// <summary>
        /// Snapshot taken by Memo and replayed by Restore; Id is null when the focus was on a
        /// control or an empty slot.
        /// </summary>
        public struct FocusMemo
        {
            public bool Set;
            public StoreSide Side;
            public int Index;
            public string Id;
            public ItemTag Tag;
            public int TopBag;
            public int TopBox;
        }

        public enum NoticeKind : byte { Plain, Good, Bad, Theft }

        /// <summary>
        /// Starts on the box when it is locked or holds something, else on the bag. A locked box
        /// starts on Unlock when a fitting key is in the bag, else on Pick. The closing Settle
        /// records the current versions.
        /// </summary>
        public StorageScreen(IStorageLink link, KeyNames keys = null)
        {
            Link = link ?? throw new ArgumentNullException(nameof(link));
            Trade = link as ITradeLink;
            Keys = keys ?? KeyNames.Shared;
            Bag = new BagView(Link.Bag);

            Side = Link.Lock.Holds
                ? StoreSide.Box
                :
                Link.Box.Count > 0 && FirstFilled(StoreSide.Box) >= 0 ? StoreSide.Box : StoreSide.Bag;
            Index = Locked ? (CanUnlock ? Unlock : Pick) : (Side == StoreSide.Box ? Math.Max(0, FirstFilled(StoreSide.Box)) : 0);
            Settle();
        }

        public IStoreSide Of(StoreSide side) => side == StoreSide.Bag ? (IStoreSide)Bag : Link.Box;

        public bool Locked => Link.Lock.Holds;
        /// <summary>
        /// True only when the lock is fitted and the bag holds a key with the lock's cut.
        /// </summary>
        public bool HasKey => Link.Lock.Fitted && KeyRules.FindKey(Link.Bag, Link.Lock.Cut) >= 0;
        public bool CanUnlock => Locked && HasKey;
        public bool CanPick => Locked && Link.Lock.Pickable;
        /// <summary>
        /// The all chip exists only outside trade, and on the box only while it is unlocked.
        /// </summary>
        public bool ChipLive(StoreSide side) => Trade == null && (side != StoreSide.Box || !Locked);
        public bool CanRelock => !Locked && Link.Lock.Fitted && HasKey;
        public ItemStack KeyInBag
        {
            get
            {
                int at = KeyRules.FindKey(Link.Bag, Link.Lock.Cut);
                // default when no fitting key is in the bag.
                return at < 0 ? default : Link.Bag[at];
            }
        }

        /// <summary>
        /// An empty bag still counts one cell, so its grid keeps a row to land on; the box reports
        /// its real slot count.
        /// </summary>
        public int Cells(StoreSide side) => side == StoreSide.Box ? Link.Box.Count : Math.Max(1, Bag.Count);
        public int Top(StoreSide side) => _top[(int)side];
        /// <summary>
        /// Ceiling division: 12 cells give (12 + 4) / 5 = 3 rows.
        /// </summary>
        public int RowCount(StoreSide side) => (Cells(side) + Cols - 1) / Cols;

        public ItemStack Focused => Index < 0 ? default : Of(Side)[Index];
        public bool OnCell => Index >= 0;

        /// <summary>
        /// True only for a filled box slot owned by someone else. When the link implements
        /// IDeposits, the slot also has to pass NotMine.
        /// </summary>
        public bool Stealing(StoreSide side, int index)
            => side == StoreSide.Box && Link.Whose == Ownership.Theirs && index >= 0 && Link.Box[index].Count > 0 && IsTheirs(index);
        /// <summary>
        /// Checks only that some box slot is filled, without the per-slot deposit check.
        /// </summary>
        public bool StealingAll => Link.Whose == Ownership.Theirs && FirstFilled(StoreSide.Box) >= 0;

        bool IsTheirs(int index) { return !(Link is IDeposits d) || d.NotMine(index); }

        /// <summary>
        /// null for anything that is not a key, and an empty string for a key whose cut has no
        /// label.
        /// </summary>
        public string KeyLabel(ItemStack s)
        {
            if (!s.Tag.IsKey) return null;
            return Keys.LabelOf(s.Tag.KeyCut) ?? "";
        }

        /// <summary>
        /// While the picker is open, arrows change its amount instead: right and left by 1, up by
        /// 10 (dy -1 gives +10). Otherwise a horizontal step wins over a vertical one.
        /// </summary>
        public void Step(int dx, int dy)
        {
            if (Picker.Open) { PickerAdjust(dx + dy * -10); return; }
            if (dx != 0) { StepAcross(dx); return; }
            if (dy != 0) StepDown(dy);
        }

        /// <summary>
        /// Moves sideways. Stepping off a row's edge crosses to the other side on the same screen
        /// row.
        /// </summary>
        void StepAcross(int dx)
        {
            StoreSide other = Side == StoreSide.Box ? StoreSide.Bag : StoreSide.Box;

            if (Index < 0)
            {
                // On the unlocked box header, right goes from ChipAll to ChipLock when relocking
                // is possible, and left comes back.
                if (Side == StoreSide.Box && !Locked)
                {
                    if (dx > 0 && Index == ChipAll && CanRelock) { Index = ChipLock; return; }
                    if (dx < 0 && Index == ChipLock)             { Index = ChipAll; return; }
                }
                // The locked box has no header row to step along, so the cursor enters the bag's
                // top visible row at the near edge.
                if (Side == StoreSide.Box && Locked)
                {
                    Focus(StoreSide.Bag, ScreenRowCell(StoreSide.Bag, 0, dx > 0 ? 0 : Cols - 1));
                    return;
                }
                // From any other control it crosses to the other side's header; moving right picks
                // that side's first control.
                FocusHeader(other, dx > 0);
                return;
            }

            // Example: Index 7 with _top 1 is column 2, grid row 1 and screen row 0.
            int col = Index % Cols;
            int crow = Index / Cols;
            int screenRow = crow - _top[(int)Side];
            int ncol = col + dx;

            // Stays on this side only if the new column is in range and the row really has that
            // cell, since the last row can be short.
            if (ncol >= 0 && ncol < Cols && crow * Cols + ncol < Cells(Side))
            {
                Index = crow * Cols + ncol;
                _col[(int)Side] = ncol;
                return;
            }

            // Crossing into a locked box lands on its lock control instead of a cell.
            if (other == StoreSide.Box && Locked)
            {
                Side = StoreSide.Box;
                Index = CanUnlock ? Unlock : Pick;
                return;
            }
            // Enters the other side at the same screen row, at column 0 going right or at the last
            // column going left.
            Focus(other, ScreenRowCell(other, screenRow, dx > 0 ? 0 : Cols - 1));
        }

        /// <summary>
        /// On a locked box, vertical steps toggle between Unlock and Pick when both are possible,
        /// otherwise they snap to whichever one is.
        /// </summary>
        void StepDown(int dy)
        {
            if (Side == StoreSide.Box && Locked)
            {
                Index = CanUnlock && CanPick
                    ? (Index == Unlock ? Pick : Unlock)
                    : (CanUnlock ? Unlock : Pick);
                return;
            }

            int rows = RowCount(Side);

            // From a header it enters the grid at the top row going down or the bottom row going
            // up, in the last-used column.
            if (Index < 0)
            {
                int restore = _col[(int)Side];
                int row = dy > 0 ? 0 : rows - 1;
                Index = Clamp(row * Cols + restore, Side);
                Show(Index);
                return;
            }

            int crow = Index / Cols + dy;

            // Past the top or bottom the cursor goes to the all chip when it exists, else it wraps
            // to the opposite end row in the same column.
            if (crow < 0 || crow >= rows)
            {
                Index = ChipLive(Side)
                    ? ChipAll
                    : Clamp((dy > 0 ? 0 : rows - 1) * Cols + Index % Cols, Side);
                if (Index >= 0) Show(Index);
                return;
            }
            // Clamp covers a short last row: with 12 cells, Index 9 stepping down gives 14,
            // clamped to 11.
            Index = Clamp(crow * Cols + Index % Cols, Side);
            Show(Index);
        }

        /// <summary>
        /// Jumps to the other side, keeping the screen row and that side's remembered column; does
        /// nothing while the picker is open.
        /// </summary>
        public void SwitchSide()
        {
            if (Picker.Open) return;
            StoreSide other = Side == StoreSide.Box ? StoreSide.Bag : StoreSide.Box;

            if (other == StoreSide.Box && Locked)
            {
                Side = StoreSide.Box;
                Index = CanUnlock ? Unlock : Pick;
                return;
            }
            // From a header it lands on the other side's header. Both cases end on ChipAll, since
            // FocusHeader offers ChipLock only on the box when first is false.
            if (Index < 0 && !(Side == StoreSide.Box && Locked))
            {
                FocusHeader(other, other == StoreSide.Box);
                return;
            }
            // A header counts as screen row 0.
            int crow = Index >= 0 ? Index / Cols - _top[(int)Side] : 0;
            Focus(other, ScreenRowCell(other, crow, _col[(int)other]));
        }

        /// <summary>
        /// Every cell focus goes through here. A cell on a locked box redirects to the lock
        /// control, and negative indexes are kept as given. Other cells are clamped, remembered as
        /// the side's column and scrolled into view.
        /// </summary>
        public void Focus(StoreSide side, int index)
        {
            if (side == StoreSide.Box && Locked && index >= 0)
            {
                Side = StoreSide.Box;
                Index = CanUnlock ? Unlock : Pick;
                return;
            }
            Side = side;
            Index = index < 0 ? index : Clamp(index, side);
            if (Index >= 0) { _col[(int)side] = Index % Cols; Show(Index); }
        }
        /// <summary>
        /// first chooses ChipAll; otherwise ChipLock when the box can be relocked. Settle later
        /// replaces a ChipAll that is not live.
        /// </summary>
        void FocusHeader(StoreSide side, bool first)
        {
            if (side == StoreSide.Box && Locked)
            {
                Side = side;
                Index = CanUnlock ? Unlock : Pick;
                return;
            }
            Side = side;
            Index = (side == StoreSide.Box && !first && CanRelock) ? ChipLock : ChipAll;
        }

        /// <summary>
        /// Maps a screen row and column to a cell. The row is clamped to the visible window and
        /// then to the last real row. Example: _top 2 and screenRow 3 with 4 rows gives row 5, cut
        /// to 3.
        /// </summary>
        int ScreenRowCell(StoreSide side, int screenRow, int col)
        {
            int crow = _top[(int)side] + Math.Max(0, Math.Min(Rows - 1, screenRow));
            crow = Math.Min(crow, Math.Max(0, RowCount(side) - 1));
            return Clamp(crow * Cols + col, side);
        }

        /// <summary>
        /// Limits the index to 0..cells - 1; a side with no cells gives 0.
        /// </summary>
        int Clamp(int index, StoreSide side)
        {
            int cells = Cells(side);
            if (index >= cells) index = cells - 1;
            return Math.Max(0, index);
        }

        /// <summary>
        /// Scrolls the current side just enough to show the row, then keeps _top within 0..RowCount
        /// - Rows. Example: row 6 with _top 0 sets _top to 3.
        /// </summary>
        void Show(int index)
        {
            int s = (int)Side;
            int crow = index / Cols;
            if (crow < _top[s]) _top[s] = crow;
            else if (crow >= _top[s] + Rows) _top[s] = crow - Rows + 1;
            _top[s] = Math.Max(0, Math.Min(_top[s], Math.Max(0, RowCount(Side) - Rows)));
        }

        /// <summary>
        /// Scrolls by whole rows without moving the cursor, within the same bounds as Show.
        /// </summary>
        public void Scroll(StoreSide side, int rows)
        {
            int s = (int)side;
            _top[s] = Math.Max(0, Math.Min(_top[s] + rows, Math.Max(0, RowCount(side) - Rows)));
        }

        /// <summary>
        /// Id is recorded only for a filled slot, so Restore can look the item up again by Id and
        /// Tag.
        /// </summary>
        public FocusMemo Memo
        {
            get
            {
                ItemStack f = Focused;
                return new FocusMemo
                {
                    Set = true, Side = Side, Index = Index,
                    Id = f.Count > 0 ? f.Id : null, Tag = f.Tag,
                    TopBag = _top[0], TopBox = _top[1]
                };
            }
        }

        /// <summary>
        /// Reapplies a memo after contents changed. The bag finds the item's cell by Id and Tag.
        /// The box prefers the old slot if it still holds that kind, and otherwise takes the first
        /// filled slot with it. If nothing matches, the old index is kept and Focus clamps it.
        /// </summary>
        public void Restore(FocusMemo m)
        {
            if (!m.Set) return;
            _top[0] = Math.Max(0, m.TopBag);
            _top[1] = Math.Max(0, m.TopBox);

            int index = m.Index;
            if (index >= 0 && !string.IsNullOrEmpty(m.Id))
            {
                int where = -1;
                if (m.Side == StoreSide.Bag)
                    where = Bag.CellOf(m.Id, m.Tag);
                else if (index < Link.Box.Count && Same(Link.Box[index], new ItemStack(m.Id, 1, m.Tag)) && Link.Box[index].Count > 0)
                    where = index;
                else
                    for (int i = 0; i < Link.Box.Count && where < 0; i++)
                        if (Link.Box[i].Count > 0 && Same(Link.Box[i], new ItemStack(m.Id, 1, m.Tag)))
                            where = i;
                if (where >= 0) index = where;
            }

            // Controls are restored as they were, and Settle then corrects them for the current
            // lock state.
            if (index < 0) { Side = m.Side; Index = index; }
            else Focus(m.Side, index);

            Settle();
            if (Index >= 0) Show(Index);
        }

        /// <summary>
        /// Runs on every Tick and after each change, reconciling hand, picker, cursor and scroll
        /// with the current contents and lock.
        /// </summary>
        public void Settle()
        {
            if (Bag.Version != _bagVersion || Link.Box.Version != _boxVersion)
            {
                _bagVersion = Bag.Version;
                _boxVersion = Link.Box.Version;
                // A lifted stack is dropped when its slot now holds fewer than Amount or a
                // different item.
                if (Hand.Active)
                {
                    var from = Of(Hand.From);
                    if (from[Hand.Index].Count < Hand.Amount || !Same(from[Hand.Index], Hand.What))
                        Hand = default;
                }
                // The picker is dropped when its slot is empty or holds a different kind.
                if (Picker.Open)
                {
                    var from = Of(Picker.From);
                    if (from[Picker.Index].Count <= 0 || !Same(from[Picker.Index], Picker.What))
                        Picker = default;
                }
            }

            // On a locked box, cells, ChipAll and ChipLock (every Index from -2 up) become the
            // lock control, and Unlock and Pick swap when only the other is possible. Elsewhere, a
            // leftover lock control moves to the first filled box cell or to bag cell 0. A stale
            // ChipLock falls back to ChipAll, a dead ChipAll goes to cell 0, and cells are
            // clamped.
            if (Side == StoreSide.Box && Locked)
            {
                if (Index >= Math.Min(ChipAll, ChipLock) || Index == ChipLock)
                    Index = CanUnlock ? Unlock : Pick;
                else if (Index == Unlock && !CanUnlock && CanPick)
                    Index = Pick;
                else if (Index == Pick && !CanPick && CanUnlock)
                    Index = Unlock;
            }
            else if (Index == Unlock || Index == Pick)
                Index = Side == StoreSide.Box ? Math.Max(0, FirstFilled(StoreSide.Box)) : 0;
            else if (Index == ChipLock && !CanRelock)
                Index = ChipAll;
            else if (Index == ChipAll && !ChipLive(Side))
                Index = Clamp(0, Side);
            else if (Index >= 0)
                Index = Clamp(Index, Side);

            // Contents may have shrunk, so both scroll positions are pulled back into range.
            for (int s = 0; s < 2; s++)
                _top[s] = Math.Max(0, Math.Min(_top[s], Math.Max(0, RowCount((StoreSide)s) - Rows)));
        }

        int FirstFilled(StoreSide side)
        {
            IStoreSide from = Of(side);
            for (int i = 0; i < from.Count; i++) if (from[i].Count > 0) return i;
            return -1;
        }

        /// <summary>
        /// Matches kind only, by Id and Tag, ignoring Count.
        /// </summary>
        static bool Same(ItemStack a, ItemStack b) { return a.Id == b.Id && a.Tag == b.Tag; }

        /// <summary>
        /// Acts on the cursor. It confirms an open picker, runs the focused control, or moves the
        /// whole focused stack to the other side.
        /// </summary>
        public void Primary()
        {
            if (Picker.Open) { PickerConfirm(); return; }
            switch (Index)
            {
                case Unlock:   TryUnlock();  return;
                case Pick:     if (CanPick) { PickLock?.Invoke(); } else Say("There is no lock here to pick", NoticeKind.Bad); return;
                case ChipAll:  All(Side);    return;
                case ChipLock: TryRelock();  return;
                default:       MoveStack(Side, Index); return;
            }
        }

        /// <summary>
        /// Opens the count picker on a cell, or cancels one that is already open.
        /// </summary>
        public void Secondary()
        {
            if (Picker.Open) { PickerCancel(); return; }
            if (Index >= 0) OpenPicker(Side, Index);
        }

        public void AllFromFocus()
        {
            // A locked box is passed to All as the box, so All reports the lock.
            All(Side == StoreSide.Box || Locked ? StoreSide.Box : StoreSide.Bag);
        }

        /// <summary>
        /// Returns how many items moved. With a trade link it does nothing and returns 0.
        /// </summary>
        public int All(StoreSide from)
        {
            if (Trade != null) return 0;

            if (Locked) { Say("It is locked", NoticeKind.Bad); return 0; }
            var report = new List<StoreResult>();
            int moved = Link.All(from, report);
            int theirs = 0;
            StoreDeny why = StoreDeny.None;
            // theirs sums NotTheirs over box results only when the box belongs to someone else;
            // why keeps the first deny reason seen.
            foreach (StoreResult r in report)
            {
                if (r.From == StoreSide.Box && Link.Whose == Ownership.Theirs) theirs += r.NotTheirs;
                if (r.Deny != StoreDeny.None && why == StoreDeny.None) why = r.Deny;
            }

            // Notice precedence is nothing moved, then theft, then a partial deny, then success.
            // Deny wording is for the destination side.
            if (moved == 0)
                Say(why != StoreDeny.None ? Words(why, from == StoreSide.Box ? StoreSide.Bag : StoreSide.Box)
                    : from == StoreSide.Box ? "Nothing to take" : "Nothing to put away", NoticeKind.Bad);
            else if (theirs > 0)
                Say("Stolen: {0} things", NoticeKind.Theft, theirs.ToString(CultureInfo.InvariantCulture));
            else if (why != StoreDeny.None)
                Say(Words(why, from == StoreSide.Box ? StoreSide.Bag : StoreSide.Box), NoticeKind.Bad);
            else
                Say(from == StoreSide.Box ? "Took everything" : "Put it all away", NoticeKind.Good);

            if (moved > 0) Heard?.Invoke(from == StoreSide.Box ? "take" : "put");
            Settle();
            return moved;
        }

        /// <summary>
        /// int.MaxValue is cut to the stack's count in MoveCount, and -1 lets the link pick any
        /// slot.
        /// </summary>
        public StoreResult MoveStack(StoreSide from, int index)
            => MoveCount(from, index, int.MaxValue, -1);

        public StoreResult MoveOne(StoreSide from, int index)
            => MoveCount(from, index, 1, -1);

        /// <summary>
        /// The locked-box check comes before validation and the bag check after it. So an empty bag
        /// slot returns Invalid with no notice, while a locked box always reports.
        /// </summary>
        public StoreResult MoveCount(StoreSide from, int index, int n, int toSlot)
        {
            if (from == StoreSide.Box && Locked)
            {
                Say("It is locked", NoticeKind.Bad);
                return StoreResult.Denied(StoreDeny.Locked, from);
            }
            if (index < 0 || Of(from)[index].Count <= 0)
                return StoreResult.Denied(StoreDeny.Invalid, from);
            if (from == StoreSide.Bag && Locked)
            {
                Say("It is locked", NoticeKind.Bad);
                return StoreResult.Denied(StoreDeny.Locked, from);
            }

            ItemStack s = Of(from)[index];
            // Bag cells are mapped to the link's rows by Bag.RowOf; box indexes pass through
            // unchanged.
            StoreResult r = Link.Move(from, from == StoreSide.Bag ? Bag.RowOf(index) : index, toSlot,
                Math.Min(n, s.Count));
            Told(r, from);
            Settle();
            return r;
        }

        /// <summary>
        /// Turns a move result into cues and a notice; to is the destination side, used for deny
        /// wording.
        /// </summary>
        void Told(StoreResult r, StoreSide from)
        {
            StoreSide to = from == StoreSide.Bag ? StoreSide.Box : StoreSide.Bag;
            if (r.Moved <= 0) { Say(Words(r.Deny, to), NoticeKind.Bad); return; }

            Heard?.Invoke(from == StoreSide.Box ? "take" : "put");
            // In trade, leaving the box is a purchase and leaving the bag a sale; Paid becomes the
            // notice sum.
            if (Trade != null)
            {
                Heard?.Invoke("coin");
                SayItem(from == StoreSide.Box ? "Bought: {0} for {1}" : "Sold: {0} for {1}", NoticeKind.Good, r.What, r.Moved, r.Paid);
                return;
            }
            if (from == StoreSide.Box && r.NotTheirs > 0 && Link.Whose == Ownership.Theirs)
                SayItem("Stolen: {0}", NoticeKind.Theft, r.What, r.Moved);
            else if (r.Deny != StoreDeny.None)
                Say(Words(r.Deny, to), NoticeKind.Bad);
            else
                SayItem(from == StoreSide.Box ? "Took: {0}" : "Put away: {0}", NoticeKind.Plain, r.What, r.Moved);
        }

        /// <summary>
        /// A key with a label is named by that label and flagged as keyed; any other item uses the
        /// catalog name.
        /// </summary>
        void SayItem(string format, NoticeKind kind, ItemStack s, int n, int sum = -1)
        {
            string key = KeyLabel(s);
            bool keyed = !string.IsNullOrEmpty(key);
            Say(format, kind, keyed ? key : Link.Catalog.Info(s.Id, s.Tag).Name, n, keyed, sum);
        }

        /// <summary>
        /// to matters only for NoRoom and TooHeavy. Unlisted reasons, StoreDeny.None included, give
        /// an empty string, which Say ignores.
        /// </summary>
        public static string Words(StoreDeny why, StoreSide to)
        {
            switch (why)
            {
                case StoreDeny.NoRoom:     return to == StoreSide.Box ? "No slot left for it" : "No room in your bag";
                case StoreDeny.TooHeavy:   return to == StoreSide.Box ? "Too heavy for it" : "Too heavy to carry";
                case StoreDeny.Locked:     return "It is locked";
                case StoreDeny.Kept:       return "You keep that on you";
                case StoreDeny.Gone:       return "It is gone";
                case StoreDeny.Poor:       return "You have too little coin";
                case StoreDeny.Broke:      return "\"That's all the coin I have today.\"";
                case StoreDeny.Unwanted:   return "The merchant does not buy that";
                case StoreDeny.Glutted:    return "The merchant has enough of that";
                case StoreDeny.Trifle:     return "Too little to be worth a denar";
                case StoreDeny.Recognised: return "He would know whose it is";
                case StoreDeny.NoFence:    return "He does not buy stolen goods";
                case StoreDeny.Thief:      return "He has heard you steal";
                default:                   return "";
            }
        }

        /// <summary>
        /// Opens only on stacks of two or more, starting at half rounded up (7 gives 4). It clears
        /// any lifted stack, and it refuses whenever the box is locked, even from the bag.
        /// </summary>
        public void OpenPicker(StoreSide from, int index)
        {
            if (Locked) { Say("It is locked", NoticeKind.Bad); return; }
            if (index < 0) return;
            ItemStack s = Of(from)[index];
            if (s.Count <= 0) return;
            if (s.Count == 1) { Say("Only one - it goes whole", NoticeKind.Plain); return; }
            Hand = default;
            Picker = new PickerState { Open = true, From = from, Index = index, Max = s.Count,
                Amount = (s.Count + 1) / 2, What = s };
            Heard?.Invoke("pick");
        }

        public void PickerAdjust(int delta)
        {
            if (!Picker.Open || delta == 0) return;
            // Clamped to 1..Max: with Max 7 and Amount 4, adding 10 gives 7.
            Picker.Amount = Math.Max(1, Math.Min(Picker.Max, Picker.Amount + delta));
        }

        public void PickerSet(int amount)
        {
            if (Picker.Open) Picker.Amount = Math.Max(1, Math.Min(Picker.Max, amount));
        }

        public void PickerHalf() { PickerSet((Picker.Max + 1) / 2); }

        /// <summary>
        /// The picker is closed before the move, so it ends closed whatever the move returns.
        /// </summary>
        public StoreResult PickerConfirm()
        {
            if (!Picker.Open) return StoreResult.Denied(StoreDeny.Invalid, StoreSide.Bag);
            PickerState p = Picker;
            Picker = default;
            return MoveCount(p.From, p.Index, p.Amount, -1);
        }

        public void PickerCancel() { Picker = default; }

        /// <summary>
        /// Lifts up to n of a stack into the hand, with the amount clamped to 1..count, and closes
        /// the picker and focuses the slot. It fails on a control, an empty slot or a locked box.
        /// </summary>
        public bool TakeUp(StoreSide from, int index, int n = int.MaxValue)
        {
            if (from == StoreSide.Box && Locked || index < 0) return false;
            ItemStack s = Of(from)[index];
            if (s.Count <= 0) return false;
            Picker = default;
            Hand = new HandState { Active = true, From = from, Index = index,
                Amount = Math.Max(1, Math.Min(n, s.Count)), What = s };
            Focus(from, index);
            Heard?.Invoke("lift");
            return true;
        }

        public void HandAmount(int delta)
        {
            if (!Hand.Active || delta == 0) return;
            // Bound by the slot's current count rather than the count when lifted.
            Hand.Amount = Math.Max(1, Math.Min(Of(Hand.From)[Hand.Index].Count, Hand.Amount + delta));
        }

        /// <summary>
        /// Drops the lifted stack. On the same side, only a shift to another box slot is allowed;
        /// any other same-side drop, or any same-side drop while trading, just cancels the hand.
        /// one drops a single item and keeps the rest lifted.
        /// </summary>
        public StoreResult Drop(StoreSide on, int index, bool one = false)
        {
            if (!Hand.Active) return StoreResult.Denied(StoreDeny.Invalid, StoreSide.Bag);
            HandState h = Hand;
            int n = one ? 1 : h.Amount;

            if (on == h.From)
            {
                if (Trade != null) { Hand = default; return StoreResult.Denied(StoreDeny.Invalid, on); }

                // The result is built here because Link.Shift reports only success or failure.
                if (on == StoreSide.Box && index >= 0 && index != h.Index)
                {
                    bool ok = Link.Shift(StoreSide.Box, h.Index, index, n);
                    if (!ok) Say("No room in that slot", NoticeKind.Bad);
                    else Heard?.Invoke("put");
                    Hand = default;
                    Settle();
                    if (ok) Focus(StoreSide.Box, index);
                    return ok
                        ? new StoreResult { Moved = n, What = new ItemStack(h.What.Id, n, h.What.Tag), From = on }
                        : StoreResult.Denied(StoreDeny.NoRoom, on);
                }
                Hand = default;
                return StoreResult.Denied(StoreDeny.Invalid, on);
            }

            int slot = -1;
            // A box target slot is used only when it is empty or already holds the same kind;
            // otherwise -1 lets the link choose.
            if (on == StoreSide.Box && index >= 0)
            {
                ItemStack at = Link.Box[index];
                slot = at.Count <= 0 || Same(at, h.What) ? index : -1;
            }
            StoreResult r = MoveCount(h.From, h.Index, n, slot);
            // Example: holding 5 and dropping one leaves 4 lifted if the slot still has at least 4
            // of the same kind.
            if (one && r.Moved > 0 && h.Amount > 1 && Of(h.From)[h.Index].Count > 0
                && Same(Of(h.From)[h.Index], h.What))
                Hand = new HandState { Active = true, From = h.From, Index = h.Index,
                    Amount = Math.Min(h.Amount - 1, Of(h.From)[h.Index].Count), What = h.What };
            else
                Hand = default;

            // After a drop into a chosen box slot, the cursor follows the item there.
            if (r.Moved > 0 && on == StoreSide.Box && slot >= 0) Focus(StoreSide.Box, slot);
            return r;
        }

        public void CancelHand() { Hand = default; }

        /// <summary>
        /// Link.Unlock reports a deny reason. On success the cursor moves to the first filled box
        /// cell.
        /// </summary>
        public bool TryUnlock()
        {
            if (!Locked) return false;
            if (Link.Unlock() != StoreDeny.None) { Say("You have no key that fits", NoticeKind.Bad); return false; }
            Say("Unlocked with {0}", NoticeKind.Good, KeyLabel(KeyInBag) ?? "", keyLabel: true);
            Heard?.Invoke("unlock");
            Side = StoreSide.Box;
            Index = Math.Max(0, FirstFilled(StoreSide.Box));
            Settle();
            return true;
        }

        /// <summary>
        /// Relocking clears hand and picker, since MoveCount refuses every move while locked, and
        /// parks the cursor on the lock control.
        /// </summary>
        public bool TryRelock()
        {
            if (Locked || !Link.Lock.Fitted) return false;
            if (Link.Relock() != StoreDeny.None) { Say("You have no key that fits", NoticeKind.Bad); return false; }
            Hand = default;
            Picker = default;
            Say("Locked", NoticeKind.Good);
            Heard?.Invoke("lock");
            Side = StoreSide.Box;
            Index = CanUnlock ? Unlock : Pick;
            Settle();
            return true;
        }

        /// true: close the screen.
        public bool Back()
        {
            // Each call closes one layer, picker first and then hand, and reports true only when
            // neither was open.
            if (Picker.Open) { Picker = default; return false; }
            if (Hand.Active) { Hand = default; return false; }
            return true;
        }

        /// <summary>
        /// Counts the notice down, never below zero, and settles the state every frame.
        /// </summary>
        public void Tick(float dt)
        {
            if (NoticeLeft > 0) NoticeLeft = Math.Max(0, NoticeLeft - dt);
            Settle();
        }

        /// <summary>
        /// Empty words are ignored, so a deny with no wording leaves the current notice. Any other
        /// call replaces every notice field and restarts the timer.
        /// </summary>
        public void Say(string words, NoticeKind kind, string name = null, int count = 0,
            bool keyLabel = false, int sum = -1)
        {
            if (string.IsNullOrEmpty(words)) return;
            Notice = words;
            NoticeName = name;
            NoticeCount = count;
            NoticeKey = keyLabel;
            NoticeSum = sum;
            NoticeIs = kind;
            NoticeLeft = NoticeTime;
        }
    }
}
